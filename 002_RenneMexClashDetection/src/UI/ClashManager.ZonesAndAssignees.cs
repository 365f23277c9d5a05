/*
 * Records, discards and writes per-clash zone rows in the document database, and handles the
 * assignee dialog and the assignee combo box. Zone edits can be queued with QueueClashZone and
 * written together by FlushClashZones, and the shared pending list can be trimmed back to a
 * checkpoint from PendingClashZoneCheckpoint. AddClashZones, UpdateClashZones and DeleteClashZones
 * each run one statement in their own transaction. The assignee combo path edits the clash results
 * inside one Navisworks transaction, refreshes and re-selects the touched rows, and only
 * afterwards pushes the new assignee to ACC for every issue id read from the clash comments.
 */
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using Autodesk.Navisworks.Api.Data;
using Autodesk.Navisworks.Api.DocumentParts;
using Autodesk.Navisworks.Api.Interop.ComApi;
using Autodesk.Navisworks.Api.Plugins;
using RenneMex.Clash_Detection.UI;
using RenneMex.Clash_Detection.Support_Classes;
using RenneMex.Clash_Detection.Issue_Classes;
using LiveCharts;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Collections.Generic;
using System.Collections;
using System.Timers;
using System.Windows.Forms;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using Aga.Controls.Tree;
using LiveCharts.Wpf;
using System.Threading.Tasks;
using System.Net.Http.Headers;
using System.Linq;
using System.Data;
using System.Security.Policy;
using Document = Autodesk.Navisworks.Api.Document;

using Path = System.IO.Path;
using Application = Autodesk.Navisworks.Api.Application;
using TreeNode = Aga.Controls.Tree.TreeNode;
using DataTable = System.Data.DataTable;
using Autodesk.Navisworks.Api.Clash;

namespace RenneMex.Clash_Detection.UI
{
    /// <summary>
    /// Interaction logic for ClashManager.xaml
    /// </summary>
    public partial class ClashManager : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Walks a tree of saved items depth-first, adding the Guid of every ClashResult found at
        /// any depth and descending into each ClashResultGroup; other item types are skipped. The
        /// HashSet drops duplicates, and an empty sequence leaves it unchanged.
        /// </summary>
        private static void CollectClashGuids(IEnumerable<SavedItem> items, HashSet<Guid> guids)
        {
            foreach (SavedItem item in items)
            {
                if (item is ClashResult result)
                {
                    guids.Add(result.Guid);
                }
                else if (item is ClashResultGroup group)
                {
                    CollectClashGuids(group.Children, guids);
                }
            }
        }

        public static int PendingClashZoneCheckpoint
        {
            // The checkpoint is just the current queue length; passing it later to
            // DiscardPendingClashZones removes only the entries queued after this moment.
            get { return _pendingZoneWrites.Count; }
        }

        public static void DiscardPendingClashZones(int checkpoint)
        {
            // Clamps the checkpoint into the valid range, so a negative value acts as 0 and a
            // value past the end removes nothing. Example: with 5 queued entries, a checkpoint of
            // 3 removes entries 3 and 4, while 9 clamps to 5 and does nothing.
            checkpoint = Math.Max(0, Math.Min(checkpoint, _pendingZoneWrites.Count));
            for (int i = checkpoint; i < _pendingZoneWrites.Count; i++)
            {
                // Entries whose guid string does not parse are still dropped from the queue below,
                // but nothing is removed from dictionaryofClashZones for them.
                if (Guid.TryParse(_pendingZoneWrites[i].Item1, out Guid guid))
                    dictionaryofClashZones.Remove(guid);
            }
            // Truncates the queue after the dictionary cleanup, because that loop reads the very
            // entries being removed here.
            _pendingZoneWrites.RemoveRange(checkpoint, _pendingZoneWrites.Count - checkpoint);
        }

        public static void QueueClashZone(string guid, string zone)
        {
            // Only appends to the in-memory list; nothing reaches the database until
            // FlushClashZones runs.
            _pendingZoneWrites.Add((guid, zone));
        }

        public static void FlushClashZones()
        {
            // An empty queue returns before a database transaction is opened.
            if (_pendingZoneWrites.Count == 0)
                return;

            try
            {
                DocumentDatabase database = Application.MainDocument.Database;
                using (NavisworksTransaction trans = database.BeginTransaction(DatabaseChangedAction.Edited))
                {
                    NavisworksCommand cmd = trans.Connection.CreateCommand();
                    // INSERT OR REPLACE lets a queued zone overwrite a row that already exists for
                    // the same clash instead of adding a second one.
                    cmd.CommandText = "INSERT OR REPLACE INTO clash_zones(clash_guid, zone) VALUES(@p1, @p3);";
                    // The parameters are created once with empty placeholders and then reassigned
                    // for each entry, so one command is reused for the whole batch.
                    cmd.Parameters.AddWithValue("@p1", "");
                    cmd.Parameters.AddWithValue("@p3", "");
                    // All queued rows are written inside the single transaction and committed
                    // together after the loop.
                    foreach (var pending in _pendingZoneWrites)
                    {
                        string guid = pending.Item1;
                        string zone = pending.Item2;
                        cmd.Parameters["@p1"].Value = guid;
                        cmd.Parameters["@p3"].Value = zone;
                        cmd.ExecuteNonQuery();
                    }
                    trans.Commit();
                }
            }
            catch (Exception ex)
            {
                // A failure is only logged and not rethrown, so callers do not learn whether the
                // batch was committed.
                LogError(ex);
            }
            finally
            {
                // The queue is cleared whether or not the commit succeeded, so failed entries are
                // not retried on a later flush.
                _pendingZoneWrites.Clear();
            }
        }

        /// <summary>
        /// Plain INSERT in its own transaction, with no catch here, so any database error reaches
        /// the caller.
        /// </summary>
        public static void AddClashZones(string guid, string zone)
        {
            DocumentDatabase database = Application.MainDocument.Database;
            using (NavisworksTransaction trans = database.BeginTransaction(DatabaseChangedAction.Edited))
            {
                NavisworksCommand cmd = trans.Connection.CreateCommand();
                cmd.Parameters.AddWithValue("@p1", guid);
                cmd.Parameters.AddWithValue("@p3", zone);
                string sql = "INSERT INTO clash_zones(clash_guid, zone) VALUES(@p1, @p3);";
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
                trans.Commit();
            }
        }

        private void UpdateClashZones(string guid, string zone)
        {
            DocumentDatabase database = Application.MainDocument.Database;
            using (NavisworksTransaction trans = database.BeginTransaction(DatabaseChangedAction.Edited))
            {
                NavisworksCommand cmd = trans.Connection.CreateCommand();
                // Changes only rows that already exist for the guid; if none match, nothing is
                // written and no row is created.
                string sql = "UPDATE clash_zones SET zone=@p1 WHERE clash_guid=@p2;";
                cmd.Parameters.AddWithValue("@p1", zone);
                cmd.Parameters.AddWithValue("@p2", guid);
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
                trans.Commit();
            }
        }

        /// <summary>
        /// Removes every zone row for the given clash guid in its own transaction.
        /// </summary>
        private void DeleteClashZones(string guid)
        {
            DocumentDatabase database = Application.MainDocument.Database;
            using (NavisworksTransaction trans = database.BeginTransaction(DatabaseChangedAction.Edited))
            {
                NavisworksCommand cmd = trans.Connection.CreateCommand();
                string sql = "DELETE FROM clash_zones WHERE clash_guid=@p1;";
                cmd.Parameters.AddWithValue("@p1", guid);
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
                trans.Commit();
            }
        }

        /// <summary>
        /// Async void event handler that wraps the Task version so any exception is logged here
        /// rather than escaping the event handler.
        /// </summary>
        private async void btn_Asignees_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await btn_Asignees_ClickAsync(sender, e);
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }


        private async Task btn_Asignees_ClickAsync(object sender, RoutedEventArgs e)
        {
            // Re-entrancy guard: a second click while the first is still running returns at once,
            // and the button is also disabled until the finally block.
            if (_assigneeInitialized)
                return;

            _assigneeInitialized = true;
            btn_Asignees.IsEnabled = false;

            // These calls are paired with loadFunctions and RegisterChanges in the finally block,
            // so they are undone even when the dialog path throws.
            unloadFunctions();
            UnRegisterChanges();

            try
            {
                if (alg == null)
                {
                    btn_Asignees.Content = "Loading...";

                    // The dialog is built asynchronously, and the button shows a loading text
                    // until it is ready.
                    alg = await Asignee.CreateAsync();

                    btn_Asignees.Content = "Asignees";

                    // Clearing alg when the window closes lets the next click create a new dialog
                    // instead of skipping it.
                    alg.Closed += (sender1, args) =>
                    {
                        alg = null;
                    };

                    alg.ShowDialog(); // modal → blocks until closed
                }

                // The table and form are reloaded after the modal dialog closes, and also when alg
                // was already set and no dialog was shown.
                QueryTable();
                updateForm();
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
            finally
            {
                // Resetting the guard, the button state and its text here keeps the button usable
                // after either success or failure.
                _assigneeInitialized = false;
                btn_Asignees.IsEnabled = true;
                btn_Asignees.Content = "Asignees";

                loadFunctions();
                RegisterChanges();
            }
        }


        //Assigns the designated Person to a Clash or a Group of Clashs
        //Also updates ACC with the new Changes to the Assignees
        //Part of the creation of the ClashResult Form
        private async void cbt_asignee_DropDownClosed(object sender, EventArgs e)
        {
            try
            {
                await cbt_asignee_DropDownClosedAsync(sender, e);
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        /// <summary>
        /// Applies the chosen assignee and the Reviewed status to one clash or to every selected
        /// clash, collecting ACC issue ids on the way. The model edit is committed before any
        /// network call, so ACC is updated only after local editing has finished.
        /// </summary>
        private async Task cbt_asignee_DropDownClosedAsync(object sender, EventArgs e)
        {
            unloadFunctions();
            UnRegisterChanges();
            // Status holds the selected combo text and is used as the key into
            // dictionaryofAssignees; a text with no entry there throws, which the catch block
            // logs.
            string status = "";
            List<string> clashIds = new List<string>();
            // The edits below are grouped under this single named document transaction and
            // committed once after every selected clash is processed.
            Transaction transaction = Application.MainDocument.BeginTransaction("Change Assignee");
            try
            {
                //Keeps track on Clashes that are in a Group and Clashes that are in a ClashTest. True is for groups False is for Tests
                List<(Guid, bool)> clashgroups = new List<(Guid, bool)>();

                // Passed to IndexTestChildren on each loop iteration so the Guid lookups for every
                // selected clash's parent test share one map.
                Dictionary<Guid, Dictionary<Guid, SavedItem>> savedItemsByParentTest = new Dictionary<Guid, Dictionary<Guid, SavedItem>>();

                DocumentClash clash = Application.MainDocument.GetClash();
                DocumentClashTests tests = clash.TestsData;
                ClashTest parentTest;
                //Identifies who was assigned 
                if (sender is System.Windows.Controls.ComboBox cmbbx)
                {
                    // The DataContext of the combo box is the row's ClashItem, which identifies
                    // the clash being edited and its test.
                    if (cmbbx.SelectedItem != null)
                        status = cmbbx.SelectedItem.ToString();
                    var cliptem = cmbbx.DataContext;
                    if (cliptem is ClashItem clitem)
                    {
                        parentTest = clitem.ClashTest;
                        //This proved to be a nightmare as it was hard to make Navisworks update if it was a group of Clashes. It needed a special instance.
                        if (clashListView.SelectedItems.Count > 1 && clashListView.SelectedItems.Cast<TreeNode>().Where(x => x.Tag as ClashItem == clitem).Count() > 0)
                        {
                            //Check to see if the selected Clashes contain the Current Clash Pulled Up in terms of literal symboblism
                            var containsthisclash = clashListView.SelectedItems.Cast<TreeNode>().Where(x => x.Tag as ClashItem == clitem);
                            // The multi-select edit is applied only when the combo box's own row
                            // is part of the selection. Otherwise the single edit below runs.
                            if (containsthisclash.Count() > 0)
                            {
                                //Iterated for Every Clash in Selected Item
                                foreach (object item in clashListView.SelectedItems)
                                {
                                    // The multi-select branch runs only when more than one row is
                                    // selected and the combo's own row is among them; otherwise
                                    // the single-item branch below handles just this row.
                                    string clashid = "";
                                    TreeNode node = (TreeNode)item;
                                    // clitem and parentTest are reassigned for each selected node,
                                    // so each edit uses that node's own clash and test.
                                    clitem = (ClashItem)node.Tag;
                                    parentTest = clitem.ClashTest;
                                    //Find the Item in the ClashTest
                                    IndexTestChildren(savedItemsByParentTest, parentTest).TryGetValue(clitem.Guid, out SavedItem item2);
                                    // A hit means the clash is a direct child of its test and can
                                    // be edited in place through the tests API.
                                    if (item2 is ClashResult newclashresult)
                                    {
                                        //Get the ClashID to update the assignee on ACC side
                                        foreach (Comment comment in newclashresult.Comments)
                                        {
                                            // Only the first comment containing the marker is
                                            // used; the issue id is the text between the first and
                                            // second slash, so a body shaped like prefix/abc/rest
                                            // yields abc.
                                            if (comment.Body.Contains("EZ_Issues/"))
                                            {
                                                clashid = comment.Body.Split('/')[1];
                                                break;
                                            }
                                        }
                                        //Update Clash
                                        tests.TestsEditResultAssignedTo(newclashresult, dictionaryofAssignees[status]);
                                        tests.TestsEditResultStatus(newclashresult, ClashResultStatus.Reviewed, new Assignee());
                                    }
                                    // Groups are handled the same way; a group's own comments
                                    // supply the issue id.
                                    if (item2 is ClashResultGroup newgroupclashresult)
                                    {
                                        foreach (Comment comment in newgroupclashresult.Comments)
                                        {
                                            if (comment.Body.Contains("EZ_Issues/"))
                                            {
                                                clashid = comment.Body.Split('/')[1];
                                                break;
                                            }
                                        }
                                        tests.TestsEditResultAssignedTo(newgroupclashresult, dictionaryofAssignees[status]);
                                        tests.TestsEditResultStatus(newgroupclashresult, ClashResultStatus.Reviewed, new Assignee());
                                    }
                                    //This was essential to get a new Guid as we cannot "update" the Assignee
                                    if (item2 == null)
                                    {
                                        //get the item that it is part of.
                                        IndexTestChildren(savedItemsByParentTest, parentTest).TryGetValue(clitem.ClashResult.Parent.Guid, out SavedItem item5);
                                        // A miss means the clash sits inside a group, so the group
                                        // found through the parent Guid is edited instead, and the
                                        // true flag marks it for expansion later.
                                        if (item5 != null)
                                        {
                                            clashgroups.Add((item5.Guid, true));

                                            if (item5 is ClashResultGroup item1)
                                            {
                                                // The nested result is copied, the copy gets the new
                                                // status and assignee, and then it replaces the
                                                // original at the same index in the group.
                                                item2 = item1.Children.Where(x => x.Guid == clitem.Guid).FirstOrDefault().CreateCopy();
                                                // The index is found from the same Guid match, so
                                                // the copy goes back into the original's position.
                                                var index = item1.Children.IndexOf(item1.Children.Where(x => x.Guid == clitem.Guid).FirstOrDefault());
                                                if (item2 is ClashResult newclashresult1)
                                                {
                                                    newclashresult1.Status = ClashResultStatus.Reviewed;
                                                    newclashresult1.AssignedTo = dictionaryofAssignees[status];
                                                    tests.TestsReplaceWithCopy(item5, index, newclashresult1);
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Direct edits are recorded with false, so their rows are
                                        // re-selected without expanding anything.
                                        if (item2 != null)
                                            clashgroups.Add((item2.Guid, false));
                                    }
                                    // Clashes without a marker comment are edited locally but
                                    // never pushed to ACC.
                                    if (clashid != "")
                                        clashIds.Add(clashid);
                                }
                            }
                        }
                        else
                        {
                            //Same as above but for a Single Item
                            string clashid = "";
                            // Searches only the test's direct children, so a clash nested in a
                            // group gives null here and goes through the group path below.
                            var item2 = parentTest.Children.Where(x => x.Guid == clitem.Guid).FirstOrDefault();
                            //this is duplicated here because TestEditResultsAssignedTo does not keep track of a ClashResultGroup and ClashResult

                            if (item2 is ClashResult newclashresult)
                            {
                                foreach (Comment comment in newclashresult.Comments)
                                {
                                    if (comment.Body.Contains("EZ_Issues/"))
                                    {
                                        clashid = comment.Body.Split('/')[1];
                                        break;
                                    }
                                }
                                tests.TestsEditResultAssignedTo(newclashresult, dictionaryofAssignees[status]);
                                tests.TestsEditResultStatus(newclashresult, ClashResultStatus.Reviewed, new Assignee());
                            }
                            if (item2 is ClashResultGroup newgroupclashresult)
                            {
                                foreach (Comment comment in newgroupclashresult.Comments)
                                {
                                    if (comment.Body.Contains("EZ_Issues/"))
                                    {
                                        clashid = comment.Body.Split('/')[1];
                                        break;
                                    }
                                }
                                tests.TestsEditResultAssignedTo(newgroupclashresult, dictionaryofAssignees[status]);
                                tests.TestsEditResultStatus(newgroupclashresult, ClashResultStatus.Reviewed, new Assignee());
                            }
                            if (item2 == null)
                            {
                                // The parent group is found among the test's direct children by
                                // the parent Guid of the row's clash result.
                                var item4 = parentTest.Children.Where(x => x.Guid == clitem.ClashResult.Parent.Guid).FirstOrDefault();
                                clashgroups.Add((item4.Guid, true));
                                if (item4 is ClashResultGroup item1)
                                {
                                    item2 = item1.Children.Where(x => x.Guid == clitem.Guid).FirstOrDefault().CreateCopy();
                                    var index = item1.Children.IndexOf(item1.Children.Where(x => x.Guid == clitem.Guid).FirstOrDefault());
                                    if (item2 is ClashResult newclashresult1)
                                    {
                                        newclashresult1.Status = ClashResultStatus.Reviewed;
                                        newclashresult1.AssignedTo = dictionaryofAssignees[status];
                                        tests.TestsReplaceWithCopy(item4, index, newclashresult1);
                                    }
                                }
                            }
                            else
                            {
                                // Rows edited in place are re-selected without being expanded.
                                clashgroups.Add((item2.Guid, false));
                            }
                            if (clashid != "")
                                clashIds.Add(clashid);
                        }
                    }
                }
                // Commits all the edits at once; if anything above threw, this line is skipped and
                // the catch block runs instead.
                transaction.Commit();


                // The list is rebuilt before nodes are looked up, so FindClashNode searches the
                // refreshed tree.
                RefreshAfterClashEdit();

                // Re-selects every edited row or containing group so the user sees where the
                // change landed.
                foreach (var clashid in clashgroups)
                {
                    var testnode = FindClashNode(clashid.Item1);
                    if (testnode != null)
                    {
                        //Expands all child nodes to allow the guid to load during selection


                        if (clashid.Item2)
                        {
                            // Groups are expanded so their child rows load before selection, as
                            // the code's own comment above notes.
                            testnode.IsExpanded = true;
                        }
                        clashListView.SelectedItems.Add(testnode);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors in the model edit are logged; the ACC step below still runs afterwards.
                LogError(ex);
                transaction.Dispose();
            }
            finally
            {
                // Runs on both success and failure and re-registers the change handlers and UI
                // functions suspended at the start.
                transaction?.Dispose();
                transaction = null;
                RegisterChanges();
                loadFunctions();
            }

            try
            {
                // The ACC push is a separate try block, so a network failure is only logged and
                // does not touch the committed model edits.
                await AccSyncService.AuthenticateAsync();
                // Nothing is sent when there is no project or when no selected clash carried an
                // issue id.
                if (projectId != null && clashIds.Count > 0)
                {
                    // The project user list is fetched only once and reused while it is non-empty.
                    if (assigneesfromIssues is null || assigneesfromIssues.Count == 0)
                    {
                        AccProjectUsersHelper accProjectUsersHelper = new AccProjectUsersHelper(accessToken);
                        assigneesfromIssues = await accProjectUsersHelper.GetAllProjectUsersAsync("b." + projectId, false);
                    }
                    // Each collected issue id is sent to WriteLinkedClashStateAsync with the state
                    // in_review and the chosen assignee text.
                    await AccSyncService.PushIssueUpdatesAsync(clashIds,
                                                              "Updating ACC Issues",
                                                              (issueService, clashIssueId) =>
                                                                  WriteLinkedClashStateAsync(issueService, clashIssueId, "in_review", status));
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
            }

        }
    }
}
