// Stand-in for the game's PlayerExpression: a player model's facial expression, which fades back to neutral.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class PlayerExpression : MonoBehaviour
{
    /// <summary>Seconds until the face returns to neutral.</summary>
    public float expressionTimer;
    /// <summary>The last frame the expression was animated.</summary>
    public int animatedFrame;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        animatedFrame = Time.frameCount;
        if (expressionTimer <= 0f) return;
        expressionTimer -= Time.deltaTime;
        if (expressionTimer <= 0f) { expressionTimer = 0f; }
    }
}
