// Stand-in for the game: LevelPoint, a node of the level's path graph (enemies roam between connected points).
using System.Collections.Generic;
using UnityEngine;

public partial class LevelPoint : MonoBehaviour
{
    /// <summary>Whether the point lies in the truck.</summary>
    public bool Truck;
    public List<LevelPoint> ConnectedPoints = new List<LevelPoint>();

    void Start()
    {
        LevelGenerator level = LevelGenerator.Instance;
        if (level && !level.LevelPathPoints.Contains(this)) level.LevelPathPoints.Add(this);
    }

    void OnDestroy()
    {
        LevelGenerator level = LevelGenerator.Instance;
        if (level) level.LevelPathPoints.Remove(this);
    }

    /// <summary>Connects two points both ways.</summary>
    public void Connect(LevelPoint other)
    {
        if (!other || other == this) return;
        if (!ConnectedPoints.Contains(other)) ConnectedPoints.Add(other);
        if (!other.ConnectedPoints.Contains(this)) other.ConnectedPoints.Add(this);
    }
}
