namespace SELTELOR.ViewSheetManager.Core.Geometry;

/// <summary>A point or vector in plan, in feet.</summary>
public readonly record struct Vec2(double X, double Y)
{
    public double Length => Math.Sqrt(X * X + Y * Y);
    public double Dot(Vec2 other) => X * other.X + Y * other.Y;

    /// <summary>The z of the 3D cross product: positive when other turns counter-clockwise from this.</summary>
    public double Cross(Vec2 other) => X * other.Y - Y * other.X;

    /// <summary>The unit vector, or zero for a zero vector.</summary>
    public Vec2 Normalize() => Length < 1e-12 ? new Vec2(0, 0) : new Vec2(X / Length, Y / Length);

    /// <summary>This vector turned a quarter turn counter-clockwise.</summary>
    public Vec2 Perpendicular() => new Vec2(-Y, X);

    public static Vec2 operator +(Vec2 a, Vec2 b) => new Vec2(a.X + b.X, a.Y + b.Y);
    public static Vec2 operator -(Vec2 a, Vec2 b) => new Vec2(a.X - b.X, a.Y - b.Y);
    public static Vec2 operator -(Vec2 a) => new Vec2(-a.X, -a.Y);
    public static Vec2 operator *(Vec2 a, double f) => new Vec2(a.X * f, a.Y * f);
}

/// <summary>A point in the model, in feet.</summary>
public readonly record struct Vec3(double X, double Y, double Z);

/// <summary>An axis-aligned box in the model, in feet.</summary>
public sealed class Box3
{
    public Box3(Vec3 min, Vec3 max)
    {
        Min = min;
        Max = max;
    }

    public Vec3 Min { get; }
    public Vec3 Max { get; }
    public double SizeX => Max.X - Min.X;
    public double SizeY => Max.Y - Min.Y;

    /// <summary>The four plan corners, counter-clockwise from the minimum.</summary>
    public IReadOnlyList<Vec2> CornersXY() => new[]
    {
        new Vec2(Min.X, Min.Y), new Vec2(Max.X, Min.Y), new Vec2(Max.X, Max.Y), new Vec2(Min.X, Max.Y)
    };

    public Box3 Union(Box3 other) => new Box3(
        new Vec3(Math.Min(Min.X, other.Min.X), Math.Min(Min.Y, other.Min.Y), Math.Min(Min.Z, other.Min.Z)),
        new Vec3(Math.Max(Max.X, other.Max.X), Math.Max(Max.Y, other.Max.Y), Math.Max(Max.Z, other.Max.Z)));

    /// <summary>Grown by xy on every plan side and by z above and below.</summary>
    public Box3 Expand(double xy, double z) => new Box3(
        new Vec3(Min.X - xy, Min.Y - xy, Min.Z - z), new Vec3(Max.X + xy, Max.Y + xy, Max.Z + z));
}
