/*
 * Carries the choices for syncing clash results to issues: the tests offered for picking, the
 * scope, the statuses, the flags and the naming templates. Validate rejects an inconsistent option
 * set. Includes and CanCreate then decide, per clash, whether it takes part and whether a new
 * issue may be opened for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Navisworks.Api;
using Newtonsoft.Json;

namespace RenneMex.Clash_Detection.Support_Classes
{
    public sealed class SyncTestChoice
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public int Count { get; set; }
        /// <summary>
        /// Shown as name and clash count, e.g. "Level 2 (14)".
        /// </summary>
        public string Label { get { return Name + " (" + Count + ")"; } }
        public bool IsSelected { get; set; } = true;
    }

    public sealed class SyncIssuesOptions
    {
        public static readonly string[] StatusNames = {
            "New", "Active", "Reviewed", "Approved", "Resolved"
        };
        public string Scope { get; set; } = "All tests";
        /// <summary>
        /// Replace makes Json.NET discard the default list when reading saved options, so a stored
        /// Statuses of ["New"] is not merged into the five defaults.
        /// </summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<Guid> TestIds { get; set; } = new List<Guid>();
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<string> Statuses { get; set; } = StatusNames.ToList();
        public bool UpdateExisting { get; set; } = true;
        public bool IncludeUnassigned { get; set; }
        public bool CreateClosed { get; set; }
        public bool RefreshViewpoints { get; set; }
        public bool CloseOrphans { get; set; }
        public string Naming { get; set; } = "{Test}_{Clash}";
        public ViewpointExportOptions Viewpoint { get; set; } = new ViewpointExportOptions
        { Naming = "{Test}_{Clash}", Folders = "ACC Issues/{Test}" };

        public void Validate()
        {
            // Scope must be one of three exact strings, and "Chosen tests" also needs at least one
            // test id. Statuses must all come from StatusNames.
            if (!new[] { "All tests", "Chosen tests", "Selected clashes" }.Contains(Scope)) throw new ArgumentException("Choose a sync scope.");
            if (Scope == "Chosen tests" && (TestIds == null || TestIds.Count == 0)) throw new ArgumentException("Choose at least one test.");
            if (Statuses == null || Statuses.Count == 0 || Statuses.Any(s => !StatusNames.Contains(s))) throw new ArgumentException("Choose at least one clash status.");
            ViewpointExportOptions.ValidateTemplate(Naming, false); if (Viewpoint == null) throw new ArgumentException("Configure an issue viewpoint.");
            ViewpointExportOptions.ValidateTemplate(Viewpoint.Naming, false); ViewpointExportOptions.ValidateTemplate(Viewpoint.Folders, true);
            Viewpoint.ValidateView(true);
        }
        /// <summary>
        /// A clash passes only if its status is chosen, it is assigned or unassigned clashes are
        /// allowed, and the scope's test or selection check holds. Under "Selected clashes" a null
        /// set excludes everything.
        /// </summary>
        public bool Includes(Guid testId, Guid clashId, string status, bool assigned, ISet<Guid> selectedClashes)
        {
            return Statuses.Contains(status) && (assigned || IncludeUnassigned) && (Scope != "Chosen tests" || TestIds.Contains(testId)) &&
                (Scope != "Selected clashes" || selectedClashes != null && selectedClashes.Contains(clashId));
        }
        /// <summary>
        /// Statuses that ClashHistory.IsClosed treats as closed get a new issue only when
        /// CreateClosed is set.
        /// </summary>
        public bool CanCreate(string status) { return CreateClosed || !ClashHistory.IsClosed(status); }
        /// <summary>Whether a linked result found again after the sync's edits may stand for its gone group.</summary>
        public bool RelinkClashResults { get; set; }
        /// <summary>
        /// Whether the status and assignee choices pass this clash by, so the sync neither counts it
        /// in its progress nor reports it.
        /// </summary>
        public bool IsSelectedClash(SavedItem item) => item is Autodesk.Navisworks.Api.Clash.IClashResult clash &&
            (!Statuses.Contains(clash.Status.ToString()) || string.IsNullOrWhiteSpace(AssigneeCompatibility.AssigneeName(clash.AssignedTo)) && !IncludeUnassigned);
    }
}
