/*
 * Appends lines tagged with a level and a timestamp to app.log in a logs folder beside the
 * executable, and echoes each line to the debugger. Debug, Info, Warn and Error all go through
 * Write, which creates the folder on first use and never throws to the caller.
 */
using System;
using System.IO;

namespace CertGuard.Core.Logging
{
    /// <summary>
    /// 日志：写到程序目录下 logs\app.log，同时输出到调试器；写文件失败静默忽略。
    /// </summary>
    public static class LogHelper
    {
        private static readonly object LockObj = new object();
        /// <summary>
        /// Based on the executable's folder, not on Db.LogsDirectory.
        /// </summary>
        private static readonly string LogDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");

        // 是否已经成功创建过目录
        private static bool _dirReady = false;

        private static void EnsureDir()
        {
            if (_dirReady) return;
            try
            {
                if (!Directory.Exists(LogDir)) Directory.CreateDirectory(LogDir);
                _dirReady = true;
            }
            catch
            {
                // 目录创建失败，下次写日志时再试
                _dirReady = false;
            }
        }

        private static void Write(string level, string message)
        {
            // Each line holds the level in square brackets, the local time to the second, and then
            // the message.
            string line = string.Format("[{0}] {1} {2}",
                level, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), message);

            // Debug.WriteLine is compiled away in builds that lack the DEBUG symbol.
            System.Diagnostics.Debug.WriteLine(line);

            EnsureDir();
            if (_dirReady)
            {
                try
                {
                    string logPath = Path.Combine(LogDir, "app.log");
                    // The lock stops appends from different threads of this process from
                    // interleaving.
                    lock (LockObj)
                    {
                        File.AppendAllText(logPath, line + Environment.NewLine);
                    }
                }
                catch
                {
                }
            }
        }

        public static void Debug(string message) { Write("DEBUG", message); }
        public static void Info(string message) { Write("INFO", message); }
        public static void Warn(string message) { Write("WARN", message); }
        public static void Error(string message) { Write("ERROR", message); }
    }
}
