namespace MCStudio.Models;

/// <summary>Lifecycle state of a configured server process.</summary>
public enum ServerState
{
    /// <summary>
    /// Default value; a newly configured server starts as Stopped.
    /// </summary>
    Stopped,
    Starting,
    Running,
    Stopping,
}
