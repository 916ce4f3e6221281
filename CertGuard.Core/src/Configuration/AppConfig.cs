/*
 * Holds every user setting as public get/set properties, which ConfigService reads from and writes
 * to config.json through JavaScriptSerializer. The constructor assigns a default to each property.
 * The serializer builds the object with that parameterless constructor and then sets only the keys
 * found in the file, so any setting missing from an older file keeps its constructor default. The
 * settings cover hotkeys, file search, the organizer panel, reminder timing, backup and printing.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;
using CertGuard.Core.Logging;

namespace CertGuard.Core.Configuration
{
    public class AppConfig
    {
        public string Hotkey { get; set; }
        public string ScreenshotHotkey { get; set; }
        public string ClipboardHotkey { get; set; }
        public List<string> SearchPaths { get; set; }
        public List<string> ExcludedDirs { get; set; }
        public bool StartWithWindows { get; set; }
        public string Theme { get; set; }
        public string Skin { get; set; }
        public int MaxResults { get; set; }
        public bool SearchContent { get; set; }
        public int SearchContentMaxKB { get; set; }
        public bool UseEverything { get; set; }
        public string EverythingUrl { get; set; }
        public List<string> DisabledPlugins { get; set; }
        public int BoxSchemaVersion { get; set; }
        public string OrganizerStyle { get; set; }
        public bool OrganizerAutoHide { get; set; }
        public string OrganizerDockEdge { get; set; }
        public int OrganizerDockWidth { get; set; }

        /// <summary>
        /// Every property is given a value here, including the ones declared below it. A property
        /// with no default would come back as null or zero after loading a file that lacks its key.
        /// </summary>
        public AppConfig()
        {
            Hotkey = "Ctrl+Alt+Space";
            ScreenshotHotkey = "Ctrl+Alt+A";
            ClipboardHotkey = "Ctrl+Alt+V";
            // Left empty on purpose: after each load, ConfigService.EnsureDefaults fills an empty
            // list with the Desktop and Documents folders.
            SearchPaths = new List<string>();
            // Entries are bare folder names, such as "bin" or ".git", not full paths.
            ExcludedDirs = new List<string> { "node_modules", "bin", "obj", ".git", "AppData", "Windows", "$Recycle.Bin", "System Volume Information" };
            StartWithWindows = false;
            Theme = "Light";
            Skin = "蓝鲸蓝";
            MaxResults = 50;
            SearchContent = true;
            SearchContentMaxKB = 64;
            UseEverything = false;
            // The default is a loopback address, and UseEverything defaults to off.
            EverythingUrl = "http://localhost:4333";
            DisabledPlugins = new List<string>();
            BoxSchemaVersion = 1;
            OrganizerStyle = "Dock";
            OrganizerAutoHide = false;
            OrganizerDockEdge = "Right";
            OrganizerDockWidth = 340;

            // —— 提醒中心监控 + 补发候选 ——
            RemindCheckTimes = "09:00";
            // The default quiet window runs past midnight: it starts at 22:00 and ends at 08:00
            // the next morning, so From is later than To.
            QuietFrom = "22:00";
            QuietTo = "08:00";
            MakeupMaxDays = 90;
            MergeThreshold = 10;
            // The three due thresholds rise from 30 to 90 to 365 days, so each band covers more
            // than the one before it.
            DueUrgentDays = 30;
            DueSoonDays = 90;
            DueApproachingDays = 365;
            // Kept as one comma-separated string rather than a list. The default holds eight day
            // counts, from 365 down to 1.
            DefaultReminderOffsets = "365,180,90,30,15,7,3,1";
            EnableSound = true;
            EnablePopup = true;

            // 备份
            AutoBackup = true;
            // A count of backup files to keep, not a number of days.
            BackupKeepCount = 30;
            BackupDirectory = "";
            MinimizeToTray = true;
            StartMinimized = false;
            LastBackupDate = "";
            // Starts false, so a new configuration has not finished the first-run guide.
            WizardDone = false;
            OrgDisplayName = "";
            PrintPurpose = "";
        }

        /// <summary>提醒检查时刻（逗号分隔 HH:mm）</summary>
        public string RemindCheckTimes { get; set; }
        /// <summary>免打扰起止（HH:mm）</summary>
        public string QuietFrom { get; set; }
        public string QuietTo { get; set; }
        /// <summary>补发候选最长过期天数</summary>
        public int MakeupMaxDays { get; set; }
        /// <summary>批量归集阈值（≥N 条可一键全选）</summary>
        public int MergeThreshold { get; set; }
        /// <summary>剩余紧急阈值（天）</summary>
        public int DueUrgentDays { get; set; }
        /// <summary>剩余即将到期阈值（天）</summary>
        public int DueSoonDays { get; set; }
        /// <summary>剩余接近到期阈值（天，含）</summary>
        public int DueApproachingDays { get; set; }
        /// <summary>默认提醒偏移（逗号分隔天）</summary>
        public string DefaultReminderOffsets { get; set; }
        public bool EnableSound { get; set; }
        public bool EnablePopup { get; set; }

        // —— 备份 ——
        /// <summary>启动时是否自动备份</summary>
        public bool AutoBackup { get; set; }
        /// <summary>备份保留个数</summary>
        public int BackupKeepCount { get; set; }
        /// <summary>备份输出目录</summary>
        public string BackupDirectory { get; set; }
        /// <summary>关闭/最小化时最小化到托盘（不退出）</summary>
        public bool MinimizeToTray { get; set; }
        /// <summary>启动后最小化到托盘（常驻模式）</summary>
        public bool StartMinimized { get; set; }
        /// <summary>最近一次自动备份日期（yyyy-MM-dd）</summary>
        public string LastBackupDate { get; set; }

        // —— 首次引导 / 打印信息 ——
        public bool WizardDone { get; set; }
        public string OrgDisplayName { get; set; }
        public string PrintPurpose { get; set; }
    }
}
