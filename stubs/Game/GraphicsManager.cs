// Stand-in for the game's GraphicsManager: works out the size the world is rendered at from the screen and the pixelation setting.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class GraphicsManager : MonoBehaviour
{
    public static GraphicsManager instance;

    /// <summary>Share of the screen resolution the world is rendered at (the game's pixelated look).</summary>
    public float renderScale = 0.5f;
    public int renderWidth;
    public int renderHeight;

    int seenWidth, seenHeight;
    float seenScale;

    void Awake() => instance = this;

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    void Update()
    {
        if (renderWidth > 0 && Screen.width == seenWidth && Screen.height == seenHeight && renderScale == seenScale) return;
        seenWidth = Screen.width;
        seenHeight = Screen.height;
        seenScale = renderScale;
        UpdateRenderSize();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRenderSize()
    {
        float scale = Mathf.Clamp(renderScale, 0.05f, 1f);
        renderWidth = Mathf.Max(1, Mathf.RoundToInt(Screen.width * scale));
        renderHeight = Mathf.Max(1, Mathf.RoundToInt(Screen.height * scale));
    }
}
