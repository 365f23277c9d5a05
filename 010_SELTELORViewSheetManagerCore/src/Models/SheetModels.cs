namespace SELTELOR.ViewSheetManager.Core.Models;

/// <summary>
/// This decides what happens when a placement targets a sheet that does not exist.
/// </summary>
public enum MissingSheetAction { CreateSheet, SkipPlacement, FlagError }
public enum MultiSheetNumbering { IncrementNumber, AlphaSuffix }
