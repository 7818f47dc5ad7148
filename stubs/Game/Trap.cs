// Stand-in for the game's Trap: the base of traps hidden in valuables (started, running, stopped).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Trap : MonoBehaviour
{
    /// <summary>True from TrapStart until TrapStop.</summary>
    public bool trapActive;

    /// <summary>Sets the trap off.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TrapStart()
    {
        if (trapActive) return;
        trapActive = true;
    }

    /// <summary>Ends the trap's run.</summary>
    public void TrapEnd()
    {
        trapActive = false;
    }
}
