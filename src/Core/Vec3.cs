/*
 * Immutable double-precision 3-vector offering a dot product, addition, subtraction, scaling by a
 * scalar, length and normalization; each operation returns a new value and leaves its operands
 * unchanged.
 */
using System;

namespace RealAirglow.Core
{
    /// <summary>
    /// A 3-vector of doubles for the line-of-sight geometry, in km.
    /// </summary>
    public readonly struct Vec3
    {
        public readonly double X, Y, Z;

        public Vec3(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static double Dot(Vec3 a, Vec3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

        public static Vec3 operator +(Vec3 a, Vec3 b) => new Vec3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vec3 operator -(Vec3 a, Vec3 b) => new Vec3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vec3 operator *(Vec3 a, double s) => new Vec3(a.X * s, a.Y * s, a.Z * s);

        public double Length => Math.Sqrt(Dot(this, this));

        /// <summary>
        /// A zero vector has length 0, so the factor is infinity, and infinity times zero makes
        /// every component NaN.
        /// </summary>
        public Vec3 Normalized => this * (1.0 / Length);
    }
}
