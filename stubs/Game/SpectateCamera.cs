// Stand-in for the game's SpectateCamera: the camera a dead player watches through (another player, or their own head).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class SpectateCamera : MonoBehaviour
{
    public static SpectateCamera instance;

    public enum State { Normal, Death }

    public State currentState = State.Normal;
    /// <summary>The player being watched.</summary>
    public PlayerAvatar player;
    /// <summary>Where the camera sits relative to the watched player.</summary>
    public Vector3 offset = new Vector3(0f, 2f, -3f);

    void Awake()
    {
        instance = this;
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool CheckState(State state) => currentState == state;

    public void StateSet(State state) => currentState = state;

    /// <summary>Watches the next living player after the current one.</summary>
    public void PlayerSwitch(bool _next = true)
    {
        var players = SemiFunc.PlayerGetList().FindAll(p => !p.deadSet && !p.isDisabled);
        if (players.Count == 0) { player = null; return; }
        int index = player ? players.IndexOf(player) : -1;
        index = _next ? index + 1 : index - 1;
        player = players[((index % players.Count) + players.Count) % players.Count];
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void LateUpdate()
    {
        if (currentState != State.Normal || !player) return;
        if (player.deadSet) { PlayerSwitch(); if (!player) return; }
        transform.SetPositionAndRotation(player.transform.position + player.transform.rotation * offset,
            Quaternion.LookRotation(player.transform.position - (player.transform.position + player.transform.rotation * offset) + Vector3.up));
    }
}
