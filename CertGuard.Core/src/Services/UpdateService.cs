/*
 * Asks an update endpoint whether a newer build exists, downloads and verifies the package, and
 * launches it. CheckAsync posts a form on a worker thread and races it against a watchdog thread.
 * A shared one-slot gate lets only the first of them answer the caller, and the static _checking
 * flag rejects overlapping checks. ParseCheck turns the pipe-separated reply into an
 * UpdateCheckResult whose UpdateInfo the caller later passes to DownloadAsync, which streams to a
 * .part file, checks size and SHA-256, then renames it for LaunchInstaller. Results and progress
 * go through the caller's SynchronizationContext when one exists.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Elmerex.Licensing;

namespace CertGuard.Core.Services
{
    /// <summary>在线升级探测到的一个新版本信息。Code/Url/Sha256 供下载与校验使用。</summary>
    public sealed class UpdateInfo
    {
        /// <summary>
        /// ParseCheck fills this from Branding.SoftCode. BuildDownloadPath uses it in its
        /// last-resort file name.
        /// </summary>
        public string Code = "";           // Z03
        public string CurrentVersion = "";
        public string LatestVersion = "";
        /// <summary>
        /// Zero when the server value is missing, malformed or not positive (see ParseLong).
        /// Download then falls back to the response length.
        /// </summary>
        public long Size;                  // 字节数，后端返回
        /// <summary>
        /// Compared case-insensitively with the computed digest; an empty value skips the hash
        /// check.
        /// </summary>
        public string Sha256 = "";         // 升级包 sha256
        public string Url = "";            // 下载地址
        public bool Force;                 // force=1 强制升级
        public string FileName = "";
        public string Notes = "";
    }

    /// <summary>CheckAsync 完成后交回调用方的结果。</summary>
    public sealed class UpdateCheckResult
    {
        public bool Ok;                    // 检查是否成功完成
        public bool HasUpdate;
        /// <summary>
        /// When set, Ok stays false and no request was sent.
        /// </summary>
        public bool Busy;                  // 上一次还没完成
        public UpdateInfo Info;            // HasUpdate 时有值
        public string LatestVersion = "";
        public string Message = "";        // 用户可读的结果说明
    }

    /// <summary>DownloadAsync 的结果；Path 是校验通过且已落盘的升级包，调用方用它启动安装。</summary>
    public sealed class UpdateDownloadResult
    {
        public bool Ok;
        public bool Cancelled;
        /// <summary>
        /// Only holds a path when Ok is true; every failure path clears it.
        /// </summary>
        public string Path = "";
        public string Message = "";
        /// <summary>
        /// Holds the exception status or type plus its message, kept apart from the user-facing
        /// Message.
        /// </summary>
        public string Detail = "";
    }

    /// <summary>
    /// 主程序的在线升级服务。
    /// <para>检查与下载都在后台线程进行；服务不可用、网络不通都只提示用户稍后再试，不阻塞业务。</para>
    /// <para>升级链路：先探测新版本（softcode=Z03 + 可选 softid）——若无新版只提示最新版本——再由用户确认
    /// 后下载到临时目录、校验 size 与 sha256，然后启动安装程序完成升级。</para>
    /// </summary>
    public class UpdateService
    {
        /// <summary>主程序固定升级地址。联调可用环境变量 ELMEREX_UPDATE_URL 覆盖。</summary>
        public const string DefaultUrl = "https://updates.example/dt/update/check";
        /// <summary>联调用：设置本环境变量可改用另一台升级服务。正式发布请勿设置，以固定地址为准。</summary>
        const string UrlEnv = "ELMEREX_UPDATE_URL";
        /// <summary>联调/离线开关：设置为非空、非 0、非 false、非 off 的值即关闭在线升级，提示「已被本地关闭」。</summary>
        const string OffEnv = "ELMEREX_UPDATE_OFF";
        /// <summary>联调用：覆盖单次检查的秒表超时（毫秒），便于在自动化测试里快速触发超时路径。
        /// 取值 1000 起且不超过下载读超时；非法或缺省时使用默认 12000（检查超时加收尾窗口）。</summary>
        const string WatchdogEnv = "ELMEREX_UPDATE_WATCHDOG_MS";
        // 仅作用于检查请求；下载另有超时。
        const int CheckTimeoutMs = 8000;
        /// <summary>
        /// Added to CheckTimeoutMs, this gives the default 12000 ms watchdog. A slow request can
        /// therefore hit its own 8000 ms timeout first and report a specific reason.
        /// </summary>
        const int WatchdogGraceMs = 4000;        // 已发出的请求读得很慢时再给这点时间
        /// <summary>
        /// ReadText stops reading at 8 KiB and silently drops the rest of the reply.
        /// </summary>
        const int MaxResponseBytes = 8*1024;
        const int DownloadConnectTimeoutMs = 20000; // 下载升级包连接超时
        const int DownloadReadTimeoutMs = 60000;    // 下载升级包读取超时（大文件需更长）
        const string TempFolder = "welnorix_update";

        /// <summary>
        /// 1 while a check is in flight. CheckAsync claims it with CompareExchange, and the worker,
        /// the watchdog or the start-failure path releases it, whichever answers.
        /// </summary>
        static int _checking;                    // 原子标记：避免重叠检查
        public string CurrentVersion { get { return Branding.CurrentVersion; } }
        public static string Url
        {
            get
            {
                string v = Environment.GetEnvironmentVariable(UrlEnv);
                // Any non-whitespace override wins, trimmed; otherwise the fixed default is used.
                if (!string.IsNullOrEmpty(v) && v.Trim().Length > 0) return v.Trim();
                return DefaultUrl;
            }
        }
        /// <summary>
        /// After trimming, "0", "false" and "off" (any case) leave updates on. Any other non-empty
        /// value turns them off.
        /// </summary>
        public static bool Enabled { get { return !IsSwitchOn(Environment.GetEnvironmentVariable(OffEnv)); } }

        // ===== 检查是否有新版本 =====

        /// <summary>
        /// 后台探测是否有新版本；上一次未完成就直接回 Busy，不并发发请求。
        /// 有 SynchronizationContext 时结果经它回调 done，否则直接回调。
        /// </summary>
        public void CheckAsync(Action<UpdateCheckResult> done)
        {
            if (!Enabled)
            {
                // Answers at once on the calling thread (no context) and never touches _checking.
                UpdateCheckResult off = new UpdateCheckResult();
                off.Message = "在线升级已被本地开关关闭（环境变量 ELMEREX_UPDATE_OFF）。";
                FinishCheck(off, done, null);
                return;
            }
            // Atomically claims the in-flight flag. If another check holds it, the caller gets a
            // Busy result immediately on its own thread.
            if (Interlocked.CompareExchange(ref _checking, 1, 0) != 0)
            {
                UpdateCheckResult busy = new UpdateCheckResult();
                busy.Busy = true;
                busy.Message = "正在检查新版本，请稍候。";
                FinishCheck(busy, done, null);
                return;
            }
            // 读取静态配置、组请求体放在调用线程；后台线程只碰网络与解析，不碰 UI。
            string body = BuildCheckBody();
            string url = Url;
            string version = CurrentVersion;
            // Must be captured here because the worker thread has no context. Null means callbacks
            // run directly on whichever background thread answers.
            var ui = SynchronizationContext.Current;
            // One-element arrays let both lambdas share mutable slots. finished[0] is the
            // answer-once gate, and request[0] is filled by Post so the watchdog can abort the
            // request.
            int[] finished = new int[1];             // 跨线程一次性守卫（Volatile/Interlocked）
            HttpWebRequest[] request = new HttpWebRequest[1];
            var th = new Thread(() =>
            {
                UpdateCheckResult result;
                try { result = Check(url, body, version, request); }
                catch (Exception ex)
                {
                    result = new UpdateCheckResult();
                    result.Message = "检查更新失败：" + ex.Message;
                }
                // 超时兜底可能已经回复调用方：谁先到谁回，绝不回两次。
                if (Interlocked.Exchange(ref finished[0], 1) != 0) return;
                // Released before answering, so the callback can start a new check straight away.
                Interlocked.Exchange(ref _checking, 0);
                FinishCheck(result, done, ui);
            });
            th.IsBackground = true;
            th.Name = "OnlineUpdateCheck";
            // 超时只是兜底：线程真返回后无事发生；线程卡死时此线程到点回复并放行。
            var watchdog = new Thread(() =>
            {
                // Polls in 200 ms slices so the watchdog exits soon after the worker answers. The
                // default 12000 ms budget is 60 slices.
                int remaining = WatchdogMs;
                while (remaining > 0)
                {
                    if (Thread.VolatileRead(ref finished[0]) != 0) return;
                    int slice = remaining > 200 ? 200 : remaining;
                    Thread.Sleep(slice);
                    remaining -= slice;
                }
                // This exchange settles the race: if the worker took the gate meanwhile, the
                // watchdog stays silent.
                if (Interlocked.Exchange(ref finished[0], 1) != 0) return;
                // 主动断开还没返回的请求，尽快释放线程与连接。
                try { var rq = request[0]; if (rq != null) rq.Abort(); } catch { }
                Interlocked.Exchange(ref _checking, 0);
                UpdateCheckResult timeout = new UpdateCheckResult();
                timeout.Message = "服务器响应超时，请检查网络后重试。";
                FinishCheck(timeout, done, ui);
            });
            watchdog.IsBackground = true;
            watchdog.Name = "OnlineUpdateWatchdog";
            try
            {
                th.Start();
                watchdog.Start();
            }
            catch (Exception ex)
            {
                // Only answers if no thread has answered yet. If the watchdog failed to start
                // after the worker did, claiming the gate here discards the worker's later result.
                if (Interlocked.Exchange(ref finished[0], 1) == 0)
                {
                    Interlocked.Exchange(ref _checking, 0);
                    UpdateCheckResult fail = new UpdateCheckResult();
                    fail.Message = "无法启动检查线程：" + ex.Message;
                    FinishCheck(fail, done, ui);
                }
            }
        }

        /// <summary>检查请求的秒表超时（毫秒）；默认 12000，用 ELMEREX_UPDATE_WATCHDOG_MS 可改。</summary>
        static int WatchdogMs
        {
            get
            {
                int v;
                string ev = (Environment.GetEnvironmentVariable(WatchdogEnv) ?? "").Trim();
                // Accepts 1000 to 60000 ms. Unset, unparseable or out-of-range values give 8000 +
                // 4000 = 12000 ms; for example, "500" falls back to 12000.
                if (int.TryParse(ev, NumberStyles.Integer, CultureInfo.InvariantCulture, out v)
                    && v >= 1000 && v <= DownloadReadTimeoutMs)
                    return v;
                return CheckTimeoutMs + WatchdogGraceMs;
            }
        }

        /// <summary>后台线程里跑的阻塞探测。</summary>
        static UpdateCheckResult Check(string url, string body, string version, HttpWebRequest[] request)
        {
            UpdateCheckResult r = new UpdateCheckResult();
            string text;
            // ReadText rethrows read failures as WebException, so slow or broken responses also
            // take the Reason path.
            try { text = Post(url, body, request); }
            catch (WebException ex)
            {
                // 服务器返回 5xx 等错误时 WebRequest 会在这里抛异常；如实告诉管理员即可。
                r.Message = Reason(ex);
                return r;
            }
            catch (Exception ex) { r.Message = "检查更新失败：" + ex.Message; return r; }
            // Only reached after a successful read; every outcome, including parse errors, is
            // written into r rather than thrown.
            ParseCheck(text, version, r);
            return r;
        }

        /// <summary>
        /// 接口：POST 表单，参数 softcode=Z03、softid（应用 id，可选）、version（当前版本）。
        /// 响应为 ok|version|size|sha256|url|force|filename|notes（filename 与 notes 经 URL 转义），
        /// none|version 表示已最新，err|说明 表示拒绝。
        /// </summary>
        static string BuildCheckBody()
        {
            var sb = new StringBuilder();
            // softid is added only when ProductCatalog finds an entry, written in invariant
            // culture. The values go through Esc so they are form-encoded.
            sb.Append("softcode=").Append(Esc(Branding.SoftCode));
            var product = ProductCatalog.Find("Z03");
            if (product != null) sb.Append("&softid=").Append(product.Id.ToString(CultureInfo.InvariantCulture));
            sb.Append("&version=").Append(Esc(Branding.CurrentVersion));
            return sb.ToString();
        }

        static string Post(string url, string body, HttpWebRequest[] request)
        {
            var rq = (HttpWebRequest)WebRequest.Create(url);
            // Published before connecting, so the watchdog can abort even a connect that hangs.
            if (request != null) request[0] = rq;
            rq.Method = "POST";
            rq.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";
            rq.UserAgent = "welnorix-online-update/1.0";
            // Timeout bounds GetRequestStream and GetResponse, and ReadWriteTimeout bounds stream
            // reads and writes. KeepAlive is off, so each check uses its own connection.
            rq.Timeout = CheckTimeoutMs;
            rq.ReadWriteTimeout = CheckTimeoutMs;
            rq.KeepAlive = false;
            byte[] data = Encoding.UTF8.GetBytes(body);
            rq.ContentLength = data.Length;
            using (var s = rq.GetRequestStream()) s.Write(data, 0, data.Length);
            using (var resp = rq.GetResponse()) return ReadText(resp);
        }

        /// <summary>响应文本 → UpdateCheckResult；服务器返回格式见 BuildCheckBody。</summary>
        static void ParseCheck(string text, string version, UpdateCheckResult r)
        {
            string s = (text ?? "").Trim();
            // The prefixes are tested in the order none, err, ok; anything else is rejected as
            // unrecognised.
            if (s.Length == 0) { r.Message = "服务器没有返回内容，请稍后再试。"; return; }
            if (s.StartsWith("none|", StringComparison.Ordinal))
            {
                r.Ok = true;
                // Everything after "none|" is the version, so "none|2.1.0" gives LatestVersion
                // "2.1.0".
                r.LatestVersion = s.Substring(5).Trim();
                r.Message = r.LatestVersion.Length == 0 ? "当前已是最新版本。" : "当前已是最新版本（" + r.LatestVersion + "）。";
                return;
            }
            if (s.StartsWith("err|", StringComparison.Ordinal))
            {
                string why = s.Substring(4).Trim();
                r.Message = why.Length == 0 ? "服务器拒绝检查，请稍后再试。" : why;
                return;
            }
            if (!s.StartsWith("ok|", StringComparison.Ordinal)) { r.Message = "服务器返回内容无法识别，请稍后再试。"; return; }
            // Splits on every pipe, so file name and notes must arrive URL-escaped. Fields beyond
            // the eighth are ignored. For example, "ok|2.1|1048576|<hash>|<url>|0|setup.exe|notes"
            // gives eight parts.
            string[] parts = s.Split('|');
            if (parts.Length < 8) { r.Message = "服务器返回的版本信息不完整，请稍后再试。"; return; }
            var info = new UpdateInfo();
            info.Code = Branding.SoftCode;
            info.CurrentVersion = version;
            info.LatestVersion = (parts[1] ?? "").Trim();
            info.Size = ParseLong(parts[2]);
            info.Sha256 = (parts[3] ?? "").Trim();
            info.Url = (parts[4] ?? "").Trim();
            info.Force = (parts[5] ?? "").Trim() == "1";
            info.FileName = Decode(parts[6]);
            info.Notes = Decode(parts[7]);
            // An unparseable server version rejects the whole reply before the URL is checked.
            if (VersionWeight(info.LatestVersion) < 0)
            { r.Message = "服务器返回的版本号格式不正确，请稍后再试。"; return; }
            if (!IsHttpUrl(info.Url)) { r.Message = "服务器返回的下载地址无效，请稍后再试。"; return; }
            // An equal or older server version counts as up to date. A local version that fails to
            // parse weighs -1, so any valid server version is treated as newer.
            if (VersionWeight(info.LatestVersion) <= VersionWeight(version))
            {
                r.Ok = true;
                r.LatestVersion = info.LatestVersion;
                r.Message = "当前已是最新版本（" + version + "）。";
                return;
            }
            r.Ok = true;
            r.HasUpdate = true;
            r.LatestVersion = info.LatestVersion;
            r.Info = info;
            r.Message = "发现新版本 " + info.LatestVersion + "。";
        }

        // ===== 下载升级包 =====

        /// <summary>
        /// 后台下载升级包并校验。
        /// 落到系统临时文件夹下的 welnorix_update 目录（文件名取自 info.FileName，安全化后使用）；
        /// 写到 &lt;文件&gt;.part，下载完成后先核对大小（info.Size，缺省时用响应长度），
        /// 再在 info.Sha256 非空时核对 SHA-256，任一不符即删除 .part 并返回失败。
        /// progress(已收, 总大小) 与 done 经调用线程的同步上下文回调；cancelled() 返回 true 时中止并删除 .part。
        /// </summary>
        public void DownloadAsync(UpdateInfo info, Action<long, long> progress,
            Func<bool> cancelled, Action<UpdateDownloadResult> done)
        {
            // Validated on the caller's thread. These early failures are answered directly,
            // without the context.
            if (info == null || !IsHttpUrl(info.Url))
            {
                UpdateDownloadResult none = new UpdateDownloadResult();
                none.Message = "下载地址无效，无法下载升级包。";
                none.Detail = "url=" + (info == null ? "(无版本信息)" : info.Url);
                FinishDownload(none, done, null);
                return;
            }
            string finalPath;
            // Directory creation can throw; that is reported before any thread starts.
            try { finalPath = BuildDownloadPath(info); }
            catch (Exception ex)
            {
                UpdateDownloadResult bad = new UpdateDownloadResult();
                bad.Message = "无法创建下载目录：" + ex.Message;
                FinishDownload(bad, done, null);
                return;
            }
            var ui = SynchronizationContext.Current;
            var th = new Thread(() =>
            {
                UpdateDownloadResult result;
                try { result = Download(info, finalPath, progress, cancelled, ui); }
                catch (Exception ex)
                {
                    result = new UpdateDownloadResult();
                    result.Message = "下载失败：" + ex.Message;
                }
                FinishDownload(result, done, ui);
            });
            th.IsBackground = true;
            th.Name = "OnlineUpdateDownload";
            try { th.Start(); }
            catch (Exception ex)
            {
                UpdateDownloadResult fail = new UpdateDownloadResult();
                fail.Message = "无法启动下载线程：" + ex.Message;
                FinishDownload(fail, done, ui);
            }
        }

        static UpdateDownloadResult Download(UpdateInfo info, string finalPath,
            Action<long, long> progress, Func<bool> cancelled, SynchronizationContext ui)
        {
            UpdateDownloadResult r = new UpdateDownloadResult();
            // Data goes to a .part file, so an unfinished download never sits at the final path.
            string part = finalPath + ".part";
            FileStream fs = null;
            try
            {
                // Removes a leftover from an earlier failed attempt.
                if (File.Exists(part)) File.Delete(part);
                var rq = (HttpWebRequest)WebRequest.Create(info.Url);
                rq.Method = "GET";
                rq.UserAgent = "welnorix-online-update/1.0";
                rq.Timeout = DownloadConnectTimeoutMs;
                rq.ReadWriteTimeout = DownloadReadTimeoutMs;
                rq.AllowAutoRedirect = true;
                using (var resp = (HttpWebResponse)rq.GetResponse())
                {
                    // Used for progress: the response length when known, else the server size. It
                    // may be 0 when both are unknown.
                    long total = resp.ContentLength > 0 ? resp.ContentLength : info.Size;
                    fs = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None);
                    using (var sha = SHA256.Create())
                    using (var stream = resp.GetResponseStream())
                    {
                        byte[] buf = new byte[64*1024];
                        long got = 0;
                        int n;
                        while ((n = stream.Read(buf, 0, buf.Length)) > 0)
                        {
                            // Checked after each read, so one chunk of up to 64 KiB may already
                            // have been received. The stream is closed first because its open
                            // handle would block deletion.
                            if (cancelled != null && cancelled())
                            {
                                fs.Close(); fs = null;
                                TryDelete(part);
                                r.Cancelled = true;
                                r.Message = "已取消下载。";
                                return r;
                            }
                            fs.Write(buf, 0, n);
                            // The hash is built incrementally over exactly the bytes written, so
                            // no second pass over the file is needed.
                            sha.TransformBlock(buf, 0, n, null, 0);
                            got += n;
                            // Posts one progress callback per chunk, without throttling.
                            Report(progress, got, total, ui);
                        }
                        sha.TransformFinalBlock(new byte[0], 0, 0);
                        r.Path = finalPath;
                        // 先核大小：服务器给了大小就以它为准，否则用响应长度。
                        long expectSize = info.Size > 0 ? info.Size : total;
                        if (expectSize > 0 && got != expectSize)
                        {
                            fs.Close(); fs = null;
                            TryDelete(part);
                            r.Path = "";
                            r.Message = "升级包大小不匹配（应为 " + FmtSize(expectSize) + "，实际 " + FmtSize(got) + "），已丢弃，请重试。";
                            return r;
                        }
                        // Hex gives lowercase digits; the comparison ignores case, so an uppercase
                        // server digest also matches.
                        string calc = Hex(sha.Hash);
                        if (info.Sha256.Length > 0 && !string.Equals(calc, info.Sha256, StringComparison.OrdinalIgnoreCase))
                        {
                            fs.Close(); fs = null;
                            TryDelete(part);
                            r.Path = "";
                            r.Message = "升级包校验失败（SHA-256 不一致），已丢弃，请重试。";
                            return r;
                        }
                    }
                }
                // Closed before the move, since an open handle would stop the rename.
                fs.Flush(); fs.Close(); fs = null;
                // An earlier package with the same name is replaced.
                if (File.Exists(finalPath)) File.Delete(finalPath);
                File.Move(part, finalPath);
                r.Ok = true;
                r.Message = "下载完成。";
                return r;
            }
            catch (WebException ex)
            {
                // Closes the stream before deleting, for the same handle reason as the cancel
                // path.
                if (fs != null) { try { fs.Close(); } catch { } fs = null; }
                TryDelete(part);
                r.Message = Reason(ex);
                r.Detail = (ex == null ? "" : ex.Status.ToString()) + " · " + (ex == null ? "" : ex.Message);
                return r;
            }
            catch (Exception ex)
            {
                if (fs != null) { try { fs.Close(); } catch { } fs = null; }
                TryDelete(part);
                r.Message = "下载失败：" + ex.Message;
                r.Detail = ex.GetType().Name + " · " + ex.Message;
                return r;
            }
            finally
            {
                // Backstop for any path that left the stream open.
                if (fs != null) { try { fs.Close(); } catch { } }
            }
        }

        // ===== 启动安装程序 =====

        /// <summary>启动已下载的升级程序；由调用方在客户端退出前启动安装程序。</summary>
        public bool LaunchInstaller(string path, out string error)
        {
            error = "";
            // Only existence is checked; the path is handed to Process.Start as is.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                error = "升级包不存在，请重新下载。";
                return false;
            }
            try
            {
                Process.Start(path);
                return true;
            }
            catch (Exception ex) { error = "无法启动安装程序：" + ex.Message; return false; }
        }

        // ===== 版本比较 =====

        /// <summary>版本号换算为可比较的权重：最多 4 段、每段 0–999，可带前缀 v/V；格式不合法返回 -1。</summary>
        public static long VersionWeight(string version)
        {
            // For example, "v2.10.3" becomes "2.10.3" and weighs 2*1e9 + 10*1e6 + 3*1e3 =
            // 2010003000. Missing segments count as zero, so "2.1" equals "2.1.0". The
            // 15-character cap is four 3-digit segments plus three dots.
            string s = NormalizeVersion(version);
            if (s.Length == 0 || s.Length > 15) return -1;
            string[] parts = s.Split('.');
            if (parts.Length > 4) return -1;
            long[] w = new long[4];
            for (int i = 0; i < parts.Length; i++)
            {
                if (parts[i].Length == 0 || parts[i].Length > 3) return -1;
                long v;
                // NumberStyles.None rejects signs, spaces and separators, so only plain digits
                // pass.
                if (!long.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out v)) return -1;
                if (v > 999) return -1;
                w[i] = v;
            }
            // Each segment fits its own three-digit slot, so comparing weights compares segments
            // left to right numerically.
            return w[0]*1000000000L + w[1]*1000000L + w[2]*1000L + w[3];
        }

        static string NormalizeVersion(string version)
        {
            string s = (version ?? "").Trim();
            // Strips one leading v or V and trims again, so "v 1.2" is accepted.
            if (s.Length > 0 && (s[0] == 'v' || s[0] == 'V')) s = s.Substring(1).Trim();
            return s;
        }

        // ===== helpers（静态，后台线程安全） =====

        /// <summary>把结果回调给调用方；有同步上下文时封送过去。</summary>
        static void FinishCheck(UpdateCheckResult r, Action<UpdateCheckResult> done, SynchronizationContext ui)
        {
            // Exceptions from the callback are swallowed so they cannot kill a background thread.
            // With a context, Post queues the call asynchronously.
            if (done == null) return;
            if (ui == null) { try { done(r); } catch { } return; }
            try { ui.Post(delegate { try { done(r); } catch { } }, null); }
            catch { }
        }
        static void FinishDownload(UpdateDownloadResult r, Action<UpdateDownloadResult> done, SynchronizationContext ui)
        {
            if (done == null) return;
            if (ui == null) { try { done(r); } catch { } return; }
            try { ui.Post(delegate { try { done(r); } catch { } }, null); }
            catch { }
        }
        /// <summary>
        /// Each call posts separately, so progress callbacks can queue up behind a busy UI thread.
        /// </summary>
        static void Report(Action<long, long> progress, long got, long total, SynchronizationContext ui)
        {
            if (progress == null) return;
            if (ui == null) { try { progress(got, total); } catch { } return; }
            try { ui.Post(delegate { try { progress(got, total); } catch { } }, null); }
            catch { }
        }

        /// <summary>升级包落点：系统临时文件夹\welnorix_update\&lt;文件名&gt;，文件名先经 SafeFileName 清洗，非安装包扩展名时补 .exe。</summary>
        static string BuildDownloadPath(UpdateInfo info)
        {
            // Name fallback order is the server file name, then the URL's last path segment, then
            // "<code>_<version>.exe". With an empty FileName and a URL path ending in setup.msi,
            // the name is "setup.msi". A name like "notes.txt" becomes "notes.txt.exe".
            string dir = Path.Combine(Path.GetTempPath(), TempFolder);
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            string name = SafeFileName(info.FileName);
            if (name.Length == 0) name = SafeFileName(SafeUrlFileName(info.Url));
            if (name.Length == 0)
                name = (info.Code.Length == 0 ? "update" : info.Code) + "_" + (info.LatestVersion.Length == 0 ? "latest" : info.LatestVersion) + ".exe";
            string ext = Path.GetExtension(name).ToLowerInvariant();
            if (ext != ".exe" && ext != ".msi" && ext != ".zip" && ext != ".rar" && ext != ".7z") name += ".exe";
            return Path.Combine(dir, name);
        }

        static string SafeUrlFileName(string url)
        {
            // Takes the last segment of the URL's local path; an unparseable URL gives an empty
            // string.
            try { return Path.GetFileName(new Uri(url).LocalPath); }
            catch { return ""; }
        }

        static string SafeFileName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            // Keeps only the last path segment, dropping any directory part. If that throws, the
            // name is treated as empty.
            try { name = Path.GetFileName(name.Trim()); }
            catch { return ""; }
            var sb = new StringBuilder(name.Length);
            char[] invalid = Path.GetInvalidFileNameChars();
            for (int i = 0; i < name.Length; i++)
            {
                char ch = name[i];
                bool ok = true;
                for (int j = 0; j < invalid.Length; j++)
                {
                    if (invalid[j] == ch) { ok = false; break; }
                }
                // Each invalid file-name character is replaced with an underscore.
                sb.Append(ok ? ch : '_');
            }
            // Trims spaces and dots at both ends, then caps the name at 120 characters.
            string result = sb.ToString().Trim().Trim('.');
            if (result.Length > 120) result = result.Substring(0, 120);
            return result;
        }

        static bool IsHttpUrl(string url)
        {
            // Only the scheme is checked, case-insensitively.
            if (string.IsNullOrEmpty(url)) return false;
            return url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        }

        static string Esc(string s) { return s == null ? "" : Uri.EscapeDataString(s); }
        static string Decode(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // A string that cannot be unescaped is returned as received.
            try { return Uri.UnescapeDataString(s); }
            catch { return s; }
        }
        static long ParseLong(string s)
        {
            long v;
            // Zero, negative or unparseable values all become 0, which callers treat as unknown.
            if (long.TryParse((s ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) && v > 0) return v;
            return 0;
        }
        static string Hex(byte[] data)
        {
            if (data == null) return "";
            var sb = new StringBuilder(data.Length*2);
            // Two lowercase hex digits per byte, so a SHA-256 hash becomes 64 characters.
            for (int i = 0; i < data.Length; i++) sb.Append(data[i].ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }
        static string ReadText(WebResponse resp)
        {
            if (resp == null) return "";
            try
            {
                using (var s = resp.GetResponseStream())
                {
                    if (s == null) return "";
                    byte[] buf = new byte[MaxResponseBytes];
                    int total = 0, n;
                    while (total < buf.Length && (n = s.Read(buf, total, buf.Length - total)) > 0) total += n;
                    return Encoding.UTF8.GetString(buf, 0, total);
                }
            }
            // 读响应时超时或断线要如实上报，不能当成「服务器没有返回内容」。
            catch (IOException ex) { throw ex.InnerException as WebException ?? new WebException(ex.Message, ex, WebExceptionStatus.ReceiveFailure, null); }
        }
        /// <summary>把 WebException 翻译成用户能看懂的大白话，供界面直接显示。</summary>
        static string Reason(WebException ex)
        {
            // A null exception is treated as an unknown status. RequestCanceled, which an aborted
            // request reports, is worded as a timeout.
            WebExceptionStatus status = ex == null ? WebExceptionStatus.UnknownError : ex.Status;
            if (status == WebExceptionStatus.Timeout || status == WebExceptionStatus.RequestCanceled)
                return "服务器响应超时，请检查网络后重试。";
            if (status == WebExceptionStatus.NameResolutionFailure)
                return "无法解析服务器地址，请检查网络连接。";
            if (status == WebExceptionStatus.ConnectFailure)
                return "无法连接服务器，请确认网络可用或稍后再试。";
            if (status == WebExceptionStatus.TrustFailure || status == WebExceptionStatus.SecureChannelFailure)
                return "与服务器建立安全连接失败，请稍后再试。";
            if (status == WebExceptionStatus.ProtocolError)
            {
                HttpWebResponse resp = ex == null ? null : ex.Response as HttpWebResponse;
                // Includes the numeric HTTP code when a response is attached, for example 503.
                if (resp != null) return "服务器返回错误（HTTP " + ((int)resp.StatusCode).ToString(CultureInfo.InvariantCulture) + "），请稍后再试。";
                return "服务器返回错误，请稍后再试。";
            }
            return "网络异常（" + status.ToString() + "），请检查网络连接。";
        }
        static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch { }
        }
        /// <summary>
        /// Empty or null means off; after trimming, "0", "false" and "off" (any case) also mean
        /// off.
        /// </summary>
        static bool IsSwitchOn(string v)
        {
            if (string.IsNullOrEmpty(v)) return false;
            v = v.Trim();
            return v != "0" && v.ToLowerInvariant() != "false" && v.ToLowerInvariant() != "off";
        }
        static string FmtSize(long bytes)
        {
            // Thresholds step by 1024: for example, 1536 gives "1.5 KB" and 5242880 gives "5.0
            // MB".
            if (bytes < 1024) return bytes.ToString(CultureInfo.InvariantCulture) + " B";
            double kb = bytes/1024.0;
            if (kb < 1024) return kb.ToString("F1", CultureInfo.InvariantCulture) + " KB";
            double mb = kb/1024.0;
            if (mb < 1024) return mb.ToString("F1", CultureInfo.InvariantCulture) + " MB";
            return (mb/1024.0).ToString("F2", CultureInfo.InvariantCulture) + " GB";
        }
    }
}
