/*
 * Builds the fixed-size licence dialog from three cards: the machine code with a copy button,
 * activation by serial or by .lic file plus deactivation, and online retrieval of a serial with an
 * account and password. Each handler reports its outcome through the shared _msg label rather than
 * message boxes. Activation and deactivation go through LicenseService. The online path feeds the
 * returned serial into the same LicenseService.Activate used for manual entry, so both routes pass
 * the same local check.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using CertGuard.Core.Services;
using DeskUi;

namespace CertGuard.App
{
    // 试用 / 注册授权 / 在线注册。
    internal sealed class RegisterForm : Form
    {
        public RegisterForm()
        {
            Text = "注册授权 - 无忧证照管理系统";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(600, 552);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = MaximizeBox = false;
            Font = UITheme.DefaultFont;

            SkinCard hello = UiKit.Card(this, 16, 16, 568, 74);
            UiKit.Label(hello, "注册授权", SkinLabelStyle.Title, 20, 12, 300, 30);
            UiKit.Label(hello, "15 天全功能试用，注册后永久可用；未注册不影响台账与到期提醒。", SkinLabelStyle.Caption, 20, 42, 528, 22);

            // 机器码
            SkinCard mcard = UiKit.Card(this, 16, 102, 568, 104);
            UiKit.Label(mcard, "本机机器码（复制后发给作者换取注册码）", SkinLabelStyle.Body, 20, 12, 400, 24);
            // The text boxes are created as field initialisers, so UiKit.Place only sets their
            // bounds; each one must still be added to its card explicitly.
            UiKit.Place(_machine, 20, 42, 420, 34);
            _machine.ReadOnly = true;
            _machine.Text = LicenseService.MachineCode;
            mcard.Controls.Add(_machine);
            SkinButton copy = UiKit.Button(mcard, "复制机器码", SkinButton.SkinButtonStyle.Secondary, 452, 42, 96, 34);
            copy.Click += (a, b) =>
            {
                // Any exception from the clipboard call is caught and shown in the message label
                // instead of escaping the click handler.
                try { Clipboard.SetText(_machine.Text); _msg.Text = "机器码已复制，发给作者即可换取注册码。"; }
                catch (Exception ex) { _msg.Text = "复制失败：" + ex.Message; }
            };

            // 注册码
            SkinCard scard = UiKit.Card(this, 16, 218, 568, 138);
            UiKit.Label(scard, "注册码（形如 XXXXX-XXXXX-XXXXX-XXXXX）", SkinLabelStyle.Body, 20, 12, 400, 24);
            UiKit.Place(_serial, 20, 42, 528, 34);
            scard.Controls.Add(_serial);
            SkinButton go = UiKit.Button(scard, "立即激活", SkinButton.SkinButtonStyle.Primary, 20, 88, 104, 34);
            go.Click += (a, b) =>
            {
                string err;
                // The serial is trimmed so spaces picked up while pasting never reach validation;
                // on success, Summary describes the licence now in force.
                if (LicenseService.Activate(_serial.Text.Trim(), out err)) _msg.Text = "激活成功：" + LicenseService.Summary;
                else _msg.Text = "激活失败：" + err;
            };
            SkinButton file = UiKit.Button(scard, "从文件激活", SkinButton.SkinButtonStyle.Secondary, 132, 88, 112, 34);
            file.Click += (a, b) =>
            {
                OpenFileDialog dlg = new OpenFileDialog();
                dlg.Filter = "授权文件|*.lic|所有文件|*.*";
                // Cancelling the file picker returns before the message label is touched, so the
                // previous status stays visible.
                if (dlg.ShowDialog() != DialogResult.OK) return;
                string err;
                _msg.Text = LicenseService.ActivateFile(dlg.FileName, out err) ? "激活成功：" + LicenseService.Summary : "激活失败：" + err;
            };
            SkinButton off = UiKit.Button(scard, "注销授权", SkinButton.SkinButtonStyle.Secondary, 252, 88, 104, 34);
            // Deactivate returns nothing here, so the confirmation is shown unconditionally.
            off.Click += (a, b) => { LicenseService.Deactivate(); _msg.Text = "已注销本机授权。"; };

            // 在线注册
            SkinCard oc = UiKit.Card(this, 16, 368, 568, 118);
            UiKit.Label(oc, "在线获取注册码（已有作者分配的账号）", SkinLabelStyle.Strong, 20, 12, 400, 24);
            UiKit.Label(oc, "账号", SkinLabelStyle.Body, 20, 48, 48, 34);
            UiKit.Place(_user, 70, 48, 160, 34);
            oc.Controls.Add(_user);
            UiKit.Label(oc, "密码", SkinLabelStyle.Body, 242, 48, 48, 34);
            UiKit.Place(_pass, 292, 48, 150, 34);
            _pass.PasswordChar = '●';
            oc.Controls.Add(_pass);
            SkinButton onl = UiKit.Button(oc, "在线获取并激活", SkinButton.SkinButtonStyle.Secondary, 436, 48, 116, 34);
            onl.Click += (a, b) =>
            {
                _msg.Text = "正在向服务器获取注册码，请稍候…";
                // The account is trimmed but the password is passed exactly as typed.
                OnlineRegister.Begin(_user.Text.Trim(), _pass.Text, r =>
                {
                    // The callback may arrive off the UI thread, so the result handling is wrapped
                    // in an action and posted with BeginInvoke once the window handle exists;
                    // without a handle it runs inline. A null result means no response, and Ok
                    // false carries the server's message. Even a served serial must still pass
                    // local activation.
                    Action ui = () =>
                    {
                        if (r == null) { _msg.Text = "获取失败：服务器无响应"; return; }
                        if (!r.Ok) { _msg.Text = "获取失败：" + r.Message; return; }
                        string err;
                        _msg.Text = LicenseService.Activate(r.Serial, out err) ? "在线注册成功：" + LicenseService.Summary : "服务器已发码，但本机校验未通过：" + err;
                    };
                    if (IsHandleCreated) BeginInvoke(ui); else ui();
                });
            };

            UiKit.Label(this, "联系作者 QQ 10000 / 微信 melsavik / 电话 13800000000", SkinLabelStyle.Muted, 16, 456, 568, 22);
            // _msg is assigned only here, after the handlers above are wired; they read the field
            // when clicked, and by then the constructor has finished and the field is set.
            _msg = UiKit.Label(this, string.Empty, SkinLabelStyle.Body, 16, 484, 456, 40);
            _msg.TextAlign = ContentAlignment.TopLeft;

            SkinButton close = UiKit.Button(this, "关闭", SkinButton.SkinButtonStyle.Secondary, 484, 494, 100, 34);
            close.Click += (a, b) => Close();

            Shown += (a, b) =>
            {
                // Once the dialog is shown, the first TextBoxBase inside the machine-code box gets
                // a zero-length selection at position 0, so the read-only code is not displayed
                // highlighted.
                foreach (System.Windows.Forms.Control x in _machine.Controls)
                {
                    TextBoxBase t = x as TextBoxBase;
                    if (t == null) continue;
                    t.SelectionStart = 0; t.SelectionLength = 0; break;
                }
            };
            // Theme and DPI adjustment run last, after every control has been created and added.
            AppServices.ApplyTheme(this); UiDpi.ApplyAutoDpi(this);
        }

        private readonly SkinLabel _msg;
        private readonly SkinTextBox _machine = new SkinTextBox();
        private readonly SkinTextBox _serial = new SkinTextBox();
        private readonly SkinTextBox _user = new SkinTextBox();
        private readonly SkinTextBox _pass = new SkinTextBox();
    }
}
