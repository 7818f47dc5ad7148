// Stand-in for the game's CameraUtils: the holder of the game's main camera.
using UnityEngine;

public partial class CameraUtils : MonoBehaviour
{
    public static CameraUtils Instance;

    public Camera MainCamera;

    void Awake()
    {
        Instance = this;
        if (!MainCamera) MainCamera = GetComponent<Camera>();
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }
}
