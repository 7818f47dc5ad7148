// Stand-in for the game: Level, the asset describing one level (its name, whether enemies spawn, its valuable presets).
using System.Collections.Generic;
using UnityEngine;

public partial class Level : ScriptableObject
{
    public string NarrativeName = "";
    public bool HasEnemies = true;
    /// <summary>The valuable lists the level draws from, by size.</summary>
    public List<LevelValuables> ValuablePresets = new List<LevelValuables>();
}
