/*
 * Reads the open model's tree and property list, lets the user pick one property, scans that
 * property's distinct values into selectable rows, and turns the selected rows into search set
 * definitions for SearchSetService to create. Discovery, scanning and creation each run inside
 * RunBusyAsync, which owns the one CancellationTokenSource, the busy flag and the progress text.
 * RefreshPreview rebuilds the plan of sets to create, update, replace or skip after almost every
 * edit. Rows that end up with the same search set name form one bundle, either through the naming
 * options or through the bundle commands. Presets are applied in stages: destination and naming at
 * once, the property once a discovery result is cached, and the value selection and name overrides
 * only when the next scan loads rows. _suppressPreview is raised around bulk row edits so per-row
 * callbacks don't rebuild the preview once per row.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using EZSearchSets.Models;
using EZSearchSets.Services;
using EZSearchSets.Utilities;

namespace EZSearchSets.ViewModels
{
    /// <summary>
    /// Setters here treat a false result from SetProperty as "nothing changed" and return before
    /// doing any dependent work.
    /// </summary>
    public sealed class GenerateViewModel : ObservableObject
    {
        /// <summary>
        /// Sentinel entry that DiscoverAsync always puts first in Categories; IsAllCategories
        /// recognises it by reference rather than by Name, and a null selection counts as the same
        /// mode.
        /// </summary>
        public static readonly DiscoveredCategory AllCategories = new DiscoveredCategory
        {
            Name = "\u0000all",
            DisplayName = "(All categories)"
        };

        /// <summary>
        /// Caps the lines in PreviewNames: with 400 planned sets the preview lists the first 150
        /// and PreviewOverflow reads "+ 250 more".
        /// </summary>
        private const int MaxPreviewNames = 150;

        private readonly NavisworksModelService _model;
        private readonly PropertyScanService _scanner;
        private readonly SearchSetService _searchSets;
        private readonly Func<UserSettings> _settings;
        private readonly Action _saveSettings;

        /// <summary>
        /// Source for the running busy operation; RunBusyAsync creates and disposes it, so it is
        /// null whenever nothing is running, which CancelCommand's can-execute relies on.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Last value scan; the rows, ScannedPropertyText and the search conditions built by
        /// CreateAsync all come from it, and null means there are no valid rows for the current
        /// property.
        /// </summary>
        private ValueScanResult _scan;
        /// <summary>
        /// Preset waiting to be applied: ApplyPendingPresetAsync selects its property, and LoadRows
        /// takes it (clearing the field) to apply its value selection and name overrides.
        /// </summary>
        private SearchSetPreset _pendingPreset;
        private bool _pendingPresetScan;
        /// <summary>
        /// Ambiguous-match notice kept so that the scan started by a preset shows it again after
        /// resetting the status; ScanAsync clears it after each scan.
        /// </summary>
        private string _presetNotice;
        /// <summary>
        /// Set names already in the destination folder; only re-read when RefreshPreview gets
        /// refreshExisting true, because reading them queries the model.
        /// </summary>
        private List<string> _existingNames = new List<string>();

        private DiscoveredCategory _selectedCategory;
        private PropertyDefinition _selectedProperty;
        private string _searchText = string.Empty;
        private Choice<SearchOperator> _selectedOperator;
        private string _folderPathText;
        private bool _createFolderIfMissing = true;
        private Choice<DuplicateHandling> _selectedDuplicateHandling;
        private bool _isBusy;
        private string _progressText = string.Empty;
        private string _progressCount = string.Empty;
        private double _progressValue;
        private bool _progressIndeterminate;
        private string _statusMessage = string.Empty;
        private ResultViewModel _result;
        /// <summary>
        /// While true, RefreshPreview and the row callbacks return at once; every loop that sets it
        /// also makes one explicit refresh after clearing it.
        /// </summary>
        private bool _suppressPreview;
        private TreeInfo _tree;
        private int _searchDepth;
        /// <summary>
        /// Once the user moves the depth slider, later tree reads keep their depth (clamped)
        /// instead of the default from settings.
        /// </summary>
        private bool _depthChosenByUser;
        private bool _isBundling;
        private string _bundleName = string.Empty;
        /// <summary>
        /// Rows captured by BeginBundle and renamed by ConfirmBundle.
        /// </summary>
        private List<ValueRowViewModel> _bundleRows = new List<ValueRowViewModel>();
        /// <summary>
        /// Number of sets in the latest preview; CreateButtonText reads it.
        /// </summary>
        private int _setCount;
        /// <summary>
        /// Debounce timer for re-reading after model changes; created on first use by
        /// ScheduleReread.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _rereadTimer;

        public GenerateViewModel(
            NavisworksModelService model,
            PropertyScanService scanner,
            SearchSetService searchSets,
            Func<UserSettings> settings,
            Action saveSettings)
        {
            _model = model;
            _scanner = scanner;
            _searchSets = searchSets;
            _settings = settings;
            // A null callback becomes a no-op so CreateAsync can call it unconditionally.
            _saveSettings = saveSettings ?? (() => { });

            // CaptureConfiguration stores the selected operator in presets; the conditions built
            // in CreateAsync use Equals.
            Operators = new List<Choice<SearchOperator>>
            {
                new Choice<SearchOperator>(SearchOperator.Equals, "Equals", "")
            };
            _selectedOperator = Operators[0];

            DuplicateOptions = new List<Choice<DuplicateHandling>>
            {
                new Choice<DuplicateHandling>(DuplicateHandling.UpdateConditions,
                    "Update search conditions",
                    "Keep the existing set (name, position, comments, clash test links) and replace its search."),
                new Choice<DuplicateHandling>(DuplicateHandling.Skip, "Skip",
                    "Leave existing sets untouched."),
                new Choice<DuplicateHandling>(DuplicateHandling.Replace, "Replace",
                    "Delete the existing set and create a new one in its place."),
                new Choice<DuplicateHandling>(DuplicateHandling.CreateDuplicate, "Create duplicate",
                    "Create another set named \"Name (2)\".")
            };

            var s = settings();
            _folderPathText = s.DefaultFolder;
            // First throws if the saved default matches none of the four options, so the stored
            // DefaultDuplicateHandling must be one of these values.
            _selectedDuplicateHandling = DuplicateOptions.First(o => o.Value == s.DefaultDuplicateHandling);

            // Filtering goes through the default view, so SearchText narrows both the grid and the
            // rows that SetSelection walks.
            RowsView = CollectionViewSource.GetDefaultView(Rows);
            RowsView.Filter = FilterRow;

            // The explicit refresh passes force true; InitializeAsync passes false and may reuse
            // cached data.
            DiscoverCommand = new AsyncRelayCommand(() => DiscoverAsync(force: true),
                () => !IsBusy && _model.HasModel);
            // The bundle commands receive the grid's selected items as their parameter; bundling
            // needs at least two rows that can be created, unbundling needs one renamed row.
            BeginBundleCommand = new RelayCommand(BeginBundle,
                p => !IsBusy && SelectedRows(p).Count(r => r.CanCreate) >= 2);
            ConfirmBundleCommand = new RelayCommand(ConfirmBundle,
                () => _isBundling && !string.IsNullOrWhiteSpace(BundleName));
            CancelBundleCommand = new RelayCommand(() => IsBundling = false);
            UnbundleCommand = new RelayCommand(Unbundle,
                p => !IsBusy && SelectedRows(p).Any(r => r.HasCustomName));
            ScanCommand = new AsyncRelayCommand(ScanAsync, () => !IsBusy && SelectedProperty != null);
            CreateCommand = new AsyncRelayCommand(CreateAsync, () => !IsBusy && SelectedCount > 0);
            // Enabled only while a busy operation holds a token source.
            CancelCommand = new RelayCommand(() => _cts?.Cancel(), () => IsBusy && _cts != null);
            SelectAllCommand = new RelayCommand(() => SetSelection(_ => true), () => !IsBusy && Rows.Count > 0);
            SelectNoneCommand = new RelayCommand(() => SetSelection(_ => false), () => !IsBusy && Rows.Count > 0);
            InvertSelectionCommand = new RelayCommand(() => SetSelection(r => !r.IsSelected),
                () => !IsBusy && Rows.Count > 0);
            DismissResultCommand = new RelayCommand(() => Result = null);
            ClearSearchCommand = new RelayCommand(() => SearchText = string.Empty);

            // refreshExisting false keeps construction from querying the model's existing sets;
            // the first rows or folder change fetch them.
            RefreshPreview(refreshExisting: false);
        }

        /// <summary>
        /// Raised only when generation produced a result, before the last configuration is saved.
        /// </summary>
        public event EventHandler GenerationCompleted;

        #region Commands

        public ICommand DiscoverCommand { get; }
        public ICommand ScanCommand { get; }
        public ICommand CreateCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand SelectAllCommand { get; }
        public ICommand SelectNoneCommand { get; }
        public ICommand InvertSelectionCommand { get; }
        public ICommand DismissResultCommand { get; }
        public ICommand ClearSearchCommand { get; }
        public ICommand BeginBundleCommand { get; }
        public ICommand ConfirmBundleCommand { get; }
        public ICommand CancelBundleCommand { get; }
        public ICommand UnbundleCommand { get; }

        #endregion

        #region Discovery and selection

        public ObservableCollection<DiscoveredCategory> Categories { get; } = new ObservableCollection<DiscoveredCategory>();
        public ObservableCollection<PropertyDefinition> Properties { get; } = new ObservableCollection<PropertyDefinition>();
        public List<Choice<SearchOperator>> Operators { get; }
        public List<Choice<DuplicateHandling>> DuplicateOptions { get; }

        public ICollectionView RowsView { get; }

        /// <summary>
        /// The AllCategories entry counts, so this is true after any completed discovery, even one
        /// that found no categories.
        /// </summary>
        public bool HasDiscovery => Categories.Count > 0;

        public string DiscoverySummary
        {
            get
            {
                // Returns a prompt when nothing is discovered; otherwise counts of properties and
                // categories, with the local save time appended when the result was loaded from
                // the cache.
                var d = _model.CachedDiscovery;
                if (d == null)
                {
                    return _model.HasModel ? "Properties not loaded yet." : "Open a model to begin.";
                }

                var summary = $"{d.PropertyCount:N0} properties in {d.Categories.Count:N0} categories";
                return d.FromCache ? summary + $"  (saved {d.CreatedUtc.ToLocalTime():MMM d, HH:mm})" : summary;
            }
        }

        /// <summary>
        /// Rebuilds Properties for the new category and keeps the current property selected only if
        /// the rebuilt list still contains it.
        /// </summary>
        public DiscoveredCategory SelectedCategory
        {
            get => _selectedCategory;
            set
            {
                if (!SetProperty(ref _selectedCategory, value))
                {
                    return;
                }

                // Captured before Properties is cleared so it can be restored at the end when
                // still present.
                var previous = _selectedProperty;

                Properties.Clear();
                if (IsAllCategories)
                {
                    // All-categories mode shows every discovered property in one list, sorted by
                    // property display name and then by category display name.
                    foreach (var property in (_model.CachedDiscovery?.AllProperties ?? Enumerable.Empty<PropertyDefinition>())
                        .OrderBy(p => p.PropertyDisplayName, StringComparer.CurrentCultureIgnoreCase)
                        .ThenBy(p => p.CategoryDisplayName, StringComparer.CurrentCultureIgnoreCase))
                    {
                        Properties.Add(property);
                    }
                }
                else
                {
                    foreach (var property in value.Properties)
                    {
                        Properties.Add(property);
                    }
                }

                // The combo box switches between DisplayPath and ListLabel, and its placeholder,
                // with the mode.
                OnPropertyChanged(nameof(PropertyDisplayMember));
                OnPropertyChanged(nameof(PropertyPlaceholder));

                // Goes through the SelectedProperty setter, so choosing a category without the old
                // property also drops stale scan rows.
                SelectedProperty = previous != null && Properties.Contains(previous) ? previous : null;
            }
        }

        public PropertyDefinition SelectedProperty
        {
            get => _selectedProperty;
            set
            {
                if (!SetProperty(ref _selectedProperty, value))
                {
                    return;
                }

                // Picking from the flat list narrows the category to the property's own; that
                // re-enters SelectedCategory's setter, which rebuilds Properties and keeps this
                // property when the category lists it, since _selectedProperty already holds it.
                if (value != null && IsAllCategories)
                {
                    var category = Categories.FirstOrDefault(c => c.Name == value.CategoryName);
                    if (category != null)
                    {
                        SelectedCategory = category;
                    }
                }

                // Rows scanned for another property are discarded so Create can never use values
                // from a property that is no longer selected.
                if (_scan != null && (value == null || !_scan.Property.Equals(value)))
                {
                    ClearRows();
                    StatusMessage = value == null ? string.Empty : "Click Scan Values to list the values of the selected property.";
                }

                // ScanCommand's can-execute depends on SelectedProperty.
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// A null category counts as all-categories, which is the state after a document change.
        /// </summary>
        private bool IsAllCategories => _selectedCategory == null || ReferenceEquals(_selectedCategory, AllCategories);

        /// <summary>
        /// Property path used as the combo box's display member.
        /// </summary>
        public string PropertyDisplayMember => IsAllCategories ? "DisplayPath" : "ListLabel";
        public string PropertyPlaceholder => IsAllCategories ? "Search all properties..." : "Choose a property...";

        #endregion

        #region Tree depth and bundles

        public ObservableCollection<ValueRowViewModel> Rows { get; } = new ObservableCollection<ValueRowViewModel>();

        /// <summary>
        /// A tree with zero levels counts as no tree.
        /// </summary>
        public bool HasTree => _tree != null && _tree.MaxDepth > 0;

        /// <summary>
        /// Falls back to 1 so the depth slider has a valid maximum before any tree is read.
        /// </summary>
        public int MaxDepth => _tree?.MaxDepth ?? 1;

        public int SearchDepth
        {
            get => _searchDepth;
            set
            {
                // The value is clamped into the tree's range before comparing, so an out-of-range
                // request becomes the nearest allowed depth.
                if (_tree != null)
                {
                    value = _tree.Clamp(value);
                }

                if (!SetProperty(ref _searchDepth, value))
                {
                    return;
                }

                // Marked as user-chosen so ApplyTree keeps it on the next tree read.
                _depthChosenByUser = true;
                RaiseTreeChanged();

                // The cached property list was read at another depth, so the user is told a
                // refresh is needed; scans already read _searchDepth directly.
                if (_model.CachedDiscovery != null && _model.CachedDiscovery.DepthLimit != value && !IsBusy)
                {
                    StatusMessage = "Search depth changed. Click Refresh Properties to re-read the property list at this depth; Scan Values uses the new depth right away.";
                }
            }
        }

        public string TreeSummary => !HasTree
            ? string.Empty
            : $"Model tree: {_tree.MaxDepth} levels, {_tree.TotalItems:N0} elements" + (_model.TreeFromCache ? " (saved)" : string.Empty);

        /// <summary>
        /// Example: 10,000 elements, 8,000 of them within level 3 of 5, gives "Level 3 of 5: reads
        /// 8,000 elements, skips 2,000 deeper ones."
        /// </summary>
        public string DepthSummary
        {
            get
            {
                if (!HasTree)
                {
                    return string.Empty;
                }

                var included = _tree.ItemsWithin(_searchDepth);
                var skipped = _tree.TotalItems - included;

                return skipped == 0
                    ? $"Level {_searchDepth} of {_tree.MaxDepth}: every element is read."
                    : $"Level {_searchDepth} of {_tree.MaxDepth}: reads {included:N0} elements, skips {skipped:N0} deeper ones.";
            }
        }

        /// <summary>
        /// One row per tree level, numbered from 1, marked as included when its level is at or
        /// above the current search depth.
        /// </summary>
        public List<TreeLevelRow> TreeLevels => !HasTree
            ? new List<TreeLevelRow>()
            : _tree.ItemsPerLevel
                .Select((count, i) => new TreeLevelRow(i + 1, count, i + 1 <= _searchDepth, _tree.TotalItems))
                .ToList();

        public bool IsBundling
        {
            get => _isBundling;
            private set
            {
                if (SetProperty(ref _isBundling, value))
                {
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public string BundleName
        {
            get => _bundleName;
            set
            {
                if (SetProperty(ref _bundleName, value ?? string.Empty))
                {
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public string BundlePrompt => $"Bundle {_bundleRows.Count} values into one Search Set named:";

        /// <summary>
        /// Anything other than a list gives an empty result, which keeps the bundle commands
        /// disabled.
        /// </summary>
        private static List<ValueRowViewModel> SelectedRows(object parameter)
        {
            return (parameter as System.Collections.IList)?.OfType<ValueRowViewModel>().ToList()
                   ?? new List<ValueRowViewModel>();
        }

        /// <summary>
        /// Stores only rows that can be created, so ConfirmBundle later renames the rows chosen
        /// when the prompt opened.
        /// </summary>
        private void BeginBundle(object parameter)
        {
            _bundleRows = SelectedRows(parameter).Where(r => r.CanCreate).ToList();
            if (_bundleRows.Count < 2)
            {
                return;
            }

            // Suggested name from the rows' base names; the user can edit it before confirming.
            BundleName = BundleBuilder.SuggestName(_bundleRows.Select(r => r.BaseName));
            OnPropertyChanged(nameof(BundlePrompt));
            IsBundling = true;
        }

        /// <summary>
        /// Gives every stored row the same custom base name; bundles are keyed by set name, so the
        /// rows then become one search set.
        /// </summary>
        private void ConfirmBundle()
        {
            var name = BundleName.Trim();
            if (name.Length == 0)
            {
                return;
            }

            // Each rename and reselect would otherwise fire a row callback and its own preview.
            _suppressPreview = true;
            foreach (var row in _bundleRows)
            {
                row.SetCustomBaseName(name);
                // Renamed rows are selected so the new bundle is part of what Create will produce.
                row.IsSelected = true;
            }
            _suppressPreview = false;

            IsBundling = false;
            RaiseSelectionChanged();
            RefreshPreview(refreshExisting: false);
        }

        /// <summary>
        /// Null clears the custom name, so each row goes back to its generated name and leaves its
        /// bundle.
        /// </summary>
        private void Unbundle(object parameter)
        {
            foreach (var row in SelectedRows(parameter))
            {
                row.SetCustomBaseName(null);
            }

            RefreshPreview(refreshExisting: false);
        }

        /// <summary>
        /// Example: a bundle "Doors" with 3 values gives BundleSize 3 to every selected, creatable
        /// row whose trimmed name matches "Doors" ignoring case; every other row gets 0.
        /// </summary>
        private void UpdateBundleBadges(List<Bundle> bundles)
        {
            var sizes = bundles.ToDictionary(b => b.Name, b => b.Values.Count, StringComparer.OrdinalIgnoreCase);
            foreach (var row in Rows)
            {
                row.BundleSize = row.IsSelected && row.CanCreate && sizes.TryGetValue(row.SearchSetName.Trim(), out var size)
                    ? size
                    : 0;
            }
        }

        #endregion

        #region Values

        public Choice<SearchOperator> SelectedOperator
        {
            get => _selectedOperator;
            set => SetProperty(ref _selectedOperator, value);
        }

        public string SearchText
        {
            get => _searchText;
            set
            {
                // Refresh reapplies FilterRow to the whole view.
                if (SetProperty(ref _searchText, value ?? string.Empty))
                {
                    RowsView.Refresh();
                }
            }
        }

        public bool HasRows => Rows.Count > 0;
        public int UniqueValueCount => Rows.Count;
        /// <summary>
        /// Counts every selected row, including ones that can't be created; CreateAsync and
        /// RefreshPreview filter on CanCreate again.
        /// </summary>
        public int SelectedCount => Rows.Count(r => r.IsSelected);

        public string ValuesSummary
        {
            get
            {
                if (_scan == null)
                {
                    return "No values scanned yet.";
                }

                // Example: 12 rows with 5 selected reads "12 unique values found  ·  5 selected".
                var found = UniqueValueCount == 1 ? "1 unique value found" : $"{UniqueValueCount:N0} unique values found";
                return $"{found}  ·  {SelectedCount:N0} selected";
            }
        }

        /// <summary>
        /// Both counts come from the scan, so they describe the elements read at the depth used for
        /// that scan.
        /// </summary>
        public string ScannedPropertyText => _scan == null
            ? string.Empty
            : $"{_scan.Property.DisplayPath}: {_scan.ItemsWithProperty:N0} of {_scan.ItemsScanned:N0} elements carry this property.";

        #endregion

        #region Destination and naming

        public string FolderPathText
        {
            get => _folderPathText;
            set
            {
                // A different folder can hold different existing sets, so the preview re-reads
                // them.
                if (SetProperty(ref _folderPathText, value))
                {
                    RefreshPreview(refreshExisting: true);
                }
            }
        }

        public bool CreateFolderIfMissing
        {
            get => _createFolderIfMissing;
            set => SetProperty(ref _createFolderIfMissing, value);
        }

        public Choice<DuplicateHandling> SelectedDuplicateHandling
        {
            get => _selectedDuplicateHandling;
            set
            {
                if (SetProperty(ref _selectedDuplicateHandling, value))
                {
                    // Duplicate handling only changes the plan, so existing names are not re-read.
                    RefreshPreview(refreshExisting: false);
                }
            }
        }

        /// <summary>
        /// ApplyPresetAsync replaces this object with a clone; the wrapper properties below write
        /// into it and call OnNamingChanged.
        /// </summary>
        public NamingOptions Naming { get; private set; } = new NamingOptions();

        public string Prefix
        {
            get => Naming.Prefix;
            // Null is stored as empty so name building always gets a string.
            set { Naming.Prefix = value ?? string.Empty; OnNamingChanged(); }
        }

        public string Suffix
        {
            get => Naming.Suffix;
            set { Naming.Suffix = value ?? string.Empty; OnNamingChanged(); }
        }

        public bool RemoveInvalidCharacters
        {
            get => Naming.RemoveInvalidCharacters;
            set { Naming.RemoveInvalidCharacters = value; OnNamingChanged(); }
        }

        public bool TrimWhitespace
        {
            get => Naming.TrimWhitespace;
            set { Naming.TrimWhitespace = value; OnNamingChanged(); }
        }

        public bool ReplaceUnderscores
        {
            get => Naming.ReplaceUnderscores;
            set { Naming.ReplaceUnderscores = value; OnNamingChanged(); }
        }

        public bool TitleCase
        {
            get => Naming.TitleCase;
            set { Naming.TitleCase = value; OnNamingChanged(); }
        }

        public bool SimplifyRevitTypeNames
        {
            get => Naming.SimplifyRevitTypeNames;
            set { Naming.SimplifyRevitTypeNames = value; OnNamingChanged(); }
        }

        public string DestinationDisplay => FolderPath.Describe(FolderPathText);

        #endregion

        #region Preview

        /// <summary>
        /// These use plain setters, so RefreshPreview raises their change notifications itself
        /// after assigning all of them.
        /// </summary>
        public string PreviewHeader { get; private set; } = string.Empty;
        public string PreviewDetail { get; private set; } = string.Empty;
        public string PreviewOverflow { get; private set; } = string.Empty;
        public ObservableCollection<string> PreviewNames { get; } = new ObservableCollection<string>();

        #endregion

        #region Generation

        /// <summary>
        /// Example: 1 set gives "CREATE 1 SEARCH SET", 1,200 sets give "CREATE 1,200 SEARCH SETS".
        /// </summary>
        public string CreateButtonText => _setCount == 1 ? "CREATE 1 SEARCH SET" : $"CREATE {_setCount:N0} SEARCH SETS";

        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                if (SetProperty(ref _isBusy, value))
                {
                    // Nearly every command's can-execute checks IsBusy.
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public string ProgressText { get => _progressText; private set => SetProperty(ref _progressText, value); }
        public string ProgressCount { get => _progressCount; private set => SetProperty(ref _progressCount, value); }
        public double ProgressValue { get => _progressValue; private set => SetProperty(ref _progressValue, value); }
        public bool ProgressIndeterminate { get => _progressIndeterminate; private set => SetProperty(ref _progressIndeterminate, value); }

        public string StatusMessage { get => _statusMessage; set => SetProperty(ref _statusMessage, value ?? string.Empty); }

        public ResultViewModel Result { get => _result; private set { if (SetProperty(ref _result, value)) OnPropertyChanged(nameof(HasResult)); } }
        public bool HasResult => Result != null;

        #endregion

        /// <summary>
        /// Called at start-up and by the re-read timer; without a model it only shows a prompt,
        /// otherwise it discovers and may reuse cached data.
        /// </summary>
        public async Task InitializeAsync()
        {
            if (!_model.HasModel)
            {
                StatusMessage = "Open or append a model in Navisworks, then click Refresh.";
                RaiseDiscoveryChanged();
                return;
            }

            // RunBusyAsync handles failures of its own work, so these catches cover what runs
            // after it, such as applying a pending preset.
            try
            {
                await DiscoverAsync(force: false);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                Logger.Error("Initial discovery failed", ex);
                StatusMessage = ErrorPresenter.ToFriendlyMessage(ex);
            }
        }

        /// <summary>
        /// Reads the tree first because ApplyTree sets the search depth that the property discovery
        /// then uses, then rebuilds Categories and tries to keep the property the user had
        /// selected.
        /// </summary>
        public async Task DiscoverAsync(bool force)
        {
            await RunBusyAsync("Reading the model...", async ct =>
            {
                var settings = _settings();

                var tree = await _model.AnalyzeTreeAsync(Progress(), ct, settings.UsePropertyCache);
                ApplyTree(tree, settings.SkipDeepestLevels);

                var discovery = await _model.DiscoverAsync(_searchDepth, Progress(), ct, force, settings.UsePropertyCache);

                // Captured before Categories is cleared, and matched by Key because the new
                // discovery holds new property objects.
                var previousKey = _selectedProperty?.Key;

                Categories.Clear();
                Categories.Add(AllCategories);
                foreach (var category in discovery.Categories)
                {
                    Categories.Add(category);
                }

                var restore = previousKey == null
                    ? null
                    : discovery.Categories.SelectMany(b => b.Properties).FirstOrDefault(p => p.Key == previousKey);

                if (restore != null)
                {
                    // The category is set first because its setter rebuilds Properties, which must
                    // contain the property before it is selected.
                    SelectedCategory = Categories.First(d => d.Name == restore.CategoryName);
                    SelectedProperty = restore;
                }
                else
                {
                    // Clearing the field first makes the next assignment a real change even when
                    // AllCategories was already selected, so Properties is rebuilt from the new
                    // discovery.
                    _selectedCategory = null;
                    SelectedCategory = AllCategories;
                }

                StatusMessage = discovery.Categories.Count == 0 ? "No properties were found in the loaded models." : string.Empty;
                RaiseDiscoveryChanged();
            });

            // Runs after the busy block ends, because ApplyPendingPresetAsync only scans when
            // nothing is busy.
            if (_pendingPreset != null && _model.CachedDiscovery != null)
            {
                await ApplyPendingPresetAsync();
            }
        }

        /// <summary>
        /// Takes the property and settings before going busy, scans at the current search depth,
        /// and lets LoadRows apply any pending preset.
        /// </summary>
        private async Task ScanAsync()
        {
            var property = SelectedProperty;
            if (property == null)
            {
                return;
            }

            var settings = _settings();

            await RunBusyAsync($"Scanning {property.DisplayPath}...", async ct =>
            {
                var scan = await _scanner.ScanAsync(property, settings.CaseSensitive, _searchDepth, settings.UsePropertyCache, Progress(), ct);
                _scan = scan;
                LoadRows(scan, settings.IgnoreBlankValues);

                // Three outcomes: no element has the property, every value was blank and filtered
                // out, or rows loaded, in which case any preset notice is shown.
                if (scan.ItemsWithProperty == 0)
                {
                    StatusMessage = $"No element carries {property.DisplayPath}.";
                }
                else if (Rows.Count == 0)
                {
                    StatusMessage = "Every element has a blank value for this property. Turn off \"Ignore blank values\" in Settings to list them.";
                }
                else
                {
                    StatusMessage = _presetNotice ?? string.Empty;
                }

                _presetNotice = null;
            });
        }

        /// <summary>
        /// Groups the selected, creatable rows into bundles and makes one definition per bundle,
        /// each with a single Equals condition listing all of that bundle's values.
        /// </summary>
        private async Task CreateAsync()
        {
            var selected = Rows.Where(r => r.IsSelected && r.CanCreate).ToList();
            if (selected.Count == 0 || _scan == null)
            {
                return;
            }

            var bundles = BundleBuilder.Group(selected.Select(r => new BundleInput(r.Info.Value, r.SearchSetName, r.ElementCount)));
            var settings = _settings();

            var folder = FolderPath.Parse(FolderPathText);
            var request = new GenerationRequest
            {
                FolderPath = folder,
                CreateFolderIfMissing = CreateFolderIfMissing,
                DuplicateHandling = SelectedDuplicateHandling.Value,
                SortAlphabetically = settings.SortAlphabetically,
                VerifyCounts = settings.VerifyCounts,
                Scan = _scan,
                Definitions = bundles.Select(b => new SearchSetDefinition
                {
                    Name = b.Name,
                    FolderPath = folder,
                    ExpectedCount = b.ExpectedCount,
                    Conditions = { new SearchConditionDefinition
                    {
                        // The scanned property is used rather than SelectedProperty, so conditions
                        // always match the values the rows came from.
                        Property = _scan.Property,
                        Operator = SearchOperator.Equals,
                        Values = b.Values.ToList(),
                        IgnoreCase = !_scan.CaseSensitive
                    }}
                }).ToList()
            };

            // Stays null when the work was cancelled or failed, because RunBusyAsync handles both
            // and only sets a status message.
            GenerationResult generation = null;

            await RunBusyAsync($"Creating {bundles.Count:N0} Search Sets...", async ct =>
            {
                generation = await _searchSets.GenerateAsync(request, Progress(), ct);
            });

            if (generation == null)
            {
                return;
            }

            Result = new ResultViewModel(generation);
            GenerationCompleted?.Invoke(this, EventArgs.Empty);

            // The last configuration goes into the settings object before the settings are saved,
            // so it is persisted with them.
            SaveLastConfiguration();
            _saveSettings();

            // New sets now exist in the folder, so existing names are re-read and a second run
            // plans updates or skips.
            RefreshPreview(refreshExisting: true);
        }

        #region Presets and last configuration

        /// <summary>
        /// Prefers the scanned property, so the preset records the property behind the rows even if
        /// another one is selected in the list.
        /// </summary>
        public SearchSetPreset CaptureConfiguration(string name)
        {
            var property = _scan?.Property ?? SelectedProperty;

            var preset = new SearchSetPreset
            {
                Name = name ?? string.Empty,
                CategoryName = property?.CategoryName ?? string.Empty,
                CategoryDisplayName = property?.CategoryDisplayName ?? string.Empty,
                PropertyName = property?.PropertyName ?? string.Empty,
                PropertyDisplayName = property?.PropertyDisplayName ?? string.Empty,
                Operator = SelectedOperator?.Value ?? SearchOperator.Equals,
                FolderPath = FolderPath.Normalize(FolderPathText),
                CreateFolderIfMissing = CreateFolderIfMissing,
                Naming = Naming.Clone(),
                DuplicateHandling = SelectedDuplicateHandling.Value
            };

            // Values are stored only for a partial selection: with 5 creatable rows and 3
            // selected, the 3 values are stored; with all 5 selected the list stays empty, which
            // LoadRows reads as select every creatable row.
            var ready = Rows.Where(r => r.CanCreate).ToList();
            if (ready.Count > 0 && ready.Any(r => !r.IsSelected))
            {
                preset.SelectedValues = ready.Where(r => r.IsSelected).Select(r => r.Info.Value).ToList();
            }

            // Overrides are keyed by raw value, so they can be reapplied after the next scan of
            // the same property.
            foreach (var row in Rows.Where(r => r.HasCustomName))
            {
                preset.NameOverrides[row.Info.Value] = row.BaseName;
            }

            return preset;
        }

        public async Task ApplyPresetAsync(SearchSetPreset preset, bool scan)
        {
            if (preset == null)
            {
                return;
            }

            // Each setter below would refresh the preview on its own; one refresh happens at the
            // end instead.
            _suppressPreview = true;
            FolderPathText = preset.FolderPath;
            CreateFolderIfMissing = preset.CreateFolderIfMissing;
            SelectedDuplicateHandling = DuplicateOptions.FirstOrDefault(o => o.Value == preset.DuplicateHandling) ?? DuplicateOptions[0];
            // Cloned so later naming edits don't change the preset object itself.
            Naming = (preset.Naming ?? new NamingOptions()).Clone();
            OnNamingChanged();
            _suppressPreview = false;

            // If nothing is discovered yet, DiscoverAsync picks this up when its run finishes.
            _pendingPreset = preset;
            _pendingPresetScan = scan;

            if (_model.CachedDiscovery != null)
            {
                await ApplyPendingPresetAsync();
            }
            else
            {
                RefreshPreview(refreshExisting: true);
            }
        }

        /// <summary>
        /// Finds the preset's property in the current discovery and selects it, then scans or
        /// refreshes the preview; once a property is found, the preset stays pending until the next
        /// LoadRows applies its values and overrides.
        /// </summary>
        private async Task ApplyPendingPresetAsync()
        {
            var preset = _pendingPreset;
            var scan = _pendingPresetScan;
            if (preset == null)
            {
                return;
            }

            // A preset with no property only carries destination and naming settings, so nothing
            // is left pending.
            if (string.IsNullOrEmpty(preset.PropertyName) && string.IsNullOrEmpty(preset.PropertyDisplayName))
            {
                _pendingPreset = null;
                RefreshPreview(refreshExisting: true);
                return;
            }

            // The lookup receives both internal and display names, so a preset can still resolve
            // in a model whose internal names differ.
            var property = _model.FindProperty(preset.CategoryName, preset.PropertyName, preset.CategoryDisplayName, preset.PropertyDisplayName);

            if (property == null)
            {
                _pendingPreset = null;
                StatusMessage = $"\"{preset.PropertySummary}\" was not found in this model. Choose the property manually.";
                RefreshPreview(refreshExisting: true);
                return;
            }

            SelectedCategory = Categories.FirstOrDefault(c => c.Name == property.CategoryName);
            SelectedProperty = property;

            // A match found only by display name is ambiguous when several properties share that
            // name, and the user is told which one was picked.
            var matchedByInternalName = property.CategoryName == preset.CategoryName && property.PropertyName == preset.PropertyName;

            if (!matchedByInternalName && _model.CountByDisplayName(preset.CategoryDisplayName, preset.PropertyDisplayName) > 1)
            {
                // Also stored in _presetNotice so the scan that follows shows it again after
                // resetting the status.
                StatusMessage = _presetNotice = $"This model has more than one \"{preset.PropertySummary}\". The preset picked {property.DisplayPath}; check the Property list and save the preset again to remember your choice.";
            }

            if (scan && !IsBusy)
            {
                await ScanAsync();
            }
            else
            {
                RefreshPreview(refreshExisting: true);
            }
        }

        /// <summary>
        /// Writes the field directly so the SearchDepth setter does not mark the depth as
        /// user-chosen; a user-chosen depth is clamped into the new tree, otherwise the default
        /// from settings is used.
        /// </summary>
        private void ApplyTree(TreeInfo tree, int skipDeepestLevels)
        {
            _tree = tree;
            _searchDepth = _depthChosenByUser ? tree.Clamp(_searchDepth) : tree.DefaultDepth(skipDeepestLevels);

            OnPropertyChanged(nameof(SearchDepth));
            RaiseTreeChanged();
        }

        private void RaiseTreeChanged()
        {
            OnPropertyChanged(nameof(HasTree));
            OnPropertyChanged(nameof(MaxDepth));
            OnPropertyChanged(nameof(TreeSummary));
            OnPropertyChanged(nameof(DepthSummary));
            OnPropertyChanged(nameof(TreeLevels));
        }

        /// <summary>
        /// Cancels running work, resets every model-derived state without going through setters
        /// that would cascade, and schedules a debounced re-read.
        /// </summary>
        public void OnDocumentChanged()
        {
            _cts?.Cancel();

            _scan = null;
            _tree = null;
            _depthChosenByUser = false;
            IsBundling = false;
            RaiseTreeChanged();

            Categories.Clear();
            Properties.Clear();
            // Fields are cleared directly so the selection setters don't rebuild lists or touch
            // rows mid-reset; the two notifications below update the bindings.
            _selectedCategory = null;
            _selectedProperty = null;
            OnPropertyChanged(nameof(SelectedCategory));
            OnPropertyChanged(nameof(SelectedProperty));

            ClearRows();
            Result = null;
            // Existing names are cleared so the preview doesn't list sets from the previous model.
            _existingNames.Clear();

            StatusMessage = _model.HasModel
                ? "The model changed. Reading it again..."
                : "Open or append a model in Navisworks, then click Refresh.";

            RaiseDiscoveryChanged();
            CommandManager.InvalidateRequerySuggested();

            ScheduleReread();
        }

        /// <summary>
        /// Waits a beat after a model change before reading the property list again, so several
        /// changes close together -- for example a batch of appended files -- cost one read instead
        /// of one per change.
        /// </summary>
        private void ScheduleReread()
        {
            if (!_model.HasModel)
            {
                return;
            }

            // Created once, with a single Tick handler, so repeated model changes never stack
            // handlers.
            if (_rereadTimer == null)
            {
                _rereadTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(1.5)
                };
                _rereadTimer.Tick += async (s, e) =>
                {
                    // Stopped first so the timer acts as a one-shot.
                    _rereadTimer.Stop();

                    if (IsBusy)
                    {
                        // Tries again one interval later while another operation runs.
                        _rereadTimer.Start();
                        return;
                    }

                    // Skips the read when the model is gone or a discovery already exists, for
                    // example after a manual refresh.
                    if (!_model.HasModel || _model.CachedDiscovery != null)
                    {
                        return;
                    }

                    await InitializeAsync();
                };
            }

            // Restarting resets the interval, so a burst of changes leads to one read 1.5 seconds
            // after the last.
            _rereadTimer.Stop();
            _rereadTimer.Start();
        }

        /// <summary>
        /// Only updates the settings object; CreateAsync saves settings right after calling this.
        /// </summary>
        public void SaveLastConfiguration()
        {
            var settings = _settings();
            if (!settings.RememberLastConfiguration)
            {
                return;
            }

            settings.LastConfiguration = CaptureConfiguration("(last used)");
        }

        #endregion

        #region Row handling

        /// <summary>
        /// Takes the pending preset, then rebuilds every row: blanks are skipped when requested,
        /// preset name overrides are applied, and selection follows the preset's values.
        /// </summary>
        private void LoadRows(ValueScanResult scan, bool ignoreBlank)
        {
            var preset = _pendingPreset;
            _pendingPreset = null;

            HashSet<string> wanted = null;
            if (preset != null && preset.SelectedValues.Count > 0)
            {
                // Compares like the scan did; example: with a case-insensitive scan, preset values
                // "A" and "B" select rows "a" and "b" but not "c".
                wanted = new HashSet<string>(preset.SelectedValues, scan.CaseSensitive ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase);
            }

            _suppressPreview = true;
            Rows.Clear();
            foreach (var info in scan.Values)
            {
                if (info.IsBlank && ignoreBlank)
                {
                    continue;
                }

                var row = new ValueRowViewModel(info, this);

                if (preset != null && preset.NameOverrides.TryGetValue(info.Value, out var custom))
                {
                    row.SetCustomBaseName(custom);
                }

                // With no preset values every creatable row is selected; rows that can't be
                // created are never selected.
                row.IsSelected = row.CanCreate && (wanted == null || wanted.Contains(info.Value));
                Rows.Add(row);
            }
            _suppressPreview = false;

            RaiseSelectionChanged();
            OnPropertyChanged(nameof(ScannedPropertyText));
            RefreshPreview(refreshExisting: true);
        }

        /// <summary>
        /// Also drops the scan, so Create has nothing to build from until the next scan; existing
        /// names are not re-read.
        /// </summary>
        private void ClearRows()
        {
            _scan = null;
            Rows.Clear();
            RaiseSelectionChanged();
            OnPropertyChanged(nameof(ScannedPropertyText));
            RefreshPreview(refreshExisting: false);
        }

        /// <summary>
        /// Walks the filtered view, so Select All, Select None and Invert touch only the rows
        /// matching SearchText.
        /// </summary>
        private void SetSelection(Func<ValueRowViewModel, bool> selector)
        {
            _suppressPreview = true;
            foreach (ValueRowViewModel row in RowsView)
            {
                row.IsSelected = selector(row);
            }
            _suppressPreview = false;

            RaiseSelectionChanged();
            RefreshPreview(refreshExisting: false);
        }

        /// <summary>
        /// Matches the search text against the raw value or the generated set name, ignoring case
        /// in the current culture; empty text shows every row.
        /// </summary>
        private bool FilterRow(object o)
        {
            if (string.IsNullOrWhiteSpace(_searchText))
            {
                return true;
            }

            var row = (ValueRowViewModel)o;
            return row.Value.IndexOf(_searchText, StringComparison.CurrentCultureIgnoreCase) >= 0
                || row.SearchSetName.IndexOf(_searchText, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        /// <summary>
        /// Called by rows when their selection or name changes; ignored during bulk edits, which
        /// refresh once afterwards.
        /// </summary>
        internal void OnRowSelectionChanged()
        {
            if (_suppressPreview)
            {
                return;
            }

            RaiseSelectionChanged();
            RefreshPreview(refreshExisting: false);
        }

        internal void OnRowNameChanged()
        {
            if (_suppressPreview)
            {
                return;
            }

            RefreshPreview(refreshExisting: false);
        }

        /// <summary>
        /// Raises every naming property because ApplyPresetAsync replaces Naming wholesale, then
        /// has each row rebuild its name.
        /// </summary>
        private void OnNamingChanged()
        {
            RaiseNamingProperties();

            foreach (var row in Rows)
            {
                row.RefreshName();
            }

            RefreshPreview(refreshExisting: false);
        }

        private void RaiseNamingProperties()
        {
            OnPropertyChanged(nameof(Prefix));
            OnPropertyChanged(nameof(Suffix));
            OnPropertyChanged(nameof(RemoveInvalidCharacters));
            OnPropertyChanged(nameof(TrimWhitespace));
            OnPropertyChanged(nameof(ReplaceUnderscores));
            OnPropertyChanged(nameof(TitleCase));
            OnPropertyChanged(nameof(SimplifyRevitTypeNames));
        }

        private void RaiseSelectionChanged()
        {
            OnPropertyChanged(nameof(HasRows));
            OnPropertyChanged(nameof(UniqueValueCount));
            OnPropertyChanged(nameof(SelectedCount));
            OnPropertyChanged(nameof(ValuesSummary));
            OnPropertyChanged(nameof(CreateButtonText));
            CommandManager.InvalidateRequerySuggested();
        }

        private void RaiseDiscoveryChanged()
        {
            OnPropertyChanged(nameof(HasDiscovery));
            OnPropertyChanged(nameof(DiscoverySummary));
        }

        #endregion

        #region Preview

        /// <summary>
        /// Re-reads existing names if asked, groups selected rows into bundles, plans each set
        /// against existing names and the duplicate rule, then builds the header, the detail counts
        /// and the list of names.
        /// </summary>
        private void RefreshPreview(bool refreshExisting)
        {
            if (_suppressPreview)
            {
                return;
            }

            OnPropertyChanged(nameof(DestinationDisplay));

            if (refreshExisting)
            {
                try
                {
                    // A failed read is logged and treated as an empty folder, so the preview still
                    // renders.
                    _existingNames = _model.HasModel ? _searchSets.GetExistingSetNames(FolderPath.Parse(FolderPathText)) : new List<string>();
                }
                catch (Exception ex)
                {
                    Logger.Warn("Could not read existing Search Sets for the preview", ex);
                    _existingNames = new List<string>();
                }
            }

            var selected = Rows.Where(r => r.IsSelected && r.CanCreate).ToList();
            var bundles = BundleBuilder.Group(selected.Select(r => new BundleInput(r.Info.Value, r.SearchSetName, r.ElementCount)));
            UpdateBundleBadges(bundles);

            _setCount = bundles.Count;

            var valuesPerBundle = bundles.ToDictionary(b => b.Name, b => b.Values.Count, StringComparer.OrdinalIgnoreCase);

            var definitions = bundles.Select(b => new SearchSetDefinition { Name = b.Name }).ToList();
            // Sorted by the same setting that CreateAsync passes in its request.
            if (_settings().SortAlphabetically)
            {
                definitions = definitions.OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
            }

            var plan = GenerationPlanner.Plan(definitions, _existingNames, SelectedDuplicateHandling.Value);

            int toCreate = plan.Count(p => p.Action == PlannedAction.Create);
            int toUpdate = plan.Count(p => p.Action == PlannedAction.Update);
            int toReplace = plan.Count(p => p.Action == PlannedAction.Replace);
            int toSkip = plan.Count(p => p.Action == PlannedAction.Skip);
            int bundled = bundles.Count(b => b.IsBundle);

            // Example: 12 sets of which 2 are bundles gives "12 Search Sets will be processed (2
            // bundled)".
            PreviewHeader = bundles.Count == 0
                ? "No values selected"
                : (bundles.Count == 1 ? "1 Search Set will be processed" : $"{bundles.Count:N0} Search Sets will be processed")
                  + (bundled > 0 ? $" ({bundled:N0} bundled)" : string.Empty);

            var parts = new List<string>();
            // Example: "8 new, 3 updated, 1 skipped"; categories with zero sets are left out.
            if (toCreate > 0) parts.Add($"{toCreate:N0} new");
            if (toUpdate > 0) parts.Add($"{toUpdate:N0} updated");
            if (toReplace > 0) parts.Add($"{toReplace:N0} replaced");
            if (toSkip > 0) parts.Add($"{toSkip:N0} skipped");
            PreviewDetail = parts.Count == 0 ? string.Empty : string.Join(", ", parts);

            PreviewNames.Clear();
            foreach (var item in plan.Take(MaxPreviewNames))
            {
                // A created set whose final name differs from its definition is a renamed copy;
                // skips show the planner's reason without its trailing period.
                var suffix = item.Action == PlannedAction.Create
                    ? (item.FinalName == item.Definition.Name ? string.Empty : "   (new copy)")
                    : item.Action == PlannedAction.Update ? "   (update)"
                    : item.Action == PlannedAction.Replace ? "   (replace)"
                    : "   (skip: " + item.Reason.TrimEnd('.') + ")";

                // Value counts are shown only for bundles, such as "Doors   [3 values]".
                var valueCount = valuesPerBundle.TryGetValue(item.Definition.Name, out var vc) && vc > 1 ? $"   [{vc} values]" : string.Empty;

                PreviewNames.Add(item.FinalName + valueCount + suffix);
            }

            PreviewOverflow = plan.Count > MaxPreviewNames ? $"+ {plan.Count - MaxPreviewNames:N0} more" : string.Empty;

            OnPropertyChanged(nameof(PreviewHeader));
            OnPropertyChanged(nameof(PreviewDetail));
            OnPropertyChanged(nameof(PreviewOverflow));
            OnPropertyChanged(nameof(CreateButtonText));
        }

        #endregion

        #region Progress and busy state

        /// <summary>
        /// Each call makes a new reporter; unlike Progress&lt;T&gt;, it invokes the callback
        /// synchronously on whatever thread calls Report. Example: a Fraction of 0.25 sets
        /// ProgressValue to 25.
        /// </summary>
        private IProgress<ScanProgress> Progress() => new InlineProgress(p =>
        {
            ProgressIndeterminate = p.IsIndeterminate;
            ProgressValue = p.Fraction * 100.0;
            ProgressText = p.Stage;
            ProgressCount = p.IsIndeterminate
                ? $"{p.Processed:N0} {p.Unit}"
                : $"{p.Processed:N0} / {p.Total:N0} {p.Unit}";
        });

        /// <summary>
        /// Runs one cancellable operation with busy and progress state, turning cancellation into a
        /// "Cancelled." status and any other failure into a friendly status message.
        /// </summary>
        private async Task RunBusyAsync(string message, Func<CancellationToken, Task> work)
        {
            // Disposes any previous source before replacing it.
            _cts?.Dispose();
            _cts = new CancellationTokenSource();

            IsBusy = true;
            ProgressText = message;
            ProgressValue = 0;
            ProgressIndeterminate = true;

            try
            {
                await work(_cts.Token);
            }
            catch (OperationCanceledException)
            {
                StatusMessage = "Cancelled.";
            }
            catch (Exception ex)
            {
                Logger.Error(message, ex);
                StatusMessage = ErrorPresenter.ToFriendlyMessage(ex);

                // User-facing errors already have a readable message in the status line, so only
                // other exceptions also open the error dialog.
                if (!(ex is UserFacingException))
                {
                    ErrorPresenter.Show(ex);
                }
            }
            finally
            {
                // Always runs, so the commands become usable again and Cancel is disabled even
                // after a failure.
                IsBusy = false;
                ProgressText = string.Empty;
                ProgressCount = string.Empty;
                _cts?.Dispose();
                _cts = null;
            }
        }

        /// <summary>
        /// Adapter that forwards each report straight to the given callback.
        /// </summary>
        private sealed class InlineProgress : IProgress<ScanProgress>
        {
            private readonly Action<ScanProgress> _report;
            public InlineProgress(Action<ScanProgress> report) => _report = report;
            public void Report(ScanProgress value) => _report(value);
        }

        #endregion
    }
}
