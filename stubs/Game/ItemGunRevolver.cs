// Stand-in for the game: ItemGunRevolver, the revolver's chamber: a pulled trigger fires the loaded round, which is then spent.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ItemGunRevolver : MonoBehaviour
{
    public ItemGun itemGun;
    public ItemToggle itemToggle;
    /// <summary>Whether a round sits in the chamber.</summary>
    public bool roundLoaded = true;
    /// <summary>Seconds an empty chamber takes to reload.</summary>
    public float reloadSeconds = 1f;

    bool prevToggleState;
    float emptyTime;

    void Awake() => FindParts();

    void Start() => FindParts();

    /// <summary>Looks up the parts the host did not set (again at Start, once every component is added).</summary>
    void FindParts()
    {
        if (!itemGun) itemGun = GetComponent<ItemGun>();
        if (!itemToggle) itemToggle = GetComponent<ItemToggle>();
    }

    void Update()
    {
        // An empty chamber reloads from the battery after reloadSeconds: one bar buys one round.
        if (!roundLoaded && itemGun && itemGun.itemBattery && itemGun.itemBattery.batteryLife > 0f
            && SemiFunc.IsMasterClientOrSingleplayer() && (emptyTime += Time.deltaTime) >= reloadSeconds)
        {
            emptyTime = 0f;
            itemGun.itemBattery.RemoveFullBar(1);
            roundLoaded = true;
        }
        if (itemToggle && itemToggle.toggleState != prevToggleState)
        {
            prevToggleState = itemToggle.toggleState;
            if (SemiFunc.IsMasterClientOrSingleplayer()) TriggerPull();
        }
    }

    /// <summary>Fires the chambered round; the round stays only while the game's infinite-battery flag is on.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TriggerPull()
    {
        if (!roundLoaded || !itemGun) return;
        itemGun.ShotEffect();
        bool keepRound = RoundDirector.instance && RoundDirector.instance.debugInfiniteBattery;
        if (!keepRound) roundLoaded = false;
    }
}
