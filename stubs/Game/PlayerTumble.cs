// Stand-in for the game's PlayerTumble: a player falling over into a rolling ragdoll (requested, forced or stunned).
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class PlayerTumble : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public PhotonView photonView;
    public bool isTumbling;
    /// <summary>True while something outside the player forces the tumble.</summary>
    public bool tumbleOverride;
    /// <summary>Seconds of stun left; the player cannot get up before it runs out.</summary>
    public float tumbleStunTimer;

    void Awake()
    {
        if (!photonView) photonView = GetComponent<PhotonView>();
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TumbleRequestRPC(bool _isTumbling, bool _playerInput, PhotonMessageInfo _info = default)
    {
        // A stunned or forced tumble cannot be ended by asking.
        if (!_isTumbling && (tumbleStunTimer > 0f || tumbleOverride)) return;
        SetTumbling(_isTumbling);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TumbleOverrideRPC(bool _active, PhotonMessageInfo _info = default)
    {
        tumbleOverride = _active;
        if (_active) SetTumbling(true);
        else if (tumbleStunTimer <= 0f) SetTumbling(false);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TumbleStunTimeRPC(float _time, PhotonMessageInfo _info = default)
    {
        if (_time <= 0f) return;
        tumbleStunTimer = Mathf.Max(tumbleStunTimer, _time);
        SetTumbling(true);
    }

    void Update()
    {
        if (tumbleStunTimer <= 0f) return;
        tumbleStunTimer -= Time.deltaTime;
        if (tumbleStunTimer <= 0f)
        {
            tumbleStunTimer = 0f;
            if (!tumbleOverride) SetTumbling(false);
        }
    }

    void SetTumbling(bool value)
    {
        if (playerAvatar && playerAvatar.deadSet) value = false;
        isTumbling = value;
        if (playerAvatar) playerAvatar.isTumbling = value;
    }
}
