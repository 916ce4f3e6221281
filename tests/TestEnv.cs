/*
 * Redirects the program's storage to a fresh temporary home once per test process and opens the
 * database there. Test classes call Init so the static constructor runs before they touch data,
 * and page tests also call InitApp to load the app configuration once.
 */
using System;
using System.IO;
using CertGuard.Core.Configuration;
using CertGuard.Core.Data;

namespace CertGuard.Tests
{
    /// <summary>Points the program's data and config folders at a temporary home before first use.</summary>
    public static class TestEnv
    {
        public static readonly AppConfig Cfg;

        static TestEnv()
        {
            string home = Path.Combine(Path.GetTempPath(), "certguard-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            // HOME and the XDG folders are set before Db.Init, so the database and config files
            // are created under the temporary home.
            Environment.SetEnvironmentVariable("HOME", home);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, ".local", "share"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
            Environment.SetEnvironmentVariable("RCW_USAGE_OFF", "1");
            Db.Init();
            Cfg = new AppConfig();
        }

        /// <summary>
        /// Empty on purpose: calling it makes the static constructor run first.
        /// </summary>
        public static void Init() { }

        /// <summary>The program's own configuration, loaded from the temporary home.</summary>
        public static void InitApp()
        {
            // The configuration is loaded only once, and later calls keep it.
            if (CertGuard.App.AppServices.Config != null) return;
            CertGuard.App.AppServices.Config = new ConfigService();
            CertGuard.App.AppServices.Config.Load();
        }
    }
}
