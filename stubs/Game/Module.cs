// Stand-in for the game: Module, one room tile of a generated level, with the connections (doors) to its neighbours.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class Module : MonoBehaviour
{
    public PhotonView photonView;
    /// <summary>Position on the level grid (the generator connects neighbouring tiles).</summary>
    public int gridX;
    public int gridY;
    /// <summary>A big tile covering 2 x 2 grid cells from (gridX, gridY).</summary>
    public bool mega;
    /// <summary>The start room.</summary>
    public bool StartRoom;
    /// <summary>True once this client applied the module's connections.</summary>
    public bool SetupDone;

    void Awake() => FindParts();

    void Start() => FindParts();

    /// <summary>Looks up the parts the host did not set (again at Start, once every component is added).</summary>
    void FindParts()
    {
        if (!photonView) photonView = GetComponent<PhotonView>();
    }

    /// <summary>The host sets the tile's doors, for everyone in multiplayer.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModuleConnectionSet(bool _top, bool _bottom, bool _right, bool _left, bool _first)
    {
        if (SemiFunc.IsMultiplayer() && photonView)
            photonView.RPC("ModuleConnectionSetRPC", RpcTarget.All, _top, _bottom, _right, _left, _first);
        else
            ModuleConnectionSetRPC(_top, _bottom, _right, _left, _first);
    }

    [PunRPC]
    public void ModuleConnectionSetRPC(bool _top, bool _bottom, bool _right, bool _left, bool _first)
    {
        Applied();
    }

    /// <summary>The host sets a big tile's doors (two per side), for everyone in multiplayer.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModuleConnectionSetMega(bool _topRight, bool _topLeft, bool _rightTop, bool _rightBot, bool _botRight,
        bool _botLeft, bool _leftTop, bool _leftBot, bool _first)
    {
        if (SemiFunc.IsMultiplayer() && photonView)
            photonView.RPC("ModuleConnectionSetMegaRPC", RpcTarget.All, _topRight, _topLeft, _rightTop, _rightBot, _botRight,
                _botLeft, _leftTop, _leftBot, _first);
        else
            ModuleConnectionSetMegaRPC(_topRight, _topLeft, _rightTop, _rightBot, _botRight, _botLeft, _leftTop, _leftBot, _first);
    }

    [PunRPC]
    public void ModuleConnectionSetMegaRPC(bool _topRight, bool _topLeft, bool _rightTop, bool _rightBot, bool _botRight,
        bool _botLeft, bool _leftTop, bool _leftBot, bool _first)
    {
        Applied();
    }

    void Applied()
    {
        bool first = !SetupDone;
        SetupDone = true;
        if (first && LevelGenerator.Instance) LevelGenerator.Instance.ModuleSetupDone();
    }
}
