// Stand-in for the Revit API: the document's creation calls (Autodesk.Revit.Creation) and the
// application services.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.Creation
{
    public class Document
    {
        private readonly DB.Document _doc;
        internal Document(DB.Document doc) { _doc = doc; }

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, StructuralType structuralType) =>
            Place(location, symbol, null, null, structuralType, 0);

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType) =>
            Place(location, symbol, null, level, structuralType, 0);

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, StructuralType structuralType) =>
            Place(location, symbol, host, null, structuralType, AlongHost(host));

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, Level level, StructuralType structuralType) =>
            Place(location, symbol, host, level, structuralType, AlongHost(host));

        /// <summary>An instance hosted by a straight wall turns with the wall: its hand runs along the wall.</summary>
        private static double AlongHost(Element host)
        {
            if (!(host?.Location is LocationCurve lc)) return 0;
            XYZ d = lc.Curve.GetEndPoint(1) - lc.Curve.GetEndPoint(0);
            return Math.Atan2(d.Y, d.X);
        }

        /// <summary>Placed with its hand direction along the reference direction.</summary>
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, XYZ referenceDirection, Element host, StructuralType structuralType) =>
            Place(location, symbol, host, null, structuralType, Math.Atan2(referenceDirection.Y, referenceDirection.X));

        public FamilyInstance NewFamilyInstance(Curve curve, FamilySymbol symbol, Level level, StructuralType structuralType)
        {
            _doc.RequireTransaction();
            return new FamilyInstance(_doc, symbol, new LocationCurve(curve), null, level, structuralType);
        }

        public FamilyInstance NewFamilyInstance(Reference reference, XYZ location, XYZ referenceDirection, FamilySymbol symbol)
        {
            FamilyInstance instance = Place(location, symbol, _doc.GetElement(reference.ElementId), null, StructuralType.NonStructural,
                Math.Atan2(referenceDirection.Y, referenceDirection.X));
            instance.HostFace = reference;
            return instance;
        }

        public FamilyInstance NewFamilyInstance(Face face, XYZ location, XYZ referenceDirection, FamilySymbol symbol)
        {
            FamilyInstance instance = Place(location, symbol, face.Reference == null ? null : _doc.GetElement(face.Reference.ElementId), null,
                StructuralType.NonStructural, Math.Atan2(referenceDirection.Y, referenceDirection.X));
            instance.HostFace = face.Reference;
            return instance;
        }

        public FamilyInstance NewFamilyInstance(Line line, FamilySymbol symbol, View view)
        {
            _doc.RequireTransaction();
            var instance = new FamilyInstance(_doc, symbol, new LocationCurve(line)) { OwnerViewId = view.Id };
            return instance;
        }

        public FamilyInstance NewFamilyInstance(XYZ origin, FamilySymbol symbol, View view)
        {
            _doc.RequireTransaction();
            return new FamilyInstance(_doc, symbol, new LocationPoint(origin)) { OwnerViewId = view.Id };
        }

        private FamilyInstance Place(XYZ location, FamilySymbol symbol, Element host, Level level, StructuralType structuralType, double rotation)
        {
            _doc.RequireTransaction();
            level ??= host == null ? null : _doc.GetElement(host.LevelId) as Level;
            var instance = new FamilyInstance(_doc, symbol, new LocationPoint(location, rotation), host, level, structuralType);
            if (level != null) instance.get_Parameter(BuiltInParameter.INSTANCE_ELEVATION_PARAM).Init(location.Z - level.Elevation);
            return instance;
        }

        /// <summary>
        /// A dimension between references. Lines of one surface pattern grid are measured across the
        /// pattern; other references are measured along the given line.
        /// </summary>
        public Dimension NewDimension(View view, Line line, ReferenceArray references)
        {
            _doc.RequireTransaction();
            if (references.Size < 2) throw new Autodesk.Revit.Exceptions.ArgumentException("A dimension needs at least two references.");
            var hatches = references.Select(Hatch).ToList();
            if (hatches.All(h => h != null))
            {
                if (hatches.Select(h => h.Value.grid).Distinct().Count() > 1 || hatches.Any(h => !h.Value.across.IsAlmostEqualTo(hatches[0].Value.across, 1e-6)))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The references are not parallel.");
                var first = hatches[0].Value;
                XYZ across = first.across;
                var offsets = hatches.Select(h => (h.Value.point - first.point).DotProduct(across)).ToList();
                XYZ start = first.point + first.along * (line.GetEndPoint(0) - first.point).DotProduct(first.along);
                double span = offsets[^1];
                XYZ direction = span < 0 ? across.Negate() : across;
                var values = Steps(offsets);
                return new Dimension(_doc, view, start + across * (span / 2), direction, values, references);
            }
            XYZ dir = line.Direction;
            var positions = references.Select(r => Position(r, line)).ToList();
            if (positions.Any(p => p == null)) throw new Autodesk.Revit.Exceptions.ArgumentException("A reference cannot be dimensioned.");
            var along = positions.Select(p => (p - line.Origin).DotProduct(dir)).ToList();
            XYZ mid = line.Origin + dir * ((along.Min() + along.Max()) / 2);
            return new Dimension(_doc, view, mid, dir, Steps(along), references);
        }

        public Dimension NewDimension(View view, Line line, ReferenceArray references, DimensionType type)
        {
            Dimension d = NewDimension(view, line, references);
            d.TypeId = type.Id;
            return d;
        }

        private static List<double> Steps(List<double> offsets)
        {
            var sorted = offsets.Select(Math.Abs).Count() == 2 ? new List<double> { Math.Abs(offsets[1] - offsets[0]) }
                : offsets.Zip(offsets.Skip(1), (a, b) => Math.Abs(b - a)).ToList();
            return sorted;
        }

        /// <summary>A point, direction along and across a surface pattern line, in host coordinates.</summary>
        private (XYZ point, XYZ along, XYZ across, int grid)? Hatch(Reference reference)
        {
            if (reference.HatchIndex <= 0) return null;
            Element element = _doc.GetElement(reference.ElementId);
            Transform toHost = Transform.Identity;
            if (element is RevitLinkInstance link)
            {
                toHost = link.GetTotalTransform();
                element = link.GetLinkDocument().GetElement(reference.LinkedElementId);
            }
            if (!(element?.GetGeometryObjectFromReference(new Reference(element.Id, ElementId.InvalidElementId, reference.FaceIndex, 0)) is PlanarFace face)) return null;
            FillPattern pattern = SurfacePattern.Of(element.Document, face);
            if (pattern == null) return null;
            var l = SurfacePattern.Line(face, pattern, reference.HatchIndex);
            return (toHost.OfPoint(l.point), toHost.OfVector(l.along), toHost.OfVector(l.across), l.grid);
        }

        /// <summary>Where a reference lies, for measuring along a line: a face's plane, a grid, a line, or a point.</summary>
        private XYZ Position(Reference reference, Line line)
        {
            if (reference.GlobalPoint != null) return reference.GlobalPoint;
            Element element = _doc.GetElement(reference.ElementId);
            Transform toHost = Transform.Identity;
            if (element is RevitLinkInstance link && reference.LinkedElementId != ElementId.InvalidElementId)
            {
                toHost = link.GetTotalTransform();
                element = link.GetLinkDocument().GetElement(reference.LinkedElementId);
            }
            if (element == null) return null;
            // A face is its plane; a grid is the vertical plane through its line.
            (XYZ origin, XYZ normal)? plane = reference.FaceIndex >= 0 && element.GetGeometryObjectFromReference(reference) is PlanarFace face ? (face.Origin, face.FaceNormal)
                : element is Grid grid && grid.Curve is Line g ? (g.Origin, new XYZ(-g.Direction.Y, g.Direction.X, 0)) : null;
            if (plane is { } p)
            {
                XYZ origin = toHost.OfPoint(p.origin), normal = toHost.OfVector(p.normal);
                double denom = normal.DotProduct(line.Direction);
                if (Math.Abs(denom) < 1e-9) return null;
                return line.Origin + line.Direction * ((origin - line.Origin).DotProduct(normal) / denom);
            }
            if (element.Location is LocationPoint lp) return toHost.OfPoint(lp.Point);
            if (element.Location is LocationCurve lc) return toHost.OfPoint(lc.Curve.Project(line.Origin).XYZPoint);
            if (element is Level level) return new XYZ(line.Origin.X, line.Origin.Y, level.Elevation);
            return null;
        }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public enum LanguageType { English_USA, English_GB, Spanish, German, French, Unknown }
    public enum ProductType { Revit, Architecture, Structure, MEP }

    public class Application
    {
        /// <summary>
        /// VersionNumber is settable in this stub and defaults to a fixed string. In Revit it is
        /// read-only and reports the running session.
        /// </summary>
        public string VersionNumber { get; set; } = "2026";
        public string VersionName => "Autodesk Revit " + VersionNumber;
        /// <summary>
        /// VersionBuild is a fixed string that does not follow VersionNumber. Revit reports the
        /// build of the running session.
        /// </summary>
        public string VersionBuild => "26.0.0.0";
        public string SubVersionNumber => VersionNumber + ".0";
        public string LoginUserId { get; set; } = string.Empty;
        public string Username { get; set; } = Environment.UserName;
        public double ShortCurveTolerance => 1.0 / 32 / 12;
        public double VertexTolerance => 0.0005233832795;
        public double AngleTolerance => Math.PI / 1800;
        /// <summary>
        /// Language is fixed here. Revit reports the language the session runs in.
        /// </summary>
        public LanguageType Language => LanguageType.English_USA;
        /// <summary>
        /// Product is always ProductType.Revit here. Revit reports the installed product.
        /// </summary>
        public ProductType Product => ProductType.Revit;
        public string SharedParametersFilename { get; set; } = string.Empty;
        public DocumentSet Documents { get; } = new DocumentSet();
        public Creation.Application Create { get; } = new Creation.Application();

        public DefinitionFile OpenSharedParameterFile() =>
            string.IsNullOrEmpty(SharedParametersFilename) ? null : DefinitionFile.Open(SharedParametersFilename);

        /// <summary>Family files open as family documents described by their placeholder lines.</summary>
        public DB.Document OpenDocumentFile(string path)
        {
            // Only a path ending in .rfa, compared without regard to case, opens a document here.
            // Revit opens project files as well.
            if (path.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase))
            {
                if (!File.Exists(path)) throw new Autodesk.Revit.Exceptions.FileNotFoundException("The file does not exist: " + path);
                FamilyDefinition definition = FamilyDefinition.Read(path);
                var doc = new DB.Document(Path.GetFileNameWithoutExtension(path), true) { PathName = path };
                foreach (FamilyParameterDefinition p in definition.Parameters) doc.FamilyManager.Define(p);
                return doc;
            }
            // Every path that is not a family file throws here, even when the file exists. Revit
            // opens such a file as a project document.
            throw new Autodesk.Revit.Exceptions.FileNotFoundException("Project files cannot be opened by the stand-in: " + path);
        }
    }

    public class DocumentSet : IEnumerable<DB.Document>
    {
        private readonly List<DB.Document> _items = new();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public void Insert(DB.Document document) => _items.Add(document);
        public IEnumerator<DB.Document> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ControlledApplication
    {
        public string VersionNumber { get; set; } = "2026";
        public string VersionName => "Autodesk Revit " + VersionNumber;
        public LanguageType Language => LanguageType.English_USA;
    }
}
