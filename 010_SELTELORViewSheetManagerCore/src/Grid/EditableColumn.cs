using SELTELOR.ViewSheetManager.Core.Models;

namespace SELTELOR.ViewSheetManager.Core.Grid;

/// <summary>
/// Text cells are edited freely; Choice cells are edited from a list.
/// </summary>
public enum GridColumnKind { Text, Choice }

/// <summary>
/// Done and Failed describe a row after an apply attempt.
/// </summary>
public enum RowState { Normal, Warning, Error, Done, Failed }
