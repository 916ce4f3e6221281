/*
 * Works out the licensing state. It builds a machine code from host properties, keeps a serial or
 * license-file path and the trial start in the license_state table, and re-checks stored
 * credentials on every IsRegistered read. Activate and ActivateFile store a value only after the
 * verifier accepts it for the current machine code. OnlineRegister posts account details and the
 * machine code to a registration server on a background thread. It parses the "ok|" or "err|"
 * reply into an OnlineRegisterResult for a callback; Begin itself stores nothing.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using CertGuard.Core;
using CertGuard.Core.Data;
using Elmerex.Licensing;

namespace CertGuard.App
{
    /// <summary>授权：机器码、15 天试用与激活；注册码与授权文件都交给授权内核校验。</summary>
    internal static class LicenseService
    {
        /// <summary>
        /// The seed is SHA-256 hashed, and only the first 10 bytes are kept as uppercase hex. A
        /// dash goes before bytes 2, 4, 6 and 8, giving five groups of four characters, shaped like
        /// XXXX-XXXX-XXXX-XXXX-XXXX. If the machine name, user name or processor count changes, a
        /// different code is passed to the verifier.
        /// </summary>
        public static string MachineCode
        {
            get
            {
                string seed = Environment.MachineName + "|" + Environment.UserName + "|" + Environment.ProcessorCount + "|" + Branding.SoftCode;
                byte[] h;
                using (var sha = SHA256.Create()) h = sha.ComputeHash(Encoding.UTF8.GetBytes(seed));
                var sb = new StringBuilder();
                for (int i = 0; i < 10; i++)
                {
                    if (i > 0 && i % 2 == 0) sb.Append('-');
                    sb.Append(h[i].ToString("X2", CultureInfo.InvariantCulture));
                }
                return sb.ToString();
            }
        }

        /// <summary>已保存的注册码或授权文件仍能通过校验才算已注册。</summary>
        public static bool IsRegistered
        {
            get
            {
                // A missing row reads as "", so the length checks below skip the verifier for
                // anything never stored.
                string serial = State("serial"), file = State("license_file");
                string err;
                // The serial is checked first; the license file is verified only when there is no
                // serial or the serial fails. The error text from either check is discarded.
                return (serial.Length > 0 && LicenseVerifier.VerifySerial(Branding.SoftCode, MachineCode, serial, out err))
                    || (file.Length > 0 && LicenseVerifier.VerifyFile(Branding.SoftCode, MachineCode, file, out err));
            }
        }

        /// <summary>试用剩余天数，从首次启动那天算起。</summary>
        public static int TrialDaysLeft
        {
            get
            {
                // Reading this property writes to the database: INSERT OR IGNORE records today as
                // the trial start on the first read only. Later reads leave that row untouched.
                Db.Execute("INSERT OR IGNORE INTO license_state(id,state_value,updated_at) VALUES('trial_start',@d,@d)",
                    Db.P("@d", DateTime.Today.ToString("yyyy-MM-dd")));
                DateTime start;
                // An unreadable stored date is treated as today, which yields the full trial
                // length.
                if (!DateTime.TryParseExact(State("trial_start"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out start)) start = DateTime.Today;
                // Worked example: with TrialDays 15 and a start 4 days ago, the result is 15 - 4 =
                // 11. Once the days used reach or pass TrialDays, it is clamped to 0.
                return Math.Max(0, Branding.TrialDays - (DateTime.Today - start).Days);
            }
        }

        public static string Summary
        {
            get
            {
                // A registered install returns before TrialDaysLeft is read, so no trial_start row
                // is created in that case.
                if (IsRegistered) return "已注册（永久授权）";
                int left = TrialDaysLeft;
                return left > 0 ? "未注册 · 试用剩余 " + left + " 天" : "未注册 · " + Branding.TrialDays + " 天试用期已结束";
            }
        }

        public static bool Activate(string serial, out string error)
        {
            // Only a serial the verifier accepts is stored; on rejection, error carries the
            // verifier's message and nothing changes.
            if (!LicenseVerifier.VerifySerial(Branding.SoftCode, MachineCode, serial, out error)) return false;
            SetState("serial", serial);
            return true;
        }

        public static bool ActivateFile(string path, out string error)
        {
            if (!LicenseVerifier.VerifyFile(Branding.SoftCode, MachineCode, path, out error)) return false;
            // The stored value is the file path, not its contents; IsRegistered passes that path
            // to the verifier again on every read.
            SetState("license_file", path);
            return true;
        }

        public static void Deactivate()
        {
            // Only the serial and license-file rows are removed; trial_start stays, so
            // deactivating does not restart the trial.
            Db.Execute("DELETE FROM license_state WHERE id IN ('serial','license_file')");
        }

        private static string State(string id)
        {
            object v = Db.Scalar("SELECT state_value FROM license_state WHERE id=@i", Db.P("@i", id));
            // Both a missing row and a NULL column come back as an empty string.
            return v == null || v == DBNull.Value ? "" : Convert.ToString(v);
        }

        private static void SetState(string id, string value)
        {
            // INSERT OR REPLACE keeps one row per id, so activating again overwrites the earlier
            // serial or path and its timestamp.
            Db.Execute("INSERT OR REPLACE INTO license_state(id,state_value,updated_at) VALUES(@i,@v,@t)",
                Db.P("@i", id), Db.P("@v", value), Db.P("@t", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));
        }
    }

    /// <summary>在线注册的结果；没有收到服务器回复时回调拿到 null。</summary>
    internal sealed class OnlineRegisterResult
    {
        /// <summary>
        /// Ok is true only for an "ok|" reply, in which case Serial holds the code; otherwise
        /// Message holds the reason.
        /// </summary>
        public bool Ok;
        public string Message = "";
        public string Serial = "";
    }

    /// <summary>
    /// 用作者分配的账号向注册服务器取注册码（后台线程，绝不抛给调用方）。
    /// 请求：POST softcode / user / password / machine；回复：ok|注册码 或 err|说明。
    /// </summary>
    internal static class OnlineRegister
    {
        /// <summary>联调用：环境变量 ELMEREX_REGISTER_URL 可改用另一台注册服务。</summary>
        public static string Url
        {
            get
            {
                // A variable that is unset, empty or only whitespace falls back to the built-in
                // address; otherwise its trimmed value is used.
                string v = Environment.GetEnvironmentVariable("ELMEREX_REGISTER_URL");
                return string.IsNullOrEmpty(v) || v.Trim().Length == 0 ? Branding.RegisterUrl : v.Trim();
            }
        }

        public static void Begin(string user, string password, Action<OnlineRegisterResult> callback)
        {
            string url = Url;
            // The body is built on the calling thread, including the machine code. Each value is
            // URL-escaped, and a null user or password is sent as an empty field.
            string body = "softcode=" + Uri.EscapeDataString(Branding.SoftCode) + "&user=" + Uri.EscapeDataString(user ?? "")
                + "&password=" + Uri.EscapeDataString(password ?? "") + "&machine=" + Uri.EscapeDataString(LicenseService.MachineCode);
            var th = new System.Threading.Thread(() =>
            {
                OnlineRegisterResult r = null;
                try
                {
                    var rq = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
                    rq.Method = "POST";
                    rq.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";
                    // Timeout is 10000 ms; if it runs out, GetRequestStream or GetResponse throws,
                    // and the catch below turns that into a null result.
                    rq.Timeout = 10000;
                    byte[] data = Encoding.UTF8.GetBytes(body);
                    rq.ContentLength = data.Length;
                    using (var s = rq.GetRequestStream()) s.Write(data, 0, data.Length);
                    string text;
                    using (var resp = rq.GetResponse())
                    using (var sr = new System.IO.StreamReader(resp.GetResponseStream(), Encoding.UTF8)) text = sr.ReadToEnd().Trim();
                    r = new OnlineRegisterResult();
                    // Examples: "ok| AB12 " gives Ok with Serial "AB12"; "err|bad account" gives
                    // Message "bad account". Any other reply gives a fixed message with Ok false.
                    if (text.StartsWith("ok|", StringComparison.Ordinal)) { r.Ok = true; r.Serial = text.Substring(3).Trim(); }
                    else r.Message = text.StartsWith("err|", StringComparison.Ordinal) ? text.Substring(4).Trim() : "服务器返回内容无法识别";
                }
                catch (Exception ex) { CertGuard.Core.Logging.LogHelper.Warn("在线注册失败: " + ex.Message); r = null; }
                // The callback runs on this worker thread, not the UI thread, and anything it
                // throws is swallowed. UI code inside it must marshal back itself.
                try { if (callback != null) callback(r); } catch { }
            });
            // As a background thread, it does not keep the process alive if the app exits while
            // the request is pending.
            th.IsBackground = true;
            th.Name = "OnlineRegister";
            th.Start();
        }
    }
}
