/*
 * Builds a fixed set of named colour skins, seven in all (five light, two dark), when the class is
 * first touched, and restyles WinForms windows and control trees to match whichever skin is
 * current. Each palette takes about half its colours as arguments; the rest (hover, press, soft,
 * shadow and gradient shades) are derived from those with Shade and Mix. The current skin is
 * looked up again on every access through a host-supplied name callback, so a skin switch is just
 * a callback change followed by another Apply call. Apply walks a control tree and matches each
 * control by type, restyling its colours, fonts and flat styles. Owner-draw handlers and the form
 * Paint handler read the palette at draw time, so repaints follow a switch.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DeskUi
{
    /// <summary>
    /// 统一皮肤主题（多套浅色/深色皮肤）。
    /// 全应用所有窗口通过它拿到一致的调色板，避免各窗口硬编码配色漂移。
    /// 约定：主按钮强调色底，次按钮浅底灰边。
    /// </summary>
    public static class UITheme
    {
        /// <summary>
        /// Holds one skin's full colour set as mutable public fields. Only the constructor fills
        /// them: fifteen come in as arguments and the rest are derived from the dark flag and those
        /// inputs.
        /// </summary>
        public sealed class Palette
        {
            public Color AppBg;             // 窗口/面板底
            public Color Surface;          // 卡片/TextBox/ListBox 底
            public Color SurfaceAlt;       // ListView 交替行、卡片浮起底
            public Color SurfaceHover;     // 按钮/列表行 hover 底
            public Color RowHover;        // 列表行 hover 底
            public Color Border;          // 常规分割线/控件边框
            public Color BorderStrong;    // 强调分割线/底部导航顶线
            public Color TextPrimary;     // 主文本
            public Color TextSecondary;   // 次级文本
            public Color TextDisabled;    // 禁用文本（不依赖 Control.Enabled）
            public Color Accent;          // 主强调色
            public Color AccentHover;     // 主强调 hover
            public Color AccentPress;     // 主强调按下
            public Color AccentSoft;      // 选中态淡底
            public Color AccentText;      // 主强调按钮自带的文字色
            public Color Danger;          // 危险强调色（红）
            public Color DangerHover;     // 危险 hover
            public Color DangerPress;     // 危险按下
            public Color DangerText;      // 危险文本
            public Color Success;         // 成功（绿）
            public Color Warning;         // 警告（橙）
            public Color HighlightBg;     // 搜索高亮底
            public Color HighlightText;   // 搜索高亮文字
            public Color TabActive;      // TabControl 选中页底
            public Color TabInactive;    // TabControl 未选中页底
            public Color ScrollTrack;     // 滚动条轨道
            public Color ScrollThumb;     // 滚动条滑块
            public Color CaptionColor;   // DWM 标题栏色
            public Color GradientTop;    // 窗体背景渐变顶色
            public Color GradientBottom; // 窗体背景渐变底色
            public Color Shadow;         // 阴影色
            public Color CardShadow;    // 卡片投影色

            /// <summary>
            /// Callers normally reach this through Add, which has already derived borderStrong and
            /// the three accent variants. The dark flag picks between two hard-coded sets of status
            /// colours and two ways of deriving hover and gradient shades.
            /// </summary>
            public Palette(Color appBg, Color surface, Color surfaceAlt, Color border, Color borderStrong,
                Color textPrimary, Color textSecondary, Color textDisabled, Color accent, Color accentHover,
                Color accentPress, Color accentSoft, Color accentText, Color tabActive, Color tabInactive, bool dark)
            {
                AppBg = appBg; Surface = surface; SurfaceAlt = surfaceAlt;
                Border = border; BorderStrong = borderStrong;
                TextPrimary = textPrimary; TextSecondary = textSecondary; TextDisabled = textDisabled;
                Accent = accent; AccentHover = accentHover; AccentPress = accentPress;
                AccentSoft = accentSoft; AccentText = accentText;
                TabActive = tabActive; TabInactive = tabInactive;
                // Light skins keep the accent as the caption colour, while the dark branch below
                // overwrites it with a brightened accent.
                CaptionColor = accent;

                // 危险 / 状态色：基于主题类型取合适的饱和红绿橙（在深色与浅色底下均清晰可辨）
                if (dark)
                {
                    Danger = Color.FromArgb(0xEF, 0x44, 0x44);
                    DangerHover = Color.FromArgb(0xF8, 0x71, 0x71);
                    DangerPress = Color.FromArgb(0xDC, 0x26, 0x26);
                    DangerText = Color.FromArgb(0xFC, 0xA5, 0xA5);
                    Success = Color.FromArgb(0x22, 0xC5, 0x5E);
                    Warning = Color.FromArgb(0xFB, 0xBF, 0x24);
                    HighlightBg = Color.FromArgb(0x4E, 0x3C, 0x10);
                    HighlightText = Color.FromArgb(0xFF, 0xD9, 0x8A);
                    // On dark skins, hover is produced by brightening the surface by ten percent:
                    // a surface of (32,37,47) becomes (35,41,52) after rounding.
                    SurfaceHover = UITheme.Shade(surface, 1.10);
                    RowHover = UITheme.Shade(surface, 1.08);
                    ScrollTrack = appBg;
                    ScrollThumb = Color.FromArgb(0x4A, 0x52, 0x60);
                    // Dark gradients go slightly lighter at the top and darker at the bottom. The
                    // form Paint handler in ApplyWindowChrome fills the client area with this
                    // pair.
                    GradientTop = UITheme.Shade(appBg, 1.08);
                    GradientBottom = UITheme.Shade(appBg, 0.94);
                    // Both shadows are pure black with partial alpha, so they darken whatever lies
                    // beneath rather than replacing it.
                    Shadow = Color.FromArgb(90, 0, 0, 0);
                    CardShadow = Color.FromArgb(60, 0, 0, 0);
                    CaptionColor = UITheme.Shade(accent, 1.10);
                }
                else
                {
                    Danger = Color.FromArgb(0xDC, 0x26, 0x26);
                    DangerHover = Color.FromArgb(0xB9, 0x1C, 0x1C);
                    DangerPress = Color.FromArgb(0x99, 0x1B, 0x1B);
                    DangerText = Color.FromArgb(0xBE, 0x1E, 0x1E);
                    Success = Color.FromArgb(0x16, 0xA3, 0x4A);
                    Warning = Color.FromArgb(0xF5, 0x9E, 0x0B);
                    HighlightBg = Color.FromArgb(0xFF, 0xE8, 0x96);
                    HighlightText = Color.FromArgb(0x5C, 0x3D, 0x00);
                    // On light skins, hover is the surface with five percent of the accent blended
                    // in, instead of a brightness change, because a white surface cannot be made
                    // any lighter.
                    SurfaceHover = UITheme.Mix(surface, accent, 0.05);
                    // Blends just over half-way from the surface toward the app background, so the
                    // row hover sits between the two.
                    RowHover = UITheme.Mix(surface, appBg, 0.55);
                    ScrollTrack = appBg;
                    ScrollThumb = Color.FromArgb(0xCB, 0xD0, 0xDA);
                    // The light gradient is very subtle: two percent brighter at the top and 1.5
                    // percent darker at the bottom, each channel clamped at 255.
                    GradientTop = UITheme.Shade(appBg, 1.02);
                    GradientBottom = UITheme.Shade(appBg, 0.985);
                    Shadow = Color.FromArgb(0x3C, 0x1A, 0x22, 0x36);
                    CardShadow = Color.FromArgb(0x1C, 0x18, 0x20, 0x3C);
                }
            }
        }

        /// <summary>
        /// Pairs a palette with the dark flag. Palette itself does not keep that flag, so IsDark is
        /// read from here.
        /// </summary>
        public sealed class SkinPreset
        {
            public Palette Palette;
            public bool IsDark;
            public SkinPreset(Palette p, bool dark) { Palette = p; IsDark = dark; }
        }

        // ===== 间距 / 尺寸 令牌 =====
        public const int PAD = 16;
        /// <summary>
        /// Shared layout sizes in pixels. RADIUS_CARD is also reused as the horizontal tab padding
        /// in StyleTabControl.
        /// </summary>
        public const int PAD_SMALL = 12;
        public const int GAP = 8;
        public const int ROW_H = 30;
        public const int ROW_SMALL = 26;
        public const int CTRL_H = 30;
        public const int RADIUS = 6;
        public const int RADIUS_CARD = 10;
        public const int NAV_H = 44;

        /// <summary>
        /// Attribute ids for DwmSetWindowAttribute, used only in ApplyWindowChrome.
        /// </summary>
        private const int DWMWA_CAPTION_COLOR = 35;                        // 标题栏自定义色（Win11）
        private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;              // 窗口圆角
        private const int DWMWCP_ROUND = 2;

        /// <summary>
        /// Filled once by BuildSkins and keyed by the display name. Adding a name a second time
        /// would replace its preset but give SkinOrder a second entry.
        /// </summary>
        private static readonly Dictionary<string, SkinPreset> Skins = new Dictionary<string, SkinPreset>();
        private static readonly List<string> SkinOrder = new List<string>();
        /// <summary>
        /// Set by the host so the theme can ask which skin the user picked. While it is null, the
        /// default skin is used.
        /// </summary>
        public static Func<string> SkinNameProvider;

        // 字体
        public static readonly Font FormTitleFont = new Font("Microsoft YaHei UI", 13.5f, FontStyle.Bold);
        /// <summary>
        /// Each font is a single static instance that is assigned directly to many controls, so
        /// every styled control shares the same Font object.
        /// </summary>
        public static readonly Font SectionFont = new Font("Microsoft YaHei UI", 10.5f, FontStyle.Bold);
        public static readonly Font DefaultFont = new Font("Microsoft YaHei UI", 9.5f);
        public static readonly Font ButtonFont = new Font("Microsoft YaHei UI", 9.5f);
        public static readonly Font InputFont = new Font("Microsoft YaHei UI", 9.5f);
        public static readonly Font TabFont = new Font("Microsoft YaHei UI", 9.5f);
        public static readonly Font ListFont = new Font("Microsoft YaHei UI", 9.5f);
        public static readonly Font HeadingFont = new Font("Microsoft YaHei UI", 12f, FontStyle.Bold);
        public static readonly Font SmallFont = new Font("Microsoft YaHei UI", 8.5f);

        /// <summary>
        /// The static constructor runs before any member of UITheme is used, so Skins is populated
        /// before Current, IsDark or CurrentSkinName are first read.
        /// </summary>
        static UITheme()
        {
            BuildSkins();
        }

        /// <summary>Shade: 以指定因子变亮(>1)或变暗(<1) RGB 峰值；Alpha 保持不变。</summary>
        public static Color Shade(Color c, double f)
        {
            // Scales each channel and clamps it, keeping the alpha. For example, (200,100,50) with
            // f = 1.35 gives 270, 135 and 67.5, which become 255, 135 and 68.
            return Color.FromArgb(c.A, ClampDouble(c.R * f), ClampDouble(c.G * f), ClampDouble(c.B * f));
        }
        /// <summary>Mix: 以 t 线性插值两个 RGB 颜色（不含 Alpha 通道）。</summary>
        public static Color Mix(Color a, Color b, double t)
        {
            // The result is always fully opaque, whatever the alpha of either input. With t = 0 it
            // returns a's RGB and with t = 1 it returns b's.
            return Color.FromArgb(255, ClampDouble(a.R + (b.R - a.R) * t), ClampDouble(a.G + (b.G - a.G) * t),
                ClampDouble(a.B + (b.B - a.B) * t));
        }
        /// <summary>
        /// Math.Round uses round-half-to-even by default, so 67.5 becomes 68 and 66.5 becomes 66.
        /// Results are then pinned to 0..255, so factors above 1 cannot overflow a channel.
        /// </summary>
        private static int ClampDouble(double v)
        {
            int x = (int)Math.Round(v); if (x < 0) x = 0; if (x > 255) x = 255; return x;
        }

        /// <summary>
        /// Derives the remaining accent and border shades and then registers the preset. The
        /// direction flips with the theme: dark skins brighten the border and the hover and press
        /// accents, while light skins darken them. The press factor is the larger step in both
        /// cases.
        /// </summary>
        private static void Add(string name, Color appBg, Color surface, Color surfaceAlt, Color border,
            Color textPrimary, Color textSecondary, Color textDisabled, Color accent, Color accentText,
            Color tabActive, Color tabInactive, bool dark)
        {
            Color strong = dark ? Shade(border, 1.35) : Shade(border, 0.82);
            Color accentHover = dark ? Shade(accent, 1.16) : Shade(accent, 0.86);
            Color accentPress = dark ? Shade(accent, 1.32) : Shade(accent, 0.74);
            // The soft accent is mostly background. For the first light skin, accent (37,99,235)
            // mixed 88% toward a white surface gives (229,236,253).
            Color accentSoft = dark ? Mix(accent, appBg, 0.74) : Mix(accent, surface, 0.88);
            Palette p = new Palette(appBg, surface, surfaceAlt, border, strong,
                textPrimary, textSecondary, textDisabled, accent, accentHover, accentPress, accentSoft,
                accentText, tabActive, tabInactive, dark);
            Skins[name] = new SkinPreset(p, dark);
            // Registration order is the order SkinNames reports to callers.
            SkinOrder.Add(name);
        }

        /// <summary>
        /// Registers the skins in display order. The first one added must match the fallback name
        /// used in CurrentSkinName, because Current indexes Skins with that name whenever the
        /// provider gives nothing usable.
        /// </summary>
        private static void BuildSkins()
        {
            // 蓝鲸蓝（默认）
            Add("蓝鲸蓝",
                Color.FromArgb(245, 247, 251), Color.FromArgb(255, 255, 255), Color.FromArgb(242, 244, 249),
                Color.FromArgb(228, 232, 240),
                Color.FromArgb(29, 36, 51), Color.FromArgb(100, 116, 139), Color.FromArgb(166, 176, 192),
                Color.FromArgb(37, 99, 235), Color.FromArgb(255, 255, 255),
                Color.FromArgb(255, 255, 255), Color.FromArgb(237, 241, 248), false);
            // 薄荷绿
            Add("薄荷绿",
                Color.FromArgb(243, 249, 246), Color.FromArgb(255, 255, 255), Color.FromArgb(240, 247, 243),
                Color.FromArgb(224, 236, 230),
                Color.FromArgb(27, 51, 42), Color.FromArgb(92, 122, 108), Color.FromArgb(159, 184, 172),
                Color.FromArgb(16, 185, 129), Color.FromArgb(255, 255, 255),
                Color.FromArgb(255, 255, 255), Color.FromArgb(235, 246, 241), false);
            // 樱花粉
            Add("樱花粉",
                Color.FromArgb(251, 245, 248), Color.FromArgb(255, 255, 255), Color.FromArgb(250, 243, 246),
                Color.FromArgb(240, 224, 231),
                Color.FromArgb(59, 36, 48), Color.FromArgb(126, 92, 108), Color.FromArgb(178, 154, 166),
                Color.FromArgb(236, 72, 153), Color.FromArgb(255, 255, 255),
                Color.FromArgb(255, 255, 255), Color.FromArgb(247, 235, 240), false);
            // 紫罗兰
            Add("紫罗兰",
                Color.FromArgb(247, 245, 252), Color.FromArgb(255, 255, 255), Color.FromArgb(246, 244, 250),
                Color.FromArgb(231, 226, 242),
                Color.FromArgb(43, 36, 64), Color.FromArgb(110, 98, 140), Color.FromArgb(169, 159, 194),
                Color.FromArgb(139, 92, 246), Color.FromArgb(255, 255, 255),
                Color.FromArgb(255, 255, 255), Color.FromArgb(241, 237, 249), false);
            // 暖阳橙
            Add("暖阳橙",
                Color.FromArgb(253, 248, 243), Color.FromArgb(255, 255, 255), Color.FromArgb(252, 246, 239),
                Color.FromArgb(243, 230, 215),
                Color.FromArgb(64, 41, 26), Color.FromArgb(138, 106, 78), Color.FromArgb(191, 163, 138),
                Color.FromArgb(249, 115, 22), Color.FromArgb(255, 255, 255),
                Color.FromArgb(255, 255, 255), Color.FromArgb(249, 240, 230), false);
            // 暗夜黑（深色）
            Add("暗夜黑",
                Color.FromArgb(23, 26, 33), Color.FromArgb(32, 37, 47), Color.FromArgb(44, 50, 62),
                Color.FromArgb(62, 70, 84),
                Color.FromArgb(234, 238, 245), Color.FromArgb(170, 180, 196), Color.FromArgb(122, 132, 148),
                Color.FromArgb(59, 130, 246), Color.FromArgb(240, 246, 255),
                Color.FromArgb(32, 37, 47), Color.FromArgb(23, 26, 33), true);
            // 深空紫（深色）
            Add("深空紫",
                Color.FromArgb(25, 22, 38), Color.FromArgb(36, 32, 55), Color.FromArgb(49, 43, 73),
                Color.FromArgb(68, 60, 100),
                Color.FromArgb(236, 233, 248), Color.FromArgb(182, 175, 210), Color.FromArgb(128, 120, 156),
                Color.FromArgb(167, 139, 250), Color.FromArgb(245, 242, 255),
                Color.FromArgb(36, 32, 55), Color.FromArgb(25, 22, 38), true);
        }

        public static List<string> SkinNames
        {
            // Returns the internal list itself rather than a copy.
            get { return SkinOrder; }
        }

        public static string CurrentSkinName
        {
            get
            {
                // The default is used when no provider is set, when the provider returns null or
                // empty, when it throws, and when it names an unregistered skin. That keeps the
                // Skins lookups in Current and IsDark from failing.
                string n = "蓝鲸蓝";
                try
                {
                    if (SkinNameProvider != null)
                    {
                        // The provider is called on every read of this property, and Current,
                        // IsDark and the draw handlers read it repeatedly, so a skin change takes
                        // effect on the next access with no cache to clear.
                        string got = SkinNameProvider();
                        if (!string.IsNullOrEmpty(got)) n = got;
                    }
                }
                catch { }
                if (!Skins.ContainsKey(n)) n = "蓝鲸蓝";
                return n;
            }
        }

        /// <summary>当前皮肤调色板（实时读取）。</summary>
        public static Palette Current
        {
            // Cannot miss, because CurrentSkinName only returns registered names.
            get { return Skins[CurrentSkinName].Palette; }
        }

        /// <summary>当前皮肤是否是深色皮肤。</summary>
        public static bool IsDark
        {
            get { return Skins[CurrentSkinName].IsDark; }
        }

        /// <summary>按圆角半径构建路径。</summary>
        public static GraphicsPath RoundedRect(Rectangle bounds, int radius)
        {
            // The caller owns the returned path and must dispose it.
            GraphicsPath path = new GraphicsPath();
            // When the rectangle is too small for two corner diameters, a plain rectangle is
            // returned instead. For example, radius 6 needs at least 12 by 12, so a 10-pixel-wide
            // rectangle gets square corners.
            if (radius <= 0 || bounds.Width < radius * 2 || bounds.Height < radius * 2)
            {
                path.AddRectangle(bounds);
                return path;
            }
            int d = radius * 2;
            // The arcs are added clockwise from the top-left corner (180, 270, 0 and 90 degrees),
            // each sweeping 90 degrees. GraphicsPath joins consecutive arcs with straight edges,
            // and CloseFigure adds the left edge.
            path.AddArc(bounds.X, bounds.Y, d, d, 180f, 90f);
            path.AddArc(bounds.Right - d, bounds.Y, d, d, 270f, 90f);
            path.AddArc(bounds.Right - d, bounds.Bottom - d, d, d, 0f, 90f);
            path.AddArc(bounds.X, bounds.Bottom - d, d, d, 90f, 90f);
            path.CloseFigure();
            return path;
        }

        /// <summary>启用 Win11 风格圆角窗口并着色标题栏。可反复调用（换肤时会覆盖）。</summary>
        private static readonly HashSet<Form> ChromedForms = new HashSet<Form>();
        /// <summary>
        /// Safe to call again on every skin switch: the Paint handler is attached only the first
        /// time a form is seen, and the caption colour and corner preference are re-sent on each
        /// call. The set keeps each form passed in until that form is disposed.
        /// </summary>
        public static void ApplyWindowChrome(Form form)
        {
            // Holds only forms that have been given chrome, so the Paint handler is attached once
            // per form.
            if (form == null) return;
            Palette p = Current;
            if (!ChromedForms.Contains(form))
            {
                ChromedForms.Add(form);
                // Removing the form on dispose stops the static set from holding closed windows.
                form.Disposed += delegate { ChromedForms.Remove(form); };
                form.Paint += delegate(object s, PaintEventArgs e)
                {
                    Form f = s as Form; if (f == null) return;
                    // Skipped at zero size, for example while minimised, because a gradient brush
                    // cannot be built from an empty rectangle.
                    if (f.ClientSize.Width <= 0 || f.ClientSize.Height <= 0) return;
                    // The palette is read at paint time rather than captured, so after a skin
                    // switch the next repaint uses the new gradient.
                    Palette pp = Current;
                    using (LinearGradientBrush brush = new LinearGradientBrush(new Rectangle(0, 0, f.ClientSize.Width, f.ClientSize.Height),
                        pp.GradientTop, pp.GradientBottom, LinearGradientMode.Vertical))
                    {
                        e.Graphics.FillRectangle(brush, 0, 0, f.ClientSize.Width, f.ClientSize.Height);
                    }
                };
            }
            try
            {
                // Reading Handle forces the native window to be created if it does not exist yet,
                // which DWM needs.
                IntPtr h = form.Handle;
                // DWM expects a COLORREF, which ColorTranslator.ToWin32 produces. The 4 passed as
                // the size is the byte size of the int.
                int color = ColorTranslator.ToWin32(p.CaptionColor);
                DwmSetWindowAttribute(h, DWMWA_CAPTION_COLOR, ref color, 4);
                int corner = DWMWCP_ROUND;
                DwmSetWindowAttribute(h, DWMWA_WINDOW_CORNER_PREFERENCE, ref corner, 4);
            }
            catch { }
        }

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int pv, int cb);

        /// <summary>
        /// Sets the form's own colours and font, adds chrome, and then styles each direct child
        /// through the Control overload, which recurses further down the tree.
        /// </summary>
        public static void Apply(Form form)
        {
            if (form == null) return;
            Palette p = Current;
            form.BackColor = p.AppBg;
            form.ForeColor = p.TextPrimary;
            form.Font = DefaultFont;
            ApplyWindowChrome(form);
            foreach (Control c in form.Controls) Apply(c);
        }

        /// <summary>
        /// Buttons whose Name is in this set, or whose Tag is the string "primary", get the accent
        /// style. Names must match exactly, with the same case.
        /// </summary>
        private static readonly HashSet<string> PrimaryNames = new HashSet<string>
        {
            "btnSearch", "btnNewNote", "btnOpenTodo", "btnScreenshot",
            "btnCreateBox",
            "btnApplyRoot", "btnOpenSettings", "btnSave",
            "btnCapture", "btnCaptureShot", "btnCaptureClip"
        };

        /// <summary>把整个控件树对齐到当前皮肤；Skin* 控件自行重绘，子控件继续递归处理。</summary>
        public static void Apply(Control c)
        {
            // The type checks are ordered and only the first match is styled, but every control's
            // children are still visited at the end.
            if (c == null) return;
            Palette p = Current;
            if (c is SkinButton)
            {
                SkinButton sb = (SkinButton)c;
                // A SkinButton can only be promoted to Primary here. One that is not listed keeps
                // whatever style it already has.
                if (PrimaryNames.Contains(sb.Name) || sb.Tag as string == "primary")
                    sb.SkinStyle = SkinButton.SkinButtonStyle.Primary;
            }
            else if (c is SkinTextBox || c is SkinListView || c is SkinListBox || c is SkinCheckBox
                || c is SkinCheckedListBox || c is SkinCard || c is SkinLabel || c is SkinComboBox || c is SkinScrollBar
                || c is SkinPanel || c is SkinProgressBar || c is SkinToggleSwitch || c is SkinTrackBar
                || c is SkinBadge || c is SkinDivider || c is SkinDataList || c is SkinMemo
                || c is SkinIconButton || c is SkinEmptyState)
            {
                // 这些是内建皮肤控件 —— 收到皮肤切换通知后按需重绘。
                if (c is SkinTextBox) ((SkinTextBox)c).RestoreTheme();
                else if (c is SkinMemo) ((SkinMemo)c).RestoreTheme();
                else c.Invalidate();
            }
            else if (c is SkinPageControl)
            {
                ((SkinPageControl)c).RestoreTheme();
            }
            else if (c is TabControl)
            {
                StyleTabControl((TabControl)c, p);
            }
            else if (c is Button)
            {
                // Tag 为 Color 的按钮保留自身颜色
                if (c.Tag is Color) { /* 保留 Tag 自定义色 */ }
                else
                    StyleButtonSquared((Button)c, p);
            }
            else if (c is TextBoxBase)
            {
                // 包在 SkinTextBox / SkinMemo 里的原生输入框由父包装器着色
                if (c.Parent is SkinTextBox || c.Parent is SkinMemo) { /* 父包装器自行处理 */ }
                else StyleTextBox((TextBoxBase)c, p);
            }
            else if (c is ListBox)
            {
                StyleListBox((ListBox)c, p);
            }
            else if (c is ListView)
            {
                StyleListView((ListView)c, p);
            }
            else if (c is ComboBox)
            {
                StyleComboBox((ComboBox)c, p);
            }
            else if (c is CheckBox)
            {
                StyleCheckBox((CheckBox)c, p);
            }
            else if (c is Label)
            {
                StyleLabel((Label)c, p);
            }
            else if (c is TabPage)
            {
                // TabPage derives from Panel, so this branch must come before the Panel check.
                // Otherwise pages would get AppBg instead of Surface.
                c.BackColor = p.Surface;
                c.ForeColor = p.TextPrimary;
            }
            else if (c is Panel || c is GroupBox)
            {
                c.BackColor = p.AppBg;
                c.ForeColor = p.TextPrimary;
            }
            // Recursion goes down every branch, so the children of Skin* controls and tab pages
            // are styled too.
            foreach (Control child in c.Controls) Apply(child);
        }

        /// <summary>
        /// Uses the same primary test as Apply(Control). A secondary button shows the border colour
        /// while pressed, giving a darker press state without a separate palette colour.
        /// </summary>
        public static void StyleButtonSquared(Button b, Palette p)
        {
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 1;
            b.Font = ButtonFont;
            bool primary = PrimaryNames.Contains(b.Name) || b.Tag as string == "primary";
            // 主按钮用 Accent 作背景，配 AccentText；次按钮 TextPrimary。
            if (primary)
            {
                b.BackColor = p.Accent;
                b.ForeColor = p.AccentText;
                b.FlatAppearance.BorderColor = p.Accent;
                b.FlatAppearance.MouseOverBackColor = p.AccentHover;
                b.FlatAppearance.MouseDownBackColor = p.AccentPress;
            }
            else
            {
                b.BackColor = p.SurfaceAlt;
                b.ForeColor = p.TextPrimary;
                b.FlatAppearance.BorderColor = p.Border;
                b.FlatAppearance.MouseOverBackColor = p.SurfaceHover;
                b.FlatAppearance.MouseDownBackColor = p.Border;
            }
        }

        /// <summary>
        /// Also used for RichTextBox and other TextBoxBase controls, because the parameter takes
        /// the base type.
        /// </summary>
        public static void StyleTextBox(TextBoxBase tb, Palette p)
        {
            tb.BorderStyle = BorderStyle.FixedSingle;
            tb.BackColor = p.Surface;
            tb.ForeColor = p.TextPrimary;
            tb.Font = DefaultFont;
        }

        public static void StyleListBox(ListBox lb, Palette p)
        {
            lb.BorderStyle = BorderStyle.FixedSingle;
            lb.BackColor = p.Surface;
            lb.ForeColor = p.TextPrimary;
            lb.Font = DefaultFont;
        }

        public static void StyleListView(ListView lv, Palette p)
        {
            lv.BorderStyle = BorderStyle.FixedSingle;
            lv.BackColor = p.Surface;
            lv.ForeColor = p.TextPrimary;
            lv.GridLines = false;
            lv.Font = DefaultFont;
        }

        public static void StyleComboBox(ComboBox cb, Palette p)
        {
            cb.FlatStyle = FlatStyle.Flat;
            cb.BackColor = p.Surface;
            cb.ForeColor = p.TextPrimary;
            cb.Font = DefaultFont;
            // DrawItem fires only in an owner-draw mode, and the list items are painted only by
            // ComboDrawItem.
            cb.DrawMode = DrawMode.OwnerDrawFixed;
            // Removing the handler before adding it keeps exactly one subscription no matter how
            // many times the combo box is restyled.
            cb.DrawItem -= ComboDrawItem;   // 和 TabDrawItem 一样先摘掉旧的，防止多皮肤换肤时订阅叠加
            cb.DrawItem += ComboDrawItem;
        }

        /// <summary>ComboBox 下拉项自绘：选中项用淡强调底，其余用 Surface 底。</summary>
        private static void ComboDrawItem(object sender, DrawItemEventArgs e)
        {
            // An index of -1 is raised when the box has no item to draw, so nothing is painted in
            // that case.
            if (e.Index < 0) return;
            ComboBox cb = sender as ComboBox;
            if (cb == null) return;
            Palette p = Current;
            bool sel = (e.State & DrawItemState.Selected) != 0;
            using (SolidBrush bg = new SolidBrush(sel ? p.AccentSoft : p.Surface))
                e.Graphics.FillRectangle(bg, e.Bounds);
            // Selected text uses the accent on light skins. Dark skins keep the primary text
            // colour, because there the soft accent background is a dark blend toward AppBg.
            Color fg = sel ? (IsDark ? p.TextPrimary : p.Accent) : p.TextPrimary;
            // The item text is inset 4 pixels on each side and vertically centred. It uses the
            // combo box's own font, which StyleComboBox set to DefaultFont.
            TextRenderer.DrawText(e.Graphics, cb.Items[e.Index].ToString(), cb.Font,
                new Rectangle(e.Bounds.X + 4, e.Bounds.Y, e.Bounds.Width - 8, e.Bounds.Height),
                fg, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        public static void StyleCheckBox(CheckBox cb, Palette p)
        {
            cb.FlatStyle = FlatStyle.Flat;
            cb.ForeColor = p.TextPrimary;
            cb.Font = DefaultFont;
        }

        public static void StyleLabel(Label lbl, Palette p)
        {
            lbl.ForeColor = p.TextPrimary;
            lbl.Font = DefaultFont;
        }

        /// <summary>分页标签：固定尺寸 + 扁平 + 自绘底部下划线。</summary>
        public static void StyleTabControl(TabControl tc, Palette p)
        {
            // Every tab is a fixed 110 by 34 pixels whatever its text length. As with combo boxes,
            // the draw handler is removed and re-added so repeated styling subscribes it only
            // once.
            tc.BackColor = p.AppBg;
            tc.ForeColor = p.TextPrimary;
            tc.Appearance = TabAppearance.FlatButtons;
            tc.DrawMode = TabDrawMode.OwnerDrawFixed;
            tc.SizeMode = TabSizeMode.Fixed;
            tc.ItemSize = new Size(110, 34);
            tc.Padding = new Point(RADIUS_CARD, 0);
            tc.DrawItem -= TabDrawItem;
            tc.DrawItem += TabDrawItem;
        }

        private static void TabDrawItem(object sender, DrawItemEventArgs e)
        {
            TabControl tc = sender as TabControl;
            if (tc == null) return;
            // The index is checked against TabPages so a draw event cannot index past the pages.
            if (e.Index < 0 || e.Index >= tc.TabPages.Count) return;
            Palette p = Current;
            TabPage page = tc.TabPages[e.Index];
            bool selected = tc.SelectedIndex == e.Index;
            // The rectangle comes from GetTabRect rather than e.Bounds. Only the selected tab's
            // underline and each tab's text are drawn; no tab background is filled here.
            Rectangle r = tc.GetTabRect(e.Index);
            if (selected)
            {
                // The 2-pixel accent underline sits on the tab's bottom edge, inset 4 pixels at
                // each end.
                using (Pen pen = new Pen(p.Accent, 2))
                    e.Graphics.DrawLine(pen, r.Left + 4, r.Bottom - 1, r.Right - 4, r.Bottom - 1);
            }
            Color fg = selected ? p.Accent : p.TextSecondary;
            TextFormatFlags fmt = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
            // Draws with TabFont rather than the control's font, so changes made to tc.Font do not
            // affect the tab labels.
            TextRenderer.DrawText(e.Graphics, page.Text, TabFont, r, fg, fmt);
        }
    }

    // ================= Skin* 控件通用支持枚举 =================

    /// <summary>SkinGlyph 内建支持的画笔线条字形。</summary>
    public enum SkinGlyphKind
    {
        Plus, Trash, Refresh, Close, Folder, Inbox, Info, Success, Warning, Danger, Check, ChevronRight, Search,
        Bell, Branch, Certificate
    }

    /// <summary>SkinLabel 文本级别。</summary>
    public enum SkinLabelStyle
    {
        Body, Secondary, Section, Title, Small, Accent, Danger,
        Caption, Muted, Hint, SectionTitle, CardTitle, Success, Primary, Normal, Subtitle, PageTitle,
        BodyHint, TitleStrong, TitleSm, Stat, SmallCaption, HeadingMd, BodyMuted, Strong, PageDesc
    }

    /// <summary>提示消息的语义种类。</summary>
    public enum SkinMsgKind { Info, Success, Warning, Danger }

    /// <summary>弹层提示种类。</summary>
    public enum SkinToastKind { Info, Success, Warning, Error }
}
