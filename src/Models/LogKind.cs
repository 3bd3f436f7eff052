namespace MCStudio.Models;

/// <summary>Classification for a single server-console log line.</summary>
public enum LogKind
{
    /// <summary>
    /// Default value, so an unclassified line reads as Info.
    /// </summary>
    Info,
    System,
    Success,
    Warn,
    Error,
    Chat,
}
