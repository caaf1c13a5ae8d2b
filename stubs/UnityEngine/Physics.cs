// Stand-in for UnityEngine (the engine, which cannot be had here): sphere and box colliders and the
// physics queries (overlaps and ray casts), done with plain geometry. Layers are ignored.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;

        internal bool Active => enabled && InPlay;

        // Distance from a point to the solid; 0 inside.
        internal virtual float Distance(Vector3 point) => float.PositiveInfinity;

        // Distance from the segment a-b to the solid: convex along the segment, so a ternary search finds it.
        internal virtual float Distance(Vector3 a, Vector3 b)
        {
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 80; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f, d1 = Distance(a + (b - a) * m1), d2 = Distance(a + (b - a) * m2);
                if (d1 <= d2) hi = m2;
                if (d1 >= d2) lo = m1;
            }
            return Math.Min(Distance(a + (b - a) * lo), Math.Min(Distance(a), Distance(b)));
        }

        // Where the ray enters the solid; a ray starting inside does not hit it.
        internal virtual bool Cast(Ray ray, out float distance, out Vector3 normal)
        {
            (distance, normal) = (0f, Vector3.zero);
            return false;
        }
    }

    // World centre = TransformPoint(center); radius scaled by the largest scale component.
    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }

        public float radius { get; set; } = 0.5f;

        private Vector3 Centre => transform.TransformPoint(center);

        private float Radius
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            }
        }

        internal override float Distance(Vector3 point) => Math.Max(0f, Vector3.Distance(point, Centre) - Radius);

        internal override float Distance(Vector3 a, Vector3 b)
        {
            Vector3 c = Centre, ab = b - a;
            float t = ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(c - a, ab) / ab.sqrMagnitude) : 0f;
            return Distance(a + ab * t);
        }

        internal override bool Cast(Ray ray, out float distance, out Vector3 normal)
        {
            (distance, normal) = (0f, Vector3.zero);
            Vector3 c = Centre, toCentre = c - ray.origin;
            float r = Radius, along = Vector3.Dot(toCentre, ray.direction);
            float disc = along * along - toCentre.sqrMagnitude + r * r;
            if (toCentre.sqrMagnitude < r * r || disc < 0f || along < 0f) return false;
            distance = along - (float)Math.Sqrt(disc);
            normal = (ray.GetPoint(distance) - c).normalized;
            return true;
        }
    }

    // A box kept aligned with the world axes (the rotation is ignored), scaled.
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }

        public Vector3 size { get; set; } = Vector3.one;

        private void Bounds(out float[] lo, out float[] hi)
        {
            Vector3 c = transform.TransformPoint(center), s = transform.lossyScale;
            float[] half = { Math.Abs(size.x * s.x) / 2f, Math.Abs(size.y * s.y) / 2f, Math.Abs(size.z * s.z) / 2f };
            lo = new[] { c.x - half[0], c.y - half[1], c.z - half[2] };
            hi = new[] { c.x + half[0], c.y + half[1], c.z + half[2] };
        }

        internal override float Distance(Vector3 point)
        {
            Bounds(out float[] lo, out float[] hi);
            float[] p = { point.x, point.y, point.z };
            double sum = 0;
            for (int i = 0; i < 3; i++)
            {
                float outside = Math.Max(Math.Max(lo[i] - p[i], p[i] - hi[i]), 0f);
                sum += outside * outside;
            }
            return (float)Math.Sqrt(sum);
        }

        // The slab test: the ray enters where it has crossed the near side of all three slabs.
        internal override bool Cast(Ray ray, out float distance, out Vector3 normal)
        {
            (distance, normal) = (0f, Vector3.zero);
            Bounds(out float[] lo, out float[] hi);
            float[] o = { ray.origin.x, ray.origin.y, ray.origin.z }, d = { ray.direction.x, ray.direction.y, ray.direction.z };
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i]) return false;
                    continue;
                }
                float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                if (Math.Min(t1, t2) > near) (near, axis) = (Math.Min(t1, t2), i);
                far = Math.Min(far, Math.Max(t1, t2));
            }
            if (axis < 0 || near > far || near < 0f) return false;
            float[] n = new float[3];
            n[axis] = d[axis] > 0f ? -1f : 1f;
            (distance, normal) = (near, new Vector3(n[0], n[1], n[2]));
            return true;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
    }

    public static class Physics
    {
        private static List<Collider> Colliders() => Object.Live.FindAll(o => o is Collider c && c.Active).ConvertAll(o => (Collider)o);

        public static Collider[] OverlapSphere(Vector3 position, float radius)
            => Colliders().FindAll(c => c.Distance(position) <= radius).ToArray();

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius)
            => Colliders().FindAll(c => c.Distance(point0, point1) <= radius).ToArray();

        // The nearest collider the ray enters within maxDistance.
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            // The layerMask and queryTriggerInteraction arguments are never read in this stub, and
            // its colliders have no trigger setting, whereas Unity uses queryTriggerInteraction to
            // choose whether trigger colliders can be hit.
            hitInfo = default(RaycastHit);
            bool found = false;
            foreach (Collider c in Colliders())
            {
                if (ray.direction.sqrMagnitude > 0f && c.Cast(ray, out float distance, out Vector3 normal)
                    && distance <= maxDistance && (!found || distance < hitInfo.distance))
                {
                    hitInfo = new RaycastHit { point = ray.GetPoint(distance), normal = normal, distance = distance, collider = c };
                    found = true;
                }
            }
            return found;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
    }
}
