/*
 * Dialog that records a certificate renewal or change order, either a new one or one reopened for
 * viewing or editing. The constructor builds three cards and a footer, wires events, then fills
 * the fields from the existing order or from defaults. Save validates the dates, reloads or
 * creates the order, copies the form into it and stores it through `ChangeService`. In completing
 * mode, Save then records an approval for a pending order and calls `Complete`. `DialogResult` OK
 * and `Completed` tell the caller what happened; a failure keeps the form open with the error
 * shown in `_msg`.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using CertGuard.Core.Logging;
using CertGuard.Core.Models;
using CertGuard.Core.Services;
using DeskUi;

namespace CertGuard.App
{
    /// <summary>
    /// 登记换证 / 变更办理单。
    /// 「保存」只保存办理单；「保存并完成」在保存后（填了审批人则先审批留痕）办理完成，
    /// 把新证号 / 新发证日 / 新到期日回写到证照。
    /// </summary>
    internal sealed class ChangeForm : Form
    {
        /// <summary>
        /// Null means a new order; otherwise the order being reopened, or the new order once it
        /// has been saved, whose stored copy is reloaded on save.
        /// </summary>
        private CertChange _origin;
        /// <summary>
        /// Coalesced to "" in the constructor, so it is never null; used only when creating a new
        /// order, to choose the initial certificate.
        /// </summary>
        private readonly string _presetCertId;
        /// <summary>
        /// Set only after ChangeService.Complete succeeds; a plain save leaves it false.
        /// </summary>
        public bool Completed { get; private set; }

        private readonly SkinCard _cardWho = MkCard();
        private readonly SkinComboBox _cboCert = MkCombo();
        private readonly SkinLabel _lblCertInfo = MkLabel(string.Empty, SkinLabelStyle.Hint);
        /// <summary>
        /// Kept parallel to _cboCert.Items: combo index i always refers to _certs[i], and Fill adds
        /// to both in the same order.
        /// </summary>
        private readonly List<Certificate> _certs = new List<Certificate>();

        private readonly SkinCard _cardWhat = MkCard();
        /// <summary>
        /// Item positions must line up with CertChange.TypeKeys, since the selected index is
        /// translated to a key by position.
        /// </summary>
        private readonly SkinComboBox _cboType = MkCombo(CertChange.TypeNames);
        private readonly SkinTextBox _applyDate = MkText("yyyy-MM-dd");
        private readonly SkinTextBox _expectDate = MkText("yyyy-MM-dd");
        private readonly SkinTextBox _newCertNo = MkText("换发后的证号，可不填");
        private readonly SkinTextBox _newIssue = MkText("yyyy-MM-dd，可不填");
        private readonly SkinTextBox _newExpire = MkText("yyyy-MM-dd，完成时必填");
        private readonly SkinTextBox _cost = MkText("0.00");
        private readonly SkinTextBox _approver = MkText("审批 / 经办人");

        private readonly SkinCard _cardRemark = MkCard();
        private readonly SkinTextBox _remark = MkText("办理说明，如：已提交延续申请，等待现场核查");

        private readonly SkinLabel _msg = MkLabel(string.Empty, SkinLabelStyle.Body);
        private readonly SkinButton _btnSave = MkButton("保存", SkinButton.SkinButtonStyle.Secondary);
        private readonly SkinButton _btnDone = MkButton("保存并完成", SkinButton.SkinButtonStyle.Primary);
        private readonly SkinButton _btnClose = MkButton("关闭", SkinButton.SkinButtonStyle.Secondary);

        /// <param name="origin">null = 新建办理单；非 null = 打开一张已有办理单</param>
        public ChangeForm(string presetCertId, CertChange origin)
        {
            _presetCertId = presetCertId ?? "";
            _origin = origin;
            Text = origin == null ? "登记换证 / 变更" : "办理单 · " + origin.CertName;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(660, 540);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false; MaximizeBox = false;
            Font = UITheme.DefaultFont;

            // Controls are built before Wire so the handlers attach to existing controls. Wire
            // runs before Fill so that Fill's SelectedIndex assignments already update the
            // certificate info line.
            BuildWho();
            BuildWhat();
            BuildRemark();
            BuildFooter();
            Wire();
            Fill();

            AppServices.ApplyTheme(this);
            UiDpi.ApplyAutoDpi(this);
        }

        private static SkinCard MkCard()
        {
            var c = new SkinCard();
            c.Padding = new Padding(0);
            return c;
        }
        private static SkinLabel MkLabel(string text, SkinLabelStyle style)
        {
            var l = new SkinLabel();
            l.AutoSize = false;
            l.Style = style;
            // Tag holds the same style as Style; Warn and Inform change both together.
            l.Tag = style;
            l.Text = text;
            l.TextAlign = ContentAlignment.MiddleLeft;
            return l;
        }
        private static SkinTextBox MkText(string placeholder)
        {
            var t = new SkinTextBox();
            t.Placeholder = placeholder;
            t.Font = UITheme.InputFont;
            return t;
        }
        private static SkinComboBox MkCombo(params string[] items)
        {
            var c = new SkinComboBox();
            c.Font = UITheme.InputFont;
            if (items != null && items.Length > 0) c.Items.AddRange(items);
            return c;
        }
        private static SkinButton MkButton(string text, SkinButton.SkinButtonStyle style)
        {
            var b = new SkinButton();
            b.Text = text; b.SkinStyle = style;
            b.CornerRadius = 8; b.Font = UITheme.ButtonFont; b.Cursor = Cursors.Hand;
            return b;
        }

        /// <summary>
        /// Bounds are relative to the parent, which may be a card rather than the form.
        /// </summary>
        private void Put(Control parent, Control child, int x, int y, int w, int h)
        {
            child.Bounds = new Rectangle(x, y, w, h);
            parent.Controls.Add(child);
        }
        private void Caption(Control parent, string text, int x, int y, int w)
        {
            SkinLabel l = MkLabel(text, SkinLabelStyle.Body);
            // 32 px high, matching the input boxes beside it so the captions centre on the same
            // row.
            Put(parent, l, x, y, w, 32);
        }

        // ── 区块：办理对象 ──────────────────────────────────────────
        private void BuildWho()
        {
            Put(this, _cardWho, 16, 16, 628, 104);
            Put(_cardWho, MkLabel("办理对象", SkinLabelStyle.Subtitle), 20, 10, 200, 26);
            Caption(_cardWho, "证照", 20, 44, 40);
            Put(_cardWho, _cboCert, 64, 44, 344, 32);
            _lblCertInfo.TextAlign = ContentAlignment.MiddleLeft;
            Put(_cardWho, _lblCertInfo, 20, 76, 588, 22);
        }

        // ── 区块：办理内容 ──────────────────────────────────────────
        private void BuildWhat()
        {
            Put(this, _cardWhat, 16, 132, 628, 244);
            Put(_cardWhat, MkLabel("办理内容", SkinLabelStyle.Subtitle), 20, 10, 200, 26);

            Caption(_cardWhat, "类型", 20, 44, 40);
            Put(_cardWhat, _cboType, 64, 44, 116, 32);
            Caption(_cardWhat, "申请日期", 196, 44, 64);
            Put(_cardWhat, _applyDate, 264, 44, 116, 32);
            Caption(_cardWhat, "预计完成", 396, 44, 64);
            Put(_cardWhat, _expectDate, 464, 44, 116, 32);

            Caption(_cardWhat, "新证号", 20, 84, 40);
            Put(_cardWhat, _newCertNo, 64, 84, 220, 32);
            Caption(_cardWhat, "新发证日", 292, 84, 64);
            Put(_cardWhat, _newIssue, 356, 84, 252, 32);

            Caption(_cardWhat, "新到期日", 20, 124, 64);
            Put(_cardWhat, _newExpire, 88, 124, 172, 32);
            Caption(_cardWhat, "费用(元)", 268, 124, 60);
            Put(_cardWhat, _cost, 332, 124, 96, 32);

            Caption(_cardWhat, "审批人", 436, 124, 52);
            Put(_cardWhat, _approver, 492, 124, 116, 32);

            SkinLabel tip = MkLabel("完成后会把新证号 / 新发证日 / 新到期日回写到证照，并重建到期提醒、逐字段留痕。", SkinLabelStyle.Hint);
            tip.TextAlign = ContentAlignment.TopLeft;
            Put(_cardWhat, tip, 20, 168, 588, 40);

            var quick = MkButton("预填：+30 天 / +1 年", SkinButton.SkinButtonStyle.Secondary);
            quick.Bounds = new Rectangle(20, 204, 168, 30);
            _cardWhat.Controls.Add(quick);
            // Overwrites only the expected-completion and new-expiry boxes; the apply and issue
            // dates stay as they are.
            quick.Click += (a, b) =>
            {
                _expectDate.Text = DateTime.Today.AddDays(30).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                _newExpire.Text = DateTime.Today.AddYears(1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            };
        }

        // ── 区块：备注 ──────────────────────────────────────────────
        private void BuildRemark()
        {
            Put(this, _cardRemark, 16, 388, 628, 88);
            Caption(_cardRemark, "备注", 20, 8, 40);
            Put(_cardRemark, _remark, 64, 12, 536, 60);
        }

        // ── 底部按钮 ────────────────────────────────────────────────
        private void BuildFooter()
        {
            _msg.Bounds = new Rectangle(16, 486, 296, 40);
            _msg.TextAlign = ContentAlignment.TopLeft;
            Controls.Add(_msg);
            _btnClose.Bounds = new Rectangle(322, 488, 84, 34);
            _btnSave.Bounds = new Rectangle(414, 488, 84, 34);
            _btnDone.Bounds = new Rectangle(506, 488, 132, 34);
            Controls.Add(_btnClose);
            Controls.Add(_btnSave);
            Controls.Add(_btnDone);
        }

        private void Wire()
        {
            _btnSave.Click += (a, b) => Save(false);
            _btnDone.Click += (a, b) => Save(true);
            _btnClose.Click += (a, b) => Close();
            _cboCert.SelectedIndexChanged += (a, b) => ShowCertInfo();
        }

        private void Fill()
        {
            // Both lists are cleared together so their indexes stay aligned.
            _certs.Clear();
            _cboCert.Items.Clear();
            if (_origin != null)
            {
                // 打开办理单：只能针对同一件证照（避免把办理单改挂到别的证照上）
                Certificate c = CertificateService.Get(_origin.CertId, AppServices.Cfg);
                if (c != null) { _certs.Add(c); _cboCert.Items.Add(ItemText(c)); }
                _cboCert.SelectedIndex = _certs.Count > 0 ? 0 : -1;
                // Locked so an existing order cannot be moved to a different certificate.
                _cboCert.Enabled = false;
            }
            else
            {
                List<Certificate> all = CertificateService.List(AppServices.Cfg, "", "active", 500);
                // Lists at most 500 entries. When there are no active certificates, it falls back
                // to every status so the list is not empty.
                if (all.Count == 0) all = CertificateService.List(AppServices.Cfg, "", "all", 500);
                // A preset certificate that is not active (换证中, 已过期 …) is listed too, so it stays the one chosen.
                Certificate preset = string.IsNullOrEmpty(_presetCertId) || all.Exists(x => x.Id == _presetCertId) ? null : CertificateService.Get(_presetCertId, AppServices.Cfg);
                if (preset != null) all.Insert(0, preset);
                for (int i = 0; i < all.Count; i++) { _certs.Add(all[i]); _cboCert.Items.Add(ItemText(all[i])); }
                // If the preset id is not found, idx stays 0 and the first entry is chosen.
                int idx = 0;
                if (!string.IsNullOrEmpty(_presetCertId))
                    for (int i = 0; i < _certs.Count; i++) if (_certs[i].Id == _presetCertId) { idx = i; break; }
                _cboCert.SelectedIndex = _certs.Count > 0 ? idx : -1;
            }

            // 办理字段
            if (_origin != null)
            {
                // No break here. If no key matches, the selection stays -1, and the last step of
                // Fill sets it to 0.
                for (int i = 0; i < CertChange.TypeKeys.Length; i++)
                    if (CertChange.TypeKeys[i] == _origin.ChangeType) _cboType.SelectedIndex = i;
                _applyDate.Text = _origin.ApplyDate;
                _expectDate.Text = _origin.ExpectDate;
                _newCertNo.Text = _origin.NewCertNo;
                _newIssue.Text = _origin.NewIssueDate;
                _newExpire.Text = _origin.NewExpireDate;
                _approver.Text = _origin.ApproverName;
                _remark.Text = _origin.Remark;
                // Amount is kept in hundredths: 12345 shows as "123.45". Zero or negative leaves
                // the box empty with its placeholder.
                if (_origin.Amount > 0)
                    _cost.Text = ((decimal)_origin.Amount / 100m).ToString("0.00", CultureInfo.InvariantCulture);
                // 待审批、办理中的办理单可填写，其余只读
                bool editable = _origin.FlowStatus == "pending" || _origin.FlowStatus == "doing";
                // Read-only mode disables the inputs and both save buttons; the certificate combo
                // is handled separately and Close stays usable.
                SetEditable(editable);
                if (!editable) _msg.Text = "该办理单当前状态为「" + _origin.StatusText + "」，内容只读。";
            }
            else
            {
                // Defaults for a new order: apply and issue dates today, expected completion in 30
                // days, new expiry in one year.
                _cboType.SelectedIndex = 0;
                _applyDate.Text = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                _expectDate.Text = DateTime.Today.AddDays(30).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                _newExpire.Text = DateTime.Today.AddYears(1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                _newIssue.Text = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                _approver.Text = "";
            }
            // Called explicitly because, when the list is empty, SelectedIndex stays -1 and no
            // change event fires.
            ShowCertInfo();
            if (_cboType.SelectedIndex < 0) _cboType.SelectedIndex = 0;
        }

        private void SetEditable(bool editable)
        {
            _cboType.Enabled = editable;
            _applyDate.Enabled = editable;
            _expectDate.Enabled = editable;
            _newCertNo.Enabled = editable;
            _newIssue.Enabled = editable;
            _newExpire.Enabled = editable;
            _cost.Enabled = editable;
            _approver.Enabled = editable;
            _remark.Enabled = editable;
            _btnSave.Enabled = editable;
            _btnDone.Enabled = editable;
        }

        private static string ItemText(Certificate c)
        {
            // Perpetual certificates show as long-term even if a date is stored, and an empty date
            // gets its own text.
            string exp = c.IsPerpetual ? "长期" : string.IsNullOrEmpty(c.ExpireDate) ? "无到期日" : c.ExpireDate;
            return c.Name + "　·　到期 " + exp;
        }

        private void ShowCertInfo()
        {
            int idx = _cboCert.SelectedIndex;
            // Guards both -1 (nothing selected) and any index beyond _certs.
            if (idx < 0 || idx >= _certs.Count) { _lblCertInfo.Text = "请选择要办理的证照"; return; }
            Certificate c = _certs[idx];
            string exp = c.IsPerpetual ? "长期有效" : string.IsNullOrEmpty(c.ExpireDate) ? "未设到期日" : c.ExpireDate;
            _lblCertInfo.Text = "当前证号 " + (string.IsNullOrEmpty(c.CertNo) ? "—" : c.CertNo)
                + "　·　当前到期 " + exp
                + (string.IsNullOrEmpty(c.SubjectName) ? "" : "　·　主体 " + c.SubjectName)
                + (string.IsNullOrEmpty(c.OrgName) ? "" : "　·　" + c.OrgName);
        }

        private Certificate CurrentCert()
        {
            int idx = _cboCert.SelectedIndex;
            return idx >= 0 && idx < _certs.Count ? _certs[idx] : null;
        }

        private string TypeKey()
        {
            int idx = _cboType.SelectedIndex;
            // Falls back to "renew" when no type is selected.
            return idx >= 0 && idx < CertChange.TypeKeys.Length ? CertChange.TypeKeys[idx] : "renew";
        }

        // 保存办理单；complete=true 时再办理完成并回写证照
        private void Save(bool complete)
        {
            Certificate cert = CurrentCert();
            if (cert == null) { Warn("请先选择要办理的证照"); return; }
            // dt only receives parse results; the stored text comes from DateText, not from this
            // value.
            DateTime dt;
            // Apply date is required; the other dates may be blank but must parse when filled.
            // TryParse uses the current culture, so formats other than yyyy-MM-dd can also pass;
            // they are stored as yyyy-MM-dd.
            if (!TryDate(_applyDate.Text, out dt)) { Warn("申请日期格式不正确，应为 2026-12-31"); return; }
            if (!string.IsNullOrWhiteSpace(_expectDate.Text) && !TryDate(_expectDate.Text, out dt)) { Warn("预计完成日期格式不正确，应为 2026-12-31"); return; }
            if (!string.IsNullOrWhiteSpace(_newIssue.Text) && !TryDate(_newIssue.Text, out dt)) { Warn("新发证日期格式不正确，应为 2026-12-31"); return; }
            if (!string.IsNullOrWhiteSpace(_newExpire.Text) && !TryDate(_newExpire.Text, out dt)) { Warn("新到期日期格式不正确，应为 2026-12-31"); return; }
            // Only completion requires a new expiry date; a plain save accepts it blank.
            if (complete && string.IsNullOrWhiteSpace(_newExpire.Text)) { Warn("办理完成需要填写「新到期日期」"); return; }

            // For an existing order, a fresh stored copy is loaded and edited, so fields not on
            // this form come from storage rather than from the copy opened earlier.
            CertChange order = _origin != null ? ChangeService.Get(_origin.Id) : new CertChange();
            if (order == null) { Warn("办理单已被删除，请刷新后重试"); return; }
            order.CertId = cert.Id;
            order.ChangeType = TypeKey();
            order.ApplyDate = CertificateEditForm.DateText(_applyDate.Text);
            order.ExpectDate = CertificateEditForm.DateText(_expectDate.Text);
            order.NewCertNo = _newCertNo.Text.Trim();
            order.NewIssueDate = CertificateEditForm.DateText(_newIssue.Text);
            order.NewExpireDate = CertificateEditForm.DateText(_newExpire.Text);
            order.ApproverName = _approver.Text.Trim();
            order.Remark = _remark.Text.Trim();
            decimal money;
            // The cost is parsed with the current culture. Math.Round uses banker's rounding:
            // "99.99" becomes 9999, while 12.345 × 100 = 1234.5 rounds to 1234. Text that does not
            // parse, and any value ≤ 0, is stored as 0.
            order.Amount = decimal.TryParse(_cost.Text.Trim(), out money) && money > 0m
                ? (long)Math.Round(money * 100m) : 0L;

            string err;
            if (!ChangeService.Save(order, out err)) { Warn(err); return; }
            // After the first successful save, later attempts in this window, such as a retry
            // after Complete fails, reload and update the same order instead of creating another.
            if (_origin == null) _origin = order;

            if (!complete)
            {
                // Inform is called just before Close, so this message shows only briefly.
                Inform("已保存。可以稍后在「换证办理」里审批或直接办理完成。");
                DialogResult = DialogResult.OK;
                Close();
                return;
            }

            // 待审批的单子先记一次审批留痕（审批人留空记为经办人；办理中的已审批过）
            if (order.FlowStatus == "pending")
            {
                string approveErr;
                // A failed approval is only logged, and completion is still attempted. A false
                // result with an empty error is not logged at all.
                if (!ChangeService.Approve(order.Id, order.ApproverName, out approveErr) && !string.IsNullOrEmpty(approveErr))
                    LogHelper.Warn("自动审批留痕失败：" + approveErr);
            }

            string completeErr;
            // On failure the order is already saved, and the form stays open showing the error.
            if (!ChangeService.Complete(order.Id, AppServices.Cfg, out completeErr))
            {
                Warn(completeErr);
                return;
            }
            Completed = true;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Danger style paired with the message; Inform is its success counterpart.
        /// </summary>
        private void Warn(string text) { _msg.Style = SkinLabelStyle.Danger; _msg.Tag = SkinLabelStyle.Danger; _msg.Text = text; }
        private void Inform(string text) { _msg.Style = SkinLabelStyle.Success; _msg.Tag = SkinLabelStyle.Success; _msg.Text = text; }
        private static bool TryDate(string text, out DateTime value)
        {
            // Null text is treated as empty, which never parses; surrounding spaces are trimmed
            // before parsing.
            return DateTime.TryParse((text ?? "").Trim(), out value);
        }
    }
}
