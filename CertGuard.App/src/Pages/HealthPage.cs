/*
 * Runs HealthCheckService and shows the resulting HealthReport as a score header, an issue list
 * and per-severity counts. The report is kept in _report, and RefreshData runs a check only while
 * none exists. Later refreshes therefore keep the old result until the user re-checks or returns
 * from editing a certificate. Activating an issue row opens the certificate editor for the id
 * stored in the row's Tag, then re-runs the check quietly and refreshes all pages. Export writes
 * the cached report and _items to an xlsx file through ExcelExport.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

using DeskUi;
using CertGuard.Core.Services;

namespace CertGuard.App.Pages
{
    /// <summary>
    /// 数据体检：先把系统自己的台账清理干净，再去应对外部检查。
    /// </summary>
    public sealed class HealthPage : ShellPage
    {
        /// <summary>
        /// Null until the first successful run; a run that throws leaves the previous report
        /// assigned.
        /// </summary>
        private HealthReport _report;

        private readonly SkinCard _cardTop = MkCard(null);
        private readonly SkinLabel _lblScore = MkLabel(null, "—", SkinLabelStyle.PageTitle);
        private readonly SkinLabel _lblGrade = MkLabel(null, string.Empty, SkinLabelStyle.CardTitle);
        private readonly SkinLabel _lblSummary = MkLabel(null, string.Empty, SkinLabelStyle.Stat);
        private readonly SkinButton _btnRun = MkButton(null, "重新体检", SkinButton.SkinButtonStyle.Primary);
        private readonly SkinButton _btnExport = MkButton(null, "导出报告", SkinButton.SkinButtonStyle.Secondary);

        private readonly SkinCard _cardList = MkCard(null);
        private readonly SkinLabel _lblListTitle = MkLabel(null, "问题清单", SkinLabelStyle.CardTitle);
        private readonly SkinLabel _lblListCount = MkLabel(null, string.Empty, SkinLabelStyle.Caption);
        private readonly SkinDataList _grid = MkGrid(null);
        private readonly SkinEmptyState _empty = MkEmpty(null, "没有发现问题", "台账资料齐备，可以直接迎检。", string.Empty, SkinGlyphKind.Success);

        private readonly SkinCard _cardStat = MkCard(null);
        private readonly SkinLabel _lblStatTitle = MkLabel(null, "问题分布", SkinLabelStyle.CardTitle);
        private readonly SkinDataList _stat = MkGrid(null);

        private readonly SkinLabel _lblTip = MkLabel(null, string.Empty, SkinLabelStyle.Caption);

        // 清单对应底层的问题项，双击定位到证照。
        private readonly List<HealthItem> _items = new List<HealthItem>();

        public HealthPage()
        {
            Controls.Add(_cardTop);
            _cardTop.Controls.Add(_lblScore);
            _cardTop.Controls.Add(_lblGrade);
            _cardTop.Controls.Add(_lblSummary);
            _cardTop.Controls.Add(_btnRun);
            _cardTop.Controls.Add(_btnExport);
            _lblSummary.TextAlign = ContentAlignment.MiddleLeft;

            Controls.Add(_cardList);
            _cardList.Controls.Add(_lblListTitle);
            _cardList.Controls.Add(_lblListCount);
            _cardList.Controls.Add(_grid);
            _cardList.Controls.Add(_empty);
            _lblListCount.TextAlign = ContentAlignment.MiddleRight;
            Col(_grid, "级别", 64, SkinDataAlign.Left);
            Col(_grid, "问题类别", 120, SkinDataAlign.Left);
            Col(_grid, "证照名称", 170, SkinDataAlign.Left);
            Col(_grid, "问题说明", 0, SkinDataAlign.Left);

            Controls.Add(_cardStat);
            _cardStat.Controls.Add(_lblStatTitle);
            _cardStat.Controls.Add(_stat);
            _cardStat.Controls.Add(_lblTip);
            _lblTip.TextAlign = ContentAlignment.TopLeft;
            Col(_stat, "级别", 56, SkinDataAlign.Left);
            Col(_stat, "数量", 0, SkinDataAlign.Right);

            _btnRun.Click += delegate { RunCheck(true); };
            _btnExport.Click += delegate { ExportReport(); };
            _grid.ItemActivate += delegate { OpenCert(); };
        }

        protected override void LayoutPage(int w, int h)
        {
            Place(_cardTop, 16, 16, w, 92);
            Place(_lblScore, 20, 14, 132, 40);
            Place(_lblGrade, 20, 56, 180, 24);
            // The summary's width leaves room for both right-aligned buttons; with w=1000 it is
            // 1000-206-16-124-112-24 = 518 px, and it is hidden at 640 px or narrower.
            Place(_lblSummary, 206, 14, w - 206 - 16 - 124 - 112 - 24, 68);
            Place(_btnExport, w - 16 - 112, 28, 112, 34);
            Place(_btnRun, w - 16 - 112 - 8 - 116, 28, 116, 34);
            _lblSummary.Visible = w > 640;

            const int gap = 12;
            const int top = 16 + 92 + gap;
            var secH = h + 16 - top;
            if (secH < 200) { secH = 200; }
            // The issue list takes 66% of w-12 and the statistics card takes the rest after the
            // gap.
            var listW = (w - gap) * 66 / 100;

            Place(_cardList, 16, top, listW, secH);
            Place(_lblListTitle, 16, 12, 200, 26);
            Place(_lblListCount, listW - 16 - 220, 12, 220, 26);
            Place(_grid, 12, 44, listW - 24, secH - 56);
            Place(_empty, 12, 44, listW - 24, secH - 56);

            var statX = 16 + listW + gap;
            var statW = w - listW - gap;
            Place(_cardStat, statX, top, statW, secH);
            Place(_lblStatTitle, 16, 12, statW - 32, 26);
            // Height grows 38 px per stat row plus 54 px (three rows give 168) and is clamped
            // between 120 and secH-150. The tip label fills the space below it, so the layout
            // depends on _stat being filled first.
            var statListH = 44 + _stat.Items.Count * 38 + 10;
            var statHeight = Math.Max(120, Math.Min(statListH, secH - 150));
            Place(_stat, 12, 44, statW - 24, statHeight);
            Place(_lblTip, 16, 44 + statHeight + 12, statW - 32, secH - statHeight - 70);
        }

        public override void RefreshData()
        {
            if (_report == null) { RunCheck(false); }
        }

        public override void ReapplyTheme()
        {
            base.ReapplyTheme();
            // PaintScore picks colours from the current theme, so it runs again to pick up the new
            // palette.
            if (_report != null) { PaintScore(); }
        }

        private void RunCheck(bool interactive)
        {
            try
            {
                // On failure the grid, stats and score keep their old contents, and the message
                // box appears even for non-interactive runs.
                _report = HealthCheckService.Run();
            }
            catch (Exception ex)
            {
                SkinMessageBox.Show("体检失败：" + ex.Message, "无忧证照管理系统");
                return;
            }

            _items.Clear();
            // The displayed rows, OpenCert lookups and the export all read this copy, so they stay
            // in step until the next run.
            _items.AddRange(_report.Items);

            _grid.Items.Clear();
            for (var i = 0; i < _items.Count; i++)
            {
                var it = _items[i];
                var row = new SkinDataItem(new[] { it.LevelText, it.Category, it.CertName, it.Detail });
                row.BadgeColor = SeverityColor(it.Severity);
                // OpenCert reads this Tag back with "as string"; a non-string id makes activation
                // do nothing.
                row.Tag = it.CertId;
                _grid.Items.Add(row);
            }
            _grid.UpdateScroll();
            // The grid and the empty state share the same rectangle, so exactly one of them is
            // shown.
            var hasIssue = _items.Count > 0;
            _grid.Visible = hasIssue;
            _empty.Visible = !hasIssue;
            _lblListCount.Text = hasIssue ? "共 " + _items.Count + " 处 · 双击定位到证照" : string.Empty;

            _stat.Items.Clear();
            AddStat("严重", _report.Critical, UITheme.Current.Danger);
            AddStat("警告", _report.Warning, UITheme.Current.Warning);
            AddStat("提示", _report.Info, UITheme.Current.Accent);
            _stat.UpdateScroll();
            _lblTip.Text = "严重项必须修（重复录入、逾期未处理、缺到期日），这些都是检查现场会被直接指出的问题。\r\n双击任意一行可直接打开该证照补充资料。";

            PaintScore();
            // Needed because the stat list height in LayoutPage depends on the number of rows just
            // added.
            Relayout();

            // The toast appears only on runs started by the button.
            if (interactive) { SkinToast.Show(FindForm(), "体检完成，共发现 " + _report.IssueCount + " 处问题"); }
        }

        private void AddStat(string label, int value, Color color)
        {
            var row = new SkinDataItem(new[] { label, value.ToString(CultureInfo.InvariantCulture) });
            row.BadgeColor = color;
            _stat.Items.Add(row);
        }

        private void PaintScore()
        {
            if (_report == null) { return; }
            _lblScore.Text = _report.Score + " 分";
            _lblGrade.Text = HealthReport.GradeText(_report.Score) + "（共 " + _report.Total + " 本）";
            _lblSummary.Text = _report.Summary;
            // Thresholds: 95 and up is success, 85–94 accent, 70–84 warning, below 70 danger; a
            // score of 88 is shown in the accent colour.
            var color = _report.Score >= 95 ? UITheme.Current.Success
                : _report.Score >= 85 ? UITheme.Current.Accent
                : _report.Score >= 70 ? UITheme.Current.Warning : UITheme.Current.Danger;
            _lblScore.Style = SkinLabelStyle.PageTitle;
            _lblScore.ForeColor = color;
            _lblGrade.ForeColor = UITheme.Current.TextSecondary;
        }

        private static Color SeverityColor(HealthSeverity sev)
        {
            if (sev == HealthSeverity.Critical) { return UITheme.Current.Danger; }
            if (sev == HealthSeverity.Warning) { return UITheme.Current.Warning; }
            return UITheme.Current.Accent;
        }

        private void OpenCert()
        {
            var row = _grid.SelectedItem;
            if (row == null) { return; }
            var id = row.Tag as string;
            if (string.IsNullOrEmpty(id)) { return; }

            // The certificate may have been removed since the last check, hence the prompt to
            // re-run.
            var cert = CertificateService.Get(id, AppServices.Cfg);
            if (cert == null)
            {
                SkinMessageBox.Show("该证照已不存在，请重新体检。", "无忧证照管理系统");
                return;
            }
            using (var dlg = new CertificateEditForm(cert))
            {
                dlg.ShowDialog(FindForm());
            }
            // Runs whatever the dialog result, so the list reflects any edits; the re-check is
            // quiet, without a toast.
            RunCheck(false);
            var form = FindForm() as MainForm;
            if (form != null) { form.RefreshAllPages(); }
        }

        private void ExportReport()
        {
            if (_report == null) { SkinMessageBox.Show("请先执行一次体检。", "无忧证照管理系统"); return; }
            // Declared outside the try so that finally disposes it on every exit, including a
            // cancelled dialog.
            SaveFileDialog dlg = null;
            try
            {
                dlg = new SaveFileDialog();
                dlg.Filter = "Excel 工作簿|*.xlsx";
                dlg.FileName = "证照数据体检_" + DateTime.Today.ToString("yyyyMMdd") + ".xlsx";
                if (dlg.ShowDialog() != DialogResult.OK) { return; }

                var headers = new[] { "级别", "问题类别", "证照名称", "证照主体", "内部编号", "问题说明", "整改建议" };
                var widths = new[] { 8, 18, 28, 24, 16, 60, 60 };
                var rows = new List<string[]>();
                // The first data row does not follow the headers; it packs score, total,
                // generation time and summary into label/value pairs.
                rows.Add(new[] { "体检分", _report.Score + " 分（" + HealthReport.GradeText(_report.Score) + "）", "证照总数", _report.Total.ToString(CultureInfo.InvariantCulture), "生成时间", _report.GeneratedAt, _report.Summary });
                for (var i = 0; i < _items.Count; i++)
                {
                    var it = _items[i];
                    rows.Add(new[] { it.LevelText, it.Category, it.CertName, it.SubjectName, it.InternalNo, it.Detail, it.Advice });
                }

                string reason = null;
                // Write reports failure through its return value and reason; only unexpected
                // exceptions reach the catch below.
                if (ExcelExport.Write(dlg.FileName, "数据体检", headers, rows, widths, out reason))
                {
                    if (SkinMessageBox.Confirm("报告已导出（" + _items.Count + " 条）。" + Environment.NewLine + "现在打开吗？", "导出完成"))
                    {
                        System.Diagnostics.Process.Start(dlg.FileName);
                    }
                }
                else { SkinMessageBox.Show(reason, "无忧证照管理系统"); }
            }
            catch (Exception ex) { SkinMessageBox.Show("导出失败：" + ex.Message); }
            finally { if (dlg != null) dlg.Dispose(); }
        }
    }
}
