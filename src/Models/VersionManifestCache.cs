using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace MCStudio.Models;

/// <summary>24-hour on-disk cache of the version manifest.</summary>
public class VersionManifestCache
{
    /// <summary>
    /// Compared against the current time to decide whether the cached list is older than a day and
    /// must be refetched.
    /// </summary>
    public DateTime FetchedAt { get; set; }
    public List<VersionEntry> Versions { get; set; } = new();
}
