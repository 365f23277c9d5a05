/*
 * Builds the clash manager pane and turns Navisworks clash results into filtered list rows. The
 * constructor loads appearance, preferences, models, search sets and tests, with setup bracketed
 * by unloadFunctions/UnRegisterChanges and RegisterChanges/loadFunctions. OnGoToClashRequested
 * follows the same bracket: it finds a linked clash, picks its test or assignee bucket,
 * repopulates the results tree and reveals the clash. ZonesLevels gives each clash a zone from its
 * center, caches it in dictionaryofClashZones and writes new ones to the clash_zones table.
 * CreateClashItem and CreateClashGroup apply the selection filter, then call CreateClashRow, which
 * applies the zone/level/status/assignee filter built by CurrentFilterState.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection.Emit;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms;
using RenneMex.Clash_Detection.Add_ons;          // AppEvents (shared events/state)
using RenneMex.Clash_Detection.Support_Classes;  // data/support utilities
using RenneMex.UI;
using static RenneMex.Clash_Detection.Support_Classes.ClashItem;
using MessageBox = System.Windows.MessageBox;
using Autodesk.Navisworks.Api.Clash;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.ComApi;
using Autodesk.Navisworks.Api.DocumentParts;
using RenneMex.Clash_Detection.Function_Classes;
using RenneMex.Navisworks;
using Application = Autodesk.Navisworks.Api.Application;
using Document = Autodesk.Navisworks.Api.Document;
using Autodesk.Navisworks.Api.Data;
using System.Data;
using System.Windows.Threading;
using LiveCharts;

using System.Threading.Tasks;                 // Task.Run
using System.Threading;                       // OperationCanceledException
using Button = System.Windows.Controls.Button;
using ClashItem = RenneMex.Clash_Detection.Support_Classes.ClashItem;
using Control = System.Windows.Forms.Control;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
// Explicitly use WPF controls where needed:
using Panel = System.Windows.Controls.Panel;
using ProgressBar = System.Windows.Controls.ProgressBar;
using Thread = System.Threading.Thread;

namespace RenneMex.Clash_Detection.UI
{
    public partial class ClashManager
    {
        /// <summary>
        /// Single-slot gate: SemaphoreSlim(1, 1) lets at most one holder in at a time.
        /// </summary>
        private readonly SemaphoreSlim _linkedRenameGate = new SemaphoreSlim(1, 1);
        private bool _paneViewInputValid = true;
        private List<string> listofAsignees = new List<string>();
        private readonly SortState _clashSort = new SortState();
        private readonly SortState _testSort = new SortState();
        /// <summary>
        /// Holds model items, not Guids; TouchesSelection checks both sides of a clash against it,
        /// and SelectionFilterActive only filters when it is non-empty.
        /// </summary>
        private HashSet<ModelItem> selectedGuids = new HashSet<ModelItem>();
        private ObservableCollection<ClashTestItem> clashTests = new ObservableCollection<ClashTestItem>();
        private ModelItemCollection ModelItem1 = new ModelItemCollection();
        private ModelItemCollection ModelItem2 = new ModelItemCollection();
        private ModelItemCollection MItem1 = new ModelItemCollection();
        /// <summary>
        /// Maps a clash Guid to its tree node; OnGoToClashRequested rebuilds it after
        /// populateclashes replaces the tree.
        /// </summary>
        private Dictionary<Guid, Aga.Controls.Tree.TreeNode> _clashNodeIndex = new Dictionary<Guid, Aga.Controls.Tree.TreeNode>();
        private HashSet<string> ZonesFromDB = new HashSet<string>();
        private ObservableCollection<FilterRule> _activeFilters = new ObservableCollection<FilterRule>();
        private readonly List<FilterRule> _dashboardFilters = new List<FilterRule>();
        private ObservableCollection<RenneMex.Clash_Detection.Support_Classes.Filter> _filtersDisplay = new ObservableCollection<RenneMex.Clash_Detection.Support_Classes.Filter>();
        private Dictionary<string, List<string>> dashboards = new Dictionary<string, List<string>>();
        /// <summary>
        /// Each hidden list pairs with the include flag below it; CurrentFilterState packs all four
        /// pairs for ClashFilter.ShouldInclude.
        /// </summary>
        private List<string> _hiddenStatuses = new List<string>();
        private bool includeStatuses = true;
        private List<string> _hiddenAssignee = new List<string>();
        private bool includeAssignee = true;
        private List<string> _hiddenLevel = new List<string>();
        private bool includeLevel = true;
        private List<string> _hiddenZone = new List<string>();
        private bool includeZone = true;
        private List<Guid> _shownTestGuids = new List<Guid>();
        private string _toleranceDisplayUnit = "ft";
        private string _sectionDisplayUnit = "ft";

        // Sorted-levels cache: rebuilt only when the level table is replaced
        // or its size changes.
        internal static List<KeyValuePair<string, double>> SortedLevels
        {
            get
            {
                var source = d_Levels;
                if (source == null) return null;
                // The reference check catches a replaced table, and the count check catches
                // entries added or removed in place: a 3-level table that gains a fourth entry is
                // resorted because 3 != 4.
                if (!ReferenceEquals(source, _sortedLevelsFor) || _sortedLevels.Count != source.Count)
                {
                    // Sorted ascending by elevation value, so ClashGeometry.GetLevel gets the
                    // levels lowest first.
                    _sortedLevels = source.OrderBy(x => x.Value).ToList();
                    _sortedLevelsFor = source;
                }
                return _sortedLevels;
            }
        }

        /// <summary>
        /// Only the Z coordinate decides the level; with no level table the result is an empty
        /// string, not null.
        /// </summary>
        public static string GetLevel(Point3D p)
        {
            var sorted = SortedLevels;
            if (sorted == null) return string.Empty;
            return ClashGeometry.GetLevel(p.Z, sorted);
        }

        /// <summary>
        /// The hidden lists are assigned by reference, so the state sees later edits to the same
        /// list objects.
        /// </summary>
        private ClashFilterState CurrentFilterState() => new ClashFilterState
        {
            IncludeZone = includeZone, HiddenZones = _hiddenZone,
            IncludeLevel = includeLevel, HiddenLevels = _hiddenLevel,
            IncludeStatus = includeStatuses, HiddenStatuses = _hiddenStatuses,
            IncludeAssignee = includeAssignee, HiddenAssignees = _hiddenAssignee
        };

        /// <summary>
        /// A checked box with an empty selection filters nothing, so every clash stays listed.
        /// </summary>
        private bool SelectionFilterActive =>
            selectedElement.IsChecked == true && selectedGuids.Count > 0;

        public ClashManager()
        {
            // The flag stays raised only across appearance and shared-view setup and is cleared
            // before the clash data is loaded.
            _isInitializing = true;
            AppearanceResources.EnsureLoaded();
            InitializeComponent();
            ModelSaveGuard.EnsureAttached();
            ModelSaveGuard.BaseAppearanceRestored += OnBaseAppearanceRestored;

            InitializeAppearance();
            RenneMex.Clash_Detection.Support_Classes.PerformanceDiagnostics.Enabled = RenneMex.Properties.Settings.Default.PerformanceDiagnosticsEnabled;
            Unit_Conversion.EnsureDistancePreferences();
            PopulateSharedViewControls();
            _isInitializing = false;

            Clashes = new ObservableCollection<ClashItem>();
            EnsureAuth();

            // When the check fails, Clashes and auth are already set, but DataContext, event
            // subscriptions and data loading are skipped.
            if (!WalkthruAddIn.Check())
            {
                // Defer pane close until after constructor completes
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    ParentDock?.DestroyControlPane(ParentDock._controlPane);
                }));
                return; // Skip remaining initialization
            }
            unloadFunctions();
            UnRegisterChanges();
            if (StartFile())
            {
                EnsureModelTables();
            }
            populateDashBoardCombo();
            populateModels();

            populateSearchSets(); // add save sets into selection combobox 
            updateForm();         // combobox will autopopulate tests  --- needs to be after popultate search sets to check if 1 set should be selected.
            // Index 0, or no selection at -1, is grouping by test; OnGoToClashRequested treats any
            // other index as grouping by assignee.
            if (CB_GroupClashesBy.SelectedIndex == 0 || CB_GroupClashesBy.SelectedIndex == -1) { UpdateContextMenu(true); } else { UpdateContextMenu(false); }

            RegisterChanges();
            loadFunctions();

            this.DataContext = this;
            // Removing before adding keeps at most one subscription of this instance's handler.
            AppEvents.GoToClashRequested -= OnGoToClashRequested;
            AppEvents.GoToClashRequested += OnGoToClashRequested;
            ProgressScope.Finished += ShowOperationSummary;
            InitializePreferenceAutoSave();
        }

        internal static ClashTestItem FindNavigationBucket(
            IEnumerable<ClashTestItem> items, bool byAssignee, Guid testGuid, string assignee)
        {
            // In assignee mode a null assignee is matched as "", with ordinal comparison;
            // otherwise the bucket is the test with the same Guid. Returns null when nothing
            // matches.
            return items.FirstOrDefault(item =>
                byAssignee ? string.Equals(item.Name, assignee ?? "", StringComparison.Ordinal)
                           : item.Guid == testGuid);
        }

        /// <summary>
        /// Walks the path from root to leaf. At each depth it finds the node whose ClashItem Tag
        /// has that Guid and expands every node except the last, so the next step can search its
        /// children. For a path [groupGuid, clashGuid] it finds and expands the group at the top
        /// level, then returns the clash node inside it. Any missing step, such as a row removed by
        /// filters, gives null.
        /// </summary>
        internal static Aga.Controls.Tree.TreeNode RevealClashNode(Aga.Controls.Tree.TreeList tree, IEnumerable<Guid> path)
        {
            var nodes = tree.Nodes;
            Aga.Controls.Tree.TreeNode node = null;
            var ids = path.ToList();
            for (var i = 0; i < ids.Count; i++)
            {
                var id = ids[i];
                node = nodes.FirstOrDefault(n => n.Tag is ClashItem item && item.Guid == id);
                if (node == null) return null;
                if (i + 1 < ids.Count)
                {
                    node.IsExpanded = true;
                    nodes = node.Nodes;
                }
            }
            return node;
        }

        private void OnGoToClashRequested(Guid testGuid, Guid clashGuid)
        {
            // Handlers are unregistered while the list, tabs and checkboxes are changed
            // programmatically; the finally block re-registers them on every exit, early returns
            // included.
            UnRegisterChanges();
            unloadFunctions();
            try
            {
                var root = Application.MainDocument.GetClash().TestsData;
                var test = GroupingFunctions.GetClashTests(root).Keys.FirstOrDefault(t => t.Guid == testGuid);
                var item = test == null ? null : GroupingFunctions.EnumerateClashItems(test)
                    .FirstOrDefault(c => c.Guid == clashGuid);
                // The type test also catches a missing test or clash, because `is` is false for
                // null.
                if (!(item is IClashResult))
                {
                    Toast.Show(RootGrid, "Linked clash not found in the current model");
                    return;
                }
                // Builds the Guid path to the clash by walking up through enclosing groups. A
                // clash inside one group gives [groupGuid, clashGuid], and walker ends on the
                // outermost row, whose assignee picks the bucket.
                var clashPath = new List<Guid> { clashGuid };
                var walker = item;
                while (walker.Parent is ClashResultGroup group)
                {
                    walker = group;
                    clashPath.Insert(0, walker.Guid);
                }
                var byAssignee = CB_GroupClashesBy.SelectedIndex != 0;
                var bucket = FindNavigationBucket(
                    testlistview.Items.OfType<ClashTestItem>(),
                    byAssignee, testGuid, AssigneeCompatibility.AssigneeName(((IClashResult)walker).AssignedTo));
                // In assignee mode with no matching bucket, grouping falls back to by-test (index
                // 0), the lists are rebuilt, and the bucket is searched again by test Guid.
                if (bucket == null && byAssignee)
                {
                    CB_GroupClashesBy.SelectedIndex = 0;
                    testlistview.SelectedIndex = -1;
                    populateComboBoxes();
                    UpdateContextMenu(true);
                    bucket = FindNavigationBucket(testlistview.Items.OfType<ClashTestItem>(), false, testGuid, null);
                }
                if (bucket == null)
                {
                    Toast.Show(RootGrid, "Linked clash test is not available in the current list");
                    return;
                }
                testlistview.SelectedItems.Clear();
                testlistview.SelectedItem = bucket;
                // Both model item collections are emptied and RefreshInverted is set before
                // populateclashes rebuilds the results for the chosen bucket.
                ModelItem1 = new ModelItemCollection();
                ModelItem2 = new ModelItemCollection();
                RefreshInverted = true;
                populateclashes();
                resultTab.IsSelected = true;

                var node = RevealClashNode(clashListView, clashPath);
                // Runs after populateclashes because the tree nodes are new, so the old
                // Guid-to-node entries would point at discarded nodes.
                RebuildClashNodeIndex();
                if (node == null)
                {
                    Toast.Show(RootGrid, "Linked clash is hidden by the current list filters. Clear the filters and try again.");
                    return;
                }
                // Expanding the parent is best-effort, and any exception here is ignored so
                // selection still proceeds.
                try { if (node.Parent != null) node.Parent.IsExpanded = true; } catch { }
                clashListView.SelectedItems.Clear();
                clashListView.SelectedItems.Add(node);
                SetSelectionAnchor();
                clashListView.ScrollIntoView(node);
                // The setting is written and saved only when it differs, so no save happens when
                // it already holds 2.
                if (RenneMex.Properties.Settings.Default.ClashView != 2)
                {
                    RenneMex.Properties.Settings.Default.ClashView = 2;
                    RenneMex.Properties.Settings.Default.Save();
                }
                // appearanceClick is cleared before the view checkboxes are set, then updateView
                // applies them.
                appearanceClick = false;
                clashView.IsChecked = true;
                resetView.IsChecked = false;
                updateView();
            }
            catch (Exception ex) { LogError(ex); }
            finally
            {
                RegisterChanges();
                loadFunctions();
            }
        }


        private void btn_Zones_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                unloadFunctions();
                UnRegisterChanges();
                ZonesLevels();
                // After ZonesLevels, a null ZonesModels means no zone models were found, and the
                // message points the user to a search set named "Zones".
                if (ZoneService.ZonesModels == null)
                {
                    System.Windows.Forms.MessageBox.Show("Zones have not been set. Please create a Search Set named “Zones” to assign zones to clashes.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }

                updateForm(); // refresh options state
                RegisterChanges();
                loadFunctions();
            }
            catch (Exception ex) { LogError(ex); }
        }


        /// <summary>
        /// Assigns zones in two phases. First it scans every test's top-level children and computes
        /// zones only for Guids missing from dictionaryofClashZones, queuing each new pair. Then it
        /// writes the queue to clash_zones in one database transaction. Cancelling stops the scan,
        /// and the zones computed so far are still written. If the document changes mid-run, the
        /// OperationCanceledException is caught and logged, nothing is written, and the outer
        /// transaction is not committed.
        /// </summary>
        private void ZonesLevels()
        {
            ProgressScope clashProgress = null;
            ProgressScope saveProgress = null;
            try
            {
                ZoneService.getZones();
                // With no zone models nothing else runs, and btn_Zones_Click reports the missing
                // search set.
                if (ZoneService.ZonesModels == null) return;

                ZoneService.runprimitives();

                ClashDatabaseService.EnsureClashZonesTable();

                var doc = Application.MainDocument;
                var db = doc.Database;
                var dcr_new = doc.GetClash();
                var root = dcr_new.TestsData;
                var dict = GroupingFunctions.GetClashTests(root);
                var pending = new List<(string guid, string zone)>();

                using (var t = Application.MainDocument.BeginTransaction("Assign Zones"))
                {
                    // The total counts only direct children of each test; a group counts once no
                    // matter how many clashes it holds.
                    var totalClashes = dict.Keys.Sum(test => test.Children.Count);
                    // With no clashes the method returns before opening any progress scope.
                    if (totalClashes == 0) return;

                    clashProgress = new ProgressScope("Assigning Zones", "Processing clashes...", true);

                    var processedClashes = 0;
                    clashProgress.Report(0, totalClashes, "Assigning zones");

                    foreach (var clashTest in dict.Keys)
                    {
                        if (clashProgress.IsCanceled) break;
                        var clashTestChildrenCount = clashTest.Children.Count;
                        if (clashTestChildrenCount == 0) continue;

                        var processedInTest = 0;
                        foreach (var item in clashTest.Children)
                        {
                            if (clashProgress.IsCanceled) break;
                            if (item is ClashResult individualClash)
                            {
                                var guid = individualClash.Guid;

                                if (!dictionaryofClashZones.ContainsKey(guid))
                                {
                                    var zone = ZoneService.runZones(ZoneService.ZonesModels, individualClash.Center);
                                    dictionaryofClashZones[guid] = zone;
                                    pending.Add((guid.ToString(), zone));
                                }
                            }
                            else if (item is ClashResultGroup clashResultGroupitem)
                            {
                                var guid = clashResultGroupitem.Guid;
                                string zone;
                                // A group gets one zone from its own center, and each child clash
                                // lacking a cached zone inherits it instead of being computed from
                                // its own center. A child that already has a zone keeps it.
                                if (!dictionaryofClashZones.ContainsKey(guid))
                                {
                                    zone = ZoneService.runZones(ZoneService.ZonesModels, clashResultGroupitem.Center);
                                    dictionaryofClashZones[guid] = zone;
                                    pending.Add((guid.ToString(), zone));
                                }
                                else
                                {
                                    zone = dictionaryofClashZones[guid];
                                }
                                foreach (var it in clashResultGroupitem.Children)
                                {
                                    var guidIndividualClash = it.Guid;
                                    if (!dictionaryofClashZones.ContainsKey(guidIndividualClash))
                                    {
                                        dictionaryofClashZones[guidIndividualClash] = zone;
                                        pending.Add((guidIndividualClash.ToString(), zone));
                                    }
                                }
                            }
                            processedInTest++;
                            processedClashes++;
                            // The mask makes progress report every 64 items (64, 128, 192...)
                            // instead of on every clash, and the report after each test brings the
                            // count up to date.
                            if ((processedInTest & 63) == 0)
                                clashProgress.Report(processedClashes, totalClashes, "Assigning zones");
                        }
                        clashProgress.Report(processedClashes, totalClashes, "Assigning zones");
                    }
                    // Aborts when the document is no longer current, so zones computed against
                    // another model are not written.
                    if (!clashProgress.DocumentIsCurrent)
                        throw new OperationCanceledException("The model changed during zone assignment.");
                    clashProgress.Dispose();

                    if (pending.Count > 0)
                    {
                        if (!clashProgress.DocumentIsCurrent)
                            throw new OperationCanceledException("The model changed before zone writeback.");
                        saveProgress = new ProgressScope(
                            "Saving Zones", "Saving completed zone assignments", true);
                        var processedZoneWrites = 0;
                        saveProgress.Report(0, pending.Count, "Saving completed zones");
                        // A single command is prepared once with placeholder parameters; only the
                        // parameter values change per row, and all rows commit together.
                        using (var tn = db.BeginTransaction(DatabaseChangedAction.Dummy))
                        {
                            var cmd = tn.Connection.CreateCommand();
                            // INSERT OR REPLACE replaces a row that conflicts on a unique
                            // constraint instead of failing, so a re-run can overwrite an existing
                            // zone.
                            cmd.CommandText = "INSERT OR REPLACE INTO clash_zones(clash_guid, zone) VALUES(@g, @z)";
                            cmd.Parameters.AddWithValue("@g", "");
                            cmd.Parameters.AddWithValue("@z", "");
                            foreach (var (id, zone) in pending)
                            {
                                ((System.Data.Common.DbParameter)cmd.Parameters["@g"]).Value = id;
                                ((System.Data.Common.DbParameter)cmd.Parameters["@z"]).Value = zone;
                                cmd.ExecuteNonQuery();
                                processedZoneWrites++;
                                if ((processedZoneWrites & 63) == 0)
                                    saveProgress.Report(processedZoneWrites, pending.Count, "Saving completed zones");
                            }
                            tn.Commit();
                        }
                        saveProgress.Report(processedZoneWrites, pending.Count, "Saving completed zones");
                        saveProgress.Dispose();
                    }

                    // Rebuilt from every cached zone, not just the new ones, so it holds each
                    // distinct zone name once.
                    ZonesFromDB = new HashSet<string>(dictionaryofClashZones.Values);
                    t.Commit();
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
            finally
            {
                // Disposes whichever progress scopes were created, on both success and failure
                // paths.
                clashProgress?.Dispose();
                saveProgress?.Dispose();
            }
        }

        private static Vec3 ToVec3(Point3D p) => new Vec3(p.X, p.Y, p.Z);
        private static Vec3 ToVec3(Vector3D v) => new Vec3(v.X, v.Y, v.Z);
        private static Point3D ToPoint3D(Vec3 v) => new Point3D(v.X, v.Y, v.Z);

        /// <summary>
        /// Wraps a single test Guid in a one-item list for the list-based overload.
        /// </summary>
        private void ClashDataExtractor(Guid ClashTest)
            => ClashDataExtractor(new List<Guid> { ClashTest });


        private RenneMex.Clash_Detection.Support_Classes.ClashItem CreateClashItem(
            ClashResult result, ClashFilterState filter)
        {
            // The selection check runs first, so rows outside the selection skip level and zone
            // lookup.
            if (SelectionFilterActive && !TouchesSelection(result)) return null;
            // A clash's test is its direct parent, or its grandparent when the clash sits inside a
            // group; otherwise it is null.
            var testParent = result.Parent as ClashTest
                             ?? ((result.Parent as ClashResultGroup)?.Parent as ClashTest);
            var row = CreateClashRow(result.Guid, result.DisplayName, result.Status, result.AssignedTo,
                result.ApprovedBy, result.CreatedTime, result.ApprovedTime, result.Center, result.Comments,
                testParent, filter);
            if (row == null) return null;
            row.ClashResult = result;
            // Hides the group part of the row template and shows the single-clash part;
            // CreateClashGroup sets the reverse.
            row.visiblegroup = Visibility.Hidden;
            row.visiblesingle = Visibility.Visible;
            return row;
        }

        // True when either side of the clash is part of the current selection.
        private bool TouchesSelection(ClashResult r) =>
            (r.Item1 != null && selectedGuids.Contains(r.Item1)) ||
            (r.Item2 != null && selectedGuids.Contains(r.Item2));

        /// <summary>
        /// Case-sensitive substring search for the "EZ_Issues/" marker; an empty comment collection
        /// returns false.
        /// </summary>
        private static bool HasIssueComment(CommentCollection comments)
        {
            foreach (var cm in comments)
                if (cm.Body.Contains("EZ_Issues/")) return true;
            return false;
        }

        private RenneMex.Clash_Detection.Support_Classes.ClashItem CreateClashGroup(
            ClashResultGroup result, ClashFilterState filter)
        {
            // A group is kept if at least one child ClashResult touches the selection; children of
            // other types are not checked.
            if (SelectionFilterActive)
            {
                var keeps = false;
                foreach (var ch in result.Children)
                    if (ch is ClashResult cr && TouchesSelection(cr)) { keeps = true; break; }
                if (!keeps) return null;
            }
            var row = CreateClashRow(result.Guid, result.DisplayName, result.Status, result.AssignedTo,
                result.ApprovedBy, result.CreatedTime, result.ApprovedTime, result.Center, result.Comments,
                result.Parent as ClashTest, filter);
            if (row == null) return null;
            row.ClashResultGroup = result;
            row.visiblegroup = Visibility.Visible;
            row.visiblesingle = Visibility.Hidden;
            return row;
        }

        private RenneMex.Clash_Detection.Support_Classes.ClashItem CreateClashRow(
            Guid guid, string displayName, ClashResultStatus resultStatus, Assignee assignedTo,
            Assignee approvedBy, object createdTime, object approvedTime, Point3D center,
            CommentCollection comments, ClashTest clashTest, ClashFilterState filter)
        {
            // Level comes from LinkedIssueSync using the Guid and center. The zone starts from the
            // cache, defaults to "No Zone", and LinkedIssueSync.Zone may then replace it.
            var level = LinkedIssueSync.Level(guid, center);
            if (!dictionaryofClashZones.TryGetValue(guid, out var zone)) zone = "No Zone";
            zone = LinkedIssueSync.Zone(guid, zone);

            var status = resultStatus.ToString();
            // Filtering happens before the row is built and returns null for excluded clashes. It
            // uses the assignee's DisplayName, while the row stores ToString().
            if (!ClashFilter.ShouldInclude(filter, zone, level, status, assignedTo.DisplayName)) return null;

            var asignee = assignedTo.ToString();
            var row = new RenneMex.Clash_Detection.Support_Classes.ClashItem
            {
                Name = displayName, Guid = guid, Level = level, Zone = zone,
                asignee_int = listofAsignees.IndexOf(asignee), l_asignee = listofAsignees,
                Template = "", l_Status = ClashItem.StatusNames,
                Found = createdTime?.ToString() ?? "", Approved = approvedTime?.ToString() ?? "",
                Approvedby = approvedBy.ToString(), Assigned = asignee,
                Clashpoint = center.ToString(), ClashTest = clashTest,
                Tied_To_Issues = HasIssueComment(comments)
            };
            // Status is applied after construction through ApplyStatus rather than set in the
            // initializer.
            row.ApplyStatus(status);
            return row;
        }
    }
}
