// Stand-in for the game's PrefabRef: a reference to a prefab by its Resources path.
using System.IO;
using UnityEngine;

[System.Serializable]
public partial class PrefabRef
{
    public string ResourcePath = "";

    public PrefabRef() { }
    public PrefabRef(string resourcePath) { ResourcePath = resourcePath ?? ""; }

    /// <summary>The prefab's own name: the last part of the path.</summary>
    public string PrefabName => string.IsNullOrEmpty(ResourcePath) ? "" : Path.GetFileName(ResourcePath);

    /// <summary>The prefab, loaded from Resources (null when nothing is registered there).</summary>
    public GameObject Prefab => IsValid() ? Resources.Load<GameObject>(ResourcePath) : null;

    public bool IsValid() => !string.IsNullOrEmpty(ResourcePath);

    public override string ToString() => ResourcePath;
}

/// <summary>A typed reference to an asset by its Resources path.</summary>
[System.Serializable]
public partial class PrefabRef<T> where T : Object
{
    public string ResourcePath = "";

    public PrefabRef() { }
    public PrefabRef(string resourcePath) { ResourcePath = resourcePath ?? ""; }

    public T Prefab => IsValid() ? Resources.Load<T>(ResourcePath) : null;
    public bool IsValid() => !string.IsNullOrEmpty(ResourcePath);

    /// <summary>Views an untyped reference as a typed one (null stays null).</summary>
    public static explicit operator PrefabRef<T>(PrefabRef untyped) => untyped == null ? null : new PrefabRef<T>(untyped.ResourcePath);
}
