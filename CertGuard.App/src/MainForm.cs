/*
 * Builds the main window: a top bar, a left navigation panel split into two groups with a footer
 * card, and a tab-less page control that hosts ten content pages. A navigation click, the settings
 * button or a name lookup all go through SelectPage, which highlights the nav item, scrolls it
 * into view, switches the page, refreshes it and updates the status text. Layout is computed by
 * hand in logical pixels and converted by Sc using the DPI factor that ApplyShellTheme refreshes.
 * Both layout methods share one reentrancy flag, and navigation scrolling keeps one offset that
 * the scroll bar, the mouse wheel and EnsureNavVisible all move through SetNavScroll.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using CertGuard.App.Pages;
using CertGuard.Core.Logging;
using CertGuard.Core.Services;
using DeskUi;

namespace CertGuard.App
{
    /// <summary>左侧导航主框架：顶栏 + 分组导航 + 内容页。</summary>
    internal class MainForm : Form, IMessageFilter
    {
        /// <summary>
        /// Logical height of the top bar; every use passes through Sc so it grows with the DPI
        /// factor.
        /// </summary>
        private const int TopBarH = 56;
        /// <summary>
        /// Clamp range for the nav width, which is otherwise 16% of the client width (see
        /// UpdateShellMetrics).
        /// </summary>
        private const int NavMinW = 180, NavMaxW = 232;
        /// <summary>
        /// Nav items in page-index order, so _navs[i] belongs to _pages[i]; SelectPage relies on
        /// this pairing.
        /// </summary>
        private SkinNavItem[] _navs;
        /// <summary>
        /// Shared guard for LayoutTopBar and LayoutNav; setting Bounds can raise SizeChanged, which
        /// would otherwise re-enter layout.
        /// </summary>
        private bool _layouting;

        // 导航区滚动：侧边栏内容超出可视高度时可上下滚动选项
        private int _navScroll;     private int _navMax;  private int _navViewH;
        /// <summary>
        /// Custom scroll bar shown only when the nav content is taller than its view; its Value
        /// mirrors _navScroll.
        /// </summary>
        private SkinScrollBar _navSb;
        /// <summary>
        /// When set, MainForm_FormClosing lets the window close instead of hiding it to the tray.
        /// </summary>
        public bool ForceClose;

        /// <summary>
        /// Ten pages whose order must match PageNames, the Titles string, WireEvents and the 7/3
        /// group split used by LayoutNav and EnsureNavVisible.
        /// </summary>
        private readonly ShellPage[] _pages = new ShellPage[10];
        /// <summary>
        /// -1 until the first SelectPage, which the Load handler triggers for page 0.
        /// </summary>
        private int _current = -1;
        /// <summary>
        /// Physical pixels per logical pixel, taken from UiDpi in ApplyShellTheme and forced to 1
        /// when it is not positive.
        /// </summary>
        private float _scale = 1f;
        private int _navStep = 46, _navItemH = 42;   // 导航行距/行高，随 DPI 缩放（LayoutNav 中赋值）
        private const int RowHConst = 34;            // 顶栏皮肤框/按钮的基准高度（逻辑像素）

        /// <summary>
        /// Lookup table for SelectPageByName; index k is the page index.
        /// </summary>
        private static readonly String[] PageNames = new String[] { "驾驶舱", "证照台账", "到期日历", "提醒待办", "换证办理", "统计报表", "数据体检", "设置中心", "软件定制服务", "应用软件中心" };

        private Panel topBar;
        private PictureBox picBrand;
        private SkinLabel lblTitle;
        private SkinLabel lblTopStatus;
        private SkinLabel lblThemeLabel;
        private SkinComboBox cboTheme;
        private SkinButton btnOpenSettings;
        private Panel navPanel;
        private Panel navScroll;
        private SkinLabel lblNavGroupCerts;
        private SkinLabel lblNavGroupServices;
        private SkinNavItem navDashboard;
        private SkinNavItem navCerts;
        private SkinNavItem navReminders;
        private SkinNavItem navReports;
        private SkinNavItem navSettings;
        private SkinNavItem navCustom;
        private SkinNavItem navAppStore;
        private SkinNavItem navCalendar;
        private SkinNavItem navHealth;
        private SkinNavItem navChange;
        private SkinCard cardNavFooter;
        private SkinLabel lblNavVersion;
        private SkinLabel lblNavLicense;
        private SkinButton btnNavRegister;
        private SkinPageControl contentPages;
        private Timer timerRefresh;
        private System.ComponentModel.IContainer components = null;

        public MainForm()
        {
            // _navs has to be built after InitializeComponent, because before that every nav field
            // is still null.
            InitializeComponent();
            _navs = new[] { navDashboard, navCerts, navCalendar, navReminders, navChange, navReports, navHealth, navSettings, navCustom, navAppStore };
            _navSb = new SkinScrollBar { TrackWidth = 8 };
            _navSb.ValueChanged += delegate { SetNavScroll(_navSb.Value); };
            navPanel.Controls.Add(_navSb); _navSb.BringToFront();
            // The filter is application-wide, so it is removed on FormClosed and does not keep
            // routing messages to a closed form.
            Application.AddMessageFilter(this);          // 截获滚轮 → 滚动导航（同按钮直接滚）
            FormClosed += delegate { Application.RemoveMessageFilter(this); };
            LoadBrandMark();
            BuildPages();
            WireEvents();
            Icon = LoadAppIcon();
            AppServices.ApplyTheme(this);
            ApplyShellTheme();
            // The Load handler runs only when the form is first shown, after theme, scale and
            // layout are in place.
            UiDpi.ApplyAutoDpi(this);
            Load += delegate { SelectPage(0); };
        }

        /// <summary>载入顶栏品牌图标；文件缺失时不显示。</summary>
        private void LoadBrandMark()
        {
            try
            {
                String path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Resources","brand-mark.png");
                if (!File.Exists(path)) return;
                // File.ReadAllBytes closes the file straight away, so the png stays free while the
                // image is in use.
                using(MemoryStream ms = new MemoryStream(File.ReadAllBytes(path)))
                {
                    picBrand.Image=Image.FromStream(ms);
                }
            }
            catch(Exception ex)
            {
                LogHelper.Warn("加载品牌图标失败: "+ex.Message);
            }
        }

        /// <summary>窗口/任务栏图标；缺失时取程序自身图标。</summary>
        private static Icon LoadAppIcon()
        {
            try
            {
                String path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Resources","splash-logo.ico");
                // Loads the icon at the system small-icon size; if the file is missing or fails to
                // load, the executable's associated icon is used, and null if that fails too.
                if (File.Exists(path)) return new Icon(path,SystemInformation.SmallIconSize.Width,SystemInformation.SmallIconSize.Height);
            }
            catch(Exception ex)
            {
                LogHelper.Warn("加载窗口图标失败: "+ex.Message);
            }
            try { return Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { return null; }
        }

        private void BuildPages()
        {
            _pages[0] = new DashboardPage();
            _pages[1] = new CertificatePage();
            _pages[2] = new CalendarPage();
            _pages[3] = new ReminderPage();
            _pages[4] = new ChangePage();
            _pages[5] = new ReportPage();
            _pages[6] = new HealthPage();
            _pages[7] = new SettingsPage();
            _pages[8] = new CustomServicePage();
            _pages[9] = new SoftwareCenterPage();
            // Pages are added in array order and SetPageOrder gets the same array, so
            // contentPages.SelectedIndex lines up with the nav index.
            for (int i = 0; i < _pages.Length; i++) contentPages.Controls.Add(_pages[i]);
            contentPages.SetPageOrder(_pages);
            contentPages.Titles = "驾驶舱,证照台账,到期日历,提醒待办,换证办理,统计报表,数据体检,设置中心,软件定制服务,应用软件中心";
        }

        private void WireEvents()
        {
            navDashboard.NavClicked += delegate { SelectPage(0); };
            navCerts.NavClicked += delegate { SelectPage(1); };
            navCalendar.NavClicked += delegate { SelectPage(2); };
            navReminders.NavClicked += delegate { SelectPage(3); };
            navChange.NavClicked += delegate { SelectPage(4); };
            navReports.NavClicked += delegate { SelectPage(5); };
            navHealth.NavClicked += delegate { SelectPage(6); };
            navSettings.NavClicked += delegate { SelectPage(7); };
            navCustom.NavClicked += delegate { SelectPage(8); };
            navAppStore.NavClicked += delegate { SelectPage(9); };
            btnOpenSettings.Click += delegate { SelectPage(7); };
            btnNavRegister.Click += delegate { AppServices.ShowRegister(); };

            // 皮肤选择
            cboTheme.Items.Clear();
            cboTheme.Items.AddRange(UITheme.SkinNames);
            // Falls back to the default skin name when there is no config or the stored skin is
            // empty; a name not in SkinNames selects item 0.
            String cur = AppServices.Cfg == null ? "蓝鲸蓝" : AppServices.Cfg.Skin;
            int idx = cboTheme.Items.IndexOf(String.IsNullOrEmpty(cur) ? "蓝鲸蓝" : cur);
            cboTheme.SelectedIndex = idx < 0 ? 0 : idx;
            // Handler attached after the initial SelectedIndex is set, so startup does not call
            // ChangeSkin.
            cboTheme.SelectedIndexChanged += delegate
            {
                if (cboTheme.SelectedItem == null) return;
                AppServices.ChangeSkin(cboTheme.SelectedItem.ToString());
            };

            FormClosing += MainForm_FormClosing;
            // A form resize first recomputes the nav width and top-bar height, then lays out both
            // areas in the new sizes.
            SizeChanged += delegate { UpdateShellMetrics(); LayoutTopBar(); LayoutNav(); };
            topBar.SizeChanged += delegate { LayoutTopBar(); };
            navPanel.SizeChanged += delegate { LayoutNav(); };
            timerRefresh.Start();
        }

        /// <summary>
        /// Logical to physical pixels, e.g. Sc(46) at scale 1.5 is 69.
        /// </summary>
        private int Sc(int v) { return (Int32)Math.Round(v * _scale); }

        private void UpdateShellMetrics()
        {
            // Example at scale 1: a client width of 1280 gives 1280*16/100 = 204, inside 180..232,
            // so nav is 204; a width of 1000 gives 160, clamped to 180. The clamped value then
            // goes through Sc, so it is 306 at scale 1.5.
            if (ClientSize.Width < Sc(400)) return;
            int nav = Sc(Math.Max(NavMinW, Math.Min(NavMaxW, ClientSize.Width * 16 / 100)));
            if (navPanel.Width != nav) navPanel.Width = nav;

            int topH = Sc(TopBarH);
            if (topBar.Height != topH) topBar.Height = topH;
        }

        private void LayoutTopBar()
        {
            if (topBar == null || _layouting) return;
            // Works in logical units and converts back with Sc; below 200 logical pixels the bar
            // is left as it is.
            int w = (Int32)Math.Round(topBar.ClientSize.Width / _scale);   // 顶条可用逻辑宽
            if (w < 200) return;
            _layouting = true;
            try
            {
                int ctrlTop = 11, rowH = RowHConst;
                int x = 20;
                bool logoOn = picBrand.Image != null;          // 去掉标志后标题左移、不留空白
                picBrand.Visible = logoOn;
                // Without an image, the title starts at x = 20 instead of 62.
                if (logoOn) { picBrand.Bounds = new Rectangle(Sc(20), Sc(12), Sc(32), Sc(32)); x = 62; }
                lblTitle.AutoSize = false; lblTitle.TextAlign = ContentAlignment.MiddleLeft;
                int titleW = TextRenderer.MeasureText(lblTitle.Text, lblTitle.Font).Width + 2;
                lblTitle.Bounds = new Rectangle(Sc(x), 0, Sc(titleW), Sc(TopBarH));

                // 右侧工具区（逻辑坐标）：设置按钮 → 皮肤下拉 → 皮肤标签
                int quickX = w - 20 - 104;
                // Right-aligned chain from the right edge, e.g. w = 1280: settings at 1156, skin
                // combo at 1010, skin label at 964.
                int themeX = quickX - 10 - 136;
                int thLblX = themeX - 6 - 40;
                btnOpenSettings.Bounds = new Rectangle(Sc(quickX), Sc(ctrlTop), Sc(104), Sc(rowH));
                cboTheme.Bounds = new Rectangle(Sc(themeX), Sc(ctrlTop), Sc(136), Sc(rowH));
                lblThemeLabel.AutoSize = false; lblThemeLabel.TextAlign = ContentAlignment.MiddleLeft;
                lblThemeLabel.Bounds = new Rectangle(Sc(thLblX), Sc(ctrlTop), Sc(40), Sc(rowH));

                // 标题与右侧控件之间有固定间隔，避免拉伸融合到一起
                int statusX = x + titleW + 18;
                // The status summary fills the gap between the title and the skin label (it ends
                // 16 short of the label) and is hidden when that gap is 160 logical pixels or
                // less.
                int statusRight = thLblX - 16;
                int statusW = statusRight - statusX;
                lblTopStatus.Bounds = new Rectangle(Sc(statusX), 0, Sc(statusW > 0 ? statusW : 0), Sc(TopBarH));
                lblTopStatus.Visible = statusW > 160;   // 过窄时隐藏摘要
            }
            finally { _layouting = false; }
        }

        /// <summary>左侧导航分组布局：按钮等高等间距，默认行高 42；可视高度不足时整体收缩（最小 28）。</summary>
        private void LayoutNav()
        {
            if (navPanel == null || _layouting) return;
            int nw = (Int32)Math.Round(navPanel.ClientSize.Width / _scale);   // 左导航可用逻辑宽
            int nh = (Int32)Math.Round(navPanel.ClientSize.Height / _scale);  // 左导航可用逻辑高
            // Skips tiny sizes that occur during creation or minimise, keeping the last valid
            // layout.
            if (nw < 80 || nh < 200) return;
            _layouting = true;
            try
            {
                int nx = 14, ny = 12;
                SkinNavItem[] certNavs = new[] { navDashboard, navCerts, navCalendar, navReminders, navChange, navReports, navHealth };
                SkinNavItem[] serviceNavs = new[] { navSettings, navCustom, navAppStore };

                // 底部卡片固定在导航区下方，其余高度留给分组菜单。
                int footerY = nh - 14 - 112;
                // The footer card takes the bottom 126 logical pixels (112 card + 14 margin); the
                // menu area ends 2 above it.
                int navViewH = Math.Max(0, footerY - 2);
                int navItemH = 42;                          // 同字体统一行高（常见等间距）
                int navStepNow = 46;                        // 同字体统一行距
                // 70 covers two group headers plus the gaps between them, and the rest is split
                // across ten rows with 4 as spacing. Example nh = 400: footerY 274, view 272,
                // (272-70)/10-4 = 16, clamped to 28, so the step is 32.
                int availableFor20 = (navViewH - 70)/10 - 4;   // 扣分组标题高后，再分摊 10 个按钮
                if(availableFor20 < 42)
                {
                    navItemH = Math.Max(28,Math.Min(42,availableFor20));
                    navStepNow = navItemH + 4;
                }
                // Every menu row is offset by -_navScroll; navScroll is only navViewH tall, so
                // rows scrolled outside it are clipped.
                lblNavGroupCerts.Bounds = new Rectangle(Sc(nx + 4), Sc(ny - _navScroll), Sc(nw - 32), Sc(22));
                ny += 26;
                foreach (SkinNavItem it in certNavs) { it.Bounds = new Rectangle(Sc(nx), Sc(ny - _navScroll), Sc(nw - 28), Sc(navItemH)); ny += navStepNow; }
                ny += 6;
                lblNavGroupServices.Bounds = new Rectangle(Sc(nx + 4), Sc(ny - _navScroll), Sc(nw - 32), Sc(22));
                ny += 26;
                foreach (SkinNavItem it in serviceNavs) { it.Bounds = new Rectangle(Sc(nx), Sc(ny - _navScroll), Sc(nw - 28), Sc(navItemH)); ny += navStepNow; }
                _navStep = navStepNow; _navItemH = navItemH; _navViewH = navViewH;
                // Continuing nh = 400: content ends at 38+7*32+32+3*32 = 390, so _navMax = 390-272
                // = 118. At nh = 664 it ends at 530 within a 536 view, so _navMax is 0 and no
                // scroll bar is shown.
                _navMax = Math.Max(0, ny - navViewH);         // 实际需滚动的上限（内容全在时为 0）
                // Shrinks the offset when a resize reduces the scrollable range.
                if (_navScroll > _navMax) _navScroll = _navMax;

                try
                {
                    File.AppendAllText(Path.Combine(Path.GetTempPath(), "z03_navtrace.txt"),
                        "nw=" + nw + " nh=" + nh + " footerY=" + footerY + " viewH=" + navViewH + " itemH=" + navItemH +
                        " step=" + navStepNow + " end=" + ny + " max=" + _navMax + " scroll=" + _navScroll +
                        " scale=" + _scale.ToString("0.##") + " navH=" + navPanel.ClientSize.Height + "\r\n");
                }
                catch { }

                // 滚动条预留右侧空间（按钮窄一点），下方卡片不受影响
                int barW = nw - 28 - (_navMax > 0 ? 12 : 0);
                // Rows were first placed at full width; when scrolling is needed they are narrowed
                // by 12 so the bar at nw-16 does not cover them.
                if (_navMax > 0)
                {
                    lblNavGroupCerts.Width = Sc(barW - 4); lblNavGroupServices.Width = Sc(barW - 4);
                    foreach (SkinNavItem it in certNavs) it.Width = Sc(barW);
                    foreach (SkinNavItem it in serviceNavs) it.Width = Sc(barW);
                }
                navScroll.Bounds = new Rectangle(0, 0, Sc(nw), Sc(navViewH));

                int cw = nw - 28;
                // Footer coordinates are relative to the card, so the card's own rows stay fixed
                // and never move with _navScroll.
                cardNavFooter.Bounds = new Rectangle(Sc(nx), Sc(footerY), Sc(cw), Sc(112));
                lblNavVersion.Bounds = new Rectangle(Sc(12), Sc(10), Sc(cw - 24), Sc(20));
                lblNavLicense.Bounds = new Rectangle(Sc(12), Sc(32), Sc(cw - 24), Sc(32));
                btnNavRegister.Bounds = new Rectangle(Sc(12), Sc(68), Sc(cw - 24), Sc(32));

                if (_navMax > 0)
                {
                    _navSb.Visible = true;
                    _navSb.Bounds = new Rectangle(Sc(nw - 16), Sc(6), Sc(14), Sc(Math.Max(20, navViewH - 12)));
                    _navSb.Minimum = 0; _navSb.Maximum = _navMax;
                    _navSb.LargeChange = Math.Max(1, navViewH);   // 翻页 = 一屏可视高度
                    _navSb.SmallChange = navStepNow;      // 方向键/鼠标滚轮 = 整行
                    // Value is not pushed back while the user drags, so the thumb does not jump
                    // under the mouse.
                    if (!_navSb.Dragging) _navSb.Value = _navScroll;
                }
                else _navSb.Visible = false;
            }
            finally { _layouting = false; }
        }

        private void SetNavScroll(int v)
        {
            // Clamps to 0.._navMax; the equality check stops the loop where LayoutNav sets
            // _navSb.Value, which raises ValueChanged and calls back here.
            v = Math.Max(0, Math.Min(_navMax, v));
            if (v == _navScroll) return;
            _navScroll = v; LayoutNav();
        }
        public bool PreFilterMessage(ref Message m)
        {
            // Handles only mouse-wheel messages (0x020A), and only while the nav can scroll and
            // the cursor is over the nav view; everything else passes through.
            if (m.Msg != 0x020A || _navMax <= 0 || navScroll == null) return false;
            Rectangle r = navScroll.RectangleToScreen(navScroll.ClientRectangle);
            if (!r.Contains(Control.MousePosition)) return false;
            // The wheel delta is the signed high word of WParam; one 120 notch moves one row, e.g.
            // delta +120 with step 46 scrolls up by 46. Smaller deltas divide to zero and do not
            // scroll, but the message is still consumed.
            int delta = (Int16)((long)m.WParam >> 16);
            SetNavScroll(_navScroll - (delta / 120) * _navStep);
            return true;
        }

        /// <summary>点击导航/快捷跳转后把对应按钮自动滚进可见区。</summary>
        private void EnsureNavVisible(int index)
        {
            if (_navMax <= 0 || index < 0 || index > 9) return;
            // Mirrors LayoutNav's positions: the first group starts at 12+26 = 38, and the second
            // at 38+7*step+6+26 = 70+7*step.
            int y = index < 7 ? 38 + index * _navStep : 70 + 7 * _navStep + (index - 7) * _navStep;
            int bottom = y + _navItemH;
            // Scrolls just far enough: the item's top edge is aligned to the top, or its bottom
            // edge to the bottom of the view.
            if (y - _navScroll < 0) SetNavScroll(y);
            else if (bottom - _navScroll > _navViewH) SetNavScroll(bottom - _navViewH);
        }

        public int CurrentPage { get { return _current; } }

        /// <summary>按名称/序号打开页面。</summary>
        public void SelectPageByName(String name)
        {
            if (String.IsNullOrEmpty(name)) return;
            int i;
            // A numeric string in range selects by index; otherwise the first name in table order
            // wins, matched exactly or as a substring in either direction, so "软件" opens index 8,
            // not 9. Input with no match does nothing.
            if (Int32.TryParse(name, out i) && i >= 0 && i < PageNames.Length) { SelectPage(i); return; }
            for (int k = 0; k < PageNames.Length; k++)
            {
                if (PageNames[k] == name || PageNames[k].Contains(name) || name.Contains(PageNames[k]))
                { SelectPage(k); return; }
            }
        }

        public void SelectPage(int index)
        {
            // Out-of-range indices are ignored; the -1 start value is never passed on.
            if (index < 0 || index >= _pages.Length) return;
            for (int i = 0; i < _navs.Length; i++) _navs[i].Selected = (i == index);
            // 跳转到已滚出可视区的项目时，先滚入可视区
            EnsureNavVisible(index);
            contentPages.SelectedIndex = index;
            _current = index;
            ShellPage p = _pages[index];
            if (p == null) return;
            // A page failure is logged so the status text still updates afterwards.
            try { p.RefreshData(); p.Relayout(); }
            catch (Exception ex) { LogHelper.Warn("页面刷新失败: " + ex.Message); }
            UpdateStatus();
        }

        public void RefreshAllPages()
        {
            for (int i = 0; i < _pages.Length; i++)
            {
                if (_pages[i] == null) continue;
                // Each page is themed before it reloads data, and one failing page does not stop
                // the rest.
                try { _pages[i].ReapplyTheme(); _pages[i].RefreshData(); }
                catch (Exception ex) { LogHelper.Warn("页面刷新失败: " + ex.Message); }
            }
            ApplyShellTheme();
            UpdateStatus();
        }

        private void TimerRefresh_Tick(Object sender, EventArgs e) { UpdateStatus(); }

        private void ApplyShellTheme()
        {
            // The scale is refreshed before the layout calls at the end, so they use the current
            // DPI factor.
            _scale = UiDpi.Factor(this);
            if (_scale <= 0f) _scale = 1f;
            UITheme.Apply(this);
            UiPolish.Apply(this);
            topBar.BackColor = UITheme.Current.Surface;
            navPanel.BackColor = UITheme.Current.Surface;
            navScroll.BackColor = UITheme.Current.Surface;
            contentPages.BackColor = UITheme.Current.AppBg;
            BackColor = UITheme.Current.AppBg;
            // 顶栏标题不压暗：标题保持深色高辨识
            lblTitle.Style = SkinLabelStyle.Primary;
            lblTopStatus.Style = SkinLabelStyle.Muted;
            lblThemeLabel.Style = SkinLabelStyle.Primary;
            lblNavGroupCerts.Style = SkinLabelStyle.Muted;
            lblNavGroupServices.Style = SkinLabelStyle.Muted;
            lblNavVersion.Style = SkinLabelStyle.Muted;
            lblNavLicense.Style = SkinLabelStyle.Muted;
            LayoutTopBar();
            LayoutNav();
            Invalidate(true);
        }

        /// <summary>
        /// Runs after each page switch, theme refresh and 30-second timer tick; any service
        /// exception is only logged, leaving the old text in place.
        /// </summary>
        private void UpdateStatus()
        {
            try
            {
                int total = CertificateService.TotalCount();
                int unread = TodoService.UnreadCount();
                int overdue = TodoService.OverdueCount();
                String skin = AppServices.Cfg == null ? String.Empty : AppServices.Cfg.Skin;
                lblTopStatus.Text = "证照 " + total + " 本 · 未读待办 " + unread + " 条" + (overdue > 0 ? "（逾期 " + overdue + "）" : "") +
                    " · 皮肤 " + skin;                             // 缩放放大时摘要会被裁切 → AutoEllipsis
                lblNavLicense.Text = LicenseService.Summary;
            }
            catch (Exception ex) { LogHelper.Warn("刷新状态栏失败: " + ex.Message); }
        }

        private void MainForm_FormClosing(Object sender, FormClosingEventArgs e)
        {
            // Either flag skips the tray logic, so the close goes ahead.
            if (ForceClose || Program.ForceExit) return;
            // 按设置决定：最小化到托盘继续后台提醒 / 或真正退出
            if (AppServices.Cfg != null && AppServices.Cfg.MinimizeToTray && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                if (AppServices.Tray != null) AppServices.Tray.NotifySilent("已最小化到托盘，后台继续检查到期提醒。双击托盘图标可恢复。");
            }
        }

        protected override void Dispose(bool disposing)
        {
            // components owns timerRefresh, so disposing it stops the timer.
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates and docks all controls. topBar is added last, so it is docked first and spans
        /// the full width, with navPanel to the left under it and contentPages filling the rest.
        /// AutoScaleMode is None because scaling is done by hand through Sc, and the sizes set here
        /// are only starting values that the layout methods replace.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            topBar = new Panel();
            picBrand = new PictureBox();
            lblTitle = new SkinLabel();
            lblTopStatus = new SkinLabel();
            lblThemeLabel = new SkinLabel();
            cboTheme = new SkinComboBox();
            btnOpenSettings = new SkinButton();
            navPanel = new Panel();
            navScroll = new Panel();
            lblNavGroupCerts = new SkinLabel();
            lblNavGroupServices = new SkinLabel();
            navDashboard = new SkinNavItem();
            navCerts = new SkinNavItem();
            navReminders = new SkinNavItem();
            navReports = new SkinNavItem();
            navSettings = new SkinNavItem();
            navCustom = new SkinNavItem();
            navAppStore = new SkinNavItem();
            navCalendar = new SkinNavItem();
            navHealth = new SkinNavItem();
            navChange = new SkinNavItem();
            cardNavFooter = new SkinCard();
            lblNavVersion = new SkinLabel();
            lblNavLicense = new SkinLabel();
            btnNavRegister = new SkinButton();
            contentPages = new SkinPageControl();
            timerRefresh = new Timer(components);
            topBar.SuspendLayout();
            navPanel.SuspendLayout();
            navScroll.SuspendLayout();
            cardNavFooter.SuspendLayout();
            SuspendLayout();

            // 顶栏
            topBar.Dock = DockStyle.Top;
            topBar.Height = TopBarH;
            topBar.Controls.Add(picBrand);
            topBar.Controls.Add(lblTitle);
            topBar.Controls.Add(lblTopStatus);
            topBar.Controls.Add(lblThemeLabel);
            topBar.Controls.Add(cboTheme);
            topBar.Controls.Add(btnOpenSettings);

            picBrand.SizeMode = PictureBoxSizeMode.Zoom;
            picBrand.BackColor = Color.Transparent;
            picBrand.TabStop = false;
            picBrand.Size = new Size(32, 32);

            lblTitle.AutoSize = false;
            lblTitle.Style = SkinLabelStyle.Primary;
            lblTitle.Tag = SkinLabelStyle.Primary;
            lblTitle.Text = "无忧证照管理系统 · 证照全生命周期管理平台";
            lblTitle.TextAlign = ContentAlignment.MiddleLeft;

            lblTopStatus.AutoSize = false;
            lblTopStatus.Style = SkinLabelStyle.Muted;
            lblTopStatus.Tag = SkinLabelStyle.Muted;
            lblTopStatus.TextAlign = ContentAlignment.MiddleLeft;
            lblTopStatus.AutoEllipsis = true;
            lblTopStatus.Text = String.Empty;

            lblThemeLabel.AutoSize = false;
            lblThemeLabel.Style = SkinLabelStyle.Primary;
            lblThemeLabel.Tag = SkinLabelStyle.Primary;
            lblThemeLabel.Text = "皮肤";
            lblThemeLabel.TextAlign = ContentAlignment.MiddleLeft;

            cboTheme.Font = UITheme.InputFont;
            cboTheme.Cursor = Cursors.Hand;

            btnOpenSettings.Text = "⚙ 设置";
            btnOpenSettings.SkinStyle = SkinButton.SkinButtonStyle.Primary;
            btnOpenSettings.CornerRadius = 8;
            btnOpenSettings.Font = UITheme.ButtonFont;
            btnOpenSettings.Cursor = Cursors.Hand;

            // 左侧导航
            navPanel.Dock = DockStyle.Left;
            navPanel.Width = 208;
            navScroll.Controls.Add(lblNavGroupCerts);
            navScroll.Controls.Add(lblNavGroupServices);
            navScroll.Controls.Add(navDashboard);
            navScroll.Controls.Add(navCerts);
            navScroll.Controls.Add(navCalendar);
            navScroll.Controls.Add(navReminders);
            navScroll.Controls.Add(navChange);
            navScroll.Controls.Add(navReports);
            navScroll.Controls.Add(navHealth);
            navScroll.Controls.Add(navSettings);
            navScroll.Controls.Add(navCustom);
            navScroll.Controls.Add(navAppStore);
            navPanel.Controls.Add(navScroll);
            navPanel.Controls.Add(cardNavFooter);

            lblNavGroupCerts.AutoSize = false;
            lblNavGroupCerts.Style = SkinLabelStyle.Muted;
            lblNavGroupCerts.Tag = SkinLabelStyle.Muted;
            lblNavGroupCerts.Text = "证照管理";

            lblNavGroupServices.AutoSize = false;
            lblNavGroupServices.Style = SkinLabelStyle.Muted;
            lblNavGroupServices.Tag = SkinLabelStyle.Muted;
            lblNavGroupServices.Text = "扩展与服务";

            navDashboard.Caption = "驾驶舱";
            navDashboard.IconText = "🏠";
            navCerts.Caption = "证照台账";
            navCerts.IconText = "📋";
            navCalendar.Caption = "到期日历";
            navCalendar.IconText = "📅";
            navReminders.Caption = "提醒待办";
            navReminders.IconText = "🔔";
            navChange.Caption = "换证办理";
            navChange.IconText = "🗂";
            navReports.Caption = "统计报表";
            navReports.IconText = "📊";
            navHealth.Caption = "数据体检";
            navHealth.IconText = "🩺";
            navSettings.Caption = "设置中心";
            navSettings.IconText = "⚙";
            navCustom.Caption = "软件定制服务";
            navCustom.IconText = "🛠";
            navAppStore.Caption = "应用软件中心";
            navAppStore.IconText = "🧰";
            SkinNavItem[] allNavs = new[] { navDashboard, navCerts, navCalendar, navReminders, navChange, navReports, navHealth, navSettings, navCustom, navAppStore };
            foreach (SkinNavItem it in allNavs)
            {
                it.Font = UITheme.DefaultFont;
                it.Cursor = Cursors.Hand;
                it.Selected = false;
            }

            // 导航底部卡片
            cardNavFooter.Controls.Add(lblNavVersion);
            cardNavFooter.Controls.Add(lblNavLicense);
            cardNavFooter.Controls.Add(btnNavRegister);

            lblNavVersion.AutoSize = false;
            lblNavVersion.Style = SkinLabelStyle.Muted;
            lblNavVersion.Tag = SkinLabelStyle.Muted;
            lblNavVersion.Text = "版本 1.0.5";

            lblNavLicense.AutoSize = false;
            lblNavLicense.Style = SkinLabelStyle.Muted;
            lblNavLicense.Tag = SkinLabelStyle.Muted;
            lblNavLicense.TextAlign = ContentAlignment.TopLeft;
            lblNavLicense.Text = "未注册";

            btnNavRegister.Text = "注册授权";
            btnNavRegister.SkinStyle = SkinButton.SkinButtonStyle.Primary;
            btnNavRegister.CornerRadius = 8;
            btnNavRegister.Font = UITheme.ButtonFont;
            btnNavRegister.Cursor = Cursors.Hand;

            // 内容页
            contentPages.Dock = DockStyle.Fill;
            contentPages.ShowTabHeader = false;
            contentPages.BackColor = UITheme.Current.AppBg;

            timerRefresh.Interval = 30000;
            timerRefresh.Tick += TimerRefresh_Tick;

            // 窗体
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(1280, 720);
            MinimumSize = new Size(1040, 660);
            StartPosition = FormStartPosition.CenterScreen;
            Text = "无忧证照管理系统 V1.0.5";
            Font = UITheme.DefaultFont;
            BackColor = UITheme.Current.AppBg;
            Controls.Add(contentPages);
            Controls.Add(navPanel);
            Controls.Add(topBar);
            topBar.ResumeLayout(false);
            navPanel.ResumeLayout(false);
            navScroll.ResumeLayout(false);
            cardNavFooter.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
