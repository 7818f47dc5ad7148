// Stand-in for the game's PlayerAvatar: one player's body in the level (spawn, death, revive, loading handshake).
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class PlayerAvatar : MonoBehaviour
{
    /// <summary>The local player's avatar.</summary>
    public static PlayerAvatar instance;

    public PhotonView photonView;
    public string steamID = "";
    public string playerName = "";
    /// <summary>True for the avatar this client controls (set in Awake from the view, or by the host).</summary>
    public bool isLocal;
    public bool spawned;
    public bool deadSet;
    /// <summary>Hidden and out of play (dead, or not spawned yet).</summary>
    public bool isDisabled;
    public bool isTumbling;
    public bool finalHeal;
    public bool levelAnimationCompleted;
    /// <summary>The movement input this player last gave (sent by its owner).</summary>
    public Vector3 InputDirectionRaw;

    public PlayerHealth playerHealth;
    public PlayerDeathHead playerDeathHead;
    public PlayerTumble tumble;
    public PhysGrabber physGrabber;

    /// <summary>Health the player has right after a revive.</summary>
    public int reviveHealth = 1;
    /// <summary>Health given back once when the player reaches the truck at the end of a level.</summary>
    public int finalHealAmount = 25;

    void Awake()
    {
        if (!photonView) photonView = GetComponent<PhotonView>();
        if (!playerHealth) playerHealth = GetComponentInChildren<PlayerHealth>(true);
        if (!physGrabber) physGrabber = GetComponentInChildren<PhysGrabber>(true);
        if (playerHealth && !playerHealth.playerAvatar) playerHealth.playerAvatar = this;
        if (physGrabber && !physGrabber.playerAvatar) physGrabber.playerAvatar = this;
        if (!isLocal) isLocal = !photonView || photonView.IsMine || !SemiFunc.IsMultiplayer();
        if (isLocal && !instance) instance = this;
        if (GameDirector.instance && !GameDirector.instance.PlayerList.Contains(this))
            GameDirector.instance.PlayerList.Add(this);
    }

    void Start()
    {
        // A host may build the director after the avatar.
        if (GameDirector.instance && !GameDirector.instance.PlayerList.Contains(this))
            GameDirector.instance.PlayerList.Add(this);
        // The view's owner may be set after Awake (network instantiation).
        if (!isLocal) isLocal = !photonView || photonView.IsMine || !SemiFunc.IsMultiplayer();
        if (isLocal && !instance) instance = this;
    }

    void OnDestroy()
    {
        if (GameDirector.instance) GameDirector.instance.PlayerList.Remove(this);
        if (instance == this) instance = null;
    }

    /// <summary>Places the player at a spawn point; networked games tell every client.</summary>
    public void Spawn(Vector3 position, Quaternion rotation, bool _moveController = true)
    {
        if (SemiFunc.IsMultiplayer() && photonView) photonView.RPC("SpawnRPC", RpcTarget.All, position, rotation, _moveController);
        else SpawnRPC(position, rotation, _moveController);
    }

    [PunRPC]
    public void SpawnRPC(Vector3 position, Quaternion rotation, bool _moveController, PhotonMessageInfo _info = default)
    {
        transform.SetPositionAndRotation(position, rotation);
        var body = GetComponent<Rigidbody>();
        if (body) { body.position = position; body.rotation = rotation; body.velocity = Vector3.zero; }
        if (_moveController && isLocal && PlayerController.instance && PlayerController.instance.playerAvatarScript == this)
            PlayerController.instance.transform.SetPositionAndRotation(position, rotation);
        spawned = true;
        if (!deadSet) isDisabled = false;
    }

    /// <summary>Called by PlayerHealth when health reaches zero.</summary>
    public void PlayerDeath(int enemyIndex)
    {
        if (deadSet) return;
        if (SemiFunc.IsMultiplayer() && photonView) photonView.RPC("PlayerDeathRPC", RpcTarget.All, enemyIndex);
        else PlayerDeathRPC(enemyIndex);
    }

    [PunRPC]
    public void PlayerDeathRPC(int enemyIndex, PhotonMessageInfo _info = default)
    {
        if (deadSet) return;
        deadSet = true;
        isDisabled = true;
        isTumbling = false;
        if (playerHealth) playerHealth.health = 0;
        if (!playerDeathHead && isLocal) DeathHeadCreate();
        if (playerDeathHead) playerDeathHead.Trigger(transform.position + Vector3.up);
    }

    /// <summary>The owner makes its death head from the level's prefab when it has none yet.</summary>
    void DeathHeadCreate()
    {
        LevelGenerator level = LevelGenerator.Instance;
        GameObject prefab = level ? level.PlayerDeathHeadPrefab : null;
        if (!prefab) return;
        GameObject head = SemiFunc.IsMultiplayer()
            ? PhotonNetwork.Instantiate(prefab.name, transform.position + Vector3.up, Quaternion.identity)
            : Instantiate(prefab, transform.position + Vector3.up, Quaternion.identity);
        playerDeathHead = head ? head.GetComponent<PlayerDeathHead>() : null;
        if (playerDeathHead) playerDeathHead.playerAvatar = this;
    }

    /// <summary>
    /// Revives a dead player whose death head is inside an extraction point (or the truck).
    /// </summary>
    public void Revive(bool _revivedByTruck)
    {
        if (!deadSet || !playerDeathHead) return;
        bool headInTruck = playerDeathHead.roomVolumeCheck && playerDeathHead.roomVolumeCheck.inTruck;
        if (!playerDeathHead.inExtractionPoint && !headInTruck) return;
        if (SemiFunc.IsMultiplayer() && photonView) photonView.RPC("ReviveRPC", RpcTarget.All, _revivedByTruck);
        else ReviveRPC(_revivedByTruck);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReviveRPC(bool _revivedByTruck, PhotonMessageInfo _info = default)
    {
        if (!deadSet) return;
        Vector3 at = playerDeathHead ? playerDeathHead.transform.position : transform.position;
        deadSet = false;
        isDisabled = false;
        transform.position = at;
        if (playerHealth)
        {
            playerHealth.health = Mathf.Clamp(reviveHealth, 1, playerHealth.maxHealth);
        }
        if (playerDeathHead) playerDeathHead.HeadReset();
    }

    /// <summary>The end-of-level heal in the truck, given once per level.</summary>
    public void FinalHeal()
    {
        if (finalHeal || deadSet) return;
        if (SemiFunc.IsMultiplayer() && photonView) photonView.RPC("FinalHealRPC", RpcTarget.All);
        else FinalHealRPC();
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FinalHealRPC(PhotonMessageInfo _info = default)
    {
        if (finalHeal) return;
        finalHeal = true;
        if (playerHealth && !deadSet) playerHealth.Heal(finalHealAmount, true);
    }

    /// <summary>The loading screen's animation has finished for this player; everyone is told.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadingLevelAnimationCompleted()
    {
        if (SemiFunc.IsMultiplayer() && photonView)
        {
            photonView.RPC("LoadingLevelAnimationCompletedRPC", RpcTarget.All);
            return;
        }
        LoadingLevelAnimationCompletedRPC();
    }

    [PunRPC]
    public void LoadingLevelAnimationCompletedRPC(PhotonMessageInfo _info = default)
    {
        levelAnimationCompleted = true;
    }
}
