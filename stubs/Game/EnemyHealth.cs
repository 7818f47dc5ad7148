// Stand-in for the game's EnemyHealth: an enemy's hit points, lowered by hurt messages until it dies.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class EnemyHealth : MonoBehaviour
{
    public Enemy enemy;
    public PhotonView photonView;
    /// <summary>Maximum health.</summary>
    public int health = 100;
    /// <summary>Health left.</summary>
    public int healthCurrent;
    public bool dead;

    void Awake()
    {
        if (!enemy) enemy = GetComponentInParent<Enemy>();
        if (!photonView) photonView = GetComponentInParent<PhotonView>();
    }

    void Start()
    {
        if (!photonView) photonView = GetComponentInParent<PhotonView>();
        // A host may set the maximum after the component was added.
        if (healthCurrent <= 0 && !dead) healthCurrent = health;
    }

    /// <summary>Damages the enemy; in a networked game the master client sends the hurt to everyone.</summary>
    public void Hurt(int _damage, Vector3 _hurtDirection)
    {
        if (dead || _damage <= 0 || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (SemiFunc.IsMultiplayer() && photonView) photonView.RPC("HurtRPC", RpcTarget.All, _damage, _hurtDirection);
        else HurtRPC(_damage, _hurtDirection);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HurtRPC(int _damage, Vector3 _hurtDirection, PhotonMessageInfo _info = default)
    {
        if (dead || _damage <= 0) return;
        // Hurt before Start: the enemy still has its full health.
        if (healthCurrent <= 0) healthCurrent = health;
        healthCurrent = Mathf.Max(0, healthCurrent - _damage);
        if (healthCurrent == 0) Death();
    }

    void Death()
    {
        dead = true;
        if (enemy)
        {
            enemy.CurrentState = EnemyState.Despawn;
            if (enemy.EnemyParent) enemy.EnemyParent.Despawn();
        }
    }
}
