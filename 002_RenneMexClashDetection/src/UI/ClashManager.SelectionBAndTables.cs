/*
 * Edits the clash test selected in testlistview and refreshes the supporting data this control
 * reads from the clash database. Each edit finds the live test by the Guid of the selected
 * ClashTestItem, changes a CreateCopy of it, and writes it back with TestsEditTestFromCopy. The
 * edits cover Selection B's items or sets, the primitive types of both sides and
 * self-intersection. Each UI handler runs its work between UnRegisterChanges/unloadFunctions and
 * RegisterChanges/loadFunctions, and most handlers do nothing while CB_GroupClashesBy is at index
 * 1. The Query methods reload dashboards, assignees, levels and clash zones into fields, and clash
 * zones whose clash no longer exists in the document are removed from memory and from the
 * database.
 */
#pragma warning disable IDE0060

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using Autodesk.Navisworks.Api.DocumentParts;
using Color = System.Windows.Media.Color;
using Control = System.Windows.Controls.Control;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using ListView = Aga.Controls.Tree.TreeList;
using MessageBox = System.Windows.MessageBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Point = System.Windows.Point;
using UserControl = System.Windows.Controls.UserControl;
using ComboBox = System.Windows.Controls.ComboBox;
using CheckBox = System.Windows.Controls.CheckBox;
using Button = System.Windows.Controls.Button;
using RenneMex.Clash_Detection.Function_Classes;
using RenneMex.Clash_Detection.Support_Classes;
using MessageBoxButton = System.Windows.MessageBoxButton;
using System.Resources;
using System.Windows.Input;

namespace RenneMex.Clash_Detection.UI
{
    /// <summary>
    ///     Interaction logic for ClashManager.xaml
    /// </summary>
    public partial class ClashManager : UserControl
    {
        /// <summary>
        /// Replaces Selection B of the selected test with what is picked in the selection tree,
        /// whether model items, selection sets or both, when the mouse is released over the tree.
        /// </summary>
        private void tl_SelectionB_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (CB_GroupClashesBy.SelectedIndex == 1)
                return;
            // Handlers are unhooked so that the programmatic refreshes in updateForm and
            // populateClash do not fire change events again. They are re-hooked at the end on
            // every path, including when no edit is made.
            UnRegisterChanges();
            unloadFunctions();
            // The edit runs only when the sender is a MultiSelectTreeView, a test is selected and
            // at least one tree item is selected. Otherwise only the unhook and re-hook pair runs.
            if (sender is MultiSelectTreeView selectionTree)
                if (testlistview.SelectedIndex != -1 && selectionTree.SelectedItems.Count > 0)
                {
                    var doc = Autodesk.Navisworks.Api.Application.MainDocument;
                    // The edit, the form refresh and the re-population all happen inside this one
                    // "Update ClashTest" transaction, and Commit is reached only if none of them
                    // throws.
                    var transaction = doc.BeginTransaction("Update ClashTest");
                    try
                    {
                        var docClash = DocumentExtensions.GetClash(doc);
                        var clashes = docClash.TestsData;
                        // The test is matched by Guid. If no key matches, FirstOrDefault gives
                        // null, CreateCopy throws, and the catch logs the error without
                        // committing.
                        var clashTestsDict = GroupingFunctions.GetClashTests(clashes);
                        var selectedclashtest = clashTestsDict.Keys
                            .Where(x => x.Guid == (testlistview.SelectedItem as ClashTestItem).Guid).FirstOrDefault();
                        // The change is made on a copy, and TestsEditTestFromCopy then writes that
                        // copy over the original test in the document.
                        var _clashTest = (ClashTest)selectedclashtest.CreateCopy();
                        var sel = new ModelItemCollection();
                        var set = new SelectionSourceCollection();
                        // A SelectionModelItem adds its Model to the explicit item list. A
                        // SelectionItem adds a selection source only when its Set is not null, so
                        // a set-less SelectionItem adds nothing.
                        foreach (var item in selectionTree.SelectedItems)
                        {
                            if (item is SelectionModelItem mi) sel.Add(mi.Model);

                            if (item is SelectionItem si)
                                if (si.Set != null)
                                    set.Add(doc.SelectionSets.CreateSelectionSource(si.Set));
                        }

                        // When both kinds are selected, the sets are resolved to their model items
                        // and merged with the picked items.
                        if (set.Count > 0) _clashTest.SelectionB.Selection.CopyFrom(set);
                        if (sel.Count > 0)
                        {
                            // After CopyFrom(set), GetSelectedItems resolves the sets to their
                            // model items, and those are appended to sel. Example: 2 picked items
                            // and one set resolving to 10 items leave Selection B holding the 2
                            // items plus the set's 10 as explicit items, not as a set reference.
                            if (set.Count > 0) sel.AddRange(_clashTest.SelectionB.Selection.GetSelectedItems(doc));
                            _clashTest.SelectionB.Selection.CopyFrom(sel);
                        }

                        // The selection changed after the last run, so the test's status is set to
                        // Old.
                        _clashTest.Status = ClashTestStatus.Old;
                        clashes.TestsEditTestFromCopy(selectedclashtest, _clashTest);

                        // The earlier reference is not reused after the edit. The test is looked
                        // up again by Guid so populateClash receives the edited instance from the
                        // document.
                        updateForm();

                        var test = GroupingFunctions.GetClashTests(DocumentExtensions.GetClash(doc).TestsData).Keys
                            .Where(x => x.Guid == (testlistview.SelectedItem as ClashTestItem).Guid).FirstOrDefault();
                        populateClash(test);
                        transaction.Commit();
                    }
                    catch (Exception e1)
                    {
                        // The finally block disposes the transaction on every path, including
                        // after Commit. The error is only logged, so the handlers are still
                        // re-hooked below.
                        transaction.Dispose();
                        LogError(e1);
                    }
                    finally
                    {
                        transaction?.Dispose();
                    }
                }

            RegisterChanges();
            loadFunctions();
        }

        //***************** PRIMITIVE CHANGE EVENTS ***********************

        private void PrimitivesChangeA()
        {
            // Turns the three Selection A toggles into a PrimitiveTypes flag combination on a copy
            // of the selected test and writes it back in its own transaction. It neither unhooks
            // handlers nor refreshes the form; its callers do both.
            var doc = Autodesk.Navisworks.Api.Application.MainDocument;
            var transaction = doc.BeginTransaction("Update ClashTest");
            try
            {
                var docClash = DocumentExtensions.GetClash(doc);
                var clashes = docClash.TestsData;
                var clashTestsDict = GroupingFunctions.GetClashTests(clashes);
                var selectedclashtest = clashTestsDict.Keys
                    .Where(x => x.Guid == (testlistview.SelectedItem as ClashTestItem).Guid).FirstOrDefault();
                var _clashTest = (ClashTest)selectedclashtest.CreateCopy();

                // Exactly one of the seven blocks below matches any toggle state with at least one
                // box checked. Example: surfaces and points checked, lines unchecked, gives
                // Triangles | Points. With all three unchecked no block matches, and the copied
                // PrimitiveTypes is written back unchanged.
                if (tb_surfacesA.IsChecked.Value)
                    if (!tb_linesA.IsChecked.Value)
                        if (!tb_pointsA.IsChecked.Value)
                            _clashTest.SelectionA.PrimitiveTypes = PrimitiveTypes.Triangles;

                if (!tb_surfacesA.IsChecked.Value)
                    if (tb_linesA.IsChecked.Value)
                        if (!tb_pointsA.IsChecked.Value)
                            _clashTest.SelectionA.PrimitiveTypes = PrimitiveTypes.Lines;

                if (!tb_surfacesA.IsChecked.Value)
                    if (!tb_linesA.IsChecked.Value)
                        if (tb_pointsA.IsChecked.Value)
                            _clashTest.SelectionA.PrimitiveTypes = PrimitiveTypes.Points;

                if (tb_surfacesA.IsChecked.Value)
                    if (tb_linesA.IsChecked.Value)
                        if (!tb_pointsA.IsChecked.Value)
                            _clashTest.SelectionA.PrimitiveTypes = PrimitiveTypes.Triangles | PrimitiveTypes.Lines;

                if (tb_surfacesA.IsChecked.Value)
                    if (!tb_linesA.IsChecked.Value)
                        if (tb_pointsA.IsChecked.Value)
                            _clashTest.SelectionA.PrimitiveTypes = PrimitiveTypes.Triangles | PrimitiveTypes.Points;

                if (!tb_surfacesA.IsChecked.Value)
                    if (tb_linesA.IsChecked.Value)
                        if (tb_pointsA.IsChecked.Value)
                            _clashTest.SelectionA.PrimitiveTypes = PrimitiveTypes.Lines | PrimitiveTypes.Points;

                // All three toggles checked combine all three flags.
                if (tb_surfacesA.IsChecked.Value)
                    if (tb_linesA.IsChecked.Value)
                        if (tb_pointsA.IsChecked.Value)
                            _clashTest.SelectionA.PrimitiveTypes =
                                PrimitiveTypes.Triangles | PrimitiveTypes.Lines | PrimitiveTypes.Points;


                // The copy is written back before Commit. An exception, including a null
                // SelectedItem or an unset IsChecked, skips Commit and is only logged.
                clashes.TestsEditTestFromCopy(selectedclashtest, _clashTest);


                transaction.Commit();
            }
            catch (Exception e)
            {
                transaction.Dispose();
                LogError(e);
            }
            finally
            {
                transaction?.Dispose();
            }
        }

        private void PrimitivesChangeB()
        {
            // Mirrors PrimitivesChangeA for Selection B, reading the B toggles and writing
            // SelectionB.PrimitiveTypes.
            var doc = Autodesk.Navisworks.Api.Application.MainDocument;
            var transaction = doc.BeginTransaction("Update ClashTest");
            try
            {
                var docClash = DocumentExtensions.GetClash(doc);
                var clashes = docClash.TestsData;
                var clashTestsDict = GroupingFunctions.GetClashTests(clashes);
                var selectedclashtest = clashTestsDict.Keys
                    .Where(x => x.Guid == (testlistview.SelectedItem as ClashTestItem).Guid).FirstOrDefault();

                var _clashTest = (ClashTest)selectedclashtest.CreateCopy();

                // The same seven-way mapping as for Selection A. Example: only lines checked gives
                // PrimitiveTypes.Lines.
                if (tb_surfacesB.IsChecked.Value)
                    if (!tb_linesB.IsChecked.Value)
                        if (!tb_pointsB.IsChecked.Value)
                            _clashTest.SelectionB.PrimitiveTypes = PrimitiveTypes.Triangles;

                if (!tb_surfacesB.IsChecked.Value)
                    if (tb_linesB.IsChecked.Value)
                        if (!tb_pointsB.IsChecked.Value)
                            _clashTest.SelectionB.PrimitiveTypes = PrimitiveTypes.Lines;

                if (!tb_surfacesB.IsChecked.Value)
                    if (!tb_linesB.IsChecked.Value)
                        if (tb_pointsB.IsChecked.Value)
                            _clashTest.SelectionB.PrimitiveTypes = PrimitiveTypes.Points;

                if (tb_surfacesB.IsChecked.Value)
                    if (tb_linesB.IsChecked.Value)
                        if (!tb_pointsB.IsChecked.Value)
                            _clashTest.SelectionB.PrimitiveTypes = PrimitiveTypes.Triangles | PrimitiveTypes.Lines;

                if (tb_surfacesB.IsChecked.Value)
                    if (!tb_linesB.IsChecked.Value)
                        if (tb_pointsB.IsChecked.Value)
                            _clashTest.SelectionB.PrimitiveTypes = PrimitiveTypes.Triangles | PrimitiveTypes.Points;

                if (!tb_surfacesB.IsChecked.Value)
                    if (tb_linesB.IsChecked.Value)
                        if (tb_pointsB.IsChecked.Value)
                            _clashTest.SelectionB.PrimitiveTypes = PrimitiveTypes.Lines | PrimitiveTypes.Points;

                if (tb_surfacesB.IsChecked.Value)
                    if (tb_linesB.IsChecked.Value)
                        if (tb_pointsB.IsChecked.Value)
                            _clashTest.SelectionB.PrimitiveTypes =
                                PrimitiveTypes.Triangles | PrimitiveTypes.Lines | PrimitiveTypes.Points;


                // If all three B toggles are unchecked, no block above matched and the original B
                // primitive types are kept.
                clashes.TestsEditTestFromCopy(selectedclashtest, _clashTest);

                transaction.Commit();
            }
            catch (Exception e)
            {
                transaction.Dispose();
                LogError(e);
            }
            finally
            {
                transaction?.Dispose();
            }
        }

        //*******************************************************************
        //*******************************************************************

        private void tb_surfacesA_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens while grouping index 1 is selected or when no test is selected, so
            // handlers stay hooked in those cases.
            if (CB_GroupClashesBy.SelectedIndex == 1)
                return;
            if (testlistview.SelectedIndex != -1)
            {
                UnRegisterChanges();
                unloadFunctions();
                try
                {
                    // If this click left all three A toggles unchecked, surfaces is checked again
                    // and the test is not edited, so at least one primitive type always stays on.
                    // Example: only surfaces was on and the user unchecks it, so it is re-checked
                    // and PrimitivesChangeA is not called. In every other state PrimitivesChangeA
                    // recomputes the flags from all three toggles.
                    if (!tb_surfacesA.IsChecked.Value)
                        if (!tb_linesA.IsChecked.Value)
                            if (!tb_pointsA.IsChecked.Value)
                                tb_surfacesA.IsChecked = true;
                            else
                                PrimitivesChangeA();
                        else
                            PrimitivesChangeA();
                    else
                        PrimitivesChangeA();
                    // The form is refreshed while handlers are still unhooked, so setting toggles
                    // from the document does not re-enter these handlers.
                    updateForm();
                }
                catch (Exception e1)
                {
                    LogError(e1);
                }

                RegisterChanges();
                loadFunctions();
            }
        }

        private void tb_linesA_Click(object sender, RoutedEventArgs e)
        {
            // Same flow as the surfaces handler. Here lines is the toggle re-checked when the
            // click would leave Selection A with no primitive type.
            if (CB_GroupClashesBy.SelectedIndex == 1)
                return;
            if (testlistview.SelectedIndex != -1)
            {
                UnRegisterChanges();
                unloadFunctions();
                try
                {
                    if (!tb_surfacesA.IsChecked.Value)
                        if (!tb_linesA.IsChecked.Value)
                            if (!tb_pointsA.IsChecked.Value)
                                tb_linesA.IsChecked = true;
                            else
                                PrimitivesChangeA();
                        else
                            PrimitivesChangeA();
                    else
                        PrimitivesChangeA();
                    updateForm();
                }
                catch (Exception e1)
                {
                    LogError(e1);
                }

                RegisterChanges();
                loadFunctions();
            }
        }

        private void tb_pointsA_Click(object sender, RoutedEventArgs e)
        {
            // Same flow again. Points is re-checked when all three A toggles end up unchecked.
            if (CB_GroupClashesBy.SelectedIndex == 1)
                return;
            if (testlistview.SelectedIndex != -1)
            {
                UnRegisterChanges();
                unloadFunctions();
                try
                {
                    if (!tb_surfacesA.IsChecked.Value)
                        if (!tb_linesA.IsChecked.Value)
                            if (!tb_pointsA.IsChecked.Value)
                                tb_pointsA.IsChecked = true;
                            else
                                PrimitivesChangeA();
                        else
                            PrimitivesChangeA();
                    else
                        PrimitivesChangeA();
                    updateForm();
                }
                catch (Exception e1)
                {
                    LogError(e1);
                }

                RegisterChanges();
                loadFunctions();
            }
        }

        /// <summary>
        /// Copies the self-intersection toggle into SelectionA.SelfIntersect of a copy of the
        /// selected test and writes it back, then refreshes the form.
        /// </summary>
        private void tb_selfA_Click(object sender, RoutedEventArgs e)
        {
            if (CB_GroupClashesBy.SelectedIndex == 1)
                return;
            if (testlistview.SelectedIndex != -1)
            {
                UnRegisterChanges();
                unloadFunctions();
                try
                {
                    var doc = Autodesk.Navisworks.Api.Application.MainDocument;
                    var docClash = DocumentExtensions.GetClash(doc);
                    var clashes = docClash.TestsData;
                    var clashTestsDict = GroupingFunctions.GetClashTests(clashes);
                    var selectedclashtest = clashTestsDict.Keys.Where(x =>
                        x.Guid == (testlistview.SelectedItem as ClashTestItem).Guid).FirstOrDefault();
                    var _clashTest = (ClashTest)selectedclashtest.CreateCopy();
                    // Value reads the nullable IsChecked directly, so a null state throws and the
                    // catch logs it without editing the test.
                    _clashTest.SelectionA.SelfIntersect = tb_selfA.IsChecked.Value;
                    clashes.TestsEditTestFromCopy(selectedclashtest, _clashTest);

                    updateForm();
                }
                catch (Exception e1)
                {
                    LogError(e1);
                }

                RegisterChanges();
                loadFunctions();
            }
        }

        private void tb_surfacesB_Click(object sender, RoutedEventArgs e)
        {
            // Selection B counterpart of the surfaces handler. The edit goes through
            // PrimitivesChangeB, and surfacesB is re-checked when no B type would remain.
            if (CB_GroupClashesBy.SelectedIndex == 1)
                return;
            if (testlistview.SelectedIndex != -1)
            {
                UnRegisterChanges();
                unloadFunctions();
                try
                {
                    if (!tb_surfacesB.IsChecked.Value)
                        if (!tb_linesB.IsChecked.Value)
                            if (!tb_pointsB.IsChecked.Value)
                                tb_surfacesB.IsChecked = true;
                            else
                                PrimitivesChangeB();
                        else
                            PrimitivesChangeB();
                    else
                        PrimitivesChangeB();

                    updateForm();
                }
                catch (Exception e1)
                {
                    LogError(e1);
                }

                RegisterChanges();
                loadFunctions();
            }
        }

        private void tb_linesB_Click(object sender, RoutedEventArgs e)
        {
            // Selection B lines handler. It re-checks linesB when all three B toggles end up
            // unchecked, and otherwise recomputes the flags.
            if (CB_GroupClashesBy.SelectedIndex == 1)
                return;
            if (testlistview.SelectedIndex != -1)
            {
                UnRegisterChanges();
                unloadFunctions();
                try
                {
                    if (!tb_surfacesB.IsChecked.Value)
                        if (!tb_linesB.IsChecked.Value)
                            if (!tb_pointsB.IsChecked.Value)
                                tb_linesB.IsChecked = true;
                            else
                                PrimitivesChangeB();
                        else
                            PrimitivesChangeB();
                    else
                        PrimitivesChangeB();

                    updateForm();
                }
                catch (Exception e1)
                {
                    LogError(e1);
                }

                RegisterChanges();
                loadFunctions();
            }
        }

        private void tb_pointsB_Click(object sender, RoutedEventArgs e)
        {
            // Selection B points handler, following the same keep-at-least-one rule as the other
            // primitive handlers.
            if (CB_GroupClashesBy.SelectedIndex == 1)
                return;
            if (testlistview.SelectedIndex != -1)
            {
                UnRegisterChanges();
                unloadFunctions();
                try
                {
                    if (!tb_surfacesB.IsChecked.Value)
                        if (!tb_linesB.IsChecked.Value)
                            if (!tb_pointsB.IsChecked.Value)
                                tb_pointsB.IsChecked = true;
                            else
                                PrimitivesChangeB();
                        else
                            PrimitivesChangeB();
                    else
                        PrimitivesChangeB();

                    updateForm();
                }
                catch (Exception e1)
                {
                    LogError(e1);
                }

                RegisterChanges();
                loadFunctions();
            }
        }

        /// <summary>
        /// Sets SelectionB.SelfIntersect from its toggle through the same copy and write-back used
        /// for Selection A.
        /// </summary>
        private void tb_selfB_Click(object sender, RoutedEventArgs e)
        {
            if (CB_GroupClashesBy.SelectedIndex == 1)
                return;
            if (testlistview.SelectedIndex != -1)
            {
                UnRegisterChanges();
                unloadFunctions();
                try
                {
                    var doc = Autodesk.Navisworks.Api.Application.MainDocument;
                    var docClash = DocumentExtensions.GetClash(doc);
                    var clashes = docClash.TestsData;
                    var clashTestsDict = GroupingFunctions.GetClashTests(clashes);
                    var selectedclashtest = clashTestsDict.Keys.Where(x =>
                        x.Guid == (testlistview.SelectedItem as ClashTestItem).Guid).FirstOrDefault();
                    var _clashTest = (ClashTest)selectedclashtest.CreateCopy();
                    _clashTest.SelectionB.SelfIntersect = tb_selfB.IsChecked.Value;
                    clashes.TestsEditTestFromCopy(selectedclashtest, _clashTest);
                    updateForm();
                }
                catch (Exception e1)
                {
                    LogError(e1);
                }

                RegisterChanges();
                loadFunctions();
            }
        }

        /// <summary>
        /// Selects every row in the clash list and switches to the clash view mode. Unlike the
        /// other handlers it does not check the grouping mode.
        /// </summary>
        private void selectallbtn_Click(object sender, RoutedEventArgs e)
        {
            UnRegisterChanges();
            unloadFunctions();

            try
            {
                clashListView.SelectAll();
                // ClashView is persisted with Save, so the mode outlasts this session. Here 2 goes
                // with the clashView toggle, and TabItem_Selected stores 0 with resetView.
                RenneMex.Properties.Settings.Default.ClashView = 2;
                RenneMex.Properties.Settings.Default.Save();
                // appearanceClick is cleared before the toggles are set and updateView runs.
                appearanceClick = false;

                clashView.IsChecked = true;
                resetView.IsChecked = false;
                updateView();
            }
            catch (Exception e1)
            {
                LogError(e1);
                Console.WriteLine(e1.Message.ToString());
            }

            RegisterChanges();
            loadFunctions();
        }

        private void TabItem_Selected(object sender, RoutedEventArgs e)
        {
            // Runs when the tab is selected, only outside grouping index 1, once StartFile
            // succeeds and initialization has finished.
            if (CB_GroupClashesBy.SelectedIndex == 1)
                return;

            {
                if (StartFile() && (!_isInitializing))
                {
                    // GetValueOrDefault treats an unset resetView as unchecked, so the reset also
                    // runs in that case. Both toggles are set and ClashView 0 is saved before
                    // ResetView.
                    if (!resetView.IsChecked.GetValueOrDefault())
                    {
                        resetView.IsChecked = true;
                        clashView.IsChecked = false;
                        RenneMex.Properties.Settings.Default.ClashView = 0;
                        RenneMex.Properties.Settings.Default.Save();
                        ResetView();
                    }

                    // The clash list and the selected test's details are reloaded only when a test
                    // is selected.
                    if (testlistview.SelectedItem != null)
                    {
                        UnRegisterChanges();
                        unloadFunctions();
                        try
                        {
                            // The whole clash list is rebuilt first. Then the selected test is
                            // looked up again by Guid and shown with populateClash.
                            populateclashes();

                            var doc = Autodesk.Navisworks.Api.Application.MainDocument;
                            var docClash = DocumentExtensions.GetClash(doc);
                            var clashsnew = docClash.TestsData;
                            var clashTestsDict = GroupingFunctions.GetClashTests(clashsnew);
                            var selectedclashTest = clashTestsDict.Keys
                                .Where(x => x.Guid == (testlistview.SelectedItem as ClashTestItem).Guid)
                                .FirstOrDefault();

                            populateClash(selectedclashTest);
                        }
                        catch (Exception e1)
                        {
                            LogError(e1);
                            Console.WriteLine(e1.ToString());
                        }

                        RegisterChanges();
                        loadFunctions();
                    }
                }
            }
        }

        private void QueryDashboard()
        {
            // Rebuilds both dashboard combo boxes from the database and refreshes the dashboards
            // field. EnsureDashboardTable sits outside the try, so its exceptions reach the
            // caller.
            if (StartFile() && (!_isInitializing))
            {
                ClashDatabaseService.EnsureDashboardTable();
                // The selected names are captured before Clear, because clearing the items loses
                // the selection.
                var selectedSdb = sDashboard.SelectedItem as string;
                var selectedDdb = D_Dashboards.SelectedItem as string;

                D_Dashboards.Items.Clear();
                sDashboard.Items.Clear();

                try
                {
                    dashboards = ClashDatabaseService.LoadDashboards();
                    foreach (var dashboardName in dashboards.Keys)
                    {
                        D_Dashboards.Items.Add(dashboardName);
                        sDashboard.Items.Add(dashboardName);
                    }

                    // Previous selections are restored by name. Example: "A" was selected and the
                    // reload returns only "B" and "C". sDashboard then falls back to index 0
                    // ("B"), while D_Dashboards is left with no selection.
                    sDashboard.SelectedItem = selectedSdb;
                    if (sDashboard.SelectedIndex < 0 && sDashboard.Items.Count > 0)
                        sDashboard.SelectedIndex = 0;
                    D_Dashboards.SelectedItem = selectedDdb;
                }
                catch (Exception e)
                {
                    LogError(e);
                }
            }
        }

        private void QueryTable()
        {
            // Loads assignee names and builds a fresh name-to-Assignee dictionary on each call.
            // EnsureAssigneesTable runs outside the try.
            if (StartFile() && (!_isInitializing))
            {
                ClashDatabaseService.EnsureAssigneesTable();
                try
                {
                    listofAsignees = ClashDatabaseService.LoadAssignees();
                    // A duplicate name makes Dictionary.Add throw. The catch logs it, and the
                    // dictionary then holds only the names added before the duplicate.
                    dictionaryofAssignees = new Dictionary<string, Assignee>();
                    foreach (var assignee in listofAsignees)
                        dictionaryofAssignees.Add(assignee, new Assignee(assignee));
                }
                catch (Exception e)
                {
                    LogError(e);
                }
            }
        }

        private void QueryTableLevels()
        {
            // Replaces d_Levels with what LoadLevelsOrGridLevels returns. On failure the previous
            // value is kept and the error is logged and printed.
            if (StartFile() && (!_isInitializing))
            {
                try
                {
                    d_Levels = ClashDatabaseService.LoadLevelsOrGridLevels();
                }
                catch (Exception e)
                {
                    LogError(e);
                    Console.WriteLine(e.ToString());
                }
            }
        }

        private void QueryTableClashZones()
        {
            // Loads the clash-zone map and the set of zone values together, then purges entries
            // whose clash no longer exists. The purge runs only after both fields are assigned.
            if (StartFile() && (!_isInitializing))
            {
                try
                {
                    ClashDatabaseService.EnsureClashZonesTable();
                    var (zonesDict, zonesSet) = ClashDatabaseService.LoadClashZones();
                    dictionaryofClashZones = zonesDict;
                    ZonesFromDB = zonesSet;
                    PurgeStaleClashZones();
                }
                catch (Exception e)
                {
                    LogError(e);
                }
            }
        }

        /// <summary>
        /// Removes clash zones whose Guid matches no clash in any current test, first from
        /// dictionaryofClashZones and ZonesFromDB and then from the database. It returns early when
        /// there are no zones or nothing is stale, so no delete call is made in those cases.
        /// </summary>
        private void PurgeStaleClashZones()
        {
            try
            {
                if (dictionaryofClashZones.Count == 0)
                    return;

                // Any key missing from this set counts as stale, so the set has to include the
                // clashes of every test.
                var activeClashGuids = GetAllActiveClashGuids();

                // Stale keys are gathered first because the dictionary cannot be changed while its
                // Keys are being enumerated. They are kept as strings for DeleteClashZones and
                // parsed back to Guids for removal.
                var staleGuidStrings = new List<string>();
                foreach (var key in dictionaryofClashZones.Keys)
                {
                    if (!activeClashGuids.Contains(key))
                        staleGuidStrings.Add(key.ToString());
                }

                if (staleGuidStrings.Count == 0)
                    return;

                foreach (var guidStr in staleGuidStrings)
                    dictionaryofClashZones.Remove(Guid.Parse(guidStr));

                // ZonesFromDB is rebuilt from the remaining values so it stays in step with the
                // dictionary after removal.
                ZonesFromDB = new HashSet<string>(dictionaryofClashZones.Values);

                // The database delete runs after the in-memory removal. If it throws, the error is
                // logged and memory already lacks the stale zones.
                ClashDatabaseService.DeleteClashZones(staleGuidStrings);
            }
            catch (Exception e)
            {
                LogError(e);
            }
        }

        /// <summary>
        /// Collects the Guids of clashes across every clash test returned by GetClashTests, passing
        /// each test's children to CollectClashGuids. On an exception it logs the error and returns
        /// whatever was collected up to that point.
        /// </summary>
        private HashSet<Guid> GetAllActiveClashGuids()
        {
            var guids = new HashSet<Guid>();
            try
            {
                var docClash = DocumentExtensions.GetClash(Autodesk.Navisworks.Api.Application.MainDocument);
                var rootGroup = docClash.TestsData;
                var clashTestsDict = GroupingFunctions.GetClashTests(rootGroup);

                foreach (var test in clashTestsDict.Keys)
                    CollectClashGuids(test.Children.Cast<SavedItem>(), guids);
            }
            catch (Exception e)
            {
                LogError(e);
            }

            return guids;
        }
    }
}
