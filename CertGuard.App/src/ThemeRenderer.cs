/*
 * Supplies one shared ToolStrip renderer whose colours are read from UITheme.Current on every
 * property access, so menus follow a theme switch on their next repaint without a new renderer.
 * Attach assigns it to a strip and ignores null.
 */
using System.Drawing;
using System.Windows.Forms;
using DeskUi;

namespace CertGuard.App
{
    public static class ThemeRenderer
    {
        /// <summary>
        /// Built once by the static initialiser and shared by every strip that Attach touches.
        /// </summary>
        private static readonly ToolStripProfessionalRenderer _instance =
            new ThemeToolStripRenderer(new ThemeColorTable());

        public static ToolStripProfessionalRenderer Instance { get { return _instance; } }

        public static void Attach(ToolStrip strip)
        {
            if (strip != null) strip.Renderer = _instance;
        }

        /// <summary>
        /// Overrides only border, drop-down and image-margin background, selection and separator
        /// colours; everything else comes from ProfessionalColorTable.
        /// </summary>
        private sealed class ThemeColorTable : ProfessionalColorTable
        {
            public override Color MenuBorder { get { return UITheme.Current.Border; } }
            public override Color ToolStripDropDownBackground { get { return UITheme.Current.Surface; } }
            public override Color ImageMarginGradientBegin { get { return UITheme.Current.Surface; } }
            public override Color ImageMarginGradientMiddle { get { return UITheme.Current.Surface; } }
            public override Color ImageMarginGradientEnd { get { return UITheme.Current.Surface; } }
            public override Color MenuItemSelected { get { return UITheme.Current.AccentSoft; } }
            public override Color MenuItemSelectedGradientBegin { get { return UITheme.Current.AccentSoft; } }
            public override Color MenuItemSelectedGradientEnd { get { return UITheme.Current.AccentSoft; } }
            public override Color MenuItemBorder { get { return UITheme.Current.AccentSoft; } }
            public override Color SeparatorDark { get { return UITheme.Current.Border; } }
            public override Color SeparatorLight { get { return UITheme.Current.Surface; } }
        }

        private sealed class ThemeToolStripRenderer : ToolStripProfessionalRenderer
        {
            public ThemeToolStripRenderer(ProfessionalColorTable table) : base(table) { }

            /// <summary>
            /// Sets the colour before the base call draws with e.TextColor, so every item's text
            /// uses TextPrimary.
            /// </summary>
            protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
            {
                if (e != null) e.TextColor = UITheme.Current.TextPrimary;
                base.OnRenderItemText(e);
            }
        }
    }
}
