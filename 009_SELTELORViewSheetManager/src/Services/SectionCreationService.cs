using Autodesk.Revit.DB;

using SELTELOR.ViewSheetManager.Core.Models;
using SELTELOR.ViewSheetManager.RevitVersioning;

namespace SELTELOR.ViewSheetManager.Services;

/// <summary>
/// Creates building sections for the host object from the planned section
/// geometry, cropped to the planned extent.
/// </summary>
public sealed class SectionCreationService
{
    /// <summary>
    /// Creates one section from the planned geometry: the box transform's
    /// X is the cut's right axis, Y is up, and the box reaches FarDepth
    /// along -Z.
    /// </summary>
    public ViewSection Create(Document doc, PlannedView planned, string subDiscipline, List<string> warnings)
    {
        var spec = planned.Section ?? throw new InvalidOperationException("No section geometry was planned.");
        // Only the horizontal direction of Right is used, so the cut always stands vertical; a
        // vertical Right would normalise a zero vector.
        var axisX = new XYZ(spec.Right.X, spec.Right.Y, 0).Normalize();
        var up = XYZ.BasisZ;

        var transform = Transform.Identity;
        transform.Origin = new XYZ(spec.Origin.X, spec.Origin.Y, 0);
        transform.BasisX = axisX;
        transform.BasisY = up;
        // X cross up gives the view direction axis; the box runs from 0 to -FarDepth along it,
        // behind the cut plane.
        transform.BasisZ = axisX.CrossProduct(up);

        var box = new BoundingBoxXYZ
        {
            Transform = transform,
            Min = new XYZ(-spec.HalfWidth, spec.MinZ, -spec.FarDepth),
            Max = new XYZ(spec.HalfWidth, spec.MaxZ, 0)
        };

        var section = ViewSection.CreateSection(doc, RevitCompat.ToElementId(planned.ViewFamilyTypeId), box);
        ViewSetup.Name(section, planned.Name);
        ViewSetup.Scale(section, planned.Scale);
        ViewSetup.SubDiscipline(section, subDiscipline, warnings);
        ViewSetup.Template(section, planned.TemplateId, warnings);
        ViewSetup.EnableCrop(section, planned.AnnotationCropOffset, warnings);
        return section;
    }
}
