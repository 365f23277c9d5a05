/*
 * Collects the options for placing 3D room tags, validates them, and hands the caller a
 * PlacementRequest when the user confirms. The fields are restored from UserSettings under three
 * kinds of key: global keys, keys for the current project, and keys for the project plus the
 * chosen room source. Changing the room source rebuilds the phase, level and parameter lists in
 * that order, because each step reads the one before it. The _loading flag keeps change handlers
 * and autosave from writing settings while controls are being filled. OnPlace checks the inputs in
 * a fixed order, asks for confirmation, saves the settings and closes the dialog with a true
 * result.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using SELTELOR.Persistence;
using SELTELOR.RoomTag3D.Infrastructure;
using SELTELOR.RoomTag3D.Services;
using SELTELOR.UI;

namespace SELTELOR.RoomTag3D.UI;

public partial class RoomTagWindow : Window
{
    /// <summary>
    /// Default offset in Revit internal length units, used when no saved value exists.
    /// UnitFormatUtils converts it to the document's display units for the text box.
    /// </summary>
    private const double DefaultOffset = 0.5;
    /// <summary>
    /// Workset name preferred when nothing has been saved, and the name suggested when adding a new
    /// workset.
    /// </summary>
    private const string DefaultWorkset = "EZ-RoomTags";
    private readonly Document _doc;
    /// <summary>
    /// Kept observable so that a pending new workset added later shows up in the bound combo box.
    /// </summary>
    private readonly ObservableCollection<WorksetChoice> _worksets = [];
    /// <summary>
    /// Rebuilt for each room source and phase. Each item's Value holds a LevelChoice, which the
    /// code casts back to read its Name or Id.
    /// </summary>
    private List<CheckItem> _levels = [];
    private List<CheckItem> _parameters = [];

    /// <summary>
    /// List settings are stored as tab-joined text, so a name that contains a tab would be split
    /// apart when read back.
    /// </summary>
    private const char ListSeparator = '\t';
    private readonly UserSettings _settings;
    private readonly string _projectKey;
    /// <summary>
    /// Checked parameter names across all room sources. When saving, only the names listed for the
    /// current source are replaced, so checks made for other sources survive.
    /// </summary>
    private readonly HashSet<string> _checkedParameters;
    /// <summary>
    /// Stays true until the constructor has filled the controls, and is set again while the phase
    /// list is swapped. Handlers and autosave that test it do nothing during that time.
    /// </summary>
    private bool _loading = true;

    public RoomTagWindow(Document doc, IList<ModelSource> sources, UserSettings settings)
    {
        InitializeComponent();
        Tutorials.TutorialHelp.Initialize(this, "3D Room Tag",
            "Place and update room tags from host or linked models.");
        _doc = doc;
        _settings = settings;
        // Unsaved documents have an empty PathName, so the title keys their settings instead.
        _projectKey = string.IsNullOrEmpty(doc.PathName) ? doc.Title : doc.PathName;
        _checkedParameters = new HashSet<string>(SplitList(settings.Get("RoomParameters")), StringComparer.Ordinal);

        var units = doc.GetUnits();
        // The final true asks for the editing format, so the text can be parsed back with
        // UnitFormatUtils.TryParse in OnPlace.
        OffsetBelowSlabBox.Text = UnitFormatUtils.Format(units,
            SpecTypeId.Length, settings.GetDouble("OffsetBelowSlab", DefaultOffset), true);
        OffsetAboveCeilingBox.Text = UnitFormatUtils.Format(units,
            SpecTypeId.Length, settings.GetDouble("OffsetAboveCeiling", DefaultOffset), true);
        RotationBox.Text = settings.GetDouble("RotationDegrees", 0).ToString(CultureInfo.CurrentCulture);
        FallbackBox.IsChecked = settings.GetBool("UseRoomHeightFallback", true);
        DeleteOrphansBox.IsChecked = settings.GetBool("DeleteOrphans", false);

        // A missing or unrecognised stored name falls back to the default shown, so exactly one
        // radio button in each group ends up checked.
        switch (ParseEnum(settings.Get("Height"), TagHeight.BelowSlab))
        {
            case TagHeight.AboveCeiling: AboveCeilingRadio.IsChecked = true; break;
            case TagHeight.MidRoom: MidRoomRadio.IsChecked = true; break;
            default: BelowSlabRadio.IsChecked = true; break;
        }
        if (ParseEnum(settings.Get("Rotation"), TagRotation.Fixed) == TagRotation.AlignToRoom)
            AlignRotationRadio.IsChecked = true;
        else
            FixedRotationRadio.IsChecked = true;
        switch (ParseEnum(settings.Get("ExistingTags"), ExistingTagMode.Update))
        {
            case ExistingTagMode.Skip: SkipRadio.IsChecked = true; break;
            case ExistingTagMode.Replace: ReplaceRadio.IsChecked = true; break;
            default: UpdateRadio.IsChecked = true; break;
        }

        // Runs while _loading is still true, so workset handlers return early. LoadWorksets
        // refreshes the hint itself.
        LoadWorksets();

        RoomSourceBox.ItemsSource = sources;
        SlabSourceBox.ItemsSource = sources;
        CeilingSourceBox.ItemsSource = sources;

        // Cleared before the selections are assigned so that OnRoomSourceChanged runs and fills
        // phases, levels and parameters. There is no previous source yet, so nothing is saved for
        // one.
        _loading = false;
        // Tries the saved source for this project first, then the first linked source with rooms,
        // then any source with rooms, then the first entry. Because of that last step, sources
        // must hold at least one entry.
        RoomSourceBox.SelectedItem = Find(sources, settings.Get(ProjectKey("RoomSource"))) ??
            sources.FirstOrDefault(s => s.Key != "host" && s.Rooms.Count > 0) ??
            sources.FirstOrDefault(s => s.Rooms.Count > 0) ?? sources[0];
        // Without a saved choice, prefers a linked model whose label contains "STR" in any case,
        // and otherwise uses the room source.
        SlabSourceBox.SelectedItem = Find(sources, settings.Get(ProjectKey("SlabSource"))) ??
            sources.FirstOrDefault(s => s.Key != "host" &&
                s.Label.IndexOf("STR", StringComparison.OrdinalIgnoreCase) >= 0) ??
            RoomSourceBox.SelectedItem;
        CeilingSourceBox.SelectedItem = Find(sources, settings.Get(ProjectKey("CeilingSource"))) ??
            RoomSourceBox.SelectedItem;

        UpdateModeControls();
        // Autosave writes through SaveInputs only while _loading is false.
        DialogAutoSave.Attach(this, SaveInputs,
            () => !_loading,
            ex => Log.Warn("Settings autosave failed.", ex));
    }

    /// <summary>
    /// Stays null unless OnPlace passes validation.
    /// </summary>
    public PlacementRequest? Request { get; private set; }

    private ModelSource? RoomSource => RoomSourceBox.SelectedItem as ModelSource;
    private WorksetChoice? SelectedWorkset => WorksetChoiceBox.SelectedItem as WorksetChoice;

    /// <summary>
    /// With a project titled "Tower", ProjectKey("RoomSource") gives "RoomSource|Tower".
    /// </summary>
    private string ProjectKey(string name) => name + "|" + _projectKey;

    /// <summary>
    /// Adds the room source key, so ScopeKey("Phase") becomes "Phase|Tower|host" while the source
    /// keyed "host" is selected. It returns a different key as soon as the selection changes.
    /// </summary>
    private string ScopeKey(string name) => ProjectKey(name) + "|" + (RoomSource?.Key ?? string.Empty);

    /// <summary>
    /// Handles a change of room source: saves the outgoing source's phase and level choices, then
    /// loads those of the new one.
    /// </summary>
    private void OnRoomSourceChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading || RoomSource is null) return;
        // ScopeKey already reflects the new selection here, so the outgoing source's keys are
        // built by hand from previous.Key.
        if (e.RemovedItems.Count > 0 && e.RemovedItems[0] is ModelSource previous)
        {
            var removedPhase = PhaseBox.SelectedItem as PhaseChoice;
            _settings.Set(ProjectKey("Phase") + "|" + previous.Key,
                removedPhase is null || removedPhase.IsAll ? "*" : removedPhase.Name);
            _settings.Set(ProjectKey("ExcludedLevels") + "|" + previous.Key,
                JoinList(_levels.Where(l => !l.IsChecked).Select(l => ((LevelChoice)l.Value).Name)));
            // Replaces only the outgoing list's names with their checked subset, so names that
            // belong to other sources stay in the set.
            _checkedParameters.ExceptWith(_parameters.Select(p => p.Label));
            _checkedParameters.UnionWith(_parameters.Where(p => p.IsChecked).Select(p => p.Label));
        }
        var source = RoomSource;
        // Suppresses handlers while the phase list is replaced. Otherwise a phase-change handler
        // could save the old source's level list under the new source's key.
        _loading = true;
        var phases = RoomScope.Phases(source.Document, source.Rooms);
        PhaseBox.ItemsSource = phases;
        string savedPhase = _settings.Get(ScopeKey("Phase"));
        // "*" stands for the all-phases choice, which is stored from IsAll and mapped back to the
        // first entry. Otherwise the code takes the saved phase name, then the last real phase
        // that has rooms, then the first entry.
        PhaseBox.SelectedItem = savedPhase == "*"
            ? phases[0]
            : phases.FirstOrDefault(p => !p.IsAll && p.Name == savedPhase)
              ?? phases.LastOrDefault(p => !p.IsAll && p.RoomCount > 0)
              ?? phases[0];
        _loading = false;
        // Must run after the phase is selected, because RebuildLevels reads SelectedPhaseId.
        RebuildLevels();
        RebuildParameters(source);
    }

    private void OnSlabSourceChanged(object sender, SelectionChangedEventArgs e)
    {
        var source = SlabSourceBox.SelectedItem as ModelSource;
        SlabCountText.Text = source is null ? string.Empty
            : source.SlabCount == 0 ? "No floors or roofs in this model."
            : $"{source.SlabCount} floor(s) and roof(s).";
    }

    private void OnCeilingSourceChanged(object sender, SelectionChangedEventArgs e)
    {
        var source = CeilingSourceBox.SelectedItem as ModelSource;
        CeilingCountText.Text = source is null ? string.Empty
            : source.CeilingCount == 0 ? "No ceilings in this model."
            : $"{source.CeilingCount} ceiling(s).";
    }

    /// <summary>
    /// Saves the current level exclusions under the current scope before rebuilding, because
    /// RebuildLevels reads them back. Unchecked levels therefore stay unchecked across phase
    /// changes.
    /// </summary>
    private void OnScopeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        _settings.Set(ScopeKey("ExcludedLevels"), JoinList(_levels.Where(l => !l.IsChecked).Select(l => ((LevelChoice)l.Value).Name)));
        RebuildLevels();
    }

    /// <summary>
    /// Levels are saved as exclusions, so a level that appears for the first time starts checked.
    /// Labels look like "Level 1  (12)", and each item calls UpdateScopeText when toggled.
    /// </summary>
    private void RebuildLevels()
    {
        if (RoomSource is null) return;
        var excluded = new HashSet<string>(SplitList(_settings.Get(ScopeKey("ExcludedLevels"))), StringComparer.Ordinal);
        var inPhase = RoomScope.Filter(RoomSource.Rooms, SelectedPhaseId, null);
        _levels = RoomScope.Levels(RoomSource.Document, inPhase)
            .Select(l => new CheckItem($"{l.Name}  ({l.RoomCount})", l, !excluded.Contains(l.Name), UpdateScopeText))
            .ToList();
        LevelList.ItemsSource = _levels;
        UpdateScopeText();
    }

    /// <summary>
    /// Is InvalidElementId when no phase is selected.
    /// </summary>
    private ElementId SelectedPhaseId => (PhaseBox.SelectedItem as PhaseChoice)?.Id ?? ElementId.InvalidElementId;

    /// <summary>
    /// Builds a new set on every read, so OnPlace reads it once and reuses the copy.
    /// </summary>
    private HashSet<ElementId> SelectedLevelIds =>
        new(_levels.Where(l => l.IsChecked).Select(l => ((LevelChoice)l.Value).Id));

    private void UpdateScopeText()
    {
        var source = RoomSource;
        if (source is null) return;
        int count = RoomScope.Filter(source.Rooms, SelectedPhaseId, SelectedLevelIds).Count;
        // A source with no rooms gets its own message instead of "0 room(s)".
        ScopeText.Text = source.Rooms.Count == 0 ? "No placed rooms in this model." : $"{count} room(s) will be tagged.";
    }

    private void OnAllLevels(object sender, RoutedEventArgs e) => SetAllLevels(true);
    private void OnNoLevels(object sender, RoutedEventArgs e) => SetAllLevels(false);

    /// <summary>
    /// Each item's Changed callback is detached while its box is set and reattached afterwards. The
    /// room count is then recomputed once, after the loop.
    /// </summary>
    private void SetAllLevels(bool isChecked)
    {
        foreach (var level in _levels)
        {
            level.Changed = null;
            level.IsChecked = isChecked;
            level.Changed = UpdateScopeText;
        }
        UpdateScopeText();
    }

    private void RebuildParameters(ModelSource source)
    {
        // Items are created without a change callback. OrderByDescending is stable, so checked
        // names come first and both groups keep the order ParameterNames returned.
        _parameters = RoomScope.ParameterNames(source.Rooms)
            .Select(name => new CheckItem(name, name, _checkedParameters.Contains(name), null))
            .OrderByDescending(p => p.IsChecked)
            .ToList();
        ParameterList.ItemsSource = _parameters;
        ApplyParameterFilter();
    }

    private void OnParameterFilterChanged(object sender, TextChangedEventArgs e) => ApplyParameterFilter();

    /// <summary>
    /// Filters the default collection view by a case-insensitive substring, and an empty filter
    /// shows everything. Hidden items keep their checks, and OnPlace still sends hidden checked
    /// names.
    /// </summary>
    private void ApplyParameterFilter()
    {
        var view = System.Windows.Data.CollectionViewSource.GetDefaultView(_parameters);
        if (view is null) return;
        string filter = ParameterFilterBox.Text?.Trim() ?? string.Empty;
        view.Filter = filter.Length == 0
            ? null
            : item => ((CheckItem)item).Label.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Lists user worksets sorted by name and restores the saved choice. For documents that are not
    /// workshared, the checkbox is turned off and disabled.
    /// </summary>
    private void LoadWorksets()
    {
        WorksetChoiceBox.ItemsSource = _worksets;
        if (!_doc.IsWorkshared)
        {
            WorksetBox.IsChecked = false;
            WorksetBox.IsEnabled = false;
            UpdateWorksetHint();
            return;
        }

        var worksets = new FilteredWorksetCollector(_doc)
            .OfKind(WorksetKind.UserWorkset)
            .OrderBy(w => w.Name, StringComparer.CurrentCultureIgnoreCase);
        foreach (var ws in worksets)
            _worksets.Add(new WorksetChoice(ws.Name, ws.Id.IntegerValue));

        // Prefers the name saved for this project, then a global name.
        var savedName = _settings.Get(ProjectKey("WorksetName")) ?? _settings.Get("WorksetName");
        WorksetChoice? saved = int.TryParse(_settings.Get(ProjectKey("WorksetId")), out var savedId)
            ? _worksets.FirstOrDefault(w => w.Id == savedId)
            : null;
        // A saved id wins over the name. If the id is gone, the name is matched
        // case-insensitively.
        saved ??= _worksets.FirstOrDefault(w =>
            string.Equals(w.Name, savedName, StringComparison.OrdinalIgnoreCase));
        // Defaults apply only when no name was saved at all: DefaultWorkset, then the active
        // workset, then the first one. If a saved name matches nothing, nothing is selected.
        WorksetChoiceBox.SelectedItem = saved ?? (string.IsNullOrEmpty(savedName)
            ? _worksets.FirstOrDefault(w => w.Name == DefaultWorkset)
                ?? _worksets.FirstOrDefault(w => w.Id == _doc.GetWorksetTable().GetActiveWorksetId().IntegerValue)
                ?? _worksets.FirstOrDefault()
            : null);
        WorksetBox.IsChecked = _settings.GetBool("UseWorkset", false);
        UpdateWorksetHint();
    }

    private void OnWorksetChanged(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        // Turning the option off also hides an open new-workset editor.
        if (WorksetBox.IsChecked != true) NewWorksetPanel.Visibility = Visibility.Collapsed;
        UpdateWorksetHint();
    }

    private void OnWorksetSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_loading) UpdateWorksetHint();
    }

    private void UpdateWorksetHint()
    {
        WorksetHint.Text =
            !_doc.IsWorkshared ? "This model is not workshared." :
            WorksetBox.IsChecked != true ? "Uses the active workset for new tags." :
            SelectedWorkset is null ? "Choose an existing workset or add a new one." :
            SelectedWorkset.IsNew ? "This workset will be created when you place tags." :
            "Uses the selected workset in the host model.";
    }

    private void OnAddWorkset(object sender, RoutedEventArgs e)
    {
        // If the editor is already open, it is only refocused.
        if (NewWorksetPanel.Visibility == Visibility.Visible)
        {
            NewWorksetNameBox.Focus();
            return;
        }

        var suggested = _settings.Get(ProjectKey("WorksetName")) ?? _settings.Get("WorksetName") ?? DefaultWorkset;
        // Suggests the last saved name, or a blank if that name is already an existing workset.
        NewWorksetNameBox.Text = _worksets.Any(w =>
            string.Equals(w.Name, suggested, StringComparison.OrdinalIgnoreCase))
            ? string.Empty
            : suggested;
        NewWorksetError.Visibility = Visibility.Collapsed;
        NewWorksetPanel.Visibility = Visibility.Visible;
        NewWorksetNameBox.Focus();
        NewWorksetNameBox.SelectAll();
    }

    private void OnNewWorksetNameChanged(object sender, TextChangedEventArgs e)
    {
        // The null check covers calls made before NewWorksetError is assigned.
        if (NewWorksetError is not null) NewWorksetError.Visibility = Visibility.Collapsed;
    }

    private void OnNewWorksetNameKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter confirms and Escape cancels. Both mark the key handled so it goes no further.
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            OnConfirmNewWorkset(sender, e);
            e.Handled = true;
        }
        else if (e.Key == System.Windows.Input.Key.Escape)
        {
            CloseNewWorksetEditor();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Returns null for a name that can be created, or a message for the first failed check: empty,
    /// invalid characters, then already used in the document.
    /// </summary>
    private string? NewWorksetNameError(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "Enter a workset name.";
        if (!NamingUtils.IsValidName(name)) return "This name contains characters Revit does not allow.";
        if (!WorksetTable.IsWorksetNameUnique(_doc, name))
            return "A workset with this name already exists. Choose it from the list.";
        return null;
    }

    private void OnConfirmNewWorkset(object sender, RoutedEventArgs e)
    {
        var name = NewWorksetNameBox.Text.Trim();
        var error = NewWorksetNameError(name);
        if (error is not null)
        {
            NewWorksetError.Text = error;
            NewWorksetError.Visibility = Visibility.Visible;
            NewWorksetNameBox.Focus();
            return;
        }

        // Keeps at most one pending workset by removing any earlier pending entry before adding
        // the new one.
        foreach (var old in _worksets.Where(w => w.IsNew).ToList()) _worksets.Remove(old);
        // A null id marks the entry as one still to be created.
        var pending = new WorksetChoice(name, null);
        _worksets.Add(pending);
        WorksetChoiceBox.SelectedItem = pending;
        CloseNewWorksetEditor();
    }

    private void OnCancelNewWorkset(object sender, RoutedEventArgs e) => CloseNewWorksetEditor();

    private void CloseNewWorksetEditor()
    {
        NewWorksetPanel.Visibility = Visibility.Collapsed;
        NewWorksetError.Visibility = Visibility.Collapsed;
        WorksetChoiceBox.Focus();
    }

    /// <summary>
    /// Returns null when the workset option is off or the choice is usable, and otherwise a message
    /// OnPlace can show.
    /// </summary>
    private string? SelectedWorksetError()
    {
        if (WorksetBox.IsChecked != true) return null;
        if (!_doc.IsWorkshared) return "This model is not workshared.";
        if (NewWorksetPanel.Visibility == Visibility.Visible)
            return "Add or cancel the new workset name before placing tags.";
        var workset = SelectedWorkset;
        if (workset is null) return "Choose a workset or add a new one.";
        // A pending name is checked again here, because a workset with that name may have appeared
        // since it was entered.
        if (workset.IsNew) return NewWorksetNameError(workset.Name);
        // Entries that are not new carry an id. The code checks that the id still resolves to a
        // user workset.
        var current = _doc.GetWorksetTable().GetWorkset(new WorksetId(workset.Id!.Value));
        return current is not null && current.Kind == WorksetKind.UserWorkset
            ? null
            : "The selected workset is no longer available. Reopen the window to refresh the list.";
    }

    private void OnModeChanged(object sender, RoutedEventArgs e) => UpdateModeControls();

    private void UpdateModeControls()
    {
        // Returns early when these controls are not yet assigned, since the mode handlers can run
        // before then.
        if (OffsetBelowSlabBox is null || RotationLabel is null) return;
        bool aboveCeiling = AboveCeilingRadio.IsChecked == true;
        bool midRoom = MidRoomRadio.IsChecked == true;
        // The below-slab offset is disabled only for mid-room height. The ceiling offset and
        // ceiling source apply only to above-ceiling height.
        OffsetBelowSlabBox.IsEnabled = !midRoom;
        OffsetAboveCeilingBox.IsEnabled = aboveCeiling;
        CeilingSourceBox.IsEnabled = aboveCeiling;
        RotationLabel.Text = AlignRotationRadio.IsChecked == true ? "Extra rotation (degrees)" : "Angle (degrees)";
    }

    /// <summary>
    /// Checks run in order, and only the first failure is shown. Rotation and offsets are parsed
    /// only after the source and room checks pass.
    /// </summary>
    private void OnPlace(object sender, RoutedEventArgs e)
    {
        var roomSource = RoomSource;
        var slabSource = SlabSourceBox.SelectedItem as ModelSource;
        var ceilingSource = CeilingSourceBox.SelectedItem as ModelSource;
        var levelIds = SelectedLevelIds;
        var units = _doc.GetUnits();
        string? error = null;
        double rotation = 0, offsetBelow = 0, offsetAbove = 0;
        if (roomSource is null || slabSource is null || ceilingSource is null)
            error = "Choose where rooms, slabs and ceilings come from.";
        else if (roomSource.Rooms.Count == 0)
            error = "The selected model has no placed rooms.";
        else if (RoomScope.Filter(roomSource.Rooms, SelectedPhaseId, levelIds).Count == 0)
            error = "No rooms match the phase and levels chosen.";
        else if (!TryParseNumber(RotationBox.Text, out rotation))
            error = "Rotation must be a number of degrees.";
        else if (!UnitFormatUtils.TryParse(units, SpecTypeId.Length, OffsetBelowSlabBox.Text, out offsetBelow))
            error = "Offset below slab is not a valid length.";
        else if (!UnitFormatUtils.TryParse(units, SpecTypeId.Length, OffsetAboveCeilingBox.Text, out offsetAbove))
            error = "Offset above ceiling is not a valid length.";
        else error = SelectedWorksetError();
        if (error is not null)
        {
            ErrorText.Text = error;
            ErrorText.Visibility = Visibility.Visible;
            return;
        }

        var parameters = _parameters.Where(p => p.IsChecked).Select(p => p.Label).ToList();
        Request = new PlacementRequest
        {
            RoomSource = roomSource!,
            SlabSource = slabSource!,
            CeilingSource = ceilingSource!,
            PhaseId = SelectedPhaseId,
            LevelIds = levelIds.Count == _levels.Count ? null : levelIds,
            Height = AboveCeilingRadio.IsChecked == true ? TagHeight.AboveCeiling
                : MidRoomRadio.IsChecked == true ? TagHeight.MidRoom : TagHeight.BelowSlab,
            OffsetBelowSlab = offsetBelow,
            OffsetAboveCeiling = offsetAbove,
            Rotation = AlignRotationRadio.IsChecked == true ? TagRotation.AlignToRoom : TagRotation.Fixed,
            RotationDegrees = rotation,
            UseRoomHeightFallback = FallbackBox.IsChecked == true,
            ExistingTags = SkipRadio.IsChecked == true ? ExistingTagMode.Skip
                : ReplaceRadio.IsChecked == true ? ExistingTagMode.Replace : ExistingTagMode.Update,
            DeleteOrphans = DeleteOrphansBox.IsChecked == true,
            RoomParameters = parameters,
            WorksetId = WorksetBox.IsChecked == true && SelectedWorkset?.Id is not null
                ? new WorksetId(SelectedWorkset.Id.Value)
                : null,
            NewWorksetName = WorksetBox.IsChecked == true && SelectedWorkset?.IsNew == true
                ? SelectedWorkset.Name
                : null
        };

        string workset = WorksetBox.IsChecked == true
            ? "Workset: " + SelectedWorkset!.Label + "\n"
            : string.Empty;
        // The summary repeats the filtered room count using the same phase and level set as the
        // check above.
        bool confirmed = PluginWindow.Confirm(this,
            $"Room model: {roomSource!.Label}\n" +
            $"Rooms in scope: {RoomScope.Filter(roomSource.Rooms, SelectedPhaseId, levelIds).Count}\n" +
            $"Existing tags: {Request.ExistingTags}\n" +
            $"Parameters to copy: {parameters.Count}\n" + workset +
            (Request.DeleteOrphans ? "Orphan tags from this source will be deleted.\n" : string.Empty) +
            (Request.ExistingTags == ExistingTagMode.Replace
                ? "Existing tags in scope will be deleted and recreated."
                : "One tag per room will be placed or updated according to the selected mode."));
        if (!confirmed) return;
        // Settings are saved only after confirmation. Setting DialogResult then closes the modal
        // window.
        SaveSettings(parameters);
        DialogResult = true;
    }

    /// <summary>
    /// Writes the confirmed request's values to the settings: sources and workset per project,
    /// phase and levels per scope, and everything else globally.
    /// </summary>
    private void SaveSettings(List<string> parameters)
    {
        var phase = PhaseBox.SelectedItem as PhaseChoice;
        _settings.Set(ProjectKey("RoomSource"), Request!.RoomSource.Key);
        _settings.Set(ProjectKey("SlabSource"), Request.SlabSource.Key);
        _settings.Set(ProjectKey("CeilingSource"), Request.CeilingSource.Key);
        _settings.Set(ScopeKey("Phase"), phase is null || phase.IsAll ? "*" : phase.Name);
        _settings.Set(ScopeKey("ExcludedLevels"),
            JoinList(_levels.Where(l => !l.IsChecked).Select(l => ((LevelChoice)l.Value).Name)));
        _checkedParameters.ExceptWith(_parameters.Select(p => p.Label));
        _checkedParameters.UnionWith(parameters);
        _settings.Set("RoomParameters", JoinList(_checkedParameters));
        _settings.Set("Height", Request.Height.ToString());
        _settings.SetDouble("OffsetBelowSlab", Request.OffsetBelowSlab);
        _settings.SetDouble("OffsetAboveCeiling", Request.OffsetAboveCeiling);
        _settings.Set("Rotation", Request.Rotation.ToString());
        _settings.SetDouble("RotationDegrees", Request.RotationDegrees);
        _settings.SetBool("UseRoomHeightFallback", Request.UseRoomHeightFallback);
        _settings.Set("ExistingTags", Request.ExistingTags.ToString());
        _settings.SetBool("DeleteOrphans", Request.DeleteOrphans);
        // Skipped when the checkbox is disabled, as for documents that are not workshared, so the
        // saved preference is not cleared.
        if (WorksetBox.IsEnabled) _settings.SetBool("UseWorkset", WorksetBox.IsChecked == true);
        if (WorksetBox.IsEnabled && SelectedWorkset is not null)
        {
            _settings.Set(ProjectKey("WorksetName"), SelectedWorkset.Name);
            // For a pending workset the id is null, so a null id is written.
            _settings.Set(ProjectKey("WorksetId"), SelectedWorkset.Id?.ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Autosave callback that writes the current form state and then saves. Text that fails to
    /// parse, or parses to NaN or infinity, is skipped, so the last good value is kept.
    /// </summary>
    private void SaveInputs()
    {
        if (RoomSource is not null)
        {
            _settings.Set(ProjectKey("RoomSource"), RoomSource.Key);
            var phase = PhaseBox.SelectedItem as PhaseChoice;
            _settings.Set(ScopeKey("Phase"), phase is null || phase.IsAll ? "*" : phase.Name);
            _settings.Set(ScopeKey("ExcludedLevels"),
                JoinList(_levels.Where(l => !l.IsChecked).Select(l => ((LevelChoice)l.Value).Name)));
        }
        if (SlabSourceBox.SelectedItem is ModelSource slab) _settings.Set(ProjectKey("SlabSource"), slab.Key);
        if (CeilingSourceBox.SelectedItem is ModelSource ceiling) _settings.Set(ProjectKey("CeilingSource"), ceiling.Key);

        // Same merge as OnRoomSourceChanged: only this source's names are replaced in the shared
        // set.
        _checkedParameters.ExceptWith(_parameters.Select(p => p.Label));
        _checkedParameters.UnionWith(_parameters.Where(p => p.IsChecked).Select(p => p.Label));
        _settings.Set("RoomParameters", JoinList(_checkedParameters));
        _settings.Set("Height",
            (AboveCeilingRadio.IsChecked == true ? TagHeight.AboveCeiling
                : MidRoomRadio.IsChecked == true ? TagHeight.MidRoom : TagHeight.BelowSlab).ToString());
        var units = _doc.GetUnits();
        if (UnitFormatUtils.TryParse(units, SpecTypeId.Length, OffsetBelowSlabBox.Text, out double above)
            && Finite(above)) _settings.SetDouble("OffsetBelowSlab", above);
        if (UnitFormatUtils.TryParse(units, SpecTypeId.Length, OffsetAboveCeilingBox.Text, out double below)
            && Finite(below)) _settings.SetDouble("OffsetAboveCeiling", below);
        _settings.Set("Rotation", (AlignRotationRadio.IsChecked == true ? TagRotation.AlignToRoom : TagRotation.Fixed).ToString());
        if (TryParseNumber(RotationBox.Text, out double rotation) && Finite(rotation))
            _settings.SetDouble("RotationDegrees", rotation);
        _settings.SetBool("UseRoomHeightFallback", FallbackBox.IsChecked == true);
        _settings.Set("ExistingTags", (SkipRadio.IsChecked == true ? ExistingTagMode.Skip
            : ReplaceRadio.IsChecked == true ? ExistingTagMode.Replace : ExistingTagMode.Update).ToString());
        _settings.SetBool("DeleteOrphans", DeleteOrphansBox.IsChecked == true);
        if (WorksetBox.IsEnabled)
        {
            _settings.SetBool("UseWorkset", WorksetBox.IsChecked == true);
            // Pending workset names are not stored until placement, so an uncreated name never
            // becomes the saved choice.
            if (SelectedWorkset is not null && !SelectedWorkset.IsNew)
            {
                _settings.Set(ProjectKey("WorksetName"), SelectedWorkset.Name);
                _settings.Set(ProjectKey("WorksetId"), SelectedWorkset.Id?.ToString(CultureInfo.InvariantCulture));
            }
        }
        _settings.Save();
    }

    private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

    private static ModelSource? Find(IList<ModelSource> sources, string? key) =>
        key is null ? null : sources.FirstOrDefault(s => s.Key == key);

    /// <summary>
    /// Null or unknown text returns the fallback.
    /// </summary>
    private static T ParseEnum<T>(string? text, T fallback) where T : struct =>
        Enum.TryParse(text, out T value) ? value : fallback;

    /// <summary>
    /// Empty segments are dropped, so "A\t\tB" reads as two names.
    /// </summary>
    private static IEnumerable<string> SplitList(string? text) =>
        string.IsNullOrEmpty(text) ? [] : text.Split([ListSeparator], StringSplitOptions.RemoveEmptyEntries);

    private static string JoinList(IEnumerable<string> items) => string.Join(ListSeparator, items);

    /// <summary>
    /// Tries the current culture first, then the invariant one. Under German culture "1,5" parses
    /// as 1.5 and "1.5" falls through to invariant as 1.5. Under English culture "1,5" fails both
    /// attempts.
    /// </summary>
    private static bool TryParseNumber(string? text, out double value) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value) ||
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
}
