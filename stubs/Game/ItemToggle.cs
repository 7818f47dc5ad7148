// Stand-in for the game: ItemToggle, the use switch of an item and the player who last flipped it.
using Photon.Pun;
using UnityEngine;

public partial class ItemToggle : MonoBehaviour
{
    public bool toggleState;
    /// <summary>View ID of the player avatar that flipped the toggle last.</summary>
    public int playerTogglePhotonID = -1;
    public bool disabled;
    public PhotonView photonView;

    void Awake() => FindParts();

    void Start() => FindParts();

    /// <summary>Looks up the parts the host did not set (again at Start, once every component is added).</summary>
    void FindParts()
    {
        if (!photonView) photonView = GetComponent<PhotonView>();
    }

    /// <summary>Flips the toggle for a player (the game's use button), shared with everyone in multiplayer.</summary>
    public void ToggleItem(bool toggle, int player = -1)
    {
        if (disabled) return;
        if (SemiFunc.IsMultiplayer() && photonView) photonView.RPC("ToggleItemRPC", RpcTarget.All, toggle, player);
        else ToggleItemRPC(toggle, player);
    }

    [PunRPC]
    public void ToggleItemRPC(bool toggle, int player)
    {
        toggleState = toggle;
        playerTogglePhotonID = player;
    }

    /// <summary>A disabled toggle ignores further use and reads as off.</summary>
    public void ToggleDisable(bool _disable)
    {
        disabled = _disable;
        if (_disable) toggleState = false;
    }
}
