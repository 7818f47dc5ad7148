// Stand-in for the Unity engine: Collider and the box, sphere, capsule and mesh colliders.
using System;

namespace UnityEngine
{
    /// <summary>Base of all colliders. The shape is placed by the object's transform (position, rotation, lossy scale).</summary>
    public class Collider : Component
    {
        bool m_Enabled = true;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get; set; }

        /// <summary>The Rigidbody on this object or the nearest parent that has one.</summary>
        public Rigidbody attachedRigidbody => this && gameObject ? GetComponentInParent<Rigidbody>() : null;

        /// <summary>World-space box enclosing the collider (empty at the transform's position when it has no shape).</summary>
        public Bounds bounds => TryGetShape(out var shape) ? shape.Bounds : new Bounds(transform.position, Vector3.zero);

        public Vector3 ClosestPoint(Vector3 position) => TryGetShape(out var shape) ? shape.ClosestPoint(position) : position;

        internal bool TryGetShape(out PhysicsShape shape) => TryGetShape(transform.position, transform.rotation, out shape);

        /// <summary>The collider's world shape were its transform at this pose (scale kept).</summary>
        internal virtual bool TryGetShape(Vector3 position, Quaternion rotation, out PhysicsShape shape)
        {
            shape = default;
            return false;
        }

        internal Vector3 Scale => transform.lossyScale;

        internal static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));

        internal PhysicsShape LocalBox(Vector3 position, Quaternion rotation, Vector3 localCenter, Vector3 localSize)
        {
            Vector3 scale = Scale;
            return PhysicsShape.Box(position + rotation * Vector3.Scale(localCenter, scale), rotation,
                Abs(Vector3.Scale(localSize, scale)) * 0.5f);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;

        internal override bool TryGetShape(Vector3 position, Quaternion rotation, out PhysicsShape shape)
        {
            shape = LocalBox(position, rotation, center, size);
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;

        internal override bool TryGetShape(Vector3 position, Quaternion rotation, out PhysicsShape shape)
        {
            Vector3 scale = Abs(Scale);
            float worldRadius = Math.Abs(radius) * Math.Max(scale.x, Math.Max(scale.y, scale.z));
            shape = PhysicsShape.Sphere(position + rotation * Vector3.Scale(center, Scale), worldRadius);
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>Axis of the capsule in local space: 0 = X, 1 = Y, 2 = Z.</summary>
        public int direction { get; set; } = 1;

        internal override bool TryGetShape(Vector3 position, Quaternion rotation, out PhysicsShape shape)
        {
            Vector3 scale = Abs(Scale);
            int axis = Math.Clamp(direction, 0, 2);
            float radial = 0f;
            for (int i = 0; i < 3; i++) if (i != axis) radial = Math.Max(radial, scale[i]);
            float worldRadius = Math.Abs(radius) * radial;
            float halfSpine = Math.Max(0f, Math.Abs(height) * scale[axis] * 0.5f - worldRadius);
            Vector3 local = Vector3.zero;
            local[axis] = 1f;
            Vector3 spine = rotation * local * halfSpine;
            Vector3 middle = position + rotation * Vector3.Scale(center, Scale);
            shape = PhysicsShape.Capsule(middle - spine, middle + spine, worldRadius);
            return true;
        }
    }

    /// <summary>Tested by its mesh's local bounds (or the bounds the host sets) as an oriented box.</summary>
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        /// <summary>Host: local-space bounds used instead of the mesh's bounds (null: use the mesh's).</summary>
        public Bounds? HostLocalBounds { get; set; }

        internal override bool TryGetShape(Vector3 position, Quaternion rotation, out PhysicsShape shape)
        {
            shape = default;
            Bounds local;
            if (HostLocalBounds.HasValue) local = HostLocalBounds.Value;
            else if (sharedMesh) local = sharedMesh.bounds;
            else return false;
            shape = LocalBox(position, rotation, local.center, local.size);
            return true;
        }
    }
}
