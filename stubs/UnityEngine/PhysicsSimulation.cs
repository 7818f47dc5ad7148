// Stand-in for the Unity engine: the physics step (bodies fall, are pushed out of colliders, sleep at rest) and Collision messages.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public struct ContactPoint
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float separation { get; set; }
        public Collider thisCollider { get; set; }
        public Collider otherCollider { get; set; }
    }

    /// <summary>What OnCollisionEnter/Stay/Exit receive: the other side of the contact.</summary>
    public class Collision
    {
        public Collider collider { get; set; }
        public Rigidbody rigidbody { get; set; }
        public GameObject gameObject => rigidbody ? rigidbody.gameObject : collider ? collider.gameObject : null;
        public Transform transform => rigidbody ? rigidbody.transform : collider ? collider.transform : null;
        public Vector3 relativeVelocity { get; set; }
        public Vector3 impulse { get; set; }
        public ContactPoint[] contacts { get; set; } = Array.Empty<ContactPoint>();
        public int contactCount => contacts?.Length ?? 0;
        public ContactPoint GetContact(int index) => contacts[index];
    }

    public static partial class Physics
    {
        /// <summary>Host: when true each fixed step of the frame loop runs Simulate(Time.fixedDeltaTime)
        /// after FixedUpdate. Off by default: bodies then move only as scripts and the host move them.</summary>
        public static bool HostAutoSimulate { get; set; }

        /// <summary>For the frame loop: called once per fixed step, after FixedUpdate.</summary>
        public static void HostFixedStep()
        {
            if (HostAutoSimulate) Simulate(Time.fixedDeltaTime);
        }

        /// <summary>Speed (m/s) under which a body counts as resting, and how many steps it must rest to sleep.</summary>
        const float RestSpeed = 0.1f;
        const int StepsToSleep = 30;

        static HashSet<(Collider self, Collider other)> touching = new HashSet<(Collider, Collider)>();

        /// <summary>
        /// One physics step: awake dynamic bodies gain gravity and move by their velocities (frozen
        /// axes kept), are pushed out of the solid colliders they overlap (losing the velocity into
        /// them), OnCollisionEnter/Stay/Exit go to both sides, and bodies resting for a while sleep.
        /// </summary>
        public static void Simulate(float step)
        {
            if (step <= 0f) return;
            var moved = new List<Rigidbody>();
            foreach (var body in PhysicsWorld.AllRigidbodies())
            {
                if (!Dynamic(body) || body.IsSleeping()) continue;
                Integrate(body, step);
                moved.Add(body);
            }

            var solid = LiveColliders().FindAll(e => !e.collider.isTrigger);
            var now = new HashSet<(Collider, Collider)>();
            var contacts = new List<(Collider self, Collider other, Vector3 normal, Vector3 point)>();
            for (int i = 0; i < solid.Count; i++)
            {
                var (self, selfShape) = solid[i];
                Rigidbody body = self.attachedRigidbody;
                if (!Dynamic(body) || body.IsSleeping()) continue;
                for (int j = 0; j < solid.Count; j++)
                {
                    var (other, otherShape) = solid[j];
                    Rigidbody otherBody = other.attachedRigidbody;
                    if (i == j || (otherBody && otherBody == body) || now.Contains((other, self)) || GetIgnoreCollision(self, other)) continue;
                    if (InMask(other.gameObject.layer, body.excludeLayers) || (otherBody && InMask(self.gameObject.layer, otherBody.excludeLayers))) continue;
                    if (!PhysicsShape.Penetration(selfShape, otherShape, out var normal, out var depth)) continue;
                    bool shared = Dynamic(otherBody);
                    if (shared && otherBody.IsSleeping()) otherBody.WakeUp();
                    float part = shared ? 0.5f : 1f;
                    Push(body, normal * (depth * part), normal);
                    if (shared) Push(otherBody, -normal * (depth * part), -normal);
                    selfShape = Refresh(solid, i);
                    if (shared) Refresh(solid, j);
                    now.Add((self, other));
                    contacts.Add((self, other, normal, otherShape.ClosestPoint(selfShape.Center)));
                }
            }

            foreach (var (self, other, normal, point) in contacts)
                Notify(self, other, normal, point, touching.Contains((self, other)) || touching.Contains((other, self)) ? "OnCollisionStay" : "OnCollisionEnter");
            foreach (var pair in touching)
            {
                if (now.Contains(pair) || now.Contains((pair.other, pair.self))) continue;
                if (!pair.self || !pair.other) continue;
                Rigidbody a = pair.self.attachedRigidbody, b = pair.other.attachedRigidbody;
                // A contact whose bodies went to sleep is kept, silently, until they wake.
                bool asleep = (a && a.IsSleeping()) && (!b || b.IsSleeping() || !Dynamic(b));
                if (asleep && pair.self.enabled && pair.other.enabled) { now.Add(pair); continue; }
                Notify(pair.self, pair.other, Vector3.zero, Vector3.zero, "OnCollisionExit");
            }
            touching = now;

            foreach (var body in moved)
            {
                if (!body) continue;
                bool resting = body.linearVelocity.sqrMagnitude < RestSpeed * RestSpeed && body.angularVelocity.sqrMagnitude < RestSpeed * RestSpeed;
                body.restingSteps = resting ? body.restingSteps + 1 : 0;
                if (body.restingSteps >= StepsToSleep) body.Sleep();
            }
        }

        static bool Dynamic(Rigidbody body) => body && !body.isKinematic && body.gameObject.activeInHierarchy;

        static void Integrate(Rigidbody body, float step)
        {
            var frozen = body.constraints;
            Vector3 v = body.linearVelocity;
            if (body.useGravity) v += gravity * step;
            v = Freeze(v, frozen, RigidbodyConstraints.FreezePositionX, RigidbodyConstraints.FreezePositionY, RigidbodyConstraints.FreezePositionZ);
            Vector3 w = Freeze(body.angularVelocity, frozen, RigidbodyConstraints.FreezeRotationX, RigidbodyConstraints.FreezeRotationY, RigidbodyConstraints.FreezeRotationZ);
            SetState(body, v, w);
            if (v != Vector3.zero) body.position += v * step;
            float speed = w.magnitude;
            if (speed > 1e-6f) body.rotation = Quaternion.AngleAxis(speed * step * Mathf.Rad2Deg, w / speed) * body.rotation;
        }

        static Vector3 Freeze(Vector3 v, RigidbodyConstraints frozen, RigidbodyConstraints x, RigidbodyConstraints y, RigidbodyConstraints z)
            => new Vector3((frozen & x) != 0 ? 0f : v.x, (frozen & y) != 0 ? 0f : v.y, (frozen & z) != 0 ? 0f : v.z);

        /// <summary>Sets velocities without waking the body (zero velocities are the resting state).</summary>
        static void SetState(Rigidbody body, Vector3 v, Vector3 w)
        {
            bool sleeping = body.IsSleeping();
            int rest = body.restingSteps;
            body.linearVelocity = v;
            body.angularVelocity = w;
            if (sleeping) body.Sleep();
            body.restingSteps = rest;
        }

        static void Push(Rigidbody body, Vector3 offset, Vector3 normal)
        {
            var frozen = body.constraints;
            offset = Freeze(offset, frozen, RigidbodyConstraints.FreezePositionX, RigidbodyConstraints.FreezePositionY, RigidbodyConstraints.FreezePositionZ);
            body.position += offset;
            Vector3 v = body.linearVelocity;
            float into = Vector3.Dot(v, normal);
            if (into < 0f) SetState(body, v - normal * into, body.angularVelocity);
        }

        static PhysicsShape Refresh(List<(Collider collider, PhysicsShape shape)> solid, int index)
        {
            var c = solid[index].collider;
            c.TryGetShape(out var shape);
            solid[index] = (c, shape);
            return shape;
        }

        static void Notify(Collider self, Collider other, Vector3 normal, Vector3 point, string message)
        {
            Rigidbody a = self ? self.attachedRigidbody : null, b = other ? other.attachedRigidbody : null;
            Vector3 va = a ? a.linearVelocity : Vector3.zero, vb = b ? b.linearVelocity : Vector3.zero;
            var aboutOther = new Collision
            {
                collider = other, rigidbody = b, relativeVelocity = vb - va,
                contacts = new[] { new ContactPoint { point = point, normal = normal, thisCollider = self, otherCollider = other } }
            };
            var aboutSelf = new Collision
            {
                collider = self, rigidbody = a, relativeVelocity = va - vb,
                contacts = new[] { new ContactPoint { point = point, normal = -normal, thisCollider = other, otherCollider = self } }
            };
            Deliver(self, a, message, aboutOther);
            Deliver(other, b, message, aboutSelf);
        }

        static void Deliver(Collider collider, Rigidbody body, string message, Collision collision)
        {
            if (!collider) return;
            GameObject target = body ? body.gameObject : collider.gameObject;
            Send(target, message, collision);
            if (target != collider.gameObject) Send(collider.gameObject, message, collision);
        }

        static readonly Dictionary<(Type, string), MethodInfo> handlers = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Calls the named message on every script of the object (disabled ones too, as for collisions).</summary>
        static void Send(GameObject target, string message, Collision collision)
        {
            if (!target) return;
            foreach (var script in target.GetComponents<MonoBehaviour>())
            {
                if (!script) continue;
                MethodInfo method = Handler(script.GetType(), message);
                if (method == null) continue;
                try { method.Invoke(script, method.GetParameters().Length == 1 ? new object[] { collision } : null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            }
        }

        static MethodInfo Handler(Type type, string message)
        {
            if (handlers.TryGetValue((type, message), out var found)) return found;
            for (Type t = type; t != null && found == null; t = t.BaseType)
                foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != message) continue;
                    var ps = m.GetParameters();
                    if (ps.Length == 0 || (ps.Length == 1 && ps[0].ParameterType == typeof(Collision))) { found = m; break; }
                }
            return handlers[(type, message)] = found;
        }

        /// <summary>Drops contact and ignore state (EngineHost.Reset).</summary>
        internal static void ResetState()
        {
            touching.Clear();
            ignored.Clear();
            gravity = new Vector3(0f, -9.81f, 0f);
            queriesHitTriggers = true;
            HostAutoSimulate = false;
        }
    }
}
