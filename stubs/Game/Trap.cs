// Stand-in for the game's Trap: the base of traps hidden in valuables (started, running, stopped).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Trap : MonoBehaviour
{
    /// <summary>True from TrapStart until TrapStop.</summary>
    public bool trapActive;
    /// <summary>True once the trap has been set off at least once.</summary>
    public bool trapTriggered;
    /// <summary>Time.time when the trap last started.</summary>
    public float trapStartTime;

    /// <summary>Sets the trap off.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TrapStart()
    {
        if (trapActive) return;
        trapActive = true;
        trapTriggered = true;
        trapStartTime = Time.time;
    }

    /// <summary>Ends the trap's run.</summary>
    public void TrapEnd()
    {
        trapActive = false;
    }
}
