/*
 * Focuses the Navisworks view on one selected clash, expands or collapses every indexed clash
 * group, and sets the status of the selected clash results or groups. Each method reads the
 * selection from clashListView, whose TreeNode tags hold ClashItem objects carrying the Guid of a
 * document saved item. Status edits run in one document transaction, with change handlers unhooked
 * beforehand and rehooked in finally.
 */
using Autodesk.Navisworks.Api.Clash;
using RenneMex.Clash_Detection.Function_Classes;
using RenneMex.Clash_Detection.Support_Classes;
using Aga.Controls.Tree;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using DataFormats = System.Windows.DataFormats;
using DragEventArgs = System.Windows.DragEventArgs;
using MessageBox = System.Windows.MessageBox;
using System.Windows;
using System.Windows.Media;
using Autodesk.Navisworks.Api;
using RenneMex.Properties;
using SELTELOR.Licensing;
using Application = Autodesk.Navisworks.Api.Application;
using Clipboard = System.Windows.Clipboard;
using ListBox = System.Windows.Controls.ListBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Point = System.Drawing.Point;
using TreeView = System.Windows.Controls.TreeView;
using ClashResult = Autodesk.Navisworks.Api.Clash.ClashResult;
using ClashTest = Autodesk.Navisworks.Api.Clash.ClashTest;
using DocumentClash = Autodesk.Navisworks.Api.Clash.DocumentClash;
using DocumentClashTests = Autodesk.Navisworks.Api.Clash.DocumentClashTests;

namespace RenneMex.Clash_Detection.UI
{
    public partial class ClashManager
    {
        private void FocusSelectedClash()
        {

            // Focus needs exactly one selected row, so zero or several rows return without
            // changing the view.
            if (clashListView.SelectedItems.Count != 1)
                return;

            ClashItem item = (ClashItem)((TreeNode)clashListView.SelectedItem).Tag;
            DocumentClashTests clashTests = Autodesk.Navisworks.Api.Application.MainDocument.GetClash().TestsData;

            SavedItem savedItem = clashTests.ResolveGuid(item.Guid);

            // An unresolved Guid or an item that is not an IClashResult ends the method here.
            IClashResult result = savedItem as IClashResult;
            if (result == null)
                return;

            // If deserialization throws, the error is logged and current stays null, so the
            // padding falls back to 1.524 meters.
            ViewpointExportOptions current = null;
            try
            {
                current = JsonConvert.DeserializeObject<ViewpointExportOptions>(Settings.Default.ViewpointExportPreferences);
            }
            catch (Exception ex)
            {
                LogError(ex);
            }

            // Only the focus padding comes from saved preferences. The camera, the clash focus
            // section with zero top and bottom offsets and the circle flag are fixed, and the
            // projection is copied from the current viewpoint.
            ViewpointExportOptions options = new ViewpointExportOptions
            {
                Camera = "Current",
                Projection = Autodesk.Navisworks.Api.Application.MainDocument.CurrentViewpoint.CreateCopy().Projection == ViewpointProjection.Perspective ? "Perspective" : "Orthographic",
                Section = true,
                SectionMode = "Clash focus",
                FocusPaddingMeters = current?.FocusPaddingMeters ?? 1.524,
                TopMeters = 0,
                BottomMeters = 0,
                CircleClash = false,
            };

            options.ValidateView(validateFocusOffsets: true);

            // Stores clash view mode 2 and syncs the two toggles so that clash view shows checked
            // and reset view unchecked.
            Settings.Default.ClashView = 2;
            clashView.IsChecked = true;
            resetView.IsChecked = false;

            ClashViewService.ViewSettings(result.Selection1, result.Selection2);
            ViewpointService.ConfigureClash(savedItem, LinkedIssueSync.Level(savedItem.Guid, result.Center), options, false);
        }

        private void ExpandClashGroups(bool expand)
        {
            // Iterates over a copy of the index values.
            foreach (TreeNode node in _clashNodeIndex.Values.ToList())
            {
                node.IsExpanded = expand;
            }

            // Rebuilds the node index after every node's expansion state has been set.
            RebuildClashNodeIndex();
        }

        private void SetSelectedClashStatus(ClashResultStatus status)
        {
            // A set gives fast Guid lookups for the loops below.
            HashSet<Guid> selectedGuids = new HashSet<Guid>(
                clashListView.SelectedItems.Cast<TreeNode>().Select(n => ((ClashItem)n.Tag).Guid));

            // Handlers are restored in finally, even when an edit throws.
            unloadFunctions();
            UnRegisterChanges();
            try
            {
                DocumentClashTests clashTests = Autodesk.Navisworks.Api.Application.MainDocument.GetClash().TestsData;

                // Every status edit shares this one transaction, so an exception before Commit
                // leaves the whole batch uncommitted.
                using (Transaction transaction = Autodesk.Navisworks.Api.Application.MainDocument.BeginTransaction("Set clash status"))
                {
                    foreach (ClashTest test in GroupingFunctions.GetClashTests(clashTests).Keys)
                    {
                        foreach (SavedItem child in test.Children.ToList())
                        {
                            // A selected result or group at the top level of a test is edited
                            // itself. For a selected group, its inner results are not visited
                            // separately.
                            if (selectedGuids.Contains(child.Guid))
                            {
                                // edit this result or group directly
                                if (child is ClashResult result)
                                    clashTests.TestsEditResultStatus(result, status, new Assignee());
                                else if (child is ClashResultGroup result2)
                                    clashTests.TestsEditResultStatus(result2, status, new Assignee());
                            }
                            else if (child is ClashResultGroup group)
                            {
                                // group is not selected, edit selected results inside it
                                foreach (ClashResult result in group.Children.OfType<ClashResult>().ToList())
                                {
                                    // The search goes only two levels below each test: its direct
                                    // children and the results directly inside unselected groups.
                                    if (selectedGuids.Contains(result.Guid))
                                        clashTests.TestsEditResultStatus(result, status, new Assignee());
                                }
                            }
                        }
                    }

                    transaction.Commit();
                }

                // Runs only after a successful commit.
                RefreshAfterClashEdit();
            }
            catch (Exception ex)
            {
                // The error is logged and also shown to the user in a message box with the
                // transaction's title.
                LogError(ex);
                MessageBox.Show(ex.Message, "Set clash status");
            }
            finally
            {
                // Rehooks the handlers and functions in reverse order of their removal above.
                RegisterChanges();
                loadFunctions();
            }
        }
    }
}
