// Stand-in for the game's GameManager: whether the game is single player or networked, and the lobby size limits.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class GameManager : MonoBehaviour
{
    public static GameManager instance;

    /// <summary>0 = single player, 1 = multiplayer.</summary>
    public int gameMode;
    /// <summary>The most players a Photon room may hold.</summary>
    public int maxPlayersPhoton = 20;
    /// <summary>Whether the lobby is offered to random matchmaking.</summary>
    public bool connectRandom;

    void Awake() => instance = this;

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool Multiplayer() => instance && instance.gameMode == 1;

    /// <summary>Sets the player limit of the current room and Steam lobby, kept within 1..maxPlayersPhoton.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMaxPlayers(int _maxPlayers)
    {
        int limit = Mathf.Clamp(_maxPlayers, 1, Mathf.Max(1, maxPlayersPhoton));
        if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient && PhotonNetwork.CurrentRoom != null)
            PhotonNetwork.CurrentRoom.MaxPlayers = limit;
        if (SteamLobbyManager.instance)
        {
            var lobby = SteamLobbyManager.instance.currentLobby;
            if (lobby.Id.IsValid) lobby.MaxMembers = limit;
        }
    }
}
