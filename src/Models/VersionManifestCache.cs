using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace MCStudio.Models;

/// <summary>6-hour on-disk cache of the version manifest (VersionService.CacheAge).</summary>
public class VersionManifestCache
{
    /// <summary>
    /// Compared against the current time to decide whether the cached list is older than 6 hours
    /// and must be refetched.
    /// </summary>
    public DateTime FetchedAt { get; set; }
    public List<VersionEntry> Versions { get; set; } = new();
}
