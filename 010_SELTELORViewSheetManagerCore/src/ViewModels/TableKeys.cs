/*
 * Column keys for the sheet and view tables, each a dotted string prefixed by its table's name.
 */
using SELTELOR.ViewSheetManager.Core.Models;

namespace SELTELOR.ViewSheetManager.Core.ViewModels;

public static class TableKeys
{
    public const string SheetNumber = "sheet.number";
    public const string SheetName = "sheet.name";
    public const string SheetTitleBlock = "sheet.titleblock";
    public const string SheetViewCount = "sheet.views";

    /// <summary>
    /// View keys use the "view." prefix, keeping them distinct from the sheet keys above.
    /// </summary>
    public const string ViewName = "view.name";
    public const string ViewType = "view.type";
    public const string ViewLevel = "view.level";
    public const string ViewScale = "view.scale";
    public const string ViewTemplate = "view.template";
    public const string ViewDiscipline = "view.discipline";
    public const string ViewPhase = "view.phase";
    public const string ViewPhaseFilter = "view.phasefilter";
    public const string ViewSheet = "view.sheet";
}
