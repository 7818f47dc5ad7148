// Stand-in for the game's FlashlightTilt: tilts a player's flashlight with the view's pitch.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class FlashlightTilt : MonoBehaviour
{
    /// <summary>The view whose pitch is followed.</summary>
    public Transform pitchSource;
    /// <summary>Share of the view's pitch the flashlight takes (0..1).</summary>
    public float tiltFactor = 0.5f;
    public float followSpeed = 8f;

    /// <summary>The last frame it animated.</summary>
    public int animatedFrame;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        animatedFrame = Time.frameCount;
        if (!pitchSource) return;
        float pitch = Mathf.DeltaAngle(0f, pitchSource.eulerAngles.x) * tiltFactor;
        Quaternion wanted = Quaternion.Euler(pitch, 0f, 0f);
        transform.localRotation = Quaternion.Slerp(transform.localRotation, wanted, Mathf.Clamp01(followSpeed * Time.deltaTime));
    }
}
