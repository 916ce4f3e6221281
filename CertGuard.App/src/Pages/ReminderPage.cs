using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using CertGuard.Core.Services;
using DeskUi;

namespace CertGuard.App.Pages
{
    /// <summary>提醒中心：到期/异动/导入问题等待办，点「立即检查」按规则补算生成。</summary>
    public sealed class ReminderPage : ShellPage
    {
        private readonly SkinCard _cardTop = MkCard(null);
        private readonly SkinComboBox _cboStatus = MkCombo(null, "全部", "未读", "已读", "已完成", "已忽略");
        private readonly SkinButton _btnCheck = MkButton(null, "立即检查到期", SkinButton.SkinButtonStyle.Primary);
        private readonly SkinButton _btnReadAll = MkButton(null, "全部标记已读", SkinButton.SkinButtonStyle.Default);
        private readonly SkinLabel _lblStat = MkLabel(null, string.Empty, SkinLabelStyle.Caption);

        private readonly SkinCard _cardList = MkCard(null);
        private readonly SkinLabel _lblTitle = MkLabel(null, "提醒待办", SkinLabelStyle.CardTitle);
        private readonly SkinLabel _lblCount = MkLabel(null, string.Empty, SkinLabelStyle.Caption);
        private readonly SkinDataList _grid = MkGrid(null);
        private readonly SkinButton _btnDone = MkButton(null, "标记已处理", SkinButton.SkinButtonStyle.Primary);
        private readonly SkinButton _btnIgnore = MkButton(null, "忽略此提醒", SkinButton.SkinButtonStyle.Default);
        private readonly SkinButton _btnOpenCert = MkButton(null, "查看证照", SkinButton.SkinButtonStyle.Default);
        private readonly SkinLabel _lblHint = MkLabel(null, "点「立即检查到期」可按规则补算并生成待办；提醒规则在「设置中心」里调整。", SkinLabelStyle.Caption);
        private readonly SkinEmptyState _empty = MkEmpty(null, "没有待办提醒", "证照到期、年审、换证等事件命中提醒节点后会出现在这里。", string.Empty, SkinGlyphKind.Bell);

        public ReminderPage()
        {
            Controls.Add(_cardTop);
            _cardTop.Controls.Add(_cboStatus);
            _cardTop.Controls.Add(_btnCheck);
            _cardTop.Controls.Add(_btnReadAll);
            _cardTop.Controls.Add(_lblStat);
            // The index is set before the SelectedIndexChanged handler is attached further down,
            // so construction does not trigger a data load.
            _cboStatus.SelectedIndex = 0;
            _lblStat.TextAlign = ContentAlignment.MiddleRight;

            Controls.Add(_cardList);
            _cardList.Controls.Add(_lblTitle);
            _cardList.Controls.Add(_lblCount);
            _cardList.Controls.Add(_grid);
            _cardList.Controls.Add(_btnDone);
            _cardList.Controls.Add(_btnIgnore);
            _cardList.Controls.Add(_btnOpenCert);
            _cardList.Controls.Add(_lblHint);
            _cardList.Controls.Add(_empty);
            _lblCount.TextAlign = ContentAlignment.MiddleRight;
            Col(_grid, "提醒内容", 0, SkinDataAlign.Left);
            Col(_grid, "证照", 190, SkinDataAlign.Left);
            Col(_grid, "剩余", 100, SkinDataAlign.Center);
            Col(_grid, "状态", 84, SkinDataAlign.Left);
            Col(_grid, "风险", 70, SkinDataAlign.Left);
            Col(_grid, "生成时间", 150, SkinDataAlign.Left);

            _cboStatus.SelectedIndexChanged += delegate { RefreshData(); };
            _btnCheck.Click += delegate { CheckNow(); };
            // The read-all action goes straight to the service and then refreshes this page and
            // the other pages.
            _btnReadAll.Click += delegate { TodoService.MarkAllRead(); RefreshData(); NotifyMain(); };
            _btnDone.Click += delegate { MarkSelected("done"); };
            _btnIgnore.Click += delegate { MarkSelected("ignored"); };
            _btnOpenCert.Click += delegate
            {
                // FindForm yields null when the page is not hosted by MainForm, and the button
                // then does nothing. Otherwise it switches to the page named 证照台账 without passing
                // the selected row.
                MainForm f = FindForm() as MainForm;
                if (f != null) f.SelectPageByName("证照台账");
            };
            _grid.SelectionChanged += delegate { UpdateButtons(); };
            // Activating a row, for example by double-clicking, marks it done immediately, the
            // same as the 标记已处理 button.
            _grid.ItemActivate += delegate { MarkSelected("done"); };
        }

        protected override void LayoutPage(int w, int h)
        {
            Place(_cardTop, 16, 16, w, 62);
            int x = 16;
            Place(_cboStatus, x, 14, 150, 34); x += 158;
            Place(_btnCheck, x, 14, 132, 34); x += 140;
            Place(_btnReadAll, x, 14, 124, 34); x += 132;
            // x is 16+158+140+132 = 446 here. With w=800, barLeft is 800-16-446 = 338 and the
            // label shows. With w=600 it is 138, below 180, so the label is hidden.
            int barLeft = w - 16 - x;
            Place(_lblStat, x, 14, barLeft > 0 ? barLeft : 0, 34);
            _lblStat.Visible = barLeft >= 180;

            int listTop = 90;
            // The card height is clamped to at least 160. With h=600, listH is 526, the grid is
            // 420 high, and the buttons sit at y 474.
            int listH = h + 16 - listTop;
            if (listH < 160) listH = 160;
            Place(_cardList, 16, listTop, w, listH);
            Place(_lblTitle, 16, 12, 200, 26);
            Place(_lblCount, w - 16 - 320, 12, 320, 26);
            Place(_grid, 12, 42, w - 24, listH - 106);
            Place(_empty, 12, 42, w - 24, listH - 106);
            // The empty state occupies the same rectangle as the grid, so it must be in front to
            // cover it when visible.
            _empty.BringToFront();

            int by = listH - 52;
            Place(_btnDone, 16, by, 118, 34);
            Place(_btnIgnore, 142, by, 118, 34);
            Place(_btnOpenCert, 268, by, 104, 34);
            // The hint starts at 380, just right of the third button, which ends at 268+104 = 372.
            // It hides when narrower than 180.
            int hintW = w - 16 - 380;
            Place(_lblHint, 380, by, hintW > 0 ? hintW : 0, 34);
            _lblHint.Visible = hintW >= 180;
            _lblHint.TextAlign = ContentAlignment.MiddleRight;
        }

        /// <summary>
        /// Maps the displayed combo labels to service status keys, so these strings must match the
        /// combo items exactly. 全部, null or any other text falls back to "all".
        /// </summary>
        private string StatusKey()
        {
            string s = _cboStatus.SelectedItem;
            if (s == "未读") return "unread";
            if (s == "已读") return "read";
            if (s == "已完成") return "done";
            if (s == "已忽略") return "ignored";
            return "all";
        }

        public override void RefreshData()
        {
            try
            {
                // The service call runs before the grid is cleared. If it throws, the old rows
                // stay and only the count label shows the error.
                List<TodoService.Item> list = TodoService.List(StatusKey(), 300);
                _grid.Items.Clear();
                for (int i = 0; i < list.Count; i++)
                {
                    TodoService.Item it = list[i];
                    SkinDataItem row = new SkinDataItem(it.Title, it.CertName, Remaining(it.RemainDays),
                        TodoService.StatusText(it.Status), RiskText(it.RiskLevel), it.CreatedAt);
                    // Keeping the item in Tag is what lets MarkSelected find the record Id later.
                    row.Tag = it;
                    row.BadgeColor = RiskColor(it.RiskLevel);
                    _grid.Items.Add(row);
                }
                _grid.UpdateScroll();
                // Selecting the first row keeps the action buttons enabled after each reload.
                // Index -1 on an empty list disables them through UpdateButtons.
                _grid.SelectedIndex = list.Count > 0 ? 0 : -1;
                _empty.Visible = list.Count == 0;
                // The unread and overdue counts are queried separately, so they ignore the current
                // status filter.
                _lblCount.Text = "当前 " + list.Count + " 条 · 未读 " + TodoService.UnreadCount() + " 条 · 逾期未处理 " + TodoService.OverdueCount() + " 条";
                _lblStat.Text = "提醒通道：站内待办（必达）· 托盘气泡 · 置顶弹窗";
                UpdateButtons();
            }
            catch (Exception ex)
            {
                _lblCount.Text = "刷新失败：" + ex.Message;
            }
        }

        private void UpdateButtons()
        {
            bool sel = _grid.SelectedItem != null;
            _btnDone.Enabled = sel;
            _btnIgnore.Enabled = sel;
            _btnOpenCert.Enabled = sel;
        }

        /// <summary>
        /// Examples: 0 gives 今天, -3 gives 逾期 3 天, 5 gives 5 天.
        /// </summary>
        private static string Remaining(int days)
        {
            if (days == 0) return "今天";
            if (days < 0) return "逾期 " + (-days) + " 天";
            return days + " 天";
        }

        /// <summary>
        /// Any level other than red, orange or yellow, including null, shows as 正常.
        /// </summary>
        private static string RiskText(string level)
        {
            if (level == "red") return "高";
            if (level == "orange") return "中";
            if (level == "yellow") return "低";
            return "正常";
        }

        /// <summary>
        /// Orange and yellow share the warning colour even though their text differs, and all other
        /// levels get the success colour.
        /// </summary>
        private static Color RiskColor(string level)
        {
            if (level == "red") return UITheme.Current.DangerText;
            if (level == "orange" || level == "yellow") return UITheme.Current.Warning;
            return UITheme.Current.Success;
        }

        /// <summary>
        /// Does nothing without a selection or without an attached item. Status done is sent with
        /// result handled, and any other status with result ignored, each with a fixed note.
        /// </summary>
        private void MarkSelected(string status)
        {
            SkinDataItem sel = _grid.SelectedItem;
            if (sel == null || sel.Tag == null) return;
            TodoService.Item it = (TodoService.Item)sel.Tag;
            string note = status == "done" ? "已在待办中心标记处理完成" : "用户选择忽略该提醒";
            TodoService.Mark(it.Id, status, status == "done" ? "handled" : "ignored", note);
            RefreshData();
            NotifyMain();
        }

        /// <summary>
        /// When the engine throws, the message box is shown and no refresh or notification happens.
        /// Otherwise the toast reports how many items were added.
        /// </summary>
        private void CheckNow()
        {
            try
            {
                int added = ReminderEngine.CheckNow(AppServices.Cfg);
                RefreshData();
                NotifyMain();
                SkinToast.Show(FindForm(), added > 0 ? "本次新增 " + added + " 条提醒待办" : "检查完成，没有新的到期提醒");
            }
            catch (Exception ex)
            {
                SkinMessageBox.Show("检查失败：" + ex.Message);
            }
        }

        private void NotifyMain()
        {
            MainForm f = FindForm() as MainForm;
            if (f != null) f.RefreshAllPages();
        }
    }
}
