/*
 * Sends one startup ping per process as a form-encoded POST, carrying a code, the program name,
 * the version, a MAC address and an IPv4 address. FireOnce skips runs that have no code, runs
 * started with automation arguments and runs with the opt-out variable set. It then picks the
 * network identity, builds the body and hands the request to a background thread; a URL from an
 * environment variable overrides DefaultUrl. Every step catches its own exceptions, so neither the
 * caller nor the worker thread sees a failure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;

namespace CertGuard.Core.Services
{
    /// <summary>
    /// 启动计数：程序启动时后台线程上报一次：通行码(code) + 软件名称(name) + MAC + 本机IP + 版本。
    /// 不向数据库写任何东西；网络失败完全静默，绝不卡界面。
    /// </summary>
    public static class UsageReport
    {
        public const string DefaultUrl = "http://stats.example/dt/countsoftinfo";
        /// <summary>
        /// Milliseconds, used both for the request timeout and for the stream read and write
        /// timeout.
        /// </summary>
        private const int TimeoutMs = 2500;
        private const string OffEnv = "RCW_USAGE_OFF";
        private const string UrlEnv = "RCW_USAGE_URL";

        private static readonly object Gate = new object();
        /// <summary>
        /// Set once under Gate just before the thread starts, and never reset.
        /// </summary>
        private static bool _fired;

        /// <summary>
        /// 上报一次。本方法自身吞掉所有异常，任何失败都绝不抛出、绝不卡界面。
        /// </summary>
        public static void FireOnce(string code, string name, string version, string[] args)
        {
            try
            {
                // A quick check without the lock; the locked check below is the one that decides.
                if (_fired) return;                      // 一次运行只报一次
                if (string.IsNullOrEmpty(code)) return;  // 没有通行码不报
                if (IsDevelopmentRun(args)) return;      // 开发自动化调用一律不计数
                if (IsSwitchOn(Environment.GetEnvironmentVariable(OffEnv))) return;

                string mac; string ip;
                // Without a usable MAC address there is nothing to report.
                if (!TryGetIdentity(out mac, out ip)) return;
                string body = BuildBody(code, name, version, mac, ip);
                string url = Environment.GetEnvironmentVariable(UrlEnv);
                if (string.IsNullOrEmpty(url)) url = DefaultUrl;

                // Every return above leaves _fired false, so a later call can still report; for
                // example, a first call without a code followed by one with a code sends once. The
                // check inside the lock makes two racing callers start only one thread.
                lock (Gate) { if (_fired) return; _fired = true; }

                var th = new Thread(() => { Post(url, body); });
                th.IsBackground = true;            // 不阻止进程退出
                th.Name = "UsageReport";
                th.Start();
            }
            catch { /* 静默：统计失败不影响运行 */ }
        }

        /// <summary>
        /// 开发/自动化启动一律不计数。
        /// </summary>
        private static bool IsDevelopmentRun(string[] args)
        {
            if (args == null) return false;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == null) continue;
                // Only exact, case-sensitive matches count; '--Page' or '--page=x' is not treated
                // as automation.
                if (args[i] == "--selftest" || args[i] == "--page" ||
                    args[i] == "--nav" || args[i] == "--shot") return true;
            }
            return false;
        }

        // "0"/"false"/"off"（忽略大小写）视为关闭开关；其余非空视为开启。
        private static bool IsSwitchOn(string v)
        {
            if (string.IsNullOrEmpty(v)) return false;
            v = v.Trim();
            string low = v.ToLowerInvariant();
            // Example: '1', 'yes' or ' ON ' turns reporting off, while ' off ' is trimmed and
            // keeps reporting on.
            return v != "0" && low != "false" && low != "off";
        }

        /// <summary>
        /// 拼请求体（application/x-www-form-urlencoded）。全部 escape，
        /// 防止 & / = / 空格 破坏结构。
        /// </summary>
        private static string BuildBody(string code, string name, string version, string mac, string ip)
        {
            var parts = new List<string>();
            parts.Add("softid=" + Esc(code));
            parts.Add("softname=" + Esc(name));
            parts.Add("macaddress=" + Esc(mac));
            parts.Add("localip=" + Esc(ip));
            parts.Add("ver=" + Esc(version));
            // Example: a name 'A B&C' becomes softname=A%20B%26C, so it cannot start a new field.
            return string.Join("&", parts.ToArray());
        }

        private static string Esc(string s)
        {
            return s == null ? "" : Uri.EscapeDataString(s);
        }

        /// <summary>
        /// MAC + IP，不依赖 WMI、不依赖 UI。
        /// 优先第一块有默认网关的网卡；其次第一块有 IPv4 的网卡；
        /// 都没有时退回第一块有 MAC 的网卡（IP 为空）。
        /// </summary>
        private static bool TryGetIdentity(out string mac, out string ip)
        {
            mac = "";
            ip = "";
            string gwMac = "";
            string gwIp = "";
            string firstMac = "";
            string firstIp = "";
            string anyMac = "";
            try
            {
                foreach (NetworkInterface nic in
                    NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up)
                        continue;
                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                        nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                        continue;
                    // Addresses with no bytes, more than 16 bytes or only zero bytes are skipped
                    // because they do not identify a card.
                    byte[] macBytes = nic.GetPhysicalAddress().GetAddressBytes();
                    if (macBytes.Length == 0 || macBytes.Length > 16) continue;
                    bool allZero = true;
                    for (int z = 0; z < macBytes.Length; z++) if (macBytes[z] != 0) { allZero = false; break; }
                    if (allZero) continue;

                    string cand = FormatMac(macBytes);
                    // Recorded before the IP check, so a card without IPv4 can still supply the
                    // last-resort MAC.
                    if (anyMac.Length == 0) anyMac = cand;
                    IPInterfaceProperties props = GetProps(nic);
                    string nicIp = FindIPv4(props);
                    if (nicIp.Length == 0) continue;

                    if (firstMac.Length == 0)
                    {
                        firstMac = cand;
                        firstIp = nicIp;
                    }
                    // Only cards that have an IPv4 address reach this point, so a card chosen for
                    // its gateway always comes with an IP.
                    if (gwMac.Length == 0 && HasGateway(props))
                    {
                        gwMac = cand;
                        gwIp = nicIp;
                    }
                }
            }
            catch { }

            if (gwMac.Length > 0)
            {
                mac = gwMac;
                ip = gwIp;
                return true;
            }
            if (firstMac.Length > 0)
            {
                mac = firstMac;
                ip = firstIp;
                return true;
            }
            // The fallback leaves ip empty; false is returned only when no card gave a usable MAC,
            // which makes FireOnce skip the report.
            mac = anyMac;
            return mac.Length > 0;
        }

        private static IPInterfaceProperties GetProps(
            NetworkInterface ni)
        {
            try { return ni.GetIPProperties(); }
            catch { return null; }
        }

        private static bool HasGateway(
            IPInterfaceProperties props)
        {
            if (props == null) return false;
            try
            {
                foreach (GatewayIPAddressInformation ga in props.GatewayAddresses)
                {
                    // 0.0.0.0 / :: 字节全零视为无网关
                    byte[] gb = ga.Address.GetAddressBytes();
                    bool gzero = true;
                    for (int z = 0; z < gb.Length; z++) if (gb[z] != 0) { gzero = false; break; }
                    if (!gzero) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>返回首个 IPv4，只过滤回环(127.x) + APIPA(169.254.x.x)。</summary>
        private static string FindIPv4(
            IPInterfaceProperties props)
        {
            if (props == null) return "";
            try
            {
                foreach (UnicastIPAddressInformation ua in props.UnicastAddresses)
                {
                    if (ua.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                    byte[] b = ua.Address.GetAddressBytes();
                    // 过滤本机回环(127.x)和 APIPA(169.254.x.x)
                    if (b[0] == 127) continue;
                    if (b[0] == 169 && b[1] == 254) continue;
                    return ua.Address.ToString();
                }
            }
            catch { }
            return "";
        }

        private static string FormatMac(byte[] hw)
        {
            var sb = new StringBuilder(hw.Length * 3);
            for (int i = 0; i < hw.Length; i++)
            {
                if (i > 0) sb.Append('-');
                // Example: the bytes 0x0A and 0xFF format as 0A-FF, and a six-byte address gives
                // 17 characters.
                sb.Append(hw[i].ToString("X2", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        /// <summary>POST application/x-www-form-urlencoded。整体包在 try 里，绝不抛出。</summary>
        private static void Post(string url, string body)
        {
            // An exception escaping here would be unhandled on the worker thread and would end the
            // process, hence the catch-all.
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";
                req.UserAgent = "welnorix-usage/1.0";
                req.Timeout = TimeoutMs;
                req.ReadWriteTimeout = TimeoutMs;

                byte[] data = Encoding.UTF8.GetBytes(body);
                req.ContentLength = data.Length;
                using (Stream s = req.GetRequestStream())
                    s.Write(data, 0, data.Length);

                // GetResponse throws WebException for error status codes, and the outer catch
                // absorbs it; disposing the response releases the connection.
                using (WebResponse resp = req.GetResponse())
                using (Stream rs = resp.GetResponseStream())
                {
                    if (rs != null)
                    {
                        byte[] buf = new byte[256];
                        rs.Read(buf, 0, buf.Length);   // 极短响应体，读一下就结束，不解析
                    }
                }
            }
            catch { /* 静默：网络失败完全不冒泡 */ }
        }
    }
}
