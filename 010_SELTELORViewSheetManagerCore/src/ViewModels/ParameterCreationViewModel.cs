/*
 * Drives a four-step wizard whose Step is advanced inside each command's work. LoadProjectAsync
 * fills the choice lists from the project snapshot. LoadParametersAsync and AnalyzeAsync use the
 * context's gateway to list parameters and to group elements by value. PlanAsync turns the
 * Configure choices into a DocumentationRequest and asks the documentation gateway for a plan, and
 * ExecuteAsync builds that plan and then reads the project again. Each command's enable rule
 * depends on the state the previous step left, so CanExecuteChanged is raised wherever that state
 * or a selection changes.
 */
using System.Collections.ObjectModel;
using SELTELOR.ViewSheetManager.Core.Logging;
using SELTELOR.ViewSheetManager.Core.Models;
using SELTELOR.ViewSheetManager.Core.Mvvm;
using SELTELOR.ViewSheetManager.Core.Planning;
using SELTELOR.ViewSheetManager.Core.Services;
using SELTELOR.ViewSheetManager.Core.Settings;

namespace SELTELOR.ViewSheetManager.Core.ViewModels;

/// <summary>
/// The Parameter Creation wizard: choose categories and a parameter and scan its values (Scan),
/// choose the views, sheets and naming (Configure), review the plan per value (Preview), and
/// build it (Report).
/// </summary>
public sealed class ParameterCreationViewModel : PageViewModel
{
    private readonly ProjectContext _context;
    private readonly IDocumentationGateway _documentation;
    private readonly ISettingsRepository _repository;
    private readonly UserSettings _settings;
    /// <summary>
    /// The wizard starts at Scan. BackCommand steps back by one enum position, and StartOverCommand
    /// returns here.
    /// </summary>
    private WizardStep _step = WizardStep.Scan;
    private ParameterDescriptor? _parameter;
    /// <summary>
    /// Result of the last scan. PlanCommand stays disabled until it exists, and BuildRequest
    /// prefers its document key and parameter over the current selections, so a plan matches what
    /// was scanned.
    /// </summary>
    private AnalysisResult? _analysis;
    /// <summary>
    /// The plan shown in Preview and handed to ExecuteAsync; StartOverCommand clears it.
    /// </summary>
    private DocumentationPlan? _plan;
    private CreationReport? _report;
    private EnumOption<DocumentationPresetKind> _preset;
    private EnumOption<GenericViewSet> _genericViews;
    private EnumOption<OverflowStrategy> _overflow;
    private bool _createSheets = true;
    private ViewFamilyTypeInfo? _planType, _sectionType;
    /// <summary>
    /// Template choices are never null: the setters turn null into the shared None entry, which
    /// LoadProjectAsync puts first in both template lists.
    /// </summary>
    private ElementOption _planTemplate = None, _sectionTemplate = None;
    private TitleBlockInfo? _titleBlock;
    private ScaleOption? _planScale, _sectionScale;
    /// <summary>
    /// Static, so it is initialised before the instance fields that default to it.
    /// </summary>
    private static readonly ElementOption None = new(null, "(None)");

    public ParameterCreationViewModel(BusyState busy, IDialogService dialogs, ProjectContext context, IDocumentationGateway documentation,
        ISettingsRepository repository, UserSettings settings)
        : base("Parameter Creation", busy, dialogs)
    {
        _context = context;
        _documentation = documentation;
        _repository = repository;
        _settings = settings;
        // One preset option per enum value, labelled with the enum name; the first one becomes the
        // default.
        Presets = Enum.GetValues<DocumentationPresetKind>().Select(p => new EnumOption<DocumentationPresetKind>(p, p.ToString())).ToList();
        GenericViewOptions = new[]
        {
            new EnumOption<GenericViewSet>(GenericViewSet.PlanOnly, "Plan only"),
            new EnumOption<GenericViewSet>(GenericViewSet.PlanAndOneSection, "Plan and one section"),
            new EnumOption<GenericViewSet>(GenericViewSet.PlanAndTwoSections, "Plan and two sections"),
            new EnumOption<GenericViewSet>(GenericViewSet.SectionsOnly, "Sections only")
        };
        OverflowOptions = new[]
        {
            new EnumOption<OverflowStrategy>(OverflowStrategy.SmallerScaleThenNewSheet, "Try a smaller scale, then a new sheet"),
            new EnumOption<OverflowStrategy>(OverflowStrategy.NewSheet, "Continue on a new sheet")
        };
        _preset = Presets[0];
        // Plan and two sections is the initial view set.
        _genericViews = GenericViewOptions[2];
        // Starts from the overflow strategy saved in the layout settings, which AutoSaveDefaults
        // updates.
        _overflow = OverflowOptions.First(o => o.Value == settings.Layout.Overflow);
        // Each enable rule reads the state left by the step before. The rules are re-evaluated
        // when RaiseCanExecuteChanged is called from the selection handlers and at the end of the
        // steps.
        LoadParametersCommand = new AsyncRelayCommand(LoadParametersAsync, () => Categories.Any(c => c.IsSelected));
        AnalyzeCommand = new AsyncRelayCommand(AnalyzeAsync, () => _parameter != null);
        PlanCommand = new AsyncRelayCommand(PlanAsync, () => _analysis != null && Values.Any(v => v.IsSelected));
        // Building is refused while the plan has no active value or has any error-severity issue;
        // each preview item's callback re-checks this rule when that item changes.
        ExecuteCommand = new AsyncRelayCommand(ExecuteAsync, () => _plan != null && _plan.ActiveValues.Any() && !_plan.Issues.Any(i => i.Severity == IssueSeverity.Error));
        ShowElementsCommand = new AsyncRelayCommand(ShowElementsAsync, () => Values.Any(v => v.IsSelected));
        // Back stops at Scan and otherwise moves to the previous enum value, keeping _analysis and
        // _plan.
        BackCommand = new RelayCommand(() => Step = _step == WizardStep.Scan ? WizardStep.Scan : _step - 1);
        // Start over drops the plan and the report but keeps the scan results and the selections.
        StartOverCommand = new RelayCommand(() => { _plan = null; _report = null; Step = WizardStep.Scan; });
    }

    public WizardStep Step { get => _step; private set => SetProperty(ref _step, value); }

    // ---- Scan ----
    public ObservableCollection<SelectableItem<CategoryInfo>> Categories { get; } = new();
    public ObservableCollection<ParameterDescriptor> Parameters { get; } = new();
    public ObservableCollection<SelectableItem<ValueGroup>> Values { get; } = new();
    public AnalysisResult? Analysis => _analysis;

    public ParameterDescriptor? SelectedParameter
    {
        get => _parameter;
        // Only an actual change re-evaluates whether Analyze can run.
        set { if (SetProperty(ref _parameter, value)) AnalyzeCommand.RaiseCanExecuteChanged(); }
    }

    // ---- Configure ----
    public IReadOnlyList<EnumOption<DocumentationPresetKind>> Presets { get; }
    public IReadOnlyList<EnumOption<GenericViewSet>> GenericViewOptions { get; }
    public IReadOnlyList<EnumOption<OverflowStrategy>> OverflowOptions { get; }
    public ObservableCollection<ViewFamilyTypeInfo> PlanViewTypes { get; } = new();
    public ObservableCollection<ViewFamilyTypeInfo> SectionViewTypes { get; } = new();
    public ObservableCollection<ElementOption> PlanTemplates { get; } = new();
    public ObservableCollection<ElementOption> SectionTemplates { get; } = new();
    public ObservableCollection<TitleBlockInfo> TitleBlocks { get; } = new();
    public ObservableCollection<ScaleOption> Scales { get; } = new();
    public NamingOptions Naming { get; } = new();

    /// <summary>
    /// A null from the binding is ignored, so these three choices always hold an option.
    /// </summary>
    public EnumOption<DocumentationPresetKind> Preset { get => _preset; set { if (value != null) SetProperty(ref _preset, value); } }
    public EnumOption<GenericViewSet> GenericViews { get => _genericViews; set { if (value != null) SetProperty(ref _genericViews, value); } }
    public EnumOption<OverflowStrategy> SelectedOverflow { get => _overflow; set { if (value != null) SetProperty(ref _overflow, value); } }
    public bool CreateSheets { get => _createSheets; set => SetProperty(ref _createSheets, value); }
    public ViewFamilyTypeInfo? PlanViewType { get => _planType; set => SetProperty(ref _planType, value); }
    public ViewFamilyTypeInfo? SectionViewType { get => _sectionType; set => SetProperty(ref _sectionType, value); }
    public ElementOption PlanTemplate { get => _planTemplate; set => SetProperty(ref _planTemplate, value ?? None); }
    public ElementOption SectionTemplate { get => _sectionTemplate; set => SetProperty(ref _sectionTemplate, value ?? None); }
    public TitleBlockInfo? TitleBlock { get => _titleBlock; set => SetProperty(ref _titleBlock, value); }
    public ScaleOption? PlanScale { get => _planScale; set => SetProperty(ref _planScale, value); }
    public ScaleOption? SectionScale { get => _sectionScale; set => SetProperty(ref _sectionScale, value); }

    // ---- Preview and Report ----
    public DocumentationPlan? Plan => _plan;
    public ObservableCollection<ValuePreviewItem> PreviewValues { get; } = new();
    public ObservableCollection<IssueItem> PlanIssues { get; } = new();
    public CreationReport? Report => _report;
    /// <summary>
    /// Failures are listed before warnings, each on its own line after the summary sentence.
    /// </summary>
    public string ReportText => _report == null ? string.Empty :
        $"{_report.ViewsCreated} view(s) created, {_report.ViewsReplaced} replaced, {_report.SheetsCreated} sheet(s) created, " +
        $"{_report.ViewportsPlaced} viewport(s) placed, {_report.ItemsSkipped} skipped" + (_report.RolledBack ? "; nothing was kept (rolled back)." : ".") +
        string.Concat(_report.Failures.Concat(_report.Warnings).Select(e => Environment.NewLine + e));

    public AsyncRelayCommand LoadParametersCommand { get; }
    public AsyncRelayCommand AnalyzeCommand { get; }
    public AsyncRelayCommand PlanCommand { get; }
    public AsyncRelayCommand ExecuteCommand { get; }
    public AsyncRelayCommand ShowElementsCommand { get; }
    public RelayCommand BackCommand { get; }
    public RelayCommand StartOverCommand { get; }

    /// <summary>
    /// Reads the project only when no snapshot is loaded yet.
    /// </summary>
    public override Task OnActivatedAsync() => _context.Snapshot == null ? LoadProjectAsync() : Task.CompletedTask;

    /// <summary>Reads the project and fills the lists every step chooses from.</summary>
    public async Task LoadProjectAsync()
    {
        await RunAsync("Reading the project...", () => _context.RefreshAsync());
        ProjectSnapshot? snapshot = _context.Snapshot;
        // If the refresh leaves no snapshot, every list keeps its previous contents.
        if (snapshot == null) return;

        Categories.Clear();
        foreach (CategoryInfo category in snapshot.Categories.OrderBy(c => c.Name))
        {
            var item = new SelectableItem<CategoryInfo>(category, category.Name);
            // The Load parameters command needs at least one selected category, so each check box
            // re-evaluates it.
            item.SelectionChanged += (_, __) => LoadParametersCommand.RaiseCanExecuteChanged();
            Categories.Add(item);
        }
        Fill(PlanViewTypes, snapshot.ViewFamilyTypes.Where(t => t.Kind.IsPlan()));
        Fill(SectionViewTypes, snapshot.ViewFamilyTypes.Where(t => t.Kind == ViewKind.Section));
        Fill(PlanTemplates, new[] { None }.Concat(snapshot.ViewTemplates.Where(t => t.Kind.IsPlan()).Select(t => new ElementOption(t.Id, t.Name))));
        Fill(SectionTemplates, new[] { None }.Concat(snapshot.ViewTemplates.Where(t => t.Kind == ViewKind.Section).Select(t => new ElementOption(t.Id, t.Name))));
        Fill(TitleBlocks, snapshot.TitleBlocks.OrderBy(t => t.DisplayName));
        Fill(Scales, ScaleCatalog.For(snapshot.IsMetric));
        // A structural plan type is preferred, otherwise the first plan type; with no plan types
        // the choice stays null.
        PlanViewType = PlanViewTypes.FirstOrDefault(t => t.Kind == ViewKind.StructuralPlan) ?? PlanViewTypes.FirstOrDefault();
        SectionViewType = SectionViewTypes.FirstOrDefault();
        // Index 0 is the None entry, so both templates start unset.
        PlanTemplate = PlanTemplates[0];
        SectionTemplate = SectionTemplates[0];
        // The title block saved by name from the last use is preferred over the first one in the
        // list.
        TitleBlock = BulkValidation.FindTitleBlock(snapshot, _settings.DefaultTitleBlockName) ?? TitleBlocks.FirstOrDefault();
        var request = new DocumentationRequest();
        // The catalogue entries nearest to the default request's plan and section scales, by
        // absolute difference of scale numbers, become the initial choices.
        PlanScale = Scales.OrderBy(s => Math.Abs(s.Scale - request.PlanScale)).FirstOrDefault();
        SectionScale = Scales.OrderBy(s => Math.Abs(s.Scale - request.SectionScale)).FirstOrDefault();
    }

    private static void Fill<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        target.Clear();
        foreach (T item in items) target.Add(item);
    }

    /// <summary>
    /// Recomputed on every read, so each call sees the current check boxes.
    /// </summary>
    private IReadOnlyCollection<long> SelectedCategoryIds => Categories.Where(c => c.IsSelected).Select(c => c.Item.Id).ToList();

    private async Task LoadParametersAsync()
    {
        await RunAsync("Reading parameters...", async () =>
        {
            var parameters = await _context.Gateway.GetParametersAsync(_context.DocumentKey, SelectedCategoryIds);
            Fill(Parameters, parameters.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase));
        });
        // After reloading, the previous parameter is selected again by key if it is still offered;
        // otherwise the selection is cleared.
        SelectedParameter = Parameters.FirstOrDefault(p => p.Key == _parameter?.Key);
    }

    private async Task AnalyzeAsync()
    {
        // The ! relies on AnalyzeCommand's rule, which needs a selected parameter.
        await RunAsync("Scanning the values of " + _parameter!.Name + "...", async () =>
        {
            _analysis = await _context.Gateway.AnalyzeAsync(new AnalysisRequest
            {
                DocumentKey = _context.DocumentKey, CategoryIds = SelectedCategoryIds.ToList(), Parameter = _parameter
            });
            Values.Clear();
            foreach (ValueGroup group in _analysis.Groups)
            {
                var item = new SelectableItem<ValueGroup>(group, group.Value, $"{group.ElementCount} element(s)", true);
                item.SelectionChanged += (_, __) => PlanCommand.RaiseCanExecuteChanged();
                Values.Add(item);
            }
            OnPropertyChanged(nameof(Analysis));
            // Step moves to Configure only after the values are filled.
            Step = WizardStep.Configure;
        });
        // Raised after the scan because the rule also depends on _analysis, which the selection
        // handlers do not cover.
        PlanCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Passes the element ids of all selected value groups to the gateway as one flattened list.
    /// </summary>
    private Task ShowElementsAsync() =>
        _context.Gateway.ShowElementsAsync(_context.DocumentKey, Values.Where(v => v.IsSelected).SelectMany(v => v.Item.ElementIds).ToList());

    /// <summary>The request the Configure step describes, for the values chosen in the Scan step.</summary>
    public DocumentationRequest BuildRequest()
    {
        // Margins and spacing come from the saved layout, while overflow comes from this page's
        // choice; they are copied into a new LayoutOptions so the request does not share the
        // settings object.
        var layout = _settings.Layout;
        return new DocumentationRequest
        {
            DocumentKey = _analysis?.DocumentKey ?? _context.DocumentKey,
            Values = Values.Where(v => v.IsSelected).Select(v => v.Item).ToList(),
            Parameter = _analysis?.Parameter ?? _parameter,
            Preset = _preset.Value,
            GenericViews = _genericViews.Value,
            CreateSheets = _createSheets,
            IsMetric = _context.IsMetric,
            PlanScale = _planScale?.Scale ?? 50,
            SectionScale = _sectionScale?.Scale ?? 20,
            PlanViewFamilyTypeId = _planType?.Id ?? 0,
            PlanTemplateId = _planTemplate.Id,
            SectionViewFamilyTypeId = _sectionType?.Id ?? 0,
            SectionTemplateId = _sectionTemplate.Id,
            TitleBlockTypeId = _titleBlock?.Id,
            Naming = Naming,
            Layout = new LayoutOptions
            {
                MarginLeft = layout.MarginLeft, MarginRight = layout.MarginRight, MarginTop = layout.MarginTop, MarginBottom = layout.MarginBottom,
                Spacing = layout.Spacing, TitleAllowance = layout.TitleAllowance, Overflow = _overflow.Value
            }
        };
    }

    private async Task PlanAsync()
    {
        // The defaults are written to disk before planning starts.
        AutoSaveDefaults(true);
        await RunAsync("Planning the documentation...", async () =>
        {
            ProjectSnapshot snapshot = await _context.EnsureAsync();
            // The request is rebuilt from the current choices each time, so changes made after
            // going Back take effect.
            _plan = await _documentation.BuildPlanAsync(BuildRequest(), snapshot);
            PreviewValues.Clear();
            // Each preview item gets the project's unit system and a callback that re-checks
            // ExecuteCommand when the item changes.
            foreach (ValuePlan value in _plan.Values) PreviewValues.Add(new ValuePreviewItem(value, snapshot.IsMetric, () => ExecuteCommand.RaiseCanExecuteChanged()));
            PlanIssues.Clear();
            foreach (PlanIssue issue in _plan.Issues) PlanIssues.Add(new IssueItem(issue, null));
            OnPropertyChanged(nameof(Plan));
            Step = WizardStep.Preview;
        });
        ExecuteCommand.RaiseCanExecuteChanged();
    }

    private async Task ExecuteAsync()
    {
        await RunAsync("Creating the documentation...", async () =>
        {
            // The ! relies on ExecuteCommand's rule, which needs a plan.
            _report = await _documentation.ExecuteAsync(_plan!);
            OnPropertyChanged(nameof(Report));
            OnPropertyChanged(nameof(ReportText));
            Step = WizardStep.Report;
            // The report summary is also logged at info level.
            Log.Info("Parameter Creation: " + ReportText);
        });
        // The project changed, so the next plan reads it again.
        await RunAsync("Refreshing project data...", () => _context.RefreshAsync());
    }

    /// <summary>Keeps the overflow and title block choices as the defaults; persist writes them to disk.</summary>
    public void AutoSaveDefaults(bool persist)
    {
        // The shared settings object is updated in memory even without persist, so any later save
        // includes these choices.
        _settings.Layout.Overflow = _overflow.Value;
        if (_titleBlock != null) _settings.DefaultTitleBlockName = _titleBlock.DisplayName;
        // With persist, the whole settings object is written, including changes other pages made
        // to it.
        if (persist) _repository.Save(_settings);
    }
}
