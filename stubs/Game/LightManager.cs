// Stand-in for the game: LightManager, which switches the level's prop lights and emissive props on near the camera and off far away.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class LightManager : MonoBehaviour
{
    public static LightManager instance;

    /// <summary>A host reset of the engine forgets the live one.</summary>
    static LightManager() => UnityEngine.EngineHost.Resetting += () => instance = null;

    /// <summary>What the lights are culled around (the main camera unless the host sets it).</summary>
    public Transform lightCullTarget;
    /// <summary>Where the target was at the last update.</summary>
    public Vector3 lastCheckPos;
    public List<Light> propLights = new List<Light>();
    public List<Renderer> propEmissions = new List<Renderer>();
    /// <summary>Lights and emissions within this distance of the target are on.</summary>
    public float lightCullDistance = 20f;
    /// <summary>The target moves this far before the lights are updated again.</summary>
    public float checkDistance = 1f;

    bool checkedOnce;

    void Awake()
    {
        instance = this;
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    void Update()
    {
        if (!lightCullTarget && Camera.main) lightCullTarget = Camera.main.transform;
        if (!lightCullTarget) return;
        if (!checkedOnce || (lightCullTarget.position - lastCheckPos).sqrMagnitude >= checkDistance * checkDistance)
        {
            checkedOnce = true;
            UpdateLights();
        }
    }

    /// <summary>Drops destroyed entries and switches every light and emission by its distance to the target.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateLights()
    {
        if (!lightCullTarget) return;
        lastCheckPos = lightCullTarget.position;
        propLights.RemoveAll(light => !light);
        foreach (Light light in propLights) HandleLightActivation(light);
        propEmissions.RemoveAll(emission => !emission);
        foreach (Renderer emission in propEmissions) HandleEmissionActivation(emission);
    }

    bool InRange(Component component) =>
        (component.transform.position - lightCullTarget.position).sqrMagnitude <= lightCullDistance * lightCullDistance;

    public void HandleLightActivation(Light light)
    {
        if (!light || !lightCullTarget) return;
        light.enabled = InRange(light);
    }

    public void HandleEmissionActivation(Renderer emission)
    {
        if (!emission || !lightCullTarget) return;
        emission.enabled = InRange(emission);
    }
}
