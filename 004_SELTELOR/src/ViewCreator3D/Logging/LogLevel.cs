namespace SELTELOR.ViewCreator3D.Logging;

/// <summary>Log severities, in increasing order.</summary>
public enum LogLevel
{
    Debug,
    Info,
    Warning,
    Error
}
