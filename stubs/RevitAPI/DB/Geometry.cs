// Stand-in for the Revit API: points, vectors, transforms and boxes, with real vector math.
namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public static readonly XYZ Zero = new XYZ(0, 0, 0);
        public static readonly XYZ BasisX = new XYZ(1, 0, 0);
        public static readonly XYZ BasisY = new XYZ(0, 1, 0);
        public static readonly XYZ BasisZ = new XYZ(0, 0, 1);
        internal const double Tolerance = 1e-9;

        public XYZ() { }
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        /// <summary>
        /// Any index other than 0 or 1 gives Z in this stub, while Revit's XYZ indexer accepts only
        /// 0, 1 and 2.
        /// </summary>
        public double this[int index] => index == 0 ? X : index == 1 ? Y : Z;

        public XYZ Add(XYZ o) => new XYZ(X + o.X, Y + o.Y, Z + o.Z);
        public XYZ Subtract(XYZ o) => new XYZ(X - o.X, Y - o.Y, Z - o.Z);
        public XYZ Multiply(double f) => new XYZ(X * f, Y * f, Z * f);
        public XYZ Divide(double f) => new XYZ(X / f, Y / f, Z / f);
        public XYZ Negate() => new XYZ(-X, -Y, -Z);
        public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
        public XYZ CrossProduct(XYZ o) => new XYZ(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
        public double TripleProduct(XYZ a, XYZ b) => DotProduct(a.CrossProduct(b));
        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double DistanceTo(XYZ o) => Subtract(o).GetLength();
        public XYZ Normalize() { double l = GetLength(); return l < 1e-15 ? Zero : Divide(l); }
        public bool IsZeroLength() => GetLength() < Tolerance;
        public bool IsUnitLength() => Math.Abs(GetLength() - 1) < Tolerance;
        public bool IsAlmostEqualTo(XYZ o) => IsAlmostEqualTo(o, 1e-9);
        public bool IsAlmostEqualTo(XYZ o, double tolerance) => DistanceTo(o) <= tolerance;

        public double AngleTo(XYZ o)
        {
            double d = GetLength() * o.GetLength();
            return d < 1e-15 ? 0 : Math.Acos(Math.Max(-1, Math.Min(1, DotProduct(o) / d)));
        }

        /// <summary>The angle from this vector to the other, counter-clockwise about the normal, 0..2π.</summary>
        public double AngleOnPlaneTo(XYZ right, XYZ normal)
        {
            XYZ a = Subtract(normal.Multiply(DotProduct(normal)));
            XYZ b = right.Subtract(normal.Multiply(right.DotProduct(normal)));
            double angle = Math.Atan2(a.CrossProduct(b).DotProduct(normal.Normalize()), a.DotProduct(b));
            return angle < 0 ? angle + 2 * Math.PI : angle;
        }

        public static XYZ operator +(XYZ a, XYZ b) => a.Add(b);
        public static XYZ operator -(XYZ a, XYZ b) => a.Subtract(b);
        public static XYZ operator -(XYZ a) => a.Negate();
        public static XYZ operator *(XYZ a, double f) => a.Multiply(f);
        public static XYZ operator *(double f, XYZ a) => a.Multiply(f);
        public static XYZ operator /(XYZ a, double f) => a.Divide(f);

        public override string ToString() => FormattableString.Invariant($"({X:0.######}, {Y:0.######}, {Z:0.######})");
    }

    public class UV
    {
        public static readonly UV Zero = new UV(0, 0);

        public UV() { }
        public UV(double u, double v) { U = u; V = v; }

        public double U { get; }
        public double V { get; }

        public UV Add(UV o) => new UV(U + o.U, V + o.V);
        public UV Subtract(UV o) => new UV(U - o.U, V - o.V);
        public UV Multiply(double f) => new UV(U * f, V * f);
        public double GetLength() => Math.Sqrt(U * U + V * V);
        public double DistanceTo(UV o) => Subtract(o).GetLength();
        public bool IsAlmostEqualTo(UV o) => DistanceTo(o) < 1e-9;
        public static UV operator +(UV a, UV b) => a.Add(b);
        public static UV operator -(UV a, UV b) => a.Subtract(b);
        public static UV operator *(UV a, double f) => a.Multiply(f);
        public static UV operator /(UV a, double f) => new UV(a.U / f, a.V / f);
        public override string ToString() => FormattableString.Invariant($"({U:0.######}, {V:0.######})");
    }

    public class Transform
    {
        public Transform(Transform source)
        {
            Origin = source.Origin; BasisX = source.BasisX; BasisY = source.BasisY; BasisZ = source.BasisZ;
        }

        private Transform(XYZ origin, XYZ x, XYZ y, XYZ z) { Origin = origin; BasisX = x; BasisY = y; BasisZ = z; }

        public static Transform Identity => new Transform(XYZ.Zero, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);

        public XYZ Origin { get; set; }
        public XYZ BasisX { get; set; }
        public XYZ BasisY { get; set; }
        public XYZ BasisZ { get; set; }
        public double Scale => BasisX.GetLength();
        public bool IsIdentity => Origin.IsAlmostEqualTo(XYZ.Zero) && BasisX.IsAlmostEqualTo(XYZ.BasisX) &&
                                  BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);
        public bool IsTranslation => BasisX.IsAlmostEqualTo(XYZ.BasisX) && BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ);
        public bool HasReflection => BasisX.CrossProduct(BasisY).DotProduct(BasisZ) < 0;
        public double Determinant => BasisX.CrossProduct(BasisY).DotProduct(BasisZ);

        public static Transform CreateTranslation(XYZ vector) => new Transform(vector, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);

        public static Transform CreateRotation(XYZ axis, double angle) => CreateRotationAtPoint(axis, angle, XYZ.Zero);

        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ point)
        {
            XYZ k = axis.Normalize();
            XYZ Rotate(XYZ v) => v * Math.Cos(angle) + k.CrossProduct(v) * Math.Sin(angle) + k * (k.DotProduct(v) * (1 - Math.Cos(angle)));
            XYZ x = Rotate(XYZ.BasisX), y = Rotate(XYZ.BasisY), z = Rotate(XYZ.BasisZ);
            return new Transform(point - Rotate(point), x, y, z);
        }

        public static Transform CreateReflection(Plane plane)
        {
            XYZ n = plane.Normal.Normalize();
            XYZ Reflect(XYZ v) => v - n * (2 * v.DotProduct(n));
            return new Transform(n * (2 * plane.Origin.DotProduct(n)), Reflect(XYZ.BasisX), Reflect(XYZ.BasisY), Reflect(XYZ.BasisZ));
        }

        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);
        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;

        public Transform Multiply(Transform right) =>
            new Transform(OfPoint(right.Origin), OfVector(right.BasisX), OfVector(right.BasisY), OfVector(right.BasisZ));

        public static Transform operator *(Transform left, Transform right) => left.Multiply(right);

        public Transform ScaleBasis(double scale) => new Transform(Origin, BasisX * scale, BasisY * scale, BasisZ * scale);

        public Transform Inverse
        {
            get
            {
                // Rows of the inverse 3x3 matrix from the cross products of the basis columns.
                double det = Determinant;
                XYZ r0 = BasisY.CrossProduct(BasisZ) / det;
                XYZ r1 = BasisZ.CrossProduct(BasisX) / det;
                XYZ r2 = BasisX.CrossProduct(BasisY) / det;
                var x = new XYZ(r0.X, r1.X, r2.X);
                var y = new XYZ(r0.Y, r1.Y, r2.Y);
                var z = new XYZ(r0.Z, r1.Z, r2.Z);
                var inverse = new Transform(XYZ.Zero, x, y, z);
                inverse.Origin = inverse.OfVector(Origin).Negate();
                return inverse;
            }
        }

        public bool AlmostEqual(Transform o) => Origin.IsAlmostEqualTo(o.Origin) && BasisX.IsAlmostEqualTo(o.BasisX) &&
                                                BasisY.IsAlmostEqualTo(o.BasisY) && BasisZ.IsAlmostEqualTo(o.BasisZ);
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
        public bool Enabled { get; set; } = true;
        /// <summary>
        /// These flags always read true in this stub, and their setters drop the value. In Revit, a
        /// bound switched off with set_MinEnabled, set_MaxEnabled or set_BoundEnabled reads back as
        /// off.
        /// </summary>
        public bool get_MinEnabled(int dimension) => true;
        public bool get_MaxEnabled(int dimension) => true;
        public void set_MinEnabled(int dimension, bool value) { }
        public void set_MaxEnabled(int dimension, bool value) { }
        public bool get_BoundEnabled(int bound, int dimension) => true;
        public void set_BoundEnabled(int bound, int dimension, bool value) { }
        /// <summary>
        /// Any bound other than 0 gives Max in this stub, and set_Bounds writes Max for it, while
        /// Revit accepts only 0 and 1.
        /// </summary>
        public XYZ get_Bounds(int bound) => bound == 0 ? Min : Max;
        public void set_Bounds(int bound, XYZ value) { if (bound == 0) Min = value; else Max = value; }

        /// <summary>The smallest box that holds all the points, in model coordinates.</summary>
        internal static BoundingBoxXYZ Around(IEnumerable<XYZ> points)
        {
            var list = points.ToList();
            if (list.Count == 0) return null;
            return new BoundingBoxXYZ
            {
                Min = new XYZ(list.Min(p => p.X), list.Min(p => p.Y), list.Min(p => p.Z)),
                Max = new XYZ(list.Max(p => p.X), list.Max(p => p.Y), list.Max(p => p.Z))
            };
        }

        internal IEnumerable<XYZ> Corners()
        {
            for (int i = 0; i < 8; i++)
                yield return Transform.OfPoint(new XYZ((i & 1) == 0 ? Min.X : Max.X, (i & 2) == 0 ? Min.Y : Max.Y, (i & 4) == 0 ? Min.Z : Max.Z));
        }
    }

    public class BoundingBoxUV
    {
        public BoundingBoxUV() { }
        public BoundingBoxUV(double minU, double minV, double maxU, double maxV) { Min = new UV(minU, minV); Max = new UV(maxU, maxV); }
        public UV Min { get; set; } = UV.Zero;
        public UV Max { get; set; } = UV.Zero;
    }

    public class Outline
    {
        public Outline(XYZ min, XYZ max) { MinimumPoint = min; MaximumPoint = max; }
        public XYZ MinimumPoint { get; set; }
        public XYZ MaximumPoint { get; set; }
        public bool IsEmpty => MinimumPoint.X > MaximumPoint.X || MinimumPoint.Y > MaximumPoint.Y || MinimumPoint.Z > MaximumPoint.Z;
        public bool Contains(XYZ p, double tolerance) =>
            p.X >= MinimumPoint.X - tolerance && p.Y >= MinimumPoint.Y - tolerance && p.Z >= MinimumPoint.Z - tolerance &&
            p.X <= MaximumPoint.X + tolerance && p.Y <= MaximumPoint.Y + tolerance && p.Z <= MaximumPoint.Z + tolerance;
        public bool Intersects(Outline o, double tolerance) =>
            MinimumPoint.X <= o.MaximumPoint.X + tolerance && o.MinimumPoint.X <= MaximumPoint.X + tolerance &&
            MinimumPoint.Y <= o.MaximumPoint.Y + tolerance && o.MinimumPoint.Y <= MaximumPoint.Y + tolerance &&
            MinimumPoint.Z <= o.MaximumPoint.Z + tolerance && o.MinimumPoint.Z <= MaximumPoint.Z + tolerance;
        public void AddPoint(XYZ p)
        {
            MinimumPoint = new XYZ(Math.Min(p.X, MinimumPoint.X), Math.Min(p.Y, MinimumPoint.Y), Math.Min(p.Z, MinimumPoint.Z));
            MaximumPoint = new XYZ(Math.Max(p.X, MaximumPoint.X), Math.Max(p.Y, MaximumPoint.Y), Math.Max(p.Z, MaximumPoint.Z));
        }
    }

    public class Plane : GeometryObject
    {
        private Plane(XYZ normal, XYZ origin, XYZ xVec)
        {
            Normal = normal.Normalize();
            Origin = origin;
            XVec = xVec.Normalize();
            YVec = Normal.CrossProduct(XVec).Normalize();
        }

        public XYZ Normal { get; }
        public XYZ Origin { get; }
        public XYZ XVec { get; }
        public XYZ YVec { get; }

        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
        {
            XYZ n = normal.Normalize();
            XYZ x = Math.Abs(n.Z) < 0.9 ? XYZ.BasisZ.CrossProduct(n) : XYZ.BasisX - n * XYZ.BasisX.DotProduct(n);
            return new Plane(n, origin, x);
        }

        public static Plane CreateByOriginAndBasis(XYZ origin, XYZ basisX, XYZ basisY) =>
            new Plane(basisX.CrossProduct(basisY), origin, basisX);

        public static Plane CreateByThreePoints(XYZ a, XYZ b, XYZ c) =>
            new Plane((b - a).CrossProduct(c - a), a, b - a);

        public void Project(XYZ point, out UV uv, out double distance)
        {
            XYZ d = point - Origin;
            uv = new UV(d.DotProduct(XVec), d.DotProduct(YVec));
            distance = Math.Abs(d.DotProduct(Normal));
        }
    }
}
