/*
 * Builds and keeps a per-document sequence of construction steps from values assigned to model
 * elements, then generates and plays back viewpoint runs for it. Assign and clear go through the
 * writer onto the current selection. Refresh reads assigned groups through the extractor and
 * merges them into the shared sorter's Groups with the excluded values. Group and option changes
 * call QueueSessionSave, whose debounce timer ends in SaveDocumentSession, keyed by the document's
 * file name or an untitled path. _isBusy and _playCts block overlapping work. _reloadPending
 * defers a document reload until SetLoading(false) or the end of playback, and SetLoading(true)
 * must come first because it creates the _operationCts that the reads need.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Navisworks.Api;
using GarriRex.Models;
using GarriRex.Services;
using SELTELOR.UI;

namespace GarriRex.UI
{
    public partial class GarriRexWindow : UserControl
    {
        /// <summary>
        /// OnLoaded does nothing until this is set, and it supplies the sorter whose Groups the
        /// list shows.
        /// </summary>
        public GarriRexPane ParentDock { get; set; }

        private readonly SettingsService _settings;
        /// <summary>
        /// Debounces session saves: each QueueSessionSave restarts the 500 ms interval, so a burst
        /// of edits leads to one save half a second after the last one.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _autosaveTimer;
        /// <summary>
        /// False while a session is being loaded or restored. QueueSessionSave and
        /// SaveDocumentSession do nothing then, so a half-built state is never written over the
        /// stored session.
        /// </summary>
        private bool _sessionReady;
        private bool _sessionDirty;
        /// <summary>
        /// Set while ReplaceGroups swaps the whole list, so OnGroupsChanged ignores the per-item
        /// events and the observers and summary are updated once at the end.
        /// </summary>
        private bool _replacingGroups;
        /// <summary>
        /// Set while RefreshSavedRuns fills the combo box, so CboSavedRuns_SelectionChanged does
        /// not react to those programmatic changes.
        /// </summary>
        private bool _refreshingRuns;
        /// <summary>
        /// Session path for a document with no file name. It is kept across reloads of the same
        /// document and reset to null when the document changes.
        /// </summary>
        private string _untitledSessionPath;
        private PropertyValueGroup _draggedGroup;
        /// <summary>
        /// Non-null exactly while playback runs, so it doubles as the "playing" flag checked by
        /// most handlers.
        /// </summary>
        private System.Threading.CancellationTokenSource _playCts;
        private int _sessionAssignCount;
        private Document _subscribedDocument;
        /// <summary>
        /// Created by SetLoading(true) and disposed and nulled by SetLoading(false). Code that
        /// dereferences it with ! relies on running inside a SetLoading(true) block.
        /// </summary>
        private System.Threading.CancellationTokenSource _operationCts;
        private bool _settingsReady;
        private bool _isLoaded;
        private bool _themeSubscribed;
        private bool _isBusy;
        /// <summary>
        /// A document reload was requested while busy or playing, or is already queued on the
        /// dispatcher. It also blocks QueueSessionSave so edits to a sequence about to be replaced
        /// are not saved.
        /// </summary>
        private bool _reloadPending;
        /// <summary>
        /// True between the document's FileSaving and FileSaved events. During that time a
        /// file-name change on the same document is left to OnFileSaved and does not start a full
        /// reload.
        /// </summary>
        private bool _fileSaving;
        /// <summary>
        /// The document and file name the in-memory session belongs to. The file name is the
        /// storage key for SaveDocumentSession and the load in ReloadDocumentSessionAsync.
        /// </summary>
        private Document _sessionDocument;
        private string _sessionFileName;

        private readonly PropertyExtractionService _extractor = new PropertyExtractionService();
        private readonly PropertyWritingService _writer = new PropertyWritingService();
        private GroupingSortingService _sorter = new GroupingSortingService();
        private readonly ViewpointGenerationService _generator = new ViewpointGenerationService();
        /// <summary>
        /// Source values the user removed from the sequence, compared ordinally. RefreshGroups
        /// leaves groups for these values out until Restore removed steps clears the set.
        /// </summary>
        private readonly HashSet<string> _excludedValues = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Snapshots of generated runs. The assign and clear handlers flag each one as
        /// AssignmentsChanged, and CanRegenerateSelectedRun checks them against the current
        /// sequence.
        /// </summary>
        private readonly List<RunSnapshot> _runHistory = new List<RunSnapshot>();
        /// <summary>
        /// Most-recent-first values for the assign combo box, capped at 10 entries.
        /// </summary>
        private readonly List<string> _recentValues = new List<string>();
        /// <summary>
        /// At most 8 colours are kept; ApplySettings trims the rest.
        /// </summary>
        private ColorScheme _currentScheme = new ColorScheme();

        private void TutorialLogo_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Marks the click handled so it does not bubble to parent controls.
            e.Handled = true;
            SELTELOR.Tutorials.TutorialHelp.Open("ez-4d");
        }

        public GarriRexWindow()
            : this(new SettingsService(null))
        {
        }

        /// <summary>
        /// Builds the timer before InitializeComponent and binds the list to a local sorter.
        /// OnLoaded later swaps in ParentDock's sorter.
        /// </summary>
        public GarriRexWindow(SettingsService settings)
        {
            _settings = settings;
            _autosaveTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(500)
            };
            // SaveDocumentSession stops the timer first, so each queued save produces at most one
            // tick.
            _autosaveTimer.Tick += (_, _) => SaveDocumentSession();
            AppearanceResources.EnsureLoaded();
            InitializeComponent();
            UpdateThemeButton();
            LvGroups.ItemsSource = _sorter.Groups;

            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            // SldDelay_ValueChanged skips the label while TxtDelay is still null during
            // InitializeComponent, so the label is synced here once all controls exist.
            TxtDelay.Text = $"{SldDelay.Value:F1}s";
        }

        /// <summary>
        /// Runs on every Loaded event but works only once per load cycle. It returns before setting
        /// _isLoaded when ParentDock is missing, so a later Loaded event can still complete the
        /// setup.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (_isLoaded || ParentDock == null) return;
            _isLoaded = true;

            try
            {
                SubscribeTheme();
                // Settings and the sorter subscription are set up once per control lifetime.
                // OnUnloaded leaves the CollectionChanged handler attached; only Shutdown removes
                // it.
                if (!_settingsReady)
                {
                    _sorter = ParentDock.Sorter;
                    LvGroups.ItemsSource = _sorter.Groups;
                    _sorter.Groups.CollectionChanged += OnGroupsChanged;
                    ApplySettings();
                    _settingsReady = true;
                }

                UpdateEmptyState();
                Autodesk.Navisworks.Api.Application.ActiveDocumentChanged += OnActiveDocumentChanged;
                AttachDocument();
                // Reloads only when the document or its file name differs from the session's, or
                // when the last load never became ready. Hiding and reshowing the pane on the same
                // saved model therefore keeps the in-memory sequence.
                if (!ReferenceEquals(_sessionDocument, _subscribedDocument) ||
                    _sessionFileName != _subscribedDocument?.CurrentFileName || !_sessionReady)
                {
                    // The untitled path is dropped only for a different document, so an unsaved
                    // model keeps its local session file across pane reloads.
                    if (!ReferenceEquals(_sessionDocument, _subscribedDocument)) _untitledSessionPath = null;
                    _sessionDocument = _subscribedDocument;
                    _sessionFileName = _subscribedDocument?.CurrentFileName;
                    await ReloadDocumentSessionAsync();
                }
            }
            catch (Exception ex)
            {
                // Disabling readiness and stopping the timer keeps the failed, partly cleared
                // state from being autosaved over the stored session.
                _sessionReady = false;
                _sessionDirty = false;
                _autosaveTimer.Stop();
                TxtSaveStatus.Text = "Sequence could not be loaded";
                ShowError("Opening EZ 4D failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Forwards list changes to the observers, summary and autosave, except during
        /// ReplaceGroups, which does its own update once at the end.
        /// </summary>
        private void OnGroupsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (_replacingGroups) return;
            ObserveGroups();
            UpdateEmptyState();
            QueueSessionSave();
        }

        /// <summary>
        /// Groups that currently have OnStepChanged attached. ObserveGroups keeps this set in step
        /// with _sorter.Groups.
        /// </summary>
        private readonly HashSet<PropertyValueGroup> _observedGroups = new();

        /// <summary>
        /// Compares the observed set with the current list: removed groups are detached and new
        /// ones attached, so every listed group has exactly one handler. ToList snapshots the
        /// removals because _observedGroups is modified inside the loop.
        /// </summary>
        private void ObserveGroups()
        {
            var currentGroups = new HashSet<PropertyValueGroup>(_sorter.Groups);
            foreach (var removed in _observedGroups.Where(g => !currentGroups.Contains(g)).ToList())
            {
                removed.PropertyChanged -= OnStepChanged;
                _observedGroups.Remove(removed);
            }
            foreach (var added in _sorter.Groups.Where(g => !_observedGroups.Contains(g)))
            {
                added.PropertyChanged += OnStepChanged;
                _observedGroups.Add(added);
            }
        }

        private void OnStepChanged(object sender, PropertyChangedEventArgs e)
        {
            // Every property change queues a save, but only StepType affects the summary, through
            // its demolish count.
            if (e.PropertyName == nameof(PropertyValueGroup.StepType)) UpdateEmptyState();
            QueueSessionSave();
        }

        /// <summary>
        /// The finally block re-syncs observers and the summary even if LoadGroups throws partway
        /// through.
        /// </summary>
        private void ReplaceGroups(IEnumerable<PropertyValueGroup> groups)
        {
            _replacingGroups = true;
            try { _sorter.LoadGroups(groups); }
            finally
            {
                _replacingGroups = false;
                ObserveGroups();
                UpdateEmptyState();
            }
        }

        private void QueueSessionSave()
        {
            // Not ready means a load is in progress or failed; a pending reload means this session
            // is about to be replaced. Either way nothing is marked dirty.
            if (!_sessionReady || _reloadPending) return;
            _sessionDirty = true;
            TxtSaveStatus.Text = "Saving sequence…";
            // Stop then Start restarts the full 500 ms interval instead of keeping the earlier
            // deadline.
            _autosaveTimer.Stop();
            _autosaveTimer.Start();
        }

        /// <summary>
        /// Moves the three document event handlers from the previous active document to the current
        /// one. FileNameChanged goes to OnActiveDocumentChanged so a rename reloads the session
        /// under the new key.
        /// </summary>
        private void AttachDocument()
        {
            if (_subscribedDocument != null)
            {
                _subscribedDocument.FileNameChanged -= OnActiveDocumentChanged;
                _subscribedDocument.FileSaved -= OnFileSaved;
                _subscribedDocument.FileSaving -= OnFileSaving;
            }
            _subscribedDocument = Autodesk.Navisworks.Api.Application.ActiveDocument;
            // The saving flag belongs to the previous document, so it is cleared for the new one.
            _fileSaving = false;
            if (_subscribedDocument == null) return;
            _subscribedDocument.FileNameChanged += OnActiveDocumentChanged;
            _subscribedDocument.FileSaved += OnFileSaved;
            _subscribedDocument.FileSaving += OnFileSaving;
        }

        private async System.Threading.Tasks.Task ReloadDocumentSessionAsync()
        {
            // If work is running, the reload is only flagged. SetLoading(false) or the end of
            // BtnPlay_Click runs it later.
            if (!_isLoaded) return;
            if (_isBusy || _playCts != null)
            {
                _reloadPending = true;
                return;
            }
            // Clears every per-session value before loading, so nothing from the previous document
            // survives into the new session.
            _reloadPending = false;
            _sessionReady = false;
            _sessionDirty = false;
            _autosaveTimer.Stop();
            _excludedValues.Clear();
            _runHistory.Clear();
            _generator.LastRunFolderName = null;
            BtnPlay.IsEnabled = false;
            ReplaceGroups(Enumerable.Empty<PropertyValueGroup>());
            _recentValues.Clear();
            _sessionAssignCount = 0;
            CboAssignValue.ItemsSource = null;
            CboAssignValue.Text = string.Empty;
            SetAssignStatus(null);
            TxtSaveStatus.Text = "Loading saved sequence…";

            // A named file uses its file name as the key and needs no untitled path. An unnamed
            // one reuses the existing untitled path or creates a new one.
            _untitledSessionPath = string.IsNullOrEmpty(_sessionFileName) ? _untitledSessionPath ?? _settings.CreateUntitledDocumentPath() : null;
            var loaded = _settings.LoadDocumentSessionResult(
                string.IsNullOrEmpty(_sessionFileName) ? _untitledSessionPath : _sessionFileName);
            TxtSaveStatus.ToolTip = loaded.Path;
            // A stored session carries its own options; otherwise the global settings apply.
            ApplySettings(loaded.Session?.Options ?? _settings.Load());
            RefreshSavedRuns(loaded.Session?.LastRunFolderName);
            if (loaded.Session != null)
            {
                // A restore can end without readiness, for example when cancelled or when the
                // document changes meanwhile, so "restored" is shown only if _sessionReady became
                // true.
                await RestoreDocumentSessionAsync(loaded.Session);
                if (_sessionReady)
                    TxtSaveStatus.Text = "Sequence restored";
            }
            else if (loaded.Warning == null)
            {
                // No stored session and no warning means a fresh start: saving is enabled, and
                // assignments are read from the model when one is loaded, without an error if none
                // are found.
                _sessionReady = true;
                if (Autodesk.Navisworks.Api.Application.ActiveDocument?.Models.Count > 0)
                    await LoadGarriRexGroupsAsync(false);
                else
                    TxtSaveStatus.Text = "Sequence saves automatically as you work";
            }
            if (loaded.Warning != null)
            {
                // After a warning with no session, _sessionReady stays false, so autosave cannot
                // overwrite the unreadable stored file.
                if (loaded.Session == null)
                    TxtSaveStatus.Text = "Saved sequence could not be read — use Open sequence";
                ShowError(loaded.Warning);
            }
        }

        private void ApplySettings()
        {
            ApplySettings(_settings.Load());
        }

        /// <summary>
        /// Copies stored settings into the controls. NaN or infinite slider values fall back to 100
        /// and 2, and other values are clamped to each slider's range, so a stored value above
        /// Maximum becomes Maximum. Control change handlers fire here, but their QueueSessionSave
        /// calls do nothing while a load keeps _sessionReady false.
        /// </summary>
        private void ApplySettings(PluginSettings s)
        {
            var grey = System.Windows.Media.Color.FromRgb(128, 128, 128);
            BtnPastColor.Background = new System.Windows.Media.SolidColorBrush(SettingsService.ParseColor(s.PastColor, grey));
            RbPastOriginal.IsChecked = s.PastKeepOriginal;
            RbPastCustom.IsChecked = !s.PastKeepOriginal;
            SldFuture.Value = double.IsNaN(s.FutureTransparency) || double.IsInfinity(s.FutureTransparency)
                ? 100 : Math.Max(SldFuture.Minimum, Math.Min(SldFuture.Maximum, s.FutureTransparency));
            TxtPrefix.Text = string.IsNullOrWhiteSpace(s.NamePrefix) ? "EZ-4D" : s.NamePrefix;
            RbFitSel.IsChecked = s.FitToSelection;
            RbCurrentView.IsChecked = !s.FitToSelection;
            ChkHideAfterAssign.IsChecked = s.HideAfterAssign;
            TglDesc.IsChecked = s.SortDescending;
            SldDelay.Value = double.IsNaN(s.PlaybackDelay) || double.IsInfinity(s.PlaybackDelay)
                ? 2 : Math.Max(SldDelay.Minimum, Math.Min(SldDelay.Maximum, s.PlaybackDelay));
            RbToolSelect.IsChecked = !s.ToolSelectBox;
            RbToolSelectBox.IsChecked = s.ToolSelectBox;
            _currentScheme = s.ActiveScheme ?? new ColorScheme();
            if (_currentScheme.Colors == null) _currentScheme = new ColorScheme();
            // Trims the scheme to its first 8 colours; for example, 11 stored colours lose the
            // last 3 through RemoveRange(8, 3).
            if (_currentScheme.Colors.Count > 8)
                _currentScheme.Colors.RemoveRange(8, _currentScheme.Colors.Count - 8);
        }

        /// <summary>
        /// Ignored until OnLoaded has applied the stored settings, so control events raised earlier
        /// cannot overwrite them with the XAML defaults.
        /// </summary>
        private void SaveSettings()
        {
            if (!_settingsReady) return;
            _settings.Save(BuildSettings());
            QueueSessionSave();
        }

        /// <summary>
        /// Reads the current controls. The cast expects BtnPastColor.Background to be the
        /// SolidColorBrush that ApplySettings or the colour dialog assigned, and a blank prefix
        /// becomes "EZ-4D", as in BuildOptions.
        /// </summary>
        private PluginSettings BuildSettings()
        {
            return new PluginSettings
            {
                PastColor = SettingsService.ToHex(((System.Windows.Media.SolidColorBrush)BtnPastColor.Background).Color),
                PastKeepOriginal = RbPastOriginal.IsChecked.GetValueOrDefault(),
                FutureTransparency = SldFuture.Value,
                NamePrefix = string.IsNullOrWhiteSpace(TxtPrefix.Text) ? "EZ-4D" : TxtPrefix.Text.Trim(),
                FitToSelection = RbFitSel.IsChecked.GetValueOrDefault(),
                HideAfterAssign = ChkHideAfterAssign.IsChecked.GetValueOrDefault(),
                SortDescending = TglDesc.IsChecked.GetValueOrDefault(),
                PlaybackDelay = SldDelay.Value,
                ToolSelectBox = RbToolSelectBox?.IsChecked.GetValueOrDefault() ?? false,
                ActiveScheme = _currentScheme
            };
        }

        private void SaveDocumentSession()
        {
            // Stopping the timer first keeps a pending tick from saving the same state again right
            // afterwards.
            _autosaveTimer.Stop();
            if (!_sessionReady || !_sessionDirty) return;
            var result = _settings.SaveDocumentSession(string.IsNullOrEmpty(_sessionFileName) ? _untitledSessionPath : _sessionFileName, BuildSession());
            // On failure the session stays dirty, so the next queued or forced save tries again.
            _sessionDirty = !result.Success;
            TxtSaveStatus.ToolTip = result.Path;
            // A recovery save, or any save for an untitled model, is reported as local, because
            // the session is not stored under the model's file name.
            TxtSaveStatus.Text = !result.Success ? "Sequence save failed — use Export sequence"
                : result.IsRecovery || string.IsNullOrEmpty(_sessionFileName) ? "Sequence saved locally — save the Navisworks model too"
                : "Sequence saved automatically";
            if (!result.Success) ShowError("Sequence could not be saved: " + result.Error);
            else if (result.IsRecovery && !string.IsNullOrEmpty(result.Error))
                ShowError("The model folder could not be written. Sequence saved locally at " + result.Path + ". " + result.Error);
        }

        /// <summary>
        /// Snapshots the groups in list order: colours as hex, StepType as its enum name and the
        /// source values as a new list.
        /// </summary>
        private List<GroupSnapshot> CaptureSequence() => _sorter.Groups.Select(g => new GroupSnapshot
        {
            DisplayValue = g.DisplayValue,
            StepColor = SettingsService.ToHex(g.StepColor),
            StepType = g.StepType.ToString(),
            SourceValues = g.Values.ToList()
        }).ToList();

        /// <summary>
        /// Lists are copied so later edits do not change the snapshot, but the RunSnapshot entries
        /// themselves are the same objects as in _runHistory.
        /// </summary>
        private DocumentSession BuildSession() => new()
        {
            ModelPath = SettingsService.GetDocumentIdentity(_sessionFileName),
            LastRunFolderName = _generator.LastRunFolderName,
            Sequence = CaptureSequence(),
            RecentValues = new List<string>(_recentValues),
            ExcludedValues = _excludedValues.ToList(),
            Runs = new List<RunSnapshot>(_runHistory),
            Options = BuildSettings()
        };

        /// <summary>
        /// Re-reads assignments from the model and merges the saved order into them. If the active
        /// document or its file name changed during the read, the result is dropped.
        /// </summary>
        private async System.Threading.Tasks.Task RestoreDocumentSessionAsync(DocumentSession session)
        {
            // Marking the session not ready blocks autosave during the restore; wasReady lets
            // finally put the previous state back.
            var wasReady = _sessionReady; _sessionReady = false; SetLoading(true);
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument; var docPath = doc?.CurrentFileName;
            try
            {
                var groups = await ReadAssignedGroupsAsync("Restoring sequence");
                // _operationCts exists here because SetLoading(true) created it above.
                _operationCts.Token.ThrowIfCancellationRequested();
                if (!ReferenceEquals(doc, Autodesk.Navisworks.Api.Application.ActiveDocument) || docPath != doc?.CurrentFileName) return;
                // Null snapshots and snapshots without a DisplayValue are skipped. An unreadable
                // colour falls back to green (0, 180, 0), and any StepType other than "Demolish"
                // becomes Install.
                var saved = (session.Sequence ?? new List<GroupSnapshot>()).Where(s => s != null && s.DisplayValue != null)
                    .Select(s => new PropertyValueGroup
                {
                    DisplayValue = s.DisplayValue,
                    SourceValues = s.SourceValues,
                    StepColor = SettingsService.ParseColor(s.StepColor, System.Windows.Media.Color.FromRgb(0, 180, 0)),
                    StepType = s.StepType == "Demolish" ? GarriRex.Models.StepType.Demolish : GarriRex.Models.StepType.Install
                });
                _excludedValues.Clear(); _excludedValues.UnionWith(session.ExcludedValues ?? new List<string>());
                // RefreshGroups keeps the saved order, attaches the freshly read model items and
                // drops excluded values. Saved steps with no matching items remain as empty
                // groups.
                var ordered = GroupingSortingService.RefreshGroups(saved, groups, _excludedValues);
                ReplaceGroups(ordered);
                _runHistory.Clear(); _runHistory.AddRange((session.Runs ?? new List<RunSnapshot>()).Where(r => r != null && !string.IsNullOrEmpty(r.FolderName)));
                if (session.Options != null) ApplySettings(session.Options);
                // ItemsSource is reset through null because a plain List<string> raises no change
                // notifications, so the combo box would not re-read it otherwise.
                _recentValues.Clear(); _recentValues.AddRange(session.RecentValues ?? new List<string>()); CboAssignValue.ItemsSource = null; CboAssignValue.ItemsSource = _recentValues;
                RefreshSavedRuns(session.LastRunFolderName); _sessionReady = true;
                if (ordered.Any(g => g.IsEmpty)) ShowError("Some saved steps have no matching model elements. They were kept in the sequence; check assignments before generating.");
            }
            catch (OperationCanceledException) { SetAssignStatus("Sequence restore stopped. Your saved file was kept."); }
            catch (Exception ex) { ShowError("Session restore failed: " + ex.Message); }
            finally { SetLoading(false); if (!_sessionReady && !_reloadPending && ReferenceEquals(doc, Autodesk.Navisworks.Api.Application.ActiveDocument) && docPath == doc?.CurrentFileName) _sessionReady = wasReady; }
        }

        private void OnFileSaving(object sender, EventArgs e) => _fileSaving = true;

        /// <summary>
        /// Saving can give the document a new file name, for example a first save or Save As, so
        /// the key is updated. The session is then force-saved under the new name.
        /// </summary>
        private void OnFileSaved(object sender, EventArgs e)
        {
            _fileSaving = false; _sessionFileName = _subscribedDocument?.CurrentFileName;
            if (_sessionReady && !_reloadPending) { _sessionDirty = true; SaveDocumentSession(); }
        }

        /// <summary>
        /// Persists settings and the session before clearing _isLoaded, then cancels running work
        /// and detaches the document events. The sorter subscription stays for a later Loaded
        /// event.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (!_isLoaded) return;
            UnsubscribeTheme();
            SaveSettings();
            SaveDocumentSession();
            _isLoaded = false;
            _operationCts?.Cancel();
            _playCts?.Cancel();
            _extractor.InvalidateCache();
            Autodesk.Navisworks.Api.Application.ActiveDocumentChanged -= OnActiveDocumentChanged;
            if (_subscribedDocument != null)
            {
                _subscribedDocument.FileNameChanged -= OnActiveDocumentChanged;
                _subscribedDocument.FileSaved -= OnFileSaved;
                _subscribedDocument.FileSaving -= OnFileSaving;
                _subscribedDocument = null;
            }
        }

        /// <summary>
        /// Full teardown: runs the unload steps, then detaches the list and step handlers and
        /// disposes the extractor.
        /// </summary>
        public void Shutdown()
        {
            OnUnloaded(this, new RoutedEventArgs());
            _sorter.Groups.CollectionChanged -= OnGroupsChanged;
            foreach (var group in _observedGroups) group.PropertyChanged -= OnStepChanged;
            _observedGroups.Clear();
            _autosaveTimer.Stop();
            _extractor.Dispose();
        }

        // Switching documents saves the current session and reloads the new document's one.
        private void OnActiveDocumentChanged(object sender, EventArgs e)
        {
            // During a save on the same document, the file-name change is handled by OnFileSaved
            // instead of a full reload.
            if (_fileSaving && ReferenceEquals(_subscribedDocument, Autodesk.Navisworks.Api.Application.ActiveDocument)) return;
            // The outgoing session is saved under its old key before the document and file name
            // are switched.
            SaveDocumentSession();
            _sessionReady = false; _operationCts?.Cancel(); _playCts?.Cancel(); AttachDocument(); _sessionDocument = _subscribedDocument; _sessionFileName = _subscribedDocument?.CurrentFileName;
            _untitledSessionPath = null;
            _extractor.InvalidateCache();
            _generator.LastRunFolderName = null;
            BtnPlay.IsEnabled = false;
            ReplaceGroups(Enumerable.Empty<PropertyValueGroup>());
            // The reload is deferred through the dispatcher so the running handlers unwind first.
            // If another path has already reloaded and cleared _reloadPending, the queued call
            // does nothing.
            _reloadPending = true;
            Dispatcher.BeginInvoke(new Action(async () => { if (_reloadPending) await ReloadDocumentSessionAsync(); }));
        }

        private void TxtAssignValue_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter in the value box acts like the Assign button.
            if (e.Key != Key.Return) return;
            BtnAssign_Click(sender, e);
            e.Handled = true;
        }

        private void RbTool_Checked(object sender, RoutedEventArgs e)
        {
            // Checked can fire during InitializeComponent before RbToolSelectBox exists.
            if (RbToolSelectBox == null) return;
            SetNaviworksTool(RbToolSelectBox.IsChecked.GetValueOrDefault());
        }

        /// <summary>
        /// Switches the Navisworks selection tool on MainDocument. Any exception is ignored and the
        /// tool stays as it was.
        /// </summary>
        private static void SetNaviworksTool(bool useBox)
        {
            try
            {
                var doc = Autodesk.Navisworks.Api.Application.MainDocument;
                if (doc == null) return;
                doc.Tool.Value = useBox ? Tool.SelectBox : Tool.Select;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes the typed value onto the selected elements, then refreshes the sequence from the
        /// model. Marking every run AssignmentsChanged makes CanRegenerateSelectedRun reject
        /// regenerating those runs afterwards.
        /// </summary>
        private async void BtnAssign_Click(object sender, RoutedEventArgs e)
        {
            if (_isBusy || _playCts != null) return;
            HideError();
            var value = CboAssignValue.Text?.Trim();
            if (string.IsNullOrEmpty(value)) { ShowError("Enter a value before assigning."); return; }

            SetAssignStatus(null);
            BtnAssign.IsEnabled = false;
            try
            {
                var written = _writer.AssignToCurrentSelection(value);
                // The model's properties just changed, so cached extraction results no longer
                // apply.
                _extractor.InvalidateCache();
                if (written.Count == 0)
                {
                    SetAssignStatus("Nothing assigned — select elements in the scene first.");
                    return;
                }
                _sessionAssignCount += written.Count;
                AddRecentValue(value);
                foreach (var run in _runHistory) run.AssignmentsChanged = true;
                QueueSessionSave();
                if (ChkHideAfterAssign.IsChecked == true) HideCurrentSelection();
                await LoadGarriRexGroupsAsync(true);
                // For example, 3 elements written with 5 already assigned earlier gives "3 items
                // assigned "L2".  (8 total this session)".
                SetAssignStatus($"{written.Count} item{(written.Count == 1 ? "" : "s")} assigned \"{value}\"."
                    + $"  ({_sessionAssignCount} total this session)");
            }
            catch (Exception ex) { ShowError("Assign failed: " + ex.Message); }
            finally { BtnAssign.IsEnabled = true; }
        }

        /// <summary>
        /// Removes assigned values from the selected elements, with the same cache, run-flag and
        /// refresh steps as assignment.
        /// </summary>
        private async void BtnClear_Click(object sender, RoutedEventArgs e)
        {
            if (_isBusy || _playCts != null) return;
            HideError();
            SetAssignStatus(null);
            BtnClear.IsEnabled = false;
            try
            {
                var count = _writer.ClearFromCurrentSelection();
                _extractor.InvalidateCache();
                if (count == 0)
                {
                    SetAssignStatus("Nothing cleared — select elements in the scene first.");
                    return;
                }
                SetAssignStatus($"{count} item{(count == 1 ? "" : "s")} cleared.");
                foreach (var run in _runHistory) run.AssignmentsChanged = true;
                QueueSessionSave();
                await LoadGarriRexGroupsAsync(true);
            }
            catch (Exception ex) { ShowError("Clear failed: " + ex.Message); }
            finally { BtnClear.IsEnabled = true; }
        }

        /// <summary>
        /// Unhides every element that carries an assigned value, read straight from the model
        /// instead of from the current list.
        /// </summary>
        private async void BtnUnhideAssigned_Click(object sender, RoutedEventArgs e)
        {
            if (_isBusy || _playCts != null) return;
            HideError();
            BtnUnhideAssigned.IsEnabled = false;
            try
            {
                // SetLoading(true) creates the _operationCts checked below.
                SetLoading(true);
                var doc = Autodesk.Navisworks.Api.Application.ActiveDocument
                          ?? throw new InvalidOperationException("No document open.");
                var groups = await _extractor.GetGarriRexGroupsAsync(null, null);
                _operationCts!.Token.ThrowIfCancellationRequested();

                var items = new ModelItemCollection();
                // Distinct keeps elements that appear in several groups from being added twice.
                foreach (var item in groups.SelectMany(g => g.Items).Distinct())
                    items.Add(item);
                doc.Models.SetHidden(items, false);
                SetAssignStatus($"{items.Count} assigned item(s) unhidden.");
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { ShowError("Unhide failed: " + ex.Message); }
            finally { SetLoading(false); BtnUnhideAssigned.IsEnabled = true; }
        }

        // Remember typed values so repeated data entry stays quick. Most recent is first.
        private void AddRecentValue(string value)
        {
            // Remove then Insert moves an existing value to the front instead of duplicating it;
            // for example [A, B, C] plus B becomes [B, A, C], and an 11th entry drops the oldest.
            _recentValues.Remove(value);
            _recentValues.Insert(0, value);
            if (_recentValues.Count > 10) _recentValues.RemoveAt(_recentValues.Count - 1);
            CboAssignValue.ItemsSource = null;
            CboAssignValue.ItemsSource = _recentValues;
            CboAssignValue.Text = value;
        }

        /// <summary>
        /// Hides the selected elements and then clears the selection, so the next assignment starts
        /// from an empty selection.
        /// </summary>
        private static void HideCurrentSelection()
        {
            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null) return;
            var sel = doc.CurrentSelection.SelectedItems;
            if (sel.Count == 0) return;
            doc.Models.SetHidden(sel, true);
            doc.CurrentSelection.Clear();
        }

        private async void BtnExtract_Click(object sender, RoutedEventArgs e)
        {
            await LoadGarriRexGroupsAsync(true);
        }

        /// <summary>
        /// Reads assigned groups with a Navisworks progress bar in two sub-operations: searching,
        /// then reading values, switched by the extractor's second callback. Both callbacks throw
        /// OperationCanceledException when the token is cancelled or the user cancels the progress
        /// bar. Callers must have called SetLoading(true) first.
        /// </summary>
        private async System.Threading.Tasks.Task<System.Collections.Generic.List<PropertyValueGroup>> ReadAssignedGroupsAsync(string caption)
        {
            var token = _operationCts!.Token;
            var progress = Autodesk.Navisworks.Api.Application.BeginProgress("EZ-4D", caption);
            var subOperationStarted = false;
            var completed = false;
            try
            {
                progress?.BeginSubOperation(0.5, "Finding SELTELOR / EZ-4D assignments...");
                subOperationStarted = progress != null;
                var groups = await _extractor.GetGarriRexGroupsAsync(f =>
                {
                    token.ThrowIfCancellationRequested();
                    progress?.Update(f);
                    if (progress?.IsCanceled == true) throw new OperationCanceledException();
                }, () =>
                {
                    token.ThrowIfCancellationRequested();
                    if (progress?.IsCanceled == true) throw new OperationCanceledException();
                    progress?.EndSubOperation(); subOperationStarted = false;
                    progress?.BeginSubOperation(1.0, "Reading assignment values...");
                    subOperationStarted = progress != null;
                });
                token.ThrowIfCancellationRequested();
                completed = true;
                return groups;
            }
            finally
            {
                // The open sub-operation is ended with the completion flag. EndProgress sits in an
                // inner finally so it runs even if ending the sub-operation throws.
                try { if (subOperationStarted) progress.EndSubOperation(completed); }
                finally { Autodesk.Navisworks.Api.Application.EndProgress(); }
            }
        }

        /// <summary>
        /// Rebuilds the list from current model assignments while keeping the user's order and
        /// exclusions. restoreRemoved clears the exclusions first so removed steps return. It does
        /// nothing while other work or playback runs.
        /// </summary>
        private async System.Threading.Tasks.Task LoadGarriRexGroupsAsync(bool showEmptyError = true, bool restoreRemoved = false)
        {
            if (_isBusy || _playCts != null) return;
            HideError();
            SetLoading(true);
            try
            {
                _extractor.InvalidateCache();
                var freshGroups = await ReadAssignedGroupsAsync("Refreshing sequence");
                _operationCts!.Token.ThrowIfCancellationRequested();
                if (restoreRemoved) _excludedValues.Clear();
                var merged = GroupingSortingService.RefreshGroups(_sorter.Groups, freshGroups, _excludedValues);
                ReplaceGroups(merged);
                // A successful refresh is what enables saving for a session that started with no
                // stored file.
                _sessionReady = true;

                // Model values are appended after the typed ones and "(No Value)" is skipped. With
                // 9 recent values and 3 new model values, the trim keeps 10 and drops the last 2
                // model values.
                foreach (var g in freshGroups)
                {
                    if (g.DisplayValue == "(No Value)") continue;
                    if (!_recentValues.Contains(g.DisplayValue))
                        _recentValues.Add(g.DisplayValue);
                }
                if (_recentValues.Count > 10) _recentValues.RemoveRange(10, _recentValues.Count - 10);

                CboAssignValue.ItemsSource = null;
                CboAssignValue.ItemsSource = _recentValues;

                // Model groups that all fell to exclusions get the restore hint; no groups at all
                // gets the assign hint.
                if (merged.Count == 0 && showEmptyError)
                    ShowError(freshGroups.Count > 0
                        ? "Assigned values are excluded. Use Restore removed steps to include them again."
                        : "No EZ-4D values found. Assign values to elements first.");

                // ShowError replaces the banner text, so this message overrides the empty-result
                // one when both apply.
                if (merged.Any(g => g.IsEmpty))
                    ShowError("Some steps have no matching model elements. " +
                              "Check their assignments or remove the empty steps before generating.");
                QueueSessionSave();
            }
            catch (OperationCanceledException) { SetAssignStatus("Refresh canceled. The current sequence was kept."); }
            catch (Exception ex) { ShowError("Load failed: " + ex.Message); }
            finally { SetLoading(false); }
        }

        // ---- Reorder / Remove ------------------------------------------------

        private void BtnUp_Click(object sender, RoutedEventArgs e) => _sorter.MoveUp(LvGroups.SelectedIndex);
        private void BtnDown_Click(object sender, RoutedEventArgs e) => _sorter.MoveDown(LvGroups.SelectedIndex);

        private void BtnRemove_Click(object sender, RoutedEventArgs e)
        {
            var selected = LvGroups.SelectedIndex;
            // The removed step's source values become exclusions, so a later refresh does not
            // bring it back.
            if (selected >= 0) _excludedValues.UnionWith(_sorter.Groups[selected].Values);
            _sorter.Remove(selected);
            // Keep a sensible selection after removal.
            if (_sorter.Groups.Count > 0) LvGroups.SelectedIndex = Math.Min(selected, _sorter.Groups.Count - 1);
        }

        // ---- Multi-select Merge ---------------------------------------------

        private void BtnMerge_Click(object sender, RoutedEventArgs e)
        {
            // Maps the selected rows to list positions in ascending order; at least two are
            // needed.
            var indices = LvGroups.SelectedItems.Cast<PropertyValueGroup>()
                                .Select(g => _sorter.Groups.IndexOf(g))
                                .Where(i => i >= 0)
                                .OrderBy(i => i)
                                .ToList();
            if (indices.Count < 2) return;
            try
            {
                var mergedCount = indices.Count;
                _sorter.Merge(indices);
                // Selects the row now at the lowest merged position.
                LvGroups.SelectedItem = _sorter.Groups[indices[0]];
                SaveSettings();
                SetAssignStatus($"Merged {mergedCount} steps.");
            }
            catch (Exception ex) { ShowError("Merge failed: " + ex.Message); }
        }

        // ---- Sort buttons (direction from toggle) ---

        private SortDirection Direction => TglDesc.IsChecked == true ? SortDirection.Descending : SortDirection.Ascending;

        private void BtnSortAlpha_Click(object sender, RoutedEventArgs e) => _sorter.Sort(SortStrategy.Alpha, Direction);
        private void BtnSortNumeric_Click(object sender, RoutedEventArgs e) => _sorter.Sort(SortStrategy.Numeric, Direction);
        private void BtnSortDate_Click(object sender, RoutedEventArgs e) => _sorter.Sort(SortStrategy.Date, Direction);

        // ---- Drag & drop step reordering ------------------------------------

        private void LvGroups_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A press on a button inside a row, such as the colour or type button, does not arm a
            // drag.
            var item = FindAncestor<ListViewItem>((DependencyObject)e.OriginalSource);
            _draggedGroup = FindAncestor<Button>((DependencyObject)e.OriginalSource) != null
                ? null
                : item?.DataContext as PropertyValueGroup;
            _dragStart = e.GetPosition(LvGroups);
        }

        /// <summary>
        /// A right-click on an unselected row selects it, so the context menu acts on that row,
        /// while a right-click inside a multi-selection keeps the whole selection.
        /// </summary>
        private void LvGroups_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            var item = FindAncestor<ListViewItem>((DependencyObject)e.OriginalSource);
            if (item?.DataContext is PropertyValueGroup group && !LvGroups.SelectedItems.Contains(group))
                LvGroups.SelectedItem = group;
        }

        private System.Windows.Point _dragStart;

        private void LvGroups_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed || _draggedGroup == null) return;
            var position = e.GetPosition(LvGroups);
            // The drag starts only after the pointer moves past the system drag distance on either
            // axis.
            if (Math.Abs(position.X - _dragStart.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(position.Y - _dragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;
            try
            {
                // DoDragDrop blocks until the drop completes, so LvGroups_Drop still sees
                // _draggedGroup. The finally block then clears it.
                DragDrop.DoDragDrop(LvGroups, _draggedGroup, DragDropEffects.Move);
            }
            finally
            {
                _draggedGroup = null;
            }
        }

        private void LvGroups_DragEnter(object sender, DragEventArgs e)
        {
            e.Effects = e.Data.GetDataPresent(typeof(PropertyValueGroup)) ? DragDropEffects.Move : DragDropEffects.None;
        }

        private void LvGroups_Drop(object sender, DragEventArgs e)
        {
            // Only drops from this list's own drag are handled, because the field is set only by
            // LvGroups_MouseMove.
            if (_draggedGroup == null) return;

            var hit = (DependencyObject)e.OriginalSource;
            var item = FindAncestor<ListViewItem>(hit);
            var targetGroup = item?.DataContext as PropertyValueGroup;
            // Dropping on empty space or on the dragged row itself changes nothing.
            if (targetGroup == null || targetGroup == _draggedGroup) return;

            var fromIdx = _sorter.Groups.IndexOf(_draggedGroup);
            var toIdx = _sorter.Groups.IndexOf(targetGroup);
            _sorter.Reorder(fromIdx, toIdx);
            _draggedGroup = null;
        }

        // ---- Appearance ------------------------------------------------------

        private void ChkHideAfterAssign_Changed(object sender, RoutedEventArgs e) => SaveSettings();

        private void BtnPastColor_Click(object sender, RoutedEventArgs e)
        {
            // Converts between WPF and WinForms colours with alpha kept, both into and out of the
            // dialog.
            var current = ((System.Windows.Media.SolidColorBrush)BtnPastColor.Background).Color;
            var dlg = new System.Windows.Forms.ColorDialog
            {
                Color = System.Drawing.Color.FromArgb(current.A, current.R, current.G, current.B)
            };
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                var c = dlg.Color;
                BtnPastColor.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(c.A, c.R, c.G, c.B));
                SaveSettings();
            }
        }

        private void BtnStepColor_Click(object sender, RoutedEventArgs e)
        {
            // Each row's colour button carries its group in Tag.
            if (((Button)sender).Tag is not PropertyValueGroup group) return;
            var dlg = new System.Windows.Forms.ColorDialog
            {
                Color = System.Drawing.Color.FromArgb(group.StepColor.A, group.StepColor.R, group.StepColor.G, group.StepColor.B)
            };
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                var c = dlg.Color;
                // The new colour raises PropertyChanged, which also queues a session save through
                // OnStepChanged.
                group.StepColor = System.Windows.Media.Color.FromArgb(c.A, c.R, c.G, c.B);
                SaveSettings();
            }
        }

        private void BtnStepType_Click(object sender, RoutedEventArgs e)
        {
            if (((Button)sender).Tag is not PropertyValueGroup group) return;
            // Install becomes Demolish and any other type becomes Install.
            group.StepType = group.StepType != StepType.Install ? StepType.Install : StepType.Demolish;
            SaveSettings();
        }

        private void CtxSetInstall_Click(object sender, RoutedEventArgs e)
        {
            // Applies to every selected row, matching the right-click selection rule above.
            foreach (var g in LvGroups.SelectedItems.Cast<PropertyValueGroup>()) g.StepType = StepType.Install;
            SaveSettings();
        }

        private void CtxSetDemolish_Click(object sender, RoutedEventArgs e)
        {
            foreach (var g in LvGroups.SelectedItems.Cast<PropertyValueGroup>()) g.StepType = StepType.Demolish;
            SaveSettings();
        }

        // ---- Colour Scheme -----------------------------------------------

        private void BtnColorScheme_Click(object sender, RoutedEventArgs e)
        {
            // The scheme is replaced only on OK, and it reaches the steps only through Apply
            // scheme.
            var dlg = new ColorSchemeWindow(_currentScheme) { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() == true)
            {
                _currentScheme = dlg.Result;
                SaveSettings();
            }
        }

        private void BtnApplyScheme_Click(object sender, RoutedEventArgs e)
        {
            if (_sorter.Groups.Count == 0) return;
            var colors = _currentScheme.Colors;
            if (colors.Count == 0) return;
            // Colours cycle by index; with 3 colours and 5 steps, the steps get colours 0, 1, 2,
            // 0, 1. An unreadable entry keeps that step's current colour.
            for (int i = 0; i < _sorter.Groups.Count; i++)
                _sorter.Groups[i].StepColor = SettingsService.ParseColor(colors[i % colors.Count],
                                                                    _sorter.Groups[i].StepColor);
            SaveSettings();
        }

        // ---- Generate & Play -------------------------------------------------

        private async void BtnGenerate_Click(object sender, RoutedEventArgs e)
        {
            if (_isBusy || _playCts != null) return;
            if (_sorter.Groups.Count == 0)
            { ShowError("No steps in sequence. Assign values or Refresh model first."); return; }

            var emptyGroups = _sorter.Groups.Where(g => g.IsEmpty).ToList();
            if (emptyGroups.Count > 0)
            {
                ShowError($"{emptyGroups.Count} step{(emptyGroups.Count == 1 ? "" : "s")} " +
                          "have no items — remove them before generating.");
                return;
            }

            HideError();
            SaveSettings();
            SaveDocumentSession();
            var options = BuildOptions();
            SetLoading(true);
            BtnExtract.Content = "Refresh model";
            BtnGenerate.Content = "Generating...";
            var progressStarted = false;
            Action<int, int> onProgress = null;

            RunSnapshot runSnapshot = null;
            // Called by the generator when it names the run folder. The snapshot is stored and
            // saved at once, so even a stopped run keeps its sequence record, with IsComplete left
            // false.
            Action<string> onRunStarted = name =>
            {
                runSnapshot = new RunSnapshot { FolderName = name,
                    CreatedAtUtc = DateTime.UtcNow, Sequence = CaptureSequence(),
                    Options = BuildSettings(), ExcludedValues = _excludedValues.ToList() };
                _runHistory.Add(runSnapshot);
                QueueSessionSave();
                SaveDocumentSession();
            };

            try
            {
                var progress = Autodesk.Navisworks.Api.Application.BeginProgress("EZ-4D", "Generating viewpoints...");
                progressStarted = true;
                onProgress = (current, total) => {
                    progress?.Update((double)current / total);
                    // Cancelling the Navisworks progress bar cancels the operation token passed to
                    // GenerateAsync.
                    if (progress?.IsCanceled == true) _operationCts!.Cancel();
                };
                _generator.ProgressChanged += onProgress;
                _generator.RunStarted += onRunStarted;
                var groups = _sorter.Groups.ToList();
                var skipped = await _generator.GenerateAsync(groups, options, _operationCts.Token);
                // A run counts as complete only when GenerateAsync returns without throwing.
                if (runSnapshot != null) runSnapshot.IsComplete = true;
                QueueSessionSave();
                SaveDocumentSession();

                SetAssignStatus(skipped > 0
                    ? $"Done — {skipped} item(s) skipped (model may have changed)."
                    : "Done — all viewpoints created successfully.");
                BtnPlay.IsEnabled = true;
            }
            catch (OperationCanceledException) { SetAssignStatus("Generation stopped. Any viewpoints already created remain in the run folder."); }
            catch (Exception ex) { ShowError("Generation error: " + ex.Message); }
            finally
            {
                // Detaching both handlers keeps them from stacking on the generator across
                // repeated runs.
                if (onProgress != null) _generator.ProgressChanged -= onProgress;
                _generator.RunStarted -= onRunStarted;
                if (progressStarted) Autodesk.Navisworks.Api.Application.EndProgress();
                BtnGenerate.Content = "Generate viewpoints";
                SetLoading(false);
                // The run list is refreshed only if the session still belongs to the active
                // document and no reload is waiting.
                if (!_reloadPending && ReferenceEquals(_sessionDocument, Autodesk.Navisworks.Api.Application.ActiveDocument))
                    RefreshSavedRuns(_generator.LastRunFolderName);
            }
        }

        /// <summary>
        /// Plays the selected run's viewpoints at the slider's delay. A second click cancels
        /// playback, and while it runs the editing panels are disabled.
        /// </summary>
        private async void BtnPlay_Click(object sender, RoutedEventArgs e)
        {
            if (_isBusy) return;

            // Toggle: if already playing, cancel.
            if (_playCts != null)
            {
                _playCts.Cancel();
                return;
            }

            _playCts = new System.Threading.CancellationTokenSource();
            BtnSaveNow.IsEnabled = false;
            BtnPlay.Content = "■  Stop";
            WorkflowPanel.IsEnabled = false;
            SavedRunsPanel.IsEnabled = false;
            BtnGenerate.IsEnabled = false;
            BtnAppearanceSettings.IsEnabled = false;
            try
            {
                await _generator.PlaybackAsync(_generator.LastRunFolderName, SldDelay.Value, _playCts.Token);
            }
            catch (OperationCanceledException) { /* expected when Stop is clicked */ }
            catch (Exception ex) { ShowError("Playback error: " + ex.Message); }
            finally
            {
                _playCts?.Dispose();
                _playCts = null;
                BtnPlay.Content = "▶  Play";
                WorkflowPanel.IsEnabled = true;
                SavedRunsPanel.IsEnabled = true;
                BtnGenerate.IsEnabled = true;
                BtnAppearanceSettings.IsEnabled = true;
                BtnSaveNow.IsEnabled = true;
                // Play stays available only when a run is selected.
                BtnPlay.IsEnabled = !string.IsNullOrEmpty(_generator.LastRunFolderName);
                // A document change that arrived during playback is applied now.
                if (_reloadPending && _isLoaded) await ReloadDocumentSessionAsync();
            }
        }

        // ---- Sliders ---------------------------------------------------------

        private void SldDelay_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The null check covers events raised during InitializeComponent before the label
            // exists.
            if (TxtDelay != null) TxtDelay.Text = $"{e.NewValue:F1}s";
            QueueSessionSave();
        }

        private void SldFuture_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The percentage is truncated, so 37.8 shows as "37%".
            if (TxtFuture != null) TxtFuture.Text = $"{(int)e.NewValue}%";
            QueueSessionSave();
        }

        // ---- Highlight + select on step row click ---------------------------

        private void LvGroups_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selected = LvGroups.SelectedItems.Cast<PropertyValueGroup>().ToList();

            if (BtnMerge != null) BtnMerge.IsEnabled = selected.Count >= 2;

            if (selected.Count == 0) return;

            var doc = Autodesk.Navisworks.Api.Application.ActiveDocument;
            if (doc == null) return;

            var items = new ModelItemCollection();
            foreach (var item in selected.SelectMany(g => g.Items).Distinct())
                items.Add(item);
            doc.CurrentSelection.CopyFrom(items);
        }

        // ---- Export to CSV ---------------------------------------------------

        private void BtnExportCsv_Click(object sender, RoutedEventArgs e)
        {
            if (_sorter.Groups.Count == 0) { ShowError("No sequence loaded to export."); return; }

            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "CSV files (*.csv)|*.csv",
                FileName = "garrirex-sequence.csv"
            };
            if (dlg.ShowDialog() != true) return;

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Value,Item Count,Colour");
            foreach (var g in _sorter.Groups)
                sb.AppendLine($"\"{g.DisplayValue.Replace("\"", "\"\"")}\",{g.Count},{SettingsService.ToHex(g.StepColor)}");

            try
            {
                System.IO.File.WriteAllText(dlg.FileName, sb.ToString(), System.Text.Encoding.UTF8);
                SetAssignStatus($"Exported {_sorter.Groups.Count} steps to CSV.");
            }
            catch (Exception ex)
            {
                ShowError($"Export failed: {ex.Message}");
            }
        }

        // ---- Regenerate single step -----------------------------------------

        private void BtnRegenerateStep_Click(object sender, RoutedEventArgs e)
        {
            if (_isBusy || _playCts != null) return;
            var index = LvGroups.SelectedIndex;
            if (index < 0) { ShowError("Select a step in the list first."); return; }
            if (_generator.LastRunFolderName == null)
            { ShowError("Generate all viewpoints first before regenerating individual steps."); return; }
            HideError();

            // CanRegenerateSelectedRun checks that run is non-null, so the following run.Sequence
            // access depends on that check.
            var run = SelectedRunSnapshot(); if (!CanRegenerateSelectedRun(run, index))
            {
                ShowError("This run does not match the current sequence, assignments, or appearance settings. Generate a complete new run to update it.");
                return;
            }

            var options = BuildOptions();
            try
            {
                _generator.RegenerateStep(index, _sorter.Groups.ToList(), options);
                run.Sequence[index] = CaptureSequence()[index];
                QueueSessionSave();
                SetAssignStatus($"Step {index + 1} ({_sorter.Groups[index].DisplayValue}) regenerated.");
            }
            catch (Exception ex) { ShowError("Regenerate failed: " + ex.Message); }
        }

        // ---- Help panel toggle -----------------------------------------------

        private void BtnHelp_Click(object sender, RoutedEventArgs e)
        {
            HelpPanel.Visibility = HelpPanel.Visibility == Visibility.Visible
                ? Visibility.Collapsed
                : Visibility.Visible;
            if (HelpPanel.Visibility == Visibility.Visible)
                HelpPanel.BringIntoView();
        }

        private void BtnAppearanceSettings_Click(object sender, RoutedEventArgs e)
        {
            if (!_isBusy && _playCts == null) AppearancePanel.BringIntoView();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void UpdateThemeButton()
        {
            BtnTheme.Content = ThemeManager.IsDarkMode ? "☀ Light" : "☾ Dark";
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void BtnTheme_Click(object sender, RoutedEventArgs e)
        {
            ThemeManager.ToggleTheme();
            UpdateThemeButton();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void SubscribeTheme()
        {
            if (_themeSubscribed) return;
            ThemeManager.ThemeChanged += OnThemeChanged;
            _themeSubscribed = true;
            UpdateThemeButton();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void UnsubscribeTheme()
        {
            if (!_themeSubscribed) return;
            ThemeManager.ThemeChanged -= OnThemeChanged;
            _themeSubscribed = false;
        }

        /// <summary>
        /// The theme event may come from another thread, so the button update is marshalled to the
        /// UI thread.
        /// </summary>
        private void OnThemeChanged(object sender, EventArgs e)
        {
            if (Dispatcher.CheckAccess()) UpdateThemeButton();
            else Dispatcher.BeginInvoke(new Action(UpdateThemeButton));
        }

        private void BtnSaveNow_Click(object sender, RoutedEventArgs e)
        {
            if (_isBusy || _playCts != null || !_sessionReady) return;
            // Forcing dirty makes the save happen even with no pending change.
            _sessionDirty = true;
            SaveDocumentSession();
        }

        private void GenerationSetting_Changed(object sender, RoutedEventArgs e) => QueueSessionSave();

        /// <summary>
        /// If several history entries share the folder name, the latest one wins.
        /// </summary>
        private RunSnapshot SelectedRunSnapshot() => _runHistory.LastOrDefault(r => r.FolderName == _generator.LastRunFolderName);

        /// <summary>
        /// Fills the saved-run list and selects the preferred folder, else the current last run,
        /// else the first entry. LastRunFolderName follows the selection and becomes null when no
        /// runs exist.
        /// </summary>
        private void RefreshSavedRuns(string preferredName = null)
        {
            _refreshingRuns = true;
            try
            {
                var runs = _generator.GetSavedRuns();
                CboSavedRuns.ItemsSource = runs;
                CboSavedRuns.SelectedItem = runs.FirstOrDefault(r => r.FolderName == (preferredName ?? _generator.LastRunFolderName)) ?? runs.FirstOrDefault();
                _generator.LastRunFolderName = (CboSavedRuns.SelectedItem as SavedRunInfo)?.FolderName;
            }
            finally { _refreshingRuns = false; }
            UpdateRunStatus();
        }

        /// <summary>
        /// The status has five cases: no run; a run without a snapshot; a partial run; a complete
        /// run whose snapshot step count equals the view count; and a complete run whose counts
        /// differ.
        /// </summary>
        private void UpdateRunStatus()
        {
            var saved = CboSavedRuns.SelectedItem as SavedRunInfo;
            var snapshot = SelectedRunSnapshot();
            BtnPlay.IsEnabled = saved != null;
            BtnRestoreRun.IsEnabled = snapshot?.Sequence?.Count > 0;
            TxtRunStatus.Text = saved == null ? "No saved runs. Generate viewpoints to create one."
                : snapshot == null ? "Viewpoints available for playback. This older run has no saved sequence snapshot."
                : !snapshot.IsComplete || snapshot.Sequence?.Count == saved.ViewCount
                    ? (snapshot.IsComplete ? "Sequence snapshot available. Restore it to continue editing this run."
                        : "Partial run. The sequence snapshot is available; generate a complete new run when ready.")
                : "Viewpoint count differs from the sequence snapshot. Restore it and generate a complete new run.";
        }

        private void CboSavedRuns_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The BtnRestoreRun check covers events raised during InitializeComponent.
            if (_refreshingRuns || BtnRestoreRun == null) return;
            _generator.LastRunFolderName = (CboSavedRuns.SelectedItem as SavedRunInfo)?.FolderName;
            UpdateRunStatus();
            QueueSessionSave();
        }

        private void BtnRefreshRuns_Click(object sender, RoutedEventArgs e)
        {
            RefreshSavedRuns();
            QueueSessionSave();
        }

        /// <summary>
        /// Restores a run's sequence, exclusions and options while keeping the current run history
        /// and selected run. The current session is saved first so nothing is lost.
        /// </summary>
        private async void BtnRestoreRun_Click(object sender, RoutedEventArgs e)
        {
            if (_isBusy || _playCts != null) return;
            var run = SelectedRunSnapshot();
            if (run?.Sequence == null || run.Sequence.Count == 0) return;
            SaveDocumentSession();
            var session = BuildSession();
            session.Sequence = run.Sequence;
            session.ExcludedValues = run.ExcludedValues;
            session.Options = run.Options;
            await RestoreDocumentSessionAsync(session);
            QueueSessionSave();
            SaveDocumentSession();
        }

        /// <summary>
        /// Regeneration is allowed only for a complete run with unchanged assignments, a step count
        /// equal to both the list and the saved view count, and the same past colour, keep-original
        /// flag, transparency, fit mode and prefix. Each step must match in value, type and source
        /// values, compared ordinally and ignoring order. A snapshot without source values counts
        /// as [DisplayValue], and a null type counts as "Install".
        /// </summary>
        private bool CanRegenerateSelectedRun(RunSnapshot run, int index)
        {
            if (run == null || !run.IsComplete || run.AssignmentsChanged || run.Sequence == null || run.Options == null || run.Sequence.Count != _sorter.Groups.Count) return false;
            if ((CboSavedRuns.SelectedItem as SavedRunInfo)?.ViewCount != run.Sequence.Count) return false;
            var current = BuildSettings();
            if (run.Options.PastColor != current.PastColor || run.Options.PastKeepOriginal != current.PastKeepOriginal ||
                run.Options.FutureTransparency != current.FutureTransparency ||
                run.Options.FitToSelection != current.FitToSelection || run.Options.NamePrefix != current.NamePrefix) return false;
            for (var i = 0; i < _sorter.Groups.Count; i++)
            {
                var group = _sorter.Groups[i]; var snapshot = run.Sequence[i];
                if (snapshot == null || snapshot.DisplayValue != group.DisplayValue ||
                    (snapshot.StepType ?? "Install") != group.StepType.ToString() ||
                    !(snapshot.SourceValues?.Count > 0 ? snapshot.SourceValues : new List<string> { snapshot.DisplayValue }).OrderBy(v => v, StringComparer.Ordinal).SequenceEqual(group.Values.OrderBy(v => v, StringComparer.Ordinal))) return false;
                // Only the step being regenerated may have a new colour; a colour change on any
                // other step requires a full run.
                if (i != index && SettingsService.ParseColor(snapshot.StepColor, group.StepColor) != group.StepColor) return false;
            }
            return true;
        }

        private void BtnExportSequence_Click(object sender, RoutedEventArgs e)
        {
            // Export needs a ready session, so a half-loaded state is not exported.
            if (!_sessionReady) { ShowError("Refresh model or restore a sequence before exporting."); return; }
            var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "EZ 4D sequence (*.garrirex)|*.garrirex", FileName = "garrirex-sequence.garrirex", Title = "Export sequence and run snapshots" };
            if (dialog.ShowDialog() != true) return;
            try { _settings.WriteSessionFile(dialog.FileName, BuildSession()); SetAssignStatus("Sequence and run snapshots exported."); }
            catch (Exception ex) { ShowError("Sequence export failed: " + ex.Message); }
        }

        /// <summary>
        /// Opens an exported or recovery file, starting in the recovery folder. The current session
        /// is saved first, then the file is restored and saved as this document's session.
        /// </summary>
        private async void BtnOpenSequence_Click(object sender, RoutedEventArgs e)
        {
            if (_isBusy || _playCts != null) return;
            var dialog = new Microsoft.Win32.OpenFileDialog {
                Filter = "EZ 4D sequence (*.garrirex;*.bak)|*.garrirex;*.bak", Title = "Open sequence or recovery file", InitialDirectory = _settings.RecoveryDirectory };
            if (dialog.ShowDialog() != true) return;
            try { var session = _settings.ReadSessionFile(dialog.FileName); SaveDocumentSession(); PrepareImportedSession(session); await RestoreDocumentSessionAsync(session); QueueSessionSave(); SaveDocumentSession(); }
            catch (Exception ex) { ShowError("Open sequence failed: " + ex.Message); }
        }

        private void PrepareImportedSession(DocumentSession session)
        {
            // A file from another model keeps its sequence, but its run history and last run are
            // replaced with this document's.
            if (SettingsService.IsSameDocument(session.ModelPath, _sessionFileName)) return;
            session.Runs = new List<RunSnapshot>(_runHistory); session.LastRunFolderName = _generator.LastRunFolderName;
        }

        private async void BtnRestoreRemoved_Click(object sender, RoutedEventArgs e)
        {
            await LoadGarriRexGroupsAsync(true, restoreRemoved: true);
        }

        /// <summary>
        /// Updates the empty hint, the restore button and the summary. For example, 3 steps with
        /// 10, 4 and 5 elements, one of them Demolish and one IsEmpty, show "3 steps · 19 elements
        /// · 1 demolish · 1 missing".
        /// </summary>
        private void UpdateEmptyState()
        {
            if (TxtEmptyState == null) return;
            BtnRestoreRemoved.IsEnabled = _excludedValues.Count > 0;
            TxtEmptyState.Visibility = _sorter.Groups.Count == 0
                ? Visibility.Visible : Visibility.Collapsed;

            var groups = _sorter.Groups;
            TxtSequenceSummary.Text = groups.Count == 0
                ? "No steps in the sequence"
                : $"{groups.Count} steps · {groups.Sum(g => g.Count)} elements · {groups.Count(g => g.StepType == StepType.Demolish)} demolish"
                  + (groups.Any(g => g.IsEmpty) ? $" · {groups.Count(g => g.IsEmpty)} missing" : "");
        }

        /// <summary>
        /// Transparency goes from slider percent to a fraction, so 60 becomes 0.6.
        /// </summary>
        private GenerationOptions BuildOptions()
        {
            var pastColor = ((System.Windows.Media.SolidColorBrush)BtnPastColor.Background).Color;
            return new GenerationOptions
            {
                NamePrefix = string.IsNullOrWhiteSpace(TxtPrefix.Text) ? "EZ-4D" : TxtPrefix.Text.Trim(),
                FitToSelection = RbFitSel.IsChecked == true,
                PastColor = pastColor,
                PastKeepOriginal = RbPastOriginal.IsChecked == true,
                FutureTransparency = SldFuture.Value / 100.0
            };
        }

        private void SetAssignStatus(string message)
        {
            // A null message hides the status line.
            if (message == null)
            {
                TxtAssignStatus.Visibility = Visibility.Collapsed;
            }
            else
            {
                TxtAssignStatus.Text = message;
                TxtAssignStatus.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Owns the busy flag and the _operationCts lifetime and disables the editing panels.
        /// Ending the busy state also schedules any reload that was deferred while busy.
        /// </summary>
        private void SetLoading(bool active)
        {
            _isBusy = active;
            if (active)
            {
                _operationCts = new System.Threading.CancellationTokenSource();
            }
            else
            {
                _operationCts?.Dispose();
                _operationCts = null;
            }

            WorkflowPanel.IsEnabled = !active;
            SavedRunsPanel.IsEnabled = !active;
            PlaybackPanel.IsEnabled = !active;
            BtnExtract.IsEnabled = !active;
            BtnExtract.Content = active ? "Working..." : "Refresh model";
            BtnSaveNow.IsEnabled = !active && _playCts == null;
            BtnAppearanceSettings.IsEnabled = !active && _playCts == null;
            if (!active && _reloadPending && _isLoaded)
                Dispatcher.BeginInvoke(new Action(async () => { if (_reloadPending) await ReloadDocumentSessionAsync(); }));
        }

        /// <summary>
        /// Only one error shows at a time; a newer message replaces the older one.
        /// </summary>
        private void ShowError(string message)
        {
            TxtError.Text = message;
            ErrorBanner.Visibility = Visibility.Visible;
        }

        private void HideError() => ErrorBanner.Visibility = Visibility.Collapsed;

        private void BtnDismissError_Click(object sender, RoutedEventArgs e) => HideError();

        // Helper: walk up the visual tree to the nearest ancestor of type T.
        private static T FindAncestor<T>(DependencyObject current) where T : DependencyObject
        {
            // The walk ends at the tree root, where GetParent returns null, and returns null if no
            // ancestor matches.
            while (current != null)
            {
                if (current is T found) return found;
                current = System.Windows.Media.VisualTreeHelper.GetParent(current);
            }
            return null;
        }
    }
}
