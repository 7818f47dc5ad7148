// Stand-in for the game's ClownTrap: a clown valuable whose nose sets off a trap that ends in an explosion.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class ClownTrap : Trap
{
    /// <summary>Whether the trap also goes off by itself after <see cref="timerSeconds"/>.</summary>
    public bool triggerOnTimer = true;
    public float timerSeconds = 60f;
    /// <summary>Seconds from the trap starting to the explosion.</summary>
    public float explodeSeconds = 3f;
    /// <summary>Set once the clown has blown up.</summary>
    public bool exploded;

    float armedTime;
    /// <summary>Time.time when the fuse was lit (-1 while unlit).</summary>
    float fuseTime = -1f;
    PhysGrabObjectGrabArea nose;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        armedTime = 0f;
        nose = GetComponent<PhysGrabObjectGrabArea>();
    }

    /// <summary>Someone pressed the clown's nose (it honks).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TouchNose()
    {
    }

    void Update()
    {
        if (exploded) return;
        // A hand on the nose, or the timer running out, lights the fuse: the trap starts, and the clown explodes
        // explodeSeconds later.
        if (fuseTime < 0f && ((nose && nose.GetLatestGrabber()) || (triggerOnTimer && (armedTime += Time.deltaTime) >= timerSeconds)))
        {
            fuseTime = Time.time;
            TrapStart();
        }
        if (fuseTime < 0f || Time.time - fuseTime < explodeSeconds) return;
        fuseTime = -1f;
        TrapEnd();
        TrapStop();
    }

    /// <summary>The end of the trap: the clown explodes and is removed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TrapStop()
    {
        if (exploded) return;
        exploded = true;
        trapActive = false;
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        PhotonView view = GetComponent<PhotonView>();
        if (SemiFunc.IsMultiplayer() && view) PhotonNetwork.Destroy(gameObject);
        else Destroy(gameObject);
    }
}
