/*
 * Severity levels for log entries, declared from Debug up to Error.
 */
namespace SELTELOR.ViewSheetManager.Core.Logging;

public enum LogLevel { Debug, Info, Warning, Error }
