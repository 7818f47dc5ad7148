// Stand-in for the game's EnemyDirector: the level's register of enemies, enemy setups and the orbs dead enemies leave.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;

    public List<EnemySetup> enemiesDifficulty1 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty2 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty3 = new List<EnemySetup>();
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();
    /// <summary>Enemy orbs in the level, oldest first.</summary>
    public List<EnemyValuable> enemyValuables = new List<EnemyValuable>();
    /// <summary>The level cap on enemy orbs; the oldest orb is destroyed when a new one goes over it.</summary>
    public int enemyValuablesMax = 10;
    /// <summary>Steam IDs of players enemies do not see.</summary>
    public List<string> debugNoVision = new List<string>();

    void Awake() => instance = this;

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        enemiesSpawned.RemoveAll(enemy => !enemy);
    }

    /// <summary>Registers a new enemy orb, destroying the oldest ones over the level cap.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddEnemyValuable(EnemyValuable _newValuable)
    {
        enemyValuables.RemoveAll(orb => !orb);
        if (!_newValuable || enemyValuables.Contains(_newValuable)) return;
        enemyValuables.Add(_newValuable);
        while (enemyValuables.Count > Mathf.Max(0, enemyValuablesMax))
        {
            EnemyValuable oldest = enemyValuables[0];
            enemyValuables.RemoveAt(0);
            if (!oldest) continue;
            PhotonView view = oldest.GetComponentInParent<PhotonView>();
            if (SemiFunc.IsMultiplayer() && view) PhotonNetwork.Destroy(view.gameObject);
            else Destroy(oldest.gameObject);
        }
    }
}
