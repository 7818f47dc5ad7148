// Stand-in for the game's AnimNoise: a cosmetic component that sways its transform with a small noise motion every frame.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class AnimNoise : MonoBehaviour
{
    /// <summary>Largest rotation, in degrees, the noise adds around each axis.</summary>
    public float amplitude = 2f;
    /// <summary>How fast the noise changes, in cycles per second.</summary>
    public float speed = 1f;

    Quaternion restRotation;
    bool rested;

    /// <summary>The last frame it animated.</summary>
    public int animatedFrame;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        animatedFrame = Time.frameCount;
        if (!rested) { restRotation = transform.localRotation; rested = true; }
        float t = Time.time * speed * Mathf.PI * 2f;
        var sway = new Vector3(Mathf.Sin(t), Mathf.Sin(t * 1.3f + 1f), Mathf.Sin(t * 0.7f + 2f)) * amplitude;
        transform.localRotation = restRotation * Quaternion.Euler(sway);
    }
}
