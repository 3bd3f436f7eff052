using System;

namespace MCStudio.Models;

/// <summary>Progress of a streaming HTTP download.</summary>
public readonly record struct DownloadProgress(long Received, long Total)
{
    /// <summary>
    /// Zero or unknown Total yields 0; clamped so a server over-reporting bytes never exceeds 100,
    /// e.g. 512 of 2048 gives 25.
    /// </summary>
    public double Percent => Total > 0 ? Math.Clamp((double)Received * 100d / Total, 0d, 100d) : 0d;
}
