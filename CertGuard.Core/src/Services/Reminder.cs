using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.Text;
using System.Threading;
using CertGuard.Core.Configuration;
using CertGuard.Core.Data;
using CertGuard.Core.Logging;

namespace CertGuard.Core.Services
{
    /// <summary>提醒与待办引擎</summary>
    public static class ReminderEngine
    {
        /// <summary>
        /// Created once by Start and disposed by Stop; null means no timer is running.
        /// </summary>
        static Timer _timer;
        /// <summary>
        /// A 0/1 flag swapped atomically in CheckNow, so a timer tick and a manual call cannot scan
        /// at the same time; the caller that loses returns 0 at once.
        /// </summary>
        static int _checking;
        /// <summary>
        /// Configuration captured by Start and read by Tick; Tick does nothing until Start has set
        /// it.
        /// </summary>
        static AppConfig _cfg;

        /// <summary>一条新到期待办生成后，通知界面弹出侧边栏提醒（托盘气泡 + 右下角滑入卡片）</summary>
        public static event Action<ReminderHit> Raised;

        /// <summary>
        /// Results of the last completed CheckNow. LastError is cleared when a check succeeds and
        /// set when Start or Tick catches an exception.
        /// </summary>
        public static DateTime LastCheckTime { get; private set; }
        public static int LastScanCount { get; private set; }
        public static int LastGeneratedCount { get; private set; }
        public static string LastError { get; private set; }

        /// <summary>
        /// The first check runs synchronously before the timer exists, so launching the app after
        /// the day's check time still makes up missed reminders. Calling Start again replaces _cfg
        /// and checks again, but it does not create a second timer.
        /// </summary>
        public static void Start(AppConfig cfg)
        {
            _cfg = cfg;
            // 执行一次检查（补漏 + 今日到期）
            try { CheckNow(cfg); }
            catch (Exception ex) { LastError = ex.Message; LogHelper.Error("启动提醒检查失败: " + ex.Message); }

            // The first tick comes 60000 ms after Start, and later ticks follow every 60000 ms.
            if (_timer == null)
                _timer = new Timer(Tick, null, 60000, 60000);       // 每分钟看一次，是否到了设定的检查时间
        }

        /// <summary>
        /// Errors from Dispose are swallowed, and the field is cleared so that a later Start can
        /// create a new timer.
        /// </summary>
        public static void Stop()
        {
            if (_timer != null) { try { _timer.Dispose(); } catch { } _timer = null; }
        }

        /// <summary>定时器每分钟触发一次，检查是否到了设定的检查时间（默认 09:00）</summary>
        static void Tick(object state)
        {
            try
            {
                // Reads _cfg into a local once, so a concurrent Start cannot swap the
                // configuration partway through this tick.
                var cfg = _cfg; if (cfg == null) return;
                // Only hour and minute are compared, so a check time can match only during its own
                // one-minute tick.
                string now = DateTime.Now.ToString("HH:mm");
                // 解析各时间点
                var times = (cfg.RemindCheckTimes ?? "09:00").Split(',');
                // The setting is a comma-separated list such as "09:00, 14:30". Entries are
                // trimmed, and blank entries are skipped.
                foreach (var t in times)
                {
                    string trimmed = t.Trim();
                    if (trimmed.Length == 0) continue;
                    DateTime dt;
                    // Entries that do not parse exactly as HH:mm are skipped. Formatting the
                    // parsed value again gives a normalized form to compare with now.
                    if (!DateTime.TryParseExact(trimmed, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt)) continue;
                    // 当前分钟与该检查点一致才触发
                    if (now != dt.ToString("HH:mm")) continue;
                    // 防止重复：比较上一次执行日期
                    string lastKey = "LastRun_" + trimmed.Replace(":", "");
                    // Each time point has its own key: "14:30" becomes "LastRun_1430", and its
                    // value is the date that point last ran.
                    string lastVal = GetState(lastKey);
                    string today = DateTime.Today.ToString("yyyy-MM-dd");
                    // The method returns instead of continuing, so once this time point has run
                    // today, the rest of the list is not examined in this tick.
                    if (lastVal == today) return; // 今天已执行过这个时间点
                    // The state is written only if CheckNow does not throw, so a failed check
                    // leaves the key unset. CheckNow returning 0 because another scan was already
                    // running still marks the time point as done.
                    CheckNow(cfg);
                    SetState(lastKey, today);
                    break; // 同一时间只执行一个
                }
            }
            catch (Exception ex) { LastError = ex.Message; LogHelper.Error("定时提醒检查异常: " + ex.Message); }
        }

        /// <summary>
        /// Returns "" when the row is missing, its value is NULL, or the query throws, so callers
        /// treat any failure as "never ran".
        /// </summary>
        static string GetState(string key)
        {
            try { var v = Db.Scalar("SELECT state_value FROM scheduler_state WHERE state_key=@k", Db.P("@k", key)); return v == null || v == DBNull.Value ? "" : Convert.ToString(v); }
            catch { return ""; }
        }
        /// <summary>
        /// Unlike GetState, this lets database errors reach the caller, and it stamps updated_at
        /// with the local time.
        /// </summary>
        static void SetState(string key, string value)
        {
            Db.Execute("INSERT OR REPLACE INTO scheduler_state(state_key,state_value,updated_at) VALUES(@k,@v,@t)",
                Db.P("@k", key), Db.P("@v", value), Db.P("@t", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));
        }

        /// <summary>当前是否处于免打扰时段（支持跨零点）</summary>
        public static bool IsQuiet(AppConfig cfg)
        {
            try
            {
                // The 22:00–08:00 defaults apply only when cfg itself is null. A null or malformed
                // QuietFrom/QuietTo makes ParseExact throw, and the catch then reports "not
                // quiet".
                string from = cfg == null ? "22:00" : cfg.QuietFrom, to = cfg == null ? "08:00" : cfg.QuietTo;
                DateTime f = DateTime.ParseExact(from, "HH:mm", CultureInfo.InvariantCulture);
                DateTime t = DateTime.ParseExact(to, "HH:mm", CultureInfo.InvariantCulture);
                // Seconds are dropped, and all three values are placed on today's date, so only
                // the time of day is compared.
                DateTime n = DateTime.Today.AddHours(DateTime.Now.Hour).AddMinutes(DateTime.Now.Minute);
                f = DateTime.Today.AddHours(f.Hour).AddMinutes(f.Minute);
                t = DateTime.Today.AddHours(t.Hour).AddMinutes(t.Minute);
                // Equal start and end mean there is no quiet window at all.
                if (f == t) return false;
                // A same-day window such as 12:00–14:00: 13:30 is quiet, while 14:00 is not,
                // because the end is exclusive.
                if (f < t) return n >= f && n < t;
                // A window that crosses midnight, such as 22:00–08:00: 23:15 is quiet through n >=
                // f, 07:59 is quiet through n < t, and 08:00 is not.
                return n >= f || n < t;
            }
            catch { return false; }
        }

        /// <summary>托盘「静音 1 小时」写入的静音窗口是否覆盖当前时刻（弹窗与声音静默，待办照常记录）</summary>
        static bool IsSilenced()
        {
            try
            {
                // Timestamps are compared as strings. The yyyy-MM-dd HH:mm:ss format sorts the
                // same way as chronological order when rows use the same format. The window
                // includes from_at and excludes to_at, and any query error counts as "not
                // silenced".
                string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                return Db.Exists("SELECT 1 FROM reminder_silence WHERE from_at<=@n AND to_at>@n", Db.P("@n", now));
            }
            catch { return false; }
        }

        /// <summary>重建证书的提醒计划（删旧、按到期日生成节点），编辑证书时调用</summary>
        public static void RebuildPlan(string certId, string expireDate, bool isPerpetual, AppConfig cfg)
        {
            // Passing null for customOffsets makes the plan use the configured default offsets.
            RebuildPlan(certId, expireDate, isPerpetual, cfg, null);
        }

        /// <summary>重建证书的提醒计划，支持自定义提前天数（customOffsets 为逗号分隔的天数字符串，如 "365,180,90,30,15,7,3,1"）</summary>
        public static void RebuildPlan(string certId, string expireDate, bool isPerpetual, AppConfig cfg, string customOffsets)
        {
            // A single timestamp is used for the new plan's created_at.
            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // Old expiry plans are soft-deleted and disabled, and only their pending tasks are
            // removed. Tasks with other statuses, such as the 'sent' tasks CheckNow creates, are
            // kept. This step runs even for perpetual certificates or an empty date, which is how
            // their reminders get cleared.
            Db.Transaction((cn, tx) =>
            {
                Db.Exec(cn, tx, "UPDATE reminder_plan SET is_deleted=1,enabled=0 WHERE cert_id=@c AND date_type='expire'", Db.P("@c", certId));
                // 清掉该证书尚未发送的旧到期任务
                Db.Exec(cn, tx, "DELETE FROM reminder_task WHERE cert_id=@c AND date_type='expire' AND status='pending'", Db.P("@c", certId));
            });
            // A perpetual certificate or one with no expiry date keeps no active plan after the
            // clearing above.
            if (isPerpetual || string.IsNullOrEmpty(expireDate)) return;
            string planId = Guid.NewGuid().ToString("N");
            // This is a separate transaction, so if it fails, the removal done by the first
            // transaction stays in place.
            Db.Transaction((cn, tx) =>
            {
                Db.Exec(cn, tx, "INSERT INTO reminder_plan(id,cert_id,date_type,source_date,rule_source,enabled,created_at) VALUES(@id,@c,'expire',@d,'manual',1,@now)",
                    Db.P("@id", planId), Db.P("@c", certId), Db.P("@d", expireDate), Db.P("@now", now));
                // 优先使用自定义提前天数，否则回退到默认值
                string os = !string.IsNullOrEmpty(customOffsets) ? customOffsets : (cfg == null ? "365,180,90,30,15,7,3,1" : cfg.DefaultReminderOffsets);
                string[] arr = (os ?? "").Split(',');
                int sort = 0;
                foreach (var s in arr)
                {
                    int off;
                    // Non-integer, zero and negative entries are dropped: "30, x,0,7" yields nodes
                    // for 30 and 7. Repeated values are not merged.
                    if (!int.TryParse(s.Trim(), out off) || off <= 0) continue;
                    // Days before expiry are stored as negative offsets: 30 becomes offset_days
                    // -30 and node_code "T-30". sort_no follows input order, and the T+1 node
                    // added next takes the following number.
                    Db.Exec(cn, tx, "INSERT INTO reminder_node(id,plan_id,node_code,offset_days,day_basis,fire_time,channels_json,receivers_json,need_ack,allow_upgrade,sort_no,enabled) VALUES(@id,@p,@code,@off,'natural','09:00','[\"todo\",\"tray\",\"popup\"]','[\"owner\"]',1,1,@sort,1)",
                        Db.P("@id", Guid.NewGuid().ToString("N")), Db.P("@p", planId), Db.P("@code", "T-" + off.ToString(CultureInfo.InvariantCulture)), Db.P("@off", -off), Db.P("@sort", sort++));
                }
                // 逾期 T+1 起每周补发，最多8次
                Db.Exec(cn, tx, "INSERT INTO reminder_node(id,plan_id,node_code,offset_days,day_basis,fire_time,channels_json,receivers_json,need_ack,allow_upgrade,sort_no,enabled,repeat_mode,max_repeat) VALUES(@id,@p,'T+1',1,'natural','09:00','[\"todo\",\"tray\",\"popup\"]','[\"owner\"]',1,1,@sort,1,'weekly',8)",
                    Db.P("@id", Guid.NewGuid().ToString("N")), Db.P("@p", planId), Db.P("@sort", sort));
            });
        }

        /// <summary>读取证书当前已配置的提前天数（每个 T- 节点的天数绝对值，降序，逗号分隔）</summary>
        public static string GetOffsets(string certId)
        {
            // A null or empty certificate id gives an empty list without querying.
            if (string.IsNullOrEmpty(certId)) return "";
            try
            {
                // Only negative offsets from enabled nodes of active expiry plans are read, so the
                // T+1 node is excluded. Ascending order on negative values yields descending days:
                // -365, -30, -7 becomes "365,30,7".
                var dt = Db.Query(
                    "SELECT n.offset_days FROM reminder_node n " +
                    "JOIN reminder_plan p ON p.id=n.plan_id AND p.enabled=1 AND p.is_deleted=0 " +
                    "WHERE p.cert_id=@c AND p.date_type='expire' AND n.enabled=1 AND n.offset_days<0 " +
                    "ORDER BY n.offset_days ASC", Db.P("@c", certId));
                var sb = new StringBuilder();
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    int off = Convert.ToInt32(dt.Rows[i][0]);
                    if (sb.Length > 0) sb.Append(',');
                    sb.Append((-off).ToString(CultureInfo.InvariantCulture));
                }
                // Any database error also returns "", the same as having no configured offsets.
                return sb.ToString();
            }
            catch { return ""; }
        }

        /// <summary>
        /// 提醒检查：扫描启用的提醒节点，按命中日期生成待办（去重）。
        /// 执行频率受设置中的"检查时间"控制（默认每天 09:00）；
        /// 同时回溯上次检查以来的日期（补漏）。
        /// </summary>
        public static int CheckNow(AppConfig cfg)
        {
            // When a check is already running, this call returns 0 without touching the Last*
            // properties or the state.
            if (Interlocked.Exchange(ref _checking, 1) != 0) return 0;
            try
            {
                // The make-up window in days. A value below 1 falls back to 90.
                int makeupDays = cfg == null ? 90 : cfg.MakeupMaxDays;
                if (makeupDays < 1) makeupDays = 90;
                var today = DateTime.Today;
                DateTime sinceRaw;
                // since is the last completed check time, clamped to no earlier than today minus
                // makeupDays. For example, with 90 days and a last check 200 days ago, since
                // becomes 90 days ago. A missing or unparsable value also starts the window 90
                // days back.
                string st = GetState("LastCheckTime");
                if (!DateTime.TryParse(st, out sinceRaw)) sinceRaw = today.AddDays(-makeupDays);
                if (sinceRaw.Date < today.AddDays(-makeupDays)) sinceRaw = today.AddDays(-makeupDays);
                var since = sinceRaw;

                // Each row pairs one enabled node with its active plan and certificate. Perpetual,
                // deleted, cancelled, voided and archived certificates are filtered out, and so
                // are plans soft-deleted by RebuildPlan.
                var plansDt = Db.Query(@"SELECT n.id AS node_id, n.node_code, n.offset_days, p.id AS plan_id, p.cert_id, p.date_type, p.source_date,
                                        c.name AS cert_name, c.internal_no, c.importance, c.is_perpetual
                                        FROM reminder_node n
                                        JOIN reminder_plan p ON p.id=n.plan_id AND p.enabled=1 AND p.is_deleted=0
                                        JOIN certificate c ON c.id=p.cert_id AND c.is_deleted=0
                                        WHERE n.enabled=1 AND c.is_perpetual=0 AND c.biz_status NOT IN ('cancelled','voided','archived')");
                // Set before the loop, so it reflects this scan even if a later step throws.
                LastScanCount = plansDt.Rows.Count;
                int generated = 0;
                ReminderHit lastHit = null;
                string nowStr = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // Quiet is evaluated once for the whole run, and it covers both configured quiet
                // hours and tray silence windows.
                bool quiet = IsQuiet(cfg) || IsSilenced();

                foreach (DataRow row in plansDt.Rows)
                {
                    string sourceDate = Convert.ToString(row["source_date"]);
                    if (string.IsNullOrEmpty(sourceDate)) continue;
                    DateTime biz;
                    if (!DateTime.TryParse(sourceDate, out biz)) continue;
                    int offset = Convert.ToInt32(row["offset_days"]);
                    // For example, an expiry 40 days away with offset -30 fires 10 days from
                    // today, so it is skipped until that day.
                    DateTime fire = biz.Date.AddDays(offset);

                    // 只处理触发日为今天及之前的节点；回溯范围受 since 限制
                    if (fire > today) continue;
                    // The day of the last check is scanned again each run. Repeats are expected to
                    // be stopped by the ignored insert below.
                    if (fire < since.Date) continue;

                    string fireStr = fire.ToString("yyyy-MM-dd");
                    string certId = Convert.ToString(row["cert_id"]);
                    string nodeId = Convert.ToString(row["node_id"]);
                    string dateType = Convert.ToString(row["date_type"]);
                    string planId = Convert.ToString(row["plan_id"]);
                    // Days remaining are counted from today to the expiry date, not from the fire
                    // date, and they become negative once the certificate is overdue.
                    int remain = (int)(biz.Date - today).TotalDays;
                    string riskLevel = RiskOf(remain);

                    // 任务去重
                    string taskId = Guid.NewGuid().ToString("N");
                    // Tasks are inserted directly as 'sent', and is_makeup marks fire dates before
                    // today.
                    int taskInserted = Db.Execute("INSERT OR IGNORE INTO reminder_task(id,cert_id,plan_id,node_id,date_type,plan_fire_date,business_date,remain_days,risk_level,status,is_makeup,created_at) VALUES(@id,@c,@p,@n,@dt,@fire,@biz,@remain,@risk,'sent',@mk,@now)",
                        Db.P("@id", taskId), Db.P("@c", certId), Db.P("@p", planId), Db.P("@n", nodeId),
                        Db.P("@dt", dateType), Db.P("@fire", fireStr), Db.P("@biz", sourceDate),
                        Db.P("@remain", remain), Db.P("@risk", riskLevel), Db.P("@mk", fire < today ? 1 : 0), Db.P("@now", nowStr));

                    if (taskInserted == 0) continue;

                    string certName = Convert.ToString(row["cert_name"]);
                    string nodeCode = Convert.ToString(row["node_code"]);
                    // The title carries the remaining days, and the prefix changes to the overdue
                    // wording once remain is below 0.
                    string title = "【" + (remain < 0 ? "已逾期" : "到期提醒") + "】" + certName + "｜" + nodeCode + "｜剩余 " + remain + " 天";
                    // 待办条目
                    string todoId = Guid.NewGuid().ToString("N");
                    Db.Execute("INSERT INTO todo_item(id,task_id,cert_id,title,date_type,business_date,remain_days,risk_level,status,created_at) VALUES(@id,@t,@c,@title,@dt,@biz,@remain,@risk,'unread',@now)",
                        Db.P("@id", todoId), Db.P("@t", taskId), Db.P("@c", certId), Db.P("@title", title), Db.P("@dt", dateType),
                        Db.P("@biz", sourceDate), Db.P("@remain", remain), Db.P("@risk", riskLevel), Db.P("@now", nowStr));
                    // 待办渠道投递日志（免打扰时段仍落库）
                    Db.Execute("INSERT INTO delivery_log(task_id,channel,result,message_digest,sent_at) VALUES(@t,'todo','success',@m,@now)",
                        Db.P("@t", taskId), Db.P("@m", quiet ? "免打扰时段仅落待办" : title), Db.P("@now", nowStr));
                    generated++;
                    lastHit = new ReminderHit { CertId = certId, CertName = certName, InternalNo = Convert.ToString(row["internal_no"]), Title = title, RiskLevel = riskLevel, RemainDays = remain, IsMakeup = fire < today, Total = generated };
                }

                // The state advances only after the whole loop finishes. If anything throws
                // earlier, the next run scans again from the old since.
                LastCheckTime = DateTime.Now;
                SetState("LastCheckTime", LastCheckTime.ToString("yyyy-MM-dd HH:mm:ss"));
                LastGeneratedCount = generated;
                LastError = "";
                // Raised fires once per run, with the newest hit, on the thread running CheckNow.
                // For timer-driven checks that is a timer thread.
                if (generated > 0)
                {
                    LogHelper.Info("提醒检查完成：扫描 " + LastScanCount + " 节点，生成 " + generated + " 条待办" + (quiet ? "（免打扰时段）" : ""));
                    // 非免打扰时段：最新一条推给界面弹侧边栏提醒；免打扰时段仅落待办
                    if (!quiet && lastHit != null && Raised != null) Raised(lastHit);
                }
                return generated;
            }
            finally { Interlocked.Exchange(ref _checking, 0); }
        }

        /// <summary>按剩余天数映射风险等级</summary>
        static string RiskOf(int remain)
        {
            // Thresholds include their bounds: remain 30 or any negative value is red, 31 is
            // orange, 365 is yellow, and 366 is green.
            if (remain <= 30) return "red";
            if (remain <= 90) return "orange";
            if (remain <= 365) return "yellow";
            return "green";
        }
    }

    public static class TodoService
    {
        public sealed class Item
        {
            /// <summary>
            /// Fields default to "", so unset text values are empty rather than null.
            /// </summary>
            public string Id = "", CertId = "", CertName = "", Title = "", Status = "", RiskLevel = "", CreatedAt = "", Action = "";
            public int RemainDays;
        }

        public static List<Item> List(string status, int limit)
        {
            string sql = "SELECT t.id,t.cert_id,IFNULL(c.name,'') AS cert_name,t.title,t.status,t.risk_level,t.remain_days,t.created_at,IFNULL(t.action,'') AS action " +
                         "FROM todo_item t LEFT JOIN certificate c ON c.id=t.cert_id WHERE 1=1 ";
            var ps = new List<SQLiteParameter>();
            if (!string.IsNullOrEmpty(status) && status != "all")
            {
                sql += " AND t.status=@s ";
                ps.Add(Db.P("@s", status));
            }
            sql += " ORDER BY t.created_at DESC";
            if (limit > 0) sql += " LIMIT " + limit.ToString(CultureInfo.InvariantCulture);

            var result = new List<Item>();
            var dt = Db.Query(sql, ps.ToArray());
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                var r = dt.Rows[i];
                result.Add(new Item { Id = Convert.ToString(r["id"]), CertId = Convert.ToString(r["cert_id"]), CertName = Convert.ToString(r["cert_name"]), Title = Convert.ToString(r["title"]),
                    Status = Convert.ToString(r["status"]), RiskLevel = Convert.ToString(r["risk_level"]), RemainDays = Convert.ToInt32(r["remain_days"]), CreatedAt = Convert.ToString(r["created_at"]), Action = Convert.ToString(r["action"]) });
            }
            return result;
        }

        public static int UnreadCount()
        {
            return Convert.ToInt32(Db.Count("SELECT COUNT(1) FROM todo_item WHERE status='unread'"));
        }

        public static int OverdueCount()
        {
            return Convert.ToInt32(Db.Count("SELECT COUNT(1) FROM todo_item WHERE status IN ('unread','read') AND date(created_at) < date('now','localtime','-1 day')"));
        }

        public static void Mark(string id, string status, string action, string note)
        {
            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // handled_by is always written as 'admin'.
            Db.Execute("UPDATE todo_item SET status=@s,action=@a,handle_note=@n,handled_at=@t,handled_by='admin' WHERE id=@id",
                Db.P("@s", status), Db.P("@a", action), Db.P("@n", note), Db.P("@t", now), Db.P("@id", id));
            // Only terminal statuses stamp closed_at. Other statuses leave any earlier closed_at
            // unchanged.
            if (status == "done" || status == "closed" || status == "ignored")
                Db.Execute("UPDATE todo_item SET closed_at=@t WHERE id=@id", Db.P("@t", now), Db.P("@id", id));
        }

        public static void MarkAllRead()
        {
            // Only rows currently 'unread' change, and all of them get the same read_at.
            Db.Execute("UPDATE todo_item SET status='read',read_at=@t WHERE status='unread'", Db.P("@t", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));
        }

        public static string StatusText(string s)
        {
            // Unknown codes, including null, are returned unchanged.
            switch (s)
            {
                case "unread": return "未读";
                case "read": return "已读";
                case "processing": return "处理中";
                case "done": return "已完成";
                case "ignored": return "已忽略";
                case "closed": return "已关闭";
                default: return s;
            }
        }
    }
}
