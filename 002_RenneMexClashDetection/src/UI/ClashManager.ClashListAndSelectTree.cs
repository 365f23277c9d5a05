/*
 * Builds and refreshes the clash tree shown in clashListView and supports the selection-tree panes
 * of the clash manager. ClashDataExtractor reads the clash tests of the main document and turns
 * their groups and results into ClashItem nodes. It takes either the union over the given test
 * GUIDs or everything assigned to the person picked in testlistview, sorts the rows with
 * _clashSort, and restores the earlier selection by GUID. It also keeps the filter toggle buttons
 * in line with the hidden-value sets. The other methods build SelectionModelItem and SelectionItem
 * trees from model items and saved selection sets, mark the nodes that match a current selection,
 * push IsSelected onto realized tree containers, and collapse or expand the top row of RootGrid.
 */
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using Autodesk.Navisworks.Api.Plugins;
using RenneMex;
using RenneMex.Clash_Detection.Function_Classes;
using RenneMex.Clash_Detection.Support_Classes;
using RenneMex.Clash_Detection.UI;
using SELTELOR.Licensing;
using LiveCharts;
using LiveCharts.Wpf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;

using Application = Autodesk.Navisworks.Api.Application;
using ContextMenu = System.Windows.Controls.ContextMenu;
using DataGrid = System.Windows.Controls.DataGrid;
using DateTime = System.DateTime;
using Grid = System.Windows.Controls.Grid;
using GroupItem = Autodesk.Navisworks.Api.GroupItem;
using Keyboard = System.Windows.Input.Keyboard;
using ListView = System.Windows.Controls.ListView;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Path = System.IO.Path;
using TabControl = System.Windows.Controls.TabControl;
using TabItem = System.Windows.Controls.TabItem;
using TextBox = System.Windows.Controls.TextBox;
using TreeNode = Aga.Controls.Tree.TreeNode;
using UserControl = System.Windows.Controls.UserControl;

using WinForms = System.Windows.Forms;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;


namespace RenneMex.Clash_Detection.UI
{
    /// <summary>
    /// Interaction logic for ClashManger.xaml
    /// </summary>
    public partial class ClashManager : UserControl
    {
        /// <summary>
        /// Each call builds the clash list model from scratch and discards the old nodes. Anything
        /// that must survive, such as the user's selection, is captured first and restored by GUID
        /// at the end.
        /// </summary>
        private void ClashDataExtractor(IList<Guid> testGuids)
        {
            //View scan results timeline: changing the test
            //selection can move rows in/out or pick a different
            //interference mode; drop the cached view-union set
            //so the refresh below rebuilds it (or clears it).
            _viewUnionRows = null;

            // The selection is kept as clash GUIDs rather than node references because the tree
            // model is replaced below, and the old TreeNode objects will not be in the new list.
            List<Guid> selectedGuids = new();

            foreach (var item in clashListView.SelectedItems)
            {
                // Only rows backed by a ClashItem contribute; nodes with other tags are skipped.
                if (item is TreeNode node && node.Tag is ClashItem clashItem)
                {
                    selectedGuids.Add(clashItem.Guid);
                }
            }

            // This index is a fallback, used only when none of the saved GUIDs is found after the
            // rebuild.
            int selectedIndex = clashListView.SelectedIndex;

            // This local collection shadows the Clashes member until it is assigned back after
            // both build branches.
            ObservableCollection<ClashItem> Clashes = new();

            Document doc = Application.MainDocument;
            DocumentClash clash = Application.MainDocument.GetClash();
            DocumentClashTests GuiTests = clash.TestsData;
            // Only the keys of this map are used below, for the GUID lookup and for the assignee
            // scan.
            Dictionary<ClashTest, GroupItem> clashTests = GroupingFunctions.GetClashTests(GuiTests);

            QueryTable();

            // The filters are read once and passed to every CreateClashGroup and CreateClashItem
            // call, so one rebuild applies a single consistent filter state.
            ClashFilterState filters = CurrentFilterState();

            // In include mode a button is checked as soon as any value is hidden. In the other
            // mode it is unchecked only when the hidden count reaches the full count for that
            // category. For example, with 3 entries in dictionaryofClashZones, 4 hidden zones (3 +
            // 1) leave the zone button unchecked.
            if (includeZone)
            {
                if (_hiddenZone.Count > 0)
                {
                    btnZoneFilter.IsChecked = true;
                }
                else
                {
                    btnZoneFilter.IsChecked= false;
                }
            }
            else
            {
                if(_hiddenZone.Count == (dictionaryofClashZones.Count +1))
                {
                    btnZoneFilter.IsChecked = false;
                }
                else
                {
                    btnZoneFilter.IsChecked = true;
                }
            }
            if(includeLevel)
            {
                if(_hiddenLevel.Count > 0)
                {
                    btnLevelFilter.IsChecked = true;
                }
                else
                {
                    btnLevelFilter.IsChecked = false;
                }
            }
            else
            {
                // Levels compare against d_Levels.Count, with no extra entry added.
                if (_hiddenLevel.Count == d_Levels.Count)
                {
                    btnLevelFilter.IsChecked = false;
                }
                else
                {
                    btnLevelFilter.IsChecked = true;
                }
            }

            if (includeStatuses)
            {
                if(_hiddenStatuses.Count > 0)
                {
                    btnStatusFilter.IsChecked = true;
                }
                else
                {
                    btnStatusFilter.IsChecked = false;
                }
            }
            else
            {
                // For statuses the full count is the fixed value 5 rather than a collection size.
                if (_hiddenStatuses.Count == 5)
                {
                    btnStatusFilter.IsChecked = false;
                }
                else
                {
                    btnStatusFilter.IsChecked = true;
                }
            }

            if (includeAssignee)
            {
                if(_hiddenAssignee.Count > 0)
                {
                    btnAssigneeFilter.IsChecked = true;
                }
                else
                {
                    btnAssigneeFilter.IsChecked = false;
                }
            }
            else
            {
                // As with zones, the full count is one more than the dictionary size.
                if(_hiddenAssignee.Count == dictionaryofAssignees.Count + 1)
                {
                    btnAssigneeFilter.IsChecked = false;
                }
                else
                {
                    btnAssigneeFilter.IsChecked = true;
                }
            }

            //Remember the exact selection so the multi-test union can
            //be rebuilt after tab switches (and later by the Scan
            //Results Timeline), which re-enter the in-tab path and
            //would otherwise fall back to the ComboBox pick.
            _shownTestGuids = new List<Guid>(testGuids);

            // Index 0 builds from the selected tests; any other index switches to assignee mode.
            if (CB_GroupClashesBy.SelectedIndex == 0)
            {
                //Union across every selected test, not just the first.
                foreach (Guid testGuid in testGuids)
                {
                    // This is a linear search over the test keys. A GUID with no matching test is
                    // skipped silently, so a stale GUID only shrinks the union.
                    ClashTest? clashtest = clashTests.Keys.Where(x => x.Guid == testGuid).FirstOrDefault();

                    if (clashtest != null)
                    {
                        SavedItemCollection children = clashtest.Children;
                        foreach (var parentItem in children)
                        {
                            // A group becomes a parent row, and its accepted results become child
                            // rows. A null from CreateClashGroup drops the whole group, results
                            // included.
                            if (parentItem is ClashResultGroup group)
                            {

                                ClashItem? parentClash = CreateClashGroup(group, filters);
                                if (parentClash != null)
                                {
                                    foreach (var childItem in group.Children)
                                    {
                                        if (childItem is ClashResult result)
                                        {
                                            ClashItem? childClash = CreateClashItem(result, filters);
                                            if (childClash != null)
                                            {
                                                parentClash.Children.Add(childClash);
                                            }

                                        }
                                    }
                                    // The group row is added even when CreateClashItem rejected
                                    // every one of its results, as long as the group itself
                                    // passed.
                                    Clashes.Add(parentClash);
                                }

                            }
                            else if (parentItem is ClashResult result)
                            {
                                // Ungrouped results at the top level of a test become root rows.
                                ClashItem? childClash = CreateClashItem(result, filters);
                                if (childClash != null)
                                {
                                    Clashes.Add(childClash);
                                }
                            }
                        }
                    }
                }
            }
            else
            {

                // The cast assumes testlistview holds ClashTestItem entries in assignee mode. A
                // missing selection, or a name that is not a key in dictionaryofAssignees, leaves
                // the list empty.
                ClashTestItem? selectedItem = (ClashTestItem?)testlistview.SelectedItem;

                // This if has no braces, so it guards the whole foreach below. The scan then
                // covers every test in the document, not only the selected ones.
                if (selectedItem != null && dictionaryofAssignees.ContainsKey(selectedItem.Name))
                foreach (var test in clashTests.Keys)
                {
                    foreach (var group in test.Children)
                    {
                        if (group is ClashResultGroup groupClash)
                        {
                            // Groups and top-level results are matched on AssignedTo against the
                            // dictionary value for the chosen name. A matching group keeps every
                            // child that CreateClashItem accepts, without checking that child's
                            // own AssignedTo.
                            if (groupClash.AssignedTo == dictionaryofAssignees[selectedItem.Name])
                            {
                                ClashItem? parentClash = CreateClashGroup(groupClash, filters);
                                if (parentClash != null)
                                {
                                    foreach (var result in groupClash.Children)
                                    {
                                        if (result is ClashResult children)
                                        {
                                            ClashItem? childClash = CreateClashItem(children, filters);
                                            if (childClash != null)
                                            {
                                                parentClash.Children.Add(childClash);
                                            }
                                        }
                                    }
                                    Clashes.Add(parentClash);
                                }

                            }
                        }
                        else if (group is ClashResult clashResult && clashResult.AssignedTo == dictionaryofAssignees[selectedItem.Name])
                        {
                            ClashItem? clashItem = CreateClashItem(clashResult, filters);
                            if (clashItem != null)
                            {
                                Clashes.Add(clashItem);
                            }
                        }
                    }

                }
            }
            // The member holds the unsorted collection; the tree receives a sorted sequence built
            // from it.
            this.Clashes = Clashes;


            // The comparer comes from the current sort column, so a refresh keeps the user's sort.
            IComparer<ClashItem> clashComparer = ClashComparer(_clashSort.Column);

            // _clashSort.Apply orders the rows with the comparer, and the result is wrapped in a
            // new ClashTreeModel that replaces the tree's content.
            clashListView.Model = new ClashTreeModel(_clashSort.Apply(Clashes, clashComparer));
            // The index is rebuilt right after the model swap, before the FindClashNode lookups
            // below, which must resolve to the new nodes.
            RebuildClashNodeIndex();

            if (selectedGuids.Count > 0 && clashListView.Items.Count > 0)
            {
                int matched = 0;
                foreach (Guid g in selectedGuids)
                {
                    TreeNode? node = FindClashNode(g);
                    if (node != null)
                    {
                        // Each found node is added to the selection, so every saved GUID still
                        // present is selected again.
                        clashListView.SelectedItems.Add(node);
                        matched++;
                    }
                }

                // Example: row 12 was selected, none of the saved GUIDs survive, and the new list
                // has 8 rows, so target is clamped to 7.
                if (matched == 0 && selectedIndex >= 0)
                {
                    int target = selectedIndex;
                    if (target > clashListView.Items.Count - 1)
                        target = clashListView.Items.Count - 1;
                    clashListView.SelectedIndex = target;
                }

                SetSelectionAnchor();
            }

        }

        /// <summary>
        /// Stores both row heights, sizes row 0 to its content and gives row 3 all remaining space.
        /// </summary>
        private void expander_Collapsed(object sender, RoutedEventArgs e)
        {
            try
            {
                // Layout is left unchanged while initializing or when StartFile() does not return
                // true.
                if (StartFile() == true && !_isInitializing)
                {
                    // Save current heights before collapsing
                    RowDefinition topRow = RootGrid.RowDefinitions[0];
                    RowDefinition bottomRow = RootGrid.RowDefinitions[3];

                    _savedTopRowHeight = topRow.Height;
                    _savedBottomRowHeight = bottomRow.Height;

                    // Collapse: header row sizes to content, bottom row takes the rest
                    topRow.Height = GridLength.Auto;
                    bottomRow.Height = new GridLength(1, GridUnitType.Star);

                    // Hide the splitter — nothing to resize
                    if (GS_ClashManager != null)
                        GS_ClashManager.Visibility = Visibility.Collapsed;

                    // Forces a layout pass so the new row sizes apply at once.
                    RootGrid.UpdateLayout();

                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so a layout failure stays inside this event
                // handler.
                LogError(ex);
            }
        }
        /// <summary>
        /// Undoes expander_Collapsed for the top row only. The bottom row goes back to star sizing,
        /// not to its saved height.
        /// </summary>
        private void expander_Expanded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (StartFile() == true && !_isInitializing)
                {
                    RowDefinition topRow = RootGrid.RowDefinitions[0];
                    RowDefinition bottomRow = RootGrid.RowDefinitions[3];

                    // Restore to saved height if we have one, otherwise use a default
                    if (_savedTopRowHeight != GridLength.Auto)
                    {
                        topRow.Height = _savedTopRowHeight;
                    }
                    else
                    {
                        // A saved height of Auto counts as no saved height, so the top row falls
                        // back to 180 device-independent units.
                        topRow.Height = new GridLength(180);
                    }

                    bottomRow.Height = new GridLength(1, GridUnitType.Star);

                    // Show the splitter again
                    if (GS_ClashManager != null)
                        GS_ClashManager.Visibility = Visibility.Visible;

                    RootGrid.UpdateLayout();

                }
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }



        /// <summary>
        /// Copies a ModelItem subtree into SelectionModelItem nodes, limited by the depth counter
        /// children: a node recurses only while children is below 2. Called with 0, the result
        /// holds the item, its children and its grandchildren, and the grandchildren get no child
        /// nodes of their own.
        /// </summary>
        private SelectionModelItem recursivePopModel(SelectionModelItem parent, int children, ModelItem modelItem)
        {
            if (children < 2)
            {
                // visiblefind Hidden and visiblemodel Visible mark this as a model node, the
                // opposite of the set nodes that SelectionSet1 builds.
                SelectionModelItem ReturnModel = new SelectionModelItem(parent)
                {
                    DisplayName = modelItem.DisplayName,
                    Model = modelItem,
                    IsExpanded = false,
                    IsSelected = false,
                    visiblefind = Visibility.Hidden,
                    visiblemodel = Visibility.Visible
                };
                if (modelItem.Children.Count() > 0)
                {
                    foreach (var item in modelItem.Children)
                    {
                        SelectionModelItem child = recursivePopModel(ReturnModel, children + 1, item);
                        ReturnModel.Children.Add(child);
                    }
                }
                return ReturnModel;
            }
            else
            {
                SelectionModelItem ReturnModel = new SelectionModelItem(parent)
                {
                    DisplayName = modelItem.DisplayName,
                    Model = modelItem,
                    IsExpanded = false,
                    IsSelected = false,
                    visiblefind = Visibility.Hidden,
                    visiblemodel = Visibility.Visible
                };
                return ReturnModel;

            }
        }

        /// <summary>
        /// Adds the saved item to parent as a SelectionItem subtree and returns parent itself. An
        /// item with an empty DisplayName gets no node of its own. If it is a group, its children
        /// are attached straight to parent, which flattens that level; if it is not a group, it is
        /// dropped.
        /// </summary>
        private SelectionItem SelectionSet1(SavedItem item, SelectionItem parent)
        {
            if (item.DisplayName == "")

            {
                if (item.IsGroup == true)

                {
                    foreach (SavedItem child in ((GroupItem)item).Children)
                    {
                        parent = SelectionSet1(child, parent);
                    }
                }
            }
            else
            {
                SelectionItem ReturnModel;

                SavedItem? set = null;
                if (item is SavedItem)

                {
                    // Set keeps the saved item so that selection code can later build a
                    // SelectionSource from it, as recursiveSearchSet does.
                    set = item as SavedItem;
                }
                ReturnModel = new SelectionItem(parent)
                {
                    DisplayName = item.DisplayName,
                    Set = set,
                    IsExpanded = false,
                    IsSelected = false,
                    visiblefind = Visibility.Visible,
                    visiblemodel = Visibility.Hidden
                };

                if (item.IsGroup == true)

                {
                    foreach (SavedItem child in ((GroupItem)item).Children)

                    {
                        // Each recursive call returns the parent it was given, so ReturnModel
                        // stays the same node while its children are added.
                        ReturnModel = SelectionSet1(child, ReturnModel);

                    }
                }
                // The node joins parent only after its whole subtree is built.
                parent.Children.Add(ReturnModel);

            }
            return parent;
        }

        //Keeps each virtualized TreeView container's IsSelected in sync
        //with the underlying view-model item. Needed because the page
        //regenerates its Standard/Sets SelectionItem trees on every
        //activation, which orphans the containers' bindings; pick/clear
        //that passes no IsFiltered branches would otherwise leave the
        //visuals stale.
        private void SyncVisualSelection(MultiSelectTreeView treeView, SelectionItem item)
        {
            // Only realized containers are found. Items whose containers have not been generated
            // return null and are left alone, but their children are still visited.
            MultiSelectTreeViewItem? container = ContainerFromItemRecursive(treeView, item);
            if (container != null && container.IsSelected != item.IsSelected)
                container.IsSelected = item.IsSelected;

            foreach (SelectionItem child in item.Children)
                SyncVisualSelection(treeView, child);
        }

        /// <summary>
        /// Does the same walk as SyncVisualSelection, but over the model-item tree.
        /// </summary>
        private void SyncVisualSelectionModel(MultiSelectTreeView treeView, SelectionModelItem item)
        {
            MultiSelectTreeViewItem? container = ContainerFromItemRecursive(treeView, item);
            if (container != null && container.IsSelected != item.IsSelected)
                container.IsSelected = item.IsSelected;

            foreach (SelectionModelItem child in item.Children)
                SyncVisualSelectionModel(treeView, child);
        }

        /// <summary>
        /// Searches depth-first through realized containers. It first asks the parent's own
        /// generator, then descends into each child container, and returns null when the item or
        /// any container on its path has not been generated. Each call can walk the whole realized
        /// tree, so syncing n items can cost up to n full walks.
        /// </summary>
        private static MultiSelectTreeViewItem? ContainerFromItemRecursive(ItemsControl parent, object item)
        {
            if (parent == null) return null;
            if (parent.ItemContainerGenerator.ContainerFromItem(item)
                is MultiSelectTreeViewItem direct)
                return direct;

            foreach (object child in parent.Items)
            {
                if (parent.ItemContainerGenerator.ContainerFromItem(child)
                    is not MultiSelectTreeViewItem childContainer) continue;

                MultiSelectTreeViewItem? found = ContainerFromItemRecursive(childContainer, item);
                if (found != null) return found;
            }

            return null;
        }

        private void recursiveModelItem(SelectionModelItem sitem, ModelItemCollection selectedItems)
        {
            // Converts the selection to a HashSet once, so each node check is a hash lookup
            // instead of a scan of the whole collection.
            recursiveModelItem(sitem, new HashSet<ModelItem>(selectedItems));
        }

        /// <summary>
        /// A node whose ModelItem is in the set is selected, and only its direct parent is
        /// expanded. The descendants of a matched node are not visited, so their IsSelected keeps
        /// its old value. An unmatched node is cleared and its children are checked.
        /// </summary>
        private void recursiveModelItem(SelectionModelItem sitem, HashSet<ModelItem> selectedSet)
        {
            if (selectedSet.Contains(sitem.Model))
            {
                if (sitem.parent != null)
                {
                    sitem.parent.IsExpanded = true;
                }
                sitem.IsSelected = true;

            }
            else
            {
                sitem.IsSelected = false;
                foreach (var child in sitem.Children)
                {
                    recursiveModelItem(child, selectedSet);
                }
            }
        }

        /// <summary>
        /// This is the set-tree counterpart of recursiveModelItem. A node matches when the
        /// SelectionSource built from its Set equals (==) any source in the current selection, and
        /// a new source is created for each comparison. On a match the node is selected, its parent
        /// is expanded, and the descent stops there. Otherwise the node is cleared and its children
        /// are checked.
        /// </summary>
        private void recursiveSearchSet(SelectionItem sitem, SelectionSourceCollection selectedItems)
        {
            bool isNotFound = true;
            foreach (SelectionSource ss in selectedItems)
            {
                if (Application.MainDocument.SelectionSets.CreateSelectionSource(sitem.Set) == ss)
                {
                    isNotFound = false;
                    if (sitem.parent != null)
                    {
                        sitem.parent.IsExpanded = true;
                    }
                    sitem.IsSelected = true;
                }
            }
            if (isNotFound)
            {
                sitem.IsSelected = false;
            }
            else
            {
                return;
            }

            if (sitem.Children.Count > 0)
            {
                foreach (SelectionItem item in sitem.Children)
                {
                    recursiveSearchSet(item, selectedItems);
                }
            }
        }

        /// <summary>
        /// Builds two separate trees from the same root so that the A and B panes hold independent
        /// selection state. Both trees are replaced on every call, which is why SyncVisualSelection
        /// is needed afterwards.
        /// </summary>
        private void populateSearchSets()
        {
            if (StartFile() == true && !_isInitializing)
            {
                SavedItem searchSetRoot;
                searchSetRoot = Application.MainDocument.SelectionSets.RootItem;
                Search_Sets = new SelectionItem(null);
                Search_SetsB = new SelectionItem(null);
                Search_Sets = SelectionSet1(searchSetRoot, Search_Sets);
                Search_SetsB = SelectionSet1(searchSetRoot, Search_SetsB);
            }
        }

        /// <summary>
        /// Fills the combos for the A and B sources, the test type and the unit. Each combo keeps
        /// its current index, or 0 when nothing is selected, and that index is read before
        /// ItemsSource is reassigned so the earlier pick is restored.
        /// </summary>
        private void populateSelectTab()
        {

            List<string> selectionOptions = new List<string>();
            selectionOptions = new List<string> { "Standard", "Sets" };

            int index;
            if (cb_SelectionA.SelectedIndex == -1)
            {
                index = 0;
            }
            else
            {
                index = cb_SelectionA.SelectedIndex;
            }

            cb_SelectionA.ItemsSource = selectionOptions;
            cb_SelectionA.SelectedIndex = index;

            // Index 0 shows the model tree; any other index shows the search-set tree.
            if (index == 0)
            {
                tl_SelectionA.DataContext = Model_Items;
            }
            else
            {
                tl_SelectionA.DataContext = Search_Sets;
            }

            selectionOptions = new List<string> { "Standard", "Sets" };

            if (cb_SelectionB.SelectedIndex == -1)
            {
                index = 0;
            }
            else
            {
                index = cb_SelectionB.SelectedIndex;
            }

            cb_SelectionB.ItemsSource = selectionOptions;
            cb_SelectionB.SelectedIndex = index;

            if (index == 0)
            {
                tl_SelectionB.DataContext = Model_ItemsB;
            }
            else
            {
                tl_SelectionB.DataContext = Search_SetsB;
            }

            // The type and unit combos only receive their items and an index here; no DataContext
            // depends on them.
            selectionOptions = new List<string> { "Hard", "Hard (Conservative)", "Clearance", "Duplicates" };

            if (cb_TestType.SelectedIndex == -1)
            {
                index = 0;
            }
            else
            {
                index = cb_TestType.SelectedIndex;
            }

            cb_TestType.ItemsSource = selectionOptions;
            cb_TestType.SelectedIndex = index;

            selectionOptions = new List<string> { "ft", "in", "m", "cm", "mm", "km", "yd", "mi" };

            if (cb_TestUnit.SelectedIndex == -1)
            {
                index = 0;
            }
            else
            {
                index = cb_TestUnit.SelectedIndex;
            }

            cb_TestUnit.ItemsSource = selectionOptions;
            cb_TestUnit.SelectedIndex = index;

        }

    }
}
