using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using RenneMex.Clash_Detection.Function_Classes;
using RenneMex.Clash_Detection.Support_Classes;

namespace RenneMex.Clash_Detection.UI
{
    // This class handles the navigation and interaction with the clash lists in the Clash Manager UI, including populating clash tests, populating individual clashes, and responding to user selections.
    public partial class ClashManager
    {

        /// <summary>
        /// This method handles the left mouse button up event for the clash list. It sets the appearance flag, updates the toggle buttons for clash view, and calls the method to update the view based on the selected items in the clash list. It also invokes unloading and registration methods for changes.
        /// </summary>
        private void clashListView_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            UnRegisterChanges();
            unloadFunctions();
            try
            {
                // Clicking a clash switches the saved view mode to 2, the mode in which a test
                // selection highlights all clashes.
                Properties.Settings.Default.ClashView = 2;
                Properties.Settings.Default.Save();
                appearanceClick = false;
                clashView.IsChecked = true;
                resetView.IsChecked = false;
                this.updateView();
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
            // Listeners are attached again after the catch and not in a finally, so an exception
            // thrown from LogError would leave them detached.
            RegisterChanges();
            loadFunctions();
        }

        /// <summary>
        /// This method handles the left mouse button up event for the test list. It checks if a clash test is selected, then calls the method to populate clashes based on the selected test. It also handles the highlighting of all clashes if the results tab is selected and the clash view setting is set to "all".
        /// </summary>
        private void testlistview_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (testlistview.SelectedItem != null)
            {
                UnRegisterChanges();
                unloadFunctions();
                try
                {
                    populateclashes();
                    // The first clash is selected so the clash view shows a result straight after
                    // the test changes.
                    if (((ItemsControl)clashListView).Items.Count > 0) ((Selector)clashListView).SelectedIndex = 0;
                    RefreshInverted = true;
                    // The stored model selections are cleared so nothing from the previous test
                    // stays highlighted.
                    ModelItem1 = new ModelItemCollection();
                    ModelItem2 = new ModelItemCollection();
                    if (resultTab.IsSelected && Properties.Settings.Default.ClashView == 2) HighlightAllClashes();

                    // Group-by index 1 returns early, so the select tab keeps its lock state and
                    // no single test is loaded.
                    if (CB_GroupClashesBy.SelectedIndex == 1) { RegisterChanges(); loadFunctions(); return; }

                    if (testlistview.SelectedItems.Count > 1) SetSelectTabLocked(true);
                    else
                    {
                        SetSelectTabLocked(false);
                        var doc = Application.MainDocument;
                        var clash = doc.GetClash();
                        var clashTests = clash.TestsData;
                        var clashTestsReorderd = GroupingFunctions.GetClashTests(clashTests);

                        var test = clashTestsReorderd.Keys.Where(x => x.Guid == ((ClashTestItem)testlistview.SelectedItem).Guid).FirstOrDefault();
                        populateClash(test);
                    }
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
                RegisterChanges();
                loadFunctions();
            }
        }

        /// <summary>
        /// This method handles the preview key up event for the test list. It checks if the key pressed is the up or down arrow key and if a clash test is selected. If so, it calls the method to populate clashes based on the selected test. It also handles the highlighting of all clashes if the results tab is selected and the clash view setting is set to "all".
        /// </summary>
        private void testlistview_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            // Only arrow keys change the test here. The same refresh as a mouse click runs once
            // the key is released, after the selection has already moved.
            if (e.Key == Key.Up && testlistview.SelectedItem != null)
            {
                UnRegisterChanges();
                unloadFunctions();
                try
                {
                    populateclashes();
                    if (((ItemsControl)clashListView).Items.Count > 0) ((Selector)clashListView).SelectedIndex = 0;
                    RefreshInverted = true;
                    ModelItem1 = new ModelItemCollection();
                    ModelItem2 = new ModelItemCollection();
                    if (resultTab.IsSelected && Properties.Settings.Default.ClashView == 2) HighlightAllClashes();

                    if (CB_GroupClashesBy.SelectedIndex == 1) { RegisterChanges(); loadFunctions(); return; }

                    if (testlistview.SelectedItems.Count > 1) SetSelectTabLocked(true);
                    else
                    {
                        SetSelectTabLocked(false);
                        var doc = Application.MainDocument;
                        var clash = doc.GetClash();
                        var clashTests = clash.TestsData;
                        var clashTestsReorderd = GroupingFunctions.GetClashTests(clashTests);

                        var test = clashTestsReorderd.Keys.Where(x => x.Guid == ((ClashTestItem)testlistview.SelectedItem).Guid).FirstOrDefault();
                        populateClash(test);
                    }
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
                RegisterChanges();
                loadFunctions();
            }

            // Down runs the same refresh as Up.
            if (e.Key == Key.Down && testlistview.SelectedItem != null)
            {
                UnRegisterChanges();
                unloadFunctions();
                try
                {
                    populateclashes();
                    if (((ItemsControl)clashListView).Items.Count > 0) ((Selector)clashListView).SelectedIndex = 0;
                    RefreshInverted = true;
                    ModelItem1 = new ModelItemCollection();
                    ModelItem2 = new ModelItemCollection();
                    if (resultTab.IsSelected && Properties.Settings.Default.ClashView == 2) HighlightAllClashes();

                    if (CB_GroupClashesBy.SelectedIndex == 1) { RegisterChanges(); loadFunctions(); return; }

                    if (testlistview.SelectedItems.Count > 1) SetSelectTabLocked(true);
                    else
                    {
                        SetSelectTabLocked(false);
                        var doc = Application.MainDocument;
                        var clash = doc.GetClash();
                        var clashTests = clash.TestsData;
                        var clashTestsReorderd = GroupingFunctions.GetClashTests(clashTests);

                        var test = clashTestsReorderd.Keys.Where(x => x.Guid == ((ClashTestItem)testlistview.SelectedItem).Guid).FirstOrDefault();
                        populateClash(test);
                    }
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
                RegisterChanges();
                loadFunctions();
            }
        }
    }
}
