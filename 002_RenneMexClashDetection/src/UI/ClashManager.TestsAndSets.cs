/*
 * Handlers for a clash-manager panel that rename clash results, change a test's type, composite
 * merging or Selection A, run a test, and convert the units of typed lengths. Most handlers return
 * at once while CB_GroupClashesBy is at index 1. They detach listeners with UnRegisterChanges and
 * unloadFunctions, then edit the Navisworks document inside a transaction and reattach with
 * RegisterChanges and loadFunctions. A test is changed by finding it by the Guid of testlistview's
 * selected item, editing a CreateCopy of it, and writing the copy back with TestsEditTestFromCopy
 * before updateForm and Commit. The unit handlers keep the current display unit in fields so each
 * change converts from the unit the text is already in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using Autodesk.Navisworks.Api.Interop.ComApi;
using Autodesk.Navisworks.Api.ComApi;
using Aga.Controls.Tree;
using System.Security.Cryptography;
using System.Net.Http;
using Newtonsoft.Json;
using Microsoft.Win32;
using System.Windows.Input;
using System.Windows.Threading;
using RenneMex.Clash_Detection.Function_Classes;
using RenneMex.Clash_Detection.Support_Classes;
using SELTELOR.Licensing;

namespace RenneMex.Clash_Detection.UI
{
    /// <summary>
    /// Interaction logic for ClashManager.xaml
    /// </summary>
    public partial class ClashManager : UserControl
    {
        #region [ Test & Sets ]
        /// <summary>
        /// Ends an inline rename when the pointer leaves the box and stores its text as the display
        /// name of the clash result or group behind it. A result that sits inside a group is
        /// handled by swapping in a renamed copy. At the end the handler removes itself, so it runs
        /// once per edit.
        /// </summary>
        private void TextBox_MouseLeave1(object sender, MouseEventArgs e)
        {
            if (CB_GroupClashesBy.SelectedIndex == 1)
            {
                return;
            }

            if (sender is TextBox textBox)
            {
                // Listeners and the list's key handler are detached so document changes raised by
                // the rename don't trigger them mid-edit; all three are reattached at the end of
                // the method.
                UnRegisterChanges();
                unloadFunctions();
                clashListView.PreviewKeyDown -= clashListView_PreviewKeyDown_1;

                if (textBox.DataContext is ClashItem clashItem)
                {
                    Autodesk.Navisworks.Api.Transaction doc = Autodesk.Navisworks.Api.Application.MainDocument.BeginTransaction("Update Clash");

                    try
                    {
                        DocumentClash Clah = Autodesk.Navisworks.Api.Clash.DocumentExtensions.GetClash(Autodesk.Navisworks.Api.Application.MainDocument);
                        DocumentClashTests test = Clah.TestsData;

                        Autodesk.Navisworks.Api.Clash.ClashTest clashtest = clashItem.ClashTest;

                        // Only the test's direct children are searched, so a result nested inside
                        // a group gives null here and is handled by the branch below.
                        SavedItem savedItem = clashtest.Children.Where(x => x.Guid == clashItem.Guid).FirstOrDefault();
                        Guid selectGuid = Guid.Empty;
                        bool expand = false;

                        if (savedItem is ClashResult clashResult)
                        {
                            test.TestsEditDisplayName(clashResult, textBox.Text);
                            selectGuid = clashResult.Guid;
                        }

                        if (savedItem is ClashResultGroup clashGroup)
                        {
                            test.TestsEditDisplayName(clashGroup, textBox.Text);
                            selectGuid = clashGroup.Guid;
                        }

                        // Nested case: the parent group is found among the test's children by the
                        // result's Parent Guid. The group becomes the node to select, and expand
                        // is set so the renamed result is visible after the refresh.
                        if (savedItem == null)
                        {
                            SavedItem parentItem = clashtest.Children.Where(x => x.Guid == clashItem.ClashResult.Parent.Guid).FirstOrDefault();
                            selectGuid = parentItem.Guid;
                            expand = true;

                            if (parentItem is ClashResultGroup parentGroup)
                            {
                                // A copy of the nested result is renamed and put back at the same
                                // position with TestsReplaceWithCopy. For example, the group's
                                // third child gives index 2, so the copy replaces that child and
                                // the order of the group is kept.
                                savedItem = parentGroup.Children.Where(x => x.Guid == clashItem.Guid).FirstOrDefault().CreateCopy();
                                int index = parentGroup.Children.IndexOf(parentGroup.Children.Where(x => x.Guid == clashItem.Guid).FirstOrDefault());

                                if (savedItem is ClashResult renamedCopy)
                                {
                                    renamedCopy.DisplayName = textBox.Text;
                                    test.TestsReplaceWithCopy(parentGroup, index, renamedCopy);
                                }
                            }
                        }

                        // Returns the box to its read-only look; alpha 0 makes the background
                        // fully transparent.
                        textBox.IsReadOnly = true;
                        textBox.Focusable = false;
                        textBox.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0, 255, 255, 255));
                        updateForm();

                        // The node is searched for by Guid after updateForm rather than kept from
                        // before it. The Guid is the result's own one, or the parent group's in
                        // the nested case.
                        TreeNode node = FindClashNode(selectGuid);
                        if (node != null)
                        {
                            if (expand)
                            {
                                node.IsExpanded = true;
                            }
                            clashListView.SelectedItems.Add(node);
                        }

                        doc.Commit();
                        // The linked issue is renamed only after the commit, using the test Guid
                        // and the item Guid. If an exception is thrown earlier, this call is
                        // skipped.
                        RenameLinkedIssueAsync(clashItem.ClashTest.Guid, clashItem.Guid, textBox.Text);
                    }
                    catch (Exception ex)
                    {
                        LogError(ex);
                        doc.Dispose();
                    }
                    finally
                    {
                        doc?.Dispose();
                    }
                }

                // Detaching both handlers means a later mouse leave or key press on this box does
                // not apply the rename a second time.
                textBox.KeyDown -= TextBox_KeyDown1;
                textBox.MouseLeave -= TextBox_MouseLeave1;
                clashListView.PreviewKeyDown += clashListView_PreviewKeyDown_1;
                RegisterChanges();
                loadFunctions();
            }
        }

        /// <summary>
        /// Switches the Selection A tree between model items (index 0) and search sets (any other
        /// index). The chosen tree's selection flags are cleared, the tree is rebound, and
        /// populateClash is called with the selected test.
        /// </summary>
        private void cb_SelectionA_DropDownClosed(object sender, EventArgs e)
        {
            if (CB_GroupClashesBy.SelectedIndex == 1)
            {
                return;
            }

            UnRegisterChanges();
            unloadFunctions();

            try
            {
                if (cb_SelectionA.SelectedIndex == 0)
                {
                    ModelSelectNone(Model_Items);
                    tl_SelectionA.DataContext = Model_Items;
                    // The test is matched by the Guid of testlistview's selected item among the
                    // keys returned by GetClashTests.
                    var clashtest = GroupingFunctions.GetClashTests(Autodesk.Navisworks.Api.Clash.DocumentExtensions.GetClash(Autodesk.Navisworks.Api.Application.MainDocument).TestsData).Keys.Where(x => x.Guid == (testlistview.SelectedItem as RenneMex.Clash_Detection.Support_Classes.ClashTestItem).Guid).FirstOrDefault();
                    populateClash(clashtest);
                }
                else
                {
                    SearchSelectNone(Search_Sets);
                    tl_SelectionA.DataContext = Search_Sets;
                    var clashtest = GroupingFunctions.GetClashTests(Autodesk.Navisworks.Api.Clash.DocumentExtensions.GetClash(Autodesk.Navisworks.Api.Application.MainDocument).TestsData).Keys.Where(x => x.Guid == (testlistview.SelectedItem as RenneMex.Clash_Detection.Support_Classes.ClashTestItem).Guid).FirstOrDefault();
                    populateClash(clashtest);
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
                Console.WriteLine(ex.ToString());
            }

            RegisterChanges();
            loadFunctions();
        }

        // helper to recursively unselect all
        private void ModelSelectNone(SelectionModelItem model)
        {
            model.IsSelected = false;

            if (model.Children.Count > 0)
            {
                foreach (var child in model.Children)
                {
                    ModelSelectNone(child);
                }
            }
        }

        // helper to recursively unselect all search sets
        private void SearchSelectNone(SelectionItem search)
        {
            search.IsSelected = false;

            if (search.Children.Count > 0)
            {
                foreach (var child in search.Children)
                {
                    SearchSelectNone(child);
                }
            }
        }

        /// <summary>
        /// Same steps as the Selection A handler, but for side B with Model_ItemsB and
        /// Search_SetsB.
        /// </summary>
        private void cb_SelectionB_DropDownClosed(object sender, EventArgs e)
        {
            if (CB_GroupClashesBy.SelectedIndex == 1)
            {
                return;
            }

            UnRegisterChanges();
            unloadFunctions();

            try
            {
                if (cb_SelectionB.SelectedIndex == 0)
                {
                    ModelSelectNone(Model_ItemsB);
                    tl_SelectionB.DataContext = Model_ItemsB;
                    var clashtest = GroupingFunctions.GetClashTests(Autodesk.Navisworks.Api.Clash.DocumentExtensions.GetClash(Autodesk.Navisworks.Api.Application.MainDocument).TestsData).Keys.Where(x => x.Guid == (testlistview.SelectedItem as RenneMex.Clash_Detection.Support_Classes.ClashTestItem).Guid).FirstOrDefault();
                    populateClash(clashtest);

                }
                else
                {

                    SearchSelectNone(Search_SetsB);
                    tl_SelectionB.DataContext = Search_SetsB;
                    var clashtest = GroupingFunctions.GetClashTests(Autodesk.Navisworks.Api.Clash.DocumentExtensions.GetClash(Autodesk.Navisworks.Api.Application.MainDocument).TestsData).Keys.Where(x => x.Guid == (testlistview.SelectedItem as RenneMex.Clash_Detection.Support_Classes.ClashTestItem).Guid).FirstOrDefault();
                    populateClash(clashtest);
                }
            }

            catch (Exception ex)
            {
                LogError(ex);
                Console.WriteLine(ex.ToString());
            }
            RegisterChanges();
            loadFunctions();
        }

        /// <summary>
        /// Sets the selected test's type from the combo: index 0 is Hard, 1 is Clearance, 2 is
        /// Duplicate and 3 is HardConservative. Any other index leaves the copy's type unchanged,
        /// and nothing happens when no test is selected (SelectedIndex -1).
        /// </summary>
        private void cb_TestType_DropDownClosed(object sender, EventArgs e)
        {
            if (CB_GroupClashesBy.SelectedIndex == 1)
            {
                return;
            }

            if (testlistview.SelectedIndex != -1)
            {

                UnRegisterChanges();
                unloadFunctions();

                Autodesk.Navisworks.Api.Transaction doc = Autodesk.Navisworks.Api.Application.MainDocument.BeginTransaction("Update ClashTest");

                try
                {
                    DocumentClash Clah = Autodesk.Navisworks.Api.Clash.DocumentExtensions.GetClash(Autodesk.Navisworks.Api.Application.MainDocument);
                    DocumentClashTests test = Clah.TestsData;

                    // Iterating Clash Tests
                    Dictionary<Autodesk.Navisworks.Api.Clash.ClashTest, Autodesk.Navisworks.Api.GroupItem> clashTests = GroupingFunctions.GetClashTests(test);

                    var clashtest = clashTests.Keys.Where(x => x.Guid == (testlistview.SelectedItem as RenneMex.Clash_Detection.Support_Classes.ClashTestItem).Guid).FirstOrDefault();

                    // The stored test is not changed directly. The copy is modified and then
                    // applied to the stored test by TestsEditTestFromCopy.
                    var newclashtest = (Autodesk.Navisworks.Api.Clash.ClashTest)clashtest.CreateCopy();

                    switch (cb_TestType.SelectedIndex)
                    {
                        case 0:
                            newclashtest.TestType = Autodesk.Navisworks.Api.Clash.ClashTestType.Hard;
                            break;
                        case 1:
                            newclashtest.TestType = Autodesk.Navisworks.Api.Clash.ClashTestType.Clearance;
                            break;
                        case 2:
                            newclashtest.TestType = Autodesk.Navisworks.Api.Clash.ClashTestType.Duplicate;
                            break;
                        case 3:
                            newclashtest.TestType = Autodesk.Navisworks.Api.Clash.ClashTestType.HardConservative;
                            break;
                    }

                    test.TestsEditTestFromCopy(clashtest, newclashtest);
                    updateForm();

                    doc.Commit();

                }
                catch (Exception ex)
                {
                    LogError(ex);
                    doc.Dispose();
                }
                finally
                {
                    doc?.Dispose();
                }

                RegisterChanges();
                loadFunctions();
            }
        }

        private void tb_tolerance_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        /// <summary>
        /// Converts the typed tolerance from the unit it was entered in to the newly picked unit. A
        /// value that does not parse or is negative, such as "-1", puts the combo back to the old
        /// unit and leaves the text as it is.
        /// </summary>
        private void cb_TestUnit_DropDownClosed(object sender, EventArgs e)
        {
            var confirmed = cb_TestUnit.SelectedItem as string;
            // Null means nothing is picked. Picking the same unit again needs no conversion.
            if (confirmed == null || confirmed == _toleranceDisplayUnit)
            {
                return;
            }

            double typed;
            if (!LengthUnits.TryParse(tb_tolerance.Text, out typed) || typed < 0)
            {
                // The combo is reverted so that the unit shown still matches the number in the
                // box.
                cb_TestUnit.SelectedItem = _toleranceDisplayUnit;
                MessageBox.Show("Enter a finite, non-negative tolerance before changing units.");
                return;
            }

            if (LengthUnits.TryParse(tb_tolerance.Text, out typed) && typed >= 0)
            {
                tb_tolerance.Text = LengthUnits.Format(LengthUnits.Convert(typed, _toleranceDisplayUnit, confirmed));
            }
            // This field records the unit the tolerance text is now in; the next change converts
            // from it.
            _toleranceDisplayUnit = confirmed;
        }

        /// <summary>
        /// Converts the top, bottom and focus-padding values together to the newly picked unit,
        /// then saves the view preferences and settings. All three must parse; if any one fails,
        /// the combo reverts and none of the values change.
        /// </summary>
        private void SectionUnits_DropDownClosed(object sender, EventArgs e)
        {
            // Set while texts and preferences are being written, so that events raised during that
            // work return here instead of converting again.
            if (_populatingViewPreferences)
            {
                return;
            }

            var confirmed = cb_Units.SelectedItem as string;
            if (confirmed == null || confirmed == _sectionDisplayUnit)
            {
                return;
            }

            double top, bottom, focusPadding;
            if (!LengthUnits.TryParse(tb_Top.Text, out top) ||
                !LengthUnits.TryParse(tb_Bottom.Text, out bottom) ||
                !LengthUnits.TryParse(tb_FocusPadding.Text, out focusPadding))
            {
                // Reverting the combo raises SelectionChanged. That call finds the selection equal
                // to _sectionDisplayUnit and returns at the check above.
                cb_Units.SelectedItem = _sectionDisplayUnit;
                MessageBox.Show("Enter finite numbers for both section offsets before changing units.");
                return;
            }

            // The flag is cleared in finally so a failing save cannot leave this handler blocked
            // for later changes.
            _populatingViewPreferences = true;
            try
            {
                tb_Top.Text = LengthUnits.Format(LengthUnits.Convert(top, _sectionDisplayUnit, confirmed));
                tb_Bottom.Text = LengthUnits.Format(LengthUnits.Convert(bottom, _sectionDisplayUnit, confirmed));
                tb_FocusPadding.Text = LengthUnits.Format(LengthUnits.Convert(focusPadding, _sectionDisplayUnit, confirmed));
                _sectionDisplayUnit = confirmed;
                SaveViewInputPreferences();
                RenneMex.Properties.Settings.Default.Save();
            }
            finally
            {
                _populatingViewPreferences = false;
            }
        }

        /// <summary>
        /// Routes to the same logic. After the first call sets _sectionDisplayUnit, the matching
        /// DropDownClosed call sees the same unit and returns, so each change is converted once.
        /// </summary>
        private void SectionUnits_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SectionUnits_DropDownClosed(sender, e);
        }

        /// <summary>
        /// Copies the checkbox state into the selected test's MergeComposites. It runs only when
        /// StartFile() is true and _isInitializing is false, so setting the box while the panel
        /// loads does not write to the document.
        /// </summary>
        private void cb_CompositeObject_Checked(object sender, RoutedEventArgs e)
        {
            if (CB_GroupClashesBy.SelectedIndex == 1)
            {
                return;
            }

            if (StartFile() && !_isInitializing)
            {
                if (testlistview.SelectedIndex != -1)
                {

                    UnRegisterChanges();
                    unloadFunctions();

                    Autodesk.Navisworks.Api.Transaction doc = Autodesk.Navisworks.Api.Application.MainDocument.BeginTransaction("Update ClashTest");

                    try
                    {
                        DocumentClash Clah = Autodesk.Navisworks.Api.Clash.DocumentExtensions.GetClash(Autodesk.Navisworks.Api.Application.MainDocument);
                        DocumentClashTests test = Clah.TestsData;

                        // Iterating Clash Tests
                        Dictionary<Autodesk.Navisworks.Api.Clash.ClashTest, Autodesk.Navisworks.Api.GroupItem> clashTests = GroupingFunctions.GetClashTests(test);

                        var clashtest = clashTests.Keys.Where(x => x.Guid == (testlistview.SelectedItem as RenneMex.Clash_Detection.Support_Classes.ClashTestItem).Guid).FirstOrDefault();

                        var newclashtest = (Autodesk.Navisworks.Api.Clash.ClashTest)clashtest.CreateCopy();

                        newclashtest.MergeComposites = cb_CompositeObject.IsChecked.Value;

                        test.TestsEditTestFromCopy(clashtest, newclashtest);
                        updateForm();
                        
                        doc.Commit();
                    }
                    catch (Exception ex)
                    {
                        LogError(ex);
                        doc.Dispose();
                    }
                    finally
                    {
                        doc?.Dispose();
                    }

                    RegisterChanges();
                    loadFunctions();

                }
            }
        }
        #endregion [ Test & Sets ]

        #region [ Buttons ]

        /// <summary>
        /// Runs the selected test, then optionally groups clashes and assigns zones according to
        /// the two checkboxes. All of this happens in one transaction, and updateForm runs before
        /// the commit.
        /// </summary>
        private void Button_Click_10(object sender, RoutedEventArgs e)
        {
            if (CB_GroupClashesBy.SelectedIndex == 1)
            {
                return;
            }

            UnRegisterChanges();
            unloadFunctions();

            Autodesk.Navisworks.Api.Transaction doc = Autodesk.Navisworks.Api.Application.MainDocument.BeginTransaction("Run ClashTest");

            try
            {
                DocumentClash Clah = Autodesk.Navisworks.Api.Clash.DocumentExtensions.GetClash(Autodesk.Navisworks.Api.Application.MainDocument);
                DocumentClashTests test = Clah.TestsData;

                // Iterating Clash Tests
                Dictionary<ClashTest, Autodesk.Navisworks.Api.GroupItem> clashTests = GroupingFunctions.GetClashTests(test);

                var clashtest = clashTests.Keys.Where(x => x.Guid == (testlistview.SelectedItem as RenneMex.Clash_Detection.Support_Classes.ClashTestItem).Guid).FirstOrDefault();

                test.TestsRunTest(clashtest);

                if (cb_groupclashes.IsChecked.Value)
                {
                    GroupClashesInterface.GroupClashes();
                }

                if (cb_assignzones.IsChecked.Value)
                {
                    ZonesLevels();
                }

                updateForm();
                doc.Commit();
            }
            catch (Exception ex)
            {
                LogError(ex);
                doc.Dispose();
            }
            finally
            {
                doc?.Dispose();
            }

            RegisterChanges();
            loadFunctions();
        }

        /// <summary>
        /// Writes the items picked in the Selection A tree into the selected test's Selection A. It
        /// needs a selected test and at least one picked item; otherwise it only detaches and
        /// reattaches the listeners.
        /// </summary>
        private void tl_SelectionA_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (CB_GroupClashesBy.SelectedIndex == 1)
            {
                return;
            }

            UnRegisterChanges();
            unloadFunctions();

            if (sender is MultiSelectTreeView multiSelectTreeView && testlistview.SelectedIndex != -1 && multiSelectTreeView.SelectedItems.Count > 0)
            {
                Autodesk.Navisworks.Api.Transaction doc = Autodesk.Navisworks.Api.Application.MainDocument.BeginTransaction("Update ClashTest");

                try
                {
                    DocumentClash Clah = Autodesk.Navisworks.Api.Clash.DocumentExtensions.GetClash(Autodesk.Navisworks.Api.Application.MainDocument);
                    DocumentClashTests test = Clah.TestsData;

                    // Iterating Clash Tests
                    Dictionary<ClashTest, Autodesk.Navisworks.Api.GroupItem> clashTests = GroupingFunctions.GetClashTests(test);

                    var clashtest = clashTests.Keys.Where(x => x.Guid == (testlistview.SelectedItem as RenneMex.Clash_Detection.Support_Classes.ClashTestItem).Guid).FirstOrDefault();

                    var newclashtest = (Autodesk.Navisworks.Api.Clash.ClashTest)clashtest.CreateCopy();

                    // Model items and search sets are gathered apart; when both kinds are picked
                    // the sets are resolved to their model items and merged with the picked items.
                    var sib = new ModelItemCollection();
                    var sis = new SelectionSourceCollection();
                    foreach (var item in multiSelectTreeView.SelectedItems)
                    {
                        if (item is SelectionModelItem modelitem)
                        {
                            sib.Add(modelitem.Model);
                        }

                        // Only search items that hold a Set are added. Picks of other types are
                        // ignored.
                        if (item is SelectionItem searchitem && searchitem.Set != null)
                        {
                            sis.Add(Autodesk.Navisworks.Api.Application.MainDocument.SelectionSets.CreateSelectionSource(searchitem.Set));
                        }
                    }

                    // Picked sets alone stay in the selection as set sources. Example: with two
                    // sets and one model item picked, sib ends up holding that item plus every
                    // item the two sets resolve to, and this plain item list replaces the set
                    // sources.
                    if (sis.Count > 0)
                    {
                        newclashtest.SelectionA.Selection.CopyFrom(sis);
                    }
                    if (sib.Count > 0)
                    {
                        if (sis.Count > 0) sib.AddRange(newclashtest.SelectionA.Selection.GetSelectedItems(Autodesk.Navisworks.Api.Application.MainDocument));
                        newclashtest.SelectionA.Selection.CopyFrom(sib);
                    }

                    // Marks the test Old, the Navisworks status for a test whose results no longer
                    // reflect its current setup.
                    newclashtest.Status = ClashTestStatus.Old;

                    test.TestsEditTestFromCopy(clashtest, newclashtest);
                    updateForm();

                    // The test is fetched again by Guid after the edit, rather than reusing
                    // clashtest, and that fresh instance is passed to populateClash.
                    var rettest = GroupingFunctions.GetClashTests(Autodesk.Navisworks.Api.Clash.DocumentExtensions.GetClash(Autodesk.Navisworks.Api.Application.MainDocument).TestsData).Keys.Where(x => x.Guid == (testlistview.SelectedItem as RenneMex.Clash_Detection.Support_Classes.ClashTestItem).Guid).FirstOrDefault();
                    populateClash(rettest);
                    doc.Commit();

                }
                catch (Exception ex)
                {
                    LogError(ex);
                    doc.Dispose();
                }
                finally
                {
                    doc?.Dispose();
                }
            }

            RegisterChanges();
            loadFunctions();
        }

    }
    #endregion [ Buttons ]
}
