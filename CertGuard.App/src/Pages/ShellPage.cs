/*
 * Base page that fills its parent, builds themed child controls through static factory helpers and
 * lets subclasses lay them out in logical, unscaled units. A size change calls Relayout, which
 * reads the DPI factor, turns the client area into logical units less a 32-unit margin and calls
 * the overridable LayoutPage. Subclasses place controls there with Place, which multiplies by the
 * stored scale. _scale is shared state: Sc and Place use the value from the latest Relayout, or 1
 * before the first one. ReapplyTheme resets the background and walks the control tree to reassign
 * label styles.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using CertGuard.App;
using DeskUi;

namespace CertGuard.App.Pages
{
    public class ShellPage : UserControl, IRefreshablePage
    {
        /// <summary>
        /// Spacing and row height in logical units, for subclasses to pass to Place or Sc.
        /// </summary>
        protected const int LPad = 16, LGap = 12, RowH = 34;

        /// <summary>
        /// Stops re-entry, because setting bounds inside LayoutPage can raise size events that call
        /// Relayout again.
        /// </summary>
        private bool _layouting;
        private float _scale = 1f;

        public ShellPage()
        {
            // Double buffering with all painting done in WM_PAINT avoids flicker, and ResizeRedraw
            // repaints the whole surface on resize.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Dock = DockStyle.Fill;
            Font = UITheme.DefaultFont;
            BackColor = UITheme.Current.AppBg;
            AutoScroll = false;
        }

        protected float UiScale { get { return _scale; } }
        /// <summary>
        /// Math.Round rounds halves to even by default, so at scale 1.25 Sc(34) = round(42.5) = 42.
        /// </summary>
        protected int Sc(int v) { return (int)Math.Round(v * _scale); }

        protected void Place(Control c, int x, int y, int w, int h)
        {
            if (c == null) return;
            // Negative sizes are clamped to zero, so a cramped layout shrinks a control to
            // nothing.
            if (w < 0) w = 0; if (h < 0) h = 0;
            // All four values are scaled, so callers pass logical units: Place(c, 16, 0, 100, 34)
            // at scale 1.5 gives bounds (24, 0, 150, 51).
            c.Bounds = new Rectangle(Sc(x), Sc(y), Sc(w), Sc(h));
        }

        protected static SkinCard MkCard(Control parent = null)
        {
            var c = new SkinCard();
            c.Padding = new Padding(0);
            c.Dock = DockStyle.None;
            c.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            if (parent != null) parent.Controls.Add(c);
            return c;
        }

        protected static SkinLabel MkLabel(string text, SkinLabelStyle style) { return MkLabel(null, text, style); }

        protected static SkinLabel MkLabel(Control parent, string text, SkinLabelStyle style)
        {
            var l = new SkinLabel();
            l.AutoSize = false;
            l.Style = style;
            // The style is also stored in Tag so ReapplyStyles can find it and assign it again
            // after a theme change.
            l.Tag = style;
            l.Text = text == null ? string.Empty : text;
            l.TextAlign = ContentAlignment.MiddleLeft;
            l.Dock = DockStyle.None;
            l.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            if (parent != null) parent.Controls.Add(l);
            return l;
        }

        protected static SkinButton MkButton(string text, SkinButton.SkinButtonStyle style = SkinButton.SkinButtonStyle.Secondary) { return MkButton(null, text, style); }

        protected static SkinButton MkButton(Control parent, string text, SkinButton.SkinButtonStyle style)
        {
            var b = new SkinButton();
            b.Text = text;
            b.SkinStyle = style;
            b.CornerRadius = 8;
            b.Font = UITheme.ButtonFont;
            b.Cursor = Cursors.Hand;
            b.Dock = DockStyle.None;
            b.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            if (style == SkinButton.SkinButtonStyle.Primary)
                b.Tag = "primary";
            if (parent != null) parent.Controls.Add(b);
            return b;
        }

        protected static SkinTextBox MkText(string placeholder) { return MkText(null, placeholder); }

        protected static SkinTextBox MkText(Control parent, string placeholder)
        {
            var t = new SkinTextBox();
            t.Placeholder = placeholder;
            t.Font = UITheme.InputFont;
            t.Dock = DockStyle.None;
            t.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            if (parent != null) parent.Controls.Add(t);
            return t;
        }

        protected static SkinComboBox MkCombo(string[] items) { return MkCombo((Control)null, items); }

        protected static SkinComboBox MkCombo(Control parent, params string[] items)
        {
            var c = new SkinComboBox();
            c.Font = UITheme.InputFont;
            c.Dock = DockStyle.None;
            c.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            // Null or empty items leave the list empty.
            if (items != null && items.Length > 0) c.Items.AddRange(items);
            if (parent != null) parent.Controls.Add(c);
            return c;
        }

        protected static SkinToggleSwitch MkToggle(Control parent = null)
        {
            var t = new SkinToggleSwitch();
            t.Size = new Size(40, 22);
            t.Dock = DockStyle.None;
            t.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            if (parent != null) parent.Controls.Add(t);
            return t;
        }

        protected static SkinDataList MkGrid(Control parent = null)
        {
            var g = new SkinDataList();
            g.Font = UITheme.ListFont;
            g.RowHeight = 40;
            g.Dock = DockStyle.None;
            g.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            if (parent != null) parent.Controls.Add(g);
            SkinScrollHost.Attach(g);
            return g;
        }

        protected static SkinEmptyState MkEmpty(string title, string desc, string action, SkinGlyphKind glyph) { return MkEmpty(null, title, desc, action, glyph); }

        protected static SkinEmptyState MkEmpty(Control parent, string title, string desc, string action, SkinGlyphKind glyph)
        {
            var e = new SkinEmptyState();
            e.Title = title;
            e.Description = desc;
            e.ActionText = action ?? string.Empty;
            e.Glyph = glyph;
            e.Dock = DockStyle.None;
            e.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            if (parent != null) parent.Controls.Add(e);
            return e;
        }

        /// <summary>
        /// Width is used as given and is not passed through Sc.
        /// </summary>
        protected static void Col(SkinDataList grid, string text, int width, SkinDataAlign align)
        {
            var c = new SkinDataColumn();
            c.Text = text;
            c.Width = width;
            c.Align = align;
            grid.Columns.Add(c);
        }

        /// <summary>
        /// Both size events lead to Relayout, and the _layouting guard keeps the two calls from
        /// nesting.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            Relayout();
        }

        protected override void OnClientSizeChanged(EventArgs e)
        {
            base.OnClientSizeChanged(e);
            Relayout();
        }

        public void Relayout()
        {
            if (_layouting) return;
            // Layout is skipped until the control has a window handle, and the next size event
            // after that lays it out.
            if (IsDisposed || !IsHandleCreated) return;
            int w = ClientSize.Width;
            int h = ClientSize.Height;
            // This early check uses the previous scale, because _scale is refreshed only below.
            if (w < Sc(120) || h < Sc(120)) return;

            _layouting = true;
            SuspendLayout();
            try
            {
                // The scale is read again on each pass, so a DPI change takes effect on the next
                // resize; a factor of zero or less falls back to 1.
                _scale = UiDpi.Factor(this);
                if (_scale <= 0) _scale = 1f;
                w = ClientSize.Width;
                h = ClientSize.Height;
                // For example, 1000×700 pixels at scale 1.25 gives 800−32 = 768 by 560−32 = 528
                // logical units.
                int lw = (int)Math.Round(w / _scale) - 32;
                int lh = (int)Math.Round(h / _scale) - 32;
                // A return inside try still runs finally, so layout resumes and the guard is
                // cleared.
                if (lw < 120 || lh < 120) return;
                LayoutPage(lw, lh);
            }
            finally
            {
                ResumeLayout(true);
                _layouting = false;
            }
        }

        /// <summary>
        /// Override to position controls; w and h are logical units already reduced by the 32-unit
        /// margin.
        /// </summary>
        protected virtual void LayoutPage(int w, int h)
        {
        }

        /// <summary>
        /// Does nothing here; pages override it to reload their data.
        /// </summary>
        public virtual void RefreshData() { }

        public virtual void ReapplyTheme()
        {
            BackColor = UITheme.Current.AppBg;
            ReapplyStyles(this);
            // Passing true also invalidates every child control.
            Invalidate(true);
        }

        private static void ReapplyStyles(Control root)
        {
            if (root == null) return;
            var sl = root as SkinLabel;
            // Labels without a SkinLabelStyle in Tag are left alone, and the recursion reaches
            // labels inside nested containers.
            if (sl != null && sl.Tag is SkinLabelStyle) sl.Style = (SkinLabelStyle)sl.Tag;
            foreach (Control c in root.Controls) ReapplyStyles(c);
        }
    }
}
