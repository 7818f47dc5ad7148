// Stand-in for the game's SemiFunc: the game's static helpers (run state, players, network role, UI positions).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class SemiFunc
{
    public enum Rarity { common, rare, epic, legendary, Uncommon, Rare, UltraRare }

    public enum itemType
    {
        drone, item_upgrade, player_upgrade, power_crystal, healthPack, tracking_gun, pocket_rocket, gravity_gun, item_gun
    }

    // ---- Network role ----

    /// <summary>True in a networked game (GameManager's game mode).</summary>
    public static bool IsMultiplayer() => GameManager.Multiplayer();

    public static bool IsMasterClient() => IsMultiplayer() && PhotonNetwork.IsMasterClient;

    /// <summary>True on the Photon master client, or in a single-player game.</summary>
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;

    // ---- Run state (from RunManager's current level) ----

    static Level Current => RunManager.instance ? RunManager.instance.levelCurrent : null;

    public static bool RunIsLevel() => RunManager.instance && RunManager.instance.IsRunLevel(Current);
    public static bool RunIsShop() => RunManager.instance && Current && Current == RunManager.instance.levelShop;
    public static bool RunIsLobby() => RunManager.instance && Current && Current == RunManager.instance.levelLobby;
    public static bool RunIsLobbyMenu() => RunManager.instance && Current && Current == RunManager.instance.levelLobbyMenu;
    public static bool RunIsArena() => RunManager.instance && Current && Current == RunManager.instance.levelArena;

    /// <summary>True in the main menu and in the lobby menu.</summary>
    public static bool MenuLevel() => RunManager.instance && Current &&
        (Current == RunManager.instance.levelMainMenu || Current == RunManager.instance.levelLobbyMenu);

    // ---- Players ----

    /// <summary>The live player avatars.</summary>
    public static List<PlayerAvatar> PlayerGetList()
    {
        var list = new List<PlayerAvatar>();
        if (GameDirector.instance)
            foreach (PlayerAvatar avatar in GameDirector.instance.PlayerList)
                if (avatar) list.Add(avatar);
        return list;
    }

    public static string PlayerGetSteamID(PlayerAvatar player) => player ? player.steamID : null;

    /// <summary>The avatar whose view has this ID, or null.</summary>
    public static PlayerAvatar PlayerAvatarGetFromPhotonID(int photonID)
    {
        foreach (PlayerAvatar avatar in PlayerGetList())
            if (avatar.photonView && avatar.photonView.ViewID == photonID) return avatar;
        return null;
    }

    /// <summary>Living, enabled avatars within the range of a point.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static List<PlayerAvatar> PlayerGetAllPlayerAvatarWithinRange(float range, Vector3 position, bool doRaycastCheck = false, LayerMask layerMask = default)
    {
        var result = new List<PlayerAvatar>();
        foreach (PlayerAvatar avatar in PlayerGetList())
        {
            if (avatar.isDisabled || avatar.deadSet) continue;
            Vector3 delta = avatar.transform.position - position;
            if (delta.sqrMagnitude > range * range) continue;
            if (doRaycastCheck && delta.sqrMagnitude > 0.0001f &&
                Physics.Raycast(position, delta.normalized, delta.magnitude, layerMask, QueryTriggerInteraction.Ignore)) continue;
            result.Add(avatar);
        }
        return result;
    }

    // ---- Input ----

    public static bool InputHold(InputKey key) => InputManager.Hold(key);

    // ---- Physics ----

    /// <summary>The layers that block sight (everything but players, triggers and ignored raycasts).</summary>
    public static LayerMask LayerMaskGetVisionObstruct()
    {
        int mask = ~0;
        foreach (string name in new[] { "Player", "Ignore Raycast", "PhysGrabObject" })
        {
            int layer = LayerMask.NameToLayer(name);
            if (layer >= 0) mask &= ~(1 << layer);
        }
        return mask;
    }

    /// <summary>Centre of the grabbable object nearest to the enemy (within 3 m), or zero when there is none.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Vector3 EnemyGetNearestPhysObject(Enemy enemy)
    {
        if (!enemy) return Vector3.zero;
        Vector3 from = enemy.CenterTransform ? enemy.CenterTransform.position : enemy.transform.position;
        PhysGrabObject best = null;
        float bestDistance = 3f;
        foreach (PhysGrabObject item in Object.FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.None))
        {
            if (!item || item.dead || item.GetComponent<EnemyRigidbody>()) continue;
            float distance = Vector3.Distance(from, item.centerPoint);
            if (distance < bestDistance) { bestDistance = distance; best = item; }
        }
        return best ? best.centerPoint : Vector3.zero;
    }

    /// <summary>All level points of the loaded level.</summary>
    public static List<LevelPoint> LevelPointsGetAll() =>
        new List<LevelPoint>(Object.FindObjectsByType<LevelPoint>(FindObjectsSortMode.None));

    // ---- UI positions (HUD canvas units, origin bottom-left) ----

    static Vector2 CanvasSize()
    {
        var hud = HUDCanvas.instance;
        if (hud && hud.rect && hud.rect.sizeDelta.x > 0f && hud.rect.sizeDelta.y > 0f) return hud.rect.sizeDelta;
        return new Vector2(Screen.width, Screen.height);
    }

    /// <summary>The mouse position in HUD canvas units.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Vector2 UIMousePosToUIPos()
    {
        Vector3 mouse = Input.mousePosition;
        Vector2 size = CanvasSize();
        return new Vector2(mouse.x / Mathf.Max(1, Screen.width) * size.x, mouse.y / Mathf.Max(1, Screen.height) * size.y);
    }

    /// <summary>A screen position in HUD canvas units.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Vector2 UIPositionToUIPosition(Vector3 position)
    {
        Vector2 size = CanvasSize();
        return new Vector2(position.x / Mathf.Max(1, Screen.width) * size.x, position.y / Mathf.Max(1, Screen.height) * size.y);
    }

    /// <summary>A world position seen by the main camera, in HUD canvas units (z is the depth).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Vector3 UIWorldToCanvasPosition(Vector3 _worldPosition)
    {
        Camera camera = Camera.main;
        if (!camera) return Vector3.zero;
        Vector3 viewport = camera.WorldToViewportPoint(_worldPosition);
        Vector2 size = CanvasSize();
        return new Vector3(viewport.x * size.x, viewport.y * size.y, viewport.z);
    }

    // ---- Saves ----

    public static void SaveFileSave()
    {
        if (StatsManager.instance) StatsManager.instance.SaveFileSave();
    }
}
