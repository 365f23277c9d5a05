/*
 * A WPF dialog that collects the options for placing king studs and headers around openings in a
 * Revit document, and hands them back as a StudRequest. The constructor restores choices from
 * UserSettings. Some keys are global, some are scoped to the project (path, or title if unsaved),
 * and phase and levels are also scoped to the model source. While the dialog is open, UpdateScope
 * recounts the openings in scope whenever a filter changes. Submit validates the options, builds
 * the request, sets Action and Request, and closes; OnPick closes with the Pick action and leaves
 * the source in the shared PickState. The _loading flag keeps handlers and autosave quiet while
 * controls are being filled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using SELTELOR.KingStuds.Infrastructure;
using SELTELOR.KingStuds.Services;

namespace SELTELOR.KingStuds.UI;

/// <summary>
/// Configuration window for EZ King Studs.
/// </summary>
public partial class KingStudWindow : Window
{
   /// <summary>
   /// Comma-separated list; Submit splits it on ',' and trims each entry.
   /// </summary>
   private const string DefaultWallKeywords = "Stud, Framing, MTL, Metal, Wood";
   /// <summary>
   /// An internal length in feet, so FormatLength shows 4.0 as 4' under feet-and-fractional-inches
   /// units.
   /// </summary>
   private const double DefaultDoubleWidth = 4.0;
   private const string DefaultWorkset = "EZ King Studs";
   /// <summary>
   /// Joins excluded level names in settings; a level name containing '|' would come back as two
   /// names.
   /// </summary>
   private const char ListSeparator = '|';

   private readonly UserSettings _settings;
   private readonly Document _doc;
   private readonly PickState _pickState;
   private readonly Units _units;
   /// <summary>
   /// The full path, or the title when the model has never been saved; it is appended to
   /// project-scoped setting keys.
   /// </summary>
   private readonly string _projectKey;

   /// <summary>
   /// Replaced by RebuildForSource for each source; unchecked items are what gets saved as excluded
   /// levels.
   /// </summary>
   private List<CheckItem> _levels = new();
   /// <summary>
   /// Starts true so handlers raised by InitializeComponent and by the restore steps return early;
   /// RebuildForSource and SetLevels set it again while they refill controls.
   /// </summary>
   private bool _loading = true;

   public KingStudWindow(Document doc, IList<ModelSource> sources, UserSettings settings, PickState pickState)
   {
      InitializeComponent();
      SELTELOR.Tutorials.TutorialHelp.Initialize(this, "King Studs",
         "Review opening scope and framing options before placing studs and headers.");
      _settings = settings;
      _doc = doc;
      _pickState = pickState;
      _units = doc.GetUnits();
      _projectKey = string.IsNullOrEmpty(doc.PathName) ? doc.Title : doc.PathName;

      DoorsBox.IsChecked = settings.GetBool("doors", true);
      WindowsBox.IsChecked = settings.GetBool("windows", true);
      CurtainWallsBox.IsChecked = settings.GetBool("curtainWalls", true);

      WallFilterBox.IsChecked = settings.GetBool("wallFilter", false);
      WallKeywordsBox.Text = settings.Get("wallKeywords") ?? DefaultWallKeywords;

      DoubleBox.IsChecked = settings.GetBool("double", false);
      DoubleWidthBox.Text = FormatLength(settings.GetDouble("doubleWidth", DefaultDoubleWidth));

      // Only a saved "Physical" selects index 1; a missing or other value selects index 0,
      // Clearances.
      OutputBox.SelectedIndex = settings.Get("output") == nameof(StudOutput.Physical) ? 1 : 0;
      SectionBox.SelectedIndex = settings.Get("section") == nameof(StudSection.Wood) ? 1 : 0;
      PhysicalHeaderBox.IsChecked = settings.GetBool("physicalHeader", true);
      // Runs while still loading, so it sets panel visibility without clearing the error text.
      OnOutputChanged(null, null);
      UnitsHint.Text = "Adds a second king stud one Stud Thickness further out on each side." +
         (_units.GetFormatOptions(SpecTypeId.Length).GetUnitTypeId() == UnitTypeId.FeetFractionalInches
            ? " Width in project units: 4' or 48\" (48 alone means feet)." : " Width in project units.");

      // Any saved value other than Rebuild, including none, selects Update.
      if (settings.Get("mode") == nameof(RerunMode.Rebuild)) RebuildRadio.IsChecked = true; else UpdateRadio.IsChecked = true;

      if (doc.IsWorkshared)
      {
         WorksetBox.IsChecked = settings.GetBool("useWorkset", false);
         LoadWorksets();
      }
      else
      {
         WorksetBox.IsChecked = false;
         // Disabling the box also makes SaveSettings skip the useWorkset key, so the preference
         // saved from a workshared model is kept.
         WorksetBox.IsEnabled = false;
         WorksetHint.Text = "This model is not workshared.";
      }

      SourceBox.ItemsSource = sources;
      // A source left in PickState by a pick round trip wins over the saved per-project source; an
      // unmatched key falls back to the first source.
      string? sourceKey = pickState.Source?.Key ?? settings.Get(ProjectKey("source"));
      SourceBox.SelectedItem = sources.FirstOrDefault(s => s.Key == sourceKey) ?? sources[0];
      if (pickState.UsePicked) PickedRadio.IsChecked = true; else FilteredRadio.IsChecked = true;

      // RebuildForSource returns at once while _loading is true, so the flag has to be cleared
      // first.
      _loading = false;
      RebuildForSource();
      // Runs again after loading, so UnitsHint ends with the output-specific text and the error
      // area is cleared.
      OnOutputChanged(null, null);

      // Autosave only saves once loading has finished.
      Persistence.DialogAutoSave.Attach(this, SaveSettings, () => !_loading,
         ex => Log.Warn("Settings autosave failed.", ex));
   }

   public WindowAction Action { get; private set; }
   public StudRequest? Request { get; private set; }

   private ModelSource? Source => SourceBox.SelectedItem as ModelSource;

   private string ProjectKey(string name) => name + "|" + _projectKey;

   private void OnOutputChanged(object? sender, SelectionChangedEventArgs? e)
   {
      // The handler can fire during InitializeComponent, before these named elements are assigned.
      if (PhysicalPanel is null || SteelPanel is null || WoodHint is null) return;
      bool physical = OutputBox.SelectedIndex == 1;
      // Index 0 is steel; only index 1 is wood.
      bool steel = SectionBox.SelectedIndex != 1;
      PhysicalPanel.Visibility = physical ? Visibility.Visible : Visibility.Collapsed;
      SteelPanel.Visibility = steel ? Visibility.Visible : Visibility.Collapsed;
      WoodHint.Visibility = steel ? Visibility.Collapsed : Visibility.Visible;
      if (UnitsHint is not null && _units is not null)
      {
         UnitsHint.Text = physical
            ? "Adds a second physical stud outside each jamb, using the section width. All lengths use project units."
            : "Adds a second king stud one Stud Thickness further out on each side. Width in project units.";
      }
      if (!_loading) ShowError(null);
   }

   /// <summary>
   /// For example, ScopeKey("phase") gives "phase|" + project key + "|" + source key, the same form
   /// OnSourceChanged writes for the source being left.
   /// </summary>
   private string ScopeKey(string name) => ProjectKey(name) + "|" + (Source?.Key ?? string.Empty);

   private void LoadWorksets()
   {
      List<WorksetChoice> choices;
      using (FilteredWorksetCollector collector = new FilteredWorksetCollector(_doc))
      {
         // Only user worksets are offered, sorted by name ignoring case.
         choices = collector.OfKind(WorksetKind.UserWorkset)
            .OrderBy(w => w.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(w => new WorksetChoice(w.Id, w.Name))
            .ToList();
      }

      // A null Id marks this entry as the "create new" choice.
      var createNew = new WorksetChoice(null, "Add a new workset...");
      choices.Add(createNew);

      // The project-scoped name takes precedence over the global one.
      string? savedName = _settings.Get(ProjectKey("worksetName")) ?? _settings.Get("worksetName");
      WorksetNameBox.Text = string.IsNullOrWhiteSpace(savedName) ? DefaultWorkset : savedName;

      WorksetChoiceBox.ItemsSource = choices;
      // Picks an existing workset whose name matches the saved name (or the default) ignoring
      // case. With no saved name it picks the active workset, or else the first entry. If a saved
      // name matches nothing, "Add a new workset" is picked with that name prefilled; for example,
      // a saved "Framing" not in this model leaves "Framing" in the name box.
      WorksetChoiceBox.SelectedItem = choices.FirstOrDefault(w => !w.IsNew
            && string.Equals(w.Label, savedName ?? DefaultWorkset, StringComparison.OrdinalIgnoreCase))
         ?? (string.IsNullOrWhiteSpace(savedName)
            ? choices.FirstOrDefault(w => w.Id == _doc.GetWorksetTable().GetActiveWorksetId()) ?? choices[0]
            : createNew);
   }

   private void OnWorksetChanged(object? sender, SelectionChangedEventArgs e)
   {
      // Can be raised during InitializeComponent, before these elements exist.
      if (NewWorksetPanel is null || WorksetHint is null) return;
      bool createNew = (WorksetChoiceBox.SelectedItem as WorksetChoice)?.IsNew == true;
      NewWorksetPanel.Visibility = createNew ? Visibility.Visible : Visibility.Collapsed;
      WorksetHint.Text = createNew
         ? "The new workset will be created when you place the studs."
         : "Worksets belong to the current model, including when openings come from a link.";
   }

   private void OnSourceChanged(object? sender, SelectionChangedEventArgs e)
   {
      if (_loading) return;
      // SaveSettings only stores the selected source, so the phase and excluded levels of the
      // source being left are saved here, before its lists are replaced.
      if (e.RemovedItems.Count > 0 && e.RemovedItems[0] is ModelSource previous)
      {
         _settings.Set(ProjectKey("phase") + "|" + previous.Key, (PhaseBox.SelectedItem as PhaseChoice)?.Phase?.Name ?? string.Empty);
         _settings.Set(ProjectKey("excludedLevels") + "|" + previous.Key,
            string.Join(ListSeparator.ToString(), _levels.Where(l => !l.IsChecked).Select(l => l.Label)));
      }
      // Picked element ids belong to the earlier source, so they are dropped when another source
      // is chosen.
      if (_pickState.Source is not null && !ReferenceEquals(_pickState.Source, Source))
      {
         _pickState.Picked.Clear();
         _pickState.Source = null;
      }
      RebuildForSource();
   }

   private void OnFilterChanged(object sender, RoutedEventArgs e) => UpdateScope();

   private void OnWallFilterToggled(object sender, RoutedEventArgs e) => UpdateScope();

   private void RebuildForSource()
   {
      if (_loading || Source is null) return;
      // Setting the phase selection and level items would otherwise trigger UpdateScope
      // repeatedly; it runs once at the end.
      _loading = true;

      // A null phase, shown as "Any phase", comes first and is the fallback when the saved phase
      // name is not found.
      var phases = new List<PhaseChoice> { new PhaseChoice(null) };
      phases.AddRange(Source.Phases.Select(p => new PhaseChoice(p)));
      PhaseBox.ItemsSource = phases;
      string? savedPhase = _settings.Get(ScopeKey("phase"));
      PhaseBox.SelectedItem = phases.FirstOrDefault(p => p.Phase is not null && p.Phase.Name == savedPhase) ?? phases[0];

      // Only excluded names are stored, so levels added since the last save start checked; names
      // are matched with ordinal comparison.
      var excluded = new HashSet<string>(Split(_settings.Get(ScopeKey("excludedLevels")), ListSeparator), StringComparer.Ordinal);
      _levels = Source.Levels
         .Select(l => new CheckItem(l.Name, l.Id, !excluded.Contains(l.Name), UpdateScope))
         .ToList();
      LevelList.ItemsSource = _levels;

      _loading = false;
      UpdateScope();
   }

   private void OnAllLevels(object sender, RoutedEventArgs e) => SetLevels(true);

   private void OnNoLevels(object sender, RoutedEventArgs e) => SetLevels(false);

   private void SetLevels(bool isChecked)
   {
      // Suppresses the per-item UpdateScope callbacks so the scope is recomputed once.
      _loading = true;
      foreach (CheckItem level in _levels) level.IsChecked = isChecked;
      _loading = false;
      UpdateScope();
   }

   private void OnPick(object sender, RoutedEventArgs e)
   {
      // Settings are saved before closing so the dialog reopens with the same choices; the source
      // kept in PickState is reselected by the constructor.
      SaveSettings();
      _pickState.Source = Source;
      _pickState.UsePicked = true;
      Action = WindowAction.Pick;
      Close();
   }

   private void OnClearPicked(object sender, RoutedEventArgs e)
   {
      _pickState.Picked.Clear();
      UpdateScope();
   }

   private void UpdateScope()
   {
      if (_loading || Source is null || RunButton is null) return;
      bool usePicked = PickedRadio.IsChecked == true;
      // In picked mode the phase and level controls are disabled, and ScopeRequest applies no
      // level filter.
      PhaseBox.IsEnabled = LevelList.IsEnabled = !usePicked;
      ClearButton.IsEnabled = _pickState.Picked.Count > 0;

      StudRequest scope = ScopeRequest();
      // Counts are made for every opening kind, so each checkbox label shows its count even when
      // unchecked. Only checked kinds add to the total. For example, 3 doors and 5 windows with
      // Windows unchecked gives "3 opening(s) in scope."
      Dictionary<OpeningKind, int> counts = Enum.GetValues(typeof(OpeningKind)).Cast<OpeningKind>()
         .ToDictionary(k => k, k => scope.Openings(k).Count());

      DoorsBox.Content = $"Doors ({counts[OpeningKind.Door]})";
      WindowsBox.Content = $"Windows ({counts[OpeningKind.Window]})";
      CurtainWallsBox.Content = $"Curtain walls ({counts[OpeningKind.CurtainWall]})";
      int shown = CheckedKinds().Sum(k => counts[k]);
      ScopeText.Text = usePicked && _pickState.Picked.Count == 0 ? "Pick openings in the model to use this option." : $"{shown} opening(s) in scope.";
      // Run is disabled when no checked opening is in scope.
      RunButton.IsEnabled = shown > 0;
      ShowError(null);
   }

   private IEnumerable<OpeningKind> CheckedKinds()
   {
      if (DoorsBox.IsChecked == true) yield return OpeningKind.Door;
      if (WindowsBox.IsChecked == true) yield return OpeningKind.Window;
      if (CurtainWallsBox.IsChecked == true) yield return OpeningKind.CurtainWall;
   }

   private StudRequest ScopeRequest()
   {
      var request = new StudRequest { Source = Source!, Phase = (PhaseBox.SelectedItem as PhaseChoice)?.Phase };
      // Levels is set only when at least one level is unchecked; with all levels checked it stays
      // unset.
      if (PickedRadio.IsChecked == true) request.Picked = new HashSet<ElementId>(_pickState.Picked);
      else if (_levels.Any(l => !l.IsChecked)) request.Levels = new HashSet<ElementId>(_levels.Where(l => l.IsChecked).Select(l => (ElementId)l.Value));
      return request;
   }

   private void OnPreview(object sender, RoutedEventArgs e) => Submit(WindowAction.Preview);

   private void OnRun(object sender, RoutedEventArgs e) => Submit(WindowAction.Run);

   /// <summary>
   /// Each check shows a message and returns, leaving the window open; only a request that passes
   /// every check is stored, and then the window closes.
   /// </summary>
   private void Submit(WindowAction action)
   {
      StudRequest request = ScopeRequest();
      foreach (OpeningKind kind in CheckedKinds()) request.Kinds.Add(kind);
      request.Mode = RebuildRadio.IsChecked == true ? RerunMode.Rebuild : RerunMode.Update;
      request.Output = OutputBox.SelectedIndex == 1 ? StudOutput.Physical : StudOutput.Clearances;
      if (request.Output == StudOutput.Physical)
      {
         try
         {
            bool steel = SectionBox.SelectedIndex != 1;
            request.Profile = PhysicalStudProfile.Standard(
               steel ? StudSection.ColdFormedSteel : StudSection.Wood,
               PhysicalHeaderBox.IsChecked == true);
            // The profile is checked against the application's short curve tolerance; an
            // InvalidOperationException raised while building it is also shown as an error.
            string? profileError = request.Profile.ValidationError(_doc.Application.ShortCurveTolerance, true);
            if (profileError is not null)
            {
               ShowError(profileError);
               return;
            }
         }
         catch (InvalidOperationException ex)
         {
            ShowError(ex.Message);
            return;
         }
      }

      if (request.Kinds.Count == 0)
      {
         ShowError("Check at least one kind of opening.");
         return;
      }
      // Rejects a request whose checked kinds have no matching openings under the current phase,
      // levels or picked set.
      if (!request.Kinds.Any(k => request.Openings(k).Any()))
      {
         ShowError(request.Picked is null
            ? "No openings of the checked kinds match the phase and levels chosen."
            : "Pick at least one door, window or curtain wall of the checked kinds.");
         return;
      }
      if (WallFilterBox.IsChecked == true)
      {
         // Empty entries are dropped, so "Stud, , Metal" becomes Stud and Metal; text with only
         // commas gives an empty list.
         request.WallTypeKeywords = Split(WallKeywordsBox.Text, ',').ToList();
         if (request.WallTypeKeywords.Count == 0)
         {
            ShowError("Type at least one wall type keyword, or turn the wall type filter off.");
            return;
         }
      }
      if (DoubleBox.IsChecked == true)
      {
         // Parsed in project units into an internal length. Under feet-and-fractional-inches a
         // bare 48 means 48 feet, as the hint says.
         if (!UnitFormatUtils.TryParse(_units, SpecTypeId.Length, DoubleWidthBox.Text, out double width) || width <= 0)
         {
            ShowError("The double king stud width is not a valid length.");
            return;
         }
         request.DoubleStudsWiderThan = width;
         // Rewrites the box in the project's canonical format.
         DoubleWidthBox.Text = FormatLength(width);
      }
      if (WorksetBox.IsChecked == true)
      {
         WorksetChoice? choice = WorksetChoiceBox.SelectedItem as WorksetChoice;
         if (choice is null)
         {
            ShowError("Choose a workset, or turn the workset option off.");
            return;
         }
         if (choice.IsNew)
         {
            string name = WorksetNameBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(name) || !NamingUtils.IsValidName(name))
            {
               ShowError("Enter a valid new workset name without these characters: { } [ ] | ; < > ? ` ~");
               return;
            }
            // An existing name has to be selected from the list instead of being created again.
            if (!WorksetTable.IsWorksetNameUnique(_doc, name))
            {
               ShowError("A workset with that name already exists. Select it from the workset list.");
               return;
            }
            // Only the name is passed on; the workset is created later, when the studs are placed.
            request.Workset = name;
         }
         else
         {
            request.ExistingWorksetId = choice.Id;
         }
      }
      // Records whether this run used picked openings, so the next dialog opens in the same mode.
      _pickState.UsePicked = request.Picked is not null;
      SaveSettings();
      Request = request;
      Action = action;
      Close();
   }

   private void SaveSettings()
   {
      _settings.SetBool("doors", DoorsBox.IsChecked == true);
      _settings.SetBool("windows", WindowsBox.IsChecked == true);
      _settings.SetBool("curtainWalls", CurtainWallsBox.IsChecked == true);
      _settings.SetBool("wallFilter", WallFilterBox.IsChecked == true);
      _settings.Set("wallKeywords", WallKeywordsBox.Text);
      _settings.SetBool("double", DoubleBox.IsChecked == true);
      // An invalid or non-positive width is not saved, so the previous saved width is kept.
      if (UnitFormatUtils.TryParse(_units, SpecTypeId.Length, DoubleWidthBox.Text, out double width) && width > 0)
         _settings.SetDouble("doubleWidth", width);
      _settings.Set("mode", RebuildRadio.IsChecked == true ? nameof(RerunMode.Rebuild) : nameof(RerunMode.Update));
      _settings.Set("output", OutputBox.SelectedIndex == 1 ? nameof(StudOutput.Physical) : nameof(StudOutput.Clearances));
      _settings.Set("section", SectionBox.SelectedIndex == 1 ? nameof(StudSection.Wood) : nameof(StudSection.ColdFormedSteel));
      _settings.SetBool("physicalHeader", PhysicalHeaderBox.IsChecked == true);
      if (WorksetBox.IsEnabled) _settings.SetBool("useWorkset", WorksetBox.IsChecked == true);
      // For a new workset the typed name is saved, so LoadWorksets can prefill it next time.
      if (WorksetChoiceBox.SelectedItem is WorksetChoice workset)
         _settings.Set(ProjectKey("worksetName"), workset.IsNew ? WorksetNameBox.Text.Trim() : workset.Label);
      if (Source is not null)
      {
         _settings.Set(ProjectKey("source"), Source.Key);
         _settings.Set(ScopeKey("phase"), (PhaseBox.SelectedItem as PhaseChoice)?.Phase?.Name ?? string.Empty);
         _settings.Set(ScopeKey("excludedLevels"), string.Join(ListSeparator.ToString(), _levels.Where(l => !l.IsChecked).Select(l => l.Label)));
      }
      _settings.Save();
   }

   private void ShowError(string? message)
   {
      ErrorText.Text = message;
      ErrorText.Visibility = message is null ? Visibility.Collapsed : Visibility.Visible;
   }

   /// <summary>
   /// Converts an internal length (feet) into display text in project units.
   /// </summary>
   private string FormatLength(double feet) => UnitFormatUtils.Format(_units, SpecTypeId.Length, feet, false);

   /// <summary>
   /// A null text gives no entries; entries are trimmed and empty ones removed.
   /// </summary>
   private static IEnumerable<string> Split(string? text, char separator)
      => (text ?? string.Empty).Split(separator).Select(s => s.Trim()).Where(s => s.Length > 0);

   /// <summary>
   /// A null Phase means no phase filter and is listed as "Any phase".
   /// </summary>
   private sealed class PhaseChoice
   {
      public PhaseChoice(Phase? phase) => Phase = phase;

      public Phase? Phase { get; }

      public override string ToString() => Phase?.Name ?? "Any phase";
   }

   /// <summary>
   /// A null Id marks the "Add a new workset" entry; other entries wrap an existing user workset.
   /// </summary>
   private sealed class WorksetChoice
   {
      public WorksetChoice(WorksetId? id, string label)
      {
         Id = id;
         Label = label;
      }

      public WorksetId? Id { get; }

      public string Label { get; }

      public bool IsNew => Id is null;
   }
}
