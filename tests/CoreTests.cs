/*
 * Tests the core services against the test database: saving and listing certificates, validation,
 * the recycle bin, reminders, shared attachment storage, backups, renewal orders, demo data and
 * dashboard figures. Parallel runs are disabled for the whole assembly because these tests share
 * static services and one database. Tests create their own certificates through NewCert, with
 * distinct names and random numbers. Several purge them at the end or compare before and after
 * values, so leftover rows do not skew other tests.
 */
using System;
using System.IO;
using System.Linq;
using CertGuard.Core.Data;
using CertGuard.Core.Models;
using CertGuard.Core.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CertGuard.Tests
{
    public class CoreTests
    {
        public CoreTests() { TestEnv.Init(); }

        /// <summary>
        /// expireInDays counts from today, and a negative value gives a certificate that has
        /// already expired. The issue date is a year back, so dates are always in order. CertNo
        /// takes 8 random hex characters so runs do not clash. If Save refuses, the calling test
        /// fails with the service's error text.
        /// </summary>
        internal static Certificate NewCert(string name, int expireInDays)
        {
            var c = new Certificate
            {
                Name = name, CertNo = "NO-" + Guid.NewGuid().ToString("N").Substring(0, 8), SubjectName = "测试主体",
                CategoryName = "经营许可", OrgName = "测试部", OwnerName = "王五",
                IssueDate = DateTime.Today.AddYears(-1).ToString("yyyy-MM-dd"),
                ExpireDate = DateTime.Today.AddDays(expireInDays).ToString("yyyy-MM-dd")
            };
            string err;
            Assert.True(CertificateService.Save(c, TestEnv.Cfg, out err), err);
            return c;
        }

        [Fact]
        public void SaveReadListAndNumbering()
        {
            // 20 days out falls in the due30 window; 400 days does not.
            var a = NewCert("台账测试甲", 20);
            var b = NewCert("台账测试乙", 400);
            var back = CertificateService.Get(a.Id, TestEnv.Cfg);
            Assert.Equal("台账测试甲", back.Name);
            Assert.Equal("测试部", back.OrgName);
            Assert.Equal("urgent", back.DisplayStatus);
            // Internal numbers take the form ZL-<year>-..., and each saved certificate gets its
            // own.
            Assert.StartsWith("ZL-" + DateTime.Now.Year + "-", a.InternalNo);
            Assert.NotEqual(a.InternalNo, b.InternalNo);

            // Filters by the shared name prefix, which keeps out certificates from other tests.
            var due30 = CertificateService.List(TestEnv.Cfg, "台账测试", "due30", 0);
            Assert.Equal(new[] { a.Id }, due30.Select(x => x.Id).ToArray());
            Assert.Equal(2, CertificateService.List(TestEnv.Cfg, "台账测试", "all", 0).Count);

            b.Name = "台账测试乙改";
            string err;
            // b keeps its Id, so the second Save must change that row in place.
            Assert.True(CertificateService.Save(b, TestEnv.Cfg, out err), err);
            Assert.Equal("台账测试乙改", CertificateService.Get(b.Id, TestEnv.Cfg).Name);
        }

        [Fact]
        public void SaveRejectsMissingExpiryAndReversedDates()
        {
            string err;
            // No ExpireDate, so Save must refuse.
            var c = new Certificate { Name = "缺到期", CertNo = "X1" };
            Assert.False(CertificateService.Save(c, TestEnv.Cfg, out err));
            // An expiry before the issue date must be refused with this exact message.
            c.ExpireDate = "2020-01-01"; c.IssueDate = "2021-01-01";
            Assert.False(CertificateService.Save(c, TestEnv.Cfg, out err));
            Assert.Equal("到期日期不能早于发证日期", err);
        }

        [Fact]
        public void RecycleBinRestoreAndPurge()
        {
            var c = NewCert("回收测试", 100);
            // A soft delete hides the certificate from Get but lists it in the recycle bin. Purge
            // must remove both the row and its reminder plan rows.
            CertificateService.SoftDelete(c.Id);
            Assert.Null(CertificateService.Get(c.Id, TestEnv.Cfg));
            Assert.Contains(CertificateService.ListDeleted(TestEnv.Cfg), x => x.Id == c.Id);
            CertificateService.Restore(c.Id);
            Assert.NotNull(CertificateService.Get(c.Id, TestEnv.Cfg));
            CertificateService.Purge(c.Id);
            Assert.False(Db.Exists("SELECT 1 FROM certificate WHERE id=@i", Db.P("@i", c.Id)));
            Assert.False(Db.Exists("SELECT 1 FROM reminder_plan WHERE cert_id=@i", Db.P("@i", c.Id)));
        }

        [Fact]
        public void ReminderCheckCreatesTodosOnceEvenAfterRebuild()
        {
            var c = NewCert("提醒测试", 7);
            // Default reminder offsets, in days before expiry.
            Assert.Equal("365,180,90,30,15,7,3,1", ReminderEngine.GetOffsets(c.Id));
            ReminderEngine.CheckNow(TestEnv.Cfg);
            int todos = Db.Count("SELECT COUNT(1) FROM todo_item WHERE cert_id=@c", Db.P("@c", c.Id));
            Assert.True(todos >= 1);
            Assert.Equal(0, ReminderEngine.CheckNow(TestEnv.Cfg));
            // Saving again rebuilds the plan with new node ids; the same fire dates must not repeat.
            string err;
            Assert.True(CertificateService.Save(c, TestEnv.Cfg, out err));
            ReminderEngine.CheckNow(TestEnv.Cfg);
            Assert.Equal(todos, Db.Count("SELECT COUNT(1) FROM todo_item WHERE cert_id=@c", Db.P("@c", c.Id)));
        }

        [Fact]
        public void AttachmentsAreStoredOnceAndCounted()
        {
            var c = NewCert("附件测试", 100);
            var other = NewCert("附件测试二", 100);
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Both files hold identical bytes, so all three adds must share one stored blob. It is
            // named by content hash plus extension and has a ref_count of 3: two from c, one from
            // other.
            string f1 = Path.Combine(dir, "a.png"), f2 = Path.Combine(dir, "b.png");
            File.WriteAllText(f1, "same bytes"); File.WriteAllText(f2, "same bytes");
            string err;
            Assert.True(AttachmentService.Add(c.Id, f1, AttachmentService.TypeKeyOf("复印件"), out err), err);
            Assert.True(AttachmentService.Add(c.Id, f2, "original", out err), err);
            Assert.True(AttachmentService.Add(other.Id, f1, "other", out err), err);
            var items = AttachmentService.List(c.Id);
            Assert.Equal(2, AttachmentService.Count(c.Id));
            Assert.Equal(2, CertificateService.Get(c.Id, TestEnv.Cfg).AttachmentCount);
            // items are expected in insertion order. The first was added with the type key looked
            // up from 复印件.
            Assert.Equal("复印件", items[0].TypeText);
            Assert.Equal(items[0].AbsolutePath, items[1].AbsolutePath);
            Assert.Equal(items[0].ContentHash + ".png", Path.GetFileName(items[0].AbsolutePath));
            Assert.Equal(3, Db.Count("SELECT ref_count FROM attachment_blob WHERE content_hash=@h", Db.P("@h", items[0].ContentHash)));

            // Deleting one attachment and purging c drop two references. The file must survive
            // while other still uses it, and purging other must remove both the file and the blob
            // row.
            Assert.True(AttachmentService.Delete(items[0].Id, out err));
            CertificateService.Purge(c.Id);
            Assert.True(File.Exists(items[0].AbsolutePath));
            CertificateService.Purge(other.Id);
            Assert.False(File.Exists(items[0].AbsolutePath));
            Assert.Equal(0, Db.Count("SELECT COUNT(1) FROM attachment_blob WHERE content_hash=@h", Db.P("@h", items[0].ContentHash)));
        }

        [Fact]
        public void BackupWritesManifestAndPurgesOld()
        {
            // Uses a fresh temp directory and keeps only 1 backup, so after the second backup
            // exactly one older one is purged and the newest remains.
            var cfg = new CertGuard.Core.Configuration.AppConfig { BackupDirectory = Path.Combine(Path.GetTempPath(), "cg-bk-" + Guid.NewGuid().ToString("N")), BackupKeepCount = 1 };
            string dir, err;
            Assert.True(BackupService.Backup(cfg, "t1", out dir, out err), err);
            Assert.StartsWith(cfg.BackupDirectory, dir);
            // The manifest must record the database file's SHA-256.
            Assert.Contains("DB_SHA256=", BackupService.ReadManifest(dir));
            Assert.True(new FileInfo(Path.Combine(dir, "certificates.db")).Length > 0);
            Assert.True(BackupService.Backup(cfg, "t2", out dir, out err), err);
            Assert.Equal(1, BackupService.PurgeOld(cfg));
            Assert.True(Directory.Exists(dir));
        }

        [Fact]
        public void RenewalOrderApproveCompleteAndCancel()
        {
            var c = NewCert("换证测试", 10);
            var order = new CertChange { CertId = c.Id, ChangeType = "renew", NewCertNo = "NEW-1", NewExpireDate = DateTime.Today.AddYears(3).ToString("yyyy-MM-dd") };
            string err;
            Assert.True(ChangeService.Save(order, out err), err);
            Assert.Equal("pending", ChangeService.Get(order.Id).FlowStatus);
            // Complete must fail on an order that is not yet approved and leave it pending.
            Assert.False(ChangeService.Complete(order.Id, TestEnv.Cfg, out err));
            Assert.Equal("pending", ChangeService.Get(order.Id).FlowStatus);
            // Dates without zero padding must be accepted. An expiry a day before the new issue
            // date must then be refused.
            order.NewIssueDate = "2027-9-5";
            order.NewExpireDate = "2027-12-31";
            Assert.True(ChangeService.Save(order, out err), err);
            order.NewExpireDate = "2027-9-4";
            Assert.False(ChangeService.Save(order, out err));
            order.NewExpireDate = DateTime.Today.AddYears(3).ToString("yyyy-MM-dd");
            Assert.True(ChangeService.Save(order, out err), err);
            // An empty approver name must be stored as 经办人.
            Assert.True(ChangeService.Approve(order.Id, "", out err), err);
            Assert.Equal("经办人", ChangeService.Get(order.Id).ApproverName);
            // Completing copies the new number and expiry onto the certificate. A completed order
            // must refuse Cancel.
            Assert.True(ChangeService.Complete(order.Id, TestEnv.Cfg, out err), err);
            var back = CertificateService.Get(c.Id, TestEnv.Cfg);
            Assert.Equal("NEW-1", back.CertNo);
            Assert.Equal(order.NewExpireDate, back.ExpireDate);
            Assert.False(ChangeService.Cancel(order.Id, "x", out err));

            // An annual order without new dates still saves. Once it is cancelled with a reason,
            // the certificate has no open order.
            var second = new CertChange { CertId = c.Id, ChangeType = "annual" };
            Assert.True(ChangeService.Save(second, out err), err);
            Assert.True(ChangeService.Cancel(second.Id, "不办了", out err), err);
            Assert.Equal("cancelled", ChangeService.Get(second.Id).FlowStatus);
            Assert.False(ChangeService.HasOpen(c.Id));
        }

        [Fact]
        public void DemoDataSeedAndClear()
        {
            string err;
            // Clears demo rows left by an earlier run so Seed starts from none. A real 研发部 node is
            // inserted if it is missing.
            if (DemoDataService.HasDemo) Assert.True(DemoDataService.Clear(TestEnv.Cfg, out err), err);
            if (Db.Count("SELECT COUNT(1) FROM org_node WHERE name='研发部'") == 0)
                Db.Execute("INSERT INTO org_node(id,name,node_type,created_at) VALUES('real_rd','研发部','department','2020-01-01 00:00:00')");
            Assert.True(DemoDataService.Seed(TestEnv.Cfg, out err), err);
            Assert.Equal(12, DemoDataService.Count());
            // A second Seed must be refused while demo data exists.
            Assert.False(DemoDataService.Seed(TestEnv.Cfg, out err));
            Assert.True(Db.Count("SELECT COUNT(1) FROM todo_item WHERE cert_id IN (SELECT id FROM certificate WHERE source='demo')") > 0);
            Assert.True(DemoDataService.Clear(TestEnv.Cfg, out err), err);
            Assert.Equal(0, DemoDataService.Count());
            // Clear must leave the real 研发部 node and no 品质管理部 node.
            Assert.Equal(1, Db.Count("SELECT COUNT(1) FROM org_node WHERE name='研发部'"));
            Assert.Equal(0, Db.Count("SELECT COUNT(1) FROM org_node WHERE name='品质管理部'"));
        }

        [Fact]
        public void DashboardFiguresFollowTheLedger()
        {
            // Compares before and after, so rows from other tests do not matter. -3 days counts as
            // expired, 10 days as due within 30, and neither certificate has attachments.
            var before = StatsService.Dashboard(TestEnv.Cfg);
            var expired = NewCert("驾驶舱过期", -3);
            var due = NewCert("驾驶舱临期", 10);
            var after = StatsService.Dashboard(TestEnv.Cfg);
            Assert.Equal(before.Total + 2, after.Total);
            Assert.Equal(before.Expired + 1, after.Expired);
            Assert.Equal(before.Due30 + 1, after.Due30);
            Assert.Equal(before.MissingAttachment + 2, after.MissingAttachment);
            CertificateService.Purge(expired.Id);
            CertificateService.Purge(due.Id);
        }
    }
}
