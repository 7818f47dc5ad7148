// Stand-in for the game's EnemyGnomeDirector: the group controller every gnome enemy is set up with.
using System.Collections.Generic;
using UnityEngine;

public partial class EnemyGnomeDirector : MonoBehaviour
{
    public static EnemyGnomeDirector instance;

    public List<EnemyGnome> gnomes = new List<EnemyGnome>();

    void Awake() => instance = this;

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    void Update()
    {
        gnomes.RemoveAll(gnome => !gnome);
    }

    /// <summary>Adds one gnome to this director's group.</summary>
    public void SetupSingle(EnemyGnome _gnome)
    {
        if (!_gnome) return;
        if (!gnomes.Contains(_gnome)) gnomes.Add(_gnome);
    }
}
