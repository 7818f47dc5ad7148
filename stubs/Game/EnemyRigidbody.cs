// Stand-in for the game's EnemyRigidbody: the physical body of an enemy (a grabbable object that is not loot).
using UnityEngine;

public partial class EnemyRigidbody : MonoBehaviour
{
    public Enemy enemy;
    public Rigidbody rb;

    void Awake()
    {
        if (!enemy) enemy = GetComponentInParent<Enemy>();
        if (!rb) rb = GetComponent<Rigidbody>();
    }
}
