using System;
using System.Drawing;
using System.Windows.Forms;
using CertGuard.Core.Data;
using CertGuard.Core.Services;

namespace CertGuard.App
{
    sealed class TrayManager : IDisposable
    {
        private NotifyIcon _icon;
        private ContextMenuStrip _menu;
        /// <summary>
        /// Stored even before Init, so Unread reports the last value passed to SetUnread.
        /// </summary>
        private int _unread;

        public void Init()
        {
            _menu = new ContextMenuStrip();
            _menu.Items.Add("打开主界面", null, delegate { AppServices.ShowMain(); });
            _menu.Items.Add("待办中心", null, delegate
            {
                AppServices.ShowMain();
                if (AppServices.Main != null) AppServices.Main.SelectPageByName("提醒待办");
            });
            _menu.Items.Add(new ToolStripSeparator());
            _menu.Items.Add("立即检查提醒", null, delegate { DoCheckNow(); });
            _menu.Items.Add("静音 1 小时", null, delegate { SilenceOneHour(); });
            _menu.Items.Add(new ToolStripSeparator());
            _menu.Items.Add("关于软件", null, delegate { AppServices.ShowAbout(); });
            _menu.Items.Add("注册授权", null, delegate { AppServices.ShowRegister(); });
            _menu.Items.Add("设置中心", null, delegate { AppServices.ShowSettings(); });
            _menu.Items.Add(new ToolStripSeparator());
            _menu.Items.Add("退出", null, delegate { Program.Exit(); });

            try { ThemeRenderer.Attach(_menu); } catch { }

            Icon ico = null;
            // Falls back to the stock application icon when extracting the executable's icon
            // throws.
            try { ico = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { ico = SystemIcons.Application; }

            _icon = new NotifyIcon();
            _icon.Icon = ico;
            _icon.Text = "无忧证照管理系统";
            _icon.ContextMenuStrip = _menu;
            _icon.Visible = true;
            _icon.DoubleClick += delegate { AppServices.ShowMain(); };
            _icon.BalloonTipClicked += delegate
            {
                AppServices.ShowMain();
                if (AppServices.Main != null) AppServices.Main.SelectPageByName("提醒待办");
            };
            // Runs after _icon exists, so the tooltip shows the count at once.
            SetUnread(TodoService.UnreadCount());
        }

        private static void DoCheckNow()
        {
            try
            {
                int n = ReminderEngine.CheckNow(AppServices.Cfg);
                AppServices.Tray.SetUnread(TodoService.UnreadCount());
                if (AppServices.Main != null) AppServices.Main.RefreshAllPages();
                MessageBox.Show(n > 0 ? ("本次检查生成 " + n + " 条提醒待办。") : "暂无新的到期提醒。",
                    "无忧证照管理系统", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("检查失败：" + ex.Message, "无忧证照管理系统", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Inserts a global silence row (scope id '*') with a fresh GUID id, covering the next hour
        /// as local-time text, e.g. from 14:05:00 to 15:05:00.
        /// </summary>
        private static void SilenceOneHour()
        {
            try
            {
                string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                string to = DateTime.Now.AddHours(1).ToString("yyyy-MM-dd HH:mm:ss");
                Db.Execute("INSERT INTO reminder_silence(id,scope_type,scope_id,from_at,to_at,reason,created_at) "
                    + "VALUES(@id,'global','*',@f,@t,'托盘静音 1 小时',@c)",
                    Db.P("@id", Guid.NewGuid().ToString("N")), Db.P("@f", now), Db.P("@t", to), Db.P("@c", now));
                MessageBox.Show("已静音 1 小时（待办仍会记录）。", "无忧证照管理系统", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { MessageBox.Show("静音失败：" + ex.Message); }
        }

        public void SetUnread(int n)
        {
            _unread = n;
            if (_icon == null) return;
            try
            {
                // NotifyIcon throws on over-long tooltip text; the catch then keeps the previous
                // text.
                _icon.Text = n > 0 ? ("无忧证照管理系统 · " + n + " 条未读待办") : "无忧证照管理系统";
            }
            catch { }
        }

        /// <summary>
        /// Shows an 8-second balloon titled by IsMakeup; the body gains a count line only when
        /// Total exceeds 1, and RiskLevel "red" picks the error icon, any other value the warning
        /// icon.
        /// </summary>
        public void Notify(ReminderHit hit)
        {
            if (_icon == null || hit == null) return;
            try
            {
                string title = hit.IsMakeup ? "补发提醒 · 无忧证照管理系统" : "证照到期提醒 · 无忧证照管理系统";
                string body = hit.CertName + "\r\n" + hit.Title + (hit.Total > 1 ? ("\r\n（本次共 " + hit.Total + " 条，详见待办中心）") : "");
                _icon.ShowBalloonTip(8000, title, body, hit.RiskLevel == "red" ? ToolTipIcon.Error : ToolTipIcon.Warning);
            }
            catch { }
        }

        public void NotifySilent(string text)
        {
            if (_icon == null) return;
            try { _icon.ShowBalloonTip(3000, "无忧证照管理系统", text, ToolTipIcon.Info); } catch { }
        }

        public int Unread { get { return _unread; } }

        /// <summary>
        /// Hides the icon before disposing it so it leaves the notification area, and nulls both
        /// fields so later calls return early.
        /// </summary>
        public void Dispose()
        {
            try { if (_icon != null) { _icon.Visible = false; _icon.Dispose(); _icon = null; } } catch { }
            try { if (_menu != null) { _menu.Dispose(); _menu = null; } } catch { }
        }
    }
}
