/*
 * Edits the clash tree of the active Navisworks document from the ClashManager panel: it moves
 * results out of groups, explodes groups, deletes empty groups, and renames clash tests, results
 * and groups through in-place text boxes. Document edits run inside a named Transaction from
 * Application.MainDocument. The editing handlers call unloadFunctions and UnRegisterChanges first,
 * then RegisterChanges and loadFunctions once the edit is done. Selected tests are matched to live
 * ClashTest objects by Guid through GroupingFunctions.GetClashTests, and updateForm rebuilds the
 * view after each edit. Renaming takes two steps: a double-click makes a text box editable and
 * attaches KeyDown and MouseLeave handlers, and those handlers write the name and detach
 * themselves.
 */
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using RenneMex.Clash_Detection.Support_Classes;
using RenneMex.Clash_Detection.Function_Classes;
using SELTELOR.Licensing;
using Newtonsoft.Json;
using SELTELOR.UI;
using LiveCharts;
using Microsoft.Win32;
using Aga.Controls.Tree;
using Newtonsoft.Json.Linq;
using LiveCharts.Wpf;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using Clipboard = System.Windows.Clipboard;
using Colors = System.Windows.Media.Colors;
using Application = Autodesk.Navisworks.Api.Application;
using Point = System.Windows.Point;

namespace RenneMex.Clash_Detection.UI
{
    public partial class ClashManager : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
    {
        /// <summary>
        /// Moves each selected clash result out of its group and back to the test level. For a
        /// result whose parent is a ClashResultGroup, TestsMove takes it from its index inside the
        /// group and inserts it into the owning ClashTest at the index the group itself holds, so
        /// the result lands at the group's position rather than at the end. Results without a group
        /// parent, and rows with a null ClashResult, are left alone.
        /// </summary>
        private void Button_Click_7(object sender, RoutedEventArgs e)
        {
            // Remove from Group
            unloadFunctions();
            UnRegisterChanges();
            // The transaction is committed only if the whole loop succeeds. On an exception it is
            // disposed without Commit and the error is logged, and execution still reaches
            // RegisterChanges and loadFunctions below.
            Transaction trans = Autodesk.Navisworks.Api.Application.MainDocument.BeginTransaction("Remove From Group");

            try
            {
                DocumentClash clash = Autodesk.Navisworks.Api.Application.MainDocument.GetClash();
                DocumentClashTests rootTests = clash.TestsData;

                ClashTest frenameTest;

                // The selected row's index is captured before the tree is rebuilt, so selection is
                // restored by position; after updateForm that position may hold a different row if
                // rows moved.
                int ogindex = clashListView.SelectedIndex;
                foreach (TreeNode item in clashListView.SelectedItems)
                {                    
                    ClashItem clashItem = (ClashItem)item.Tag;

                    frenameTest = clashItem.ClashTest;
                    if(clashItem.ClashResult != null)
                    {
                        var originalParentGroup = clashItem.ClashResult.Parent as ClashResultGroup;

                        if (originalParentGroup != null)
                        {
                            rootTests.TestsMove(
                                clashItem.ClashResult.Parent,
                                clashItem.ClashResult.Parent.Children.IndexOf(clashItem.ClashResult),
                            frenameTest,
                                frenameTest.Children.IndexOf(clashItem.ClashResult.Parent)
                            );
                        }
                    }

                }

                clashListView.SelectedIndex = ogindex;
                clashListView.ScrollIntoView(clashListView.SelectedItem);
                updateForm();
                trans.Commit();
            }
            catch (Exception ex)
            {
                trans.Dispose();
                LogError(ex);
            }
            finally
            {
                trans.Dispose();
            }
            RegisterChanges();
            loadFunctions();
        }

        /// <summary>
        /// Explodes each selected group so its results become direct children of the clash test and
        /// the group disappears. The work is done on a CreateCopy of the whole test. That copy is
        /// then swapped into the test's parent with TestsReplaceWithCopy, so the live test is not
        /// edited in place.
        /// </summary>
        private void Button_Click_8(object sender, RoutedEventArgs e)
        {
            // Explode Group
            if (CB_GroupClashesBy.SelectedIndex == 1)
            {
                // The handlers in this file that reshape or rename the tree return immediately
                // when CB_GroupClashesBy is at index 1, before anything is unregistered.
                return;
            }
            unloadFunctions();
            UnRegisterChanges();

            int ogindex = clashListView.SelectedIndex;

            Autodesk.Navisworks.Api.Document document = Autodesk.Navisworks.Api.Application.MainDocument; ;
            Transaction trans = Autodesk.Navisworks.Api.Application.MainDocument.BeginTransaction("Explode Group");

            try
            {
                DocumentClash clash = document.GetClash();
                DocumentClashTests rootTests = clash.TestsData;

                // GetClashTests maps each ClashTest to the item that contains it. The key finds
                // the selected test by Guid, and the value later gives the parent needed for the
                // replacement.
                var TestsResultsDictionary = GroupingFunctions.GetClashTests(rootTests);

               
                ClashTest oldGroupTest = TestsResultsDictionary.Keys.FirstOrDefault(x=> x.Guid == ((ClashTestItem)testlistview.SelectedItem).Guid);

                // Returning here leaves through the finally block, so the transaction is disposed,
                // but the method exits before RegisterChanges and loadFunctions further down run.
                if (oldGroupTest == null) { return; }

                var newGroup = (ClashTest)oldGroupTest.CreateCopy();

                foreach (var item in clashListView.SelectedItems)
                {
                    var clashItem = (ClashItem)((TreeNode)item).Tag;

                    var group = clashItem.ClashResultGroup;

                    if(group != null)
                    {
                        // The group's children are listed before iterating. Each result is added
                        // to newGroup as a CreateCopy clone, so the live test stays unchanged
                        // until the final replacement.
                        var savedItems = group.Children.ToList();

                        foreach (ClashResult clashResult in savedItems)
                        {
                            var cr = (ClashResult)clashResult.CreateCopy();
                            newGroup.Children.Add(cr);
                        }

                        // The copied test already holds a copy of the group, found here by the
                        // original group's Guid and removed so only the freed results remain. New
                        // results are appended at the end, so a test [R1, G{A, B}] becomes [R1, A,
                        // B].
                        var copiedGroup = newGroup.Children.Where(x => x.Guid == group.Guid).FirstOrDefault();

                        newGroup.Children.Remove(copiedGroup);
                    }
                }

                var parentTest = TestsResultsDictionary[oldGroupTest];

                int ogIndex = parentTest.Children.IndexOf(oldGroupTest);

                // The exploded copy replaces the original test at the same index in its parent, so
                // the test keeps its position in the test list.
                rootTests.TestsReplaceWithCopy(parentTest, ogIndex, newGroup);
                trans.Commit();
                updateForm();
            }
            catch (Exception ex)
            {
                trans.Dispose();
                LogError(ex);
            }
            finally
            {
                trans.Dispose();
            }

            RegisterChanges();

            // Selection is restored by position after RegisterChanges, whereas Button_Click_7
            // restores it before refreshing.
            clashListView.SelectedIndex = ogindex;
            clashListView.ScrollIntoView(clashListView.SelectedItem);
            loadFunctions();

            return;

        }

        /// <summary>
        /// Deletes each clash result group of the selected test that has no children. Only direct
        /// children of the test are inspected, and non-empty groups and individual results are
        /// untouched.
        /// </summary>
        private void Button_Click_13(object sender, RoutedEventArgs e)
        {
            if (CB_GroupClashesBy.SelectedIndex == 1)
            {
                return;
            }
            unloadFunctions();
            UnRegisterChanges();
            Transaction trans = Autodesk.Navisworks.Api.Application.MainDocument.BeginTransaction("Remove Empty Group");

            try
            {
                DocumentClash clash = Autodesk.Navisworks.Api.Application.MainDocument.GetClash();
                DocumentClashTests rootTests = clash.TestsData;

                var TestsResultsDictionary = GroupingFunctions.GetClashTests(rootTests);
                var test = TestsResultsDictionary.Keys.Where(x => x.Guid == ((ClashTestItem)testlistview.SelectedItem).Guid).FirstOrDefault();
                
                // Empty groups are collected first and removed in a second loop, because removing
                // from test.Children while the foreach enumerates it would change the collection
                // under the enumerator.
                List<ClashResultGroup> itemToRemove = new List<ClashResultGroup>();

                foreach (SavedItem child in test.Children)
                {
                    var group = child as ClashResultGroup;
                    if (group != null && group.Children.Count == 0)
                    {
                        itemToRemove.Add(group);
                    }
                }

                foreach(var group in itemToRemove)
                {
                    rootTests.TestsRemove(test, group);
                }

                // updateForm runs before Commit here, as in Button_Click_7.
                updateForm();
                trans.Commit();
            }
            catch (Exception ex)
            {
                trans.Dispose();
                LogError(ex);
            }
            finally
            {
                trans.Dispose();
            }
            RegisterChanges();
            loadFunctions();
        }

        /// <summary>
        /// The view-preference button and the lock-camera and lock-section check boxes share this
        /// body: it reapplies the pane view preferences and logs any exception rather than
        /// rethrowing it.
        /// </summary>
        private void Button_Click_9(object sender, RoutedEventArgs e)
        {
            try
            {
                ApplyPaneViewPreferences();
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
            return;
        }

        /// <summary>
        /// Same handling as Button_Click_9, raised by the lock-camera check box.
        /// </summary>
        private void cb_LockCamera_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ApplyPaneViewPreferences();
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
            return;
        }
        /// <summary>
        /// Same handling as Button_Click_9, raised by the lock-section check box.
        /// </summary>
        private void cb_LockSection_Click(object sender, RoutedEventArgs e)
        {

            try
            {
                ApplyPaneViewPreferences();
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
            return;
        }

        /// <summary>
        /// A single click on a clash test's name box selects that test. It points testlistview at
        /// the matching row in clashTests, repopulates the clash list, selects the first row if
        /// there is one, and clears ModelItem1 and ModelItem2. It then loads the test, resolved by
        /// Guid, through populateClash.
        /// </summary>
        private void TextBox_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (CB_GroupClashesBy.SelectedIndex == 1)
            {
                return;
            }
            TextBox textBox = sender as TextBox;
            if (textBox != null)
            {
                UnRegisterChanges();
                unloadFunctions();

                try
                {
                    var propClash = textBox.DataContext as ClashTestItem;

                    if (propClash != null)
                    {
                        testlistview.SelectedIndex = clashTests.IndexOf(propClash);
                        populateclashes();

                        if(clashListView.Items.Count > 0)
                        {
                            clashListView.SelectedIndex = 0;
                        }

                        // Both collections are replaced with empty ones before populateClash, so
                        // model items from the previously selected test do not carry over.
                        ModelItem1 = new ModelItemCollection();
                        ModelItem2 = new ModelItemCollection();

                        DocumentClash clash = Autodesk.Navisworks.Api.Application.MainDocument.GetClash();
                        DocumentClashTests rootTests = clash.TestsData;

                        var TestsResultsDictionary = GroupingFunctions.GetClashTests(rootTests);
                        // The live ClashTest is looked up by the Guid of the row now selected in
                        // testlistview, which was just set from propClash.
                        var test = TestsResultsDictionary.Keys.Where(x => x.Guid == ((ClashTestItem)testlistview.SelectedItem).Guid).FirstOrDefault();


                        populateClash(test);

                        // All clashes are highlighted only when the results tab is selected and
                        // the ClashView setting equals 2.
                        if (resultTab.IsSelected && Properties.Settings.Default.ClashView == 2)
                        {
                            HighlightAllClashes();
                        }
                       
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
            return;
        }

        /// <summary>
        /// Puts a clash test's name box into edit mode: it becomes focusable and writable, its text
        /// is selected, and it gets the theme's Surface brush. Editing ends in TextBox_KeyDown on
        /// Return or in TextBox_MouseLeave; each writes the name and detaches the two handlers
        /// attached here.
        /// </summary>
        private void TextBox_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (CB_GroupClashesBy.SelectedIndex == 1)
            {
                return;
            }
            TextBox textBox = sender as TextBox;
            if (textBox != null)
            {
                textBox.Focusable = true;
                UnRegisterChanges();
                unloadFunctions();
                textBox.IsReadOnly = false;
                textBox.Cursor = Cursors.IBeam;
                textBox.SelectAll();
                textBox.Focus();
                textBox.Background = ThemeManager.GetBrush("Surface");

                // These handlers are attached for each edit and removed by the handlers
                // themselves. The -= with a new delegate instance still removes them, because
                // delegates compare by target and method.
                textBox.KeyDown += new System.Windows.Input.KeyEventHandler(TextBox_KeyDown);
                textBox.MouseLeave += new System.Windows.Input.MouseEventHandler(TextBox_MouseLeave);

                RegisterChanges();
                loadFunctions();
            }
        }

        /// <summary>
        /// Commits a clash test rename on Return. Any other key returns without touching the
        /// document and leaves the box in edit mode.
        /// </summary>
        private void TextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (CB_GroupClashesBy.SelectedIndex == 1)
            {
                return;
            }
            if (e.Key == System.Windows.Input.Key.Return)
            {
                UnRegisterChanges();
                unloadFunctions();
                TextBox textBox = sender as TextBox;
                if (textBox != null)
                {
                    var propClash = textBox.DataContext as ClashTestItem;
                    if (propClash != null)
                    {
                        Transaction trans = Autodesk.Navisworks.Api.Application.MainDocument.BeginTransaction("Update clash test");

                        try
                        {
                            DocumentClash clash = Autodesk.Navisworks.Api.Application.MainDocument.GetClash();
                            DocumentClashTests rootTests = clash.TestsData;
                            var TestsResultsDictionary = GroupingFunctions.GetClashTests(rootTests);


                            // The new name is written to propClash.Test, the ClashTest held by the
                            // row, using the box's text as it stands.
                            rootTests.TestsEditDisplayName(propClash.Test, textBox.Text);

                            textBox.IsReadOnly = true;
                            textBox.Focusable = false;
                            // Alpha 0 makes the background fully transparent, returning the box to
                            // its read-only look.
                            textBox.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0, 255, 255, 255));
                            updateForm();
                            trans.Commit();
                        }

                        catch (Exception ex)
                        {
                            trans.Dispose();
                            LogError(ex);
                        }
                        finally
                        {
                            trans.Dispose();
                        }
                    }
                    // The handlers are detached even when the rename failed, so a further edit
                    // needs another double-click.
                    textBox.KeyDown -= new System.Windows.Input.KeyEventHandler(TextBox_KeyDown);
                    textBox.MouseLeave -= new System.Windows.Input.MouseEventHandler(TextBox_MouseLeave);
                }
                RegisterChanges();
                loadFunctions();
            }
        }

        /// <summary>
        /// Moving the mouse out of the box also commits the text it holds, the same way Return does
        /// in TextBox_KeyDown, so moving the pointer away saves the edit rather than cancelling it.
        /// </summary>
        private void TextBox_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (CB_GroupClashesBy.SelectedIndex == 1)
            {
                return;
            }
            UnRegisterChanges();
            unloadFunctions();
            TextBox textBox = sender as TextBox;
            if (textBox != null)
            {
                var propClash = textBox.DataContext as ClashTestItem;
                if (propClash != null)
                {
                    Transaction trans = Autodesk.Navisworks.Api.Application.MainDocument.BeginTransaction("Update Clashtest");

                    try
                    {
                        DocumentClash clash = Autodesk.Navisworks.Api.Application.MainDocument.GetClash();
                        DocumentClashTests rootTests = clash.TestsData;

                        rootTests.TestsEditDisplayName(propClash.Test, textBox.Text);
                        textBox.IsReadOnly = true;
                        textBox.Focusable = false;
                        textBox.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0, 255, 255, 255));
                        updateForm();
                        trans.Commit();
                    }

                    catch (Exception ex)
                    {
                        LogError(ex);
                        trans.Dispose();                       
                    }
                    finally
                    {
                        trans.Dispose();
                    }
                }
                textBox.KeyDown -= new System.Windows.Input.KeyEventHandler(TextBox_KeyDown);
                textBox.MouseLeave -= new System.Windows.Input.MouseEventHandler(TextBox_MouseLeave);
            }
            RegisterChanges();
            loadFunctions();
        }

        /// <summary>
        /// Edit mode for a clash result or group name box in the clash list, wired to
        /// TextBox_KeyDown1 and TextBox_MouseLeave1. Unlike the test-name handlers, it has no
        /// CB_GroupClashesBy check.
        /// </summary>
        private void TextBox_MouseDoubleClick_1(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {

            TextBox textBox = sender as TextBox;
            if (textBox != null)
            {
                textBox.Focusable = true;
                UnRegisterChanges();
                unloadFunctions();
                textBox.IsReadOnly = false;
                textBox.Cursor = Cursors.IBeam;
                textBox.SelectAll();
                textBox.Focus();
                textBox.Background = ThemeManager.GetBrush("Surface");

                textBox.KeyDown += new System.Windows.Input.KeyEventHandler(TextBox_KeyDown1);
                textBox.MouseLeave += new System.Windows.Input.MouseEventHandler(TextBox_MouseLeave1);

                // The list's PreviewKeyDown handler is detached while the box is being edited, and
                // TextBox_KeyDown1 reattaches it after Return.
                clashListView.PreviewKeyDown -= new KeyEventHandler(clashListView_PreviewKeyDown_1);

                RegisterChanges();
                loadFunctions();
            }
        }
        /// <summary>
        /// Renames a clash result or group when Return is pressed. Items that are direct children
        /// of the test are renamed in place with TestsEditDisplayName. A result nested in a group
        /// is copied instead, renamed on the copy, and swapped back into the group with
        /// TestsReplaceWithCopy.
        /// </summary>
        private void TextBox_KeyDown1(object sender, System.Windows.Input.KeyEventArgs e)
        {
            TextBox textBox = sender as TextBox;

            // Guard clause for edit mode
            if (textBox == null || textBox.IsReadOnly || textBox.Focusable == false)
            {
                // A box that is read-only or not focusable is not in edit mode, so the keystroke
                // goes no further.
                return; // Exit early if not editable
            }
            // These calls run for every key while editing. RegisterChanges, loadFunctions and the
            // PreviewKeyDown reattachment run only in the Return branch below.
            UnRegisterChanges();
            unloadFunctions();
            clashListView.PreviewKeyDown -= new KeyEventHandler(clashListView_PreviewKeyDown_1);

            if (e.Key == System.Windows.Input.Key.Return) 
            {

                object context = textBox.DataContext;
                if (context is ClashItem clashItem)
                {
                    Transaction trans = Autodesk.Navisworks.Api.Application.MainDocument.BeginTransaction("Update Clash");

                    try
                    {
                        int ogindex = clashListView.SelectedIndex;

                        DocumentClash clash = Autodesk.Navisworks.Api.Application.MainDocument.GetClash();
                        DocumentClashTests rootTests = clash.TestsData;

                        ClashTest groupTest = clashItem.ClashTest;

                        // Only direct children of the test are searched, so a null item is treated
                        // as a result inside a group.
                        var item = groupTest.Children.Where(x => x.Guid == clashItem.Guid).FirstOrDefault();

                        Guid guid = Guid.Empty;
                        bool isGroup = false;

                        // At most one of these two branches applies. Either way, guid becomes the
                        // renamed item's Guid so its row can be reselected after the rebuild.
                        if (item is ClashResult cr)
                        {
                            rootTests.TestsEditDisplayName(cr, textBox.Text);
                            guid = cr.Guid;
                        }
                        if (item is ClashResultGroup group)
                        {
                            rootTests.TestsEditDisplayName(group, textBox.Text);
                            guid = group.Guid;
                        }
                        if(item == null)
                        {
                            // The parent group is found among the test's children by the Guid of
                            // the result's Parent. guid and isGroup are switched to that group, so
                            // the group node is what gets reselected and expanded later.
                            var ogClashItem = ((ClashResult)clashItem.ClashResult).Parent;

                            item = groupTest.Children.Where(x => x.Guid == ogClashItem.Guid).FirstOrDefault();

                            guid = item.Guid;
                            isGroup = true;
                            if (item is ClashResultGroup parentGroup)
                            {
                                // The nested result is copied, renamed on the copy and written
                                // back at its original index within the group. For example,
                                // renaming the second result of group G copies it, sets
                                // DisplayName to the text, and replaces child index 1 of G with
                                // the copy.
                                item = parentGroup.Children.Where(x => x.Guid == clashItem.Guid).FirstOrDefault().CreateCopy();
                                var index = parentGroup.Children.IndexOf(parentGroup.Children.Where(x => x.Guid == clashItem.Guid).FirstOrDefault());

                                if(item is ClashResult cr2)
                                {
                                    cr2.DisplayName = textBox.Text;
                                    rootTests.TestsReplaceWithCopy(parentGroup, index, cr2);
                                }
                                
                                               
                            }
                        }
                        textBox.IsReadOnly = true;
                        textBox.Focusable = false;
                        textBox.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0, 255, 255, 255));
                        updateForm();

                        // FindClashNode runs after updateForm has rebuilt the tree, so it locates
                        // the new node for guid. For a nested rename that node is the parent
                        // group, which is expanded so the renamed result is shown.
                        var node = FindClashNode(guid);

                        if (node != null)
                        {
                            if (isGroup)
                            {
                                node.IsExpanded = true;
                            }
                            clashListView.SelectedItems.Add(node);
                        }

                        trans.Commit();
                        // The linked-issue rename starts only after Commit, with the test Guid,
                        // the clash Guid and the new name. Its task is discarded, so the handler
                        // neither waits for it nor observes its exceptions.
                        _ = RenameLinkedIssueAsync(((SavedItem)clashItem.ClashTest).Guid, clashItem.Guid, textBox.Text);
                    }

                    catch (Exception ex)
                    {
                        LogError(ex);
                        trans.Dispose();
                    }
                    finally
                    {
                        trans.Dispose();
                    }

                }
                // Handlers are detached and list key handling is restored whether or not the
                // rename succeeded, and whether or not the row held a ClashItem.
                textBox.KeyDown -= new System.Windows.Input.KeyEventHandler(TextBox_KeyDown1);
                textBox.MouseLeave -= new System.Windows.Input.MouseEventHandler(TextBox_MouseLeave1);
                clashListView.PreviewKeyDown += new KeyEventHandler(clashListView_PreviewKeyDown_1);
                RegisterChanges();
                loadFunctions();
            }
        }
    }
}
