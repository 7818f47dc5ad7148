// Stand-in for the game's Enemy: an enemy's brain, holding its state, its chase target and its parts (health, vision, navigation).
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class Enemy : MonoBehaviour
{
    public EnemyState CurrentState = EnemyState.Roaming;
    public EnemyParent EnemyParent;
    public PhotonView photonView;

    public bool HasHealth;
    public EnemyHealth Health;
    public Transform CenterTransform;

    public EnemyVision Vision;
    public EnemyNavMeshAgent NavMeshAgent;
    public EnemyStateChaseBegin StateChaseBegin;
    public EnemyStateInvestigate StateInvestigate;

    public PlayerAvatar TargetPlayerAvatar;
    public int TargetPlayerViewID;
    /// <summary>Where the nearest loose object is that a roaming enemy turns to (zero when none is within 3 m).</summary>
    public Vector3 LookAtPoint;

    /// <summary>Seconds spent in the current state.</summary>
    public float StateTimer;
    /// <summary>How long a chase lasts once the target stops being seen before it ends.</summary>
    public float chaseSeconds = 8f;
    EnemyState timedState;

    void Awake() => FindParts();

    void Start() => FindParts();

    void FindParts()
    {
        if (!EnemyParent) EnemyParent = GetComponentInParent<EnemyParent>();
        if (EnemyParent && !EnemyParent.Enemy) EnemyParent.Enemy = this;
        if (!photonView) photonView = GetComponentInParent<PhotonView>();
        if (!Health) Health = GetComponentInChildren<EnemyHealth>(true);
        HasHealth = Health;
        if (!Vision) Vision = GetComponentInChildren<EnemyVision>(true);
        if (!NavMeshAgent) NavMeshAgent = GetComponentInChildren<EnemyNavMeshAgent>(true);
        if (!StateChaseBegin) StateChaseBegin = GetComponentInChildren<EnemyStateChaseBegin>(true);
        if (!StateInvestigate) StateInvestigate = GetComponentInChildren<EnemyStateInvestigate>(true);
        if (!CenterTransform) CenterTransform = transform;
        if (Health && !Health.enemy) Health.enemy = this;
        if (Vision && !Vision.Enemy) Vision.Enemy = this;
        if (StateChaseBegin && !StateChaseBegin.enemy) StateChaseBegin.enemy = this;
        if (StateInvestigate && !StateInvestigate.enemy) StateInvestigate.enemy = this;
    }

    /// <summary>Starts a chase of the given player: the player becomes the pending target and the enemy begins to chase.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetChaseTarget(PlayerAvatar playerAvatar)
    {
        if (!playerAvatar || playerAvatar.deadSet || playerAvatar.isDisabled) return;
        if (StateChaseBegin) StateChaseBegin.TargetPlayer = playerAvatar;
        TargetPlayerAvatar = playerAvatar;
        TargetPlayerViewID = playerAvatar.photonView ? playerAvatar.photonView.ViewID : 0;
        if (CurrentState != EnemyState.Chase && CurrentState != EnemyState.ChaseSlow)
            CurrentState = EnemyState.ChaseBegin;
        StateTimer = 0f;
    }

    /// <summary>Registers a player (by view ID) with this enemy's senses.</summary>
    public void PlayerAdded(int photonID)
    {
        if (!Vision) return;
        Vision.VisionTriggered[photonID] = false;
        Vision.VisionsTriggered[photonID] = 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (timedState != CurrentState) { timedState = CurrentState; StateTimer = 0f; }
        StateTimer += Time.deltaTime;
        switch (CurrentState)
        {
            case EnemyState.Spawn:
                CurrentState = EnemyState.Roaming;
                break;
            case EnemyState.Roaming:
                LookAtPoint = SemiFunc.EnemyGetNearestPhysObject(this);
                break;
            case EnemyState.ChaseBegin:
                // The pending target becomes the chased one.
                PlayerAvatar pending = StateChaseBegin ? StateChaseBegin.TargetPlayer : TargetPlayerAvatar;
                if (StateChaseBegin) StateChaseBegin.TargetPlayer = null;
                if (pending && !pending.deadSet && !pending.isDisabled)
                {
                    TargetPlayerAvatar = pending;
                    TargetPlayerViewID = pending.photonView ? pending.photonView.ViewID : 0;
                    CurrentState = EnemyState.Chase;
                }
                else CurrentState = EnemyState.Roaming;
                break;
            case EnemyState.Chase:
            case EnemyState.ChaseSlow:
                if (!TargetPlayerAvatar || TargetPlayerAvatar.deadSet || TargetPlayerAvatar.isDisabled || StateTimer > chaseSeconds)
                {
                    CurrentState = EnemyState.ChaseEnd;
                    break;
                }
                if (NavMeshAgent) NavMeshAgent.SetDestination(TargetPlayerAvatar.transform.position);
                break;
            case EnemyState.ChaseEnd:
                TargetPlayerAvatar = null;
                TargetPlayerViewID = 0;
                if (NavMeshAgent) NavMeshAgent.ResetPath();
                CurrentState = EnemyState.Roaming;
                break;
            case EnemyState.Investigate:
                // Investigation ends once the point is reached.
                if (!NavMeshAgent || !NavMeshAgent.HasPath) CurrentState = EnemyState.Roaming;
                break;
            case EnemyState.Stunned:
                if (StateTimer > 2f) CurrentState = EnemyState.Roaming;
                break;
        }
    }
}
