// Stand-in for the game's FlashlightLightAim: turns a player's flashlight beam toward where the player looks.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class FlashlightLightAim : MonoBehaviour
{
    /// <summary>The view the beam follows (the player's camera or head).</summary>
    public Transform aimTarget;
    /// <summary>How quickly the beam catches up, per second.</summary>
    public float followSpeed = 10f;

    /// <summary>The last frame it animated.</summary>
    public int animatedFrame;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        animatedFrame = Time.frameCount;
        if (!aimTarget) return;
        transform.rotation = Quaternion.Slerp(transform.rotation, aimTarget.rotation, Mathf.Clamp01(followSpeed * Time.deltaTime));
    }
}
