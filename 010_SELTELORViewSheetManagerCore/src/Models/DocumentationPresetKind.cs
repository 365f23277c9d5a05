namespace SELTELOR.ViewSheetManager.Core.Models;

/// <summary>
/// The kind of documentation being planned: foundation, wall or generic.
/// </summary>
public enum DocumentationPresetKind { Foundation, Wall, Generic }
