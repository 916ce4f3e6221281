/*
 * Runs a three-step first-start dialog that collects the ledger header texts, a starting-data
 * choice and reminder settings, then writes them to the shared configuration. Every step's
 * controls are created once in the constructor and share the same right-hand card. GotoStep
 * switches which set is visible, updates the left step list and relabels the buttons. Next checks
 * only the first step and otherwise advances. On the last step Finish copies the fields into
 * AppServices.Cfg, saves it, and sets ResultMode and Finished before closing. Closing by any other
 * route leaves Finished false, so callers can tell a completed wizard from an abandoned one.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using CertGuard.App.Pages;
using DeskUi;

namespace CertGuard.App.Forms
{
    /// <summary>
    /// 首启向导：它的用户是完全没碰过证照管理软件的销售与客户，不能先给他一张空台账。
    /// 三件事：单位名称 / 数据从哪来 / 别忘了提醒。
    /// </summary>
    public sealed class WizardForm : Form
    {
        /// <summary>
        /// Number of wizard steps; it sizes the side-panel arrays and bounds the index GotoStep
        /// clamps to (0 to 2).
        /// </summary>
        private const int StepCount = 3;
        /// <summary>
        /// Zero-based index of the page on screen, written only by GotoStep; Next and the Back
        /// handler read it to pick the neighbouring page.
        /// </summary>
        private int _step;

        /// <summary>首启结果</summary>
        public WizardStartMode ResultMode { get; private set; }

        /// <summary>是否完成（区分「用户点了完成」与「关掉窗口」）</summary>
        public bool Finished { get; private set; }

        // ===== 控件 =====
        private readonly SkinCard _cardSide = new SkinCard();
        /// <summary>
        /// One title label and one hint label per step in the side card, indexed the same way as
        /// _step.
        /// </summary>
        private readonly SkinLabel[] _stepLabels = new SkinLabel[StepCount];
        private readonly SkinLabel[] _stepHints = new SkinLabel[StepCount];

        private readonly SkinCard _cardBody = new SkinCard();
        private readonly SkinLabel _lblTitle = new SkinLabel();
        private readonly SkinLabel _lblDesc = new SkinLabel();

        // 第 1 步：基本信息
        private readonly SkinLabel _lblOrg = new SkinLabel();
        private readonly SkinTextBox _txtOrg = new SkinTextBox();
        private readonly SkinLabel _lblPurpose = new SkinLabel();
        private readonly SkinTextBox _txtPurpose = new SkinTextBox();
        private readonly SkinLabel _basicsHint = new SkinLabel();

        // 第 2 步：数据起步
        private readonly SkinButton[] _modeButtons = new SkinButton[3];
        /// <summary>
        /// Description labels under the mode buttons, in the same index order as _modeButtons and
        /// ModeOrder.
        /// </summary>
        private readonly SkinLabel[] _modeHints = new SkinLabel[3];
        private readonly SkinLabel _startHint = new SkinLabel();
        /// <summary>
        /// Mode highlighted on step two; it starts as Demo so the first, recommended button is
        /// preselected, and it becomes ResultMode only when Finish succeeds.
        /// </summary>
        private WizardStartMode _mode = WizardStartMode.Demo;

        // 第 3 步：提醒
        private readonly SkinLabel _lblTimes = new SkinLabel();
        private readonly SkinTextBox _txtTimes = new SkinTextBox();
        private readonly SkinLabel _lblPreset = new SkinLabel();
        private readonly SkinComboBox _cboPreset = new SkinComboBox();
        private readonly SkinLabel _lblAutoRun = new SkinLabel();
        private readonly SkinToggleSwitch _tglAutoRun = new SkinToggleSwitch();
        private readonly SkinLabel _lblTray = new SkinLabel();
        private readonly SkinToggleSwitch _tglTray = new SkinToggleSwitch();
        private readonly SkinLabel _reminderHint = new SkinLabel();

        // 底部按钮
        private readonly SkinButton _btnBack = new SkinButton();
        private readonly SkinButton _btnNext = new SkinButton();
        private readonly SkinButton _btnSkip = new SkinButton();

        // 第 2 步三个模式按钮自上而下对应的起步方式
        private static readonly WizardStartMode[] ModeOrder =
        {
            WizardStartMode.Demo, WizardStartMode.Import, WizardStartMode.Blank
        };

        public WizardForm()
        {
            BuildAll(0);
        }

        /// <summary>
        /// 从指定步骤开始显示向导。
        /// </summary>
        public WizardForm(int startStep)
        {
            // Any out-of-range startStep is clamped by GotoStep, so 5 opens the last step and -1
            // the first.
            BuildAll(startStep);
        }

        /// <summary>
        /// Shared constructor body: configures the fixed-size dialog, builds the side card, the
        /// body card and the bottom buttons, then shows the requested step before theme and DPI
        /// adjustments run.
        /// </summary>
        private void BuildAll(int startStep)
        {
            Text = "欢迎使用 无忧证照管理系统";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(760, 520);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false; MaximizeBox = false;
            ShowInTaskbar = true;
            Font = UITheme.DefaultFont;
            BackColor = UITheme.Current.AppBg;

            BuildSide();
            BuildBody();
            BuildButtons();
            // GotoStep must run after the three Build methods because it touches the step labels,
            // body controls and buttons they create; until it runs, every step's controls are
            // visible at once.
            GotoStep(startStep);
            AppServices.ApplyTheme(this);
            UiDpi.ApplyAutoDpi(this);
        }

        // ================= 通用控件工厂 =================

        private SkinLabel Label(Control parent, SkinLabelStyle style, int x, int y, int w, int h)
        {
            // Creates a fixed-size label with the given style at absolute coordinates, adds it to
            // the parent and returns it; Tag also holds the style.
            var l = new SkinLabel();
            l.AutoSize = false;
            l.Style = style;
            l.Tag = style;
            l.TextAlign = ContentAlignment.MiddleLeft;
            l.Bounds = new Rectangle(x, y, w, h);
            parent.Controls.Add(l);
            return l;
        }

        /// <summary>
        /// Creates a rounded, hand-cursor button at absolute coordinates; only Primary-style
        /// buttons get the "primary" Tag, and callers may overwrite Tag afterwards, as the mode
        /// buttons do.
        /// </summary>
        private SkinButton Button(Control parent, string text, SkinButton.SkinButtonStyle style,
            int x, int y, int w, int h)
        {
            var b = new SkinButton();
            b.Text = text; b.SkinStyle = style; b.CornerRadius = 8;
            b.Font = UITheme.ButtonFont; b.Cursor = Cursors.Hand;
            b.Bounds = new Rectangle(x, y, w, h);
            if (style == SkinButton.SkinButtonStyle.Primary) b.Tag = "primary";
            parent.Controls.Add(b);
            return b;
        }

        // ================= 左侧步骤卡 =================

        private void BuildSide()
        {
            _cardSide.Bounds = new Rectangle(16, 16, 200, 424);
            _cardSide.Highlight = true;
            Controls.Add(_cardSide);

            string[] titles = { "① 基本信息", "② 数据起步", "③ 提醒与常驻" };
            string[] hints = { "给台账起个名字", "先看到效果", "别忘了会响" };
            for (int i = 0; i < StepCount; i++)
            {
                // Rows are 78 px apart: for step index 1 the title sits at y 104 and its hint at y
                // 130.
                _stepLabels[i] = Label(_cardSide, SkinLabelStyle.TitleSm, 18, 26 + i * 78, 168, 26);
                _stepLabels[i].Text = titles[i];
                _stepHints[i] = Label(_cardSide, SkinLabelStyle.Caption, 18, 52 + i * 78, 168, 22);
                _stepHints[i].Text = hints[i];
            }
            // The footer starts at y 300, below the third row, whose hint ends at y 230.
            var foot = Label(_cardSide, SkinLabelStyle.Caption, 18, 300, 168, 100);
            foot.TextAlign = ContentAlignment.TopLeft;
            foot.Text = "全程约 60 秒。\r\n除《无忧证照管理系统》外，不向任何地方上传您的证照数据。";
        }

        // ================= 右侧正文卡 =================

        private void BuildBody()
        {
            // The body card sits right of the side card (16 + 200 plus a 12 px gap) at the same
            // height; every step's controls are its children and overlap in the area below the
            // description.
            _cardBody.Bounds = new Rectangle(228, 16, 516, 424);
            Controls.Add(_cardBody);

            _lblTitle.Style = SkinLabelStyle.Title;
            _lblTitle.Tag = SkinLabelStyle.Title;
            _lblTitle.AutoSize = false;
            _lblTitle.TextAlign = ContentAlignment.MiddleLeft;
            _lblTitle.Bounds = new Rectangle(24, 18, 460, 34);
            _cardBody.Controls.Add(_lblTitle);

            _lblDesc.Style = SkinLabelStyle.Body;
            _lblDesc.Tag = SkinLabelStyle.Body;
            _lblDesc.AutoSize = false;
            _lblDesc.TextAlign = ContentAlignment.TopLeft;
            _lblDesc.Bounds = new Rectangle(24, 54, 460, 40);
            _cardBody.Controls.Add(_lblDesc);

            // ---- 第 1 步 ----
            _lblOrg.Text = "单位 / 台账名称";
            _lblOrg.Style = SkinLabelStyle.Section;
            _lblOrg.Tag = SkinLabelStyle.Section;
            _lblOrg.AutoSize = false;
            _lblOrg.TextAlign = ContentAlignment.MiddleLeft;
            _lblOrg.Bounds = new Rectangle(24, 120, 160, 26);
            _cardBody.Controls.Add(_lblOrg);

            _txtOrg.Placeholder = "如：星海商贸有限公司";
            _txtOrg.Font = UITheme.InputFont;
            _txtOrg.Bounds = new Rectangle(24, 150, 460, 34);
            _cardBody.Controls.Add(_txtOrg);

            _lblPurpose.Text = "常用迎检用途（可空）";
            _lblPurpose.Style = SkinLabelStyle.Section;
            _lblPurpose.Tag = SkinLabelStyle.Section;
            _lblPurpose.AutoSize = false;
            _lblPurpose.TextAlign = ContentAlignment.MiddleLeft;
            _lblPurpose.Bounds = new Rectangle(24, 206, 200, 26);
            _cardBody.Controls.Add(_lblPurpose);

            _txtPurpose.Placeholder = "如：2026 年度体系审核迎检（会印在台账表头）";
            _txtPurpose.Font = UITheme.InputFont;
            _txtPurpose.Bounds = new Rectangle(24, 236, 460, 34);
            _cardBody.Controls.Add(_txtPurpose);

            _basicsHint.Style = SkinLabelStyle.Caption;
            _basicsHint.Tag = SkinLabelStyle.Caption;
            _basicsHint.AutoSize = false;
            _basicsHint.TextAlign = ContentAlignment.TopLeft;
            _basicsHint.Bounds = new Rectangle(24, 290, 460, 110);
            _basicsHint.Text = "这两项只影响打印出来的台账表头，随时可在设置里改。\r\n证照台账的「证照主体」可以由多个单位/分支机构组成，首次录入时会自动建立。";
            _cardBody.Controls.Add(_basicsHint);

            // ---- 第 2 步 ----
            string[] mTitles =
            {
                "先看效果：生成 12 条演示证照（推荐）",
                "从 Excel / CSV 导入现有台账",
                "空白开始，我自己一条条录"
            };
            string[] mDescs =
            {
                "含逾期、临期、长期有效等情况，能立刻看到提醒与报表效果；可一键清除。",
                "支持客户原有的 Excel 台账，自动识别中文表头，导入前自动备份。",
                "适合证照不多、想边录边熟悉的用户。"
            };
            // Button i carries ModeOrder[i] in its Tag, which ModeClick reads back. Rows are 88 px
            // apart, so buttons sit at y 116, 204 and 292, with their hints 42 px lower at 158,
            // 246 and 334, leaving the shared hint at y 372 below the last one.
            for (int i = 0; i < ModeOrder.Length; i++)
            {
                var b = Button(_cardBody, mTitles[i], SkinButton.SkinButtonStyle.Default,
                    24, 116 + i * 88, 460, 40);
                b.Tag = ModeOrder[i];
                b.TextAlign = ContentAlignment.MiddleLeft;
                b.Click += ModeClick;
                _modeButtons[i] = b;

                var hint = Label(_cardBody, SkinLabelStyle.Caption, 32, 158 + i * 88, 440, 30);
                hint.TextAlign = ContentAlignment.TopLeft;
                hint.Text = mDescs[i];
                _modeHints[i] = hint;
            }
            _startHint.Style = SkinLabelStyle.Caption;
            _startHint.Tag = SkinLabelStyle.Caption;
            _startHint.AutoSize = false;
            _startHint.TextAlign = ContentAlignment.TopLeft;
            _startHint.Bounds = new Rectangle(24, 372, 460, 44);
            _startHint.Text = "演示数据带标记，可在「设置中心 → 数据与备份」整批清除，不影响自己录入的证照。";
            _cardBody.Controls.Add(_startHint);

            // ---- 第 3 步 ----
            _lblTimes.Text = "每日检查时刻";
            _lblTimes.Style = SkinLabelStyle.Section;
            _lblTimes.Tag = SkinLabelStyle.Section;
            _lblTimes.AutoSize = false;
            _lblTimes.TextAlign = ContentAlignment.MiddleLeft;
            _lblTimes.Bounds = new Rectangle(24, 116, 160, 26);
            _cardBody.Controls.Add(_lblTimes);

            _txtTimes.Placeholder = "09:00";
            // The text is prefilled so the default check time is kept even if the field is never
            // touched; Finish also falls back to the same value when the field is left blank.
            _txtTimes.Text = "09:00";
            _txtTimes.Font = UITheme.InputFont;
            _txtTimes.Bounds = new Rectangle(24, 144, 140, 34);
            _cardBody.Controls.Add(_txtTimes);

            _lblPreset.Text = "提前提醒档位";
            _lblPreset.Style = SkinLabelStyle.Section;
            _lblPreset.Tag = SkinLabelStyle.Section;
            _lblPreset.AutoSize = false;
            _lblPreset.TextAlign = ContentAlignment.MiddleLeft;
            _lblPreset.Bounds = new Rectangle(190, 116, 140, 26);
            _cardBody.Controls.Add(_lblPreset);

            _cboPreset.Font = UITheme.InputFont;
            _cboPreset.Bounds = new Rectangle(190, 144, 294, 34);
            _cboPreset.Items.Add("标准（8 档：1 年至 1 天）");
            _cboPreset.Items.Add("紧凑（6 档：3 月至 1 天）");
            _cboPreset.Items.Add("完整（9 档：含 2 个月）");
            // Index 0 preselects the standard preset; Finish maps indices 1 and 2 to the other two
            // offset lists and any other index to the standard list.
            _cboPreset.SelectedIndex = 0;
            _cardBody.Controls.Add(_cboPreset);

            _lblAutoRun.Text = "开机自动启动（推荐开启，否则关机期间不会提醒）";
            _lblAutoRun.Style = SkinLabelStyle.Section;
            _lblAutoRun.Tag = SkinLabelStyle.Section;
            _lblAutoRun.AutoSize = false;
            _lblAutoRun.TextAlign = ContentAlignment.MiddleLeft;
            _lblAutoRun.Bounds = new Rectangle(24, 200, 380, 30);
            _cardBody.Controls.Add(_lblAutoRun);
            _tglAutoRun.Bounds = new Rectangle(424, 204, 40, 22);
            _tglAutoRun.Checked = true;
            _cardBody.Controls.Add(_tglAutoRun);

            _lblTray.Text = "关闭窗口时最小化到托盘，后台继续盯到期";
            _lblTray.Style = SkinLabelStyle.Section;
            _lblTray.Tag = SkinLabelStyle.Section;
            _lblTray.AutoSize = false;
            _lblTray.TextAlign = ContentAlignment.MiddleLeft;
            _lblTray.Bounds = new Rectangle(24, 244, 380, 30);
            _cardBody.Controls.Add(_lblTray);
            _tglTray.Bounds = new Rectangle(424, 248, 40, 22);
            _tglTray.Checked = true;
            _cardBody.Controls.Add(_tglTray);

            _reminderHint.Style = SkinLabelStyle.Caption;
            _reminderHint.Tag = SkinLabelStyle.Caption;
            _reminderHint.AutoSize = false;
            _reminderHint.TextAlign = ContentAlignment.TopLeft;
            _reminderHint.Bounds = new Rectangle(24, 292, 460, 116);
            _reminderHint.Text = "命中档位先写「提醒待办」（必达），再叠加托盘气泡、置顶弹窗与声音。\r\n22:00–08:00 只生成待办不打扰；关机跨天的节点下次启动补算。";
            _cardBody.Controls.Add(_reminderHint);
        }

        /// <summary>
        /// Bottom row: Skip on the left, Back and Next/Finish on the right; only Next is
        /// Primary-styled.
        /// </summary>
        private void BuildButtons()
        {
            _btnSkip.Text = "跳过向导";
            _btnSkip.SkinStyle = SkinButton.SkinButtonStyle.Default;
            _btnSkip.CornerRadius = 8;
            _btnSkip.Font = UITheme.ButtonFont;
            _btnSkip.Cursor = Cursors.Hand;
            _btnSkip.Bounds = new Rectangle(16, 456, 108, 36);
            // Skip closes without calling Finish, so nothing is saved, Finished stays false and
            // ResultMode keeps its default value Blank (0), not the preselected Demo.
            _btnSkip.Click += (a, b) => Close();
            Controls.Add(_btnSkip);

            _btnBack.Text = "上一步";
            _btnBack.SkinStyle = SkinButton.SkinButtonStyle.Default;
            _btnBack.CornerRadius = 8;
            _btnBack.Font = UITheme.ButtonFont;
            _btnBack.Cursor = Cursors.Hand;
            _btnBack.Bounds = new Rectangle(500, 456, 100, 36);
            // Back needs no bounds check of its own: it is disabled on the first step, and
            // GotoStep clamps anyway.
            _btnBack.Click += (a, b) => GotoStep(_step - 1);
            Controls.Add(_btnBack);

            _btnNext.Text = "下一步";
            _btnNext.SkinStyle = SkinButton.SkinButtonStyle.Primary;
            _btnNext.CornerRadius = 8;
            _btnNext.Font = UITheme.ButtonFont;
            _btnNext.Cursor = Cursors.Hand;
            _btnNext.Tag = "primary";
            _btnNext.Bounds = new Rectangle(608, 456, 136, 36);
            _btnNext.Click += (a, b) => Next();
            Controls.Add(_btnNext);
        }

        /// <summary>
        /// Handler shared by the three mode buttons; it ignores senders whose Tag is not a
        /// WizardStartMode, and otherwise records the mode and restyles the buttons.
        /// </summary>
        private void ModeClick(object sender, EventArgs e)
        {
            var b = sender as SkinButton;
            if (b == null || !(b.Tag is WizardStartMode)) return;
            _mode = (WizardStartMode)b.Tag;
            PaintModes();
        }

        /// <summary>
        /// Gives Primary style to the button whose ModeOrder entry equals _mode and resets the
        /// others to Default; Invalidate requests a repaint so the new style shows.
        /// </summary>
        private void PaintModes()
        {
            for (int i = 0; i < _modeButtons.Length; i++)
            {
                bool on = ModeOrder[i] == _mode;
                _modeButtons[i].SkinStyle = on ? SkinButton.SkinButtonStyle.Primary
                    : SkinButton.SkinButtonStyle.Default;
                _modeButtons[i].Invalidate();
            }
        }

        /// <summary>
        /// Clamps the requested index into 0..StepCount-1, then updates the heading, the visible
        /// controls, the side list and the buttons for that step; this is the only place _step
        /// changes.
        /// </summary>
        private void GotoStep(int step)
        {
            if (step < 0) step = 0;
            if (step > StepCount - 1) step = StepCount - 1;
            _step = step;

            string[] titles =
            {
                "给这份台账起个名字",
                "先让软件有数据",
                "把提醒打开"
            };
            string[] descs =
            {
                "名称会印在打印出来的迎检台账表头，方便直接交给检查人员。",
                "客户装完软件最怕「空的」，先有数据才能体会到期提醒的价值。",
                "证照管理软件的核心价值是「不会漏」。这一步决定它会不会主动找你。"
            };
            _lblTitle.Text = titles[step];
            _lblDesc.Text = descs[step];

            // 三个步骤共用右侧卡片区域，绝不能同屏重叠
            SetStepVisible(1, step == 0);
            SetStepVisible(2, step == 1);
            SetStepVisible(3, step == 2);

            // 左侧导航
            for (int i = 0; i < StepCount; i++)
            {
                // The current step gets the larger style and the accent colour; the others drop to
                // Section style in the secondary colour.
                _stepLabels[i].Style = (i == step) ? SkinLabelStyle.TitleSm : SkinLabelStyle.Section;
                _stepLabels[i].ForeColor = (i == step) ? UITheme.Current.Accent : UITheme.Current.TextSecondary;
                // Hints are revealed cumulatively: on step index 1 the hints for steps 0 and 1
                // show and the last stays hidden.
                _stepHints[i].Visible = (i <= step);
            }

            _btnBack.Enabled = step > 0;
            // On the last step the primary button reads as a finish action, and Next routes that
            // click to Finish.
            _btnNext.Text = (step == StepCount - 1) ? "完成并开始使用" : "下一步";

            // Entering step index 1 repaints the mode highlight so it matches _mode after
            // returning from another step.
            if (step == 1) PaintModes();
        }

        /// <summary>
        /// Shows or hides the controls of one page, with pages numbered 1 to 3; the arrays are
        /// rebuilt on each call and only the page matching step is touched, so other pages keep
        /// their current visibility.
        /// </summary>
        private void SetStepVisible(int step, bool visible)
        {
            Control[] basicsControls = { _lblOrg, _txtOrg, _lblPurpose, _txtPurpose, _basicsHint };
            Control[] startControls = { _startHint };
            Control[] reminderControls = { _lblTimes, _txtTimes, _lblPreset, _cboPreset, _lblAutoRun, _tglAutoRun, _lblTray, _tglTray, _reminderHint };
            for (int i = 0; i < basicsControls.Length; i++) if (step == 1) basicsControls[i].Visible = visible;
            for (int i = 0; i < startControls.Length; i++) if (step == 2) startControls[i].Visible = visible;
            for (int i = 0; i < reminderControls.Length; i++) if (step == 3) reminderControls[i].Visible = visible;

            // Step 2's mode buttons and hints are in arrays rather than startControls, so they are
            // toggled here.
            if (step == 2)
            {
                for (int i = 0; i < _modeButtons.Length; i++)
                {
                    _modeButtons[i].Visible = visible;
                    _modeHints[i].Visible = visible;
                }
            }
        }

        /// <summary>
        /// Only step 0 has a check: a name that is empty after trimming needs explicit
        /// confirmation. Step 1 goes straight to step 2, and any later step finishes.
        /// </summary>
        private void Next()
        {
            if (_step == 0)
            {
                if (_txtOrg.Text.Trim().Length == 0)
                {
                    // Declining the confirmation returns without moving, leaving the wizard on
                    // step 0 for the name to be filled in.
                    if (!SkinMessageBox.Confirm("还没有填写单位名称，打印台账的表头会是空的。\r\n仍然继续吗？", "跳过填写"))
                        return;
                }
                GotoStep(1);
                return;
            }
            if (_step == 1) { GotoStep(2); return; }
            Finish();
        }

        /// <summary>
        /// Copies the inputs into AppServices.Cfg, saves it, then records ResultMode and Finished
        /// and closes. If Cfg is null, nothing is written but the wizard still reports completion.
        /// </summary>
        private void Finish()
        {
            try
            {
                if (AppServices.Cfg != null)
                {
                    AppServices.Cfg.OrgDisplayName = _txtOrg.Text.Trim();
                    AppServices.Cfg.PrintPurpose = _txtPurpose.Text.Trim();

                    // Whitespace-only input falls back to 09:00; any other text is stored trimmed,
                    // as typed.
                    string times = _txtTimes.Text.Trim();
                    AppServices.Cfg.RemindCheckTimes = string.IsNullOrEmpty(times) ? "09:00" : times;

                    // The entry counts match the combo labels: index 1 gives 6 values, index 2
                    // gives 9, and index 0 or no selection gives 8.
                    int idx = _cboPreset.SelectedIndex;
                    if (idx == 1) AppServices.Cfg.DefaultReminderOffsets = "90,30,15,7,3,1";
                    else if (idx == 2) AppServices.Cfg.DefaultReminderOffsets = "365,180,90,60,30,15,7,3,1";
                    else AppServices.Cfg.DefaultReminderOffsets = "365,180,90,30,15,7,3,1";

                    AppServices.Cfg.MinimizeToTray = _tglTray.Checked;
                    // The startup setting is touched only when the toggle differs from the stored
                    // flag. The flag is written after SetStartup returns, so a throw there leaves
                    // the stored value unchanged.
                    if (_tglAutoRun.Checked != AppServices.Cfg.StartWithWindows)
                    {
                        AppServices.SetStartup(_tglAutoRun.Checked);
                        AppServices.Cfg.StartWithWindows = _tglAutoRun.Checked;
                    }

                    // WizardDone is set just before the single SaveConfig call, so it is saved
                    // together with all the values above.
                    AppServices.Cfg.WizardDone = true;
                    AppServices.SaveConfig();
                }

                // These run only after saving succeeded or was skipped because Cfg is null; an
                // exception skips them, so Finished stays false.
                ResultMode = _mode;
                Finished = true;
            }
            catch (Exception ex)
            {
                // On failure the message is shown and the method returns without closing, so the
                // user stays on the last step and can retry or skip.
                SkinMessageBox.Show("保存设置失败：" + ex.Message, "无忧证照管理系统");
                return;
            }
            Close();
        }
    }
}
