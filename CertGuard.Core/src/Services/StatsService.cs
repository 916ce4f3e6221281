using System.Data.SQLite;

namespace CertGuard.Core.Services
{
    /// <summary>统计分析服务，为仪表盘和报表提供聚集数据。只做读，不改库。</summary>
    public static class StatsService
    {
        /// <summary>概览指标，仪表盘显示的大数字。</summary>
        public static CertGuard.Core.Models.DashboardStats Dashboard(CertGuard.Core.Configuration.AppConfig cfg)
        {
            var d = new CertGuard.Core.Models.DashboardStats();
            d.Total = CertGuard.Core.Data.Db.Count("SELECT COUNT(1) FROM certificate WHERE is_deleted=0", new SQLiteParameter[0]);
            d.Active = CertGuard.Core.Data.Db.Count("SELECT COUNT(1) FROM certificate WHERE is_deleted=0 AND biz_status='active'", new SQLiteParameter[0]);
            d.Renewing = CertGuard.Core.Data.Db.Count("SELECT COUNT(1) FROM certificate WHERE is_deleted=0 AND biz_status='renewing'", new SQLiteParameter[0]);
            d.Perpetual = CertGuard.Core.Data.Db.Count("SELECT COUNT(1) FROM certificate WHERE is_deleted=0 AND is_perpetual=1", new SQLiteParameter[0]);
            d.Expired = CertGuard.Core.Data.Db.Count("SELECT COUNT(1) FROM certificate WHERE is_deleted=0 AND is_perpetual=0 AND date(expire_date) < date('now','localtime')", new SQLiteParameter[0]);

            int u = cfg == null ? 30 : cfg.DueUrgentDays;
            int s = cfg == null ? 90 : cfg.DueSoonDays;
            int a = cfg == null ? 365 : cfg.DueApproachingDays;
            d.Due30 = DueBetween(0, u);
            d.Due90 = DueBetween(0, s);
            d.Due365 = DueBetween(0, a);

            d.UnreadTodo = CertGuard.Core.Services.TodoService.UnreadCount();
            d.OverdueTodo = CertGuard.Core.Services.TodoService.OverdueCount();
            d.MissingAttachment = CertGuard.Core.Data.Db.Count("SELECT COUNT(1) FROM certificate c WHERE c.is_deleted=0 AND (SELECT COUNT(1) FROM cert_attachment a WHERE a.cert_id=c.id AND a.is_deleted=0)=0", new SQLiteParameter[0]);
            return d;
        }

        static int DueBetween(int from, int to)
        {
            return CertGuard.Core.Data.Db.Count("SELECT COUNT(1) FROM certificate WHERE is_deleted=0 AND is_perpetual=0 AND CAST(julianday(expire_date)-julianday(date('now','localtime')) AS INTEGER) BETWEEN @a AND @b",
                new SQLiteParameter[] { CertGuard.Core.Data.Db.P("@a", from), CertGuard.Core.Data.Db.P("@b", to) });
        }

        public static System.Collections.Generic.List<CertGuard.Core.Models.StatRow> ByDepartment()
        {
            return Group("SELECT IFNULL(o.name,'未分配') AS k, COUNT(1) AS v FROM certificate c LEFT JOIN org_node o ON o.id=c.org_id WHERE c.is_deleted=0 GROUP BY k ORDER BY v DESC");
        }
        public static System.Collections.Generic.List<CertGuard.Core.Models.StatRow> ByCategory()
        {
            return Group("SELECT IFNULL(cat.name,'未分类') AS k, COUNT(1) AS v FROM certificate c LEFT JOIN cert_category cat ON cat.id=c.category_id WHERE c.is_deleted=0 GROUP BY k ORDER BY v DESC");
        }
        public static System.Collections.Generic.List<CertGuard.Core.Models.StatRow> ByStatus()
        {
            var rows = Group("SELECT c.biz_status AS k, COUNT(1) AS v FROM certificate c WHERE c.is_deleted=0 GROUP BY k ORDER BY v DESC");
            foreach (var r in rows) r.Label = StatusText(r.Label);
            return rows;
        }
        public static System.Collections.Generic.List<CertGuard.Core.Models.StatRow> BySubject()
        {
            return Group("SELECT IFNULL(s.name,'未指定') AS k, COUNT(1) AS v FROM certificate c LEFT JOIN cert_subject s ON s.id=c.subject_id WHERE c.is_deleted=0 GROUP BY k ORDER BY v DESC");
        }

        public static System.Collections.Generic.List<CertGuard.Core.Models.StatRow> DueBuckets()
        {
            var L = new System.Collections.Generic.List<CertGuard.Core.Models.StatRow>();
            L.Add(new CertGuard.Core.Models.StatRow { Label = "已过期", Value = CertGuard.Core.Data.Db.Count("SELECT COUNT(1) FROM certificate WHERE is_deleted=0 AND is_perpetual=0 AND date(expire_date)<date('now','localtime')", new SQLiteParameter[0]) });
            L.Add(new CertGuard.Core.Models.StatRow { Label = "0-30 天", Value = DueBetween(0, 30) });
            L.Add(new CertGuard.Core.Models.StatRow { Label = "31-90 天", Value = DueBetween(31, 90) });
            L.Add(new CertGuard.Core.Models.StatRow { Label = "91-180 天", Value = DueBetween(91, 180) });
            L.Add(new CertGuard.Core.Models.StatRow { Label = "181-365 天", Value = DueBetween(181, 365) });
            return L;
        }

        public static System.Collections.Generic.List<CertGuard.Core.Models.StatRow> DeliveryHealth()
        {
            return Group("SELECT channel || '/' || result AS k, COUNT(1) AS v FROM delivery_log WHERE date(sent_at)>=date('now','localtime','-7 day') GROUP BY k ORDER BY v DESC");
        }

        static System.Collections.Generic.List<CertGuard.Core.Models.StatRow> Group(string sql)
        {
            var L = new System.Collections.Generic.List<CertGuard.Core.Models.StatRow>();
            var dt = CertGuard.Core.Data.Db.Query(sql, new SQLiteParameter[0]);
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                L.Add(new CertGuard.Core.Models.StatRow { Label = System.Convert.ToString(dt.Rows[i]["k"]), Value = System.Convert.ToInt32(dt.Rows[i]["v"]) });
            }
            return L;
        }

        /// <summary>证书状态中文名。</summary>
        public static string StatusText(string s)
        {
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
