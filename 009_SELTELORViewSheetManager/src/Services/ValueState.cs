namespace SELTELOR.ViewSheetManager.Services;

/// <summary>
/// Literal states of a name field.
/// </summary>
public enum ValueState
{
    /// <summary>
    /// Three distinct states, so an absent field and an empty one are not conflated.
    /// </summary>
    Missing,
    Empty,
    HasValue
}
