// Stand-in for the game's RunManager: the run's level sequence (menu, lobby, levels, shop) and level changes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class RunManager : MonoBehaviour
{
    public static RunManager instance;

    public enum ChangeLevelType { Normal, RunLevel, LobbyMenu, MainMenu, Shop }

    /// <summary>Host: raised when a level change has finished and the new level should be built.</summary>
    public static event Action<Level> HostLevelLoad;

    static RunManager()
    {
        EngineHost.Resetting += () => HostLevelLoad = null;
    }

    public RunManagerPUN runManagerPUN;
    public Level levelMainMenu;
    public Level levelLobbyMenu;
    public Level levelLobby;
    public Level levelShop;
    public Level levelArena;
    public Level levelTutorial;
    /// <summary>The playable levels, used in turn.</summary>
    public List<Level> levels = new List<Level>();
    public Level levelCurrent;
    public int levelsCompleted;
    public bool gameOver;
    /// <summary>True from RestartScene until the new scene is in place.</summary>
    public bool restarting;
    /// <summary>True while players are handed over from the old scene to the new one.</summary>
    public bool SceneHandoffActive;
    /// <summary>Levels in a row without a cosmetic box.</summary>
    public int cosmeticWorldObjectBadLuckCount;

    void Awake()
    {
        instance = this;
        if (!runManagerPUN) runManagerPUN = GetComponentInChildren<RunManagerPUN>(true);
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>True for the levels of the run proper (not a menu, lobby, shop, arena or tutorial).</summary>
    public bool IsRunLevel(Level level)
    {
        return level && level != levelMainMenu && level != levelLobbyMenu && level != levelLobby &&
            level != levelShop && level != levelArena && level != levelTutorial;
    }

    Level NextRunLevel()
    {
        if (levels.Count == 0) return null;
        return levels[levelsCompleted % levels.Count];
    }

    /// <summary>On the master: picks the next level, tells the others and reloads the scene.</summary>
    public void ChangeLevel(bool _completedLevel, bool _levelFailed, ChangeLevelType _changeLevelType = ChangeLevelType.Normal)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || restarting) return;
        Level next;
        switch (_changeLevelType)
        {
            case ChangeLevelType.LobbyMenu: next = levelLobbyMenu; break;
            case ChangeLevelType.MainMenu: next = levelMainMenu; break;
            case ChangeLevelType.Shop: next = levelShop; break;
            case ChangeLevelType.RunLevel: next = NextRunLevel(); break;
            default:
                if (_levelFailed)
                {
                    gameOver = true;
                    next = levelArena ? levelArena : levelLobbyMenu;
                }
                else if (_completedLevel && IsRunLevel(levelCurrent))
                {
                    levelsCompleted++;
                    next = levelShop ? levelShop : NextRunLevel();
                }
                else next = NextRunLevel();
                break;
        }
        if (!next) return;
        levelCurrent = next;
        if (SemiFunc.IsMultiplayer() && runManagerPUN && runManagerPUN.photonView)
            runManagerPUN.photonView.RPC("UpdateLevelRPC", RpcTarget.Others, levelCurrent.name, levelsCompleted, gameOver);
        RestartScene();
    }

    /// <summary>A client learns the level the master chose.</summary>
    public void UpdateLevel(string _levelName, int _levelsCompleted, bool _gameOver)
    {
        Level found = FindLevel(_levelName);
        levelsCompleted = _levelsCompleted;
        gameOver = _gameOver;
        if (found && found != levelCurrent)
        {
            levelCurrent = found;
        }
    }

    Level FindLevel(string levelName)
    {
        foreach (Level level in new[] { levelMainMenu, levelLobbyMenu, levelLobby, levelShop, levelArena, levelTutorial })
            if (level && level.name == levelName) return level;
        foreach (Level level in levels)
            if (level && level.name == levelName) return level;
        return null;
    }

    /// <summary>Reloads the scene for levelCurrent: the old level is handed off, then the new one loads.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RestartScene()
    {
        if (restarting) return;
        restarting = true;
        StartCoroutine(SceneChange());
    }

    IEnumerator SceneChange()
    {
        yield return null;
        SceneHandoffFirstLegBegin();
        yield return null;
        SceneHandoffActive = false;
        restarting = false;
        HostLevelLoad?.Invoke(levelCurrent);
    }

    /// <summary>Starts handing the players over to the new scene; returns how many are carried over.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int SceneHandoffFirstLegBegin()
    {
        SceneHandoffActive = true;
        int carried = 0;
        if (GameDirector.instance)
            foreach (PlayerAvatar avatar in GameDirector.instance.PlayerList)
                if (avatar) carried++;
        return carried;
    }
}
