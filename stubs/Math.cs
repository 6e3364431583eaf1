// Stand-in for the Godot 4 engine (not Godot itself): its math and value types, only the members that src/ and
// the start call. Rotation is Euler in Godot's default YXZ order.
using System;

namespace Godot
{
    public record struct Vector2(float X, float Y);

    public record struct Vector3(float X, float Y, float Z)
    {
        public static readonly Vector3 Zero = new(0, 0, 0);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3 operator -(Vector3 a) => new(-a.X, -a.Y, -a.Z);
        public static Vector3 operator *(Vector3 a, float s) => new(a.X * s, a.Y * s, a.Z * s);

        public Vector3 Normalized()
        {
            float length = MathF.Sqrt(X * X + Y * Y + Z * Z);
            return length == 0 ? this : this * (1 / length);
        }
    }

    public record struct Color(float R, float G, float B, float A = 1);

    /// <summary>X, Y and Z are the columns.</summary>
    public record struct Basis(Vector3 X, Vector3 Y, Vector3 Z)
    {
        public static Basis operator *(Basis a, Basis b) => new(a * b.X, a * b.Y, a * b.Z);
        public static Vector3 operator *(Basis a, Vector3 v) => a.X * v.X + a.Y * v.Y + a.Z * v.Z;

        public static Basis FromEuler(Vector3 euler)
        {
            float sx = MathF.Sin(euler.X), cx = MathF.Cos(euler.X), sy = MathF.Sin(euler.Y), cy = MathF.Cos(euler.Y);
            float sz = MathF.Sin(euler.Z), cz = MathF.Cos(euler.Z);
            Basis x = new(new(1, 0, 0), new(0, cx, sx), new(0, -sx, cx));
            Basis y = new(new(cy, 0, -sy), new(0, 1, 0), new(sy, 0, cy));
            Basis z = new(new(cz, sz, 0), new(-sz, cz, 0), new(0, 0, 1));
            return y * x * z;
        }
    }

    public record struct Transform3D(Basis Basis, Vector3 Origin)
    {
        public static Transform3D operator *(Transform3D a, Transform3D b) =>
            new(a.Basis * b.Basis, a.Basis * b.Origin + a.Origin);
    }

    public static class Mathf
    {
        public const float Pi = MathF.PI;
        public static float DegToRad(float deg) => deg * Pi / 180;
        /// <summary>
        /// Math.Clamp throws when min is greater than max. Godot's Mathf.Clamp returns a value
        /// instead.
        /// </summary>
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
        public static float Lerp(float from, float to, float weight) => from + (to - from) * weight;
        public static float Abs(float value) => Math.Abs(value);
    }

    public readonly struct Variant
    {
        internal readonly object Obj;
        private Variant(object obj) => Obj = obj;
        public static implicit operator Variant(int v) => new(v);
        public static implicit operator Variant(float v) => new(v);
        public static implicit operator Variant(double v) => new(v);
        public static implicit operator Variant(Vector3 v) => new(v);
    }

    public sealed record NodePath(string Path)
    {
        public static implicit operator NodePath(string path) => new(path);
    }

    public readonly struct Callable
    {
        private readonly Action<Variant[]> call;
        private Callable(Action<Variant[]> call) => this.call = call;
        public static Callable From<T0>(Action<T0> action) => new(args => action((T0)args[0].Obj));

        public Variant Call(params Variant[] args)
        {
            call(args);
            return default;
        }
    }
}
