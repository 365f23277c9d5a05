/*
 * View models for a desktop MVVM tool that previews planned views and sheets, edits layout
 * settings and hosts the workflow pages. Preview items wrap plan objects for display, and sheet
 * rows write user edits straight back into the plan. MainViewModel builds every page around one
 * BusyState, one UserSettings instance and one ProjectContext, so a change made on any page lands
 * in the same objects. ProjectContext caches the scanned project and raises SnapshotChanged, which
 * MainViewModel uses to update the title and switch the Settings page's units. AutoSaveInputs has
 * each page copy its inputs into the shared settings in memory, then writes them to disk in one
 * save.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using SELTELOR.ViewSheetManager.Core.Logging;
using SELTELOR.ViewSheetManager.Core.Models;
using SELTELOR.ViewSheetManager.Core.Mvvm;
using SELTELOR.ViewSheetManager.Core.Planning;
using SELTELOR.ViewSheetManager.Core.Services;
using SELTELOR.ViewSheetManager.Core.Settings;
using SELTELOR.ViewSheetManager.Core.Text;

namespace SELTELOR.ViewSheetManager.Core.ViewModels
{
    /// <summary>
    /// A display row for one plan issue; a subject prefixes the message, so subject "Level 1 Plan"
    /// and message "Name exists" give "Level 1 Plan: Name exists", while a null or empty subject
    /// leaves the message alone.
    /// </summary>
    public sealed class IssueItem
    {
        public IssueItem(PlanIssue issue, string subject)
        {
            Severity = issue.Severity;
            Message = string.IsNullOrEmpty(subject) ? issue.Message : subject + ": " + issue.Message;
        }

        public IssueSeverity Severity { get; }
        public string Message { get; }
        /// <summary>
        /// Error and Warning each get their own mark; any other severity falls through to the
        /// information mark.
        /// </summary>
        public string Symbol => Severity == IssueSeverity.Error ? "✖" : Severity == IssueSeverity.Warning ? "⚠" : "ℹ";
    }

    /// <summary>
    /// Copies the planned view's values once, at construction, so later changes to the plan are not
    /// reflected here; the scale label is formatted for metric or imperial according to the flag.
    /// </summary>
    public sealed class ViewPreviewItem
    {
        public ViewPreviewItem(PlannedView view, bool metric)
        {
            Name = view.Name;
            Kind = view.KindLabel;
            Scale = ScaleCatalog.Label(view.Scale, metric);
            Action = view.Action;
        }

        public string Name { get; }
        public string Kind { get; }
        public string Scale { get; }
        public PlannedAction Action { get; }
        public string Symbol => Action == PlannedAction.Skip ? "–" : "✓";
        /// <summary>
        /// Skip gives "skipped" and Replace gives "replaces existing"; every other action gives an
        /// empty string, so only those two show any text.
        /// </summary>
        public string ActionText => Action == PlannedAction.Skip ? "skipped" : Action == PlannedAction.Replace ? "replaces existing" : "";
    }

    /// <summary>A planned sheet, including the number and name the user may edit before approving.</summary>
    public sealed class SheetPreviewItem : ObservableObject
    {
        /// <summary>
        /// The plan's own sheet object, edited in place: the setters below write into it, so the
        /// plan that gets approved carries the user's edits.
        /// </summary>
        private readonly PlannedSheet _sheet;
        /// <summary>
        /// Supplied by the owner and run after every real edit to Number or Name.
        /// </summary>
        private readonly System.Action _onEdited;

        public SheetPreviewItem(PlannedSheet sheet, System.Action onEdited)
        {
            _sheet = sheet;
            _onEdited = onEdited;
        }

        /// <summary>The number this sheet will get.</summary>
        public string Number
        {
            get => _sheet.Number;
            set
            {
                // Skipping an unchanged value keeps a binding that pushes the same text back from
                // firing the edit callback.
                if (_sheet.Number == value) return;
                _sheet.Number = value;
                // A typed number replaces any automatic adjustment, so the "number adjusted"
                // notices are dropped; all other issues stay until the owner re-plans and
                // refreshes.
                _sheet.Issues.RemoveAll(i => i.Code == IssueCode.SheetNumberAdjusted);
                OnPropertyChanged(nameof(Number));
                // Runs after the plan is updated and the change is raised, so the handler sees the
                // new number.
                _onEdited();
            }
        }

        public string Name
        {
            get => _sheet.Name;
            set
            {
                if (_sheet.Name == value) return;
                _sheet.Name = value;
                OnPropertyChanged(nameof(Name));
                _onEdited();
            }
        }

        /// <summary>
        /// Only sheets in a group of more than one show their position, e.g. Index 2 and Count 3
        /// give "sheet 2 of 3"; a single sheet gives an empty string.
        /// </summary>
        public string SheetOf => _sheet.Count > 1 ? $"sheet {_sheet.Index} of {_sheet.Count}" : "";
        public int ViewCount => _sheet.Placements.Count;
        public bool IsSkipped => _sheet.Action == PlannedAction.Skip;

        /// <summary>
        /// One line per issue, in the plan's order; an empty list gives an empty string.
        /// </summary>
        public string IssueText => string.Join(System.Environment.NewLine, _sheet.Issues.Select(i => i.Message));
        public bool HasIssue => _sheet.Issues.Count > 0;

        /// <summary>Re-reads the underlying plan.</summary>
        public void Refresh()
        {
            // Raises every property the plan can change from outside; SheetOf and ViewCount are
            // not raised here, so bindings keep their first values.
            OnPropertyChanged(nameof(Number));
            OnPropertyChanged(nameof(Name));
            OnPropertyChanged(nameof(IsSkipped));
            OnPropertyChanged(nameof(IssueText));
            OnPropertyChanged(nameof(HasIssue));
        }
    }

    /// <summary>
    /// Groups the views, sheets and issues planned for one value, for display as one block.
    /// </summary>
    public sealed class ValuePreviewItem : ObservableObject
    {
        private readonly ValuePlan _plan;
        private readonly bool _metric;

        public ValuePreviewItem(ValuePlan plan, bool metric, System.Action onSheetEdited)
        {
            _plan = plan;
            _metric = metric;
            // Views are copied once, but the sheet rows wrap the plan's own sheet objects, and
            // every sheet gets the same edit callback.
            Views = plan.Views.Select(v => new ViewPreviewItem(v, metric)).ToList();
            Sheets = plan.Sheets.Select(s => new SheetPreviewItem(s, onSheetEdited)).ToList();
            Issues = new ObservableCollection<IssueItem>();
            // Filled at construction so the list is complete before it is first shown.
            RefreshIssues();
        }

        public string Value => _plan.Value;
        public bool IsSkipped => _plan.IsSkipped;
        /// <summary>
        /// Value may be null; Header falls back to an empty string for display.
        /// </summary>
        public string Header => _plan.Value ?? "";
        public string Subheader
        {
            get
            {
                // e.g. LevelName "Level 2" from Geometry with 14 elements gives "Level: Level 2
                // (from elevation)    Elements: 14"; a null name shows "level undetermined".
                var level = _plan.LevelName ?? "level undetermined";
                if (_plan.LevelSource == LevelSource.Geometry) level += " (from elevation)";
                return $"Level: {level}    Elements: {_plan.ElementCount}";
            }
        }

        public System.Collections.Generic.IReadOnlyList<ViewPreviewItem> Views { get; }
        public System.Collections.Generic.IReadOnlyList<SheetPreviewItem> Sheets { get; }
        public ObservableCollection<IssueItem> Issues { get; }
        public bool HasSheets => Sheets.Count > 0;

        public void RefreshIssues()
        {
            // Rebuilds the list from the plan: value-level issues first with no subject, then each
            // view's issues prefixed with the view name. Sheet issues are not added here; each
            // sheet row refreshes its own issue text instead.
            Issues.Clear();
            foreach (var issue in _plan.Issues) Issues.Add(new IssueItem(issue, null));
            foreach (var view in _plan.Views)
            foreach (var issue in view.Issues) Issues.Add(new IssueItem(issue, view.Name));
            foreach (var sheet in Sheets) sheet.Refresh();
            // Re-planning can change whether the value is skipped, so the flag is raised along
            // with the issue list.
            OnPropertyChanged(nameof(IsSkipped));
        }
    }

    /// <summary>The current project, scanned once when the session starts and shared by every tab.</summary>
    public sealed class ProjectContext : ObservableObject
    {
        private readonly IProjectGateway _gateway;
        private ProjectSnapshot _snapshot;

        public ProjectContext(IProjectGateway gateway)
        {
            _gateway = gateway;
        }

        public IProjectGateway Gateway => _gateway;
        /// <summary>
        /// Raises the derived properties before SnapshotChanged, so event handlers read the new
        /// IsMetric and DocumentKey.
        /// </summary>
        public ProjectSnapshot Snapshot { get => _snapshot; private set { _snapshot = value; OnPropertyChanged(nameof(Snapshot)); OnPropertyChanged(nameof(IsMetric)); OnPropertyChanged(nameof(DocumentKey)); SnapshotChanged?.Invoke(this, System.EventArgs.Empty); } }
        /// <summary>
        /// Before the first scan, IsMetric is false and DocumentKey is null.
        /// </summary>
        public bool IsMetric => _snapshot?.IsMetric ?? false;
        public string DocumentKey => _snapshot?.DocumentKey;

        public event System.EventHandler SnapshotChanged;

        public async Task<ProjectSnapshot> RefreshAsync()
        {
            // Always reloads through the gateway, even when a snapshot is cached; if the load
            // throws, the assignment below never runs and the old snapshot stays.
            var snapshot = await _gateway.LoadProjectAsync();
            Snapshot = snapshot;
            return snapshot;
        }

        /// <summary>Returns the cached snapshot, loading it first if this is the first request.</summary>
        public async Task<ProjectSnapshot> EnsureAsync()
        {
            // Only a null cache triggers a load; if the gateway returns null, the cache stays null
            // and the next call loads again.
            return _snapshot ?? await RefreshAsync();
        }
    }

    /// <summary>
    /// Edits the six layout lengths as text in the project's units and writes them into the shared
    /// UserSettings.Layout. There are two paths: TryApplyEdits is all-or-nothing and reports the
    /// first bad field, while AutoSave keeps the old value for each bad field on its own.
    /// </summary>
    public sealed class SettingsViewModel : PageViewModel
    {
        private readonly ISettingsRepository _repository;
        private readonly UserSettings _settings;
        private bool _isMetric;
        /// <summary>
        /// These hold the user's raw text; the layout itself changes only through TryApplyEdits,
        /// AutoSave or Reset.
        /// </summary>
        private string _marginLeft;
        private string _marginRight;
        private string _marginTop;
        private string _marginBottom;
        private string _spacing;
        private string _titleAllowance;
        private string _validationMessage;

        /// <summary>
        /// Offers every OverflowStrategy value, in the order Enum.GetValues returns them.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<OverflowStrategy> OverflowOptions { get; } =
            (OverflowStrategy[])System.Enum.GetValues(typeof(OverflowStrategy));

        public SettingsViewModel(BusyState busy, IDialogService dialogs, ISettingsRepository repository, UserSettings settings, LicenseStatus license) : base("Settings", busy, dialogs)
        {
            _repository = repository;
            _settings = settings;

            // A null license shows "Unknown" and is not treated as a development license.
            LicenseText = license == null ? "Unknown" : license.Message;
            IsDevelopmentLicense = license?.State == LicenseState.DevelopmentBypass;

            SaveCommand = new RelayCommand(Save);
            ResetCommand = new RelayCommand(Reset);
            OpenLogFolderCommand = new RelayCommand(() => Dialogs.OpenFolder(Log.Directory));
            OpenSettingsFolderCommand = new RelayCommand(() => Dialogs.OpenFolder(System.IO.Path.GetDirectoryName(_repository.FilePath)));

            // _isMetric is still false here, so the fields start in inches until SetUnits is
            // called.
            LoadFromSettings();
        }

        public RelayCommand SaveCommand { get; }
        public RelayCommand ResetCommand { get; }
        public RelayCommand OpenLogFolderCommand { get; }
        public RelayCommand OpenSettingsFolderCommand { get; }

        public string LicenseText { get; }
        public bool IsDevelopmentLicense { get; }
        public string LogFolder => Log.Directory;
        public string SettingsFile => _repository.FilePath;

        public OverflowStrategy Overflow
        {
            get => _settings.Layout.Overflow;
            // Written straight into the layout with no text parsing, unlike the length fields.
            set { _settings.Layout.Overflow = value; OnPropertyChanged(nameof(Overflow)); }
        }

        public string PaperUnitHint => _isMetric ? "mm" : "inches";

        public string MarginLeft { get => _marginLeft; set => SetProperty(ref _marginLeft, value); }
        public string MarginRight { get => _marginRight; set => SetProperty(ref _marginRight, value); }
        public string MarginTop { get => _marginTop; set => SetProperty(ref _marginTop, value); }
        public string MarginBottom { get => _marginBottom; set => SetProperty(ref _marginBottom, value); }
        public string Spacing { get => _spacing; set => SetProperty(ref _spacing, value); }
        public string TitleAllowance { get => _titleAllowance; set => SetProperty(ref _titleAllowance, value); }
        public string ValidationMessage { get => _validationMessage; private set => SetProperty(ref _validationMessage, value); }

        public void SetUnits(bool metric)
        {
            // Reparsing in both directions keeps the numbers meaningful when a project switches units.
            TryApplyEdits(out _);
            _isMetric = metric;
            OnPropertyChanged(nameof(PaperUnitHint));
            LoadFromSettings();
        }

        /// <summary>
        /// Overwrites all six text fields from the layout, dropping any unsaved text, and raises
        /// Overflow in case it was set directly in the layout.
        /// </summary>
        private void LoadFromSettings()
        {
            var layout = _settings.Layout;
            MarginLeft = LengthText.FormatPaper(layout.MarginLeft, _isMetric);
            MarginRight = LengthText.FormatPaper(layout.MarginRight, _isMetric);
            MarginTop = LengthText.FormatPaper(layout.MarginTop, _isMetric);
            MarginBottom = LengthText.FormatPaper(layout.MarginBottom, _isMetric);
            Spacing = LengthText.FormatPaper(layout.Spacing, _isMetric);
            TitleAllowance = LengthText.FormatPaper(layout.TitleAllowance, _isMetric);
            OnPropertyChanged(nameof(Overflow));
        }

        /// <summary>Validates all fields. The first failure is returned; nothing is written unless all of them pass.</summary>
        public bool TryApplyEdits(out string error)
        {
            // The labels double as dictionary keys, so they must match the lookups below exactly.
            var values = new System.Collections.Generic.Dictionary<string, double>();
            var fields = new[]
            {
                ("Left margin", MarginLeft), ("Right margin", MarginRight), ("Top margin", MarginTop),
                ("Bottom margin", MarginBottom), ("Spacing", Spacing), ("Title allowance", TitleAllowance)
            };
            foreach (var (label, text) in fields)
            {
                // Fields are checked in a fixed order; e.g. a Right margin of "abc" stops here
                // with 'Right margin: "abc" is not a valid length.', and even the Left margin
                // parsed before it is not written.
                if (!LengthText.TryParsePaper(text, _isMetric, out var value) || value < 0)
                {
                    error = label + ": \"" + text + "\" is not a valid length.";
                    ValidationMessage = error;
                    return false;
                }
                values[label] = value;
            }

            var layout = _settings.Layout;
            layout.MarginLeft = values["Left margin"];
            layout.MarginRight = values["Right margin"];
            layout.MarginTop = values["Top margin"];
            layout.MarginBottom = values["Bottom margin"];
            layout.Spacing = values["Spacing"];
            layout.TitleAllowance = values["Title allowance"];
            error = null;
            // A successful apply clears any earlier message.
            ValidationMessage = null;
            return true;
        }

        private void Save()
        {
            // A failed check shows the error and writes nothing to memory or disk.
            if (!TryApplyEdits(out var error))
            {
                Dialogs.ShowError("Settings", error);
                return;
            }
            try
            {
                // The layout in memory already holds the new values, even if this write throws.
                _repository.Save(_settings);
                ValidationMessage = "Saved.";
                Log.Info("Settings saved.");
            }
            catch (System.Exception ex)
            {
                Log.Error("Saving settings failed.", ex);
                Dialogs.ShowError("Settings", "Settings could not be saved: " + ex.Message);
            }
        }

        private void Reset()
        {
            // Resets only the layout: six lengths and Overflow, taken from a fresh LayoutOptions;
            // other settings are untouched.
            var defaults = new LayoutOptions();
            _settings.Layout.MarginLeft = defaults.MarginLeft;
            _settings.Layout.MarginRight = defaults.MarginRight;
            _settings.Layout.MarginTop = defaults.MarginTop;
            _settings.Layout.MarginBottom = defaults.MarginBottom;
            _settings.Layout.Spacing = defaults.Spacing;
            _settings.Layout.TitleAllowance = defaults.TitleAllowance;
            _settings.Layout.Overflow = defaults.Overflow;
            // This must come before AutoSave, which parses the text fields; otherwise the old text
            // would be parsed back over the defaults.
            LoadFromSettings();
            try
            {
                AutoSave(true);   // Reset restores defaults and saves immediately — it never asks
                ValidationMessage = "Defaults restored and saved.";
            }
            catch (System.Exception ex)
            {
                Log.Error("Saving settings failed.", ex);
                Dialogs.ShowError("Settings", "Settings could not be saved: " + ex.Message);
            }
        }

        /// <summary>Silently stores valid layout edits — it never blocks on a bad field.</summary>
        public void AutoSave(bool persist = true)
        {
            var layout = _settings.Layout;
            // Each field stands on its own: e.g. an empty Top margin keeps the old top value while
            // a valid Left margin is stored. The text fields are not reformatted, so invalid text
            // stays on screen.
            layout.MarginLeft = ValidLength(MarginLeft, layout.MarginLeft);
            layout.MarginRight = ValidLength(MarginRight, layout.MarginRight);
            layout.MarginTop = ValidLength(MarginTop, layout.MarginTop);
            layout.MarginBottom = ValidLength(MarginBottom, layout.MarginBottom);
            layout.Spacing = ValidLength(Spacing, layout.Spacing);
            layout.TitleAllowance = ValidLength(TitleAllowance, layout.TitleAllowance);
            // With persist false, only memory is updated; MainViewModel.AutoSaveInputs uses this
            // and then saves once itself.
            if (persist) _repository.Save(_settings);
        }

        private double ValidLength(string text, double previous)
        {
            // Accepts only a parsed value that is non-negative and finite; NaN fails the
            // comparison with zero and is rejected too, and the previous value is kept.
            return LengthText.TryParsePaper(text, _isMetric, out var value) && value >= 0 && !double.IsInfinity(value) ? value : previous;
        }
    }

    /// <summary>Cooperative progress reporting, visible to every page.</summary>
    public sealed class BusyState : ObservableObject
    {
        /// <summary>
        /// Counts the open scopes; the UI is busy while this count is above zero.
        /// </summary>
        private int _depth;
        private string _message;

        public bool IsBusy => _depth > 0;
        public string Message { get => _message; private set => SetProperty(ref _message, value); }

        /// <summary>Marks the UI busy until the returned scope is disposed. Calls may nest.</summary>
        public System.IDisposable Begin(string message)
        {
            _depth++;
            // The latest Begin wins and its message is not restored when an inner scope ends:
            // after Begin("Scanning") then Begin("Saving"), ending the inner scope leaves the UI
            // busy with "Saving"; ending the outer one clears it.
            Message = message;
            OnPropertyChanged(nameof(IsBusy));
            return new Scope(this);
        }

        private void End()
        {
            // Clamped so the count never drops below zero.
            _depth = System.Math.Max(0, _depth - 1);
            if (_depth == 0) Message = null;
            OnPropertyChanged(nameof(IsBusy));
        }

        private sealed class Scope : System.IDisposable
        {
            private BusyState _owner;
            public Scope(BusyState owner) { _owner = owner; }
            /// <summary>
            /// Clearing the owner makes a second Dispose do nothing, so a scope can never lower the
            /// count twice.
            /// </summary>
            public void Dispose() { _owner?.End(); _owner = null; }
        }
    }

    public abstract class PageViewModel : ObservableObject
    {
        protected PageViewModel(string title, BusyState busy, IDialogService dialogs)
        {
            Title = title;
            Busy = busy;
            Dialogs = dialogs;
        }

        public string Title { get; }
        public BusyState Busy { get; }
        /// <summary>
        /// Can be null (DualModePageViewModel passes null for both this and Busy); RunAsync needs a
        /// non-null Busy.
        /// </summary>
        protected IDialogService Dialogs { get; }

        /// <summary>Called when the tab becomes visible — scan the project here.</summary>
        public virtual Task OnActivatedAsync() => Task.CompletedTask;

        /// <summary>
        /// Runs the action inside a busy scope. On an exception it logs the error with the page
        /// title and shows it, then returns false instead of rethrowing, so callers check the
        /// result. The using block ends the scope on both paths.
        /// </summary>
        protected async Task<bool> RunAsync(string busyMessage, System.Func<Task> action)
        {
            using (Busy.Begin(busyMessage))
            {
                try
                {
                    await action();
                    return true;
                }
                catch (System.Exception ex)
                {
                    Log.Error(Title + ": " + busyMessage + " failed.", ex);
                    Dialogs?.ShowError("EZ View & Sheet Manager", ex.Message);
                    return false;
                }
            }
        }
    }

    public sealed class NavigationItem
    {
        public NavigationItem(string title, string glyph, PageViewModel page)
        {
            Title = title;
            Glyph = glyph;
            Page = page;
        }

        public string Title { get; }
        public string Glyph { get; }
        public PageViewModel Page { get; }
    }

    /// <summary>Hosts the Create and Manage pages of one workflow behind a two-button toggle.</summary>
    public sealed class DualModePageViewModel : PageViewModel
    {
        /// <summary>
        /// Starts false, so the Create page shows first.
        /// </summary>
        private bool _isManageMode;

        /// <summary>
        /// Passes null busy state and dialogs; the two child pages carry their own.
        /// </summary>
        public DualModePageViewModel(string title, BulkCreatorViewModel creator, TableManagerViewModel manager, string createLabel, string manageLabel) : base(title, null, null)
        {
            Creator = creator;
            Manager = manager;
            CreateLabel = createLabel;
            ManageLabel = manageLabel;
            ShowCreateCommand = new RelayCommand(() => IsManageMode = false);
            ShowManageCommand = new RelayCommand(() => IsManageMode = true);
        }

        public BulkCreatorViewModel Creator { get; }
        public TableManagerViewModel Manager { get; }
        public string CreateLabel { get; }
        public string ManageLabel { get; }
        public RelayCommand ShowCreateCommand { get; }
        public RelayCommand ShowManageCommand { get; }

        public bool IsManageMode
        {
            get => _isManageMode;
            set
            {
                // SetProperty returns false for an unchanged value, so pressing the button for the
                // mode already shown does not activate the page again.
                if (!SetProperty(ref _isManageMode, value)) return;
                OnPropertyChanged(nameof(IsCreateMode));
                OnPropertyChanged(nameof(ActivePage));
                // Started without awaiting; ActivateSafe catches and logs every exception, so none
                // goes unobserved.
                _ = ActivateSafe();
            }
        }

        public bool IsCreateMode => !_isManageMode;
        public PageViewModel ActivePage => _isManageMode ? (PageViewModel)Manager : Creator;

        /// <summary>
        /// Activating the tab activates whichever mode is currently showing.
        /// </summary>
        public override Task OnActivatedAsync() => ActivePage.OnActivatedAsync();

        private async Task ActivateSafe()
        {
            try { await ActivePage.OnActivatedAsync(); }
            catch (System.Exception ex) { Log.Error(Title + ": switching mode failed.", ex); }
        }
    }

    /// <summary>
    /// Builds every page, wires them to the shared services and settings, and drives tab navigation
    /// and saving of inputs.
    /// </summary>
    public sealed class MainViewModel : ObservableObject
    {
        private NavigationItem _selected;
        private readonly UserSettings _settings;
        private readonly ISettingsRepository _settingsRepository;
        private string _projectTitle = "No project scanned";

        public MainViewModel(IProjectGateway project, IDocumentationGateway documentation, ISheetGateway sheets, IViewGateway views, IViewportGateway viewports, IDialogService dialogs, ISettingsRepository settingsRepository, LicenseStatus license)
        {
            Busy = new BusyState();
            // Loaded once; this same instance goes to every page, so AutoSaveInputs can save
            // everything with a single write.
            var settings = settingsRepository.Load();
            _settings = settings;
            _settingsRepository = settingsRepository;
            Context = new ProjectContext(project);

            Settings = new SettingsViewModel(Busy, dialogs, settingsRepository, settings, license);
            ParameterCreation = new ParameterCreationViewModel(Busy, dialogs, Context, documentation, settingsRepository, settings);
            SheetsPage = new DualModePageViewModel("Sheets", new SheetCreatorViewModel(Busy, dialogs, Context, sheets, settingsRepository, settings), new SheetManagerViewModel(Busy, dialogs, Context, sheets, settingsRepository, settings), "Create new sheets", "Manage existing sheets");
            ViewsPage = new DualModePageViewModel("Views", new ViewCreatorViewModel(Busy, dialogs, Context, views, settingsRepository, settings), new ViewManagerViewModel(Busy, dialogs, Context, views, settingsRepository, settings), "Create new views", "Manage existing views");

            // Placement and Renumber share one viewport data source and the same project context.
            var viewportData = new ViewportDataSource(viewports, Context);
            Placement = new ViewPlacementViewModel(Busy, dialogs, Context, viewportData, settingsRepository, settings);
            Renumber = new RenumberViewModel(Busy, dialogs, Context, viewportData);

            // Restore the last renumber choices.
            Renumber.Method = Renumber.Methods.FirstOrDefault(m => m.Value == settings.DefaultRenumberMethod) ?? Renumber.Methods[0];
            // Missing stored values fall back to a start of "1" and an empty prefix and suffix; an
            // unknown method falls back to the first option.
            Renumber.StartText = settings.RenumberStart ?? "1";
            Renumber.Prefix = settings.RenumberPrefix ?? "";
            Renumber.Suffix = settings.RenumberSuffix ?? "";

            // Restore the View Creator choices.
            var viewCreator = (ViewCreatorViewModel)ViewsPage.Creator;
            // The cast holds because the Views page was built with a ViewCreatorViewModel above;
            // an unknown stored action falls back to the first option.
            viewCreator.MissingSheet = viewCreator.MissingSheetOptions.FirstOrDefault(o => o.Value == settings.DefaultMissingSheetAction) ?? viewCreator.MissingSheetOptions[0];

            Context.SnapshotChanged += (_, __) =>
            {
                // A null snapshot is ignored; otherwise the title updates and the Settings page
                // switches units, which reformats its lengths for the project.
                if (Context.Snapshot == null) return;
                ProjectTitle = Context.Snapshot.ProjectTitle;
                Settings.SetUnits(Context.Snapshot.IsMetric);
            };

            Navigation = new ObservableCollection<NavigationItem>
            {
                new NavigationItem("Parameter Creation", "\uE8FD", ParameterCreation),
                new NavigationItem("Sheets", "\uE7C3", SheetsPage),
                new NavigationItem("Views", "\uE8A9", ViewsPage),
                new NavigationItem("View Placement", "\uE8A1", Placement),
                new NavigationItem("Renumber Views", "\uE8EF", Renumber),
                new NavigationItem("Settings", "\uE713", Settings)
            };
            // Assigning the field bypasses the setter, so construction raises no change and runs
            // no page activation.
            _selected = Navigation[0];
        }

        public BusyState Busy { get; }

        /// <summary>Captures every tab's current inputs and writes them to disk, so nothing the user set survives only in memory.</summary>
        public void AutoSaveInputs()
        {
            // Returns before any page is asked for its inputs, so nothing is written until a
            // project has been scanned.
            if (Context.Snapshot == null) return;   // no project scanned yet — nothing to capture

            // When another page is showing, the ParameterCreation selection is first reset from
            // the shared layout before its defaults are captured; when it is the page showing, its
            // own selection is kept.
            if (!ReferenceEquals(CurrentPage, ParameterCreation))
                ParameterCreation.SelectedOverflow = ParameterCreation.OverflowOptions.First(o => o.Value == _settings.Layout.Overflow);
            // Every page updates the shared settings in memory only (persist false); the single
            // save at the end writes them all.
            ParameterCreation.AutoSaveDefaults(persist: false);
            Settings.AutoSave(persist: false);

            foreach (var mode in new[] { SheetsPage, ViewsPage })
            {
                mode.Creator.CapturePreferences();
                mode.Manager.CapturePreferences();
                // Title blocks are stored by display name, and only when one is chosen.
                if (mode.Creator is SheetCreatorViewModel sc && sc.DefaultTitleBlock != null) _settings.SheetCreatorTitleBlockName = sc.DefaultTitleBlock.DisplayName;
                if (mode.Creator is ViewCreatorViewModel vc)
                {
                    if (vc.TitleBlockForNewSheets != null) _settings.ViewCreatorTitleBlockName = vc.TitleBlockForNewSheets.DisplayName;
                    _settings.DefaultMissingSheetAction = vc.MissingSheet.Value;
                }
            }

            Placement.CapturePreferences();

            _settings.DefaultRenumberMethod = Renumber.Method.Value;
            // The start is stored only when it parses as a non-negative whole number, e.g. "10" is
            // saved, while "-3" or "abc" keeps the previous value; prefix and suffix are always
            // stored.
            if (int.TryParse(Renumber.StartText, out var start) && start >= 0) _settings.RenumberStart = Renumber.StartText;
            _settings.RenumberPrefix = Renumber.Prefix;
            _settings.RenumberSuffix = Renumber.Suffix;

            // The only write in this method; an exception from the repository is not caught here
            // and passes to the caller.
            _settingsRepository.Save(_settings);
        }

        public ProjectContext Context { get; }
        public ParameterCreationViewModel ParameterCreation { get; }
        public DualModePageViewModel SheetsPage { get; }
        public DualModePageViewModel ViewsPage { get; }
        public ViewPlacementViewModel Placement { get; }
        public RenumberViewModel Renumber { get; }
        public SettingsViewModel Settings { get; }

        public ObservableCollection<NavigationItem> Navigation { get; }

        public NavigationItem SelectedNavigation
        {
            get => _selected;
            set
            {
                // A null selection is ignored, and so is reselecting the current item.
                if (value == null || !SetProperty(ref _selected, value)) return;
                OnPropertyChanged(nameof(CurrentPage));
                // Started without awaiting; ActivateSafe logs any failure instead of surfacing it.
                _ = ActivateSafe(value.Page);
            }
        }

        public PageViewModel CurrentPage => _selected?.Page;
        public string ProjectTitle { get => _projectTitle; private set => SetProperty(ref _projectTitle, value); }

        /// <summary>Loads the one project all tabs share. The first tab needs it almost immediately.</summary>
        public Task InitializeAsync() => ParameterCreation.LoadProjectAsync();

        private static async Task ActivateSafe(PageViewModel page)
        {
            // Logs the failure with the page title and swallows it, since callers never await this
            // task.
            try { await page.OnActivatedAsync(); }
            catch (System.Exception ex) { Log.Error("Opening " + page.Title + " failed.", ex); }
        }
    }
}
