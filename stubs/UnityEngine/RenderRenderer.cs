// Stand-in for the Unity engine: renderers (Renderer, MeshRenderer, SkinnedMeshRenderer, SpriteRenderer) and MeshFilter.
using System;

namespace UnityEngine
{
    public class MeshFilter : Component
    {
        Mesh m_Mesh;
        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
        /// <summary>The filter's own mesh (a copy of the shared one is made the first time).</summary>
        public Mesh mesh
        {
            get
            {
                if (m_Mesh && !m_Owned) { var copy = new Mesh { name = m_Mesh.name + " Instance" }; copy.CopyFrom(m_Mesh); m_Mesh = copy; m_Owned = true; }
                return m_Mesh;
            }
            set { m_Mesh = value; m_Owned = true; }
        }
        bool m_Owned;
    }

    public class Renderer : Component
    {
        Material[] m_Materials = new Material[0];
        bool m_Enabled = true;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set { if (m_Materials.Length == 0) m_Materials = new Material[1]; m_Materials[0] = value; }
        }
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = (Material[])(value ?? new Material[0]).Clone(); }

        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;

        internal virtual Mesh RenderedMesh => GetComponent<MeshFilter>()?.sharedMesh;

        /// <summary>The rendered mesh's box in the renderer's local space (empty at the origin when there is none).</summary>
        public Bounds localBounds
        {
            get { var mesh = RenderedMesh; return mesh ? mesh.bounds : new Bounds(Vector3.zero, Vector3.zero); }
        }

        /// <summary>World-space box around the rendered mesh (a point at the transform when there is none).</summary>
        public Bounds bounds
        {
            get
            {
                var mesh = RenderedMesh;
                if (!mesh) return new Bounds(transform.position, Vector3.zero);
                Bounds local = mesh.bounds;
                Matrix4x4 m = localToWorldMatrix;
                Bounds world = new Bounds(m.MultiplyPoint3x4(local.min), Vector3.zero);
                for (int c = 0; c < 8; c++)
                    world.Encapsulate(m.MultiplyPoint3x4(new Vector3((c & 1) == 0 ? local.min.x : local.max.x, (c & 2) == 0 ? local.min.y : local.max.y, (c & 4) == 0 ? local.min.z : local.max.z)));
                return world;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        internal override Mesh RenderedMesh => sharedMesh;

        /// <summary>Copies the current pose into mesh (the stand-in has no bones, so the pose is the shared mesh).</summary>
        public void BakeMesh(Mesh mesh)
        {
            if (mesh is null) throw new ArgumentNullException(nameof(mesh));
            if (sharedMesh) mesh.CopyFrom(sharedMesh); else mesh.Clear();
        }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }
}
