/*
 * Keeps the program's settings as indented JSON in config.json under the ServerManager folder of
 * the user's application-data directory, falling back to default settings when the file is
 * missing, unreadable or holds JSON null.
 */
using System.Text.Json;
using MCStudio.Models;

namespace MCStudio.Services;

/// <summary>程序设置（方案列表、上次选中等），保存在用户的应用数据目录。</summary>
public class ConfigStore
{
    static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    /// <summary>
    /// Read on every access and created when missing, so the folder follows the current
    /// application-data location.
    /// </summary>
    public static string AppDir
        => Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ServerManager")).FullName;

    static string ConfigPath => Path.Combine(AppDir, "config.json");

    public AppConfig Load()
    {
        try
        {
            // The empty catch swallows read and parse errors, so a corrupt file gives defaults and
            // the next Save overwrites it.
            if (File.Exists(ConfigPath))
                return JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(ConfigPath)) ?? new AppConfig();
        }
        catch { }
        return new AppConfig();
    }

    public void Save(AppConfig config)
        => File.WriteAllText(ConfigPath, JsonSerializer.Serialize(config, WriteOptions));
}
