/*
 * Loads and saves the single AppConfig as JSON in a per-user folder under ApplicationData. Call
 * Load before using Current, because Current stays null until Load runs. A missing or unreadable
 * file is replaced by defaults and written back to disk. Save logs its failures instead of
 * throwing them. The static ReadOnlySession flag blocks every write.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;
using CertGuard.Core.Logging;

namespace CertGuard.Core.Configuration
{
    public class ConfigService
    {
        public static readonly string ConfigDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            Branding.ConfigFolderName);
        private static readonly string ConfigFile = Path.Combine(ConfigDirectory, "config.json");

        private readonly JavaScriptSerializer _serializer = new JavaScriptSerializer();
        /// <summary>
        /// Null until Load has run. Current returns this same instance, so callers change it in
        /// place and then call Save.
        /// </summary>
        private AppConfig _config;
        /// <summary>
        /// Static, so it applies to every instance. It blocks Save and also the .bak copy made in
        /// Load.
        /// </summary>
        public static bool ReadOnlySession;

        public AppConfig Current => _config;

        public void Load()
        {
            if (!Directory.Exists(ConfigDirectory))
            {
                Directory.CreateDirectory(ConfigDirectory);
            }

            if (File.Exists(ConfigFile))
            {
                try
                {
                    string json = File.ReadAllText(ConfigFile);
                    // The fallback covers a null result from the deserializer, for example a file
                    // that holds only null.
                    _config = _serializer.Deserialize<AppConfig>(json) ?? new AppConfig();
                    EnsureDefaults();
                    // Returning here skips Save, so a file that loaded correctly is not rewritten.
                    return;
                }
                catch (Exception ex)
                {
                    // A read or parse failure falls through to the defaults. The unreadable file is
                    // first kept as config.json.bak, since the Save below overwrites it unless the
                    // session is read-only.
                    LogHelper.Error($"读取配置失败，使用默认配置: {ex.Message}");
                    try { if (!ReadOnlySession) File.Copy(ConfigFile, ConfigFile + ".bak", true); } catch { }
                }
            }

            // Reached when the file is missing or could not be read. Saving the defaults lets the
            // next start find a file.
            _config = new AppConfig();
            EnsureDefaults();
            Save();
        }

        private void EnsureDefaults()
        {
            if (_config.SearchPaths == null) _config.SearchPaths = new System.Collections.Generic.List<string>();
            // An empty list gets refilled on every load, so clearing all search paths brings
            // Desktop and Documents back.
            if (_config.SearchPaths.Count == 0)
            {
                var desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                if (!string.IsNullOrEmpty(desktop)) _config.SearchPaths.Add(desktop);
                var documents = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                if (!string.IsNullOrEmpty(documents)) _config.SearchPaths.Add(documents);
            }
            // A null list becomes empty here and does not get the constructor's default folder
            // names back.
            if (_config.ExcludedDirs == null) _config.ExcludedDirs = new System.Collections.Generic.List<string>();
            if (_config.DisabledPlugins == null) _config.DisabledPlugins = new System.Collections.Generic.List<string>();
        }

        public void Save()
        {
            if (ReadOnlySession) return;
            try
            {
                if (!Directory.Exists(ConfigDirectory))
                {
                    Directory.CreateDirectory(ConfigDirectory);
                }
                string json = _serializer.Serialize(_config);
                // Each save overwrites the whole file.
                File.WriteAllText(ConfigFile, json);
            }
            catch (Exception ex)
            {
                LogHelper.Error($"保存配置失败: {ex.Message}");
            }
        }
    }
}
