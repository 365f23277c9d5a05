/*
 * Wraps Revit's Navisworks export: IsAvailable reports whether the exporter is present, and Export
 * writes one 3D view to folder/fileName in shared coordinates, with links optional.
 */
using Autodesk.Revit.DB;

namespace SELTELOR.ViewCreator3D.Services;

public static class NavisworksExporter
{
    public static bool IsAvailable => OptionalFunctionalityUtils.IsNavisworksExporterAvailable();

    public static void Export(Document doc, View3D view, string folder, string fileName, bool includeLinks)
    {
        var options = new NavisworksExportOptions
        {
            ExportScope = NavisworksExportScope.View,
            ViewId = view.Id,
            ExportLinks = includeLinks,
            Coordinates = NavisworksCoordinates.Shared
        };
        doc.Export(folder, fileName, options);
    }
}
