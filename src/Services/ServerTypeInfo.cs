namespace MCStudio.Services;

/// <summary>ServerTypeDetector 的识别结果：类型、版本与启动方式。</summary>
public sealed class ServerTypeInfo
{
    /// <summary>
    /// Starts at Unknown, so Detect can tell a folder it recognised nothing in.
    /// </summary>
    public ServerKind Kind { get; set; } = ServerKind.Unknown;
    public string Label { get; set; } = "未知";
    public string Detail { get; set; } = "";
    public string Version { get; set; } = "";
    public string MainJar { get; set; } = "server.jar";
    public string ArgsFile { get; set; } = "";
    public bool UsesMods => Kind is ServerKind.Fabric or ServerKind.Forge or ServerKind.NeoForge;
    public bool UsesPlugins => Kind is ServerKind.Paper or ServerKind.Purpur or ServerKind.Spigot;
}
