// Stand-in for the game's EnemySetup: an asset naming the prefabs that make up one enemy group.
using System.Collections.Generic;
using UnityEngine;

public partial class EnemySetup : ScriptableObject
{
    /// <summary>The enemy prefabs (and any group director prefab) of this setup.</summary>
    public List<PrefabRef> spawnObjects = new List<PrefabRef>();
}
