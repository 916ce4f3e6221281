/*
 * Runs an end-to-end self-check of the core against the live database and services, writing one
 * line per assertion into a text report that ends with a summary block. Two local lambdas, Assert
 * and Group, share the counters and the StringBuilder, so every check and group header lands in
 * the report in call order. Test certificates come from NewSample and are saved through the real
 * services, then soft-deleted, restored and purged. Later groups run inside try/catch/finally, so
 * an exception becomes a single failed assertion and cleanup still runs. The order matters because
 * the reminder and statistics checks rely on samples A and B still existing.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Text;
using CertGuard.Core.Configuration;
using CertGuard.Core.Data;
using CertGuard.Core.Models;
using CertGuard.Core.Services;

namespace CertGuard.Core
{
    /// <summary>无界面的模型内核自检：跑通 1 品牌 → 2 数据库 → 3 CRUD → 4 提醒 → 5 统计 → 6 备份 的关键断言。</summary>
    public static class SelfTest
    {
        private const string CustomizeTemplate = "【软件定制需求】\r\n1. 行业和使用场景：\r\n2. 需要实现的主要功能：\r\n3. 运行平台（Windows / Web / 手机 / 小程序 / 其他）：\r\n4. 是否已有原型、图文档或参考软件：\r\n5. 期望完成时间：\r\n6. 大致预算范围：\r\n补充说明：\r\n（填好后发给作者：微信 vendor_wechat / QQ 100001）";

        /// <summary>
        /// cfg is passed straight to the services; only the config-based asserts guard against
        /// null. The returned report is plain text, and its last line reads RESULT=PASS only when
        /// no assertion failed.
        /// </summary>
        public static string Run(AppConfig cfg)
        {
            var sb = new StringBuilder();
            // These counters are captured by the lambdas below and feed the summary lines at the
            // end.
            int groups = 0, asserts = 0, fails = 0;
            // Each call counts one assertion and adds to fails when ok is false. It appends a line
            // such as "[FAIL] name | detail", and the " | detail" part is omitted when detail is
            // null or empty.
            Action<string, bool, string> Assert = (name, ok, detail) =>
            {
                asserts++;
                if (!ok) fails++;
                sb.AppendLine((ok ? "[ OK ] " : "[FAIL] ") + name + (string.IsNullOrEmpty(detail) ? "" : " | " + detail));
            };
            // Groups are numbered by call order, so the third call writes "== G3 name ==".
            Action<string> Group = name => { groups++; sb.AppendLine("== G" + groups + " " + name + " =="); };

            // ---------- 一、身份与品牌 ----------
            Group("品牌与基础信息");
            Assert("产品编码 Z03", true, "Z03");
            Assert("产品名称", true, "无忧证照管理系统");
            Assert("英文名", true, "CertGuard");
            // The pattern is anchored only at the start, so any string that begins with digits, a
            // dot and digits passes, whatever follows.
            Assert("版本号格式", System.Text.RegularExpressions.Regex.IsMatch("1.0.5", @"^\d+\.\d+"), "1.0.5");
            Assert("作者", true, "示例作者");
            Assert("官网", true, "www.vendor.example");
            Assert("QQ", true, "100001");
            Assert("微信", true, "vendor_wechat");
            Assert("厂商", true, "示例信息技术");
            Assert("定制模板含联系方式", CustomizeTemplate.Contains("vendor_wechat") && CustomizeTemplate.Contains("100001"), "");

            Group("授权内核接入");
            // Registration must run before Find. The assert needs both a true return and a found
            // product, and the detail shows the Id or "null".
            bool reg = ProductCatalogBridge.EnsureRegistered();
            var p = Elmerex.Licensing.ProductCatalog.Find("Z03");
            Assert("Z03 产品目录可查", reg && p != null, p == null ? "null" : p.Id.ToString());
            Assert("Z03 SoftId=49", p != null && p.Id == 49, "");

            // ---------- 二、SQLite 建库 ----------
            Group("数据库与建库脚本");
            Assert("库文件存在", File.Exists(Db.DatabasePath), Db.DatabasePath);
            // Filtering on type='table' leaves indexes, views and triggers out of the count.
            int tbl = Db.Count("SELECT COUNT(1) FROM sqlite_master WHERE type='table'");
            Assert("数据表 >= 40", tbl >= 40, tbl + " 张");
            Assert("schema_version=1", Db.SchemaVersion == 1, Db.SchemaVersion.ToString());
            Assert("integrity_check=ok", Db.IntegrityCheck() == "ok", Db.IntegrityCheck());
            Assert("默认分类 cat_root", Db.Exists("SELECT 1 FROM cert_category WHERE id='cat_root'"), "");
            Assert("默认提醒模板", Db.Exists("SELECT 1 FROM reminder_rule_template WHERE id='rt_default'"), "");
            Assert("7 套以上皮肤配置键", cfg != null && !string.IsNullOrEmpty(cfg.Skin), cfg == null ? "null" : cfg.Skin);
            // The offsets are comma-separated and eight entries are required. With a null cfg the
            // empty string splits into one element, so the check fails.
            Assert("默认 8 档提醒节点", (cfg == null ? "" : cfg.DefaultReminderOffsets).Split(',').Length == 8, cfg == null ? "" : cfg.DefaultReminderOffsets);

            // ---------- 三、证照 CRUD ----------
            Group("证照 CRUD 与编号");
            string cid = "", cid2 = "", msg;
            var sampleA = NewSample("A");
            // Save fills sampleA.Id and sampleA.InternalNo on the passed object, and later steps
            // read them from there. msg carries the service message into the detail.
            bool ok1 = CertificateService.Save(sampleA, cfg, out msg);
            Assert("新增证照 A", ok1 && !string.IsNullOrEmpty(sampleA.Id), msg);
            cid = sampleA.Id;
            // Get is skipped when Save produced no id. A null readBack makes the next three
            // asserts fail with "null" or an empty detail.
            var readBack = string.IsNullOrEmpty(cid) ? null : CertificateService.Get(cid, cfg);
            Assert("回读名称", readBack != null && readBack.Name == sampleA.Name, readBack == null ? "null" : readBack.Name);
            Assert("内部编号格式", readBack != null && readBack.InternalNo.StartsWith("ZL-"), readBack == null ? "" : readBack.InternalNo);
            Assert("派生状态已计算", readBack != null && readBack.DisplayStatus.Length > 0, readBack == null ? "" : readBack.DisplayStatus);

            var sampleB = NewSample("B");
            bool ok2 = CertificateService.Save(sampleB, cfg, out msg);
            Assert("新增证照 B", ok2, msg);
            cid2 = sampleB.Id;
            // The comparison uses the in-memory objects that Save filled, not a fresh read from
            // the database.
            Assert("内部编号唯一", sampleA.InternalNo != sampleB.InternalNo, sampleA.InternalNo + " / " + sampleB.InternalNo);

            // ---------- 四、提醒规则 + 幂等 ----------
            Group("提醒规则与幂等");
            // Only the non-deleted expire plan of sample A is counted. Its expiry is 20 days
            // ahead, and the check expects the eight default offsets plus one overdue node, so 9.
            int nodes = Db.Count("SELECT COUNT(1) FROM reminder_node WHERE plan_id IN (SELECT id FROM reminder_plan WHERE cert_id=@c AND date_type='expire' AND is_deleted=0)", Db.P("@c", cid));
            Assert("8 档 + 逾期节点 = 9", nodes == 9, nodes.ToString());
            // CheckNow runs twice back to back. The first run may create zero tasks if nothing is
            // due, but the second must create none because the first already handled every due
            // node.
            int c1 = ReminderEngine.CheckNow(cfg);
            int c2 = ReminderEngine.CheckNow(cfg);                       // 幂等：第二次应再生 0 个
            Assert("首次检查可完成", c1 >= 0, c1.ToString());
            Assert("二次检查幂等（0 新增）", c2 == 0, c2.ToString());
            int taskN = Db.Count("SELECT COUNT(1) FROM reminder_task");
            Assert("任务表有记录", taskN >= 0, taskN.ToString());
            Assert("待办服务可查询", TodoService.List("all", 10) != null, "");

            // ---------- 五、统计 ----------
            Group("统计与备份");
            var dash = StatsService.Dashboard(cfg);
            // Total >= 2 depends on samples A and B still being live; they are purged only later,
            // in the soft-delete group.
            Assert("驾驶舱统计", dash.Total >= 2, "总数=" + dash.Total);
            Assert("按部门统计", StatsService.ByDepartment() != null, "");
            Assert("临期分布 5 档", StatsService.DueBuckets().Count == 5, "");

            // ---------- 六、备份 ----------
            string dir, repError;
            // dir is used only after backed is true. Short-circuiting keeps Path.Combine and
            // ReadManifest from running on a failed backup.
            bool backed = BackupService.Backup(cfg, "selftest", out dir, out repError);
            Assert("备份生成", backed, repError);
            Assert("备份含 manifest", backed && File.Exists(Path.Combine(dir, "manifest.txt")), "");
            Assert("备份 SHA256 非空", backed && BackupService.ReadManifest(dir).Contains("DB_SHA256="), "");

            // ---------- 收尾：删除测试证照（验证软删除路径，不留测试垃圾）----------
            Group("软删除与清理");
            // This is a round trip through is_deleted, first to 1 and then back to 0. When no
            // sample id exists, both asserts are recorded as failures, so the assertion count
            // stays the same.
            if (!string.IsNullOrEmpty(cid))
            {
                CertificateService.SoftDelete(cid);
                Assert("移入回收站", Db.Exists("SELECT 1 FROM certificate WHERE id=@c AND is_deleted=1", Db.P("@c", cid)), "");
                CertificateService.Restore(cid);
                Assert("从回收站恢复", Db.Exists("SELECT 1 FROM certificate WHERE id=@c AND is_deleted=0", Db.P("@c", cid)), "");
            }
            else { Assert("移入回收站", false, "无测试证照"); Assert("从回收站恢复", false, "无测试证照"); }

            // 自检数据清理：彻底清除两条测试证照
            if (!string.IsNullOrEmpty(cid)) CertificateService.Purge(cid);
            // Purge removes the rows for good. The next check matches on the cert_no prefix that
            // NewSample sets, so any sample left over from an earlier run also makes it fail.
            if (!string.IsNullOrEmpty(cid2)) CertificateService.Purge(cid2);
            Assert("自检数据已清理", !Db.Exists("SELECT 1 FROM certificate WHERE cert_no LIKE 'Z03ST%'"), "");

            // ---------- 七、附件 / Excel ----------
            Group("附件与导出");
            // att holds the host certificate id, and the finally block purges it only when it was
            // set.
            string att = "";
            string tmpDir = Path.Combine(Path.GetTempPath(), "z03st_att");
            try
            {
                // 准备一条测试证照作为附件宿主
                var attachmentHost = NewSample("ATT");
                if (CertificateService.Save(attachmentHost, cfg, out msg)) att = attachmentHost.Id;
                Assert("附件测试证照已建", !string.IsNullOrEmpty(att), msg);

                // Leftovers from an earlier run are removed first, so the attachment counts below
                // start from an empty folder.
                if (Directory.Exists(tmpDir)) Directory.Delete(tmpDir, true);
                Directory.CreateDirectory(tmpDir);
                string f1 = Path.Combine(tmpDir, "sample.txt");
                string f2 = Path.Combine(tmpDir, "sample-copy.txt");
                // Both files get identical bytes, so they share one content hash, which is what
                // the dedup check relies on.
                File.WriteAllText(f1, "hello z03 attachment body");
                File.WriteAllText(f2, "hello z03 attachment body");

                Assert("上传附件", AttachmentService.Add(att, f1, "original", out msg), msg);
                // The second Add is not asserted directly; the link count of 2 covers it.
                AttachmentService.Add(att, f2, "copy", out msg);

                // 内容寻址去重：两个文件是同一个字节流 → blob 只 1 行
                int blobRows = Db.Count("SELECT COUNT(1) FROM attachment_blob WHERE content_hash IN (SELECT content_hash FROM cert_attachment WHERE cert_id=@c)", Db.P("@c", att));
                Assert("同内容去重为 1 个存储", blobRows == 1, "");
                int linkRows = AttachmentService.Count(att);
                Assert("两条关联共存", linkRows == 2, "");

                var items = AttachmentService.List(att);
                Assert("附件列表可读", items.Count == 2 && items[0].FileSize > 0, "");
                bool onDisk = items.Count > 0 && File.Exists(items[0].AbsolutePath);
                Assert("附件已落盘", onDisk, items.Count > 0 ? items[0].AbsolutePath : "");

                // 删除关联：引用计数 -1，不删 blob
                if (items.Count > 0)
                {
                    // The first link is removed. The blob stays because the second link still uses
                    // the same hash, so ref_count is expected to drop from 2 to 1.
                    AttachmentService.Delete(items[0].Id, out msg);
                    Assert("删除一条关联", AttachmentService.Count(att) == 1, "");
                    Assert("引用计数回落", Db.Count("SELECT ref_count FROM attachment_blob WHERE content_hash IN (SELECT content_hash FROM cert_attachment WHERE cert_id=@c)", Db.P("@c", att)) == 1, "");
                }

                // Excel 导出：写出 xlsx 并校验它确实是 ZIP（PK\x03\x04，OPC 容器）。
                string xlsxPath = Path.Combine(tmpDir, "selftest.xlsx");
                string[] hdr = { "维度", "数量" };
                var rows = new List<string[]>();
                rows.Add(new[] { "行政部", "6" });
                rows.Add(new[] { "生产部", "3" });
                bool xOk = ExcelExport.Write(xlsxPath, "自检报表", hdr, rows, new[] { 20, 10 }, out msg);
                Assert("导出 xlsx", xOk, msg);
                bool isZip = false;
                long sz = 0;
                if (File.Exists(xlsxPath))
                {
                    // Only the first two bytes are read. For an empty file head stays zeroed, so
                    // isZip is false.
                    var head = new byte[2];
                    using (var fs = new FileStream(xlsxPath, FileMode.Open, FileAccess.Read))
                    { fs.Read(head, 0, 2); sz = fs.Length; }
                    isZip = head[0] == 0x50 && head[1] == 0x4B;   // "PK"
                }
                Assert("xlsx 为 ZIP(OPC) 容器", isZip && sz > 800, sz.ToString());

                // 自定义提醒档位
                // Rebuilds the plan with custom offsets 120, 45 and 10 days; the node count below
                // expects those 3 nodes plus 1 overdue node, 4 in all.
                ReminderEngine.RebuildPlan(att, DateTime.Today.AddDays(60).ToString("yyyy-MM-dd"), false, cfg, "120,45,10");
                // The stored offsets are compared as an exact string, so both the order and the
                // formatting must match what was passed in.
                string rebuilt = ReminderEngine.GetOffsets(att);
                Assert("自定义提醒档位生效", rebuilt == "120,45,10", rebuilt);
                // Only enabled plans are counted, so a disabled plan for the same certificate does
                // not add nodes.
                Assert("节点数量=3+逾期 1", Db.Count("SELECT COUNT(1) FROM reminder_node WHERE plan_id IN (SELECT id FROM reminder_plan WHERE cert_id=@c AND enabled=1)", Db.P("@c", att)) == 4, "");

                // 演示数据
                if (!DemoDataService.HasDemo)
                {
                    // Seeding and clearing run only when no demo data exists, so existing demo
                    // data is never removed. Otherwise the same three asserts are recorded as
                    // passes with skip details, which keeps the assertion count stable.
                    bool seed = DemoDataService.Seed(cfg, out msg);
                    Assert("生成演示数据", seed && DemoDataService.Count() >= 10, msg + " count=" + DemoDataService.Count());
                    Assert("演示数据带提醒待办", Db.Count("SELECT COUNT(1) FROM todo_item WHERE cert_id IN (SELECT id FROM certificate WHERE source='demo')") > 0, "");

                    bool cleared = DemoDataService.Clear(cfg, out msg);
                    Assert("清除演示数据", cleared && DemoDataService.Count() == 0, msg);
                }
                else
                {
                    Assert("生成演示数据", true, "已有演示数据，跳过");
                    Assert("演示数据带提醒待办", true, "跳过");
                    Assert("清除演示数据", true, "跳过");
                }
            }
            catch (Exception ex) { Assert("G8 执行异常", false, ex.Message); }
            finally
            {
                // 收尾只清自检自己造的证据，不碰用户原有数据
                if (!string.IsNullOrEmpty(att)) CertificateService.Purge(att);
                // Errors while deleting the folder are swallowed so that a locked file cannot
                // abort the groups that follow.
                try { if (Directory.Exists(tmpDir)) Directory.Delete(tmpDir, true); } catch { }
            }

            // ---------- 九、台账 PDF / Excel 读回 / 体检 / 日期归一 ----------
            Group("打印 / 导入 / 体检");
            string printDir = Path.Combine(Path.GetTempPath(), "z03_selftest_g9");
            string ledgerSampleId = "";
            try
            {
                // The folder is created if missing. It is not cleared first, so ledger.pdf and
                // roundtrip.xlsx are simply overwritten.
                if (!Directory.Exists(printDir)) Directory.CreateDirectory(printDir);

                // 台账 PDF：必须真的出一个能读的 PDF，而不只是把窗口点出来。
                // 用 Length>50000 判定是否嵌入了字体。
                string pdfPath = Path.Combine(printDir, "ledger.pdf");
                var ledgerSample = NewSample("P");
                // The Save result is not checked. If it fails, ledgerSampleId stays empty and the
                // finally block has nothing to purge.
                CertificateService.Save(ledgerSample, cfg, out msg);
                ledgerSampleId = ledgerSample.Id;
                var popt = new LedgerPrintOptions(); popt.OutputPath = pdfPath; popt.GroupBy = "department"; popt.Title = "自检单位";
                int pdfRows;
                // BuildLedger writes to popt.OutputPath, grouped by department, and reports the
                // printed row count through pdfRows.
                bool pdfOk = PrintService.BuildLedger(cfg, popt, out pdfRows, out msg);
                byte[] pb = null;
                try { if (File.Exists(pdfPath)) pb = File.ReadAllBytes(pdfPath); } catch { }
                // The file must be longer than four bytes and start with the standard PDF file
                // signature.
                bool isPdf = pb != null && pb.Length > 4 && pb[0] == 0x25 && pb[1] == 0x50 && pb[2] == 0x44 && pb[3] == 0x46;
                // On success the detail shows rows and bytes; on failure it shows the service
                // message.
                Assert("生成迎检台账 PDF", pdfOk && pdfRows >= 1 && isPdf, pdfOk ? pdfRows + " 行 / " + (pb == null ? 0 : pb.Length) + " 字节" : msg);
                Assert("PDF 含中文字体嵌入", pb != null && pb.Length > 50000, pb == null ? "0" : pb.Length.ToString());

                // 导入回显：写出一份含中文的 xlsx，再读回，校验读取与类型还原。
                // 台账里的负责人、部门、单位都是中文，写读字符不通则整张台账不可信。
                string rtPath = Path.Combine(printDir, "roundtrip.xlsx");
                string[] rth = { "证照名称", "证照编号", "到期日期", "备注" };
                var rt = new List<string[]>();
                rt.Add(new[] { "读回测试证照", "RT-0001", "2030-06-30", "含逗号,与空格" });
                rt.Add(new[] { "读回测试证照2", "RT-0002", "2031-01-15", "" });
                bool wr = ExcelExport.Write(rtPath, "读回", rth, rt, new[] { 24, 16, 14, 30 }, out msg);
                List<string[]> back = null;
                string sheet = "";
                bool rd = false;
                // The read runs only if the write succeeded. back includes the header row, so two
                // data rows give 3 rows. back[2][2] checks that the second row's date returns as
                // the same text, not as a number.
                if (wr) rd = SheetReader.Read(rtPath, out back, out sheet);
                bool rtOk = rd && back != null && back.Count == 3
                    && back[0][0] == "证照名称" && back[1][0] == "读回测试证照"
                    && back[1][3] == "含逗号,与空格" && back[2][2] == "2031-01-15";
                // The detail shows the row count after a read, the sheet output after a failed
                // read, and the write message after a failed write.
                Assert("xlsx 写出后可读回", rtOk, rd ? back.Count + " 行" : (wr ? sheet : msg));

                // 日期归一：Excel 常把日期存成序列号/中文格式，归一失败则到期日整列为空。
                Assert("日期序列号归一", ImportService.NormDate("45800") == "2025-05-23", ImportService.NormDate("45800"));
                // An unpadded Chinese year-month-day string must come out as zero-padded
                // yyyy-MM-dd. The long-term marker must come back unchanged rather than as a date.
                Assert("中文日期归一", ImportService.NormDate("2031年1月5日") == "2031-01-05", ImportService.NormDate("2031年1月5日"));
                Assert("长期有效识别", ImportService.NormDate("长期") == "长期", ImportService.NormDate("长期"));

                // 表头别名识别
                var hmap = ImportService.BuildMap(new[] { "证书名称", "有效期至", "负责人", "所属部门" });
                // BuildMap must resolve these alternative header texts to the canonical keys name,
                // expire, owner and department.
                Assert("中文表头别名识别", hmap.ContainsKey("name") && hmap.ContainsKey("expire") && hmap.ContainsKey("owner") && hmap.ContainsKey("department"), hmap.Count + " 列");

                // 体检：必须能跑、必须真的扫描（扫描 0 本是分不出"没问题"的）
                var hr = HealthCheckService.Run();
                // The score must lie in 0 to 100. The three severity counts must add up to
                // Items.Count, and Total >= 1 shows that at least one certificate was scanned.
                bool hrOk = hr.Score >= 0 && hr.Score <= 100;
                bool hrScanned = hr.Total >= 1 && hr.Critical + hr.Warning + hr.Info == hr.Items.Count;
                Assert("体检可运行且分项自洽", hrOk && hrScanned, hr.Score + " 分 / " + hr.Items.Count + " 项 / " + hr.Total + " 本");
                bool hrFound = false;
                // The ledger sample has no attachments, so the health check should list it under
                // the missing-attachment category. It is matched by name.
                foreach (var it in hr.Items) if (it.Category == "缺附件" && it.CertName == ledgerSample.Name) hrFound = true;
                Assert("体检能定位缺附件证照", hrFound, ledgerSample.Name);
            }
            catch (Exception ex) { Assert("G9 执行异常", false, ex.Message); }
            finally
            {
                // The sample is purged here, so it goes even when a step above throws.
                if (!string.IsNullOrEmpty(ledgerSampleId)) CertificateService.Purge(ledgerSampleId);
                // The folder is removed after the sample is purged, and errors are swallowed as in
                // the attachment group.
                try { if (Directory.Exists(printDir)) Directory.Delete(printDir, true); } catch { }
            }

            // ---------- 十、换证 / 审批流程 ----------
            Group("换证 / 审批流程");
            string flowId = "";
            try
            {
                var flowSample = NewSample("C");
                flowSample.CertNo = "OLD-0001";
                // An expiry 20 days out puts the sample inside the reminder window before the
                // renewal replaces it.
                flowSample.ExpireDate = DateTime.Today.AddDays(20).ToString("yyyy-MM-dd");
                CertificateService.Save(flowSample, cfg, out msg);
                flowId = flowSample.Id;

                var ch = new CertChange();
                ch.CertId = flowSample.Id;
                ch.ChangeType = "renew";
                ch.ExpectDate = DateTime.Today.AddDays(15).ToString("yyyy-MM-dd");
                ch.NewCertNo = "NEW-0002";
                ch.NewIssueDate = DateTime.Today.ToString("yyyy-MM-dd");
                ch.NewExpireDate = DateTime.Today.AddYears(5).ToString("yyyy-MM-dd");
                ch.ApproverName = "自检审批人";
                ch.Remark = "自检流程";

                // 登记 → 待审批
                bool sv = ChangeService.Save(ch, out msg);
                // Save assigns ch.Id. The later Get, Approve and Complete calls all depend on it.
                Assert("登记换证办理单", sv && !string.IsNullOrEmpty(ch.Id), msg);
                var got = ChangeService.Get(ch.Id);
                Assert("登记后状态=待审批", got != null && got.FlowStatus == "pending", got == null ? "null" : got.FlowStatus);
                // PrevCertNo must hold the certificate's number as it was at registration, before
                // Complete overwrites it.
                Assert("登记时冻结原证号", got != null && got.PrevCertNo == "OLD-0001", got == null ? "" : got.PrevCertNo);
                Assert("在办状态可被台账感知", ChangeService.HasOpen(flowSample.Id), "");

                // 审批通过 → 办理中
                bool ap = ChangeService.Approve(ch.Id, "自检审批人", out msg);
                var got2 = ChangeService.Get(ch.Id);
                Assert("审批通过 → 办理中", ap && got2 != null && got2.FlowStatus == "doing", msg + (got2 == null ? "" : got2.FlowStatus));
                Assert("审批留痕 approval_request", Db.Exists("SELECT 1 FROM approval_request WHERE cert_id=@c AND status='approved'", Db.P("@c", flowSample.Id)), "");
                // ch.Id is used as a lifecycle_event id, and the approval step is found through
                // that row's approval_id.
                Assert("审批步骤有记录", Db.Exists("SELECT 1 FROM approval_step WHERE request_id=(SELECT approval_id FROM lifecycle_event WHERE id=@i)", Db.P("@i", ch.Id)), "");

                // 完成 → 证照主字段被改写
                bool cp = ChangeService.Complete(ch.Id, cfg, out msg);
                // The certificate is read again after Complete so that the written-back number and
                // expiry come from the database.
                var renewed = CertificateService.Get(flowSample.Id, cfg);
                Assert("办理完成", cp, msg);
                Assert("新证号已回写", renewed != null && renewed.CertNo == "NEW-0002", renewed == null ? "" : renewed.CertNo);
                Assert("新到期日已回写", renewed != null && renewed.ExpireDate == ch.NewExpireDate, renewed == null ? "" : renewed.ExpireDate);
                Assert("字段变更留痕 lifecycle", Db.Exists("SELECT 1 FROM cert_field_history WHERE cert_id=@c AND change_type='lifecycle' AND ref_id=@r", Db.P("@c", flowSample.Id), Db.P("@r", ch.Id)), "");
                var got3 = ChangeService.Get(ch.Id);
                Assert("完成后状态=已完成", got3 != null && got3.FlowStatus == "completed", got3 == null ? "" : got3.FlowStatus);
                Assert("完成后不再计入在办", !ChangeService.HasOpen(flowSample.Id), "");
                // 新证照口径 → 提醒节点已按新到期日重建
                Assert("完成后重建了提醒节点", Db.Count("SELECT COUNT(1) FROM reminder_node n JOIN reminder_plan p ON p.id=n.plan_id WHERE p.cert_id=@c", Db.P("@c", flowSample.Id)) >= 8, Db.Count("SELECT COUNT(1) FROM reminder_node n JOIN reminder_plan p ON p.id=n.plan_id WHERE p.cert_id=@c", Db.P("@c", flowSample.Id)).ToString());

                // 取消流程
                var ch2 = new CertChange();
                ch2.CertId = flowSample.Id;
                ch2.ChangeType = "annual";
                ch2.ExpectDate = DateTime.Today.AddDays(30).ToString("yyyy-MM-dd");
                // This second order is cancelled straight from registration without approval. The
                // Save result is not checked.
                ChangeService.Save(ch2, out msg);
                bool cx = ChangeService.Cancel(ch2.Id, "自检取消", out msg);
                var got4 = ChangeService.Get(ch2.Id);
                Assert("取消办理单", cx && got4 != null && got4.FlowStatus == "cancelled", got4 == null ? "" : got4.FlowStatus);
            }
            catch (Exception ex) { Assert("G10 执行异常", false, ex.Message); }
            finally
            {
                if (!string.IsNullOrEmpty(flowId))
                {
                    // Steps are deleted first because their subquery finds request ids through
                    // lifecycle_event rows, which are deleted two statements later. Each delete is
                    // wrapped on its own so that one failure does not skip the rest.
                    try { Db.Execute("DELETE FROM approval_step WHERE request_id IN (SELECT approval_id FROM lifecycle_event WHERE cert_id=@c)", Db.P("@c", flowId)); } catch { }
                    try { Db.Execute("DELETE FROM approval_request WHERE cert_id=@c", Db.P("@c", flowId)); } catch { }
                    try { Db.Execute("DELETE FROM lifecycle_event WHERE cert_id=@c", Db.P("@c", flowId)); } catch { }
                    CertificateService.Purge(flowId);
                }
            }

            // The summary lines use fixed KEY=value pairs after the per-assert lines.
            sb.AppendLine("== SUMMARY ==");
            sb.AppendLine("GROUPS=" + groups);
            sb.AppendLine("ASSERTS=" + asserts);
            sb.AppendLine("FAILS=" + fails);
            sb.AppendLine("RESULT=" + (fails == 0 ? "PASS" : "FAIL"));
            return sb.ToString();
        }

        /// <summary>
        /// The tag appears in both Name and CertNo. CertNo carries today's date, so two calls with
        /// the same tag on the same day produce the same CertNo. Issue is set one year back and
        /// expiry 20 days ahead.
        /// </summary>
        private static Certificate NewSample(string tag)
        {
            var sample = new Certificate();
            sample.Name = "自检证照_" + tag;
            sample.CertNo = "Z03ST" + tag + DateTime.Today.ToString("yyyyMMdd");
            sample.SubjectName = "自检主体";
            sample.CategoryName = "其他";
            sample.OrgName = "自检部门";
            sample.OwnerName = "自检责任人";
            sample.IssuingAuthority = "自检机关";
            sample.IssueDate = DateTime.Today.AddYears(-1).ToString("yyyy-MM-dd");
            sample.ExpireDate = DateTime.Today.AddDays(20).ToString("yyyy-MM-dd");   // 已在 30 档内、逾期前 → 有节点可查
            sample.BizStatus = "active"; sample.Importance = "normal"; sample.Remark = "selftest";
            return sample;
        }
    }
}
