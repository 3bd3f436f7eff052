/*
 * Describes a set of Minecraft server properties: for each one its label, group, value kind,
 * allowed options, default and hint. All is the single table. Find looks up one entry by key, and
 * InGroup yields the entries of one section when given a name from GroupOrder. Every entry uses
 * one of the five group constants, so walking GroupOrder through InGroup visits each entry exactly
 * once.
 */
namespace MCStudio.Services;

/// <summary>
/// One editable setting. Every value, Default included, is a string whatever Kind says, so numeric
/// and flag defaults are stored as text such as 25565 or true.
/// </summary>
public sealed class PropertyDef
{
    /// <summary>
    /// The property name as written in the file, such as server-port. Find compares it without
    /// regard to case.
    /// </summary>
    public string Key { get; init; } = "";
    public string Label { get; init; } = "";
    public string Group { get; init; } = "";
    /// <summary>
    /// The table uses the kinds Text, Int, Bool, Enum and Secret. An entry that sets no Kind is
    /// Text, and Secret appears only on rcon.password.
    /// </summary>
    public PropKind Kind { get; init; } = PropKind.Text;
    /// <summary>
    /// Filled only for Enum entries, where it lists the exact strings allowed. Each Enum default is
    /// one of its options; for example, difficulty defaults to easy out of peaceful, easy, normal
    /// and hard.
    /// </summary>
    public string[] Options { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Nothing here checks a value against its kind or against the ranges given in Hint, such as
    /// 1-65535 for server-port or 1-4 for op-permission-level.
    /// </summary>
    public string Default { get; init; } = "";
    /// <summary>
    /// Free text for the setting, empty when the entry gives none. Several hints mark sentinel
    /// values, such as -1 for network-compression-threshold and max-tick-time, or 0 for rate-limit
    /// and player-idle-timeout.
    /// </summary>
    public string Hint { get; init; } = "";
}

public static class ServerPropertySchema
{
    /// <summary>
    /// The group names are the section titles themselves. InGroup matches them with exact,
    /// case-sensitive comparison, so an entry's Group must use these constants word for word.
    /// </summary>
    public const string GroupNetwork = "网络与连接";
    public const string GroupPlayers = "玩家与规则";
    public const string GroupWorld = "世界生成";
    public const string GroupResource = "资源包";
    public const string GroupPerf = "性能与其他";

    /// <summary>
    /// Entries are listed section by section in GroupOrder order. InGroup returns them in this
    /// listed order, so moving a line here moves it within its section. Keys are unique and all
    /// lower-case, so Find never has two candidates.
    /// </summary>
    public static readonly PropertyDef[] All =
    {
        // 网络
        new() { Key = "motd", Label = "服务器标语", Group = GroupNetwork, Default = "A Minecraft Server", Hint = "多人列表里显示的一句话，支持 § 颜色代码" },
        new() { Key = "server-ip", Label = "绑定 IP", Group = GroupNetwork, Default = "", Hint = "留空表示监听所有网卡，一般不用填" },
        new() { Key = "server-port", Label = "端口", Group = GroupNetwork, Kind = PropKind.Int, Default = "25565", Hint = "好友进服要用这个端口，1-65535" },
        new() { Key = "online-mode", Label = "正版验证", Group = GroupNetwork, Kind = PropKind.Bool, Default = "true", Hint = "关闭后离线账号也能进，但需要 authlib 类插件兜底" },
        new() { Key = "enable-status", Label = "响应服务器列表", Group = GroupNetwork, Kind = PropKind.Bool, Default = "true", Hint = "关闭后客户端看不到在线人数" },
        new() { Key = "hide-online-players", Label = "隐藏在线玩家", Group = GroupNetwork, Kind = PropKind.Bool, Default = "false" },
        new() { Key = "enforce-secure-profile", Label = "强制签名聊天", Group = GroupNetwork, Kind = PropKind.Bool, Default = "true", Hint = "离线服建议关掉，否则部分客户端无法发言" },
        new() { Key = "network-compression-threshold", Label = "压缩阈值", Group = GroupNetwork, Kind = PropKind.Int, Default = "256", Hint = "留 -1 关闭压缩，局域网可设大一点" },
        new() { Key = "prevent-proxy-connections", Label = "阻止代理连接", Group = GroupNetwork, Kind = PropKind.Bool, Default = "false" },
        new() { Key = "accepts-transfers", Label = "接受跨服转移", Group = GroupNetwork, Kind = PropKind.Bool, Default = "false" },
        new() { Key = "enable-query", Label = "开启 Query", Group = GroupNetwork, Kind = PropKind.Bool, Default = "false", Hint = "给第三方监控面板读状态用" },
        new() { Key = "query.port", Label = "Query 端口", Group = GroupNetwork, Kind = PropKind.Int, Default = "25565" },
        new() { Key = "enable-rcon", Label = "开启 RCON", Group = GroupNetwork, Kind = PropKind.Bool, Default = "false" },
        new() { Key = "rcon.port", Label = "RCON 端口", Group = GroupNetwork, Kind = PropKind.Int, Default = "25575" },
        new() { Key = "rcon.password", Label = "RCON 密码", Group = GroupNetwork, Kind = PropKind.Secret, Default = "" },
        new() { Key = "log-ips", Label = "日志记录 IP", Group = GroupNetwork, Kind = PropKind.Bool, Default = "true" },
        new() { Key = "rate-limit", Label = "连接限速", Group = GroupNetwork, Kind = PropKind.Int, Default = "0", Hint = "0 表示不限制" },

        // 玩家与规则
        new() { Key = "gamemode", Label = "默认游戏模式", Group = GroupPlayers, Kind = PropKind.Enum, Options = new[]{"survival","creative","adventure","spectator"}, Default = "survival" },
        new() { Key = "force-gamemode", Label = "强制游戏模式", Group = GroupPlayers, Kind = PropKind.Bool, Default = "false", Hint = "玩家每次进服都重置为默认模式" },
        new() { Key = "difficulty", Label = "难度", Group = GroupPlayers, Kind = PropKind.Enum, Options = new[]{"peaceful","easy","normal","hard"}, Default = "easy" },
        new() { Key = "hardcore", Label = "极限模式", Group = GroupPlayers, Kind = PropKind.Bool, Default = "false", Hint = "死亡后自动旁观，慎重开启" },
        new() { Key = "pvp", Label = "允许 PVP", Group = GroupPlayers, Kind = PropKind.Bool, Default = "true" },
        new() { Key = "max-players", Label = "最大玩家数", Group = GroupPlayers, Kind = PropKind.Int, Default = "20" },
        new() { Key = "player-idle-timeout", Label = "挂机踢出（分钟）", Group = GroupPlayers, Kind = PropKind.Int, Default = "0", Hint = "0 表示不踢" },
        new() { Key = "allow-flight", Label = "允许飞行", Group = GroupPlayers, Kind = PropKind.Bool, Default = "false", Hint = "装了飞行类 mod 时要打开，否则会被踢" },
        new() { Key = "spawn-protection", Label = "出生点保护半径", Group = GroupPlayers, Kind = PropKind.Int, Default = "16", Hint = "0 表示关闭保护" },
        new() { Key = "enable-command-block", Label = "允许命令方块", Group = GroupPlayers, Kind = PropKind.Bool, Default = "false" },
        new() { Key = "op-permission-level", Label = "OP 权限等级", Group = GroupPlayers, Kind = PropKind.Int, Default = "4", Hint = "1-4，4 为最高" },
        new() { Key = "function-permission-level", Label = "函数权限等级", Group = GroupPlayers, Kind = PropKind.Int, Default = "2" },
        new() { Key = "white-list", Label = "启用白名单", Group = GroupPlayers, Kind = PropKind.Bool, Default = "false" },
        new() { Key = "enforce-whitelist", Label = "强制白名单", Group = GroupPlayers, Kind = PropKind.Bool, Default = "false", Hint = "踢掉之后被移出白名单的在线玩家" },

        // 世界生成
        new() { Key = "level-name", Label = "世界文件夹名", Group = GroupWorld, Default = "world", Hint = "改名等于换存档，务必先备份" },
        new() { Key = "level-seed", Label = "世界种子", Group = GroupWorld, Default = "", Hint = "留空随机；只在首次生成世界时生效" },
        new() { Key = "level-type", Label = "世界类型", Group = GroupWorld, Kind = PropKind.Enum, Options = new[]{"minecraft:normal","minecraft:flat","minecraft:large_biomes","minecraft:amplified","minecraft:single_biome_surface"}, Default = "minecraft:normal" },
        new() { Key = "generator-settings", Label = "自定义生成参数", Group = GroupWorld, Default = "{}", Hint = "超平坦或自定义维度时填写 JSON" },
        new() { Key = "allow-nether", Label = "允许下界", Group = GroupWorld, Kind = PropKind.Bool, Default = "true" },
        new() { Key = "max-world-size", Label = "世界边界半径", Group = GroupWorld, Kind = PropKind.Int, Default = "29999984" },
        new() { Key = "spawn-monsters", Label = "生成怪物", Group = GroupWorld, Kind = PropKind.Bool, Default = "true" },
        new() { Key = "spawn-animals", Label = "生成动物", Group = GroupWorld, Kind = PropKind.Bool, Default = "true" },
        new() { Key = "spawn-npcs", Label = "生成村民", Group = GroupWorld, Kind = PropKind.Bool, Default = "true" },
        new() { Key = "generate-structures", Label = "生成结构", Group = GroupWorld, Kind = PropKind.Bool, Default = "true" },
        new() { Key = "view-distance", Label = "视距（区块）", Group = GroupWorld, Kind = PropKind.Int, Default = "10", Hint = "越大越吃内存和带宽" },
        new() { Key = "simulation-distance", Label = "模拟距离（区块）", Group = GroupWorld, Kind = PropKind.Int, Default = "10" },
        new() { Key = "entity-broadcast-range-percentage", Label = "实体同步范围 %", Group = GroupWorld, Kind = PropKind.Int, Default = "100" },
        new() { Key = "max-tick-time", Label = "单 tick 超时（ms）", Group = GroupWorld, Kind = PropKind.Int, Default = "60000", Hint = "-1 关闭看门狗，卡顿时不会被强杀" },
        new() { Key = "sync-chunk-writes", Label = "同步写入区块", Group = GroupWorld, Kind = PropKind.Bool, Default = "true" },
        new() { Key = "max-chained-neighbor-updates", Label = "连锁方块更新上限", Group = GroupWorld, Kind = PropKind.Int, Default = "1000000" },
        new() { Key = "pause-when-empty-seconds", Label = "空服暂停（秒）", Group = GroupWorld, Kind = PropKind.Int, Default = "60", Hint = "0 表示不暂停" },
        new() { Key = "region-file-compression", Label = "区块压缩算法", Group = GroupWorld, Kind = PropKind.Enum, Options = new[]{"deflate","lz4","none"}, Default = "deflate" },

        // 资源包
        new() { Key = "resource-pack", Label = "资源包直链", Group = GroupResource, Default = "", Hint = "填 zip 的下载地址，客户端进服会自动下载" },
        new() { Key = "resource-pack-sha1", Label = "资源包 SHA1", Group = GroupResource, Default = "", Hint = "可选，用于校验完整性" },
        new() { Key = "resource-pack-prompt", Label = "资源包提示语", Group = GroupResource, Default = "", Hint = "支持 JSON 文本组件" },
        new() { Key = "require-resource-pack", Label = "强制使用资源包", Group = GroupResource, Kind = PropKind.Bool, Default = "false", Hint = "拒绝下载的玩家会被踢出" },

        // 性能与其他
        new() { Key = "broadcast-console-to-ops", Label = "OP 可见后台命令", Group = GroupPerf, Kind = PropKind.Bool, Default = "true" },
        new() { Key = "text-filtering-config", Label = "文本过滤配置", Group = GroupPerf, Default = "" },
        new() { Key = "initial-enabled-packs", Label = "默认启用数据包", Group = GroupPerf, Default = "vanilla" },
        new() { Key = "initial-disabled-packs", Label = "默认禁用数据包", Group = GroupPerf, Default = "" },
        new() { Key = "debug", Label = "调试模式", Group = GroupPerf, Kind = PropKind.Bool, Default = "false" },
        new() { Key = "enable-jmx-monitoring", Label = "JMX 监控", Group = GroupPerf, Kind = PropKind.Bool, Default = "false" },
    };

    /// <summary>
    /// Matches the order of the sections in All.
    /// </summary>
    public static readonly string[] GroupOrder = { GroupNetwork, GroupPlayers, GroupWorld, GroupResource, GroupPerf };

    /// <summary>
    /// Returns the entry whose key matches ignoring case, or null for an unknown key; for example,
    /// MOTD finds motd. It scans the whole array on each call.
    /// </summary>
    public static PropertyDef? Find(string key)
        => All.FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A name that is not one of the group constants, or differs from one in case, yields an empty
    /// sequence.
    /// </summary>
    public static IEnumerable<PropertyDef> InGroup(string group) => All.Where(p => p.Group == group);
}
