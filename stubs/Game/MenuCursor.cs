// Stand-in for the game: MenuCursor, the game's own menu pointer: shown by menus each frame, hidden by an override for a while.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class MenuCursor : MonoBehaviour
{
    public static MenuCursor instance;

    /// <summary>A host reset of the engine forgets the live one.</summary>
    static MenuCursor() => UnityEngine.EngineHost.Resetting += () => instance = null;

    float showTimer;
    float overrideHideTimer;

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
        if (overrideHideTimer > 0f) overrideHideTimer -= Time.unscaledDeltaTime;
        if (showTimer > 0f) showTimer -= Time.unscaledDeltaTime;
    }

    /// <summary>Keeps the pointer shown for a moment; menus call it every frame they are open.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show()
    {
        showTimer = 0.1f;
    }

    /// <summary>Keeps the pointer hidden for <paramref name="_time"/> seconds, whatever shows it.</summary>
    public void OverrideHide(float _time)
    {
        overrideHideTimer = Mathf.Max(overrideHideTimer, _time);
    }
}
