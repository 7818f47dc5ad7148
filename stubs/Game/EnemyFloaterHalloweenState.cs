// Stand-in for the game's EnemyFloaterHalloweenState: the seasonal look of the floater enemy, passed along when it spawns.
using Photon.Pun;
using UnityEngine;

public partial class EnemyFloaterHalloweenState : MonoBehaviour
{
    /// <summary>Whether the seasonal look is in effect for newly spawned floaters (host-facing).</summary>
    public static bool halloween;
    /// <summary>Whether this floater shows the seasonal look.</summary>
    public bool active;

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

    void Awake()
    {
        PhotonView view = GetComponentInParent<PhotonView>();
        object[] data = view ? view.InstantiationData : null;
        active = data != null && data.Length > 0 && data[0] is bool flag ? flag : halloween;
    }
}
