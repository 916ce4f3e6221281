/*
 * Tests the core services with no user interface: the self-test, ledger export and re-import, CSV
 * import, the health check and PDF ledger printing. Each test creates its own certificates in the
 * shared temporary database and purges them at the end. Files are written to unique temporary
 * paths so tests do not collide. PDF text is read back with the external pdftotext tool, so that
 * test needs poppler installed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CertGuard.Core;
using CertGuard.Core.Data;
using CertGuard.Core.Models;
using CertGuard.Core.Services;
using Xunit;

namespace CertGuard.Tests
{
    public class ServicesTests
    {
        public ServicesTests() { TestEnv.Init(); }

        /// <summary>
        /// A GUID prefix gives every call a new file path, while the name argument keeps the
        /// extension the importer or writer uses to choose a format.
        /// </summary>
        private static string Tmp(string name) { return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + name); }

        [Fact]
        public void SelfTestPassesOnFreshDatabase()
        {
            string report = SelfTest.Run(TestEnv.Cfg);
            // The report must have no failing line and must end with the overall pass marker.
            Assert.DoesNotContain("[FAIL]", report);
            Assert.Contains("RESULT=PASS", report);
        }

        [Fact]
        public void ExportedLedgerImportsAgainAndBadRowsAreCounted()
        {
            var src = CoreTests.NewCert("导入往返证照", 200);
            var dt = CertificateService.ExportTable(TestEnv.Cfg, "导入往返证照", "all");
            string[] heads = dt.Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName).ToArray();
            var rows = dt.Rows.Cast<System.Data.DataRow>().Select(x => x.ItemArray.Select(Convert.ToString).ToArray()).ToList();
            var bad = (string[])rows[0].Clone();
            // The bad row keeps every other value from the good row, but its expiry field holds
            // text that cannot be read as a date.
            bad[1] = "导入坏行"; bad[10] = "明年某天";
            rows.Add(bad);
            string xlsx = Tmp(".xlsx"), err;
            Assert.True(ExcelExport.Write(xlsx, "证照台账", heads, rows, null, out err), err);
            // The source certificate is purged before the import, so a single matching certificate
            // afterwards can only have come from the file.
            CertificateService.Purge(src.Id);

            ImportResult r;
            Assert.True(ImportService.Import(xlsx, TestEnv.Cfg, out r, out err), err);
            Assert.Equal(1, r.Ok);
            Assert.Equal(1, r.Fail);
            // Rows are counted from the header: header is row 1, the good row is row 2, so the bad
            // row is reported as 第 3 行.
            Assert.Contains("第 3 行", r.Summary());
            // The import makes a backup first, and that backup's manifest records a SHA-256 digest
            // of the database.
            Assert.Contains("DB_SHA256=", BackupService.ReadManifest(r.BackupDir));
            var back = CertificateService.List(TestEnv.Cfg, "导入往返证照", "all", 0).Single();
            Assert.Equal(src.CertNo, back.CertNo);
            Assert.Equal(src.ExpireDate, back.ExpireDate);
            Assert.Equal("测试部", back.OrgName);
            CertificateService.Purge(back.Id);
        }

        [Fact]
        public void CsvImportReadsQuotedFieldsAndAliases()
        {
            string csv = Tmp(".csv"), err;
            // The file is written with a UTF-8 byte order mark. The first field holds a comma
            // inside quotes, and the remark escapes quotes by doubling them. The header uses
            // alternative column names that the importer must map to its own fields.
            File.WriteAllText(csv, "证书名称,证照编号,有效期至,负责人,所属部门,备注\r\n\"CSV,证照\",C-1,2031年1月5日,赵四,品管部,\"含\"\"引号\"\"\"\r\n", new UTF8Encoding(true));
            ImportResult r;
            Assert.True(ImportService.Import(csv, TestEnv.Cfg, out r, out err), err);
            Assert.Equal(1, r.Ok);
            var c = CertificateService.List(TestEnv.Cfg, "CSV,证照", "all", 0).Single();
            // A date written as 2031年1月5日 is stored as the ISO date 2031-01-05.
            Assert.Equal("2031-01-05", c.ExpireDate);
            Assert.Equal("赵四", c.OwnerName);
            Assert.Equal("含\"引号\"", c.Remark);
            CertificateService.Purge(c.Id);
        }

        [Fact]
        public void HealthCheckFindsEachCriticalCategory()
        {
            var dup1 = CoreTests.NewCert("体检重复", 100);
            var dup2 = CoreTests.NewCert("体检重复二", 100);
            // Giving the second certificate the first one's number creates the duplicate that the
            // check reports.
            dup2.CertNo = dup1.CertNo;
            string err;
            Assert.True(CertificateService.Save(dup2, TestEnv.Cfg, out err));
            var overdue = CoreTests.NewCert("体检逾期", -5);
            // Clearing expire_date directly in SQL creates a missing-expiry record that the
            // service save path would not produce.
            Db.Execute("UPDATE certificate SET expire_date=NULL WHERE id=@i", Db.P("@i", dup2.Id));

            var rep = HealthCheckService.Run();
            Func<string, string, bool> has = (cat, id) => rep.Items.Any(i => i.Category == cat && i.CertId == id && i.Severity == HealthSeverity.Critical);
            Assert.True(has("重复录入", dup1.Id));
            Assert.True(has("缺到期日", dup2.Id));
            Assert.True(has("逾期未处理", overdue.Id));
            // Every item falls into exactly one of the three severity counts.
            Assert.Equal(rep.Items.Count, rep.Critical + rep.Warning + rep.Info);
            // With critical items present, the score must drop below 100.
            Assert.InRange(rep.Score, 0, 99);

            var order = new CertChange { CertId = overdue.Id, ChangeType = "renew" };
            Assert.True(ChangeService.Save(order, out err), err);
            // Once a renewal order exists for the overdue certificate, the check no longer lists
            // it as unhandled.
            Assert.DoesNotContain(HealthCheckService.Run().Items, i => i.Category == "逾期未处理" && i.CertId == overdue.Id);
            foreach (var c in new[] { dup1, dup2, overdue }) CertificateService.Purge(c.Id);
        }

        [Fact]
        public void LedgerPdfEmbedsChineseText()
        {
            var c = CoreTests.NewCert("迎检台账打印证照", 60);
            string pdf = Tmp(".pdf"), err;
            int rows;
            var cfg = new CertGuard.Core.Configuration.AppConfig { OrgDisplayName = "星海商贸", PrintPurpose = "年度审核" };
            Assert.True(PrintService.BuildLedger(cfg, new LedgerPrintOptions { OutputPath = pdf, GroupBy = "category" }, out rows, out err), err);
            Assert.True(rows >= 1);
            byte[] bytes = File.ReadAllBytes(pdf);
            Assert.Equal("%PDF", Encoding.ASCII.GetString(bytes, 0, 4));
            // /FontFile2 is the PDF key for an embedded TrueType font, which shows the Chinese
            // glyphs are carried inside the file.
            Assert.Contains("/FontFile2", Encoding.ASCII.GetString(bytes));
            string text = PdfText(pdf);
            Assert.Contains("迎检台账打印证照", text);
            Assert.Contains("星海商贸", text);
            Assert.Contains("年度审核", text);
            Assert.Contains(c.CertNo, text);
            Assert.Contains(c.ExpireDate, text);
            CertificateService.Purge(c.Id);
        }

        /// <summary>Text of a PDF through poppler's pdftotext, which decodes the embedded font's ToUnicode map.</summary>
        internal static string PdfText(string pdf)
        {
            // The "-" argument makes pdftotext write the text to standard output, which is read
            // back as UTF-8.
            var psi = new System.Diagnostics.ProcessStartInfo("pdftotext", "\"" + pdf + "\" -") { RedirectStandardOutput = true, UseShellExecute = false, StandardOutputEncoding = Encoding.UTF8 };
            // The output is read to the end before WaitForExit, so a full pipe buffer cannot block
            // the child process while the test waits on it.
            using (var p = System.Diagnostics.Process.Start(psi)) { string s = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return s; }
        }
    }
}
