/*
 * Provides themed replacements for the standard message box, a single-line input prompt and
 * stacked corner notifications in Windows Forms. The public Show, Confirm, ConfirmDanger and Input
 * calls build a SkinMessageForm or SkinInputForm. Each form sizes itself from measured text,
 * creates its buttons through SpecsOf and MakeButton, and places them with LayoutButtons. Before
 * showing, each form runs ResolveOwner and FindHost to pick a visible, non-minimized host window,
 * then uses CenterFor and Clamp to place itself over that host or the working area. SkinToast
 * keeps one shared list of open toasts in arrival order: Show appends to it, Relayout restacks it,
 * and Forget removes an entry and restacks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DeskUi
{
    /// <summary>
    ///     皮肤化的消息框。
    ///     <para>背景色阶与文字走 <see cref="UITheme" />，按钮走 <see cref="SkinButton" />，
    ///     语气点走 <see cref="SkinGlyph" />。调色板来自 <see cref="UITheme" />，换皮肤后重新调用即生效。</para>
    ///     <para>弹框优先落在可用的宿主窗体之上，找不到宿主时相对工作区居中。</para>
    /// </summary>
    public static class SkinMessageBox
    {
        /// <summary>按钮的文案和结果</summary>
        internal struct ButtonSpec
        {
            /// <summary>
            /// Text is the button caption and Result is the value the dialog returns when the
            /// button is clicked. Primary only picks the Primary or Ghost style in MakeButton; the
            /// Enter default is chosen by list position, not by this flag.
            /// </summary>
            public string Text;
            public DialogResult Result;
            public bool Primary; // 主操作
            public ButtonSpec(string text, DialogResult result, bool primary)
            {
                Text = text; Result = result; Primary = primary;
            }
        }

        #region 对外重载

        /// <summary>以指定文本显示一条消息，标题为「提示」 — 等同 MessageBox表达能力</summary>
        public static DialogResult Show(string text)
        {
            // The short overloads all pass a null owner, so the host comes from the active form or
            // the open-forms list through ResolveOwner.
            return Show(null, text, "提示", MessageBoxButtons.OK, MessageBoxIcon.None);
        }

        /// <summary>以指定文本和标题显示一条消息 — 等同 MessageBox表达能力</summary>
        public static DialogResult Show(string text, string caption)
        {
            return Show(null, text, caption, MessageBoxButtons.OK, MessageBoxIcon.None);
        }

        /// <summary>以指定文本、标题和按钮显示一条消息 — 等同 MessageBox表达能力</summary>
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons)
        {
            return Show(null, text, caption, buttons, MessageBoxIcon.None);
        }

        /// <summary>以指定文本、标题、按钮和图标显示一条消息 — 等同 MessageBox表达能力</summary>
        public static DialogResult Show(string text, string caption,
                                        MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return Show(null, text, caption, buttons, icon);
        }

        /// <summary>完整输入：显式拥有者 + 文本 + 标题 + 按钮 + 图标。内核。</summary>
        public static DialogResult Show(IWin32Window owner, string text, string caption,
                                        MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            // KindOf turns the icon into a tone. The using block disposes the form once the modal
            // loop has returned its result.
            using (var dlg = new SkinMessageForm(text, caption, buttons, KindOf(icon)))
            {
                // A null owner is accepted; ShowDialogWithOwner falls back to the active form,
                // then any usable open form, and finally shows the dialog unowned.
                return dlg.ShowDialogWithOwner(owner);
            }
        }
        #endregion

        #region 语义化快捷（皮肤化确认 / 输入）
        /// <summary>皮肤化确认弹窗（是 / 否）</summary>
        public static bool Confirm(string text, string caption)
        {
            // Only an explicit Yes gives true. Esc yields No here, because YesNo has no Cancel
            // button and the form maps Esc to No.
            return Show(null, text, caption,
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }

        /// <summary>危险向确认：默认按钮落在「否」，Enter 不会触发「是」</summary>
        public static bool ConfirmDanger(string text, string caption)
        {
            // The form is built directly rather than through Show, so the Danger tone can be used
            // and PreferSafeDefault set before the dialog opens.
            using (var dlg = new SkinMessageForm(text, caption,
                                                 MessageBoxButtons.YesNo, SkinMsgKind.Danger))
            {
                // This must be set after construction, once the buttons exist; for YesNo it moves
                // both Enter and focus to 否.
                dlg.PreferSafeDefault = true;
                return dlg.ShowDialogWithOwner(null) == DialogResult.Yes;
            }
        }

        /// <summary>皮肤化单行输入弹窗；取消时返回 null</summary>
        public static string Input(string caption, string prompt, string defaultValue)
        {
            // InputText is read while the form is still inside the using block. A confirmed but
            // empty entry returns an empty string, not null, so callers can tell it apart from a
            // cancel.
            using (var dlg = new SkinInputForm(caption, prompt, defaultValue))
            {
                return dlg.ShowDialogWithOwner(null) == DialogResult.OK ? dlg.InputText : null;
            }
        }

        /// <summary>无默认值的输入弹窗；取消时返回 null</summary>
        public static string Input(string caption, string prompt)
        {
            return Input(caption, prompt, string.Empty);
        }
        #endregion

        #region 语气映射
        /// <summary>旧图标枚举与现代化语气的对应</summary>
        private static SkinMsgKind KindOf(MessageBoxIcon icon)
        {
            // Only Hand, Exclamation and Asterisk are told apart; Question, None and any other
            // value fall to Info. Error and Stop share Hand's enum value, Warning shares
            // Exclamation's, and Information shares Asterisk's, so those names map the same way.
            // Success is never produced here.
            switch (icon)
            {
                case MessageBoxIcon.Hand:        return SkinMsgKind.Danger;
                case MessageBoxIcon.Exclamation: return SkinMsgKind.Warning;
                case MessageBoxIcon.Asterisk:    return SkinMsgKind.Info;
                default:                         return SkinMsgKind.Info;
            }
        }
        #endregion

        #region 语气 → 色调 / 字形
        /// <summary>语气的强调色（图标底色、字形色）</summary>
        internal static Color Tone(SkinMsgKind kind)
        {
            // The palette is read at call time, so a skin change takes effect on the next dialog.
            // Info and any unlisted kind use the accent colour.
            UITheme.Palette p = UITheme.Current;
            switch (kind)
            {
                case SkinMsgKind.Success: return p.Success;
                case SkinMsgKind.Warning: return p.Warning;
                case SkinMsgKind.Danger:  return p.Danger;
                default:                  return p.Accent;
            }
        }

        /// <summary>语气 → 字形</summary>
        internal static SkinGlyphKind GlyphOf(SkinMsgKind kind)
        {
            // This switch mirrors Tone case by case, so the glyph and the colour always describe
            // the same kind.
            switch (kind)
            {
                case SkinMsgKind.Success: return SkinGlyphKind.Success;
                case SkinMsgKind.Warning: return SkinGlyphKind.Warning;
                case SkinMsgKind.Danger:  return SkinGlyphKind.Danger;
                default:                  return SkinGlyphKind.Info;
            }
        }
        #endregion

        #region 按钮布局
        /// <summary>旧按钮集合的展开；未知集合按确定处理</summary>
        internal static List<ButtonSpec> SpecsOf(MessageBoxButtons buttons)
        {
            // List order is the left-to-right order on screen and also decides the keys. The form
            // makes the first entry the Enter button and a Cancel entry the Esc button. For
            // example, YesNoCancel gives 是 | 否 | 取消, with 是 on Enter and 取消 on Esc.
            var list = new List<ButtonSpec>();
            switch (buttons)
            {
                case MessageBoxButtons.OKCancel:
                    list.Add(new ButtonSpec("确定", DialogResult.OK, true));
                    list.Add(new ButtonSpec("取消", DialogResult.Cancel, false));
                    break;
                case MessageBoxButtons.YesNo:
                    list.Add(new ButtonSpec("是", DialogResult.Yes, true));
                    list.Add(new ButtonSpec("否", DialogResult.No, false));
                    break;
                case MessageBoxButtons.YesNoCancel:
                    list.Add(new ButtonSpec("是", DialogResult.Yes, true));
                    list.Add(new ButtonSpec("否", DialogResult.No, false));
                    list.Add(new ButtonSpec("取消", DialogResult.Cancel, false));
                    break;
                case MessageBoxButtons.RetryCancel:
                    list.Add(new ButtonSpec("重试", DialogResult.Retry, true));
                    list.Add(new ButtonSpec("取消", DialogResult.Cancel, false));
                    break;
                case MessageBoxButtons.AbortRetryIgnore:
                    // Abort is first, so it becomes the Enter default even though Retry carries
                    // the primary style.
                    list.Add(new ButtonSpec("中止", DialogResult.Abort, false));
                    list.Add(new ButtonSpec("重试", DialogResult.Retry, true));
                    list.Add(new ButtonSpec("忽略", DialogResult.Ignore, false));
                    break;
                default:
                    // OK and any value not listed above give a single 确定 button.
                    list.Add(new ButtonSpec("确定", DialogResult.OK, true)); // OK
                    break;
            }
            return list;
        }
        #endregion

        #region 宿主解析与定位
        /// <summary>候选宿主是否可用作弹框的父级和定位锚点</summary>
        private static bool IsUsable(Form f)
        {
            // Hidden, minimized or very small windows (under 240×140) are rejected, so a dialog is
            // never anchored to a window that cannot be seen or centred on.
            if (f == null || f.IsDisposed || !f.Visible
                || f.WindowState == FormWindowState.Minimized
                || f.Width < 240 || f.Height < 140) return false;
            // Other skinned dialogs and toasts are excluded by type name, so a new box never
            // parents to or centres over another pop-up from this file.
            string n = f.GetType().Name;
            return n != "SkinMessageForm" && n != "SkinInputForm" && n != "SkinToastForm";
        }

        /// <summary>
        ///     解析可用的宿主窗体：优先拥有者本身，其次当前激活窗体，
        ///     最后遍历应用程序打开的窗体集合，挑第一个可用的。
        ///     都不可用时返回 null。
        /// </summary>
        internal static Form FindHost(Form hint)
        {
            // The order matters: the caller's hint wins, then this application's active form, then
            // the first usable entry in Application.OpenForms.
            if (IsUsable(hint)) return hint;
            if (IsUsable(Form.ActiveForm)) return Form.ActiveForm;
            foreach (Form f in Application.OpenForms)
                if (IsUsable(f)) return f;
            return null;
        }

        /// <summary>
        ///     把调用方给出的拥有者换成真正可用的宿主：调用方为 null 或不可用时
        ///     改用 FindHost 兜底；兜底也没有时原样返回调用方的拥有者。
        ///     控件类型的拥有者先按 FindForm 取窗体，HWND 型拥有者当场解析出托管
        ///     控件再重复同一规则。
        /// </summary>
        internal static IWin32Window ResolveOwner(IWin32Window owner)
        {
            // hint stays null when the owner cannot be mapped to a visible form, which lets
            // FindHost fall through to the active form.
            Form hint = null;
            Control control = owner as Control;
            if (control != null)
            {
                if (!control.IsDisposed)
                {
                    // FindForm walks up to the containing form, so passing a button or panel still
                    // centres the dialog over its window. A hidden form is dropped at this step.
                    Form cf = control.FindForm();
                    if (cf != null && !cf.IsDisposed && cf.Visible) hint = cf;
                }
            }
            else if (owner != null)
            {
                try
                {
                    // Control.FromHandle maps a handle back to a Control only for windows created
                    // by this process. A foreign handle gives null and leaves hint empty.
                    Control c = Control.FromHandle(owner.Handle);
                    if (c != null) hint = c.FindForm();
                }
                catch { /* 句柄无效或已销毁 */ }
            }
            Form host = FindHost(hint);
            // When no usable form exists, the caller's owner is returned unchanged, and it may be
            // null; the callers then show the dialog without an owner.
            return host != null ? (IWin32Window)host : owner;
        }

        /// <summary>把弹框相对宿主居中；拿不到宿主或宿主无效时相对工作区居中</summary>
        internal static Point CenterFor(Form host, Size dialogSize, Rectangle workArea)
        {
            // The working-area centre is computed first as the fallback. Example: a 1920×1040 area
            // at (0,0) and a 420×200 dialog give (750, 420).
            Point worked = new Point(workArea.Left + (workArea.Width - dialogSize.Width) / 2,
                                     workArea.Top + (workArea.Height - dialogSize.Height) / 2);
            if (!IsUsable(host)) return Clamp(worked, dialogSize, workArea);

            Rectangle visible;
            // Only the part of the host that lies inside this working area counts, so a window
            // that is half off-screen centres the box over its visible part. If the two do not
            // overlap, Intersect returns an empty rectangle.
            try { visible = Rectangle.Intersect(host.DesktopBounds, workArea); }
            catch (Exception) { visible = Rectangle.Empty; }
            // A visible strip under 40 pixels in either direction is too thin to centre on, so the
            // working-area centre is used instead.
            if (visible.Width < 40 || visible.Height < 40)
                return Clamp(worked, dialogSize, workArea);

            // Example: a host visible at (100,100) with size 800×600 and a 420×200 dialog gives
            // (290, 300).
            Point centered = new Point(visible.Left + (visible.Width - dialogSize.Width) / 2,
                                       visible.Top + (visible.Height - dialogSize.Height) / 2);
            // The host-centred point is clamped too, so a dialog larger than the visible part of
            // its host still stays on screen.
            return Clamp(centered, dialogSize, workArea);
        }

        /// <summary>把顶层窗体坐标钳进给定工作区</summary>
        private static Point Clamp(Point p, Size s, Rectangle wa)
        {
            // This keeps an 8-pixel margin on every side of the working area.
            int minX = wa.Left + 8, minY = wa.Top + 8;
            // Math.Max keeps each maximum at or above its minimum when the dialog is wider or
            // taller than the area, so the box pins to the top-left margin instead of getting an
            // inverted range.
            int maxX = Math.Max(minX, wa.Right - s.Width - 8);
            int maxY = Math.Max(minY, wa.Bottom - s.Height - 8);
            // Example: area (0,0,1920,1040), dialog 420×200 and point (1700, -50) give maxX 1492,
            // so the result is (1492, 8).
            return new Point(Math.Max(minX, Math.Min(p.X, maxX)),
                             Math.Max(minY, Math.Min(p.Y, maxY)));
        }

        /// <summary>
        ///     把按钮靠右贴底排布，返回按钮条总宽度。
        /// </summary>
        internal static int LayoutButtons(Form host, IList<SkinButton> buttons,
                                          int right, int bottom, int gap)
        {
            // Buttons are placed from the right edge leftward, walking the list backwards so list
            // order stays left-to-right on screen.
            int x = right;
            for (int i = buttons.Count - 1; i >= 0; i--)
            {
                SkinButton b = buttons[i];
                x -= b.Width;
                b.Location = new Point(x, bottom - b.Height);
                // The bottom-right anchor keeps the row in the corner if the form is later
                // resized.
                b.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
                x -= gap;
            }
            // x ends one gap past the leftmost button, so gap is subtracted once. Example: widths
            // 88 and 96, gap 8, right 500: the buttons land at 308 and 404, x ends at 300, and the
            // width returned is 192.
            return right - x - gap;
        }

        /// <summary>由按钮描述创建皮肤按钮，宽度按文案实测并左右留白</summary>
        internal static SkinButton MakeButton(ButtonSpec spec)
        {
            var b = new SkinButton();
            b.Text = spec.Text;
            b.DialogResult = spec.Result;
            b.CornerRadius = 8;
            b.Height = 32;
            // The width is the measured label plus 34 pixels of side padding, with a floor of 88.
            // A label must measure over 54 pixels before the button grows past 88.
            b.Width = Math.Max(88, TextRenderer.MeasureText(spec.Text, UITheme.ButtonFont).Width + 34);
            b.SkinStyle = spec.Primary ? SkinButton.SkinButtonStyle.Primary
                                       : SkinButton.SkinButtonStyle.Ghost;
            return b;
        }
        #endregion
    }

    #region 皮肤化消息窗体
    /// <summary>
    ///     皮肤化的模态消息框：无边框、圆角、带投影，不在任务栏显示。
    ///     <para>以 <see cref="IWin32Window" /> 为参数弹出，自行解析宿主并居中。</para>
    /// </summary>
    [System.ComponentModel.DesignerCategory("Code")]
    internal sealed class SkinMessageForm : Form
    {
        /// <summary>
        /// PAD, ICON and GAP feed both the constructor's size maths and OnPaint's drawing, so
        /// changing one moves layout and painting together. GAP is also reused as the corner
        /// radius.
        /// </summary>
        private const int PAD = 22;      // 内容区边距
        private const int ICON = 40;     // 语气点直径
        private const int GAP = 12;      // 图标与文字的间距
        private const int BTN_H = 32;    // 按钮高度

        private readonly string _body;
        private readonly string _caption;
        private readonly SkinMsgKind _kind;
        private readonly List<SkinButton> _buttons = new List<SkinButton>();
        /// <summary>
        /// This stays Cancel unless the box has no Cancel button. OnKeyDown only takes over Esc
        /// once the value has been changed to No or Ignore.
        /// </summary>
        private DialogResult _escResult = DialogResult.Cancel;

        /// <summary>
        /// These three sizes are fixed at construction. OnPaint builds its text rectangles from
        /// them rather than measuring again.
        /// </summary>
        private readonly int _contentW; // 图标之右到右边距的宽度
        private readonly int _capH;     // 标题文字高度
        private readonly int _bodyH;    // 消息文字高度

        private Point _iconTopLeft;     // 语气点左上角，构造时定好，绘制复用
        private Form _centerHost;       // 居中参照的宿主，null 时退回拥有者解析
        private bool _preferSafeDefault;
        /// <summary>为真时默认按钮落在第二个，危险向误触 Enter 不会执行主操作。</summary>
        internal bool PreferSafeDefault
        {
            get { return _preferSafeDefault; }
            set
            {
                _preferSafeDefault = value;
                // The default (Enter) button and the focus both move to the second, safe button. With a
                // single button, nothing changes.
                if (value && _buttons.Count > 1) { AcceptButton = _buttons[1]; ActiveControl = _buttons[1]; }
            }
        }

        public SkinMessageForm(string body, string caption, MessageBoxButtons buttons, SkinMsgKind kind)
        {
            // A null body becomes empty and an empty caption becomes 提示, so measuring and painting
            // never see null.
            _body = body ?? string.Empty;
            _caption = string.IsNullOrEmpty(caption) ? "提示" : caption;
            _kind = kind;

            // Without a border there is no system title bar; the caption is painted in OnPaint
            // instead.
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual; // 永远自己定位
            MinimizeBox = false;
            MaximizeBox = false;
            ControlBox = false;
            AutoScaleMode = AutoScaleMode.None;     // 用实测 TextRenderer，别让字体度量把布局撑乱
            BackColor = UITheme.Current.Surface;
            DoubleBuffered = true;
            Font = UITheme.DefaultFont;
            Text = _caption;

            // —— 按内容自动定尺寸 ——
            // 内容区 = 图标 + 间距 + 文本，按最长那行量，再夹到 200~400。
            int maxLine = 0;
            // CRLF is normalised to LF so each explicit line is measured once; the widest line
            // drives the wrap width.
            string[] lines = _body.Replace("\r\n", "\n").Split('\n');
            foreach (string ln in lines)
            {
                // The huge bounding size lets each line measure at its natural single-line width.
                Size m = TextRenderer.MeasureText(ln, UITheme.DefaultFont, new Size(100000, 100000),
                                                  TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                if (m.Width > maxLine) maxLine = m.Width;
            }
            // Measured with the section font that OnPaint uses for the caption.
            int capW = TextRenderer.MeasureText(_caption, UITheme.SectionFont).Width;
            // The clamp is 200–400. For example, a widest line of 150 px gives 200, one of 300
            // gives 304, and one of 600 gives 400, after which the body word-wraps.
            int wrapW = Math.Min(400, Math.Max(200, maxLine + 4)); // 留 4px 余量，避免差 1px 折行
            // This second pass measures the whole body at wrapW with the same flags OnPaint uses,
            // so the height reserved matches what is drawn.
            Size us = TextRenderer.MeasureText(_body, UITheme.DefaultFont, new Size(wrapW, 4000),
                                               TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
            // The content column is the wider of the wrap width and the caption width, so a long
            // caption widens the whole dialog.
            _contentW = Math.Max(Math.Max(wrapW, capW), 200);
            _capH = TextRenderer.MeasureText(_caption, UITheme.SectionFont).Height;
            // The body height is at least 18 pixels, so an empty message still leaves one line of
            // space.
            _bodyH = Math.Max(us.Height, 18);

            // Example: with _contentW 304 the width is 22+40+12+304+22 = 400.
            int w = PAD + ICON + GAP + _contentW + PAD;
            int topPad = 24;          // 标题上缘到窗口顶
            int textGap = 7;          // 标题底到消息顶
            int textBlockH = topPad + _capH + textGap + _bodyH;
            // If the caption and body end above the icon's bottom edge, the icon sets the block
            // height instead. Example: capH 21 and bodyH 18 give 24+21+7+18 = 70, which beats 62.
            int blockH = Math.Max(textBlockH, PAD + ICON);   // 保证语气点不被上下压出去
            // Example: a blockH of 70 gives h = 70+20+32+22 = 144.
            int h = blockH + 20 + BTN_H + PAD;         // 上方内容 + 间隙 + 按钮 + 下方边距
            ClientSize = new Size(w, h);
            // The icon's top lines up with the caption's top, and OnPaint reads this point for
            // both.
            _iconTopLeft = new Point(PAD, topPad);

            var specs = SkinMessageBox.SpecsOf(buttons);
            SkinButton okDefault = null;
            SkinButton escBtn = null;
            foreach (var sp in specs)
            {
                SkinButton b = SkinMessageBox.MakeButton(sp);
                b.Click += Btn_Click;
                Controls.Add(b);
                _buttons.Add(b);
                // The first button in SpecsOf order becomes the Enter default.
                if (okDefault == null) okDefault = b;
                // SpecsOf yields at most one Cancel entry, so at most one button is assigned here.
                if (sp.Result == DialogResult.Cancel) escBtn = b;
            }
            // The buttons are right-aligned PAD in from the bottom-right corner, 8 pixels apart;
            // the returned row width is not used here.
            SkinMessageBox.LayoutButtons(this, _buttons, w - PAD, h - PAD, 8);

            AcceptButton = okDefault;
            // 若弹框没有取消键且带「否」或「忽略」，Esc 归宿到它
            CancelButton = escBtn;
            // With no Cancel button, CancelButton is null. The loop below stores No or Ignore,
            // whichever comes first in button order, for OnKeyDown to apply on Esc.
            if (escBtn == null)
            {
                foreach (var b in _buttons)
                {
                    if (b.DialogResult == DialogResult.No) { _escResult = DialogResult.No; break; }
                    if (b.DialogResult == DialogResult.Ignore) { _escResult = DialogResult.Ignore; break; }
                }
            }
            // KeyPreview lets OnKeyDown see Esc before the focused button does.
            KeyPreview = true;
            // This ensures the rounded clip matches the final size even if no later resize
            // happens.
            ApplyRoundedRegion();
        }

        // Esc 走确认弹框的归宿分支；其余键处理交给基类
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Esc is only handled here when _escResult was changed; otherwise the base class and
            // CancelButton deal with it. Setting DialogResult on a modal form ends its loop.
            if (e.KeyCode == Keys.Escape && _escResult != DialogResult.Cancel)
            {
                DialogResult = _escResult;
                e.Handled = true;
            }
            else base.OnKeyDown(e);
        }

        /// <summary>
        ///     弹出时照常激活；键盘走 AcceptButton / CancelButton 控制结果。
        /// </summary>
        protected override bool ShowWithoutActivation { get { return false; } }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // Adding this class style to the window class gives the borderless window a system
                // shadow.
                cp.ClassStyle |= 0x00020000; // CS_DROPSHADOW
                return cp;
            }
        }

        /// <summary>
        ///     弹出并居中于给定拥有者；不能解析出可用窗体时退回相对工作区居中。
        ///     给定的拥有者可以是控件或已知 HWND，<see cref="SkinMessageBox.ResolveOwner" />
        ///     将其换成真正可用的宿主。
        /// </summary>
        internal DialogResult ShowDialogWithOwner(IWin32Window owner)
        {
            // The steps run in order: resolve the owner, store a usable centring host, then
            // position the form before ShowDialog so it opens in place.
            IWin32Window host = SkinMessageBox.ResolveOwner(owner);
            // If host is not a Form or is null, as Form gives null and FindHost searches the
            // active and open forms again.
            _centerHost = SkinMessageBox.FindHost(host as Form);
            PlaceAtCenter();
            // ShowDialog(host) makes the host the Owner, which PlaceAtCenter uses later as its
            // second fallback.
            return host != null ? ShowDialog(host) : ShowDialog();
        }

        private void PlaceAtCenter()
        {
            try
            {
                // This runs again at load and after showing, because the host may have moved,
                // minimized or closed in between; FindHost re-checks usability each time.
                Form host = SkinMessageBox.FindHost(_centerHost) ?? SkinMessageBox.FindHost(Owner);
                // Copying TopMost keeps the dialog from sinking behind a topmost host.
                if (host != null) TopMost = host.TopMost;
                // The working area comes from the host's screen, or from the screen under the
                // cursor when there is no host.
                Rectangle wa = host != null && !host.IsDisposed
                    ? Screen.FromControl(host).WorkingArea
                    : Screen.FromPoint(Cursor.Position).WorkingArea;
                Point p = SkinMessageBox.CenterFor(host, Size, wa);
                // Comparing first avoids a redundant move when the position is already right.
                if (Location != p) Location = p;
            }
            catch (Exception) { /* 宿主刚销毁等：绘制不受影响 */ }
        }

        /// <summary>
        /// Placement is repeated at load and after the first show; the catch inside PlaceAtCenter
        /// keeps a failed lookup from interrupting either step.
        /// </summary>
        protected override void OnLoad(EventArgs e) { base.OnLoad(e); PlaceAtCenter(); }
        protected override void OnShown(EventArgs e) { base.OnShown(e); PlaceAtCenter(); }
        /// <summary>
        /// The Region must be rebuilt on every size change, or the clip keeps the old rounded
        /// shape.
        /// </summary>
        protected override void OnResize(EventArgs e) { base.OnResize(e); ApplyRoundedRegion(); }

        /// <summary>按窗体尺寸铺一整张圆角 Region</summary>
        private void ApplyRoundedRegion()
        {
            if (Width <= 0 || Height <= 0) return;
            // The radius GAP matches the outline drawn in OnPaint, so the clip and the border line
            // up.
            using (GraphicsPath path = UITheme.RoundedRect(new Rectangle(0, 0, Width, Height), GAP))
                Region = new Region(path);
        }

        private void Btn_Click(object sender, EventArgs e)
        {
            var b = sender as SkinButton;
            // The cast skips any sender that is not a SkinButton; setting the form's DialogResult
            // closes the modal dialog with that button's result.
            if (b != null) DialogResult = b.DialogResult;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            UITheme.Palette p = UITheme.Current;
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // Using Width−1 and Height−1 keeps the 1-pixel border stroke inside the window.
            var body = new Rectangle(0, 0, Width - 1, Height - 1);
            using (var path = UITheme.RoundedRect(body, GAP))
            {
                using (var br = new SolidBrush(p.Surface)) g.FillPath(br, path);
                using (var pen = new Pen(p.Border)) g.DrawPath(pen, path);
            }

            // 语气点：语气底色很浅的大圆 + 同色字形
            Color tone = SkinMessageBox.Tone(_kind);
            // The disc is 40 pixels at _iconTopLeft, filled with UITheme.Mix of the surface and
            // tone at factor 0.14, with the glyph drawn over it in the full tone.
            var iconRect = new Rectangle(_iconTopLeft.X, _iconTopLeft.Y, ICON, ICON);
            using (var bg = new SolidBrush(UITheme.Mix(p.Surface, tone, 0.14)))
                g.FillEllipse(bg, iconRect);
            // The glyph sits in a 20-pixel square inset by 10, which centres it in the 40-pixel
            // disc.
            SkinGlyph.Draw(g, SkinMessageBox.GlyphOf(_kind),
                new Rectangle(iconRect.X + 10, iconRect.Y + 10, 20, 20), tone);

            // 文本列自上而下：标题 → 消息
            int textX = _iconTopLeft.X + ICON + GAP;
            // The caption row uses the measured caption height and the content width, and a
            // caption that is too long is cut with an ellipsis.
            var taskR = new Rectangle(textX, _iconTopLeft.Y, _contentW, _capH);
            TextRenderer.DrawText(g, _caption, UITheme.SectionFont, taskR, p.TextPrimary,
                                  TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
            // The 7-pixel gap matches textGap in the constructor, so the body lands where its
            // height was reserved.
            var msgR = new Rectangle(textX, taskR.Bottom + 7, _contentW, _bodyH);
            TextRenderer.DrawText(g, _body, UITheme.DefaultFont, msgR, p.TextPrimary,
                                  TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
        }
    }
    #endregion

    #region 皮肤化单行输入窗体
    /// <summary>
    ///     皮肤化的单行输入弹窗：提示语 + 单行文本框 + OK / Cancel，视觉与消息框一致。
    ///     无边框、带投影，不在任务栏显示。
    /// </summary>
    [System.ComponentModel.DesignerCategory("Code")]
    internal sealed class SkinInputForm : Form
    {
        private const int PAD = 22;
        private readonly string _prompt;
        private SkinTextBox _input;
        private SkinButton _ok, _cancel;
        private Form _centerHost;

        /// <summary>
        /// Leading and trailing whitespace is trimmed, so an entry of only spaces reads as empty.
        /// </summary>
        public string InputText { get { return _input.Text == null ? string.Empty : _input.Text.Trim(); } }

        public SkinInputForm(string caption, string prompt, string defaultValue)
        {
            // An empty caption falls back to 输入, and a null prompt becomes empty so measuring
            // works.
            string title = string.IsNullOrEmpty(caption) ? "输入" : caption;
            _prompt = prompt ?? string.Empty;

            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            MinimizeBox = false;
            MaximizeBox = false;
            ControlBox = false;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = UITheme.Current.Surface;
            DoubleBuffered = true;
            Font = UITheme.DefaultFont;
            Text = title;

            // 内容宽固定 360，高度按标题与提示语实测。
            Size ps = TextRenderer.MeasureText(_prompt, UITheme.DefaultFont, new Size(360, 400),
                                               TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
            // The prompt wraps at the fixed 360-pixel column with the same flags OnPaint uses;
            // only the caption's height is taken here.
            int tw = TextRenderer.MeasureText(title, UITheme.SectionFont).Height;
            int w = 360;
            // The height stacks padding, caption, a 10 gap, prompt, a 12 gap, 30 for the input
            // row, a 20 gap, 32 for the buttons and padding. Example: caption 21 and prompt 18
            // give 187.
            int h = PAD + tw + 10 + ps.Height + 12 + 30 + 20 + 32 + PAD;
            // The client width is 360 plus PAD on both sides, which is 404.
            ClientSize = new Size(PAD + w + PAD, h);

            _input = new SkinTextBox();
            _input.Font = UITheme.InputFont;
            // This Y is the running sum above, so the box sits just below the prompt.
            _input.Location = new Point(PAD, PAD + tw + 10 + ps.Height + 12);
            _input.Width = w;
            _input.Text = defaultValue ?? string.Empty;

            _ok = new SkinButton(); _ok.Text = "确定"; _ok.DialogResult = DialogResult.OK;
            _ok.SkinStyle = SkinButton.SkinButtonStyle.Primary; _ok.CornerRadius = 8; _ok.Height = 32; _ok.Width = 88;
            _cancel = new SkinButton(); _cancel.Text = "取消"; _cancel.DialogResult = DialogResult.Cancel;
            _cancel.CornerRadius = 8; _cancel.Height = 32; _cancel.Width = 88;

            Controls.Add(_input); Controls.Add(_ok); Controls.Add(_cancel);
            // Width and Height are the full form size, which equals the client size with no
            // border, so the buttons end PAD from the right and bottom edges.
            SkinMessageBox.LayoutButtons(this, new List<SkinButton> { _ok, _cancel },
                                         Width - PAD, Height - PAD, 8);

            // Both keys map to real buttons here, so no OnKeyDown override is needed.
            AcceptButton = _ok;
            CancelButton = _cancel;
            ApplyRoundedRegion();
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ClassStyle |= 0x00020000; // CS_DROPSHADOW
                return cp;
            }
        }

        /// <summary>显式拥有者可以是控件或已知 HWND，<see cref="SkinMessageBox.ResolveOwner" /> 统一兜底。</summary>
        internal DialogResult ShowDialogWithOwner(IWin32Window owner)
        {
            // This is the same resolve-then-centre sequence as SkinMessageForm, so both dialogs
            // land in the same place for the same owner.
            IWin32Window host = SkinMessageBox.ResolveOwner(owner);
            _centerHost = SkinMessageBox.FindHost(host as Form);
            PlaceAtCenter();
            return host != null ? ShowDialog(host) : ShowDialog();
        }

        private void PlaceAtCenter()
        {
            try
            {
                // The host lookup tries the stored host first and then Owner, re-checking
                // usability, as in SkinMessageForm.
                Form host = SkinMessageBox.FindHost(_centerHost) ?? SkinMessageBox.FindHost(Owner);
                if (host != null) TopMost = host.TopMost;
                Rectangle wa = host != null && !host.IsDisposed
                    ? Screen.FromControl(host).WorkingArea
                    : Screen.FromPoint(Cursor.Position).WorkingArea;
                Point p = SkinMessageBox.CenterFor(host, Size, wa);
                if (Location != p) Location = p;
            }
            catch (Exception) { /* 宿主刚销毁等 */ }
        }

        protected override void OnLoad(EventArgs e) { base.OnLoad(e); PlaceAtCenter(); }
        protected override void OnShown(EventArgs e) { base.OnShown(e); PlaceAtCenter(); }
        protected override void OnResize(EventArgs e) { base.OnResize(e); ApplyRoundedRegion(); }

        /// <summary>按窗体尺寸铺圆角 Region</summary>
        private void ApplyRoundedRegion()
        {
            if (Width <= 0 || Height <= 0) return;
            // The radius 12 matches the outline that OnPaint draws.
            using (GraphicsPath path = UITheme.RoundedRect(new Rectangle(0, 0, Width, Height), 12))
                Region = new Region(path);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            UITheme.Palette p = UITheme.Current;
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            var body = new Rectangle(0, 0, Width - 1, Height - 1);
            using (var path = UITheme.RoundedRect(body, 12))
            {
                using (var br = new SolidBrush(p.Surface)) g.FillPath(br, path);
                using (var pen = new Pen(p.Border)) g.DrawPath(pen, path);
            }

            // 自上而下：标题 → 提示语
            int capH = TextRenderer.MeasureText(Text, UITheme.SectionFont).Height;
            // The caption height is re-measured on each paint. Width−44 leaves PAD, 22 pixels, on
            // both sides.
            TextRenderer.DrawText(g, Text, UITheme.SectionFont,
                new Rectangle(PAD, PAD, Width - 44, capH), p.TextPrimary, TextFormatFlags.NoPadding);
            // The prompt is re-measured with the constructor's size and flags, so the drawn block
            // fills the space reserved above the input.
            Size ps = TextRenderer.MeasureText(_prompt, UITheme.DefaultFont, new Size(360, 400),
                TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, _prompt, UITheme.DefaultFont,
                new Rectangle(PAD, PAD + capH + 10, 360, ps.Height), p.TextSecondary,
                TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
        }
    }
    #endregion

    #region 统一轻提示
    /// <summary>
    ///     无需确认的轻量提示：在拥有者所在屏幕工作区的右下角自下而上堆叠，
    ///     同屏至多 4 条。
    /// </summary>
    public static class SkinToast
    {
        /// <summary>
        /// MaxVisible caps the list length before each new toast is added.
        /// </summary>
        private const int MaxVisible = 4;
        private const int Edge = 16;   // 离工作区右下的距离
        private const int Spacing = 8; // 条目之间的距离

        /// <summary>
        /// The list is shared by every call; index 0 is the oldest open toast and the last entry is
        /// the newest.
        /// </summary>
        private static readonly List<SkinToastForm> Active = new List<SkinToastForm>();

        /// <summary>提示消息</summary>
        public static void Show(IWin32Window owner, string message)
        {
            Show(owner, null, message, SkinToastKind.Info);
        }

        /// <summary>带标题的提示消息</summary>
        public static void Show(IWin32Window owner, string title, string message)
        {
            Show(owner, title, message, SkinToastKind.Info);
        }

        /// <summary>成功提示</summary>
        public static void ShowSuccess(IWin32Window owner, string message)
        {
            Show(owner, null, message, SkinToastKind.Success);
        }

        /// <summary>警告提示</summary>
        public static void ShowWarning(IWin32Window owner, string message)
        {
            Show(owner, null, message, SkinToastKind.Warning);
        }

        /// <summary>错误提示</summary>
        public static void ShowError(IWin32Window owner, string message)
        {
            Show(owner, null, message, SkinToastKind.Error);
        }

        /// <summary>完整输入：显式拥有者 + 标题 + 内容 + 语气</summary>
        public static void Show(IWin32Window owner, string title, string message, SkinToastKind kind)
        {
            // Null and empty both become empty, so the toast always gets a non-null message; a
            // null title is passed on as is.
            if (string.IsNullOrEmpty(message)) message = string.Empty;

            // 同屏至多 4 条，新提示先关掉最老的那条。
            while (Active.Count >= MaxVisible) Active[0].CloseNow();

            // The loop above can only end if CloseNow shrinks Active, as Forget does. Each toast
            // stores the working area of its owner's screen at creation.
            Rectangle anchor = WorkAreaOf(owner);
            var toast = new SkinToastForm(title, message, kind, anchor);
            Active.Add(toast);
            // Relayout runs before ShowAnimated, so the new toast already has its slot when it
            // appears.
            Relayout();
            toast.ShowAnimated();
        }

        /// <summary>取拥有者所在屏幕的工作区；拿不到拥有者时退到鼠标所在屏</summary>
        internal static Rectangle WorkAreaOf(IWin32Window owner)
        {
            // An owner that is neither a live Control nor a Form, such as a plain handle, falls
            // through to the screen under the cursor.
            Control c = owner as Control;
            if (c != null && !c.IsDisposed) return Screen.FromControl(c).WorkingArea;
            Form fm = owner as Form;
            if (fm != null && !fm.IsDisposed) return Screen.FromControl(fm).WorkingArea;
            return Screen.FromPoint(Cursor.Position).WorkingArea;
        }

        /// <summary>按出现顺序把条目自右下往上堆叠</summary>
        internal static void Relayout()
        {
            // Every toast is stacked in the oldest toast's working area, so toasts opened for
            // owners on different screens share that one screen.
            if (Active.Count == 0) return;
            Rectangle wa = Active[0].AnchorArea;
            int bottom = wa.Bottom - Edge;
            // The loop walks from newest to oldest, putting the newest at the bottom. Example:
            // working-area bottom 1040 and two toasts 80 high place the newest at y 944 and the
            // older at 856, each 16 pixels from the right edge.
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                SkinToastForm t = Active[i];
                bottom -= t.Height;
                t.Location = new Point(wa.Right - t.Width - Edge, bottom);
                bottom -= Spacing;
            }
        }

        internal static void Forget(SkinToastForm form)
        {
            // The list is restacked only if the form was still in it, so a second call for the
            // same toast does nothing.
            if (Active.Remove(form)) Relayout();
        }
    }
    #endregion
}
