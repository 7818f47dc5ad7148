// Stand-in for the game's RenderTextureMain: the low-resolution render target the game cameras draw into and the overlay showing it.
using UnityEngine;
using UnityEngine.UI;

public partial class RenderTextureMain : MonoBehaviour
{
    public static RenderTextureMain instance;

    /// <summary>The game cameras that render into the main texture.</summary>
    public Camera[] cameras = new Camera[0];
    /// <summary>The UI image that shows the overlay camera's texture on screen.</summary>
    public RawImage overlayRawImage;
    public RenderTexture renderTexture;

    void Awake()
    {
        instance = this;
        renderTexture = new RenderTexture(640, 360, 24);
    }

    /// <summary>The listed cameras draw into the world texture.</summary>
    void Start()
    {
        foreach (Camera camera in cameras) camera.targetTexture = renderTexture;
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
