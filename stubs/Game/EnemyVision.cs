// Stand-in for the game's EnemyVision: an enemy's eyes, noticing players in range and starting chases.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class EnemyVision : MonoBehaviour
{
    public Enemy Enemy;
    /// <summary>Per player view ID: whether the player is seen right now.</summary>
    public Dictionary<int, bool> VisionTriggered = new Dictionary<int, bool>();
    /// <summary>Per player view ID: how many times the player has been seen in a row.</summary>
    public Dictionary<int, int> VisionsTriggered = new Dictionary<int, int>();
    /// <summary>How far the enemy sees, in metres.</summary>
    public float VisionDistance = 12f;
    /// <summary>Players nearer than this are noticed even outside the vision checks.</summary>
    public float NearDistance = 2f;

    void Awake()
    {
        if (!Enemy) Enemy = GetComponentInParent<Enemy>();
    }

    /// <summary>A player was seen: the sighting is counted and the enemy turns on the player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void VisionTrigger(int playerID, PlayerAvatar player, bool culled, bool playerNear)
    {
        if (!player) return;
        VisionTriggered[playerID] = true;
        VisionsTriggered[playerID] = VisionsTriggered.GetValueOrDefault(playerID) + 1;
        if (Enemy && !culled) Enemy.SetChaseTarget(player);
    }

    void Update()
    {
        if (!Enemy || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (Enemy.EnemyParent && !Enemy.EnemyParent.Spawned) return;
        if (Enemy.CurrentState != EnemyState.Roaming && Enemy.CurrentState != EnemyState.Investigate) return;
        Vector3 eyes = Enemy.CenterTransform ? Enemy.CenterTransform.position : transform.position;
        var seen = new HashSet<int>();
        // Players in range with nothing blocking the line of sight.
        foreach (PlayerAvatar player in SemiFunc.PlayerGetAllPlayerAvatarWithinRange(VisionDistance, eyes, true, SemiFunc.LayerMaskGetVisionObstruct()))
        {
            if (!player || player.isDisabled || player.deadSet) continue;
            // Players on the director's no-vision list are never noticed.
            if (EnemyDirector.instance && !string.IsNullOrEmpty(player.steamID) &&
                EnemyDirector.instance.debugNoVision.Contains(player.steamID)) continue;
            int id = player.photonView ? player.photonView.ViewID : player.GetInstanceID();
            seen.Add(id);
            bool near = (player.transform.position - eyes).sqrMagnitude <= NearDistance * NearDistance;
            VisionTrigger(id, player, false, near);
            if (Enemy.CurrentState != EnemyState.Roaming && Enemy.CurrentState != EnemyState.Investigate) break;
        }
        foreach (int id in new List<int>(VisionTriggered.Keys))
            if (!seen.Contains(id))
            {
                VisionTriggered[id] = false;
                VisionsTriggered[id] = 0;
            }
    }
}
