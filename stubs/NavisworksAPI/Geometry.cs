// Stand-in for the Navisworks API: points, vectors, boxes and units, with real vector math.
using System;

namespace Autodesk.Navisworks.Api
{
    /// <summary>Host objects wrap native handles and are disposable.</summary>
    public abstract class NativeHandle : IDisposable
    {
        public bool IsDisposed { get; private set; }
        /// <summary>
        /// In this stub Dispose only sets IsDisposed, and the object stays fully usable afterwards;
        /// in Navisworks it releases the native object the handle wraps.
        /// </summary>
        public void Dispose() => IsDisposed = true;
    }

    public class Point3D : NativeHandle
    {
        public Point3D() { }
        public Point3D(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public Point3D Add(Vector3D v) => new Point3D(X + v.X, Y + v.Y, Z + v.Z);
        public Vector3D Subtract(Point3D p) => new Vector3D(X - p.X, Y - p.Y, Z - p.Z);
        public override string ToString() => $"{X},{Y},{Z}";
    }

    public class Point2D : NativeHandle
    {
        public Point2D() { }
        public Point2D(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
    }

    public class Vector3D : NativeHandle
    {
        public Vector3D() { }
        public Vector3D(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        /// <summary>A new vector of unit length; this one is left as it is.</summary>
        public Vector3D Normalize() { double l = Length; return l == 0 ? new Vector3D() : new Vector3D(X / l, Y / l, Z / l); }
        public double Dot(Vector3D v) => X * v.X + Y * v.Y + Z * v.Z;
        public Vector3D Cross(Vector3D v) => new Vector3D(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        public Vector3D Multiply(double s) => new Vector3D(X * s, Y * s, Z * s);
        public Vector3D Add(Vector3D v) => new Vector3D(X + v.X, Y + v.Y, Z + v.Z);
        public Vector3D Subtract(Vector3D v) => new Vector3D(X - v.X, Y - v.Y, Z - v.Z);
    }

    public class UnitVector3D : Vector3D
    {
        public UnitVector3D(double x, double y, double z) : base(x / Norm(x, y, z), y / Norm(x, y, z), z / Norm(x, y, z)) { }
        public UnitVector3D(Vector3D v) : this(v.X, v.Y, v.Z) { }
        private static double Norm(double x, double y, double z) { double l = Math.Sqrt(x * x + y * y + z * z); return l == 0 ? 1 : l; }
    }

    public class BoundingBox3D : NativeHandle
    {
        public BoundingBox3D() { }
        public BoundingBox3D(Point3D min, Point3D max) { Min = min; Max = max; }
        public Point3D Min { get; }
        public Point3D Max { get; }
        public bool IsEmpty => Min == null || Max == null || Min.X > Max.X || Min.Y > Max.Y || Min.Z > Max.Z;
        public Point3D Center => new Point3D((Min.X + Max.X) / 2, (Min.Y + Max.Y) / 2, (Min.Z + Max.Z) / 2);
        public Vector3D Size => Max.Subtract(Min);
        public BoundingBox3D Extend(Point3D p) => Extend(new BoundingBox3D(p, p));
        public BoundingBox3D Extend(BoundingBox3D b) => IsEmpty ? b : b == null || b.IsEmpty ? this : new BoundingBox3D(
            new Point3D(Math.Min(Min.X, b.Min.X), Math.Min(Min.Y, b.Min.Y), Math.Min(Min.Z, b.Min.Z)),
            new Point3D(Math.Max(Max.X, b.Max.X), Math.Max(Max.Y, b.Max.Y), Math.Max(Max.Z, b.Max.Z)));
    }

    public class Matrix3 : NativeHandle
    {
        private readonly double[,] _m;
        public Matrix3(double[,] m) { _m = m; }
        public static Matrix3 Identity => new Matrix3(new double[,] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } });
        public double Get(int row, int column) => _m[row, column];
    }

    /// <summary>A linear part and a translation.</summary>
    public class Transform3D : NativeHandle
    {
        public Transform3D(Matrix3 linear, Vector3D translation) { Linear = linear; Translation = translation; }
        public static Transform3D Identity => new Transform3D(Matrix3.Identity, new Vector3D(0, 0, 0));
        public Matrix3 Linear { get; }
        public Vector3D Translation { get; }
    }

    public class BoundingBox2D : NativeHandle
    {
        public BoundingBox2D(Point2D min, Point2D max) { Min = min; Max = max; }
        public Point2D Min { get; }
        public Point2D Max { get; }
    }

    public enum Units { Meters, Centimeters, Millimeters, Feet, Inches, Yards, Kilometers, Miles, Micrometers, Mils, Microinches }

    public static class UnitConversion
    {
        private static double Meters(Units u) => u switch
        {
            Units.Meters => 1, Units.Centimeters => 0.01, Units.Millimeters => 0.001, Units.Feet => 0.3048,
            Units.Inches => 0.0254, Units.Yards => 0.9144, Units.Kilometers => 1000, Units.Miles => 1609.344,
            Units.Micrometers => 1e-6, Units.Mils => 0.0000254, Units.Microinches => 0.0000000254, _ => 1
        };

        /// <summary>The factor that turns a length in one unit into the other.</summary>
        public static double ScaleFactor(Units from, Units to) => Meters(from) / Meters(to);
    }
}
