using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using InteriorElevationGenerator.Infrastructure;

namespace InteriorElevationGenerator;

// Reads ceiling bottoms along wall faces.

// Ceiling hit: its bottom in host model coordinates, the ceiling, and the model source it came from.
internal sealed class CeilingHit
{
    public double Elevation { get; set; }
    public Ceiling? Ceiling { get; set; }
    public ModelSource Source { get; set; } = null!;
}

internal sealed class CeilingFinder
{
    /// <summary>
    /// One collected ceiling. Its host-space box is used for quick rejection, and its solids are
    /// read only when needed.
    /// </summary>
    private sealed class Entry
    {
        public Ceiling Ceiling = null!;
        public ModelSource Source = null!;
        public BoundingBoxXYZ HostBox = null!;    // bounding box in host model coordinates
        public List<Solid>? Solids;               // lazy: the ceiling's solids in its own model's coordinates
    }

    /// <summary>
    /// Sample points lie 0.75 ft inside the wall face so that vertical rays clear the wall and hit
    /// the ceiling.
    /// </summary>
    private const double SampleInset = 0.75;      // ft inside the wall face
    /// <summary>
    /// Five samples spread along the face, kept clear of its ends.
    /// </summary>
    private static readonly double[] SampleAt = { 0.1, 0.3, 0.5, 0.7, 0.9 };
    private readonly List<Entry> _entries = new();

    public CeilingFinder(IEnumerable<ModelSource> sources)
    {
        foreach (ModelSource src in sources)
        {
            // Ceilings without a host-space bounding box are skipped.
            using var collector = new FilteredElementCollector(src.Document).OfClass(typeof(Ceiling)).WhereElementIsNotElementType();
            foreach (Ceiling ceiling in collector.Cast<Ceiling>())
            {
                BoundingBoxXYZ? box = src.HostBox(ceiling);
                if (box is not null) _entries.Add(new Entry { Ceiling = ceiling, Source = src, HostBox = box });
            }
        }
    }

    public bool HasCeilings => _entries.Count > 0;

    // Ceiling along the face below maxZ (the top of the elevation crop). At each sample point the
    // lowest ceiling wins; across the sample points the highest of those is returned.
    public CeilingHit? Find(WallFace face, double floorZ, double maxZ, ElementId? hostPhaseId = null)
    {
        CeilingHit? result = null;
        // On thin faces the inset is capped at a quarter of the depth; for example, a depth of 2
        // ft gives an inset of 0.5 ft instead of 0.75 ft.
        double inset = face.Depth > 0 ? Math.Min(SampleInset, face.Depth / 4.0) : SampleInset;
        foreach (double t in SampleAt)
        {
            XYZ p = face.Start + (face.End - face.Start) * t + face.InwardNormal * inset;
            // The ray starts 1 ft above the floor so floor-level geometry is ignored, and it ends
            // 0.1 ft above maxZ to catch ceilings right at the crop top.
            CeilingHit? hit = LowestAt(p.X, p.Y, floorZ + 1.0, maxZ + 0.1, hostPhaseId);
            if (hit is not null && (result is null || hit.Elevation > result.Elevation)) result = hit;
        }
        return result;
    }

    // Lowest ceiling hit by a vertical ray at (x, y) from fromZ to toZ. The ray is transformed into
    // each ceiling's own model coordinates, so ceilings in rotated or offset links are found too.
    private CeilingHit? LowestAt(double x, double y, double fromZ, double toZ, ElementId? hostPhaseId)
    {
        CeilingHit? best = null;
        foreach (Entry e in _entries)
        {
            // Ceilings that do not exist in the host view's phase are ignored.
            if (hostPhaseId is not null && !e.Source.IsPresentInPhase(e.Ceiling, hostPhaseId)) continue;
            BoundingBoxXYZ b = e.HostBox;
            // Cheap test on the box before any solid intersection is attempted.
            if (x < b.Min.X || x > b.Max.X || y < b.Min.Y || y > b.Max.Y || b.Max.Z < fromZ || b.Min.Z > toZ) continue;

            XYZ from = e.Source.FromHost.OfPoint(new XYZ(x, y, fromZ));
            XYZ to = e.Source.FromHost.OfPoint(new XYZ(x, y, toZ));
            Line ray = Line.CreateBound(from, to);
            foreach (Solid solid in SolidsOf(e))
            {
                SolidCurveIntersection xnn;
                // Solids that Revit cannot intersect are skipped, not treated as fatal.
                try { xnn = solid.IntersectWithCurve(ray, new SolidCurveIntersectionOptions()); }
                catch (Autodesk.Revit.Exceptions.ApplicationException) { continue; }

                for (int i = 0; i < xnn.SegmentCount; i++)
                {
                    Curve seg = xnn.GetCurveSegment(i);
                    // The lower endpoint of each segment, converted back to host Z, is taken as
                    // the ceiling bottom.
                    double elev = Math.Min(e.Source.ToHost.OfPoint(seg.GetEndPoint(0)).Z, e.Source.ToHost.OfPoint(seg.GetEndPoint(1)).Z);
                    if (best is null || elev < best.Elevation) best = new CeilingHit { Elevation = elev, Ceiling = e.Ceiling, Source = e.Source };
                }
            }
        }
        return best;
    }

    private static List<Solid> SolidsOf(Entry e)
    {
        // Solids are cached on the entry. An empty list is also cached after a failed read, so the
        // read is never retried.
        if (e.Solids is not null) return e.Solids;
        e.Solids = new List<Solid>();
        try
        {
            GeometryElement? geo = e.Ceiling.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine });
            Collect(geo, e.Solids);
        }
        catch (Exception ex)
        {
            Log.Warn($"Ceiling {e.Ceiling.Id} geometry could not be read.", ex);
        }
        return e.Solids;
    }

    private static void Collect(GeometryElement? geometry, List<Solid> solids)
    {
        if (geometry is null) return;
        foreach (GeometryObject obj in geometry)
        {
            // Solids with no meaningful volume are dropped. Instance geometry is taken already
            // transformed into the ceiling model's coordinates.
            if (obj is Solid s && s.Volume > 1e-6) solids.Add(s);
            else if (obj is GeometryInstance inst) Collect(inst.GetInstanceGeometry(), solids);
        }
    }
}
