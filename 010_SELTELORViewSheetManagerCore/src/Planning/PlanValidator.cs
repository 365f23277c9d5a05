/*
 * Settles final view names and sheet validity for a DocumentationPlan against a ProjectSnapshot,
 * editing the plan in place. ResolveViewNames walks the non-skipped views of the active values in
 * order. A name repeated within the batch is always suffixed; a clash with an existing view
 * follows the request's skip, replace or rename strategy. ValidateSheets first clears its own
 * issue codes and resets each sheet to Create. It then marks sheets as Skip for empty or illegal
 * numbers, number collisions or illegal names. ChangeError and RenumberAssignment are small data
 * holders.
 */
using SELTELOR.ViewSheetManager.Core.Models;

namespace SELTELOR.ViewSheetManager.Core.Planning;

/// <summary>
/// Post-expansion validation that needs the project snapshot: de-duplicated view and sheet names,
/// sheet-number collisions. Mutates the plan in place.
/// </summary>
public static class PlanValidator
{
    /// <summary>
    /// These are the codes ValidateSheets owns; it removes them at the start of each pass so reruns
    /// do not stack duplicate issues, and leaves other codes alone.
    /// </summary>
    private static readonly IssueCode[] SheetCodes =
    {
        IssueCode.DuplicateSheetNumber, IssueCode.InvalidCharacters, IssueCode.EmptyName
    };

    public static void ResolveViewNames(DocumentationPlan plan, ProjectSnapshot snapshot)
    {
        var strategy = plan.Request.DuplicateViewNames;
        var existing = snapshot.ExistingViewNames ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var generated = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // taken starts with the project's names and grows with every name assigned, so a suffix
        // never reuses a project name or an earlier batch name.
        var taken = new HashSet<string>(existing, StringComparer.OrdinalIgnoreCase);

        // Order decides the winner: the first view with a given name keeps it and later ones are
        // suffixed.
        foreach (var view in plan.ActiveValues.SelectMany(v => v.Views).Where(v => v.Action != PlannedAction.Skip).ToList())
        {
            var name = view.RequestedName;

            // Two values that resolve to the same name in this batch are always renamed.
            if (generated.Contains(name))
            {
                var unique = NamingEngine.MakeUnique(name, taken);
                view.Issues.Add(new PlanIssue(IssueSeverity.Warning, IssueCode.DuplicateViewName,
                    $"\"{name}\" is generated more than once in this batch; renamed to \"{unique}\"."));
                name = unique;
            }
            else if (existing.Contains(name))
            {
                switch (strategy)
                {
                    case DuplicateViewNameStrategy.Skip:
                        view.Action = PlannedAction.Skip;
                        view.Issues.Add(new PlanIssue(IssueSeverity.Warning, IssueCode.DuplicateViewName,
                            $"View \"{name}\" already exists; skipped."));
                        // continue bypasses the assignments below, so Name is not set and the name
                        // is not added to generated. A later view with the same requested name
                        // meets this branch again rather than the batch-repeat one.
                        continue;
                    case DuplicateViewNameStrategy.Replace:
                        view.Action = PlannedAction.Replace;
                        view.Issues.Add(new PlanIssue(IssueSeverity.Warning, IssueCode.DuplicateViewName,
                            $"View \"{name}\" already exists; it will be deleted and recreated (its viewports are removed with it)."));
                        break;
                    default: // Rename
                        // If "Plan" and "Plan (2)" already exist, the view becomes "Plan (3)".
                        var unique = NamingEngine.MakeUnique(name, taken);
                        view.Issues.Add(new PlanIssue(IssueSeverity.Warning, IssueCode.DuplicateViewName,
                            $"View \"{name}\" already exists; renamed to \"{unique}\"."));
                        name = unique;
                        break;
                }
            }

            view.Name = name;
            // generated holds final names, including suffixed ones, so a later request for "Plan
            // (2)" after a rename becomes "Plan (2) (2)".
            generated.Add(name);
            taken.Add(name);
        }
    }

    public static void ValidateSheets(DocumentationPlan plan, ProjectSnapshot snapshot)
    {
        var existing = snapshot.ExistingSheetNumbers ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var generated = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var sheet in plan.ActiveValues.SelectMany(v => v.Sheets))
        {
            // Re-runnable: strip our own codes and decide again.
            sheet.Issues.RemoveAll(i => SheetCodes.Contains(i.Code));
            sheet.Action = PlannedAction.Create;

            // Trimming before the checks means " A101 " collides with an existing "A101".
            sheet.Number = (sheet.Number ?? string.Empty).Trim();
            sheet.Name = (sheet.Name ?? string.Empty).Trim();

            if (sheet.Number.Length == 0)
            {
                Fail(sheet, IssueSeverity.Error, IssueCode.EmptyName, "Sheet number is empty; the sheet is skipped.");
            }
            else if (sheet.Number.IndexOfAny(NamingEngine.ProhibitedCharacters.ToArray()) >= 0)
            {
                Fail(sheet, IssueSeverity.Error, IssueCode.InvalidCharacters, $"Sheet number \"{sheet.Number}\" contains characters Revit does not allow; the sheet is skipped.");
            }
            else if (existing.Contains(sheet.Number))
            {
                Fail(sheet, IssueSeverity.Warning, IssueCode.DuplicateSheetNumber, $"Sheet number {sheet.Number} already exists; the sheet is skipped and its views stay unplaced.");
            }
            else if (!generated.Add(sheet.Number))
            {
                Fail(sheet, IssueSeverity.Error, IssueCode.DuplicateSheetNumber, $"Sheet number {sheet.Number} is used twice in this batch; the second sheet is skipped.");
            }

            // The name check runs regardless of the number result, so one sheet can carry two
            // issues.
            if (sheet.Name.IndexOfAny(NamingEngine.ProhibitedCharacters.ToArray()) >= 0)
                Fail(sheet, IssueSeverity.Error, IssueCode.InvalidCharacters, $"Sheet name \"{sheet.Name}\" contains characters Revit does not allow; the sheet is skipped.");
        }
    }

    private static void Fail(PlannedSheet sheet, IssueSeverity severity, IssueCode code, string message)
    {
        sheet.Action = PlannedAction.Skip;
        sheet.Issues.Add(new PlanIssue(severity, code, message));
    }
}

/// <summary>An error tied to one changeable field, with its message.</summary>
public sealed class ChangeError
{
    public ChangeError(ChangeField field, string message)
    {
        Field = field;
        Message = message;
    }
    public ChangeField Field { get; }
    public string Message { get; }
}

/// <summary>A viewport paired with the number it should carry after resequencing.</summary>
public sealed class RenumberAssignment
{
    public long ViewportId { get; set; }
    public string OldNumber { get; set; }
    public string NewNumber { get; set; }
    /// <summary>
    /// Ordinal comparison is case-sensitive: "a1" to "A1" counts as a change, while two nulls count
    /// as equal.
    /// </summary>
    public bool Changes => !string.Equals(OldNumber, NewNumber, StringComparison.Ordinal);
}
