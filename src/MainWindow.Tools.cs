/*
 * Adds tools for the selected server profile to the main window: quick console buttons, player OP,
 * whitelist, ban and kick actions, a connection-address dialog, server icon upload, a MOTD preview
 * card and scheduled world backups. Player and console actions go through the profile's runner in
 * _runners while the server is up. When it is not running, player changes are written to the
 * server's JSON files through PlayerAdminService. Backups share the _autoBackupRunning flag, so a
 * second call returns false while one is in progress. _backupUiLoading keeps the settings handlers
 * from saving while UpdateBackupSettingsUi fills the controls.
 */
using System.IO;
using Microsoft.Win32;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MCStudio.Models;
using MCStudio.Services;

namespace MCStudio;

/// <summary>快捷指令、玩家管理、联机地址、定时自动备份、服务器图标与 MOTD 预览。</summary>
public partial class MainWindow
{
    // ---------------- 快捷指令 ----------------
    void BuildQuickCommands()
    {
        // Clearing first means a rebuild replaces the buttons instead of appending a second set.
        QuickCmds.Children.Clear();
        (string Label, string Command, bool Danger)[] items =
        {
            ("保存世界", "save-all flush", false),
            ("列玩家", "list", false),
            ("TPS", "tps", false),
            ("白天", "time set day", false),
            ("晴天", "weather clear", false),
            ("重载", "reload", false),
            ("白名单开", "whitelist on", false),
            ("白名单关", "whitelist off", false),
            ("广播…", "", false),
            ("关服", "stop", true),
        };
        // Each tuple becomes one button. The Danger flag picks both the red style and the
        // confirmation path.
        foreach (var item in items)
        {
            var b = new Button { Style = Res(item.Danger ? "DangerButton" : "SoftButton"), Margin = new Thickness(0, 0, 6, 6) };
            b.Content = new TextBlock { Text = item.Label, FontSize = 10.5 };
            // The broadcast entry is matched by its label text, and its empty command is never
            // sent. Renaming that label in the table also requires changing this comparison.
            if (item.Label == "广播…")
                b.Click += (_, _) => PromptBroadcast();
            else if (item.Danger)
                b.Click += (_, _) => ShowConfirm("关闭服务器", "会先保存世界再退出，确定关服吗？", "关服", () => SendQuickCommand(item.Command));
            else
                b.Click += (_, _) => SendQuickCommand(item.Command);
            QuickCmds.Children.Add(b);
        }
    }

    /// <summary>
    /// Sends to the runner of the selected profile and does nothing if no profile is selected. A
    /// runner in the Starting state is accepted, so commands can go to a server that is still
    /// booting. Only a missing runner, Stopped or Stopping is refused.
    /// </summary>
    void SendQuickCommand(string command)
    {
        var p = _selected?.Profile;
        if (p is null) return;
        if (!_runners.TryGetValue(p.Id, out var runner) || runner.State == ServerState.Stopped || runner.State == ServerState.Stopping)
        {
            ShowToast("服务器没有在运行");
            return;
        }
        runner.SendCommand(command);
    }

    void PromptBroadcast()
    {
        var box = new TextBox { Style = Res("InputBox"), Height = 34, Width = 420 };
        // The overlay is hidden before the command is sent. The text is trimmed, so "  hi "
        // becomes "say hi", and blank input sends nothing.
        ShowOverlay("广播消息", box, 520, ("取消", false, HideOverlay), ("发送", true, () =>
        {
            var msg = box.Text.Trim();
            HideOverlay();
            if (msg.Length > 0) SendQuickCommand("say " + msg);
        }));
    }

    // ---------------- 自动备份 ----------------
    async Task CheckAutoBackupsAsync()
    {
        // While any backup, manual or automatic, is in progress, this check skips the whole pass.
        if (_autoBackupRunning) return;
        // Enumerating a copy means changes to the profile list during the awaits below cannot
        // break the loop.
        foreach (var p in _config.Profiles.ToList())
        {
            if (!p.AutoBackup) continue;
            if (!Directory.Exists(Path.Combine(p.Dir, p.LevelNameOrDefault))) continue;
            // An interval of 0 or less is treated as 1 hour.
            var hours = Math.Max(1, p.BackupIntervalHours);
            // A profile with no LastBackupAt is due at once. With a last backup at 10:00 and a
            // 3-hour interval, it is skipped until 13:00.
            if (p.LastBackupAt is DateTime last && DateTime.Now - last < TimeSpan.FromHours(hours)) continue;
            // At most one backup succeeds per call. Profiles that are due later in the list wait for
            // the next check; after a failed one the next due profile is tried, so a profile that
            // always fails does not hold back the others.
            if (await RunBackupAsync(p, auto: true)) return; // 一轮只做一个，下一轮再看别的实例
        }
    }

    /// <summary>
    /// Returns true only when the archive was created and the config saved. Callers use false to
    /// try the next profile. When auto is true, the missing-world toast is suppressed so the timer
    /// does not keep popping messages.
    /// </summary>
    async Task<bool> RunBackupAsync(ServerProfile p, bool auto)
    {
        if (_autoBackupRunning) return false;
        var world = Path.Combine(p.Dir, p.LevelNameOrDefault);
        if (!Directory.Exists(world))
        {
            if (!auto) ShowToast("找不到存档目录 " + world + "，先启动一次服务器生成世界");
            return false;
        }
        _autoBackupRunning = true;
        // The progress bar is only touched when the profile being backed up is the one shown on
        // screen.
        var showUi = _selected?.Profile.Id == p.Id;
        if (showUi)
        {
            BackupProgressWrap.Visibility = Visibility.Visible;
            BackupBar.Value = 0;
            TxtBackupProgress.Text = "正在打包世界…";
        }
        var runner = _runners.GetValueOrDefault(p.Id);
        // Only a Running server is paused. A Starting server is archived without save-off and
        // save-on.
        var live = runner?.State == ServerState.Running;
        try
        {
            // 服务器里开着的时候：暂停写入 → 刷盘 → 打包 → 恢复
            if (live)
            {
                // Writes are turned off before flushing, so the world files stay unchanged while
                // being zipped. The 1.8-second wait is a fixed pause, since nothing confirms the
                // flush finished.
                runner!.SendCommand("save-off");
                runner.SendCommand("save-all flush");
                AppendLogFor(p.Id, "备份前已暂停写入并保存世界…", LogKind.System);
                await Task.Delay(1800);
            }
            // Progress<double> is created here on the UI thread, so its callback runs there and
            // may touch controls. {v:0} rounds, so 42.6 shows as "43%".
            IProgress<double>? progress = showUi
                ? new Progress<double>(v => { BackupBar.Value = v; TxtBackupProgress.Text = $"正在打包世界… {v:0}%"; })
                : null;
            var dest = await BackupService.CreateAsync(p.Dir, p.LevelNameOrDefault, progress);
            // The pruned count is mentioned in the log only when it is above zero.
            var pruned = BackupService.Prune(p.Dir, p.BackupKeep);
            // The timestamp is set and saved only on success. A failed automatic backup therefore
            // stays due and is retried on the next check.
            p.LastBackupAt = DateTime.Now;
            _store.Save(_config);
            if (showUi)
            {
                TxtBackupProgress.Text = "已完成：" + dest.Name;
                LoadBackupsPage(p);
            }
            AppendLogFor(p.Id, $"备份完成 {dest.Name}（{dest.SizeText}）" + (pruned > 0 ? $"，清理旧备份 {pruned} 份" : ""), LogKind.Success);
            if (!auto) ShowToast("备份完成 · " + dest.SizeText);
            else ShowToast(p.Name + " 自动备份完成 · " + dest.SizeText);
            return true;
        }
        catch (Exception ex)
        {
            // The error text goes to the progress label (when visible), a toast and the profile's
            // log.
            if (showUi) TxtBackupProgress.Text = "备份失败：" + ex.Message;
            ShowToast("备份失败：" + ex.Message);
            AppendLogFor(p.Id, "备份失败：" + ex.Message, LogKind.Error);
            return false;
        }
        finally
        {
            // Runs on success and failure alike, so a paused server always gets writes turned back
            // on. The flag is cleared before the delay below, so another backup may start during
            // those 700 ms.
            if (live) runner!.SendCommand("save-on");
            _autoBackupRunning = false;
            if (showUi)
            {
                // The pause keeps the final "done" or "failed" text visible before the bar
                // collapses.
                await Task.Delay(700);
                BackupProgressWrap.Visibility = Visibility.Collapsed;
            }
        }
    }

    void UpdateBackupSettingsUi(ServerProfile p)
    {
        // While this flag is set, AutoBackup_Changed and AutoBackupSetting_Changed return early,
        // so filling the controls does not write back to the profile.
        _backupUiLoading = true;
        try
        {
            ChkAutoBackup.IsChecked = p.AutoBackup;
            // Both combo boxes are filled once, keyed on the interval box being empty. The Tag
            // holds the int that the change handler reads back.
            if (CmbBackupInterval.Items.Count == 0)
            {
                foreach (var h in new[] { 1, 3, 6, 12, 24 })
                    CmbBackupInterval.Items.Add(new ComboBoxItem { Content = $"每 {h} 小时", Tag = h, Style = Res("ComboItem") });
                foreach (var k in new[] { 3, 5, 10, 20 })
                    CmbBackupKeep.Items.Add(new ComboBoxItem { Content = $"{k} 份", Tag = k, Style = Res("ComboItem") });
            }
            // These arrays must match the ones above. A stored value not in the list, for example
            // 2 hours, gives IndexOf -1 and shows index 0 (1 hour) without changing the profile.
            var hours = new[] { 1, 3, 6, 12, 24 }.ToList().IndexOf(p.BackupIntervalHours);
            CmbBackupInterval.SelectedIndex = Math.Max(0, hours);
            var keep = new[] { 3, 5, 10, 20 }.ToList().IndexOf(p.BackupKeep);
            CmbBackupKeep.SelectedIndex = Math.Max(0, keep);
            // Shows month, day and time, for example "上次备份 03-14 09:05".
            TxtLastBackup.Text = p.LastBackupAt is DateTime d ? $"上次备份 {d:MM-dd HH:mm}" : "还没有自动备份记录";
        }
        finally
        {
            _backupUiLoading = false;
        }
    }

    void AutoBackup_Changed(object sender, RoutedEventArgs e)
    {
        // Ignores the events raised while the settings UI is being loaded or when no profile is
        // selected.
        if (_backupUiLoading || _selected is null) return;
        _selected.Profile.AutoBackup = ChkAutoBackup.IsChecked == true;
        _store.Save(_config);
        ShowToast(_selected.Profile.AutoBackup ? "已开启自动备份" : "已关闭自动备份");
    }

    void AutoBackupSetting_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_backupUiLoading || _selected is null) return;
        var p = _selected.Profile;
        // Each setting is applied only when its selected item carries an int Tag. Both are then
        // saved together.
        if (CmbBackupInterval.SelectedItem is ComboBoxItem hi && hi.Tag is int hours) p.BackupIntervalHours = hours;
        if (CmbBackupKeep.SelectedItem is ComboBoxItem ki && ki.Tag is int keep) p.BackupKeep = keep;
        _store.Save(_config);
    }

    // ---------------- 玩家管理 ----------------
    void RefreshPlayerOnlineMarks()
    {
        // A player counts as online when the runner's OnlinePlayers contains the exact name. With
        // no runner, every player is marked offline.
        var p = _selected?.Profile;
        if (p is null || _players.Count == 0) return;
        _runners.TryGetValue(p.Id, out var runner);
        foreach (var player in _players)
            player.IsOnline = runner?.OnlinePlayers.Contains(player.Name) == true;
        // Re-renders the list so the changed IsOnline marks become visible.
        PlayerList.Items.Refresh();
        RefreshPlayerAdminState();
    }

    void RefreshPlayerAdminState()
    {
        if (_playerEntry is null || _selected is null) return;
        // Reads the OP, whitelist and ban status for the selected player from the server
        // directory. Each button label shows the opposite action.
        var state = PlayerAdminService.GetState(_selected.Profile.Dir, _playerEntry.Name, _playerEntry.Uuid);
        var online = _runners.TryGetValue(_selected.Profile.Id, out var runner) && runner.OnlinePlayers.Contains(_playerEntry.Name);
        TxtPlayerOp.Text = state.IsOp ? "取消 OP" : "设为 OP";
        TxtPlayerWhitelist.Text = state.IsWhitelisted ? "移出白名单" : "加白名单";
        TxtPlayerBan.Text = state.IsBanned ? "解封" : "封禁";
        BtnPlayerKick.IsEnabled = online;
        BtnPlayerKick.ToolTip = online ? "把 " + _playerEntry.Name + " 踢下线" : "玩家不在线";
    }

    /// <summary>
    /// Reads the current state and toggles it. A running or starting server gets the console
    /// command, so the change applies at once. Otherwise ops.json is written directly, and a write
    /// failure ends the method before the success toast.
    /// </summary>
    async void BtnPlayerOp_Click(object sender, RoutedEventArgs e)
    {
        if (_playerEntry is null || _selected is null) return;
        var p = _selected.Profile;
        var name = _playerEntry.Name;
        var uuid = _playerEntry.Uuid;
        var state = PlayerAdminService.GetState(p.Dir, name, uuid);
        // 在线就走命令，立刻生效；离线就直接改 ops.json
        if (IsRunning(p, out var runner))
            runner!.SendCommand((state.IsOp ? "deop " : "op ") + name);
        else
            try { PlayerAdminService.SetOp(p.Dir, name, uuid, !state.IsOp); }
            catch (Exception ex) { ShowToast("修改 ops.json 失败：" + ex.Message); return; }
        // The message uses the state from before the toggle, so it describes the action just
        // taken.
        ShowToast(state.IsOp ? "已取消 " + name + " 的 OP" : "已把 " + name + " 设为 OP");
        // The pause gives the server a moment to apply the command before the state is reread from
        // disk.
        await Task.Delay(700);
        RefreshPlayerAdminState();
    }

    /// <summary>
    /// Same toggle pattern as OP, using the whitelist add/remove commands or whitelist.json.
    /// </summary>
    async void BtnPlayerWhitelist_Click(object sender, RoutedEventArgs e)
    {
        if (_playerEntry is null || _selected is null) return;
        var p = _selected.Profile;
        var name = _playerEntry.Name;
        var uuid = _playerEntry.Uuid;
        var state = PlayerAdminService.GetState(p.Dir, name, uuid);
        if (IsRunning(p, out var runner))
            runner!.SendCommand("whitelist " + (state.IsWhitelisted ? "remove" : "add") + " " + name);
        else
            try { PlayerAdminService.SetWhitelist(p.Dir, name, uuid, !state.IsWhitelisted); }
            catch (Exception ex) { ShowToast("修改 whitelist.json 失败：" + ex.Message); return; }
        ShowToast(state.IsWhitelisted ? "已把 " + name + " 移出白名单" : "已把 " + name + " 加入白名单");
        await Task.Delay(700);
        RefreshPlayerAdminState();
    }

    /// <summary>
    /// Only checks that the server is running. Whether the player is online is left to the disabled
    /// state of the kick button.
    /// </summary>
    void BtnPlayerKick_Click(object sender, RoutedEventArgs e)
    {
        if (_playerEntry is null || _selected is null) return;
        if (!IsRunning(_selected.Profile, out var runner)) { ShowToast("玩家不在线"); return; }
        runner!.SendCommand("kick " + _playerEntry.Name);
        ShowToast("已踢出 " + _playerEntry.Name);
    }

    /// <summary>
    /// Unbanning happens immediately, while banning goes through a confirmation. Both use the
    /// console when the server is running and banned-players.json otherwise.
    /// </summary>
    async void BtnPlayerBan_Click(object sender, RoutedEventArgs e)
    {
        if (_playerEntry is null || _selected is null) return;
        var p = _selected.Profile;
        var name = _playerEntry.Name;
        var uuid = _playerEntry.Uuid;
        var state = PlayerAdminService.GetState(p.Dir, name, uuid);

        if (state.IsBanned)
        {
            if (IsRunning(p, out var runner)) runner!.SendCommand("pardon " + name);
            else
                try { PlayerAdminService.SetBanned(p.Dir, name, uuid, false, "由方块工坊封禁"); }
                catch (Exception ex) { ShowToast("修改 banned-players.json 失败：" + ex.Message); return; }
            ShowToast("已解封 " + name);
            await Task.Delay(700);
            RefreshPlayerAdminState();
            return;
        }

        ShowConfirm("封禁玩家", "会把 " + name + " 加入封禁名单并踢下线，确定吗？", "封禁", () =>
        {
            if (IsRunning(p, out var runner)) runner!.SendCommand("ban " + name + " 由服务器管理员封禁");
            else
                try { PlayerAdminService.SetBanned(p.Dir, name, uuid, true, "由方块工坊封禁"); }
                catch (Exception ex) { ShowToast("修改 banned-players.json 失败：" + ex.Message); return; }
            ShowToast("已封禁 " + name);
            // The confirm callback is not async, so the delayed refresh is chained on a background
            // task. Dispatcher.Invoke brings it back to the UI thread.
            _ = Task.Delay(700).ContinueWith(_ => Dispatcher.Invoke(RefreshPlayerAdminState));
        });
    }

    void BtnPlayerExport_Click(object sender, RoutedEventArgs e)
    {
        if (_playerEntry is null || _selected is null) return;
        try
        {
            // The returned value is shown to the user as the export location.
            var saved = PlayerAdminService.ExportPlayer(_selected.Profile.Dir, _playerEntry);
            ShowToast("已导出到 " + saved);
        }
        catch (Exception ex)
        {
            ShowToast("导出失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Starting counts as running here, so commands and file edits are not both attempted during
    /// boot. On false the out value is always null.
    /// </summary>
    bool IsRunning(ServerProfile p, out ServerRunner? runner)
    {
        if (_runners.TryGetValue(p.Id, out runner) && runner.State is ServerState.Running or ServerState.Starting) return true;
        runner = null;
        return false;
    }

    // ---------------- 局域网联机 ----------------
    void BtnNetwork_Click(object sender, RoutedEventArgs e)
    {
        var p = _selected?.Profile;
        if (p is null) return;
        var addrs = NetworkService.GetAddresses();
        var port = p.Port;
        // Checks whether something on this machine is listening on the profile's port. It does not
        // test reachability from outside.
        var listening = NetworkService.IsPortListening(port);

        var panel = new StackPanel { Width = 640 };
        panel.Children.Add(new TextBlock
        {
            Text = "好友用下面的地址进服。同一 WiFi 用内网地址；外网联机需要公网 IPv6（现在大多数家庭宽带都有）。",
            FontSize = 11.5, Foreground = (Brush)Application.Current.Resources["SubTextBrush"],
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12),
        });

        var list = new StackPanel();
        foreach (var a in addrs)
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(new TextBlock { Text = (a.IsIPv6 ? "IPv6 · " : "IPv4 · ") + a.Name, FontSize = 10.5,
                Foreground = (Brush)Application.Current.Resources["MutedBrush"], VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
            // Each address is paired with the profile port and used both for display and for the
            // copy button.
            var text = $"{a.Address}:{port}";
            var addr = new TextBlock { Text = text, FontFamily = new FontFamily("Cascadia Mono, Consolas"), FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(addr, 1);
            row.Children.Add(addr);
            var copy = new Button { Style = Res("SoftButton"), Content = new TextBlock { Text = "复制", FontSize = 10.5 }, Margin = new Thickness(8, 0, 0, 0) };
            copy.Click += (_, _) =>
            {
                // Clipboard errors are swallowed, so a failed copy shows no toast.
                try { Clipboard.SetText(text); ShowToast("已复制 " + text); } catch { }
            };
            Grid.SetColumn(copy, 2);
            row.Children.Add(copy);
            list.Children.Add(row);
        }
        if (addrs.Count == 0)
            list.Children.Add(new TextBlock { Text = "没有读到可用地址，请检查网络连接。", FontSize = 11, Foreground = (Brush)Application.Current.Resources["MutedBrush"] });
        panel.Children.Add(list);

        panel.Children.Add(new TextBlock
        {
            Text = listening ? $"端口 {port} 正在监听，本机防火墙如果放行过就能连。" : $"端口 {port} 没有在监听 —— 服务器没启动，或者端口填错了。",
            FontSize = 11,
            Foreground = listening ? (Brush)Application.Current.Resources["AccentDarkBrush"] : (Brush)Application.Current.Resources["WarnBrush"],
            Margin = new Thickness(0, 8, 0, 12),
        });

        // Uses the first IPv6 address found. With none, the share text carries a placeholder
        // phrase the user must replace.
        var v6 = addrs.FirstOrDefault(a => a.IsIPv6)?.Address ?? "你的公网IPv6";
        // The share text has three lines: address, version with type label, and whether a licensed
        // account is required according to OnlineMode.
        var share = $"服务器地址：{v6}:{port}\n版本：{p.TextureVersion}（{TypeOf(p).Label}）\n{(p.OnlineMode ? "需要正版账号" : "离线登录可进")}";
        var box = new TextBox { Style = Res("InputBox"), Text = share, IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 76, FontSize = 11.5, VerticalContentAlignment = VerticalAlignment.Top };
        panel.Children.Add(box);

        ShowOverlay("联机诊断", panel, 700, ("复制分享文案", false, () => { try { Clipboard.SetText(share); ShowToast("已复制分享文案"); } catch { } }), ("放行防火墙", false, () =>
        {
            // The returned message is shown whether or not the rule was added.
            NetworkService.TryAddFirewallRule(port, out var msg);
            ShowToast(msg);
        }), ("关闭", true, HideOverlay));
    }

    // ---------------- 服务器图标 ----------------
    void BtnUploadIcon_Click(object sender, RoutedEventArgs e)
    {
        var p = _selected?.Profile;
        if (p is null) return;
        var dlg = new OpenFileDialog { Title = "选择服务器图标（建议正方形）", Filter = "图片|*.png;*.jpg;*.jpeg;*.bmp" };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            // Always writes server-icon.png in the server directory, replacing any existing icon.
            var target = Path.Combine(p.Dir, "server-icon.png");
            WriteServerIcon(dlg.FileName, target);
            ShowToast("已更新 server-icon.png，重启服务器后生效");
        }
        catch (Exception ex)
        {
            ShowToast("设置图标失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Cuts the largest centered square and scales it to 64×64. A 300×200 image gives side 200 and
    /// a crop starting at x=50, y=0.
    /// </summary>
    static void WriteServerIcon(string sourcePath, string targetPath)
    {
        // 中心裁成正方形，再缩到 64×64
        var src = new System.Windows.Media.Imaging.BitmapImage();
        src.BeginInit();
        // OnLoad reads the whole file during EndInit, so the source file is not kept open
        // afterwards.
        src.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        src.UriSource = new Uri(sourcePath);
        src.EndInit();
        var side = Math.Min(src.PixelWidth, src.PixelHeight);
        var cropped = new System.Windows.Media.Imaging.CroppedBitmap(src,
            new System.Windows.Int32Rect((src.PixelWidth - side) / 2, (src.PixelHeight - side) / 2, side, side));
        var drawing = new DrawingVisual();
        System.Windows.Media.RenderOptions.SetBitmapScalingMode(drawing, System.Windows.Media.BitmapScalingMode.HighQuality);
        using (var dc = drawing.RenderOpen())
            dc.DrawImage(cropped, new Rect(0, 0, 64, 64));
        // At 96 DPI, the 64-unit drawing maps to exactly 64×64 pixels.
        var target = new System.Windows.Media.Imaging.RenderTargetBitmap(64, 64, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        target.Render(drawing);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(target));
        // FileMode.Create truncates an existing file before the PNG is written.
        using var stream = new FileStream(targetPath, FileMode.Create, FileAccess.Write);
        encoder.Save(stream);
    }

    // ---------------- MOTD 页的效果预览 ----------------
    FrameworkElement BuildMotdPreview(string motd)
    {
        var card = new Border
        {
            Background = (Brush)Application.Current.Resources["SurfaceAltBrush"],
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 10, 12, 10),
            Margin = new Thickness(0, 0, 0, 10),
        };
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = "多人列表里显示的效果", FontSize = 10, Foreground = (Brush)Application.Current.Resources["MutedBrush"], Margin = new Thickness(0, 0, 0, 4) });
        // The TextBlock is stored in _motdPreview so later edits can update it without rebuilding
        // the card.
        _motdPreview = new TextBlock
        {
            FontFamily = new FontFamily("Minecraft, Cascadia Mono, Microsoft YaHei UI"),
            FontSize = 14, TextWrapping = TextWrapping.Wrap,
        };
        panel.Children.Add(_motdPreview);
        card.Child = panel;
        // Called after _motdPreview is assigned, so the initial text lands in the new block.
        UpdateMotdPreview(motd);
        return card;
    }
}
