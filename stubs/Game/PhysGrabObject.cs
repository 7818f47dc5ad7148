// Stand-in for the game's PhysGrabObject: a physics object players can grab (grabbers, teleport, timed overrides).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class PhysGrabObject : MonoBehaviour
{
    public PhotonView photonView;
    public Rigidbody rb;
    public PhysGrabObjectImpactDetector impactDetector;
    /// <summary>The grabbers holding this object.</summary>
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public bool grabbed;
    /// <summary>Set when the object is broken or being removed.</summary>
    public bool dead;
    public bool isCart;
    public bool isValuable;
    public bool isEnemy;
    /// <summary>The body's mass before any override.</summary>
    public float massOriginal;
    /// <summary>World centre of mass.</summary>
    public Vector3 centerPoint;
    /// <summary>World centre of the object's colliders.</summary>
    public Vector3 midPoint;

    /// <summary>Seconds the body stays kinematic (OverrideKinematic).</summary>
    public float overrideKinematicTimer;
    /// <summary>Seconds the object cannot break (OverrideIndestructible).</summary>
    public float overrideIndestructibleTimer;
    /// <summary>Seconds impacts cannot knock the object out of a grab (OverrideKnockOutOfGrabDisable).</summary>
    public float overrideKnockOutOfGrabDisableTimer;
    bool kinematicBefore;

    /// <summary>The last frame Update ran.</summary>
    public int updatedFrame;

    void Awake()
    {
        if (!photonView) photonView = GetComponent<PhotonView>();
        if (!rb) rb = GetComponent<Rigidbody>();
        if (!impactDetector) impactDetector = GetComponent<PhysGrabObjectImpactDetector>();
        if (rb && massOriginal <= 0f) massOriginal = rb.mass;
        isValuable = isValuable || GetComponent<ValuableObject>();
        isCart = isCart || GetComponent<PhysGrabCart>();
        isEnemy = isEnemy || GetComponentInParent<EnemyRigidbody>();
        UpdatePoints();
        if (RoundDirector.instance && !RoundDirector.instance.physGrabObjects.Contains(this))
            RoundDirector.instance.physGrabObjects.Add(this);
    }

    void Start()
    {
        if (RoundDirector.instance && !RoundDirector.instance.physGrabObjects.Contains(this))
            RoundDirector.instance.physGrabObjects.Add(this);
    }

    /// <summary>The grab beam pulls a held body each physics step, which keeps it awake.</summary>
    void FixedUpdate()
    {
        if (grabbed && rb) rb.WakeUp();
    }

    void OnDestroy()
    {
        if (RoundDirector.instance) RoundDirector.instance.physGrabObjects.Remove(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        updatedFrame = Time.frameCount;
        playerGrabbing.RemoveAll(grabber => !grabber || !grabber.grabbed || grabber.grabbedPhysGrabObject != this);
        grabbed = playerGrabbing.Count > 0;
        float dt = Time.deltaTime;
        if (overrideIndestructibleTimer > 0f) overrideIndestructibleTimer = Mathf.Max(0f, overrideIndestructibleTimer - dt);
        if (overrideKnockOutOfGrabDisableTimer > 0f) overrideKnockOutOfGrabDisableTimer = Mathf.Max(0f, overrideKnockOutOfGrabDisableTimer - dt);
        if (overrideKinematicTimer > 0f)
        {
            overrideKinematicTimer -= dt;
            if (overrideKinematicTimer <= 0f)
            {
                overrideKinematicTimer = 0f;
                if (rb) rb.isKinematic = kinematicBefore;
            }
        }
        UpdatePoints();
    }

    void UpdatePoints()
    {
        centerPoint = rb ? rb.worldCenterOfMass : transform.position;
        var colliders = GetComponentsInChildren<Collider>();
        if (colliders.Length == 0) { midPoint = transform.position; return; }
        Bounds bounds = colliders[0].bounds;
        for (int i = 1; i < colliders.Length; i++) bounds.Encapsulate(colliders[i].bounds);
        midPoint = bounds.center;
    }

    /// <summary>Moves the object at once, stopping it.</summary>
    public void Teleport(Vector3 position, Quaternion rotation)
    {
        transform.SetPositionAndRotation(position, rotation);
        if (rb)
        {
            rb.position = position;
            rb.rotation = rotation;
            rb.velocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
        }
        UpdatePoints();
    }

    /// <summary>Keeps the body kinematic for the given time (renewing, never shortening).</summary>
    public void OverrideKinematic(float time)
    {
        if (overrideKinematicTimer <= 0f && rb) kinematicBefore = rb.isKinematic;
        overrideKinematicTimer = Mathf.Max(overrideKinematicTimer, time);
        if (rb) rb.isKinematic = true;
    }

    public void OverrideIndestructible(float time)
    {
        overrideIndestructibleTimer = Mathf.Max(overrideIndestructibleTimer, time);
    }

    public void OverrideKnockOutOfGrabDisable(float time)
    {
        overrideKnockOutOfGrabDisableTimer = Mathf.Max(overrideKnockOutOfGrabDisableTimer, time);
    }

    /// <summary>The effect shown when an object falls into a death pit (here: nothing is shown).</summary>
    public void DeathPitEffectCreate()
    {
    }

    [PunRPC]
    public void ImpactEffectRPC(Vector3 position, PhotonMessageInfo _info = default)
    {
    }

    /// <summary>A grabber took hold of the object.</summary>
    public void GrabStarted(PhysGrabber grabber)
    {
        if (grabber && !playerGrabbing.Contains(grabber)) playerGrabbing.Add(grabber);
        grabbed = playerGrabbing.Count > 0;
    }

    /// <summary>A grabber let go of the object.</summary>
    public void GrabEnded(PhysGrabber grabber)
    {
        playerGrabbing.Remove(grabber);
        grabbed = playerGrabbing.Count > 0;
    }

    /// <summary>Breaks the object: it is marked dead and removed (over the network when networked).</summary>
    public void DestroyPhysGrabObject()
    {
        if (dead) return;
        dead = true;
        foreach (var grabber in playerGrabbing.ToArray())
            if (grabber) grabber.ReleaseObject(photonView ? photonView.ViewID : -1, 0.1f);
        if (SemiFunc.IsMultiplayer() && photonView) PhotonNetwork.Destroy(gameObject);
        else Destroy(gameObject);
    }
}
