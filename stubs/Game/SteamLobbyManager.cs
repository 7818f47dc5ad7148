// Stand-in for the game's SteamLobbyManager: the Steam lobby behind the Photon room (locking, privacy, lobby data, invites).
using System.Runtime.CompilerServices;
using Photon.Pun;
using Steamworks;
using Steamworks.Data;
using UnityEngine;

public partial class SteamLobbyManager : MonoBehaviour
{
    public static SteamLobbyManager instance;

    /// <summary>The lobby this client is in (the host sets it up, e.g. with Lobby.HostCreate).</summary>
    public Lobby currentLobby;
    /// <summary>True while the lobby is not listed publicly (friends and invites only).</summary>
    public bool privateLobby = true;

    void Awake()
    {
        instance = this;
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Closes the lobby to joins.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LockLobby()
    {
        currentLobby.SetJoinable(false);
    }

    /// <summary>Opens the lobby to joins: listed publicly when asked, friends only otherwise.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnlockLobby(bool _open)
    {
        privateLobby = !_open;
        currentLobby.SetJoinable(true);
        if (_open) currentLobby.SetPublic();
        else currentLobby.SetFriendsOnly();
    }

    /// <summary>Writes the Photon room's name and region into the lobby so members can find the room.</summary>
    public void SetLobbyData(string _roomName)
    {
        currentLobby.SetData("RoomName", _roomName ?? "");
        currentLobby.SetData("Region", PhotonNetwork.CloudRegion ?? "");
    }

    /// <summary>Opens Steam's invite dialog for the lobby.</summary>
    public void OpenSteamOverlayToInvite()
    {
        if (currentLobby.Id.IsValid) SteamFriends.OpenGameInviteOverlay(currentLobby.Id);
    }
}
