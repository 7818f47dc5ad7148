// Stand-in for the game: LobbyMenuOpen, the lobby-menu room's marker object, reachable through its instance.
using UnityEngine;

public partial class LobbyMenuOpen : MonoBehaviour
{
    public static LobbyMenuOpen instance;

    /// <summary>A host reset of the engine forgets the live one.</summary>
    static LobbyMenuOpen() => UnityEngine.EngineHost.Resetting += () => instance = null;

    void Awake()
    {
        instance = this;
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
