/*
 * Builds and drives the mods and plugins page. The left side lists the .jar files in the selected
 * server's content folder, each row with delete and enable or disable actions. The right side
 * searches Modrinth for the server's type and version, lists a chosen project's versions and
 * downloads one into the folder. LoadModsPage runs on each server switch, points _modsFolder at
 * the new folder and clears stale results. The async searches and version lookups check the shared
 * _modsRequest counter before touching the lists, and InstallMod allows a single download at a
 * time.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MCStudio.Models;
using MCStudio.Services;

namespace MCStudio;

/// <summary>模组 / 插件页：已安装的 jar 列表，以及 Modrinth 搜索与安装。</summary>
public partial class MainWindow
{
    // ---------------- 页面骨架 ----------------
    // The layout is built once, on the first LoadModsPage; later loads only refill the lists.
    Grid? _modsPage;
    /// <summary>
    /// These controls are created with the window and placed by BuildModsPage; an element can have
    /// only one parent, which is why the layout must be built just once.
    /// </summary>
    readonly TextBlock _modsFolderText = new() { VerticalAlignment = VerticalAlignment.Center };
    readonly StackPanel _modsInstalled = new(), _modsResults = new(), _modsVersions = new();
    readonly TextBox _modsQuery = new() { Height = 32 };
    readonly TextBlock _modsVersionsTitle = new() { Margin = new Thickness(0, 10, 0, 6) };
    readonly StackPanel _modsProgressWrap = new() { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 8, 0, 0) };
    readonly ProgressBar _modsBar = new() { Height = 6, Maximum = 100 };
    readonly TextBlock _modsProgress = new() { FontSize = 10.5, Margin = new Thickness(0, 4, 0, 0) };
    /// <summary>
    /// Set by LoadModsPage; RefreshModsInstalled and OpenModsFolder read it, so both act on the
    /// last loaded server.
    /// </summary>
    string _modsFolder = "";
    /// <summary>
    /// True while InstallMod is downloading; reset in its finally block.
    /// </summary>
    bool _modsDownloading;
    // Bumped by every search, version lookup and page load, so a reply that arrives after a newer
    // request (or after another server was selected) is dropped instead of overwriting the lists.
    int _modsRequest;

    static TextBlock ModsNote(string text) => new()
    {
        Text = text, FontSize = 11, Foreground = ResBrush("MutedBrush"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 4, 2, 4),
    };

    /// <summary>One list row: the main element fills the left, the others dock right (first = rightmost).</summary>
    static DockPanel ModsRow(UIElement main, params FrameworkElement[] right)
    {
        var row = new DockPanel { Margin = new Thickness(2, 4, 2, 4) };
        // Right-docked children stack from the outside in, so the first one passed ends up
        // rightmost.
        foreach (var e in right)
        {
            DockPanel.SetDock(e, Dock.Right);
            e.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(e);
        }
        // Added last so DockPanel's default LastChildFill gives it the remaining width.
        row.Children.Add(main);
        return row;
    }

    void ClearModVersions()
    {
        _modsVersions.Children.Clear();
        _modsVersionsTitle.Text = "可用版本（先在上面选一个项目）";
    }

    Grid BuildModsPage()
    {
        var page = new Grid();
        // Two equal star columns with a 16 px gap; the left panel stays in column 0 by default.
        page.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        page.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        page.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Left: the jars in the server's mods or plugins folder.
        var left = new DockPanel();
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        var open = new Button { Style = Res("SoftButton"), Content = "打开文件夹" };
        open.Click += (_, _) => OpenModsFolder();
        DockPanel.SetDock(open, Dock.Right);
        head.Children.Add(open);
        _modsFolderText.Foreground = ResBrush("SubTextBrush");
        head.Children.Add(_modsFolderText);
        // The header docks to the top and the ScrollViewer added after it fills the rest.
        DockPanel.SetDock(head, Dock.Top);
        left.Children.Add(head);
        left.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _modsInstalled });
        page.Children.Add(left);

        // Right: search box, download progress, results and the chosen project's versions.
        var right = new Grid();
        // Rows: 0 search bar, 1 progress, 2 results, 3 versions title, 4 versions; the two star
        // rows split the leftover height evenly.
        foreach (var h in new[] { GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto, new GridLength(1, GridUnitType.Star) })
            right.RowDefinitions.Add(new RowDefinition { Height = h });
        var bar = new DockPanel();
        var search = new Button { Style = Res("PrimaryButton"), Content = "搜索", Margin = new Thickness(8, 0, 0, 0) };
        search.Click += (_, _) => SearchMods();
        DockPanel.SetDock(search, Dock.Right);
        bar.Children.Add(search);
        _modsQuery.Style = Res("InputBox");
        bar.Children.Add(_modsQuery);
        right.Children.Add(bar);
        _modsBar.Foreground = ResBrush("AccentDarkBrush");
        _modsProgress.Foreground = ResBrush("SubTextBrush");
        _modsProgressWrap.Children.Add(_modsBar);
        _modsProgressWrap.Children.Add(_modsProgress);
        Grid.SetRow(_modsProgressWrap, 1);
        right.Children.Add(_modsProgressWrap);
        var results = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _modsResults, Margin = new Thickness(0, 8, 0, 0) };
        Grid.SetRow(results, 2);
        right.Children.Add(results);
        _modsVersionsTitle.Foreground = ResBrush("SubTextBrush");
        Grid.SetRow(_modsVersionsTitle, 3);
        right.Children.Add(_modsVersionsTitle);
        var versions = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _modsVersions };
        Grid.SetRow(versions, 4);
        right.Children.Add(versions);
        Grid.SetColumn(right, 2);
        page.Children.Add(right);
        return page;
    }

    // ---------------- 载入 / 已安装 ----------------
    void LoadModsPage(ServerProfile? p)
    {
        // Bumped before the early return too, so a search still running for the previous server is
        // dropped even when the new selection is a draft.
        _modsRequest++;
        if (p is null || string.IsNullOrWhiteSpace(p.Dir))
        {
            ModsHost.Content = new TextBlock { Text = "先创建或选择一个服务器，再来管理模组和插件。", Foreground = ResBrush("MutedBrush"), Margin = new Thickness(4) };
            return;
        }
        _modsPage ??= BuildModsPage();
        ModsHost.Content = _modsPage;
        // The folder depends on the detected type and the profile, e.g. mods or plugins.
        _modsFolder = ContentFileService.FolderPath(p.Dir, TypeOf(p), p);
        // GetFileName on a folder path without a trailing separator gives the folder's own name,
        // e.g. ".../plugins" shows "plugins".
        _modsFolderText.Text = $"已安装（{Path.GetFileName(_modsFolder)} 文件夹）";
        // Results of the previous server were searched for its type and version, so they go.
        _modsResults.Children.Clear();
        ClearModVersions();
        RefreshModsInstalled();
    }

    void RefreshModsInstalled()
    {
        // The list is rebuilt from disk each time, so it reflects renames and deletes done by the
        // buttons below.
        _modsInstalled.Children.Clear();
        var files = ContentFileService.List(_modsFolder);
        // An empty folder shows only the note, since the loop below adds nothing.
        if (files.Count == 0) _modsInstalled.Children.Add(ModsNote("文件夹里还没有 .jar 文件。"));
        foreach (var f in files)
        {
            var delete = new Button { Style = Res("DangerButton"), Content = "删除", Margin = new Thickness(6, 0, 0, 0) };
            // Each row's handlers capture their own f, so a button acts on the file of its row.
            delete.Click += (_, _) => ShowConfirm("删除文件", "确定删除 " + f.Name + " 吗？删除后不能恢复。", "删除", () =>
            {
                try { ContentFileService.Delete(f); ShowToast("已删除 " + f.Name); }
                catch (Exception ex) { ShowToast("删除失败：" + ex.Message); }
                // Refreshed whether or not the delete succeeded, so the list matches the disk
                // either way.
                RefreshModsInstalled();
            });
            var toggle = new Button { Style = Res("SoftButton"), Content = f.Enabled ? "禁用" : "启用", Margin = new Thickness(8, 0, 0, 0) };
            toggle.Click += (_, _) =>
            {
                // A running server keeps its jars open, so renaming can fail until it stops.
                try { ContentFileService.Toggle(f); ShowToast((f.Enabled ? "已禁用 " : "已启用 ") + f.Name); }
                catch (Exception ex) { ShowToast("操作失败：" + ex.Message); }
                RefreshModsInstalled();
            };
            // With the right-docking order, the row reads from the left: name, size, modified
            // time, status, toggle, delete.
            _modsInstalled.Children.Add(ModsRow(
                new TextBlock { Text = f.Name, ToolTip = f.Name, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center },
                delete, toggle,
                new TextBlock { Text = f.StatusText, Foreground = ResBrush(f.Enabled ? "AccentDarkBrush" : "WarnBrush"), Margin = new Thickness(10, 0, 0, 0) },
                new TextBlock { Text = f.Modified.ToString("yyyy-MM-dd HH:mm"), Foreground = ResBrush("MutedBrush"), Margin = new Thickness(10, 0, 0, 0) },
                new TextBlock { Text = f.SizeText, Foreground = ResBrush("SubTextBrush"), Margin = new Thickness(10, 0, 0, 0) }));
        }
    }

    void OpenModsFolder()
    {
        // CreateDirectory does nothing when the folder exists, and creates it when the server has
        // none yet.
        try { Directory.CreateDirectory(_modsFolder); }
        catch (Exception ex) { ShowToast("创建文件夹失败：" + ex.Message); return; }
        // Quoted so a path with spaces stays one argument; launch failures are ignored as in BtnOpenDir_Click.
        try { Process.Start("explorer.exe", "\"" + _modsFolder + "\""); } catch { }
    }

    // ---------------- Modrinth 搜索与安装 ----------------
    async void SearchMods()
    {
        // Uses the server selected at click time; drafts cannot search.
        var p = _selected?.Profile;
        if (p is null) return;
        // Taking a new number discards any earlier search or version lookup still pending.
        var request = ++_modsRequest;
        _modsResults.Children.Clear();
        ClearModVersions();
        // The placeholder stays until a reply for this request arrives.
        _modsResults.Children.Add(ModsNote("正在搜索…"));
        try
        {
            // The query is filtered by server type and version, so the same words can give
            // different results per server.
            var results = await ModrinthService.SearchAsync(_modsQuery.Text.Trim(), TypeOf(p), p.TextureVersion);
            if (request != _modsRequest) return;
            _modsResults.Children.Clear();
            if (results.Count == 0) _modsResults.Children.Add(ModsNote("没有找到适合这个服务器的结果。"));
            foreach (var r in results)
            {
                var info = new StackPanel();
                info.Children.Add(new TextBlock { Text = $"{r.Title} · {r.Author}", FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
                info.Children.Add(new TextBlock { Text = r.Description, FontSize = 11, Foreground = ResBrush("SubTextBrush"), TextWrapping = TextWrapping.Wrap });
                info.Children.Add(new TextBlock { Text = $"{r.Downloads:N0} 次下载", FontSize = 10.5, Foreground = ResBrush("MutedBrush") });
                var card = new Border
                {
                    Background = ResBrush("SurfaceAltBrush"), CornerRadius = new CornerRadius(7), Padding = new Thickness(10, 6, 10, 6),
                    Margin = new Thickness(0, 0, 0, 6), Cursor = Cursors.Hand, Child = info,
                };
                // The card keeps the p and r of this search, so versions are looked up for the
                // server that was searched even if another is selected later.
                card.MouseLeftButtonUp += (_, _) => LoadModVersions(p, r);
                _modsResults.Children.Add(card);
            }
        }
        catch (Exception ex)
        {
            // A failure that arrives after a newer request is dropped too, so it cannot clear
            // newer results.
            if (request != _modsRequest) return;
            _modsResults.Children.Clear();
            ShowToast("搜索失败：" + ex.Message);
        }
    }

    async void LoadModVersions(ServerProfile p, ModSearchResult project)
    {
        // Shares the counter with searches: a new lookup discards any search still pending, and a
        // later search discards this lookup.
        var request = ++_modsRequest;
        _modsVersions.Children.Clear();
        _modsVersionsTitle.Text = "可用版本 · " + project.Title;
        _modsVersions.Children.Add(ModsNote("正在读取版本…"));
        try
        {
            var versions = await ModrinthService.GetVersionsAsync(project.ProjectId, TypeOf(p), p.TextureVersion);
            if (request != _modsRequest) return;
            _modsVersions.Children.Clear();
            if (versions.Count == 0) _modsVersions.Children.Add(ModsNote("没有适合这个服务器版本的文件。"));
            foreach (var v in versions)
            {
                var install = new Button { Style = Res("PrimaryButton"), Content = "安装", Margin = new Thickness(8, 0, 0, 0) };
                // Installs into the p captured at search time.
                install.Click += (_, _) => InstallMod(p, v);
                var info = new StackPanel();
                info.Children.Add(new TextBlock { Text = v.VersionNumber, FontWeight = FontWeights.SemiBold });
                info.Children.Add(new TextBlock { Text = $"{v.GameVersions} · {v.Loaders}", FontSize = 10.5, Foreground = ResBrush("MutedBrush"), TextWrapping = TextWrapping.Wrap });
                _modsVersions.Children.Add(ModsRow(info, install));
            }
        }
        catch (Exception ex)
        {
            if (request != _modsRequest) return;
            _modsVersions.Children.Clear();
            ShowToast("读取版本失败：" + ex.Message);
        }
    }

    async void InstallMod(ServerProfile p, ModVersionResult v)
    {
        // One download at a time: the progress bar is shared.
        if (_modsDownloading) { ShowToast("正在下载，请稍候"); return; }
        _modsDownloading = true;
        // Recomputed from p rather than read from _modsFolder, so a download started before
        // switching servers still lands in the folder of the server it was chosen for.
        var folder = ContentFileService.FolderPath(p.Dir, TypeOf(p), p);
        // Falls back to the version number when the file name is blank, for the progress text
        // only.
        var name = string.IsNullOrWhiteSpace(v.FileName) ? v.VersionNumber : v.FileName;
        _modsBar.Value = 0;
        _modsProgress.Text = "正在下载 " + name + "…";
        _modsProgressWrap.Visibility = Visibility.Visible;
        try
        {
            // Progress created on the UI thread runs this callback there, so it can update the
            // controls; x is a percentage matching the bar's Maximum of 100, and 42.6 shows as
            // "43%".
            var progress = new Progress<double>(x => { _modsBar.Value = x; _modsProgress.Text = $"正在下载 {name}… {x:0}%"; });
            var path = await ModrinthService.DownloadAsync(v, folder, progress);
            // The list is only refreshed when the page still shows the server it was installed into.
            if (_selected?.Profile == p) RefreshModsInstalled();
            ShowToast("已安装 " + Path.GetFileName(path));
        }
        catch (Exception ex)
        {
            ShowToast("安装失败：" + ex.Message);
        }
        finally
        {
            // Runs on failure too, so the lock is released and the progress area hidden either
            // way.
            _modsDownloading = false;
            _modsProgressWrap.Visibility = Visibility.Collapsed;
        }
    }
}
