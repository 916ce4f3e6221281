/*
 * ReminderToast builds a borderless, topmost popup in the bottom-right corner of the primary
 * screen. The popup closes itself after seven seconds, or, when clicked, brings up the main window
 * on its reminder page. SuggestBox pairs a text box with a small drop button. The drop button's
 * menu is rebuilt from the source delegate on every click, so it lists whatever the delegate
 * returns at that moment.
 */
using System.Drawing;
using System.Windows.Forms;
using CertGuard.Core.Data;
using CertGuard.Core.Services;
using DeskUi;

namespace CertGuard.App
{
    // 屏幕右下角的到期提醒弹窗。
    internal static class ReminderToast
    {
        public static void Show(Form owner, ReminderHit hit)
        {
            if (hit == null) return;
            Form f = new Form();
            f.FormBorderStyle = FormBorderStyle.None;
            f.StartPosition = FormStartPosition.Manual;
            f.Size = new Size(360, 122);
            f.ShowInTaskbar = false;
            f.TopMost = true;
            // A risk level of exactly "red" gives a dark red background; any other value, null
            // included, gives dark blue.
            f.BackColor = hit.RiskLevel == "red" ? Color.FromArgb(120, 30, 30) : Color.FromArgb(38, 52, 78);
            UiDpi.ApplyAutoDpi(f);
            Screen s = Screen.PrimaryScreen;
            // The position is computed after DPI scaling, so the scaled size is used and a
            // 16-pixel margin is kept; for a working area ending at 1920 by 1040, a 360 by 122
            // popup lands at (1544, 902).
            f.Location = new Point(s.WorkingArea.Right - f.Width - 16, s.WorkingArea.Bottom - f.Height - 16);
            Label t = new Label();
            t.Text = hit.IsMakeup ? "补发提醒" : "证照到期提醒";
            t.ForeColor = Color.White;
            t.Font = new Font("微软雅黑", 12F, FontStyle.Bold);
            t.Location = new Point(14, 12); t.AutoSize = true;
            f.Controls.Add(t);
            Label m = new Label();
            // The count line appears only when more than one reminder fired.
            m.Text = hit.CertName + "\r\n" + hit.Title + (hit.Total > 1 ? "\r\n本次共 " + hit.Total + " 条，详见待办中心" : "");
            m.ForeColor = Color.White;
            m.Location = new Point(14, 40); m.Size = new Size(332, 62);
            f.Controls.Add(m);
            Timer timer = new Timer();
            timer.Interval = 7000;
            timer.Tick += (a, b) => { timer.Stop(); f.Close(); };
            // A click anywhere on the popup, its labels included, closes it and opens the reminder
            // to-do page in the main window.
            System.EventHandler open = (a, b) =>
            {
                f.Close();
                AppServices.ShowMain();
                if (AppServices.Main != null) AppServices.Main.SelectPageByName("提醒待办");
            };
            f.Click += open; t.Click += open; m.Click += open;
            // The timer is disposed whichever way the popup closes, by timeout or by click.
            f.FormClosed += (a, b) => timer.Dispose();
            f.Show(owner);
            timer.Start();
        }
    }

    // 输入框，带下拉选择常用历史值。
    internal sealed class SuggestBox
    {
        public readonly SkinTextBox Text;
        private readonly SkinButton _drop;
        private readonly System.Func<System.Collections.Generic.List<string>> _source;
        private readonly ContextMenuStrip _menu;

        /// <summary>
        /// Reads are trimmed and never return null; assigning null stores an empty string.
        /// </summary>
        public string Value { get { return Text.Text == null ? string.Empty : Text.Text.Trim(); } set { Text.Text = value ?? string.Empty; } }

        public SuggestBox(Control parent, string placeholder, int x, int y, int inputWidth, int height, System.Func<System.Collections.Generic.List<string>> source)
        {
            _source = source;
            Text = new SkinTextBox();
            Text.Placeholder = placeholder;
            Text.Font = UITheme.InputFont;
            Text.Bounds = new Rectangle(x, y, inputWidth, height);
            parent.Controls.Add(Text);
            _drop = new SkinButton();
            _drop.Text = "▾";
            _drop.SkinStyle = SkinButton.SkinButtonStyle.Secondary;
            _drop.CornerRadius = 8;
            _drop.Font = UITheme.SmallFont;
            _drop.Cursor = Cursors.Hand;
            // The drop button sits 4 pixels right of the input and is 26 pixels wide, so the pair
            // spans inputWidth + 30.
            _drop.Bounds = new Rectangle(x + inputWidth + 4, y, 26, height);
            _drop.Click += (a, b) => ShowMenu();
            parent.Controls.Add(_drop);
            _menu = new ContextMenuStrip();
            _menu.Font = UITheme.DefaultFont;
            _menu.ShowImageMargin = false;
            ThemeRenderer.Attach(_menu);
        }

        private void ShowMenu()
        {
            System.Collections.Generic.List<string> items = null;
            // A source that throws is treated like one with no history, and only the disabled hint
            // entry is shown.
            try { items = _source == null ? null : _source(); } catch { items = null; }
            _menu.Items.Clear();
            if (items == null || items.Count == 0)
            {
                ToolStripMenuItem none = new ToolStripMenuItem("（暂无历史值，直接输入即可）");
                none.Enabled = false;
                _menu.Items.Add(none);
            }
            else
            {
                int i;
                for (i = 0; i < items.Count; i++)
                {
                    if (string.IsNullOrEmpty(items[i])) continue;
                    // Copying the item into a local gives each click handler its own value;
                    // capturing the shared loop counter would read its final value, which is past
                    // the end of the list.
                    string v = items[i];
                    ToolStripMenuItem it = new ToolStripMenuItem(v);
                    it.Click += (a, b) => Text.Text = v;
                    _menu.Items.Add(it);
                }
            }
            // The menu opens directly below the drop button.
            _menu.Show(_drop, new Point(0, _drop.Height));
        }
    }
}
