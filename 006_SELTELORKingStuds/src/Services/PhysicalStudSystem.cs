/*
 * Builds the model sources the add-in reads from: the host document plus each loaded link, with a
 * transform into host coordinates and lazily cached levels, phases and door, window or
 * curtain-wall elements. It also generates one extruded family per stud profile from a template,
 * saves it to a per-Revit-version cache folder and loads it into the project. PhysicalStudProfile
 * holds a section in feet, gives it a text key whose hash names the family, checks it, and
 * supplies its outline and area. StudLayerResolver finds the single stud layer in a wall's core
 * and gives its depth and its centre measured from the exterior face.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace SELTELOR.KingStuds.Services;

public sealed class ModelSource
{
    public const string HostKey = "host";
    public string Key { get; }
    public string Label { get; }
    public Document Document { get; }
    public Transform ToHost { get; }
    public RevitLinkInstance? LinkInstance { get; }
    public bool IsHost => LinkInstance is null;
    ModelSource(string key, string label, Document document, Transform toHost, RevitLinkInstance? link) => (Key, Label, Document, ToHost, LinkInstance) = (key, label, document, toHost, link);
    public override string ToString() => Label;

    public static IList<ModelSource> Collect(Document host)
    {
        // The host is always first, keyed by HostKey, with an identity transform. Links whose
        // document is not loaded are skipped because GetLinkDocument returns null for them; the
        // rest are sorted by name and keyed by UniqueId.
        var sources = new List<ModelSource> { new(HostKey, host.Title + " (current model)", host, Transform.Identity, null) };
        var links = new FilteredElementCollector(host).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>().Select(link => new { link, linkDoc = link.GetLinkDocument() }).Where(x => x.linkDoc is not null).OrderBy(x => x.link.Name);
        foreach (var item in links) sources.Add(new(item.link.UniqueId, item.link.Name, item.linkDoc!, item.link.GetTotalTransform(), item.link));
        return sources;
    }

    List<Level>? _levels;
    /// <summary>
    /// Levels, phases and openings are each read once and then kept for the life of this instance.
    /// </summary>
    public IReadOnlyList<Level> Levels => _levels ??= new FilteredElementCollector(Document).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ToList();
    List<Phase>? _phases;
    public IReadOnlyList<Phase> Phases => _phases ??= Document.Phases.Cast<Phase>().ToList<Phase>();
    readonly Dictionary<OpeningKind, List<Element>> _openings = new();
    public List<Element> Openings(OpeningKind kind)
    {
        if (_openings.TryGetValue(kind, out var cached)) return cached;
        // Keeps elements in the primary design option or in no design option, so secondary options
        // are never counted twice.
        var primary = new LogicalOrFilter(new PrimaryDesignOptionMemberFilter(), new ElementDesignOptionFilter(ElementId.InvalidElementId));
        List<Element> source = kind switch
        {
            OpeningKind.Door => new FilteredElementCollector(Document).OfCategory(BuiltInCategory.OST_Doors).OfClass(typeof(FamilyInstance)).WherePasses(primary).ToList(),
            OpeningKind.Window => new FilteredElementCollector(Document).OfCategory(BuiltInCategory.OST_Windows).OfClass(typeof(FamilyInstance)).WherePasses(primary).ToList(),
            _ => new FilteredElementCollector(Document).OfClass(typeof(Wall)).WherePasses(primary).Cast<Wall>().Where(IsCurtainWall).Cast<Element>().ToList()
        };
        // Any kind that is neither Door nor Window collects curtain walls, so
        // OpeningKind.CurtainWall lands in the default arm.
        return _openings[kind] = source;
    }

    public static bool IsCurtainWall(Wall wall) => wall.WallType.Kind == WallKind.Curtain;
    /// <summary>
    /// Walls count only when they are curtain walls. Other elements must be family instances whose
    /// category is Doors or Windows; everything else, including instances with no category, gives
    /// null.
    /// </summary>
    public static OpeningKind? KindOf(Element element) => element is Wall wall ? IsCurtainWall(wall) ? OpeningKind.CurtainWall : null : element is not FamilyInstance || element.Category is null ? null : element.Category.Id == new ElementId(BuiltInCategory.OST_Doors) ? OpeningKind.Door : element.Category.Id == new ElementId(BuiltInCategory.OST_Windows) ? OpeningKind.Window : null;
    public static ElementId LevelOf(Element element)
    {
        var id = element.LevelId;
        // Hosted instances such as doors can carry no level of their own, so the host's level is
        // used instead; the result may still be invalid.
        if (id == ElementId.InvalidElementId && element is FamilyInstance fi && fi.Host is not null) id = fi.Host.LevelId;
        return id;
    }

    /// <summary>
    /// Compares positions in the document's phase order. With phases [Existing, New], an element
    /// created in Existing and demolished in New exists at Existing (0 ≤ 0 and 1 &gt; 0) but not at
    /// New. A null phase means no filtering. An invalid demolished id maps to -1, which counts as
    /// never demolished.
    /// </summary>
    public bool ExistsInPhase(Element element, Phase? phase)
    {
        if (phase is null) return true;
        int now = IndexOf(phase.Id), created = IndexOf(element.CreatedPhaseId), demolished = IndexOf(element.DemolishedPhaseId);
        return created <= now && (demolished < 0 || demolished > now);
    }
    int IndexOf(ElementId phaseId)
    {
        for (int i = 0; i < Phases.Count; i++) if (Phases[i].Id == phaseId) return i;
        return -1;
    }
}

internal static class PhysicalStudFamily
{
    internal const string LengthParameter = "EZ Member Length";
    /// <summary>
    /// The name ends in the hash of the profile key, so profiles with equal dimensions share one
    /// family and any change in size gives a new one.
    /// </summary>
    internal static string Name(PhysicalStudProfile profile, bool header = false) => (header ? "EZ Actual Header " : "EZ Actual Stud ") + (profile.Section == StudSection.Wood ? "Wood " : "Steel ") + PhysicalStudProfile.Hash(profile.Key);
    /// <summary>
    /// Returns null when the family is already in the project, the cached path when its file
    /// already exists, and otherwise builds the file from the template and returns its new path.
    /// </summary>
    internal static string? PrepareFile(Document project, PhysicalStudProfile profile, bool header = false)
    {
        string name = Name(profile, header);
        if (new FilteredElementCollector(project).OfClass(typeof(Family)).Cast<Family>().Any(f => f.Name == name)) return null;
        string folder = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "SELTELOR", "KingStuds", "PhysicalFamilies", project.Application.VersionNumber);
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, name + ".rfa");
        if (File.Exists(path)) return path;
        string template = Path.Combine(AddinResources.Folder, "KingStudDynamo.rfa");
        Document family = project.Application.OpenDocumentFile(template);
        try
        {
            using var tx = new Transaction(family, "Create physical member"); tx.Start();
            // Clears any geometry the template contains before the extrusion is added.
            var existing = new FilteredElementCollector(family).WhereElementIsNotElementType().Where(e => e is GenericForm or FamilyInstance).Select(e => e.Id).ToList();
            if (existing.Count > 0) family.Delete(existing);
            var fm = family.FamilyManager;
            var configured = fm.Types.Cast<FamilyType>().ToList();
            // The new type is made before the template's types are deleted, so the family is never
            // left without a type.
            var current = fm.NewType("Member");
            foreach (var d in configured) { fm.CurrentType = d; fm.DeleteCurrentType(); }
            fm.CurrentType = current;
            // The length is an instance parameter that starts at 1 ft and drives the end of the
            // extrusion.
            var length = fm.AddParameter(LengthParameter, GroupTypeId.Geometry, SpecTypeId.Length, true);
            fm.Set(length, 1.0);
            AddDimension(fm, "EZ Section Depth", profile.Depth);
            AddDimension(fm, "EZ Section Width", profile.Width);
            if (profile.Section == StudSection.Steel) { AddDimension(fm, "EZ Steel Thickness", profile.Thickness); AddDimension(fm, "EZ Lip Length", profile.Lip); }
            var loop = new CurveArray();
            // For a header the outline is turned into the YZ plane as (0, -y, x), sketched on a
            // plane normal to X and extruded along X. For a stud it stays in XY and is extruded
            // along Z.
            var outline = profile.Outline().Select(p => header ? new XYZ(0, -p.Y, p.X) : p).ToList();
            // The modulo joins the last point back to the first, which closes the loop.
            for (int i = 0; i < outline.Count; i++) loop.Append(Line.CreateBound(outline[i], outline[(i + 1) % outline.Count]));
            var profiles = new CurveArrArray(); profiles.Append(loop);
            var sketch = SketchPlane.Create(family, Plane.CreateByNormalAndOrigin(header ? XYZ.BasisX : XYZ.BasisZ, XYZ.Zero));
            var extrusion = family.FamilyCreate.NewExtrusion(true, profiles, sketch, 1.0);
            fm.AssociateElementParameterToFamilyParameter(extrusion.get_Parameter(BuiltInParameter.EXTRUSION_END_PARAM), length);
            var material = Material.Create(family, "EZ Actual " + (profile.Section == StudSection.Wood ? "Wood" : "Steel"));
            var m = (Material)family.GetElement(material); m.Color = profile.Section == StudSection.Wood ? new(180, 140, 90) : new(170, 180, 190);
            extrusion.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM).Set(material);
            family.Regenerate(); tx.Commit();
            // OverwriteExistingFile is false, and the finally block closes the template without
            // saving it, so the template file itself is never changed.
            family.SaveAs(path, new SaveAsOptions { OverwriteExistingFile = false });
        }
        finally { family.Close(false); }
        return path;
    }
    /// <summary>
    /// Each dimension is a fixed formula in feet. The "R" invariant format keeps the decimal point
    /// whatever the user's culture is.
    /// </summary>
    static void AddDimension(FamilyManager manager, string name, double value) => manager.SetFormula(manager.AddParameter(name, GroupTypeId.Geometry, SpecTypeId.Length, false), value.ToString("R", CultureInfo.InvariantCulture) + " ft");

    internal static FamilySymbol LoadSymbol(Document doc, PhysicalStudProfile profile, string? path, bool header = false)
    {
        string name = Name(profile, header);
        Family? family = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>().FirstOrDefault(f => f.Name == name);
        if (family is null && path is not null) doc.LoadFamily(path, out family);
        if (family is null) throw new System.InvalidOperationException("The physical stud family could not be loaded.");
        // The first symbol of the family is activated, since Revit must have a symbol active
        // before instances of it can be placed.
        var symbol = family.GetFamilySymbolIds().Select(doc.GetElement).OfType<FamilySymbol>().First();
        if (!symbol.IsActive) symbol.Activate();
        return symbol;
    }
}

public sealed class PhysicalStudProfile
{
    public StudSection Section { get; set; }
    public double Depth { get; set; }
    public double Width { get; set; }
    public double Thickness { get; set; }
    public double Lip { get; set; }
    public bool IncludeHeader { get; set; } = true;
    /// <summary>
    /// Thickness and lip count only for steel. A wood profile 6 in by 1.5 in gives
    /// "v4;Wood;0.5;0.125;0;0".
    /// </summary>
    public string Key => string.Join(";", "v4", Section, Depth.ToString("R", CultureInfo.InvariantCulture), Width.ToString("R", CultureInfo.InvariantCulture), (Section == StudSection.Steel ? Thickness : 0.0).ToString("R", CultureInfo.InvariantCulture), (Section == StudSection.Steel ? Lip : 0.0).ToString("R", CultureInfo.InvariantCulture));
    /// <summary>
    /// Sizes are stored in feet, hence the /12. Depth stays at 0 and is set later through AtDepth.
    /// </summary>
    public static PhysicalStudProfile Standard(StudSection section, bool header = true) => new()
    {
        Section = section,
        Width = (section == StudSection.Wood ? 1.5 : 1.625) / 12.0,
        Thickness = section == StudSection.Steel ? 0.0346 / 12.0 : 0.0,
        Lip = section == StudSection.Steel ? 0.5 / 12.0 : 0.0,
        IncludeHeader = header
    };
    public PhysicalStudProfile AtDepth(double depth) => new() { Section = Section, Depth = depth, Width = Width, Thickness = Thickness, Lip = Lip, IncludeHeader = IncludeHeader };
    /// <summary>
    /// Folds each character into a 32-bit value by XOR and then multiplication, letting it wrap,
    /// and writes the result as eight hex digits.
    /// </summary>
    internal static string Hash(string text)
    {
        unchecked
        {
            uint hash = 0x811c9dc5;
            foreach (char c in text) { hash ^= c; hash *= 16777619; }
            return hash.ToString("x8", CultureInfo.InvariantCulture);
        }
    }
    public string? ValidationError(double minimumEdge, bool allowUnresolvedDepth = false)
    {
        // With allowUnresolvedDepth set, only the depth's size check is skipped; a NaN or infinite
        // depth is still rejected.
        if (!Finite(Depth) || !Finite(Width) || !allowUnresolvedDepth && Depth <= minimumEdge || Width <= minimumEdge) return "Enter positive actual section depth and width in project units.";
        if (Section is not (StudSection.Wood or StudSection.Steel)) return "Choose cold-formed steel or wood.";
        // The steel checks make sure the inner outline points stay inside the outer ones: the lip
        // is longer than the thickness, the width exceeds both walls, and the depth leaves room
        // for both lips.
        if (Section == StudSection.Steel && (!Finite(Thickness) || !Finite(Lip) || Thickness <= minimumEdge || Lip <= Thickness + minimumEdge || Width <= 2 * Thickness + minimumEdge || !allowUnresolvedDepth && Depth <= 2 * Lip + minimumEdge))
            return "Steel needs a valid thickness and lip: thickness above Revit's minimum edge length, lip greater than thickness, width greater than twice thickness, and depth greater than twice lip.";
        return null;
    }
    static bool Finite(double n) => !double.IsNaN(n) && !double.IsInfinity(n);

    internal IList<XYZ> Outline()
    {
        double h = Depth / 2, w = Width, t = Thickness, l = Lip;
        // Wood is a plain rectangle with its back face on x = 0, centred on y = 0.
        if (Section == StudSection.Wood) return new[] { new XYZ(0, -h, 0), new XYZ(w, -h, 0), new XYZ(w, h, 0), new XYZ(0, h, 0) };
        // Steel is a twelve-point C section: a web of thickness t along x = 0, flanges at ±h, and
        // lips of length l turned back at x = w, traced around the outer edge and then back along
        // the inner edge.
        return new[] { new XYZ(0, -h, 0), new XYZ(w, -h, 0), new XYZ(w, -h + l, 0), new XYZ(w - t, -h + l, 0), new XYZ(w - t, -h + t, 0), new XYZ(t, -h + t, 0), new XYZ(t, h - t, 0), new XYZ(w - t, h - t, 0), new XYZ(w - t, h - l, 0), new XYZ(w, h - l, 0), new XYZ(w, h, 0), new XYZ(0, h, 0) };
    }
    /// <summary>
    /// Steel uses the length of the middle line times the thickness. For 6 in depth, 1.625 in
    /// width, 0.5 in lip and 0.0346 in thickness this gives 0.0346 × (6 + 3.25 + 1 − 0.1384) ≈ 0.35
    /// in², worked here in inches.
    /// </summary>
    internal double Area => Section == StudSection.Wood ? Depth * Width : Thickness * (Depth + 2 * Width + 2 * Lip - 4 * Thickness);
}

internal sealed class StudLayerResolver
{
    public double Depth { get; private set; }
    public double FromExterior { get; private set; }
    public static StudLayerResolver Resolve(Wall wall)
    {
        var cs = wall.WallType.GetCompoundStructure();
        if (cs is null || !cs.IsVerticallyHomogeneous()) throw new System.InvalidOperationException("A uniform compound wall with an identifiable stud layer is required.");
        var layers = cs.GetLayers(); int first = cs.GetFirstCoreLayerIndex(), last = cs.GetLastCoreLayerIndex();
        // Only core layers with nonzero width are candidates; a layer without a material gives an
        // empty name.
        bool Solid(int i) => i >= first && i <= last && layers[i].Width > 1e-9; string MaterialName(int i) => (wall.Document.GetElement(layers[i].MaterialId) as Material)?.Name ?? "";
        var solid = Enumerable.Range(0, layers.Count).Where(Solid).ToList();
        bool Hinted(int i) => Regex.IsMatch(MaterialName(i), @"\b(studs?|framing|cold[ -]?formed|cfs|timber|lumber)\b", RegexOptions.IgnoreCase);
        var hinted = solid.Where(Hinted).ToList();
        // Layers whose material is named like framing take priority. Without any, a
        // Structure-function layer that is not concrete or masonry is accepted instead.
        var candidates = hinted.Count > 0 ? hinted : solid.Where(i => layers[i].Function == MaterialFunctionAssignment.Structure && !Regex.IsMatch(MaterialName(i), @"\b(concrete|masonry|brick|block|stone)\b", RegexOptions.IgnoreCase)).ToList();
        // Zero or several candidates both throw, so an ambiguous wall is never guessed.
        if (candidates.Count != 1) throw new System.InvalidOperationException("The wall needs one identifiable stud layer in its core. Name its material Stud or Framing, or use a single Structure layer.");
        int x = candidates[0];
        // Layers run from the exterior, so the offset is the sum of the widths before the stud
        // layer plus half its own width: with layers of 0.05, 0.5 and 0.05 ft, it is 0.05 + 0.25 =
        // 0.3 ft.
        return new() { Depth = layers[x].Width, FromExterior = layers.Take(x).Sum(l => l.Width) + layers[x].Width / 2 };
    }
}
