namespace MCStudio.Services;

/// <summary>Input widget a server property is edited with.</summary>
public enum PropKind
{
    Text,
    Bool,
    Int,
    Enum,
    /// <summary>
    /// Edited like Text, but the value is kept hidden.
    /// </summary>
    Secret,
}

/// <summary>Which mod loader a Minecraft server uses.</summary>
public enum ServerKind
{
    Vanilla,
    Paper,
    Purpur,
    Spigot,
    Fabric,
    Forge,
    NeoForge,
    /// <summary>
    /// Fallback when the loader cannot be determined.
    /// </summary>
    Unknown,
}
