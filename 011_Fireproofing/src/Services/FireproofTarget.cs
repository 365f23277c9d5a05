using System.Globalization;
using Autodesk.Revit.DB;

// FireproofingService imports this namespace; the models it uses live in Fireproofing.Services,
// which the window imports too.
namespace Fireproofing.Models
{
}

namespace Fireproofing.Services
{
    /// <summary>A steel member to fireproof, in the host or in a link instance.</summary>
    public sealed class FireproofTarget
    {
        public FireproofTarget(Element element, RevitLinkInstance? link)
        {
            Element = element;
            Link = link;
        }

        public Element Element { get; }
        public RevitLinkInstance? Link { get; }

        /// <summary>"host|{element unique id}" or "{link unique id}|{element unique id}", as CheckShapes reads it.</summary>
        public string Key => (Link == null ? FireproofingService.HostKey : Link.UniqueId) + "|" + Element.UniqueId;

        /// <summary>The member's type name.</summary>
        public string? Section => Element.Document.GetElement(Element.GetTypeId())?.Name;

        public string? Level => (Element.Document.GetElement(Element.LevelId) as Level)?.Name;

        public bool IsColumn => Element.Category != null && FireproofingService.ColumnCategories.Contains(Element.Category.BuiltInCategory);

        /// <summary>Maps the member into the host; null for a host member.</summary>
        public Transform? LinkTransform => Link?.GetTotalTransform();

        /// <summary>
        /// What the coating was built from: the section and the member's extents in the host. An
        /// edited, retyped or moved member gives another signature.
        /// </summary>
        public string Signature()
        {
            BoundingBoxXYZ? box = Element.get_BoundingBox(null);
            if (box == null) return Section ?? string.Empty;
            var (min, max) = FireproofingService.TransformedExtents(box, (LinkTransform ?? Transform.Identity).Multiply(box.Transform));
            string F(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);
            return string.Join(";", Section, F(min.X), F(min.Y), F(min.Z), F(max.X), F(max.Y), F(max.Z));
        }
    }

    /// <summary>What a run or regeneration did.</summary>
    public sealed class FireproofingResult
    {
        public int Members { get; set; }
        public int Created { get; set; }
        public int NotSteel { get; set; }
        public int NoGeometry { get; set; }
        public int Failed { get; set; }
        public int Replaced { get; set; }
        public int Removed { get; set; }
        public int Solids { get; set; }

        /// <summary>Covered area in square feet.</summary>
        public double Area { get; set; }

        /// <summary>Coating volume in cubic feet, steel excluded.</summary>
        public double Volume { get; set; }
        public TimeSpan Elapsed { get; set; }
        public string? OutputWorksetName { get; set; }
    }

    /// <summary>How a run treats materials, earlier coatings and worksets.</summary>
    public sealed class RunOptions
    {
        public bool CheckMaterial { get; set; }
        public string? MaterialKeyword { get; set; }
        public bool ReplaceExisting { get; set; }
        public WorksetId? OutputWorksetId { get; set; }
        public string? NewWorksetName { get; set; }
    }

    /// <summary>A tracked coating and how it compares with its steel member now.</summary>
    public sealed class ShapeEntry
    {
        public ElementId ShapeId { get; set; } = ElementId.InvalidElementId;
        public ShapeRecord Record { get; set; } = null!;
        public WorksetId? WorksetId { get; set; }
        public ShapeState State { get; set; }
        public FireproofTarget? Target { get; set; }
    }
}
