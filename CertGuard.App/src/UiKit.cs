/*
 * Static helpers that create skinned cards, labels and buttons at absolute pixel bounds and add
 * them to a parent. Each returns the control so callers can wire events or keep a reference.
 */
using System.Drawing;
using System.Windows.Forms;
using DeskUi;

namespace CertGuard.App
{
    internal static class UiKit
    {
        public static SkinCard Card(Form owner, int x, int y, int w, int h)
        {
            SkinCard c = new SkinCard();
            c.Padding = new Padding(0);
            c.Bounds = new Rectangle(x, y, w, h);
            owner.Controls.Add(c);
            return c;
        }

        public static SkinLabel Label(Control parent, string text, SkinLabelStyle style, int x, int y, int w, int h)
        {
            SkinLabel l = new SkinLabel();
            l.AutoSize = false;
            l.Style = style;
            // The style is also copied into Tag, and null text becomes an empty string.
            l.Tag = style;
            l.Text = text == null ? string.Empty : text;
            l.TextAlign = ContentAlignment.MiddleLeft;
            l.Dock = DockStyle.None;
            l.Bounds = new Rectangle(x, y, w, h);
            parent.Controls.Add(l);
            return l;
        }

        public static SkinButton Button(Control parent, string text, SkinButton.SkinButtonStyle style, int x, int y, int w, int h)
        {
            SkinButton b = new SkinButton();
            b.Text = text;
            b.SkinStyle = style;
            b.CornerRadius = 8;
            b.Font = UITheme.ButtonFont;
            b.Cursor = Cursors.Hand;
            b.Bounds = new Rectangle(x, y, w, h);
            // Only primary buttons get the "primary" tag; other styles leave Tag unset.
            if (style == SkinButton.SkinButtonStyle.Primary) b.Tag = "primary";
            parent.Controls.Add(b);
            return b;
        }

        public static void Place(Control c, int x, int y, int w, int h)
        {
            // Place only sets bounds and never adds the control to a parent; a null control is
            // ignored.
            if (c == null) return;
            c.Bounds = new Rectangle(x, y, w, h);
        }
    }
}
