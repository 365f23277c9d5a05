/*
 * Collects settings for slicing a Revit model into one section-box 3D view per level, then passes
 * them to LevelViewService as a CreationRequest. The constructor restores every control from
 * SessionSettings.Current and only then sets _ready. After that, input events go through
 * UpdateSummary, which calls TryBuildRequest to parse, validate and plan the views for a live
 * preview. Create_Click rebuilds the request, asks for confirmation and stores it with Remember.
 * It then runs creation behind a wait cursor and progress reporter and shows the results.
 * SaveInputs is the autosave callback that writes the raw control state into the same shared
 * session settings.
 */
using Autodesk.Revit.DB;
using SELTELOR.Tutorials;
using SELTELOR.UI;
using SELTELOR.ViewCreator3D.Logging;
using SELTELOR.ViewCreator3D.Planning;
using SELTELOR.ViewCreator3D.Services;
using Forms = System.Windows.Forms;
using TaskDialog = Autodesk.Revit.UI.TaskDialog;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SELTELOR.ViewCreator3D.Views;

/// <summary>
/// The 3D View Creator. Slices the model per level, one section-box view each, and
/// optionally exports those views with the Navisworks NWC utility.
///
/// Logic: <see cref="LevelViewService"/> plans and creates the views; this class only gathers
/// input and reports the outcome.
/// </summary>
public partial class ViewWindow : Window
{
    /// <summary>
    /// This string is placed first in the template list. Because it is not a TemplateItem, choosing
    /// it makes the request carry InvalidElementId and stores a null template name.
    /// </summary>
    private const string NoTemplate = "<None>";
    /// <summary>
    /// Caps how many names are listed, both in the preview and in each result section; for example,
    /// 15 planned views show 12 names followed by "and 3 more".
    /// </summary>
    private const int PreviewLimit = 12;

    private readonly Document _doc;
    private readonly Units _units;
    /// <summary>
    /// Null when the tool was started from a template view or with no view, which disables
    /// orientation matching.
    /// </summary>
    private readonly ViewOrientation3D? _activeOrientation;
    /// <summary>
    /// Stays false while the constructor fills the controls, so selection and text events raised
    /// during setup do not trigger summaries, level reloads or autosaves.
    /// </summary>
    private readonly bool _ready;

    public ViewWindow(Document doc, View3D activeView)
    {
        InitializeComponent();
        TutorialHelp.Initialize(this, "3D View Creator", "Create coordination views by level and scope box, with optional NWC export.");
        _doc = doc;
        _units = doc.GetUnits();
        // The property pattern is also false for a null activeView, so no orientation is read in
        // that case.
        _activeOrientation = activeView is { IsTemplate: false } ? activeView.GetOrientation() : null;

        var s = SessionSettings.Current;

        var sources = ModelQueries.GetSources(doc);
        SourceBox.ItemsSource = sources;
        // Falls back to the first source when the remembered source name no longer exists.
        SourceBox.SelectedItem = sources.FirstOrDefault(x => x.Name == s.SourceName) ?? sources[0];
        // Must run after the source is selected, because LoadLevels reads the current Source.
        LoadLevels();

        var scopes = ModelQueries.GetScopeBoxes(doc);
        ScopeList.ItemsSource = scopes;
        // Scope boxes are reselected by name, so any that were renamed or deleted since the last
        // session are simply not selected.
        foreach (var b in scopes.Where(x => s.ScopeNames.Contains(x.Name)))
            ScopeList.SelectedItems.Add(b);
        if (scopes.Count == 0)
        {
            ScopeList.IsEnabled = false;
            ScopeHint.Text = "This project has no scope boxes: each view covers the whole model.";
        }

        // The stored lengths are in Revit internal units and are shown in the project's length
        // format.
        BottomOffsetBox.Text = FormatLength(s.BottomOffset);
        TopOffsetBox.Text = FormatLength(s.TopOffset);
        TopHeightBox.Text = FormatLength(s.TopLevelHeight);
        IncludeTopBox.IsChecked = s.IncludeTopLevel;
        PatternBox.Text = s.NamePattern;

        var templates = new List<object> { NoTemplate };
        templates.AddRange(ModelQueries.GetTemplates(doc));
        TemplateBox.ItemsSource = templates;
        // The cast to object? lets ?? choose between a TemplateItem and the NoTemplate string.
        TemplateBox.SelectedItem = templates.OfType<TemplateItem>().FirstOrDefault(t => t.Name == s.TemplateName) ?? (object?)NoTemplate;

        GroupingInput.LoadParameters(
            ModelQueries.GetViewGroupingParameters(doc),
            s.ParameterKey,
            s.ParameterName,
            s.ParameterValue,
            s.ParameterChoiceKey);

        MatchOrientationBox.IsEnabled = _activeOrientation != null;
        // The stored preference is applied only when there is an orientation to copy.
        MatchOrientationBox.IsChecked = _activeOrientation != null && s.MatchOrientation;
        if (_activeOrientation == null)
            MatchOrientationBox.ToolTip = "Run the tool from a 3D view to copy its orientation.";

        UpdateExistingBox.IsChecked = s.UpdateExisting;

        // Export stays unticked and disabled when the NWC utility is missing, whatever the saved
        // preference says.
        bool exportable = NavisworksExporter.IsAvailable;
        ExportBox.IsEnabled = exportable;
        ExportBox.IsChecked = exportable && s.Export;
        if (!exportable)
            ExportBox.ToolTip = "Install the Navisworks NWC Export Utility for this Revit version to enable export.";
        ExportFolderBox.Text = string.IsNullOrWhiteSpace(s.ExportFolder) ? DefaultExportFolder(doc) : s.ExportFolder;
        ExportLinksBox.IsChecked = s.ExportLinks;

        // From this point handlers may react, and the first summary reflects the fully restored
        // inputs.
        _ready = true;
        UpdateSummary();
        // Autosave waits until _ready is true, and a failed save is only logged as a warning.
        SELTELOR.Persistence.DialogAutoSave.Attach(this, SaveInputs, () => _ready, ex => Log.Warn("Settings autosave failed.", ex));
    }

    private SourceModel? Source => SourceBox.SelectedItem as SourceModel;

    private void LoadLevels()
    {
        // With no source selected, the level list is empty and the summary asks for levels.
        var levels = Source == null ? new List<LevelItem>() : ModelQueries.GetLevels(Source, _units);
        LevelList.ItemsSource = levels;

        // Selection is restored from the names saved in the session, so switching sources selects
        // any levels in the new source that share those names.
        var remembered = SessionSettings.Current.LevelNames;
        foreach (var l in levels.Where(l => remembered.Contains(l.Name)))
            LevelList.SelectedItems.Add(l);
    }

    // --- Input handlers ---------------------------------------------------------

    private void SourceBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores the selection set during construction, where LoadLevels is already called
        // explicitly.
        if (!_ready) return;
        LoadLevels();
        UpdateSummary();
    }

    private void LevelsAll_Click(object sender, RoutedEventArgs e) => LevelList.SelectAll();
    private void LevelsNone_Click(object sender, RoutedEventArgs e) => LevelList.UnselectAll();
    private void ScopesAll_Click(object sender, RoutedEventArgs e) => ScopeList.SelectAll();
    private void ScopesNone_Click(object sender, RoutedEventArgs e) => ScopeList.UnselectAll();

    private void Inputs_Changed(object sender, RoutedEventArgs e) => UpdateSummary();

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new Forms.FolderBrowserDialog { Description = "Folder for the NWC files" };
        dialog.SelectedPath = Directory.Exists(ExportFolderBox.Text) ? ExportFolderBox.Text : DefaultExportFolder(_doc);

        if (dialog.ShowDialog() == Forms.DialogResult.OK)
            ExportFolderBox.Text = dialog.SelectedPath;
    }

    /// <summary>Refresh the preview and the Create button from the current inputs.</summary>
    private void UpdateSummary()
    {
        if (!_ready) return;

        bool ok = TryBuildRequest(out var request, out var planned, out string error);

        CreateButton.IsEnabled = ok;
        // A resource reference keeps the brush in step with the active theme instead of fixing the
        // colour once.
        SummaryText.SetResourceReference(
            TextBlock.ForegroundProperty,
            ok ? "EZ.Brush.TextSecondary" : "EZ.Brush.Error");

        if (!ok)
        {
            SummaryText.Text = error;
            return;
        }

        // planned and request are non-null whenever TryBuildRequest returns true.
        string names = string.Join(", ", planned!.Take(PreviewLimit).Select(p => p.Name));
        if (planned.Count > PreviewLimit)
            names += $" and {planned.Count - PreviewLimit} more";

        // Singular or plural by count: one view gives "1 view: L1", and three give "3 views: …".
        SummaryText.Text = $"{planned.Count} view{(planned.Count == 1 ? "" : "s")}: {names}"
            + (request!.Export != null ? $"\nEach is exported to {request.Export.Folder}" : "");
    }

    // --- Creation ---------------------------------------------------------------

    /// <summary>Read every input into a request. False, with a message, when it is not usable.</summary>
    private bool TryBuildRequest(out CreationRequest? request, out List<PlannedView>? planned, out string error)
    {
        request = null;
        planned = null;

        // Short-circuits, so only the first bad length is reported and the later fields are not
        // parsed.
        if (!TryParseLength(BottomOffsetBox.Text, "Bottom offset", out double bottomOffset, out error)
            || !TryParseLength(TopOffsetBox.Text, "Top offset", out double topOffset, out error)
            || !TryParseLength(TopHeightBox.Text, "Top level height", out double topHeight, out error))
            return false;

        var levels = LevelList.SelectedItems.Cast<LevelItem>().ToList();
        if (levels.Count == 0) { error = "Select the levels to slice."; return false; }

        // Only blank text is rejected here; whether the folder exists is not checked.
        if (ExportBox.IsChecked == true && string.IsNullOrWhiteSpace(ExportFolderBox.Text))
        {
            error = "Choose a folder for the NWC files.";
            return false;
        }

        // A picked parameter that is not free text must be given a chosen value.
        var browserParameter = GroupingInput.SelectedParameter as ParameterItem;
        var browserChoice = GroupingInput.SelectedChoice;
        // Free-text parameters may be left empty, but any other kind needs a chosen value before
        // views can be planned.
        if (browserParameter is { Kind: not BrowserParameterKind.Text } && browserChoice == null)
        {
            error = "Choose a value for " + browserParameter.Name + ".";
            return false;
        }

        // Scope boxes may be empty, unlike levels; the constructor hint says each view then covers
        // the whole model.
        request = new CreationRequest
        {
            Source = Source,
            Levels = levels,
            ScopeBoxes = ScopeList.SelectedItems.Cast<ScopeBoxItem>().ToList(),
            Slices = new SliceSettings
            {
                BottomOffset = bottomOffset,
                TopOffset = topOffset,
                TopLevelHeight = topHeight,
                IncludeTopLevel = IncludeTopBox.IsChecked == true,
            },
            NamePattern = PatternBox.Text,
            TemplateId = (TemplateBox.SelectedItem as TemplateItem)?.Id ?? ElementId.InvalidElementId,
            Orientation = MatchOrientationBox.IsChecked == true ? _activeOrientation : null,
            BrowserParameter = browserParameter,
            BrowserValue = GroupingInput.TextValue,
            BrowserChoice = browserChoice,
            UpdateExisting = UpdateExistingBox.IsChecked == true,
            Export = ExportBox.IsChecked == true ? new NavisworksRequest
            {
                Folder = ExportFolderBox.Text.Trim(),
                IncludeLinks = ExportLinksBox.IsChecked == true,
            } : null,
        };

        // The plan is built from the full request; the message below assumes an empty plan means a
        // single level with no top-level view.
        planned = LevelViewService.Plan(request);
        if (planned.Count == 0)
        {
            error = "One level selected: select a second level to cap it, or tick "
                  + "\"Create a view for the highest selected level\".";
            return false;
        }

        // Only the first invalid slice is named, even when several levels have no height.
        var bad = planned.FirstOrDefault(p => !p.IsValid);
        if (bad != null)
        {
            error = "The offsets leave no height for " + bad.Level.Name + ": its section box top would be at or below its bottom.";
            return false;
        }

        // A pattern without the level token would give several views one name.
        var collision = planned.GroupBy(p => p.Name, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
        if (collision != null)
        {
            error = "The name pattern gives \"" + collision.Key + "\" more than once. Add {Level}"
                  + (request.ScopeBoxes.Count > 1 ? " and {Scope}" : "") + " to the pattern.";
            return false;
        }

        return true;
    }

    private void Create_Click(object sender, RoutedEventArgs e)
    {
        // Rebuilds and revalidates from the controls at click time rather than trusting the last
        // preview.
        if (!TryBuildRequest(out var request, out _, out string error))
        {
            TaskDialog.Show(Title, error);
            return;
        }

        // The confirmation text is the current preview, with the export folder added again when
        // export is on; cancelling stops before anything is saved or created.
        if (!PluginWindow.Confirm(this, SummaryText.Text + (request!.Export == null ? "" : $"\nNWC export folder: {request.Export.Folder}")))
            return;

        // Settings are stored before creation, so they persist even if creation throws.
        Remember(request);

        CreationResult result;
        try
        {
            // The finally block resets the cursor on success and on failure alike.
            Mouse.OverrideCursor = Cursors.Wait;
            // The progress reporter is disposed when the try block ends, before any result dialog
            // appears.
            using var progress = new OperationProgress(Title);
            result = LevelViewService.Create(_doc, request, progress.Report);
        }
        catch (Exception ex)
        {
            Log.Error("Creating 3D views failed.", ex);
            TaskDialog.Show(Title, "The views could not be created:\n" + ex.Message);
            return;
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }

        TaskDialog.Show(Title, Describe(result));

        // Keep the window open when something failed, so the request can be retried.
        if (result.Failed.Count == 0 && result.ExportFailed.Count == 0)
            Close();
    }

    /// <summary>Fold a sent request back into the session, so reopening restores it.</summary>
    private void Remember(CreationRequest request)
    {
        // Unlike SaveInputs, this stores the values parsed into the request, so the lengths saved
        // here are the validated ones.
        var s = SessionSettings.Current;
        s.SourceName = request.Source?.Name;
        s.LevelNames = new HashSet<string>(request.Levels.Select(l => l.Name));
        s.ScopeNames = new HashSet<string>(request.ScopeBoxes.Select(x => x.Name));
        s.BottomOffset = request.Slices.BottomOffset;
        s.TopOffset = request.Slices.TopOffset;
        s.TopLevelHeight = request.Slices.TopLevelHeight;
        s.IncludeTopLevel = request.Slices.IncludeTopLevel;
        s.NamePattern = request.NamePattern;
        // Read from the control because the request carries only the template id.
        s.TemplateName = (TemplateBox.SelectedItem as TemplateItem)?.Name;
        s.ParameterName = request.BrowserParameter?.Name;
        s.ParameterKey = request.BrowserParameter?.Key;
        s.ParameterValue = request.BrowserValue;
        s.ParameterChoiceKey = request.BrowserChoice?.Key;
        // Disabled boxes keep the stored preference, as in SaveInputs.
        if (MatchOrientationBox.IsEnabled) s.MatchOrientation = MatchOrientationBox.IsChecked == true;
        s.UpdateExisting = request.UpdateExisting;
        // When export is unavailable, the earlier preference is kept for a machine that has the
        // utility.
        if (ExportBox.IsEnabled) s.Export = request.Export != null;
        // The folder text is saved even when export is off, so it comes back next time.
        s.ExportFolder = ExportFolderBox.Text.Trim();
        s.ExportLinks = ExportLinksBox.IsChecked == true;
        s.Save();
    }

    private void SaveInputs()
    {
        var s = SessionSettings.Current;
        s.SourceName = Source?.Name;
        s.LevelNames = new HashSet<string>(LevelList.SelectedItems.Cast<LevelItem>().Select(l => l.Name));
        s.ScopeNames = new HashSet<string>(ScopeList.SelectedItems.Cast<ScopeBoxItem>().Select(l => l.Name));

        // A length is overwritten only when it parses to a finite number, and the top level height
        // must also be positive; otherwise the previous stored value stays.
        if (UnitFormatUtils.TryParse(_units, SpecTypeId.Length, BottomOffsetBox.Text, out double bottom) && Finite(bottom)) s.BottomOffset = bottom;
        if (UnitFormatUtils.TryParse(_units, SpecTypeId.Length, TopOffsetBox.Text, out double top) && Finite(top)) s.TopOffset = top;
        if (UnitFormatUtils.TryParse(_units, SpecTypeId.Length, TopHeightBox.Text, out double height) && Finite(height) && height > 0) s.TopLevelHeight = height;

        s.IncludeTopLevel = IncludeTopBox.IsChecked == true;
        s.NamePattern = PatternBox.Text;
        s.TemplateName = (TemplateBox.SelectedItem as TemplateItem)?.Name;
        s.ParameterName = GroupingInput.SelectedParameter?.Name;
        s.ParameterKey = GroupingInput.SelectedParameter?.Key;
        s.ParameterValue = GroupingInput.TextValue;
        s.ParameterChoiceKey = GroupingInput.SelectedChoice?.Key;
        if (MatchOrientationBox.IsEnabled) s.MatchOrientation = MatchOrientationBox.IsChecked == true;
        s.UpdateExisting = UpdateExistingBox.IsChecked == true;
        if (ExportBox.IsEnabled) s.Export = ExportBox.IsChecked == true;
        s.ExportFolder = ExportFolderBox.Text.Trim();
        s.ExportLinks = ExportLinksBox.IsChecked == true;

        s.Save();
    }

    /// <summary>
    /// Rejects NaN and both infinities.
    /// </summary>
    private static bool Finite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

    private static string Describe(CreationResult result)
    {
        var sb = new System.Text.StringBuilder();
        AppendList(sb, "Created", result.Created);
        AppendList(sb, "Updated", result.Updated);
        AppendList(sb, "Exported to NWC", result.Exported);
        AppendList(sb, "Failed", result.Failed, oneper: true);
        AppendList(sb, "Export failed", result.ExportFailed, oneper: true);
        AppendList(sb, "Notes", result.Warnings, oneper: true);

        // When every list is empty, a fixed message is shown; TrimEnd removes the trailing newline
        // left by AppendLine.
        return sb.Length == 0 ? "Nothing was created." : sb.ToString().TrimEnd();
    }

    private static void AppendList(System.Text.StringBuilder sb, string label, List<string> items, bool oneper = false)
    {
        // Empty lists add no heading at all.
        if (items.Count == 0) return;

        var shown = items.Take(PreviewLimit).ToList();
        // For example, 20 failures show 12 entries with " (+8 more, see the log)", while the
        // heading still says 20.
        string suffix = items.Count > PreviewLimit ? $" (+{items.Count - PreviewLimit} more, see the log)" : "";

        // With oneper, the heading goes on its own line and each entry gets a line, which suits
        // long failure messages.
        if (oneper)
            sb.AppendLine($"{label} ({items.Count}):").AppendLine(string.Join("\n", shown) + suffix);
        else
            sb.AppendLine($"{label} ({items.Count}): {string.Join(", ", shown)}{suffix}");
    }

    // --- Helpers ----------------------------------------------------------------

    private bool TryParseLength(string? text, string field, out double feet, out string error)
    {
        // Null text is parsed as an empty string, and the parsed value comes back in Revit
        // internal length units.
        if (UnitFormatUtils.TryParse(_units, SpecTypeId.Length, text ?? string.Empty, out feet))
        {
            // Callers read error only when the method returns false.
            error = null!;
            return true;
        }

        error = field + ": \"" + text + "\" is not a length.";
        return false;
    }

    private string FormatLength(double feet) => UnitFormatUtils.Format(_units, SpecTypeId.Length, feet, false);

    /// <summary>An "NWC" folder beside the model, or in Documents for an unsaved one.</summary>
    private static string DefaultExportFolder(Document doc)
    {
        // An unsaved model has an empty PathName, so it has no folder of its own.
        string? modelFolder = string.IsNullOrEmpty(doc.PathName) ? null : Path.GetDirectoryName(doc.PathName);
        // Also falls back when the model's folder no longer exists on this machine.
        if (string.IsNullOrEmpty(modelFolder) || !Directory.Exists(modelFolder))
            modelFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

        return Path.Combine(modelFolder, "NWC");
    }
}
