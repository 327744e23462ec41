// Stand-in for Unity's navigation (UnityEngine.AI): points drop onto the ground below them, paths are straight lines checked at knee height.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete = 0, PathPartial = 1 }
    public struct NavMeshHit { public Vector3 position { get; internal set; } }
    public class NavMeshData : Object { }

    public struct NavMeshDataInstance
    {
        internal int id;
        public bool valid => NavMesh.loaded.Contains(id);
        public void Remove() => NavMesh.loaded.Remove(id);
    }

    public class NavMeshPath
    {
        internal Vector3[] points = new Vector3[0];
        public Vector3[] corners => (Vector3[])points.Clone();
        public NavMeshPathStatus status { get; internal set; }
        public int GetCornersNonAlloc(Vector3[] results)
        {
            int n = System.Math.Min(points.Length, results.Length);
            System.Array.Copy(points, results, n);
            return n;
        }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        const float Above = .5f;
        internal static readonly HashSet<int> loaded = new();
        static int next;

        public static NavMeshDataInstance AddNavMeshData(NavMeshData navMeshData) { loaded.Add(++next); return new NavMeshDataInstance { id = next }; }

        // Ground is static geometry: characters and moving bodies are not part of it.
        static bool Moving(Collider c) => c is CharacterController || c.attachedRigidbody != null;

        /// <summary>
        /// areaMask is ignored here, whereas Unity samples only the areas in the mask.
        /// </summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            var hits = Physics.Sweep(sourcePosition + Vector3.up * Above, Vector3.down, maxDistance + Above, Vector3.zero, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore, false, Moving);
            hit = new NavMeshHit { position = hits.Count > 0 ? hits[0].point : default };
            return hits.Count > 0;
        }

        /// <summary>
        /// Always returns true with a two-point straight path, whereas Unity routes around
        /// obstacles and returns false when no path can be found.
        /// </summary>
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            Vector3 from = sourcePosition + Vector3.up * Above, line = targetPosition - sourcePosition;
            bool blocked = Physics.Sweep(from, line, line.magnitude, Vector3.zero, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore, false, Moving).Count > 0;
            path.points = new[] { sourcePosition, targetPosition };
            path.status = blocked ? NavMeshPathStatus.PathPartial : NavMeshPathStatus.PathComplete;
            return true;
        }
    }
}
