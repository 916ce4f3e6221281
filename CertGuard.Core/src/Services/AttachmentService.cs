/*
 * Stores certificate attachments by content. Add hashes the file, writes it once under a
 * hash-based path, and records a shared attachment_blob row with a reference count plus a
 * cert_attachment link for each upload. Delete and PurgeForCertificate remove links and lower
 * counts inside a transaction. RemoveUnusedBlobs then deletes every blob whose count has reached
 * zero or below, along with its file. Count and List report only links marked current and not
 * deleted.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using CertGuard.Core.Data;
using CertGuard.Core.Logging;

namespace CertGuard.Core.Services
{
    /// <summary>
    /// 附件：按内容 SHA-256 寻址，相同字节只存一份（attachment_blob + ref_count），
    /// 每次上传是一条 cert_attachment 关联。
    /// </summary>
    public static class AttachmentService
    {
        /// <summary>
        /// Keys and TypeNames are parallel arrays: TypeKeyOf maps a display name to the key at the
        /// same index. Any unknown name maps to "other".
        /// </summary>
        private static readonly string[] Keys = { "original", "copy", "approval", "annual", "renewal", "other" };
        public static readonly string[] TypeNames = { "证照原件", "复印件", "批文/批复", "年审材料", "换证材料", "其他" };

        public static string TypeKeyOf(string typeName)
        {
            int i = Array.IndexOf(TypeNames, typeName);
            return i < 0 ? "other" : Keys[i];
        }

        /// <summary>
        /// A failed file does not stop the loop. The return value counts successes, and failed
        /// collects entries shaped like name（reason）.
        /// </summary>
        public static int AddMany(string certId, IEnumerable<string> files, string typeKey, out List<string> failed)
        {
            failed = new List<string>();
            int ok = 0;
            foreach (string f in files)
            {
                string error;
                if (Add(certId, f, typeKey, out error)) ok++;
                else failed.Add(Path.GetFileName(f) + "（" + error + "）");
            }
            return ok;
        }

        public static bool Add(string certId, string path, string typeKey, out string error)
        {
            error = "";
            try
            {
                // Without a certificate id there is nothing to link to, so this is rejected before
                // the file is read.
                if (string.IsNullOrEmpty(certId)) { error = "请先保存证照"; return false; }
                if (!File.Exists(path)) { error = "文件不存在"; return false; }
                // The whole file is read into memory once and used for both the hash and the
                // write.
                byte[] data = File.ReadAllBytes(path);
                string hash;
                using (var sha = SHA256.Create()) hash = Hex(sha.ComputeHash(data));
                // 存储文件名 = 内容哈希 + 原扩展名，系统才能按类型打开；相同字节沿用已存的那一份。
                string rel = Db.Scalar("SELECT storage_path FROM attachment_blob WHERE content_hash=@h", Db.P("@h", hash)) as string
                    ?? Path.Combine(hash.Substring(0, 2), hash + Path.GetExtension(path));
                string abs = Path.Combine(Db.AttachmentsDirectory, rel);
                string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // The file is written only when missing, so a repeated upload of the same bytes
                // does no disk write.
                if (!File.Exists(abs))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(abs));
                    File.WriteAllBytes(abs, data);
                }
                Db.Transaction((cn, tx) =>
                {
                    // INSERT OR IGNORE starts a new blob at 0, and the UPDATE then adds one. A new
                    // blob ends at 1, an existing one goes up by one, and both steps commit
                    // together with the link row.
                    Db.Exec(cn, tx, "INSERT OR IGNORE INTO attachment_blob(content_hash,storage_path,file_size,ref_count,created_at) VALUES(@h,@p,@s,0,@now)",
                        Db.P("@h", hash), Db.P("@p", rel), Db.P("@s", data.LongLength), Db.P("@now", now));
                    Db.Exec(cn, tx, "UPDATE attachment_blob SET ref_count=ref_count+1 WHERE content_hash=@h", Db.P("@h", hash));
                    // Each upload gets a fresh GUID (32 hex digits) as its id and is marked
                    // current and not deleted; an empty type key is stored as "other".
                    Db.Exec(cn, tx, "INSERT INTO cert_attachment(id,cert_id,content_hash,file_name,file_ext,file_size,attachment_type,is_current,is_deleted,uploaded_at) VALUES(@id,@c,@h,@n,@e,@s,@t,1,0,@now)",
                        Db.P("@id", Guid.NewGuid().ToString("N")), Db.P("@c", certId), Db.P("@h", hash), Db.P("@n", Path.GetFileName(path)),
                        Db.P("@e", Path.GetExtension(path)), Db.P("@s", data.LongLength), Db.P("@t", string.IsNullOrEmpty(typeKey) ? "other" : typeKey), Db.P("@now", now));
                });
                LogHelper.Info("上传附件 " + Path.GetFileName(path) + " → " + certId);
                return true;
            }
            catch (Exception ex)
            {
                error = "上传失败：" + ex.Message;
                LogHelper.Error("上传附件失败: " + ex.Message);
                return false;
            }
        }

        /// <summary>与台账附件列同一口径。</summary>
        public static int Count(string certId)
        {
            // Counts only links that are current and not deleted, the same filter List uses.
            return Db.Count("SELECT COUNT(1) FROM cert_attachment WHERE cert_id=@c AND is_deleted=0 AND is_current=1", Db.P("@c", certId));
        }

        public static List<AttachmentItem> List(string certId)
        {
            var list = new List<AttachmentItem>();
            // The LEFT JOIN keeps links whose blob row is missing; those come back with an empty
            // storage_path, which becomes an empty AbsolutePath.
            DataTable dt = Db.Query("SELECT a.id,a.cert_id,a.file_name,a.file_ext,a.content_hash,a.attachment_type,a.file_size,a.uploaded_at,IFNULL(b.storage_path,'') AS storage_path " +
                "FROM cert_attachment a LEFT JOIN attachment_blob b ON b.content_hash=a.content_hash " +
                "WHERE a.cert_id=@c AND a.is_deleted=0 AND a.is_current=1 ORDER BY a.uploaded_at, a.rowid", Db.P("@c", certId));
            foreach (DataRow r in dt.Rows)
            {
                string rel = Convert.ToString(r["storage_path"]);
                list.Add(new AttachmentItem
                {
                    Id = Convert.ToString(r["id"]), CertId = Convert.ToString(r["cert_id"]), FileName = Convert.ToString(r["file_name"]),
                    FileExt = Convert.ToString(r["file_ext"]), ContentHash = Convert.ToString(r["content_hash"]),
                    AttachmentType = Convert.ToString(r["attachment_type"]), FileSize = Convert.ToInt64(r["file_size"]),
                    UploadedAt = Convert.ToString(r["uploaded_at"]),
                    AbsolutePath = rel.Length == 0 ? "" : Path.Combine(Db.AttachmentsDirectory, rel)
                });
            }
            return list;
        }

        /// <summary>删除一条关联：引用计数减一，没人再用的存储才删掉。</summary>
        public static bool Delete(string attachmentId, out string error)
        {
            error = "";
            try
            {
                // The hash is read before the transaction; an unknown id returns false without
                // touching any counts.
                object h = Db.Scalar("SELECT content_hash FROM cert_attachment WHERE id=@id", Db.P("@id", attachmentId));
                if (h == null || h == DBNull.Value) { error = "附件不存在"; return false; }
                Db.Transaction((cn, tx) =>
                {
                    Db.Exec(cn, tx, "DELETE FROM cert_attachment WHERE id=@id", Db.P("@id", attachmentId));
                    // Exactly one reference is removed for the one deleted link.
                    Db.Exec(cn, tx, "UPDATE attachment_blob SET ref_count=ref_count-1 WHERE content_hash=@h", Db.P("@h", h));
                });
                // Runs after the commit and sweeps every blob at zero or below, not only this one.
                RemoveUnusedBlobs();
                return true;
            }
            catch (Exception ex) { error = "删除失败：" + ex.Message; return false; }
        }

        /// <summary>彻底删除证照时：去掉它的全部关联，并清理没人再用的存储。</summary>
        public static void PurgeForCertificate(string certId)
        {
            Db.Transaction((cn, tx) =>
            {
                // Each affected blob loses as many references as this certificate has links to it.
                // For example, a blob at 3 with two links from this certificate drops to 1. This
                // must run before the DELETE, because the subquery counts the links about to be
                // removed.
                Db.Exec(cn, tx, "UPDATE attachment_blob SET ref_count=ref_count-(SELECT COUNT(1) FROM cert_attachment a WHERE a.content_hash=attachment_blob.content_hash AND a.cert_id=@c) " +
                    "WHERE content_hash IN (SELECT content_hash FROM cert_attachment WHERE cert_id=@c)", Db.P("@c", certId));
                Db.Exec(cn, tx, "DELETE FROM cert_attachment WHERE cert_id=@c", Db.P("@c", certId));
            });
            RemoveUnusedBlobs();
        }

        private static void RemoveUnusedBlobs()
        {
            DataTable dt = Db.Query("SELECT content_hash, storage_path FROM attachment_blob WHERE ref_count<=0");
            foreach (DataRow r in dt.Rows)
            {
                // The blob row is removed even if deleting its file fails, which is only logged.
                // File.Delete does not throw for a file that is already gone.
                try { File.Delete(Path.Combine(Db.AttachmentsDirectory, Convert.ToString(r["storage_path"]))); }
                catch (Exception ex) { LogHelper.Warn("删除附件文件失败: " + ex.Message); }
                Db.Execute("DELETE FROM attachment_blob WHERE content_hash=@h", Db.P("@h", r["content_hash"]));
            }
        }

        private static string Hex(byte[] b)
        {
            var sb = new StringBuilder(b.Length * 2);
            // Two lowercase hex digits per byte, so a 32-byte SHA-256 becomes 64 characters.
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }
    }
}
