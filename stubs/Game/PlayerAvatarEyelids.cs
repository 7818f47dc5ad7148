// Stand-in for the game's PlayerAvatarEyelids: a player model's blinking eyelids.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class PlayerAvatarEyelids : MonoBehaviour
{
    public bool eyesClosed;
    /// <summary>Seconds the eyes stay open, and closed, per blink.</summary>
    public float openTime = 3f;
    public float closedTime = 0.15f;
    public float blinkTimer = 3f;
    /// <summary>The last frame the eyelids were animated.</summary>
    public int animatedFrame;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        animatedFrame = Time.frameCount;
        blinkTimer -= Time.deltaTime;
        if (blinkTimer > 0f) return;
        eyesClosed = !eyesClosed;
        blinkTimer = eyesClosed ? closedTime : openTime;
    }
}
