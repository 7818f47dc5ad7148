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
    /// <summary>How many times the nose was pressed.</summary>
    public int noseTouches;

    float armedTime;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        armedTime = 0f;
    }

    /// <summary>Someone pressed the clown's nose: the trap starts.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TouchNose()
    {
        noseTouches++;
        if (!exploded && !trapActive) TrapStart();
    }

    void Update()
    {
        if (exploded) return;
        if (!trapActive)
        {
            if (!triggerOnTimer || trapTriggered) return;
            armedTime += Time.deltaTime;
            if (armedTime >= timerSeconds) TrapStart();
            return;
        }
        if (Time.time - trapStartTime >= explodeSeconds)
        {
            TrapEnd();
            TrapStop();
        }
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
