// Stand-in for the Unity engine's vector, colour and rectangle types (UnityEngine), not the
// engine: only the members that src/ and the stand-in game use.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Holds only the two fields and a constructor; there is none of Unity's arithmetic.
    /// </summary>
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);

        public Vector3 normalized
        {
            get
            {
                var length = (float)Math.Sqrt(x * x + y * y + z * z);
                // Only an exact zero length gives zero here, whereas Unity also returns zero for
                // lengths below a small epsilon.
                return length > 0 ? this * (1 / length) : zero;
            }
        }

        // t is clamped to [0, 1].
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) =>
            a + (b - a) * Math.Max(0f, Math.Min(1f, t));

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float s) => new Vector3(a.x * s, a.y * s, a.z * s);
        public static implicit operator Vector4(Vector3 v) => new Vector4(v.x, v.y, v.z, 0);
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Vector4 zero => new Vector4(0, 0, 0, 0);
    }

    /// <summary>
    /// Has no alpha, unlike Unity's Color, whose three-argument constructor sets alpha to 1.
    /// </summary>
    public struct Color
    {
        public float r, g, b;
        public Color(float r, float g, float b) { this.r = r; this.g = g; this.b = b; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height)
        {
            this.x = x; this.y = y; this.width = width; this.height = height;
        }

        public bool Contains(Vector2 p) => p.x >= x && p.x < x + width && p.y >= y && p.y < y + height;
    }

    // Holds no entries: the stand-in draws nothing, so the matrix is never applied.
    public struct Matrix4x4
    {
        public static Matrix4x4 identity => new Matrix4x4();
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
    }
}
