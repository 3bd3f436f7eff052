/*
 * Holds one Modrinth search hit as plain settable properties; every string starts empty rather
 * than null, and Downloads starts at zero.
 */
namespace MCStudio.Services;

/// <summary>Modrinth 搜索结果里的一个项目。</summary>
public sealed class ModSearchResult
{
    public string ProjectId { get; set; } = "";
    public string Slug { get; set; } = "";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public string IconUrl { get; set; } = "";
    public long Downloads { get; set; }
    public string Author { get; set; } = "";
}
