// Stand-in for the Unity engine: the physics scene (which colliders and bodies exist) and its link to the frame loop.
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class PhysicsWorld
    {
        /// <summary>Colliders on active objects of the loaded scenes (prefab assets excluded).</summary>
        internal static Collider[] AllColliders() => Object.FindObjectsByType<Collider>(FindObjectsSortMode.InstanceID);

        [ModuleInitializer]
        internal static void Hook()
        {
            EngineHost.Resetting += () =>
            {
                Physics.ResetState();
                LayerMask.HostResetLayers();
                AI.NavMesh.ResetState();
            };
        }
    }
}
