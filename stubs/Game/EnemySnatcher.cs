// Stand-in for the game's EnemySnatcher (the "pony"): an enemy that locks onto one player and attacks it with kicks, punches and a zap.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class EnemySnatcher : MonoBehaviour
{
    public Enemy enemy;
    /// <summary>The player being hunted.</summary>
    private PlayerAvatar playerTarget;
    public int backKickDamage = 20;
    public int frontPunchDamage = 30;

    void Awake()
    {
        if (!enemy) enemy = GetComponentInParent<Enemy>();
    }

    /// <summary>The host checks each frame whether the hunted player is lost; the hunt (the enemy's chase) then ends.</summary>
    void Update()
    {
        if (!playerTarget || !SemiFunc.IsMasterClientOrSingleplayer() || !PlayerTargetLost()) return;
        playerTarget = null;
        if (enemy) enemy.CurrentState = EnemyState.ChaseEnd;
    }

    /// <summary>Makes <paramref name="_player"/> the hunted player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPlayerTarget(PlayerAvatar _player)
    {
        if (!_player || _player.deadSet || _player.isDisabled) return;
        playerTarget = _player;
        if (enemy) enemy.SetChaseTarget(_player);
    }

    /// <summary>True when the hunted player is gone, dead or disabled (the hunt is then over).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PlayerTargetLost()
    {
        bool lost = !playerTarget || playerTarget.deadSet || playerTarget.isDisabled;
        if (lost) playerTarget = null;
        return lost;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BackKickHitApply(PlayerAvatar _player) => Hit(_player, backKickDamage);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FrontPunchHitApply(PlayerAvatar _player) => Hit(_player, frontPunchDamage);

    /// <summary>The zap kills the player outright.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DeathZapPlayerApply(PlayerAvatar _player)
    {
        if (!_player || !_player.playerHealth) return;
        Hit(_player, Mathf.Max(1, _player.playerHealth.health));
    }

    void Hit(PlayerAvatar player, int damage)
    {
        if (!player || player.deadSet || !player.playerHealth) return;
        player.playerHealth.HurtOther(damage, transform.position, false);
        // The blow knocks the player over for a second.
        if (player.tumble && player.tumble.photonView) player.tumble.photonView.RPC("TumbleStunTimeRPC", RpcTarget.All, 1f);
    }
}
