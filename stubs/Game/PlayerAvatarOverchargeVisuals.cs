// Stand-in for the game's PlayerAvatarOverchargeVisuals: the glow on a player model that follows its overcharge level.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class PlayerAvatarOverchargeVisuals : MonoBehaviour
{
    /// <summary>The overcharge level to show (0..1), and the level shown now.</summary>
    public float overchargeTarget;
    public float overchargeShown;
    /// <summary>How fast the shown level follows the target, per second.</summary>
    public float followSpeed = 2f;
    /// <summary>The last frame the glow was animated.</summary>
    public int animatedFrame;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        animatedFrame = Time.frameCount;
        overchargeShown = Mathf.MoveTowards(overchargeShown, Mathf.Clamp01(overchargeTarget), followSpeed * Time.deltaTime);
    }
}
