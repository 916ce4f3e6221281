/*
 * Binds the certificate page's grid, buttons and right-click menu to CertificateService.
 * RefreshData loads either the filtered list or the deleted list, depending on whether the status
 * combo is on the recycle entry. It builds one grid row per Certificate, keeping the Certificate
 * in the row's Tag, and restyles the empty state, count label and delete/restore buttons for that
 * mode. Add, edit, duplicate, delete, restore and a successful import each finish with RefreshData
 * and NotifyMain. Every row action locates its record through SelectedId. Both exports call
 * ExportTable with the same keyword and filter key as the list, but without the 500 passed to
 * List.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;
using CertGuard.Core;
using CertGuard.Core.Models;
using CertGuard.Core.Services;
using DeskUi;

namespace CertGuard.App.Pages
{
    public sealed partial class CertificatePage
    {
        /// <summary>
        /// True when the status combo shows its recycle-bin entry; RefreshData, Delete and the
        /// button and label texts all switch behaviour on it.
        /// </summary>
        private bool InRecycle { get { return _cboStatus.SelectedItem == "回收站"; } }

        private void ApplyColumns(int gridWidth)
        {
            // Below 200 px nothing changes, so the widths set earlier stay in place (initially
            // those given by Col in the constructor).
            if (gridWidth < 200) return;
            // Percent share of each column in grid order; they sum to 100, and the last share is
            // never used directly because that column takes the remainder.
            int[] pct = new int[10] { 20, 14, 14, 9, 8, 6, 9, 7, 8, 5 };
            int left = 0;
            for (int i = 0; i < _grid.Columns.Count && i < pct.Length; i++)
            {
                // For gridWidth 1000 the first nine columns get 200, 140, 140, 90, 80, 60, 90, 70
                // and 80, which totals 950, so the last column gets 1000 − 950 = 50.
                int w = i == pct.Length - 1 ? gridWidth - left : (int)Math.Round(gridWidth * pct[i] / 100.0);
                // Every column is raised to at least 44 px, so on narrow grids the widths can add
                // up to more than gridWidth.
                if (w < 44) w = 44;
                _grid.Columns[i].Width = w;
                left += w;
            }
            _grid.Invalidate();
        }

        /// <summary>
        /// Translates the combo's display text into the filter key passed to List and ExportTable;
        /// "全部证照", "回收站" and any unmatched text all give "all".
        /// </summary>
        private string FilterKey()
        {
            string s = _cboStatus.SelectedItem;
            if (s == "30 天内到期") return "due30";
            if (s == "90 天内到期") return "due90";
            if (s == "365 天内到期") return "due365";
            if (s == "已过期") return "expired";
            if (s == "长期有效") return "perpetual";
            if (s == "换证中") return "renewing";
            return "all";
        }

        public override void RefreshData()
        {
            try
            {
                // In recycle mode the keyword and status filter play no part; otherwise the
                // trimmed keyword and filter key are passed, with 500 as the last argument.
                List<Certificate> list = InRecycle
                    ? CertificateService.ListDeleted(AppServices.Cfg)
                    : CertificateService.List(AppServices.Cfg, _txtKeyword.Text.Trim(), FilterKey(), 500);
                // Cleared first so repeated refreshes replace the rows instead of appending to
                // them.
                _grid.Items.Clear();
                for (int i = 0; i < list.Count; i++)
                {
                    Certificate c = list[i];
                    // The ten values follow the column order declared in the constructor.
                    // Perpetual certificates show "长期" in place of a date, and a zero attachment
                    // count is left blank.
                    SkinDataItem it = new SkinDataItem(
                        c.Name, c.CertNo, c.SubjectName, c.CategoryName, c.OrgName, c.OwnerName,
                        c.IsPerpetual ? "长期" : c.ExpireDate, ShortRemain(c), c.DisplayStatusText,
                        c.AttachmentCount == 0 ? "" : c.AttachmentCount.ToString(CultureInfo.InvariantCulture));
                    // SelectedId later casts this Tag back to Certificate to read its Id.
                    it.Tag = c;
                    it.BadgeColor = RiskColor(c.RiskLevel);
                    _grid.Items.Add(it);
                }
                _grid.UpdateScroll();
                // The first row is selected so Edit and the row menu work right away; -1 leaves
                // nothing selected on an empty list.
                _grid.SelectedIndex = list.Count > 0 ? 0 : -1;
                _empty.Visible = list.Count == 0;
                // The empty-state title, description and action text all depend on the mode; the
                // action text is cleared in recycle mode.
                _empty.Title = InRecycle ? "回收站是空的" : "还没有证照记录";
                _empty.Description = InRecycle
                    ? "被删除的证照会先进入回收站，可在这里恢复或彻底删除。"
                    : "点「新增证照」录入第一本证照，或导入现有台账 CSV；想先看效果可在「设置中心 → 数据与备份」一键生成演示数据。";
                _empty.ActionText = InRecycle ? string.Empty : "＋ 新增证照";
                // Shows the rows listed here and the ledger total; the recycle count is appended
                // only in recycle mode.
                _lblCount.Text = "本页 " + list.Count.ToString() + " 条 · 台账总数 " + CertificateService.TotalCount().ToString() + " 条"
                    + (InRecycle ? " · 回收站 " + CertificateService.DeletedCount().ToString() + " 条" : string.Empty);
                // In recycle mode Restore appears and Delete turns into the danger-styled "彻底删除",
                // matching the purge path in Delete.
                _btnRestore.Visible = InRecycle;
                _btnDelete.SkinStyle = InRecycle ? SkinButton.SkinButtonStyle.Danger : SkinButton.SkinButtonStyle.Secondary;
                _btnDelete.Text = InRecycle ? "彻底删除" : "删除";
                _grid.Invalidate();
            }
            catch (Exception ex) { _lblCount.Text = "刷新失败：" + ex.Message; }
        }

        /// <summary>
        /// Text for the 剩余 column. RemainDays −5 gives "-5 天", 0 gives "今天", 12 gives "12 天", and
        /// int.MaxValue gives an empty string.
        /// </summary>
        private static string ShortRemain(Certificate c)
        {
            if (c == null) return string.Empty;
            if (c.IsPerpetual) return "长期";
            int d = c.RemainDays;
            if (d == int.MaxValue) return string.Empty;
            if (d < 0) return "-" + (-d).ToString(CultureInfo.InvariantCulture) + " 天";
            if (d == 0) return "今天";
            return d.ToString(CultureInfo.InvariantCulture) + " 天";
        }

        /// <summary>
        /// "red" maps to DangerText, "orange" or "yellow" to Warning, and anything else, null
        /// included, to Success.
        /// </summary>
        private static Color RiskColor(string level)
        {
            if (level == "red") return UITheme.Current.DangerText;
            if (level == "orange" || level == "yellow") return UITheme.Current.Warning;
            return UITheme.Current.Success;
        }

        /// <summary>
        /// Returns an empty string when no row is selected or the row has no Tag; every caller
        /// checks for that before acting.
        /// </summary>
        private string SelectedId()
        {
            SkinDataItem it = _grid.SelectedItem;
            if (it == null || it.Tag == null) return string.Empty;
            return Convert.ToString(((Certificate)it.Tag).Id);
        }

        /// <summary>右键菜单：列表上的常用动作，不用进详情页。</summary>
        private ContextMenuStrip BuildGridMenu()
        {
            ContextMenuStrip m = new ContextMenuStrip();
            m.Font = UITheme.DefaultFont;
            m.ShowImageMargin = false;
            ThemeRenderer.Attach(m);

            ToolStripMenuItem edit = new ToolStripMenuItem("编辑（回车）");
            edit.Click += delegate { Edit(); };
            ToolStripMenuItem copy = new ToolStripMenuItem("以本条为模板新增");
            copy.Click += delegate { Duplicate(); };
            ToolStripMenuItem change = new ToolStripMenuItem("登记换证 / 变更");
            change.Click += delegate
            {
                string id = SelectedId();
                if (!string.IsNullOrEmpty(id)) AppServices.ShowChangeForCert(id);
            };
            ToolStripMenuItem export = new ToolStripMenuItem("导出当前列表为 CSV");
            export.Click += delegate { ExportCsv(); };
            ToolStripMenuItem del = new ToolStripMenuItem("移入回收站");
            // Calls Delete, which in recycle mode purges the record after its own confirmation
            // instead of moving it.
            del.Click += delegate { Delete(); };

            m.Items.Add(edit);
            m.Items.Add(copy);
            m.Items.Add(change);
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(export);
            m.Items.Add(del);
            // Row actions are disabled while nothing is selected; export stays enabled because it
            // works on the whole filtered list.
            m.Opening += delegate
            {
                bool any = _grid.SelectedItem != null;
                edit.Enabled = any;
                copy.Enabled = any;
                change.Enabled = any;
                del.Enabled = any;
            };
            return m;
        }

        /// <summary>以选中证照为模板快速新增同类证照。</summary>
        private void Duplicate()
        {
            string id = SelectedId();
            if (string.IsNullOrEmpty(id)) return;
            // Re-reads the stored record by Id instead of using the grid's Tag copy.
            Certificate src = CertificateService.Get(id, AppServices.Cfg);
            if (src == null) return;
            // No Id is set and CertNo is blank. The issue date becomes today and the expiry one
            // year later, and BizStatus becomes "active". The draft is passed as the second
            // argument, with null as the first, as Add does for a new record.
            Certificate draft = new Certificate
            {
                Name = src.Name, CertNo = "", SubjectName = src.SubjectName,
                CategoryName = src.CategoryName, OrgName = src.OrgName, OwnerName = src.OwnerName,
                Phone = src.Phone, IssuingAuthority = src.IssuingAuthority,
                IssueDate = DateTime.Today.ToString("yyyy-MM-dd"),
                ExpireDate = DateTime.Today.AddYears(1).ToString("yyyy-MM-dd"),
                IsPerpetual = src.IsPerpetual, NeedAnnualReview = src.NeedAnnualReview,
                KeepLocation = src.KeepLocation, Importance = src.Importance,
                BizStatus = "active", ReminderOffsets = src.ReminderOffsets, Remark = src.Remark
            };
            using (CertificateEditForm f = new CertificateEditForm(null, draft))
            {
                f.ShowDialog(FindForm());
            }
            // Runs whether or not the dialog saved anything.
            RefreshData();
            NotifyMain();
        }

        /// <summary>把当前筛选结果导出为 xlsx。</summary>
        private void ExportExcel()
        {
            try
            {
                SaveFileDialog sf = new SaveFileDialog();
                sf.Filter = "Excel 工作簿|*.xlsx";
                sf.FileName = "证照台账_" + DateTime.Today.ToString("yyyyMMdd") + ".xlsx";
                if (sf.ShowDialog() != DialogResult.OK) return;
                DataTable dt = CertificateService.ExportTable(AppServices.Cfg, _txtKeyword.Text.Trim(), FilterKey());
                string[] names = new string[dt.Columns.Count];
                int[] widths = new int[dt.Columns.Count];
                for (int i = 0; i < dt.Columns.Count; i++)
                {
                    names[i] = dt.Columns[i].ColumnName;
                    // Column 1 is 30 wide, columns 0 and 2–5 are 18, and the rest are 14.
                    widths[i] = i == 1 ? 30 : (i < 6 ? 18 : 14);
                }
                List<string[]> rows = new List<string[]>();
                for (int r = 0; r < dt.Rows.Count; r++)
                {
                    string[] line = new string[dt.Columns.Count];
                    // Convert.ToString turns DBNull cells into empty strings.
                    for (int c = 0; c < dt.Columns.Count; c++) line[c] = Convert.ToString(dt.Rows[r][c]);
                    rows.Add(line);
                }
                string reason;
                // On failure ExcelExport.Write returns false and fills reason, which is shown to
                // the user; on success the user may open the file through Process.Start.
                if (ExcelExport.Write(sf.FileName, "证照台账", names, rows, widths, out reason))
                {
                    _lblCount.Text = "已导出 " + rows.Count.ToString() + " 行到 " + Path.GetFileName(sf.FileName);
                    if (SkinMessageBox.Confirm("已导出 " + rows.Count.ToString() + " 行。\r\n现在打开文件吗？", "导出完成"))
                        System.Diagnostics.Process.Start(sf.FileName);
                }
                else SkinMessageBox.Show(reason, "无忧证照管理系统");
            }
            catch (Exception ex) { SkinMessageBox.Show("导出失败：" + ex.Message); }
        }

        private void Add()
        {
            // Passing null opens the editor for a new record.
            using (CertificateEditForm f = new CertificateEditForm(null)) { f.ShowDialog(FindForm()); }
            RefreshData();
            NotifyMain();
        }

        private void Edit()
        {
            string id = SelectedId();
            if (string.IsNullOrEmpty(id)) { SkinMessageBox.Show("请先在列表中选择一本证照。", "无忧证照管理系统"); return; }
            // Fetched again so the editor gets the stored data; if the record was removed
            // meanwhile, a message is shown and nothing opens.
            Certificate c = CertificateService.Get(id, AppServices.Cfg);
            if (c == null) { SkinMessageBox.Show("证照不存在或已被删除。", "无忧证照管理系统"); return; }
            using (CertificateEditForm f = new CertificateEditForm(c)) { f.ShowDialog(FindForm()); }
            RefreshData();
            NotifyMain();
        }

        private void Delete()
        {
            string id = SelectedId();
            if (string.IsNullOrEmpty(id)) { SkinMessageBox.Show("请先在列表中选择一本证照。", "无忧证照管理系统"); return; }
            // The recycle bin purges after a danger confirmation; the normal list soft-deletes
            // after a plain confirmation. Cancelling either one returns before the refresh.
            if (InRecycle)
            {
                if (!SkinMessageBox.ConfirmDanger("彻底删除后不可恢复，并会清除该证照的附件记录、提醒与待办。\r\n建议先做一次备份。确定继续？", "危险操作")) return;
                CertificateService.Purge(id);
            }
            else
            {
                if (!SkinMessageBox.Confirm("确定把这本证照移入回收站？可在「回收站」中恢复。", "确认删除")) return;
                CertificateService.SoftDelete(id);
            }
            RefreshData();
            NotifyMain();
        }

        private void Restore()
        {
            string id = SelectedId();
            if (string.IsNullOrEmpty(id)) { SkinMessageBox.Show("请先在回收站中选择一本证照。", "无忧证照管理系统"); return; }
            CertificateService.Restore(id);
            RefreshData();
            NotifyMain();
        }

        private void NotifyMain()
        {
            // Only does something when the page is hosted in a MainForm; it asks that form to
            // refresh all its pages.
            MainForm m = FindForm() as MainForm;
            if (m != null) m.RefreshAllPages();
        }

        private void ExportCsv()
        {
            try
            {
                SaveFileDialog sf = new SaveFileDialog();
                sf.Filter = "CSV 文件|*.csv";
                sf.FileName = "证照台账_" + DateTime.Today.ToString("yyyyMMdd") + ".csv";
                if (sf.ShowDialog() != DialogResult.OK) return;
                DataTable dt = CertificateService.ExportTable(AppServices.Cfg, _txtKeyword.Text.Trim(), FilterKey());
                StringBuilder sb = new StringBuilder();
                // The header row and each data row are comma-joined with no trailing comma, and
                // each field passes through Csv.
                for (int i = 0; i < dt.Columns.Count; i++) sb.Append(Csv(dt.Columns[i].ColumnName)).Append(i == dt.Columns.Count - 1 ? string.Empty : ",");
                sb.AppendLine();
                for (int r = 0; r < dt.Rows.Count; r++)
                {
                    for (int c = 0; c < dt.Columns.Count; c++) sb.Append(Csv(Convert.ToString(dt.Rows[r][c]))).Append(c == dt.Columns.Count - 1 ? string.Empty : ",");
                    sb.AppendLine();
                }
                // UTF8Encoding(true) writes a byte-order mark at the start of the file.
                File.WriteAllText(sf.FileName, sb.ToString(), new UTF8Encoding(true));
                SkinMessageBox.Show("导出完成，共 " + dt.Rows.Count.ToString() + " 行。", "无忧证照管理系统", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { SkinMessageBox.Show("导出失败：" + ex.Message); }
        }

        /// <summary>
        /// Null becomes empty. A value containing a comma, quote, CR or LF is wrapped in quotes
        /// with inner quotes doubled, so a"b,c becomes "a""b,c".
        /// </summary>
        private static string Csv(string s)
        {
            if (s == null) return string.Empty;
            if (s.Contains(",") || s.Contains("\"") || s.Contains("\r") || s.Contains("\n"))
                return "\"" + s.Replace("\"", "\"\"") + "\"";
            return s;
        }

        internal void ImportFile()
        {
            OpenFileDialog od = new OpenFileDialog();
            od.Filter = "Excel / CSV 文件|*.xlsx;*.csv;*.txt|Excel 工作簿|*.xlsx|CSV 文件|*.csv|所有文件|*.*";
            if (od.ShowDialog() != DialogResult.OK) return;
            ImportResult r = null;
            try
            {
                Cursor = Cursors.WaitCursor;
                string reason;
                bool ok;
                // The inner finally restores the cursor even when Import throws; the outer catch
                // then reports the exception.
                try { ok = ImportService.Import(od.FileName, AppServices.Cfg, out r, out reason); }
                finally { Cursor = Cursors.Default; }
                // Shows the service's reason, or a default text when reason is null.
                if (!ok) { SkinMessageBox.Show(reason ?? "导入失败。", "无忧证照管理系统"); return; }
                RefreshData();
                NotifyMain();
                // A warning icon is used when any row failed; otherwise an information icon.
                SkinMessageBox.Show(r.Summary(), "无忧证照管理系统", MessageBoxButtons.OK, r.Fail > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            }
            catch (Exception ex) { SkinMessageBox.Show("导入失败：" + ex.Message); }
        }
    }
}
