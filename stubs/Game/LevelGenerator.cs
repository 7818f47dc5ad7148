// Stand-in for the game: LevelGenerator, which sets up a level's tiles, navigation and player spawns, in step with every client.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

/// <remarks>
/// The host (or a solo player) runs <see cref="Generate"/>: it waits for the level start (AllPlayerSpawnedRPC, sent by the
/// NetworkManager once every player's avatar is there; a solo run does not wait), prepares the prefabs (PrefabsLoadRPC
/// to the others), sets every module's connections (ModuleConnectionSet[Mega], counted against ModulesSpawnedTarget,
/// which goes to the others with ModuleAmountRPC), sets up navigation (NavMeshSetupRPC), spawns the players and finishes
/// with GenerateDone for everyone. A guest follows those RPCs and reports ModulesReadyRPC once it has all modules.
/// </remarks>
public partial class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;

    /// <summary>A host reset of the engine forgets the live one.</summary>
    static LevelGenerator() => UnityEngine.EngineHost.Resetting += () => Instance = null;

    public PhotonView PhotonView;
    public Level Level;
    /// <summary>The root of the level's tiles and rooms.</summary>
    public GameObject LevelParent;
    public GameObject PlayerDeathHeadPrefab;
    public GameObject PlayerTumblePrefab;
    public List<LevelPoint> LevelPathPoints = new List<LevelPoint>();

    /// <summary>True once generation finished on this client.</summary>
    public bool Generated;
    /// <summary>How many modules the level has (on a guest: as the host announced).</summary>
    public int ModulesSpawnedTarget;
    /// <summary>How many modules have their connections set on this client.</summary>
    public int ModulesSpawned;
    /// <summary>Set by the level start (AllPlayerSpawnedRPC).</summary>
    public bool AllPlayersReady;
    /// <summary>Host: the players that reported their modules ready, and their spawn.</summary>
    public HashSet<int> ModulesReadyPlayers = new HashSet<int>();
    public HashSet<int> PlayersSpawned = new HashSet<int>();

    bool modulesReadySent;

    void Awake()
    {
        Instance = this;
        if (!PhotonView) PhotonView = GetComponent<PhotonView>();
    }

    void Start()
    {
        if (!PhotonView) PhotonView = GetComponent<PhotonView>();
        if (SemiFunc.IsMasterClientOrSingleplayer()) StartCoroutine(Generate());
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator Generate()
    {
        while (SemiFunc.IsMultiplayer() && !AllPlayersReady) yield return null;
        yield return PrefabsPrepare();
        ModulesSetup();
        yield return null;
        NavMeshSetup();
        PlayerSpawn();
        yield return null;
        if (SemiFunc.IsMultiplayer() && PhotonView) PhotonView.RPC("GenerateDone", RpcTarget.AllBuffered);
        else GenerateDone();
    }

    /// <summary>Gets the level's prefabs ready here and tells the other clients to do the same.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator PrefabsPrepare()
    {
        if (SemiFunc.IsMultiplayer() && PhotonView) PhotonView.RPC("PrefabsLoadRPC", RpcTarget.Others);
        PrefabsLoad();
        yield return null;
    }

    [PunRPC]
    public void PrefabsLoadRPC() => PrefabsLoad();

    void PrefabsLoad()
    {
    }

    IEnumerable<Module> Modules() =>
        (LevelParent ? LevelParent.GetComponentsInChildren<Module>() : FindObjectsByType<Module>(FindObjectsSortMode.None))
        .OrderBy(m => m.gridY).ThenBy(m => m.gridX);

    /// <summary>Connects each module to the modules beside it on the grid.</summary>
    void ModulesSetup()
    {
        var modules = Modules().ToList();
        var cells = new HashSet<(int, int)>();
        foreach (Module module in modules)
        {
            int size = module.mega ? 2 : 1;
            for (int x = 0; x < size; x++)
            for (int y = 0; y < size; y++)
                cells.Add((module.gridX + x, module.gridY + y));
        }
        ModulesSpawnedTarget = modules.Count;
        if (SemiFunc.IsMultiplayer() && PhotonView) PhotonView.RPC("ModuleAmountRPC", RpcTarget.Others, ModulesSpawnedTarget);
        bool first = true;
        foreach (Module module in modules)
        {
            int x = module.gridX, y = module.gridY;
            bool isFirst = module.StartRoom || (first && !modules.Any(m => m.StartRoom));
            first = false;
            if (module.mega)
                module.ModuleConnectionSetMega(cells.Contains((x + 1, y + 2)), cells.Contains((x, y + 2)),
                    cells.Contains((x + 2, y + 1)), cells.Contains((x + 2, y)), cells.Contains((x + 1, y - 1)),
                    cells.Contains((x, y - 1)), cells.Contains((x - 1, y + 1)), cells.Contains((x - 1, y)), isFirst);
            else
                module.ModuleConnectionSet(cells.Contains((x, y + 1)), cells.Contains((x, y - 1)),
                    cells.Contains((x + 1, y)), cells.Contains((x - 1, y)), isFirst);
        }
    }

    /// <summary>The host announces how many modules the level has.</summary>
    [PunRPC]
    public void ModuleAmountRPC(int amount)
    {
        ModulesSpawnedTarget = amount;
        CheckModulesReady();
    }

    /// <summary>A module of this level got its connections.</summary>
    public void ModuleSetupDone()
    {
        ModulesSpawned++;
        CheckModulesReady();
    }

    void CheckModulesReady()
    {
        if (modulesReadySent || SemiFunc.IsMasterClientOrSingleplayer() || ModulesSpawned < ModulesSpawnedTarget) return;
        modulesReadySent = true;
        if (PhotonView) PhotonView.RPC("ModulesReadyRPC", RpcTarget.MasterClient);
    }

    /// <summary>Host: a client has all the level's modules.</summary>
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModulesReadyRPC(PhotonMessageInfo _info)
    {
        if (_info.Sender != null) ModulesReadyPlayers.Add(_info.Sender.ActorNumber);
    }

    /// <summary>Sets up the level's navigation everywhere.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void NavMeshSetup()
    {
        if (SemiFunc.IsMultiplayer() && PhotonView) PhotonView.RPC("NavMeshSetupRPC", RpcTarget.AllBuffered);
        else NavMeshSetupRPC();
    }

    [PunRPC]
    public void NavMeshSetupRPC()
    {
    }

    /// <summary>Places every player that has not spawned yet on the level's spawn points, one point each in turn.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerSpawn()
    {
        List<SpawnPoint> points = FindObjectsByType<SpawnPoint>(FindObjectsSortMode.None)
            .Where(point => point && !point.debug && point.gameObject.scene == gameObject.scene).ToList();
        if (points.Count == 0) return;
        int next = 0;
        foreach (PlayerAvatar avatar in SemiFunc.PlayerGetList())
        {
            if (!avatar || avatar.spawned) continue;
            Transform point = points[next++ % points.Count].transform;
            avatar.Spawn(point.position, point.rotation, false);
        }
    }

    /// <summary>Host: a client's avatar stands on the level.</summary>
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerSpawnedRPC(PhotonMessageInfo _info)
    {
        if (_info.Sender != null) PlayersSpawned.Add(_info.Sender.ActorNumber);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateDone()
    {
        GenerateDoneApply();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void GenerateDoneApply()
    {
        Generated = true;
    }
}
