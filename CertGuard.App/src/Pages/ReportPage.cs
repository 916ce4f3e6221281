/*
 * Shows counts grouped by the dimension chosen in the combo, both as a grid with share percentages
 * and as up to eight progress bars. It can also export the same rows to an .xlsx file or open the
 * print ledger. RefreshData loads rows from StatsService into _rows, fills the grid and bars,
 * records how many bars are in use in _barCount, and calls Relayout so LayoutPage shows only those
 * bars. ExportExcel reuses the cached _rows instead of querying again, so it writes whatever the
 * last refresh loaded.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using CertGuard.Core.Models;
using CertGuard.Core.Services;
using DeskUi;

namespace CertGuard.App.Pages
{
    /// <summary>统计分析：自有皮肤控件绘制简易图表，支持导出 Excel 与打印迎检台账。</summary>
    public sealed class ReportPage : ShellPage
    {
        private readonly SkinCard _cardTop = MkCard(null);
        private readonly SkinComboBox _cboDim = MkCombo(null, "按部门", "按分类", "按状态", "按证照主体", "临期分布", "交付健康度");
        private readonly SkinButton _btnExport = MkButton(null, "导出 Excel", SkinButton.SkinButtonStyle.Default);
        private readonly SkinButton _btnPrint = MkButton(null, "打印迎检台账", SkinButton.SkinButtonStyle.Primary);
        private readonly SkinLabel _lblHint = MkLabel(null, string.Empty, SkinLabelStyle.Caption);

        private readonly SkinCard _cardList = MkCard(null);
        private readonly SkinLabel _lblTitle = MkLabel(null, "明细", SkinLabelStyle.CardTitle);
        private readonly SkinLabel _lblCount = MkLabel(null, string.Empty, SkinLabelStyle.Caption);
        private readonly SkinDataList _grid = MkGrid(null);

        private readonly SkinCard _cardBars = MkCard(null);
        private readonly SkinLabel _lblBarTitle = MkLabel(null, "占比概览", SkinLabelStyle.CardTitle);
        /// <summary>
        /// The arrays are sized by BarRows, a constant, so its later declaration position does not
        /// matter.
        /// </summary>
        private readonly SkinLabel[] _barLabels = new SkinLabel[BarRows];
        private readonly SkinProgressBar[] _bars = new SkinProgressBar[BarRows];
        private const int BarRows = 8;

        /// <summary>
        /// Holds the last loaded statistics, shared by RefreshData and ExportExcel. It stays empty
        /// until the first refresh.
        /// </summary>
        private List<StatRow> _rows = new List<StatRow>();
        /// <summary>
        /// The number of bar rows in use, at most BarRows. LayoutPage reads it to decide which bars
        /// are visible.
        /// </summary>
        private int _barCount = 0;

        public ReportPage()
        {
            Controls.Add(_cardTop);
            _cardTop.Controls.Add(_cboDim);
            _cardTop.Controls.Add(_btnExport);
            _cardTop.Controls.Add(_btnPrint);
            _cardTop.Controls.Add(_lblHint);
            _cboDim.SelectedIndex = 0;
            _lblHint.TextAlign = ContentAlignment.MiddleRight;

            Controls.Add(_cardList);
            _cardList.Controls.Add(_lblTitle);
            _cardList.Controls.Add(_lblCount);
            _cardList.Controls.Add(_grid);
            _lblCount.TextAlign = ContentAlignment.MiddleRight;
            Col(_grid, "维度", 0, SkinDataAlign.Left);
            Col(_grid, "数量", 100, SkinDataAlign.Center);
            Col(_grid, "占比", 100, SkinDataAlign.Center);

            Controls.Add(_cardBars);
            _cardBars.Controls.Add(_lblBarTitle);
            for (int i = 0; i < BarRows; i++)
            {
                _barLabels[i] = MkLabel(_cardBars, string.Empty, SkinLabelStyle.Caption);
                _bars[i] = new SkinProgressBar();
                // RefreshData later replaces this maximum with the row total, so each bar's length
                // shows that row's share.
                _bars[i].Maximum = 100;
                _bars[i].ShowText = true;
                _bars[i].Dock = DockStyle.None;
                _bars[i].Anchor = AnchorStyles.Top | AnchorStyles.Left;
                _cardBars.Controls.Add(_bars[i]);
            }

            _cboDim.SelectedIndexChanged += delegate { RefreshData(); };
            _btnExport.Click += delegate { ExportExcel(); };
            // Printing does not depend on the selected dimension or the loaded rows.
            _btnPrint.Click += delegate { AppServices.ShowPrintLedger(); };
        }

        protected override void LayoutPage(int w, int h)
        {
            Place(_cardTop, 16, 16, w, 62);
            Place(_cboDim, 16, 14, 168, 34);
            Place(_btnExport, 192, 14, 118, 34);
            Place(_btnPrint, 318, 14, 132, 34);
            // The hint starts at 458, after the print button, which ends at 318+132 = 450. It
            // hides when narrower than 180.
            int hs = w - 16 - 458;
            Place(_lblHint, 458, 14, hs > 0 ? hs : 0, 34);
            _lblHint.Visible = hs >= 180;

            int listTop = 90;
            int cardH = h + 16 - listTop;
            if (cardH < 160) cardH = 160;
            // The list card takes 56% of the width after a 12-pixel gap. With w=1000, listW is
            // 988*56/100 = 553, and the bar card starts at x 581 with width 435.
            int listW = (w - 12) * 56 / 100;
            Place(_cardList, 16, listTop, listW, cardH);
            Place(_lblTitle, 16, 12, 220, 26);
            Place(_lblCount, listW - 16 - 200, 12, 200, 26);
            Place(_grid, 12, 44, listW - 24, cardH - 56);

            int rx = 16 + listW + 12;
            int rw = w - listW - 12;
            Place(_cardBars, rx, listTop, rw, cardH);
            Place(_lblBarTitle, 16, 12, rw - 32, 26);
            for (int i = 0; i < BarRows; i++)
            {
                int yy = 46 + i * 42;
                // Bar row i sits at y 46+42i and shows only when it is in use and its 26-pixel row
                // ends at least 8 pixels above the card bottom. With cardH=300, row 5 at y 256
                // fits (282 ≤ 292), but row 6 at y 298 does not.
                bool on = i < _barCount && (yy + 26) <= cardH - 8;
                _barLabels[i].Visible = on;
                _bars[i].Visible = on;
                if (!on) continue;
                Place(_barLabels[i], 16, yy, 96, 24);
                Place(_bars[i], 116, yy + 2, rw - 132, 20);
            }
        }

        public override void RefreshData()
        {
            try
            {
                string dim = _cboDim.SelectedItem;
                // Any label not matched below, including 按部门, falls back to the department
                // statistics.
                if (dim == "按分类") _rows = StatsService.ByCategory();
                else if (dim == "按状态") _rows = StatsService.ByStatus();
                else if (dim == "按证照主体") _rows = StatsService.BySubject();
                else if (dim == "临期分布") _rows = StatsService.DueBuckets();
                else if (dim == "交付健康度") _rows = StatsService.DeliveryHealth();
                else _rows = StatsService.ByDepartment();

                int total = 0;
                for (int i = 0; i < _rows.Count; i++) total += _rows[i].Value;
                _grid.Items.Clear();
                for (int i = 0; i < _rows.Count; i++)
                {
                    // The division is done in double and rounded, and a zero total gives 0%
                    // instead of dividing by zero. Values 1, 1, 1 each show 33%, so the shares
                    // need not sum to 100.
                    int pct = total <= 0 ? 0 : (int)Math.Round(_rows[i].Value * 100d / total);
                    SkinDataItem row = new SkinDataItem(_rows[i].Label, _rows[i].Value.ToString(CultureInfo.InvariantCulture), pct.ToString(CultureInfo.InvariantCulture) + "%");
                    row.BadgeColor = UITheme.Current.Accent;
                    _grid.Items.Add(row);
                }
                _grid.UpdateScroll();
                _lblTitle.Text = dim + " · 明细";
                _lblCount.Text = "共 " + _rows.Count + " 项 · 合计 " + total;
                _lblHint.Text = "数据实时统计，不落库；可导出 Excel 直接用于汇报或二次分析";

                _barCount = _rows.Count < BarRows ? _rows.Count : BarRows;
                // The denominator is at least 1, so no bar ever gets a zero maximum when all
                // counts are zero.
                int denom = total > 0 ? total : 1;
                for (int i = 0; i < BarRows; i++)
                {
                    if (i < _rows.Count)
                    {
                        _barLabels[i].Text = _rows[i].Label;
                        _bars[i].Maximum = denom;
                        _bars[i].Value = _rows[i].Value;
                        _bars[i].ShowText = true;
                    }
                    else
                    {
                        // Unused bars are reset as well as hidden by layout, so stale values from
                        // a previous dimension do not remain.
                        _barLabels[i].Text = string.Empty;
                        _bars[i].Value = 0;
                        _bars[i].ShowText = false;
                    }
                }
                // Relayout is needed because _barCount may have changed, and bar visibility is
                // decided in LayoutPage.
                Relayout();
            }
            catch (Exception ex)
            {
                _lblCount.Text = "统计失败：" + ex.Message;
            }
        }

        private void ExportExcel()
        {
            try
            {
                SaveFileDialog sfd = new SaveFileDialog();
                sfd.Filter = "Excel 工作簿|*.xlsx";
                // The default file name combines the selected dimension, or 报表 when none, with
                // today's date formatted as yyyyMMdd.
                sfd.FileName = "证照统计_" + (_cboDim.SelectedItem ?? "报表") + "_" + DateTime.Today.ToString("yyyyMMdd") + ".xlsx";
                if (sfd.ShowDialog() != DialogResult.OK) return;
                int total = 0;
                // The total and percentages are recomputed with the same formula as the grid, so
                // the file matches what is on screen.
                for (int i = 0; i < _rows.Count; i++) total += _rows[i].Value;
                string[] headers = { "维度", "数量", "占比" };
                int[] widths = { 32, 12, 12 };
                List<string[]> rows = new List<string[]>();
                for (int i = 0; i < _rows.Count; i++)
                {
                    int pct = total <= 0 ? 0 : (int)Math.Round(_rows[i].Value * 100d / total);
                    rows.Add(new string[] { _rows[i].Label, _rows[i].Value.ToString(CultureInfo.InvariantCulture), pct.ToString(CultureInfo.InvariantCulture) + "%" });
                }
                string error;
                // Write reports failure through its return value and error text, which go to the
                // message box. Thrown exceptions are handled by the catch below.
                bool ok = ExcelExport.Write(sfd.FileName, _cboDim.SelectedItem ?? "报表", headers, rows, widths, out error);
                if (ok) SkinToast.Show(FindForm(), "已导出 " + rows.Count + " 行到 " + Path.GetFileName(sfd.FileName));
                else SkinMessageBox.Show(error, "无忧证照管理系统");
            }
            catch (Exception ex)
            {
                SkinMessageBox.Show("导出失败：" + ex.Message);
            }
        }
    }
}
