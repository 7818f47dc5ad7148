// Stand-in for the Unity engine: Mesh (vertices, colours, sub-meshes of indices, bounds) and MeshTopology.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Only two of Unity's topologies exist here, keeping Unity's numeric values (Lines is 3).
    /// Quads, LineStrip and Points are absent.
    /// </summary>
    public enum MeshTopology { Triangles = 0, Lines = 3 }

    public class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0];
        Color32[] m_Colors = new Color32[0];
        readonly List<(int[] indices, MeshTopology topology)> m_SubMeshes = new List<(int[], MeshTopology)> { (new int[0], MeshTopology.Triangles) };
        Bounds m_Bounds;

        public Mesh() { name = ""; }

        public bool isReadable { get; private set; } = true;
        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        public Bounds bounds { get => m_Bounds; set => m_Bounds = value; }
        public int vertexCount => m_Vertices.Length;

        T[] Read<T>(T[] data, string what)
        {
            if (isReadable) return (T[])data.Clone();
            Debug.LogError("Not allowed to access " + what + " on mesh '" + name + "' (isReadable is false)");
            return new T[0];
        }

        void Write() { if (!isReadable) throw new UnityException("Mesh '" + name + "' is not readable"); }

        /// <summary>Vertex positions; setting them recalculates the bounds.</summary>
        public Vector3[] vertices
        {
            get => Read(m_Vertices, "vertices");
            set
            {
                Write();
                var v = value ?? new Vector3[0];
                if (indexFormat == IndexFormat.UInt16 && v.Length > 65535) throw new ArgumentException("Too many vertices for a 16-bit index buffer; set indexFormat to UInt32 first");
                m_Vertices = (Vector3[])v.Clone();
                RecalculateBounds();
            }
        }
        public Color32[] colors32 { get => Read(m_Colors, "colors"); set { Write(); m_Colors = (Color32[])(value ?? new Color32[0]).Clone(); } }

        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                if (value < 0) throw new ArgumentException("subMeshCount must not be negative");
                while (m_SubMeshes.Count > value) m_SubMeshes.RemoveAt(m_SubMeshes.Count - 1);
                while (m_SubMeshes.Count < value) m_SubMeshes.Add((new int[0], MeshTopology.Triangles));
            }
        }

        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            Write();
            if (submesh < 0 || submesh >= m_SubMeshes.Count) throw new IndexOutOfRangeException("SetIndices: sub-mesh " + submesh + " is out of range (subMeshCount " + m_SubMeshes.Count + ")");
            var copy = new int[indices?.Length ?? 0];
            for (int i = 0; i < copy.Length; i++)
            {
                copy[i] = indices[i] + baseVertex;
                if (copy[i] < 0 || copy[i] >= m_Vertices.Length) throw new ArgumentException("SetIndices: index " + copy[i] + " is out of bounds (" + m_Vertices.Length + " vertices)");
            }
            m_SubMeshes[submesh] = (copy, topology);
            if (calculateBounds) RecalculateBounds();
        }
        public void SetIndices(List<int> indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0) =>
            SetIndices(indices?.ToArray(), topology, submesh, calculateBounds, baseVertex);

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { m_Bounds = default; return; }
            var b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (var v in m_Vertices) b.Encapsulate(v);
            m_Bounds = b;
        }

        /// <summary>Uploads to the "GPU"; markNoLongerReadable drops the CPU copy (vertices and indices can no longer be read).</summary>
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }

        public void Clear()
        {
            Write();
            m_Vertices = new Vector3[0]; m_Colors = new Color32[0];
            m_SubMeshes.Clear(); m_SubMeshes.Add((new int[0], MeshTopology.Triangles));
            m_Bounds = default;
        }

        internal void CopyFrom(Mesh source)
        {
            m_Vertices = (Vector3[])source.m_Vertices.Clone(); m_Colors = (Color32[])source.m_Colors.Clone();
            m_SubMeshes.Clear();
            foreach (var s in source.m_SubMeshes) m_SubMeshes.Add(((int[])s.indices.Clone(), s.topology));
            m_Bounds = source.m_Bounds; indexFormat = source.indexFormat; isReadable = true;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
}
