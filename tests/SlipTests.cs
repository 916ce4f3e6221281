/*
 * Checks jobs across forms, pages and services where the program ran without error but ended with
 * the wrong result. Most tests build a form or page, fill its private text boxes through
 * AppTests.Field, run its private save or action method through Call, and then read the result
 * back from the database. Several tests change shared state, such as the main window in
 * AppServices, the app configuration, reminder silence rows or a Raised event handler, and put it
 * back afterwards. SaveNewInForm gives the edit-form tests one way to fill and save a new
 * certificate.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CertGuard.App;
using CertGuard.App.Forms;
using CertGuard.App.Pages;
using CertGuard.Core.Data;
using CertGuard.Core.Models;
using CertGuard.Core.Services;
using DeskUi;
using Xunit;
using static CertGuard.Tests.AppTests;

namespace CertGuard.Tests
{
    /// <summary>The jobs that ran but ended in a wrong result.</summary>
    public class SlipTests
    {
        public SlipTests() { TestEnv.Init(); TestEnv.InitApp(); }

        [Fact]
        public void HealthIssueOpensTheFlaggedCertificateForEditing()
        {
            var c = CoreTests.NewCert("体检双击证照", 100);
            var page = new HealthPage();
            Call(page, "RunCheck", false);
            var grid = (SkinDataList)Field(page, "_grid");
            // Each row's Tag is a certificate id, so selecting the row that carries this test's id
            // decides which certificate OpenCert opens.
            grid.SelectedIndex = grid.Items.FindIndex(i => (string)i.Tag == c.Id);
            object origin = null;
            OnNextForm(f => f is CertificateEditForm, f => { origin = Field(f, "_origin"); f.Close(); });
            Call(page, "OpenCert");
            // The edit form's _origin must be the flagged certificate, which shows the edit form
            // opened on that record and not on a blank one.
            Assert.Equal(c.Id, ((Certificate)origin).Id);
            CertificateService.Purge(c.Id);
        }

        [Fact]
        public void CompletedRenewalReturnsStatusAndSignsTodos()
        {
            var c = CoreTests.NewCert("换证状态证照", 7);
            c.BizStatus = "renewing";
            string err;
            Assert.True(CertificateService.Save(c, TestEnv.Cfg, out err));
            ReminderEngine.CheckNow(TestEnv.Cfg);
            var order = new CertChange { CertId = c.Id, NewExpireDate = DateTime.Today.AddYears(2).ToString("yyyy-MM-dd") };
            Assert.True(ChangeService.Save(order, out err));
            Assert.True(ChangeService.Approve(order.Id, "", out err), err);
            Assert.True(ChangeService.Complete(order.Id, TestEnv.Cfg, out err), err);
            Assert.Equal("active", CertificateService.Get(c.Id, TestEnv.Cfg).BizStatus);
            Assert.Equal("经办人", Convert.ToString(Db.Scalar("SELECT handled_by FROM todo_item WHERE cert_id=@c AND status='done'", Db.P("@c", c.Id))));
            CertificateService.Purge(c.Id);
        }

        [Fact]
        public void StatusReportAndDemoDataUseArchivedInChinese()
        {
            string err;
            // Demo data is seeded only when none exists, and it is cleared at the end either way.
            if (!DemoDataService.HasDemo) Assert.True(DemoDataService.Seed(TestEnv.Cfg, out err), err);
            var labels = StatsService.ByStatus().Select(r => r.Label).ToList();
            Assert.Contains("已归档", labels);
            Assert.Contains("生效中", labels);
            // The raw status code must not reach the report labels; each status appears under its
            // Chinese name.
            Assert.DoesNotContain("active", labels);
            Assert.True(DemoDataService.Clear(TestEnv.Cfg, out err));
        }

        [Fact]
        public void TraySettingsShowsTheHiddenWindow()
        {
            using (AppServices.Main = new MainForm())
            {
                AppServices.ShowSettings();
                Assert.True(AppServices.Main.Visible);
                // Page index 7 is the settings page that the tray command opens, and the hidden
                // window must become visible.
                Assert.Equal(7, AppServices.Main.CurrentPage);
                // Setting ForceClose before the using block disposes the window makes it close for
                // real.
                AppServices.Main.ForceClose = true;
            }
            AppServices.Main = null;
        }

        [Fact]
        public void SilenceHourHoldsBackPopupsButKeepsTodos()
        {
            var cfg = new CertGuard.Core.Configuration.AppConfig { QuietFrom = "00:00", QuietTo = "00:00" };
            int raised = 0;
            Action<ReminderHit> h = x => raised++;
            ReminderEngine.Raised += h;
            try
            {
                // The callback closes the next form whose title contains the program name, so
                // SilenceOneHour is not held up by a window it opens.
                OnNextForm(f => f.Text.Contains("无忧证照"), f => f.Close());
                // SilenceOneHour is private and static on TrayManager, so it is reached by
                // reflection just as the tray menu would call it.
                typeof(TrayManager).GetMethod("SilenceOneHour", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).Invoke(null, null);
                var c = CoreTests.NewCert("静音证照", 7);
                Assert.True(ReminderEngine.CheckNow(cfg) > 0);
                // The check still finds due certificates, but while silenced it must not raise any
                // popup event.
                Assert.Equal(0, raised);
                // Deleting the silence rows ends the silence without waiting an hour.
                Db.Execute("DELETE FROM reminder_silence");
                // A second certificate gives the next check a new item to report once the silence
                // is gone.
                var d = CoreTests.NewCert("静音后证照", 3);
                Assert.True(ReminderEngine.CheckNow(cfg) > 0);
                // Exactly one Raised event after the silence ends shows that popups resume.
                Assert.Equal(1, raised);
                CertificateService.Purge(c.Id);
                CertificateService.Purge(d.Id);
            }
            finally { ReminderEngine.Raised -= h; }
        }

        [Fact]
        public void WizardImportModeLeadsIntoTheLedgerImport()
        {
            AppServices.Main = new MainForm();
            bool importOpened = false;
            OnNextForm(f => f is WizardForm, f =>
            {
                // The wizard's private _mode is set to Import by reflection, choosing the import
                // path without clicking through its steps.
                typeof(WizardForm).GetField("_mode", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(f, WizardStartMode.Import);
                // This callback, registered inside the first one, matches the next form whose type
                // comes from the Windows Forms library and not from the program, and closes it.
                OnNextForm(d => d.GetType().Assembly == typeof(Form).Assembly, d => { importOpened = true; d.Close(); });
                Call(f, "Finish");
            });
            Assert.True(AppServices.ShowWizard());
            Assert.True(importOpened);
            // Page index 1 is the ledger page the import route should leave the main window on.
            Assert.Equal(1, AppServices.Main.CurrentPage);
            AppServices.Main.ForceClose = true;
            AppServices.Main.Dispose();
            AppServices.Main = null;
        }

        [Fact]
        public void CleanOldBackupsMessageStaysVisible()
        {
            // AppServices.Cfg is the shared app configuration, so the test restores the backup
            // folder and keep count at the end.
            var cfg = AppServices.Cfg;
            cfg.BackupDirectory = Path.Combine(Path.GetTempPath(), "cg-clean-" + Guid.NewGuid().ToString("N"));
            cfg.BackupKeepCount = 1;
            string dir, err;
            BackupService.Backup(cfg, "a", out dir, out err);
            BackupService.Backup(cfg, "b", out dir, out err);
            var page = new SettingsPage();
            ((SkinButton)Field(page, "_btnCleanOld")).PerformClick();
            // Two backups with a keep count of 1 leave one extra, so the hint reports one cleaned.
            Assert.Contains("已清理 1 个", ((SkinLabel)Field(page, "_lblDataHint")).Text);
            cfg.BackupDirectory = "";
            cfg.BackupKeepCount = 30;
        }

        [Fact]
        public void RenewalFormKeepsAnInactiveCertificateChosen()
        {
            CoreTests.NewCert("在用证照", 100);
            var renewing = CoreTests.NewCert("换证中证照", 100);
            renewing.BizStatus = "renewing";
            string err;
            Assert.True(CertificateService.Save(renewing, TestEnv.Cfg, out err));
            using (var f = new ChangeForm(renewing.Id, null))
            {
                var cbo = (SkinComboBox)Field(f, "_cboCert");
                // A certificate in renewing status must still be selectable and preselected when
                // the form opens for it.
                Assert.StartsWith("换证中证照", cbo.SelectedItem);
            }
        }
            /// <summary>Fills the edit form's required fields and the given expiry, then saves it as 「保存」 does.</summary>
        private static string SaveNewInForm(CertificateEditForm f, string name, string expire, bool keepOpen)
        {
            ((SkinTextBox)Field(f, "_name")).Text = name;
            ((SkinTextBox)Field(f, "_certNo")).Text = "NO-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            ((SkinTextBox)Field(f, "_expire")).Text = expire;
            // Passing keepOpen true follows the save-and-continue path; passing false saves the
            // form as a plain save.
            Call(f, "Save", keepOpen);
            // Save stores the new certificate's id in _certId, which lets callers load or purge
            // it.
            return (string)Field(f, "_certId");
        }

        [Fact]
        public void DatesTypedInAnotherFormAreStoredAsIsoDates()
        {
            string id;
            using (var f = new CertificateEditForm(null))
            {
                ((SkinTextBox)Field(f, "_issue")).Text = "2026/1/5";
                // The expiry is typed as a compact 20271231 and the issue date with slashes, to
                // check both input forms.
                id = SaveNewInForm(f, "日期归一证照", "20271231", false);
            }
            var c = CertificateService.Get(id, TestEnv.Cfg);
            Assert.Equal("2027-12-31", c.ExpireDate);
            Assert.Equal("2026-01-05", c.IssueDate);
            // Saving through the form fills in reminder offsets, even though none were entered.
            Assert.False(string.IsNullOrEmpty(c.ReminderOffsets));
            using (var f = new ChangeForm(id, null))
            {
                ((SkinTextBox)Field(f, "_newExpire")).Text = "2029/3/1";
                Call(f, "Save", false);
            }
            // The change form also turns 2029/3/1 into 2029-03-01 on the order it registers.
            Assert.Equal("2029-03-01", ChangeService.ListByCert(id).Single().NewExpireDate);
            CertificateService.Purge(id);
        }

        [Fact]
        public void RestoredCertificateIsRemindedAgain()
        {
            var c = CoreTests.NewCert("回收站恢复证照", 7);
            CertificateService.SoftDelete(c.Id);
            CertificateService.Restore(c.Id);
            ReminderEngine.CheckNow(TestEnv.Cfg);
            Assert.True(Db.Exists("SELECT 1 FROM todo_item WHERE cert_id=@c", Db.P("@c", c.Id)));
            CertificateService.Purge(c.Id);
        }

        [Fact]
        public void EditingAnArchivedCertificateKeepsItsStatus()
        {
            var c = CoreTests.NewCert("归档证照", 100);
            c.BizStatus = "archived";
            string err;
            Assert.True(CertificateService.Save(c, TestEnv.Cfg, out err));
            using (var f = new CertificateEditForm(CertificateService.Get(c.Id, TestEnv.Cfg)))
            {
                ((SkinTextBox)Field(f, "_remark")).Text = "只改备注";
                Call(f, "Save", false);
            }
            // Changing only the remark must keep the archived status; the form must not reset it
            // to an editable default.
            Assert.Equal("archived", CertificateService.Get(c.Id, TestEnv.Cfg).BizStatus);
            CertificateService.Purge(c.Id);
        }

        [Fact]
        public void LedgerColumnsFitTheGrid()
        {
            using (var page = new CertificatePage { Size = new System.Drawing.Size(1100, 700) })
            {
                var grid = (SkinDataList)Field(page, "_grid");
                // LayoutPage is called directly with the page size, so the column widths are
                // computed without showing the page.
                Call(page, "LayoutPage", 1100, 700);
                Assert.True(grid.Columns.Sum(col => col.Width) <= grid.Width);
            }
        }

        [Fact]
        public void SaveAndContinueRetitlesTheBlankForm()
        {
            using (var f = new CertificateEditForm(null))
            {
                string id = SaveNewInForm(f, "保存并继续证照", DateTime.Today.AddYears(1).ToString("yyyy-MM-dd"), true);
                // After a save-and-continue, the form becomes blank again and its title returns to
                // the new-certificate title.
                Assert.Equal("新增证照 - 无忧证照管理系统", f.Text);
                CertificateService.Purge(id);
            }
        }
    }
}
