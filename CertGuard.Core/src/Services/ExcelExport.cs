/*
 * Writes a one-sheet .xlsx package by hand. Write first builds the whole worksheet XML in a
 * StringBuilder, with row 1 from headers and the following rows from rows, and only then opens the
 * target file and stores five package parts in a zip archive. AppendRow turns each non-empty value
 * into an inline-string cell whose reference comes from Column. Esc escapes every text placed in
 * XML, and SafeSheetName cleans the tab name before it goes into the workbook part. Any exception
 * is caught and reported through error with a false result instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security;
using System.Text;

namespace CertGuard.Core.Services
{
    /// <summary>最小 xlsx 写出：单工作表，单元格一律按文本（内联字符串）写出，SheetReader 可原样读回。</summary>
    public static class ExcelExport
    {
        /// <summary>
        /// On success it returns true and leaves error null. On any failure it returns false, and
        /// error holds the prefixed exception message.
        /// </summary>
        public static bool Write(string path, string sheetName, string[] headers, List<string[]> rows, int[] widths, out string error)
        {
            error = null;
            try
            {
                if (string.IsNullOrEmpty(path)) { error = "请选择导出文件"; return false; }
                var sheet = new StringBuilder();
                sheet.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>")
                     .Append("<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">");
                // Writes one col element per width, 1-based. A width of zero or less is written as
                // 10, so { 0, 25 } gives column A width 10 and column B width 25. Null or empty
                // widths leave out the cols block entirely.
                if (widths != null && widths.Length > 0)
                {
                    sheet.Append("<cols>");
                    for (int i = 0; i < widths.Length; i++)
                        sheet.AppendFormat("<col min=\"{0}\" max=\"{0}\" width=\"{1}\" customWidth=\"1\"/>", i + 1, widths[i] > 0 ? widths[i] : 10);
                    sheet.Append("</cols>");
                }
                sheet.Append("<sheetData>");
                // The header is row 1, so data row k of rows becomes sheet row k + 1. A null rows
                // list yields a header-only sheet.
                int r = 1;
                AppendRow(sheet, r++, headers);
                if (rows != null) foreach (var row in rows) AppendRow(sheet, r++, row);
                sheet.Append("</sheetData></worksheet>");

                // GetFullPath makes a bare file name resolve against the current directory, so
                // GetDirectoryName returns a real folder to create.
                string dir = Path.GetDirectoryName(Path.GetFullPath(path));
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                // FileMode.Create overwrites an existing file. The nested usings dispose the
                // archive before the stream, and that is when the zip's central directory gets
                // written.
                using (var fs = new FileStream(path, FileMode.Create, FileAccess.ReadWrite))
                using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
                {
                    // The content-type part and the two relationship parts are constant text. Only
                    // the sheet name in workbook.xml and the worksheet body change from call to
                    // call.
                    Entry(zip, "[Content_Types].xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/><Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>");
                    Entry(zip, "_rels/.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
                    Entry(zip, "xl/workbook.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"" + Esc(SafeSheetName(sheetName)) + "\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
                    Entry(zip, "xl/_rels/workbook.xml.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>");
                    Entry(zip, "xl/worksheets/sheet1.xml", sheet.ToString());
                }
                return true;
            }
            catch (Exception ex)
            {
                error = "导出 Excel 失败：" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Writes one row element. Null cells give an empty row, and null or empty values get no
        /// cell element at all. Each written cell carries its own reference, so column positions
        /// survive the gaps.
        /// </summary>
        private static void AppendRow(StringBuilder sb, int r, string[] cells)
        {
            sb.Append("<row r=\"").Append(r).Append("\">");
            if (cells != null)
                for (int c = 0; c < cells.Length; c++)
                {
                    if (string.IsNullOrEmpty(cells[c])) continue;
                    // xml:space="preserve" keeps the leading and trailing spaces of the value when
                    // the sheet is read back.
                    sb.Append("<c r=\"").Append(Column(c)).Append(r).Append("\" t=\"inlineStr\"><is><t xml:space=\"preserve\">")
                      .Append(Esc(cells[c])).Append("</t></is></c>");
                }
            sb.Append("</row>");
        }

        /// <summary>
        /// Converts a zero-based column index to letters in bijective base 26. Index 0 gives A.
        /// Index 25 gives Z, since n = 26 and (26 - 1) % 26 = 25. Index 26 gives AA: n = 27 yields
        /// A, then (27 - 1) / 26 = 1 yields another A.
        /// </summary>
        private static string Column(int index)
        {
            string s = "";
            for (int n = index + 1; n > 0; n = (n - 1) / 26) s = (char)('A' + (n - 1) % 26) + s;
            return s;
        }

        /// <summary>Excel 的工作表名：1–31 个字符，不含 []:*?/\。</summary>
        private static string SafeSheetName(string name)
        {
            var sb = new StringBuilder();
            // Each forbidden character becomes an underscore. Surrounding whitespace and
            // apostrophes are then trimmed and the result is cut to 31 characters. A name left
            // empty, including a null input, falls back to Sheet1.
            foreach (char ch in name ?? "") sb.Append("[]:*?/\\".IndexOf(ch) >= 0 ? '_' : ch);
            string s = sb.ToString().Trim().Trim('\'');
            if (s.Length > 31) s = s.Substring(0, 31);
            return s.Length == 0 ? "Sheet1" : s;
        }

        /// <summary>
        /// Escapes the XML-special characters. A null value becomes an empty string, so callers can
        /// append the result directly.
        /// </summary>
        private static string Esc(string s) { return SecurityElement.Escape(s) ?? ""; }

        private static void Entry(ZipArchive zip, string name, string text)
        {
            // Writes UTF-8 without a byte-order mark, matching the encoding declared in each
            // part's XML header. Disposing the writer closes the entry stream.
            using (var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false))) w.Write(text);
        }
    }
}
