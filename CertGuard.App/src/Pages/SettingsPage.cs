/*
 * Edits the shared configuration object `AppServices.Cfg` and runs backup, demo-data, update and
 * license actions from four cards. `RefreshData` copies config values into the controls while
 * `_loading` is set. Each toggle, combo and text-box change then routes back through `Save`, which
 * copies the controls into the same object and persists it. The flag keeps the load itself from
 * being saved back as edits. `LayoutPage` arranges the cards in a two-by-two grid or a scrolling
 * single column and hands each card's interior to its own `Layout*` method.
 */
using System;
using System.Data.SQLite;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using CertGuard.Core.Configuration;
using CertGuard.Core.Data;
using CertGuard.Core.Services;
using DeskUi;

namespace CertGuard.App.Pages
{
    /// <summary>
    /// 设置中心（主入口）：到期/提醒规则、启动与常驻、数据/备份/演示、关于/授权/升级。
    /// </summary>
    public sealed class SettingsPage : ShellPage
    {
        /// <summary>
        /// True only while `RefreshData` is pushing config values into controls. `Save` and the
        /// auto-run handler return early while it is set, so the change events fired by those
        /// programmatic `Checked`, `SelectedIndex` and `Text` assignments are not written back as
        /// user edits.
        /// </summary>
        private bool _loading;

        // 到期与提醒
        private readonly SkinCard _cardRemind = MkCard();
        private readonly SkinLabel _lblRemindTitle = MkLabel("到期与提醒", SkinLabelStyle.SectionTitle);
        private readonly SkinLabel _lblUrgent = MkLabel("严重临期 ≤", SkinLabelStyle.Small);
        private readonly SkinLabel _lblSoon = MkLabel("临近 ≤", SkinLabelStyle.Small);
        private readonly SkinLabel _lblApproach = MkLabel("接近 ≤", SkinLabelStyle.Small);
        private readonly SkinLabel _lblMakeup = MkLabel("补算天数", SkinLabelStyle.Small);
        /// <summary>
        /// Fixed choices for the day thresholds. A stored value that is not in a list gets appended
        /// by `SetCombo` during load, so the combo can still show it instead of losing the
        /// selection.
        /// </summary>
        private readonly SkinComboBox _cboUrgent = MkCombo(new[] { "3", "7", "15", "30" });
        private readonly SkinComboBox _cboSoon = MkCombo(new[] { "30", "60", "90" });
        private readonly SkinComboBox _cboApproach = MkCombo(new[] { "90", "120", "180", "365" });
        private readonly SkinComboBox _cboMakeup = MkCombo(new[] { "30", "60", "90", "120", "180" });
        private readonly SkinLabel _lblTimes = MkLabel("每日检查时刻", SkinLabelStyle.Small);
        private readonly SkinTextBox _txtTimes = MkText("08:30,13:30");
        private readonly SkinLabel _lblQuiet = MkLabel("免打扰", SkinLabelStyle.Small);
        private readonly SkinTextBox _txtQuietFrom = MkText("22:00");
        private readonly SkinTextBox _txtQuietTo = MkText("08:00");
        private readonly SkinLabel _lblSound = MkLabel("声音提醒", SkinLabelStyle.Small);
        private readonly SkinToggleSwitch _tglSound = MkToggle();
        private readonly SkinLabel _lblPopup = MkLabel("置顶弹窗提醒", SkinLabelStyle.Small);
        private readonly SkinToggleSwitch _tglPopup = MkToggle();
        /// <summary>
        /// Empty at construction; `RefreshData` fills this and the other empty labels on every
        /// refresh.
        /// </summary>
        private readonly SkinLabel _lblRemindHint = MkLabel(string.Empty, SkinLabelStyle.Muted);

        // 启动与常驻
        private readonly SkinCard _cardStart = MkCard();
        private readonly SkinLabel _lblStartTitle = MkLabel("启动与常驻", SkinLabelStyle.SectionTitle);
        private readonly SkinLabel _lblAutoRun = MkLabel("开机自动启动", SkinLabelStyle.Small);
        private readonly SkinToggleSwitch _tglAutoRun = MkToggle();
        private readonly SkinLabel _lblTray = MkLabel("关闭窗口时最小化到托盘", SkinLabelStyle.Small);
        private readonly SkinToggleSwitch _tglTray = MkToggle();
        private readonly SkinLabel _lblStartMin = MkLabel("启动时直接最小化到托盘", SkinLabelStyle.Small);
        private readonly SkinToggleSwitch _tglStartMin = MkToggle();
        private readonly SkinButton _btnWizard = MkButton("重新运行使用向导", SkinButton.SkinButtonStyle.Normal);
        private readonly SkinLabel _lblStartHint = MkLabel(
            "软件常驻托盘，关闭主界面不会退出；在托盘图标右键菜单可退出或重新打开。\r\n" +
            "开机自启写入当前用户注册表 Run 项，不需要管理员权限。",
            SkinLabelStyle.Muted);

        // 数据与备份
        private readonly SkinCard _cardData = MkCard();
        private readonly SkinLabel _lblDataTitle = MkLabel("数据与备份", SkinLabelStyle.SectionTitle);
        private readonly SkinLabel _lblAutoBackup = MkLabel("自动备份", SkinLabelStyle.Small);
        private readonly SkinToggleSwitch _tglAutoBackup = MkToggle();
        private readonly SkinLabel _lblKeep = MkLabel("保留份数", SkinLabelStyle.Small);
        private readonly SkinComboBox _cboKeep = MkCombo(new[] { "5", "10", "20", "30", "50" });
        private readonly SkinLabel _lblBackupDir = MkLabel("备份目录", SkinLabelStyle.Small);
        private readonly SkinTextBox _txtBackupDir = MkText("默认在用户数据目录下的 backups");
        private readonly SkinButton _btnBrowseDir = MkButton("浏览…", SkinButton.SkinButtonStyle.Normal);
        private readonly SkinButton _btnBackupNow = MkButton("立即备份", SkinButton.SkinButtonStyle.Primary);
        private readonly SkinButton _btnOpenDir = MkButton("打开备份目录", SkinButton.SkinButtonStyle.Normal);
        private readonly SkinButton _btnCleanOld = MkButton("清理旧备份", SkinButton.SkinButtonStyle.Normal);
        private readonly SkinButton _btnDemoSeed = MkButton("生成演示数据", SkinButton.SkinButtonStyle.Normal);
        private readonly SkinButton _btnDemoClear = MkButton("清除演示数据", SkinButton.SkinButtonStyle.Normal);
        private readonly SkinLabel _lblDataHint = MkLabel(string.Empty, SkinLabelStyle.Muted);

        // 关于与授权
        private readonly SkinCard _cardAbout = MkCard();
        private readonly SkinLabel _lblAboutTitle = MkLabel("关于与授权", SkinLabelStyle.SectionTitle);
        private readonly SkinLabel _lblVersion = MkLabel(string.Empty, SkinLabelStyle.Small);
        private readonly SkinLabel _lblLicense = MkLabel(string.Empty, SkinLabelStyle.Small);
        private readonly SkinLabel _lblMachine = MkLabel(string.Empty, SkinLabelStyle.Muted);
        private readonly SkinButton _btnRegister = MkButton("注册授权", SkinButton.SkinButtonStyle.Primary);
        private readonly SkinButton _btnAbout = MkButton("关于软件", SkinButton.SkinButtonStyle.Normal);
        private readonly SkinButton _btnUpdate = MkButton("检测新版本", SkinButton.SkinButtonStyle.Normal);
        private readonly SkinLabel _lblAboutHint = MkLabel(string.Empty, SkinLabelStyle.Muted);

        /// <summary>
        /// Nests each control under its card in card order. Positions are assigned later by
        /// `LayoutPage`, not here. `Wire` runs last so every handler attaches to controls that
        /// already exist.
        /// </summary>
        public SettingsPage()
        {
            Controls.Add(_cardRemind);
            _cardRemind.Controls.Add(_lblRemindTitle);
            _cardRemind.Controls.Add(_lblUrgent);
            _cardRemind.Controls.Add(_cboUrgent);
            _cardRemind.Controls.Add(_lblSoon);
            _cardRemind.Controls.Add(_cboSoon);
            _cardRemind.Controls.Add(_lblApproach);
            _cardRemind.Controls.Add(_cboApproach);
            _cardRemind.Controls.Add(_lblMakeup);
            _cardRemind.Controls.Add(_cboMakeup);
            _cardRemind.Controls.Add(_lblTimes);
            _cardRemind.Controls.Add(_txtTimes);
            _cardRemind.Controls.Add(_lblQuiet);
            _cardRemind.Controls.Add(_txtQuietFrom);
            _cardRemind.Controls.Add(_txtQuietTo);
            _cardRemind.Controls.Add(_lblSound);
            _cardRemind.Controls.Add(_tglSound);
            _cardRemind.Controls.Add(_lblPopup);
            _cardRemind.Controls.Add(_tglPopup);
            _cardRemind.Controls.Add(_lblRemindHint);
            _lblRemindHint.TextAlign = ContentAlignment.TopLeft;

            Controls.Add(_cardStart);
            _cardStart.Controls.Add(_lblStartTitle);
            _cardStart.Controls.Add(_lblAutoRun);
            _cardStart.Controls.Add(_tglAutoRun);
            _cardStart.Controls.Add(_lblTray);
            _cardStart.Controls.Add(_tglTray);
            _cardStart.Controls.Add(_lblStartMin);
            _cardStart.Controls.Add(_tglStartMin);
            _cardStart.Controls.Add(_btnWizard);
            _cardStart.Controls.Add(_lblStartHint);
            _lblStartHint.TextAlign = ContentAlignment.TopLeft;

            Controls.Add(_cardData);
            _cardData.Controls.Add(_lblDataTitle);
            _cardData.Controls.Add(_lblAutoBackup);
            _cardData.Controls.Add(_tglAutoBackup);
            _cardData.Controls.Add(_lblKeep);
            _cardData.Controls.Add(_cboKeep);
            _cardData.Controls.Add(_lblBackupDir);
            _cardData.Controls.Add(_txtBackupDir);
            _cardData.Controls.Add(_btnBrowseDir);
            _cardData.Controls.Add(_btnBackupNow);
            _cardData.Controls.Add(_btnOpenDir);
            _cardData.Controls.Add(_btnCleanOld);
            _cardData.Controls.Add(_btnDemoSeed);
            _cardData.Controls.Add(_btnDemoClear);
            _cardData.Controls.Add(_lblDataHint);
            _lblDataHint.TextAlign = ContentAlignment.TopLeft;

            Controls.Add(_cardAbout);
            _cardAbout.Controls.Add(_lblAboutTitle);
            _cardAbout.Controls.Add(_lblVersion);
            _cardAbout.Controls.Add(_lblLicense);
            _cardAbout.Controls.Add(_lblMachine);
            _cardAbout.Controls.Add(_btnRegister);
            _cardAbout.Controls.Add(_btnAbout);
            _cardAbout.Controls.Add(_btnUpdate);
            _cardAbout.Controls.Add(_lblAboutHint);
            _lblMachine.TextAlign = ContentAlignment.TopLeft;
            _lblAboutHint.TextAlign = ContentAlignment.TopLeft;

            Wire();
        }

        /// <summary>
        /// Toggles and combos save on every change, but text boxes save only on `Leave`, so typing
        /// a time or path does not persist half-entered text on each keystroke.
        /// </summary>
        private void Wire()
        {
            _tglSound.CheckedChanged += delegate { Save(); };
            _tglPopup.CheckedChanged += delegate { Save(); };
            _tglTray.CheckedChanged += delegate { Save(); };
            _tglStartMin.CheckedChanged += delegate { Save(); };
            _tglAutoBackup.CheckedChanged += delegate { Save(); };
            // Besides the guard, this handler calls `SetStartup` and sets `StartWithWindows`
            // itself, because `Save` does not copy the auto-run toggle into the config. Without
            // these two lines the toggle would change nothing.
            _tglAutoRun.CheckedChanged += delegate
            {
                if (_loading) return;
                AppServices.SetStartup(_tglAutoRun.Checked);
                AppServices.Cfg.StartWithWindows = _tglAutoRun.Checked;
                Save();
            };
            _cboUrgent.SelectedIndexChanged += delegate { Save(); };
            _cboSoon.SelectedIndexChanged += delegate { Save(); };
            _cboApproach.SelectedIndexChanged += delegate { Save(); };
            _cboMakeup.SelectedIndexChanged += delegate { Save(); };
            _cboKeep.SelectedIndexChanged += delegate { Save(); };
            // Check times, quiet-hour bounds and the backup directory are free text; `Save` stores
            // them trimmed but does not validate their format.
            _txtTimes.Leave += delegate { Save(); };
            _txtQuietFrom.Leave += delegate { Save(); };
            _txtQuietTo.Leave += delegate { Save(); };
            _txtBackupDir.Leave += delegate { Save(); };

            _btnBrowseDir.Click += delegate { BrowseDir(); };
            _btnBackupNow.Click += delegate { BackupNow(); };
            // The backup root is created if it is missing so Explorer opens an existing folder.
            // The path is wrapped in quotes so a directory with spaces reaches explorer.exe as one
            // argument. Any exception is shown in a message box rather than propagated out of the
            // click.
            _btnOpenDir.Click += delegate
            {
                try
                {
                    var dir = BackupService.Root(AppServices.Cfg);
                    if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    Process.Start("explorer.exe", "\"" + dir + "\"");
                }
                catch (Exception ex) { SkinMessageBox.Show("打开目录失败：" + ex.Message); }
            };
            // `PurgeOld` returns how many backups it deleted. `RefreshData` must run before the
            // hint is set, because it rewrites `_lblDataHint` itself and would erase the result
            // message.
            _btnCleanOld.Click += delegate
            {
                int removed = BackupService.PurgeOld(AppServices.Cfg);
                RefreshData();
                _lblDataHint.Text = removed > 0 ? "已清理 " + removed + " 个超出保留份数的旧备份。" : "没有需要清理的旧备份。";
            };
            _btnDemoSeed.Click += delegate { SeedDemo(); };
            _btnDemoClear.Click += delegate { ClearDemo(); };
            _btnWizard.Click += delegate { AppServices.ShowWizard(); };
            _btnRegister.Click += delegate { AppServices.ShowRegister(); };
            _btnAbout.Click += delegate { AppServices.ShowAbout(); };
            // Hands the hosting form and the button to `CheckUpdate`; the check runs from there,
            // not on this page.
            _btnUpdate.Click += delegate { AppServices.CheckUpdate(FindForm(), _btnUpdate); };
            SkinScrollHost.Attach(this);
        }

        /// <summary>
        /// Two columns need each card at least 394 wide. For example, w=800 gives
        /// half=(800-12)/2=394 and a grid, while w=798 gives half=393 and falls back to the single
        /// scrolling column.
        /// </summary>
        protected override void LayoutPage(int w, int h)
        {
            int half = (w - 12) / 2;
            // 窗口过窄时改为单列 + 页面滚动
            if (half < 394)
            {
                AutoScroll = true;
                AutoScrollPosition = new Point(0, 0);
                int cards = w;
                int y = 16;
                // Fixed card heights are just tall enough for each card's content. For example,
                // `LayoutRemind` ends its rows at y=242, leaving 292-242-12=38 for the hint.
                int hR = 292, hS = 268, hD = 312, hA = 224;
                Place(_cardRemind, 16, y, cards, hR); LayoutRemind(cards, hR); y += hR + 12;
                Place(_cardStart, 16, y, cards, hS); LayoutStart(cards, hS); y += hS + 12;
                Place(_cardData, 16, y, cards, hD); LayoutData(cards, hD); y += hD + 12;
                Place(_cardAbout, 16, y, cards, hA); LayoutAbout(cards, hA); y += hA + 16;
                // The running total reaches 16+304+280+324+240=1164; that total, passed through
                // `Sc`, becomes the minimum scroll height so the last card can be reached.
                AutoScrollMinSize = new Size(0, Sc(y));
            }
            else
            {
                AutoScroll = false;
                AutoScrollMinSize = new Size(0, 0);
                // In grid mode each card takes half the height. For example, h=600 and w=800 give
                // cardH=294, second row at y=322 and second column at x=16+394+12=422; scrolling
                // is switched off and its minimum size cleared.
                int cardH = (h - 12) / 2;
                int col2 = 16 + half + 12;
                int row2 = 16 + cardH + 12;
                Place(_cardRemind, 16, 16, half, cardH); LayoutRemind(half, cardH);
                Place(_cardStart, col2, 16, half, cardH); LayoutStart(half, cardH);
                Place(_cardData, 16, row2, half, cardH); LayoutData(half, cardH);
                Place(_cardAbout, col2, row2, half, cardH); LayoutAbout(half, cardH);
            }
        }

        /// <summary>
        /// The right column starts at the midpoint of the inner width but never left of x=218. The
        /// left combo ends at 114+92=206, so the two columns cannot overlap. For example, cw=394
        /// gives half=175, and 203 is raised to 218; cw=600 gives col2=306.
        /// </summary>
        private void LayoutRemind(int cw, int ch)
        {
            Place(_lblRemindTitle, 16, 12, cw - 32, 26);
            int inner = cw - 32 - 12;
            int half = Math.Max(1, inner / 2);
            int col2 = Math.Max(16 + half + 12, 218);
            int y = 46;
            Place(_lblUrgent, 16, y, 96, 34); Place(_cboUrgent, 114, y, 92, 34);
            Place(_lblSoon, col2, y, 64, 34); Place(_cboSoon, col2 + 68, y, 92, 34);
            y += 40;
            Place(_lblApproach, 16, y, 96, 34); Place(_cboApproach, 114, y, 92, 34);
            Place(_lblMakeup, col2, y, 64, 34); Place(_cboMakeup, col2 + 68, y, 92, 34);
            y += 40;
            // The check-times box stretches to cw-130, ending 16 pixels before the card's right
            // edge.
            Place(_lblTimes, 16, y, 96, 34); Place(_txtTimes, 114, y, cw - 130, 34);
            y += 40;
            // Quiet hours use two fixed-width boxes, start then end, side by side.
            Place(_lblQuiet, 16, y, 96, 34); Place(_txtQuietFrom, 114, y, 92, 34); Place(_txtQuietTo, 214, y, 92, 34);
            y += 40;
            Place(_lblSound, 16, y, 96, 34); Place(_tglSound, 114, y + 6, 40, 22);
            Place(_lblPopup, col2, y, 92, 34); Place(_tglPopup, col2 + 96, y + 6, 40, 22);
            y += 36;
            // The hint takes whatever height is left after the rows, minus a 12-pixel bottom
            // margin; a card shorter than its rows would give it a zero or negative height.
            Place(_lblRemindHint, 16, y, cw - 32, ch - y - 12);
        }

        private void LayoutStart(int cw, int ch)
        {
            Place(_lblStartTitle, 16, 12, cw - 32, 26);
            int y = 50;
            // Toggles are right-aligned at cw-56, and each label gets the width left of them, so
            // long labels have the whole row.
            Place(_lblAutoRun, 16, y, cw - 80, 34); Place(_tglAutoRun, cw - 56, y + 6, 40, 22);
            y += 42;
            Place(_lblTray, 16, y, cw - 80, 34); Place(_tglTray, cw - 56, y + 6, 40, 22);
            y += 42;
            Place(_lblStartMin, 16, y, cw - 80, 34); Place(_tglStartMin, cw - 56, y + 6, 40, 22);
            y += 44;
            Place(_btnWizard, 16, y, 148, 34);
            y += 42;
            Place(_lblStartHint, 16, y, cw - 32, ch - y - 12);
        }

        private void LayoutData(int cw, int ch)
        {
            Place(_lblDataTitle, 16, 12, cw - 32, 26);
            int inner = cw - 32 - 12;
            int half = Math.Max(1, inner / 2);
            int col2 = Math.Max(16 + half + 12, 218);
            int y = 50;
            Place(_lblAutoBackup, 16, y, 96, 34); Place(_tglAutoBackup, 114, y + 6, 40, 22);
            Place(_lblKeep, col2, y, 64, 34); Place(_cboKeep, col2 + 68, y, 92, 34);
            y += 42;
            // The Browse button is pinned to the right edge at cw-92. The path box fills the gap
            // between the 92-pixel label column and the button, with 8 pixels spacing; cw=394
            // gives it 202 pixels.
            Place(_lblBackupDir, 16, y, 72, 34); Place(_btnBrowseDir, cw - 16 - 76, y, 76, 34);
            Place(_txtBackupDir, 92, y, cw - 16 - 76 - 8 - 92, 34);
            y += 46;
            // Action buttons use fixed x positions and do not scale with the card width.
            Place(_btnBackupNow, 16, y, 100, 34); Place(_btnOpenDir, 124, y, 112, 34); Place(_btnCleanOld, 244, y, 100, 34);
            y += 42;
            Place(_btnDemoSeed, 16, y, 120, 34); Place(_btnDemoClear, 144, y, 120, 34);
            y += 42;
            Place(_lblDataHint, 16, y, cw - 32, ch - y - 10);
        }

        private void LayoutAbout(int cw, int ch)
        {
            Place(_lblAboutTitle, 16, 12, cw - 32, 26);
            int y = 48;
            Place(_lblVersion, 16, y, cw - 32, 24); y += 26;
            Place(_lblLicense, 16, y, cw - 32, 24); y += 26;
            Place(_lblMachine, 16, y, cw - 32, 22); y += 30;
            Place(_btnRegister, 16, y, 104, 34); Place(_btnAbout, 128, y, 104, 34); Place(_btnUpdate, 240, y, 112, 34);
            y += 44;
            Place(_lblAboutHint, 16, y, cw - 32, ch - y - 12);
        }

        /// <summary>
        /// Returns without touching any control when no config is loaded. The try/finally clears
        /// `_loading` even if a setter throws, otherwise every later edit would be silently
        /// ignored.
        /// </summary>
        public override void RefreshData()
        {
            var c = AppServices.Cfg;
            if (c == null) return;
            _loading = true;
            try
            {
                SetCombo(_cboUrgent, c.DueUrgentDays.ToString(CultureInfo.InvariantCulture));
                SetCombo(_cboSoon, c.DueSoonDays.ToString(CultureInfo.InvariantCulture));
                SetCombo(_cboApproach, c.DueApproachingDays.ToString(CultureInfo.InvariantCulture));
                SetCombo(_cboMakeup, c.MakeupMaxDays.ToString(CultureInfo.InvariantCulture));
                SetCombo(_cboKeep, c.BackupKeepCount.ToString(CultureInfo.InvariantCulture));
                _txtTimes.Text = c.RemindCheckTimes;
                _txtQuietFrom.Text = c.QuietFrom;
                _txtQuietTo.Text = c.QuietTo;
                _txtBackupDir.Text = c.BackupDirectory;
                _tglSound.Checked = c.EnableSound;
                _tglPopup.Checked = c.EnablePopup;
                _tglTray.Checked = c.MinimizeToTray;
                _tglStartMin.Checked = c.StartMinimized;
                _tglAutoBackup.Checked = c.AutoBackup;
                // Because `_loading` is set, the auto-run handler returns here without calling
                // `SetStartup`, so loading never re-registers startup.
                _tglAutoRun.Checked = c.StartWithWindows;

                // Label texts are rebuilt on every refresh, so the license summary, machine code,
                // database path and backup root reflect current state after any action.
                _lblRemindHint.Text = "命中节点先写「提醒待办」（必达），再叠加气泡/弹窗/声音；免打扰时段只生成待办，不打扰。";
                _lblVersion.Text = "版本 V1.0.5 · Z03 · CertGuard";
                _lblLicense.Text = "授权状态：" + LicenseService.Summary;
                _lblMachine.Text = "机器码：" + LicenseService.MachineCode;
                _lblAboutHint.Text = "数据位置：" + Db.DatabasePath + "\r\n升级检测：https://updates.example/check";
                // This replaces any earlier status in the data hint; callers that want to show
                // their own result set it after calling `RefreshData`.
                _lblDataHint.Text = "备份目录：" + BackupService.Root(c) + "\r\n每份备份含 manifest 与 SHA256 校验，可在重装系统或换机时一键还原。";
            }
            finally { _loading = false; }
        }

        /// <summary>
        /// Selects the item equal to value, appending it first when absent. For example, a stored
        /// 45 for the urgent combo is added as a fifth item and selected. An empty value that is
        /// not found leaves idx at -1, which clears the selection.
        /// </summary>
        private static void SetCombo(SkinComboBox cbo, string value)
        {
            if (cbo == null) return;
            int idx = cbo.Items.IndexOf(value);
            if (idx < 0 && !string.IsNullOrEmpty(value))
            {
                cbo.Items.Add(value);
                idx = cbo.Items.Count - 1;
            }
            cbo.SelectedIndex = idx;
        }

        /// <summary>
        /// Copies every setting control except the auto-run toggle into the config, trimming text,
        /// then persists it through `SaveConfig`. The timestamped hint confirms the save but
        /// overwrites whatever the data hint showed before.
        /// </summary>
        private void Save()
        {
            if (_loading) return;
            var c = AppServices.Cfg;
            if (c == null) return;
            // Each threshold keeps its previous value when the combo has no valid selection, so an
            // unselected or bad combo never writes zero.
            c.DueUrgentDays = ComboInt(_cboUrgent, c.DueUrgentDays);
            c.DueSoonDays = ComboInt(_cboSoon, c.DueSoonDays);
            c.DueApproachingDays = ComboInt(_cboApproach, c.DueApproachingDays);
            c.MakeupMaxDays = ComboInt(_cboMakeup, c.MakeupMaxDays);
            c.BackupKeepCount = ComboInt(_cboKeep, c.BackupKeepCount);
            c.RemindCheckTimes = _txtTimes.Text.Trim();
            c.QuietFrom = _txtQuietFrom.Text.Trim();
            c.QuietTo = _txtQuietTo.Text.Trim();
            c.BackupDirectory = _txtBackupDir.Text.Trim();
            c.EnableSound = _tglSound.Checked;
            c.EnablePopup = _tglPopup.Checked;
            c.MinimizeToTray = _tglTray.Checked;
            c.StartMinimized = _tglStartMin.Checked;
            c.AutoBackup = _tglAutoBackup.Checked;
            AppServices.SaveConfig();
            _lblDataHint.Text = "设置已保存 · " + DateTime.Now.ToString("HH:mm:ss");
        }

        /// <summary>
        /// Returns the selected item as a positive integer, or fallback when nothing is selected,
        /// the text is not an integer, or it is zero or negative. For example, "0" keeps the
        /// fallback.
        /// </summary>
        private static int ComboInt(SkinComboBox cbo, int fallback)
        {
            if (cbo == null || cbo.SelectedItem == null) return fallback;
            int v;
            return int.TryParse(cbo.SelectedItem, out v) && v > 0 ? v : fallback;
        }

        /// <summary>演示数据生成：写入一批演示证照（带自动提醒节点与待办）。</summary>
        private void SeedDemo()
        {
            // Seeding only proceeds when the library holds no demo rows; otherwise the user is
            // told the current count and asked to clear first.
            if (DemoDataService.HasDemo)
            {
                SkinMessageBox.Show("库里已有 " + DemoDataService.Count() + " 条演示数据。\r\n如需重新生成，请先点「清除演示数据」。", "无忧证照管理系统");
                return;
            }
            if (!SkinMessageBox.Confirm("将生成 12 条演示证照（含到期提醒与待办），用于快速体验各功能。\r\n演示数据可随时一键清除，不影响您自己录入的证照。\r\n\r\n是否继续？", "生成演示数据"))
                return;
            string msg;
            // `Seed` reports failure through its return value and message. On failure nothing is
            // refreshed and the page keeps its previous state.
            if (!DemoDataService.Seed(AppServices.Cfg, out msg))
            {
                SkinMessageBox.Show(msg, "无忧证照管理系统");
                return;
            }
            RefreshData();
            // Other pages are refreshed only when the page is hosted in a `MainForm`. This page
            // was already refreshed just above.
            var f = FindForm() as MainForm;
            if (f != null) f.RefreshAllPages();
            _lblDataHint.Text = "已生成 " + DemoDataService.Count() + " 条演示证照，去「证照台账 / 驾驶舱」看看效果。";
            SkinToast.Show(FindForm(), "演示数据已生成");
        }

        private void ClearDemo()
        {
            // The count is captured before `Clear` so the confirmation and final message can
            // report it once the rows are gone.
            int n = DemoDataService.Count();
            if (n == 0)
            {
                SkinMessageBox.Show("当前没有演示数据。", "无忧证照管理系统");
                return;
            }
            if (!SkinMessageBox.ConfirmDanger("将删除 " + n + " 条演示证照（含其提醒、待办与附件关联）。\r\n您自己录入的证照不受影响，删除后不可恢复。确定继续？", "清除演示数据"))
                return;
            string msg;
            // The user's own certificates are outside the confirmation's scope; deletion itself
            // happens in `DemoDataService.Clear`, and failures come back as a message.
            if (!DemoDataService.Clear(AppServices.Cfg, out msg))
            {
                SkinMessageBox.Show(msg, "无忧证照管理系统");
                return;
            }
            RefreshData();
            var f = FindForm() as MainForm;
            if (f != null) f.RefreshAllPages();
            _lblDataHint.Text = "已清除演示数据（" + n + " 条）。";
            SkinToast.Show(FindForm(), "演示数据已清除");
        }

        /// <summary>
        /// The dialog opens at the current text-box path. Cancel leaves text and config unchanged,
        /// while OK saves immediately, since setting `Text` programmatically does not raise
        /// `Leave`.
        /// </summary>
        private void BrowseDir()
        {
            using (var dlg = new FolderBrowserDialog())
            {
                dlg.Description = "选择备份目录（建议放在非系统盘，如 D:\\证照备份）";
                dlg.SelectedPath = _txtBackupDir.Text.Trim();
                if (dlg.ShowDialog() != DialogResult.OK) return;
                _txtBackupDir.Text = dlg.SelectedPath;
                Save();
            }
        }

        /// <summary>
        /// Runs a backup tagged "manual" and reports the zip path on success. When no error text
        /// comes back, a generic reason is shown. `RefreshData` runs first so the result message is
        /// not overwritten, and a toast repeats the outcome.
        /// </summary>
        private void BackupNow()
        {
            string zip;
            string err;
            bool ok = BackupService.Backup(AppServices.Cfg, "manual", out zip, out err);
            RefreshData();
            _lblDataHint.Text = ok ? "备份完成：" + zip : "备份失败：" + (err ?? "未知原因");
            SkinToast.Show(FindForm(), ok ? "备份已完成" : "备份失败，请查看设置页提示");
        }
    }
}
