namespace Fireproofing.Logging;

/// <summary>Severity is intentionally explicit so support files do not rely on brittle message wording.</summary>
public enum LogLevel { Debug, Info, Warning, Error }
