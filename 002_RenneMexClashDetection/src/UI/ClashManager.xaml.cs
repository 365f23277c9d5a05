/*
 * Drives part of a Navisworks clash-management panel. It creates the per-document database tables
 * once for each open document, and loads and saves the shared camera and section view preferences
 * between the controls and a shared store. It also pushes a linked clash's status and assignee to
 * an issue service and chooses which clash results an issue sync visits. View-preference code sets
 * _populatingViewPreferences while it fills controls, so change handlers do not write that
 * programmatic fill back as a user edit. Saves name this control as their source, so the
 * shared-change callback skips repopulating the control that made the change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using RenneMex.Clash_Detection.Add_ons;
using RenneMex.Clash_Detection.Issue_Classes;
using RenneMex.Clash_Detection.Support_Classes;
using Application = Autodesk.Navisworks.Api.Application;
using Document = Autodesk.Navisworks.Api.Document;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;

namespace RenneMex.Clash_Detection.UI
{
    /// <summary>
    /// Interaction logic for ClashManager.xaml
    /// </summary>
    public partial class ClashManager : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Holds at most one diagnostics window; the window's Closed handler resets it to null so
        /// the next click opens a fresh one.
        /// </summary>
        private PerformanceWindow _performanceWindow;
        #region Variables
        private ViewSettings vlg;
        private AutoClashTest actlg;
        private LevelSelection llg;
        private GroupClashesInterface clg;
        private Asignee alg;
        private GridLength _savedTopRowHeight;
        private GridLength _savedBottomRowHeight;
        private bool _isInitializing;
        private bool _suppressReviewViewChanges;

        private ObservableCollection<ClashItem> Clashes { get; set; }

        private Clash_Detection.Support_Classes.SelectionItem Search_Sets;
        private Clash_Detection.Support_Classes.SelectionModelItem Model_Items;
        private Clash_Detection.Support_Classes.SelectionItem Search_SetsB;
        private Clash_Detection.Support_Classes.SelectionModelItem Model_ItemsB;

        private bool _pendingRefresh;
        private bool _pendingRefresh1;
        private int selection, selectedcount;

        //Levels and Zones
        public static Dictionary<string, double> d_Levels;                //levels dictionary

        private HashSet<Guid> _viewUnionRows;
        private ModelItemCollection _viewUnion1;
        private ModelItemCollection _viewUnion2;
        //assignees

        public static Dictionary<string, Assignee> dictionaryofAssignees;                //assignee users
        private Dictionary<string, string> assigneesfromIssues;          //assignees by clash
        private bool highlightAll_rerun;

        private bool appearanceClick;

        //Auth settings
        public static ForgeAuth3Legged auth;
        /// <summary>
        /// Static and shared by every instance of the panel; WriteLinkedClashStateAsync reads these
        /// values when it starts and compares projectId again after an await.
        /// </summary>
        public static string accessToken;
        public static string projectId;
        public static string accountId;

        // For Count Up animation
        private int _animatedValue = 0;
        private int _targetTotal = 0;
        private DispatcherTimer _centerValueTimer;

        private Document _registeredDocument;
        private bool _disposed;
        private bool _functionsLoaded;

        private static List<KeyValuePair<string, double>> _sortedLevels;
        private static Dictionary<string, double> _sortedLevelsFor;

        private PreferenceAutoSave _sectionInputAutoSave;
        private PreferenceAutoSave _cameraInputAutoSave;
        // Guards programmatic control updates so a repopulation is not saved
        // back as a user edit.
        private bool _populatingViewPreferences;
        private bool _pinFailureLogged;
        private int _pinFailuresThisSync;
        private int _createdThisSync;
        private int _relinkedThisSync;
        private Guid _toleranceTestGuid;
        private bool _assigneeInitialized;
        private object _keyboardAnchor;

        private static bool _writingHistory;

        private ClashListFilterEditor _statusFilterEditor, _assigneeFilterEditor, _levelFilterEditor, _zoneFilterEditor;
        private bool _issueSyncRunning;
        private static bool _pinReanchorFailureLogged;
        private static bool _modelInventoryLogged;
        #endregion

        /// <summary>
        /// Together with _schemaFile, records the document whose tables were last ensured, so
        /// EnsureModelTables skips repeat work.
        /// </summary>
        private object _schemaDocument;
        private string _schemaFile;

        private void EnsureModelTables()
        {
            Document doc = Application.MainDocument;
            bool docOpen = doc != null && doc.Models.Count > 0;
            if (!docOpen) return;
            // A new model or a different document needs its tables created.
            bool sameDoc = ReferenceEquals(doc, _schemaDocument) && doc.FileName == _schemaFile;
            if (sameDoc) return;

            ClashDatabaseService.EnsureAssigneesTable();
            ClashDatabaseService.EnsureDashboardTable();
            ClashDatabaseService.EnsureLevelsTable();
            ClashDatabaseService.EnsureClashZonesTable();
            ClashDatabaseService.EnsureAssignRulesTables();
            ClashDatabaseService.EnsureHistoryTable();

            // Recorded only after every Ensure call returns, so if one throws, the next call
            // retries the whole set.
            _schemaDocument = doc;
            _schemaFile = doc.FileName;
        }

        // Quiet notification only; operation summaries do not open a modal MessageBox.
        private void ShowOperationSummary(string message)
        {
            // A panel that has been torn down shows nothing.
            if (_disposed) return;
            Toast.Show(RootGrid, message);
        }

        private void OpenPerformanceDiagnostics(object sender, RoutedEventArgs e)
        {
            if (_performanceWindow != null)
            {
                _performanceWindow.Activate();
                return;
            }
            _performanceWindow = new PerformanceWindow
            {
                Owner = Window.GetWindow(this)
            };
            _performanceWindow.Closed += (_, __) => _performanceWindow = null;
            _performanceWindow.Show();
        }

        /// <summary>
        /// Handlers are detached first so the programmatic fill does not trigger them; the finally
        /// block reattaches them even if populating throws, except after disposal.
        /// </summary>
        private void RefreshDisplayControls()
        {
            unloadFunctions();
            try { populateViewSettings(); }
            finally { if (!_disposed) loadFunctions(); }
        }

        private static async Task WriteLinkedClashStateAsync(
            IssueService service, string issueId, string status, string assigneeName)
        {
            // The ids are captured up front, so the calls keep the project the write started with
            // even if the static values change during an await.
            string account = accountId, project = projectId;
            // A null assignee means status only; an empty string skips resolution, leaves owner
            // null and still calls the status-and-assignee update.
            if (assigneeName == null) { await service.UpdateStatus(account, project, issueId, status); return; }
            string owner = null;
            if (assigneeName.Length > 0 && !AccProjectUsersHelper.TryResolveAssignee(project, assigneeName, out owner))
            {
                // The project members are loaded only when the assignee is not yet known.
                await new AccProjectUsersHelper(accessToken).GetAllProjectUsersAsync("b." + project, false);
                // If the active project changed while members were loading, the write is dropped
                // without an error.
                if (project != projectId) return;
                if (!AccProjectUsersHelper.TryResolveAssignee(project, assigneeName, out owner))
                    throw new InvalidOperationException("The assignee '" + assigneeName + "' has no ACC user mapping. Refresh or import the project members.");
            }
            await service.UpdateStatusandAssignee(account, project, issueId, status, owner);
        }

        private static IEnumerable<SavedItem> SyncItems(ClashTest test, SyncIssuesOptions options, ISet<Guid> selected)
        {
            foreach (SavedItem child in test.Children)
            {
                // Outside the "Selected clashes" scope, every direct child is returned. Inside it,
                // a selected child is returned whole, and an unselected group contributes only its
                // selected results. Example: group G unselected with selected results r1 and r2
                // yields r1 and r2; if G is itself selected, G alone is yielded.
                if (options.Scope != "Selected clashes" || selected.Contains(child.Guid)) { yield return child; continue; }
                if (!(child is ClashResultGroup legacyGroup)) continue;
                foreach (SavedItem result in legacyGroup.Children)
                    if (selected.Contains(result.Guid)) yield return result;
            }
        }

        private static Dictionary<string, string> SyncNamingValues(
            ClashTest test, SavedItem item, string level, string zone, int counter)
        {
            return ViewpointService.Values(test, item, level, zone, counter);
        }

        private Guid CreateSyncView(
            ClashTest test, SavedItem item, string level, string zone,
            SyncIssuesOptions options, Guid existingId = default, int counter = 1)
        {
            // With the defaults, existingId is Guid.Empty and counter is 1, which are passed
            // through unchanged.
            return ViewpointService.CreateClash(
                test, item, level, zone, options.Viewpoint, existingId, counter);
        }

        private void ShowPaneViewValidation(string error)
        {
            // A null error means the inputs are valid; the apply button is enabled only in that
            // state.
            _paneViewInputValid = error == null;
            FocusValidationFeedback.Text = error ?? "";
            FocusValidationFeedback.Visibility = error == null
                ? Visibility.Collapsed : Visibility.Visible;
            ApplyViewSettingsButton.IsEnabled = _paneViewInputValid;
        }

        private void PopulateSharedViewControls()
        {
            // The previous flag value is restored in finally rather than cleared, so nested
            // populate calls keep the guard until the outermost call ends.
            bool old = _populatingViewPreferences;
            _populatingViewPreferences = true;
            try
            {
                var source = SharedViewPreferences.Load();
                _sectionDisplayUnit = source.DisplayUnit;
                cb_camDir.ItemsSource = ViewpointExportOptions.PaneCameras;
                cb_camDir.SelectedItem = source.Camera;
                cb_ViewProjection.ItemsSource = new[] { "Perspective", "Orthographic" };
                cb_ViewProjection.SelectedItem = source.Projection;
                tb_camDirX.Text = LengthUnits.Format(source.DirectionX);
                tb_camDirY.Text = LengthUnits.Format(source.DirectionY);
                tb_camDirZ.Text = LengthUnits.Format(source.DirectionZ);
                tb_rotation.Text = LengthUnits.Format(source.Rotation);
                // The direction and rotation boxes are editable only for the "Custom" camera;
                // presets are read-only.
                tb_camDirZ.IsEnabled = tb_rotation.IsEnabled =
                    tb_camDirY.IsEnabled = tb_camDirX.IsEnabled =
                        source.Camera == "Custom";
                cb_LockCamera.IsChecked = source.LockCamera;
                cb_LockSection.IsChecked = source.LockSection;

                cb_SectionEnabled.IsChecked = source.Section;
                cb_SectionMode.ItemsSource = ViewpointExportOptions.SectionModes;
                cb_SectionMode.SelectedItem = source.SectionMode;
                cb_Units.ItemsSource = LengthUnits.Symbols;
                cb_Units.SelectedItem = _sectionDisplayUnit;
                // Offsets are stored in metres and shown in the chosen display unit;
                // SaveViewInputPreferences converts them back with the same unit.
                tb_Top.Text = LengthUnits.Format(
                    LengthUnits.Convert(source.TopMeters, "m", _sectionDisplayUnit));
                tb_Bottom.Text = LengthUnits.Format(
                    LengthUnits.Convert(source.BottomMeters, "m", _sectionDisplayUnit));
                tb_FocusPadding.Text = LengthUnits.Format(
                    LengthUnits.Convert(source.FocusPaddingMeters, "m", _sectionDisplayUnit));
                cb_CircleClash.IsChecked = source.CircleClash;
                tb_CircleSize.Text = LengthUnits.Format(source.CircleSizePercent);
                ShowPaneViewValidation(source.FocusSectionError());
            }
            finally { _populatingViewPreferences = old; }
        }

        private void SaveViewInputPreferences()
        {
            var current = SharedViewPreferences.Load();
            // If any of the three offsets fails to parse, nothing at all is saved and the error is
            // shown instead.
            if (!LengthUnits.TryParse(tb_Top.Text, out double top) ||
                !LengthUnits.TryParse(tb_Bottom.Text, out double bottom) ||
                !LengthUnits.TryParse(tb_FocusPadding.Text, out double padding))
            {
                ShowPaneViewValidation("Enter finite numbers for clash padding and section offsets.");
                return;
            }
            current.TopMeters = LengthUnits.Convert(top, _sectionDisplayUnit, "m");
            current.BottomMeters = LengthUnits.Convert(bottom, _sectionDisplayUnit, "m");
            current.FocusPaddingMeters =
                LengthUnits.Convert(padding, _sectionDisplayUnit, "m");
            // A circle size outside 1 to 25, or one that fails to parse, is ignored and the stored
            // value stays. For example, 30 keeps the old percentage while the other fields still
            // save.
            if (LengthUnits.TryParse(tb_CircleSize.Text, out double circle) &&
                circle >= 1 && circle <= 25)
                current.CircleSizePercent = circle;
            current.DisplayUnit = _sectionDisplayUnit;
            current.Projection = cb_ViewProjection.SelectedItem as string ?? current.Projection;
            current.SectionMode = cb_SectionMode.SelectedItem as string ?? current.SectionMode;
            current.Section = cb_SectionEnabled.IsChecked == true;
            current.LockCamera = cb_LockCamera.IsChecked == true;
            current.LockSection = cb_LockSection.IsChecked == true;
            current.CircleClash = cb_CircleClash.IsChecked == true;

            // Camera edits are saved only when every visible vector and offset is
            // valid. Fixed-view selection remains immediately saveable above.
            if (cb_camDir.SelectedItem is string camera && camera == "Custom")
            {
                // A single ampersand is used so all four TryParse calls run, which leaves x, y, z
                // and rotation definitely assigned for the magnitude check below.
                bool parsed = LengthUnits.TryParse(tb_camDirX.Text, out double x) &
                    LengthUnits.TryParse(tb_camDirY.Text, out double y) &
                    LengthUnits.TryParse(tb_camDirZ.Text, out double z) &
                    LengthUnits.TryParse(tb_rotation.Text, out double rotation);
                // The largest absolute component rejects a zero vector. For example, (0, 0, 0)
                // gives 0, which is below 1e-9, so the previous custom camera is kept while the
                // other fields still save.
                double magnitude = Math.Max(Math.Abs(x), Math.Max(Math.Abs(y), Math.Abs(z)));
                if (parsed && magnitude >= 1e-9)
                {
                    current.Camera = camera;
                    current.DirectionX = x; current.DirectionY = y; current.DirectionZ = z;
                    current.Rotation = rotation;
                }
            }
            else if (cb_camDir.SelectedItem is string selected)
            {
                // A fixed view resets rotation to 0; "Current" keeps the stored direction, and the
                // other presets overwrite it with their own vector.
                current.Camera = selected; current.Rotation = 0;
                if (selected != "Current")
                {
                    var preset = current.Direction();
                    current.DirectionX = preset.Item1; current.DirectionY = preset.Item2;
                    current.DirectionZ = preset.Item3;
                }
            }
            // Any ArgumentException from validation blocks the save and shows its message.
            try { current.ValidateView(true); }
            catch (ArgumentException imported) { ShowPaneViewValidation(imported.Message); return; }
            ShowPaneViewValidation(null);
            // Passing this as the source lets SharedViewChanged recognise and skip the echo in
            // this panel.
            SharedViewPreferences.Update(current, this, false);
        }

        /// <summary>Fills the camera inputs for the chosen direction.</summary>
        private void PaneCameraSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The null check covers SelectionChanged firing during XAML load, before the text
            // boxes are assigned.
            if (_populatingViewPreferences || tb_rotation == null) return;
            bool old = _populatingViewPreferences;
            _populatingViewPreferences = true;
            try
            {
                string selected = cb_camDir.SelectedItem as string;
                bool custom = selected == "Custom";
                tb_camDirZ.IsEnabled = tb_rotation.IsEnabled = tb_camDirY.IsEnabled =
                    tb_camDirX.IsEnabled = custom;
                // Presets fill in their vector and zero rotation; "Current" and a null selection
                // leave the boxes as they are.
                if (selected != null && !custom && selected != "Current")
                {
                    var preset = new ViewpointExportOptions { Camera = selected }.Direction();
                    tb_camDirX.Text = LengthUnits.Format(preset.Item1);
                    tb_camDirY.Text = LengthUnits.Format(preset.Item2);
                    tb_camDirZ.Text = LengthUnits.Format(preset.Item3);
                    tb_rotation.Text = "0";
                }
            }
            finally { _populatingViewPreferences = old; }
        }

        private void SharedViewChanged(object source)
        {
            // Changes that this panel made itself are ignored.
            if (source == (object)this || _disposed) return;
            // Calls from other threads are re-queued onto the UI thread, where the same checks run
            // again.
            if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action(() => SharedViewChanged(source))); return; }
            PopulateSharedViewControls();
            RefreshSharedView();
        }

        /// <summary>
        /// Saves the settings store as it stands without reading the inputs, unlike
        /// ApplyPaneViewPreferences.
        /// </summary>
        private void PersistPaneViewPreferences()
        {
            Properties.Settings.Default.Save();
            RefreshSharedView();
        }

        private void RefreshSharedView()
        {
            // StartFile is reached only when every earlier condition holds, because &&
            // short-circuits.
            if (_paneViewInputValid && !_disposed && !_isInitializing && _functionsLoaded &&
                clashListView.SelectedItems.Count > 0 && StartFile())
                updateView();
        }

        private void ApplyPaneViewPreferences()
        {
            // When validation fails, _paneViewInputValid becomes false, so the refresh below does
            // nothing while the settings are still saved.
            SaveViewInputPreferences();
            Properties.Settings.Default.Save();
            RefreshSharedView();
        }
        // Opens the tool's tutorial when the panel's tutorial logo is clicked.
        private void TutorialLogo_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            SELTELOR.Tutorials.TutorialHelp.Open("ez-clash-manager");
        }
        // Filters
        public ObservableCollection<Filter> Filters_bubble
        {
            // Returns the backing collection itself, so callers change the same instance the panel
            // uses.
            get { return _filtersDisplay; }
            set
            {
                _filtersDisplay = value;
            }
        }

        public static ForgeAuth3Legged EnsureAuth()
        {
            // Created once and then shared by every panel through the static field.
            if (auth == null)
            {
                 auth = new ForgeAuth3Legged(clientId, clientSecret, redirectUri, scopes);
            }
            return auth;
        }
        public RenneMex.Navisworks.ClashDock ParentDock { get; set; }

        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnGotKeyboardFocus(e);

            // Re-assert native focus on the underlying HWND.
            if (PresentationSource.FromVisual(this) is System.Windows.Interop.HwndSource src)
                NativeMethods.SetFocus(src.Handle);
        }

        #region Navisworks Functions
        

        #region Logging
        public static void LogError(Exception ex)
        {
            // The log is kept under the user's roaming application data folder, in
            // "SymeLia\error_log.txt".
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SymeLia");
            var path = Path.Combine(folder, "error_log.txt");
            // Writing is handed to ErrorLog.Write with the combined path.
            ErrorLog.Write(path, ex);
        }
        #endregion

        #endregion
    }
}
