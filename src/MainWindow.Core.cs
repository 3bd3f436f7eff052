/*
 * Holds the main window's shared state and its startup sequence. The constructor loads the saved
 * config, adds one ServerItem per profile to Items, probes for Java, starts a one-second live-info
 * timer and a one-minute auto-backup timer, then shows the last used profile or a blank draft
 * while the version list loads in the background. RenderServer refills the form and every page
 * from one profile, and NewDraft resets the same pages for an unsaved server. BuildProfileFromForm
 * and FillForm copy values between the form controls and a ServerProfile in opposite directions.
 * Import, the player list, the modal overlay with its confirm helper and the MOTD preview all use
 * the fields declared here.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using MCStudio.Models;
using MCStudio.Services;

namespace MCStudio;

/// <summary>窗口状态、启动流程、表单、弹层与提示。</summary>
public partial class MainWindow
{
    // ---------------- 状态 ----------------
    bool _busy;
    CancellationTokenSource? _cts;
    readonly Dictionary<string, ServerRunner> _runners = new();
    readonly ConfigStore _store = new();
    AppConfig _config;
    readonly ServerInstaller _installer = new();
    readonly VersionService _versions = new();
    /// <summary>
    /// Detected server type per profile Id. TypeOf fills an entry on first lookup and from then on
    /// returns it without looking at the folder again.
    /// </summary>
    readonly Dictionary<string, ServerTypeInfo> _typeCache = new();
    /// <summary>
    /// Both are set only by FindJava; when no candidate runs, _javaOk stays false and _javaExe
    /// stays the bare "java".
    /// </summary>
    bool _javaOk;
    string _javaExe = "java";
    // Console history per profile id; AppendLogFor keeps each list at 900 lines.
    readonly Dictionary<string, List<(string, LogKind)>> _logs = new();
    string _logFilter = "";
    ServerItem? _selected;
    public ObservableCollection<ServerItem> Items { get; } = new();
    int _tickCount;
    // (port, checked at, in use) of the last PortInUse call.
    (int, DateTime, bool)? _portCache;
    readonly DispatcherTimer _toastTimer = new() { Interval = TimeSpan.FromSeconds(3.5) };
    bool _autoBackupRunning;
    bool _backupUiLoading;
    /// <summary>
    /// Players found in the selected profile's world, rebuilt by LoadPlayers; _playerEntry is the
    /// one picked in PlayerList and is reset to null on every reload.
    /// </summary>
    List<PlayerEntry> _players = new();
    PlayerEntry? _playerEntry;
    /// <summary>
    /// UpdateMotdPreview does nothing while this is null.
    /// </summary>
    TextBlock? _motdPreview;

    public MainWindow()
    {
        InitializeComponent();
        // Makes the window itself the binding source, which is how the public Items collection can
        // be bound.
        DataContext = this;
        // Stopping in the handler makes the timer one-shot: each start hides the toast once, 3.5 s
        // later.
        _toastTimer.Tick += (_, _) =>
        {
            _toastTimer.Stop();
            ToastBorder.Visibility = Visibility.Collapsed;
        };

        // Loaded before anything below reads _config (profile list, snapshot checkbox,
        // LastVersion).
        _config = _store.Load();
        foreach (var p in _config.Profiles) Items.Add(new ServerItem(p));
        ChkSnapshots.IsChecked = _config.ShowSnapshots;
        BuildQuickCommands();
        // Runs synchronously, so the constructor can wait up to 10 seconds per Java candidate
        // before it continues.
        FindJava();

        // UpdateLiveInfo counts these ticks, so its "every 30 ticks" means every 30 seconds.
        var live = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        live.Tick += (_, _) => UpdateLiveInfo();
        live.Start();
        var backups = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        backups.Tick += async (_, _) => await CheckAutoBackupsAsync();
        backups.Start();

        // Falls back to the first profile when the remembered id no longer matches one; with no
        // profiles at all, last is null and a draft is shown.
        var last = _config.Profiles.FirstOrDefault(x => x.Id == _config.LastProfileId) ?? _config.Profiles.FirstOrDefault();
        if (last != null) SelectProfile(last);
        else NewDraft();
        UpdateEmptyState();
        UpdateLanText();
        // Not awaited; LoadVersionsAsync catches its own errors and reports them as a toast.
        _ = LoadVersionsAsync(_config.LastVersion);
        // Selecting a server does not save by itself; closing keeps the last one for next time.
        Closed += (_, _) => SaveConfig();
    }

    /// <summary>先找 JAVA_HOME 里的 java，再找 PATH 上的；能跑 java -version 才算找到。</summary>
    void FindJava()
    {
        var home = Environment.GetEnvironmentVariable("JAVA_HOME");
        var candidates = new List<string>();
        // JAVA_HOME's java.exe is tried before the bare "java", so it wins when both work.
        if (!string.IsNullOrWhiteSpace(home)) candidates.Add(Path.Combine(home, "bin", "java.exe"));
        candidates.Add("java");
        foreach (var exe in candidates)
        {
            try
            {
                // A missing executable makes Start throw; the empty catch turns that into "try the
                // next candidate".
                using var proc = Process.Start(new ProcessStartInfo(exe, "-version") { UseShellExecute = false, CreateNoWindow = true });
                // Accepted only if it exits within 10 s with code 0; a hang or a non-zero exit
                // moves on to the next candidate.
                if (proc != null && proc.WaitForExit(10000) && proc.ExitCode == 0)
                {
                    _javaExe = exe;
                    _javaOk = true;
                    return;
                }
            }
            catch
            {
            }
        }
    }

    // ---------------- 版本列表 ----------------
    async Task LoadVersionsAsync(string? preferred)
    {
        try
        {
            var ids = (await _versions.GetVersionsAsync(_config.ShowSnapshots)).Select(v => v.Id).ToList();
            // The version already in the form (a selected server's) wins over the remembered one.
            var want = CmbVersion.Text is { Length: > 0 } shown ? shown : preferred;
            CmbVersion.ItemsSource = ids;
            // An empty want falls back to the first fetched id; with no ids and no want, nothing
            // is selected.
            if (!string.IsNullOrWhiteSpace(want)) CmbVersion.Text = want;
            else if (ids.Count > 0) CmbVersion.SelectedIndex = 0;
        }
        catch (Exception ex)
        {
            ShowToast("获取版本列表失败：" + ex.Message);
        }
    }

    // ---------------- 表单 ----------------

    /// <summary>
    /// With a saved server selected, that same profile is updated and returned, so callers that
    /// look it up by Id see the edits; otherwise a new profile is made.
    /// </summary>
    ServerProfile? BuildProfileFromForm()
    {
        var name = TxtName.Text.Trim();
        var dir = TxtDir.Text.Trim();
        var version = CmbVersion.Text.Trim();
        // Checks run in order and the first failure toasts and returns null, so callers must stop
        // on null.
        if (name.Length == 0) { ShowToast("请填写服务器名称"); return null; }
        if (dir.Length == 0) { ShowToast("请选择安装目录"); return null; }
        if (version.Length == 0) { ShowToast("请选择游戏版本"); return null; }

        // Because the selected profile object is shared, these assignments reach the selected
        // ServerItem immediately, before any save.
        var p = _selected?.Profile ?? new ServerProfile();
        p.Name = name;
        p.Dir = dir;
        p.Version = version;
        // Text that does not parse falls back to the default, e.g. "abc" gives 25565; any integer
        // that parses is kept as typed.
        p.Port = int.TryParse(TxtPort.Text, out var port) ? port : 25565;
        // The cast truncates, e.g. a slider value of 2047.9 becomes 2047.
        p.MemoryMb = (int)SliderMem.Value;
        p.MaxPlayers = int.TryParse(TxtMaxPlayers.Text, out var max) ? max : 20;
        // The value comes from the selected item's Tag; no selection or a non-string Tag gives the
        // default.
        p.Gamemode = (CmbGamemode.SelectedItem as ComboBoxItem)?.Tag as string ?? "survival";
        p.Difficulty = (CmbDifficulty.SelectedItem as ComboBoxItem)?.Tag as string ?? "easy";
        // IsChecked is bool?, so an indeterminate null counts as false.
        p.OnlineMode = ChkOnlineMode.IsChecked == true;
        p.Pvp = ChkPvp.IsChecked == true;
        p.Motd = TxtMotd.Text;
        p.Seed = TxtSeed.Text.Trim();
        p.ViewDistance = int.TryParse(TxtViewDistance.Text, out var view) ? view : 10;
        return p;
    }

    void FillForm(ServerProfile p)
    {
        TxtName.Text = p.Name;
        TxtDir.Text = p.Dir;
        CmbVersion.Text = p.Version;
        // Same order as the items of CmbServerKind; kinds that cannot be installed here map to
        // the entry that refuses with a hint, so "create" never overwrites them with Vanilla.
        CmbServerKind.SelectedIndex = p.KindEnum switch
        {
            ServerKind.Purpur => 1,
            ServerKind.Paper or ServerKind.Spigot => 2,
            ServerKind.Fabric => 3,
            ServerKind.Forge or ServerKind.NeoForge => 4,
            _ => 0
        };
        TxtPort.Text = p.Port.ToString();
        // The slider coerces the value into its own range, so a MemoryMb outside it shows as the
        // nearest end.
        SliderMem.Value = p.MemoryMb;
        TxtMaxPlayers.Text = p.MaxPlayers.ToString();
        SelectByTag(CmbGamemode, p.Gamemode);
        SelectByTag(CmbDifficulty, p.Difficulty);
        ChkOnlineMode.IsChecked = p.OnlineMode;
        ChkPvp.IsChecked = p.Pvp;
        TxtMotd.Text = p.Motd;
        TxtSeed.Text = p.Seed;
        TxtViewDistance.Text = p.ViewDistance.ToString();
    }

    /// <summary>
    /// Picks the item whose Tag matches, else the first item, so an unknown stored string shows as
    /// the first entry; the box must contain at least one item.
    /// </summary>
    static void SelectByTag(ComboBox box, string tag)
        => box.SelectedItem = box.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (i.Tag as string) == tag) ?? box.Items[0];

    /// <summary>目标目录所在磁盘至少要有 800 MB。读不到磁盘信息时不拦。</summary>
    static bool HasEnoughSpace(string dir, out long freeMb)
    {
        try
        {
            // GetFullPath resolves a relative dir against the current directory before the root
            // (such as "C:\") is taken.
            var root = Path.GetPathRoot(Path.GetFullPath(dir));
            // Integer division by 1048576 rounds down: 838,860,799 free bytes give 799 MB, which
            // fails the 800 check.
            freeMb = new DriveInfo(root!).AvailableFreeSpace / 1048576;
            return freeMb >= 800;
        }
        catch
        {
            // -1 tells callers the free space is unknown; returning true means a failed lookup
            // never blocks the install.
            freeMb = -1;
            return true;
        }
    }

    ServerTypeInfo TypeOf(ServerProfile p)
    {
        if (!_typeCache.TryGetValue(p.Id, out var info))
            _typeCache[p.Id] = info = ServerTypeDetector.Detect(p.Dir);
        return info;
    }

    // ---------------- 切换服务器 ----------------
    void RenderServer(ServerProfile p)
    {
        // Refreshes each page from p; NewDraft resets the same set of pages, so the two lists go
        // together.
        FillForm(p);
        RenderConsole(p.Id);
        UpdateStatusUi();
        UpdateLanText();
        UpdateBackupSettingsUi(p);
        LoadBackupsPage(p);
        LoadPlayers(p);
        LoadPropertiesPage(p);
        LoadModsPage(p);
    }

    /// <summary>新建草稿：取消选中，表单回到新方案的默认值，控制台清空。</summary>
    void NewDraft()
    {
        _selected = null;
        ServerList.SelectedItem = null;
        var draft = new ServerProfile();
        FillForm(draft);
        // The draft shows the last version used instead of the new profile's own default.
        CmbVersion.Text = _config.LastVersion;
        // Cleared directly because a draft has no Id with console history for RenderConsole to
        // show.
        ConsoleBox.Document.Blocks.Clear();
        UpdateBackupSettingsUi(draft);
        BackupList.ItemsSource = null;
        LoadPlayers(draft);
        UpdateStatusUi();
        UpdateLanText();
        // Null makes these pages show their empty state, e.g. the mods page asks to create or
        // select a server first.
        LoadPropertiesPage(null);
        LoadModsPage(null);
    }

    /// <summary>
    /// A profile with no folder shows no backup list at all.
    /// </summary>
    void LoadBackupsPage(ServerProfile p)
        => BackupList.ItemsSource = string.IsNullOrWhiteSpace(p.Dir) ? null : BackupService.List(p.Dir);

    async void BtnBackupNow_Click(object sender, RoutedEventArgs e)
    {
        if (_selected is null)
        {
            ShowToast("先创建一个服务器吧");
            return;
        }
        await RunBackupAsync(_selected.Profile, auto: false);
    }

    // ---------------- 导入 ----------------
    void BtnImport_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "选择已有的服务器目录，或放着多个服务器的上级目录", Multiselect = false };
        if (dialog.ShowDialog(this) != true) return;
        var folder = dialog.FolderName;
        // A folder that is itself a server is imported directly; otherwise its contents are
        // scanned and 0, 1 or several matches decide what happens.
        if (ServerImporter.LooksLikeServer(folder))
        {
            ImportServer(folder);
            return;
        }
        var found = ServerImporter.Scan(folder);
        if (found.Count == 0)
        {
            ShowToast("这个目录里没有找到服务端");
            return;
        }
        if (found.Count == 1)
        {
            ImportServer(found[0].Dir);
            return;
        }
        var list = new StackPanel();
        foreach (var c in found)
        {
            var row = new Button { Style = Res("SoftButton"), HorizontalContentAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 6) };
            row.Content = new TextBlock { Text = $"{c.Name} · {c.KindLabel} {c.Version} · 端口 {c.Port} · {(c.HasWorld ? "有存档" : "没有存档")}" };
            // Each button captures its own c from the foreach, so a click imports the folder of
            // that row.
            row.Click += (_, _) =>
            {
                HideOverlay();
                ImportServer(c.Dir);
            };
            list.Children.Add(row);
        }
        ShowOverlay($"找到 {found.Count} 个服务器，选一个导入", list, 620, ("取消", false, HideOverlay));
    }

    /// <summary>已经在列表里的目录只选中，不重复添加。</summary>
    void ImportServer(string dir)
    {
        // Compares ignoring case and trailing separators, so "C:\srv\a\" and "c:\SRV\a" count as
        // the same server.
        var existing = _config.Profiles.FirstOrDefault(x => string.Equals(x.Dir.TrimEnd('\\', '/'), dir.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase));
        if (existing != null)
        {
            SelectProfile(existing);
            ShowToast("这个服务器已经在列表里了");
            return;
        }
        var p = ServerImporter.Import(dir);
        // Added to the config before SelectProfile and SaveConfig so the new profile is part of
        // what gets saved.
        _config.Profiles.Add(p);
        SelectProfile(p);
        SaveConfig();
        // This also caches the imported folder's type under the new profile Id.
        AppendLogFor(p.Id, $"已导入 {p.Dir}（{TypeOf(p).Label} {p.Version}）", LogKind.Success);
        ShowToast("已导入 " + p.Name);
    }

    // ---------------- 玩家列表 ----------------
    void LoadPlayers(ServerProfile p)
    {
        // A profile without a folder, such as a draft, gets an empty list.
        _players = string.IsNullOrWhiteSpace(p.Dir) ? new List<PlayerEntry>() : PlayerDataService.ListPlayers(p.Dir, p.LevelNameOrDefault);
        _playerEntry = null;
        // Disabled until the user picks a player from the new list.
        PlayerActions.IsEnabled = false;
        PlayerList.ItemsSource = _players;
        RefreshPlayerOnlineMarks();
    }

    void PlayerList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _playerEntry = PlayerList.SelectedItem as PlayerEntry;
        PlayerActions.IsEnabled = _playerEntry != null;
        RefreshPlayerAdminState();
    }

    void BtnPlayersRefresh_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing for a draft, since it has no folder to read.
        if (_selected != null) LoadPlayers(_selected.Profile);
    }

    void ShowPlayerJoinToast(string server, string player) => ShowToast($"{player} 进入了「{server}」");

    // ---------------- 弹层 ----------------
    void ShowOverlay(string title, FrameworkElement content, double width, params (string text, bool primary, Action click)[] buttons)
    {
        OverlayTitle.Text = title;
        OverlayContent.Content = content;
        OverlayCard.Width = width;
        // Buttons from any earlier overlay are removed, so each call fully replaces the previous
        // one.
        OverlayButtons.Children.Clear();
        foreach (var (text, primary, click) in buttons)
        {
            var b = new Button { Style = Res(primary ? "PrimaryButton" : "SoftButton"), Content = text, MinWidth = 72, Margin = new Thickness(8, 0, 0, 0) };
            // A button does not close the overlay by itself; its action must call HideOverlay, as
            // ShowConfirm's do.
            b.Click += (_, _) => click();
            OverlayButtons.Children.Add(b);
        }
        OverlayLayer.Visibility = Visibility.Visible;
    }

    void HideOverlay()
    {
        OverlayLayer.Visibility = Visibility.Collapsed;
        // Dropping the content lets the old editor and its closures be released.
        OverlayContent.Content = null;
    }

    void ShowConfirm(string title, string message, string confirmText, Action onConfirm)
    {
        var text = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, FontSize = 12.5 };
        // Cancel only closes; confirm closes first and then runs onConfirm, so onConfirm can open
        // a new overlay.
        ShowOverlay(title, text, 440, ("取消", false, HideOverlay), (confirmText, true, () =>
        {
            HideOverlay();
            onConfirm();
        }));
    }

    /// <summary>
    /// FindResource searches the element tree and throws when the key is missing.
    /// </summary>
    Style Res(string key) => (Style)FindResource(key);

    /// <summary>
    /// Reads application-level resources only, which is why it can be static while Res cannot.
    /// </summary>
    static Brush ResBrush(string key) => (Brush)Application.Current.Resources[key];

    // ---------------- MOTD 颜色代码 ----------------
    static readonly Brush[] MotdColors =
    {
        Brush(0, 0, 0), Brush(0, 0, 170), Brush(0, 170, 0), Brush(0, 170, 170),
        Brush(170, 0, 0), Brush(170, 0, 170), Brush(255, 170, 0), Brush(170, 170, 170),
        Brush(85, 85, 85), Brush(85, 85, 255), Brush(85, 255, 85), Brush(85, 255, 255),
        Brush(255, 85, 85), Brush(255, 85, 255), Brush(255, 255, 85), Brush(255, 255, 255),
    };

    /// <summary>把 § 颜色（0-9、a-f）和格式（l 粗体、o 斜体、n 下划线、m 删除线、r 重置）画成分段文字。</summary>
    void UpdateMotdPreview(string motd)
    {
        if (_motdPreview is null) return;
        _motdPreview.Inlines.Clear();
        // The multiplayer list draws uncoloured text in gray (§7).
        var color = MotdColors[7];
        bool bold = false, italic = false, underline = false, strike = false;
        var text = new StringBuilder();

        void Flush()
        {
            // Empty runs are skipped, so back-to-back codes such as "§l§c" add no blank runs.
            if (text.Length == 0) return;
            // The colour and format flags in force at flush time apply to the whole pending text.
            var run = new Run(text.ToString()) { Foreground = color };
            if (bold) run.FontWeight = FontWeights.Bold;
            if (italic) run.FontStyle = FontStyles.Italic;
            if (underline || strike)
            {
                var decorations = new TextDecorationCollection();
                if (underline) decorations.Add(TextDecorations.Underline);
                if (strike) decorations.Add(TextDecorations.Strikethrough);
                run.TextDecorations = decorations;
            }
            _motdPreview.Inlines.Add(run);
            text.Clear();
        }

        for (int i = 0; i < motd.Length; i++)
        {
            // A § as the last character has no code after it and is drawn as text: "Hi§" shows
            // "Hi§".
            if (motd[i] != '§' || i + 1 >= motd.Length)
            {
                text.Append(motd[i]);
                continue;
            }
            Flush();
            // ++i consumes the code character so it is never drawn; upper and lower case give the
            // same code.
            var code = char.ToLowerInvariant(motd[++i]);
            // Index 0–15 picks the palette entry, e.g. §c gives 12, which is (255, 85, 85); any
            // other letter gives -1, and an unknown code such as §z changes nothing.
            var index = "0123456789abcdef".IndexOf(code);
            // A colour code also clears the formats, as it does in the game.
            if (index >= 0 || code == 'r')
            {
                // §r returns to the gray default colour.
                color = index >= 0 ? MotdColors[index] : MotdColors[7];
                bold = italic = underline = strike = false;
            }
            else if (code == 'l') bold = true;
            else if (code == 'o') italic = true;
            else if (code == 'n') underline = true;
            else if (code == 'm') strike = true;
        }
        // Writes the text left after the last code.
        Flush();
    }
}
