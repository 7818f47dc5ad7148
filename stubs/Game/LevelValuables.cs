// Stand-in for the game: LevelValuables, one preset of a level's valuable prefabs, grouped by size.
using System.Collections.Generic;
using UnityEngine;

public partial class LevelValuables : ScriptableObject
{
    public List<PrefabRef> tiny = new List<PrefabRef>();
    public List<PrefabRef> small = new List<PrefabRef>();
    public List<PrefabRef> medium = new List<PrefabRef>();
    public List<PrefabRef> big = new List<PrefabRef>();
    public List<PrefabRef> wide = new List<PrefabRef>();
    public List<PrefabRef> tall = new List<PrefabRef>();
    public List<PrefabRef> veryTall = new List<PrefabRef>();
}
