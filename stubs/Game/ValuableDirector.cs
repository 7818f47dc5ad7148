// Stand-in for the game's ValuableDirector: spawns and tracks a level's valuables and cosmetic boxes.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class ValuableDirector : MonoBehaviour
{
    public static ValuableDirector instance;

    public enum CosmeticWorldObjectDebug { None, NoCosmetics, Everything }

    public PhotonView PhotonView;
    /// <summary>Every valuable alive in the level.</summary>
    public List<ValuableObject> valuableList = new List<ValuableObject>();

    public List<CosmeticWorldObjectSetup> cosmeticWorldObjectSetups = new List<CosmeticWorldObjectSetup>();
    public CosmeticWorldObjectDebug cosmeticWorldObjectDebug;
    /// <summary>Levels per cosmetic loop.</summary>
    public int cosmeticWorldObjectsLevelLoop = 5;
    /// <summary>Most loops counted at once.</summary>
    public int cosmeticWorldObjectsLevelLoopsMax = 3;
    /// <summary>Spawn chance (0..1) over the progress through a loop.</summary>
    public AnimationCurve cosmeticWorldObjectsSpawnCurve;

    void Awake()
    {
        instance = this;
        if (!PhotonView) PhotonView = GetComponent<PhotonView>();
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Spawns one valuable in a loot volume (a room object when networked).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject SpawnValuable(PrefabRef _valuable, ValuableVolume _volume, string _path)
    {
        if (!_volume || (_valuable == null && string.IsNullOrEmpty(_path))) return null;
        string path = string.IsNullOrEmpty(_path) ? _valuable.ResourcePath : _path;
        Transform spot = _volume.transform;
        GameObject spawned;
        if (SemiFunc.IsMultiplayer()) spawned = PhotonNetwork.InstantiateRoomObject(path, spot.position, spot.rotation);
        else
        {
            GameObject prefab = _valuable != null ? _valuable.Prefab : Resources.Load<GameObject>(path);
            spawned = prefab ? Instantiate(prefab, spot.position, spot.rotation) : null;
        }
        if (spawned)
        {
            var valuable = spawned.GetComponent<ValuableObject>();
            if (valuable) valuable.volumeType = _volume.VolumeType;
        }
        return spawned;
    }

    [PunRPC]
    public void ValuablesTargetSetRPC(int _amount, PhotonMessageInfo _info = default)
    {
    }

    [PunRPC]
    public void CosmeticWorldObjectTargetSetRPC(int _amount, PhotonMessageInfo _info = default)
    {
    }

    [PunRPC]
    public void VolumesAndSwitchSetupRPC(PhotonMessageInfo _info = default)
    {
    }

    /// <summary>Whole cosmetic loops completed in this run.</summary>
    public int CosmeticWorldObjectLevelLoopsGet()
    {
        if (cosmeticWorldObjectsLevelLoop <= 0 || !RunManager.instance) return 0;
        return RunManager.instance.levelsCompleted / cosmeticWorldObjectsLevelLoop;
    }

    /// <summary>Completed loops, capped at cosmeticWorldObjectsLevelLoopsMax.</summary>
    public int CosmeticWorldObjectLevelLoopsClampedGet()
    {
        return Mathf.Clamp(CosmeticWorldObjectLevelLoopsGet(), 0, Mathf.Max(0, cosmeticWorldObjectsLevelLoopsMax));
    }
}
