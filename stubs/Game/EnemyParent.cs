// Stand-in for the game's EnemyParent: the root of one enemy, which registers it with the director and spawns it into the level.
using UnityEngine;

public partial class EnemyParent : MonoBehaviour
{
    public Enemy Enemy;
    public string enemyName = "";
    /// <summary>The body shown while the enemy is spawned.</summary>
    public GameObject EnableObject;
    public bool Spawned;
    /// <summary>Set once the enemy is set up; only then does it join the director's list.</summary>
    public bool SetupDone;
    public LevelPoint firstSpawnPoint;
    public bool firstSpawnPointUsed;

    void Awake()
    {
        if (!Enemy) Enemy = GetComponentInChildren<Enemy>(true);
        if (Enemy) Enemy.EnemyParent = this;
    }

    void Update()
    {
        if (!SetupDone || !EnemyDirector.instance) return;
        if (!EnemyDirector.instance.enemiesSpawned.Contains(this)) EnemyDirector.instance.enemiesSpawned.Add(this);
    }

    /// <summary>Puts the enemy into the level at its first spawn point (or where it stands) and wakes it.</summary>
    public void Spawn()
    {
        if (!Enemy) Enemy = GetComponentInChildren<Enemy>(true);
        Vector3 position = transform.position;
        if (firstSpawnPoint && !firstSpawnPointUsed) position = firstSpawnPoint.transform.position;
        firstSpawnPointUsed = true;
        if (Enemy) Enemy.transform.position = position;
        else transform.position = position;
        if (EnableObject) EnableObject.SetActive(true);
        Spawned = true;
        if (Enemy)
        {
            Enemy.CurrentState = EnemyState.Spawn;
            if (Enemy.Health)
            {
                Enemy.Health.dead = false;
                Enemy.Health.healthCurrent = Enemy.Health.health;
            }
        }
    }

    /// <summary>Takes the enemy out of the level (it stays registered and can spawn again).</summary>
    public void Despawn()
    {
        Spawned = false;
        if (EnableObject) EnableObject.SetActive(false);
        if (Enemy)
        {
            Enemy.CurrentState = EnemyState.Despawn;
            Enemy.TargetPlayerAvatar = null;
            Enemy.TargetPlayerViewID = 0;
        }
    }
}
