// Stand-in for the game's PhysGrabber: the local player's grab beam (look at an object, grab it, hold it, release it).
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class PhysGrabber : MonoBehaviour
{
    /// <summary>The local player's grabber.</summary>
    public static PhysGrabber instance;

    public PlayerAvatar playerAvatar;
    public PhotonView photonView;
    public Camera playerCamera;
    /// <summary>Layers the grab ray can hit.</summary>
    public LayerMask mask = ~0;
    public float grabRange = 4f;
    public bool grabbed;
    public PhysGrabObject grabbedPhysGrabObject;
    /// <summary>True when the grab was started by a toggle rather than a held button.</summary>
    public bool toggleGrab;
    /// <summary>Seconds during which grabbing is disabled after a release.</summary>
    public float grabDisableTimer;
    /// <summary>An object some other code asked this grabber to hold (OverrideGrab).</summary>
    PhysGrabObject overrideGrabTarget;
    float overrideGrabTimer;

    void Awake()
    {
        if (!photonView) photonView = GetComponentInParent<PhotonView>();
        if (!playerAvatar) playerAvatar = GetComponentInParent<PlayerAvatar>();
        if (!instance && (!photonView || photonView.IsMine || !SemiFunc.IsMultiplayer())) instance = this;
    }

    void Start()
    {
        if (!instance && (!photonView || photonView.IsMine || !SemiFunc.IsMultiplayer())) instance = this;
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    void Update()
    {
        if (grabDisableTimer > 0f) grabDisableTimer = Mathf.Max(0f, grabDisableTimer - Time.deltaTime);
        if (overrideGrabTimer > 0f)
        {
            overrideGrabTimer -= Time.deltaTime;
            if (overrideGrabTimer <= 0f) overrideGrabTarget = null;
        }
        if (grabbed && (!grabbedPhysGrabObject || grabbedPhysGrabObject.dead || (playerAvatar && playerAvatar.deadSet)))
            ReleaseObject(-1, 0.1f);
        if (overrideGrabTarget && !grabbed && grabDisableTimer <= 0f) StartGrabbingPhysObject(default, overrideGrabTarget);
        // The local player's grab ray runs every frame (grabbing is the menu's or the world's doing here).
        if (instance == this) RayCheck(false);
    }

    /// <summary>Casts the grab ray from the camera; when grabbing, takes hold of the object it hits.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RayCheck(bool _grab)
    {
        if (!playerCamera || (playerAvatar && (playerAvatar.isDisabled || playerAvatar.deadSet))) return;
        Transform eye = playerCamera.transform;
        if (!Physics.Raycast(eye.position, eye.forward, out RaycastHit hit, grabRange, mask, QueryTriggerInteraction.Ignore)) return;
        var target = hit.collider ? hit.collider.GetComponentInParent<PhysGrabObject>() : null;
        if (_grab && target && !grabbed && grabDisableTimer <= 0f) StartGrabbingPhysObject(hit, target);
    }

    /// <summary>Makes the grabber hold the given object directly.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ForceGrabPhysObject(PhysGrabObject _physObject)
    {
        if (!_physObject) return;
        if (grabbed) ReleaseObject(-1, 0.1f);
        StartGrabbingPhysObject(default, _physObject);
        if (grabbed) toggleGrab = true;
    }

    public void StartGrabbingPhysObject(RaycastHit _hit, PhysGrabObject _physGrabObject)
    {
        if (!_physGrabObject || _physGrabObject.dead) return;
        grabbed = true;
        grabbedPhysGrabObject = _physGrabObject;
        _physGrabObject.GrabStarted(this);
    }

    /// <summary>Lets go of the held object and blocks grabbing for the given time.</summary>
    public void ReleaseObject(int photonViewID = -1, float _disableTimer = 0.1f)
    {
        if (grabbedPhysGrabObject) grabbedPhysGrabObject.GrabEnded(this);
        grabbed = false;
        grabbedPhysGrabObject = null;
        toggleGrab = false;
        grabDisableTimer = Mathf.Max(grabDisableTimer, _disableTimer);
    }

    /// <summary>Makes the grabber drop the object with that view ID (the owner applies it).</summary>
    public void OverrideGrabRelease(int photonViewID, float _disableTimer)
    {
        if (SemiFunc.IsMultiplayer() && photonView && !photonView.IsMine)
        {
            photonView.RPC("OverrideGrabReleaseRPC", photonView.Owner, photonViewID, _disableTimer);
            return;
        }
        OverrideGrabReleaseRPC(photonViewID, _disableTimer);
    }

    [PunRPC]
    public void OverrideGrabReleaseRPC(int photonViewID, float _disableTimer, PhotonMessageInfo _info = default)
    {
        if (!grabbed || !grabbedPhysGrabObject) return;
        var view = grabbedPhysGrabObject.photonView;
        if (photonViewID >= 0 && view && view.ViewID != photonViewID) return;
        if (overrideGrabTarget == grabbedPhysGrabObject) overrideGrabTarget = null;
        ReleaseObject(photonViewID, _disableTimer);
    }
}
