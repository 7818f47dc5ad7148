// Stand-in for the game's EnemyStateChaseBegin: the state that holds the player an enemy is about to chase.
using UnityEngine;

public partial class EnemyStateChaseBegin : MonoBehaviour
{
    public Enemy enemy;
    /// <summary>The player the chase will start on, or null.</summary>
    public PlayerAvatar TargetPlayer;

    void Awake()
    {
        if (!enemy) enemy = GetComponentInParent<Enemy>();
    }
}
