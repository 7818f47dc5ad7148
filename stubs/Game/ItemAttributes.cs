// Stand-in for the game: ItemAttributes, the per-instance data of an item in the world (its Item, value, saved name).
using Photon.Pun;
using UnityEngine;

public partial class ItemAttributes : MonoBehaviour
{
    public Item item;
    public PhotonView photonView;
    public int value;
    /// <summary>The name the stats tables know this instance by (set when the item is registered or restored).</summary>
    public string instanceName = "";
    public string itemName = "";
    public Sprite icon;
    public SemiFunc.itemType itemType;
    public bool shopItem;

    void Awake()
    {
        if (!photonView) photonView = GetComponent<PhotonView>();
        CopyFromItem();
    }

    void Start()
    {
        if (!photonView) photonView = GetComponent<PhotonView>();
        CopyFromItem();
        if (SemiFunc.RunIsShop() && SemiFunc.IsMasterClientOrSingleplayer() && ShopManager.instance && item) GetValue();
    }

    /// <summary>On the master in the shop: the item's price from the shop's rules for its kind (sent to everyone).</summary>
    void GetValue()
    {
        ShopManager shop = ShopManager.instance;
        float price = item.value;
        if (itemType == SemiFunc.itemType.player_upgrade) price = shop.UpgradeValueGet(price, item);
        else if (itemType == SemiFunc.itemType.healthPack) price = shop.HealthPackValueGet(price);
        else if (itemType == SemiFunc.itemType.power_crystal) price = shop.CrystalValueGet(price);
        value = Mathf.CeilToInt(price);
        if (SemiFunc.IsMultiplayer() && photonView) photonView.RPC("GetValueRPC", RpcTarget.Others, value);
    }

    void CopyFromItem()
    {
        if (!item) return;
        itemType = item.itemType;
        if (string.IsNullOrEmpty(itemName)) itemName = item.itemName;
        if (!icon) icon = item.icon;
        if (value == 0) value = item.value;
    }

    [PunRPC]
    public void GetValueRPC(int _value)
    {
        value = _value;
    }
}
