/*
 * Copies values from a linked issue onto the matching clash result in the main document, and keeps
 * per-clash level and zone overrides as JSON in the document setting "linked_issue_locations".
 * Status, assignee and display name are changed inside one transaction, and only when they differ
 * from what the clash already holds. The overrides are cached along with the document and file
 * name they were read from, and are reread when either changes or after Invalidate. Level and Zone
 * read these overrides first and use a computed level or the caller's fallback otherwise.
 * RenameViewpoint renames a saved viewpoint by replacing it with a renamed copy that keeps the
 * same GUID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using RenneMex.Clash_Detection.Function_Classes;
using RenneMex.Clash_Detection.UI;
using Newtonsoft.Json;
using Application = Autodesk.Navisworks.Api.Application;

namespace RenneMex.Clash_Detection.Support_Classes
{
    internal static class LinkedIssueSync
    {
        /// <summary>
        /// The document and file name that the cached locations came from; GetLocations reloads the
        /// setting when either one differs.
        /// </summary>
        private static Document _document;
        private static string _file;
        private static Dictionary<Guid, IssueLocation> _locations;
        /// <summary>
        /// Clearing all three fields forces the next Locations access to read the setting again.
        /// </summary>
        public static void Invalidate()
        {
            _locations = null;
            _document = null;
            _file = null;
        }

        /// <summary>
        /// Every access goes through GetLocations, so a change of document or file is picked up
        /// before any lookup.
        /// </summary>
        private static Dictionary<Guid, IssueLocation> Locations =>
            _locations = GetLocations();

        private static Dictionary<Guid, IssueLocation> GetLocations()
        {
            var document = Application.MainDocument;

            if (ReferenceEquals(document, _document) &&
                document?.FileName == _file &&
                _locations != null) return _locations;

            _document = document;
            _file = document?.FileName;

            // A missing setting is read as "{}", giving an empty map, and a JSON null also ends as
            // an empty map.
            return _locations = JsonConvert.DeserializeObject<Dictionary<Guid, IssueLocation>>
                (ClashDatabaseService.GetSetting(document, "linked_issue_locations") ?? "{}") ??
                new Dictionary<Guid, IssueLocation>();
        }
        /// <summary>
        /// A stored entry wins even when its Level is null, which gives "" instead of the level
        /// computed from the centre point.
        /// </summary>
        public static string Level(Guid clash, Point3D center) =>
            Locations.TryGetValue(clash, out var l)
                ? (l.Level ?? "")
                : ClashManager.GetLevel(center);

        public static string Zone(Guid clash, string fallback) =>
            Locations.TryGetValue(clash, out var l) ? (l.Zone ?? "") : fallback;
        /// <summary>
        /// Only non-null arguments are applied, and each is compared with the current value, so an
        /// unchanged issue opens no transaction and writes no setting.
        /// </summary>
        public static void Apply(IssueValue issue,
            string assigneeName = null,
            string title = null,
            string location = null,
            string status = null)
        {
            // Without both GUIDs the issue is not linked to a clash and is skipped.
            if (issue.ClashGuid == Guid.Empty || issue.TestGuid == Guid.Empty) return;

            var document = Application.MainDocument;
            var tests = document.GetClash().TestsData;
            var test = GroupingFunctions.GetClashTests(tests).Keys.FirstOrDefault(t => t.Guid == issue.TestGuid);
            if (test == null) return;

            var item = GroupingFunctions.EnumerateClashItems(test).FirstOrDefault(c => c.Guid == issue.ClashGuid);
            var result = item as IClashResult;
            if (result == null) return;

            // The policy maps the issue status to a ClashResultStatus name, given the current
            // clash status. A null name, an unparseable name or a name equal to the current status
            // leaves statusChanged false.
            var desired = status == null ? null : AccIssueStatusPolicy.DesiredClashStatus(status, result.Status.ToString());
            ClashResultStatus parsedStatus = result.Status;
            var statusChanged = desired != null && Enum.TryParse<ClashResultStatus>(desired, out parsedStatus) &&
                                parsedStatus != result.Status;

            if (statusChanged ||
                assigneeName != null && AssigneeCompatibility.AssigneeName(result.AssignedTo) != assigneeName ||
                title != null && item.DisplayName != title)
            {
                using (var transaction = document.BeginTransaction("Update linked clash from issue"))
                {
                    if (statusChanged)
                        tests.TestsEditResultStatus(result, parsedStatus, new Assignee());

                    if (assigneeName != null)
                    {
                        var assignee = new Assignee(assigneeName);
                        if (AssigneeCompatibility.AssigneeName(result.AssignedTo) != assigneeName)
                            tests.TestsEditResultAssignedTo(result, assignee);
                    }
                    if (title != null && item.DisplayName != title)
                        tests.TestsEditDisplayName(item, title);

                    transaction.Commit();
                }
            }
            // The location is saved to the document setting outside the transaction, and only when
            // its level or zone differs from the stored pair.
            if (location != null)
            {
                var value = IssueLocation.Parse(location);
                if (!Locations.TryGetValue(issue.ClashGuid, out var old) || old.Level != value.Level || old.Zone != value.Zone)
                {
                    // The new entry takes only Level and Zone from the parsed value before the
                    // whole map is serialized back.
                    Locations[issue.ClashGuid] = new IssueLocation { Level = value.Level, Zone = value.Zone };
                    ClashDatabaseService.SetSetting(document, "linked_issue_locations",
                        JsonConvert.SerializeObject(Locations));
                }
            }
        }

        /// <summary>
        /// Returns early for an empty id, an id that does not resolve to a saved viewpoint, or a
        /// title that is already set.
        /// </summary>
        public static void RenameViewpoint(Guid id, string title)
        {
            if (id == Guid.Empty) return;

            var document = Application.MainDocument;
            var views = document.SavedViewpoints;
            
            var view = views.ResolveGuid(id) as SavedViewpoint;
            if (view == null ||
                view.DisplayName == title) return;

            // The copy is inserted at the original's index under the same parent and given the
            // original GUID, so lookups by id still find it; markup.Restore runs before the
            // commit.
            using (var markup = new ViewpointMarkupScope())
            using (var transaction = document.BeginTransaction("Rename issue viewpoint"))
            {
                using (var copy = view.CreateCopy())
                {
                    copy.Guid = id;
                    copy.DisplayName = title;
                    views.ReplaceWithCopy(view.Parent, view.Parent.Children.IndexOf(view), copy);
                    markup.Restore();
                    transaction.Commit();
                }
            }
        }
    }
}
