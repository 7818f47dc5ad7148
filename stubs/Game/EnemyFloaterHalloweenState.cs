// Stand-in for the game's EnemyFloaterHalloweenState: the seasonal look of the floater enemy, passed along when it spawns.
using UnityEngine;

public partial class EnemyFloaterHalloweenState : MonoBehaviour
{
    /// <summary>Whether the seasonal look is in effect for newly spawned floaters (host-facing).</summary>
    public static bool halloween;

    static EnemyFloaterHalloweenState()
    {
        EngineHost.Resetting += () => halloween = false;
    }

    /// <summary>
    /// Instantiation data for spawning <paramref name="prefab"/> over the network: the seasonal flag when the
    /// prefab carries this component, otherwise null.
    /// </summary>
    public static object[] SpawnData(PrefabRef prefab)
    {
        GameObject body = prefab != null && prefab.IsValid() ? prefab.Prefab : null;
        if (!body || !body.GetComponentInChildren<EnemyFloaterHalloweenState>(true)) return null;
        return new object[] { halloween };
    }
}
