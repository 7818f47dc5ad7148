// Stand-in for the game: NetworkManager, which starts a level once every player's avatar is in, and kicks players.
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

public partial class NetworkManager : MonoBehaviourPunCallbacks
{
    public static NetworkManager instance;

    /// <summary>A host reset of the engine forgets the live one.</summary>
    static NetworkManager() => UnityEngine.EngineHost.Resetting += () => instance = null;

    /// <summary>How many players reported their avatar spawned (PlayerSpawnedRPC).</summary>
    public int instantiatedPlayerAvatars;

    /// <summary>The level whose start was sent already.</summary>
    LevelGenerator levelStarted;

    void Awake()
    {
        instance = this;
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>
    /// Host: once the current level exists and every player in the room has an avatar (or has reported one), sends the
    /// level start to everyone, once per level.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        LevelGenerator level = LevelGenerator.Instance;
        if (!level || levelStarted == level || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        int players = PhotonNetwork.CurrentRoom != null ? PhotonNetwork.CurrentRoom.PlayerCount : 1;
        int avatars = Mathf.Max(instantiatedPlayerAvatars, FindObjectsByType<PlayerAvatar>(FindObjectsSortMode.None).Length);
        if (avatars < players) return;
        levelStarted = level;
        if (SemiFunc.IsMultiplayer() && photonView) photonView.RPC("AllPlayerSpawnedRPC", RpcTarget.AllBuffered);
        else AllPlayerSpawnedRPC();
    }

    /// <summary>The level start: the level generator may begin.</summary>
    [PunRPC]
    public void AllPlayerSpawnedRPC()
    {
        if (LevelGenerator.Instance) LevelGenerator.Instance.AllPlayersReady = true;
    }

    /// <summary>Host: a player's avatar is in.</summary>
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerSpawnedRPC(PhotonMessageInfo _info)
    {
        instantiatedPlayerAvatars++;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnPlayerEnteredRoom(Player newPlayer)
    {
        Debug.Log("Player joined: " + newPlayer);
    }

    public override void OnPlayerLeftRoom(Player otherPlayer)
    {
        Debug.Log("Player left: " + otherPlayer);
    }

    /// <summary>Host: removes the player from the room.</summary>
    public void KickPlayer(Player _player)
    {
        if (_player == null || _player.IsLocal || !PhotonNetwork.IsMasterClient) return;
        PhotonNetwork.CloseConnection(_player);
    }
}
