/*
 * Holds the shared services and the main window in static fields, and gives the tray, menus and
 * pages one set of entry points for skins, windows, the wizard, auto-start, reminders and update
 * checks. The fields start out null, so most methods check them before use and log failures rather
 * than throw. Theme changes go through ApplyTheme for every open form and then ask the main form
 * to refresh its pages. Reminder and update callbacks may arrive off the UI thread, so their UI
 * work is queued through BeginInvoke on the main form or a given owner form.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using CertGuard.Core.Configuration;
using CertGuard.Core.Logging;
using CertGuard.Core.Plugins;
using CertGuard.Core.Services;

namespace CertGuard.App
{
    /// <summary>全局服务容器。</summary>
    internal static class AppServices
    {
        /// <summary>
        /// Null until assigned; while Config is null, Cfg returns null and SaveConfig does nothing.
        /// </summary>
        public static ConfigService Config;
        public static UpdateService Update;
        public static PluginManager Plugins;
        public static TrayManager Tray;
        public static MainForm Main;

        /// <summary>
        /// Reads Config.Current on every access, so callers always get whatever object the config
        /// service currently holds.
        /// </summary>
        public static AppConfig Cfg { get { return Config == null ? null : Config.Current; } }

        public static void SaveConfig()
        {
            // A failed save is only logged as a warning, so callers such as ChangeSkin and
            // ShowWizard carry on.
            try { if (Config != null) Config.Save(); }
            catch (Exception ex) { LogHelper.Warn("保存配置失败: " + ex.Message); }
        }

        /// <summary>切换皮肤：写配置并把新主题应用到所有已开窗口。</summary>
        public static void ChangeSkin(string skinName)
        {
            try
            {
                // A missing config or an empty skin name leaves everything unchanged, including
                // the saved file.
                if (Cfg == null || string.IsNullOrEmpty(skinName)) return;
                Cfg.Skin = skinName;
                SaveConfig();
                foreach (Form f in Application.OpenForms)
                {
                    // Each form has its own try, so a theme failure on one form does not stop the
                    // others; Invalidate(true) also repaints the child controls.
                    try { ApplyTheme(f); f.Invalidate(true); } catch { }
                }

                if (Main != null)
                    Main.RefreshAllPages();

                LogHelper.Info("切换皮肤: " + skinName);
            }
            catch (Exception ex) { LogHelper.Warn("换肤失败: " + ex.Message); }
        }

        /// <summary>
        /// 先由 DeskUi 按当前主题绘制，再叠加 UiPolish 美化层。
        /// </summary>
        public static void ApplyTheme(Form f)
        {
            if (f == null) return;
            // DeskUi draws the base theme and UiPolish is layered on top; separate try blocks let
            // the second layer still run if the first throws.
            try { DeskUi.UITheme.Apply(f); } catch { }
            try { UiPolish.Apply(f); } catch { }
        }

        public static void ApplyTheme(Control c)
        {
            // Same two-layer theming as the Form overload, applied to a single control.
            if (c == null) return;
            try { DeskUi.UITheme.Apply(c); } catch { }
            try { UiPolish.Apply(c); } catch { }
        }

        // ---------- 主界面 / 关于 / 注册 / 设置 / 打印 ----------

        public static void ShowMain()
        {
            try
            {
                // A closed main form is disposed, so a new instance is created in place of reusing
                // it.
                if (Main == null || Main.IsDisposed) Main = new MainForm();
                if (!Main.Visible) Main.Show();
                // Restore the window from minimized before activating it, so it actually comes to
                // the front; a maximized window stays maximized.
                if (Main.WindowState == FormWindowState.Minimized) Main.WindowState = FormWindowState.Normal;
                Main.Activate();
                Main.RefreshAllPages();
            }
            catch (Exception ex) { LogHelper.Error("打开主界面失败: " + ex.Message); }
        }

        public static void ShowAbout()
        {
            // When Main is null the dialog opens without an owner; exceptions are not caught here,
            // unlike ShowPrintLedger.
            using (var f = new AboutForm()) f.ShowDialog(Main);
        }

        /// <summary>打开注册窗口。</summary>
        public static void ShowRegister()
        {
            using (var f = new RegisterForm()) f.ShowDialog(Main);
        }

        public static void ShowSettings()
        {
            // Makes sure the main form exists and is visible before switching to the settings page
            // by its title.
            ShowMain();
            if (Main != null) Main.SelectPageByName("设置中心");
        }

        public static void ShowPrintLedger()
        {
            try
            {
                using (var f = new CertGuard.App.Forms.PrintLedgerForm()) f.ShowDialog(Main);
            }
            catch (Exception ex) { LogHelper.Error("打开打印窗口失败：" + ex.Message); }
        }

        /// <summary>按选中证照打开“办理登记”窗口。</summary>
        public static void ShowChangeForCert(string certId)
        {
            try
            {
                // Once the dialog closes the pages are refreshed whenever Main exists, whatever
                // the value of Completed.
                using (var f = new ChangeForm(certId, null))
                {
                    f.ShowDialog(Main);
                    if (f.Completed && Main != null) Main.RefreshAllPages();
                    else if (Main != null) Main.RefreshAllPages();
                }
            }
            catch (Exception ex) { LogHelper.Error("打开办理登记失败：" + ex.Message); }
        }

        public static void ShowHealthCheck()
        {
            // Only switches pages on an existing main form; it does not create or show one.
            if (Main != null) Main.SelectPageByName("数据体检");
        }

        /// <summary>打开“使用向导”。向导完成后返回 true，未完成返回 false。</summary>
        public static bool ShowWizard()
        {
            try
            {
                using (var f = new CertGuard.App.Forms.WizardForm())
                {
                    f.ShowDialog(Main);
                    if (!f.Finished)
                    {
                        // Closing the wizard without finishing still marks it done and saves, and
                        // the method then returns false.
                        if (Cfg != null && !Cfg.WizardDone)
                        {
                            try { Cfg.WizardDone = true; SaveConfig(); } catch { }
                        }
                        return false;
                    }

                    if (f.ResultMode == CertGuard.App.Forms.WizardStartMode.Demo)
                    {
                        string err;
                        // The seeding failure is logged only when an error text comes back; a
                        // false result with an empty message passes silently.
                        if (!CertGuard.Core.Services.DemoDataService.Seed(Cfg, out err) && !string.IsNullOrEmpty(err))
                            LogHelper.Warn("向导生成演示数据失败：" + err);
                    }
                    else if (f.ResultMode == CertGuard.App.Forms.WizardStartMode.Import)
                    {
                        // ShowMain ensures Main exists, then the loop scans just two levels of
                        // Main.Controls and calls ImportFile on each CertificatePage found; a page
                        // nested deeper would be missed.
                        ShowMain();
                        Main.SelectPageByName("证照台账");
                        foreach (Control pc in Main.Controls)
                            foreach (Control page in pc.Controls)
                                if (page is CertGuard.App.Pages.CertificatePage) ((CertGuard.App.Pages.CertificatePage)page).ImportFile();
                    }

                    // True is returned for Demo, Import and any other finished mode.
                    if (Main != null) Main.RefreshAllPages();
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("打开使用向导失败：" + ex.Message);
                return false;
            }
        }

        public static void OpenUrl(string url)
        {
            // A null or empty URL is ignored; a URL is handed to Process.Start so the shell opens
            // it.
            try { if (string.IsNullOrEmpty(url)) return; Process.Start(url); }
            catch (Exception ex) { LogHelper.Warn("打开链接失败: " + ex.Message); }
        }

        /// <summary>开机自启（HKCU Run，当前用户）。</summary>
        public static void SetStartup(bool on)
        {
            try
            {
                // Opens the current user's Run key for writing; if it is missing, the method
                // returns without creating it.
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    if (k == null) return;
                    // The executable path is quoted so paths with spaces still work, and
                    // --minimized is passed on auto-start; DeleteValue with false does not throw
                    // when the value is absent.
                    if (on)
                        k.SetValue("无忧证照管理系统", "\"" + Application.ExecutablePath + "\" --minimized");
                    else
                        k.DeleteValue("无忧证照管理系统", false);
                }
            }
            catch (Exception ex) { LogHelper.Warn("设置开机自启失败: " + ex.Message); }
        }

        public static void RegisterHotkeys()
        {
        }

        /// <summary>提醒命中回调（后台线程）：跳转 UI 线程做弹窗/托盘提示，更新未读数。</summary>
        public static void OnReminder(ReminderHit hit)
        {
            try
            {
                if (hit == null) return;
                // The tray notice is sent on the calling thread, before anything is marshalled to
                // the UI thread.
                if (Tray != null) Tray.Notify(hit);

                Form f = Main;
                // Without a main window handle there is nothing to marshal onto, so only the
                // unread count is updated.
                if (f == null || !f.IsHandleCreated)
                {
                    if (Tray != null) Tray.SetUnread(TodoService.UnreadCount());
                    return;
                }
                // The captured local f is used as the popup owner; the inner catch is needed
                // because the delegate runs later on the UI thread, outside the outer try.
                f.BeginInvoke((Action)delegate
                {
                    try
                    {
                        if (Cfg != null && Cfg.EnablePopup) ReminderToast.Show(f, hit);
                        if (Cfg != null && Cfg.EnableSound) System.Media.SystemSounds.Exclamation.Play();
                        if (Tray != null) Tray.SetUnread(TodoService.UnreadCount());
                        if (Main != null) Main.RefreshAllPages();
                    }
                    catch (Exception ex) { LogHelper.Warn("提醒展示失败: " + ex.Message); }
                });
            }
            catch (Exception ex) { LogHelper.Warn("提醒回调失败: " + ex.Message); }
        }

        /// <summary>检查更新。owner 为前台窗体，用于切回 UI 线程；trigger 为 null 时不禁用按钮。</summary>
        public static void CheckUpdate(Form owner, Button trigger)
        {
            // Without an update service the button is left untouched.
            if (Update == null) return;

            if (trigger != null)
            {
                // The button is disabled so repeated clicks cannot start overlapping checks;
                // restore re-enables it.
                trigger.Enabled = false;
                trigger.Text = "正在检查…";
            }

            Update.CheckAsync(delegate (UpdateCheckResult r)
            {
                Action restore = delegate
                {
                    if (trigger != null && !trigger.IsDisposed)
                    {
                        trigger.Enabled = true;
                        trigger.Text = "检测新版本";
                    }
                };

                // Prefers owner when its handle exists and otherwise falls back to Main; with
                // neither, restore runs directly on the callback's thread.
                Form host = owner != null && owner.IsHandleCreated ? owner : Main;
                if (host != null && host.IsHandleCreated) host.BeginInvoke((Delegate)restore);
                else restore();

                // A null result only restores the button, with no message.
                if (r == null) return;
                if (!r.Ok)
                {
                    MessageBox.Show("检查更新失败：" + r.Message, "无忧证照管理系统", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                if (!r.HasUpdate)
                {
                    MessageBox.Show("当前已是最新版本 V" + Update.CurrentVersion, "无忧证照管理系统", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // The update dialog is shown only through a host's UI thread; without a host that
                // has a handle, no dialog appears.
                if (host != null && host.IsHandleCreated)
                {
                    host.BeginInvoke((Delegate)(Action)delegate
                    {
                        using (var dlg = new UpdateDialog(r.Info)) dlg.ShowDialog(host);
                    });
                }
            });
        }
    }
}
