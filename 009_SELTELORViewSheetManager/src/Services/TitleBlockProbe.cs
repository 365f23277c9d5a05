using Autodesk.Revit.DB;

using SELTELOR.ViewSheetManager.Core.Geometry;
using SELTELOR.ViewSheetManager.Core.Logging;
using SELTELOR.ViewSheetManager.RevitVersioning;

using ApplicationException = Autodesk.Revit.Exceptions.ApplicationException;

namespace SELTELOR.ViewSheetManager.Services;

/// <summary>
/// Measures the usable drawing area of a title-block family type by
/// instantiating it on a temporary sheet and reading its outline (reading
/// the area, not the family), then deleting everything inside a rolled-back
/// transaction. Falls back to an existing instance of the type in the
/// project when a temporary sheet cannot be created. Results are cached per
/// (document, family type) within the command run.
/// </summary>
public sealed class TitleBlockProbe
{
    private readonly Dictionary<string, Rect2> _cache = new(StringComparer.Ordinal);

    public Rect2 Measure(Document doc, string documentKey, long titleBlockTypeId)
    {
        // Key example: document "A" with type 1234 gives "A|1234"; the ordinal comparer keeps
        // different documents apart.
        var cacheKey = documentKey + "|" + titleBlockTypeId;
        if (_cache.TryGetValue(cacheKey, out var cached))
        {
            return cached;
        }

        var measured = ProbeWithTemporarySheet(doc, titleBlockTypeId)
                       ?? FromExistingInstance(doc, titleBlockTypeId);
        // A failed measurement is not cached, so a later call tries both routes again.
        if (measured != null)
        {
            _cache[cacheKey] = measured;
        }
        return measured;
    }

    private static Rect2 ProbeWithTemporarySheet(Document doc, long typeId)
    {
        // A temporary transaction cannot start on a read-only document or while another
        // transaction is open, so the fallback is used instead.
        if (doc.IsReadOnly || doc.IsModifiable)
        {
            return null;
        }
        using var transaction = new Transaction(doc, "EZ View & Sheet Manager - measure title block");
        try
        {
            transaction.Start();
            var sheet = ViewSheet.Create(doc, RevitCompat.ToElementId(typeId));
            // Regeneration is needed before the new title block has a bounding box to read.
            doc.Regenerate();
            return OutlineOnSheet(doc, sheet, typeId);
        }
        catch (ApplicationException ex)
        {
            Log.Warn("Title block probe failed; falling back to an existing instance.", ex);
            return null;
        }
        finally
        {
            // The probe is always rolled back, so the temporary sheet never remains in the model,
            // on success or failure.
            if (transaction.HasStarted() && !transaction.HasEnded())
            {
                transaction.RollBack();
            }
        }
    }

    /// <summary>
    /// The title block's outline on a sheet (model units). Shared by the
    /// temporary-sheet probe and the layout validation after creation.
    /// </summary>
    public static Rect2 OutlineOf(Document doc, ViewSheet sheet)
    {
        using var instances = new FilteredElementCollector(doc, sheet.Id)
            .OfCategory(BuiltInCategory.OST_TitleBlocks)
            .WhereElementIsNotElementType();
        // Only the first title block on the sheet is measured; a sheet with several returns
        // whichever the collector yields first.
        var instance = instances.FirstElement();
        return instance == null ? null : Outline(instance, sheet);
    }

    private static Rect2 FromExistingInstance(Document doc, long typeId)
    {
        using var instances = new FilteredElementCollector(doc)
            .OfCategory(BuiltInCategory.OST_TitleBlocks)
            .WhereElementIsNotElementType();
        // The first instance of the type that sits on a sheet is used; instances owned by other
        // views are passed over.
        foreach (Element instance in instances)
        {
            if (RevitCompat.ToLong(instance.GetTypeId()) != typeId)
            {
                continue;
            }
            var owner = doc.GetElement(instance.OwnerViewId) as ViewSheet;
            if (owner != null)
            {
                return Outline(instance, owner);
            }
        }
        return null;
    }

    private static Rect2 OutlineOnSheet(Document doc, ViewSheet sheet, long typeId)
    {
        using var instances = new FilteredElementCollector(doc, sheet.Id)
            .OfCategory(BuiltInCategory.OST_TitleBlocks)
            .WhereElementIsNotElementType();
        foreach (Element instance in instances)
        {
            // The sheet can carry title blocks of other types, so the requested type is matched
            // explicitly.
            if (RevitCompat.ToLong(instance.GetTypeId()) == typeId)
            {
                return Outline(instance, sheet);
            }
        }
        return null;
    }

    private static Rect2 Outline(Element titleBlock, ViewSheet sheet)
    {
        // The bounding box in the sheet view gives the outline in sheet model units; null when it
        // has no extent there.
        var box = titleBlock.get_BoundingBox(sheet);
        return box == null ? null : new Rect2(box.Min.X, box.Min.Y, box.Max.X, box.Max.Y);
    }
}
