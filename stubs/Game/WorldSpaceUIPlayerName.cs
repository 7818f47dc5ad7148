// Stand-in for the game's WorldSpaceUIPlayerName: the name tag shown above another player, fading with distance.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public partial class WorldSpaceUIPlayerName : MonoBehaviour
{
    public TextMeshProUGUI text;
    public PlayerAvatar playerAvatar;
    /// <summary>Distance (m) at which the tag starts to fade, and where it is gone.</summary>
    public float fadeStart = 4f;
    public float fadeEnd = 10f;
    public float fontSizeNear = 14f;
    public float fontSizeFar = 8f;

    void Awake()
    {
        if (!text) text = GetComponentInChildren<TextMeshProUGUI>(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (!text) return;
        float alpha = 0f, t = 1f;
        Camera camera = Camera.main;
        if (playerAvatar && !playerAvatar.isDisabled && camera)
        {
            float distance = Vector3.Distance(camera.transform.position, playerAvatar.transform.position);
            t = Mathf.Clamp01((distance - fadeStart) / Mathf.Max(0.01f, fadeEnd - fadeStart));
            alpha = 1f - t;
            text.text = playerAvatar.playerName;
        }
        Color color = text.color;
        color.a = alpha;
        text.color = color;
        text.fontSize = Mathf.Lerp(fontSizeNear, fontSizeFar, t);
    }
}
