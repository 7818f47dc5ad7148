// Stand-in for the Unity engine: renderers (Renderer, MeshRenderer, SkinnedMeshRenderer, SpriteRenderer) and MeshFilter.
using System;

namespace UnityEngine
{
    public class MeshFilter : Component
    {
        Mesh m_Mesh;
        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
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
