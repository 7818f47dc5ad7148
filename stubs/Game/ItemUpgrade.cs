// Stand-in for the game: ItemUpgrade, an upgrade pack that raises one upgrade of the player who uses it by one level.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ItemUpgrade : MonoBehaviour
{
    public ItemToggle itemToggle;
    public ItemAttributes itemAttributes;
    /// <summary>Player upgrades go to the player who used the pack (the only kind this stand-in applies).</summary>
    public bool isPlayerUpgrade = true;
    /// <summary>The game's name of the upgrade (e.g. "Health"), as PunManager.TesterUpgradeCommandRPC takes it.</summary>
    public string upgradeName = "Health";
    public bool upgradeDone;

    void Awake() => FindParts();

    void Start() => FindParts();

    /// <summary>Looks up the parts the host did not set (again at Start, once every component is added).</summary>
    void FindParts()
    {
        if (!itemToggle) itemToggle = GetComponent<ItemToggle>();
        if (!itemAttributes) itemAttributes = GetComponent<ItemAttributes>();
    }

    void Update()
    {
        if (!upgradeDone && itemToggle && itemToggle.toggleState && SemiFunc.IsMasterClientOrSingleplayer())
            PlayerUpgrade();
    }

    /// <summary>Adds one level of the upgrade to the user's stats, uses up the pack and removes it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerUpgrade()
    {
        if (upgradeDone || !isPlayerUpgrade || !itemToggle) return;
        PlayerAvatar user = SemiFunc.PlayerAvatarGetFromPhotonID(itemToggle.playerTogglePhotonID);
        if (!user || !PunManager.instance) return;
        string steamId = SemiFunc.PlayerGetSteamID(user);
        if (string.IsNullOrEmpty(steamId)) return;
        PunManager.instance.TesterUpgradeCommandRPC(steamId, upgradeName, 1);
        upgradeDone = true;
        if (StatsManager.instance && itemAttributes) StatsManager.instance.ItemRemove(itemAttributes.instanceName);
        itemToggle.ToggleDisable(true);
        Destroy(gameObject);
    }
}
