/*
 * Lets the user maintain the assignee names stored in the current Navisworks document's assignees
 * table, either by picking Autodesk Construction Cloud project users or by typing names.
 * CreateAsync captures the main document and its file name, then InitializeAsync creates the table
 * if needed, loads the stored names into the selected list and fetches the project roster. The
 * constructor keeps the controls disabled until that loading finishes. Every database write, and
 * every step after an await or a file dialog, first calls RequireDocument, so a model switch
 * mid-dialog throws instead of writing to another document. Adds and removes are committed at once
 * and raise an assignees-changed event, while CSV import and export let roster IDs be matched to
 * names for the project.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Net;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Data;
using Autodesk.Navisworks.Api.DocumentParts;

using RenneMex.Clash_Detection.Issue_Classes;

using Autodesk.Navisworks.Api.Plugins;

namespace RenneMex.Clash_Detection.UI
{
    public partial class Asignee : Window
    {
        /// <summary>
        /// Mirror of the document's assignees table and the ItemsSource of lbSelected. Entries are
        /// added or removed only after the matching database command commits, so a failed write
        /// leaves this list unchanged.
        /// </summary>
        readonly System.Collections.ObjectModel.ObservableCollection<string> _selectedAssignees =
            new System.Collections.ObjectModel.ObservableCollection<string>();

        /// <summary>
        /// Document and file name are captured once by CreateAsync, and RequireDocument compares
        /// them with the current main document before any work.
        /// </summary>
        private Document _document;
        private string _fileName;

        /// <summary>
        /// Throws when the main document is no longer the one captured at creation, as judged by
        /// ClashViewService.IsCurrentDocument. Callers rely on the throw landing in their catch
        /// blocks, which log it and show the message, so the write they were about to make is not
        /// done.
        /// </summary>
        private void RequireDocument()
        {
            if (!Support_Classes.ClashViewService.IsCurrentDocument(
                _document,
                _fileName))
                throw new InvalidOperationException(
                    "The model changed. Reopen the assignee list.");
        }
        /// <summary>
        /// Runs the loading steps in order: the table must exist before QueryTable reads it, and
        /// the roster fetch comes last because it can wait on a login. The edit buttons are enabled
        /// only when all three steps return without throwing. ACCQuery catches its own errors, so a
        /// failed roster fetch still leaves them enabled.
        /// </summary>
        private async Task InitializeAsync()
        {
            try
            {
                createDBTable();
                QueryTable();
                await ACCQuery();


                BtnAdd.IsEnabled = true;
                BtnAddAll.IsEnabled = true;
                BtnRemoveAll.IsEnabled = true;
                BtnRemove.IsEnabled = true;
                b_Ok.IsEnabled = true;
                b_Cancel.IsEnabled = true;
            }
            catch (Exception ex)
            {
                ClashManager.LogError(ex);
                Add_ons.Toast.Show(RootGrid, ex.GetBaseException().Message);
            }
            finally
            {
                // Cancel is re-enabled in every case so the window can still be closed after a
                // failed load.
                b_Cancel.IsEnabled = true;
            }

        }

        /// <summary>
        /// Use this factory rather than new Asignee(), because the constructor alone leaves
        /// _document unset and all buttons disabled. A null main document gives a null file name,
        /// and the first RequireDocument call then decides whether loading may go on.
        /// </summary>
        public static async Task<Asignee> CreateAsync()
        {
            var dialog = new Asignee { _document = Autodesk.Navisworks.Api.Application.MainDocument };
            dialog._fileName = dialog._document?.FileName;
            await dialog.InitializeAsync();
            return dialog;
        }

        /// <summary>
        /// Binds the selected list before any data arrives and disables every input, so nothing can
        /// be clicked while InitializeAsync is still loading. MaxHeight caps the window at the
        /// screen's work area.
        /// </summary>
        public Asignee()
        {
            RenneMex.UI.AppearanceResources.EnsureLoaded();
            InitializeComponent();
            lbSelected.ItemsSource = _selectedAssignees;
            RefreshAssigneeList(lbSelected, SelectedSearch);

            this.Height = 410;
            this.Width = 450;
            this.MaxHeight = SystemParameters.WorkArea.Height;


            lbAvailable.IsEnabled = false;
            tb_name.IsEnabled = false;

            BtnAdd.IsEnabled = false;
            BtnAddAll.IsEnabled = false;
            BtnRemoveAll.IsEnabled = false;
            BtnRemove.IsEnabled = false;
            b_Ok.IsEnabled = false;
            b_Cancel.IsEnabled = false;
            DataContext = this;
        }

        /// <summary>
        /// Fills lbAvailable with the project's user names. Without a project ID, or when the
        /// roster comes back empty, the list stays disabled and the free-text box is enabled
        /// instead, so names can still be typed.
        /// </summary>
        private async Task ACCQuery()
        {
            try
            {
                lbAvailable.IsEnabled = false;
                tb_name.IsEnabled = false;

                // Forces TLS 1.2 and allows up to 50 concurrent connections per endpoint for the
                // web calls that follow. Both are process-wide settings.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                System.Net.ServicePointManager.DefaultConnectionLimit = 50;
                RequireDocument();

                var documentPath = _fileName;
                string projectId = ClashManager.GetProjectIdFromMainDocument(documentPath);
                _projectId = Support_Classes.AssigneeFallbackRoster.ProjectKey(projectId);
                // Import, export and clear all need a project key to store names under, so they
                // are enabled only when one was derived.
                ExportIdsButton.IsEnabled = ClearNamesButton.IsEnabled =
                    ImportNamesButton.IsEnabled = !string.IsNullOrEmpty(_projectId);
                var accountID = ClashManager.GetAccountIdFromMainDocument(documentPath);

                if (projectId == null)
                {
                    lbAvailable.IsEnabled = false;
                    tb_name.IsEnabled = true;
                    return;
                }

                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

                // skip if another authentication is already running
                bool acquired = await ClashManager._authLock.WaitAsync(0);
                // A zero timeout makes WaitAsync return false at once instead of queuing.
                // Returning here leaves both the list and the text box disabled and skips the
                // roster feedback.
                if (!acquired) { Console.WriteLine("Authentication is already in progress. Please wait."); return; }

                string accessToken;
                try
                {
                    // A stored token is tried first, and any failure falls through to an
                    // interactive login. The lock is still held, so a second caller cannot start
                    // another login at the same time.
                    try
                    {
                        accessToken = await ClashManager.EnsureAuth()
                                             .GetValidAccessTokenAsync();
                        ClashManager.accessToken = accessToken;
                    }
                    catch
                    {
                        // Only now do we attempt to (re)authorize, inside the lock
                        try
                        {
                            ClashManager.auth.StartAuthorization();
                            // Waits for the authorization code, passing 120 as the wait limit. A
                            // timeout or any other login failure ends the fetch with the inputs
                            // still disabled.
                            var code = await ClashManager.auth.GetAuthorizationCodeAsync(120);
                            accessToken = await ClashManager.auth.GetAccessTokenAsync(code);
                            ClashManager.accessToken = accessToken;
                        }
                        catch (TimeoutException tex)
                        {
                            Console.WriteLine("Login timed out: " + tex.Message);
                            return;
                        }
                        catch (Exception login)
                        {
                            Console.WriteLine("Login failed: " + login.Message);
                            return;
                        }
                    }

                    if (string.IsNullOrEmpty(ClashManager.accessToken))
                    {
                        Console.WriteLine("No access token obtained. Aborting.");
                        return;
                    }
                }
                finally
                {
                    // The lock covers only token retrieval; the roster request below runs after it
                    // is released.
                    ClashManager._authLock.Release();
                }

                var helper0 = new AccProjectUsersHelper(ClashManager.accessToken);

                // The project ID is passed to the user query with a "b." prefix. The keys of the
                // returned dictionary are the display names shown in the list.
                var roster = await
                    helper0.GetAllProjectUsersAsync("b." + projectId, true);
                // Checked again because the model may have changed while the request was awaited.
                RequireDocument();

                if (roster.Count == 0)
                {
                    lbAvailable.IsEnabled = false;
                    tb_name.IsEnabled = true;
                    // Shows the helper's last error so that an empty roster can be told apart from
                    // a failed request.
                    if (AccProjectUsersHelper.LastError != null)
                        Add_ons.Toast.Show(RootGrid, AccProjectUsersHelper.LastError);
                }
                else
                {
                    var names = roster.Keys.ToList();
                    lbAvailable.ItemsSource = names;
                    RefreshAssigneeList(lbAvailable, AvailableSearch);
                    lbAvailable.IsEnabled = true;
                    tb_name.IsEnabled = false;
                }
                UpdateRosterFeedback();
            }
            catch (Exception exception)
            {
                ClashManager.LogError(exception);
            }
        }

        /// <summary>
        /// Describes where the available names came from, using the helper's cache for the user
        /// count. Without a project key the text is left as it is.
        /// </summary>
        void UpdateRosterFeedback()
        {
            if (string.IsNullOrEmpty(_projectId)) return;
            var users = AccProjectUsersHelper.CachedUsers(_projectId);
            RosterFeedback.Text = AccProjectUsersHelper.UsesFallback(_projectId)
                ? $"Fallback roster: {users.Count} user IDs. Import ACC admin_users.csv directly, or an AutodeskId,Name CSV, to match IDs to names. This list may be incomplete."
                : $"Live Autodesk directory: {users.Count} users. Imported names are saved for this project's fallback only.";
        }

        /// <summary>
        /// Rebuilds lbAvailable from the cached users after an import or clear. A new source gets a
        /// new default view, so the search filter and sort must be applied again here. An empty
        /// cache switches to typing names by hand.
        /// </summary>
        void RefreshImportedRoster()
        {
            var users = AccProjectUsersHelper.CachedUsers(_projectId);
            lbAvailable.ItemsSource = users.Keys.ToList();
            RefreshAssigneeList(lbAvailable, AvailableSearch);
            lbAvailable.IsEnabled = users.Count > 0;
            tb_name.IsEnabled = users.Count == 0;
            UpdateRosterFeedback();
            Add_ons.AppEvents.RaiseAssigneesChanged();
        }

        /// <summary>
        /// Imports a CSV of ID/name pairs for the current project. The document is checked both
        /// before the dialog opens and after it closes, since the model can change while the modal
        /// dialog is open.
        /// </summary>
        private void ImportNames_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                RequireDocument();
                var dlg = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = "ACC users or ID/name CSV (*.csv)|*.csv",
                    Title = "Import ACC admin_users.csv or Autodesk ID/name mappings"
                };
                if (dlg.ShowDialog(this) != true) return;
                RequireDocument();
                // Files over 5 MB (5 × 1024 × 1024 = 5,242,880 bytes) are refused before the whole
                // text is read into memory.
                if (new FileInfo(dlg.FileName).Length > 5 * 1024 * 1024)
                    throw new ArgumentException("Choose a CSV smaller than 5 MB.");
                int count = AccProjectUsersHelper.ImportNames(
                    _projectId, File.ReadAllText(dlg.FileName));
                RefreshImportedRoster();
                // RefreshImportedRoster has just rewritten the feedback text, so the saved count
                // is put in front of that text rather than replacing it.
                RosterFeedback.Text = $"{count} ID/name mappings saved for this project. " +
                                      RosterFeedback.Text;
            }
            catch (Exception ex)
            {
                ClashManager.LogError(ex);
                RosterFeedback.Text = ex.GetBaseException().Message;
            }
        }

        /// <summary>
        /// Writes one row per Autodesk ID so the Name column can be filled in and imported back.
        /// </summary>
        private void ExportIds_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                RequireDocument();
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "CSV files (*.csv)|*.csv",
                    FileName = "Assignee-ID-Names.csv",
                    Title = "Export IDs to match with names"
                };
                if (dlg.ShowDialog(this) != true) return;
                RequireDocument();

                var roster = AccProjectUsersHelper.LoadFallback(_projectId);
                var users = AccProjectUsersHelper.CachedUsers(_projectId);
                // Cached users map display name to ID, so grouping by value gives one row per ID,
                // and the ordinal sort keeps the order stable. The name is the imported one when
                // present; otherwise it is blank for a fallback roster and the group's first
                // display name for a live one. Example: {Ann→X1, A. Lee→X1} on a live roster with
                // nothing imported gives a single row X1 with whichever name the group yields
                // first.
                var rows = users
                    .GroupBy(pair => pair.Value).OrderBy(group => group.Key, StringComparer.Ordinal)
                    .Select(group => new[] {
                        group.Key,
                        roster.Names.TryGetValue(group.Key, out var name) ? name
                            : AccProjectUsersHelper.UsesFallback(_projectId)
                                ? "" : group.First().Key });
                Support_Classes.CsvWriter.Write(dlg.FileName, new[] { "AutodeskId", "Name" }, rows);
                RosterFeedback.Text =
                    "CSV exported. Fill the Name column and import it for this project.";
            }
            catch (Exception ex)
            {
                ClashManager.LogError(ex);
                RosterFeedback.Text = ex.GetBaseException().Message;
            }
        }

        /// <summary>
        /// Key under which imported names and the fallback roster are stored. It is null or empty
        /// when no project ID was found.
        /// </summary>
        private string _projectId;

        /// <summary>
        /// Removes the imported names for this project and reloads the list from the cache.
        /// </summary>
        private void ClearNames_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                RequireDocument();
                AccProjectUsersHelper.ClearImportedNames(_projectId);
                RefreshImportedRoster();
            }
            catch (Exception ex)
            {
                ClashManager.LogError(ex);
                RosterFeedback.Text = ex.GetBaseException().Message;
            }
        }

        /// <summary>
        /// Ensures the assignees table exists before QueryTable reads from it.
        /// </summary>
        private void createDBTable()
        {
            RequireDocument();
            Support_Classes.ClashDatabaseService.EnsureAssigneesTable();
        }

        /// <summary>
        /// Both search boxes share this handler, and the sender decides which list is filtered.
        /// </summary>
        void AssigneeSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender == this.AvailableSearch)
                RefreshAssigneeList(lbAvailable, AvailableSearch);
            else if (sender == this.SelectedSearch)
                RefreshAssigneeList(lbSelected, SelectedSearch);
        }

        /// <summary>
        /// Applies a case-insensitive sort and a case-insensitive substring filter to the list's
        /// default view, and DeferRefresh makes both take effect in a single refresh. An empty
        /// query matches every item, since IndexOf finds an empty string at position 0. The cast
        /// holds because both sources are lists, and a null source or search box does nothing.
        /// </summary>
        static void RefreshAssigneeList(ListBox list, TextBox search)
        {
            if (list?.ItemsSource == null || search == null) return;
            var view = (ListCollectionView)CollectionViewSource.GetDefaultView(list.ItemsSource);
            string query = (search.Text ?? "").Trim();
            using (view.DeferRefresh())
            {
                view.CustomSort = StringComparer.CurrentCultureIgnoreCase;
                view.Filter = item => CultureInfo.CurrentCulture.CompareInfo.IndexOf(
                    item?.ToString() ?? "", query, CompareOptions.IgnoreCase) >= 0;
            }
        }

        /// <summary>
        /// Adds one trimmed name to the table and to the selected list, skipping blank names and
        /// names already in the list. The INSERT … WHERE NOT EXISTS also keeps out a duplicate row
        /// when the table holds the name but the list does not. Any failure, including a changed
        /// document, is logged and toasted, and the list is left unchanged.
        /// </summary>
        private void addItemsToDB(string name)
        {
            try
            {
                RequireDocument();
                name = (name ?? "").Trim();
                if (name.Length == 0 || _selectedAssignees.Contains(name)) return;
                // The transaction is opened with DatabaseChangedAction.Reset and committed before
                // the in-memory list is touched.
                using (NavisworksTransaction transaction = _document.Database.BeginTransaction(DatabaseChangedAction.Reset))
                {
                    NavisworksCommand updateCmd = transaction.Connection.CreateCommand();
                    updateCmd.Parameters.AddWithValue("@name", name);
                    updateCmd.CommandText = "INSERT INTO assignees(display_name) SELECT @name WHERE " +
                        "NOT EXISTS (SELECT 1 FROM assignees WHERE display_name=@name)";

                    updateCmd.ExecuteNonQuery();
                    transaction.Commit();

                }
                _selectedAssignees.Add(name);
                Add_ons.AppEvents.RaiseAssigneesChanged();
            }
            catch (Exception ex)
            {
                ClashManager.LogError(ex);
                Add_ons.Toast.Show(RootGrid, ex.GetBaseException().Message);
            }

        }

        /// <summary>
        /// Adds the selected available names, or the text box contents when nothing is selected.
        /// The selection is copied first so the loop runs over a fixed set.
        /// </summary>
        private void AddRow()
        {
            try
            {
                if (lbAvailable.SelectedItems.Count > 0)
                {
                    var selectedItems = lbAvailable.SelectedItems.Cast<object>().ToList();

                    foreach (var item in selectedItems)
                    {
                        addItemsToDB(item.ToString());
                    }
                }
                else
                {
                    addItemsToDB(tb_name.Text);
                }
            }
            catch (Exception exception)
            {
                ClashManager.LogError(exception);
            }
        }

        /// <summary>
        /// Deletes every row with exactly this display name, then drops the name from the selected
        /// list and raises the change event. A failed delete leaves the list as it was.
        /// </summary>
        private void removeItemsFromDB(string name)
        {
            try
            {
                RequireDocument();
                using (NavisworksTransaction transaction = _document.Database.BeginTransaction(DatabaseChangedAction.Reset))
                {
                    NavisworksCommand updateCmd = transaction.Connection.CreateCommand();
                    updateCmd.Parameters.AddWithValue("@name", name);
                    updateCmd.CommandText = "DELETE FROM assignees WHERE display_name=@name";

                    updateCmd.ExecuteNonQuery();
                    transaction.Commit();
                }
                _selectedAssignees.Remove(name);
                Add_ons.AppEvents.RaiseAssigneesChanged();
            }
            catch (Exception ex)
            {
                ClashManager.LogError(ex);
                Add_ons.Toast.Show(RootGrid, ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Removal needs a copy of the selection: removing from _selectedAssignees also changes
        /// lbSelected.SelectedItems, and enumerating it while it changes would fail. Nothing
        /// happens when no name is selected.
        /// </summary>
        private void RemoveRow()
        {
            try
            {
                if (lbSelected.SelectedItems.Count > 0)
                {
                    var itemsToDelete = new List<string>();
                    foreach (var selectedItem in lbSelected.SelectedItems)
                    {
                        itemsToDelete.Add(selectedItem.ToString());
                    }

                    foreach (var item in itemsToDelete)
                    {
                        removeItemsFromDB(item);
                    }
                }
            }
            catch (Exception exception)
            {
                ClashManager.LogError(exception);
            }
        }

        /// <summary>
        /// The text box is cleared and refocused only in manual-entry mode, so a name mirrored from
        /// the list selection is not wiped.
        /// </summary>
        private void btn_add_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                AddRow();
                if (tb_name.IsEnabled)
                {
                    tb_name.Text = "";
                    tb_name.Focus();
                }
            }
            catch (Exception exception)
            {
                ClashManager.LogError(exception);
            }
        }

        private void QueryTable()
        {
            RequireDocument();
            _selectedAssignees.Clear();
            foreach (string assignee in Support_Classes.ClashDatabaseService.LoadAssignees())
                _selectedAssignees.Add(assignee);
        }


        /// <summary>
        /// Removes the selected names, then resets the text box in manual-entry mode.
        /// </summary>
        private void btn_remove_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                RemoveRow();
                if (tb_name.IsEnabled)
                {
                    tb_name.Text = "";
                    tb_name.Focus();
                }
            }
            catch (Exception exception)
            {
                ClashManager.LogError(exception);
            }
        }

        /// <summary>
        /// Closes without undoing anything, because each add or remove was already committed when
        /// it was made.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        /// <summary>
        /// Second close handler with the same effect; it does not roll back any change either.
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// A double-click adds the current selection, or the typed name when nothing is selected.
        /// </summary>
        private void lbAvailable_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                AddRow();
                if (tb_name.IsEnabled)
                {
                    tb_name.Text = "";
                    tb_name.Focus();
                }
            }
            catch (Exception exception)
            {
                ClashManager.LogError(exception);
            }
        }

        /// <summary>
        /// A double-click removes the selected names and deletes their rows from the assignees
        /// table.
        /// </summary>
        private void lbSelected_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                RemoveRow();
                if (tb_name.IsEnabled)
                {
                    tb_name.Text = "";
                    tb_name.Focus();
                }
            }
            catch (Exception exception)
            {
                ClashManager.LogError(exception);
            }
        }

        /// <summary>
        /// Mirrors the selection into the text box: the single selected name, or a marker text when
        /// several are selected. A SelectedIndex of -1 means no selection and leaves the text
        /// alone.
        /// </summary>
        private void lbAvailable_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (lbAvailable.SelectedIndex != -1)
                {
                    if (lbAvailable.SelectedItems.Count > 1)
                    {
                        tb_name.Text = "Multiple Assignees Selected";
                    }
                    else
                    {
                        tb_name.Text = lbAvailable.SelectedValue.ToString();
                    }
                }
            }
            catch (Exception exception)
            {
                ClashManager.LogError(exception);
            }
        }

        /// <summary>
        /// Adds the selected names, or the typed name, then resets the text box in manual-entry
        /// mode.
        /// </summary>
        private void BtnAdd_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                AddRow();
                if (tb_name.IsEnabled)
                {
                    tb_name.Text = "";
                    tb_name.Focus();
                }
            }
            catch (Exception exception)
            {
                ClashManager.LogError(exception);
            }
        }

        /// <summary>
        /// Selects every entry, then adds each one. With an empty list nothing gets selected, and
        /// AddRow adds whatever the text box holds instead.
        /// </summary>
        private void BtnAddAll_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                lbAvailable.SelectAll();
                if (lbAvailable.SelectedItems.Count > 0)
                    tb_name.Text = "Multiple Assignees Selected";
                AddRow();
                if (tb_name.IsEnabled)
                {
                    tb_name.Text = "";
                    tb_name.Focus();
                }
            }
            catch (Exception exception)
            {
                ClashManager.LogError(exception);
            }
        }

        /// <summary>
        /// Selects everything in lbSelected and removes each name, deleting its row from the table.
        /// </summary>
        private void BtnRemoveAll_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                lbSelected.SelectAll();
                RemoveRow();
                if (tb_name.IsEnabled)
                {
                    tb_name.Text = "";
                    tb_name.Focus();
                }
            }
            catch (Exception exception)
            {
                ClashManager.LogError(exception);
            }
        }

        /// <summary>
        /// Removes the selected names, then clears and refocuses the text box when manual entry is
        /// active.
        /// </summary>
        private void BtnRemove_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                RemoveRow();
                if (tb_name.IsEnabled)
                {
                    tb_name.Text = "";
                    tb_name.Focus();
                }
            }
            catch (Exception exception)
            {
                ClashManager.LogError(exception);
            }

        }
    }
}
