// Stand-in for the game's EnemyStateInvestigate: sends an enemy to look at a point where something happened.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class EnemyStateInvestigate : MonoBehaviour
{
    public Enemy enemy;
    /// <summary>The last point the enemy was sent to investigate.</summary>
    public Vector3 onInvestigateTriggeredPosition;

    void Awake()
    {
        if (!enemy) enemy = GetComponentInParent<Enemy>();
    }

    /// <summary>Makes the enemy go and investigate <paramref name="position"/>.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Set(Vector3 position)
    {
        onInvestigateTriggeredPosition = position;
        if (!enemy) return;
        // A chase outranks an investigation.
        if (enemy.CurrentState == EnemyState.Chase || enemy.CurrentState == EnemyState.ChaseBegin ||
            enemy.CurrentState == EnemyState.ChaseSlow || enemy.CurrentState == EnemyState.Despawn) return;
        enemy.CurrentState = EnemyState.Investigate;
        if (enemy.NavMeshAgent) enemy.NavMeshAgent.SetDestination(position);
    }
}
