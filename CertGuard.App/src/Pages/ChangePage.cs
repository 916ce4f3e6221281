/*
 * Lists certificate change orders and moves each one from pending to doing to completed, or to
 * cancelled, by calling ChangeService. RefreshData reloads rows using the status combo and keyword
 * box, keeps each CertChange in its row's Tag, and finishes with UpdateButtons so the action
 * buttons match the selected row's FlowStatus. Each action that changes data reads the selection
 * back from Tag and calls the service. It then refreshes this page and asks the hosting MainForm
 * to refresh every page. LayoutPage derives all positions from the width and height it is given.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using CertGuard.Core.Models;
using CertGuard.Core.Services;
using DeskUi;

namespace CertGuard.App.Pages
{
    /// <summary>换证办理页：待办理 → 审批通过 → 办理完成（8.0-⑫）。</summary>
    public sealed class ChangePage : ShellPage
    {
        private readonly SkinCard _cardTop = MkCard();
        /// <summary>
        /// The item texts must match the strings tested in StatusKey; index 0 falls through to
        /// "all".
        /// </summary>
        private readonly SkinComboBox _cboStatus = MkCombo(new[] { "全部", "待审批", "办理中", "已完成", "已取消" });
        private readonly SkinTextBox _txtKeyword = MkText("搜索证照名称 / 证号 / 备注");
        private readonly SkinLabel _lblStat = MkLabel(string.Empty, SkinLabelStyle.Hint);

        private readonly SkinCard _cardList = MkCard();
        private readonly SkinLabel _lblTitle = MkLabel("办理单", SkinLabelStyle.SectionTitle);
        private readonly SkinLabel _lblCount = MkLabel(string.Empty, SkinLabelStyle.Hint);
        private readonly SkinDataList _grid = MkGrid();
        private readonly SkinButton _btnNew = MkButton("登记办理", SkinButton.SkinButtonStyle.Primary);
        private readonly SkinButton _btnApprove = MkButton("审批通过");
        private readonly SkinButton _btnComplete = MkButton("办理完成");
        private readonly SkinButton _btnCancel = MkButton("取消登记");
        private readonly SkinLabel _lblHint = MkLabel("登记 → 审批通过 → 办理完成；完成后自动回写证照、重建提醒并逐字段留痕。", SkinLabelStyle.Hint);
        private readonly SkinEmptyState _empty = MkEmpty("还没有换证登记", "证照快到期或需要变更时，点「登记办理」建一张单子，办完自动更新证照并留下记录。", "登记办理", SkinGlyphKind.Branch);

        public ChangePage()
        {
            Controls.Add(_cardTop);
            _cardTop.Controls.Add(_cboStatus);
            _cardTop.Controls.Add(_txtKeyword);
            _cardTop.Controls.Add(_lblStat);
            // This is set before the SelectedIndexChanged handler is attached below, so building
            // the page does not trigger a refresh.
            _cboStatus.SelectedIndex = 0;
            _lblStat.TextAlign = ContentAlignment.MiddleRight;

            Controls.Add(_cardList);
            _cardList.Controls.Add(_lblTitle);
            _cardList.Controls.Add(_lblCount);
            _cardList.Controls.Add(_grid);
            _cardList.Controls.Add(_btnNew);
            _cardList.Controls.Add(_btnApprove);
            _cardList.Controls.Add(_btnComplete);
            _cardList.Controls.Add(_btnCancel);
            _cardList.Controls.Add(_lblHint);
            _cardList.Controls.Add(_empty);
            _lblCount.TextAlign = ContentAlignment.MiddleRight;

            // Column order must match the order of values passed to SkinDataItem in RefreshData.
            Col(_grid, "证照名称", 0, SkinDataAlign.Left);
            Col(_grid, "类型", 62, SkinDataAlign.Left);
            Col(_grid, "当前到期", 100, SkinDataAlign.Left);
            Col(_grid, "预计完成", 100, SkinDataAlign.Left);
            Col(_grid, "新到期", 100, SkinDataAlign.Left);
            Col(_grid, "状态", 82, SkinDataAlign.Left);
            Col(_grid, "审批人", 90, SkinDataAlign.Left);
            Col(_grid, "剩余", 96, SkinDataAlign.Right);

            // Both filters requery the service straight away, so each keystroke in the keyword box
            // runs a new ChangeService.List call.
            _cboStatus.SelectedIndexChanged += delegate { RefreshData(); };
            _txtKeyword.TextChanged += delegate { RefreshData(); };
            _btnNew.Click += delegate { NewChange(); };
            _empty.ActionClicked += delegate { NewChange(); };
            _btnApprove.Click += delegate { Approve(); };
            _btnComplete.Click += delegate { Complete(); };
            _btnCancel.Click += delegate { Cancel(); };
            _grid.SelectionChanged += delegate { UpdateButtons(); };
            _grid.ItemActivate += delegate { Edit(); };
        }

        protected override void LayoutPage(int w, int h)
        {
            Place(_cardTop, 16, 16, w, 62);
            int x = 16;
            Place(_cboStatus, x, 14, 132, 34);
            x += 132 + 8;
            // The keyword box gets the space left after the combo, minus 300 for the stat label,
            // capped at 300. Below 160 it takes all but 40 px. For w=1000, x=156, kw=528 capped to
            // 300, statX=468, statW=516. For w=500, kw=28 becomes 288, statW=28, and the stat
            // label hides because it is under 200.
            int kw = w - 16 - x - 300;
            if (kw > 300) kw = 300;
            if (kw < 160) kw = Math.Max(0, w - 16 - x - 40);
            Place(_txtKeyword, x, 14, kw, 34);
            int statX = x + kw + 12;
            int statW = w - 16 - statX;
            Place(_lblStat, statX, 14, statW > 0 ? statW : 0, 34);
            _lblStat.Visible = statW >= 200;

            // The list card starts 90 px down, below the 62 px top card and a 12 px gap, and has a
            // floor of 160 px in height.
            int cardTop = 16 + 62 + 12;
            int cardH = h + 16 - cardTop;
            if (cardH < 160) cardH = 160;
            Place(_cardList, 16, cardTop, w, cardH);
            Place(_lblTitle, 16, 12, 200, 26);
            Place(_lblCount, w - 16 - 340, 12, 340, 26);
            Place(_grid, 12, 42, w - 24, cardH - 106);
            // The empty state covers exactly the grid's rectangle, and BringToFront keeps it on
            // top whenever it is visible.
            Place(_empty, 12, 42, w - 24, cardH - 106);
            _empty.BringToFront();
            // Buttons are 96 px wide with an 8 px gap (16, 120, 224, 328), and the hint starts 12
            // px after the last one, at 436.
            int by = cardH - 52;
            Place(_btnNew, 16, by, 96, 34);
            Place(_btnApprove, 120, by, 96, 34);
            Place(_btnComplete, 224, by, 96, 34);
            Place(_btnCancel, 328, by, 96, 34);
            int hintW = w - 16 - 436;
            Place(_lblHint, 436, by, hintW > 0 ? hintW : 0, 34);
            _lblHint.Visible = hintW >= 180;
            _lblHint.TextAlign = ContentAlignment.MiddleRight;
        }

        /// <summary>
        /// Maps the combo's display text to service status keys. Any other text, including "全部",
        /// gives "all".
        /// </summary>
        private string StatusKey()
        {
            string v = _cboStatus.SelectedItem;
            if (v == "待审批") return "pending";
            if (v == "办理中") return "doing";
            if (v == "已完成") return "completed";
            if (v == "已取消") return "cancelled";
            return "all";
        }

        public override void RefreshData()
        {
            try
            {
                // Returns at most 300 rows, and the keyword is trimmed first so stray spaces don't
                // narrow the match.
                List<CertChange> rows = ChangeService.List(StatusKey(), _txtKeyword.Text.Trim(), 300);
                _grid.Items.Clear();
                for (int i = 0; i < rows.Count; i++)
                {
                    CertChange c = rows[i];
                    // Empty dates and an empty approver show "—". The current expiry of a perpetual
                    // certificate, stored empty, reads "长期".
                    SkinDataItem item = new SkinDataItem(c.CertName, c.TypeText,
                        c.IsPerpetual ? "长期" : (string.IsNullOrEmpty(c.CurrentExpire) ? "—" : c.CurrentExpire),
                        string.IsNullOrEmpty(c.ExpectDate) ? "—" : c.ExpectDate,
                        string.IsNullOrEmpty(c.NewExpireDate) ? "—" : c.NewExpireDate,
                        c.StatusText,
                        string.IsNullOrEmpty(c.ApproverName) ? "—" : c.ApproverName,
                        c.RemainText);
                    // The row keeps the whole record so selection, edit and action handlers can
                    // read it without querying again.
                    item.Tag = c;
                    item.BadgeColor = RiskColor(c.RiskLevel);
                    _grid.Items.Add(item);
                }
                _grid.UpdateScroll();
                // Selects the first row when there are any, which moves the selection along with
                // the data.
                _grid.SelectedIndex = rows.Count > 0 ? 0 : -1;
                _empty.Visible = rows.Count == 0;
                // These counts come from separate service calls and are not narrowed by the
                // current status or keyword filter.
                _lblCount.Text = "当前 " + rows.Count + " 条 · 待审批 " + ChangeService.CountStatus("pending")
                    + " · 办理中 " + ChangeService.CountStatus("doing")
                    + " · 本月完成 " + ChangeService.CompletedThisMonth();
                _lblStat.Text = "换证留痕：登记时冻结原证号与原到期日，完成时逐字段写变更历史";
                UpdateButtons();
            }
            catch (Exception ex)
            {
                // On failure the error text takes the count label's place, and the buttons are not
                // updated.
                _lblCount.Text = "刷新失败：" + ex.Message;
            }
        }

        /// <summary>
        /// Approve is only for pending rows. Complete and cancel accept pending or doing rows; a
        /// pending row is approved on its way to completion.
        /// </summary>
        private void UpdateButtons()
        {
            SkinDataItem item = _grid.SelectedItem;
            CertChange c = item == null ? null : item.Tag as CertChange;
            // With nothing selected, all three status buttons turn off, while "登记办理" stays usable.
            bool has = c != null;
            _btnApprove.Enabled = has && c.FlowStatus == "pending";
            _btnComplete.Enabled = has && (c.FlowStatus == "pending" || c.FlowStatus == "doing");
            _btnCancel.Enabled = has && (c.FlowStatus == "pending" || c.FlowStatus == "doing");
        }

        /// <summary>
        /// Red maps to danger, orange and yellow to warning, and gray to disabled. Any other level,
        /// null included, shows the success color.
        /// </summary>
        private static Color RiskColor(string level)
        {
            if (level == "red") return UITheme.Current.DangerText;
            if (level == "orange" || level == "yellow") return UITheme.Current.Warning;
            if (level == "gray") return UITheme.Current.TextDisabled;
            return UITheme.Current.Success;
        }

        /// <summary>
        /// Returns null when no row is selected or the row's Tag is not a CertChange.
        /// </summary>
        private CertChange Selected()
        {
            SkinDataItem item = _grid.SelectedItem;
            return item == null ? null : item.Tag as CertChange;
        }

        private void NewChange()
        {
            // An empty cert id and a null record open the form for a new order. The page refreshes
            // however the dialog closes, and the toast shows only when the form reports Completed.
            using (ChangeForm f = new ChangeForm("", null))
            {
                f.ShowDialog(FindForm());
                if (f.Completed) SkinToast.Show(FindForm(), "已登记并办理完成，证照已更新");
                RefreshData();
                NotifyMain();
            }
        }

        private void Edit()
        {
            CertChange c = Selected();
            if (c == null) return;
            // Passes the record and its certificate id so the form edits this order.
            using (ChangeForm f = new ChangeForm(c.CertId, c))
            {
                f.ShowDialog(FindForm());
                RefreshData();
                NotifyMain();
            }
        }

        private void Approve()
        {
            CertChange c = Selected();
            // Checks the pending rule from UpdateButtons again, so only pending orders reach the
            // service.
            if (c == null || c.FlowStatus != "pending") return;
            string approver = ApproverOf(c);
            string msg;
            // On failure the service message, or a fallback, is shown and the page is not
            // refreshed.
            if (!ChangeService.Approve(c.Id, approver, out msg))
            {
                SkinMessageBox.Show(msg ?? "审批失败", "无忧证照管理系统");
                return;
            }
            RefreshData();
            NotifyMain();
            SkinToast.Show(FindForm(), "已审批通过（" + approver + "），转入办理中");
        }

        /// <summary>
        /// Picks the stated approver, then the owner, then the Windows user name, and treats
        /// whitespace-only names as missing. For example, an empty approver with owner "Li" gives
        /// "Li".
        /// </summary>
        private static string ApproverOf(CertChange c)
        {
            return !string.IsNullOrWhiteSpace(c.ApproverName) ? c.ApproverName
                : (!string.IsNullOrWhiteSpace(c.OwnerName) ? c.OwnerName : Environment.UserName);
        }

        private void Complete()
        {
            CertChange c = Selected();
            if (c == null) return;
            // Completion needs a new expiry date. Without one, the user is told, the editor opens,
            // and the method stops, so Complete must be clicked again afterwards.
            if (string.IsNullOrEmpty(c.NewExpireDate))
            {
                SkinMessageBox.Show("请先打开这张办理单，填写「新到期日期」，再点办理完成。", "无忧证照管理系统");
                Edit();
                return;
            }
            // The certificate number line appears only when the order carries a new number.
            string summary = "确认办理完成？\r\n\r\n" + c.CertName
                + "\r\n到期日将更新为 " + c.NewExpireDate
                + (string.IsNullOrEmpty(c.NewCertNo) ? "" : ("\r\n证号将更新为 " + c.NewCertNo))
                + "\r\n\r\n完成后会重建到期提醒并记录本次变更。";
            if (!SkinMessageBox.Confirm(summary, "办理完成")) return;
            string msg;
            // A pending order is approved first, by the approver Approve would record.
            if (c.FlowStatus == "pending" && !ChangeService.Approve(c.Id, ApproverOf(c), out msg))
            {
                SkinMessageBox.Show(msg ?? "审批失败", "无忧证照管理系统");
                return;
            }
            // If this call fails, the failure is reported and the page is not refreshed.
            if (!ChangeService.Complete(c.Id, AppServices.Cfg, out msg))
            {
                SkinMessageBox.Show(msg ?? "办理完成失败", "无忧证照管理系统");
                return;
            }
            RefreshData();
            NotifyMain();
            SkinToast.Show(FindForm(), "办理完成，证照与提醒已同步更新");
        }

        private void Cancel()
        {
            CertChange c = Selected();
            if (c == null) return;
            // The fixed reason text below is passed to the service with the cancellation.
            if (!SkinMessageBox.Confirm("确认取消这张办理单？\r\n\r\n" + c.CertName
                + "\r\n\r\n取消后证照内容不会被修改，记录仍保留在列表里（状态为已取消）。", "取消登记")) return;
            string msg;
            if (!ChangeService.Cancel(c.Id, "在办理单列表取消", out msg))
            {
                SkinMessageBox.Show(msg ?? "取消失败", "无忧证照管理系统");
                return;
            }
            RefreshData();
            NotifyMain();
            SkinToast.Show(FindForm(), "已取消该办理单");
        }

        private void NotifyMain()
        {
            // Does nothing when the page is not hosted in a MainForm.
            MainForm main = FindForm() as MainForm;
            if (main != null) main.RefreshAllPages();
        }
    }
}
