/*
 * An owner-drawn Button that paints only a backdrop, an optional rounded wash, and one SkinGlyph,
 * tracking hover and pressed state itself from mouse events. Every property setter invalidates, so
 * changes repaint at once. OnPaint clears to the nearest opaque ancestor color because the
 * button's own BackColor is Transparent, fills the wash when the button is hovered or pressed,
 * then draws the glyph. Empty colors are resolved against the current theme at paint time, so a
 * theme switch shows on the next repaint.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DeskUi
{
    /// <summary>A quiet icon-only button: no border at rest, a rounded hover tint, and no focus rectangle.</summary>
    public class SkinIconButton : Button
    {
        private bool _hover;
        private bool _down;
        private SkinGlyphKind _glyph = SkinGlyphKind.Close;
        private Color _glyphColor = Color.Empty;
        private Color _hoverBack = Color.Empty;
        private int _radius = 6;
        private int _glyphSize = 16;

        public SkinIconButton()
        {
            // UserPaint with AllPaintingInWmPaint leaves all drawing to OnPaint.
            // SupportsTransparentBackColor must be set before the Transparent BackColor below,
            // which WinForms otherwise rejects.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
            Font = UITheme.DefaultFont;
            Size = new Size(30, 30);
            // The button is skipped by Tab navigation.
            TabStop = false;
        }

        [DefaultValue(SkinGlyphKind.Close)]
        public SkinGlyphKind Glyph { get { return _glyph; } set { _glyph = value; Invalidate(); } }

        /// <summary>Empty means the primary text color.</summary>
        [DefaultValue(typeof(Color), "")]
        public Color GlyphColor { get { return _glyphColor; } set { _glyphColor = value; Invalidate(); } }

        /// <summary>Empty hovers into the accent-soft wash.</summary>
        [DefaultValue(typeof(Color), "")]
        public Color HoverBackColor { get { return _hoverBack; } set { _hoverBack = value; Invalidate(); } }

        [DefaultValue(16)]
        public int GlyphSize { get { return _glyphSize; } set { _glyphSize = Math.Max(8, value); Invalidate(); } }

        [DefaultValue(6)]
        public int CornerRadius { get { return _radius; } set { _radius = Math.Max(0, value); Invalidate(); } }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Clear to the parent's backdrop first.
            Color backdrop = GetSolidParentBackColor(this);
            using (SolidBrush clear = new SolidBrush(backdrop))
                g.FillRectangle(clear, 0, 0, Width, Height);

            Color hoverBack = _hoverBack.IsEmpty ? Color.Empty : _hoverBack;
            if (_hover || _down)
            {
                // An empty HoverBackColor falls back to the theme's AccentSoft.
                Color wash = hoverBack.IsEmpty ? UITheme.Current.AccentSoft : hoverBack;
                // When pressed, the wash is mixed toward black by the 0.10 factor so a press reads
                // darker than a hover.
                if (_down) wash = UITheme.Mix(wash, Color.Black, 0.10f);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // The wash is inset by one pixel on each side of the client area.
                using (GraphicsPath path = UITheme.RoundedRect(new Rectangle(1, 1, Width - 2, Height - 2), _radius))
                using (SolidBrush brush = new SolidBrush(wash))
                    g.FillPath(brush, path);
            }

            Color fg = _glyphColor.IsEmpty ? UITheme.Current.TextPrimary : _glyphColor;
            // The glyph is capped at 6 pixels less than the shorter side. A 30x30 button with
            // GlyphSize 16 gets s = min(16, 24) = 16 at offset 7, and a 20x20 button gets s = 14.
            // At 6 pixels or less, s is zero or negative and SkinGlyph.Draw draws nothing.
            int s = Math.Min(_glyphSize, Math.Min(Width, Height) - 6);
            int gx = (Width - s) / 2;
            int gy = (Height - s) / 2;
            SkinGlyph.Draw(g, _glyph, new Rectangle(gx, gy, s, s), fg);
        }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        /// <summary>
        /// Leaving also clears the pressed flag, so no wash remains once the pointer is outside the
        /// button.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { _hover = false; _down = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnMouseDown(MouseEventArgs mevent)
        {
            // Only the left button shows the pressed look; releasing any button clears it.
            if (mevent.Button == MouseButtons.Left) { _down = true; Invalidate(); }
            base.OnMouseDown(mevent);
        }

        protected override void OnMouseUp(MouseEventArgs mevent)
        {
            if (_down) { _down = false; Invalidate(); }
            base.OnMouseUp(mevent);
        }

        /// <summary>
        /// Walks up at most 16 ancestors and returns the first BackColor with full alpha. With no
        /// parent, or with no opaque ancestor within that range, it uses the theme's Surface color.
        /// </summary>
        internal static Color GetSolidParentBackColor(Control c)
        {
            Control p = c == null ? null : c.Parent;
            int guard = 0;
            while (p != null && guard++ < 16)
            {
                if (p.BackColor.A == 255) return p.BackColor;
                p = p.Parent;
            }
            return UITheme.Current.Surface;
        }
    }
}
