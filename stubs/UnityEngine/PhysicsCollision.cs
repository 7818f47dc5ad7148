// Stand-in for the Unity engine: Collision (what OnCollision messages receive) and the physics state reset.
namespace UnityEngine
{
    /// <summary>What OnCollisionEnter/Stay/Exit receive: the other side of the contact.</summary>
    public class Collision
    {
        public Rigidbody rigidbody { get; set; }
        public Vector3 relativeVelocity { get; set; }
    }

    public static partial class Physics
    {
        /// <summary>Restores the query settings (EngineHost.Reset).</summary>
        internal static void ResetState()
        {
            queriesHitTriggers = true;
        }
    }
}
