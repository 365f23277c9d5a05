namespace SELTELOR.KingStuds.UI
{
    /// <summary>
    /// How the main window was closed; the command loop dispatches on it, and Cancel ends the
    /// command.
    /// </summary>
    public enum WindowAction
    {
        Cancel,
        Pick,
        Preview,
        Run
    }
}
