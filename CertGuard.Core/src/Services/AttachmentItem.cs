/*
 * Carries one attachment for display: the link fields, the stored type code and the resolved file
 * path, plus read-only properties that format the size, detect images by extension and turn the
 * type code into a Chinese label.
 */
using System;
using System.Globalization;

namespace CertGuard.Core.Services
{
    /// <summary>附件列表项（关联 + 物理文件解析）。</summary>
    public sealed class AttachmentItem
    {
        public string Id = "";
        public string CertId = "";
        public string FileName = "";
        public string FileExt = "";
        public string ContentHash = "";
        public string AttachmentType = "other";     // original/copy/approval/annual/renewal/other
        public long FileSize;
        public string UploadedAt = "";
        public string AbsolutePath = "";

        public string SizeText
        {
            get
            {
                // With 1536 bytes: 1536/1024.0 = 1.5, giving "1.5 KB". 1024 bytes gives "1 KB".
                // The invariant culture keeps the dot as the decimal separator.
                if (FileSize < 1024) return FileSize.ToString(CultureInfo.InvariantCulture) + " B";
                if (FileSize < 1024 * 1024) return (FileSize / 1024.0).ToString("0.#", CultureInfo.InvariantCulture) + " KB";
                return (FileSize / 1024.0 / 1024.0).ToString("0.#", CultureInfo.InvariantCulture) + " MB";
            }
        }

        public bool IsImage
        {
            get
            {
                // A null extension is treated as empty. Matching ignores case, and the extension
                // must include its leading dot.
                var e = (FileExt ?? "").ToLowerInvariant();
                return e == ".jpg" || e == ".jpeg" || e == ".png" || e == ".bmp" || e == ".gif";
            }
        }

        public string TypeText
        {
            get
            {
                // Null or unknown codes fall through to the "other" label.
                switch (AttachmentType)
                {
                    case "original": return "证照原件";
                    case "copy": return "复印件";
                    case "approval": return "批文/批复";
                    case "annual": return "年审材料";
                    case "renewal": return "换证材料";
                    default: return "其他";
                }
            }
        }
    }
}
