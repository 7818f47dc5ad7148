// Stand-in for the game: ItemHealthPack, a pack that heals the player who uses it by its amount and is then used up.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class ItemHealthPack : MonoBehaviour
{
    public ItemToggle itemToggle;
    public ItemAttributes itemAttributes;
    public PhotonView photonView;
    public int healAmount = 50;
    public bool used;
    /// <summary>The pack's glow, on while it can still be used.</summary>
    public Light healLight;

    void Awake() => FindParts();

    void Start() => FindParts();

    /// <summary>Looks up the parts the host did not set (again at Start, once every component is added).</summary>
    void FindParts()
    {
        if (!itemToggle) itemToggle = GetComponent<ItemToggle>();
        if (!itemAttributes) itemAttributes = GetComponent<ItemAttributes>();
        if (!photonView) photonView = GetComponent<PhotonView>();
        if (!healLight) healLight = GetComponentInChildren<Light>(true);
    }

    /// <summary>On the host, a used pack heals its user if hurt; at full health the use is refused.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (used || !itemToggle || !itemToggle.toggleState || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        PlayerAvatar user = SemiFunc.PlayerAvatarGetFromPhotonID(itemToggle.playerTogglePhotonID);
        if (!user || user.deadSet || !user.playerHealth || user.playerHealth.health >= user.playerHealth.maxHealth)
        {
            itemToggle.toggleState = false;
            return;
        }
        user.playerHealth.HealOther(healAmount, true);
        LightLogic();
        if (StatsManager.instance && itemAttributes) StatsManager.instance.ItemRemove(itemAttributes.instanceName);
        if (SemiFunc.IsMultiplayer() && photonView) photonView.RPC("UsedRPC", RpcTarget.All);
        else UsedRPC();
        itemToggle.ToggleDisable(true);
    }

    /// <summary>The glow follows whether the pack can still be used.</summary>
    public void LightLogic()
    {
        if (healLight) healLight.enabled = !used && !(itemToggle && itemToggle.toggleState);
    }

    /// <summary>Marks the pack used; it disappears shortly after.</summary>
    [PunRPC]
    public void UsedRPC()
    {
        if (used) return;
        used = true;
        LightLogic();
        Destroy(gameObject, 0.5f);
    }
}
