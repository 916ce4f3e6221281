/*
 * Reads the first worksheet of an .xlsx file into rows of trimmed cell strings, using only
 * built-in .NET classes. Read opens the file through the nested ZipReader, which loads all the
 * bytes and indexes the central directory. It then parses the shared-string table, finds the first
 * sheet's path through the workbook relationships, and turns each row element into a string array.
 * ZipReader keeps its bytes and index in static fields that each Open replaces, so concurrent or
 * overlapping Read calls would share that state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;

namespace CertGuard.Core.Services
{
    /// <summary>
    /// 最小化 xlsx（OOXML）读取器：只读取首个工作表的数据行。
    /// 用于解析不带样式的"平面表"。
    /// xlsx 本质是一个 zip 包里的 XML；这里自行解析 zip 目录，用 DeflateStream 解压，
    /// 不依赖任何外部库，保证离线绿色运行。
    ///
    /// 已知局限：不处理合并单元格、不解析日期样式（单元格原样返回字符串值）。
    /// </summary>
    public static class SheetReader
    {
        /// <summary>读取首个工作表，返回每行的原始字符串单元格。</summary>
        public static bool Read(string path, out List<string[]> rows, out string error)
        {
            // Both out values are set first, so callers get a non-null list and a null error even
            // when a later step fails.
            rows = new List<string[]>();
            error = null;
            try
            {
                if (!File.Exists(path)) { error = "文件不存在：" + path; return false; }

                // 直接读整个 xlsx，自实现 zip 读取（.NET 4.0 没有 ZipArchive）。
                if (!ZipReader.Open(path, out error)) return false;

                // 1) 共享字符串表
                byte[] ssData = ZipReader.ReadEntry("xl/sharedStrings.xml");
                // Without sharedStrings.xml the list is empty, and every shared-string cell then
                // reads as "".
                List<string> shared = ssData == null ? new List<string>() : ParseSharedStrings(ssData);

                // 2) 首个工作表（按 workbook.xml -> r:id 精确定位，兼容 xlsx 内 sheet 命名各异的情况）
                string sheetEntry = ResolveFirstSheet();
                byte[] sheetData = ZipReader.ReadEntry(sheetEntry);
                if (sheetData == null) { error = "未找到工作表数据（文件可能不是标准 xlsx，或工作表为空）。"; return false; }

                ParseSheet(sheetData, shared, rows);
                // A sheet whose rows are all empty is reported as an error, not as an empty
                // success.
                if (rows.Count == 0) { error = "工作表里没有数据。"; return false; }
                return true;
            }
            catch (Exception ex)
            {
                // Any exception from parsing or decompression becomes an error message, so Read
                // itself does not throw.
                error = "读取 Excel 失败：" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// 解析第一个工作表在 xl/ 下的实际路径。
        /// 优先走 workbook.xml 的 sheets/sheet/@r:id -> xl/_rels/workbook.xml.rels -> Target。
        /// 解析失败时回退到常见的 xl/worksheets/sheet1.xml。
        /// </summary>
        static string ResolveFirstSheet()
        {
            try
            {
                byte[] wbData = ZipReader.ReadEntry("xl/workbook.xml");
                byte[] relsData = ZipReader.ReadEntry("xl/_rels/workbook.xml.rels");
                // Both the workbook and its relationships file are needed. If either is missing,
                // the fixed fallback path is used.
                if (wbData != null && relsData != null)
                {
                    string rid = null;
                    var wb = Load(wbData);
                    var wns = new XmlNamespaceManager(wb.NameTable);
                    wns.AddNamespace("m", "http://schemas.openxmlformats.org/spreadsheetml/2006/main");
                    wns.AddNamespace("r", "http://schemas.openxmlformats.org/officeDocument/2006/relationships");
                    // The attribute lookup uses the qualified name "r:id". If no sheet node or
                    // attribute is found, rid stays null and the first Relationship with a Target
                    // is taken.
                    XmlNode sheetNode = wb.SelectSingleNode("//m:sheets/m:sheet", wns);
                    if (sheetNode != null && sheetNode.Attributes["r:id"] != null)
                        rid = sheetNode.Attributes["r:id"].Value;

                    var rels = Load(relsData);
                    foreach (XmlNode rel in rels.SelectNodes("//*[local-name()='Relationship']"))
                    {
                        if (rel.Attributes["Id"] == null) continue;
                        if (rid != null && rel.Attributes["Id"].Value != rid) continue;
                        string target = rel.Attributes["Target"] == null ? null : rel.Attributes["Target"].Value;
                        if (string.IsNullOrEmpty(target)) continue;
                        // Target 通常是相对 xl/ 的路径，如 "worksheets/sheet1.xml" 或 "/xl/worksheets/sheet1.xml"
                        target = target.Replace('\\', '/').TrimStart('/');
                        if (target.StartsWith("xl/", StringComparison.OrdinalIgnoreCase)) return target;
                        return "xl/" + target;
                    }
                }
            }
            catch { }
            // Also reached when the relationships XML has no matching entry or parsing throws.
            return "xl/worksheets/sheet1.xml";
        }

        // ---------- XML 辅助 ----------
        static XmlDocument Load(byte[] data)
        {
            var doc = new XmlDocument();
            // With no resolver, DTD references to external resources are not fetched while
            // loading.
            doc.XmlResolver = null; // 禁用外部实体解析
            using (var ms = new MemoryStream(data)) doc.Load(ms);
            return doc;
        }

        /// <summary>解析 sharedStrings.xml。富文本（r/t 混排）拼接为单个字符串。</summary>
        static List<string> ParseSharedStrings(byte[] data)
        {
            var list = new List<string>();
            var doc = Load(data);
            // Each si adds exactly one entry, even an empty string, so list positions stay aligned
            // with the indexes that cells store.
            foreach (XmlNode si in doc.SelectNodes("//*[local-name()='si']"))
            {
                var sb = new StringBuilder();
                foreach (XmlNode t in si.SelectNodes(".//*[local-name()='t']"))
                {
                    // 忽略音标标注 (rPh) 里的 t
                    if (t.ParentNode != null && t.ParentNode.LocalName == "rPh") continue;
                    sb.Append(t.InnerText);
                }
                list.Add(sb.ToString());
            }
            return list;
        }

        /// <summary>解析工作表单元格。按 r="A1"/"B2" 的列字母定位，支持跳列（空单元格省略）。</summary>
        static void ParseSheet(byte[] data, List<string> shared, List<string[]> rows)
        {
            var doc = Load(data);
            foreach (XmlNode rowNode in doc.SelectNodes("//*[local-name()='sheetData']/*[local-name()='row']"))
            {
                var cells = new List<string>();          // 按列顺序收集，索引即列下标
                // cur is where a cell without an r attribute lands: the column after the previous
                // cell.
                int cur = 0;                              // 下一个无 r 的单元格落在哪一列

                foreach (XmlNode c in rowNode.SelectNodes("*[local-name()='c']"))
                {
                    string rAttr = c.Attributes["r"] == null ? null : c.Attributes["r"].Value;
                    // r="C5" gives column 2. Cells at A1 and D1 produce "", "", padding between
                    // them, so array positions match sheet columns.
                    int col = rAttr == null ? cur : ColumnIndex(rAttr);
                    if (col < 0) col = cur;

                    // 补齐跳过的空列
                    while (cells.Count < col) cells.Add(string.Empty);

                    // A missing t attribute is treated as "n", which returns the raw text of v.
                    string t = c.Attributes["t"] == null ? "n" : c.Attributes["t"].Value;
                    string val = ReadCell(c, t, shared);
                    cells.Add(val);
                    cur = col + 1;
                }

                // 去掉行尾空单元格，保留至最后一个非空
                int last = cells.Count - 1;
                while (last >= 0 && string.IsNullOrEmpty(cells[last])) last--;
                // Rows with no non-empty cell are dropped, so output positions do not follow sheet
                // row numbers.
                if (last < 0) continue;

                // Only trailing empty cells are cut; empty cells between values stay as "".
                var arr = new string[last + 1];
                for (int i = 0; i <= last; i++) arr[i] = cells[i];
                rows.Add(arr);
            }
        }

        static string ReadCell(XmlNode c, string type, List<string> shared)
        {
            // Inline strings join every t element under the cell and then trim the result.
            if (type == "inlineStr")
            {
                var sb = new StringBuilder();
                foreach (XmlNode t in c.SelectNodes(".//*[local-name()='t']")) sb.Append(t.InnerText);
                return sb.ToString().Trim();
            }

            XmlNode v = c.SelectSingleNode("*[local-name()='v']");
            string raw = v == null ? string.Empty : v.InnerText;

            if (type == "s")
            {
                int idx;
                // An unparsable or out-of-range shared index gives "".
                if (int.TryParse(raw, out idx) && idx >= 0 && idx < shared.Count) return shared[idx].Trim();
                return string.Empty;
            }
            // Boolean cells become the yes/no text: "1" maps to yes, and anything else maps to no.
            if (type == "b") return raw == "1" ? "是" : "否";
            // str / n / 无 t 属性：原样返回（数值保留字面量，调用方负责解析）
            return raw == null ? string.Empty : raw.Trim();
        }

        /// <summary>A1 -> 0, B1 -> 1, Z1 -> 25, AA1 -> 26 ...</summary>
        static int ColumnIndex(string reference)
        {
            // Letters are read as base-26 digits with A=1 until the first non-letter: "AB12" gives
            // A=1, then 1*26+2=28, and returns 27. A reference with no letters returns -1.
            int n = 0;
            for (int i = 0; i < reference.Length; i++)
            {
                char ch = reference[i];
                if (ch >= 'A' && ch <= 'Z') n = n * 26 + (ch - 'A' + 1);
                else if (ch >= 'a' && ch <= 'z') n = n * 26 + (ch - 'a' + 1);
                else break; // 行号数字段，结束
            }
            return n - 1; // 0 基
        }

        /// <summary>
        /// 极简 zip 读取：只为读出 xlsx 里的几个 xml 条目。
        /// 依赖 .NET 4.0 内置的 System.IO.Compression.DeflateStream 做 Deflate 解压，
        /// 不引入任何第三方压缩库，保证单 exe 绿色运行。
        /// </summary>
        static class ZipReader
        {
            // entry 名 -> { 方法(0=stored,8=deflate), 压缩后大小, 本地文件头偏移 }
            static readonly Dictionary<string, int[]> Index = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// The entire file is held here until the next Open, and every ReadEntry slices from
            /// it.
            /// </summary>
            static byte[] _data;

            public static bool Open(string path, out string error)
            {
                error = null;
                try
                {
                    _data = File.ReadAllBytes(path);
                    // The index is cleared on each Open, so entries from a previous file are not
                    // carried over.
                    Index.Clear();

                    // 1) 找 EOCD（签名 0x06054b50，从后往前找，允许包尾带注释）
                    int eocd = FindEocd(_data);
                    // Fails when no end-of-central-directory signature is found near the end of
                    // the file.
                    if (eocd < 0) { error = "不是有效的 Excel 文件（ZIP 包尾部缺失）。"; return false; }

                    // At EOCD+10 is the total entry count, and at EOCD+16 the central directory's
                    // offset from the start of the file.
                    int count = BitConverter.ToUInt16(_data, eocd + 10);
                    int cdOffset = BitConverter.ToInt32(_data, eocd + 16);

                    // 2) 顺序读取中央目录记录
                    int p = cdOffset;
                    for (int i = 0; i < count; i++)
                    {
                        // Stops at the first truncated record or one missing the central-header
                        // signature. Entries indexed before that point are kept.
                        if (p + 46 > _data.Length || BitConverter.ToUInt32(_data, p) != 0x02014b50) break;

                        // Central header fields: compression method at +10, compressed size at
                        // +20, name, extra and comment lengths at +28, +30 and +32, local header
                        // offset at +42, and the name at +46.
                        int method = BitConverter.ToUInt16(_data, p + 10);
                        int comp = BitConverter.ToInt32(_data, p + 20);
                        int fnLen = BitConverter.ToUInt16(_data, p + 28);
                        int exLen = BitConverter.ToUInt16(_data, p + 30);
                        int ccLen = BitConverter.ToUInt16(_data, p + 32);
                        int local = BitConverter.ToInt32(_data, p + 42);
                        string name = Encoding.UTF8.GetString(_data, p + 46, fnLen);

                        // Names are compared case-insensitively, and a repeated name keeps the
                        // later record.
                        Index[name] = new[] { method, comp, local };
                        // Moves past the fixed 46 bytes plus the three variable-length fields to
                        // reach the next record.
                        p += 46 + fnLen + exLen + ccLen;
                    }

                    if (Index.Count == 0) { error = "Excel 包内没有文件条目。"; return false; }
                    return true;
                }
                catch (Exception ex)
                {
                    error = "打开 Excel 失败：" + ex.Message;
                    return false;
                }
            }

            /// <summary>从文件尾往前找 EOCD 签名（文件尾可能带 ZIP 注释）。</summary>
            static int FindEocd(byte[] b)
            {
                // The EOCD record is 22 bytes plus a comment of at most 65535 bytes, so only about
                // the last 66000 bytes are searched. Starting at Length-22 keeps the 4-byte check
                // in bounds, and a file shorter than 22 bytes returns -1.
                int stop = Math.Max(0, b.Length - 66000);
                for (int i = b.Length - 22; i >= stop; i--)
                {
                    if (b[i] == 0x50 && b[i + 1] == 0x4b && b[i + 2] == 0x05 && b[i + 3] == 0x06)
                        return i;
                }
                return -1;
            }

            public static byte[] ReadEntry(string name)
            {
                int[] info;
                // Returns null if Open has not loaded a file or the name is not in the index.
                if (_data == null || !Index.TryGetValue(name, out info)) return null;
                int method = info[0], comp = info[1], local = info[2];

                if (local + 30 > _data.Length) return null;
                if (BitConverter.ToUInt32(_data, local) != 0x04034b50) return null;

                // The local header's own name and extra lengths are used, because they can differ
                // from those in the central directory.
                int fnLen = BitConverter.ToUInt16(_data, local + 26);
                int exLen = BitConverter.ToUInt16(_data, local + 28);
                int dataStart = local + 30 + fnLen + exLen;
                // A size of zero or less also returns null, so an empty entry looks the same as a
                // missing one.
                if (dataStart + comp > _data.Length || comp <= 0) return null;

                if (method == 0)
                {
                    var mem = new byte[comp];
                    Buffer.BlockCopy(_data, dataStart, mem, 0, comp);
                    return mem;
                }
                // Only stored (0) and deflate (8) entries are read; any other method gives null.
                if (method != 8) return null; // 不支持的压缩方式

                // Zip entries hold raw deflate data with no zlib header, which is the format
                // DeflateStream expects. Output is read in 16 KB chunks until Read returns 0.
                using (var ms = new MemoryStream(_data, dataStart, comp))
                using (var df = new DeflateStream(ms, CompressionMode.Decompress))
                using (var outMs = new MemoryStream())
                {
                    var buf = new byte[16384];
                    int n;
                    while ((n = df.Read(buf, 0, buf.Length)) > 0) outMs.Write(buf, 0, n);
                    return outMs.ToArray();
                }
            }
        }
    }
}
