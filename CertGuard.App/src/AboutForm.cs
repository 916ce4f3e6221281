/*
 * Shows the startup splash window and the About dialog, and shares one logo loader between them.
 * `SplashForm` draws a fixed, borderless, topmost layout and starts an 8-second timer that hides
 * the window by itself. `LoadLogo` first tries a PNG under `Resources` and then an icon file, and
 * returns null when neither can be loaded. `AboutForm` stacks three cards of product, author,
 * licence and payment information above a row of action buttons, and hands those actions to
 * `AppServices`.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using CertGuard.Core.Services;
using DeskUi;

namespace CertGuard.App
{
    /// <summary>启动闪屏：产品名、版本与版权信息。</summary>
    internal sealed class SplashForm : Form
    {
        /// <summary>
        /// One-shot timer started in the constructor; its first tick stops it and hides the splash,
        /// so the splash disappears within about 8000 ms even if nothing else closes it.
        /// </summary>
        private readonly Timer _watchdog;

        /// <summary>
        /// Borderless, topmost and absent from the taskbar, so the window acts as an overlay
        /// centred on the screen rather than as a normal window.
        /// </summary>
        public SplashForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(480, 250);
            BackColor = Color.FromArgb(38, 52, 78);
            ShowInTaskbar = false;
            TopMost = true;
            DoubleBuffered = true;

            var pic = new PictureBox();
            pic.SizeMode = PictureBoxSizeMode.Zoom;
            pic.BackColor = Color.Transparent;
            pic.Location = new Point(30, 44);
            pic.Size = new Size(88, 88);
            // LoadLogo can return null, in which case the picture box simply stays empty.
            pic.Image = LoadLogo(88);
            Controls.Add(pic);

            var title = new Label();
            title.Text = "无忧证照管理系统";
            title.ForeColor = Color.White;
            title.Font = new Font("微软雅黑", 24F, FontStyle.Bold);
            title.AutoSize = true; title.BackColor = Color.Transparent;
            title.Location = new Point(134, 58);
            Controls.Add(title);

            var sub = new Label();
            sub.Text = "证照全生命周期管理平台";
            sub.ForeColor = Color.FromArgb(190, 205, 230);
            sub.Font = new Font("微软雅黑", 11F);
            sub.AutoSize = true; sub.BackColor = Color.Transparent;
            sub.Location = new Point(136, 106);
            Controls.Add(sub);

            var ver = new Label();
            ver.Text = "V1.0.5  ·  Z03  ·  本地单机版";
            ver.ForeColor = Color.FromArgb(160, 178, 208);
            ver.AutoSize = true; ver.BackColor = Color.Transparent;
            ver.Location = new Point(136, 138);
            Controls.Add(ver);

            var st = new Label();
            st.Text = "正在初始化证照库与提醒服务…";
            st.ForeColor = Color.FromArgb(150, 168, 198);
            st.AutoSize = true; st.BackColor = Color.Transparent;
            st.Location = new Point(32, 184);
            Controls.Add(st);

            var copy = new Label();
            copy.Text = "Copyright (c) 2026 示例软件工作室";
            copy.ForeColor = Color.FromArgb(120, 138, 168);
            copy.AutoSize = true; copy.BackColor = Color.Transparent;
            copy.Location = new Point(32, 212);
            Controls.Add(copy);

            _watchdog = new Timer();
            _watchdog.Interval = 8000;
            // Hide rather than Close: the form object stays alive for whoever owns it. Stopping
            // first keeps later ticks from firing again.
            _watchdog.Tick += (a, b) => { _watchdog.Stop(); Hide(); };
            _watchdog.Start();

            // Runs after every child is added so the DPI scaling reaches all of them.
            UiDpi.ApplyAutoDpi(this);
        }

        /// <summary>优先用透明 PNG（不会被套白底），其次回退到 .ico。</summary>
        public static Image LoadLogo(int size)
        {
            // 1) Resources\app-256.png —— 真正带透明通道的 PNG，按目标尺寸高清绘制
            try
            {
                // Resolved against the executable's folder, not the current directory, so the
                // lookup does not depend on how the app was launched.
                string png = Path.Combine(Application.StartupPath, "Resources", "app-256.png");
                if (File.Exists(png))
                {
                    // The source image is disposed once it has been drawn into the new bitmap, so
                    // the returned bitmap does not keep the PNG file locked.
                    using (Image src = Image.FromFile(png))
                    {
                        var bmp = new Bitmap(size, size);
                        using (Graphics g = Graphics.FromImage(bmp))
                        {
                            // Clearing to transparent keeps the PNG's alpha channel instead of
                            // filling the background.
                            g.Clear(Color.Transparent);
                            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                            // Always scaled to a size × size square, whatever the PNG's own
                            // dimensions.
                            g.DrawImage(src, new Rectangle(0, 0, size, size));
                        }
                        return bmp;
                    }
                }
            }
            catch { }

            // 2) 回退：自定义 logo .ico
            try
            {
                // Reached when the PNG is missing or loading it threw.
                string ico = Path.Combine(Application.StartupPath, "Resources", "splash-logo.ico");
                if (File.Exists(ico))
                {
                    // 按传入的画布尺寸取「最近且更大的 ICO 帧」，然后高清缩放到目标尺寸；
                    // 避免写死 256 时把小图也强行放大而发糊。
                    int src = size <= 16 ? 16 : size <= 20 ? 20 : size <= 24 ? 24 : size <= 32 ? 32
                              : size <= 40 ? 40 : size <= 48 ? 48 : size <= 64 ? 64
                              : size <= 96 ? 96 : size <= 128 ? 128 : 256;
                    // Asks for the smallest standard frame not smaller than the target. For
                    // example, size 88 requests the 96 frame, which is then scaled down to 88; any
                    // size above 128 requests 256.
                    using (var icon = new Icon(ico, src, src))
                    using (var bmp = icon.ToBitmap())               // 32bpp ARGB，Alpha 已正确提取
                    {
                        // The scaled copy is returned; the intermediate bitmap from ToBitmap is
                        // disposed here.
                        return new Bitmap(bmp, new Size(size, size)); // 高清缩放
                    }
                }
            }
            catch { }

            // Both sources missing or failing gives null; callers must allow for no image.
            return null;
        }

        protected override void Dispose(bool disposing)
        {
            // The timer is a component the form does not track by itself, so it is released here
            // along with the form.
            if (disposing && _watchdog != null) _watchdog.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Modal About dialog, centred on its parent, with a fixed size and no minimise or maximise
    /// buttons.
    /// </summary>
    internal sealed class AboutForm : Form
    {
        public AboutForm()
        {
            Text = "关于 无忧证照管理系统";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(560, 516);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false; MaximizeBox = false;
            Font = UITheme.DefaultFont;

            // Cards are stacked with 10 px gaps: 16–132, 142–332 and 342–472. The button row at
            // 480 sits below the last card.
            SkinCard brand = UiKit.Card(this, 16, 16, 528, 116);
            brand.Highlight = true;
            UiKit.Label(brand, "无忧证照管理系统", SkinLabelStyle.Title, 20, 14, 480, 34);
            UiKit.Label(brand, "证照全生命周期管理平台  ·  本地单机 · 台账 · 到期提醒 · 可审计 · 可恢复", SkinLabelStyle.Muted, 20, 50, 488, 24);
            UiKit.Label(brand, "版本 V1.0.5（Z03 / CertGuard）", SkinLabelStyle.Hint, 20, 78, 488, 22);

            SkinCard author = UiKit.Card(this, 16, 142, 528, 190);
            // The licence summary and database path are read once, when the dialog is built; they
            // do not refresh while it stays open.
            string[] lines = {
                "作者：张三",
                "厂商：示例软件工作室",
                "官网：www.vendor.example　QQ：10000001　微信：vendor_wechat",
                "授权：" + LicenseService.Summary,
                "数据：100% 保存在本机，不上传任何证照信息",
                "数据位置：" + CertGuard.Core.Data.Db.DatabasePath
            };
            // Each line is 26 px below the previous one. The sixth line (i = 5) starts at 144 and
            // ends at 168, inside the 190 px card.
            for (int i = 0; i < lines.Length; i++)
                UiKit.Label(author, lines[i], SkinLabelStyle.Body, 20, 14 + i * 26, 488, 24);

            SkinCard pay = UiKit.Card(this, 16, 342, 528, 130);
            var pic = new PictureBox();
            pic.Location = new Point(20, 16); pic.Size = new Size(96, 96);
            pic.SizeMode = PictureBoxSizeMode.Zoom;
            pic.BackColor = Color.Transparent;
            try
            {
                string path = Path.Combine(Application.StartupPath, "Resources", "ZX.png");
                // A missing file, or one that fails to load, just leaves the picture empty.
                if (File.Exists(path)) pic.Image = new Bitmap(path);
            }
            catch { }
            // The image (and its file lock) goes with the window.
            pic.Disposed += delegate { if (pic.Image != null) pic.Image.Dispose(); };
            pay.Controls.Add(pic);
            UiKit.Label(pay, "微信赞赏", SkinLabelStyle.Subtitle, 132, 18, 200, 24);
            var desc = UiKit.Label(pay, "您的支持是持续更新的动力；\r\n如需定制功能或行业版本，欢迎直接联系作者。",
                SkinLabelStyle.Hint, 132, 46, 372, 44);
            desc.TextAlign = ContentAlignment.TopLeft;
            var web = UiKit.Button(pay, "访问官网", SkinButton.SkinButtonStyle.Secondary, 132, 88, 110, 32);
            web.Click += (a, b) => AppServices.OpenUrl("http://www.vendor.example");

            SkinButton reg = UiKit.Button(this, "注册授权", SkinButton.SkinButtonStyle.Primary, 16, 480, 110, 34);
            reg.Click += (a, b) => AppServices.ShowRegister();
            SkinButton check = UiKit.Button(this, "检测新版本", SkinButton.SkinButtonStyle.Secondary, 134, 480, 118, 34);
            // The form and the button are both passed, so the update check can use this dialog and
            // the button that started it.
            check.Click += (a, b) => AppServices.CheckUpdate(this, check);
            SkinButton close = UiKit.Button(this, "关闭", SkinButton.SkinButtonStyle.Secondary, 448, 480, 96, 34);
            close.Click += (a, b) => Close();

            // Theme and DPI are applied last, after every card and button exists.
            AppServices.ApplyTheme(this);
            UiDpi.ApplyAutoDpi(this);
        }
    }
}
