/*
 * Loads ledger rows from an .xlsx file through SheetReader, or from a CSV/TXT file through
 * ReadCsv. The first non-blank row is the header, and BuildMap maps its texts to field keys.
 * Import then takes a backup, which must succeed before any row is written. Each remaining
 * non-blank row goes to SaveRow, which builds a Certificate, normalizes dates with NormDate and
 * saves it through CertificateService. Per-row outcomes collect in ImportResult, and a reminder
 * check runs once at the end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using CertGuard.Core.Configuration;
using CertGuard.Core.Logging;
using CertGuard.Core.Models;

namespace CertGuard.Core.Services
{
    /// <summary>导入结果：成功 / 失败条数与失败行原因。</summary>
    public sealed class ImportResult
    {
        public int Total;
        public int Ok;
        public int Fail;
        public readonly List<string> Errors = new List<string>();
        public string BackupDir = "";

        public string Summary()
        {
            var sb = new StringBuilder();
            sb.Append("共读取 ").Append(Total).Append(" 行：成功导入 ").Append(Ok).Append(" 条，失败 ").Append(Fail).Append(" 条。");
            if (!string.IsNullOrEmpty(BackupDir)) sb.Append("\r\n导入前备份：").Append(BackupDir);
            // Lists at most the first 10 row errors. With 13 errors, the last 3 are reduced to a
            // single count line.
            for (int i = 0; i < Errors.Count && i < 10; i++) sb.Append("\r\n· ").Append(Errors[i]);
            if (Errors.Count > 10) sb.Append("\r\n…其余 ").Append(Errors.Count - 10).Append(" 条略");
            return sb.ToString();
        }
    }

    /// <summary>从 Excel（.xlsx）或 CSV 导入台账：首个非空行为表头，每行按新增证照保存。</summary>
    public static class ImportService
    {
        /// <summary>字段键 → 可识别的表头（含台账导出的全部表头）。</summary>
        private static readonly string[][] Aliases =
        {
            new[] { "internal_no", "内部编号" },
            new[] { "name", "证照名称", "证书名称", "证件名称", "名称" },
            new[] { "cert_no", "证照编号", "证书编号", "证号", "编号" },
            new[] { "subject", "证照主体", "持证主体", "主体", "单位" },
            new[] { "category", "分类", "证照分类", "类别" },
            new[] { "department", "管理部门", "所属部门", "部门" },
            new[] { "owner", "责任人", "负责人", "管理人" },
            new[] { "phone", "联系电话", "电话" },
            new[] { "authority", "发证机关", "发证单位" },
            new[] { "issue", "发证日期", "发证日" },
            new[] { "expire", "到期日期", "有效期至", "到期日", "有效期" },
            new[] { "remain", "剩余天数" },
            new[] { "status", "状态" },
            new[] { "risk", "风险等级" },
            new[] { "importance", "重要度" },
            new[] { "keep", "保管位置" },
            new[] { "cost", "费用(元)", "费用" },
            new[] { "remark", "备注" },
        };

        /// <summary>
        /// Returns a map from field key to zero-based column index. Headers are trimmed and
        /// full-width parentheses become ASCII ones, so "费用（元）" matches "费用(元)". Matching is exact.
        /// The search starts at index 1 of each alias array, so a key itself such as "name" is
        /// never accepted as a header.
        /// </summary>
        public static Dictionary<string, int> BuildMap(string[] headers)
        {
            var map = new Dictionary<string, int>();
            for (int c = 0; headers != null && c < headers.Length; c++)
            {
                string h = (headers[c] ?? "").Trim().Replace("（", "(").Replace("）", ")");
                foreach (var a in Aliases)
                    if (!map.ContainsKey(a[0]) && Array.IndexOf(a, h, 1) > 0) { map[a[0]] = c; break; }
            }
            return map;
        }

        /// <summary>日期归一为 yyyy-MM-dd；Excel 序列号、中文日期、编辑窗口认可的格式都认；长期原样返回；认不出原样返回。</summary>
        public static string NormDate(string text)
        {
            string s = (text ?? "").Trim();
            // Empty text and the two perpetual markers pass through unchanged for the caller to
            // handle.
            if (s.Length == 0 || s == "长期" || s == "长期有效") return s;
            double serial;
            // Short numeric text is read as an Excel day serial counted from the base date
            // 1899-12-30. Math.Floor drops any fractional time part, so "45.75" gives the same day
            // as "45", and "1" gives the day after the base. The length limit keeps any
            // eight-digit yyyyMMdd value out of this branch.
            if (s.Length < 8 && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out serial) && serial > 0 && serial < 2958466)
                return new DateTime(1899, 12, 30).AddDays(Math.Floor(serial)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            string[] formats = { "yyyy-MM-dd", "yyyy/M/d", "yyyy/MM/dd", "yyyy.M.d", "yyyyMMdd", "yyyy-M-d", "yyyy年M月d日", "yyyy-MM-dd HH:mm:ss", "yyyy/M/d H:mm:ss" };
            DateTime dt;
            // Tries exact formats under the invariant culture. The single-letter M and d patterns
            // accept one or two digits. Anything else is returned as typed, so SaveRow can report
            // it.
            if (DateTime.TryParseExact(s, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                return dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            return s;
        }

        /// <summary>
        /// Returns false with error set only for failures before any row is saved: unknown
        /// extension, missing or unreadable file, no data, no name column, or a failed backup. Once
        /// rows are processed it returns true even if every row failed, and the per-row outcome is
        /// in result.
        /// </summary>
        public static bool Import(string path, AppConfig cfg, out ImportResult result, out string error)
        {
            result = new ImportResult();
            error = null;
            List<string[]> rows;
            // The extension is lower-cased, so ".XLSX" and ".Csv" are accepted too.
            string ext = Path.GetExtension(path ?? "").ToLowerInvariant();
            if (ext == ".xlsx")
            {
                if (!SheetReader.Read(path, out rows, out error)) return false;
            }
            else if (ext == ".csv" || ext == ".txt")
            {
                if (!File.Exists(path)) { error = "文件不存在：" + path; return false; }
                rows = ReadCsv(File.ReadAllText(path, Encoding.UTF8));
            }
            else { error = "只支持 .xlsx / .csv 文件"; return false; }

            // The header is the first row with any non-whitespace cell, so blank lines above the
            // table are skipped.
            int head = rows.FindIndex(r => Array.Exists(r, x => !string.IsNullOrWhiteSpace(x)));
            if (head < 0) { error = "文件里没有数据"; return false; }
            var map = BuildMap(rows[head]);
            if (!map.ContainsKey("name")) { error = "没有识别到「证照名称」列，请检查表头"; return false; }

            string dir, berr;
            // The backup runs after header validation and before the first save. A file without a
            // recognizable name column never triggers a backup, and a failed backup stops the
            // import before any row is saved.
            if (!BackupService.Backup(cfg, "import", out dir, out berr)) { error = "导入前备份失败：" + berr; return false; }
            result.BackupDir = dir;

            for (int i = head + 1; i < rows.Count; i++)
            {
                string[] r = rows[i];
                // Blank rows are skipped and do not count toward Total.
                if (!Array.Exists(r, x => !string.IsNullOrWhiteSpace(x))) continue;
                result.Total++;
                string reason;
                // The reported row number i + 1 is the 1-based position in the list returned by
                // the reader, with the header included.
                if (SaveRow(r, map, cfg, out reason)) result.Ok++;
                else { result.Fail++; result.Errors.Add("第 " + (i + 1) + " 行：" + reason); }
            }
            LogHelper.Info("导入台账 " + Path.GetFileName(path) + "：成功 " + result.Ok + "，失败 " + result.Fail);
            // A failure in the reminder check is only logged. The rows are already saved, and
            // Import still returns true.
            try { ReminderEngine.CheckNow(cfg); }
            catch (Exception ex) { LogHelper.Warn("导入后提醒检查失败: " + ex.Message); }
            return true;
        }

        private static bool SaveRow(string[] r, Dictionary<string, int> map, AppConfig cfg, out string reason)
        {
            // A key with no mapped column and a row shorter than the header both read as an empty
            // string. Values are trimmed.
            Func<string, string> get = k => { int c; return map.TryGetValue(k, out c) && c < r.Length ? (r[c] ?? "").Trim() : ""; };
            var c0 = new Certificate
            {
                Name = get("name"), CertNo = get("cert_no"), SubjectName = get("subject"), CategoryName = get("category"),
                OrgName = get("department"), OwnerName = get("owner"), Phone = get("phone"), IssuingAuthority = get("authority"),
                KeepLocation = get("keep"), Remark = get("remark"), Importance = ImportanceKey(get("importance"))
            };
            string expire = NormDate(get("expire"));
            // A perpetual marker in the expiry column sets IsPerpetual and clears ExpireDate.
            c0.IsPerpetual = expire == "长期" || expire == "长期有效";
            c0.ExpireDate = c0.IsPerpetual ? "" : expire;
            c0.IssueDate = NormDate(get("issue"));
            DateTime d;
            // Re-parses NormDate's result strictly. Recognized dates are already yyyy-MM-dd, so
            // only text that NormDate left unchanged fails here, and the row is rejected with that
            // text in the reason.
            if (c0.ExpireDate.Length > 0 && !DateTime.TryParseExact(c0.ExpireDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
            { reason = "到期日期无法识别（" + c0.ExpireDate + "）"; return false; }
            if (c0.IssueDate.Length > 0 && !DateTime.TryParseExact(c0.IssueDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
            { reason = "发证日期无法识别（" + c0.IssueDate + "）"; return false; }
            decimal yuan;
            // Cost is read as yuan and stored in hundredths, rounded by decimal Math.Round, which
            // rounds to even at midpoints. "12.345" gives 1234.5 and then 1234. "1,200" gives
            // 120000. A zero, negative or unparsable cost leaves CostAmount unset.
            if (decimal.TryParse(get("cost"), NumberStyles.Number, CultureInfo.InvariantCulture, out yuan) && yuan > 0)
                c0.CostAmount = (long)Math.Round(yuan * 100m);
            return CertificateService.Save(c0, cfg, out reason);
        }

        /// <summary>
        /// Accepts the Chinese label or the English key, case-sensitive. Everything else, blank
        /// included, becomes normal.
        /// </summary>
        private static string ImportanceKey(string s)
        {
            if (s == "关键" || s == "critical") return "critical";
            if (s == "重要" || s == "important") return "important";
            return "normal";
        }

        /// <summary>CSV：逗号分隔，双引号包裹的字段可含逗号、换行与成对引号。</summary>
        private static List<string[]> ReadCsv(string text)
        {
            // Parses character by character as a small state machine, where quoted tracks whether
            // the cursor is inside quotes. A byte-order mark outside quotes is dropped wherever it
            // appears.
            var rows = new List<string[]>();
            var row = new List<string>();
            var cell = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                if (quoted)
                {
                    // Inside quotes, a doubled quote emits one literal quote and skips its
                    // partner. A single quote closes the quoted part.
                    if (ch == '"' && i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                    else if (ch == '"') quoted = false;
                    else cell.Append(ch);
                }
                else if (ch == '"') quoted = true;
                else if (ch == ',') { row.Add(cell.ToString()); cell.Clear(); }
                else if (ch == '\r' || ch == '\n')
                {
                    // CRLF is consumed as one break, and a lone CR or LF also ends the row. An
                    // empty line therefore yields a row with one empty cell, which Import treats
                    // as blank.
                    if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                    row.Add(cell.ToString()); cell.Clear();
                    rows.Add(row.ToArray()); row.Clear();
                }
                else if (ch != '\uFEFF') cell.Append(ch);
            }
            // Flushes a last row that has no trailing newline. Text that ends in a newline leaves
            // both cell and row empty, so no extra row is added.
            if (cell.Length > 0 || row.Count > 0) { row.Add(cell.ToString()); rows.Add(row.ToArray()); }
            return rows;
        }
    }
}
