// Plain stand-in for the game's script hook (ScriptHookVDotNet3), written from the calls in src/:
// the 3D vector of GTA.Math, with only the members the mod uses.
using System;
using System.Globalization;

namespace GTA.Math
{
    public struct Vector3
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vector3 Zero => new Vector3(0f, 0f, 0f);
        public static Vector3 WorldUp => new Vector3(0f, 0f, 1f);
        public static Vector3 WorldNorth => new Vector3(0f, 1f, 0f);

        public float Length()
        {
            return (float)System.Math.Sqrt(X * X + Y * Y + Z * Z);
        }

        // A zero vector stays zero rather than turning into NaN.
        public Vector3 Normalized => Normalize(this);

        public float DistanceTo(Vector3 other)
        {
            return (this - other).Length();
        }

        public static Vector3 Normalize(Vector3 vector)
        {
            float length = vector.Length();
            return length > 0f ? vector / length : Zero;
        }

        public static float Distance(Vector3 a, Vector3 b)
        {
            return (a - b).Length();
        }

        public static float Dot(Vector3 a, Vector3 b)
        {
            return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        }

        public static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }

        public static Vector3 Lerp(Vector3 from, Vector3 to, float amount)
        {
            return from + (to - from) * amount;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.X, -a.Y, -a.Z);
        public static Vector3 operator *(Vector3 a, float s) => new Vector3(a.X * s, a.Y * s, a.Z * s);
        public static Vector3 operator *(float s, Vector3 a) => a * s;
        public static Vector3 operator /(Vector3 a, float s) => new Vector3(a.X / s, a.Y / s, a.Z / s);

        /// <summary>
        /// Prints (x, y, z) with two decimals in the invariant culture; ScriptHookVDotNet's Vector3
        /// prints X:, Y: and Z: labels instead.
        /// </summary>
        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", X, Y, Z);
        }
    }
}
