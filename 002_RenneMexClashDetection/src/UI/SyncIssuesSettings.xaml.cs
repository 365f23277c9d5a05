/*
 * Dialog that collects SyncIssuesOptions for an issue sync. Stored JSON preferences are loaded and
 * shared viewpoint preferences applied. If parsing or validation fails, defaults are used.
 * SavePreferences rebuilds Options from a JSON copy plus the current control values, validates,
 * writes settings, and restores the previous Options on any failure. Automatic saves come from
 * PreferenceAutoSave and the viewpoint dialog; they keep earlier values for empty or invalid
 * fields and only log errors. The Save and Sync buttons show the error and set DialogResult only
 * on success, and SyncRequested tells Sync apart from a plain save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RenneMex.UI;
using RenneMex.Clash_Detection.Support_Classes;

using Newtonsoft.Json;

namespace RenneMex.Clash_Detection.UI
{
    public partial class SyncIssuesSettings : Window
    {
        /// <summary>
        /// The caller's SyncTestChoice objects are bound and their IsSelected flags changed in
        /// place, so the caller sees the user's choices.
        /// </summary>
        private readonly List<SyncTestChoice> _tests;
        /// <summary>
        /// Used for the scope hint and to reject a manual save of the "Selected clashes" scope when
        /// it is zero.
        /// </summary>
        private readonly int _selectedClashes;
        private readonly bool _linkedOnly;
        private PreferenceAutoSave _autoSave;

        public SyncIssuesOptions Options { get; private set; }
        public bool SyncRequested { get; private set; }

        /// <summary>
        /// Defaults linkedOnly to false, which keeps the CloseOrphans option visible and saved.
        /// </summary>
        public SyncIssuesSettings(List<SyncTestChoice> tests, int selectedClashes) : this(tests, selectedClashes, false) { }

        public SyncIssuesSettings(List<SyncTestChoice> tests, int selectedClashes, bool linkedOnly)
        {
            _linkedOnly = linkedOnly;
            AppearanceResources.EnsureLoaded();
            InitializeComponent();
            NamingTokenPicker.Attach(NamingTokens, ViewpointExportOptions.Tokens, Naming, ViewpointName, ViewpointFolder);
            _tests = tests;
            _selectedClashes = selectedClashes;
            // A null deserialization result and a parse error both fall back to default options;
            // only the parse error is logged.
            try { Options = JsonConvert.DeserializeObject<SyncIssuesOptions>(Properties.Settings.Default.SyncIssuesPreferences) ?? new SyncIssuesOptions(); }
            catch (Exception ex) { ClashManager.LogError(ex); Options = new SyncIssuesOptions(); }
            // Viewpoint can be absent from the stored JSON, and it must be non-null before ApplyTo
            // and the later Viewpoint reads.
            Options.Viewpoint = Options.Viewpoint ?? new ViewpointExportOptions();
            SharedViewPreferences.ApplyTo(Options.Viewpoint);
            // A validation failure discards every stored choice, not just the invalid field, and
            // is not logged.
            try { Options.Validate(); } catch { Options = new SyncIssuesOptions(); }
            // Test checkmarks are restored only for the "Chosen tests" scope; otherwise IsSelected
            // stays as the caller supplied it.
            if (Options.Scope == "Chosen tests")
            foreach (var test in _tests)
            test.IsSelected = Options.TestIds.Contains(test.Id);
            Tests.ItemsSource = _tests;
            foreach (var status in SyncIssuesOptions.StatusNames)
            Statuses.Children.Add(new CheckBox { Content = status, IsChecked = Options.Statuses.Contains(status), Margin = new Thickness(0, 0, 12, 6) });
            Scope.ItemsSource = new[] { "All tests", "Chosen tests", "Selected clashes" };
            Scope.SelectedItem = Options.Scope;
            Naming.Text = Options.Naming;
            Unassigned.IsChecked = Options.IncludeUnassigned;
            CreateClosed.IsChecked = Options.CreateClosed;
            UpdateExisting.IsChecked = Options.UpdateExisting;
            RefreshViews.IsChecked = Options.RefreshViewpoints;
            CloseOrphans.IsChecked = Options.CloseOrphans;
            ViewpointName.Text = Options.Viewpoint.Naming;
            ViewpointFolder.Text = Options.Viewpoint.Folders;
            if (linkedOnly)
            {
                Title = "EZ Sync Linked Issues";
                DialogSubtitle.Text = "Update clashes with existing ACC links. Unlinked clashes are not created.";
                // CloseOrphans stays hidden here, and SavePreferences skips it, so the stored
                // value survives linked-only sessions.
                CloseOrphans.Visibility = Visibility.Collapsed;
            }
            UpdateViewSummary();
            // Called with null arguments to set the test list visibility and hint for the
            // initially selected scope.
            ScopeChanged(null, null);
            SharedViewPreferences.Changed += SharedViewChanged;
            // Unsubscribing on close stops the static event from keeping this window alive and
            // updating it afterwards.
            Closed += (s, e) => SharedViewPreferences.Changed -= SharedViewChanged;
            _autoSave = new PreferenceAutoSave(this, () => SavePreferences(true));
        }
        private void SharedViewChanged(object source)
        {
            // Changed may be raised off the UI thread; the handler re-posts itself to the
            // dispatcher before touching Options or controls.
            if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action(() => SharedViewChanged(source))); return; }
            SharedViewPreferences.ApplyTo(Options.Viewpoint);
            UpdateViewSummary();
        }

        private void ScopeChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // SelectionChanged can fire during InitializeComponent, before TestSelection is
            // assigned.
            if (TestSelection == null) return;
            TestSelection.Visibility = (string)Scope.SelectedItem == "Chosen tests" ? Visibility.Visible : Visibility.Collapsed;
            // For example, with the "Selected clashes" scope and 4 selected rows, the hint reads
            // "4 clash rows selected in Results."
            SelectionHint.Text = (string)Scope.SelectedItem == "Selected clashes" ? _selectedClashes + " clash rows selected in Results." : (_tests?.Count ?? 0) + " tests available. Groups count as one clash unless a child row is selected.";
        }
        /// <summary>
        /// Items.Refresh redraws the list so the checkboxes reflect the flags changed directly on
        /// the objects.
        /// </summary>
        private void ChooseAll(object sender, RoutedEventArgs e) { foreach (var test in _tests) test.IsSelected = true; Tests.Items.Refresh(); }
        private void ChooseNone(object sender, RoutedEventArgs e) { foreach (var test in _tests) test.IsSelected = false; Tests.Items.Refresh(); }
        private void PreviewChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // TextChanged can fire while the XAML loads, before Preview exists.
            if (Preview == null) return;
            // Expands the typed template against fixed sample values, so the preview shows how
            // tokens resolve for one clash.
            Preview.Text = "Example: " + ViewpointExportOptions.Expand(Naming.Text, new System.Collections.Generic.Dictionary<string, string>
            { ["Test"] = "MEP vs Structure", ["Clash"] = "Clash 001", ["Status"] = "Reviewed", ["Assignee"] = "Mechanical", ["Level"] = "Level 02", ["Zone"] = "East", ["Guid"] = "00000000-0000-0000-0000-000000000001", ["TestGuid"] = "00000000-0000-0000-0000-000000000002", ["Counter"] = "1", ["Count"] = "3", ["Date"] = DateTime.Today.ToString("yyyy-MM-dd") });
        }
        private void ConfigureViewpoint(object sender, RoutedEventArgs e)
        {
            // Saving first hands the child dialog the current control values. Its callback saves
            // each intermediate viewpoint automatically, and a confirmed dialog then replaces
            // Options.Viewpoint once more.
            SavePreferences(true);
            var dialog = new ViewpointExportSettings(Options.Viewpoint, true, view => { Options.Viewpoint = view; ViewpointName.Text = view.Naming; ViewpointFolder.Text = view.Folders; SavePreferences(true); UpdateViewSummary(); }) { Owner = this };
            if (dialog.ShowDialog() != true) return;
            Options.Viewpoint = dialog.Options;
            ViewpointName.Text = Options.Viewpoint.Naming;
            ViewpointFolder.Text = Options.Viewpoint.Folders;
            UpdateViewSummary();
        }
        /// <summary>
        /// Also raised during InitializeComponent, before Options and ViewSummary are set.
        /// </summary>
        private void ViewScopeChanged(object sender, RoutedEventArgs e)
        { if (Options != null && ViewSummary != null) UpdateViewSummary(); }
        /// <summary>
        /// Joins camera, projection, section mode or "no section", and an optional clash circle
        /// note, then adds a line that depends on whether existing viewpoints will be refreshed.
        /// </summary>
        private void UpdateViewSummary() => ViewSummary.Text = Options.Viewpoint.Camera + " · " + Options.Viewpoint.Projection + (Options.Viewpoint.Section ? " · " + Options.Viewpoint.SectionMode : " · no section") + (Options.Viewpoint.CircleClash ? " · clash circle" : "") + (RefreshViews.IsChecked == true ? "\nApplies to new and existing issue views." : "\nApplies to new issues only. Enable Refresh existing viewpoints to change linked views.");
        private bool Save() => SavePreferences(false);

        private bool SavePreferences(bool automatic)
        {
            // Kept both for rollback on failure and as the fallback source for empty or invalid
            // fields in automatic saves.
            var previous = Options;
            try
            {
                // A JSON round trip makes a deep copy, so edits below leave previous untouched
                // until the save succeeds.
                Options = JsonConvert.DeserializeObject<SyncIssuesOptions>(JsonConvert.SerializeObject(previous));
                SharedViewPreferences.ApplyTo(Options.Viewpoint);
                Options.Scope = (string)Scope.SelectedItem;
                Options.TestIds = _tests.Where(t => t.IsSelected).Select(t => t.Id).ToList();
                Options.Statuses = Statuses.Children.OfType<CheckBox>().Where(c => c.IsChecked == true).Select(c => (string)c.Content).ToList();
                Options.IncludeUnassigned = Unassigned.IsChecked == true;
                Options.CreateClosed = CreateClosed.IsChecked == true;
                Options.UpdateExisting = UpdateExisting.IsChecked == true;
                Options.RefreshViewpoints = RefreshViews.IsChecked == true;
                // In linked-only mode the copied CloseOrphans value is kept because its checkbox
                // is hidden.
                if (!_linkedOnly) Options.CloseOrphans = CloseOrphans.IsChecked == true;
                Options.Naming = Naming.Text.Trim();
                Options.Viewpoint.Naming = ViewpointName.Text.Trim();
                Options.Viewpoint.Folders = ViewpointFolder.Text.Trim();
                if (automatic)
                {
                    // During automatic saves a momentarily empty test or status selection keeps
                    // the previous choice instead of being stored.
                    if (Options.Scope == "Chosen tests" && Options.TestIds.Count == 0) { Options.Scope = previous.Scope; Options.TestIds = previous.TestIds; }
                    if (Options.Statuses.Count == 0) Options.Statuses = previous.Statuses;
                    // An invalid template is replaced by the previous one, so a half-typed name
                    // does not block the automatic save.
                    Options.Naming = ValidTemplate(Options.Naming, previous.Naming, false);
                    Options.Viewpoint.Naming = ValidTemplate(Options.Viewpoint.Naming, previous.Viewpoint.Naming, false);
                    Options.Viewpoint.Folders = ValidTemplate(Options.Viewpoint.Folders, previous.Viewpoint.Folders, true);
                }
                Options.Validate();
                // Only manual saves enforce this; the exception is caught below and shown in
                // Feedback.
                if (!automatic && Options.Scope == "Selected clashes" && _selectedClashes == 0)
                throw new ArgumentException("Select clashes in Results before syncing this scope.");
                Properties.Settings.Default.SyncIssuesPreferences = JsonConvert.SerializeObject(Options);
                Properties.Settings.Default.Save();
                return true;
            }
            catch (Exception ex)
            {
                // Restores the exact previous object, discarding all partial edits from this
                // attempt.
                Options = previous;
                if (automatic) ClashManager.LogError(ex);
                else { Feedback.Text = ex.Message; Feedback.Visibility = Visibility.Visible; }
                return false;
            }
        }

        /// <summary>
        /// Only ArgumentException falls back to the previous value; any other exception reaches the
        /// caller's catch in SavePreferences.
        /// </summary>
        private static string ValidTemplate(string value, string previous, bool folders)
        { try { ViewpointExportOptions.ValidateTemplate(value, folders); return value; } catch (ArgumentException) { return previous; } }

        private void SaveOnly(object sender, RoutedEventArgs e) { if (Save()) DialogResult = true; }
        /// <summary>
        /// DialogResult is set only after a successful save, so a failed validation keeps the
        /// dialog open with Feedback shown.
        /// </summary>
        private void Sync(object sender, RoutedEventArgs e) { if (Save()) { SyncRequested = true; DialogResult = true; } }
    }
}
