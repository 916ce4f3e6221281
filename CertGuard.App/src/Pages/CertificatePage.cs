/*
 * Builds the certificate page from three cards (filter, actions and list) whose controls are
 * created as fields through the ShellPage helpers. The constructor nests the controls, declares
 * the grid columns and wires each event to a handler in the page's other part. LayoutPage takes
 * the page width and height and places everything by pixel arithmetic. It wraps the action buttons
 * onto a second row when they do not fit, stretches the list card down the page and recomputes the
 * column widths through ApplyColumns.
 */
using System.Drawing;
using System.Windows.Forms;
using CertGuard.Core;
using CertGuard.Core.Models;
using CertGuard.Core.Services;
using DeskUi;

namespace CertGuard.App.Pages
{
    /// <summary>
    /// 证照管理：搜索筛选、台账列表、回收站、导入、导出、新增/编辑/删除。
    /// 本部分：界面搭建与布局。
    /// </summary>
    public sealed partial class CertificatePage : ShellPage
    {
        private readonly SkinCard _cardFilter = MkCard();
        private readonly SkinTextBox _txtKeyword = MkText(null, "搜索证照名称 / 编号 / 主体 / 责任人…");
        private readonly SkinButton _btnSearch = MkButton(null, "搜索", SkinButton.SkinButtonStyle.Primary);
        private readonly SkinButton _btnClear = MkButton(null, "清空", SkinButton.SkinButtonStyle.Secondary);
        /// <summary>
        /// InRecycle and FilterKey compare the selected text against these exact strings, so
        /// renaming an item here must be matched there.
        /// </summary>
        private readonly SkinComboBox _cboStatus = MkCombo(null, "全部证照", "30 天内到期", "90 天内到期",
            "365 天内到期", "已过期", "长期有效", "换证中", "回收站");
        private readonly SkinLabel _lblFilterHint = MkLabel(null, string.Empty, SkinLabelStyle.Caption);

        private readonly SkinCard _cardActions = MkCard();
        private readonly SkinButton _btnAdd = MkButton(null, "＋ 新增证照", SkinButton.SkinButtonStyle.Primary);
        private readonly SkinButton _btnEdit = MkButton(null, "编辑", SkinButton.SkinButtonStyle.Secondary);
        private readonly SkinButton _btnDelete = MkButton(null, "删除", SkinButton.SkinButtonStyle.Danger);
        private readonly SkinButton _btnRestore = MkButton(null, "从回收站恢复", SkinButton.SkinButtonStyle.Secondary);
        private readonly SkinButton _btnImport = MkButton(null, "导入 Excel/CSV", SkinButton.SkinButtonStyle.Secondary);
        private readonly SkinButton _btnPrint = MkButton(null, "打印迎检台账", SkinButton.SkinButtonStyle.Secondary);
        private readonly SkinButton _btnExport = MkButton(null, "导出 Excel", SkinButton.SkinButtonStyle.Secondary);
        private readonly SkinButton _btnRefresh = MkButton(null, "刷新", SkinButton.SkinButtonStyle.Secondary);
        private readonly SkinLabel _lblActionHint = MkLabel(null, string.Empty, SkinLabelStyle.Caption);

        private readonly SkinCard _cardList = MkCard();
        private readonly SkinLabel _lblListTitle = MkLabel(null, "证照台账", SkinLabelStyle.Subtitle);
        private readonly SkinLabel _lblCount = MkLabel(null, string.Empty, SkinLabelStyle.Caption);
        private readonly SkinDataList _grid = MkGrid();
        private readonly SkinEmptyState _empty = MkEmpty(null, "还没有证照记录",
            "点「新增证照」录入第一本证照，或导入现有台账 CSV；想先看效果可在「设置中心 → 数据与备份」一键生成演示数据。",
            "＋ 新增证照", SkinGlyphKind.Certificate);

        public CertificatePage()
        {
            Controls.Add(_cardFilter);
            _cardFilter.Controls.Add(_txtKeyword);
            _cardFilter.Controls.Add(_btnSearch);
            _cardFilter.Controls.Add(_btnClear);
            _cardFilter.Controls.Add(_cboStatus);
            _cardFilter.Controls.Add(_lblFilterHint);
            // Set before SelectedIndexChanged is subscribed further down, so this initial
            // selection does not trigger RefreshData.
            _cboStatus.SelectedIndex = 0;
            _lblFilterHint.TextAlign = ContentAlignment.MiddleRight;

            Controls.Add(_cardActions);
            _cardActions.Controls.Add(_btnAdd);
            _cardActions.Controls.Add(_btnEdit);
            _cardActions.Controls.Add(_btnDelete);
            _cardActions.Controls.Add(_btnRestore);
            _cardActions.Controls.Add(_btnImport);
            _cardActions.Controls.Add(_btnPrint);
            _cardActions.Controls.Add(_btnExport);
            _cardActions.Controls.Add(_btnRefresh);
            _cardActions.Controls.Add(_lblActionHint);
            _lblActionHint.TextAlign = ContentAlignment.MiddleRight;
            _lblActionHint.Text = "删除默认进回收站，可恢复；导入前自动创建备份点。";

            Controls.Add(_cardList);
            _cardList.Controls.Add(_lblListTitle);
            _cardList.Controls.Add(_lblCount);
            _cardList.Controls.Add(_grid);
            _cardList.Controls.Add(_empty);
            _lblCount.TextAlign = ContentAlignment.MiddleRight;

            // The column order must match the values built in RefreshData and the percent table in
            // ApplyColumns. These widths hold only until ApplyColumns gets a width of 200 or more.
            Col(_grid, "证照名称", 0, SkinDataAlign.Left);
            Col(_grid, "证照编号", 150, SkinDataAlign.Left);
            Col(_grid, "证照主体", 150, SkinDataAlign.Left);
            Col(_grid, "分类", 100, SkinDataAlign.Left);
            Col(_grid, "管理部门", 100, SkinDataAlign.Left);
            Col(_grid, "责任人", 88, SkinDataAlign.Left);
            Col(_grid, "到期日期", 105, SkinDataAlign.Left);
            Col(_grid, "剩余", 92, SkinDataAlign.Right);
            Col(_grid, "状态", 92, SkinDataAlign.Left);
            Col(_grid, "附件", 56, SkinDataAlign.Right);

            _btnSearch.Click += delegate { RefreshData(); };
            _btnClear.Click += delegate { _txtKeyword.Text = string.Empty; RefreshData(); };
            _btnRefresh.Click += delegate { RefreshData(); };
            _btnAdd.Click += delegate { Add(); };
            _btnEdit.Click += delegate { Edit(); };
            _btnDelete.Click += delegate { Delete(); };
            _btnRestore.Click += delegate { Restore(); };
            _btnImport.Click += delegate { ImportFile(); };
            _btnPrint.Click += delegate { AppServices.ShowPrintLedger(); };
            _btnExport.Click += delegate { ExportExcel(); };
            _cboStatus.SelectedIndexChanged += delegate { RefreshData(); };
            _txtKeyword.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // SuppressKeyPress keeps the Enter key from being passed on to the text box after
                // it triggers a search.
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; RefreshData(); }
            };
            // Activating a row opens it in the editor, the same as the Edit button and the menu's
            // first item.
            _grid.ItemActivate += delegate { Edit(); };
            _grid.ContextMenuStrip = BuildGridMenu();
            _empty.ActionClicked += delegate { Add(); };
        }

        protected override void LayoutPage(int w, int h)
        {
            // The filter row is laid out right to left. For w = 1000 the combo starts at 836, the
            // clear button at 756 and the search button at 660, and the keyword box gets 660 − 28
            // = 632.
            Place(_cardFilter, 16, 16, w, 62);
            int cbW = 148;
            int btnRight = w - 16;
            int cbX = btnRight - cbW;
            int clearX = cbX - 8 - 72;
            int searchX = clearX - 8 - 88;
            Place(_txtKeyword, 16, 14, searchX - 12 - 16, 34);
            Place(_btnSearch, searchX, 14, 88, 34);
            Place(_btnClear, clearX, 14, 72, 34);
            Place(_cboStatus, cbX, 14, cbW, 34);
            // The hint is given zero width and hidden.
            Place(_lblFilterHint, cbX - 12 - 220, 14, 0, 34);
            _lblFilterHint.Visible = false;

            int actionsY = 90;
            // This array, not the order in which the constructor adds the buttons, sets the
            // on-screen order. Restore keeps its slot even when it is hidden.
            SkinButton[] btns = new SkinButton[] { _btnAdd, _btnEdit, _btnDelete, _btnRestore, _btnImport, _btnExport, _btnPrint, _btnRefresh };
            int[] widths = new int[] { 112, 78, 78, 122, 132, 104, 132, 72 };
            // Each step is the button width plus an 8 px gap, or 10 px after the restore button.
            int[] steps = new int[] { 120, 86, 86, 132, 140, 112, 140, 80 };
            int bx = 16;
            int by = 14;
            bool wrapped = false;
            for (int i = 0; i < btns.Length; i++)
            {
                // A button that would pass the right edge moves to the second row at y 56, unless
                // it is already first on its row.
                if (bx > 16 && bx + widths[i] > w - 16) { wrapped = true; bx = 16; by = 56; }
                Place(btns[i], bx, by, widths[i], 34);
                bx += steps[i];
            }
            // The card grows from 62 to 104 px when the buttons wrap, and the list below moves
            // down with it.
            int actionsCardH = wrapped ? 104 : 62;
            Place(_cardActions, 16, actionsY, w, actionsCardH);
            // The hint fills whatever is left after the last button and is hidden when that space
            // is under 160 px.
            int hintW = (w - 16) - bx;
            Place(_lblActionHint, bx, by, hintW, 34);
            _lblActionHint.Visible = hintW >= 160;

            int listY = actionsY + actionsCardH + 12;
            // For h = 700 with no wrap, listY is 90 + 62 + 12 = 164 and listH is 700 + 16 − 164 =
            // 552; it never drops below 140.
            int listH = h + 16 - listY;
            if (listH < 140) listH = 140;
            Place(_cardList, 16, listY, w, listH);
            Place(_lblListTitle, 16, 12, 220, 26);
            Place(_lblCount, w - 16 - 300, 12, 300, 26);
            Place(_grid, 12, 42, w - 24, listH - 54);
            // The width passed leaves room for the vertical scrollbar and a 16 px margin.
            ApplyColumns(w - 24 - SystemInformation.VerticalScrollBarWidth - 16);
            // The empty state covers the same rectangle as the grid and is brought to front, so it
            // hides the grid whenever RefreshData makes it visible.
            Place(_empty, 12, 42, w - 24, listH - 54);
            _empty.BringToFront();
        }
    }
}
