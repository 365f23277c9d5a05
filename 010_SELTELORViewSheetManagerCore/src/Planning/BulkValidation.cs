/*
 * Checks rows typed into bulk tables for new sheets and new views against a project snapshot and
 * returns a list of issues for each row, keyed by row id. Both validators first count trimmed,
 * case-insensitive values across the whole list, so each row can report a value that repeats
 * elsewhere in the list. ValidateSheets resolves title blocks through FindTitleBlock.
 * ValidateViews accepts only the view types labelled by ViewTypeLabels, and it also fills an out
 * map with the type, level, template and scale it resolved for each row. Forbidden characters come
 * from NamingEngine.ProhibitedCharacters through HasProhibited.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SELTELOR.ViewSheetManager.Core.Models;

namespace SELTELOR.ViewSheetManager.Core.Planning
{
    /// <summary>
    /// Per-row validation for the Create-sheets and Create-views tabs.
    /// </summary>
    public static class BulkValidation
    {
        // Issue keys.
        public const string SheetNumberKey = "sheet.number";
        public const string SheetNameKey = "sheet.name";
        public const string TitleBlockKey = "sheet.titleblock";

        public const string ViewNameKey = "view.name";
        public const string ViewTypeKey = "view.type";
        public const string LevelKey = "view.level";
        public const string TemplateKey = "view.template";
        public const string ScaleKey = "view.scale";
        public const string LinkedSheetKey = "view.linkedsheet";

        /// <summary>
        /// Template text that means no template. It is compared trimmed and case-insensitively, so
        /// " (none) " also skips the template lookup.
        /// </summary>
        public const string NoTemplate = "(None)";

        public static Dictionary<string, List<RowIssue>> ValidateSheets(
            IReadOnlyList<SheetRowInput> rows, ProjectSnapshot snapshot)
        {
            // One empty list per row, so every row id appears in the result even when the row has
            // no issues. A repeated RowId makes ToDictionary throw.
            var issues = rows.ToDictionary(r => r.RowId, _ => new List<RowIssue>());

            // Blank numbers are left out. For example, "A101" and " a101 " group to a count of 2,
            // so both rows get the repeat error.
            var countByNumber = rows
                .Where(r => !string.IsNullOrWhiteSpace(r.Number))
                .GroupBy(r => r.Number.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);

            foreach (SheetRowInput row in rows)
            {
                List<RowIssue> r = issues[row.RowId];
                string number = (row.Number ?? string.Empty).Trim();

                // The else-if chain gives a row at most one number error, checked in this order:
                // blank, forbidden characters, already in the project, repeated in the list.
                if (number.Length == 0)
                    r.Add(new RowIssue(IssueSeverity.Error, SheetNumberKey, "Sheet number is required."));
                else if (HasProhibited(number))
                    r.Add(new RowIssue(IssueSeverity.Error, SheetNumberKey,
                        "Sheet number contains characters Revit does not allow (\\ : { } [ ] | ; < > ? ` ~)."));
                else if (snapshot.ExistingSheetNumbers.Contains(number))
                    r.Add(new RowIssue(IssueSeverity.Error, SheetNumberKey,
                        $"Sheet number {number} already exists in the project. To edit it, use Manage existing sheets."));
                else if (countByNumber[number] > 1)
                    r.Add(new RowIssue(IssueSeverity.Error, SheetNumberKey,
                        $"Sheet number {number} appears {countByNumber[number]} times in this list."));

                // A blank name is only a warning, while forbidden characters in a name are an
                // error.
                if (string.IsNullOrWhiteSpace(row.Name))
                    r.Add(new RowIssue(IssueSeverity.Warning, SheetNameKey,
                        "No sheet name; Revit will name it \"Unnamed\"."));
                else if (HasProhibited(row.Name))
                    r.Add(new RowIssue(IssueSeverity.Error, SheetNameKey,
                        "Sheet name contains characters Revit does not allow."));

                // The message says "Choose" for a blank entry and "not loaded" for text that
                // FindTitleBlock cannot resolve.
                if (FindTitleBlock(snapshot, row.TitleBlock) == null)
                    r.Add(new RowIssue(IssueSeverity.Error, TitleBlockKey, string.IsNullOrWhiteSpace(row.TitleBlock)
                        ? "Choose a title block."
                        : $"Title block \"{row.TitleBlock}\" is not loaded in this project."));
            }
            return issues;
        }

        /// <summary>Resolves a title block by display name, unique type name, or unique family name.</summary>
        public static TitleBlockInfo? FindTitleBlock(ProjectSnapshot snapshot, string? text)
        {
            // Blank or null text resolves to nothing, so a blank title block is always an error in
            // ValidateSheets.
            if (string.IsNullOrWhiteSpace(text)) return null;
            text = text.Trim();

            // An exact display-name match wins first. A type or family name counts only if exactly
            // one title block matches it. If two families both have a type "A1", then "A1" fails
            // the type step and falls through to the family step.
            TitleBlockInfo? exact = snapshot.TitleBlocks.FirstOrDefault(t =>
                string.Equals(t.DisplayName, text, StringComparison.OrdinalIgnoreCase));
            if (exact != null) return exact;

            var byType = snapshot.TitleBlocks.Where(t =>
                string.Equals(t.TypeName, text, StringComparison.OrdinalIgnoreCase)).ToList();
            if (byType.Count == 1) return byType[0];

            var byFamily = snapshot.TitleBlocks.Where(t =>
                string.Equals(t.FamilyName, text, StringComparison.OrdinalIgnoreCase)).ToList();
            return byFamily.Count == 1 ? byFamily[0] : null;
        }

        /// <summary>
        /// The view-type labels shown in the grid: the family-type name, with
        /// the kind appended when two types share a name in different kinds.
        /// </summary>
        public static Dictionary<string, ViewFamilyTypeInfo> ViewTypeLabels(ProjectSnapshot snapshot)
        {
            // Only creatable kinds get labels. Section and Elevation types therefore fail the
            // label lookup in ValidateViews.
            var table = snapshot.ViewFamilyTypes
                .Where(t => CreatableKinds.Contains(t.Kind))
                .ToList();
            var byLabel = new Dictionary<string, ViewFamilyTypeInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (ViewFamilyTypeInfo t in table)
            {
                // The shared-name count is taken within the creatable subset. A FloorPlan type and
                // a ThreeD type both named "Standard" become "Standard (Floor Plan)" and "Standard
                // (3D View)".
                int sameNames = table.Count(o => string.Equals(o.Name, t.Name, StringComparison.OrdinalIgnoreCase));
                string label = sameNames > 1 ? $"{t.Name} ({KindLabel(t.Kind)})" : t.Name;
                // If two types still produce the same label, for example two FloorPlan types with
                // the same name, the first one is kept and later ones get no label.
                if (!byLabel.ContainsKey(label)) byLabel.Add(label, t);
            }
            return byLabel;
        }

        /// <summary>
        /// Readable names for the kinds used in labels and messages. Any other kind falls back to
        /// its enum name.
        /// </summary>
        public static string KindLabel(ViewKind kind) => kind switch
        {
            ViewKind.FloorPlan => "Floor Plan",
            ViewKind.StructuralPlan => "Structural Plan",
            ViewKind.CeilingPlan => "Ceiling Plan",
            ViewKind.Drafting => "Drafting View",
            ViewKind.ThreeD => "3D View",
            ViewKind.Section => "Section",
            ViewKind.Elevation => "Elevation",
            _ => kind.ToString()
        };

        /// <summary>
        /// View rows resolved against the snapshot. The view type is mandatory,
        /// and plan views need a level.
        /// </summary>
        public static Dictionary<string, List<RowIssue>> ValidateViews(
            IReadOnlyList<ViewRowInput> rows,
            ProjectSnapshot snapshot,
            MissingSheetAction missingSheet,
            bool titleBlockChosen,
            out Dictionary<string, ResolvedViewRow> resolved)
        {
            // As in ValidateSheets, every row id gets a list, and a repeated RowId throws.
            var issues = rows.ToDictionary(r => r.RowId, _ => new List<RowIssue>());
            // Every row gets an entry here, even a row with errors; fields that did not resolve
            // keep their defaults.
            resolved = new Dictionary<string, ResolvedViewRow>();

            Dictionary<string, ViewFamilyTypeInfo> typeLabels = ViewTypeLabels(snapshot);

            // Duplicate view names are counted the same way as sheet numbers: trimmed,
            // case-insensitive, blanks excluded.
            var countByName = rows
                .Where(r => !string.IsNullOrWhiteSpace(r.Name))
                .GroupBy(r => r.Name.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);

            foreach (ViewRowInput row in rows)
            {
                List<RowIssue> r = issues[row.RowId];
                var res = new ResolvedViewRow();

                // Name: existing names are refused.
                string name = (row.Name ?? string.Empty).Trim();
                // At most one name error per row: blank, forbidden characters, already in the
                // project, then repeated in the list.
                if (name.Length == 0)
                    r.Add(new RowIssue(IssueSeverity.Error, ViewNameKey, "View name is required."));
                else if (HasProhibited(name))
                    r.Add(new RowIssue(IssueSeverity.Error, ViewNameKey, "View name contains characters Revit does not allow."));
                else if (snapshot.ExistingViewNames.Contains(name))
                    r.Add(new RowIssue(IssueSeverity.Error, ViewNameKey,
                        $"A view named \"{name}\" already exists. To edit it, use Manage existing views."));
                else if (countByName[name] > 1)
                    r.Add(new RowIssue(IssueSeverity.Error, ViewNameKey,
                        $"\"{name}\" appears {countByName[name]} times in this list."));

                // View type: required.
                if (string.IsNullOrWhiteSpace(row.ViewType) || !typeLabels.TryGetValue(row.ViewType.Trim(), out ViewFamilyTypeInfo? type))
                {
                    // When the label lookup fails, every family type is searched by bare name, so
                    // the message can name the kind of a type that exists but has no label.
                    ViewFamilyTypeInfo? loaded = snapshot.ViewFamilyTypes.FirstOrDefault(t =>
                        string.Equals(t.Name, row.ViewType?.Trim(), StringComparison.OrdinalIgnoreCase));
                    r.Add(new RowIssue(IssueSeverity.Error, ViewTypeKey,
                        loaded != null
                            ? $"{KindLabel(loaded.Kind)} views need a location and cannot be created from a table; use Parameter Creation."
                            : string.IsNullOrWhiteSpace(row.ViewType)
                                ? "Choose a view type."
                                : $"View type \"{row.ViewType}\" does not exist."));
                    // Required because a blank view type skips TryGetValue, which would leave type
                    // unassigned.
                    type = null;
                }
                res.Type = type;
                // An unresolved type makes isPlan false, so such a row is not also told that a
                // level is missing.
                bool isPlan = type != null && type.Kind.IsPlan();

                // Level: plans only.
                if (!string.IsNullOrWhiteSpace(row.Level))
                {
                    // The level is stored even for non-plan types; those rows get only an Info
                    // issue saying the level is ignored.
                    res.Level = snapshot.Levels.FirstOrDefault(l =>
                        string.Equals(l.Name, row.Level.Trim(), StringComparison.OrdinalIgnoreCase));
                    if (res.Level == null)
                        r.Add(new RowIssue(IssueSeverity.Error, LevelKey, $"Level \"{row.Level}\" does not exist."));
                    else if (type != null && !isPlan)
                        r.Add(new RowIssue(IssueSeverity.Info, LevelKey,
                            $"{KindLabel(type.Kind)} views have no level; the level is ignored."));
                }
                else if (isPlan)
                {
                    // This error only applies when the type resolved to a plan kind and the level
                    // cell is blank.
                    r.Add(new RowIssue(IssueSeverity.Error, LevelKey, "Plan views need a level."));
                }

                // Template: a plan template fits any plan kind.
                if (!string.IsNullOrWhiteSpace(row.Template) &&
                    !string.Equals(row.Template.Trim(), NoTemplate, StringComparison.OrdinalIgnoreCase))
                {
                    // The template is looked up by trimmed, case-insensitive name among the
                    // snapshot's templates.
                    res.Template = snapshot.ViewTemplates.FirstOrDefault(t =>
                        string.Equals(t.Name, row.Template.Trim(), StringComparison.OrdinalIgnoreCase));
                    if (res.Template == null)
                        r.Add(new RowIssue(IssueSeverity.Error, TemplateKey, $"View template \"{row.Template}\" does not exist."));
                    else if (type != null && !TemplateFits(res.Template.Kind, type.Kind))
                        r.Add(new RowIssue(IssueSeverity.Warning, TemplateKey,
                            $"\"{res.Template.Name}\" is a {KindLabel(res.Template.Kind)} template; Revit may refuse it for a {KindLabel(type.Kind)}."));
                }

                // Scale: format-aware parse.
                if (!string.IsNullOrWhiteSpace(row.Scale))
                {
                    // Parsing uses the project's metric flag, and the ratio is stored only on
                    // success.
                    if (ScaleCatalog.TryParse(row.Scale, snapshot.IsMetric, out int ratio))
                        res.Scale = ratio;
                    else
                        r.Add(new RowIssue(IssueSeverity.Error, ScaleKey,
                            $"\"{row.Scale}\" is not a scale (e.g. 1:50 or 1/4\" = 1'-0\")."));
                }

                // Linked sheet.
                string sheet = (row.LinkedSheet ?? string.Empty).Trim();
                // The linked sheet is checked only against sheet numbers already in the snapshot,
                // and missingSheet decides what a missing number means.
                if (sheet.Length > 0 && !snapshot.ExistingSheetNumbers.Contains(sheet))
                {
                    switch (missingSheet)
                    {
                        case MissingSheetAction.CreateSheet:
                            // Creating a missing sheet needs a title block. Forbidden characters
                            // are checked only on this path.
                            if (!titleBlockChosen)
                                r.Add(new RowIssue(IssueSeverity.Error, LinkedSheetKey,
                                    $"Sheet {sheet} does not exist; choose a title block for new sheets."));
                            else if (HasProhibited(sheet))
                                r.Add(new RowIssue(IssueSeverity.Error, LinkedSheetKey, "Sheet number contains characters Revit does not allow."));
                            else
                                r.Add(new RowIssue(IssueSeverity.Info, LinkedSheetKey, $"Sheet {sheet} will be created."));
                            break;
                        // Skipping placement still lets the view be created, so this is only a
                        // warning.
                        case MissingSheetAction.SkipPlacement:
                            r.Add(new RowIssue(IssueSeverity.Warning, LinkedSheetKey, $"Sheet {sheet} does not exist; the view is created but not placed."));
                            break;
                        // Any other action treats a missing sheet as an error.
                        default:
                            r.Add(new RowIssue(IssueSeverity.Error, LinkedSheetKey, $"Sheet {sheet} does not exist."));
                            break;
                    }
                }

                // The resolved row is stored whatever issues it produced.
                resolved[row.RowId] = res;
            }
            return issues;
        }

        /// <summary>
        /// A template fits when its kind equals the view's kind, or when both kinds are plans.
        /// </summary>
        private static bool TemplateFits(ViewKind template, ViewKind view) =>
            template == view || (template.IsPlan() && view.IsPlan());

        /// <summary>Whether the text contains a character Revit rejects in names and numbers.</summary>
        public static bool HasProhibited(string? text) =>
            !string.IsNullOrEmpty(text) && text.IndexOfAny(NamingEngine.ProhibitedCharacters.ToArray()) >= 0;

        /// <summary>
        /// View kinds that can be created from a table row. Being static, it is initialized before
        /// any method above reads it.
        /// </summary>
        private static readonly ViewKind[] CreatableKinds =
        {
            ViewKind.FloorPlan, ViewKind.StructuralPlan, ViewKind.CeilingPlan, ViewKind.Drafting, ViewKind.ThreeD
        };
    }
}
