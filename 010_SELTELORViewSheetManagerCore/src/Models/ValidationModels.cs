namespace SELTELOR.ViewSheetManager.Core.Models;

public enum IssueSeverity { Info, Warning, Error }

public enum IssueCode
{
    General,
    ZeroElements,
    LevelUndetermined,
    MultipleLevels,
    SectionNotGenerated,
    TemplateMissing,
    TemplateOverridesScale,
    TemplateControlsViewRange,
    TitleBlockMissing,
    DuplicateViewName,
    DuplicateSheetNumber,
    /// <summary>
    /// SheetNumberAdjusted pairs with the IncrementNumber strategy, where a duplicate number was
    /// changed rather than rejected.
    /// </summary>
    SheetNumberAdjusted,
    InvalidCharacters,
    UnknownToken,
    /// <summary>
    /// ScaleReduced relates to SmallerScaleThenNewSheet overflow handling.
    /// </summary>
    ScaleReduced,
    ViewDoesNotFit,
    InvalidSheetNumberStart,
    EmptyName,
}
