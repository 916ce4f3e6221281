/*
 * Scales WinForms layouts built at 96 dpi up to the screen's dpi, and lays a themed scroll bar
 * over scrollable controls. UiDpi reads the screen factor once and caches it in a static field.
 * ApplyAutoDpi scales each form at most once, then walks the control tree so each SkinDataList
 * rescales its own metrics. SkinScrollHost links a SkinScrollBar to its target both ways: events
 * on the target re-sync the bar, and moving the bar sets the target's scroll position.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace DeskUi
{
    /// <summary>DPI helpers. Mono has no Control.DeviceDpi, so the factor is read from Graphics.DpiX.</summary>
    public static class UiDpi
    {
        /// <summary>
        /// -1 means the factor has not been read yet. After the first Factor call the value stays
        /// fixed for the life of the process.
        /// </summary>
        private static float _screen = -1f;
        private static readonly HashSet<Form> Scaled = new HashSet<Form>();

        /// <summary>
        /// Math.Round on a double defaults to rounding halves to even, so S(1.5f, 3) turns 4.5 into
        /// 4.
        /// </summary>
        public static int S(float scale, int value) { return (int)Math.Round(value * scale); }

        /// <summary>
        /// Reads the desktop's horizontal dpi through a Graphics for the null window handle, so
        /// DpiX 144 gives 1.5. If that call throws, or it yields zero or less, the factor becomes
        /// 1.
        /// </summary>
        public static float Factor(Control c)
        {
            if (_screen < 0)
            {
                try { using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) _screen = g.DpiX / 96f; }
                catch { _screen = 1f; }
                if (_screen <= 0) _screen = 1f;
            }
            return _screen;
        }

        /// <summary>Scales a form built at 96 dpi to the screen once, including its data lists' metrics.</summary>
        public static void ApplyAutoDpi(Form form)
        {
            if (form == null || Scaled.Contains(form)) return;
            Scaled.Add(form);
            // Removes the form from the set when it is disposed, so the static set does not keep
            // closed forms.
            form.Disposed += delegate { Scaled.Remove(form); };
            float f = Factor(form);
            // A factor within 0.01 of 1 skips form.Scale, but the lists below still receive it.
            if (Math.Abs(f - 1f) > 0.01f) form.Scale(new SizeF(f, f));
            ScaleLists(form, f);
        }

        private static void ScaleLists(Control c, float f)
        {
            var list = c as SkinDataList;
            if (list != null) list.ScaleMetrics(f);
            foreach (Control child in c.Controls) ScaleLists(child, f);
        }
    }

    /// <summary>Lays a themed <see cref="SkinScrollBar"/> over the right edge of a scrollable control and keeps the two in step.</summary>
    public static class SkinScrollHost
    {
        public static void Attach(ScrollableControl target)
        {
            var bar = new SkinScrollBar { TrackWidth = 6, Width = 12, Visible = false };
            Action sync = delegate
            {
                Control host = target.Parent;
                if (host == null) return;
                if (bar.Parent != host) host.Controls.Add(bar);
                // Scrollable overflow. Content 900 high in a client 300 high gives 600; zero or
                // less hides the bar.
                int max = target.DisplayRectangle.Height - target.ClientSize.Height;
                bool show = target.Visible && target.AutoScroll && max > 0;
                bar.Bounds = new Rectangle(target.Right - bar.Width - 1, target.Top + 1, bar.Width, Math.Max(20, target.Height - 2));
                bar.Maximum = Math.Max(0, max);
                bar.LargeChange = Math.Max(1, target.ClientSize.Height);
                bar.SmallChange = 40;
                // The value is not overwritten during a drag, so the thumb does not jump back
                // under the mouse.
                if (!bar.Dragging) bar.Value = -target.AutoScrollPosition.Y;
                if (bar.Visible != show) bar.Visible = show;
                if (show) bar.BringToFront();
            };
            // AutoScrollPosition reads as negative offsets but is set with positive ones, so X is
            // negated to keep it unchanged.
            bar.ValueChanged += delegate { target.AutoScrollPosition = new Point(-target.AutoScrollPosition.X, bar.Value); target.Invalidate(); };
            target.ParentChanged += delegate { sync(); };
            target.Resize += delegate { sync(); };
            target.Move += delegate { sync(); };
            target.VisibleChanged += delegate { sync(); };
            target.Layout += delegate { sync(); };
            target.Scroll += delegate { sync(); };
            target.MouseWheel += delegate { sync(); };
            target.Paint += delegate { sync(); };
        }
    }
}
