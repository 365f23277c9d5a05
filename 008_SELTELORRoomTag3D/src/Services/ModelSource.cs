using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace SELTELOR.RoomTag3D.Services;

/// <summary>
/// A model the tool can work against: the host or one of its loaded links. Everything that differs
/// between a host element and a linked one lives here, so the math never has to ask again.
/// </summary>
public sealed class ModelSource
{
    public const string HostKey = "host";

    /// <summary>The host model followed by its loaded links, sorted by link name.</summary>
    public static IList<ModelSource> Collect(Document host)
    {
        List<ModelSource> sources = new()
        {
            new ModelSource(HostKey, host.Title + " (current model)", host, Transform.Identity, null),
        };

        // Links whose document is not loaded (GetLinkDocument returns null) are left out, so every
        // source has a usable Document.
        foreach (var item in new FilteredElementCollector(host)
            .OfClass(typeof(RevitLinkInstance))
            .Cast<RevitLinkInstance>()
            .Select(link => new { link, linkDoc = link.GetLinkDocument() })
            .Where(x => x.linkDoc is not null)
            .OrderBy(x => x.link.Name))
        {
            // The link's UniqueId is used as the key, which keeps it distinct from HostKey and
            // from the other links.
            sources.Add(new ModelSource(item.link.UniqueId, item.link.Name, item.linkDoc!,
                item.link.GetTotalTransform(), item.link));
        }

        return sources;
    }

    private List<Room>? _rooms;
    private int? _slabCount;
    private int? _ceilingCount;

    private ModelSource(string key, string label, Document document, Transform toHost, RevitLinkInstance? link)
    {
        Key = key;
        Label = label;
        Document = document;
        ToHost = toHost;
        LinkInstance = link;
    }

    public string Key { get; }
    public string Label { get; }
    public Document Document { get; }

    /// <summary>Maps model coordinates into host coordinates (identity for the host itself).</summary>
    public Transform ToHost { get; }

    /// <summary>The link that brought this model in, or null for the host.</summary>
    public RevitLinkInstance? LinkInstance { get; }

    public string Title => Document.Title;

    /// <summary>Placed rooms, in model coordinates.</summary>
    public IReadOnlyList<Room> Rooms => _rooms ??= RoomScope.CollectPlacedRooms(Document);

    /// <summary>
    /// Counts are cached in the same way; they use the same collectors as the face indexes so the
    /// numbers agree.
    /// </summary>
    public int SlabCount => _slabCount ??= FaceIndex.SlabCollector(Document).GetElementCount();
    public int CeilingCount => _ceilingCount ??= FaceIndex.CeilingCollector(Document).GetElementCount();

    /// <summary>
    /// A reference that stays valid when read from the host document. Element ids do not survive
    /// the switch into a link document, so linked ids travel inside a real link reference, never
    /// as a bare id.
    /// </summary>
    public Reference CreateReference(Element element)
    {
        Reference reference = new(element);
        return LinkInstance != null ? reference.CreateLinkReference(LinkInstance) : reference;
    }

    public override string ToString() => Label;
}
