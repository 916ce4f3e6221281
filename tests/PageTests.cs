/*
 * Drives the program's pages and forms in-process without a user. Controls are built directly,
 * private fields are read with AppTests.Field, private methods are run with Call, and protected
 * event handlers are fired through Raise. Tests that need data create certificates and orders
 * through the core services, act on a page or form, and then check the database or the controls.
 * Some tests change the shared database schema for a moment and undo it in a finally block. The
 * constructor points storage at the temporary home and loads the app configuration before any page
 * is built.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CertGuard.App;
using CertGuard.App.Pages;
using CertGuard.Core.Data;
using CertGuard.Core.Models;
using CertGuard.Core.Services;
using DeskUi;
using Xunit;
using static CertGuard.Tests.AppTests;

namespace CertGuard.Tests
{
    /// <summary>The pages' lists, the calendar, renewal orders and the reminder popup.</summary>
    public class PageTests
    {
        public PageTests() { TestEnv.Init(); TestEnv.InitApp(); }

        /// <summary>
        /// Runs a protected Control handler such as OnMouseClick or OnClick by reflection, so a
        /// test can simulate input without a real mouse. The method name must match a non-public
        /// instance method on Control, or GetMethod returns null and Invoke throws.
        /// </summary>
        private static void Raise(Control c, string method, EventArgs e)
        {
            typeof(Control).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, new object[] { e });
        }

        [Fact]
        public void RefilledListRepaints()
        {
            using (var f = new Form())
            {
                var list = new SkinDataList();
                f.Controls.Add(list);
                // The form is shown so the list has a live window that can receive invalidation.
                f.Show();
                int invalidated = 0;
                list.Invalidated += delegate { invalidated++; };
                list.Items.Add(new SkinDataItem("新行"));
                // Adding an item alone does not prove a repaint; the assertion needs UpdateScroll
                // to raise Invalidated at least once.
                list.UpdateScroll();
                Assert.True(invalidated > 0);
            }
        }

        [Fact]
        public void CalendarFollowsAClickIntoTheNextMonth()
        {
            using (var page = new CalendarPage())
            {
                page.RefreshData();
                var grid = (Control)Field(page, "_grid");
                // A fixed 700×630 size makes the cell layout predictable, so the click point below
                // lands 5 pixels inside the grid's bottom-right corner.
                grid.Size = new System.Drawing.Size(700, 630);
                DateTime month = (DateTime)Field(page, "_month");
                // The last cell of the six-row grid always lies in the next month.
                Raise(grid, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, 695, 625, 0));
                // Both the stored month and the header label have to move forward, so the label
                // must be refreshed from the same click.
                Assert.Equal(month.AddMonths(1), (DateTime)Field(page, "_month"));
                Assert.Equal(month.AddMonths(1).ToString("yyyy 年 M 月"), ((SkinLabel)Field(page, "_lblMonth")).Text);
            }
        }

        [Fact]
        public void CalendarSideCountsFollowTheDepartment()
        {
            var soon = CoreTests.NewCert("日历甲部证照", 3);
            soon.OrgName = "日历甲部";
            var later = CoreTests.NewCert("日历乙部证照", 200);
            later.OrgName = "日历乙部";
            string err;
            Assert.True(CertificateService.Save(soon, TestEnv.Cfg, out err));
            Assert.True(CertificateService.Save(later, TestEnv.Cfg, out err));
            using (var page = new CalendarPage())
            {
                page.RefreshData();
                var dept = (SkinComboBox)Field(page, "_cboDept");
                // Selecting the other department should filter the side counts down to that
                // department's certificates only.
                dept.SelectedIndex = dept.Items.IndexOf("日历乙部");
                Assert.StartsWith("未来 7 天 0 项，未来 30 天 0 项", ((SkinLabel)Field(page, "_lblSideHint")).Text);
                // Renaming the table makes the next RefreshData query fail, and the finally block
                // restores the name even if RefreshData throws, so later tests still find the
                // table.
                Db.Execute("ALTER TABLE certificate RENAME TO certificate_away");
                try { page.RefreshData(); }
                finally { Db.Execute("ALTER TABLE certificate_away RENAME TO certificate"); }
                // A failed load must replace the counts with an error message instead of leaving
                // the old figures.
                Assert.StartsWith("加载日历数据失败", ((SkinLabel)Field(page, "_lblSideHint")).Text);
            }
            CertificateService.Purge(soon.Id);
            CertificateService.Purge(later.Id);
        }

        [Fact]
        public void EmptyRenewalListRegistersAnOrder()
        {
            using (var page = new ChangePage())
            {
                bool opened = false;
                // The callback records that a ChangeForm appeared and closes it, so the test can
                // continue past the click.
                OnNextForm(f => f is ChangeForm, f => { opened = true; f.Close(); });
                ((SkinButton)Field(Field(page, "_empty"), "_action")).PerformClick();
                Assert.True(opened);
            }
        }

        [Fact]
        public void ApprovedOrderIsFilledInAndCompleted()
        {
            var c = CoreTests.NewCert("办理中补填证照", 20);
            var order = new CertChange { CertId = c.Id };
            string err;
            // The order has to be saved and approved before the form may fill in the new expiry
            // and complete it.
            Assert.True(ChangeService.Save(order, out err), err);
            Assert.True(ChangeService.Approve(order.Id, "审批人", out err), err);
            string expire = DateTime.Today.AddYears(3).ToString("yyyy-MM-dd");
            using (var f = new ChangeForm(null, ChangeService.Get(order.Id)))
            {
                ((SkinTextBox)Field(f, "_newExpire")).Text = expire;
                Call(f, "Save", true);
                Assert.True(f.Completed);
            }
            // Completing the order writes the new expiry date back onto the certificate itself.
            Assert.Equal(expire, CertificateService.Get(c.Id, TestEnv.Cfg).ExpireDate);
            CertificateService.Purge(c.Id);
        }

        [Fact]
        public void FailedCompletionDoesNotRegisterTheOrderTwice()
        {
            var c = CoreTests.NewCert("完成失败证照", 20);
            // This SQLite trigger aborts any update that sets cert_no to the value typed below, so
            // completing the order fails at the database.
            Db.Execute("CREATE TRIGGER fail_completion BEFORE UPDATE OF cert_no ON certificate WHEN NEW.cert_no='完成失败' BEGIN SELECT RAISE(ABORT,'拒绝'); END");
            try
            {
                using (var f = new ChangeForm(c.Id, null))
                {
                    ((SkinTextBox)Field(f, "_newCertNo")).Text = "完成失败";
                    Call(f, "Save", true);
                    // Saving a second time after the failure must reuse the order already
                    // registered, not insert another one.
                    Call(f, "Save", true);
                    Assert.False(f.Completed);
                }
                // Exactly one order for the certificate shows that the retry did not register the
                // order twice.
                Assert.Single(ChangeService.ListByCert(c.Id));
            }
            finally { Db.Execute("DROP TRIGGER fail_completion"); }
            CertificateService.Purge(c.Id);
        }

        [Fact]
        public void RenewalListShowsPerpetualCertificates()
        {
            var c = CoreTests.NewCert("长期证照换证", 100);
            c.IsPerpetual = true;
            string err;
            Assert.True(CertificateService.Save(c, TestEnv.Cfg, out err));
            var order = new CertChange { CertId = c.Id };
            Assert.True(ChangeService.Save(order, out err), err);
            using (var page = new ChangePage())
            {
                page.RefreshData();
                // Each list row's Tag holds its CertChange, which is how the row for this test's
                // order is found among the others.
                var row = ((SkinDataList)Field(page, "_grid")).Items.Single(i => ((CertChange)i.Tag).Id == order.Id);
                // For a perpetual certificate, the third column shows 长期 instead of an expiry
                // date.
                Assert.Equal("长期", row.Cells[2]);
            }
            CertificateService.Purge(c.Id);
        }

        [Fact]
        public void ClickOnPopupTextOpensTheTodoPage()
        {
            AppServices.Main = new MainForm();
            ReminderToast.Show(null, new ReminderHit { CertName = "弹窗证照", Title = "还有 7 天到期", RiskLevel = "orange", Total = 1 });
            // The popup is found among all open forms by a label that begins with the certificate
            // name, and the last match is taken.
            Form popup = Application.OpenForms.Cast<Form>().Last(f => f.Controls.OfType<Label>().Any(l => l.Text.StartsWith("弹窗证照")));
            Raise(popup.Controls.OfType<Label>().First(l => l.Text.StartsWith("弹窗证照")), "OnClick", EventArgs.Empty);
            Assert.True(popup.IsDisposed || !popup.Visible);
            Assert.Equal(3, AppServices.Main.CurrentPage);
            // ForceClose is set before Dispose so the main form closes instead of hiding.
            AppServices.Main.ForceClose = true;
            AppServices.Main.Dispose();
            AppServices.Main = null;
        }
    }
}
