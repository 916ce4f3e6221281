/*
 * Collects the settings for a PDF inspection ledger and asks PrintService.BuildLedger to write it.
 * The header, purpose and output path start with values from the shared config and today's date.
 * On Generate, the trimmed fields become a LedgerPrintOptions. The outcome goes to the hint label
 * and to LastRows. The purpose is written back to the config only when it has changed; the header
 * title is never saved from here.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using CertGuard.Core.Services;
using DeskUi;

namespace CertGuard.App.Forms
{
    /// <summary>打印迎检台账：表头名称、用途、分组方式与保存位置，生成 PDF。</summary>
    internal sealed class PrintLedgerForm : Form
    {
        /// <summary>
        /// GroupNames and GroupKeys are parallel arrays: the combo box shows GroupNames, and the
        /// selected index picks the key at the same position. For example, index 2 sends "subject".
        /// Reordering one array without the other would send the wrong grouping.
        /// </summary>
        private static readonly string[] GroupNames = { "按管理部门", "按分类", "按证照主体", "不分组" };
        private static readonly string[] GroupKeys = { "department", "category", "subject", "none" };

        private readonly SkinTextBox _title = new SkinTextBox();
        private readonly SkinTextBox _purpose = new SkinTextBox();
        private readonly SkinComboBox _group = new SkinComboBox();
        private readonly SkinTextBox _path = new SkinTextBox();
        private readonly SkinLabel _msg;

        public PrintLedgerForm()
        {
            Text = "打印迎检台账 - 无忧证照管理系统";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(560, 330);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = MaximizeBox = false;
            Font = UITheme.DefaultFont;

            var cfg = AppServices.Cfg;
            SkinCard card = UiKit.Card(this, 16, 16, 528, 236);
            UiKit.Label(card, "迎检台账（PDF）", SkinLabelStyle.Title, 20, 12, 300, 28);
            UiKit.Label(card, "表头名称", SkinLabelStyle.Body, 20, 52, 80, 32);
            UiKit.Place(_title, 104, 52, 404, 32); card.Controls.Add(_title);
            _title.Placeholder = "单位 / 台账名称";
            // With no loaded config, both the title and the purpose start empty instead of
            // failing.
            _title.Text = cfg == null ? "" : cfg.OrgDisplayName;
            UiKit.Label(card, "迎检用途", SkinLabelStyle.Body, 20, 92, 80, 32);
            UiKit.Place(_purpose, 104, 92, 404, 32); card.Controls.Add(_purpose);
            _purpose.Placeholder = "如：2026 年度体系审核迎检（可空）";
            _purpose.Text = cfg == null ? "" : cfg.PrintPurpose;
            UiKit.Label(card, "分组方式", SkinLabelStyle.Body, 20, 132, 80, 32);
            UiKit.Place(_group, 104, 132, 180, 32); card.Controls.Add(_group);
            _group.Items.AddRange(GroupNames);
            _group.SelectedIndex = 0;
            UiKit.Label(card, "保存位置", SkinLabelStyle.Body, 20, 172, 80, 32);
            UiKit.Place(_path, 104, 172, 318, 32); card.Controls.Add(_path);
            // The default file name includes today's date as yyyyMMdd and sits in the user's
            // personal folder, so each day gets a separate default file.
            _path.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "证照迎检台账_" + DateTime.Today.ToString("yyyyMMdd") + ".pdf");
            SkinButton browse = UiKit.Button(card, "浏览…", SkinButton.SkinButtonStyle.Secondary, 428, 172, 80, 32);
            browse.Click += delegate
            {
                // The save dialog is seeded only with the file name part of the current path, not
                // its folder.
                using (var dlg = new SaveFileDialog { Filter = "PDF 文件|*.pdf", FileName = Path.GetFileName(_path.Text) })
                    if (dlg.ShowDialog(this) == DialogResult.OK) _path.Text = dlg.FileName;
            };

            // _msg is created here with the neutral hint text; Generate later reuses it for
            // success or error output by switching its style.
            _msg = UiKit.Label(this, "按当前台账生成，中文字体随文件嵌入，可直接打印交给检查人员。", SkinLabelStyle.Hint, 16, 262, 528, 22);
            SkinButton go = UiKit.Button(this, "生成", SkinButton.SkinButtonStyle.Primary, 336, 288, 100, 34);
            go.Click += delegate { Generate(); };
            SkinButton close = UiKit.Button(this, "关闭", SkinButton.SkinButtonStyle.Secondary, 444, 288, 100, 34);
            close.Click += delegate { Close(); };
            // Enter triggers Generate and Esc closes the dialog, through the same buttons.
            AcceptButton = go;
            CancelButton = close;

            AppServices.ApplyTheme(this);
            UiDpi.ApplyAutoDpi(this);
        }

        /// <summary>最近一次生成的行数（-1 表示未生成或失败）。</summary>
        public int LastRows { get; private set; } = -1;

        private void Generate()
        {
            var cfg = AppServices.Cfg;
            // The purpose is compared after trimming, so an unchanged purpose causes no config
            // save. A null config skips saving entirely but still goes into BuildLedger.
            if (cfg != null && cfg.PrintPurpose != _purpose.Text.Trim()) { cfg.PrintPurpose = _purpose.Text.Trim(); AppServices.SaveConfig(); }
            // Math.Max maps a SelectedIndex of -1 (no selection) to 0, so grouping falls back to
            // "department" instead of indexing out of range.
            var opt = new LedgerPrintOptions { OutputPath = _path.Text.Trim(), Title = _title.Text.Trim(), GroupBy = GroupKeys[Math.Max(0, _group.SelectedIndex)] };
            int rows;
            string err;
            Cursor = Cursors.WaitCursor;
            bool ok;
            // The finally block restores the cursor even if BuildLedger throws; with no catch
            // here, such an exception leaves Generate before LastRows or _msg change.
            try { ok = PrintService.BuildLedger(cfg, opt, out rows, out err); }
            finally { Cursor = Cursors.Default; }
            if (!ok)
            {
                // A failed run resets LastRows to -1, even if an earlier run succeeded.
                LastRows = -1;
                _msg.Style = SkinLabelStyle.Danger;
                _msg.Text = err;
                return;
            }
            LastRows = rows;
            _msg.Style = SkinLabelStyle.Success;
            _msg.Text = "已生成 " + rows + " 行：" + opt.OutputPath;
            // The file is opened through AppServices.OpenUrl only when the user confirms;
            // declining leaves the success message in place.
            if (SkinMessageBox.Confirm("迎检台账已生成（" + rows + " 行）。\r\n现在打开吗？", "生成完成"))
                AppServices.OpenUrl(opt.OutputPath);
        }
    }
}
