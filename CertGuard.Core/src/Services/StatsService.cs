/*
 * Builds read-only aggregate figures for a dashboard and for reports by running COUNT queries
 * through Db against the certificate, attachment and delivery-log tables. Dashboard fills one
 * DashboardStats object with separate scalar counts. The grouping methods each pass a two-column
 * query to Group, which turns every result row into a StatRow. Certificate counts filter on
 * is_deleted=0, so soft-deleted rows are left out, and day comparisons use SQLite's local date.
 */
using System;
using System.Collections.Generic;
using CertGuard.Core.Configuration;
using CertGuard.Core.Data;
using CertGuard.Core.Models;

namespace CertGuard.Core.Services
{
    /// <summary>统计分析服务，为仪表盘和报表提供聚集数据。只做读，不改库。</summary>
    public static class StatsService
    {
        /// <summary>概览指标，仪表盘显示的大数字。</summary>
        public static DashboardStats Dashboard(AppConfig cfg)
        {
            var d = new DashboardStats();
            d.Total = Db.Count("SELECT COUNT(1) FROM certificate WHERE is_deleted=0");
            d.Active = Db.Count("SELECT COUNT(1) FROM certificate WHERE is_deleted=0 AND biz_status='active'");
            d.Renewing = Db.Count("SELECT COUNT(1) FROM certificate WHERE is_deleted=0 AND biz_status='renewing'");
            d.Perpetual = Db.Count("SELECT COUNT(1) FROM certificate WHERE is_deleted=0 AND is_perpetual=1");
            // Perpetual certificates are excluded even if their expire_date is past. The
            // comparison is strict, so a certificate expiring today is not yet counted as expired.
            d.Expired = Db.Count("SELECT COUNT(1) FROM certificate WHERE is_deleted=0 AND is_perpetual=0 AND date(expire_date) < date('now','localtime')");

            // Without a config the windows fall back to 30, 90 and 365 days. Every window starts
            // at day 0, so they nest: Due365 also contains everything counted in Due30 and Due90.
            int u = cfg == null ? 30 : cfg.DueUrgentDays;
            int s = cfg == null ? 90 : cfg.DueSoonDays;
            int a = cfg == null ? 365 : cfg.DueApproachingDays;
            d.Due30 = DueBetween(0, u);
            d.Due90 = DueBetween(0, s);
            d.Due365 = DueBetween(0, a);

            d.UnreadTodo = TodoService.UnreadCount();
            d.OverdueTodo = TodoService.OverdueCount();
            // Uses a correlated subquery per certificate. A certificate whose attachments are all
            // soft-deleted counts as missing an attachment.
            d.MissingAttachment = Db.Count("SELECT COUNT(1) FROM certificate c WHERE c.is_deleted=0 AND (SELECT COUNT(1) FROM cert_attachment a WHERE a.cert_id=c.id AND a.is_deleted=0)=0");
            return d;
        }

        /// <summary>
        /// Counts live, non-perpetual certificates whose day distance from local today lies in the
        /// inclusive range from..to. The CAST to INTEGER truncates the julianday difference, so
        /// expiry today gives 0 and tomorrow gives 1. Past dates give negative values and fall
        /// outside any range that starts at 0.
        /// </summary>
        static int DueBetween(int from, int to)
        {
            return Db.Count("SELECT COUNT(1) FROM certificate WHERE is_deleted=0 AND is_perpetual=0 AND CAST(julianday(expire_date)-julianday(date('now','localtime')) AS INTEGER) BETWEEN @a AND @b",
                Db.P("@a", from), Db.P("@b", to));
        }

        public static List<StatRow> ByDepartment()
        {
            // Certificates with no matching org node share one fallback label. Rows come back
            // largest count first.
            return Group("SELECT IFNULL(o.name,'未分配') AS k, COUNT(1) AS v FROM certificate c LEFT JOIN org_node o ON o.id=c.org_id WHERE c.is_deleted=0 GROUP BY k ORDER BY v DESC");
        }
        public static List<StatRow> ByCategory()
        {
            return Group("SELECT IFNULL(cat.name,'未分类') AS k, COUNT(1) AS v FROM certificate c LEFT JOIN cert_category cat ON cat.id=c.category_id WHERE c.is_deleted=0 GROUP BY k ORDER BY v DESC");
        }
        public static List<StatRow> ByStatus()
        {
            var rows = Group("SELECT c.biz_status AS k, COUNT(1) AS v FROM certificate c WHERE c.is_deleted=0 GROUP BY k ORDER BY v DESC");
            // Converts raw status codes to display names after grouping, so sorting is by count,
            // not by name. Codes StatusText does not know stay as they are.
            foreach (var r in rows) r.Label = StatusText(r.Label);
            return rows;
        }
        public static List<StatRow> BySubject()
        {
            return Group("SELECT IFNULL(s.name,'未指定') AS k, COUNT(1) AS v FROM certificate c LEFT JOIN cert_subject s ON s.id=c.subject_id WHERE c.is_deleted=0 GROUP BY k ORDER BY v DESC");
        }

        /// <summary>
        /// Fixed, non-overlapping buckets with inclusive bounds, independent of the AppConfig
        /// windows. Certificates more than 365 days out, and perpetual ones, fall in no bucket. The
        /// first bucket uses the same strict before-today test as Dashboard's Expired count.
        /// </summary>
        public static List<StatRow> DueBuckets()
        {
            var rows = new List<StatRow>();
            rows.Add(new StatRow { Label = "已过期", Value = Db.Count("SELECT COUNT(1) FROM certificate WHERE is_deleted=0 AND is_perpetual=0 AND date(expire_date)<date('now','localtime')") });
            rows.Add(new StatRow { Label = "0-30 天", Value = DueBetween(0, 30) });
            rows.Add(new StatRow { Label = "31-90 天", Value = DueBetween(31, 90) });
            rows.Add(new StatRow { Label = "91-180 天", Value = DueBetween(91, 180) });
            rows.Add(new StatRow { Label = "181-365 天", Value = DueBetween(181, 365) });
            return rows;
        }

        public static List<StatRow> DeliveryHealth()
        {
            // The window starts at local today minus seven days and includes today, so it spans
            // eight calendar dates. The key joins channel and result with a slash.
            return Group("SELECT channel || '/' || result AS k, COUNT(1) AS v FROM delivery_log WHERE date(sent_at)>=date('now','localtime','-7 day') GROUP BY k ORDER BY v DESC");
        }

        /// <summary>
        /// Expects the query to alias its columns as k and v. A NULL k becomes an empty label
        /// through Convert.ToString.
        /// </summary>
        static List<StatRow> Group(string sql)
        {
            var rows = new List<StatRow>();
            var dt = Db.Query(sql);
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                rows.Add(new StatRow { Label = Convert.ToString(dt.Rows[i]["k"]), Value = Convert.ToInt32(dt.Rows[i]["v"]) });
            }
            return rows;
        }

        /// <summary>证书状态中文名。</summary>
        public static string StatusText(string s)
        {
            // Unknown codes, including null, are returned unchanged.
            switch (s)
            {
                case "draft": return "草稿";
                case "active": return "生效中";
                case "renewing": return "换证中";
                case "annual": return "年审中";
                case "lost": return "挂失";
                case "expired": return "已过期";
                case "to_cancel": return "待注销";
                case "cancelled": return "已注销";
                case "voided": return "已作废";
                case "archived": return "已归档";
                default: return s;
            }
        }
    }
}
