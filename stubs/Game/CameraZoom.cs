// Stand-in for the game's CameraZoom: the component that owns the player cameras' field of view.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class CameraZoom : MonoBehaviour
{
    public static CameraZoom Instance;

    /// <summary>The player cameras' normal vertical field of view, in degrees.</summary>
    public float playerZoomDefault = 70f;
    /// <summary>Degrees added to the default while something zooms (negative zooms in).</summary>
    public float zoomOffset;
    /// <summary>The cameras whose field of view this component drives (its own camera when empty).</summary>
    public List<Camera> cams = new List<Camera>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        Instance = this;
        if (cams.Count == 0 && TryGetComponent(out Camera own)) cams.Add(own);
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    void LateUpdate()
    {
        float fov = Mathf.Clamp(playerZoomDefault + zoomOffset, 1f, 179f);
        foreach (Camera cam in cams)
            if (cam && !Mathf.Approximately(cam.fieldOfView, fov)) cam.fieldOfView = fov;
    }
}
