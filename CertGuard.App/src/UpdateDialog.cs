/*
 * Shows the details of an available update and, on request, downloads the package and launches the
 * installer. Download hands AppServices.Update.DownloadAsync three callbacks. The progress
 * callback updates the bar, and an IsDisposed check lets the download stop once the dialog is
 * closed. The completion callback either re-enables the install button with an error or starts the
 * installer and exits the program. Progress and completion callbacks are posted to the UI thread
 * with BeginInvoke when a handle exists.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using CertGuard.Core.Services;
using DeskUi;

namespace CertGuard.App
{
    // 软件更新窗口。
    internal sealed class UpdateDialog : Form
    {
        private readonly UpdateInfo _info;
        private readonly ProgressBar _bar = new ProgressBar();
        private readonly Label _msg = new Label();
        private readonly Button _btnInstall = new Button();

        public UpdateDialog(UpdateInfo info)
        {
            _info = info;
            Text = "软件更新 - 无忧证照管理系统";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(500, 310);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = MaximizeBox = false;
            Font = new Font("微软雅黑", 9F);

            Label title = new Label();
            title.Text = "发现新版本 V" + (info == null ? "" : info.LatestVersion);
            title.Font = new Font("微软雅黑", 16F, FontStyle.Bold);
            title.AutoSize = true;
            title.Location = new Point(20, 18);
            Controls.Add(title);

            // The byte size becomes megabytes with two decimals and an invariant decimal point;
            // for example, 5,242,880 bytes gives "5.00 MB". A null info leaves every field blank.
            string size = info == null ? "" : (info.Size / 1024d / 1024d).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + " MB";
            TextBox notes = new TextBox();
            notes.Multiline = true;
            notes.ReadOnly = true;
            notes.ScrollBars = ScrollBars.Vertical;
            notes.Location = new Point(20, 56);
            notes.Size = new Size(460, 150);
            notes.Text = "当前版本：V" + (info == null ? "" : info.CurrentVersion) + "\r\n"
                       + "升级包大小：" + size + "\r\n"
                       + "强制更新：" + (info != null && info.Force ? "是" : "否") + "\r\n\r\n"
                       + "发布说明：\r\n" + (info == null ? "" : info.Notes) + "\r\n\r\n"
                       + "升级包下载后会校验大小与 SHA-256，校验通过才启动安装；不会上传任何本地文件。";
            Controls.Add(notes);

            _bar.Location = new Point(20, 216);
            _bar.Size = new Size(460, 18);
            Controls.Add(_bar);
            _msg.Location = new Point(20, 240);
            _msg.Size = new Size(460, 24);
            Controls.Add(_msg);

            _btnInstall.Text = "下载并安装";
            _btnInstall.Location = new Point(256, 268);
            _btnInstall.Size = new Size(120, 30);
            _btnInstall.Click += (a, b) => Download();
            Controls.Add(_btnInstall);

            Button cancel = new Button();
            cancel.Text = "稍后";
            cancel.Location = new Point(386, 268);
            cancel.Size = new Size(90, 30);
            cancel.Click += (a, b) => Close();
            Controls.Add(cancel);
            AppServices.ApplyTheme(this); UiDpi.ApplyAutoDpi(this);
        }

        private void Download()
        {
            // Without update info or an update service, the click does nothing.
            if (_info == null || AppServices.Update == null) return;
            // The button stays disabled during the download so a second concurrent download cannot
            // start, and every failure path below re-enables it.
            _btnInstall.Enabled = false;
            _msg.Text = "正在下载升级包…";
            AppServices.Update.DownloadAsync(_info,
                (done, total) => { try { if (IsHandleCreated) BeginInvoke(new Action(() =>
                {
                    // Byte counts are longs but ProgressBar takes ints, so both are clamped; a
                    // 3,000,000,000-byte total shows as Int32.MaxValue. Maximum is set before
                    // Value so the value is checked against the new range. Exceptions from posting
                    // to a closing form are swallowed.
                    _bar.Maximum = total > Int32.MaxValue ? Int32.MaxValue : (int)total;
                    _bar.Value = done > Int32.MaxValue ? Int32.MaxValue : (int)done;
                })); } catch { } },
                () => IsDisposed,
                r => {
                    Action a = () =>
                    {
                        string err;
                        // Closing the dialog (稍后) cancels the download and launches nothing.
                        if (IsDisposed) return;
                        if (r == null || !r.Ok) { _msg.Text = "下载失败：" + (r == null ? "无结果" : r.Message); _btnInstall.Enabled = true; return; }
                        // The installer is launched from the returned path only after a successful
                        // download, and the program exits once it has started.
                        if (!AppServices.Update.LaunchInstaller(r.Path, out err)) { _msg.Text = "启动安装失败：" + err; _btnInstall.Enabled = true; return; }
                        Program.Exit();
                    };
                    if (IsHandleCreated) BeginInvoke(a); else a();
                });
        }
    }
}
