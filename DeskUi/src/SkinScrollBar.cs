/*
 * Draws and drives a themed scroll bar with arrow buttons at both ends, a rounded track and a
 * thumb sized by LargeChange. User input (arrow presses with timed auto-repeat, thumb drags and
 * track clicks) changes the value and raises ValueChanged. Setting Value in code only clamps and
 * repaints. TrackSpan and CrossOffset are recomputed from the control size and feed TrackRect and
 * ThumbRect, which both painting and hit-testing read, so drawing and clicks agree. Hover flags,
 * the drag origin and the held arrow live in fields that OnMouseUp and OnMouseLeave reset.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DeskUi
{
    /// <summary>
    /// Themed scroll bar, vertical or horizontal.
    /// Designer-placeable: drop it onto a Form, dock it, assign Minimum/Maximum/
    /// LargeChange, hook ValueChanged. Reads UITheme so it switches palette.
    /// </summary>
    public class SkinScrollBar : Control
    {
        private int _minimum = 0;
        private int _maximum = 100;
        private int _value = 0;
        private int _largeChange = 30;
        private int _smallChange = 24;
        /// <summary>
        /// Thickness of the track and thumb across the bar, centred by CrossOffset.
        /// </summary>
        private int _trackWidth = 8;
        private bool _hover;
        private bool _hoverUp;
        private bool _hoverDown;
        private bool _dragging;
        /// <summary>
        /// Drag origin: the value and the mouse coordinate along the axis when the thumb was
        /// grabbed. Each move is measured from here, not from the previous move.
        /// </summary>
        private int _dragStartValue;
        private int _dragStartPos;
        private bool _horizontal;
        private int _arrowHold;          // -1 up, 0 none, +1 down
        /// <summary>
        /// Drives arrow auto-repeat: the first tick comes after 400 ms, then every 120 ms while the
        /// arrow is held.
        /// </summary>
        private readonly Timer _repeat;

        /// <summary>
        /// Length of each end button along the axis, and the starting width of the bar.
        /// </summary>
        private const int ARROW = 14;

        public event EventHandler ValueChanged;

        public int Minimum
        {
            get { return _minimum; }
            // Changing Minimum or Maximum does not re-clamp the current value. The next assignment
            // or step does.
            set { _minimum = value; Invalidate(); }
        }

        public int Maximum
        {
            get { return _maximum; }
            set { _maximum = value; Invalidate(); }
        }

        public int Value
        {
            get { return _value; }
            set
            {
                // Clamped to Minimum..Maximum. Changes made in code repaint but do not raise
                // ValueChanged.
                int v = Math.Max(_minimum, Math.Min(_maximum, value));
                if (_value != v) { _value = v; Invalidate(); }
            }
        }

        public int LargeChange
        {
            get { return _largeChange; }
            set { _largeChange = Math.Max(1, value); Invalidate(); }
        }

        public int SmallChange
        {
            get { return _smallChange; }
            // The arrow step size. No repaint is needed because the drawing does not depend on it.
            set { _smallChange = Math.Max(1, value); }
        }

        public int TrackWidth
        {
            get { return _trackWidth; }
            set { _trackWidth = value; Invalidate(); }
        }

        [DefaultValue(false)]
        public bool Horizontal
        {
            get { return _horizontal; }
            set { _horizontal = value; Invalidate(); }
        }

        /// <summary>
        /// True while the user drags the thumb or holds an arrow, so owners can check whether user
        /// scrolling is in progress.
        /// </summary>
        public bool Dragging { get { return _dragging || _arrowHold != 0; } }

        /// <summary>When true, the whole bar fills its background with the theme's
        /// ScrollTrack colour (useful when this bar stands alone next to contrasting
        /// panels). When false (default for embedded use), the bar is transparent so
        /// the parent's background shows through, and only the track, thumb and
        /// arrows are drawn.</summary>
        [DefaultValue(false)]
        public bool FillTrackBackground { get; set; }

        public SkinScrollBar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Width = ARROW;
            _repeat = new Timer();
            // Each tick steps in the held direction and then sets the interval to 120 ms. The
            // first repeat waits 400 ms and later ones come faster.
            _repeat.Tick += delegate { Step(_arrowHold); _repeat.Interval = 120; };
        }

        private int TrackSpan
        {
            // Usable track length: the bar's length minus both arrow buttons and 4 px, never below
            // 1.
            get { return Math.Max(1, (_horizontal ? Width : Height) - ARROW * 2 - 4); }
        }

        private int CrossOffset
        {
            // Centres the track across the bar's thickness. A width of 14 with track 8 gives 3.
            get { return Math.Max(1, ((_horizontal ? Height : Width) - _trackWidth) / 2); }
        }

        private Rectangle TrackRect()
        {
            int off = CrossOffset;
            return _horizontal
                ? new Rectangle(ARROW, off, Math.Max(1, Width - ARROW * 2 - 4), _trackWidth)
                : new Rectangle(off, ARROW, _trackWidth, Math.Max(1, Height - ARROW * 2 - 4));
        }

        private Rectangle ArrowRect(int which)
        {
            // which < 0 up/left, > 0 down/right
            if (_horizontal)
                return which < 0
                    ? new Rectangle(0, 0, ARROW, Height)
                    : new Rectangle(Width - ARROW, 0, ARROW, Height);
            return which < 0
                ? new Rectangle(0, 0, Width, ARROW)
                : new Rectangle(0, Height - ARROW, Width, ARROW);
        }

        private Rectangle ThumbRect()
        {
            int span = TrackSpan;
            Rectangle trk = TrackRect();
            int off = CrossOffset;
            int range = _maximum - _minimum;
            // With no range, the thumb fills the track, at least 6 px long.
            if (range <= 0)
                return _horizontal
                    ? new Rectangle(trk.Left + 2, off, Math.Max(6, span), _trackWidth)
                    : new Rectangle(off, trk.Top + 2, _trackWidth, Math.Max(6, span));

            // Thumb length is LargeChange's share of range plus LargeChange, at least 16 px and at
            // most span. For range 100, LargeChange 30 and span 200, 30/130*200 rounds to 46, so
            // maxOffset is 154 and value 50 gives offset 77.
            int total = range + _largeChange;
            int length = Math.Max(16, (int)Math.Round((double)_largeChange / Math.Max(1, total) * span));
            if (length > span) length = span;
            int maxOffset = span - length;
            int offsetT = (int)Math.Round((double)(_value - _minimum) / range * maxOffset);
            // Clamped so a value outside Minimum..Maximum cannot push the thumb off the track.
            if (offsetT < 0) offsetT = 0;
            if (offsetT > maxOffset) offsetT = maxOffset;
            return _horizontal
                ? new Rectangle(trk.Left + 2 + offsetT, off, length, _trackWidth)
                : new Rectangle(off, trk.Top + 2 + offsetT, _trackWidth, length);
        }

        private void Step(int dir)
        {
            // Moves by SmallChange in direction dir and clamps the result. ValueChanged fires only
            // when the value moves, so holding an arrow at the end fires nothing.
            int v = Math.Max(_minimum, Math.Min(_maximum, _value + dir * _smallChange));
            if (v != _value)
            {
                _value = v;
                Invalidate();
                FireValueChanged();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var t = UITheme.Current;
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // Optional full background; the rounded track is always drawn.
            if (FillTrackBackground)
            {
                using (var brush = new SolidBrush(t.ScrollTrack))
                    g.FillRectangle(brush, ClientRectangle);
            }
            Rectangle trk = TrackRect();
            using (var th = new SolidBrush(t.ScrollTrack))
            using (var path = UITheme.RoundedRect(trk, _trackWidth / 2))
                g.FillPath(th, path);

            // Thumb.
            Rectangle thumb = ThumbRect();
            // The thumb is BorderStrong while dragging, ScrollThumb shaded by 1.12 on hover, and
            // plain ScrollThumb otherwise.
            Color thumbColour = _dragging
                ? t.BorderStrong
                : _hover ? UITheme.Shade(t.ScrollThumb, 1.12) : t.ScrollThumb;
            using (var brush = new SolidBrush(thumbColour))
            using (var path = UITheme.RoundedRect(thumb, _trackWidth / 2))
                g.FillPath(brush, path);

            // Arrows drawn as filled triangles.
            Color upArrow = _arrowHold == -1 ? t.Accent : (_hoverUp ? t.TextPrimary : t.TextSecondary);
            Color dnArrow = _arrowHold == 1 ? t.Accent : (_hoverDown ? t.TextPrimary : t.TextSecondary);
            // flip false draws the up or left arrow, and true draws the down or right one.
            DrawArrow(g, ArrowRect(-1), upArrow, false);
            DrawArrow(g, ArrowRect(1), dnArrow, true);
        }

        private void DrawArrow(Graphics g, Rectangle r, Color c, bool flip)
        {
            int cx = r.Left + r.Width / 2, cy = r.Top + r.Height / 2;
            PointF[] pts;
            if (_horizontal)
            {
                // s sets the apex direction: -3 puts the apex 3 px before the centre (up or left)
                // and +3 after it (down or right), with a base 8 px wide.
                int s = flip ? 3 : -3;
                pts = new PointF[] { new PointF(cx - s, cy - 4), new PointF(cx - s, cy + 4), new PointF(cx + s, cy) };
            }
            else
            {
                int s = flip ? 3 : -3;
                pts = new PointF[] { new PointF(cx - 4, cy - s), new PointF(cx + 4, cy - s), new PointF(cx, cy + s) };
            }
            using (var brush = new SolidBrush(c)) g.FillPolygon(brush, pts);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) { base.OnMouseDown(e); return; }
            Rectangle up = ArrowRect(-1);
            Rectangle dn = ArrowRect(1);
            if (up.Contains(e.Location))
            {
                // An arrow press steps once immediately, then the timer repeats after 400 ms until
                // mouse up.
                _arrowHold = -1; Step(-1); _repeat.Interval = 400; _repeat.Start(); Invalidate();
                return;
            }
            if (dn.Contains(e.Location))
            {
                _arrowHold = 1; Step(1); _repeat.Interval = 400; _repeat.Start(); Invalidate();
                return;
            }
            Rectangle thumb = ThumbRect();
            if (thumb.Contains(e.Location))
            {
                _dragging = true;
                _dragStartValue = _value;
                _dragStartPos = _horizontal ? e.X : e.Y;
                // Capturing the mouse keeps move and up events coming while the cursor is outside
                // the bar.
                Capture = true;
                Invalidate();
            }
            else
            {
                // Track click jumps by LargeChange.
                int range = _maximum - _minimum;
                if (range > 0)
                {
                    int targetValue = _value;
                    if (_horizontal)
                    {
                        // A click before the thumb pages back by LargeChange and a click after it
                        // pages forward. Each click moves one page, with no repeat.
                        if (e.X < thumb.Left) targetValue -= _largeChange;
                        else if (e.X > thumb.Right) targetValue += _largeChange;
                    }
                    else
                    {
                        if (e.Y < thumb.Top) targetValue -= _largeChange;
                        else if (e.Y > thumb.Bottom) targetValue += _largeChange;
                    }
                    targetValue = Math.Max(_minimum, Math.Min(_maximum, targetValue));
                    if (targetValue != _value) { _value = targetValue; Invalidate(); FireValueChanged(); }
                }
            }
            base.OnMouseDown(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (_dragging)
            {
                int range = _maximum - _minimum;
                if (range > 0)
                {
                    Rectangle thumb = ThumbRect();
                    int length = _horizontal ? thumb.Width : thumb.Height;
                    int trackSpan = Math.Max(1, TrackSpan - length);
                    double deltaPx = (_horizontal ? e.X : e.Y) - _dragStartPos;
                    // Pixel movement maps to value by range over the free track length. For range
                    // 100, span 200 and thumb 46, the free length is 154, so dragging 77 px adds
                    // 50.
                    int newValue = _dragStartValue + (int)Math.Round(deltaPx * range / trackSpan);
                    newValue = Math.Max(_minimum, Math.Min(_maximum, newValue));
                    if (newValue != _value) { _value = newValue; Invalidate(); FireValueChanged(); }
                }
                base.OnMouseMove(e);
                return;
            }
            bool up = ArrowRect(-1).Contains(e.Location);
            bool dn = ArrowRect(1).Contains(e.Location);
            // Thumb hover covers the area between the arrows, inset 1 to 2 px from the edges.
            bool track = !up && !dn && e.X >= 1 && e.X <= Width - 2 && e.Y >= 2 && e.Y <= Height - 2;
            if (up != _hoverUp || dn != _hoverDown || track != _hover)
            {
                _hoverUp = up; _hoverDown = dn; _hover = track;
                Invalidate();
            }
            base.OnMouseMove(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // Mouse up ends both an arrow hold and a thumb drag, whichever button was released.
            StopHold();
            _dragging = false;
            Capture = false;
            Invalidate();
            base.OnMouseUp(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            _hover = _hoverUp = _hoverDown = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        private void StopHold()
        {
            _arrowHold = 0;
            _repeat.Stop();
        }

        protected override void Dispose(bool disposing)
        {
            // The repeat timer is disposed with the control.
            if (disposing && _repeat != null) _repeat.Dispose();
            base.Dispose(disposing);
        }

        private void FireValueChanged() { if (ValueChanged != null) ValueChanged(this, EventArgs.Empty); }
    }
}
