/*
 * Draws small line icons with a 2 px pen of the given colour, at fixed pixel offsets from the
 * rectangle's top-left corner. DrawPlus and DrawClose also use the right and bottom edges, so only
 * those two stretch with the rectangle. Each pen is disposed after its strokes.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace DeskUi
{
    /// <summary>Tiny icon set drawn from primitives
    /// (plus / search / close / check / arrow-right).</summary>
    public static class SkinIcon
    {
        public static void DrawPlus(Graphics g, Rectangle r, Color c)
        {
            using (var p = new Pen(c, 2f))
            {
                g.DrawLine(p, r.Left + 4, r.Top + 7, r.Right - 3, r.Top + 7);
                g.DrawLine(p, r.Left + 6, r.Top + 5, r.Left + 6, r.Bottom - 4);
            }
        }

        public static void DrawSearch(Graphics g, Rectangle r, Color c)
        {
            using (var p = new Pen(c, 2f))
            {
                g.DrawEllipse(p, r.Left + 3, r.Top + 3, 8, 8);
                // The circle spans x+3 to x+11, and the handle runs diagonally from inside its
                // lower-right to (x+14, y+14).
                g.DrawLine(p, r.Left + 9, r.Top + 9, r.Left + 14, r.Top + 14);
            }
        }

        public static void DrawClose(Graphics g, Rectangle r, Color c)
        {
            using (var p = new Pen(c, 2f))
            {
                g.DrawLine(p, r.Left + 3, r.Top + 3, r.Right - 4, r.Bottom - 4);
                g.DrawLine(p, r.Right - 4, r.Top + 3, r.Left + 3, r.Bottom - 4);
            }
        }

        public static void DrawCheck(Graphics g, Rectangle r, Color c)
        {
            using (var p = new Pen(c, 2f))
            {
                g.DrawLine(p, r.Left + 2, r.Top + 8, r.Left + 6, r.Top + 12);
                // Both strokes share the point (x+6, y+12), which forms the bottom vertex of the
                // check.
                g.DrawLine(p, r.Left + 6, r.Top + 12, r.Left + 12, r.Top + 3);
            }
        }

        public static void DrawArrowRight(Graphics g, Rectangle r, Color c)
        {
            using (var p = new Pen(c, 2f))
            {
                g.DrawLine(p, r.Left + 2, r.Top + 7, r.Left + 11, r.Top + 7);
                g.DrawLine(p, r.Left + 7, r.Top + 3, r.Left + 11, r.Top + 7);
                // The two short strokes meet the shaft's tip at (x+11, y+7) to form the arrowhead.
                g.DrawLine(p, r.Left + 7, r.Top + 11, r.Left + 11, r.Top + 7);
            }
        }
    }
}
