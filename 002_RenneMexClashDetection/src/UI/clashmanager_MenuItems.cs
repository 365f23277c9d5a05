using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using Autodesk.Navisworks.Api.Interop.ComApi;
using RenneMex.Clash_Detection.Function_Classes;
using RenneMex.Clash_Detection.Support_Classes;

namespace RenneMex.Clash_Detection.UI
{
    // This partial class contains the functionality for the menu items in the Clash Manager, which allow users to run, compact, reset, or delete clash tests.
    public partial class ClashManager
    {
        /// <summary>
        /// The select tab is locked while several tests are selected, because it only shows one
        /// test.
        /// </summary>
        private void SetSelectTabLocked(bool locked)
        {
            Tab_Select.IsEnabled = !locked;
            SelectTabContent.IsEnabled = !locked;
        }

        /// <summary>
        /// The result follows the order of the dictionary keys, not the order of the list
        /// selection.
        /// </summary>
        private List<ClashTest> SelectedClashTests(Dictionary<ClashTest, GroupItem> clashTests)
        {
            var selected = new HashSet<Guid>(testlistview.SelectedItems.OfType<ClashTestItem>().Select(x => x.Guid));
            return clashTests.Keys.Where(x => selected.Contains(x.Guid)).ToList();
        }

        private void RunOnSelectedTests(string transactionName, Action<DocumentClashTests, Dictionary<ClashTest, GroupItem>, ClashTest> action)
        {
            // When grouping index 1 is chosen, all test commands do nothing.
            if (CB_GroupClashesBy.SelectedIndex == 1) return;
            unloadFunctions();
            UnRegisterChanges();
            try
            {
                var clash = Application.MainDocument.GetClash();
                var dct = clash.TestsData;
                // Only GUIDs are kept, because the test objects can go stale once an earlier
                // operation has run.
                var selectedIds = SelectedClashTests(GroupingFunctions.GetClashTests(dct)).Select(t => t.Guid).ToList();
                // This progress scope is opened with false where the export passes true, yet
                // cancellation is still checked on each test.
                using (var progress = new ProgressScope(transactionName, "Processing selected tests", false))
                {
                progress.Report(0, selectedIds.Count, "Processing tests");
                int done = 0;
                foreach (var id in selectedIds)
                {
                    if (progress.IsCanceled) break;
                    // The underlying model GroupItem is recreated by some operations, so
                    // every operation resolves its test immediately before modifying it.
                    var all = GroupingFunctions.GetClashTests(dct);
                    var test = all.Keys.FirstOrDefault(t => t.Guid == id);
                    // A failure on one test is logged and the loop goes on, so the other selected
                    // tests are still processed and progress still advances.
                    try
                    {
                        // A test that no longer resolves, for example after it was deleted, is
                        // skipped without error.
                        if (test != null)
                        {
                            // Each test operation runs in its own transaction.
                            using (var transaction = Application.MainDocument.BeginTransaction(transactionName))
                            {
                                action(dct, all, test);
                                transaction.Commit();
                            }
                        }
                    }
                    catch (Exception ex) { LogError(ex); }
                    progress.Report(++done, selectedIds.Count, "Processing tests");
                }
                // The form is refreshed only once, after all tests, and not after each operation.
                updateForm();
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
            finally
            {
                RegisterChanges();
                loadFunctions();
            }
        }

        /// <summary>
        /// Executes the selected clash tests by calling the TestsRunTest method on each selected test, then refreshes the results.
        /// </summary>
        private void MenuItem_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            RunOnSelectedTests("Run Clash Test", (dct, all, test) => dct.TestsRunTest(test));
        }

        /// <summary>
        /// Executes the compacting of the selected clash tests by calling the TestsCompactTest method on each selected test, then refreshes the results.
        /// </summary>
        private void MenuItem_Click_1(object sender, System.Windows.RoutedEventArgs e)
        {
            RunOnSelectedTests("Compact Clash Test", (dct, all, test) => dct.TestsCompactTest(test));
        }

        /// <summary>
        /// Resets the selected clash test by calling the TestsClearResults method, then updates the view to reflect the changes.
        /// </summary>
        private void MenuItem_Click_2(object sender, System.Windows.RoutedEventArgs e)
        {
            RunOnSelectedTests("Reset Clash Test", (dct, all, test) => dct.TestsClearResults(test));
        }

        /// <summary>
        /// Deletes the selected clash tests and their associated results by first getting the clash tests from the document, then removing each selected test using the TestsRemove method.
        /// </summary>
        private void MenuItem_Click_3(object sender, System.Windows.RoutedEventArgs e)
        {
            RunOnSelectedTests("Delete Clash Test", (dct, all, test) =>
            {
                // A test with no parent group is removed from the root of the tests.
                if (all.TryGetValue(test, out var group) && group != null)
                    dct.TestsRemove(group, test);
                else
                    dct.TestsRemove(dct.Value.TestsRoot, test);
            });
        }
    }
}
