using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using RenneMex.Clash_Detection.Function_Classes;
using RenneMex.Clash_Detection.Issue_Classes;
using RenneMex.Clash_Detection.Support_Classes;
using Application = Autodesk.Navisworks.Api.Application;
using TreeNode = Aga.Controls.Tree.TreeNode;

namespace RenneMex.Clash_Detection.UI
{
    /// <summary>The pane's list, view and pin helpers that its other parts call.</summary>
    public partial class ClashManager
    {
        /// <summary>The model trees of the Select tab, one for each side of a test.</summary>
        private void populateModels()
        {
            try
            {
                Model_Items = new SelectionModelItem(null);
                Model_ItemsB = new SelectionModelItem(null);
                foreach (ModelItem root in Application.MainDocument.Models.RootItems)
                {
                    Model_Items.Children.Add(recursivePopModel(new SelectionModelItem(Model_Items), 1, root));
                    Model_ItemsB.Children.Add(recursivePopModel(new SelectionModelItem(Model_ItemsB), 1, root));
                }
            }
            catch (Exception e)
            {
                LogError(e);
            }
        }

        /// <summary>
        /// The test list: one row for each test, or for each assignee when grouped by assignee, with
        /// the counts of its results by status, in the chosen order and keeping the selection; and the
        /// assignee choices.
        /// </summary>
        private void populateComboBoxes()
        {
            var selected = testlistview.SelectedItem as ClashTestItem;
            QueryTable();
            List<ClashTest> tests = GroupingFunctions.GetClashTests(Application.MainDocument.GetClash().TestsData).Keys.ToList();
            var rows = new List<ClashTestItem>();
            if (CB_GroupClashesBy.SelectedIndex == 0)
            {
                foreach (ClashTest test in tests)
                    rows.Add(CountResults(new ClashTestItem { Name = test.DisplayName, Status = test.Status.ToString(), Guid = test.Guid, Test = test },
                        test.Children.Cast<SavedItem>()));
            }
            else
            {
                foreach (string assignee in listofAsignees)
                    rows.Add(CountResults(new ClashTestItem { Name = assignee },
                        tests.SelectMany(t => t.Children).Where(r => r is IClashResult c && AssigneeCompatibility.AssigneeName(c.AssignedTo) == assignee)));
            }
            clashTests = new ObservableCollection<ClashTestItem>(_testSort.Apply(rows, TestComparer(_testSort.Column)));
            testlistview.ItemsSource = clashTests;
            testlistview.SelectedItem = selected == null ? null
                : clashTests.FirstOrDefault(t => selected.Guid != Guid.Empty ? t.Guid == selected.Guid : t.Name == selected.Name);
            cb_assignees.ItemsSource = listofAsignees;
        }

        // Groups count once each, as the list shows them.
        private static ClashTestItem CountResults(ClashTestItem row, IEnumerable<SavedItem> results)
        {
            foreach (IClashResult result in results.OfType<IClashResult>())
            {
                row.Clashes++;
                switch (result.Status)
                {
                    case ClashResultStatus.New: row.New++; break;
                    case ClashResultStatus.Active: row.Active++; break;
                    case ClashResultStatus.Reviewed: row.Reviewed++; break;
                    case ClashResultStatus.Approved: row.Approved++; break;
                    case ClashResultStatus.Resolved: row.Resolved++; break;
                }
            }
            return row;
        }

        /// <summary>Every row of the clash list, children included, by the Guid of its clash.</summary>
        private void RebuildClashNodeIndex()
        {
            _clashNodeIndex = new Dictionary<Guid, TreeNode>();
            void Add(TreeNode node)
            {
                if (node.Tag is ClashItem item) _clashNodeIndex[item.Guid] = node;
                foreach (TreeNode child in node.Nodes) Add(child);
            }
            foreach (TreeNode node in clashListView.Nodes) Add(node);
        }

        private TreeNode FindClashNode(Guid clashGuid) =>
            _clashNodeIndex.TryGetValue(clashGuid, out TreeNode node) ? node : null;

        /// <summary>Rebuilds the rows after an edit; the caller selects the rows again.</summary>
        private void RefreshAfterClashEdit() => populateclashes();

        /// <summary>A test's groups and results by Guid, built once per test into the cache given.</summary>
        private static Dictionary<Guid, SavedItem> IndexTestChildren(Dictionary<Guid, Dictionary<Guid, SavedItem>> cache, ClashTest test)
        {
            if (!cache.TryGetValue(test.Guid, out Dictionary<Guid, SavedItem> index))
            {
                index = new Dictionary<Guid, SavedItem>();
                foreach (SavedItem item in GroupingFunctions.EnumerateClashItems(test)) index[item.Guid] = item;
                cache[test.Guid] = index;
            }
            return index;
        }

        /// <summary>
        /// Shows the selected clashes as the view mode says: nothing changes in the reset view; one clash
        /// is framed and sectioned at its level; several are highlighted.
        /// </summary>
        private void updateView()
        {
            if (Properties.Settings.Default.ClashView == 0) return;
            List<ClashItem> rows = clashListView.SelectedItems.OfType<TreeNode>().Select(n => n.Tag).OfType<ClashItem>().ToList();
            IClashResult single = rows.Count == 1 ? (IClashResult)rows[0].ClashResult ?? rows[0].ClashResultGroup : null;
            BoundingBox3D box = single?.BoundingBox;
            if (box == null)
            {
                HighlightAllClashes();
                return;
            }
            UseClashItems(new[] { single });
            ClashViewService.IssueView(ModelItem1, ModelItem2, box.Max, box.Min, rows[0].Level);
        }

        /// <summary>Highlights the items of the selected clashes, or of every listed clash when asked to.</summary>
        private void HighlightAllClashes()
        {
            IEnumerable<ClashItem> rows = Properties.Settings.Default.Clashes_Highlight && Clashes != null
                ? Clashes
                : clashListView.SelectedItems.OfType<TreeNode>().Select(n => n.Tag).OfType<ClashItem>();
            UseClashItems(rows.Select(row => (IClashResult)row.ClashResult ?? row.ClashResultGroup).Where(result => result != null));
            ClashViewService.ViewSettings(ModelItem1, ModelItem2);
        }

        /// <summary>The two sides of the clashes to show; a pending refresh of the view's caches is done first.</summary>
        private void UseClashItems(IEnumerable<IClashResult> results)
        {
            if (highlightAll_rerun) { ClashViewService.InvalidateCache(); highlightAll_rerun = false; }
            ModelItem1 = new ModelItemCollection();
            ModelItem2 = new ModelItemCollection();
            foreach (IClashResult result in results)
            {
                ModelItem1.AddRange(result.Selection1);
                ModelItem2.AddRange(result.Selection2);
            }
        }

        /// <summary>Forgets the anchors, model links and placements found for pins; a new model or sync finds them again.</summary>
        public static void ClearPinAnchorCaches()
        {
            _testAnchorCache.Clear();
            _urnByInstanceGuid.Clear();
            _unitsPerMeterByUrn.Clear();
            _placementByUrn.Clear();
            _placementVerified.Clear();
            _placementVerifyAttempts.Clear();
        }

        /// <summary>The smallest box holding both boxes; a side still null takes the other.</summary>
        private static (Point3D max, Point3D min) maxmin(Point3D max, Point3D min, Point3D otherMax, Point3D otherMin)
        {
            if (max == null || min == null) return (otherMax, otherMin);
            return (new Point3D(Math.Max(max.X, otherMax.X), Math.Max(max.Y, otherMax.Y), Math.Max(max.Z, otherMax.Z)),
                new Point3D(Math.Min(min.X, otherMin.X), Math.Min(min.Y, otherMin.Y), Math.Min(min.Z, otherMin.Z)));
        }

        /// <summary>
        /// The pushpin of a clash issue at the clash point, anchored on the first clashing item that a
        /// cloud model is found for (kept per test); null when none is.
        /// </summary>
        public static async Task<object> BuildClashPinCoreAsync(Point3D center, ModelItemCollection sel1, ModelItemCollection sel2, ClashTest test)
        {
            if (center == null) return null;
            var point = new[] { center.X, center.Y, center.Z };
            if (!_testAnchorCache.TryGetValue(test.Guid, out ModelItem[] anchors))
                _testAnchorCache[test.Guid] = anchors = sel1.Concat(sel2).Where(i => GetModelUrnFromParent(i, false) != null).Take(1).ToArray();
            foreach (ModelItem anchor in anchors.Concat(sel1).Concat(sel2).Distinct())
            {
                object pin = await IssuePinBuilder.BuildAsync(point, anchor, projectId, accessToken, Properties.Settings.Default.IssuePinTransforms);
                if (pin != null) return pin;
            }
            return null;
        }

        /// <summary>The same, counting the clashes left without a pin for the sync summary and logging the first.</summary>
        private async Task<object> BuildClashPinAsync(Point3D center, ModelItemCollection sel1, ModelItemCollection sel2, string clashName, ClashTest test)
        {
            object pin = await BuildClashPinCoreAsync(center, sel1, sel2, test);
            if (pin == null)
            {
                _pinFailuresThisSync++;
                if (!_pinFailureLogged)
                {
                    _pinFailureLogged = true;
                    LogError(new Exception("No pushpin could be placed for clash '" + clashName + "' of test '" + test.DisplayName + "'."));
                }
            }
            return pin;
        }

        /// <summary>Each queued issue update that finishes moves the sync's progress on.</summary>
        private void ReportAccProgress() => ProgressScope.Current?.Step();

        /// <summary>Brings the clash's status in line with its issue's, found again by the relinking policy.</summary>
        private Task LinkClashResult(SavedItem clash, IClashResult target, Guid clashGuid, string issueStatus)
        {
            if (target == null) return Task.CompletedTask;
            string desired = AccIssueStatusPolicy.DesiredClashStatus(issueStatus, target.Status.ToString());
            if (desired == null || !Enum.TryParse(desired, out ClashResultStatus status) || status == target.Status) return Task.CompletedTask;
            using (Transaction transaction = Application.MainDocument.BeginTransaction("Link ACC issue"))
            {
                Application.MainDocument.GetClash().TestsData.TestsEditResultStatus(target, status, new Assignee());
                transaction.Commit();
            }
            return Task.CompletedTask;
        }
    }

    /// <summary>Which clash result an issue is linked back to after the sync has edited the tests.</summary>
    internal static class ClashRelinking
    {
        /// <summary>
        /// The live result with that Guid (the sync may have replaced the one it read); with relinkResults,
        /// a group's first result when the group itself is gone.
        /// </summary>
        public static IClashResult Policy(DocumentClashTests tests, SavedItem clash, Guid clashGuid, bool relinkResults)
        {
            SavedItem live = tests.ResolveGuid(clashGuid);
            if (live == null && relinkResults && clash is ClashResultGroup group)
                live = group.Children.Select(c => tests.ResolveGuid(c.Guid)).FirstOrDefault(c => c != null);
            return live as IClashResult;
        }
    }
}
