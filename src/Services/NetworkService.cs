/*
 * Finds local addresses that others can connect to, and helps expose a TCP port. GetAddresses
 * walks each active interface that is neither loopback nor tunnel. It keeps non-loopback IPv4
 * addresses and IPv6 addresses that are not link-local, site-local or multicast, and
 * GetPreferredIPv6 picks from that list. IsPortListening checks the system's TCP listener table,
 * and TryAddFirewallRule runs netsh elevated to add an inbound allow rule.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace MCStudio.Services
{
    /// <summary>可用于连接的本机地址。</summary>
    public sealed class LocalAddress
    {
        public string Name { get; set; } = "";
        public string Address { get; set; } = "";
        public bool IsIPv6 { get; set; }
        public bool IsGlobal { get; set; }
    }

    public static class NetworkService
    {
        /// <summary>列出可用于连接的本机地址（过滤回环/隧道接口及链路本地、站点本地、多播地址）。</summary>
        public static List<LocalAddress> GetAddresses()
        {
            var list = new List<LocalAddress>();
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up) continue;
                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                        nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
                    foreach (var ua in nic.GetIPProperties().UnicastAddresses)
                    {
                        var a = ua.Address;
                        if (a.AddressFamily == AddressFamily.InterNetwork)
                        {
                            if (IPAddress.IsLoopback(a)) continue;
                            list.Add(new LocalAddress { Name = nic.Name, Address = a.ToString(), IsIPv6 = false, IsGlobal = true });
                        }
                        else if (a.AddressFamily == AddressFamily.InterNetworkV6)
                        {
                            if (a.IsIPv6LinkLocal || a.IsIPv6SiteLocal || a.IsIPv6Multicast) continue;
                            list.Add(new LocalAddress { Name = nic.Name, Address = a.ToString(), IsIPv6 = true, IsGlobal = true });
                        }
                    }
                }
            }
            catch { }
            // IPv4 addresses come first, then IPv6, and each group is sorted by its text.
            return list.OrderBy(a => a.IsIPv6 ? 1 : 0).ThenBy(a => a.Address).ToList();
        }

        public static string GetPreferredIPv6()
        {
            // Because of that ordering, this returns the IPv6 address whose text sorts first, or
            // an empty string when there is none.
            return GetAddresses().FirstOrDefault(a => a.IsIPv6 && a.IsGlobal)?.Address ?? "";
        }

        /// <summary>测试 TCP 端口是否正在监听。</summary>
        public static bool IsPortListening(int port)
        {
            try
            {
                var props = IPGlobalProperties.GetIPGlobalProperties();
                // Matches a listener on any local address and either IP family with this port; a
                // failure reading the table gives false.
                return props.GetActiveTcpListeners().Any(endpoint => endpoint.Port == port);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>请求安装入站放行规则，提权执行 netsh。</summary>
        public static bool TryAddFirewallRule(int port, out string message)
        {
            // The rule allows inbound TCP on this one port for every firewall profile.
            string arguments = $"advfirewall firewall add rule name=\"MCStudio Minecraft Server\" " +
                $"dir=in action=allow protocol=TCP localport={port} profile=any";
            try
            {
                // The runas verb needs UseShellExecute and makes Windows show an elevation prompt;
                // if the user declines it, Process.Start throws, which is handled below.
                using var process = Process.Start(new ProcessStartInfo
                {
                    FileName = "netsh",
                    Arguments = arguments,
                    UseShellExecute = true,
                    Verb = "runas",
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                });
                if (process == null)
                {
                    message = "无法启动提权进程";
                    return false;
                }
                process.WaitForExit(20000);
                message = process.ExitCode == 0 ? $"已添加防火墙规则（TCP {port}）" : $"netsh 返回代码 {process.ExitCode}";
                return process.ExitCode == 0;
            }
            catch (Exception ex)
            {
                // A declined elevation prompt is recognised by its message text, in English or
                // Chinese, and reported as a cancel.
                message = ex.Message.Contains("canceled", StringComparison.OrdinalIgnoreCase) || ex.Message.Contains("取消")
                    ? "已取消提权"
                    : "添加失败：" + ex.Message;
                return false;
            }
        }
    }
}
