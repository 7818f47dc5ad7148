// Stand-in for the game's PlayerHealth: a player's hit points (hurt, heal, death at zero, network sync).
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class PlayerHealth : MonoBehaviour
{
    public PhotonView photonView;
    public PlayerAvatar playerAvatar;
    public int health = 100;
    public int maxHealth = 100;
    /// <summary>True once this copy knows the player's real health (own player, or an UpdateHealthRPC arrived).</summary>
    public bool healthSet;

    void Awake()
    {
        if (!photonView) photonView = GetComponentInParent<PhotonView>();
        if (!playerAvatar) playerAvatar = GetComponentInParent<PlayerAvatar>();
    }

    void Start()
    {
        if (!photonView) photonView = GetComponentInParent<PhotonView>();
        if (!playerAvatar) playerAvatar = GetComponentInParent<PlayerAvatar>();
        // The owner (or a single-player game) knows its own health from the start.
        if (!SemiFunc.IsMultiplayer() || !photonView || photonView.IsMine) healthSet = true;
    }

    /// <summary>Damage to the player this client owns; zero health kills. Saving grace leaves 1 HP instead.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int damage, bool savingGrace, int enemyIndex = -1)
    {
        if (damage <= 0 || health <= 0 || (playerAvatar && playerAvatar.deadSet)) return;
        int next = health - damage;
        if (next <= 0 && savingGrace && health > 1) next = 1;
        health = Mathf.Max(0, next);
        SyncHealth();
        if (health <= 0 && playerAvatar) playerAvatar.PlayerDeath(enemyIndex);
    }

    /// <summary>Damage dealt by someone else: the owner of the player applies it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex = -1)
    {
        if (damage <= 0) return;
        if (SemiFunc.IsMultiplayer() && photonView && !photonView.IsMine)
            photonView.RPC("HurtOtherRPC", photonView.Owner, damage, hurtPosition, savingGrace, enemyIndex);
        else Hurt(damage, savingGrace, enemyIndex);
    }

    [PunRPC]
    public void HurtOtherRPC(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex, PhotonMessageInfo _info = default)
    {
        if (!photonView || photonView.IsMine) Hurt(damage, savingGrace, enemyIndex);
    }

    /// <summary>Heals this client's own player, up to maxHealth.</summary>
    public void Heal(int healAmount, bool effect = true)
    {
        if (healAmount <= 0 || health <= 0 || (playerAvatar && playerAvatar.deadSet)) return;
        health = Mathf.Clamp(health + healAmount, 0, maxHealth);
        SyncHealth();
    }

    /// <summary>Heals any player, up to maxHealth; in a networked game every client applies it.</summary>
    public void HealOther(int healAmount, bool effect = true)
    {
        if (healAmount <= 0) return;
        if (SemiFunc.IsMultiplayer() && photonView) photonView.RPC("HealOtherRPC", RpcTarget.All, healAmount, effect);
        else Heal(healAmount, effect);
    }

    [PunRPC]
    public void HealOtherRPC(int healAmount, bool effect, PhotonMessageInfo _info = default)
    {
        if (healAmount <= 0 || health <= 0 || (playerAvatar && playerAvatar.deadSet)) return;
        health = Mathf.Clamp(health + healAmount, 0, maxHealth);
    }

    [PunRPC]
    public void UpdateHealthRPC(int healthNew, int healthMax, bool effect, bool hurt, PhotonMessageInfo _info = default)
    {
        maxHealth = Mathf.Max(1, healthMax);
        health = Mathf.Clamp(healthNew, 0, maxHealth);
        healthSet = true;
    }

    /// <summary>The owner tells the other clients its new health.</summary>
    void SyncHealth()
    {
        if (SemiFunc.IsMultiplayer() && photonView && photonView.IsMine)
            photonView.RPC("UpdateHealthRPC", RpcTarget.Others, health, maxHealth, false, false);
    }
}
