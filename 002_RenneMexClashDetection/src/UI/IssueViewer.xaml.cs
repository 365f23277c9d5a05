/*
 * Runs a dockable WPF issue panel for a Navisworks document. It connects to ACC, loads the
 * project's issues and members into a filtered list with a details pane, and writes title, status,
 * assignee, level, zone, watcher, comment, attachment and viewpoint changes back. readIssues fills
 * issueDict with the stored issue records, which hold API status codes and assignee ids. It also
 * rebuilds AllIssues as separate display rows with status labels and member names, and most
 * handlers go from a selected row to its record by Guid. A model generation and an issue-load
 * generation are captured before each await and compared after it, so work started for an older
 * document or load stops instead of writing into the current one. Host and application events are
 * subscribed on construction or Loaded and removed on Unloaded, and the same pane feeds issue pins
 * to a shared overlay state that a hover timer and redraw requests keep current.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Collections.ObjectModel;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.DocumentParts;
using Autodesk.Navisworks.Api.Clash;
using Newtonsoft.Json;
using System.Windows.Threading;
using System.Drawing;
using Microsoft.Win32;
using RenneMex.Clash_Detection.Add_ons;
using RenneMex.Clash_Detection.Support_Classes;

namespace RenneMex.Clash_Detection.UI
{
    public partial class IssueViewer : UserControl
    {
        // Title edits target the issues selected when the box gained focus; the draft follows each keystroke
        // so focus loss and Enter commit the same text.
        List<string> _titleTargets;
        string _titleDraft;
        /// <summary>
        /// Model generation captured when the title box gained focus. CommitTitleAsync drops the
        /// captured target list when the model has changed since then, so a title typed for one
        /// model is never sent to issues of another.
        /// </summary>
        int _titleGeneration;
        /// <summary>
        /// True only while SetTitleText writes the box. tb_title_TextChanged checks it so text set
        /// by code, such as a newly selected issue's title, is not mistaken for the user's draft.
        /// </summary>
        bool _settingTitle;
        /// <summary>
        /// Owning dock. It is used only when the add-in check in InitializeHost fails, to destroy
        /// the control pane.
        /// </summary>
        public Navisworks.IssueDock ParentDock { get; set; }
        /// <summary>
        /// Help window while it is open, otherwise null. btn_Help_Click opens a window only when
        /// this is null, and the window's Closed handler sets it back to null.
        /// </summary>
        ACCHelp alg;
        /// <summary>
        /// Single-slot gate shared by CommitFieldAsync and Button_ClickAsync. Field writes and the
        /// full viewpoint update therefore run one at a time, and their ACC calls for the same
        /// issues do not interleave.
        /// </summary>
        readonly SemaphoreSlim _fieldWriteGate = new SemaphoreSlim(1, 1);
        // These generations stop older async work from writing comments, images, selection or issue fields
        // into a newly connected model.
        int _modelGeneration;
        /// <summary>
        /// Incremented at the start of each readIssues, on every model change and on unload. A load
        /// or write that captured an older value stops before publishing, so only the newest load
        /// fills the list.
        /// </summary>
        int _issueLoadGeneration;
        /// <summary>
        /// True while readIssues runs. A second call during that time only sets _reloadAfterLoad,
        /// and OnACCAuthenticated ignores the authentication event raised while connecting.
        /// </summary>
        bool _loadingIssues;
        /// <summary>
        /// Set by the Refresh button and consumed once by the next readIssues, which passes it as
        /// the refresh flag of the project member lookup and then resets it.
        /// </summary>
        bool _forceMemberRefresh;
        /// <summary>
        /// Asks for exactly one more readIssues after the running one ends. Any number of calls
        /// during a load collapse into that single reload, which the finally block of readIssues
        /// starts.
        /// </summary>
        bool _reloadAfterLoad;
        /// <summary>
        /// Set once by DisposePane. It stops Loaded from subscribing again and makes pending async
        /// continuations, such as upload callbacks, return without touching the controls.
        /// </summary>
        bool _disposed;
        /// <summary>
        /// Document whose Models.CollectionChanged is subscribed. It is kept so the handler can be
        /// removed from that same document before switching to a new one or on unload.
        /// </summary>
        object _hookedDocument;
        string projectId;
        string accountId;
        /// <summary>
        /// Filtered view over AllIssues that the list binds to. It is replaced whenever AllIssues
        /// is replaced, so its Filter has to be set again each time.
        /// </summary>
        System.ComponentModel.ICollectionView _issuesView;
        /// <summary>
        /// ACC issue client. It stays null until authentication yields both a token and a project
        /// id, and it is set back to null on a model change, so callers run ACCAuth first when it
        /// is null.
        /// </summary>
        Issue_Classes.IssueService issueService;
        /// <summary>
        /// Guid of the issue whose details are on screen. Async loads compare it after each await
        /// and drop their results once the selection has moved on, so slow loads never overwrite a
        /// newer issue's details.
        /// </summary>
        string _detailsToken;
        /// <summary>
        /// Timer polling the cursor while pins are shown. It is null whenever it is stopped.
        /// </summary>
        DispatcherTimer _pinHoverTimer;
        /// <summary>
        /// True while RestoreFilterSelections writes checkbox states. The change events those
        /// writes raise then return early instead of merging and saving the same values back.
        /// </summary>
        bool _syncingFilterUi;
        /// <summary>
        /// True while a status write runs. RefreshStatusChoices keeps the picker disabled during
        /// that time, and cb_status_DropDownClosed refuses a second commit.
        /// </summary>
        bool _updatingStatus;
        /// <summary>
        /// Stops a second clash-to-issue push from starting while one is still running, for example
        /// after repeated clicks.
        /// </summary>
        bool _linkedIssueSyncRunning;
        /// <summary>
        /// Project-wide permitted status codes from the last successful read. They are the fallback
        /// for issues without their own permitted list and part of the status filter entries.
        /// </summary>
        List<string> _projectStatusCodes = new List<string>();
        /// <summary>
        /// Issue records keyed by ACC issue id, with API status codes and assignee ids. The rows in
        /// AllIssues are separate objects with labels and names, matched to these records by Guid.
        /// </summary>
        Dictionary<string, IssueValue> issueDict = new Dictionary<string, IssueValue>();
        /// <summary>
        /// Project member display name to user id, used to turn picked names into the ids ACC
        /// stores.
        /// </summary>
        Dictionary<string, string> membs = new Dictionary<string, string>();
        /// <summary>
        /// Reverse of membs, user id to name. When several names share an id, the first name wins;
        /// for example, {A:1, B:1} gives {1:A}.
        /// </summary>
        Dictionary<string, string> membsbyValue = new Dictionary<string, string>();
        /// <summary>
        /// Display rows for the list. readIssues and Document_Changed replace the whole collection
        /// rather than clearing it, so code holding an old reference keeps seeing the old rows.
        /// </summary>
        public ObservableCollection<IssueValue> AllIssues { get; set; } = new ObservableCollection<IssueValue>();
        /// <summary>
        /// Last cursor position that caused a hover redraw, in client pixels. NaN means no position
        /// is stored, which forces the next sample to be stored and redrawn.
        /// </summary>
        double _lastHoverX = double.NaN;
        double _lastHoverY = double.NaN;
        /// <summary>
        /// Filter rules read from settings at construction and saved after every change, so they
        /// return when the pane is reopened.
        /// </summary>
        IssueFilterState _filters = LoadSavedFilters();
        /// <summary>
        /// Lower-cased search text that IssueFilter looks for in each row's filter string.
        /// </summary>
        string _searchText = "";
        /// <summary>
        /// Parameterless constructor that runs the full host setup.
        /// </summary>
        public IssueViewer() : this(true) { }

        /// <summary>
        /// Starts true because InitializeHost subscribes every event itself, so the first Loaded
        /// does not subscribe twice. Unloaded sets it to false, and the next Loaded subscribes
        /// again.
        /// </summary>
        bool _eventsHooked = true;

        /// <summary>
        /// With initializeHost false, the control only binds the list to AllIssues and shows the
        /// count. No host or application events are subscribed and Loaded is never hooked, so pins
        /// stay off because RefreshPinOverlay returns early.
        /// </summary>
        public IssueViewer(bool initializeHost)
        {
            RenneMex.UI.AppearanceResources.EnsureLoaded();
            InitializeComponent();
            if (!initializeHost)
            {
                _eventsHooked = false;
                IssuesListBox.ItemsSource = AllIssues;
                UpdateIssueCount();
                return;
            }

            InitializeHost();
        }

        /// <summary>
        /// Restores the two saved checkboxes and subscribes to document, application, theme and
        /// lifecycle events. Then, depending on the add-in check, it either closes the pane or
        /// loads issues right away.
        /// </summary>
        void InitializeHost()
        {
            ModelSaveGuard.EnsureAttached();
            try
            {
                cb_ClashView.IsChecked = Properties.Settings.Default.Issue_ClashView;
                cb_ShowPins.IsChecked = Properties.Settings.Default.Issue_ShowPins;
            }
            catch (Exception ex) { ClashManager.LogError(ex); }

            HookDocumentEvents();
            Autodesk.Navisworks.Api.Application.MainDocumentChanged += MainDocument_Changed;
            AppEvents.IssuesUpdated += OnIssuesUpdated;
            AppEvents.IssueFieldsChanged += OnIssueFieldsChanged;
            AppEvents.IssueStatusesChangedOptimistic += OnIssueStatusesChangedOptimistic;
            AppEvents.IssueAssigneeChangedOptimistic += OnIssueAssigneeChangedOptimistic;
            AppEvents.ACCAuthenticated += OnACCAuthenticated;
            AppEvents.AssigneesChanged += OnAssigneesChanged;
            AppEvents.PinOffsetsChanged += OnPinOffsetsChanged;
            SELTELOR.UI.ThemeManager.ThemeChanged += OnThemeChanged;
            // Removing the handler first means a repeated setup cannot leave two
            // GoToIssueRequested handlers attached.
            AppEvents.GoToIssueRequested -= OnGoToIssueRequested;
            AppEvents.GoToIssueRequested += OnGoToIssueRequested;
            Loaded += IssuesControl_Loaded;
            Unloaded += IssuesControl_Unloaded;

            // When the check fails, destroying the pane is queued on the dispatcher so it happens
            // after construction has finished.
            if (!Navisworks.WalkthruAddIn.CheckWithoutPrompt())
            {
                Dispatcher.BeginInvoke(new Action(() => ParentDock?.DestroyControlPane(ParentDock._controlPane)));
            }
            else
            {
                try { populateIssues(); }
                catch (Exception ex) { Console.WriteLine(); ClashManager.LogError(ex); }
            }
        }

        private void ToggleTheme_Click(object sender, RoutedEventArgs e) => SELTELOR.UI.ThemeManager.ToggleTheme();

        /// <summary>
        /// Shows visible rows over all rows, plus the selection size when there is a selection. For
        /// example, 12 of 40 rows shown with 3 selected reads "12 / 40 issues · 3 selected".
        /// Returns at once if it is called before the list exists.
        /// </summary>
        void UpdateIssueCount()
        {
            if (IssuesListBox == null) return;
            tb_TotalIssues.Text = IssuesListBox.Items.Count + " / " + AllIssues.Count + " issues"
                + (IssuesListBox.SelectedItems.Count > 0 ? " · " + IssuesListBox.SelectedItems.Count + " selected" : "");
        }

        /// <summary>
        /// Moves the Models.CollectionChanged subscription to the current main document. The old
        /// document is unsubscribed first, so only one document raises Document_Changed here.
        /// </summary>
        void HookDocumentEvents()
        {
            try { if (_hookedDocument != null) ((Document)_hookedDocument).Models.CollectionChanged -= Document_Changed; }
            catch (Exception ex) { ClashManager.LogError(ex); }
            _hookedDocument = Autodesk.Navisworks.Api.Application.MainDocument;
            if (_hookedDocument != null) ((Document)_hookedDocument).Models.CollectionChanged += Document_Changed;
        }

        /// <summary>
        /// On a new main document the subscription follows it, and the panel resets exactly as it
        /// does when the models change.
        /// </summary>
        private void MainDocument_Changed(object sender, EventArgs e)
        {
            Support_Classes.LinkedIssueSync.Invalidate();
            HookDocumentEvents();
            Document_Changed(sender, e);
        }

        /// <summary>
        /// Resets all per-model state. Both generations are incremented so pending loads and writes
        /// drop their results. The service, status codes, pins, caches, details and pickers are
        /// cleared, and a fresh empty collection is bound. Nothing is reloaded here; the user has
        /// to connect again.
        /// </summary>
        private void Document_Changed(object sender, EventArgs e)
        {
            Support_Classes.LinkedIssueSync.Invalidate();
            ConnectionState.Text = "Connect to ACC to load this model's issues";
            btn_UpdateCBs.Content = "Connect to ACC";
            // Incrementing both counters is what cancels pending work, because
            // RequireIssueGeneration and the checks in readIssues compare against them.
            _modelGeneration++;
            _issueLoadGeneration++;
            issueService = null;
            _projectStatusCodes.Clear();
            PinOverlayState.Enabled = false;
            PinOverlayState.Clear();
            StopPinHoverTimer();
            RequestPinRedraw();
            ClashManager.ClearPinAnchorCaches();
            Issue_Classes.AccModelResolver.ResetForSync();
            clearComboBoxes();
            
            issueDict = new Dictionary<string, IssueValue>();
            _imageCache.Clear(); _commentCache.Clear(); _detailsToken = null;
            ic_screenshots.ItemsSource = null;
            membs = new Dictionary<string, string>();
            membsbyValue = new Dictionary<string, string>();
            // A new collection and view replace the old ones. The filter is attached before
            // binding, so the empty list is filtered the same way a loaded one is.
            AllIssues = new System.Collections.ObjectModel.ObservableCollection<IssueValue>();
            _issuesView = CollectionViewSource.GetDefaultView(AllIssues);
            List<SelectableValue_CM> empty = new List<SelectableValue_CM>();
            cb_Filter_status.ItemsSource = empty; cb_Filter_clash.ItemsSource = empty;
            cb_Filter_zone.ItemsSource = empty; cb_Filter_level.ItemsSource = empty;
            cb_Filter_pins.ItemsSource = empty;
            // cb_assignee is filled through Items, with ItemsSource set to null as QueryTable
            // does, so it is emptied through Items here too.
            cb_assignee.Items.Clear(); cb_status.ItemsSource = empty;
            cb_level.ItemsSource = empty; cb_zone.ItemsSource = empty;
            cb_Filter_assignee.ItemsSource = empty; cb_watchers.ItemsSource = empty;
            _issuesView.Filter = IssueFilter;
            IssuesListBox.ItemsSource = _issuesView;
            tb_TotalIssues.Text = "Total Issues: 0";
        }

        /// <summary>
        /// Undoes every subscription made by InitializeHost or Loaded and turns the pin overlay
        /// off. Incrementing the load generation and clearing _detailsToken makes pending loads
        /// stop writing into the detached pane.
        /// </summary>
        void IssuesControl_Unloaded(object sender, RoutedEventArgs e)
        {
            _eventsHooked = false; _issueLoadGeneration++; _detailsToken = null;
            AppEvents.GoToIssueRequested -= OnGoToIssueRequested;
            Autodesk.Navisworks.Api.Application.MainDocumentChanged -= MainDocument_Changed;
            try { if (_hookedDocument != null) ((Document)_hookedDocument).Models.CollectionChanged -= Document_Changed; }
            catch (Exception ex) { ClashManager.LogError(ex); }
            _hookedDocument = null;
            AppEvents.IssuesUpdated -= OnIssuesUpdated;
            AppEvents.IssueFieldsChanged -= OnIssueFieldsChanged;
            AppEvents.IssueStatusesChangedOptimistic -= OnIssueStatusesChangedOptimistic;
            AppEvents.IssueAssigneeChangedOptimistic -= OnIssueAssigneeChangedOptimistic;
            AppEvents.ACCAuthenticated -= OnACCAuthenticated;
            AppEvents.AssigneesChanged -= OnAssigneesChanged;
            AppEvents.PinOffsetsChanged -= OnPinOffsetsChanged;
            SELTELOR.UI.ThemeManager.ThemeChanged -= OnThemeChanged;
            PinOverlayState.Enabled = false;
            PinOverlayState.Clear();
            StopPinHoverTimer();
            RequestPinRedraw();
            // Do not invalidate on unload: WPF fires Unloaded when the pane moves to another host.
            // Real model and project changes still clear this cache, so screenshots survive
            // returning to the same project.
        }

        /// <summary>
        /// Subscribes again after an Unloaded, such as when the pane moves to another host, and
        /// redraws the pins. Returns early while events are still hooked or after disposal.
        /// </summary>
        void IssuesControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (_eventsHooked || _disposed) return;
            _eventsHooked = true;
            HookDocumentEvents();
            Autodesk.Navisworks.Api.Application.MainDocumentChanged += MainDocument_Changed;
            AppEvents.IssuesUpdated += OnIssuesUpdated;
            AppEvents.IssueFieldsChanged += OnIssueFieldsChanged;
            AppEvents.IssueStatusesChangedOptimistic += OnIssueStatusesChangedOptimistic;
            AppEvents.IssueAssigneeChangedOptimistic += OnIssueAssigneeChangedOptimistic;
            AppEvents.ACCAuthenticated += OnACCAuthenticated;
            AppEvents.AssigneesChanged += OnAssigneesChanged;
            AppEvents.PinOffsetsChanged += OnPinOffsetsChanged;
            SELTELOR.UI.ThemeManager.ThemeChanged += OnThemeChanged;
            AppEvents.GoToIssueRequested += OnGoToIssueRequested;
            RefreshPinOverlay();
        }

        /// <summary>
        /// Final teardown; a second call returns at once. It runs the unload path and then detaches
        /// Loaded and Unloaded, so a later Loaded cannot subscribe again.
        /// </summary>
        internal void DisposePane()
        {
            if (_disposed) return;
            _disposed = true;
            IssuesControl_Unloaded(this, null);
            Loaded -= IssuesControl_Loaded;
            Unloaded -= IssuesControl_Unloaded;
        }

        /// <summary>
        /// Any issue update raised elsewhere starts a full reload, and readIssues folds overlapping
        /// calls into one extra reload.
        /// </summary>
        private void OnIssuesUpdated() { readIssues(); }

        /// <summary>
        /// Applies a status change before ACC confirms it. Rows get the display label and a rebuilt
        /// search string, and records get the API status plus a copy of the permitted list. Then
        /// filters, status choices, the count and the pins refresh. Dispatcher.Invoke blocks the
        /// caller until this has run on the UI thread.
        /// </summary>
        private void OnIssueStatusesChangedOptimistic(List<string> issueGuids, string newApiStatus, List<string> permittedStatuses)
        {
            string displayStatus = AccIssueStatusPolicy.DisplayLabel(newApiStatus);
            Dispatcher.Invoke(() =>
            {
                foreach (string guid in issueGuids)
                {
                    var listItem = AllIssues.FirstOrDefault(x => x.Guid == guid);
                    // The search string is always ID_Assignee_Clash_Status_Title, so it is rebuilt
                    // whenever one of those parts changes; for example, "7_N_Clash_S_T".
                    if (listItem != null) { listItem.Status = displayStatus; listItem.filter = listItem.ID + "_" + listItem.Assignee + "_" + listItem.Clash + "_" + displayStatus + "_" + listItem.Title; }
                    if (issueDict.ContainsKey(guid))
                    {
                        issueDict[guid].Status = newApiStatus;
                        issueDict[guid].PermittedStatuses = permittedStatuses == null
                            ? null : new List<string>(permittedStatuses);
                    }
                }
                _issuesView?.Refresh(); RefreshStatusFilters(); RefreshStatusChoices(); UpdateIssueCount(); RefreshPinOverlay();
            });
        }

        /// <summary>
        /// Rows store the member name while records store the user id, which is looked up in membs.
        /// A name that membs does not contain changes only the row.
        /// </summary>
        private void OnIssueAssigneeChangedOptimistic(List<string> issueGuids, string newAssigneeName)
        {
            Dispatcher.Invoke(() =>
            {
                foreach (string guid in issueGuids)
                {
                    var listItem = AllIssues.FirstOrDefault(x => x.Guid == guid);
                    if (listItem != null) { listItem.Assignee = newAssigneeName; listItem.filter = listItem.ID + "_" + newAssigneeName + "_" + listItem.Clash + "_" + listItem.Status + "_" + listItem.Title; }
                    if (issueDict.ContainsKey(guid))
                    {
                        if (membs.TryGetValue(newAssigneeName ?? "", out string newAssigneeValue)) issueDict[guid].Assignee = newAssigneeValue;
                    }
                }
                _issuesView?.Refresh(); UpdateIssueCount();
            });
        }

        private void OnACCAuthenticated()
        {
            // Connecting raises ACC authentication again after the token is acquired; skip it while a
            // load is already running so the issue list is not fetched twice.
            if (_loadingIssues) return;
            Dispatcher.Invoke(() => { try { populateIssues(); } catch (Exception ex) { ClashManager.LogError(ex); } });
        }

        /// <summary>
        /// Loads only when a document with models is open. The pickers are filled first, then the
        /// asynchronous issue read starts without being awaited, and its errors are handled inside
        /// readIssues.
        /// </summary>
        private void populateIssues()
        {
            try
            {
                if (StartFile())
                {
                    populateCBs();
                    readIssues();
                }
            }
            catch (Exception ex) { ClashManager.LogError(ex); }
        }

        #region Screenshots / Comments

        /// <summary>
        /// Attachment galleries per issue Guid. An entry is written only once a full gallery is
        /// built; entries are cleared on a model change, and one issue's entry is removed after an
        /// upload to it.
        /// </summary>
        readonly Dictionary<string, List<IssueImage>> _imageCache = new Dictionary<string, List<IssueImage>>();
        /// <summary>
        /// Comments per issue id. btn_send_Click replaces an entry with the list it shows, so a
        /// cached list includes locally posted comments.
        /// </summary>
        readonly Dictionary<string, List<CommentItem>> _commentCache = new Dictionary<string, List<CommentItem>>();
        /// <summary>
        /// Temporary ids of issues still being created. populateSelectedIssue skips the ACC comment
        /// and attachment loads for them, because ACC has no such issue yet.
        /// </summary>
        readonly HashSet<string> _pendingIssueIds = new HashSet<string>();

        /// <summary>
        /// Fills the gallery for one issue. A cached list is shown at once; otherwise attachments
        /// are listed from ACC, PDFs are kept as entries and images are downloaded as thumbnails.
        /// After each await the selection is checked, and a changed selection ends the method
        /// without caching or showing anything. An item that fails is logged and left out.
        /// </summary>
        async Task LoadScreenshots(string issueGuid, string issueKey)
        {
            try
            {
                if (_imageCache.TryGetValue(issueGuid, out var cached))
                {
                    // A cached list is shown only if this issue is still the one on screen;
                    // otherwise the cache hit just returns.
                    if (_detailsToken == issueGuid) ApplyScreenshots(cached);
                    return;
                }
                ic_screenshots.ItemsSource = null;
                tb_noScreenshots.Visibility = Visibility.Collapsed;

                // Without a token the gallery stays empty and no request is made.
                if (ClashManager.accessToken == null) return;
                var helper = new Issue_Classes.AccAttachmentHelper(ClashManager.accessToken);
                var attachments = await helper.ListIssueAttachmentsAsync(accountId, projectId, issueKey);
                if (_detailsToken != issueGuid) return;

                var list = new List<IssueImage>();
                foreach (var (name, urn, signedUrl, isImage) in attachments)
                {
                    try
                    {
                        if (!isImage)
                        {
                            list.Add(new IssueImage { Title = name, FullUrl = signedUrl, Urn = urn, IsPdf = true });
                            continue;
                        }
                        // Download asynchronously so the UI thread is not blocked for each thumbnail.
                        byte[] bytes = await _imgClient.GetByteArrayAsync(signedUrl);
                        if (_detailsToken != issueGuid) return;
                        var bmp = new BitmapImage();
                        bmp.BeginInit();
                        // OnLoad reads the whole stream during EndInit, so the memory stream is
                        // not needed afterwards. Freeze makes the bitmap immutable so it can be
                        // used from any thread.
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        bmp.DecodePixelHeight = 72; // decode small: a thumbnail needs no full-size decode
                        bmp.StreamSource = new MemoryStream(bytes);
                        bmp.EndInit();
                        bmp.Freeze();
                        list.Add(new IssueImage { Title = name, Thumb = bmp, FullUrl = signedUrl, Urn = urn });
                    }
                    catch (Exception ex) { ClashManager.LogError(ex); }
                }
                // Cached even when some items failed, so failed items are not retried until this
                // issue's entry is removed.
                _imageCache[issueGuid] = list;
                if (_detailsToken == issueGuid) ApplyScreenshots(list);
            }
            catch (Exception ex) { ClashManager.LogError(ex); }
        }

        /// <summary>
        /// The empty-state text shows for a null or empty list and is hidden otherwise.
        /// </summary>
        void ApplyScreenshots(List<IssueImage> list)
        {
            ic_screenshots.ItemsSource = list;
            tb_noScreenshots.Visibility = (list == null || list.Count == 0) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>Shared client for attachment thumbnails and downloads.</summary>
        static readonly HttpClient _imgClient = new HttpClient();
        /// <summary>Downloaded PDFs for this session, keyed by URN (or URL), so a repeated click reuses the
        /// temp file instead of downloading again.</summary>
        static readonly Dictionary<string, string> _pdfTempCache = new Dictionary<string, string>();

        /// <summary>
        /// Opens an attachment. A fresh signed URL is requested by URN when possible, otherwise the
        /// stored URL is used. PDFs are downloaded to a temp file and opened by the shell, while
        /// images are downloaded at full size and shown in a popup. The wait cursor is reset in
        /// every case, including failures.
        /// </summary>
        private async void Thumbnail_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (!(sender is FrameworkElement fe) || !(fe.DataContext is IssueImage img)) return;
                Mouse.OverrideCursor = Cursors.Wait;
                try
                {
                    string target = null;
                    // A new signed URL is requested whenever a URN and a token exist, so an older
                    // stored URL is only the fallback.
                    if (!string.IsNullOrEmpty(img.Urn) && ClashManager.accessToken != null)
                        target = await new Issue_Classes.AccAttachmentHelper(ClashManager.accessToken).GetSignedDownloadUrl(img.Urn);
                    if (target == null) target = img.FullUrl;
                    if (target == null) { Toast.Show(RootGrid, "Could not open the attachment."); return; }

                    if (img.IsPdf)
                    {
                        // The cache key is the URN, or the URL when there is no URN. The cache is
                        // static, so it is shared by every pane in the process.
                        string cacheKey = img.Urn ?? img.FullUrl;
                        if (_pdfTempCache.TryGetValue(cacheKey, out string cached) && File.Exists(cached))
                        {
                            Process.Start(cached); // already downloaded this session
                            return;
                        }
                        Toast.Show(RootGrid, "Downloading " + (img.Title ?? "PDF") + "…");
                        // Invalid file-name characters act as split points joined back with "_".
                        // For example, "a:b?.pdf" splits into "a", "b" and ".pdf" and becomes
                        // "a_b_.pdf", and a null title becomes "attachment.pdf".
                        string safeName = string.Join("_", (img.Title ?? "attachment").Split(Path.GetInvalidFileNameChars()));
                        if (!safeName.ToLowerInvariant().EndsWith(".pdf")) safeName += ".pdf";
                        // Unique directory per download so two PDFs with the same name do not overwrite each other.
                        string tempDir = Path.Combine(Path.GetTempPath(), "EZClash", Guid.NewGuid().ToString("N"));
                        Directory.CreateDirectory(tempDir);
                        string tempPath = Path.Combine(tempDir, safeName);
                        // ResponseHeadersRead returns once the headers arrive, so the body is
                        // streamed to disk instead of being buffered in memory first.
                        using (var resp = await _imgClient.GetAsync(target, HttpCompletionOption.ResponseHeadersRead))
                        {
                            resp.EnsureSuccessStatusCode();
                            using (var src = await resp.Content.ReadAsStreamAsync())
                            using (var dst = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
                                await src.CopyToAsync(dst);
                        }
                        // Recorded only after the full copy, so a download that failed midway is
                        // never reused.
                        _pdfTempCache[cacheKey] = tempPath;
                        Process.Start(tempPath);
                    }
                    else
                    {
                        byte[] bytes = await _imgClient.GetByteArrayAsync(target);
                        var bmp = new BitmapImage();
                        bmp.BeginInit();
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        bmp.StreamSource = new MemoryStream(bytes);
                        bmp.EndInit();
                        bmp.Freeze();
                        new ImagePopup(bmp).Show();
                    }
                }
                finally { Mouse.OverrideCursor = null; }
            }
            catch (Exception ex) { ClashManager.LogError(ex); Toast.Show(RootGrid, "Could not open the attachment."); }
        }
        /// <summary>
        /// Requires a token and exactly one selected issue. It lets the user pick images or PDFs,
        /// queues one upload per file, and once all have finished reloads the gallery if that issue
        /// is still shown.
        /// </summary>
        private void btn_addAttachment_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (ClashManager.accessToken == null)
                {
                    // Do not open the file dialog or start uploads before authentication.
                    Toast.Show(RootGrid, "Connect to ACC first."); return;
                }
                if (!(IssuesListBox.SelectedItems.Count == 1 && IssuesListBox.SelectedItem is IssueValue issue)) { Toast.Show(RootGrid, "Select a single issue first."); return; }

                var dlg = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "Attach to issue",
                    Multiselect = true,
                    Filter = "Images and PDFs|*.png;*.jpg;*.jpeg;*.pdf|Images|*.png;*.jpg;*.jpeg|PDF documents|*.pdf"
                };
                if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;

                string issueGuid = issue.Guid;
                // Fire each upload independently, refresh the gallery when the LAST one finishes.
                var tasks = new List<Task>();
                foreach (string path in dlg.FileNames)
                    tasks.Add(Issue_Classes.AccAttachmentHelper.QueueFileAttach(ClashManager.accessToken, accountId, projectId, issueGuid, path));

                Toast.Show(RootGrid, "Uploading " + tasks.Count + " attachment(s)…");
                // The continuation runs off the UI thread, so it hands back to the dispatcher. Any
                // failed upload makes WhenAll faulted, and then only a failure toast is shown.
                // Reading _t.Exception marks the exception as observed.
                Task.WhenAll(tasks).ContinueWith(_t => Dispatcher.BeginInvoke(new Action(async () =>
                {
                    try
                    {
                        if (_disposed) return;
                        if (_t.IsFaulted) { _ = _t.Exception; Toast.Show(RootGrid, "Some attachments failed to upload. See log for details."); return; }
                        // Removing the cache entry makes LoadScreenshots fetch the new attachment
                        // list instead of returning the stale gallery.
                        _imageCache.Remove(issueGuid);
                        if (_detailsToken == issueGuid) await LoadScreenshots(issueGuid, issueGuid);
                        Toast.Show(RootGrid, "Attachment upload finished.");
                    }
                    catch (Exception ex) { ClashManager.LogError(ex); }
                })));
            }
            catch (Exception ex) { ClashManager.LogError(ex); }
        }
        #endregion

        // Places a new standalone issue: the user clicks a point in the model; the item under the cursor anchors
        // the pushpin, the point itself is the pushpin location. Cancelling restores the button without creating
        // anything.
        private void btn_AddIssues_Click(object sender, RoutedEventArgs e)
        {
            Button pickBtn = sender as Button;
            object pickBtnContent = pickBtn?.Content;
            // The button is disabled and shows a prompt during picking. restorePickBtn puts the
            // old content back after creation ends or after the pick is cancelled.
            if (pickBtn != null) { pickBtn.Content = "Click a point in the model to place the issue…"; pickBtn.IsEnabled = false; }

            Action restorePickBtn = () => Dispatcher.BeginInvoke(new Action(() =>
            {
                if (pickBtn != null) { pickBtn.Content = pickBtnContent; pickBtn.IsEnabled = true; }
            }));

            // The first callback receives the picked point and the item under it; the second
            // callback is the cancel path.
            Navisworks.PinPickTool.Begin(
                (worldPoint, item) => Dispatcher.BeginInvoke(new Action(async () =>
                {
                    try { await CreateManualIssueAsync(worldPoint, item); }
                    catch (Exception ex) { ClashManager.LogError(ex); }
                    finally { restorePickBtn(); }
                })),
                () => restorePickBtn());
        }

        /// <summary>
        /// Builds the linked-document pin payload for ACC from the picked point, the item and the
        /// captured viewpoint, using the saved per-project pin transforms, with deep scanning off.
        /// </summary>
        Task<object> BuildPinAsync(Point3D worldPoint, ModelItem item, Viewpoint capturedViewpoint)
        {
            return Issue_Classes.IssuePinBuilder.BuildAsync(new double[] { worldPoint.X, worldPoint.Y, worldPoint.Z },
                item, projectId, ClashManager.accessToken, Properties.Settings.Default.IssuePinTransforms, deepScan: false,
                capturedViewpoint: capturedViewpoint);
        }

        /// <summary>
        /// Throws OperationCanceledException when the pane is disposed or the model has changed
        /// since generation was captured. Callers catch it to stop quietly without writing into the
        /// new model.
        /// </summary>
        void RequireIssueGeneration(int generation)
        {
            if (_disposed || generation != _modelGeneration)
                throw new OperationCanceledException("The model changed during issue editing.");
        }

        /// <summary>
        /// Creates an issue in two phases. First a temporary row and record, keyed by a new local
        /// Guid and marked pending, are shown and selected at once. Then the pin is built and ACC
        /// creates the issue, after which the temporary entries are replaced by the real id and
        /// number at the same list position. On failure or a model change, the finally block
        /// removes whatever temporary entries remain.
        /// </summary>
        async Task CreateManualIssueAsync(Point3D worldPoint, ModelItem pickedItem)
        {
            int generation = _modelGeneration;
            string temporaryId = null;
            try
            {
                // Materialise the service before reading permitted statuses, so picking a pin before Connect
                // still completes the operation.
                if (issueService == null)
                {
                    await ACCAuth();
                    RequireIssueGeneration(generation);
                }
                var permittedStatuses = await issueService.GetPermittedStatusesAsync(projectId, forceRefresh: false);
                // The new issue's status is whatever AccIssueStatusPolicy resolves for the Active
                // family from the project's permitted statuses. Nothing is passed as the current
                // status.
                string newStatus = AccIssueStatusPolicy.ResolveForFamily(
                    AccIssueStatusFamily.Active, null, permittedStatuses);
                RequireIssueGeneration(generation);
                string newStatusLabel = AccIssueStatusPolicy.DisplayLabel(newStatus);
                string level = ClashManager.GetLevel(worldPoint);
                string zone = "";

                // The viewpoint copy is taken before anything else changes the view, so the pin is
                // built against the camera as it was at pick time.
                using (Viewpoint capturedViewpoint = Autodesk.Navisworks.Api.Application.MainDocument.ActiveView.CreateViewpointCopy())
                {
                Document doc = Autodesk.Navisworks.Api.Application.MainDocument;
                Guid vpGUid = SaveIssueViewpoint("New Issue");
                // Level and zone are passed to getCamera joined by '~' with a trailing separator.
                // With level "L2" and no zone, it receives "L2~~".
                string locationstring = ClashManager.getCamera(level + "~" + zone + "~");
                using (Bitmap clashImage = ClashViewService.GenerateSnapshot(doc.ActiveView, null, null))
                {
                // Show the placement locally before making any ACC request.
                string issueDescription = ViewpointService.IssueDescription(Guid.Empty, Guid.Empty, vpGUid);
                // The temporary number is one above the largest numeric ID, with non-numeric IDs
                // counting as 0. For example, IDs "3", "7" and "x" give 8, and an empty list gives
                // 1. The number ACC assigns replaces it later.
                double maxId = 1;
                if (AllIssues != null && AllIssues.Count > 0)
                    maxId = AllIssues.Max(x => double.TryParse(x.ID, out double v) ? v : 0) + 1;

                SetTitleText("New Issue");
                cb_status.SelectedItem = newStatusLabel;
                cb_assignee.SelectedIndex = -1;
                ClearWatchers();
                cb_level.SelectedItem = level;
                cb_zone.SelectedIndex = -1;

                var comments = new List<CommentItem>();
                lb_comments.ItemsSource = comments;

                Guid newGuid = Guid.NewGuid();
                temporaryId = newGuid.ToString();
                _pendingIssueIds.Add(temporaryId);
                var pinPosition = new Point3D(worldPoint.X, worldPoint.Y, worldPoint.Z);
                // The row shows the status label and a search string without a number, while the
                // record keeps the status code.
                AllIssues.Insert(0, new IssueValue() { ID = maxId.ToString(), Guid = newGuid.ToString(), Assignee = "", Clash = "", Status = newStatusLabel, filter = newStatusLabel + "_New Issue", Title = "New Issue", Zone = zone, Level = level });
                var newIssue = new IssueValue()
                {
                    Title = "New Issue",
                    Status = newStatus,
                    Assignee = "",
                    Watchers = new List<string>(),
                    ID = maxId.ToString(),
                    Location_String = locationstring,
                    ClashGuid = Guid.Empty,
                    TestGuid = Guid.Empty,
                    Viewpoint = vpGUid,
                    Level = level,
                    Zone = zone,
                    PinPosition = pinPosition,
                    PinIsWorldSpace = true
                };
                issueDict.Add(temporaryId, newIssue);
                // Selecting the new row at index 0 triggers populateSelectedIssue. That fills the
                // details and moves the camera but skips ACC loads, because the id is pending.
                IssuesListBox.SelectedIndex = 0;
                IssuesListBox.ScrollIntoView(IssuesListBox.SelectedIndex);
                RefreshPinOverlay();

                object linked = await BuildPinAsync(worldPoint, pickedItem, capturedViewpoint);
                RequireIssueGeneration(generation);
                // No clash ids, URNs or centre are sent, so ACC receives a non-clash issue with
                // the snapshot, the location and the pin payload.
                string issueId = await issueService.CreateIssueAsyncMembs(
                    accountId: accountId, projectId: projectId, userID: "",
                    title: "New Issue", description: issueDescription, snapshot: clashImage,
                    urn1: "", urn2: "", clashCenter: null,
                    location: locationstring, status: newStatus, linkedDocuments: linked);
                RequireIssueGeneration(generation);
                if (string.IsNullOrEmpty(issueId))
                    throw new InvalidOperationException("ACC did not create the issue.");

                // Fetches the project-visible issue number for the new ACC id, which the rebuilt
                // row and record show instead of the temporary number.
                string issueIdHN = await issueService.GetIssueID(projectId, issueId);
                RequireIssueGeneration(generation);
                // Pin data is kept only when a pin payload was built, and then the point is stored
                // as world space; without a payload the issue has no pin.
                newIssue = new IssueValue()
                {
                    Title = "New Issue",
                    Status = newStatus,
                    Assignee = "",
                    Watchers = new List<string>(),
                    ID = issueIdHN,
                    Location_String = locationstring,
                    ClashGuid = Guid.Empty,
                    TestGuid = Guid.Empty,
                    Viewpoint = vpGUid,
                    Level = level,
                    Zone = zone,
                    PinPosition = linked == null ? null : new Point3D(worldPoint.X, worldPoint.Y, worldPoint.Z),
                    PinIsWorldSpace = linked != null,
                    LinkedDocuments = linked == null ? null : Newtonsoft.Json.Linq.JToken.FromObject(linked)
                };
                // The selection is read before the temporary row is removed, because removing the
                // row clears the selection.
                bool wasSelected = (IssuesListBox.SelectedItem as IssueValue)?.Guid == temporaryId;
                issueDict.Remove(temporaryId);
                issueDict[issueId] = newIssue;
                var pendingRow = AllIssues.FirstOrDefault(i => i.Guid == temporaryId);
                int pendingIndex = pendingRow == null ? 0 : AllIssues.IndexOf(pendingRow);
                if (pendingRow != null) AllIssues.Remove(pendingRow);
                // A row with the real id can already exist if a reload ran in the meantime. It is
                // removed so the id appears only once.
                var existingRow = AllIssues.FirstOrDefault(i => i.Guid == issueId);
                if (existingRow != null) AllIssues.Remove(existingRow);
                // Inserted at the temporary row's index, clamped to the list length; for example,
                // index 3 in a list now holding 2 rows becomes 2.
                AllIssues.Insert(Math.Min(pendingIndex, AllIssues.Count), new IssueValue()
                {
                    ID = issueIdHN,
                    Guid = issueId,
                    Assignee = "",
                    Clash = "Non-Clash",
                    Status = newStatusLabel,
                    filter = issueIdHN + "__Non-Clash_" + newStatusLabel + "_New Issue",
                    Title = "New Issue",
                    Zone = zone,
                    Level = level,
                });
                if (wasSelected)
                {
                    IssuesListBox.SelectedItem = AllIssues.FirstOrDefault(i => i.Guid == issueId);
                    if (IssuesListBox.SelectedItem != null) IssuesListBox.ScrollIntoView(IssuesListBox.SelectedItem);
                }
                UpdateIssueCount();
                RefreshPinOverlay();

                Toast.Show(RootGrid, "Issue created. Uploading screenshot...");
                }
                }
            }
            catch (Exception ex)
            {
                ClashManager.LogError(ex);
                Toast.Show(RootGrid, "Issue creation stopped: " + ex.GetBaseException().Message);
            }
            finally
            {
                // This also runs on success. By then the temporary record and row are already
                // gone, so only the pending mark is left to clear.
                if (temporaryId != null)
                {
                    _pendingIssueIds.Remove(temporaryId);
                    issueDict.Remove(temporaryId);
                    var pendingRow = AllIssues.FirstOrDefault(i => i.Guid == temporaryId);
                    if (pendingRow != null) AllIssues.Remove(pendingRow);
                }
            }
        }

        // 2. Clear Combo Boxes and Comments
        public void clearComboBoxes()
        {
            // Resets the details pane to an empty state. The list, the filters and the caches are
            // left as they are.
            tb_detailsLoading.Visibility = Visibility.Collapsed;
            tb_issuenumber.Text = "Issue #:";
            SetTitleText("");
            cb_status.SelectedIndex = -1;
            cb_assignee.SelectedIndex = -1;
            cb_level.SelectedIndex = -1;
            cb_zone.SelectedIndex = -1;
            ClearWatchers();
            List<CommentItem> comments = new List<CommentItem>();
            lb_comments.ItemsSource = comments;
            btn_updateView.IsEnabled = false;
        }
        // 3. Read Issues from API
        async void readIssues()
        {
            // Full load for the current project. It authenticates, loads members and pickers,
            // reads statuses and issues, publishes issueDict and rebuilt display rows, calibrates
            // the pin transform once per project, and binds a view sorted by number. Every await
            // is followed by a check of disposal and both generations, so a superseded load leaves
            // the list untouched. A call made during a load only schedules one reload, which the
            // finally block starts.
            if (_loadingIssues) { _reloadAfterLoad = true; return; }
            _loadingIssues = true;
            btn_UpdateCBs.IsEnabled = false;
            btn_UpdateCBs.Content = "Connecting…";
            ConnectionState.Text = "Loading project issues…";
            try
            {
                int gen = _modelGeneration;
                // The pre-increment makes this load the newest one; any earlier load still
                // awaiting sees a mismatch and stops before publishing.
                int load = ++_issueLoadGeneration;
                await ACCAuth();
                if (_disposed || gen != _modelGeneration || load != _issueLoadGeneration) return;
                // The project id is captured so every read in this load targets the same project,
                // even if ACCAuth runs again elsewhere.
                string loadProjectId = projectId;
                // Without a token or a project, every edit control is disabled and the list keeps
                // whatever it already held.
                if (string.IsNullOrEmpty(ClashManager.accessToken) || string.IsNullOrEmpty(projectId))
                {
                    ConnectionState.Text = "Open an ACC model and connect to load issues.";
                    btn_send.IsEnabled = false; tb_comments.IsEnabled = false; cb_watchers.IsEnabled = false;
                    cb_zone.IsEnabled = false; cb_level.IsEnabled = false; cb_assignee.IsEnabled = false;
                    cb_status.IsEnabled = false; tb_title.IsEnabled = false; btn_updateView.IsEnabled = false;
                    btn_SyncToClashes.IsEnabled = false; btn_AddIssues.IsEnabled = false; btn_addAttachment.IsEnabled = false;
                    return;
                }
                btn_send.IsEnabled = true; tb_comments.IsEnabled = true; cb_watchers.IsEnabled = true;
                cb_zone.IsEnabled = true; cb_level.IsEnabled = true; cb_assignee.IsEnabled = true;
                cb_status.IsEnabled = true; tb_title.IsEnabled = true; btn_updateView.IsEnabled = true;
                btn_SyncToClashes.IsEnabled = true; btn_AddIssues.IsEnabled = true; btn_addAttachment.IsEnabled = true;

                var helper = new Issue_Classes.AccProjectUsersHelper(ClashManager.accessToken);
                bool refresh = _forceMemberRefresh; _forceMemberRefresh = false;
                Dictionary<string, string> members = await helper.GetAllProjectUsersAsync("b." + loadProjectId, refresh);
                if (_disposed || gen != _modelGeneration || load != _issueLoadGeneration) return;
                membs = members;
                // Re-query the assignee lists now that the project members are known.
                QueryTable();
                // An empty member list with a recorded error is reported to the user, but the load
                // continues.
                if (membs.Count == 0 && Issue_Classes.AccProjectUsersHelper.LastError != null)
                    Toast.Show(RootGrid, Issue_Classes.AccProjectUsersHelper.LastError);
                // Reverse map: each user id maps to the first name found for it.
                membsbyValue = membs.GroupBy(x => x.Value).ToDictionary(g => g.Key, g => g.First().Key);

                issueService = new Issue_Classes.IssueService(ClashManager.accessToken);
                var loadedStatusCodes = new List<string>();
                // A failed status read leaves the project list empty and the load continues.
                // Issues without their own permitted list then offer only their current status, so
                // the status picker stays disabled for them.
                try { loadedStatusCodes = await issueService.GetPermittedStatusesAsync(loadProjectId, forceRefresh: true); }
                catch (Exception ex) { ClashManager.LogError(ex); Toast.Show(RootGrid, "Project statuses could not be refreshed. Issue-specific choices will be used where available."); }
                if (_disposed || gen != _modelGeneration || load != _issueLoadGeneration) return;
                _projectStatusCodes = loadedStatusCodes;
                var map = await issueService.GetIssuesInfoAync(loadProjectId);
                if (_disposed || gen != _modelGeneration || load != _issueLoadGeneration) return;
                // Auth succeeds even if ACC rejects the read. Never wipe the last good list
                // with an empty dictionary from a failed request or a permission/network error.
                if (!issueService.LastIssueReadSucceeded)
                {
                    ConnectionState.Text = "ACC refresh failed · retry to load issues";
                    Toast.Show(RootGrid, "Could not refresh ACC issues. See log for details.");
                    return;
                }
                // The new dictionary replaces the old one as a whole and only at this point, so
                // readers never see a partly filled map.
                issueDict = map; // publish only after the complete project read succeeds
                AllIssues = new System.Collections.ObjectModel.ObservableCollection<IssueValue>();
                foreach (string issue in issueDict.Keys)
                {
                    var v = issueDict[issue];
                    string status = AccIssueStatusPolicy.DisplayLabel(v.Status);
                    string title = v.Title;
                    // The location string is level~zone~…; for example, "L2~Z3~cam" gives level
                    // "L2" and zone "Z3", and with fewer than two parts both stay empty. Level and
                    // zone are also written onto the record for filtering and the pickers.
                    string[] locationParts = (v.Location_String ?? "").Split('~');
                    string zone = "", level = "";
                    if (locationParts.Length >= 2) { zone = locationParts[1]; level = locationParts[0]; }
                    v.Level = level; v.Zone = zone;
                    string assigneeValue = "";
                    // Assignee ids that match no known member show as empty in the row, and the
                    // record still keeps the id.
                    if (!string.IsNullOrEmpty(v.Assignee) && membsbyValue.TryGetValue(v.Assignee, out string memberName))
                        assigneeValue = memberName;

                    AllIssues.Add(new IssueValue()
                    {
                        ID = v.ID,
                        Guid = issue,
                        Assignee = assigneeValue,
                        Clash = v.Description,
                        Status = status,
                        filter = v.ID + "_" + assigneeValue + "_" + v.Description + "_" + status + "_" + title,
                        Title = title,
                        Zone = zone, Level = level,
                    });
                }

                // Calibrate the coordinate transform from the project's own linked-issue pins:
                // each pin's authored point is paired with the bounding-box centre of its resolved element.
                // Runs once per project and persists.
                if (gen != _modelGeneration || load != _issueLoadGeneration || _disposed) return;
                try
                {
                    if (!Support_Classes.ProjectPinTransform.Has(Properties.Settings.Default.IssuePinTransforms, projectId))
                    {
                        var sw = Stopwatch.StartNew();
                        var pairs = new List<(double[] author, double[] model)>();
                        foreach (var kv in issueDict)
                        {
                            // At most 12 pairs and roughly 5 seconds of resolving are spent. Only
                            // element-anchored pins count, since world-space pins need no
                            // transform.
                            if (pairs.Count >= 12 || sw.ElapsedMilliseconds > 5000) break;
                            var iv = kv.Value;
                            if (iv.PinPosition == null || string.IsNullOrEmpty(iv.PinExternalId) || iv.PinIsWorldSpace) continue;
                            var target = Support_Classes.AccPathResolver.BoundingBoxCenter(Support_Classes.AccPathResolver.Resolve(iv.PinViewable, iv.PinExternalId));
                            if (target != null)
                                pairs.Add((new[] { iv.PinPosition.X, iv.PinPosition.Y, iv.PinPosition.Z }, target));
                        }
                        if (pairs.Count > 0)
                        {
                            var t = Support_Classes.PinAlignment.Solve(pairs);
                            // Accepted only with at least 3 pairs and a residual RMS of 15 or
                            // less. For example, 2 pairs or an RMS of 20 is rejected and nothing
                            // is saved, so the project still has no stored transform and the next
                            // load tries again.
                            bool accept = t.PointCount >= 3
                                && t.ResidualRms <= 15d;
                            if (accept)
                            {
                                Properties.Settings.Default.IssuePinTransforms =
                                    Support_Classes.ProjectPinTransform.Set(Properties.Settings.Default.IssuePinTransforms, projectId, t);
                                Properties.Settings.Default.Save();
                            }
                            // The result is written to the error log whether it was persisted or
                            // rejected.
                            ClashManager.LogError(new Exception(
                                $"[align] project {projectId}: {t.PointCount} pairs, scale={t.Scale:F5}, " +
                                $"rotationSolved={t.RotationSolved}, residualRms={t.ResidualRms:F3}, " +
                                $"took={sw.ElapsedMilliseconds}ms, " +
                                (accept ? "persisted" : $"REJECTED (need >={3} pairs " +
                                $"and residual <={15d}); using identity fallback")));
                        }
                    }
                }
                catch (Exception ex) { ClashManager.LogError(ex); }

                if (gen != _modelGeneration || load != _issueLoadGeneration || _disposed) return;
                // Rows are ordered by numeric ID, highest first, with non-numeric IDs counting as
                // 0; for example 12, 9, 3, then the non-numeric ones.
                AllIssues = new System.Collections.ObjectModel.ObservableCollection<IssueValue>(AllIssues.OrderByDescending(x => double.TryParse(x.ID, out double v) ? v : 0));
                _issuesView = CollectionViewSource.GetDefaultView(AllIssues);
                _issuesView.Filter = IssueFilter;
                IssuesListBox.ItemsSource = _issuesView;
                RefreshStatusFilters();
                RefreshStatusChoices();
                UpdateIssueCount();
                // Pins follow the visible rows, so every change of the view redraws them.
                _issuesView.CollectionChanged += (s, e) => RefreshPinOverlay();
                RefreshPinOverlay();
                ConnectionState.Text = "Connected · " + AllIssues.Count + " issues loaded";
                btn_UpdateCBs.Content = "Refresh ACC";
                return;
            }
            catch (Exception ex) { ClashManager.LogError(ex); ConnectionState.Text = "Connection failed. See log for details."; Toast.Show(RootGrid, ex.GetBaseException().Message); }
            finally
            {
                // This runs for every outcome, including early returns. The button label then
                // reflects whether a service exists and whether the load reached the connected
                // state.
                _loadingIssues = false;
                btn_UpdateCBs.IsEnabled = true;
                if (issueService == null) btn_UpdateCBs.Content = "Connect to ACC";
                else if (!ConnectionState.Text.StartsWith("Connected")) btn_UpdateCBs.Content = "Retry connection";
                // At most one queued reload runs. It starts after _loadingIssues is reset, so it
                // is not deferred itself.
                if (_reloadAfterLoad && !_disposed)
                {
                    _reloadAfterLoad = false;
                    readIssues();
                }
            }
        }

        // Persists the pin overlay choice and redraws. Showing pins is opt-in.
        private void cb_ShowPins_Changed(object sender, RoutedEventArgs e)
        {
            try { Properties.Settings.Default.Issue_ShowPins = cb_ShowPins.IsChecked == true; Properties.Settings.Default.Save(); }
            catch (Exception ex) { ClashManager.LogError(ex); }
            RefreshPinOverlay();
        }

        // Rebuilds the overlay from every currently visible issue. Pins not stored in world space are mapped
        // through the project transform, then the project offset is applied.
        private void RefreshPinOverlay()
        {
            // Nothing is drawn while the pane is detached or disposed.
            if (_disposed || !_eventsHooked) return;
            try
            {
                // Opt-in only: nothing is drawn unless the checkbox is on and issues are loaded.
                if (cb_ShowPins?.IsChecked != true || _issuesView == null || issueDict == null)
                {
                    PinOverlayState.Enabled = false;
                    PinOverlayState.Clear();
                    StopPinHoverTimer();
                    RequestPinRedraw();
                    return;
                }
                var transform = Support_Classes.ProjectPinTransform.Get(Properties.Settings.Default.IssuePinTransforms, projectId);
                var markers = new List<Support_Classes.PinMarker>();
                // Rows in the view are distinct objects from issueDict's values; the pin data is read from
                // issueDict by Guid.
                foreach (var o in _issuesView)
                {
                    // Iterating the view means only rows that pass the filters and search get
                    // pins. Rows without a record or without a pin position are skipped.
                    if (!(o is IssueValue row) || row.Guid == null || !issueDict.TryGetValue(row.Guid, out var iv)) continue;
                    if (iv.PinPosition == null) continue;
                    var raw = new[] { iv.PinPosition.X, iv.PinPosition.Y, iv.PinPosition.Z };
                    // A pin already in world space at (10,0,0) with a zero offset is drawn at
                    // (10,0,0). Other pins first pass through the project transform, and then
                    // every pin gets the project offset.
                    double[] w = iv.PinIsWorldSpace ? raw : transform.Apply(raw);
                    w = Support_Classes.ProjectOffset.Apply(Properties.Settings.Default.IssuePinOffsets, projectId, w);
                    var c = IssuePinColor(row.Status);
                    markers.Add(new Support_Classes.PinMarker(w[0], w[1], w[2], c.R, c.G, c.B, row.ID, row.Guid));
                }
                PinOverlayState.Set(markers);
                // Publish last so painting never sees Enabled=true while the marker list is stale.
                PinOverlayState.Enabled = true;
                // The click and render plugins are loaded when pins are first shown.
                Navisworks.PinClickPlugin.EnsureLoaded();
                Navisworks.PinOverlayRenderPlugin.EnsureLoaded();
                StartPinHoverTimer();
                RequestPinRedraw();
            }
            catch (Exception ex) { ClashManager.LogError(ex); }
        }

        /// <summary>
        /// Starts a 150 ms cursor poll for pin hover effects; it does nothing when the poll is
        /// already running.
        /// </summary>
        void StartPinHoverTimer()
        {
            if (_pinHoverTimer != null) return;
            _pinHoverTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
            _pinHoverTimer.Tick += PinHoverTimer_Tick;
            _pinHoverTimer.Start();
        }

        /// <summary>
        /// Stops the poll, detaches the handler and clears the hover cursor so the painter stops
        /// drawing hover effects.
        /// </summary>
        void StopPinHoverTimer()
        {
            if (_pinHoverTimer == null) return;
            _pinHoverTimer.Stop();
            _pinHoverTimer.Tick -= PinHoverTimer_Tick;
            _pinHoverTimer = null;
            PinOverlayState.HoverCursor = null;
        }

        /// <summary>
        /// Samples the cursor and stores it for the overlay painter, asking for a redraw only when
        /// the cursor enters, leaves or moves within the 3D view.
        /// </summary>
        void PinHoverTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                var cur = Navisworks.CursorProbe.Sample();
                bool had = PinOverlayState.HoverCursor != null;
                if (cur == null) { // outside the 3D window: stop pulsing; resume on re-entry
                    if (had) { PinOverlayState.HoverCursor = null; _lastHoverX = _lastHoverY = double.NaN; RequestPinRedraw(); }
                    return;
                }
                // Only redraw when the cursor moved at least 2 client pixels.
                if (!had || double.IsNaN(_lastHoverX)
                    || Math.Abs(cur.ClientX - _lastHoverX) >= 2 || Math.Abs(cur.ClientY - _lastHoverY) >= 2)
                {
                    // For example, going from (100,100) to (101,100) changes nothing, while going
                    // to (102,100) stores the new position and requests a redraw.
                    _lastHoverX = cur.ClientX; _lastHoverY = cur.ClientY;
                    PinOverlayState.HoverCursor = cur;
                    RequestPinRedraw();
                }
            }
            catch (Exception ex) { ClashManager.LogError(ex); }
        }

        // Asks the active view to redraw so overlay changes appear without waiting for navigation.
        void RequestPinRedraw()
        {
            try
            {
                Autodesk.Navisworks.Api.Application.ActiveDocument?.ActiveView?.RequestDelayedRedraw(
                    ViewRedrawRequests.OverlayRender);
            }
            catch (Exception ex) { ClashManager.LogError(ex); }
        }

        /// <summary>
        /// Status filter entries are the labels of the project codes plus every status in use.
        /// Empty labels are dropped and duplicates merged, and each entry keeps its saved checked
        /// state.
        /// </summary>
        private void RefreshStatusFilters()
        {
            var labels = _projectStatusCodes.Concat(issueDict.Values.Select(i => i.Status))
                .Select(AccIssueStatusPolicy.DisplayLabel).Where(label => !string.IsNullOrEmpty(label)).Distinct().ToList();
            cb_Filter_status.ItemsSource = labels.Select(label => new SelectableValue_CM { Name = label, IsSelected = _filters.IsSelected("Status", label) }).ToList();
        }

        // The Status picker offers only statuses permitted for the selection; a mixed selection offers the
        // intersection.
        private void RefreshStatusChoices()
        {
            // Only issues present in issueDict contribute to the choices.
            var selected = IssuesListBox.SelectedItems.OfType<IssueValue>().Where(i => issueDict.ContainsKey(i.Guid)).Select(i => issueDict[i.Guid]).ToList();
            // With no selection, the project list is offered. Otherwise each selected issue
            // contributes its own permitted list, or the project list, plus its current status,
            // all normalized. For example, if issue A allows {S1,S2} and is in S1, and issue B
            // allows {S1,S3} and is in S3, the sets {S1,S2} and {S1,S3} intersect to {S1}.
            IEnumerable<string> permitted = _projectStatusCodes;
            if (selected.Count > 0)
            {
                HashSet<string> intersection = null;
                foreach (var issue in selected)
                {
                    var mine = new HashSet<string>((issue.PermittedStatuses ?? _projectStatusCodes).Concat(new[] { issue.Status })
                        .Select(AccIssueStatusPolicy.NormalizeCode));
                    intersection = intersection == null ? mine : new HashSet<string>(intersection.Intersect(mine));
                }
                permitted = intersection ?? new HashSet<string>();
            }
            var codes = permitted.ToList();
            cb_status.ItemsSource = codes.Select(AccIssueStatusPolicy.DisplayLabel).Distinct().ToList();
            // A single shared status is preselected, while a mixed selection leaves the picker
            // blank.
            cb_status.SelectedItem = selected.Count > 0 && selected.Select(i => i.Status).Distinct().Count() == 1
                ? AccIssueStatusPolicy.DisplayLabel(selected[0].Status) : null;
            // Enabled only when some offered code differs from some selected issue's status. In
            // the example above, S1 differs from B's S3, so the picker is enabled.
            cb_status.IsEnabled = !_updatingStatus && selected.Count > 0 && codes.Any(code => selected.Any(issue => AccIssueStatusPolicy.NormalizeCode(issue.Status) != code));
            cb_status.ToolTip = cb_status.IsEnabled ? "Statuses available for all selected issues in this ACC project." : "No permitted status changes are available. Refresh ACC to reload project permissions.";
        }

        /// <summary>
        /// Fills the filter lists and pickers from the model: fixed clash and pin choices, zones
        /// (built first if the map is empty), levels, and then assignees. Finally it reapplies the
        /// saved filter selections to the new items.
        /// </summary>
        private void populateCBs()
        {
            try
            {
                RefreshStatusFilters();

                List<SelectableValue_CM> cm = new List<SelectableValue_CM>() { new SelectableValue_CM { Name = "Clash" }, new SelectableValue_CM { Name = "Non-Clash" } };
                cb_Filter_clash.ItemsSource = cm;
                cm = new List<SelectableValue_CM>() { new SelectableValue_CM { Name = "With pin" }, new SelectableValue_CM { Name = "Without pin" } };
                cb_Filter_pins.ItemsSource = cm;

                cm = new List<SelectableValue_CM>();
                if (ZoneService.Zone_Primitives != null)
                {
                    // When the zone map exists but is empty, ZoneService.getZones4Issues runs,
                    // followed by runprimitives when ZonesModels is set. A null map is left alone
                    // and yields no zone entries.
                    if (ZoneService.Zone_Primitives.Count == 0)
                    {
                        ZoneService.getZones4Issues();
                        if (ZoneService.ZonesModels != null) ZoneService.runprimitives();
                    }
                    foreach (string key in ZoneService.Zone_Primitives.Keys) cm.Add(new SelectableValue_CM { Name = key });
                }
                cb_Filter_zone.ItemsSource = cm;

                cm = new List<SelectableValue_CM>();
                if (ClashManager.d_Levels != null) foreach (string key in ClashManager.d_Levels.Keys) cm.Add(new SelectableValue_CM { Name = key });
                cb_Filter_level.ItemsSource = cm;

                cb_ClashView.IsChecked = Properties.Settings.Default.Issue_ClashView;
                RefreshStatusChoices();

                if (ClashManager.d_Levels != null) cb_level.ItemsSource = ClashManager.d_Levels.Keys;
                if (ZoneService.Zone_Primitives != null) cb_zone.ItemsSource = ZoneService.Zone_Primitives.Keys;

                QueryTable();
                RestoreFilterSelections();
            }
            catch (Exception ex) { ClashManager.LogError(ex); }
        }

        /// <summary>
        /// True only for an open, non-clear document with at least one model. An exception while
        /// checking counts as false.
        /// </summary>
        private bool StartFile()
        {
            bool valid = true;
            try
            {
                var doc = Autodesk.Navisworks.Api.Application.MainDocument;
                valid = doc != null && !doc.IsClear && doc.Models.Count > 0;
            }
            catch (Exception ex) { ClashManager.LogError(ex); valid = false; }
            return valid;
        }

        // Rebuilds the assignee picker, the assignee filter and the watcher list.
        private void QueryTable()
        {
            try
            {
                if (!StartFile()) return;

                // The assignee to keep selected is the current picker value. For a single selected
                // issue, it is instead the stored id resolved to a member name, or the raw id when
                // it cannot be resolved.
                string assigne = Issue_Classes.AccProjectUsersHelper.CurrentName(projectId, cb_assignee.SelectedItem as string);
                if (IssuesListBox.SelectedItems.Count == 1 && IssuesListBox.SelectedItem is IssueValue issue)
                    if (issueDict.TryGetValue(issue.Guid, out IssueValue iss))
                        assigne = string.IsNullOrEmpty(iss.Assignee) ? ""
                            : (membsbyValue.TryGetValue(iss.Assignee, out string assigneeName) ? assigneeName : iss.Assignee);

                // Checked watchers are carried over by name across the rebuild, so rebuilding does
                // not uncheck them.
                var watchers = new HashSet<string>((CollectSelected(cb_watchers)) // match up with what is stored
                    .Select(n => Issue_Classes.AccProjectUsersHelper.CurrentName(projectId, n)));
                // Names from ClashDatabaseService.LoadAssignees plus the current assignee, with
                // blanks removed, made distinct ignoring case, and sorted.
                List<string> assignees = ClashDatabaseService.LoadAssignees()
                    .Select(n => Issue_Classes.AccProjectUsersHelper.CurrentName(projectId, n)).Concat(new[] { assigne })
                    .Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n).ToList();

                cb_assignee.ItemsSource = null; cb_assignee.Items.Clear();
                // The leading empty entry stands for unassigned, and cb_assignee_DropDownClosed
                // treats it as a request to clear the assignment.
                cb_assignee.Items.Add("");
                foreach (string n in assignees) cb_assignee.Items.Add(n);
                cb_assignee.SelectedItem = assigne;

                cb_Filter_assignee.ItemsSource = assignees.Select(n => new SelectableValue_CM { Name = n, IsSelected = _filters.IsSelected("Assignee", n) }).ToList();
                // Watchers are offered from the project members, not from the assignee list.
                cb_watchers.ItemsSource = membs.Keys.OrderBy(n => n).Select(n => new SelectableValue_CM { Name = n, IsSelected = watchers.Contains(n) }).ToList();
            }
            catch (Exception ex) { ClashManager.LogError(ex); }
        }

        /// <summary>
        /// Reloads members from the cached users for the project and re-resolves each row's
        /// displayed assignee from its record. Then it rebuilds the pickers, refilters the list and
        /// refreshes the details pane.
        /// </summary>
        void OnAssigneesChanged()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_disposed || string.IsNullOrEmpty(projectId)) return;
                membs = Issue_Classes.AccProjectUsersHelper.CachedUsers(projectId);
                membsbyValue = membs.GroupBy(pair => pair.Value)
                    .ToDictionary(group => group.Key, group => group.First().Key);
                if (AllIssues != null)
                {
                    foreach (var listItem in AllIssues)
                    {
                        if (issueDict.TryGetValue(listItem.Guid, out IssueValue issueValue) && !string.IsNullOrEmpty(issueValue.Assignee))
                        {
                            listItem.Assignee = membsbyValue.TryGetValue(issueValue.Assignee, out string assigneeName) ? assigneeName : issueValue.Assignee;
                            listItem.filter = listItem.ID + "_" + listItem.Assignee + "_" + listItem.Clash + "_" + listItem.Status + "_" + listItem.Title;
                        }
                    }
                }
                QueryTable();
                ApplyFilters();
                if (IssuesListBox.SelectedItem is IssueValue selected)
                    populateSelectedIssue(selected);
            }));
        }

        // Pin colour comes from the theme brush for the issue's status.
        System.Windows.Media.Color IssuePinColor(string status)
        {
            // The brush resource is looked up by status through PinStatusColor, and its colour is
            // returned.
            return ((System.Windows.Media.SolidColorBrush)FindResource(
                Support_Classes.PinStatusColor.BrushResourceForStatus(status))).Color;
        }

        // Re-read the theme brushes once the theme change has been applied.
        void OnThemeChanged(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(RefreshPinOverlay));
        }

        /// <summary>
        /// Offsets change where pins are drawn, so the overlay is rebuilt on the dispatcher.
        /// </summary>
        void OnPinOffsetsChanged()
        {
            Dispatcher.BeginInvoke(new Action(RefreshPinOverlay));
        }

        // 1. Update handlers
        private void btn_UpdateCBs_Click(object sender, RoutedEventArgs e)
        {
            // Forces a fresh member lookup on the reload that follows.
            _forceMemberRefresh = true;
            clearComboBoxes();
            populateIssues();
        }



        // 3. Filter handlers
        private void cb_Filter_assignee_SelectionChanged(object sender, EventArgs e) => OnFilterValuesChanged("Assignee", cb_Filter_assignee);
        /// <summary>
        /// Each filter list passes its dimension name, which has to match FilterControls,
        /// IssueFilter and the saved rules.
        /// </summary>
        private void cb_Filter_status_SelectionChanged(object sender, EventArgs e) => OnFilterValuesChanged("Status", cb_Filter_status);
        private void cb_Filter_clash_SelectionChanged(object sender, EventArgs e) => OnFilterValuesChanged("Clash", cb_Filter_clash);
        private void cb_Filter_level_SelectionChanged(object sender, EventArgs e) => OnFilterValuesChanged("Level", cb_Filter_level);
        private void cb_Filter_zone_SelectionChanged(object sender, EventArgs e) => OnFilterValuesChanged("Zone", cb_Filter_zone);
        private void cb_Filter_pins_SelectionChanged(object sender, EventArgs e) => OnFilterValuesChanged("Pin", cb_Filter_pins);

        // ---- Filter state ----
        // The filter selections are persisted in the user settings and restored on reconnect.
        static IssueFilterState LoadSavedFilters()
        {
            // Saved text that cannot be read falls back to the default state instead of failing
            // construction.
            try { return IssueFilterState.Parse(Properties.Settings.Default.IssueFilters); }
            catch (Exception ex) { ClashManager.LogError(ex); return IssueFilterState.Default(); }
        }

        void SaveFilters()
        {
            try { Properties.Settings.Default.IssueFilters = _filters.Serialize(); Properties.Settings.Default.Save(); }
            catch (Exception ex) { ClashManager.LogError(ex); }
        }

        (string Dimension, MultiSelectComboBox Combo)[] FilterControls()
        {
            // Pairs each filter dimension with its control. RestoreFilterSelections and
            // FilterMode_Changed both walk this list.
            return new[]
            {
                ("Assignee", cb_Filter_assignee), ("Status", cb_Filter_status), ("Clash", cb_Filter_clash),
                ("Level", cb_Filter_level), ("Zone", cb_Filter_zone), ("Pin", cb_Filter_pins)
            };
        }

        // Reapplies the persisted selections to the just-repopulated checkbox lists and modes. Runs at the
        // end of populateCBs, once per model's connection — so the filters come back on reopen.
        void RestoreFilterSelections()
        {
            _syncingFilterUi = true;
            try
            {
                foreach (var (dim, combo) in FilterControls())
                {
                    foreach (SelectableValue_CM item in combo.Items ?? Enumerable.Empty<SelectableValue_CM>())
                        item.IsSelected = _filters.IsSelected(dim, item.Name);
                    // The include or exclude mode is restored for each dimension along with the
                    // checked values.
                    combo.Exclude = _filters.IsExcluding(dim);
                }
            }
            catch (Exception ex) { ClashManager.LogError(ex); }
            finally { _syncingFilterUi = false; }
            UpdateFilterIndicators();
        }

        /// <summary>
        /// Returns early while saved selections are being written back to the controls.
        /// </summary>
        void OnFilterValuesChanged(string dimension, MultiSelectComboBox combo)
        {
            if (_syncingFilterUi) return;
            try
            {
                // Merge the control's checkboxes over the saved rules, so values not currently listed keep
                // their saved state.
                var items = combo.Items?.Cast<SelectableValue_CM>().ToList() ?? new List<SelectableValue_CM>();
                _filters.Merge(dimension, items.Select(i => i.Name),
                    items.Where(i => i.IsSelected).Select(i => i.Name));
                SaveFilters();
                ApplyFilters();
            }
            catch (Exception ex) { ClashManager.LogError(ex); }
        }

        /// <summary>
        /// Finds the dimension by reference to the sending control, stores its include or exclude
        /// mode, saves and refilters. A sender that is not one of the filter controls is ignored.
        /// </summary>
        void FilterMode_Changed(object sender, EventArgs e)
        {
            if (_syncingFilterUi) return;
            foreach (var (dim, combo) in FilterControls())
                if (ReferenceEquals(combo, sender))
                {
                    _filters.SetExclude(dim, combo.Exclude);
                    SaveFilters();
                    ApplyFilters();
                    return;
                }
        }

        /// <summary>
        /// Re-evaluates IssueFilter for every row and then updates the count and the filter header.
        /// </summary>
        void ApplyFilters()
        {
            try { _issuesView?.Refresh(); UpdateIssueCount(); UpdateFilterIndicators(); }
            catch (Exception ex) { ClashManager.LogError(ex); }
        }

        /// <summary>
        /// The header shows the number of active rules. The tooltip lists each dimension that has
        /// values, such as "Status is not S1, S2", or for the clash dimension "Is a clash is
        /// Non-Clash".
        /// </summary>
        void UpdateFilterIndicators()
        {
            if (tb_FiltersHeader == null) return;
            int active = _filters.ActiveCount;
            tb_FiltersHeader.Text = active > 0 ? $"Filters ({active})" : "Filters";
            FiltersExpander.ToolTip = active > 0
                ? string.Join(Environment.NewLine, IssueFilterState.Dimensions
                    .Where(d => _filters.Rules.TryGetValue(d, out var r) && r.Values.Count > 0)
                    .Select(d => (d == "Clash" ? "Is a clash" : d) + (_filters.IsExcluding(d) ? " is not " : " is ")
                        + string.Join(", ", _filters.Rules[d].Values)))
                : "No filters: all issues are shown";
        }

        /// <summary>
        /// Returns the names of the checked entries; a null control or item list gives an empty
        /// list.
        /// </summary>
        static List<string> CollectSelected(MultiSelectComboBox cb)
            => (cb?.Items ?? Enumerable.Empty<SelectableValue_CM>()).Where(x => x.IsSelected).Select(x => x.Name).ToList();

        /// <summary>
        /// Unchecks every watcher entry before another issue's watchers are shown or a new issue is
        /// set up.
        /// </summary>
        void ClearWatchers()
        {
            try
            {
                foreach (SelectableValue_CM item in cb_watchers.Items ?? Enumerable.Empty<SelectableValue_CM>())
                    if (item != null) item.IsSelected = false;
                cb_watchers.Refresh();
            }
            catch (Exception ex) { ClashManager.LogError(ex); }
        }

        /// <summary>
        /// Hands the wheel event to the parent, so scrolling over the comment list scrolls the
        /// outer pane instead of stopping at the list.
        /// </summary>
        private void lb_comments_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            e.Handled = true;
            var eArg = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) { RoutedEvent = Control.MouseWheelEvent, Source = sender };
            (((Control)sender).Parent as UIElement)?.RaiseEvent(eArg);
        }

        /// <summary>
        /// Status choices follow any selection, while the details pane is filled only when exactly
        /// one issue is selected.
        /// </summary>
        private void IssuesListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateIssueCount();
            try
            {
                RefreshStatusChoices();
                if (IssuesListBox.SelectedItems.Count == 1 && IssuesListBox.SelectedItem is IssueValue issue)
                    populateSelectedIssue(issue);
            }
            catch (Exception ex) { Console.WriteLine(ex.ToString()); ClashManager.LogError(ex); }
        }

        /// <summary>
        /// Selects an issue by ACC id on request. A row hidden by the filters or search cannot be
        /// selected, which the check after the assignment detects.
        /// </summary>
        void OnGoToIssueRequested(string issueAccGuid)
        {
            try
            {
                if (string.IsNullOrEmpty(issueAccGuid)) return;
                var issue = AllIssues?.FirstOrDefault(x => x.Guid == issueAccGuid);
                if (issue == null) { Toast.Show(RootGrid, "Issue not loaded yet. Use Connect to ACC first, then try again."); return; }
                IssuesListBox.SelectedItem = issue;
                if (IssuesListBox.SelectedItem != issue) { Toast.Show(RootGrid, "The issue is hidden by the current filters or search."); return; }
                IssuesListBox.ScrollIntoView(issue);
            }
            catch (Exception ex) { ClashManager.LogError(ex); }
        }

        /// <summary>
        /// Clash test and result linked to the issue on screen; both are Guid.Empty for unlinked
        /// issues.
        /// </summary>
        Guid _linkedTestGuid = Guid.Empty;
        Guid _linkedClashGuid = Guid.Empty;

        /// <summary>
        /// Looks up the linked clash in the open document. The test's direct results are checked
        /// first, then one level down into result groups. A found result shows its name and test
        /// and enables the jump button. A test without the result shows the test name with the
        /// button off, and a missing test shows "Clash not found in this model".
        /// </summary>
        void UpdateLinkedClashUI()
        {
            try
            {
                if (_linkedClashGuid == Guid.Empty || _linkedTestGuid == Guid.Empty)
                {
                    panel_linkedClash.Visibility = Visibility.Collapsed;
                    return;
                }
                string displayName = null;
                bool found = false;
                var clash = Autodesk.Navisworks.Api.Application.MainDocument.GetClash();
                DocumentClashTests clashTestsAndResults = clash.TestsData;
                var groupClashTestsLookup = Function_Classes.GroupingFunctions.GetClashTests(clashTestsAndResults);
                var test = groupClashTestsLookup.Keys.FirstOrDefault(x => x.Guid == _linkedTestGuid);

                if (test != null)
                {
                    foreach (var child in test.Children)
                    {
                        if (child.Guid == _linkedClashGuid)
                        {
                            displayName = child.DisplayName + "  (" + test.DisplayName + ")";
                            found = true;
                            break;
                        }
                        var group = child as ClashResultGroup;
                        if (group != null)
                        {
                            var match = group.Children.FirstOrDefault(c => c.Guid == _linkedClashGuid);
                            if (match != null)
                            {
                                displayName = match.DisplayName + "  (" + test.DisplayName + ")";
                                found = true;
                                break;
                            }
                        }
                    }
                    if (displayName == null) displayName = test.DisplayName;
                }

                tb_linkedClash.Text = displayName ?? "Clash not found in this model";
                btn_goToClash.IsEnabled = found;
                panel_linkedClash.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                ClashManager.LogError(ex);
                panel_linkedClash.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Asks the clash view to show the linked result, but only when both ids are set.
        /// </summary>
        void btn_goToClash_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_linkedClashGuid != Guid.Empty && _linkedTestGuid != Guid.Empty)
                    AppEvents.RaiseGoToClashRequested(_linkedTestGuid, _linkedClashGuid);
            }
            catch (Exception ex) { ClashManager.LogError(ex); }
        }

        // Populates the details pane for ONE issue. The detail fields (title/status/assignee/level/zone) come
        // straight from the issue record; the comments live in a separate ACC endpoint (getComments) and are
        // fetched explicitly.
        async void populateSelectedIssue(IssueValue selectedIssue)
        {
            try
            {
                // Set first, so every later await can tell whether this issue is still the one
                // shown.
                _detailsToken = selectedIssue.Guid;
                ClearWatchers();
                // Details come from the record, not the row. A row without a record ends the
                // method here.
                var issue = issueDict.TryGetValue(selectedIssue.Guid, out var selected) ? new KeyValuePair<string, IssueValue>(selectedIssue.Guid, selected) : default;
                if (issue.Value == null) return;

                tb_issuenumber.Text = "Issue #: " + issue.Value.ID;
                SetTitleText(issue.Value.Title);

                string assigne = "";
                cb_status.SelectedItem = AccIssueStatusPolicy.DisplayLabel(issue.Value.Status);
                if (!string.IsNullOrEmpty(issue.Value.Assignee) && membsbyValue.TryGetValue(issue.Value.Assignee, out string candidate))
                { assigne = candidate; cb_assignee.SelectedItem = assigne; }
                else cb_assignee.SelectedIndex = -1;

                // The level is selected only when it is a known model level; otherwise the picker
                // is cleared.
                if (issue.Value.Level != null && issue.Value.Level != "" && ClashManager.d_Levels != null && ClashManager.d_Levels.ContainsKey(issue.Value.Level))
                    cb_level.SelectedItem = issue.Value.Level;
                else cb_level.SelectedIndex = -1;

                cb_zone.SelectedIndex = -1;
                if (issue.Value.Zone != null && issue.Value.Zone != "")
                {
                    // The zone is selected only if it is already one of the picker's items.
                    if (cb_zone.Items != null && cb_zone.Items.Contains(issue.Value.Zone)) cb_zone.SelectedItem = issue.Value.Zone;
                }
                else cb_zone.SelectedIndex = -1;

                _linkedTestGuid = issue.Value.TestGuid;
                _linkedClashGuid = issue.Value.ClashGuid;
                UpdateLinkedClashUI();

                // Watcher ids are mapped to member names and checked in the list. Ids with no
                // member are skipped.
                var watchers = issue.Value.Watchers ?? new List<string>();
                foreach (string watcher in watchers)
                    if (membsbyValue.TryGetValue(watcher, out string n))
                    {
                        var sel = cb_watchers.Items.Cast<SelectableValue_CM>().FirstOrDefault(x => x.Name == n);
                        if (sel != null) sel.IsSelected = true;
                    }
                cb_watchers.Refresh();

                // View restoration: the stored viewpoint, with the clash pair selected when the issue is linked.
                bool viewRestored = false;
                _ = issue.Value.Viewpoint;
                // Linked issues restore the stored viewpoint with both clash selections. Unlinked
                // issues restore the viewpoint alone.
                if (issue.Value.ClashGuid != Guid.Empty && issue.Value.TestGuid != Guid.Empty)
                {
                    var cl = Autodesk.Navisworks.Api.Application.MainDocument.GetClash();
                    DocumentClashTests tclash = cl.TestsData;
                    Dictionary<ClashTest, Autodesk.Navisworks.Api.GroupItem> groupClashTestsLookup2 = Function_Classes.GroupingFunctions.GetClashTests(tclash);
                    ClashTest test = groupClashTestsLookup2.Keys.Where(x => x.Guid == issue.Value.TestGuid).FirstOrDefault();
                    var selectedb = new ModelItemCollection(); var selectedo = new ModelItemCollection();
                    if (test != null)
                    {
                        var clashItem = Function_Classes.GroupingFunctions.EnumerateClashItems(test).FirstOrDefault(x => x.Guid == issue.Value.ClashGuid) as IClashResult;
                        if (clashItem != null)
                        {
                            selectedb.AddRange(clashItem.Selection1); selectedo.AddRange(clashItem.Selection2);
                            viewRestored = ClashViewService.setUpView(issue.Value.Viewpoint, selectedb, selectedo);
                        }
                    }
                }
                else viewRestored = ClashViewService.setUpView(issue.Value.Viewpoint, null, null);

                if (!viewRestored)
                {
                    // Fallback when the stored viewpoint could not be restored.
                    if (issue.Value.ClashGuid != Guid.Empty && Properties.Settings.Default.Issue_ClashView)
                    {
                        var clash = Autodesk.Navisworks.Api.Application.MainDocument.GetClash();
                        DocumentClashTests tclash = clash.TestsData;
                        Dictionary<ClashTest, Autodesk.Navisworks.Api.GroupItem> groupClashTestsLookup = Function_Classes.GroupingFunctions.GetClashTests(tclash);
                        ClashTest test = groupClashTestsLookup.Keys.Where(x => x.Guid == issue.Value.TestGuid).FirstOrDefault();
                        Point3D maxo = null, mino = null; string locationstring = "";
                        var selectedb = new ModelItemCollection(); var selectedo = new ModelItemCollection();
                        if (test != null)
                        {
                            var clashItem = Function_Classes.GroupingFunctions.EnumerateClashItems(test).FirstOrDefault(x => x.Guid == issue.Value.ClashGuid) as IClashResult;
                            if (clashItem != null)
                            {
                                selectedb.AddRange(clashItem.Selection1); selectedo.AddRange(clashItem.Selection2);
                                // Only the level part of the location string is passed to
                                // IssueView.
                                locationstring = (issue.Value.Location_String ?? "").Split('~')[0];
                                maxo = clashItem.BoundingBox.Max; mino = clashItem.BoundingBox.Min;
                                ClashViewService.IssueView(selectedb, selectedo, maxo, mino, locationstring);
                            }
                        }
                        // Apply the pin camera's section planes, if any.
                        if (issue.Value.PinCamera != null)
                        {
                            // Section planes use the identity transform for world-space cameras
                            // and the project transform otherwise.
                            var t = issue.Value.PinCamera.IsWorldSpace ? PinTransform.Identity()
                                : Support_Classes.ProjectPinTransform.Get(Properties.Settings.Default.IssuePinTransforms, projectId);
                            ClashViewService.ApplySectionPlanes(issue.Value.PinCamera.Cutplanes, t);
                        }
                    }
                    else
                    {
                        try
                        {
                            // Temporary colours and hidden items are cleared before the camera
                            // moves, so state from the previous issue does not carry over.
                            Autodesk.Navisworks.Api.Application.MainDocument.Models.ResetAllTemporaryMaterials();
                            Autodesk.Navisworks.Api.Application.MainDocument.Models.ResetAllHidden();
                            ClashViewService.hideElements();
                        }
                        catch (Exception hideEx) { ClashManager.LogError(hideEx); }
                        // Camera from the stored location first, then the pin camera, then the pin position.
                        bool navigated = false;
                        var stored = Support_Classes.IssueLocation.Parse(issue.Value.Location_String);
                        if (stored.Position != null && stored.ViewDirection != null && stored.UpDirection != null)
                        {
                            try
                            {
                                var vp = Autodesk.Navisworks.Api.Application.MainDocument.CurrentViewpoint.CreateCopy();
                                vp.Position = new Point3D(stored.Position[0], stored.Position[1], stored.Position[2]);
                                vp.AlignDirection(new Vector3D(stored.ViewDirection[0], stored.ViewDirection[1], stored.ViewDirection[2]));
                                vp.AlignUp(new Vector3D(stored.UpDirection[0], stored.UpDirection[1], stored.UpDirection[2]));
                                // The field of view is clamped to 0.0001–3.14; for example, 5
                                // becomes 3.14.
                                if (stored.HeightField is double h)
                                    vp.HeightField = Math.Max(0.0001, Math.Min(3.14, h));
                                Autodesk.Navisworks.Api.Application.MainDocument.CurrentViewpoint.CopyFrom(vp);
                                navigated = true;
                            }
                            catch (Exception ex) { ClashManager.LogError(ex); }
                        }
                        if (!navigated && issue.Value.PinCamera != null)
                        {
                            var t = issue.Value.PinCamera.IsWorldSpace ? PinTransform.Identity()
                                : Support_Classes.ProjectPinTransform.Get(Properties.Settings.Default.IssuePinTransforms, projectId);
                            navigated = ClashViewService.NavigateToViewerCamera(issue.Value.PinCamera, t);
                        }
                        if (!navigated && issue.Value.PinPosition != null)
                        {
                            // Stored pin coordinates go through the project transform unless already in world space.
                            var raw = issue.Value.PinPosition;
                            double[] pv = { raw.X, raw.Y, raw.Z };
                            double[] w = issue.Value.PinIsWorldSpace ? pv
                                : Support_Classes.ProjectPinTransform.Get(Properties.Settings.Default.IssuePinTransforms, projectId).Apply(pv);
                            // The marker and this camera path share one model-frame point.
                            w = Support_Classes.ProjectOffset.Apply(Properties.Settings.Default.IssuePinOffsets, projectId, w);
                            var to = new Point3D(w[0], w[1], w[2]);
                            ClashViewService.NavigateToPin(to, issue.Value.PinObjectId);
                        }
                        // Section planes are applied whichever camera path was used.
                        if (issue.Value.PinCamera != null)
                        {
                            var t = issue.Value.PinCamera.IsWorldSpace ? PinTransform.Identity()
                                : Support_Classes.ProjectPinTransform.Get(Properties.Settings.Default.IssuePinTransforms, projectId);
                            ClashViewService.ApplySectionPlanes(issue.Value.PinCamera.Cutplanes, t);
                        }
                    }
                }

                // Highlights this issue's pin, or clears the highlight when the issue has no pin.
                PinOverlayState.SetHighlight(issue.Value.PinPosition == null ? null : selectedIssue.Guid);
                RequestPinRedraw();

                // Comments and screenshots load from ACC; skip issues still being created and stale selections.
                if (_pendingIssueIds.Contains(selectedIssue.Guid)) return;
                if (_detailsToken != selectedIssue.Guid) return;
                tb_detailsLoading.Visibility = Visibility.Visible;
                // Comments need the service, so authentication runs here if needed, followed by
                // another selection check.
                if (issueService == null) await ACCAuth();
                if (_detailsToken != selectedIssue.Guid) return;
                List<CommentItem> comments;
                // Cached comments skip the ACC call. Author ids map to member names, and unknown
                // authors show as empty.
                if (_commentCache.TryGetValue(issue.Key, out var cachedComments)) comments = cachedComments;
                else
                {
                    var accComments = await issueService.getComments(projectId, issue.Key);
                    if (_detailsToken != selectedIssue.Guid) return;
                    comments = new List<CommentItem>();
                    foreach (var (body, createdAt, createdById) in accComments)
                        comments.Add(new CommentItem { CreatedBy = membsbyValue.TryGetValue(createdById, out string n) ? n : "", CreatedAt = createdAt, Body = body });
                    _commentCache[issue.Key] = comments;
                }
                lb_comments.ItemsSource = comments;
                // Screenshots load last. The loading text is hidden only if this issue is still
                // shown, because otherwise the newer selection owns it.
                await LoadScreenshots(selectedIssue.Guid, issue.Key);
                if (_detailsToken == selectedIssue.Guid) tb_detailsLoading.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex) { ClashManager.LogError(ex); }
            finally { if (_detailsToken == selectedIssue.Guid) tb_detailsLoading.Visibility = Visibility.Collapsed; }
        }

        /// <summary>
        /// Pushes a status onto the linked clash result through LinkedIssueSync, and an assignee
        /// when one is given. An empty status is passed as null.
        /// </summary>
        void updateClash(Guid clash, Guid test, string status, string assignee)
        {
            try
            {
                Support_Classes.LinkedIssueSync.Apply(new IssueValue { ClashGuid = clash, TestGuid = test },
                    assignee, null, null, string.IsNullOrEmpty(status) ? null : status);
            }
            catch (Exception ex) { ClashManager.LogError(ex); }
        }

        // Commit only when the drop-down closes on an actual string selection.
        private async void cb_status_DropDownClosed(object sender, EventArgs e)
        {
            // Blocked while a status write is running or when no label is chosen.
            if (_updatingStatus || !(cb_status.SelectedItem is string selectedStatusLabel)) return;
            var selected = IssuesListBox.SelectedItems.Cast<IssueValue>().Where(row => issueDict.ContainsKey(row.Guid)).ToList();
            if (selected.Count == 0) return;
            // The picked display label is turned back into a status code before comparing or
            // sending.
            string status = AccIssueStatusPolicy.NormalizeCode(selectedStatusLabel);
            int generation = _modelGeneration;
            int load = _issueLoadGeneration;
            string targetProject = projectId;
            string targetAccount = accountId;
            // Project and account are captured, and every step checks them and both generations,
            // so a reconnect in the middle of the loop stops the remaining writes.
            _updatingStatus = true; cb_status.IsEnabled = false;
            try
            {
                if (issueService == null) await ACCAuth();
                RequireIssueGeneration(generation);
                if (load != _issueLoadGeneration || targetProject != projectId || issueService == null) return;
                var service = issueService;
                var failures = new List<Exception>();
                foreach (IssueValue row in selected)
                {
                    RequireIssueGeneration(generation);
                    if (load != _issueLoadGeneration || targetProject != projectId) return;
                    // Issues that already have the chosen status are skipped without a request.
                    if (!issueDict.TryGetValue(row.Guid, out IssueValue issue) || issue.Status == status) continue;
                    // A failure for one issue is logged and collected while the other issues
                    // continue. Cancellation is rethrown and ends the whole loop.
                    try
                    {
                        // exactStatus is true here, while the field and viewpoint updates pass
                        // false.
                        bool saved = await service.UpdateIssueAsyncMembs(
                            accountId: targetAccount, projectId: targetProject, userID: null, issueId: row.Guid, status: status,
                            exactStatus: true);
                        RequireIssueGeneration(generation);
                        if (load != _issueLoadGeneration || targetProject != projectId) return;
                        if (!saved) throw new InvalidOperationException("This issue no longer exists in ACC. Refresh the list.");
                        // The record gets the code, the row gets the label and a rebuilt search
                        // string, and the linked clash is updated to match.
                        issue.Status = status; row.Status = AccIssueStatusPolicy.DisplayLabel(status);
                        row.filter = row.ID + "_" + row.Assignee + "_" + row.Clash + "_" + row.Status + "_" + row.Title;
                        updateClash(issue.ClashGuid, issue.TestGuid, status, null);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex) { ClashManager.LogError(ex); failures.Add(ex); }
                }
                _issuesView?.Refresh(); RefreshStatusFilters(); UpdateIssueCount(); RefreshPinOverlay();
                // A single toast reports how many changes failed and the first message.
                if (failures.Count > 0) Toast.Show(RootGrid, failures.Count + " status change(s) failed. " + failures[0].GetBaseException().Message);
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex) { ClashManager.LogError(ex); Toast.Show(RootGrid, ex.GetBaseException().Message); }
            finally
            {
                _updatingStatus = false;
                // The choices are rebuilt afterwards. Because _updatingStatus is now false, this
                // also sets the picker's enabled state again.
                if (!_disposed && generation == _modelGeneration) RefreshStatusChoices();
            }
        }

        /// <summary>
        /// An empty name means unassign. Any other name has to resolve to a user id, first through
        /// the users helper and then through membs, or nothing is written.
        /// </summary>
        private async void cb_assignee_DropDownClosed(object sender, EventArgs e)
        {
            if (!(cb_assignee.SelectedItem is string displayName)) return;
            string accountUserId = "";
            if (displayName.Length > 0 && !Issue_Classes.AccProjectUsersHelper.TryResolveAssignee(projectId, displayName, out accountUserId)
                && !membs.TryGetValue(displayName, out accountUserId))
            {
                Toast.Show(RootGrid, "This assignee has no ACC user mapping. Refresh or import the project members.");
                return;
            }
            await CommitFieldAsync("assignedTo", accountUserId ?? "");
        }

        /// <summary>
        /// Captures which issues the edit belongs to, so changing the selection while typing still
        /// saves the title to the issues that were selected when focus arrived.
        /// </summary>
        private void tb_title_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            _titleTargets = SelectedIssueIds();
            _titleGeneration = _modelGeneration;
            _titleDraft = tb_title.Text;
        }

        /// <summary>
        /// Only typing updates the draft; text written by code, or changes made while the box has
        /// no focus, are ignored.
        /// </summary>
        private void tb_title_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_settingTitle && tb_title.IsKeyboardFocused) _titleDraft = tb_title.Text;
        }

        /// <summary>
        /// Enter commits without waiting for focus loss and is marked handled, so the box does not
        /// process it further.
        /// </summary>
        private async void tb_title_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            await CommitTitleAsync();
        }

        /// <summary>
        /// Ids of the selected rows that have records.
        /// </summary>
        List<string> SelectedIssueIds()
        {
            return IssuesListBox.SelectedItems.Cast<IssueValue>().Select(row => row.Guid)
                .Where(id => issueDict.ContainsKey(id)).ToList();
        }

        /// <summary>
        /// Writes the box without touching the draft; the flag is cleared even if the write throws.
        /// </summary>
        void SetTitleText(string title)
        {
            _settingTitle = true;
            try { tb_title.Text = title; }
            finally { _settingTitle = false; }
        }

        /// <summary>
        /// The title is the draft (or the box text), trimmed and passed to IssueWritePolicy.Trim
        /// with 100. An empty result is refused with a message. A captured target list from an
        /// earlier model generation is dropped without a write.
        /// </summary>
        async Task CommitTitleAsync()
        {
            var title = Support_Classes.IssueWritePolicy.Trim((_titleDraft ?? tb_title.Text ?? "").Trim(), 100);
            if (title.Length == 0)
            {
                Toast.Show(RootGrid, "Enter an issue name before saving.");
                return;
            }
            if (_titleTargets != null && _titleGeneration != _modelGeneration) return;
            await CommitFieldAsync("title", title, _titleTargets);
        }

        /// <summary>
        /// Writes one field to every target issue; targets default to the selected rows that have
        /// records. Writes run under _fieldWriteGate and stop when the model, load or project
        /// changes. Issues whose current value already equals the new one are skipped, for example
        /// setting level "L2" on an issue whose location already names "L2". Failures for single
        /// issues are collected and reported together.
        /// </summary>
        async Task CommitFieldAsync(string field, string value, List<string> ids = null)
        {
            ids = ids ?? IssuesListBox.SelectedItems.Cast<IssueValue>()
                .Where(x => issueDict.ContainsKey(x.Guid)).Select(x => x.Guid).ToList();
            if (ids.Count == 0) return;
            int generation = _modelGeneration;
            int load = _issueLoadGeneration;
            string project = projectId;
            string account = accountId;
            await _fieldWriteGate.WaitAsync();
            try
            {
                RequireIssueGeneration(generation);
                if (load != _issueLoadGeneration || project != projectId) return;
                if (issueService == null) await ACCAuth();
                RequireIssueGeneration(generation);
                if (load != _issueLoadGeneration || project != projectId || issueService == null) return;
                var service = issueService;
                var failures = new List<string>();
                foreach (string id in ids)
                {
                    if (!issueDict.TryGetValue(id, out IssueValue issue)) continue;
                    // The current value comes from the record: the title, the assignee id, or the
                    // level or zone parsed from the location string. Any field other than title,
                    // assignee and level is treated as zone.
                    string current = field == "title" ? issue.Title : field == "assignedTo" ? issue.Assignee :
                        field == "level" ? Support_Classes.IssueLocation.Parse(issue.Location_String).Level
                        : Support_Classes.IssueLocation.Parse(issue.Location_String).Zone;
                    if ((current ?? "") == (value ?? "")) continue;
                    try
                    {
                        bool saved = true;
                        // assignedTo goes through UpdateAssignee, where an empty value becomes
                        // null. Title, level and zone go through the general update, with level
                        // and zone sent as a rewritten location string.
                        if (field == "assignedTo")
                        {
                            // An explicit empty value clears the assignment.
                            await service.UpdateAssignee(account, project, value.Length == 0 ? null : value, id);
                        }
                        else
                        {
                            string locationString = null;
                            if (field == "level" || field == "zone")
                                locationString = UpdateLocation(issue.Location_String, field, value);
                            saved = await service.UpdateIssueAsyncMembs(
                                accountId: account, projectId: project, userID: null, issueId: id,
                                status: null, name: field == "title" ? value : null,
                                location: locationString, snapshot: null, exactStatus: false);
                        }
                        RequireIssueGeneration(generation);
                        if (load != _issueLoadGeneration || project != projectId) return;
                        if (!saved) throw new InvalidOperationException("The issue no longer exists in ACC. Refresh the list.");
                        // The record has to hold the new assignee when the call returns. In this
                        // code, OnIssueFieldsChanged is what writes Assignee from an assignedTo
                        // field, so an unchanged record counts as rejected.
                        if (field == "assignedTo" && (issue.Assignee ?? "") != value)
                            throw new InvalidOperationException("ACC did not accept the assignee. The previous assignment was retained.");
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex) { ClashManager.LogError(ex); failures.Add(ex.GetBaseException().Message); }
                }
                if (failures.Count > 0)
                {
                    // Revert the optimistic ComboBox value.
                    if (field == "assignedTo" && IssuesListBox.SelectedItems.Count == 1
                        && issueDict.TryGetValue(ids[0], out IssueValue prue))
                        cb_assignee.SelectedItem = string.IsNullOrEmpty(prue.Assignee) ? ""
                            : (membsbyValue.TryGetValue(prue.Assignee, out string nm) ? nm : prue.Assignee);
                    Toast.Show(RootGrid, failures.Count + " change(s) failed. " + failures[0]);
                }
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex) { ClashManager.LogError(ex); Toast.Show(RootGrid, ex.GetBaseException().Message); }
            finally { _fieldWriteGate.Release(); }
        }

        /// <summary>
        /// Parses the location, replaces the level for "level" or the zone for any other field, and
        /// serializes it again.
        /// </summary>
        static string UpdateLocation(string source, string field, string value)
        {
            var l = Support_Classes.IssueLocation.Parse(source);
            if (field == "level") l.Level = value; else l.Zone = value;
            return l.Serialize();
        }

        // Saved issue fields are reflected in the issue list, the open detail controls and the linked clash.
        void OnIssueFieldsChanged(string project, string id, System.Collections.Generic.IDictionary<string, object> fields)
        {
            // Only events for the current project are applied. The check is repeated on the UI
            // thread because the project can change before Invoke runs.
            if (_disposed || project != projectId) return;
            Dispatcher.Invoke(() =>
            {
                if (_disposed || project != projectId || !issueDict.TryGetValue(id, out IssueValue issue)) return;
                string assigneeName = null, title = null, loc = null, status = null;
                // An assignedTo key sets the assignee id, while a _assignmentOmitted key alone
                // keeps the record's id but still refreshes the displayed name. Names come from
                // membsbyValue, then from the cached users, and may end up null.
                bool assignmentOmitted = fields.ContainsKey("assignedTo") || fields.ContainsKey("_assignmentOmitted");
                if (assignmentOmitted)
                {
                    if (fields.TryGetValue("assignedTo", out object assignee))
                        issue.Assignee = assignee?.ToString() ?? "";
                    assigneeName = string.IsNullOrEmpty(issue.Assignee) ? ""
                        : membsbyValue.TryGetValue(issue.Assignee, out string name)
                            ? name : Issue_Classes.AccProjectUsersHelper.CachedUsers(project)
                                .FirstOrDefault(pair => pair.Value == issue.Assignee).Key;
                }
                if (fields.TryGetValue("title", out object value)) issue.Title = title = value?.ToString();
                if (fields.TryGetValue("status", out value)) issue.Status = status = value?.ToString();
                if (fields.TryGetValue("locationDetails", out value))
                {
                    loc = value?.ToString() ?? "";
                    issue.Location_String = loc;
                    var parsed = Support_Classes.IssueLocation.Parse(loc);
                    issue.Level = parsed.Level;
                    issue.Zone = parsed.Zone;
                }
                // Watchers and linked documents may arrive either as JSON tokens or as plain
                // objects, and both forms are converted.
                if (fields.TryGetValue("watchers", out value) && value != null)
                    issue.Watchers = value is Newtonsoft.Json.Linq.JToken token
                        ? token.ToObject<List<string>>()
                        : value as List<string>;
                if (fields.TryGetValue("linkedDocuments", out value) && value != null)
                    issue.LinkedDocuments = value as Newtonsoft.Json.Linq.JToken
                        ?? Newtonsoft.Json.Linq.JToken.FromObject(value);

                var displayed = AllIssues.FirstOrDefault(row => row.Guid == id);
                if (displayed != null)
                {
                    displayed.Title = issue.Title;
                    if (assignmentOmitted) displayed.Assignee = assigneeName ?? issue.Assignee;
                    displayed.Status = AccIssueStatusPolicy.DisplayLabel(issue.Status);
                    displayed.Level = issue.Level; displayed.Zone = issue.Zone;
                    displayed.filter = displayed.ID + "_" + displayed.Assignee + "_" + displayed.Clash
                        + "_" + displayed.Status + "_" + displayed.Title;
                }
                try
                {
                    // Local clash and viewpoint updates run in their own try block, so a failure
                    // there is reported without undoing the issue already saved in ACC.
                    if (issue.ClashGuid != Guid.Empty)
                        Support_Classes.LinkedIssueSync.Apply(issue, assigneeName, title, loc, status);
                    if (title != null && issue.Viewpoint != Guid.Empty)
                        Support_Classes.LinkedIssueSync.RenameViewpoint(issue.Viewpoint, title);
                }
                catch (Exception ex) { ClashManager.LogError(ex); Toast.Show(RootGrid, "Issue saved; the local clash/viewpoint could not be updated. " + ex.Message); }

                if (IssuesListBox.SelectedItems.Count == 1
                    && (IssuesListBox.SelectedItem as IssueValue)?.Guid == id)
                {
                    // The assignee picker shows member names, so display the resolved name.
                    if (assignmentOmitted)
                    {
                        if (_eventsHooked) QueryTable();
                        cb_assignee.SelectedItem = assigneeName ?? issue.Assignee;   // "" when explicitly unassigned
                    }
                    // The title box is not overwritten while the user is typing in it.
                    if (title != null && !tb_title.IsKeyboardFocused)
                        SetTitleText(title);
                    if (loc != null) { cb_level.SelectedItem = issue.Level; cb_zone.SelectedItem = issue.Zone; }
                    if (_eventsHooked) UpdateLinkedClashUI();
                }

                _issuesView?.Refresh();
                RefreshStatusFilters();
                UpdateIssueCount();
                if (_eventsHooked) RefreshPinOverlay();
                // On a linked issue, the omitted-assignment marker means ACC refused the assignee,
                // and the user is told.
                if (fields.ContainsKey("_assignmentOmitted") && issue.ClashGuid != Guid.Empty)
                    Toast.Show(RootGrid, "ACC rejected the assignee. The previous linked assignment was retained.");
            });
        }

        // Shows the selected issue's linked clash pair using the clash-only view setting.
        private bool ApplySelectedIssueClashDisplay()
        {
            // Returns false when nothing is selected, the issue is not linked, or the test or
            // result is missing from the document.
            var selected = IssuesListBox.SelectedItem as IssueValue;
            if (selected == null || !issueDict.TryGetValue(selected.Guid, out IssueValue issue)
                || issue.ClashGuid == Guid.Empty || issue.TestGuid == Guid.Empty) return false;
            Document doc = Autodesk.Navisworks.Api.Application.MainDocument;
            DocumentClashTests tclash = doc.GetClash().TestsData;
            var groupClashTestsLookup = Function_Classes.GroupingFunctions.GetClashTests(tclash);
            var test = groupClashTestsLookup.Keys.FirstOrDefault(t => t.Guid == issue.TestGuid);
            var clashItem = test == null ? null : Function_Classes.GroupingFunctions.EnumerateClashItems(test)
                .FirstOrDefault(c => c.Guid == issue.ClashGuid) as IClashResult;
            if (clashItem == null) return false;

            // Forces view setting 2 and saves it, then clears cached display state so ViewSettings
            // builds the clash display from scratch.
            if (Properties.Settings.Default.ClashView != 2)
            {
                Properties.Settings.Default.ClashView = 2; Properties.Settings.Default.Save();
            }
            ClashViewService.ClearDisplayCache();
            ClashManager.RefreshInverted = true;
            ClashViewService.ViewSettings(clashItem.Selection1, clashItem.Selection2);
            RequestPinRedraw();
            return true;
        }

        private void TutorialLogo_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            SELTELOR.Tutorials.TutorialHelp.Open("ez-issue-viewer");
        }

        /// <summary>
        /// Posts a comment on a single selected issue. The comment is added to the shown list and
        /// the cache before the ACC call. It is dated now in general format and attributed to the
        /// signed-in user's member name, or to an empty name.
        /// </summary>
        private async void btn_send_Click(object sender, RoutedEventArgs e) // 5. Posting
        {
            try
            {
                if (IssuesListBox.SelectedIndex != -1 && IssuesListBox.SelectedItems.Count == 1 && IssuesListBox.SelectedItem is IssueValue issue)
                {
                    var issues = issueDict.TryGetValue(issue.Guid, out IssueValue issueValue) ? new KeyValuePair<string, IssueValue>(issue.Guid, issueValue) : default;
                    List<CommentItem> comments = new List<CommentItem>(lb_comments.ItemsSource.Cast<CommentItem>());
                    CommentItem comment = new CommentItem
                    {
                        CreatedBy = membsbyValue.TryGetValue(Autodesk.Navisworks.Api.Application.Gui.SignInUserId, out string n) ? n : "",
                        Body = tb_comments.Text,
                        CreatedAt = DateTime.Now.ToString("G")
                    };
                    comments.Add(comment);
                    lb_comments.ItemsSource = comments;
                    _commentCache[issues.Key] = comments; // keep the cache in step with the shown list
                    if (issueService == null) await ACCAuth();
                    await issueService.postComments(projectId, issues.Key, tb_comments.Text);
                    tb_comments.Text = "";
                    Toast.Show(RootGrid, "Comment posted");
                }
            }
            catch (Exception ex) { ClashManager.LogError(ex); Console.WriteLine(ex.ToString()); Toast.Show(RootGrid, "Comment failed to post. See log for details."); }
        }

        // 7. Filtering
        private bool IssueFilter(object obj)
        {
            // A row passes only when every dimension rule matches and the lower-cased search text
            // occurs in its filter string. For example, searching "duct" passes a row whose filter
            // is "7_N_Clash_S_Duct run". Pin presence comes from the record; objects that are not
            // rows, and exceptions, give false.
            try
            {
                if (obj is IssueValue issue)
                {
                    bool assignee = _filters.Matches("Assignee", issue.Assignee);
                    bool status = _filters.Matches("Status", issue.Status);
                    bool clash = _filters.Matches("Clash", issue.Clash);
                    bool level = _filters.Matches("Level", issue.Level);
                    bool zone = _filters.Matches("Zone", issue.Zone);
                    bool hasPin = issue.Guid != null && issueDict != null && issueDict.TryGetValue(issue.Guid, out var iv) && iv.HasPin;
                    bool pin = _filters.Matches("Pin", hasPin ? "With pin" : "Without pin");
                    bool text = string.IsNullOrEmpty(_searchText) || (issue.filter ?? "").ToLower().Contains(_searchText);
                    return assignee && status && clash && level && zone && pin && text;
                }
                return false;
            }
            catch (Exception ex) { ClashManager.LogError(ex); return false; }
        }

        // Saves the current view as an issue viewpoint in the "ACC Issues/Manual" folder.
        Guid SaveIssueViewpoint(string title, Guid existing = default)
        {
            Support_Classes.ViewpointService.ClearFolderCache();
            return Support_Classes.ViewpointService.SaveCurrent(title, "ACC Issues/Manual", existing, true, null, false, true);
        }

        // 8. Update issue in ACC
        private async void Button_Click(object sender, RoutedEventArgs e)
        {
            // Async void entry point that logs any exception escaping the task, so none reaches
            // the dispatcher.
            try { await Button_ClickAsync(sender, e); }
            catch (Exception ex) { ClashManager.LogError(ex); }
        }

        /// <summary>
        /// Updates one issue from the current view. It overwrites the issue's saved viewpoint,
        /// takes a snapshot, rebuilds the viewer states, and sends status, title, location,
        /// watchers, linked documents and description to ACC. Only after ACC acknowledges does it
        /// store the new viewpoint and location and queue the snapshot upload. If anything fails
        /// before that, the old viewpoint copy is put back. The gate, the copy and the button are
        /// released in finally.
        /// </summary>
        private async Task Button_ClickAsync(object sender, RoutedEventArgs e)
        {
            var pickedButton = sender as Button;
            object pickedButtonContent = pickedButton?.Content;
            bool gateHeld = false;
            bool acknowledged = false;
            Document existingDoc = null;
            SavedViewpoint originalView = null;
            Guid savedViewpointGuid = Guid.Empty;
            try
            {
                try
                {
                    if (IssuesListBox.SelectedIndex == -1 || IssuesListBox.SelectedItems.Count != 1) return;
                    if (!(IssuesListBox.SelectedItem is IssueValue issue)) return;
                    int generation = _modelGeneration;
                    if (pickedButton != null) { pickedButton.IsEnabled = false; pickedButton.Content = "Updating…"; }
                    await _fieldWriteGate.WaitAsync();
                    gateHeld = true;
                    RequireIssueGeneration(generation);
                    if (issueService == null)
                    {
                        await ACCAuth();
                        RequireIssueGeneration(generation);
                    }
                    if (!issueDict.TryGetValue(issue.Guid, out IssueValue issueValue)) return;
                    var issues = new KeyValuePair<string, IssueValue>(issue.Guid, issueValue);
                    IssueValue iss = issues.Value;

                    // Keep a copy of the current viewpoint so a failed update can restore it.
                    existingDoc = Autodesk.Navisworks.Api.Application.MainDocument;
                    // The copy keeps the original Guid so that a restore leaves references to the
                    // viewpoint intact.
                    originalView = (existingDoc.SavedViewpoints.ResolveGuid(iss.Viewpoint) as SavedViewpoint)?.CreateCopy() as SavedViewpoint;
                    if (originalView != null) originalView.Guid = iss.Viewpoint;
                    // Saving with the existing Guid replaces the stored viewpoint in place instead
                    // of adding a new one.
                    Guid vpGUid = SaveIssueViewpoint(iss.Title, iss.Viewpoint);
                    savedViewpointGuid = vpGUid;

                    string clashHandle = ClashManager.getCamera(iss.Location_String);
                    using (var snapshot = ClashViewService.GenerateSnapshot(Autodesk.Navisworks.Api.Application.MainDocument.ActiveView, null, null))
                    {
                        string description = Support_Classes.ViewpointService.IssueDescription(iss.ClashGuid, iss.TestGuid, vpGUid);
                        // Rebuild each linked document's viewer state from the current view.
                        object linkedDocsAll = Issue_Classes.PushpinJson.UpdateViewerStates(iss.LinkedDocuments, (document, seed) =>
                        {
                            // Each seed is wrapped in a details/viewerState object so the lineage
                            // reader can parse it. When no lineage is found, the document value is
                            // used instead.
                            var seedDetails = new Newtonsoft.Json.Linq.JObject
                            {
                                ["details"] = new Newtonsoft.Json.Linq.JObject { ["viewerState"] = new Newtonsoft.Json.Linq.JObject { ["seedURN"] = seed } }
                            };
                            string lineage = Issue_Classes.PushpinJson.ReadFirstViewerSeedLineage(new Newtonsoft.Json.Linq.JArray(seedDetails))
                                ?? document;
                            return ClashViewService.BuildCurrentViewerState(null, lineage,
                                Support_Classes.ProjectPinTransform.Get(Properties.Settings.Default.IssuePinTransforms, projectId), seed, null);
                        });
                        bool updated = await issueService.UpdateIssueAsyncMembs(
                            accountId: accountId,
                            projectId: projectId,
                            userID: null,
                            issueId: issues.Key,
                            status: issues.Value.Status,
                            name: issues.Value.Title,
                            location: clashHandle,
                            snapshot: null,
                            watchers: issues.Value.Watchers,
                            linkedDocuments: linkedDocsAll,
                            description: description,
                            exactStatus: false);
                        RequireIssueGeneration(generation);
                        if (!updated) throw new InvalidOperationException("The ACC issue no longer exists.");
                        // Only an acknowledged remote update replaces the stored viewpoint/location pair.
                        acknowledged = true;
                        iss.Viewpoint = vpGUid;
                        iss.Location_String = clashHandle;
                        issueDict[issues.Key] = iss;
                        if (linkedDocsAll is Newtonsoft.Json.Linq.JToken acknowledgedDocuments)
                            iss.LinkedDocuments = acknowledgedDocuments;
                        Toast.Show(RootGrid, "Issue updated. Uploading screenshot...");
                        string issueKey = issues.Key;
                        string issueGuid = issue.Guid;
                        Task uploadTask = Issue_Classes.AccAttachmentHelper.QueueSnapshotAttach(
                            ClashManager.accessToken, accountId, projectId, issueKey, "Snapshot", snapshot);
                        // The upload runs after this method has returned. Its continuation
                        // refreshes the gallery only if the issue is still shown, and only toasts
                        // on failure.
                        uploadTask.ContinueWith(_t => Dispatcher.BeginInvoke(new Action(async () =>
                        {
                            try
                            {
                                if (_disposed) return;
                                if (_t.IsFaulted) { _ = _t.Exception; Toast.Show(RootGrid, "Screenshot upload failed. Retry from the issue if needed."); return; }
                                _imageCache.Remove(issueGuid);
                                if (_detailsToken == issueGuid) await LoadScreenshots(issueGuid, issueKey);
                            }
                            catch (Exception ex) { ClashManager.LogError(ex); }
                        })));
                    }
                }
                catch (Exception ex)
                {
                    // Restore the previous viewpoint when ACC did not acknowledge the update.
                    if (!acknowledged && originalView != null && savedViewpointGuid != Guid.Empty
                        && ReferenceEquals(existingDoc, Autodesk.Navisworks.Api.Application.MainDocument))
                    {
                        // Restores only when ACC sent no acknowledgement, a copy exists, a
                        // viewpoint was saved and the document is still the same. The copy
                        // replaces the saved viewpoint at its index in its folder, inside a
                        // transaction.
                        try
                        {
                            DocumentSavedViewpoints savedViewpoints = existingDoc.SavedViewpoints;
                            var replaced = savedViewpoints.ResolveGuid(savedViewpointGuid) as SavedViewpoint;
                            if (replaced != null)
                            {
                                using (var ignoreMarkupLoss = new Support_Classes.ViewpointMarkupScope())
                                using (Transaction transaction = existingDoc.BeginTransaction("Restore issue viewpoint after failed update"))
                                {
                                    savedViewpoints.ReplaceWithCopy(
                                        replaced.Parent, replaced.Parent.Children.IndexOf(replaced), originalView);
                                    transaction.Commit();
                                }
                            }
                        }
                        catch (Exception discard) { ClashManager.LogError(discard); }
                    }
                    ClashManager.LogError(ex);
                    Toast.Show(RootGrid, "Could not update the viewpoint: " + ex.Message);
                    Console.WriteLine(ex.ToString());
                }
            }
            finally
            {
                originalView?.Dispose();
                if (gateHeld) _fieldWriteGate.Release();
                if (pickedButton != null) { pickedButton.Content = pickedButtonContent; pickedButton.IsEnabled = true; }
            }
        }

        /// <summary>
        /// Search updates on every key press, and the text is lower-cased here once so IssueFilter
        /// only lowers the rows.
        /// </summary>
        private void txtSearchBox_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                _searchText = (txtSearchBox.Text ?? "").ToLower();
                _issuesView?.Refresh();
                UpdateIssueCount();
            }
            catch (Exception ex) { Console.WriteLine(ex.Message); ClashManager.LogError(ex); }
        }

        /// <summary>
        /// Clears every rule, saves, resets the checkboxes and refilters.
        /// </summary>
        private void btn_ClearFilters_Click(object sender, RoutedEventArgs e)
        {
            try { _filters.Clear(); SaveFilters(); RestoreFilterSelections(); ApplyFilters(); }
            catch (Exception ex) { ClashManager.LogError(ex); Console.WriteLine(ex.ToString()); }
        }

        // ---------------------------------------------------------------
        // 10. SYNC ISSUES → CLASHES
        // Reads the current ACC issues and applies their changes to the linked clash results.
        // ---------------------------------------------------------------
        private async void btn_SyncToClashes_Click(object sender, RoutedEventArgs e)
        {
            // The button is disabled for the run and re-enabled afterwards only when a service
            // exists.
            if (!btn_SyncToClashes.IsEnabled) return;
            btn_SyncToClashes.IsEnabled = false;
            try
            {
                using (var progress = new ProgressScope("Sync issue changes", "Reading ACC issues", true))
                {
                int generation = _modelGeneration;
                if (issueService == null) await ACCAuth();
                RequireIssueGeneration(generation);
                if (issueService == null) throw new InvalidOperationException("Connect to ACC first.");
                progress.ThrowIfCancellationRequested();

                // The issues are read again instead of being taken from issueDict, and a failed
                // read stops the sync before any clash is changed. Updates already completed
                // before a cancellation are kept.
                var map = await issueService.GetIssuesInfoAync(projectId);
                RequireIssueGeneration(generation);
                if (!issueService.LastIssueReadSucceeded) throw new InvalidOperationException("Could not read ACC issues.");
                var clash = Autodesk.Navisworks.Api.Application.MainDocument.GetClash();
                DocumentClashTests tclash = clash.TestsData;
                progress.ThrowIfCancellationRequested();
                await Issue_Classes.AccSyncService.PullIssuesToClashesAsync(map, membsbyValue, issueService);
                Toast.Show(RootGrid, "Issue changes synced to clashes");
                }
            }
            catch (OperationCanceledException)
            {
                Toast.Show(RootGrid, "Sync stopped. Completed clash updates are kept.");
            }
            catch (Exception ex) { ClashManager.LogError(ex); Console.WriteLine(ex.ToString()); Toast.Show(RootGrid, "Sync failed. See log for details."); }
            finally { btn_SyncToClashes.IsEnabled = issueService != null; }
        }

        /// <summary>
        /// Authenticates and then, unless the model changed or the pane was disposed in the
        /// meantime, copies the project and account ids and creates a service. The service is null
        /// when there is no token or no project.
        /// </summary>
        private async Task ACCAuth()
        {
            int generation = _modelGeneration;
            await Issue_Classes.AccSyncService.AuthenticateAsync();
            if (_disposed || generation != _modelGeneration) return;
            projectId = ClashManager.projectId;
            accountId = ClashManager.accountId;
            issueService = string.IsNullOrEmpty(ClashManager.accessToken) || string.IsNullOrEmpty(projectId)
                ? null : new Issue_Classes.IssueService(ClashManager.accessToken);
        }
        /// <summary>
        /// Pushes clash data to issues. The clash Guids of the selected linked issues are offered
        /// as a scope in the settings dialog, and after the push the list reloads so the new Clash
        /// and Assignee values show.
        /// </summary>
        private async void btn_SyncToIssues_Click(object sender, RoutedEventArgs e)
        {
            if (_linkedIssueSyncRunning) return;
            _linkedIssueSyncRunning = true;
            var button = sender as Button;
            if (button != null) button.IsEnabled = false;
            try
            {
                if (issueService == null) await ACCAuth();
                var selectedIds = new HashSet<Guid>(IssuesListBox.SelectedItems.OfType<IssueValue>()
                    .Select(row => issueDict.TryGetValue(row.Guid, out var value) ? value.ClashGuid : Guid.Empty)
                    .Where(id => id != Guid.Empty));
                var tests = Issue_Classes.AccSyncService.LinkedTestChoices();
                var options = new SyncIssuesSettings(tests, selectedIds.Count, true) { Owner = Window.GetWindow(this) };
                if (!(options.ShowDialog() ?? false) || !options.SyncRequested) return;
                await Issue_Classes.AccSyncService.PushClashesToIssuesAsync(membs, options.Options, selectedIds);
                readIssues(); // refresh Clash column and the Assignee values just pushed
            }
            catch (OperationCanceledException) { Toast.Show(RootGrid, "Sync stopped. Completed updates are kept."); }
            catch (Exception ex) { ClashManager.LogError(ex); Toast.Show(RootGrid, ex.Message); Console.WriteLine(ex.ToString()); }
            finally { _linkedIssueSyncRunning = false; if (button != null) button.IsEnabled = true; }
        }

        /// <summary>
        /// Commits on focus loss, then clears the captured targets and draft unless a new focus
        /// captured new ones during the await.
        /// </summary>
        private async void tb_title_LostFocus(object sender, RoutedEventArgs e)
        {
            var targets = _titleTargets; await CommitTitleAsync();
            if (ReferenceEquals(targets, _titleTargets)) { _titleTargets = null; _titleDraft = null; }
        }

        /// <summary>
        /// Only one help window can be open at a time; its Closed handler resets the field.
        /// </summary>
        private void btn_Help_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (alg == null)
                {
                    alg = new ACCHelp();
                    alg.Closed += delegate { alg = null; };
                    alg.ShowDialog();
                }
            }
            catch (Exception ex) { ClashManager.LogError(ex); }
        }

        /// <summary>
        /// Saves the clash-view setting. Turning it on shows the selected issue's clash pair.
        /// Turning it off unhides inverted items, resets colours and display caches, and hides
        /// elements again.
        /// </summary>
        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                bool enabled = cb_ClashView.IsChecked == true;
                Properties.Settings.Default.Issue_ClashView = enabled;
                Properties.Settings.Default.Save();
                if (enabled)
                {
                    ApplySelectedIssueClashDisplay();
                    return;
                }
                if (ClashManager.mInverted.Count > 0)
                    Autodesk.Navisworks.Api.Application.MainDocument.Models.SetHidden(ClashManager.mInverted, false);
                Autodesk.Navisworks.Api.Application.MainDocument.Models.ResetAllTemporaryMaterials();
                ClashViewService.ClearDisplayCache();
                ClashManager.RefreshInverted = true;
                ClashViewService.hideElements();
                RequestPinRedraw();
            }
            catch (Exception ex) { ClashManager.LogError(ex); }
        }

        // Commit only when the drop-down closes on a selected value.
        private async void cb_level_DropDownClosed(object sender, EventArgs e)
        {
            // The level is committed only when the drop-down closes on a selected string, not
            // while the user browses the list.
            if (!(cb_level.SelectedItem is string value)) return;
            await CommitFieldAsync("level", value);
        }

        /// <summary>
        /// The same rule applies to the zone: the write happens only after a real selection.
        /// </summary>
        private async void cb_zone_DropDownClosed(object sender, EventArgs e)
        {
            if (!(cb_zone.SelectedItem is string value)) return;
            await CommitFieldAsync("zone", value);
        }

        /// <summary>
        /// Checked watcher names become user ids through membs, and names without an id are left
        /// out. The result replaces the watcher list of every selected issue, each written to ACC
        /// in turn.
        /// </summary>
        async void cb_watchers_SelectionChanged(object sender, EventArgs e)
        {
            try
            {
                if (IssuesListBox.SelectedItems.Count >= 1)
                {
                    List<string> selectedIds = new List<string>();
                    foreach (SelectableValue_CM item in cb_watchers.Items)
                        if (item.IsSelected && membs.ContainsKey(item.Name)) selectedIds.Add(membs[item.Name]);
                    foreach (IssueValue selected in IssuesListBox.SelectedItems)
                    {
                        var issues = issueDict.TryGetValue(selected.Guid, out IssueValue issueValue) ? new KeyValuePair<string, IssueValue>(selected.Guid, issueValue) : default;
                        if (issueService == null) await ACCAuth();
                        IssueValue updated = issues.Value;
                        updated.Watchers = selectedIds;
                        issueDict[issues.Key] = updated;
                        await issueService.UpdateIssueAsyncMembs(accountId: accountId, projectId: projectId, userID: null, issueId: issues.Key, status: null, snapshot: null, watchers: selectedIds, exactStatus: false);
                    }
                }
                cb_watchers.Refresh();
                _issuesView.Refresh();
                UpdateIssueCount();
            }
            catch (Exception ex) { ClashManager.LogError(ex); Console.WriteLine(ex.ToString()); }
        }

        /// <summary>
        /// Comment row for the comments list. CreatedAt is display text, so it is never parsed as a
        /// date.
        /// </summary>
        public class CommentItem
        {
            public string Body { get; set; }
            public string CreatedBy { get; set; }
            public string CreatedAt { get; set; }
        }

        /// <summary>
        /// Gallery entry. A PDF entry has no thumbnail, and the two visibility properties are
        /// always opposites, so the template shows either the image face or the PDF face.
        /// </summary>
        public class IssueImage
        {
            public string Title { get; set; }
            public BitmapImage Thumb { get; set; }
            public string FullUrl { get; set; }
            public string Urn { get; set; }
            public bool IsPdf { get; set; }
            public Visibility ImageVisibility => IsPdf ? Visibility.Collapsed : Visibility.Visible;
            public Visibility PdfVisibility => IsPdf ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
