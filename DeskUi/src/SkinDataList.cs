/*
 * Provides a themed, owner-drawn list with a pinned header row and vertically scrolling rows of
 * text cells. Each column keeps a 96 dpi base width and a scaled runtime width, and ScaleMetrics
 * rescales columns, header and row heights from those base values. Add, AddRange, RemoveAt and
 * Clear refresh AutoScrollMinSize through UpdateScroll, so the scroll range follows the row count.
 * Mouse and keyboard input turn a pixel position or a key into a row index and set it through
 * SelectedIndex, which clamps the index, raises SelectionChanged and scrolls the row into view.
 * OnPaint lays out the columns again on every paint, then draws the header and only the rows in
 * view.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DeskUi
{
    /// <summary>Cell text alignment within a <see cref="SkinDataList"/> column.</summary>
    public enum SkinDataAlign { Left, Center, Right }

    /// <summary>Column definition for <see cref="SkinDataList"/>.</summary>
    public class SkinDataColumn
    {
        public string Text { get; set; }

        /// <summary>
        /// _width is the pixel width used for layout. _baseWidth is the 96 dpi value that
        /// ScaleMetrics scales from, so scaling again never compounds.
        /// </summary>
        private int _width;
        private int _baseWidth;

        /// <summary>Logical width (96 dpi). The runtime value is scaled by the column's scale factor.</summary>
        public int Width
        {
            get { return _width; }
            // Stores the 96 dpi value as the base and the scaled pixel value as the runtime width.
            // Zero or less means flexible width and clears the base width as well.
            set { _baseWidth = Math.Max(0, value); _width = value > 0 ? UiDpi.S(_scale, value) : 0; }
        }

        /// <summary>Width at 96 dpi, for Designer round-trip — always the unscaled value.</summary>
        public int BaseWidth { get { return _baseWidth == 0 ? _width : _baseWidth; } }

        /// <summary>
        /// Factor passed to UiDpi.S when Width is set. ScaleMetrics assigns it, so later Width
        /// assignments use the current scale.
        /// </summary>
        private float _scale = 1f;
        internal float Scale { set { _scale = value; } }

        /// <summary>Apply an already-scaled width without touching _baseWidth.</summary>
        internal void ApplyScaled(int px) { _width = px; }

        public SkinDataAlign Align { get; set; }

        public SkinDataColumn()
        {
            Text = string.Empty;
            // Zero width makes the column flexible, so it shares the leftover client width with
            // the other flexible columns in ComputeColumnRects.
            Width = 0; Align = SkinDataAlign.Left;
        }
    }

    /// <summary>Single row inside <see cref="SkinDataList"/>.</summary>
    public class SkinDataItem
    {
        public object Tag;
        /// <summary>
        /// Cell texts in column order. Cells beyond the column count are not drawn, and missing or
        /// null cells render blank.
        /// </summary>
        public string[] Cells;
        /// <summary>
        /// When set, a 6 px dot is drawn in the first column and that cell's text is shifted right
        /// to clear it.
        /// </summary>
        public Color? BadgeColor;

        public SkinDataItem(params string[] cells)
        {
            // A null array becomes a single empty cell, so painting can read Cells.Length without
            // a null check.
            Cells = cells ?? new string[] { "" };
        }
    }

    /// <summary>
    /// Simple listview-style widget. Headers on top, scrollable rows below.
    /// Reads UITheme so it follows the page/popup palette automatically.
    /// </summary>
    public class SkinDataList : ScrollableControl
    {
        private readonly List<SkinDataColumn> _cols = new List<SkinDataColumn>();
        private readonly List<SkinDataItem> _items = new List<SkinDataItem>();
        /// <summary>
        /// Row indexes into _items, with -1 meaning none.
        /// </summary>
        private int _hover = -1, _sel = -1;
        /// <summary>
        /// Current pixel heights. _baseHeader and _baseRow keep the unscaled values that
        /// ScaleMetrics starts from.
        /// </summary>
        private int _headerH = 30;
        private int _rowH = 30;

        /// <summary>
        /// Columns are serialized by the Designer as content, while Items is hidden from
        /// serialization.
        /// </summary>
        [DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Content)]
        public List<SkinDataColumn> Columns { get { return _cols; } }

        [DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public List<SkinDataItem> Items { get { return _items; } }

        private int _baseHeader = 30;
        private int _baseRow = 30;
        /// <summary>
        /// Tells the HeaderHeight and RowHeight setters that ScaleMetrics is writing scaled values,
        /// so they must not overwrite the base heights.
        /// </summary>
        private bool _scalingMetrics;

        public int HeaderHeight
        {
            get { return _headerH; }
            // Heights below 20 are raised to 20, so setting 12 stores 20. Outside ScaleMetrics the
            // result also becomes the new base height.
            set { _headerH = Math.Max(20, value); if (!_scalingMetrics) _baseHeader = _headerH; UpdateScroll(); Invalidate(); }
        }

        public int RowHeight
        {
            get { return _rowH; }
            set { _rowH = Math.Max(20, value); if (!_scalingMetrics) _baseRow = _rowH; UpdateScroll(); Invalidate(); }
        }

        /// <summary>Recompute column widths / header / row heights for a DPI change from 96.
        /// Idempotent.</summary>
        public void ScaleMetrics(float s)
        {
            _scalingMetrics = true;
            // Each column is rescaled from its BaseWidth, not its current width, so calling again
            // with the same factor gives the same pixels. Flexible columns stay at 0.
            foreach (var c in _cols) { c.Scale = s; c.ApplyScaled(c.BaseWidth > 0 ? UiDpi.S(s, c.BaseWidth) : 0); }
            // These setters still apply the 20 px minimum. Because _scalingMetrics is set, they
            // leave the base heights untouched.
            HeaderHeight = UiDpi.S(s, _baseHeader);
            RowHeight = UiDpi.S(s, _baseRow);
            _scalingMetrics = false;
            UpdateScroll(); Invalidate();
        }

        public int SelectedIndex
        {
            get { return _sel; }
            set
            {
                // Out-of-range values are clamped to -1..Count-1. With no items, any value becomes
                // -1.
                if (value < -1) value = -1;
                if (value >= _items.Count) value = _items.Count - 1;
                if (_sel != value)
                {
                    _sel = value;
                    // SelectionChanged is raised before the row is scrolled into view and
                    // repainted. It is not raised when the clamped value equals the current one.
                    OnSelectionChanged(EventArgs.Empty);
                    ScrollToSelection();
                    Invalidate();
                }
            }
        }

        public SkinDataItem SelectedItem
        {
            get { return _sel >= 0 && _sel < _items.Count ? _items[_sel] : null; }
        }

        public event EventHandler SelectionChanged;
        /// <summary>
        /// Raised by a double-click only when a row is selected, and by Enter whether or not one
        /// is.
        /// </summary>
        public event EventHandler ItemActivate;

        /// <summary>
        /// Not zero-width: Mono's AutoScroll throws when a list narrower than its scroll bar gets
        /// its window handle before the first layout.
        /// </summary>
        protected override Size DefaultSize { get { return new Size(200, 120); } }

        public SkinDataList()
        {
            // Selectable lets the control take focus so it receives key events. User painting with
            // double buffering avoids flicker while rows repaint on hover.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable |
                     ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            TabStop = true;
            Font = UITheme.ListFont;
            AutoScroll = true;
            _rowH = 30;
        }

        public void Clear()
        {
            // Selection and hover are reset without raising SelectionChanged.
            _items.Clear();
            _sel = -1;
            _hover = -1;
            UpdateScroll();
            Invalidate();
        }

        public void Add(SkinDataItem item)
        {
            _items.Add(item);
            UpdateScroll();
            Invalidate();
        }

        public void AddRange(IEnumerable<SkinDataItem> list)
        {
            // The scroll range is recomputed once for the whole batch, not once per item.
            foreach (var i in list) _items.Add(i);
            UpdateScroll();
            Invalidate();
        }

        public void RemoveAt(int index)
        {
            // Out-of-range indexes are ignored.
            if (index < 0 || index >= _items.Count) return;
            _items.RemoveAt(index);
            // Removing an item keeps the same item selected (or the selection index in range),
            // but does not raise SelectionChanged.
            if (index < _sel) _sel--;
            // For example, with 5 items and index 4 selected, removing 4 clamps _sel to 3.
            // Removing 2 while 2 is selected keeps _sel at 2, which is now the following item.
            if (_sel >= _items.Count) _sel = _items.Count - 1;
            UpdateScroll();
            Invalidate();
        }

        public void UpdateScroll()
        {
            // The scroll height covers the header, every row and a 4 px margin, so 10 rows at 30
            // px under a 30 px header give 334. Width 0 means no horizontal scrolling, because
            // columns always fit the client width.
            int total = _headerH + Math.Max(0, _items.Count * _rowH) + 4;
            AutoScrollMinSize = new Size(0, total);
            Invalidate();
        }

        public void SelectFirst()
        {
            if (_items.Count > 0) SelectedIndex = 0;
        }

        public void MoveSelection(int delta)
        {
            if (_items.Count == 0) return;
            // With no selection, a forward step starts before row 0 and a backward step starts at
            // row 0, so Down selects the first row and Up the last.
            int cur = _sel < 0 ? (delta > 0 ? -1 : 0) : _sel;
            // Adding Count keeps the modulo non-negative for a step of -1, which gives
            // wrap-around. With 5 rows, Up from row 0 gives (0-1+5)%5 = 4, and Down from row 4
            // gives 0.
            int next = (cur + delta + _items.Count) % _items.Count;
            SelectedIndex = next;
        }

        private void ScrollToSelection()
        {
            if (_sel < 0) return;
            // No scrollable area (e.g. during the first sizing layout) → nothing to
            // scroll to.
            if (ClientSize.Height <= 0) return;
            // Positions are in content coordinates. Row i spans headerH + i*rowH plus rowH, and
            // the area visible below the pinned header spans scroll+headerH to
            // scroll+ClientSize.Height.
            int scroll = -AutoScrollPosition.Y;
            int yTop = _headerH + _sel * _rowH;
            int yBottom = yTop + _rowH;
            try
            {
                System.IO.File.AppendAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "z03grid_debug.txt"),
                    "SCROLLTO sel=" + _sel + " scroll=" + scroll + " yTop=" + yTop + " yBottom=" + yBottom +
                    " clientH=" + ClientSize.Height + " headerH=" + _headerH + " rowH=" + _rowH + "\r\n");
            }
            catch { }
            // A row above the area under the header is scrolled to sit just below the header. With
            // header 30 and row 30, row 5 (yTop 180) at scroll 200 scrolls to 150.
            if (yTop < scroll + _headerH) AutoScrollPosition = new Point(0, yTop - _headerH);
            else if (yBottom > scroll + ClientSize.Height)
            {
                // Cap by the item top so a tall client (rows not filling it) never
                // scrolls past the first row and hides the header.
                int target = Math.Min(yBottom - ClientSize.Height, yTop - _headerH);
                // For example, with client height 120, scroll 0 and row 5, yBottom 210 exceeds
                // 120, so target = min(90, 150) = 90 and the row's bottom lands on the client's
                // bottom edge.
                AutoScrollPosition = new Point(0, Math.Max(0, target));
            }
        }

        // ---- helpers -----------------------------------------------------

        private int[] ComputeColumnRects(out int[] widths)
        {
            // Returns each column's left x and the widths through the out array. Fixed columns
            // keep their pixel width. The client width left after them and a 2 px border is split
            // evenly among flexible columns, starting at x = 1. For client 400, fixed 100 and 80,
            // and two flexible columns, the leftover is 218 and each flexible column gets 109. The
            // division remainder is unused, and flexible columns get 0 when fixed widths fill the
            // client.
            int n = _cols.Count;
            int[] xs = new int[n];
            widths = new int[n];
            int totalFixed = 0, totalFlex = 0;
            for (int i = 0; i < n; i++)
            {
                if (_cols[i].Width > 0) totalFixed += _cols[i].Width;
                else totalFlex++;
            }
            int leftover = Math.Max(0, ClientSize.Width - totalFixed - 2);
            int flexW = totalFlex > 0 ? leftover / totalFlex : 0;
            int cx = 1;
            for (int i = 0; i < n; i++)
            {
                xs[i] = cx;
                widths[i] = _cols[i].Width > 0 ? _cols[i].Width : flexW;
                cx += widths[i];
            }
            return xs;
        }

        // ---- mouse -------------------------------------------------------

        protected override void OnMouseMove(MouseEventArgs e)
        {
            int scroll = -AutoScrollPosition.Y;
            // Turns the client y into a row: subtract the header, add the scroll offset and divide
            // by the row height. For e.Y 75, header 30 and scroll 0, that is row 1. Positions past
            // the last row give -1.
            int visibleY = e.Y - _headerH + scroll;
            int row = visibleY < 0 ? -1 : visibleY / _rowH;
            if (row < 0 || row >= _items.Count) row = -1;
            if (row != _hover)
            {
                _hover = row;
                // Repaints only when the hovered row actually changes.
                Invalidate();
            }
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            _hover = -1;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                int scroll = -AutoScrollPosition.Y;
                int visibleY = e.Y - _headerH + scroll;
                int row = visibleY < 0 ? -1 : visibleY / _rowH;
                if (row >= 0 && row < _items.Count)
                {
                    // Goes through SelectedIndex, so SelectionChanged and scroll-into-view happen
                    // just as for keyboard selection. Clicks below the last row leave the
                    // selection unchanged.
                    SelectedIndex = row;
                    Focus();
                    Invalidate();
                }
            }
            base.OnMouseDown(e);
        }

        protected override void OnDoubleClick(EventArgs e)
        {
            base.OnDoubleClick(e);
            if (_sel >= 0 && ItemActivate != null) ItemActivate(this, EventArgs.Empty);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Handled keys still reach base.OnKeyDown, so KeyDown subscribers see them.
            if (e.KeyCode == Keys.Down) { MoveSelection(1); e.Handled = true; }
            else if (e.KeyCode == Keys.Up) { MoveSelection(-1); e.Handled = true; }
            else if (e.KeyCode == Keys.Enter)
            {
                // With no row selected, handlers get a null SelectedItem.
                if (ItemActivate != null) ItemActivate(this, EventArgs.Empty);
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Home) { SelectFirst(); e.Handled = true; }
            else if (e.KeyCode == Keys.End)
            {
                // End selects the last row, and Home uses SelectFirst with the same empty-list
                // guard.
                if (_items.Count > 0) SelectedIndex = _items.Count - 1;
                e.Handled = true;
            }
            base.OnKeyDown(e);
        }

        protected virtual void OnSelectionChanged(EventArgs e)
        {
            if (SelectionChanged != null) SelectionChanged(this, e);
        }

        // ---- paint -------------------------------------------------------

        protected override void OnPaint(PaintEventArgs e)
        {
            // Background and header are drawn in client coordinates without the scroll offset,
            // which keeps the header pinned. Only row positions subtract the scroll value.
            var t = UITheme.Current;
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            int[] ws;
            // Column positions are recomputed on each paint from the current client width, so a
            // resize reflows the flexible columns.
            int[] xs = ComputeColumnRects(out ws);

            // Background fills the entire control — including whatever area ScrollableControl
            // reports as "not AutoScrollMinSize" — so a tall control whose rows don't fill
            // still shows the panel background instead of the form's background.
            using (var bg = new SolidBrush(t.Surface))
                g.FillRectangle(bg, 0, 0, ClientSize.Width, Height);
            using (var header = new SolidBrush(t.AppBg))
                g.FillRectangle(header, 0, 0, ClientSize.Width, _headerH);

            for (int i = 0; i < _cols.Count; i++)
            {
                var hr = new Rectangle(xs[i], 0, ws[i], _headerH);
                // Header text uses TextSecondary in the small font.
                DrawCellText(g, _cols[i].Text, hr, t.TextSecondary, UITheme.SmallFont, _cols[i].Align);
            }
            // Header bottom divider.
            using (var p = new Pen(t.Border))
                g.DrawLine(p, 0, _headerH - 1, ClientSize.Width, _headerH - 1);

            int scroll = -AutoScrollPosition.Y;
            try
            {
                System.IO.File.AppendAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "z03grid_debug.txt"),
                    "PAINT name=" + Name + " scroll=" + scroll + " headerH=" + _headerH + " rowH=" + _rowH +
                    " sel=" + _sel + " items=" + _items.Count + " client=" + ClientSize.Width + "x" + ClientSize.Height +
                    " asp=" + AutoScrollPosition.Y + "\r\n");
            }
            catch { }
            if (_items.Count == 0)
            {
                // Empty state — explicit feedback below the header rather than a blank panel.
                TextRenderer.DrawText(g, "暂无数据", Font,
                    new Rectangle(0, _headerH, ClientSize.Width, Math.Max(0, Height - _headerH)),
                    t.TextDisabled, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
            else
            {
                // Painting starts at the first row scrolled into view and stops once rows pass the
                // bottom edge. Rows are clipped below the header.
                g.SetClip(new Rectangle(0, _headerH, ClientSize.Width, Math.Max(0, Height - _headerH)));
                // Row i's top on screen is headerH + i*rowH - scroll, so the first row still
                // showing is scroll / rowH. With scroll 95 and row 30, that is row 3 at y 25,
                // partly under the header and cut off by the clip.
                int firstVisible = Math.Max(0, scroll / _rowH);
                for (int i = firstVisible; i < _items.Count; i++)
                {
                    var item = _items[i];
                    int y = _headerH + i * _rowH - scroll;
                    // The loop ends at the first row that starts below the control's bottom.
                    if (y > Height) break;
                    var row = new Rectangle(0, y, ClientSize.Width, _rowH);

                    // Hover highlight is suppressed on the selected row so the selection colours
                    // always show.
                    bool hover = (i == _hover) && (_sel != i);
                    bool selected = i == _sel;
                    if (selected)
                    {
                        using (var rowBg = new SolidBrush(t.AccentSoft))
                            g.FillRectangle(rowBg, row);
                        // A 3 px accent bar along the row's left edge, inset 4 px at top and
                        // bottom.
                        using (var leftBar = new SolidBrush(t.Accent))
                            g.FillRectangle(leftBar, row.Left, row.Top + 4, 3, row.Height - 8);
                    }
                    else if (hover)
                    {
                        using (var rowBg = new SolidBrush(t.RowHover))
                            g.FillRectangle(rowBg, row);
                    }

                    if (item.BadgeColor != null)
                    {
                        // The 6 px dot sits 8 px into the first column and is centred vertically,
                        // so a 30 px row gives a top offset of 12.
                        using (var badge = new SolidBrush(item.BadgeColor.Value))
                            g.FillEllipse(badge, xs[0] + 8, row.Top + (_rowH - 6) / 2, 6, 6);
                    }

                    // A cell is drawn only when it has both a column and an entry in Cells.
                    for (int c = 0; c < _cols.Count && c < item.Cells.Length; c++)
                    {
                        var cr = new Rectangle(xs[c], row.Top, ws[c], row.Height);
                        // First cell of the selected row uses Accent, all other cells TextPrimary.
                        Color fore = (c == 0 && selected) ? t.Accent : t.TextPrimary;
                        // 18 px shifts the first cell's text past the badge (8 px offset plus the
                        // 6 px dot). Left-aligned text then adds its usual 8 px.
                        int padLeft = (c == 0 && item.BadgeColor != null) ? 18 : 0;
                        DrawCellText(g, item.Cells[c] ?? string.Empty, cr, fore, Font, _cols[c].Align, padLeft);
                    }

                    // Each row ends with a 1 px divider on its last pixel line.
                    using (var line = new Pen(t.Border))
                        g.DrawLine(line, row.Left, row.Bottom - 1, row.Right, row.Bottom - 1);
                }
            }
        }

        private void DrawCellText(Graphics g, string text, Rectangle bounds, Color fore, Font font,
            SkinDataAlign align, int padLeft = 0)
        {
            // EndEllipsis truncates text wider than the cell. NoPadding removes TextRenderer's own
            // margins, so the insets below are the only gaps.
            TextFormatFlags flags = TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
            switch (align)
            {
                case SkinDataAlign.Center: flags |= TextFormatFlags.HorizontalCenter; break;
                case SkinDataAlign.Right: flags |= TextFormatFlags.Right; break;
                default: flags |= TextFormatFlags.Default; break;
            }
            // Width always loses padLeft plus 8 px. That acts as a right margin for right-aligned
            // text and moves centred text 4 px left, while left alignment also moves x 8 px right.
            // For bounds x 1, width 109, padLeft 18 and left alignment, the result is x 27, width
            // 83.
            var b = new Rectangle(bounds.X + padLeft, bounds.Y, bounds.Width - padLeft - 8, bounds.Height);
            if (align == SkinDataAlign.Left) b.X += 8;
            TextRenderer.DrawText(g, text, font, b, fore, flags);
        }
    }
}
