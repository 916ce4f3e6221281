/*
 * Writes backups into folders named backup_ plus a timestamp and tag. Each holds a VACUUM INTO
 * copy of the database, a copy of the attachments tree, and a manifest recording version, schema,
 * the copy's SHA-256 and the file count. The backup root comes from the config, or the database's
 * default folder. PurgeOld keeps the newest folders that have a manifest and deletes the rest.
 * ReadManifest returns a folder's manifest text, or empty when there is none.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using CertGuard.Core.Configuration;
using CertGuard.Core.Data;
using CertGuard.Core.Logging;

namespace CertGuard.Core.Services
{
    /// <summary>备份：一致的数据库副本（VACUUM INTO）+ 附件 + manifest.txt（含 DB_SHA256）。</summary>
    public static class BackupService
    {
        private const string Prefix = "backup_";

        public static string Root(AppConfig cfg)
        {
            // An empty BackupDirectory setting counts as unset and falls back to the default
            // folder.
            return cfg != null && !string.IsNullOrEmpty(cfg.BackupDirectory) ? cfg.BackupDirectory : Db.BackupDirectory;
        }

        public static bool Backup(AppConfig cfg, string tag, out string dir, out string error)
        {
            dir = null;
            error = null;
            try
            {
                string root = Root(cfg);
                Directory.CreateDirectory(root);
                // The name looks like backup_20240131_083000_auto, and an empty tag becomes
                // "manual". The manifest's TAG line below, however, uses the raw tag.
                string name = Prefix + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + (string.IsNullOrEmpty(tag) ? "manual" : tag);
                dir = Path.Combine(root, name);
                // If two backups land in the same second, the second one gets _2, then _3, and so
                // on, so a new empty folder is always used.
                for (int i = 2; Directory.Exists(dir); i++) dir = Path.Combine(root, name + "_" + i);
                Directory.CreateDirectory(dir);

                string dbCopy = Path.Combine(dir, "certificates.db");
                // VACUUM INTO writes a consistent copy of the live database; the fresh folder
                // ensures the target file does not exist yet.
                Db.Execute("VACUUM INTO @p", Db.P("@p", dbCopy));
                int files = CopyTree(Db.AttachmentsDirectory, Path.Combine(dir, "attachments"));

                string sha;
                // The hash is taken from the copy, not from the live file, so it matches what is
                // stored in this folder.
                using (var s = SHA256.Create())
                using (var fs = File.OpenRead(dbCopy))
                    sha = string.Concat(s.ComputeHash(fs).Select(b => b.ToString("x2")));
                var sb = new StringBuilder();
                sb.AppendLine("PRODUCT=" + Branding.SoftCode + " " + Branding.SoftName);
                sb.AppendLine("VERSION=" + Branding.CurrentVersion);
                sb.AppendLine("CREATED=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                sb.AppendLine("TAG=" + tag);
                sb.AppendLine("SCHEMA_VERSION=" + Db.SchemaVersion);
                sb.AppendLine("DB_FILE=certificates.db");
                sb.AppendLine("DB_SHA256=" + sha);
                sb.AppendLine("ATTACHMENT_FILES=" + files);
                // The manifest is written last, as UTF-8 without a BOM. PurgeOld only counts
                // folders that have one.
                File.WriteAllText(Path.Combine(dir, "manifest.txt"), sb.ToString(), new UTF8Encoding(false));
                LogHelper.Info("备份完成: " + dir);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                LogHelper.Error("备份失败: " + ex.Message);
                return false;
            }
        }

        public static string ReadManifest(string dir)
        {
            string p = Path.Combine(dir ?? "", "manifest.txt");
            // A missing folder or manifest gives an empty string instead of an error.
            return File.Exists(p) ? File.ReadAllText(p) : "";
        }

        /// <summary>只保留最新的 BackupKeepCount 份，返回删掉的份数。</summary>
        public static int PurgeOld(AppConfig cfg)
        {
            string root = Root(cfg);
            if (!Directory.Exists(root)) return 0;
            // A missing config or a count below 1 falls back to keeping 30 backups.
            int keep = cfg == null || cfg.BackupKeepCount < 1 ? 30 : cfg.BackupKeepCount;
            // Only folders with a manifest are considered. Sorting names in descending ordinal
            // order puts the newest first, because the timestamp has a fixed width. For example,
            // keeping 2 of three folders deletes only the oldest.
            var old = new DirectoryInfo(root).GetDirectories(Prefix + "*")
                .Where(d => File.Exists(Path.Combine(d.FullName, "manifest.txt")))
                .OrderByDescending(d => d.Name, StringComparer.Ordinal).Skip(keep).ToList();
            int removed = 0;
            foreach (var d in old)
            {
                try { d.Delete(true); removed++; }
                catch (Exception ex) { LogHelper.Warn("清理旧备份失败: " + ex.Message); }
            }
            return removed;
        }

        private static int CopyTree(string from, string to)
        {
            if (string.IsNullOrEmpty(from) || !Directory.Exists(from)) return 0;
            int n = 0;
            foreach (string f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                // The relative path is found by cutting off the source root and any leading
                // separators, so subfolders such as 3f/ are recreated under the target.
                string target = Path.Combine(to, f.Substring(from.Length).TrimStart(Path.DirectorySeparatorChar, '/'));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // Existing files at the target are overwritten.
                File.Copy(f, target, true);
                n++;
            }
            return n;
        }
    }
}
