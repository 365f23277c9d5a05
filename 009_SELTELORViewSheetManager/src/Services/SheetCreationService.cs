using Autodesk.Revit.DB;
using SELTELOR.ViewSheetManager.Core.Models;
using SELTELOR.ViewSheetManager.RevitVersioning;

namespace SELTELOR.ViewSheetManager.Services;

/// <summary>
/// Creates one empty sheet. Placing views on it is the layout phase's job.
/// </summary>
public sealed class SheetCreationService {
    public ViewSheet Create(Document doc, PlannedSheet planned) {
        // The planner may leave the title block unset; creating a sheet then fails here instead of
        // inside Revit.
        if (planned.TitleBlockTypeId is not { } titleBlock)
            throw new InvalidOperationException("No title block was selected.");

        var sheet = ViewSheet.Create(doc, titleBlock.ToElementId());
        // Number is set before name; a number already in use makes this assignment throw.
        sheet.SheetNumber = planned.Number;
        sheet.Name = planned.Name;
        return sheet;
    }
}
