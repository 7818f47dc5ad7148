// Stand-in for the game's RunManagerPUN: the RunManager's network side (level updates from the master).
using Photon.Pun;
using UnityEngine;

public partial class RunManagerPUN : MonoBehaviour
{
    public PhotonView photonView;
    public RunManager runManager;

    void Awake()
    {
        if (!photonView) photonView = GetComponent<PhotonView>();
        if (!runManager) runManager = GetComponentInParent<RunManager>();
    }

    [PunRPC]
    public void UpdateLevelRPC(string _levelName, int _levelsCompleted, bool _gameOver, PhotonMessageInfo _info = default)
    {
        RunManager manager = runManager ? runManager : RunManager.instance;
        if (manager) manager.UpdateLevel(_levelName, _levelsCompleted, _gameOver);
    }
}
