/*
 * Runs the main window's server workflow: creating or updating a server from the form, starting,
 * stopping and restarting it, the live console, the sidebar status and a few window and option
 * handlers. Creation checks the form, the runner state and the free disk space, downloads
 * server.jar when needed, writes the configs and a version stamp, saves the profile and then
 * starts it. Each profile Id maps to one lazily built ServerRunner in _runners and to one log list
 * in _logs, capped at 900 lines. Runner events are marshalled onto the UI thread. Only the
 * selected profile is drawn in the console and the status bar.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MCStudio.Models;
using MCStudio.Services;

namespace MCStudio
{
    /// <summary>MC 服务器管理器主窗口。</summary>
    public partial class MainWindow : Window
    {
        // ==================== 服务器管理 ====================

        private async void BtnCreate_Click(object sender, RoutedEventArgs e)
        {
            // _busy guards this async void handler against a second click while the awaits below
            // are still pending.
            if (_busy) return;
            var p = BuildProfileFromForm();
            // A null profile means no profile came out of the form, so nothing is changed.
            if (p == null) return;

            // 正在运行的服务器不能重装配置
            if (_runners.TryGetValue(p.Id, out var r0) && r0.State != ServerState.Stopped)
            {
                ShowToast("服务器正在运行，请先停止再修改配置");
                return;
            }

            // 空间校验
            if (!HasEnoughSpace(p.Dir, out var freeMb))
            {
                ShowToast($"目标磁盘只剩 {freeMb} MB，至少需要 800 MB 空间");
                return;
            }

            // Busy state is set before the first await. The finally block clears it, hides the
            // progress panel and disposes _cts on every exit path, including the early return for
            // unsupported kinds.
            _busy = true;
            SetBusy(true);
            // This token goes to the Purpur lookup and to both downloads. A cancel surfaces as
            // OperationCanceledException and is caught below.
            _cts = new CancellationTokenSource();

            try
            {
                Directory.CreateDirectory(p.Dir);
                ProgressWrap.Visibility = Visibility.Visible;
                DownloadBar.Value = 0;
                TxtProgress.Text = "正在获取下载地址…";

                var jar = Path.Combine(p.Dir, "server.jar");
                var kindIndex = CmbServerKind.SelectedIndex;
                // 已有 server.jar 且记录的就是这个版本时跳过下载
                var needDownload = !File.Exists(jar) || ReadStampVersion(p.Dir) != p.Version;

                // Indexes 2, 3 and 4 stop here, after the directory has already been created. Only
                // indexes 0 and 1 continue to a download.
                if (kindIndex is 2 or 3 or 4)
                {
                    ShowToast("这个类型暂时不能一键安装，请先安装后用「导入」接进来");
                    return;
                }

                // The Progress instance is created on the UI thread, so this callback can set
                // controls directly. For example, Received 5242880 and Total 10485760 with Percent
                // 50 show "50%   5.0 / 10.0 MB". A Total of 0 shows only "5.0 MB".
                var progress = new Progress<DownloadProgress>(d =>
                {
                    DownloadBar.Value = d.Percent;
                    TxtProgress.Text = d.Total > 0
                        ? $"{d.Percent:0}%   {d.Received / 1048576.0:0.0} / {d.Total / 1048576.0:0.0} MB"
                        : $"{d.Received / 1048576.0:0.0} MB";
                });

                // The Purpur path ignores the stamp check and always downloads. It then forces
                // needDownload to true so the log and toast report a download.
                if (kindIndex == 1)
                {
                    // Purpur
                    TxtProgress.Text = "正在获取 Purpur 下载地址…";
                    // A null URL becomes an InvalidOperationException, which the general catch
                    // shows as a create failure.
                    var url = await PurpurService.GetLatestDownloadUrlAsync(p.Version, _cts.Token) ?? throw new InvalidOperationException($"没有找到 {p.Version} 的 Purpur 构建，换个版本试试");
                    TxtProgress.Text = "正在下载 Purpur…";
                    await _installer.DownloadServerAsync(url, jar, progress, _cts.Token);
                    needDownload = true;
                }
                else if (needDownload)
                {
                    // Mojang 官方服务端：这台机器没下过时才下
                    var url = await _versions.GetServerUrlAsync(p.Version);
                    TxtProgress.Text = "准备下载…";
                    await _installer.DownloadServerAsync(url, jar, progress, _cts.Token);
                }

                // Configs are rewritten on both the download path and the config-only path, so
                // editing an existing server regenerates its files from the form.
                ServerInstaller.WriteConfigs(p);
                // Kind is assigned only for index 1. For index 0 the profile keeps whatever Kind
                // it already had.
                if (kindIndex == 1) p.Kind = "Purpur";
                // 只在装过后才记版本，这样换 URL 算法不会误判「已下载」
                WriteStamp(p);
                p.Created = true;
                // The profile is added only when no profile with the same Id is listed, so
                // repeating a create does not duplicate entries.
                if (!_config.Profiles.Any(x => x.Id == p.Id)) _config.Profiles.Add(p);
                // Dropping this Id from _typeCache forces the next type lookup to re-evaluate,
                // because the jar may have just changed.
                _typeCache.Remove(p.Id);
                SelectProfile(p);
                // SaveConfig runs after SelectProfile so LastProfileId records this profile.
                SaveConfig();

                AppendLogFor(p.Id, needDownload ? "服务端下载完成，配置已生成。" : "配置已更新。", LogKind.Success);
                ShowToast(needDownload ? "服务端下载完成，正在启动…" : "正在启动服务器…");
                // Start is awaited inside the try, so the busy state holds until it returns.
                // StartServerAsync catches its own launch errors.
                await StartServerAsync(p);
            }
            catch (OperationCanceledException)
            {
                ShowToast("已取消");
            }
            catch (Exception ex)
            {
                ShowToast("创建失败：" + ex.Message);
                // p is never null here, because the null check returned before the try.
                AppendLogFor(p.Id, "创建失败：" + ex.Message, LogKind.Error);
            }
            finally
            {
                _busy = false;
                SetBusy(false);
                ProgressWrap.Visibility = Visibility.Collapsed;
                _cts?.Dispose();
                // Nulling _cts after disposal keeps a disposed source from being reused.
                _cts = null;
            }
        }

        // ==================== 启动 / 停止 ====================

        private async Task StartServerAsync(ServerProfile p)
        {
            // The checks run in order: Java, then server files, then runner state. The first two
            // toast and return, and the third returns silently.
            if (!_javaOk)
            {
                ShowToast("未检测到 Java，请先安装 Java 21+");
                return;
            }
            if (!Directory.Exists(p.Dir) || !p.HasServerJar)
            {
                ShowToast("还没有服务端文件，请先点「一键创建并启动」");
                return;
            }
            // GetRunner hands back the same runner for a profile Id every time, so its state and
            // event wiring survive between starts.
            var runner = GetRunner(p);
            // Starting, Running and Stopping all return here, so repeated start requests do
            // nothing.
            if (runner.State != ServerState.Stopped)
            {
                return;
            }
            // The console is first rebuilt from p's stored log. The launch line is then appended
            // and drawn only if p is the selected profile.
            RenderConsole(p.Id);
            AppendLogFor(p.Id, $"启动 {p.Name} · {TypeOf(p).Label} · 端口 {p.Port} · 内存 {p.MemoryMb} MB", LogKind.System);
            try
            {
                // A launch failure is logged and toasted, and the method returns before refreshing
                // the status UI.
                await runner.StartAsync(_javaExe, p.Dir, p.MemoryMb, p.MainJar, p.ArgsFile);
            }
            catch (Exception ex)
            {
                AppendLogFor(p.Id, ex.Message, LogKind.Error);
                ShowToast(ex.Message);
                return;
            }
            // Status and sidebar are refreshed only after a successful StartAsync.
            UpdateStatusUi();
            RefreshItems();
        }

        private async void BtnStart_Click(object sender, RoutedEventArgs e)
        {
            // Start is ignored while a create is running.
            if (_busy) return;
            var p = _selected?.Profile;
            if (p == null)
            {
                ShowToast("先创建一个服务器吧");
                return;
            }
            // The jar check is repeated here with a message aimed at imported servers.
            if (!p.HasServerJar)
            {
                ShowToast("这个目录里没找到服务端 jar，请重新导入或检查主文件名");
                return;
            }
            await StartServerAsync(p);
        }

        private async void BtnRestart_Click(object sender, RoutedEventArgs e)
        {
            var p = _selected?.Profile;
            if (p == null) return;
            // Only a runner that exists and is not Stopped is stopped first.
            if (_runners.TryGetValue(p.Id, out var r) && r.State != ServerState.Stopped)
            {
                AppendLogFor(p.Id, "正在重启服务器…", LogKind.System);
                await r.StopAsync();
                // After the 600 ms wait, StartServerAsync returns without starting if the runner
                // has still not reached Stopped.
                await Task.Delay(600);
            }
            await StartServerAsync(p);
        }

        private async void BtnStop_Click(object sender, RoutedEventArgs e)
        {
            var p = _selected?.Profile;
            if (p == null || !_runners.TryGetValue(p.Id, out var r)) return;
            // A runner that is already stopped needs no stop call or UI refresh.
            if (r.State == ServerState.Stopped) return;
            AppendLogFor(p.Id, "正在关闭服务器…", LogKind.System);
            await r.StopAsync();
            // The sidebar and status are refreshed after StopAsync completes.
            RefreshItems();
            UpdateStatusUi();
        }

        // ==================== 控制台 ====================

        private void BtnOpenDir_Click(object sender, RoutedEventArgs e)
        {
            var dir = _selected?.Profile.Dir;
            // Blank or missing directories are reported instead of opening Explorer.
            if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
            {
                ShowToast("目录还不存在，先创建服务器");
                return;
            }
            try
            {
                // The directory is quoted so that a path with spaces reaches Explorer as one
                // argument. Launch errors are swallowed.
                Process.Start("explorer.exe", "\"" + dir + "\"");
            }
            catch
            {
            }
        }

        private void BtnClear_Click(object sender, RoutedEventArgs e)
        {
            var id = _selected?.Profile.Id;
            // With no selection only the view is cleared. Otherwise the stored list is emptied
            // too, so RenderConsole cannot bring the lines back.
            if (id == null)
            {
                ConsoleBox.Document.Blocks.Clear();
                return;
            }
            if (_logs.TryGetValue(id, out var list))
            {
                list.Clear();
            }
            ConsoleBox.Document.Blocks.Clear();
        }

        private void BtnSend_Click(object sender, RoutedEventArgs e) => SendCommand();

        private void TxtCommand_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Marking the key handled keeps Return from reaching the text box's default
                // handling.
                e.Handled = true;
                SendCommand();
            }
        }

        private void SendCommand()
        {
            // The command is trimmed, and whitespace-only input is dropped.
            var cmd = TxtCommand.Text.Trim();
            if (cmd.Length == 0) return;
            var p = _selected?.Profile;
            // Starting and Running accept commands. Stopped, Stopping or a missing runner are
            // rejected, and the typed text is kept.
            if (p == null || !_runners.TryGetValue(p.Id, out var r) || r.State == ServerState.Stopped || r.State == ServerState.Stopping)
            {
                ShowToast("服务器没有在运行");
                return;
            }
            r.SendCommand(cmd);
            TxtCommand.Clear();
        }

        // ==================== 进程与日志 ====================

        private ServerRunner GetRunner(ServerProfile p)
        {
            // One runner per profile Id. The handlers below are attached only when the runner is
            // first built.
            if (_runners.TryGetValue(p.Id, out var existing)) return existing;
            var r = new ServerRunner(p.Id);
            // Every handler goes through Dispatcher.BeginInvoke, so UI work runs on the UI thread
            // whichever thread raises the event.
            r.LogReceived += (text, kind) => Dispatcher.BeginInvoke(() =>
            {
                AppendLogFor(p.Id, text, kind);
                // 玩家进服 / 服务器就绪的固定提示
                if (text.Contains(" joined the game"))
                {
                    // Trace for "[Srv] player1 joined the game": the split keeps "[Srv] player1",
                    // the text after the last ']' is " player1", and Trim gives "player1". An
                    // empty name shows no toast.
                    var who = text.Split(new[] { " joined the game" }, StringSplitOptions.None)[0];
                    who = who[(who.LastIndexOf(']') + 1)..].Trim().TrimEnd(':');
                    if (who.Length > 0)
                    {
                        ShowPlayerJoinToast(p.Name, who);
                    }
                }
                // Both markers must be present for the ready toast. The memory check is an else
                // branch, so it is skipped on a ready line.
                if (text.Contains("Done (") && text.Contains("For help"))
                {
                    ShowToast("服务器已就绪，可以进服了");
                }
                else if (text.Contains("insufficient memory") || text.Contains("OutOfMemoryError"))
                {
                    ShowToast("内存不足：调小分配内存或先关闭其他程序");
                }
            });
            r.Changed += () => Dispatcher.BeginInvoke(() =>
            {
                UpdateStatusUi();
                RefreshItems();
            });
            r.PlayersChanged += n => Dispatcher.BeginInvoke(() =>
            {
                // The player count label is changed only when this runner's profile is selected.
                // The sidebar is refreshed either way.
                if (_selected?.Profile.Id == p.Id)
                {
                    TxtPlayers.Text = n.ToString();
                }
                RefreshItems();
            });
            r.OnlinePlayersChanged += () => Dispatcher.BeginInvoke(RefreshPlayerOnlineMarks);
            // The runner is stored before it is returned, so later calls reuse it instead of
            // wiring duplicate handlers.
            _runners[p.Id] = r;
            return r;
        }

        // ==================== 侧边栏 ====================

        /// <summary>选中服务器并刷新全部界面。</summary>
        private void SelectProfile(ServerProfile p)
        {
            // A profile that has no sidebar item yet gets one, so a newly created server appears
            // immediately.
            var item = Items.FirstOrDefault(i => i.Profile.Id == p.Id);
            if (item == null)
            {
                item = new ServerItem(p);
                Items.Add(item);
            }
            // _selected must be assigned before ServerList.SelectedItem, because that assignment
            // raises SelectionChanged.
            _selected = item;
            ServerList.SelectedItem = item;
            // Items.Refresh redraws every list entry so that highlighting and bindings follow the
            // new selection.
            ServerList.Items.Refresh();
            RenderServer(p);
            UpdateEmptyState();
            RefreshItems();
            UpdateStatusUi();
        }

        private void ServerList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ServerList.SelectedItem is not ServerItem item) return;
            // SelectProfile sets _selected before the list selection and renders by itself.
            if (item == _selected) return;
            _selected = item;
            // A user click only re-renders the server. The status bar and sidebar are left as they
            // were.
            RenderServer(item.Profile);
        }

        /// <summary>刷新侧边栏里所有项目的状态。</summary>
        private void RefreshItems()
        {
            foreach (var item in Items)
            {
                // Each item gets the same text and dot that ResolveStatus gives the status bar.
                var (text, dot) = ResolveStatus(item.Profile);
                item.SetStatus(text, dot);
            }
        }

        /// <summary>计算某个方案的当前状态文案与指示灯颜色。</summary>
        private (string text, Brush dot) ResolveStatus(ServerProfile p)
        {
            if (_runners.TryGetValue(p.Id, out var r))
            {
                // A Stopped runner falls to the default arm, which matches the no-runner result,
                // so both depend only on HasServerJar. Starting and Stopping share one colour.
                return r.State switch
                {
                    ServerState.Starting => ("启动中", Brush(223, 161, 0)),
                    ServerState.Running => ("运行中", Brush(47, 168, 79)),
                    ServerState.Stopping => ("停止中", Brush(223, 161, 0)),
                    _ => p.HasServerJar ? ("已就绪", Brush(127, 176, 142)) : ("未创建", Brush(180, 195, 185))
                };
            }
            return p.HasServerJar ? ("已就绪", Brush(127, 176, 142)) : ("未创建", Brush(180, 195, 185));
        }

        private void UpdateStatusUi()
        {
            var p = _selected?.Profile;
            var state = ServerState.Stopped;
            // The state stays Stopped when nothing is selected or no runner exists yet.
            if (p != null && _runners.TryGetValue(p.Id, out var r)) state = r.State;

            var (text, dot) = ResolveStatus(p ?? new ServerProfile());
            TxtStatus.Text = text;
            StatusDot.Fill = dot;
            BtnStart.ToolTip = null;
            var running = state is ServerState.Running or ServerState.Starting;

            // The port is probed only for a stopped server that has a jar. Thanks to the 4-second
            // cache, the second PortInUse call below usually reuses this result.
            if (p != null && state == ServerState.Stopped && p.HasServerJar && PortInUse(p.Port))
            {
                TxtStatus.Text = "端口已被占用";
                StatusDot.Fill = Brush(223, 161, 0);
            }
            // Example: stopped, not busy, jar present and port 25565 already listening gives a
            // disabled Start. A profile without a jar is never blocked by the port.
            BtnStart.IsEnabled = state == ServerState.Stopped && !_busy && (p == null || !p.HasServerJar || !PortInUse(p.Port));
            if (!BtnStart.IsEnabled && p != null && state == ServerState.Stopped)
            {
                BtnStart.ToolTip = $"端口 {p.Port} 已被占用，可能服务器已经在别处运行";
            }
            BtnStop.IsEnabled = running;
            // Restart is enabled whenever not busy. On a stopped server it simply starts it.
            BtnRestart.IsEnabled = !_busy;
            BtnSend.IsEnabled = running;
            BtnOpenDir.IsEnabled = p != null && Directory.Exists(p.Dir);
            if (p == null) return;
            // With no runner the player count shows 0.
            TxtPlayers.Text = (_runners.TryGetValue(p.Id, out var rr) ? rr.Players : 0).ToString();
        }

        private void UpdateLiveInfo()
        {
            var p = _selected?.Profile;
            // A missing StartedAt means the server has not been marked as started yet, so the
            // uptime text is cleared.
            if (p == null || !_runners.TryGetValue(p.Id, out var r) || r.StartedAt == null)
            {
                TxtUptime.Text = "";
                return;
            }
            // The hours are the total, so 26 h 5 min shows as 26:05:00.
            var up = DateTime.Now - r.StartedAt.Value;
            // RefreshStats runs before reading MemoryBytes so the figure is current. For example,
            // 2147483648 bytes shows " · 内存 2.0 GB", and 0 hides the part.
            r.RefreshStats();
            var mem = r.MemoryBytes > 0 ? $" · 内存 {r.MemoryBytes / 1024.0 / 1024 / 1024:0.0} GB" : "";
            TxtUptime.Text = $"运行 {(int)up.TotalHours:00}:{up.Minutes:00}:{up.Seconds:00}{mem}";
            // _tickCount counts only calls that reach this line. The list command goes out on
            // every 30th one, and only while Running.
            _tickCount++;
            // 每 30 秒问一次当前在线人数
            if (_tickCount % 30 == 0 && r.State == ServerState.Running)
            {
                r.SendCommand("list");
            }
        }

        private void UpdateLanText()
        {
            var ip = GetLanIp();
            var p = _selected?.Profile;
            // The port comes from the selected profile. Without a selection it is parsed from
            // TxtPort, and if parsing fails it is 25565.
            var port = p?.Port ?? (int.TryParse(TxtPort.Text, out var n) ? n : 25565);
            // The same address text feeds both the overview label and the console label.
            TxtLan.Text = $"局域网 {ip}:{port}";
            TxtConsoleLan.Text = $"局域网 {ip}:{port}";
        }

        private void BtnCopyLan_Click(object sender, MouseButtonEventArgs e)
        {
            CopyLan();
        }

        private void BtnCopyServerLan_Click(object sender, RoutedEventArgs e)
        {
            CopyLan();
        }

        private void CopyLan()
        {
            var p = _selected?.Profile;
            // Unlike UpdateLanText, this falls back straight to 25565 and does not read TxtPort.
            var text = $"{GetLanIp()}:{p?.Port ?? 25565}";
            try
            {
                // Clipboard.SetText can throw when another process holds the clipboard. The catch
                // turns that into a toast.
                Clipboard.SetText(text);
                ShowToast("已复制进服地址：" + text);
            }
            catch
            {
                ShowToast("复制失败，请手动输入地址");
            }
        }

        /// <summary>取一个局域网 IPv4：先用 UDP 探测出口网卡，失败再找第一个局域网地址。</summary>
        private static string GetLanIp()
        {
            try
            {
                // Connecting a UDP socket sends no packet. It only makes the OS pick the local
                // address it would route through, which LocalEndPoint then reports.
                using var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                s.Connect("8.8.8.8", 65530);
                if (s.LocalEndPoint is System.Net.IPEndPoint ep)
                {
                    return ep.Address.ToString();
                }
            }
            catch
            {
            }
            try
            {
                var host = System.Net.Dns.GetHostName();
                return System.Net.Dns.GetHostAddresses(host)
                    .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString() ?? "127.0.0.1";
            }
            catch
            {
                return "127.0.0.1";
            }
        }

        private void RenderConsole(string profileId)
        {
            ConsoleBox.Document.Blocks.Clear();
            // The filter is trimmed, so a filter of only spaces counts as no filter.
            var filter = _logFilter.Trim();
            if (!_logs.TryGetValue(profileId, out var list) || list.Count == 0)
            {
                // Placeholder lines are drawn but not stored in _logs, so they vanish on the next
                // render.
                AddConsoleLine("控制台是空的 · 点「启动」，这里会实时打印服务端日志", LogKind.Info);
                return;
            }
            // Matching is a case-insensitive substring test on the line text, and the same rule is
            // used in AppendLogFor.
            var shown = filter.Length == 0 ? list : list.Where(l => l.Item1.Contains(filter, StringComparison.OrdinalIgnoreCase)).ToList();
            if (shown.Count == 0)
            {
                AddConsoleLine("没有匹配「" + filter + "」的日志", LogKind.Info);
                return;
            }
            foreach (var (text, kind) in shown)
            {
                AddConsoleLine(text, kind);
            }
            // After a full redraw the view jumps to the newest line.
            ConsoleBox.ScrollToEnd();
        }

        /// <summary>日志过滤框改变：重新按关键字渲染。</summary>
        private void LogFilter_Changed(object sender, TextChangedEventArgs e)
        {
            _logFilter = TxtLogFilter.Text;
            // The filter text is saved even with no selection, so it applies to the next render.
            if (_selected != null) RenderConsole(_selected.Profile.Id);
        }

        private void AppendLogFor(string profileId, string text, LogKind kind)
        {
            // Log lines without a profile Id are dropped.
            if (string.IsNullOrEmpty(profileId)) return;
            if (!_logs.TryGetValue(profileId, out var list))
            {
                list = new List<(string, LogKind)>();
                _logs[profileId] = list;
            }
            list.Add((text, kind));
            // The stored log is trimmed from the oldest end. For example, 901 entries lose entry
            // 0, leaving 900.
            if (list.Count > 900)
            {
                list.RemoveRange(0, list.Count - 900);
            }
            // 只有当前选中方案才画到控制台里
            var filter = _logFilter.Trim();
            // Lines for other profiles are only stored. They appear when that profile is rendered.
            if (_selected?.Profile.Id == profileId)
            {
                if (filter.Length == 0 || text.Contains(filter, StringComparison.OrdinalIgnoreCase))
                {
                    AddConsoleLine(text, kind);
                }
            }
        }

        private void AddConsoleLine(string text, LogKind kind)
        {
            var block = new Paragraph(new Run(text))
            {
                Margin = new Thickness(0, 0, 0, 0),
                LineHeight = 19,
                FontFamily = new FontFamily("Cascadia Mono, Consolas, Microsoft YaHei UI"),
                FontSize = 12,
                Foreground = LogBrush(kind)
            };
            ConsoleBox.Document.Blocks.Add(block);
            // The console is capped at 900 paragraphs independently of the stored list, removing
            // the oldest first.
            while (ConsoleBox.Document.Blocks.Count > 900)
            {
                ConsoleBox.Document.Blocks.Remove(ConsoleBox.Document.Blocks.FirstBlock);
            }
            // Each appended line scrolls to the end, so the newest output stays visible.
            ConsoleBox.ScrollToEnd();
        }

        /// <summary>不同消息用不同颜色。</summary>
        private static Brush LogBrush(LogKind kind) => kind switch
        {
            LogKind.Error => Brush(255, 123, 114),
            LogKind.Warn => Brush(227, 179, 65),
            LogKind.Success => Brush(126, 231, 135),
            LogKind.System => Brush(143, 216, 162),
            LogKind.Chat => Brush(159, 208, 255),
            _ => Brush(199, 214, 204)
        };

        /// <summary>这个端口有没有人在监听（4 秒内走缓存）。</summary>
        private bool PortInUse(int port)
        {
            // The cache holds only one port. Asking about another port, or asking 4 or more
            // seconds later, probes again and replaces the entry. For example, 25565 checked at t
            // is reused at t+3 s and re-probed at t+5 s.
            if (_portCache is { } c && c.Item1 == port && DateTime.Now - c.Item2 < TimeSpan.FromSeconds(4))
            {
                return c.Item3;
            }
            var inUse = NetworkService.IsPortListening(port);
            _portCache = (port, DateTime.Now, inUse);
            return inUse;
        }

        // ==================== 公共小工具 ====================

        private static Brush Brush(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            // Freezing makes the brush immutable, so WPF can share it across threads without
            // change tracking.
            brush.Freeze();
            return brush;
        }

        private void SetBusy(bool busy)
        {
            // Stop, Restart and Send are left alone here. UpdateStatusUi later recomputes BtnStart
            // from state and _busy.
            BtnCreate.IsEnabled = !busy;
            BtnStart.IsEnabled = !busy;
            BtnNew.IsEnabled = !busy;
            BtnImport.IsEnabled = !busy;
            BtnBrowse.IsEnabled = !busy;
            ChkSnapshots.IsEnabled = !busy;
        }

        private void ShowToast(string message)
        {
            TxtToast.Text = message;
            ToastBorder.Visibility = Visibility.Visible;
            // Stopping before starting restarts the timer, so each new message gets the full
            // display time.
            _toastTimer.Stop();
            _toastTimer.Start();
        }

        private void UpdateEmptyState()
        {
            // The count label and the empty-state panel are both driven by the sidebar item count.
            EmptyState.Visibility = Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            TxtCount.Text = Items.Count.ToString();
        }

        private void SaveConfig()
        {
            // When nothing is selected, or no version is chosen, the previously saved values are
            // kept.
            _config.LastProfileId = _selected?.Profile.Id ?? _config.LastProfileId;
            _config.LastVersion = CmbVersion.SelectedItem as string ?? _config.LastVersion;
            _store.Save(_config);
        }

        // ==================== 下载记录（按服务器记版本）====================

        private static string StampPath(string dir) => Path.Combine(dir, ".mcstudio.json");

        private static string ReadStampVersion(string dir)
        {
            try
            {
                var f = StampPath(dir);
                // A missing file, unparsable JSON, a missing property or a non-string value all
                // produce an empty string.
                if (!File.Exists(f)) return "";
                using var d = System.Text.Json.JsonDocument.Parse(File.ReadAllText(f));
                return d.RootElement.TryGetProperty("version", out var v) ? v.GetString() ?? "" : "";
            }
            catch
            {
                return "";
            }
        }

        private static void WriteStamp(ServerProfile p)
        {
            try
            {
                // The stamp records version, name and time in indented JSON. Write errors are
                // swallowed.
                File.WriteAllText(StampPath(p.Dir), System.Text.Json.JsonSerializer.Serialize(new
                {
                    version = p.Version,
                    name = p.Name,
                    time = DateTime.Now
                }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            }
            catch
            {
            }
        }

        // ==================== 目录 / 选项 ====================

        private void BtnBrowse_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog
            {
                Title = "选择服务器安装目录",
                Multiselect = false
            };
            try
            {
                // Only an existing folder becomes the dialog's starting point, and any error while
                // setting it is ignored.
                if (Directory.Exists(TxtDir.Text))
                {
                    dialog.InitialDirectory = TxtDir.Text;
                }
            }
            catch
            {
            }
            // The text box changes only when the dialog is confirmed.
            if (dialog.ShowDialog(this) == true)
            {
                TxtDir.Text = dialog.FolderName;
            }
        }

        private async void ChkSnapshots_Click(object sender, RoutedEventArgs e)
        {
            // The flag is stored before reloading, and the current version selection is passed so
            // it can be kept.
            _config.ShowSnapshots = ChkSnapshots.IsChecked == true;
            await LoadVersionsAsync(CmbVersion.SelectedItem as string);
            SaveConfig();
        }

        private void BtnNew_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            NewDraft();
            ShowToast("填写参数后点「一键创建并启动」");
        }

        private void ServerKind_Changed(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged can fire while the window is still being built, before TxtKindHint
            // exists.
            if (TxtKindHint == null) return;
            TxtKindHint.Text = CmbServerKind.SelectedIndex switch
            {
                1 => "Paper 的分支，支持插件；会从官方 API 下载服务端 jar。",
                2 => "Paper 的接口在本机网络不可达，请先手动安装，再用「导入」接进来。",
                3 => "Fabric 需要安装器生成启动文件，请装好后用「导入」接进来。",
                4 => "NeoForge 的 Maven 源在本机不可达，请用安装器装好后「导入」。",
                _ => "Mojang 官方服务端，不需要插件与 mod。"
            };
        }

        private void SliderMem_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (TxtMemValue == null) return;
            // Megabytes are shown as gigabytes with at most one decimal. For example, 3072 shows
            // "3 GB" and 2560 shows "2.5 GB".
            TxtMemValue.Text = $"{e.NewValue / 1024.0:0.#} GB";
        }

        private void NumericOnly(object sender, TextCompositionEventArgs e)
        {
            // Text input is rejected if any typed character is not a digit.
            e.Handled = e.Text.Any(c => !char.IsDigit(c));
        }

        // ==================== 窗口按钮 ====================

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A double click toggles maximize and skips dragging.
            if (e.ClickCount == 2)
            {
                ToggleMaximize();
                return;
            }
            // DragMove throws unless the left button is down, so it is called only in the Pressed
            // state.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void BtnMin_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

        private void BtnMax_Click(object sender, RoutedEventArgs e) => ToggleMaximize();

        /// <summary>
        /// Toggling switches only between Maximized and Normal. From Minimized it goes to
        /// Maximized.
        /// </summary>
        private void ToggleMaximize() =>
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    }
}
