using System;
using RenneMex.Clash_Detection.Support_Classes;
using RenneMex.Clash_Detection.UI;

namespace RenneMex.Clash_Detection.Issue_Classes
{
    /// <summary>
    /// Builds the ACC issue pushpin for a clash point: resolves the model's ACC anchor
    /// (lineage urn, version, viewable), transforms the world point into model coordinates
    /// and builds the linked-document pin together with the current viewer state.
    /// </summary>
    public static class IssuePinBuilder
    {
        public static async System.Threading.Tasks.Task<object> BuildAsync(
            double[] worldPoint,
            Autodesk.Navisworks.Api.ModelItem item,
            string projectId,
            string token,
            string transformsBlob, bool deepScan = false,
            Autodesk.Navisworks.Api.Viewpoint capturedViewpoint = null)
        {
            try
            {
                // A missing point, item or project means no pin; the caller gets null, not an
                // exception.
                if (worldPoint == null || item == null || string.IsNullOrEmpty(projectId))
                    return null;

                // A new resolver per pin is cheap, because the resolver's HTTP client and lineage
                // cache are static.
                var resolver = new AccModelResolver(token, projectId);
                var target = await resolver.ResolveForModelAsync(item, deepScan);
                if (target == null)
                    return null;

                // Project-specific transform from Navisworks world coordinates
                // to the ACC model coordinates of the anchor model.
                var transforms = Support_Classes.ProjectPinTransform.Get(transformsBlob, projectId);
                // The point and the viewer state are transformed with the same lineage and
                // transforms, so pin and camera stay in one coordinate space.
                var modelCoords = Support_Classes.ModelCoords.WorldToModel(worldPoint, target.LineageUrn, transforms);

                // Viewer state for the pin, built from the world point and the captured viewpoint.
                var viewerState = Support_Classes.ClashViewService.BuildCurrentViewerState(
                    worldPoint, target.LineageUrn, transforms, Base64Urn.Encode(target.VersionUrn), capturedViewpoint);

                var pin = PushpinJson.BuildLinkedDocuments(
                    target.LineageUrn, target.CreatedAtVersion,
                    target.ViewableGuid, target.ViewableName, modelCoords, null, viewerState,
                    target.ViewableId);

                DumpPin(worldPoint, modelCoords, target, pin);

                return pin;
            }
            catch (Exception ex)
            {
                UI.ClashManager.LogError(ex);
                return null;
            }
        }

        /// <summary>
        /// Writes the Forma-bound pin JSON for every synced clash - raw Navisworks world point, the
        /// Model-Coordination-transformed model point, the resolved anchor, AND the exact JSON that
        /// gets pushed - so a pin that lands in the wrong place can be inspected side by side after
        /// the fact. Destination: %AppData%\EZTools\pinjson (auto-enabled once that folder exists).
        /// Best-effort only: it must never stall or fail the sync.
        /// </summary>
        private static void DumpPin(double[] world, double[] acc, AccPinTarget target, object pin)
        {
            try
            {
                // The actual folder is SymeLia\pinjson under AppData; dumping happens only when
                // that folder has been created by hand.
                string dir = System.IO.Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                    "SymeLia", "pinjson");
                if (!System.IO.Directory.Exists(dir)) return;

                var diag = new
                {
                    captured = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                    worldFromNavisworks = world,
                    afterModelCoordinationTransform = acc,
                    anchorLineage = target.LineageUrn,
                    anchorViewable = target.ViewableGuid,
                    anchorViewableId = target.ViewableId,
                    anchorViewableName = target.ViewableName,
                    anchorVersion = target.VersionUrn,
                    pin
                };

                string path = System.IO.Path.Combine(dir,
                    $"{System.DateTime.Now:yyyyMMdd_HHmmss_fff}.json");
                System.IO.File.WriteAllText(path,
                    Newtonsoft.Json.JsonConvert.SerializeObject(diag, Newtonsoft.Json.Formatting.Indented));
            }
            catch { }
        }

    }
}
