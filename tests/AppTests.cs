/*
 * Tests the assembled application: startup wiring, page switching, the licence trial text and the
 * ledger print dialog. A modal dialog pumps its own message loop, so the helpers poll open forms
 * with a WinForms timer. That lets a dialog opened by the code under test be answered while the
 * call that opened it is still blocked. Private fields and methods are reached through reflection.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CertGuard.App;
using CertGuard.App.Forms;
using CertGuard.Core.Data;
using CertGuard.Core.Services;
using DeskUi;
using Xunit;

namespace CertGuard.Tests
{
    public class AppTests
    {
        public AppTests() { TestEnv.Init(); }

        /// <summary>Answers the next skinned message box with the given result once it is open.</summary>
        internal static void AnswerNextMessageBox(DialogResult answer)
        {
            // On a modal form, setting DialogResult closes it and returns control to the
            // ShowDialog caller.
            OnNextForm(f => f.GetType().Name == "SkinMessageForm", f => f.DialogResult = answer);
        }

        /// <summary>Once a form that matches opens (modal dialogs included), runs act on it.</summary>
        internal static void OnNextForm(Func<Form, bool> match, Action<Form> act)
        {
            // Ticks every 200 ms on the UI thread and keeps polling until a form matches. It stops
            // before act, so act runs once per call.
            var timer = new Timer { Interval = 200 };
            timer.Tick += delegate
            {
                // LastOrDefault takes the most recently opened visible match.
                var dlg = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && match(f));
                if (dlg == null) return;
                timer.Stop();
                act(dlg);
            };
            timer.Start();
        }

        internal static object Field(object o, string name)
        {
            // Finds instance non-public fields only. An unknown name makes GetField return null,
            // and the GetValue call then throws.
            return o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
        }

        internal static void Call(object o, string name, params object[] args)
        {
            o.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(o, args);
        }

        [Fact]
        public void StartJoinsThePartsAndPagesSwitch()
        {
            // --minimized starts without showing the main window, which the first assert checks.
            Program.Start(new[] { "--minimized" });
            try
            {
                Assert.False(AppServices.Main.Visible);
                AppServices.Cfg.Skin = "暗夜黑";
                Assert.Equal("暗夜黑", UITheme.CurrentSkinName);
                Assert.NotNull(AppServicesHook.SaveConfig);
                // The private static Raised field must hold a handler named OnReminder after
                // startup.
                var raised = (Delegate)typeof(ReminderEngine).GetField("Raised", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
                Assert.Contains(raised.GetInvocationList(), d => d.Method.Name == "OnReminder");
                Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd"), AppServices.Cfg.LastBackupDate);

                AppServices.ShowMain();
                // Pages 0 to 9 must each be selectable by index.
                for (int i = 0; i < 10; i++) { AppServices.Main.SelectPage(i); Assert.Equal(i, AppServices.Main.CurrentPage); }
                AppServices.Main.SelectPageByName("换证办理");
                Assert.Equal(4, AppServices.Main.CurrentPage);
            }
            finally
            {
                // The finally block resets ForceExit and the default skin so later tests start
                // from the usual state.
                Program.Exit();
                Program.ForceExit = false;
                AppServices.Cfg.Skin = "蓝鲸蓝";
            }
            Assert.True(AppServices.Main.IsDisposed);
        }

        [Fact]
        public void LicenceRefusesSerialsAndCountsTheTrial()
        {
            string err;
            Assert.False(LicenseService.Activate("ABCDE-FGHIJ-KLMNO-PQRST", out err));
            Assert.False(string.IsNullOrEmpty(err));
            // A licence state with no trial start yet must report 15 trial days left.
            Assert.Equal("未注册 · 试用剩余 15 天", LicenseService.Summary);
            // Moving trial_start 20 days back, past the 15-day trial, must end it. The DELETE then
            // clears the state for other tests.
            Db.Execute("UPDATE license_state SET state_value=@d WHERE id='trial_start'", Db.P("@d", DateTime.Today.AddDays(-20).ToString("yyyy-MM-dd")));
            Assert.Contains("试用期已结束", LicenseService.Summary);
            Db.Execute("DELETE FROM license_state");
        }

        [Fact]
        public void PrintDialogWritesTheLedgerPdf()
        {
            var c = CoreTests.NewCert("打印窗口证照", 30);
            string pdf = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pdf");
            using (var f = new PrintLedgerForm())
            {
                var fields = typeof(PrintLedgerForm).GetFields(BindingFlags.Instance | BindingFlags.NonPublic);
                ((SkinTextBox)fields.Single(x => x.Name == "_path").GetValue(f)).Text = pdf;
                ((SkinTextBox)fields.Single(x => x.Name == "_title").GetValue(f)).Text = "打印测试单位";
                // Queued before Generate, because a message box that Generate shows is modal and
                // would block the Invoke call.
                AnswerNextMessageBox(DialogResult.No);
                typeof(PrintLedgerForm).GetMethod("Generate", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(f, null);
                Assert.True(f.LastRows >= 1);
            }
            // Reads the PDF back as text to check for the title and the certificate name.
            string text = ServicesTests.PdfText(pdf);
            Assert.Contains("打印测试单位", text);
            Assert.Contains("打印窗口证照", text);
            CertificateService.Purge(c.Id);
        }
    }
}
