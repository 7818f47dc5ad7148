// Stand-in for the Unity engine: Rigidbody, ForceMode and RigidbodyConstraints.
using System;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, Acceleration = 5 }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezeAll = 126,
    }

    /// <summary>
    /// A body's motion state. Position and rotation are its transform's; it moves only as scripts
    /// and the host move it. Sleep/WakeUp, setting a velocity or adding a force change its sleep state; each physics
    /// step the engine wakes a body that was moved and puts one that nobody moved for SleepDelay seconds to sleep.
    /// </summary>
    public class Rigidbody : Component
    {
        /// <summary>Seconds a body rests unmoved before the engine puts it to sleep.</summary>
        public const float SleepDelay = 0.4f;

        Vector3 m_Velocity, m_AngularVelocity, m_StepPosition;
        Quaternion m_StepRotation;
        float m_Resting;
        bool m_Sleeping;

        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        public Vector3 linearVelocity { get => m_Velocity; set { m_Velocity = value; if (value != Vector3.zero) WakeUp(); } }
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public Vector3 angularVelocity { get => m_AngularVelocity; set { m_AngularVelocity = value; if (value != Vector3.zero) WakeUp(); } }

        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        /// <summary>Layers this body makes no contacts with.</summary>
        public LayerMask excludeLayers { get; set; }

        public Vector3 worldCenterOfMass => ColliderCenter();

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

        public void MovePosition(Vector3 position) { this.position = position; WakeUp(); }

        public void Sleep() { m_Sleeping = true; m_Velocity = Vector3.zero; m_AngularVelocity = Vector3.zero; }
        public void WakeUp() { m_Sleeping = false; m_Resting = 0f; }

        /// <summary>One physics step (EngineHost): a moved body wakes, an unmoved one sleeps once it has rested SleepDelay seconds.</summary>
        internal void HostStep(float step)
        {
            if (transform.position != m_StepPosition || !transform.rotation.Equals(m_StepRotation))
            {
                m_StepPosition = transform.position;
                m_StepRotation = transform.rotation;
                WakeUp();
            }
            else if (!m_Sleeping && (m_Resting += step) >= SleepDelay) Sleep();
        }
        public bool IsSleeping() => m_Sleeping;
    }
}
