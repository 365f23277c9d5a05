/*
 * Button and toggle handlers for the clash manager control, in two groups: edits to the document's
 * clash tests (grouping selected results, adding tests and empty groups, running, clearing,
 * compacting and deleting tests) and switching how clashes are shown in the model view. Nearly
 * every handler calls unloadFunctions and UnRegisterChanges before its work and RegisterChanges
 * and loadFunctions after it, even when the work throws. Document edits are wrapped in a
 * Navisworks transaction that is committed on success and disposed without commit on failure. View
 * state is shared through the persisted Settings.Default.ClashView value (set to 0 with ResetView,
 * 1 by Appearance_Click and 2 with ClashViewFunction) and through the flags highlightAll_rerun,
 * appearanceClick and RefreshInverted, which the highlighting routines read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices.ComTypes;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Aga.Controls.Tree;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using Autodesk.Navisworks.Api.Interop.ComApi;
using Autodesk.Navisworks.Api.Plugins;
using RenneMex.Clash_Detection.Function_Classes;
using RenneMex.Clash_Detection.Support_Classes;
using LiveCharts;
using LiveCharts.Wpf;

namespace RenneMex.Clash_Detection.UI
{
    public partial class ClashManager : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Moves every row selected in clashListView into a new "Group[n]" in the selected test,
        /// inside one transaction. Rows that are groups are dissolved into it, results nested in
        /// another group are pulled out of that group, and any group left empty afterwards is
        /// removed.
        /// </summary>
        private void btn_GroupSelectedClashes_Click(object sender, RoutedEventArgs e)
        {
            // The return comes before unloadFunctions, so on this path nothing is unregistered and
            // nothing has to be restored.
            if (CB_GroupClashesBy.SelectedIndex == 1) //prevent error crash- causes by pressing plus when in treemode
                return;

            unloadFunctions();
            UnRegisterChanges();

            var transaction =
                Autodesk.Navisworks.Api.Application.MainDocument.BeginTransaction("Group Selected Clashes");
            try
            {
                DocumentClash clash = Autodesk.Navisworks.Api.Application.MainDocument.GetClash();
                DocumentClashTests testData = clash.TestsData;
                var DDD = GroupingFunctions.GetClashTests(testData);

                // The test list holds ClashTestItem wrappers rather than API tests, so the
                // matching ClashTest is found by comparing Guids.
                Autodesk.Navisworks.Api.Clash.ClashTest myTest = DDD.Keys
                    .Where(x => x.Guid == ((ClashTestItem)testlistview.SelectedItem).Guid).FirstOrDefault();


                // currentindex starts at the list selection and is lowered below to the smallest
                // child index of any moved item, so the list is reselected near the first grouped
                // row. Example: selection 5, moved items at child indices 3 and 7, giving
                // currentindex 3.
                var currentindex = clashListView.SelectedIndex;

                // offset is the position where the new group is inserted among the test's
                // children; -1 (no selection) becomes 0, which puts the group first.
                var offset = clashListView.SelectedIndex;
                if (offset == -1)
                {
                    offset = 0;
                }
                //get next group number
                int maxGroupNumber = 0;

                // For each child whose name matches GroupNumberRegex, the first capture is parsed
                // as an int and the largest is kept. Example: captures 2 and 7 give a new group
                // named Group[8]; with no matches the new group is Group[1].
                foreach (var child in myTest.Children)
                {
                    var match = GroupNumberRegex.Match(child.DisplayName);
                    if (match.Success)
                    {
                        int num = int.Parse(match.Groups[1].Value);
                        if (num > maxGroupNumber)
                            maxGroupNumber = num;
                    }
                }
                //now create group with that limit
                maxGroupNumber += 1;

                Autodesk.Navisworks.Api.Clash.ClashResultGroup group = new Autodesk.Navisworks.Api.Clash.ClashResultGroup();
                group.DisplayName = "Group[" + maxGroupNumber.ToString() + "]";
                group.Guid = Guid.NewGuid();
                // The Guid is kept in a local because it is the key under which the zones of the
                // selected clashes are stored below.
                System.Guid guid = group.Guid;

                // A copy of group is inserted, so the live document item is found again by its
                // Guid and that instance becomes the target of every move.
                testData.TestsInsertCopy(myTest, offset, (Autodesk.Navisworks.Api.SavedItem)group);

                Autodesk.Navisworks.Api.Clash.ClashResultGroup groupItem =
                    (Autodesk.Navisworks.Api.Clash.ClashResultGroup)myTest.Children
                    .Where(x => x.Guid == group.Guid).FirstOrDefault();

                // ZONESADD makes sure only the first selected clash that has a zone entry passes
                // its zones on to the new group.
                bool ZONESADD = false;
                foreach (var item in clashListView.SelectedItems)
                {
                    TreeNode selectedNode = item as TreeNode;
                    ClashItem selectedclash = (ClashItem)selectedNode.Tag;

                    var originalclash = myTest.Children.Where(x => x.Guid == (selectedclash.Guid)).FirstOrDefault();

                    if (!ZONESADD)
                    {
                        if (dictionaryofClashZones.ContainsKey(selectedclash.Guid))
                        {
                            // guid was generated just above, so adding it to the dictionary cannot
                            // clash with an existing key.
                            dictionaryofClashZones.Add(guid, dictionaryofClashZones[selectedclash.Guid]);
                            AddClashZones(guid.ToString(), dictionaryofClashZones[selectedclash.Guid]);
                            ZONESADD = true;
                        }
                    }


                    // IndexOf is taken before the move below, while the item is still a direct
                    // child of the test.
                    if (currentindex > myTest.Children.IndexOf(originalclash))
                        currentindex = myTest.Children.IndexOf(originalclash);

                    // A selected row that is itself a group is dissolved. num is read first
                    // because the child count drops with each move, and each move takes child 0
                    // into slot 0 of the new group, so children A, B, C end up as C, B, A.
                    var groupOrigin = originalclash as Autodesk.Navisworks.Api.Clash.ClashResultGroup;
                    if (groupOrigin != null)
                    {
                        var num = groupOrigin.Children.Count();
                        // Loop through each item in the collection
                        for (int i = 0; i < num; i++)
                        {
                            testData.TestsMove(groupOrigin, 0, groupItem, 0);
                        }
                    }

                    // A top-level result is moved from its current position in the test to the
                    // front of the new group.
                    var resultOrigin = originalclash as Autodesk.Navisworks.Api.Clash.ClashResult;
                    if (resultOrigin != null)
                    {
                        testData.TestsMove(myTest, myTest.Children.IndexOf(resultOrigin), groupItem, 0);
                    }

                    // No direct child of the test has this Guid, so the result sits inside a
                    // group. That group is found through the Parent Guid of the underlying
                    // ClashResult, and the result is moved out of it into the new group.
                    if (originalclash == null)
                    {
                        var parentOrigin = myTest.Children.Where(x => x.Guid == (((Autodesk.Navisworks.Api.SavedItem)selectedclash.ClashResult).Parent.Guid)).FirstOrDefault();
                        var parentOrigin2 = parentOrigin as Autodesk.Navisworks.Api.Clash.ClashResultGroup;
                        if (parentOrigin2 != null)
                        {
                            Autodesk.Navisworks.Api.SavedItem exampleItem = parentOrigin2.Children.FirstOrDefault(x => x.Guid == selectedclash.Guid);

                            int index2 = parentOrigin2.Children.IndexOf(exampleItem);
                            testData.TestsMove(parentOrigin2, index2, groupItem, 0);
                        }
                    }
                }

                // Gather empty groups first so the enumeration isn't modified.
                List<Autodesk.Navisworks.Api.Clash.ClashResultGroup> emptyGroupsToRemove =
                    new List<Autodesk.Navisworks.Api.Clash.ClashResultGroup>();
                // Groups can be left empty here because their children were moved, for example a
                // dissolved group or a parent group whose only result was taken.
                foreach (var childItem in myTest.Children)
                {
                    Autodesk.Navisworks.Api.Clash.ClashResultGroup cr = childItem as Autodesk.Navisworks.Api.Clash.ClashResultGroup;
                    if (cr != null)
                    {
                        if (cr.Children.Count == 0)
                        {
                            emptyGroupsToRemove.Add(cr);
                        }
                    }
                }
                foreach (var emptyGroup in emptyGroupsToRemove)
                {
                    testData.TestsRemove(myTest, emptyGroup);
                }

                // Commit comes before updateForm, so the rebuilt list shows the committed tree.
                // The selection is then set to the lowest index found above.
                transaction.Commit();
                updateForm();
                clashListView.SelectedIndex = currentindex;
            }
            catch (Exception ex)
            {
                // On failure the transaction is disposed without Commit, and the finally block
                // disposes it again on every path.
                LogError(ex);
                transaction.Dispose();
            }
            finally
            {
                transaction?.Dispose();
                transaction = null;
            }

            // Every exception is caught above, so registration is always restored once the
            // transaction ends.
            RegisterChanges();
            loadFunctions();
        }

        /// <summary>
        /// Runs every clash test in the document, each in its own transaction, with a cancellable
        /// progress dialog. When the run was not cancelled, it may then group clashes, assign zones
        /// and apply assign rules.
        /// </summary>
        private void btn_RunClashes_Click(object sender, RoutedEventArgs e)
        {
            unloadFunctions();
            UnRegisterChanges();
            // Snapshot of ProgressScope.CancellationGeneration. The steps after the run go ahead
            // only while the value is unchanged.
            int generation = ProgressScope.CancellationGeneration;

            try
            {
                DocumentClash clash = Autodesk.Navisworks.Api.Application.MainDocument.GetClash();
                DocumentClashTests testData = clash.TestsData;
                var clashTests = GroupingFunctions.GetClashTests(testData);
                // Only Guids are kept. Each test is looked up again from testData just before it
                // runs, and a Guid with no matching test is skipped but still counted in the
                // progress.
                List<Guid> testGuids = clashTests.Keys.Select(t => t.Guid).ToList();

                using (var progress = new ProgressScope("Run clash tests", "Running clash tests", false))
                {
                    progress.Report(0, testGuids.Count, "Running tests");
                    int done = 0;
                    foreach (var guid in testGuids)
                    {
                        // Tests that already ran stay committed when the loop breaks, because each
                        // test commits its own transaction.
                        if (progress.IsCanceled) break;
                        var test = GroupingFunctions.GetClashTests(testData).Keys.FirstOrDefault(t => t.Guid == guid);
                        if (test != null)
                        {
                            using (Transaction transaction =
                                Autodesk.Navisworks.Api.Application.MainDocument.BeginTransaction("Run clash test"))
                            {
                                testData.TestsRunTest(test);
                                transaction.Commit();
                            }
                        }
                        // done is raised even for skipped tests, so with four Guids the reports go
                        // 1/4 to 4/4.
                        progress.Report(++done, testGuids.Count, "Running tests");
                    }
                }

                // Grouping, zone assignment and assign rules each depend on their own checkbox,
                // except the rules, and all of them are skipped once the generation has changed.
                if (ProgressScope.CancellationGeneration == generation && cb_groupclashes.IsChecked == true)
                {
                    GroupClashesInterface.GroupClashes();
                }

                if (ProgressScope.CancellationGeneration == generation && cb_assignzones.IsChecked == true)
                {
                    ZonesLevels();
                }

                if (ProgressScope.CancellationGeneration == generation)
                {
                    ApplyAssignRulesAfterRun();
                }

                // The list is refreshed and history is recorded after a loop break as well. They
                // are skipped only when an OperationCanceledException unwinds the try.
                updateForm();
                RecordClashHistory();
            }
            catch (OperationCanceledException)
            {
                // User canceled — swallow, leave UI in last committed state.
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
            finally
            {
                // The finally block restores registration on every path, including the swallowed
                // cancellation.
                RegisterChanges();
                loadFunctions();
            }
        }

        /// <summary>
        /// After ViewSettingsUpdate, each of the two swatches is painted with its saved colour when
        /// that item's highlight setting is on, or with a fully transparent brush (alpha 0) when it
        /// is off. The view is then refreshed.
        /// </summary>
        private void btn_Item1_Click(object sender, RoutedEventArgs e)
        {
            unloadFunctions();
            UnRegisterChanges();
            try
            {
                ViewSettingsUpdate();
                // Color.FromRgb takes only the R, G and B parts of the saved colour, so the swatch
                // is always opaque.
                if (RenneMex.Properties.Settings.Default.Item1_Highlight)
                    btn_Item1_fill.Fill =
                        new SolidColorBrush(System.Windows.Media.Color.FromRgb(RenneMex.Properties.Settings.Default.Color1.R,
                            RenneMex.Properties.Settings.Default.Color1.G,
                            RenneMex.Properties.Settings.Default.Color1.B));
                else
                    btn_Item1_fill.Fill = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0, 0, 0, 0));

                if (RenneMex.Properties.Settings.Default.Item2_Highlight)
                    btn_Item2_fill.Fill =
                        new SolidColorBrush(System.Windows.Media.Color.FromRgb(RenneMex.Properties.Settings.Default.Color2.R,
                            RenneMex.Properties.Settings.Default.Color2.G,
                            RenneMex.Properties.Settings.Default.Color2.B));
                else
                    btn_Item2_fill.Fill = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0, 0, 0, 0));

                // highlightAll_rerun is set true before each updateView call in this file.
                highlightAll_rerun = true;
                updateView();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message.ToString());
                LogError(ex);
            }

            RegisterChanges();
            loadFunctions();
        }

        /// <summary>
        /// Same refresh as the swatch handler, but with no colour changes and with the flag set
        /// before ViewSettingsUpdate.
        /// </summary>
        private void btn_Transparent(object sender, RoutedEventArgs e)
        {
            unloadFunctions();
            UnRegisterChanges();
            try
            {
                highlightAll_rerun = true;
                ViewSettingsUpdate();
                updateView();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message.ToString());
                LogError(ex);
            }
            RegisterChanges();
            loadFunctions();
        }

        /// <summary>
        /// Both guards return before unloadFunctions, so calls made during initialisation or when
        /// StartFile fails leave registration untouched.
        /// </summary>
        private void btn_Dim_Checked(object sender, RoutedEventArgs e)
        {
            if (!StartFile()) return;
            if (_isInitializing) return;
            unloadFunctions();
            UnRegisterChanges();
            try
            {
                // Dim and Hide exclude each other: turning Dim on while Hide is on clears Hide
                // before the settings are read.
                highlightAll_rerun = true;
                // Make toggling dim clean, by turning off hide cleanly, in one action
                if (btn_Hide.IsChecked.Value)
                {
                    if (btn_Dim.IsChecked.Value)
                    {
                        btn_Hide.IsChecked = false;
                    }
                }
                ViewSettingsUpdate();
                updateView();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message.ToString());
                LogError(ex);
            }
            RegisterChanges();
            loadFunctions();
        }

        private void btn_Hide_Checked(object sender, RoutedEventArgs e)
        {
            if (!StartFile()) return;
            if (_isInitializing) return;
            unloadFunctions();
            UnRegisterChanges();
            try
            {
                // Mirror of the Dim handler: turning Hide on while Dim is on clears Dim.
                highlightAll_rerun = true;

                // Make toggling hide clean, by turning off dim cleanly, in one action
                if (btn_Dim.IsChecked.Value)
                {
                    if (btn_Hide.IsChecked.Value)
                    {
                        btn_Dim.IsChecked = false;
                    }
                }
                ViewSettingsUpdate();
                updateView();
            }
            catch (Exception ex)
            {
                LogError(ex);
                Console.WriteLine(ex.Message.ToString());
            }
            RegisterChanges();
            loadFunctions();
        }

        /// <summary>
        /// Only reapplies the pane view preferences and leaves registration untouched; errors are
        /// logged.
        /// </summary>
        private void cb_camDir_DropDownClosed(object sender, EventArgs e)
        {
            try { ApplyPaneViewPreferences(); }
            catch (Exception ex) { LogError(ex); }
        }

        private void cb_highlightclashes_Click(object sender, RoutedEventArgs e)
        {
            unloadFunctions();
            UnRegisterChanges();
            try
            {
                // The setting is saved at once, so the highlight choice persists before the view
                // is redrawn.
                RenneMex.Properties.Settings.Default.Clashes_Highlight = cb_highlightclashes.IsChecked.Value;
                RenneMex.Properties.Settings.Default.Save();
                highlightAll_rerun = true;
                HighlightAllClashes();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message.ToString());
                LogError(ex);
            }

            RegisterChanges();
            loadFunctions();
        }

        /// <summary>
        /// Fills hiddenElements only while it is null, so the search runs once until something else
        /// clears it.
        /// </summary>
        private void GetHiddenElements()
        {
            if (hiddenElements == null)
            {
                // Items in mInverted are unhidden first and the collection is emptied, so they are
                // not picked up as hidden by the search below. RefreshInverted tells later code to
                // rebuild that set.
                if (mInverted.Count > 0)
                {
                    Autodesk.Navisworks.Api.Application.MainDocument.Models.SetHidden(mInverted, false);
                    mInverted = new ModelItemCollection();
                    RefreshInverted = true;
                }

                // Searches every item and its descendants for the Item category Hidden property
                // equal to true.
                Search search = new Search();
                search.Selection.SelectAll();
                search.Locations = SearchLocations.DescendantsAndSelf;

                var condition = SearchCondition.HasPropertyByName(PropertyCategoryNames.Item, DataPropertyNames.ItemHidden).EqualValue(VariantData.FromBoolean(true));
                search.SearchConditions.Add(condition);
                hiddenElements = search.FindAll(Autodesk.Navisworks.Api.Application.MainDocument, false);
            }
        }

        /// <summary>
        /// Keeps clashView and resetView opposite. Reset mode stores ClashView 0 and restores the
        /// base appearance; otherwise it stores 2 and reapplies clash highlighting.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            clashView.IsChecked = !resetView.IsChecked;

            if ((bool)resetView.IsChecked)
            {
                RenneMex.Properties.Settings.Default.ClashView = 0;
                RenneMex.Properties.Settings.Default.Save();
                ResetView();
            }
            else
            {
                RenneMex.Properties.Settings.Default.ClashView = 2;
                RenneMex.Properties.Settings.Default.Save();
                ClashViewFunction();
            }
        }

        /// <summary>
        /// Acts only when ClashView is not 0 (reset). It stores 1, unhides mInverted and hides
        /// elements again through ClashViewService, clears temporary materials and rehighlights.
        /// appearanceClick makes the next Button_Click_1 return straight to clash view.
        /// </summary>
        private void Appearance_Click(object sender, RoutedEventArgs e)
        {
            unloadFunctions();
            UnRegisterChanges();
            try
            {
                if (RenneMex.Properties.Settings.Default.ClashView != 0)
                {
                    RenneMex.Properties.Settings.Default.ClashView = 1;
                    RenneMex.Properties.Settings.Default.Save();
                    
                    if (mInverted.Count > 0)
                    {
                        Autodesk.Navisworks.Api.Application.MainDocument.Models.SetHidden(mInverted, false);
                        ClashViewService.hideElements();
                    }
                    Autodesk.Navisworks.Api.Application.MainDocument.Models.ResetAllTemporaryMaterials();

                    RefreshInverted = true;
                    HighlightAllClashes();
                    highlightAll_rerun = true;
                    appearanceClick = true;
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
            }

            RegisterChanges();
            loadFunctions();
        }

        /// <summary>
        /// After an Appearance_Click it forces clash view (2) and checks clashView. Otherwise
        /// resetView is set to the opposite of clashView and the mode is chosen as in Button_Click.
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            if (appearanceClick)
            {
                RenneMex.Properties.Settings.Default.ClashView = 2;
                RenneMex.Properties.Settings.Default.Save();
                ClashViewFunction();
                appearanceClick = false;
                clashView.IsChecked = true;
                resetView.IsChecked = false;
            }
            else
            {
                resetView.IsChecked = !clashView.IsChecked;
                if ((bool)resetView.IsChecked)
                {
                    RenneMex.Properties.Settings.Default.ClashView = 0;
                    RenneMex.Properties.Settings.Default.Save();
                    ResetView();
                }
                else
                {
                    RenneMex.Properties.Settings.Default.ClashView = 2;
                    RenneMex.Properties.Settings.Default.Save();
                    ClashViewFunction();
                }
            }
        }

        /// <summary>
        /// Rehighlights all clashes while _suppressReviewViewChanges is true. The previous value is
        /// restored in the finally block, not set to false, so a caller that had already set it
        /// keeps its setting.
        /// </summary>
        private void ClashViewFunction()
        {
            unloadFunctions();
            UnRegisterChanges();
            bool prevSuppress = _suppressReviewViewChanges;
            _suppressReviewViewChanges = true;
            try
            {
                HighlightAllClashes();
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
            finally
            {
                _suppressReviewViewChanges = prevSuppress;
            }
            RegisterChanges();
            loadFunctions();
        }

        /// <summary>
        /// Restores the model's base appearance through ClashViewService, with registration
        /// suspended.
        /// </summary>
        private void ResetView()
        {
            unloadFunctions();
            UnRegisterChanges();
            try
            {
                RenneMex.Clash_Detection.Support_Classes.ClashViewService.RestoreBaseAppearance();
            }
            catch (Exception ex)
            {
                LogError(ex);
            }

            RegisterChanges();
            loadFunctions();
        }

        /// <summary>
        /// Selecting the results tab always switches to clash view (2), syncs both toggles,
        /// rebuilds the list and selects the first row if there is one, then highlights.
        /// </summary>
        private void ResultTab_Selected(object sender, RoutedEventArgs e)
        {
            unloadFunctions();
            UnRegisterChanges();
            try
            {
                RenneMex.Properties.Settings.Default.ClashView = 2;
                RenneMex.Properties.Settings.Default.Save();

                resetView.IsChecked = false;
                clashView.IsChecked = true;

                updateForm();

                if (clashListView.Items.Count > 0)
                {
                    clashListView.SelectedIndex = 0;
                }
                HighlightAllClashes();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message.ToString());
                LogError(ex);
            }

            RegisterChanges();
            loadFunctions();
        }

        /// <summary>
        /// Appends a new hard clash test named "New Test" to the tests root, with zero tolerance
        /// and self-intersection off for both selections.
        /// </summary>
        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            unloadFunctions();
            UnRegisterChanges();

            var transaction =
                Autodesk.Navisworks.Api.Application.MainDocument.BeginTransaction("Add Clash Test");
            try
            {
                DocumentClash clash = Autodesk.Navisworks.Api.Application.MainDocument.GetClash();
                DocumentClashTests testData = clash.TestsData;

                ClashTest test = new Autodesk.Navisworks.Api.Clash.ClashTest();
                test.Guid = Guid.NewGuid();
                test.CustomTestName = "New Test";
                test.DisplayName = "New Test";
                test.TestType = Autodesk.Navisworks.Api.Clash.ClashTestType.Hard;
                test.Tolerance = 0;
                test.SelectionA.SelfIntersect = false;
                test.SelectionB.SelfIntersect = false;
                testData.TestsAddCopy(testData.Value.TestsRoot, (Autodesk.Navisworks.Api.SavedItem)test);

                // updateForm runs while the transaction is still open, before Commit, in this
                // handler and in the three that follow.
                updateForm();

                transaction.Commit();
            }
            catch (Exception ex)
            {
                transaction.Dispose();
                LogError(ex);
            }
            finally
            {
                transaction?.Dispose();
                transaction = null;
            }

            RegisterChanges();
            loadFunctions();
        }

        /// <summary>
        /// Clears the results of every test but keeps the tests and their settings.
        /// </summary>
        private void Button_Click_3(object sender, RoutedEventArgs e)
        {
            unloadFunctions();
            UnRegisterChanges();

            var transaction =
                Autodesk.Navisworks.Api.Application.MainDocument.BeginTransaction("Reset Clash Tests");
            try
            {
                DocumentClash clash = Autodesk.Navisworks.Api.Application.MainDocument.GetClash();
                DocumentClashTests testData = clash.TestsData;
                var DDD = GroupingFunctions.GetClashTests(testData);

                foreach (var item in DDD.Keys)
                {
                    testData.TestsClearResults(item);
                }

                updateForm();

                transaction.Commit();
            }
            catch (Exception ex)
            {
                transaction.Dispose();
                LogError(ex);
            }
            finally
            {
                transaction?.Dispose();
                transaction = null;
            }

            RegisterChanges();
            loadFunctions();
        }

        /// <summary>
        /// Compacts all tests through the API in one transaction.
        /// </summary>
        private void Button_Click_4(object sender, RoutedEventArgs e)
        {
            unloadFunctions();
            UnRegisterChanges();

            var transaction =
                Autodesk.Navisworks.Api.Application.MainDocument.BeginTransaction("Compact Clash Tests");
            try
            {
                DocumentClash clash = Autodesk.Navisworks.Api.Application.MainDocument.GetClash();
                DocumentClashTests testData = clash.TestsData;
                testData.TestsCompactAllTests();

                updateForm();

                transaction.Commit();
            }
            catch (Exception ex)
            {
                transaction.Dispose();
                LogError(ex);
            }
            finally
            {
                transaction?.Dispose();
                transaction = null;
            }

            RegisterChanges();
            loadFunctions();
        }

        /// <summary>
        /// Removes every clash test, and clears the selections in the A and B selection trees.
        /// </summary>
        private void Button_Click_5(object sender, RoutedEventArgs e)
        {
            unloadFunctions();
            UnRegisterChanges();

            var transaction =
                Autodesk.Navisworks.Api.Application.MainDocument.BeginTransaction("Delete Clash Tests");
            try
            {
                DocumentClash clash = Autodesk.Navisworks.Api.Application.MainDocument.GetClash();
                DocumentClashTests testData = clash.TestsData;

                testData.TestsClear();

                updateForm();

                tl_SelectionA.SelectedItems.Clear();
                tl_SelectionB.SelectedItems.Clear();

                transaction.Commit();
            }
            catch (Exception ex)
            {
                transaction.Dispose();
                LogError(ex);
            }
            finally
            {
                transaction?.Dispose();
                transaction = null;
            }

            RegisterChanges();
            loadFunctions();
        }

        /// <summary>
        /// Inserts a new empty "Group[n]" at the selected row's position in the selected test, or
        /// at 0 with no selection. It is numbered the same way as btn_GroupSelectedClashes_Click.
        /// </summary>
        private void Button_Click_6(object sender, RoutedEventArgs e)
        {
            if (CB_GroupClashesBy.SelectedIndex == 1) //prevent error crash- causes by pressing plus when in treemode
                return;

            unloadFunctions();
            UnRegisterChanges();

            var currentindex = clashListView.SelectedIndex;
            var transaction =
                Autodesk.Navisworks.Api.Application.MainDocument.BeginTransaction("New Clash Group");

            try
            {
                if (currentindex == -1)
                {
                    currentindex = 0;
                }
                DocumentClash clash = Autodesk.Navisworks.Api.Application.MainDocument.GetClash();
                DocumentClashTests testData = clash.TestsData;
                var DDD = GroupingFunctions.GetClashTests(testData);

                Autodesk.Navisworks.Api.Clash.ClashTest myTest = DDD.Keys
                    .Where(x => x.Guid == ((ClashTestItem)testlistview.SelectedItem).Guid).FirstOrDefault();

                //get next group number
                int maxGroupNumber = 0;

                foreach (var child in myTest.Children)
                {
                    var match = GroupNumberRegex.Match(child.DisplayName);
                    if (match.Success)
                    {
                        int num = int.Parse(match.Groups[1].Value);
                        if (num > maxGroupNumber)
                            maxGroupNumber = num;
                    }
                }
                //now create group with that limit
                maxGroupNumber += 1;

                Autodesk.Navisworks.Api.Clash.ClashResultGroup group = new Autodesk.Navisworks.Api.Clash.ClashResultGroup();
                group.DisplayName = "Group[" + maxGroupNumber.ToString() + "]";
                group.Guid = Guid.NewGuid();
                testData.TestsInsertCopy(myTest, currentindex, (Autodesk.Navisworks.Api.SavedItem)group);

                updateForm();

                transaction.Commit();
            }
            catch (Exception ex)
            {
                transaction.Dispose();
                LogError(ex);
            }
            finally
            {
                transaction?.Dispose();
                transaction = null;
            }

            RegisterChanges();
            loadFunctions();

            // The list is reselected at currentindex and scrolled into view after registration is
            // restored, outside the transaction.
            clashListView.SelectedIndex = currentindex;
            clashListView.ScrollIntoView(clashListView.SelectedItem);
        }
    }
}
