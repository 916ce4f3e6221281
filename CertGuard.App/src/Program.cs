/*
 * Starts the desktop app. With --selftest, it opens config read-only, initialises the database,
 * prints the SelfTest report and returns 0 or 1 without any UI. Otherwise, a named mutex plus a
 * byte-range file lock stop a second instance. Start then wires up config, database, plugins, the
 * daily backup, the tray, the main form and the reminder engine while a splash is shown. The
 * message loop runs on an ApplicationContext with no main form, so it lasts until Exit stops it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using CertGuard.Core;
using CertGuard.Core.Configuration;
using CertGuard.Core.Data;
using CertGuard.Core.Logging;
using CertGuard.Core.Plugins;
using CertGuard.Core.Services;
using DeskUi;

namespace CertGuard.App
{
    /// <summary>入口：单实例、闪屏、配置、建库、托盘、主界面与提醒引擎；消息循环随托盘常驻。</summary>
    internal static class Program
    {
        /// <summary>真正退出时为 true，主窗口不再缩回托盘。</summary>
        public static bool ForceExit;
        /// <summary>
        /// Because this context has no MainForm, closing windows never ends the loop; only
        /// ExitThread in Exit does.
        /// </summary>
        private static ApplicationContext _context;
        private static Mutex _mutex;
        /// <summary>
        /// Kept in a static field so the stream, and with it the byte lock, stays open for the life
        /// of the process.
        /// </summary>
        private static FileStream _instanceLock;

        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Contains("--selftest"))
            {
                ConfigService.ReadOnlySession = true;
                var cs = new ConfigService();
                cs.Load();
                Db.Init();
                string report = SelfTest.Run(cs.Current);
                Console.WriteLine(report);
                // The exit code depends only on whether the report contains "RESULT=PASS".
                return report.Contains("RESULT=PASS") ? 0 : 1;
            }

            bool created;
            _mutex = new Mutex(true, Branding.MutexName, out created);
            // Failing either check, the mutex or the file lock, is treated as another running
            // instance.
            if (!created || !LockInstanceFile())
            {
                MessageBox.Show("无忧证照管理系统已在运行，请在托盘图标中打开。", Branding.SoftName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 0;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var splash = new SplashForm();
            splash.Show();
            // DoEvents lets the splash paint before Start blocks the UI thread.
            Application.DoEvents();
            try { Start(args); }
            catch (Exception ex)
            {
                LogHelper.Error("启动失败: " + ex);
                MessageBox.Show("启动失败：" + ex.Message, Branding.SoftName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
            finally { splash.Close(); }
            // The first-run wizard runs after the splash closes and before the message loop
            // starts. It relies on Start having loaded the config.
            if (!AppServices.Cfg.WizardDone) AppServices.ShowWizard();
            Application.Run(_context);
            // KeepAlive keeps the mutex reachable until the loop ends, so garbage collection
            // cannot release it while the app runs.
            GC.KeepAlive(_mutex);
            return 0;
        }

        /// <summary>Mono 的命名 Mutex 只在本进程内可见：再锁住配置目录下一个文件的首字节，使单实例跨进程成立。</summary>
        private static bool LockInstanceFile()
        {
            try
            {
                Directory.CreateDirectory(ConfigService.ConfigDirectory);
                _instanceLock = new FileStream(Path.Combine(ConfigService.ConfigDirectory, "instance.lock"),
                    FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                // FileShare.ReadWrite lets a second process open the file; its Lock on the same
                // first byte then throws IOException, which makes this return false.
                _instanceLock.Lock(0, 1);
                return true;
            }
            catch (IOException) { return false; }
        }

        /// <summary>创建并连接各个部件（不进入消息循环）。</summary>
        internal static void Start(string[] args)
        {
            AppServices.Config = new ConfigService();
            AppServices.Config.Load();
            // The theme asks for the skin name each time through this delegate, so later config
            // changes are picked up without rewiring.
            UITheme.SkinNameProvider = () => AppServices.Cfg == null ? null : AppServices.Cfg.Skin;
            AppServicesHook.SaveConfig = AppServices.SaveConfig;

            // The database is initialised before the services that use it and before DailyBackup
            // copies it.
            Db.Init();
            ProductCatalogBridge.EnsureRegistered();
            AppServices.Update = new UpdateService();
            AppServices.Plugins = new PluginManager(Path.Combine(ConfigService.ConfigDirectory, "plugins"));
            // The plugin manager is built with the config directory's plugins folder, and the
            // plugins folder next to the executable is loaded.
            AppServices.Plugins.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plugins"));

            DailyBackup(AppServices.Cfg);
            UsageReport.FireOnce(Branding.SoftCode, Branding.SoftName, Branding.CurrentVersion, args);

            AppServices.Tray = new TrayManager();
            AppServices.Tray.Init();
            AppServices.Main = new MainForm();
            // Closing the main form ends the app unless Exit is already running; Exit sets
            // ForceExit first, so its own Close does not re-enter.
            AppServices.Main.FormClosed += delegate { if (!ForceExit) Exit(); };
            ReminderEngine.Raised += AppServices.OnReminder;
            ReminderEngine.Start(AppServices.Cfg);

            _context = new ApplicationContext();
            // Either the --minimized switch or the StartMinimized setting keeps the main form
            // hidden, leaving only the tray icon.
            bool minimized = args.Contains("--minimized") || AppServices.Cfg.StartMinimized;
            if (!minimized) AppServices.Main.Show();
        }

        /// <summary>每天首次启动时自动备份，并清理超出保留份数的旧备份。</summary>
        internal static void DailyBackup(AppConfig cfg)
        {
            string today = DateTime.Today.ToString("yyyy-MM-dd");
            // Skipped when there is no config, auto backup is off, or LastBackupDate already
            // equals today as a yyyy-MM-dd string.
            if (cfg == null || !cfg.AutoBackup || cfg.LastBackupDate == today) return;
            string dir, err;
            // On failure, LastBackupDate is left unchanged, so the next start on the same day
            // tries again.
            if (!BackupService.Backup(cfg, "auto", out dir, out err)) { LogHelper.Warn("自动备份失败: " + err); return; }
            cfg.LastBackupDate = today;
            AppServices.SaveConfig();
            // Old backups are pruned only after a successful backup and after the date is saved.
            BackupService.PurgeOld(cfg);
        }

        /// <summary>退出：停提醒、卸插件、存配置、撤托盘图标、结束消息循环。</summary>
        public static void Exit()
        {
            // Set before anything closes, so the main form's FormClosed handler does not call Exit
            // a second time.
            ForceExit = true;
            try { ReminderEngine.Stop(); } catch { }
            try { if (AppServices.Plugins != null) AppServices.Plugins.ShutdownAll(); } catch { }
            // Unlike the other steps, SaveConfig is not wrapped, so an exception here stops the
            // rest of the shutdown.
            AppServices.SaveConfig();
            try { if (AppServices.Tray != null) AppServices.Tray.Dispose(); } catch { }
            try { if (AppServices.Main != null && !AppServices.Main.IsDisposed) AppServices.Main.Close(); } catch { }
            // Mono 的 ExitThread 结束不了嵌套的模态循环（如在升级窗口里调用）：由 Main 启动的程序此时收尾已毕，直接结束进程。
            if (_mutex != null && Application.OpenForms.Cast<Form>().Any(f => f.Modal)) Environment.Exit(0);
            // Without a context (Start never finished), Application.Exit is used instead.
            if (_context != null) _context.ExitThread();
            else Application.Exit();
        }
    }
}
