/*
 * Draws small outline icons by mapping a 16-unit square onto the largest square that fits the
 * target rectangle and then stroking hard-coded coordinates in that 16-unit space with one
 * round-capped pen. Draw prepares smoothing, the transform and the pen, then hands off to
 * DrawCore, which switches on the kind. DrawCircle, FillDot and DrawArrowHead are shared helpers
 * used by several kinds. The caller's Graphics state is saved first and restored in a finally
 * block, so the transform and smoothing settings never leak back to the caller, even if drawing
 * throws. A kind with no case in the switch draws nothing.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DeskUi
{
    /// <summary>Outline glyphs on a 16x16 logical grid, drawn with round caps and joins.</summary>
    public static class SkinGlyph
    {
        /// <summary>Draw a glyph centered in <paramref name="bounds"/>, scaled uniformly from the 16x16 grid.</summary>
        public static void Draw(Graphics g, SkinGlyphKind kind, Rectangle bounds, Color color)
        {
            // An empty or negative rectangle returns before any state is touched, which also keeps
            // the computed scale above zero.
            if (g == null || bounds.Width <= 0 || bounds.Height <= 0) return;
            GraphicsState previous = g.Save();
            try
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                // The glyph fills the shorter side and is centered on the longer one, for example
                // bounds 30x20 gives scale 20/16 = 1.25, a 20x20 glyph, and an x offset of (30 -
                // 20) / 2 = 5 with no y offset.
                float scale = Math.Min(bounds.Width, bounds.Height) / 16f;
                g.TranslateTransform(bounds.X + (bounds.Width - 16f * scale) / 2f,
                    bounds.Y + (bounds.Height - 16f * scale) / 2f);
                g.ScaleTransform(scale, scale);
                // The width is in grid units, so the stroke scales with the glyph: at scale 1.25
                // it is about 2.1 pixels wide.
                using (Pen pen = new Pen(color, 1.7f))
                {
                    pen.StartCap = LineCap.Round;
                    pen.EndCap = LineCap.Round;
                    pen.LineJoin = LineJoin.Round;
                    // The color is passed separately because FillDot needs a brush of the same
                    // color as the pen.
                    DrawCore(g, pen, kind, color);
                }
            }
            finally
            {
                g.Restore(previous);
            }
        }

        private static void DrawCore(Graphics g, Pen pen, SkinGlyphKind kind, Color color)
        {
            switch (kind)
            {
                case SkinGlyphKind.Plus:
                    g.DrawLine(pen, 8f, 3.2f, 8f, 12.8f);
                    g.DrawLine(pen, 3.2f, 8f, 12.8f, 8f);
                    break;
                case SkinGlyphKind.Close:
                    g.DrawLine(pen, 4.2f, 4.2f, 11.8f, 11.8f);
                    g.DrawLine(pen, 11.8f, 4.2f, 4.2f, 11.8f);
                    break;
                case SkinGlyphKind.Trash:
                    g.DrawLine(pen, 2.8f, 5.2f, 13.2f, 5.2f);
                    g.DrawLine(pen, 6.2f, 5.2f, 6.2f, 3.4f);
                    g.DrawLine(pen, 6.2f, 3.4f, 9.8f, 3.4f);
                    g.DrawLine(pen, 9.8f, 3.4f, 9.8f, 5.2f);
                    g.DrawLine(pen, 4.6f, 5.2f, 5.5f, 12.8f);
                    g.DrawLine(pen, 5.5f, 12.8f, 10.5f, 12.8f);
                    g.DrawLine(pen, 10.5f, 12.8f, 11.4f, 5.2f);
                    g.DrawLine(pen, 6.9f, 8f, 6.9f, 10.6f);
                    g.DrawLine(pen, 9.1f, 8f, 9.1f, 10.6f);
                    break;
                case SkinGlyphKind.Refresh:
                    // The arc lies on the circle centered at (8,8) with radius 5.1 and leaves an
                    // 80-degree gap. DrawArc measures angles clockwise on screen, so the sweep
                    // ends at 40 + 280 = 320. DrawArrowHead's counter-clockwise 40 degrees is that
                    // same point, which puts the head at the end of the sweep.
                    g.DrawArc(pen, 2.9f, 2.9f, 10.2f, 10.2f, 40f, 280f);
                    DrawArrowHead(g, pen, 40f, 5.1f);
                    break;
                case SkinGlyphKind.Folder:
                    using (GraphicsPath path = new GraphicsPath())
                    {
                        // The consecutive lines form one connected figure, so DrawPath renders the
                        // corners with the pen's round joins instead of overlapping caps.
                        path.AddLine(2.8f, 12.6f, 2.8f, 5.2f);
                        path.AddLine(2.8f, 5.2f, 6.6f, 5.2f);
                        path.AddLine(6.6f, 5.2f, 8.1f, 7.1f);
                        path.AddLine(8.1f, 7.1f, 13.2f, 7.1f);
                        path.AddLine(13.2f, 7.1f, 13.2f, 12.6f);
                        path.AddLine(13.2f, 12.6f, 2.8f, 12.6f);
                        g.DrawPath(pen, path);
                    }
                    break;
                case SkinGlyphKind.Inbox:
                    g.DrawRectangle(pen, 2.9f, 3.2f, 10.2f, 9.6f);
                    g.DrawLine(pen, 2.9f, 9.2f, 6.1f, 9.2f);
                    g.DrawLine(pen, 6.1f, 9.2f, 6.9f, 10.6f);
                    g.DrawLine(pen, 6.9f, 10.6f, 9.1f, 10.6f);
                    g.DrawLine(pen, 9.1f, 10.6f, 9.9f, 9.2f);
                    g.DrawLine(pen, 9.9f, 9.2f, 13.1f, 9.2f);
                    break;
                case SkinGlyphKind.Info:
                    DrawCircle(g, pen);
                    // The dot is filled rather than stroked, so it stays a solid disc; the stroke
                    // below forms the stem.
                    FillDot(g, 8f, 5.3f, 1.1f, color);
                    g.DrawLine(pen, 8f, 7.4f, 8f, 11.2f);
                    break;
                case SkinGlyphKind.Success:
                    DrawCircle(g, pen);
                    g.DrawLine(pen, 5f, 8.2f, 7.2f, 10.4f);
                    g.DrawLine(pen, 7.2f, 10.4f, 11f, 5.8f);
                    break;
                case SkinGlyphKind.Warning:
                    using (GraphicsPath path = new GraphicsPath())
                    {
                        // The third segment returns to the starting apex, closing the triangle.
                        path.AddLine(8f, 2.9f, 13.6f, 12.8f);
                        path.AddLine(13.6f, 12.8f, 2.4f, 12.8f);
                        path.AddLine(2.4f, 12.8f, 8f, 2.9f);
                        g.DrawPath(pen, path);
                    }
                    g.DrawLine(pen, 8f, 6.6f, 8f, 9.5f);
                    FillDot(g, 8f, 11.2f, 0.95f, color);
                    break;
                case SkinGlyphKind.Danger:
                    DrawCircle(g, pen);
                    g.DrawLine(pen, 5.7f, 5.7f, 10.3f, 10.3f);
                    g.DrawLine(pen, 10.3f, 5.7f, 5.7f, 10.3f);
                    break;
                case SkinGlyphKind.Check:
                    g.DrawLine(pen, 3f, 8.4f, 6.4f, 11.8f);
                    g.DrawLine(pen, 6.4f, 11.8f, 13f, 4.6f);
                    break;
                case SkinGlyphKind.ChevronRight:
                    g.DrawLine(pen, 6f, 3.4f, 10.6f, 8f);
                    g.DrawLine(pen, 10.6f, 8f, 6f, 12.6f);
                    break;
                case SkinGlyphKind.Search:
                    g.DrawEllipse(pen, 3.1f, 3.1f, 8.2f, 8.2f);
                    g.DrawLine(pen, 10f, 10f, 13.3f, 13.3f);
                    break;
                case SkinGlyphKind.Bell:
                    // Sweeping from 180 to 360 degrees draws the top half of a circle centered at
                    // (8, 6.8). The side lines then continue straight down from the arc's ends at
                    // y = 6.8.
                    g.DrawArc(pen, 4.2f, 3f, 7.6f, 7.6f, 180f, 180f);
                    g.DrawLine(pen, 4.2f, 6.8f, 4.2f, 10.4f);
                    g.DrawLine(pen, 11.8f, 6.8f, 11.8f, 10.4f);
                    g.DrawLine(pen, 2.8f, 11.4f, 13.2f, 11.4f);
                    g.DrawLine(pen, 6.8f, 13.4f, 9.2f, 13.4f);
                    break;
                case SkinGlyphKind.Branch:
                    g.DrawEllipse(pen, 3.2f, 2.4f, 2.8f, 2.8f);
                    g.DrawEllipse(pen, 3.2f, 10.8f, 2.8f, 2.8f);
                    g.DrawEllipse(pen, 10f, 4.6f, 2.8f, 2.8f);
                    g.DrawLine(pen, 4.6f, 5.2f, 4.6f, 10.8f);
                    // The curve starts at the bottom of the right-hand node (y = 7.4) and ends at
                    // the top of the lower-left node (y = 10.8), joining the side branch to the
                    // trunk.
                    g.DrawBezier(pen, 11.4f, 7.4f, 11.4f, 10f, 4.6f, 8f, 4.6f, 10.8f);
                    break;
                case SkinGlyphKind.Certificate:
                    g.DrawRectangle(pen, 2.6f, 2.8f, 10.8f, 8f);
                    g.DrawLine(pen, 4.8f, 5.4f, 11.2f, 5.4f);
                    g.DrawLine(pen, 4.8f, 7.8f, 8.4f, 7.8f);
                    // The small circle and the two slanted tails below it form a seal overlapping
                    // the rectangle's lower edge.
                    g.DrawEllipse(pen, 9.4f, 8.6f, 3f, 3f);
                    g.DrawLine(pen, 10f, 11.4f, 9.6f, 13.6f);
                    g.DrawLine(pen, 12f, 11.4f, 12.4f, 13.6f);
                    break;
            }
        }

        private static void DrawCircle(Graphics g, Pen pen)
        {
            // This ring shares its center and radius with the refresh arc, so circled glyphs and
            // the refresh glyph match in size.
            g.DrawEllipse(pen, 2.9f, 2.9f, 10.2f, 10.2f);
        }

        private static void FillDot(Graphics g, float x, float y, float r, Color color)
        {
            using (SolidBrush brush = new SolidBrush(color))
                g.FillEllipse(brush, x - r, y - r, r * 2f, r * 2f);
        }

        // Open arrow head for the refresh arc; angle is in degrees
        // (0 = east, counter-clockwise), tip placed on the arc circle.
        private static void DrawArrowHead(Graphics g, Pen pen, float angleDeg, float radius)
        {
            // At 40 degrees, cos is about 0.766 and sin about 0.643, so with radius 5.1 the tip
            // lands near (11.9, 4.7). y is subtracted because screen y grows downward.
            double rad = angleDeg * Math.PI / 180.0;
            float px = 8f + (float)(radius * Math.Cos(rad));
            float py = 8f - (float)(radius * Math.Sin(rad));
            // (tx, ty) is the direction of increasing counter-clockwise angle along the circle,
            // and (nx, ny) points radially outward from the center.
            float tx = -(float)Math.Sin(rad), ty = -(float)Math.Cos(rad);
            float nx = (float)Math.Cos(rad), ny = -(float)Math.Sin(rad);
            // Each stroke runs from the tip 2.5 units against the tangent and 2 units to one side
            // along the radial, so the two strokes are mirror images across the arc.
            g.DrawLine(pen, px, py, px - tx * 2.5f + nx * 2f, py - ty * 2.5f + ny * 2f);
            g.DrawLine(pen, px, py, px - tx * 2.5f - nx * 2f, py - ty * 2.5f - ny * 2f);
        }
    }
}
