/*
 * Creates and removes a fixed set of sample certificates that are marked as demo data. Seed
 * refuses to run when sample rows already exist. It saves each sample through
 * CertificateService.Save, collecting the returned IDs in the static SeededIds list. It then
 * stamps those rows with the "demo" source, clears the scheduler's last-check marker and asks
 * ReminderEngine to scan at once. Clear finds every certificate with that source, deletes its
 * dependent rows child-first, and then removes the sample subjects, users and org nodes that
 * nothing else still references.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using CertGuard.Core.Configuration;
using CertGuard.Core.Data;
using CertGuard.Core.Models;
using CertGuard.Core.Logging;

namespace CertGuard.Core.Services
{
    /// <summary>
    /// 演示数据服务：为方便客户试用，一键生成一组能覆盖「主体/提醒/年审/待办/台账/看板」
    /// 全部功能的样例业务数据；并支持一键清除。
    ///
    /// 设计约定：
    /// ① 演示数据的 source 字段固定为 "demo"，清除时只删这批，绝不误伤正常业务数据；
    /// ② 新建证书（CertificateService.Save）会自动把提醒计划/节点/待办一起生成，
    ///    所以「可预览可操作」开箱即有。
    /// </summary>
    public static class DemoDataService
    {
        /// <summary>固定来源标记，任何演示记录都带它，清除靠它识别。</summary>
        private const string SourceTag = "demo";

        /// <summary>演示记录备注前缀。</summary>
        private const string RemarkTag = "演示数据（可在「设置中心 → 数据与备份」一键清除）";

        /// <summary>统计当前演示数据条数。</summary>
        public static int Count()
        {
            // Any database error makes Count return 0, so HasDemo then reads as false.
            try
            {
                // Only rows with the demo source that are not soft-deleted are counted.
                return Db.Count("SELECT COUNT(1) FROM certificate WHERE source=@s AND is_deleted=0",
                    Db.P("@s", SourceTag));
            }
            catch { return 0; }
        }

        /// <summary>是否已有演示数据（用于禁用「一键生成」按钮）。</summary>
        public static bool HasDemo { get { return Count() > 0; } }

        /// <summary>
        /// 一键生成一整套演示数据。幂等：若已有演示数据则拒绝重复生成。
        /// 数据跨度：涵盖 含主体/分类/责任人 的各种业务状态（生效/归档/已过期），
        /// 以及「即将到期」「待年审」「待续期」以触发首页与看板的提醒示例。
        /// </summary>
        public static bool Seed(AppConfig cfg, out string error)
        {
            // error is set before any work, so callers always get a non-null string, including on
            // success.
            error = "";
            try
            {
                if (HasDemo)
                {
                    // Count is queried a second time here only to put the current number in the
                    // message.
                    error = "库里已有演示数据（" + Count() + " 条），如需重建请先清除。";
                    return false;
                }

                // The list is static, so IDs from an earlier run are dropped here; otherwise the
                // tagging loop would also touch them.
                SeededIds.Clear();
                // Today's date is read once, so every sample is offset from the same base day.
                DateTime today = DateTime.Today;

                // These two subject names also appear in the name list that Clear matches on, so
                // the two must stay in step.
                string subjectParent = "示例科技集团";
                string subjectBranch = "示例科技东区分部";

                /// —— 一套覆盖各种生命周期 + 各种提醒类型的样例 ——
                SeedOne(cfg, "营业执照",
                    "91350100MA2XK9Q23R", subjectParent,
                    "营业执照", "行政部", "张三", "13800000001", "福清市市场监督管理局",
                    today.AddYears(-3), null, true, false, null,
                    "archived", "critical", "行政部保险柜 A-01", 0L,
                    "正本在保险柜，副本在行政部。");

                // Issue is one year minus 8 days ago and expiry is today + 8, so this sample falls
                // inside a near-expiry window.
                SeedOne(cfg, "食品经营许可证",
                    "JY13501810012345", subjectBranch,
                    "食品经营许可证", "行政部", "李四", "13800000002", "福清市市场监督管理局",
                    today.AddYears(-1).AddDays(8), today.AddDays(8), false, false, null,
                    "active", "critical", "行政部档案柜 A-03", 0L,
                    "到期前需提交延续申请，附场地与人员健康证。");

                // This sample expires in 30 days and carries a nonzero cost, which gives the
                // ledger a cost figure.
                SeedOne(cfg, "排污许可证",
                    "91350100MA2XK9Q23R001V", subjectParent,
                    "经营许可", "生产部", "赵六", "13800000003", "福州市生态环境局",
                    today.AddYears(-3).AddDays(30), today.AddDays(30), false, false, null,
                    "active", "important", "生产部资料柜 B-02", 280000L,
                    "每年需提交执行报告。");

                // The next annual date is expiry minus 30 days, which is today + 15, so an annual
                // review comes before expiry.
                SeedOne(cfg, "食品生产许可证（SC）",
                    "SC10135018100123", subjectBranch,
                    "食品经营许可证", "生产部", "赵六", "13800000003", "福建省市场监督管理局",
                    today.AddYears(-2).AddDays(45), today.AddDays(45), false, true, today.AddDays(45).AddDays(-30),
                    "active", "critical", "生产部资料柜 B-01", 0L,
                    "换证需提前 6 个月准备现场核查。");

                // The annual date is today + 92 − 60 = today + 32.
                SeedOne(cfg, "ISO 9001 质量管理体系认证",
                    "00121Q31245R0M", subjectParent,
                    "资质证书", "品质管理部", "李四", "13800000002", "方圆标志认证集团",
                    today.AddYears(-2).AddDays(92), today.AddDays(92), false, true, today.AddDays(92).AddDays(-60),
                    "active", "important", "品质管理部档案柜 C-01", 18600L,
                    "年审通过后更新证书编号后缀。");

                // The annual date is today + 150 − 90 = today + 60.
                SeedOne(cfg, "ISO 27001 信息安全管理体系认证",
                    "00122I20456R0S", subjectParent,
                    "资质证书", "研发部", "孙七", "13800000004", "方圆标志认证集团",
                    today.AddYears(-1).AddDays(150), today.AddDays(150), false, true, today.AddDays(150).AddDays(-90),
                    "active", "important", "研发部资料柜 D-02", 32000L,
                    "投标常用资质，务必保持有效。");

                // This sample expires about seven months out, well beyond the nearer reminders.
                SeedOne(cfg, "高新技术企业证书",
                    "GR202435000123", subjectParent,
                    "资质证书", "研发部", "孙七", "13800000004", "福建省科学技术厅",
                    today.AddYears(-1).AddDays(210), today.AddDays(210), false, false, null,
                    "active", "critical", "财务部档案柜 F-01", 0L,
                    "到期前一年启动重新认定，与研发费用归集同步准备。");

                // Expiry is 12 days in the past with status "expired", which gives a lapsed
                // example.
                SeedOne(cfg, "软件企业认定证书",
                    "闽RQ-2021-0312", subjectParent,
                    "资质证书", "行政部", "张三", "13800000001", "福建省软件行业协会",
                    today.AddYears(-2), today.AddDays(-12), false, false, null,
                    "expired", "normal", "行政部档案柜 A-05", 0L,
                    "已过期，正在办理换证。");

                // The annual date is today + 120 − 30 = today + 90.
                SeedOne(cfg, "特种设备使用登记证（空压机）",
                    "TS3435012-2027", subjectBranch,
                    "设备/特种设备证书", "生产部", "赵六", "13800000003", "福清市市场监督管理局",
                    today.AddYears(-2).AddDays(120), today.AddDays(120), false, true, today.AddDays(120).AddDays(-30),
                    "active", "critical", "车间设备台账盒 E-01", 0L,
                    "下次年检前需完成安全阀校验。");

                // The far expiry of 1500 days keeps this sample outside the near-term reminder
                // windows.
                SeedOne(cfg, "商标注册证（示例）",
                    "第 38123456 号", subjectParent,
                    "资质证书", "行政部", "张三", "13800000001", "国家知识产权局",
                    today.AddYears(-4), today.AddDays(1500), false, false, null,
                    "active", "important", "行政部保险柜 A-02", 3000L,
                    "第 9 类、第 42 类各一件。");

                // This sample is perpetual, so SeedOne stores an empty expiry date.
                SeedOne(cfg, "软件著作权登记证书",
                    "2024SR0456789", subjectParent,
                    "资质证书", "研发部", "孙七", "13800000004", "中国版权保护中心",
                    today.AddYears(-2), null, true, false, null,
                    "archived", "normal", "研发部资料柜 D-01", 0L,
                    "著作权长期有效，注意保留源程序存档。");

                // This is the last sample. Any that failed in SeedOne are missing from SeededIds
                // and are not tagged.
                SeedOne(cfg, "安全生产许可证",
                    "（闽）JZ安许证字〔2023〕000123", subjectBranch,
                    "经营许可", "生产部", "赵六", "13800000003", "福建省住房和城乡建设厅",
                    today.AddYears(-2).AddDays(260), today.AddDays(260), false, false, null,
                    "active", "critical", "生产部资料柜 B-03", 0L,
                    "延期需提前 3 个月提交申请。");

                /// 把本批ID打上 demo 标记（绕过通用保存里无法传 source 的限制）。
                for (int i = 0; i < SeededIds.Count; i++)
                {
                    // Empty IDs are skipped, so the update never runs against a blank key.
                    if (string.IsNullOrEmpty(SeededIds[i])) continue;
                    // Tagging runs as a separate update after every save.
                    Db.Execute("UPDATE certificate SET source=@s WHERE id=@id",
                        Db.P("@s", SourceTag),
                        Db.P("@id", SeededIds[i]));
                }

                /// 让首页/看板的「即将到期/待年审/待续期」能立刻扫出这批提醒。
                Db.Execute("DELETE FROM scheduler_state WHERE state_key='LastCheckTime'");
                // If the reminder scan fails, it is only logged. The saved and tagged data stay in
                // place and Seed still returns true.
                try { ReminderEngine.CheckNow(cfg); }
                catch (Exception ex) { LogHelper.Warn("演示数据生成提醒失败: " + ex.Message); }

                // This count is taken after tagging, so it reflects the rows that actually carry
                // the demo source.
                LogHelper.Info("已生成演示数据 " + Count() + " 条");
                return true;
            }
            catch (Exception ex)
            {
                // Any exception thrown before this point leaves the rows already saved in the
                // database; no rollback is done here.
                error = "生成演示数据失败：" + ex.Message;
                LogHelper.Error("生成演示数据失败: " + ex);
                return false;
            }
        }

        /// <summary>生成一条证书并把 ID 记下来（稍后统一打 demo 标记）。</summary>
        private static string SeedOne(
            AppConfig cfg,
            string name, string certNo, string subject,
            string category, string org, string owner, string phone, string authority,
            DateTime issue, DateTime? expire, bool perpetual, bool needAnnual, DateTime? nextAnnual,
            string status, string importance, string keep, long costFen, string remark)
        {
            /// 直接构造证书，走 CertificateService.Save 的原有逻辑。
            Certificate cert = new Certificate();
            // All fields are copied as given, and the dates are formatted below.
            cert.Name = name;
            cert.CertNo = certNo;
            cert.SubjectName = subject;
            cert.CategoryName = category;
            cert.OrgName = org;
            cert.OwnerName = owner;
            cert.Phone = phone;
            cert.IssuingAuthority = authority;
            // Dates are written as invariant yyyy-MM-dd strings, so the stored format does not
            // depend on the machine's culture.
            cert.IssueDate = issue.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // A perpetual sample gets an empty expiry even if a date was passed in. A
            // non-perpetual sample with no expiry also gets an empty string.
            cert.ExpireDate = (!perpetual && expire.HasValue)
                ? expire.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "";
            cert.IsPerpetual = perpetual;
            cert.NeedAnnualReview = needAnnual;
            // A null nextAnnual becomes an empty string rather than a date.
            cert.NextAnnualDate = nextAnnual.HasValue
                ? nextAnnual.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "";
            cert.BizStatus = status;
            cert.Importance = importance;
            cert.KeepLocation = keep;
            // costFen is stored unchanged. Zero is used for samples without a cost.
            cert.CostAmount = costFen;
            // The fixed prefix goes in front of each remark, so sample records can be recognised
            // from the remark alone.
            cert.Remark = RemarkTag + " " + remark;

            string error;
            // On failure the sample is logged and skipped with an empty return, and the remaining
            // samples are still attempted.
            if (!CertificateService.Save(cert, cfg, out error))
            {
                LogHelper.Warn("演示数据插入失败（" + name + "）：" + error);
                return "";
            }
            // cert.Id is read as it stands after Save returns. Only successful saves reach the
            // list.
            SeededIds.Add(cert.Id);
            return cert.Id;
        }

        /// <summary>清除全部演示数据（含下游：附件/提醒计划/节点/待办/字段历史/审批/生命周期事件）。</summary>
        public static bool Clear(AppConfig cfg, out string error)
        {
            // error is set before any work, matching Seed.
            error = "";
            try
            {
                /// 找出所有演示证书 ID。
                List<string> ids = new List<string>();
                // Unlike Count, this query has no is_deleted filter, so soft-deleted sample rows
                // are purged too. The extra columns are kept for the reference cleanup below.
                var dt = Db.Query("SELECT id,subject_id,owner_user_id,org_id,created_at FROM certificate WHERE source=@s", Db.P("@s", SourceTag));
                // IDs are copied out first, so the DataTable stays readable after the certificate
                // rows are deleted.
                for (int i = 0; i < dt.Rows.Count; i++) ids.Add(Convert.ToString(dt.Rows[i][0]));

                foreach (string id in ids)
                {
                    // A failed attachment purge is swallowed, so the database deletes for that
                    // certificate still run.
                    try { AttachmentService.PurgeForCertificate(id); } catch { }
                    Db.Execute("DELETE FROM todo_item WHERE cert_id=@c", Db.P("@c", id));
                    Db.Execute("DELETE FROM reminder_task WHERE cert_id=@c", Db.P("@c", id));
                    Db.Execute("DELETE FROM cert_field_history WHERE cert_id=@c", Db.P("@c", id));
                    // Nodes are deleted through their plan, so this must come before the
                    // reminder_plan delete, while the plans still exist.
                    Db.Execute("DELETE FROM reminder_node WHERE plan_id IN (SELECT id FROM reminder_plan WHERE cert_id=@c)", Db.P("@c", id));
                    Db.Execute("DELETE FROM reminder_plan WHERE cert_id=@c", Db.P("@c", id));
                    // Approval steps are found through lifecycle_event.approval_id, so this must
                    // run before lifecycle_event rows are deleted.
                    Db.Execute("DELETE FROM approval_step WHERE request_id IN (SELECT approval_id FROM lifecycle_event WHERE cert_id=@c)", Db.P("@c", id));
                    Db.Execute("DELETE FROM approval_request WHERE cert_id=@c", Db.P("@c", id));
                    Db.Execute("DELETE FROM lifecycle_event WHERE cert_id=@c", Db.P("@c", id));
                    // The certificate itself goes last, after every row that refers to it.
                    Db.Execute("DELETE FROM certificate WHERE id=@c", Db.P("@c", id));
                }

                /// 同时把演示主体 / 责任人 / 组织 也清掉（演示用的基础字典也要一并退场）。
                // Only records created in the same save as a sample certificate (same created_at)
                // are candidates, and they are kept while any remaining certificate still points
                // at them, so a real record that reuses one of these names is left intact.
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    // created_at is compared as a string, so only an exact match with the
                    // certificate's timestamp qualifies.
                    string at = Convert.ToString(dt.Rows[i]["created_at"]);
                    // The sample certificates are already gone at this point, so NOT IN sees only
                    // the remaining certificates. When several samples share a subject, later
                    // iterations simply match nothing.
                    Db.Execute("DELETE FROM cert_subject WHERE id=@id AND created_at=@at AND name IN ('示例科技集团','示例科技东区分部') AND id NOT IN (SELECT subject_id FROM certificate WHERE subject_id IS NOT NULL)", Db.P("@id", Convert.ToString(dt.Rows[i]["subject_id"])), Db.P("@at", at));
                    // Users follow the same rules, keyed by owner_user_id and a fixed list of
                    // display names.
                    Db.Execute("DELETE FROM sys_user WHERE id=@id AND created_at=@at AND display_name IN ('张三','李四','赵六','孙七') AND id NOT IN (SELECT owner_user_id FROM certificate WHERE owner_user_id IS NOT NULL)", Db.P("@id", Convert.ToString(dt.Rows[i]["owner_user_id"])), Db.P("@at", at));
                    // Org nodes follow the same rules, keyed by org_id and the four sample
                    // department names.
                    Db.Execute("DELETE FROM org_node WHERE id=@id AND created_at=@at AND name IN ('行政部','品质管理部','生产部','研发部') AND id NOT IN (SELECT org_id FROM certificate WHERE org_id IS NOT NULL)", Db.P("@id", Convert.ToString(dt.Rows[i]["org_id"])), Db.P("@at", at));
                }

                // The logged number is how many demo certificates were found, not how many rows
                // were deleted in total.
                LogHelper.Info("已清除演示数据 " + ids.Count + " 条");
                return true;
            }
            catch (Exception ex)
            {
                // An exception stops the loop partway, so the certificates already handled stay
                // deleted.
                error = "清除演示数据失败：" + ex.Message;
                LogHelper.Error("清除演示数据失败: " + ex);
                return false;
            }
        }

        /// <summary>本批生成的证书 ID（生成时填入，打 demo 标签时用）。</summary>
        private static readonly List<string> SeededIds = new List<string>();
    }
}
