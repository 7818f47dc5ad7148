// Stand-in for the game's ParticlePrefabExplosion: an explosion effect with its flash light that fades out.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ParticlePrefabExplosion : MonoBehaviour
{
    /// <summary>The explosion's flash.</summary>
    public Light light;
    /// <summary>Seconds until the effect removes itself.</summary>
    public float lifetime = 2f;
    float age;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        if (!light) light = GetComponentInChildren<Light>(true);
        age = 0f;
    }

    void Update()
    {
        age += Time.deltaTime;
        if (light && lifetime > 0f) light.intensity = Mathf.Max(0f, light.intensity * (1f - Time.deltaTime / lifetime));
        if (age >= lifetime) Destroy(gameObject);
    }
}
