// Stand-in for the game's GameDirector: the list of players in the game and the level's overall phase.
using System.Collections.Generic;
using UnityEngine;

public partial class GameDirector : MonoBehaviour
{
    public enum gameState
    {
        Load,
        Start,
        Main
    }

    public static GameDirector instance;

    /// <summary>Every player avatar in the game.</summary>
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
    public gameState currentState = gameState.Load;

    LevelGenerator seenLevel;

    void Awake()
    {
        instance = this;
        // Avatars that already exist join the list.
        foreach (PlayerAvatar avatar in FindObjectsByType<PlayerAvatar>(FindObjectsSortMode.None))
            if (avatar && !PlayerList.Contains(avatar)) PlayerList.Add(avatar);
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    void Update()
    {
        PlayerList.RemoveAll(avatar => !avatar);
        // A new level starts loading again.
        if (seenLevel != LevelGenerator.Instance)
        {
            seenLevel = LevelGenerator.Instance;
            currentState = gameState.Load;
        }
        switch (currentState)
        {
            // The level starts once it has been generated, and play begins on the next frame.
            case gameState.Load:
                if (LevelGenerator.Instance && LevelGenerator.Instance.Generated) currentState = gameState.Start;
                break;
            case gameState.Start:
                currentState = gameState.Main;
                break;
        }
    }
}
