// Stand-in for the Unity engine: LayerMask and the table of layer names (the host can name layers).
using System;

namespace UnityEngine
{
    public struct LayerMask
    {
        int m_Mask;

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        static readonly string[] names = new string[32];

        /// <summary>The built-in layers plus the game's own layers, each on its own number.</summary>
        static readonly (int layer, string name)[] defaults =
        {
            (0, "Default"), (1, "TransparentFX"), (2, "Ignore Raycast"), (4, "Water"), (5, "UI"),
            (8, "Player"), (9, "PhysGrabObject"), (10, "StaticGrabObject"), (11, "Enemy"),
            (12, "PhysGrabObjectCart"), (13, "PhysGrabObjectHinge"), (14, "Triggers"), (15, "RoomVolume"),
            (16, "PlayerOnlyCollision"), (17, "CollisionCheck"), (18, "PlayerVisuals"), (19, "LightCollision"),
            (20, "Wall"), (21, "Ignore Player"),
        };

        static LayerMask() => HostResetLayers();

        /// <summary>Host: restores the default layer table.</summary>
        public static void HostResetLayers()
        {
            Array.Clear(names);
            foreach (var (layer, name) in defaults) names[layer] = name;
        }

        /// <summary>Layer number of a name, or -1 when no layer has that name.</summary>
        public static int NameToLayer(string layerName)
        {
            if (layerName == null) return -1;
            for (int i = 0; i < 32; i++) if (names[i] == layerName) return i;
            return -1;
        }

        /// <summary>Mask with the bit of every named layer set; unknown names add nothing.</summary>
        public static int GetMask(params string[] layerNames)
        {
            if (layerNames == null) throw new ArgumentNullException(nameof(layerNames));
            int mask = 0;
            foreach (var name in layerNames)
            {
                int layer = NameToLayer(name);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }

        public override string ToString() => m_Mask.ToString();
    }
}
