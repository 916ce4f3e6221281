/*
 * Audits every certificate returned by CertificateService.List and builds a HealthReport. Run
 * first counts certificate numbers case-insensitively to spot duplicates. It then runs a set of
 * checks on each record, and every failed check adds a HealthItem through Add. The items added for
 * one record are priced into a penalty that is capped at 100 per record. After the loop Run
 * tallies items by severity, sorts them, and turns the average penalty into a 0–100 score, which
 * GradeText maps to a label.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using CertGuard.Core.Models;

namespace CertGuard.Core.Services
{
    /// <summary>体检发现的一处问题。</summary>
    public sealed class HealthItem
    {
        public HealthSeverity Severity;
        public string Category = "";
        public string CertId = "";
        public string CertName = "";
        public string SubjectName = "";
        public string InternalNo = "";
        public string Detail = "";
        public string Advice = "";

        public string LevelText
        {
            // Any severity other than Critical or Warning is shown with the info label.
            get { return Severity == HealthSeverity.Critical ? "严重" : Severity == HealthSeverity.Warning ? "警告" : "提示"; }
        }
    }

    /// <summary>一次数据体检的结果。</summary>
    public sealed class HealthReport
    {
        public readonly List<HealthItem> Items = new List<HealthItem>();
        /// <summary>
        /// Total counts certificates scanned, while IssueCount counts items. One record with three
        /// problems adds 1 to Total and 3 to IssueCount.
        /// </summary>
        public int Total;
        public int Critical;
        public int Warning;
        public int Info;
        public int Score = 100;
        public string GeneratedAt = "";
        public int IssueCount { get { return Items.Count; } }

        public string Summary
        {
            get
            {
                // The closing sentence depends on the findings. Any critical item asks for those
                // to be handled first. Otherwise any item asks for the data to be completed. No
                // items at all reports the ledger as complete.
                return "扫描 " + Total + " 本证照，发现问题 " + IssueCount + " 处：严重 " + Critical + " · 警告 " + Warning + " · 提示 " + Info
                    + (Critical > 0 ? "。\r\n请先处理严重项，再补齐资料。" : IssueCount > 0 ? "。\r\n补齐资料后可直接迎检。" : "。\r\n台账资料齐备。");
            }
        }

        /// <summary>分数段与体检页的配色一致：95+ 优秀，85+ 良好，70+ 一般，其余较差。</summary>
        public static string GradeText(int score)
        {
            // Thresholds are inclusive lower bounds: 95 gets the top grade, 94 falls to the
            // second, and anything under 70 gets the lowest.
            if (score >= 95) return "优秀";
            if (score >= 85) return "良好";
            if (score >= 70) return "一般，需整改";
            return "较差，风险高";
        }
    }

    /// <summary>数据体检：逐本检查台账资料是否齐全、有无重复和逾期未处理。</summary>
    public static class HealthCheckService
    {
        public static HealthReport Run()
        {
            var rep = new HealthReport();
            rep.GeneratedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            List<Certificate> list = CertificateService.List(null, "", "all", 0);
            // Keys are ids of certificates that have an open change order. An expired record found
            // in this map is not reported as overdue.
            Dictionary<string, string> open = ChangeService.OpenMap();
            // Counts each non-empty certificate number ignoring case, so "AB1" and "ab1" count as
            // the same number and both records are flagged.
            var byNo = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in list)
                if (!string.IsNullOrEmpty(c.CertNo)) byNo[c.CertNo] = (byNo.ContainsKey(c.CertNo) ? byNo[c.CertNo] : 0) + 1;

            rep.Total = list.Count;
            int penalty = 0;
            foreach (var c in list)
            {
                // Marks where this record's items begin, so only those items are priced below.
                int before = rep.Items.Count;
                DateTime dt = DateTime.MinValue;
                // Every record that shares a number gets its own critical item, so a pair of
                // duplicates produces two items.
                if (!string.IsNullOrEmpty(c.CertNo) && byNo[c.CertNo] > 1)
                    Add(rep, c, HealthSeverity.Critical, "重复录入", "证照编号 " + c.CertNo + " 在台账中出现 " + byNo[c.CertNo] + " 次", "核对后删除多余的记录，只保留一条");
                // The expiry date is parsed only for non-perpetual records. The overdue branch is
                // reached when the record is perpetual or its date parsed. That branch skips
                // records whose business status is renewing, cancelled, voided or archived.
                if (!c.IsPerpetual && !DateTime.TryParse(c.ExpireDate, out dt))
                    Add(rep, c, HealthSeverity.Critical, "缺到期日", "未填写有效的到期日期，也未标记长期有效", "补填到期日期，或勾选「长期有效」");
                else if (c.DisplayStatus == "expired" && !open.ContainsKey(c.Id)
                    && c.BizStatus != "renewing" && c.BizStatus != "cancelled" && c.BizStatus != "voided" && c.BizStatus != "archived")
                    Add(rep, c, HealthSeverity.Critical, "逾期未处理", "已过期 " + (-c.RemainDays) + " 天，没有在办的换证单", "登记换证办理，或将状态改为已注销");
                if (c.AttachmentCount == 0)
                    Add(rep, c, HealthSeverity.Warning, "缺附件", "没有上传证照扫描件或照片", "上传证照原件扫描件，随库一起备份");
                if (string.IsNullOrEmpty(c.OwnerName))
                    Add(rep, c, HealthSeverity.Warning, "无责任人", "未指定责任人，到期提醒无人跟进", "填写责任人与联系电话");
                if (string.IsNullOrEmpty(c.OrgName))
                    Add(rep, c, HealthSeverity.Warning, "无管理部门", "未指定管理部门", "填写管理部门，便于按部门统计与迎检");
                // dt is reused here. When annual review is needed and the date parses, the else
                // branch compares that annual date with today. When review is not needed, neither
                // branch fires.
                if (c.NeedAnnualReview && !DateTime.TryParse(c.NextAnnualDate, out dt))
                    Add(rep, c, HealthSeverity.Warning, "缺年审日期", "需要年审但未填写下次年审日", "补填下次年审日");
                else if (c.NeedAnnualReview && dt.Date < DateTime.Today)
                    Add(rep, c, HealthSeverity.Warning, "年审已过期", "下次年审日 " + c.NextAnnualDate + " 已过", "办理年审后更新下次年审日");
                // A Critical item costs 40, a Warning 10, anything else 2, and one record costs at
                // most 100. A duplicate plus a missing expiry plus a missing attachment costs 90.
                // Three critical items would cost 120 and are capped at 100.
                int certPenalty = 0;
                for (int i = before; i < rep.Items.Count; i++)
                    certPenalty += rep.Items[i].Severity == HealthSeverity.Critical ? 40 : rep.Items[i].Severity == HealthSeverity.Warning ? 10 : 2;
                penalty += Math.Min(100, certPenalty);
            }
            foreach (var it in rep.Items)
            {
                if (it.Severity == HealthSeverity.Critical) rep.Critical++;
                else if (it.Severity == HealthSeverity.Warning) rep.Warning++;
                else rep.Info++;
            }
            // Orders items by the underlying enum value of severity, then by category with ordinal
            // comparison. The severity counts were taken before sorting, so the order does not
            // affect them.
            rep.Items.Sort((a, b) => a.Severity != b.Severity ? a.Severity.CompareTo(b.Severity) : string.CompareOrdinal(a.Category, b.Category));
            // Subtracts the average penalty per record from 100. Because each record is capped at
            // 100, the score stays between 0 and 100. For example, 4 records with penalties 50,
            // 10, 0 and 0 give 100 - 60/4 = 85. An empty ledger scores 100.
            rep.Score = rep.Total == 0 ? 100 : (int)Math.Round(100.0 - (double)penalty / rep.Total);
            return rep;
        }

        /// <summary>
        /// Copies the certificate's id, name, subject and internal number into the item, next to
        /// the finding text.
        /// </summary>
        private static void Add(HealthReport rep, Certificate c, HealthSeverity sev, string category, string detail, string advice)
        {
            rep.Items.Add(new HealthItem
            {
                Severity = sev, Category = category, CertId = c.Id, CertName = c.Name, SubjectName = c.SubjectName,
                InternalNo = c.InternalNo, Detail = detail, Advice = advice
            });
        }
    }
}
