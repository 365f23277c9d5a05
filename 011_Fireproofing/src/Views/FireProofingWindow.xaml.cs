/*
 * Drives the fireproofing dialog: it fills the source-model, workset, level, category and
 * output-workset lists from the host document and its loaded links, restores and saves user
 * settings, and edits the ordered thickness rule list. Selecting a source model rebuilds its
 * workset and level lists and restores that source's last filters, while a pick session replaces
 * those filters with an explicit element list held in _picked. Running checks the inputs, gets
 * targets from the pick or from FireproofingService, resolves each member's thickness from the
 * rules or the default, converts it to Revit's internal feet and hands everything to the service.
 * The tracking tools check, regenerate, select or export shapes the service already tracks.
 * Thickness values in the text box and the rules grid are kept in the unit held by _units, and
 * switching units rescales both.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using SELTELOR.Persistence;
using SELTELOR.Tutorials;
using SELTELOR.UI;
using Fireproofing.Export;
using Fireproofing.Logging;
using Fireproofing.Services;
using Fireproofing.Settings;
using Microsoft.Win32;

namespace Fireproofing.Views
{
    /// <summary>
    /// Main window: steel scope, fire rating, thickness rules and tracking tools on one page.
    /// Progress shows in a progress reporter and the result shows as a Revit task dialog.
    /// </summary>
    public partial class FireProofingWindow : Window
    {
        private const string DialogTitle = "EZ Fireproofing";
        /// <summary>
        /// Placeholder entries placed first in the workset and level lists; choosing them means no
        /// filter, and they are also what gets saved when nothing is selected.
        /// </summary>
        private const string AllWorksets = "(All worksets)";
        private const string AllLevels = "(All levels)";
        /// <summary>
        /// First entry of the extra-category list; it has no key in _categories, so
        /// SelectedExtraCategory is null while it is chosen.
        /// </summary>
        private const string NoExtraCategory = "(None)";
        /// <summary>
        /// Exact inch-to-millimetre factor used when the unit box switches and the thickness values
        /// are rescaled.
        /// </summary>
        private const double MillimetersPerInch = 25.4;

        /// <summary>
        /// Display strings for the fire rating; the rules grid's rating column adds "Any" in front,
        /// and ApplySettings falls back to "2 hr" for a saved value not in this list.
        /// </summary>
        private static readonly string[] Ratings = { "1 hr", "2 hr", "3 hr", "4 hr" };

        // Offered in addition to columns and framing, for projects modeled with generic
        // categories.
        private static readonly BuiltInCategory[] ExtraCategories =
        {
            BuiltInCategory.OST_GenericModel,
        };

        // Views that contain no model: querying them for elements returns nothing.
        private static readonly ViewType[] NonModelViews =
        {
            ViewType.Undefined, ViewType.DrawingSheet, ViewType.Legend,
            ViewType.Schedule, ViewType.Internal, ViewType.ProjectBrowser,
            ViewType.SystemBrowser, ViewType.Walkthrough,
        };

        private readonly UIDocument _uidoc;
        private readonly Document _doc;
        private readonly FireproofingService _service;
        private readonly UserSettings _settings;
        private readonly ObservableCollection<ThicknessRule> _rules;
        /// <summary>
        /// Source models keyed by document title: loaded links plus the host, filled once by
        /// PopulateModels and read through SelectedModel.
        /// </summary>
        private readonly Dictionary<string, Document> _models = new Dictionary<string, Document>();
        /// <summary>
        /// Workset name to id for the currently selected source model only; cleared and refilled
        /// each time the source changes, so SelectedWorkset resolves names against that model.
        /// </summary>
        private readonly Dictionary<string, WorksetId> _worksets = new Dictionary<string, WorksetId>();
        /// <summary>
        /// Display name of each extra category that exists in the host document, mapped back to its
        /// built-in category.
        /// </summary>
        private readonly Dictionary<string, BuiltInCategory> _categories = new Dictionary<string, BuiltInCategory>();
        /// <summary>
        /// Current thickness unit, "in" or "mm"; it stays null until the constructor sets it, which
        /// lets CB_Units_SelectionChanged ignore early events.
        /// </summary>
        private string _units;

        // Picked elements; null means everything matching the filters.
        private List<FireproofTarget> _picked;

        public FireProofingWindow(UIDocument uidoc)
        {
            InitializeComponent();
            TutorialHelp.Initialize(this, "Fireproofing", "Configure steel scope, fire ratings and thickness rules before modeling fireproofing.");
            _uidoc = uidoc;
            _doc = uidoc.Document;
            _service = new FireproofingService(_doc);
            // Settings must be loaded before any list is populated, because selecting a source
            // model raises C_Link_SelectionChanged, which reads _settings to save and restore
            // filters.
            _settings = SettingsStore.Load();
            // The grid edits this collection; its order and contents are written back to
            // _settings.Rules only when SaveSettings runs.
            _rules = new ObservableCollection<ThicknessRule>(_settings.Rules);

            // The rating column offers "Any" before the four ratings; the main rating box below
            // does not.
            ColRating.ItemsSource = new List<string> { "Any" }.Concat(Ratings).ToList();
            ColTarget.ItemsSource = Enum.GetValues(typeof(RuleTarget));
            RulesGrid.ItemsSource = _rules;

            CB_Rating.ItemsSource = Ratings;
            CB_Profile.ItemsSource = new[] { "Contour (spray)", "Box (board)" };
            // An unknown saved value falls back to inches.
            _units = _settings.Units == "mm" ? "mm" : "in";
            CB_Units.ItemsSource = new[] { "in", "mm" };
            CB_Units.SelectedItem = _units;
            UpdateThicknessHeader();

            // Order matters: categories and models must be listed before ApplySettings can select
            // the saved ones, and selecting the first model here already fills the workset and
            // level lists.
            PopulateCategories();
            PopulateModels();
            PopulateOutputWorksets();
            ApplySettings();
            // Autosave passes false, so it saves without forcing the rules grid to commit a cell
            // still being edited; its failures are only logged.
            DialogAutoSave.Attach(this, () => SaveSettings(false), null, ex => Log.Warn("Settings autosave failed.", ex));
        }

        // ----- models -----

        /// <summary>The model containing the steel: the host document or one of its links.</summary>
        private Document SelectedModel => C_Link.SelectedItem is string title && _models.TryGetValue(title, out Document model) ? model : null;

        /// <summary>
        /// Null while "(None)" or nothing is selected, since only real category names are keys in
        /// _categories.
        /// </summary>
        private BuiltInCategory? SelectedExtraCategory =>
            CB_Cat.SelectedItem is string name && _categories.TryGetValue(name, out BuiltInCategory c) ? c : (BuiltInCategory?)null;

        private void PopulateModels()
        {
            // GetLinkDocument returns null for links that are not loaded, so only loaded links
            // become selectable sources.
            var links = new FilteredElementCollector(_doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>()
                .Select(i => i.GetLinkDocument()).Where(d => d != null);
            foreach (Document d in links)
            {
                // Two instances of the same link share one document.
                if (!_models.ContainsKey(d.Title)) _models.Add(d.Title, d);
            }

            // Links are sorted by title ignoring case, so SelectedIndex 0 below picks the first
            // link alphabetically, or the host when there are no loaded links. Example: links
            // "Steel B" and "steel A" with host "Arch" are listed as steel A, Steel B, Arch.
            var items = _models.Keys.OrderBy(t => t, StringComparer.CurrentCultureIgnoreCase).ToList();

            // The host model itself is listed after the links.
            if (!_models.ContainsKey(_doc.Title))
            {
                _models.Add(_doc.Title, _doc);
                items.Add(_doc.Title);
            }

            C_Link.ItemsSource = items;
            // Setting the index raises C_Link_SelectionChanged, which fills the workset and level
            // lists for this model.
            C_Link.SelectedIndex = 0;
        }

        private void PopulateModelLists(Document model)
        {
            // Clearing first drops names from the previous source, so a workset name that only
            // existed there can no longer resolve to an id.
            _worksets.Clear();
            var worksets = new List<string> { AllWorksets };
            // A model without worksharing offers only the all-worksets entry.
            if (model != null && model.IsWorkshared)
            {
                foreach (Workset w in new FilteredWorksetCollector(model).OfKind(WorksetKind.UserWorkset))
                {
                    _worksets[w.Name] = w.Id;
                    worksets.Add(w.Name);
                }
            }
            C_Workset.ItemsSource = worksets;
            C_Workset.SelectedIndex = 0;

            var levels = new List<string> { AllLevels };
            if (model != null)
            {
                // Levels are listed by rising elevation; Distinct keeps one entry when two levels
                // share a name, and the level filter is later passed as a name.
                levels.AddRange(new FilteredElementCollector(model).OfClass(typeof(Level)).Cast<Level>()
                    .OrderBy(l => l.Elevation).Select(l => l.Name).Distinct());
            }
            C_Level.ItemsSource = levels;
            C_Level.SelectedIndex = 0;

            // Restore the workset/level the user last chose for this source, if it still exists.
            string source = SourceSettingsKey(model?.Title);
            // The key joins host and source, so the same link remembers different choices under
            // different host projects; a saved name that no longer exists leaves the all entry
            // selected.
            if (_settings.SourceWorksets.TryGetValue(source, out string workset) && worksets.Contains(workset))
                C_Workset.SelectedItem = workset;
            if (_settings.SourceLevels.TryGetValue(source, out string level) && levels.Contains(level))
                C_Level.SelectedItem = level;
        }

        private void PopulateCategories()
        {
            foreach (BuiltInCategory bic in ExtraCategories)
            {
                // A category missing from the document gives null and is left out, so the list may
                // hold only "(None)".
                Category c = Category.GetCategory(_doc, bic);
                if (c != null) _categories[c.Name] = bic;
            }
            var items = new List<string> { NoExtraCategory };
            items.AddRange(_categories.Keys.OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase));
            CB_Cat.ItemsSource = items;
            CB_Cat.SelectedIndex = 0;
        }

        private void PopulateOutputWorksets(string selectedName = null)
        {
            // Each choice is one of three kinds: no Id means the host's active workset, an Id
            // names that existing workset, and CreateNew means the name typed in TB_NewWorkset is
            // created when modeling runs.
            var choices = new List<OutputWorksetChoice>();
            if (_doc.IsWorkshared)
            {
                // The active workset's name is only shown in the first entry's label; the entry
                // itself carries no Id, so btnRun_Click leaves outputId null for it.
                Workset active = _doc.GetWorksetTable().GetWorkset(_doc.GetWorksetTable().GetActiveWorksetId());
                choices.Add(new OutputWorksetChoice { Name = "Use active workset (" + active?.Name + ")" });
                choices.AddRange(new FilteredWorksetCollector(_doc).OfKind(WorksetKind.UserWorkset)
                    .OrderBy(w => w.Name, StringComparer.CurrentCultureIgnoreCase)
                    .Select(w => new OutputWorksetChoice { Name = w.Name, Id = w.Id.IntegerValue }));
                choices.Add(new OutputWorksetChoice { Name = "Create new workset...", CreateNew = true });
            }
            else
            {
                choices.Add(new OutputWorksetChoice { Name = "Worksharing is not enabled" });
            }

            C_OutputWorkset.ItemsSource = choices;
            // Only an entry with an Id can match selectedName, so the active and create-new
            // entries are never restored; an unknown or null name selects the first entry.
            C_OutputWorkset.SelectedItem = choices.FirstOrDefault(w => w.Id.HasValue && w.Name == selectedName) ?? choices[0];
            // Without worksharing the list is disabled and holds a single label-only entry.
            C_OutputWorkset.IsEnabled = _doc.IsWorkshared;
            TB_WorksetHelp.Text = _doc.IsWorkshared
                ? "Destination: " + _doc.Title + ". New worksets are created when modeling runs."
                : "Enable worksharing in the host model to choose or create a workset.";
        }

        private void C_Link_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // RemovedItems holds the previous source title, so its workset and level choices are
            // saved before the lists are rebuilt for the new one; the _settings check covers
            // events raised before the constructor loads settings.
            if (_settings != null && e.RemovedItems.Count > 0) SaveSourceFilters(e.RemovedItems[0] as string);
            PopulateModelLists(SelectedModel);
            // Picked elements belong to the old source, so any selection is dropped.
            ClearSelection();
        }

        // ----- settings -----

        private void ApplySettings()
        {
            // Selecting the saved model raises C_Link_SelectionChanged, which restores that
            // model's workset and level filters.
            if (_settings.LastModel != null && _models.ContainsKey(_settings.LastModel))
                C_Link.SelectedItem = _settings.LastModel;
            // A category saved earlier but not present in this document is ignored.
            if (_settings.ExtraCategory != null && _categories.ContainsKey(_settings.ExtraCategory))
                CB_Cat.SelectedItem = _settings.ExtraCategory;
            // A missing or unknown saved rating falls back to "2 hr".
            CB_Rating.SelectedItem = Ratings.Contains(_settings.Rating) ? _settings.Rating : "2 hr";
            // Written in the current culture; TryParse reads it back with that culture first.
            TB_FPThickness.Text = _settings.DefaultThickness.ToString("0.###", CultureInfo.CurrentCulture);
            // Index 1 is the box entry and 0 the contour entry, matching the order set in the
            // constructor.
            CB_Profile.SelectedIndex = _settings.Profile == FireproofProfile.Box ? 1 : 0;
            ifc_based.IsChecked = _settings.IfcWorkflow;
            rvt_based.IsChecked = !_settings.IfcWorkflow;
            TB_Material.Text = _settings.MaterialKeyword ?? string.Empty;
            CK_SkipTop.IsChecked = _settings.SkipTopFlange;
            CK_Replace.IsChecked = _settings.ReplaceExisting;
            CK_ActiveView.IsChecked = _settings.ActiveViewOnly;
            // The output list is rebuilt only when a workset name was saved, so that name can be
            // selected; otherwise the first entry chosen earlier stays.
            if (_settings.FireproofingWorkset != null) PopulateOutputWorksets(_settings.FireproofingWorkset);
        }

        private void SaveSettings(bool commit = true)
        {
            // Committing first puts any half-edited cell into _rules before the list is copied
            // below.
            if (commit) CommitRuleEdits();
            // Stores the current source's workset and level choices under its key.
            SaveSourceFilters(C_Link.SelectedItem as string);
            _settings.LastModel = C_Link.SelectedItem as string;
            // Only an existing workset is remembered by name; the active-workset and create-new
            // entries save null.
            _settings.FireproofingWorkset = (C_OutputWorkset.SelectedItem as OutputWorksetChoice)?.Id.HasValue == true
                ? (C_OutputWorkset.SelectedItem as OutputWorksetChoice).Name : null;
            // The category name is saved only when it maps to a real category, so "(None)" saves
            // null.
            _settings.ExtraCategory = SelectedExtraCategory.HasValue ? CB_Cat.SelectedItem as string : null;
            _settings.Units = _units;
            // An unparsable, zero, negative or infinite thickness keeps the previous saved default
            // instead of overwriting it.
            if (TryParse(TB_FPThickness.Text, out double t) && t > 0 && !double.IsInfinity(t))
                _settings.DefaultThickness = t;
            _settings.Rating = CB_Rating.SelectedItem as string;
            _settings.Profile = SelectedProfile;
            _settings.IfcWorkflow = ifc_based.IsChecked == true;
            _settings.MaterialKeyword = TB_Material.Text;
            _settings.SkipTopFlange = CK_SkipTop.IsChecked == true;
            _settings.ReplaceExisting = CK_Replace.IsChecked == true;
            _settings.ActiveViewOnly = CK_ActiveView.IsChecked == true;
            // Copies the rules in grid order, the same order btnRun_Click hands to
            // ThicknessRuleEngine.
            _settings.Rules = _rules.ToList();
            SettingsStore.Save(_settings);
        }

        /// <summary>
        /// Example: a host saved at path P with source "Steel" gives "P|Steel"; a host that has not
        /// been saved yet uses its title in place of the path.
        /// </summary>
        private string SourceSettingsKey(string model) =>
            (string.IsNullOrEmpty(_doc.PathName) ? _doc.Title : _doc.PathName) + "|" + model;

        private void SaveSourceFilters(string model)
        {
            // A null title means no source was selected, so there is nothing to key the choices
            // by.
            if (model == null) return;
            string key = SourceSettingsKey(model);
            // A missing selection is saved as the all entry.
            _settings.SourceWorksets[key] = C_Workset.SelectedItem as string ?? AllWorksets;
            _settings.SourceLevels[key] = C_Level.SelectedItem as string ?? AllLevels;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Closing commits pending grid edits and saves everything, including the current
            // source's filters.
            SaveSettings();
        }

        /// <summary>
        /// Any index other than 1 is treated as contour, including -1 when nothing is selected.
        /// </summary>
        private FireproofProfile SelectedProfile =>
            CB_Profile.SelectedIndex == 1 ? FireproofProfile.Box : FireproofProfile.Contour;

        // ----- units -----

        private void CB_Units_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Returns on a non-string item, on an unchanged unit, or while _units is still null
            // during construction.
            if (!(CB_Units.SelectedItem is string newUnits) || newUnits == _units || _units == null) return;
            // Commit first so a value still being typed in the grid is rescaled along with the
            // rest.
            CommitRuleEdits();
            // Example: 0.625 in becomes 15.875 mm, shown as "15.9"; going back, 15.9 mm becomes
            // 0.62598 in, shown as "0.626".
            double ratio = newUnits == "mm" ? MillimetersPerInch : 1d / MillimetersPerInch;
            string format = newUnits == "mm" ? "0.#" : "0.###";
            // An unparsable text box is left as typed.
            if (TryParse(TB_FPThickness.Text, out double t))
                TB_FPThickness.Text = (t * ratio).ToString(format, CultureInfo.CurrentCulture);
            foreach (ThicknessRule rule in _rules)
                rule.Thickness = double.Parse((rule.Thickness * ratio).ToString(format, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
            // Redraws the grid so the rescaled rule values appear.
            RulesGrid.Items.Refresh();
            // The unit changes only after the values are rescaled, so Label and ToFeet read the
            // new unit together with the new numbers.
            _units = newUnits;
            UpdateThicknessHeader();
        }

        private void UpdateThicknessHeader()
        {
            ColThickness.Header = "Thickness (" + _units + ")";
        }

        private static bool TryParse(string text, out double value)
        {
            // Tries the user's culture first, then invariant. Example: under a culture with a
            // comma decimal mark, "0.75" fails the first parse, because NumberStyles.Float allows
            // no group separators, and the invariant parse gives 0.75; null text fails both.
            return double.TryParse(text?.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out value)
                || double.TryParse(text?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Revit stores lengths in feet. Example: 0.75 in inches gives 0.0625; 19 in millimetres
        /// gives about 0.0623.
        /// </summary>
        private double ToFeet(double value) => UnitUtils.ConvertToInternalUnits(value, Metric ? UnitTypeId.Millimeters : UnitTypeId.Inches);

        private bool Metric => _units == "mm";

        /// <summary>
        /// Example: 0.75 gives 0.75" in inches, and 19.05 gives 19.1 mm in millimetres.
        /// </summary>
        private string Label(double value) => Metric ? $"{value:0.#} mm" : $"{value:0.###}\"";

        private void CommitRuleEdits()
        {
            // Committing the cell and then the row ends any edit in progress, so its value reaches
            // the ThicknessRule before the caller reads or changes _rules.
            RulesGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Cell, true);
            RulesGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
        }

        // ----- rule editor -----

        private void btnAddRule_Click(object sender, RoutedEventArgs e)
        {
            CommitRuleEdits();
            // A new rule starts from the current rating and default thickness; an unparsable
            // default gives 0, and a null rating becomes "Any".
            var rule = new ThicknessRule
            {
                Rating = CB_Rating.SelectedItem as string ?? "Any",
                AppliesTo = RuleTarget.Any,
                Thickness = TryParse(TB_FPThickness.Text, out double t) ? t : 0,
            };
            _rules.Add(rule);
            // Selecting and scrolling to the new row lets it be edited at once.
            RulesGrid.SelectedItem = rule;
            RulesGrid.ScrollIntoView(rule);
        }

        private void btnRemoveRule_Click(object sender, RoutedEventArgs e)
        {
            CommitRuleEdits();
            // With no row selected nothing is removed.
            if (RulesGrid.SelectedItem is ThicknessRule rule) _rules.Remove(rule);
        }

        private void btnRuleUp_Click(object sender, RoutedEventArgs e)
        {
            CommitRuleEdits();
            if (!(RulesGrid.SelectedItem is ThicknessRule rule)) return;
            int i = _rules.IndexOf(rule);
            // The top rule cannot move up; reselecting keeps the moved row highlighted.
            if (i > 0)
            {
                _rules.Move(i, i - 1);
                RulesGrid.SelectedItem = rule;
            }
        }

        // ----- selection -----

        private void btnSelect_Click(object sender, RoutedEventArgs e)
        {
            Document picking = SelectedModel;
            if (picking == null) return;

            // Only steel categories (and the extra category) can be picked, in the host or inside the chosen link.
            var allowed = new HashSet<BuiltInCategory>(FireproofingService.FramingCategories.Concat(FireproofingService.ColumnCategories));
            if (SelectedExtraCategory.HasValue) allowed.Add(SelectedExtraCategory.Value);
            var filter = new SteelSelectionFilter(_doc, picking, allowed);
            // Picking in the host selects elements directly; in a link, Revit returns references
            // to elements inside it, which the filter checks through the link instance.
            bool local = picking.Equals(_doc);
            ObjectType picked = local ? ObjectType.Element : ObjectType.LinkedElement;

            Hide();
            try
            {
                IList<Reference> refs = _uidoc.Selection.PickObjects(picked, filter,
                    "Select steel columns and framing in " + picking.Title + ", then click Finish");
                var targets = new List<FireproofTarget>();
                foreach (Reference r in refs)
                {
                    // Host references resolve in the host document, and the target gets no link
                    // instance.
                    if (local)
                    {
                        Element element = _doc.GetElement(r);
                        if (element != null) targets.Add(new FireproofTarget(element, null));
                    }
                    else
                    {
                        // For a linked pick, ElementId names the link instance in the host and
                        // LinkedElementId the element inside the link document; the instance is
                        // kept with the target.
                        var link = _doc.GetElement(r.ElementId) as RevitLinkInstance;
                        Element element = link?.GetLinkDocument()?.GetElement(r.LinkedElementId);
                        if (element != null) targets.Add(new FireproofTarget(element, link));
                    }
                }
                // When no reference resolves to an element, the scope goes back to the filters.
                if (targets.Count == 0)
                {
                    TaskDialog.Show(DialogTitle, "No structural columns or framing were selected.");
                    ClearSelection();
                    return;
                }

                // From here on the run uses this list instead of collecting, so the filters that
                // no longer apply are disabled.
                _picked = targets;
                TB_Scope.Text = $"{targets.Count} selected element(s). Steel workset, level and view filters are ignored while a selection is active.";
                C_Workset.IsEnabled = C_Level.IsEnabled = CK_ActiveView.IsEnabled = false;
                btnunSelect.IsEnabled = true;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Esc: just come back.
            }
            finally
            {
                // Hiding ended the modal loop the command waits in: come back modal, so Run stays inside the command.
                ShowDialog();
            }
        }

        private void btnunSelect_Click(object sender, RoutedEventArgs e)
        {
            ClearSelection();
        }

        private void ClearSelection()
        {
            // A null _picked makes btnRun_Click collect by the workset, level, category and view
            // filters again.
            _picked = null;
            TB_Scope.Text = "All matching elements in the model.";
            C_Workset.IsEnabled = C_Level.IsEnabled = CK_ActiveView.IsEnabled = true;
            btnunSelect.IsEnabled = false;
        }

        /// <summary>
        /// Collects the steel, asks for confirmation, models the fireproofing and shows the result.
        /// </summary>
        private void btnRun_Click(object sender, RoutedEventArgs e)
        {
            Document model = SelectedModel;
            if (model == null)
            {
                TaskDialog.Show(DialogTitle, "Select the model that contains the steel.");
                return;
            }
            // Checked before anything is saved or collected, so a bad value leaves the model and
            // the settings untouched.
            if (!TryParse(TB_FPThickness.Text, out double defaultThickness) || defaultThickness <= 0)
            {
                TaskDialog.Show(DialogTitle, "Enter a default thickness greater than zero.");
                return;
            }

            View activeView = null;
            // The active-view limit applies only to collected scope; a picked selection ignores
            // it.
            if (_picked == null && CK_ActiveView.IsChecked == true)
            {
                activeView = _doc.ActiveView;
                if (activeView == null || NonModelViews.Contains(activeView.ViewType))
                {
                    TaskDialog.Show(DialogTitle, "The active view shows no model elements. Open a plan, section or 3D view, or clear \"Only elements visible in the active view\".");
                    return;
                }
            }

            // Saving before the run keeps the settings even if modeling fails.
            SaveSettings();
            string rating = CB_Rating.SelectedItem as string ?? string.Empty;
            var engine = new ThicknessRuleEngine(_rules);
            FireproofProfile profile = SelectedProfile;
            bool skipTop = CK_SkipTop.IsChecked == true;
            bool ifc = ifc_based.IsChecked == true;
            // Incremented inside the per-member callback for every member whose thickness came
            // from a rule, then passed to ShowResult.
            int byRule = 0;

            try
            {
                var outputChoice = C_OutputWorkset.SelectedItem as OutputWorksetChoice;
                // Only an entry with an Id names an output workset; the active-workset entry
                // leaves outputId null.
                WorksetId outputId = _doc.IsWorkshared && outputChoice?.Id != null ? new WorksetId(outputChoice.Id.Value) : null;
                // A create-new choice passes the trimmed name typed in TB_NewWorkset.
                string newWorksetName = _doc.IsWorkshared && outputChoice?.CreateNew == true ? TB_NewWorkset.Text.Trim() : null;
                // Validation runs before collecting, so a bad workset choice stops the run before
                // anything is counted or confirmed.
                FireproofWorksets.Validate(_doc, outputId, newWorksetName);

                // Picked elements, or everything matching the workset, level, category and view filters.
                string levelChoice = C_Level.SelectedItem as string;
                // The all-levels entry becomes null, meaning no level filter.
                List<FireproofTarget> targets = _picked
                    ?? _service.Collect(model, SelectedWorkset(), SelectedExtraCategory, activeView,
                        levelChoice == AllLevels ? null : levelChoice);
                if (targets.Count == 0)
                {
                    TaskDialog.Show(DialogTitle, "No structural columns or framing were found with these settings.");
                    return;
                }
                // Declining the confirmation returns without modeling; the summary names the
                // fireproofing workset as the new name or the chosen entry's label.
                if (!PluginWindow.Confirm(this,
                    $"Source: {model.Title}\n" +
                    $"Candidate steel elements: {targets.Count}\n" +
                    $"Fire rating: {rating}\n" +
                    $"Default thickness: {Label(defaultThickness)}\n" +
                    $"Thickness rules: {_rules.Count}\n" +
                    $"Fireproofing workset: {(newWorksetName != null ? newWorksetName + " (new)" : outputChoice?.Name)}\n",
                    CK_Replace.IsChecked == true ? "Existing fireproofing for this scope will be replaced." : "Existing fireproofing will be kept.")) return;

                FireproofingResult result;
                using (var progress = new ProgressReporter(DialogTitle))
                {
                    // The callback runs once per target and builds its MemberSpec: a rule match
                    // wins, otherwise the default applies, and both stay in the display unit until
                    // ToFeet converts them. Example: a rule giving 1.25 in yields about 0.1042 ft
                    // in the model and the label 1.25".
                    result = _service.Run(targets, target =>
                    {
                        double? thickness = engine.Match(rating, target.IsColumn, target.Section);
                        if (thickness != null) byRule++;
                        double ft = thickness ?? defaultThickness;
                        return new MemberSpec
                        {
                            Thickness = ToFeet(ft),
                            ThicknessLabel = Label(ft),
                            Rating = rating,
                            Profile = profile,
                            SkipTopFlange = skipTop,
                            IfcWorkflow = ifc,
                        };
                    }, new RunOptions
                    {
                        CheckMaterial = true,
                        MaterialKeyword = TB_Material.Text,
                        ReplaceExisting = CK_Replace.IsChecked == true,
                        OutputWorksetId = outputId,
                        NewWorksetName = newWorksetName,
                    }, progress, null, null);
                }
                // The output list is rebuilt unless a new workset was requested and the result
                // names none; the entry reselected is the result's workset, or else the existing
                // one that was chosen.
                if (newWorksetName == null || result.OutputWorksetName != null)
                    PopulateOutputWorksets(result.OutputWorksetName ?? (outputId != null ? outputChoice.Name : null));
                // Saving again stores the workset reselected above.
                SaveSettings();
                ShowResult(result, byRule);
            }
            catch (OperationCanceledException)
            {
                TaskDialog.Show(DialogTitle, "Cancelled. Nothing was changed.");
            }
            catch (ArgumentException ex)
            {
                // ArgumentException messages are shown as they are, without logging.
                TaskDialog.Show(DialogTitle, ex.Message);
            }
            catch (Exception ex)
            {
                // Any other failure is logged and its message shown with the log file location.
                Log.Error("Fireproofing run failed.", ex);
                TaskDialog.Show(DialogTitle, "Fireproofing failed: " + ex.Message + "\n\nDetails are in " + Log.CurrentFile);
            }
        }

        /// <summary>Workset filter from the combo box, resolved against whichever model is being fireproofed.</summary>
        private WorksetId SelectedWorkset()
        {
            // Returns null for the all entry or for a name not in the current source's workset
            // list, meaning no workset filter.
            return C_Workset.SelectedItem is string name && _worksets.TryGetValue(name, out WorksetId id) ? id : null;
        }

        /// <summary>Area and volume in current display units.</summary>
        private string Quantities(double area, double volume)
        {
            // Revit reports area in square feet and volume in cubic feet; metric converts them,
            // imperial shows them directly.
            if (Metric)
                return $"{UnitUtils.ConvertFromInternalUnits(area, UnitTypeId.SquareMeters):N1} m² covered, {UnitUtils.ConvertFromInternalUnits(volume, UnitTypeId.CubicMeters):N2} m³";
            // Board feet are twelve per cubic foot. Example: 2.5 ft³ shows as 30 board feet.
            return $"{area:N0} ft² covered, {volume:N1} ft³ ({volume * 12:N0} board feet)";
        }

        private void ShowResult(FireproofingResult r, int byRule)
        {
            var lines = new List<string>
            {
                $"Fireproofing created for {r.Created} of {r.Members} member(s) in {r.Elapsed.TotalSeconds:0.0} s.",
                Quantities(r.Area, r.Volume) + ".",
            };
            // Optional lines appear only for non-zero counts.
            if (byRule > 0) lines.Add(
                $"{byRule} member(s) took their thickness from a rule; the rest used the default.");
            if (r.Replaced > 0) lines.Add($"{r.Replaced} shape(s) from an earlier run were replaced.");
            if (r.Removed > 0) lines.Add($"{r.Removed} orphaned shape(s) were removed.");
            if (r.OutputWorksetName != null) lines.Add("Fireproofing workset: " + r.OutputWorksetName + ".");
            if (r.NotSteel > 0) lines.Add($"{r.NotSteel} member(s) skipped: material is not steel.");
            if (r.NoGeometry > 0) lines.Add($"{r.NoGeometry} member(s) skipped: no usable cross-section (try the other workflow).");
            if (r.Failed > 0) lines.Add($"{r.Failed} member(s) failed; details are in {Log.CurrentFile}");
            lines.Add("The whole run is one undo step.");
            TaskDialog.Show(DialogTitle, string.Join("\n", lines));
            // The window closes after every result, including a regenerate started from the check
            // tool.
            Close();
        }

        // ----- tracking tools -----

        private void btnCheck_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                List<ShapeEntry> entries = _service.CheckShapes();
                if (entries.Count == 0)
                {
                    TaskDialog.Show(DialogTitle, "This model has no tracked fireproofing yet. Shapes created from now on are tracked.");
                    return;
                }

                // Only Changed and SourceDeleted count as out of date; shapes in unloaded links
                // are reported separately and not judged.
                int current = entries.Count(x => x.State == ShapeState.Current);
                int stale = entries.Count(x => x.State == ShapeState.Changed);
                int deleted = entries.Count(x => x.State == ShapeState.SourceDeleted);
                int unloaded = entries.Count(x => x.State == ShapeState.LinkNotLoaded);

                var dialog = new TaskDialog(DialogTitle)
                {
                    MainInstruction = stale + deleted == 0
                        ? $"All {current} fireproofing shape(s) are up to date."
                        : $"{stale + deleted} of {entries.Count} fireproofing shape(s) are out of date.",
                    MainContent = $"Up to date: {current}\n" +
                        $"Steel edited, retyped or moved: {stale}\n" +
                        $"Steel deleted: {deleted}" +
                        (unloaded > 0 ? $"\nIn links that are not loaded (not checked): {unloaded}" : string.Empty),
                    CommonButtons = TaskDialogCommonButtons.Close,
                };
                // The two actions appear only when something is out of date; otherwise only Close
                // is offered.
                if (stale + deleted > 0)
                {
                    dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Regenerate", $"Rebuild {stale} shape(s) with the settings they were created with and delete {deleted} orphan(s). One undo step.");
                    dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Select them", "Selects the out-of-date shapes in the model so you can review them first.");
                }

                TaskDialogResult result = dialog.Show();
                if (result == TaskDialogResult.CommandLink1)
                {
                    FireproofingResult r;
                    // Every entry goes to Regenerate, current ones included.
                    using (var progress = new ProgressReporter(DialogTitle)) r = _service.Regenerate(entries, progress);
                    ShowResult(r, 0);
                }
                else if (result == TaskDialogResult.CommandLink2)
                {
                    // Selects only the changed and orphaned shapes, by their shape ids.
                    _uidoc.Selection.SetElementIds(entries
                        .Where(x => x.State == ShapeState.Changed || x.State == ShapeState.SourceDeleted)
                        .Select(x => x.ShapeId).ToList());
                    // The selection only becomes visible once this window is closed.
                    TaskDialog.Show(DialogTitle, "The out-of-date shapes are selected. Close this window to review them.");
                }
            }
            catch (OperationCanceledException)
            {
                TaskDialog.Show(DialogTitle, "Cancelled. Nothing was changed.");
            }
            catch (Exception ex)
            {
                Log.Error("Out-of-date check failed.", ex);
                TaskDialog.Show(DialogTitle, "The check failed: " + ex.Message + "\n\nDetails are in " + Log.CurrentFile);
            }
        }

        private void btnExport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                List<ShapeRecord> records = _service.AllRecords();
                if (records.Count == 0)
                {
                    TaskDialog.Show(DialogTitle, "This model has no tracked fireproofing to export. Run the tool first.");
                    return;
                }
                var dialog = new SaveFileDialog
                {
                    Title = "Export fireproofing quantities",
                    Filter = "Excel workbook (*.xlsx)|*.xlsx",
                    FileName = _doc.Title + " Fireproofing Quantities.xlsx",
                };
                // Cancelling the save dialog stops quietly.
                if (dialog.ShowDialog(this) != true) return;

                // The unit flag follows the current display unit.
                QuantityExport.Write(dialog.FileName, records, Metric);
                // The summary totals area and volume over all records in the current unit.
                TaskDialogResult openIt = TaskDialog.Show(DialogTitle,
                    $"Exported {records.Count} member(s): {Quantities(records.Sum(r => r.Area), records.Sum(r => r.Volume))}.\n\nOpen the workbook now?",
                    TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No);
                // Shell execute opens the workbook in the application registered for .xlsx files.
                if (openIt == TaskDialogResult.Yes) System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Log.Error("Quantity export failed.", ex);
                TaskDialog.Show(DialogTitle, "The export failed: " + ex.Message);
            }
        }

        /// <summary>Lets only steel (and the extra category) be picked, in the host or inside the chosen link.</summary>
        private sealed class SteelSelectionFilter : ISelectionFilter
        {
            private readonly Document _host;
            /// <summary>
            /// The chosen source model, which may be the host itself.
            /// </summary>
            private readonly Document _model;
            private readonly HashSet<BuiltInCategory> _allowed;

            public SteelSelectionFilter(Document host, Document model, HashSet<BuiltInCategory> allowed)
            {
                _host = host;
                _model = model;
                _allowed = allowed;
            }

            /// <summary>
            /// Null elements and elements without a category are refused.
            /// </summary>
            private bool Allowed(Element e) => e?.Category != null && _allowed.Contains(e.Category.BuiltInCategory);

            public bool AllowElement(Element elem)
            {
                // For host picking each element is judged by its category.
                if (_model.Equals(_host)) return Allowed(elem);
                // Inside a link only the instance of the chosen link passes; the element itself is checked by reference.
                return elem is RevitLinkInstance link && (link.GetLinkDocument()?.Equals(_model) ?? false);
            }

            public bool AllowReference(Reference reference, XYZ position)
            {
                // Host picking needs no reference check, since AllowElement has already judged the
                // element; for a link, the element inside the link is resolved and checked by
                // category.
                if (_model.Equals(_host)) return true;
                return _host.GetElement(reference.ElementId) is RevitLinkInstance link
                    && Allowed(link.GetLinkDocument()?.GetElement(reference.LinkedElementId));
            }
        }
    }

}
