// Stand-in for the game's CameraOverlay: the camera that draws the HUD overlay on top of the world.
using UnityEngine;

public partial class CameraOverlay : MonoBehaviour
{
    public static CameraOverlay instance;

    public Camera overlayCamera;

    void Awake()
    {
        instance = this;
        if (!overlayCamera) overlayCamera = GetComponent<Camera>();
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
