/*
 * A borderless, top-most popup that never takes focus and shows a tinted icon chip, an optional
 * title and a wrapped body, then fades in, holds, fades out and closes itself. The constructor
 * sizes the window from measured text, and OnPaint repeats the same measurement to center the chip
 * and text vertically. A 16 ms WinForms timer drives a three-stage state machine on Opacity, and
 * only ShowAnimated starts it. Every closing path calls SkinToast.Forget with this form. The
 * _closing flag keeps CloseNow from running its steps more than once.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DeskUi
{
    [DesignerCategory("Code")]
    internal sealed class SkinToastForm : Form
    {
        /// <summary>
        /// GAP serves both as the space between the chip and the text and as the corner radius in
        /// OnPaint.
        /// </summary>
        private const int PAD = 14;
        private const int CHIP = 26;
        private const int GAP = 10;

        private enum Stage { FadeIn, Hold, FadeOut }

        private readonly string _title;
        private readonly string _body;
        private readonly SkinToastKind _kind;
        private readonly System.Windows.Forms.Timer _timer;
        private Stage _stage = Stage.FadeIn;
        private int _elapsed;
        private bool _closing;

        /// <summary>
        /// Holds the anchor rectangle passed to the constructor.
        /// </summary>
        internal Rectangle AnchorArea;

        public SkinToastForm(string title, string body, SkinToastKind kind, Rectangle anchor)
        {
            _title = title ?? "";
            _body = body ?? "";
            _kind = kind;
            AnchorArea = anchor;

            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = UITheme.Current.Surface;
            DoubleBuffered = true;
            Font = UITheme.DefaultFont;
            // Starting fully transparent keeps the first Show from flashing before the fade-in.
            Opacity = 0;

            int width = 320;
            // The text column width is 320 - 14 - 26 - 10 - 14 = 256.
            int textW = width - PAD - CHIP - GAP - PAD;
            int titleH = _title.Length > 0 ? TextRenderer.MeasureText(_title, UITheme.SectionFont).Height : 0;
            Size bodySize = TextRenderer.MeasureText(_body, UITheme.DefaultFont, new Size(textW, 2000),
                TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
            int textBlock = titleH + (titleH > 0 ? 4 : 0) + bodySize.Height;
            // The minimum height is 14 * 2 + 28 = 56. A 20-pixel title and a 30-pixel body give 20
            // + 4 + 30 = 54, and so a height of max(56, 82) = 82.
            int height = Math.Max(PAD * 2 + 28, PAD * 2 + textBlock);
            ClientSize = new Size(width, height);

            _timer = new System.Windows.Forms.Timer();
            // Elapsed time is counted in whole intervals rather than wall-clock time, so late
            // ticks stretch the animation.
            _timer.Interval = 16;
            _timer.Tick += Timer_Tick;
        }

        /// <summary>
        /// Info and any unlisted kind use the accent color; GlyphOf below applies the same fallback
        /// for the icon.
        /// </summary>
        internal Color Tone
        {
            get
            {
                UITheme.Palette p = UITheme.Current;
                switch (_kind)
                {
                    case SkinToastKind.Success: return p.Success;
                    case SkinToastKind.Warning: return p.Warning;
                    case SkinToastKind.Error: return p.Danger;
                    default: return p.Accent;
                }
            }
        }

        internal SkinGlyphKind GlyphOf
        {
            get
            {
                switch (_kind)
                {
                    case SkinToastKind.Success: return SkinGlyphKind.Success;
                    case SkinToastKind.Warning: return SkinGlyphKind.Warning;
                    case SkinToastKind.Error: return SkinGlyphKind.Danger;
                    default: return SkinGlyphKind.Info;
                }
            }
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        /// <summary>
        /// With these styles, clicking the toast does not activate it, it stays out of the taskbar
        /// and window switcher, and the system draws a drop shadow.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= 0x08000000;   // WS_EX_NOACTIVATE
                cp.ExStyle |= 0x00000080;   // WS_EX_TOOLWINDOW
                cp.ClassStyle |= 0x00020000; // CS_DROPSHADOW
                return cp;
            }
        }

        /// <summary>
        /// StartPosition is Manual, so the form appears at whatever Location is set before this
        /// call.
        /// </summary>
        internal void ShowAnimated()
        {
            Show();
            _timer.Start();
        }

        internal void CloseNow()
        {
            // A second call, such as a tick after a click, returns immediately.
            if (_closing) return;
            _closing = true;
            if (_timer != null) _timer.Stop();
            SkinToast.Forget(this);
            Close();
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            // Each stage starts from zero and has its own threshold. Fade-in reaches full opacity
            // on tick 9 (144 ms), the hold ends on tick 163 (2608 ms), and fade-out closes on tick
            // 17 (272 ms), about three seconds in all.
            _elapsed += _timer.Interval;
            switch (_stage)
            {
                case Stage.FadeIn:
                    Opacity = Math.Min(1.0, _elapsed / 140.0);
                    // Resetting the counter on each stage change drops any overshoot, so each
                    // stage is timed from zero.
                    if (_elapsed >= 140) { _stage = Stage.Hold; _elapsed = 0; }
                    break;
                case Stage.Hold:
                    if (_elapsed >= 2600) { _stage = Stage.FadeOut; _elapsed = 0; }
                    break;
                case Stage.FadeOut:
                    Opacity = Math.Max(0.0, 1.0 - _elapsed / 260.0);
                    if (_elapsed >= 260) CloseNow();
                    break;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            UITheme.Palette p = UITheme.Current;
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // Shrinking by one pixel keeps the border's right and bottom edges inside the client
            // area.
            Rectangle rect = new Rectangle(0, 0, Width - 1, Height - 1);
            using (GraphicsPath path = UITheme.RoundedRect(rect, GAP))
            using (SolidBrush fill = new SolidBrush(p.Surface))
            using (Pen border = new Pen(p.Border))
            {
                g.FillPath(fill, path);
                g.DrawPath(border, path);
            }

            Color tone = Tone;
            // This layout must match the constructor's measurement; if either one changes alone,
            // the text can overflow or clip against the fixed window height.
            int textW = Width - PAD - CHIP - GAP - PAD;
            int titleH = _title.Length > 0 ? TextRenderer.MeasureText(_title, UITheme.SectionFont).Height : 0;
            Size bodySize = TextRenderer.MeasureText(_body, UITheme.DefaultFont, new Size(textW, 2000),
                TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
            int textBlock = titleH + (titleH > 0 ? 4 : 0) + bodySize.Height;
            int top = (Height - textBlock) / 2;
            // When the text block is at least 26 pixels tall, the chip aligns with its top. A
            // 16-pixel block gives top + (16 - 26) / 2 = top - 5, which centers the chip on the
            // text instead.
            int chipY = top + (Math.Min(textBlock, CHIP) - CHIP) / 2;
            Rectangle chip = new Rectangle(PAD, chipY, CHIP, CHIP);
            using (SolidBrush glow = new SolidBrush(UITheme.Mix(p.Surface, tone, 0.14)))
                g.FillEllipse(glow, chip);
            // A 14-pixel glyph inset by 6 pixels leaves an equal margin on every side of the
            // 26-pixel chip.
            SkinGlyph.Draw(g, GlyphOf, new Rectangle(chip.X + 6, chip.Y + 6, 14, 14), tone);

            int tx = PAD + CHIP + GAP;
            int y = top;
            if (titleH > 0)
            {
                // The title stays on one line and is cut off with an ellipsis, while the body
                // below wraps.
                TextRenderer.DrawText(g, _title, UITheme.SectionFont, new Rectangle(tx, y, textW, titleH),
                    p.TextPrimary, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
                y += titleH + 4;
            }
            TextRenderer.DrawText(g, _body, UITheme.DefaultFont, new Rectangle(tx, y, textW, bodySize.Height),
                titleH > 0 ? p.TextSecondary : p.TextPrimary,
                TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
        }

        /// <summary>
        /// Any mouse button dismisses the toast immediately.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            CloseNow();
            base.OnMouseDown(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // OnFormClosed also runs when the form is closed without CloseNow, so Forget and the
            // timer disposal happen on every closing path.
            if (_timer != null) _timer.Dispose();
            SkinToast.Forget(this);
            base.OnFormClosed(e);
        }
    }
}
