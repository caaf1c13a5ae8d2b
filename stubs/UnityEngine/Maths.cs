// Stand-in for UnityEngine (the engine, which cannot be had here): vectors, rotations, colours, rays,
// planes, Mathf and Random, in the engine's conventions (y up, z forward, x right, degrees).
using System;
using System.Globalization;

namespace UnityEngine
{
    public enum Space { World, Self }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) => (this.x, this.y) = (x, y);

        public static Vector2 zero => new Vector2(0f, 0f);

        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) => (this.x, this.y, this.z) = (x, y, z);
        public Vector3(float x, float y) => (this.x, this.y, z) = (x, y, 0f);

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 back => new Vector3(0f, 0f, -1f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 left => new Vector3(-1f, 0f, 0f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);

        // Length 1, or zero when too short to have a direction.
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        public void Normalize() => this = normalized;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

        // Equal when closer than 1e-5.
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

        // t is clamped to 0..1.
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);

        public static Vector3 Reflect(Vector3 inDirection, Vector3 inNormal) => inDirection - 2f * Dot(inNormal, inDirection) * inNormal;

        // Turns by at most maxRadiansDelta; the length moves by at most maxMagnitudeDelta.
        public static Vector3 RotateTowards(Vector3 current, Vector3 target, float maxRadiansDelta, float maxMagnitudeDelta)
        {
            float from = current.magnitude, to = target.magnitude;
            if (from < 1e-5f || to < 1e-5f)
            {
                Vector3 step = target - current;
                return step.magnitude <= maxMagnitudeDelta ? target : current + step.normalized * maxMagnitudeDelta;
            }
            float length = from + Mathf.Clamp(to - from, -maxMagnitudeDelta, maxMagnitudeDelta);
            Vector3 a = current / from, b = target / to, axis = Cross(a, b);
            if (Math.Acos(Mathf.Clamp(Dot(a, b), -1f, 1f)) <= maxRadiansDelta) return b * length;
            if (axis.sqrMagnitude < 1e-12f) axis = Cross(Math.Abs(a.y) < 0.9f ? up : right, a);
            return Quaternion.AngleAxis(maxRadiansDelta * Mathf.Rad2Deg, axis) * a * length;
        }

        public override string ToString() => ToString("F2");

        // The format applies to each part, invariant culture: "(1.00, 2.00, 3.00)".
        public string ToString(string format)
        {
            CultureInfo c = CultureInfo.InvariantCulture;
            return "(" + x.ToString(format, c) + ", " + y.ToString(format, c) + ", " + z.ToString(format, c) + ")";
        }
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) => (this.x, this.y, this.z, this.w) = (x, y, z, w);

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            Vector3 n = axis.normalized;
            if (n.sqrMagnitude == 0f) return identity;
            double half = angle * Math.PI / 360.0;
            float s = (float)Math.Sin(half);
            return new Quaternion(n.x * s, n.y * s, n.z * s, (float)Math.Cos(half));
        }

        // z degrees about z, then x about x, then y about y.
        public static Quaternion Euler(float x, float y, float z)
            => AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);

        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);

        // Forward along forward, up as close to up as it can be: turn forward onto it, then roll about it.
        public static Quaternion LookRotation(Vector3 forward, Vector3 up)
        {
            Vector3 f = forward.normalized;
            if (f.sqrMagnitude == 0f) return identity;
            Vector3 right = Vector3.Cross(up, f).normalized;
            if (right.sqrMagnitude == 0f) right = Vector3.Cross(Math.Abs(f.z) < 0.9f ? Vector3.forward : Vector3.right, f).normalized;
            Quaternion turn = FromToRotation(Vector3.forward, f);
            Vector3 have = turn * Vector3.up, want = Vector3.Cross(f, right);
            double roll = Math.Atan2(Vector3.Dot(Vector3.Cross(have, want), f), Vector3.Dot(have, want)) * 180.0 / Math.PI;
            return Normalized(AngleAxis((float)roll, f) * turn);
        }

        public static Quaternion Inverse(Quaternion q)
        {
            float n = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
            return n > 0f ? new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n) : identity;
        }

        // The shortest rotation that turns fromDirection onto toDirection.
        public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection)
        {
            Vector3 a = fromDirection.normalized, b = toDirection.normalized, c = Vector3.Cross(a, b);
            if (a.sqrMagnitude == 0f || b.sqrMagnitude == 0f) return identity;
            float d = Vector3.Dot(a, b);
            if (d < -0.999999f) return AngleAxis(180f, Vector3.Cross(Math.Abs(a.x) < 0.9f ? Vector3.right : Vector3.up, a));
            return Normalized(new Quaternion(c.x, c.y, c.z, 1f + d));
        }

        // Degrees of the turn from a to b (atan2 form, exact for small angles too).
        public static float Angle(Quaternion a, Quaternion b)
        {
            Quaternion r = Inverse(a) * b;
            double vector = Math.Sqrt((double)r.x * r.x + (double)r.y * r.y + (double)r.z * r.z);
            return (float)(2.0 * Math.Atan2(vector, Math.Abs((double)r.w)) * 180.0 / Math.PI);
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            Vector3 t = 2f * Vector3.Cross(u, v);
            return v + q.w * t + Vector3.Cross(u, t);
        }

        private static Quaternion Normalized(Quaternion q)
        {
            float n = (float)Math.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return n > 0f ? new Quaternion(q.x / n, q.y / n, q.z / n, q.w / n) : identity;
        }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;
        public const float Rad2Deg = 180f / PI;

        public static float Abs(float f) => Math.Abs(f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);

        // Halves round to the even neighbour.
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);

        // From from to to as t goes 0..1 (clamped), easing in and out.
        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            return from + (to - from) * t * t * (3f - 2f * t);
        }

        // Equal within a millionth (relative, above 1).
        public static bool Approximately(float a, float b) => Math.Abs(a - b) <= 1e-6f * Math.Max(1f, Math.Max(Math.Abs(a), Math.Abs(b)));
    }

    public static class Random
    {
        private static readonly System.Random source = new System.Random();

        /// <summary>
        /// NextDouble is always below 1, so max itself is never returned. Unity's float Range can
        /// return max, and this source cannot be seeded through an InitState call.
        /// </summary>
        public static float Range(float min, float max) => min + (float)source.NextDouble() * (max - min);
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a) => (this.r, this.g, this.b, this.a) = (r, g, b, a);
        public Color(float r, float g, float b) => (this.r, this.g, this.b, a) = (r, g, b, 1f);

        public static Color white => new Color(1f, 1f, 1f, 1f);

        /// <summary>
        /// This compares each channel exactly, unlike Unity, which compares the four channels as a
        /// vector with a small tolerance; colours that differ by rounding error are unequal here.
        /// </summary>
        public static bool operator ==(Color p, Color q) => p.r == q.r && p.g == q.g && p.b == q.b && p.a == q.a;
        public static bool operator !=(Color p, Color q) => !(p == q);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height) => (this.x, this.y, this.width, this.height) = (x, y, width, height);

        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }
    }

    public struct Ray
    {
        public Ray(Vector3 origin, Vector3 direction) => (this.origin, this.direction) = (origin, direction.normalized);

        public Vector3 origin { get; }

        public Vector3 direction { get; }

        public Vector3 GetPoint(float distance) => origin + direction * distance;
    }

    public struct Plane
    {
        private readonly Vector3 normal;
        private readonly float distance;

        public Plane(Vector3 inNormal, Vector3 inPoint) => (normal, distance) = (inNormal.normalized, -Vector3.Dot(inNormal.normalized, inPoint));

        // True when the ray meets the plane ahead of its origin; enter is the distance along the ray.
        public bool Raycast(Ray ray, out float enter)
        {
            float along = Vector3.Dot(ray.direction, normal);
            enter = Mathf.Approximately(along, 0f) ? 0f : (-Vector3.Dot(ray.origin, normal) - distance) / along;
            return enter > 0f;
        }
    }
}
