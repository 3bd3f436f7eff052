/*
 * One version listing entry: id, release type, metadata URL, release time.
 */
using System;

namespace MCStudio.Models;

public class VersionEntry
{
    public string Id { get; set; } = "";
    public string Type { get; set; } = "release";
    public string Url { get; set; } = "";
    public DateTime ReleaseTime { get; set; }
}
