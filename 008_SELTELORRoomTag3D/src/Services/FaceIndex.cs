/*
 * Builds searchable lists of faces and answers one question for a point: the height of the lowest
 * indexed face directly above it. SlabBottoms collects the bottom faces of floors and roofs, and
 * CeilingTops collects the upward faces of ceiling solids, including solids nested in instances.
 * Every face is stored with its host element's bounding box, padded slightly. Add also tracks the
 * highest box top, which bounds the vertical ray in LowestAbove and lets a query above everything
 * return at once. LowestAbove rejects most entries with plain number comparisons before it calls
 * the costlier Face.Intersect.
 */
using Autodesk.Revit.DB;

namespace SELTELOR.RoomTag3D.Services;

/// <summary>
/// Flat index of faces with a cached bounding box each, queried by vertical rays. Checking the
/// cached box first keeps big models cheap to query.
/// </summary>
internal sealed class FaceIndex
{
    private readonly List<Entry> _entries = new();
    /// <summary>
    /// Starting at double.MinValue means an empty index returns null for every query.
    /// </summary>
    private double _maxZ = double.MinValue;

    public int FaceCount => _entries.Count;

    /// <summary>Floors and roofs of the main model or a primary design option.</summary>
    public static FilteredElementCollector SlabCollector(Document doc)
    {
        var classes = new List<Type> { typeof(Floor), typeof(RoofBase) };
        return new FilteredElementCollector(doc)
            .WherePasses(new ElementMulticlassFilter(classes))
            .WhereElementIsNotElementType()
            .WherePasses(RoomScope.MainOrPrimaryOptionFilter());
    }

    public static FilteredElementCollector CeilingCollector(Document doc) =>
        new FilteredElementCollector(doc)
            .OfClass(typeof(Ceiling))
            .WhereElementIsNotElementType()
            .WherePasses(RoomScope.MainOrPrimaryOptionFilter());

    /// <summary>The bottom faces of the document's floors and roofs.</summary>
    public static FaceIndex SlabBottoms(Document doc)
    {
        FaceIndex index = new();
        foreach (HostObject host in SlabCollector(doc).OfType<HostObject>())
        {
            // The host's box stands in for each of its faces; hosts without a box are skipped
            // because the prefilter needs one.
            BoundingBoxXYZ hostBox = host.get_BoundingBox(null);
            if (hostBox == null)
            {
                continue;
            }

            IList<Reference> refs;
            try
            {
                // A host for which this call throws is skipped, so one bad element does not stop
                // the whole index.
                refs = HostObjectUtils.GetBottomFaces(host);
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException)
            {
                continue;
            }

            foreach (Reference reference in refs)
            {
                // References that do not resolve to a Face are ignored.
                if (host.GetGeometryObjectFromReference(reference) is Face face)
                {
                    index.Add(face, hostBox);
                }
            }
        }

        return index;
    }

    /// <summary>The upward faces of the document's ceilings.</summary>
    public static FaceIndex CeilingTops(Document doc)
    {
        FaceIndex index = new();
        Options options = new() { DetailLevel = ViewDetailLevel.Coarse };
        foreach (Element element in CeilingCollector(doc))
        {
            BoundingBoxXYZ box = element.get_BoundingBox(null);
            GeometryElement? geometry = element.get_Geometry(options);
            if (box == null || geometry == null)
            {
                continue;
            }

            foreach (Solid solid in Solids(geometry))
            {
                foreach (Face face in solid.Faces)
                {
                    // Only upward-facing faces are kept, so the sides and undersides of a ceiling
                    // never count as its top.
                    if (FacesUp(face))
                    {
                        index.Add(face, box);
                    }
                }
            }
        }

        return index;
    }

    /// <summary>
    /// Height of the lowest face crossed by a vertical ray starting at <paramref name="point"/> plus
    /// <paramref name="clearance"/>, or null when nothing is there.
    /// </summary>
    public double? LowestAbove(XYZ point, double clearance)
    {
        // For example, a point at Z 10 with clearance 0.5 starts the ray at 10.5; if no box top is
        // above 10.5, the query ends here with null.
        double startZ = point.Z + clearance;
        if (startZ >= _maxZ)
        {
            return null;
        }

        // Ending one unit above the highest box top lets the ray pass through every indexed box.
        Line ray = Line.CreateBound(
            new XYZ(point.X, point.Y, startZ),
            new XYZ(point.X, point.Y, _maxZ + 1));

        double? lowest = null;
        foreach (Entry entry in _entries)
        {
            // An entry is skipped when the point lies outside its box in plan, when its box lies
            // wholly below the start, or when its box bottom is not below the best hit so far,
            // since none of its hits could be lower.
            if (point.X < entry.MinX || point.X > entry.MaxX
                || point.Y < entry.MinY || point.Y > entry.MaxY
                || entry.MaxZ < startZ
                || (lowest.HasValue && entry.MinZ >= lowest.Value))
            {
                continue;
            }

            if (entry.Face.Intersect(ray, out IntersectionResultArray results)
                == SetComparisonResult.Overlap && results != null)
            {
                foreach (IntersectionResult hit in results)
                {
                    double z = hit.XYZPoint.Z;
                    // Hits below the start height are dropped, and the smallest remaining height
                    // wins.
                    if (z >= startZ && (!lowest.HasValue || z < lowest.Value))
                    {
                        lowest = z;
                    }
                }
            }
        }

        return lowest;
    }

    private void Add(Face face, BoundingBoxXYZ box)
    {
        _entries.Add(new Entry(face, box));
        _maxZ = Math.Max(_maxZ, box.Max.Z);
    }

    private static IEnumerable<Solid> Solids(GeometryElement geometry)
    {
        foreach (GeometryObject obj in geometry)
        {
            // Solids with no faces are skipped; instances are searched recursively through their
            // instance geometry.
            if (obj is Solid { Faces.Size: > 0 } solid)
            {
                yield return solid;
            }
            else if (obj is GeometryInstance instance)
            {
                foreach (Solid inner in Solids(instance.GetInstanceGeometry()))
                {
                    yield return inner;
                }
            }
        }
    }

    private static bool FacesUp(Face face)
    {
        if (face is PlanarFace planar)
        {
            // A normal Z above 0.5 means the face tilts less than 60 degrees from straight up.
            return planar.FaceNormal.Z > 0.5;
        }

        BoundingBoxUV uv = face.GetBoundingBox();
        // Curved faces are judged by their normal at the centre of their UV bounding box.
        return face.ComputeNormal((uv.Min + uv.Max) / 2).Z > 0.5;
    }

    private sealed class Entry
    {
        // Bounding boxes are not exact, so every box is padded a little before any test.
        private const double Tolerance = 0.01;

        public Entry(Face face, BoundingBoxXYZ box)
        {
            Face = face;
            // For example, a box with Max.X 5 gives MaxX 5.01.
            MinX = box.Min.X - Tolerance;
            MinY = box.Min.Y - Tolerance;
            MinZ = box.Min.Z - Tolerance;
            MaxX = box.Max.X + Tolerance;
            MaxY = box.Max.Y + Tolerance;
            MaxZ = box.Max.Z + Tolerance;
        }

        public Face Face { get; }
        public double MinX { get; }
        public double MinY { get; }
        public double MinZ { get; }
        public double MaxX { get; }
        public double MaxY { get; }
        public double MaxZ { get; }
    }
}
