// Stand-in for the game's EnemyBangDirector: the group controller of the "bang" enemies.
using UnityEngine;

public partial class EnemyBangDirector : MonoBehaviour
{
    public static EnemyBangDirector instance;

    void Awake() => instance = this;

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
