using Autodesk.Revit.DB;

namespace InteriorElevationGenerator;

/// <summary>
/// The model rooms or wall content come from: the host, or a loaded link placed in it. Everything that
/// differs between a host element and a linked one (coordinates, references, phases) is answered here.
/// </summary>
internal sealed class ModelSource
{
    private ModelSource(Document document, RevitLinkInstance? link)
    {
        Document = document;
        Link = link;
        ToHost = link?.GetTotalTransform() ?? Transform.Identity;
        FromHost = ToHost.Inverse;
    }

    public static ModelSource Host(Document doc) => new(doc, null);

    /// <summary>A loaded link; an unloaded one has no document to read.</summary>
    public static ModelSource ForLink(RevitLinkInstance link) =>
        new(link.GetLinkDocument() ?? throw new InvalidOperationException("The link '" + link.Name + "' is not loaded."), link);

    public Document Document { get; }
    public RevitLinkInstance? Link { get; }
    public bool IsLink => Link is not null;

    /// <summary>Maps this model's coordinates into the host's; identity for the host.</summary>
    public Transform ToHost { get; }
    public Transform FromHost { get; }

    /// <summary>A reference the host document can use: a linked one travels inside a link reference.</summary>
    public Reference? ToHostReference(Reference? reference) =>
        reference is null || Link is null ? reference : reference.CreateLinkReference(Link);

    /// <summary>The element's model box in host coordinates, as the axis-aligned box around its moved corners.</summary>
    public BoundingBoxXYZ? HostBox(Element element)
    {
        BoundingBoxXYZ? box = element.get_BoundingBox(null);
        if (box is null) return null;
        Transform toHost = ToHost.Multiply(box.Transform);
        var corners = (from x in new[] { box.Min.X, box.Max.X }
                       from y in new[] { box.Min.Y, box.Max.Y }
                       from z in new[] { box.Min.Z, box.Max.Z }
                       select toHost.OfPoint(new XYZ(x, y, z))).ToList();
        return new BoundingBoxXYZ
        {
            Min = new XYZ(corners.Min(p => p.X), corners.Min(p => p.Y), corners.Min(p => p.Z)),
            Max = new XYZ(corners.Max(p => p.X), corners.Max(p => p.Y), corners.Max(p => p.Z))
        };
    }

    /// <summary>
    /// The phase of this model that a host phase stands for: the host phase itself, or the one the link
    /// type maps it to (InvalidElementId when unmapped). Null stays null.
    /// </summary>
    public ElementId? GetSourcePhaseId(ElementId? hostPhaseId)
    {
        if (hostPhaseId is null || Link is null) return hostPhaseId;
        return Link.Document.GetElement(Link.GetTypeId()) is RevitLinkType type &&
               type.GetPhaseMap().TryGetValue(hostPhaseId, out ElementId mapped) ? mapped : ElementId.InvalidElementId;
    }

    /// <summary>Unphased elements are always present; phased ones when new, existing or temporary in the mapped phase.</summary>
    public bool IsPresentInPhase(Element element, ElementId hostPhaseId)
    {
        if (!element.HasPhases()) return true;
        ElementId? phase = GetSourcePhaseId(hostPhaseId);
        if (phase is null || phase == ElementId.InvalidElementId) return false;
        ElementOnPhaseStatus status = element.GetPhaseStatus(phase);
        return status == ElementOnPhaseStatus.New || status == ElementOnPhaseStatus.Existing || status == ElementOnPhaseStatus.Temporary;
    }
}
