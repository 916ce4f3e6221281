/*
 * Walks a control tree and sets the corner radius of each SkinButton and the row height of each
 * SkinListView and SkinListBox from UiDpi.S, using one factor. Other controls are left untouched,
 * but their children are still visited.
 */
using System.Windows.Forms;
using DeskUi;

namespace CertGuard.App
{
    // Unified control dimensions and rounded buttons, scaled per DPI.
    internal static class UiPolish
    {
        private const int CornerRadius = 8;
        private const int ListRowHeight = 38;

        /// <summary>
        /// The factor comes from root alone and is passed down, so nested controls never compute
        /// their own.
        /// </summary>
        public static void Apply(Control root)
        {
            if (root == null) return;
            float s = UiDpi.Factor(root);
            ApplyTo(root, s);
            foreach (Control c in root.Controls) Apply(c, s);
        }

        private static void Apply(Control c, float s)
        {
            if (c == null) return;
            ApplyTo(c, s);
            foreach (Control child in c.Controls) Apply(child, s);
        }

        private static void ApplyTo(Control c, float s)
        {
            SkinButton btn;
            SkinListView lv;
            SkinListBox box;
            if ((btn = c as SkinButton) != null)
            {
                int r = UiDpi.S(s, CornerRadius);
                // Writes only when the value differs, so repeated Apply calls leave matching
                // controls unchanged.
                if (btn.CornerRadius != r) btn.CornerRadius = r;
            }
            else if ((lv = c as SkinListView) != null)
            {
                int row = UiDpi.S(s, ListRowHeight);
                if (lv.ItemHeight != row) lv.ItemHeight = row;
            }
            else if ((box = c as SkinListBox) != null)
            {
                int row = UiDpi.S(s, ListRowHeight);
                if (box.ItemHeight != row) box.ItemHeight = row;
            }
        }
    }
}
