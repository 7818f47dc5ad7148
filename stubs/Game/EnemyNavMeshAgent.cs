// Stand-in for the game's EnemyNavMeshAgent: moves an enemy toward a destination over the floor.
using UnityEngine;

public partial class EnemyNavMeshAgent : MonoBehaviour
{
    /// <summary>Metres per second.</summary>
    public float speed = 3f;
    /// <summary>The object moved; the enemy's own transform when unset.</summary>
    public Transform body;
    public Vector3 Destination;
    public bool HasPath;

    void Awake()
    {
        if (!body)
        {
            Enemy enemy = GetComponentInParent<Enemy>();
            body = enemy ? enemy.transform : transform;
        }
    }

    public void SetDestination(Vector3 destination)
    {
        Destination = destination;
        HasPath = true;
    }

    /// <summary>Drops the current path, so the agent stops where it is.</summary>
    public void ResetPath()
    {
        HasPath = false;
        Destination = (body ? body : transform).position;
    }

    void Update()
    {
        if (!HasPath) return;
        Transform moved = body ? body : transform;
        moved.position = Vector3.MoveTowards(moved.position, Destination, speed * Time.deltaTime);
        if ((moved.position - Destination).sqrMagnitude < 0.0001f) HasPath = false;
    }
}
