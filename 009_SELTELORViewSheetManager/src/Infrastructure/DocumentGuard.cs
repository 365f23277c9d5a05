using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace SELTELOR.ViewSheetManager.Infrastructure;

/// <summary>
/// Ensures the application only mutates the exact Revit document that was scanned.
/// </summary>
public static class DocumentGuard
{
    public static string KeyOf(Document doc)
    {
        // Null ProjectInformation yields an empty segment rather than an exception.
        string projectGuid = doc.ProjectInformation?.UniqueId ?? string.Empty;
        // Path alone is empty for unsaved documents, so title and project UniqueId are combined to
        // tell documents apart.
        return $"{doc.PathName}|{doc.Title}|{projectGuid}";
    }

    /// <summary>
    /// Returns the active document, or throws a user-actionable message.
    /// </summary>
    public static Document ActiveDocument(UIApplication? app)
    {
        var doc = app?.ActiveUIDocument?.Document;
        if (doc is null)
        {
            throw new InvalidOperationException("No Revit project is open. Open a project and click Refresh.");
        }
        if (doc.IsFamilyDocument)
        {
            throw new InvalidOperationException("EZ View & Sheet Manager works in project documents, not families.");
        }
        return doc;
    }

    /// <summary>
    /// Verifies the captured document is still the one being edited.
    /// </summary>
    public static Document RequireDocument(UIApplication? app, string expectedKey)
    {
        var doc = ActiveDocument(app);
        // Ordinal comparison; any change in path, title or project id after the scan, such as a
        // save-as, counts as a different document.
        if (!string.Equals(KeyOf(doc), expectedKey, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "The active Revit document changed since the project was scanned. Click Refresh and scan again.");
        }
        return doc;
    }
}
