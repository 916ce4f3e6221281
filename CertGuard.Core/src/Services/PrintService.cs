/*
 * Renders the certificate ledger into a landscape PDF with PDFsharp. BuildLedger picks the first
 * font file that exists and installs a process-wide font resolver once through EnsureResolver. It
 * groups certificates with GroupKey and draws each group with a title from GroupTitle and a header
 * row. Drawing goes through the newPage and line closures, which share the current page, graphics
 * object and vertical position y. Fit shortens cell text to its column, and the finished document
 * is saved to the chosen path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CertGuard.Core.Configuration;
using CertGuard.Core.Logging;
using CertGuard.Core.Models;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace CertGuard.Core.Services
{
    /// <summary>迎检台账打印选项。GroupBy：department / category / subject / none。</summary>
    public sealed class LedgerPrintOptions
    {
        public string OutputPath = "";
        public string GroupBy = "department";
        public string Title = "";
    }

    /// <summary>迎检台账 PDF：按分组列出在用证照，中文字体整套嵌入。</summary>
    public static class PrintService
    {
        /// <summary>
        /// The family name under which every font request resolves to the loaded font bytes.
        /// </summary>
        private const string Family = "CertGuardCJK";
        private static readonly object Gate = new object();
        /// <summary>
        /// Set under Gate once the resolver is installed. Later calls keep the first font file,
        /// even if a different candidate is found then.
        /// </summary>
        private static bool _resolverSet;

        /// <summary>可嵌入、含中文与西文字符的 TrueType 字体：Windows 字体目录，或 Debian 的 fonts-arphic-gbsn00lp。</summary>
        private static readonly string[] FontCandidates =
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows) ?? "", "Fonts", "simhei.ttf"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows) ?? "", "Fonts", "simkai.ttf"),
            "/usr/share/fonts/truetype/arphic-gbsn00lp/gbsn00lp.ttf",
        };

        /// <summary>
        /// rows receives the number of certificate lines drawn. Returns false with error set when
        /// the output path is missing, no font is found, or any exception occurs; exceptions are
        /// also logged.
        /// </summary>
        public static bool BuildLedger(AppConfig cfg, LedgerPrintOptions opt, out int rows, out string error)
        {
            rows = 0;
            error = null;
            try
            {
                if (opt == null || string.IsNullOrEmpty(opt.OutputPath)) { error = "请选择 PDF 保存位置"; return false; }
                // Candidates are tried in array order, and the first existing file is used.
                string fontPath = FontCandidates.FirstOrDefault(File.Exists);
                if (fontPath == null) { error = "未找到可嵌入的中文字体（需要 Windows 字体目录中的黑体，或安装 fonts-arphic-gbsn00lp）"; return false; }
                EnsureResolver(fontPath);

                List<Certificate> list = CertificateService.List(cfg, "", "all", 0);
                string title = !string.IsNullOrEmpty(opt.Title) ? opt.Title : (cfg != null && !string.IsNullOrEmpty(cfg.OrgDisplayName) ? cfg.OrgDisplayName : Branding.SoftName);
                string purpose = cfg == null ? "" : cfg.PrintPurpose ?? "";
                // Group keys sort by ordinal comparison. Inside each group, certificates keep the
                // order that CertificateService.List returned.
                var groups = list.GroupBy(c => GroupKey(c, opt.GroupBy)).OrderBy(k => k.Key, StringComparer.Ordinal).ToList();

                var doc = new PdfDocument();
                doc.Info.Title = title + " 证照迎检台账";
                // Embedding the complete font file keeps every glyph available in the PDF.
                var whole = new XPdfFontOptions(PdfFontEmbedding.EmbedCompleteFontFile);
                var fTitle = new XFont(Family, 16, XFontStyleEx.Regular, whole);
                var fHead = new XFont(Family, 9, XFontStyleEx.Regular, whole);
                var fText = new XFont(Family, 8.5, XFontStyleEx.Regular, whole);
                string[] heads = { "序号", "证照名称", "证照编号", "证照主体", "分类", "管理部门", "责任人", "发证机关", "到期日期", "状态", "附件" };
                // Column widths in points, paired with heads by index. They sum to 740, which with
                // the 30-point left margin fits inside the landscape page width of about 842
                // points.
                double[] widths = { 30, 120, 95, 100, 60, 60, 45, 90, 60, 50, 30 };

                PdfPage page = null; XGraphics g = null; double y = 0; int pageNo = 0, seq = 0;
                // newPage disposes the previous XGraphics before adding the next page. It then
                // draws the title and subtitle and resets y to 76, below the header block.
                Action newPage = () =>
                {
                    if (g != null) g.Dispose();
                    page = doc.AddPage(); page.Width = XUnit.FromMillimeter(297); page.Height = XUnit.FromMillimeter(210);
                    g = XGraphics.FromPdfPage(page); pageNo++;
                    g.DrawString(title + " · 证照迎检台账", fTitle, XBrushes.Black, new XRect(0, 24, page.Width.Point, 24), XStringFormats.TopCenter);
                    string sub = (purpose.Length > 0 ? "用途：" + purpose + "　　" : "") + "生成时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "　　第 " + pageNo + " 页";
                    g.DrawString(sub, fHead, XBrushes.Gray, new XRect(0, 50, page.Width.Point, 14), XStringFormats.TopCenter);
                    y = 76;
                };
                Action<string[], XFont, bool> line = (cells, font, shade) =>
                {
                    double x = 30;
                    // The shading spans the full table width and starts 2 points above the text.
                    if (shade) g.DrawRectangle(XBrushes.Gainsboro, 30, y - 2, widths.Sum(), 16);
                    for (int i = 0; i < cells.Length; i++)
                    {
                        // Each cell is fitted to its width minus 4 points of padding. cells must
                        // not outnumber widths.
                        g.DrawString(Fit(g, cells[i] ?? "", font, widths[i] - 4), font, XBrushes.Black, new XRect(x + 2, y, widths[i] - 4, 14), XStringFormats.TopLeft);
                        x += widths[i];
                    }
                    y += 17;
                };
                newPage();
                foreach (var grp in groups)
                {
                    // A group heading needs 80 points of room at the bottom. On the 210 mm page,
                    // about 595 points tall, a new page starts once y passes about 515.
                    if (y > page.Height.Point - 80) newPage();
                    g.DrawString(GroupTitle(opt.GroupBy) + grp.Key + "（" + grp.Count() + " 本）", fHead, XBrushes.DarkBlue, new XRect(30, y, 600, 14), XStringFormats.TopLeft);
                    y += 18;
                    line(heads, fHead, true);
                    foreach (var c in grp)
                    {
                        // A data row needs 40 points. When a group continues on a new page, the
                        // header row is repeated there.
                        if (y > page.Height.Point - 40) { newPage(); line(heads, fHead, true); }
                        // seq runs across all groups, so numbering is continuous through the
                        // document and its final value is the row count.
                        seq++;
                        line(new[] { seq.ToString(), c.Name, c.CertNo, c.SubjectName, c.CategoryName, c.OrgName, c.OwnerName, c.IssuingAuthority,
                            c.IsPerpetual ? "长期有效" : c.ExpireDate, c.DisplayStatusText, c.AttachmentCount.ToString() }, fText, false);
                    }
                    y += 8;
                }
                // With no certificates, the first page carries only this note.
                if (list.Count == 0) g.DrawString("台账中暂无证照。", fText, XBrushes.Black, new XRect(30, y, 400, 14), XStringFormats.TopLeft);
                // Disposes the last page's graphics before the document is saved.
                g.Dispose();
                string dir = Path.GetDirectoryName(Path.GetFullPath(opt.OutputPath));
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                doc.Save(opt.OutputPath);
                rows = seq;
                LogHelper.Info("生成迎检台账 " + opt.OutputPath + "，" + rows + " 行");
                return true;
            }
            catch (Exception ex)
            {
                error = "生成 PDF 失败：" + ex.Message;
                LogHelper.Error("生成迎检台账失败: " + ex);
                return false;
            }
        }

        /// <summary>
        /// An unknown or null groupBy falls back to department. An empty key is shown as
        /// unassigned, so all records with no value share one group.
        /// </summary>
        private static string GroupKey(Certificate c, string groupBy)
        {
            string k;
            switch (groupBy)
            {
                case "category": k = c.CategoryName; break;
                case "subject": k = c.SubjectName; break;
                case "none": k = "全部证照"; break;
                default: k = c.OrgName; break;
            }
            return string.IsNullOrEmpty(k) ? "未分配" : k;
        }

        private static string GroupTitle(string groupBy)
        {
            switch (groupBy)
            {
                case "category": return "分类：";
                case "subject": return "证照主体：";
                case "none": return "";
                default: return "管理部门：";
            }
        }

        private static string Fit(XGraphics g, string s, XFont f, double width)
        {
            // Drops one trailing character at a time until the text plus an ellipsis fits, keeping
            // at least one character. Text that did not fit therefore always ends with the
            // ellipsis.
            if (g.MeasureString(s, f).Width <= width) return s;
            while (s.Length > 1 && g.MeasureString(s + "…", f).Width > width) s = s.Substring(0, s.Length - 1);
            return s + "…";
        }

        private static void EnsureResolver(string fontPath)
        {
            // Gate serializes the first installation, so concurrent calls read the font file and
            // assign the resolver at most once.
            lock (Gate)
            {
                if (_resolverSet) return;
                GlobalFontSettings.FontResolver = new CjkFontResolver(File.ReadAllBytes(fontPath));
                _resolverSet = true;
            }
        }

        private sealed class CjkFontResolver : IFontResolver
        {
            private readonly byte[] _font;
            public CjkFontResolver(byte[] font) { _font = font; }
            /// <summary>
            /// Every family and style request maps to the single face, so the bold and italic flags
            /// are ignored. GetFont returns the same bytes for any face name.
            /// </summary>
            public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic) { return new FontResolverInfo(Family); }
            public byte[] GetFont(string faceName) { return _font; }
        }
    }
}
