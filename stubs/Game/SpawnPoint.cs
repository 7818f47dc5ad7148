// Stand-in for the game's SpawnPoint: a place in a level where players spawn.
using UnityEngine;

public partial class SpawnPoint : MonoBehaviour
{
    /// <summary>A spawn point only used while debugging; normal spawns skip it.</summary>
    public bool debug;
}
