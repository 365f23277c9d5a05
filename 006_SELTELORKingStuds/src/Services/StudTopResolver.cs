using Autodesk.Revit.DB;

namespace SELTELOR.KingStuds.Services;

/// <summary>
/// Where king studs stop: the top of the host wall, or lower where a floor (deck) of the source
/// model passes above the opening head within the opening's width.
/// </summary>
public sealed class StudTopResolver
{
    private readonly StudRequest _request;
    private readonly List<Floor> _decks;

    public StudTopResolver(Document doc, StudRequest request)
    {
        _request = request;
        _decks = new FilteredElementCollector(request.Source.Document).OfClass(typeof(Floor)).Cast<Floor>().ToList();
    }

    /// <summary>
    /// The absolute height (host coordinates) of the stud top over an opening centred at point,
    /// running along the wall for width: the wall top, or the lowest deck underside above minZ.
    /// </summary>
    public double Top(Wall wall, XYZ point, XYZ along, double width, double minZ)
    {
        var box = wall.get_BoundingBox(null);
        double top = _request.Source.ToHost.OfPoint(box.Max).Z;
        var toSource = _request.Source.ToHost.Inverse;
        foreach (var offset in new[] { -0.5, 0.0, 0.5 })
        {
            var probe = toSource.OfPoint(point + along * (offset * width));
            var vertical = Line.CreateBound(new XYZ(probe.X, probe.Y, probe.Z - 10000), new XYZ(probe.X, probe.Y, probe.Z + 10000));
            foreach (var deck in _decks)
            {
                foreach (var reference in HostObjectUtils.GetBottomFaces(deck))
                {
                    if (deck.GetGeometryObjectFromReference(reference) is not Face face || face.Intersect(vertical, out var hits) != SetComparisonResult.Overlap)
                        continue;
                    double z = _request.Source.ToHost.OfPoint(hits[0].XYZPoint).Z;
                    if (z > minZ + 1e-6 && z < top) top = z;
                }
            }
        }
        return top;
    }
}
