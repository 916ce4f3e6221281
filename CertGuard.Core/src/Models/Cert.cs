/*
 * Holds in-memory rows for certificates and their change items, plus counters for the dashboard.
 * CertChange works out remaining days, display text and a colour from its flow status and expected
 * date. Certificate does the same from its expiry date, but only after ComputeDerived is called
 * with the caller's day thresholds, because RemainDays, DisplayStatus and RiskLevel are plain
 * fields that keep their defaults until then. The text properties map the stored English keys to
 * Chinese labels.
 */
using System;
using System.Globalization;

namespace CertGuard.Core.Models
{
    /// <summary>
    /// 变更事项（lifecycle_event 联表视图）。
    /// </summary>
    public sealed class CertChange
    {
        public string Id = "";
        public string CertId = "";
        public string ChangeType = "renew";       // renew / annual / change / cancel
        public string FlowStatus = "pending";     // pending / doing / completed / cancelled
        public string ApplyDate = "";
        public string ExpectDate = "";
        public string PrevCertNo = "";
        public string PrevExpireDate = "";
        public string NewCertNo = "";
        public string NewIssueDate = "";
        public string NewExpireDate = "";
        public string ApproverName = "";
        public string ApprovedAt = "";
        public string DoneAt = "";
        public string Remark = "";
        public string CreatedAt = "";

        // 关联证照信息（联表带出）
        public string CertName = "";
        public string CertNo = "";
        public string SubjectName = "";
        public string OrgName = "";
        public string OwnerName = "";
        public string CurrentExpire = "";
        public long Amount;
        public bool IsPerpetual;

        public string TypeText { get { return TypeName(ChangeType); } }
        public string StatusText { get { return StatusName(FlowStatus); } }
        /// <summary>
        /// int.MinValue marks a closed item, and int.MaxValue marks an ExpectDate that is empty or
        /// does not parse with the current culture; callers test for both before treating the value
        /// as a day count.
        /// </summary>
        public int RemainDays
        {
            get
            {
                // These checks compare exact lowercase values, unlike StatusName, which lowercases
                // first.
                if (FlowStatus == "completed" || FlowStatus == "cancelled") return int.MinValue;
                DateTime dt;
                if (!DateTime.TryParse(ExpectDate, out dt)) return int.MaxValue;
                // Both sides are dates without a time part, so an ExpectDate of today gives 0 and
                // yesterday gives -1.
                return (dt.Date - DateTime.Today).Days;
            }
        }
        public string RemainText
        {
            get
            {
                if (FlowStatus == "completed") return "已完成";
                if (FlowStatus == "cancelled") return "已取消";
                // Closed items return above, so d is never int.MinValue here and negating it below
                // cannot overflow.
                int d = RemainDays;
                if (d == int.MaxValue) return "未设期限";
                // Example: an ExpectDate three days ago gives d = -3 and the text '逾期 3 天'.
                if (d < 0) return "逾期 " + (-d).ToString(CultureInfo.InvariantCulture) + " 天";
                if (d == 0) return "今天到期";
                return d.ToString(CultureInfo.InvariantCulture) + " 天";
            }
        }
        public string RiskLevel
        {
            get
            {
                if (FlowStatus == "completed") return "green";
                if (FlowStatus == "cancelled") return "gray";
                int d = RemainDays;
                if (d == int.MaxValue) return "green";
                if (d < 0) return "red";
                // Example: d = 5 is orange, d = 20 is yellow and d = 31 is green; the 7-day and
                // 30-day bands are fixed here, unlike Certificate's thresholds.
                if (d <= 7) return "orange";
                if (d <= 30) return "yellow";
                return "green";
            }
        }

        public static string TypeName(string t)
        {
            // Matching ignores case; null and unknown keys fall back to the renew label.
            switch ((t ?? "").ToLowerInvariant())
            {
                case "renew": return "换证";
                case "annual": return "年审";
                case "change": return "变更";
                case "cancel": return "注销";
                default: return "换证";
            }
        }
        public static string StatusName(string s)
        {
            switch ((s ?? "").ToLowerInvariant())
            {
                case "pending": return "待审批";
                case "doing": return "办理中";
                case "completed": return "已完成";
                case "cancelled": return "已取消";
                default: return "待审批";
            }
        }
        /// <summary>
        /// TypeKeys and TypeNames are parallel, so index i of one names index i of the other; each
        /// get builds a new array, so callers may change it freely.
        /// </summary>
        public static string[] TypeKeys { get { return new[] { "renew", "annual", "change", "cancel" }; } }
        public static string[] TypeNames { get { return new[] { "换证", "年审", "变更", "注销" }; } }
    }

    /// <summary>
    /// 证照主记录（certificate 表一行的内存形态）。
    /// 红橙黄绿阈值由调用方传入 ComputeDerived，不写死。
    /// </summary>
    public sealed class Certificate
    {
        public string Id = "";
        public string InternalNo = "";
        public string Name = "";
        public string CertNo = "";
        public string SubjectId = "";
        public string SubjectName = "";       // 界面显示用
        public string CategoryId = "";
        public string CategoryName = "";      // 界面显示用
        public string OrgName = "";
        public string OwnerName = "";
        public string Phone = "";
        public string IssuingAuthority = "";
        public string IssueDate = "";         // yyyy-MM-dd 或空
        public string ExpireDate = "";        // yyyy-MM-dd 或空；IsPerpetual 时可为空
        public string NextAnnualDate = "";    // yyyy-MM-dd 或空
        public bool NeedAnnualReview;
        public bool IsPerpetual;              // 长期有效
        public string BizStatus = "active";   // 业务状态
        public string Importance = "normal";  // normal/high/critical
        public string KeepLocation = "";
        public string Remark = "";
        public string ReminderOffsets = "";   // 留空用提醒规则默认；例：14,30
        public long CostAmount;               // 办证费用
        public int AttachmentCount;
        public string CreatedAt = "";
        public string UpdatedAt = "";

        /// <summary>到期日距今的剩余天数。
        /// IsPerpetual 或无到期日 → int.MaxValue。</summary>
        public int RemainDays = int.MaxValue;
        /// <summary>长期为 perpetual；无到期日或无法解析为 unknown；
        /// 其余按 RemainDays 判 expired/urgent/soon/approaching/normal。</summary>
        public string DisplayStatus = "normal";
        /// <summary>
        /// 按剩余天数判 red/orange/yellow/green；critical 的 yellow 升为 orange，
        /// 续办中的 green 升为 yellow。
        /// </summary>
        public string RiskLevel = "green";

        public string DisplayStatusText
        {
            get
            {
                switch (DisplayStatus)
                {
                    case "perpetual": return "长期有效";
                    case "expired": return "已过期";
                    case "urgent": return "紧急";
                    case "soon": return "即将到期";
                    case "approaching": return "临期";
                    case "unknown": return "未填到期日";
                    default: return "正常";
                }
            }
        }
        public string RiskText
        {
            get
            {
                switch (RiskLevel)
                {
                    case "red": return "红色-紧急";
                    case "orange": return "橙色-高";
                    case "yellow": return "黄色-中";
                    default: return "绿色-正常";
                }
            }
        }
        /// <summary>长期 → "长期"；无到期日 → "—"；否则剩余天数文本（逾期显示为"逾期 N 天"）。</summary>
        public string RemainText
        {
            get
            {
                // Checked before RemainDays, so a perpetual certificate shows '长期' even if
                // ComputeDerived was never called.
                if (IsPerpetual) return "长期";
                if (RemainDays == int.MaxValue) return "—";
                if (RemainDays < 0) return "逾期 " + (-RemainDays).ToString(CultureInfo.InvariantCulture) + " 天";
                return RemainDays.ToString(CultureInfo.InvariantCulture) + " 天";
            }
        }

        /// <summary>
        /// The thresholds are day counts expected in the order urgent ≤ soon ≤ approaching; the
        /// first matching branch wins, so with another order a wider band can hide a narrower one.
        /// Results are stored, so this must be called again after ExpireDate, Importance or
        /// BizStatus changes or a new day starts.
        /// </summary>
        public void ComputeDerived(int urgentDays, int soonDays, int approachingDays)
        {
            // Perpetual takes precedence over any ExpireDate value, and both branches report
            // green.
            if (IsPerpetual || string.IsNullOrEmpty(ExpireDate))
            {
                RemainDays = int.MaxValue;
                DisplayStatus = IsPerpetual ? "perpetual" : "unknown";
                RiskLevel = "green";
                return;
            }
            DateTime expireDt;
            if (!DateTime.TryParse(ExpireDate, out expireDt))
            {
                RemainDays = int.MaxValue;
                DisplayStatus = "unknown";
                RiskLevel = "green";
                return;
            }
            // Subtracting two Date values gives a whole number of days, so the cast loses nothing.
            RemainDays = (int)(expireDt.Date - DateTime.Today).TotalDays;
            // Example with thresholds 7, 30 and 90: an expiry in 20 days gives RemainDays 20,
            // status soon and risk orange; an expiry today gives urgent and red.
            if (RemainDays < 0) DisplayStatus = "expired";
            else if (RemainDays <= urgentDays) DisplayStatus = "urgent";
            else if (RemainDays <= soonDays) DisplayStatus = "soon";
            else if (RemainDays <= approachingDays) DisplayStatus = "approaching";
            else DisplayStatus = "normal";
            // Expired and urgent share red; only DisplayStatus tells them apart.
            if (RemainDays < 0) RiskLevel = "red";
            else if (RemainDays <= urgentDays) RiskLevel = "red";
            else if (RemainDays <= soonDays) RiskLevel = "orange";
            else if (RemainDays <= approachingDays) RiskLevel = "yellow";
            else RiskLevel = "green";
            // The two upgrades run in this order, so a critical certificate being renewed that
            // starts green ends at yellow, and one that starts yellow goes to orange and stays
            // there.
            if (Importance == "critical" && RiskLevel == "yellow") RiskLevel = "orange";
            if (BizStatus == "renewing" && RiskLevel == "green") RiskLevel = "yellow";
        }
    }

    /// <summary>
    /// 工作台数字汇总。
    /// </summary>
    public sealed class DashboardStats
    {
        public int Total;
        public int Active;
        public int Expired;
        public int Due30;
        public int Due90;
        public int Due365;
        public int Renewing;
        public int UnreadTodo;
        public int OverdueTodo;
        public int MissingAttachment;
        public int Perpetual;
    }

    public sealed class StatRow
    {
        public string Label = "";
        public int Value;
    }
}
