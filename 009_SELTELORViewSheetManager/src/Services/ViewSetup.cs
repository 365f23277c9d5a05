/*
 * Static steps that the creation services call one by one on a newly created view. Most return
 * quietly when given a no-op value. When a parameter is missing or a template blocks a change, a
 * message is appended to the caller's warning list instead of throwing.
 */
using Autodesk.Revit.DB;

using SELTELOR.ViewSheetManager.RevitVersioning;

namespace SELTELOR.ViewSheetManager.Services;

/// <summary>
/// Shared view setup steps: naming, scale, the Sub-Discipline parameter, crop
/// with annotation crop, view templates.
/// </summary>
public static class ViewSetup
{
    public const string SubDisciplineParameterName = "Sub-Discipline";

    public static void Name(View view, string name)
    {
        view.Name = name;
    }

    public static void Scale(View view, int scale)
    {
        // A zero or negative scale leaves the view's scale untouched, and an equal scale is not
        // written again.
        if (scale > 0 && view.Scale != scale)
        {
            view.Scale = scale;
        }
    }

    /// <summary>
    /// Copies the Sub-Discipline value onto the new view.
    /// </summary>
    public static void SubDiscipline(View view, string value, List<string> warnings)
    {
        // A blank value sets nothing and adds no warning; only a missing or non-text parameter
        // warns.
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }
        var parameter = view.LookupParameter(SubDisciplineParameterName);
        if (parameter == null || parameter.StorageType != StorageType.String)
        {
            warnings.Add("The project has no text parameter \"Sub-Discipline\" on views; not set.");
            return;
        }
        // A read-only parameter is skipped without a warning.
        if (parameter.IsReadOnly)
        {
            return;
        }
        parameter.Set(value);
    }

    public static void Template(View view, long? templateId, List<string> warnings)
    {
        if (templateId == null)
        {
            return;
        }
        var id = RevitCompat.ToElementId(templateId.Value);
        // An id the view rejects adds a warning and leaves ViewTemplateId as it was.
        if (!view.IsValidViewTemplate(id))
        {
            warnings.Add("The selected view template cannot be applied to this view type; the view has no template.");
            return;
        }
        view.ViewTemplateId = id;
    }

    /// <summary>
    /// Turns crop on and (optionally) annotation crop with the given offset on
    /// all four sides, warning when a template has locked either off.
    /// </summary>
    public static void EnableCrop(View view, double annotationOffset, List<string> warnings)
    {
        // Crop is only written when not already active; the warning appears only when the flag
        // could not be turned on.
        if (!view.CropBoxActive &&
            !TrySetFlag(view, BuiltInParameter.VIEWER_CROP_REGION, true))
        {
            warnings.Add("The view template locks Crop View off; the view is not cropped to the elements.");
        }

        // A zero or negative offset leaves annotation crop alone entirely.
        if (annotationOffset <= 0)
        {
            return;
        }
        var shapes = view.GetCropRegionShapeManager();
        if (shapes == null || !shapes.CanHaveAnnotationCrop)
        {
            return;
        }
        if (!TrySetFlag(view, BuiltInParameter.VIEWER_ANNOTATION_CROP_ACTIVE, true))
        {
            warnings.Add("The view template locks Annotation Crop off; annotations outside the crop stay visible.");
            return;
        }
        // At least 1/8 inch (in feet).
        var offset = Math.Max(annotationOffset, 1.0 / 96);
        // For example, an offset of 0.005 ft is raised to about 0.0104 ft, while 0.05 ft is kept
        // as given.
        shapes.LeftAnnotationCropOffset = offset;
        shapes.RightAnnotationCropOffset = offset;
        shapes.TopAnnotationCropOffset = offset;
        shapes.BottomAnnotationCropOffset = offset;
    }

    /// <summary>
    /// Returns whether the flag ends up holding the value: a missing parameter fails, and a
    /// read-only one succeeds only if it already equals the value.
    /// </summary>
    private static bool TrySetFlag(View view, BuiltInParameter bip, bool value)
    {
        var parameter = view.get_Parameter(bip);
        if (parameter == null)
        {
            return false;
        }
        if (parameter.IsReadOnly)
        {
            return parameter.AsInteger() == (value ? 1 : 0);
        }
        parameter.Set(value ? 1 : 0);
        return true;
    }
}
