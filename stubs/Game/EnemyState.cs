// Stand-in for the game's EnemyState: the states of an enemy's behaviour.
public enum EnemyState
{
    None,
    Spawn,
    Roaming,
    Investigate,
    ChaseBegin,
    Chase,
    ChaseSlow,
    ChaseEnd,
    Stunned,
    Despawn
}
