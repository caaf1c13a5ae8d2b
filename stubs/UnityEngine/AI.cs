// Stand-in for UnityEngine.AI (the engine's navigation, which cannot be had here): a navmesh made of
// flat walkable rectangles (stand-in only: NavMesh.AddArea, NavMesh.ClearAreas) and the agent.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public float distance { get; set; }
        public bool hit { get; set; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        private static readonly List<(Vector3 min, Vector3 max)> areas = new List<(Vector3, Vector3)>();

        // Stand-in only: a walkable rectangle between min and max (x and z), at height min.y.
        public static void AddArea(Vector3 min, Vector3 max)
            => areas.Add((new Vector3(Mathf.Min(min.x, max.x), min.y, Mathf.Min(min.z, max.z)), new Vector3(Mathf.Max(min.x, max.x), min.y, Mathf.Max(min.z, max.z))));

        // Stand-in only: removes every walkable area.
        public static void ClearAreas() => areas.Clear();

        // The nearest walkable point within maxDistance (3D distance). Area masks are ignored.
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default(NavMeshHit);
            foreach ((Vector3 min, Vector3 max) in areas)
            {
                var point = new Vector3(Mathf.Clamp(sourcePosition.x, min.x, max.x), min.y, Mathf.Clamp(sourcePosition.z, min.z, max.z));
                float distance = Vector3.Distance(sourcePosition, point);
                if (distance <= maxDistance && (!hit.hit || distance < hit.distance)) hit = new NavMeshHit { position = point, distance = distance, hit = true };
            }
            return hit.hit;
        }
    }

    // The agent does not walk by itself: whoever drives it calls Move.
    public class NavMeshAgent : Behaviour
    {
        private Vector3 target;

        public float speed { get; set; } = 3.5f;

        public bool isStopped { get; set; }

        public Vector3 velocity { get; set; }

        public bool hasPath { get; private set; }

        // Where the agent is going; its own position while it has no path.
        public Vector3 destination
        {
            get => hasPath ? target : transform.position;
            set => (target, hasPath) = (value, true);
        }

        // Enabled, active and within 0.5 of a walkable area.
        public bool isOnNavMesh => enabled && gameObject.activeInHierarchy && NavMesh.SamplePosition(transform.position, out _, 0.5f, NavMesh.AllAreas);

        // Moves by offset, then snaps to the nearest walkable point.
        public void Move(Vector3 offset)
        {
            transform.position += offset;
            if (NavMesh.SamplePosition(transform.position, out NavMeshHit hit, float.PositiveInfinity, NavMesh.AllAreas)) transform.position = hit.position;
        }

        public void ResetPath() => hasPath = false;

        // Puts the agent on the walkable point nearest newPosition; false when none is within 1.
        public bool Warp(Vector3 newPosition)
        {
            if (!NavMesh.SamplePosition(newPosition, out NavMeshHit hit, 1f, NavMesh.AllAreas)) return false;
            transform.position = hit.position;
            return true;
        }
    }
}
