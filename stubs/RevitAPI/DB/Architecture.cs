// Stand-in for the Revit API: rooms (Autodesk.Revit.DB.Architecture) and their boundaries.
namespace Autodesk.Revit.DB.Architecture
{
    public class Room : SpatialElement
    {
        private readonly List<CurveLoop> _boundary;

        /// <summary>
        /// Stand-in builder: a placed room on a level with its boundary loops (outer first). Each
        /// boundary segment is bounded by the wall whose location line runs along it within half the
        /// wall's width.
        /// </summary>
        public Room(Document document, Level level, IList<CurveLoop> boundary, string number, string name, XYZ location = null)
        {
            _boundary = boundary.Select(CurveLoop.CreateViaCopy).ToList();
            LevelId = level.Id;
            var points = _boundary[0].Points();
            Location = new LocationPoint(location ?? new XYZ(points.Average(p => p.X), points.Average(p => p.Y), level.Elevation));
            InitName(name);
            document.Add(this);
            get_Parameter(BuiltInParameter.ROOM_NUMBER).Init(number);
            get_Parameter(BuiltInParameter.ROOM_NAME).Init(name);
        }

        protected override void OnAttached()
        {
            Category = Category.GetCategory(Document, BuiltInCategory.OST_Rooms);
            Parameter(BuiltInParameter.ROOM_NUMBER, StorageType.String, "Number");
            Parameter(BuiltInParameter.ROOM_NAME, StorageType.String, "Name");
            Parameter(BuiltInParameter.ROOM_AREA, StorageType.Double, "Area", SpecTypeId.Area).Computed(() => Area);
            Parameter(BuiltInParameter.ROOM_PHASE, StorageType.ElementId, "Phase").Init(Document.Phases.LastOrDefault()?.Id ?? ElementId.InvalidElementId);
            Parameter(BuiltInParameter.ROOM_LEVEL_ID, StorageType.ElementId, "Level", readOnly: true).Init(LevelId);
            Parameter(BuiltInParameter.ROOM_UPPER_OFFSET, StorageType.Double, "Limit Offset").Init(8.0);
            Parameter(BuiltInParameter.ROOM_LOWER_OFFSET, StorageType.Double, "Base Offset").Init(0.0);
            Parameter(BuiltInParameter.ROOM_DEPARTMENT, StorageType.String, "Department").Init(string.Empty);
            Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String, "Comments");
        }

        public string Number
        {
            get => get_Parameter(BuiltInParameter.ROOM_NUMBER).AsString();
            set => get_Parameter(BuiltInParameter.ROOM_NUMBER).Set(value);
        }

        /// <summary>As in Revit: the room's name followed by its number.</summary>
        public override string Name
        {
            get => (get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? base.Name) + " " + Number;
            set => get_Parameter(BuiltInParameter.ROOM_NAME).Set(value);
        }

        public Level Level => Document.GetElement(LevelId) as Level;
        public double BaseOffset => get_Parameter(BuiltInParameter.ROOM_LOWER_OFFSET).AsDouble();
        public double LimitOffset => get_Parameter(BuiltInParameter.ROOM_UPPER_OFFSET).AsDouble();
        public double UnboundedHeight => LimitOffset - BaseOffset;
        public double Area => PlanArea(_boundary[0]) - _boundary.Skip(1).Sum(PlanArea);
        public double Perimeter => _boundary.Sum(l => l.GetExactLength());
        public double Volume => Area * UnboundedHeight;

        private static double PlanArea(CurveLoop loop)
        {
            var p = loop.Points();
            double a = 0;
            for (int i = 0; i < p.Count; i++) a += p[i].X * p[(i + 1) % p.Count].Y - p[(i + 1) % p.Count].X * p[i].Y;
            return Math.Abs(a) / 2;
        }

        public bool IsPointInRoom(XYZ point)
        {
            double bottom = (Level?.Elevation ?? 0) + BaseOffset;
            if (point.Z < bottom - 1e-9 || point.Z > bottom + UnboundedHeight + 1e-9) return false;
            bool Inside(CurveLoop loop)
            {
                var poly = loop.Points();
                bool inside = false;
                for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
                    if ((poly[i].Y > point.Y) != (poly[j].Y > point.Y) &&
                        point.X < (poly[j].X - poly[i].X) * (point.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X)
                        inside = !inside;
                return inside;
            }
            return Inside(_boundary[0]) && !_boundary.Skip(1).Any(Inside);
        }

        /// <summary>
        /// The options are ignored in this stub, so every boundary location gives the same loops,
        /// taken from the stored boundary. Revit instead measures segments at the wall finish,
        /// center or core, as SpatialElementBoundaryLocation asks.
        /// </summary>
        public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options)
        {
            var walls = Document.Collect<Wall>().ToList();
            return _boundary.Select(loop => (IList<BoundarySegment>)loop.Select(c => new BoundarySegment(c, BoundingWall(c, walls))).ToList()).ToList();
        }

        private static ElementId BoundingWall(Curve segment, IEnumerable<Wall> walls)
        {
            XYZ mid = segment.Evaluate(0.5, true);
            XYZ d = (segment.GetEndPoint(1) - segment.GetEndPoint(0)).Normalize();
            foreach (Wall wall in walls)
            {
                if (!(wall.Location is LocationCurve lc) || !(lc.Curve is Line line)) continue;
                if (Math.Abs(Math.Abs(line.Direction.DotProduct(d)) - 1) > 1e-6) continue;
                XYZ flat = new XYZ(mid.X, mid.Y, line.Origin.Z);
                XYZ onLine = Line.ClosestOnSegment(line.GetEndPoint(0), line.GetEndPoint(1), flat);
                if (onLine.DistanceTo(flat) <= wall.Width / 2 + 1e-3) return wall.Id;
            }
            return ElementId.InvalidElementId;
        }

        internal override IEnumerable<XYZ> GeometryPoints()
        {
            double bottom = (Level?.Elevation ?? 0) + BaseOffset;
            return _boundary[0].Points().SelectMany(p => new[] { new XYZ(p.X, p.Y, bottom), new XYZ(p.X, p.Y, bottom + UnboundedHeight) });
        }
    }
}

namespace Autodesk.Revit.DB
{
    public abstract class SpatialElement : Element
    {
    }

    public enum SpatialElementBoundaryLocation { Finish, Center, CoreBoundary, CoreCenter }

    public class SpatialElementBoundaryOptions
    {
        public SpatialElementBoundaryLocation SpatialElementBoundaryLocation { get; set; } = SpatialElementBoundaryLocation.Finish;
        public bool StoreFreeBoundaryFaces { get; set; }
    }

    public class BoundarySegment
    {
        private readonly Curve _curve;
        internal BoundarySegment(Curve curve, ElementId elementId) { _curve = curve; ElementId = elementId; }
        public ElementId ElementId { get; }
        /// <summary>
        /// This is always invalid in this stub, so a segment is never reported as bounded by an
        /// element in a linked model, unlike Revit, which gives that element's id here.
        /// </summary>
        public ElementId LinkElementId => ElementId.InvalidElementId;
        public Curve GetCurve() => _curve;
    }

    /// <summary>Roofs; the stand-in has no roof creation, so none exist unless a part makes one.</summary>
    public abstract class RoofBase : SlabHost
    {
    }
}
