// Stand-in for the Unity engine: Rigidbody, ForceMode and RigidbodyConstraints.
using System;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8,
        FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64,
        FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126,
    }

    /// <summary>
    /// A body's motion state. Position and rotation are its transform's. It moves only when the
    /// physics step runs (Physics.Simulate, see PhysicsSimulation.cs); a body at rest there falls
    /// asleep, and Sleep/WakeUp, setting a velocity or adding a force change that.
    /// </summary>
    public class Rigidbody : Component
    {
        Vector3 m_Velocity, m_AngularVelocity;
        bool m_Sleeping;
        internal int restingSteps;

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        public Vector3 linearVelocity { get => m_Velocity; set { m_Velocity = value; if (value != Vector3.zero) WakeUp(); } }
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public Vector3 angularVelocity { get => m_AngularVelocity; set { m_AngularVelocity = value; if (value != Vector3.zero) WakeUp(); } }

        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public RigidbodyConstraints constraints { get; set; }
        /// <summary>Layers this body makes no contacts with in the simulation.</summary>
        public LayerMask excludeLayers { get; set; }

        Vector3 m_CenterOfMass;
        bool m_CenterOfMassSet;

        /// <summary>Local centre of mass: as set, else the centre of the body's solid colliders (else its origin).</summary>
        public Vector3 centerOfMass
        {
            get => m_CenterOfMassSet ? m_CenterOfMass : transform.InverseTransformPoint(ColliderCenter());
            set { m_CenterOfMass = value; m_CenterOfMassSet = true; }
        }

        public Vector3 worldCenterOfMass => m_CenterOfMassSet ? transform.TransformPoint(m_CenterOfMass) : ColliderCenter();

        public void ResetCenterOfMass() => m_CenterOfMassSet = false;

        Vector3 ColliderCenter()
        {
            bool any = false;
            var box = new Bounds();
            foreach (var c in GetComponentsInChildren<Collider>())
            {
                if (!c.enabled || c.isTrigger || c.attachedRigidbody != this || !c.TryGetShape(out var shape)) continue;
                if (any) box.Encapsulate(shape.Bounds); else { box = shape.Bounds; any = true; }
            }
            return any ? box.center : transform.position;
        }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            float step = Time.fixedDeltaTime, m = mass > 0f ? mass : 1f;
            linearVelocity = m_Velocity + mode switch
            {
                ForceMode.Force => force * (step / m),
                ForceMode.Acceleration => force * step,
                ForceMode.Impulse => force / m,
                _ => force,
            };
        }

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            float step = Time.fixedDeltaTime, m = mass > 0f ? mass : 1f;
            angularVelocity = m_AngularVelocity + mode switch
            {
                ForceMode.Force => torque * (step / m),
                ForceMode.Acceleration => torque * step,
                ForceMode.Impulse => torque / m,
                _ => torque,
            };
        }

        public void MovePosition(Vector3 position) { this.position = position; WakeUp(); }
        public void MoveRotation(Quaternion rot) { rotation = rot; WakeUp(); }

        public void Sleep() { m_Sleeping = true; m_Velocity = Vector3.zero; m_AngularVelocity = Vector3.zero; restingSteps = 0; }
        public void WakeUp() { m_Sleeping = false; restingSteps = 0; }
        public bool IsSleeping() => m_Sleeping;
    }
}
