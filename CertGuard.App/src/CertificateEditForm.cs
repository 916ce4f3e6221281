/*
 * Edits a single certificate record, either a new one (optionally prefilled from a template
 * record) or an existing one, and manages the files attached to it. The constructor lays out five
 * cards and a footer at fixed pixel positions, wires the events, and then calls Fill to load the
 * origin or template values into the controls. Save validates the input, copies the controls onto
 * a Certificate (the stored one when _certId is set, otherwise a new one), stores it through
 * CertificateService, and then keeps the record's Id in _certId. That Id is what enables
 * attachment upload and listing. Reminder offsets are handled as a comma-separated list of day
 * counts, split between eight preset chip checkboxes and a free-text custom box.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using DeskUi;
using CertGuard.Core;
using CertGuard.Core.Configuration;
using CertGuard.Core.Models;
using CertGuard.Core.Services;

namespace CertGuard.App
{
    /// <summary>证照基本信息编辑窗口（5 卡片布局，全量字段 + 附件）</summary>
    internal sealed class CertificateEditForm : Form
    {
        // ---------- 常量 ----------
        private static readonly int[] ChipDays = new int[] { 365, 180, 90, 30, 15, 7, 3, 1 };
        private static readonly string[] ChipText = new string[] { "1年", "半年", "3月", "1月", "15天", "7天", "3天", "1天" };

        // ---------- 状态 ----------
        private readonly Certificate _origin;   // null=新增
        private readonly Certificate _template; // 新增时用作预填
        /// <summary>
        /// Empty until the record has an Id. It decides whether attachments are listed, whether
        /// Upload is enabled, and whether Save starts from the stored record. ResetForNext clears
        /// it again.
        /// </summary>
        private string _certId;                 // 新增保存后赋值

        // ---------- 控件 ----------
        private SuggestBox _subject;
        private SuggestBox _category;
        private SuggestBox _org;
        private SuggestBox _owner;

        private readonly SkinCard _cardBase = MkCard();
        private readonly SkinTextBox _name = MkText("例：食品经营许可证");
        private readonly SkinTextBox _certNo = MkText("许可证编号 / 注册号");
        private readonly SkinTextBox _auth = MkText("发证机关");
        private readonly SkinTextBox _issue = MkText("yyyy-MM-dd");

        private readonly SkinCard _cardValid = MkCard();
        private readonly SkinTextBox _expire = MkText("yyyy-MM-dd");
        private readonly SkinTextBox _annual = MkText("yyyy-MM-dd");
        private readonly SkinToggleSwitch _perpetual = MkToggle();
        private readonly SkinToggleSwitch _needAnnual = MkToggle();
        private readonly SkinComboBox _importance = MkCombo(new string[] { "一般", "重要", "关键" });
        private readonly SkinComboBox _status = MkCombo(new string[] { "生效中", "草稿", "换证中", "年审中", "挂失", "已过期", "待注销", "已注销", "已作废", "已归档" });
        /// <summary>
        /// Filled in BuildValidCard. The entries are null before that, which is why
        /// ReapplyChipStyle checks each one.
        /// </summary>
        private readonly SkinCheckBox[] _chips = new SkinCheckBox[8];
        private readonly SkinTextBox _customDays = MkText("如 45");

        private readonly SkinCard _cardOwner = MkCard();
        private readonly SkinTextBox _phone = MkText("联系电话");
        private readonly SkinTextBox _keep = MkText("保管位置");
        private readonly SkinTextBox _cost = MkText("0.00");

        private readonly SkinCard _cardAtt = MkCard();
        private readonly SkinLabel _attTitle = MkLabel("附件", SkinLabelStyle.Title);
        private readonly SkinLabel _attCount = MkLabel("", SkinLabelStyle.Hint);
        /// <summary>
        /// The items come from AttachmentService.TypeNames. Upload turns the selected name back
        /// into a stored key with TypeKeyOf.
        /// </summary>
        private readonly SkinComboBox _attType = MkCombo(AttachmentService.TypeNames);
        private readonly SkinButton _btnUpload = MkButton("＋ 上传", SkinButton.SkinButtonStyle.Primary);
        private readonly SkinDataList _attList = new SkinDataList();
        private readonly SkinButton _btnOpenAtt = MkButton("打开", SkinButton.SkinButtonStyle.Secondary);
        private readonly SkinButton _btnDelAtt = MkButton("删除", SkinButton.SkinButtonStyle.Danger);
        private readonly SkinButton _btnReveal = MkButton("所在位置", SkinButton.SkinButtonStyle.Secondary);
        private readonly SkinLabel _attHint = MkLabel("", SkinLabelStyle.Hint);

        private readonly SkinCard _cardRemark = MkCard();
        private readonly SkinTextBox _remark = MkText("补充说明：换证窗口、随附材料、经办人等");

        private readonly SkinLabel _msg = MkLabel("", SkinLabelStyle.Hint);
        private readonly SkinButton _btnSave = MkButton("保存", SkinButton.SkinButtonStyle.Primary);
        private readonly SkinButton _btnSaveNext = MkButton("保存并继续", SkinButton.SkinButtonStyle.Secondary);
        private readonly SkinButton _btnCancel = MkButton("取消", SkinButton.SkinButtonStyle.Secondary);

        /// <summary>编辑现有</summary>
        public CertificateEditForm(Certificate c) : this(c, null) { }

        /// <summary>可指定模板：新增模式下以模板值预填（分类复用、提醒方案等）</summary>
        public CertificateEditForm(Certificate c, Certificate template)
        {
            _origin = c;
            // The template is kept only when adding; in edit mode it is dropped even if a caller
            // passes one.
            _template = c == null ? template : null;
            _certId = c == null ? "" : c.Id;
            Text = (c == null ? "新增证照" : "编辑证照") + " - 无忧证照管理系统";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(920, 660);
            MinimumSize = new Size(920, 660);
            MaximizeBox = false;
            MinimizeBox = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Font = UITheme.DefaultFont;

            // The order matters. The Build methods create the SuggestBoxes and chips that Wire and
            // Fill use, and Fill runs after Wire so the attachment handlers already exist when the
            // list is filled.
            BuildBaseCard();
            BuildValidCard();
            BuildOwnerCard();
            BuildAttCard();
            BuildRemarkCard();
            BuildFooter();
            Wire();
            Fill();

            AppServices.ApplyTheme(this);
            // Runs after ApplyTheme so that the chip font and text colour it sets are not replaced
            // by the theme pass.
            ReapplyChipStyle();
            // Every coordinate in the Build methods is in base pixels, so scaling is applied once,
            // after all controls are placed.
            UiDpi.ApplyAutoDpi(this);
        }

        // =====================================================================
        // 控件工具
        // =====================================================================
        private static SkinCard MkCard()
        {
            SkinCard c = new SkinCard();
            c.Padding = new Padding(0);
            return c;
        }

        /// <summary>
        /// Tag is set to the same style as Style. Each place in this class that changes a label's
        /// style (Fail, Save, Upload and the others) writes both, so keep them in step when adding
        /// new ones.
        /// </summary>
        private static SkinLabel MkLabel(string text, SkinLabelStyle style)
        {
            SkinLabel l = new SkinLabel();
            l.AutoSize = false;
            l.Style = style;
            l.Tag = style;
            l.Text = text;
            l.TextAlign = ContentAlignment.MiddleLeft;
            return l;
        }

        private static SkinTextBox MkText(string placeholder)
        {
            SkinTextBox t = new SkinTextBox();
            t.Placeholder = placeholder;
            t.Font = UITheme.InputFont;
            return t;
        }

        private static SkinComboBox MkCombo(string[] items)
        {
            SkinComboBox c = new SkinComboBox();
            c.Font = UITheme.InputFont;
            c.Items.AddRange(items);
            return c;
        }

        private static SkinToggleSwitch MkToggle()
        {
            SkinToggleSwitch s = new SkinToggleSwitch();
            s.Size = new Size(36, 20);
            return s;
        }

        private static SkinButton MkButton(string text, SkinButton.SkinButtonStyle style)
        {
            SkinButton b = new SkinButton();
            b.Text = text;
            b.SkinStyle = style;
            b.CornerRadius = 8;
            b.Font = UITheme.ButtonFont;
            b.Cursor = Cursors.Hand;
            return b;
        }

        /// <summary>
        /// Absolute layout: the bounds are relative to the parent, and the child is added to it
        /// immediately.
        /// </summary>
        private void Put(Control parent, Control child, int x, int y, int w, int h)
        {
            child.Bounds = new Rectangle(x, y, w, h);
            parent.Controls.Add(child);
        }

        /// <summary>
        /// The height is fixed at 32, the same as the text boxes, so the MiddleLeft caption text
        /// lines up vertically with the input beside it.
        /// </summary>
        private void Caption(Control parent, string text, int x, int y, int w)
        {
            SkinLabel label = MkLabel(text, SkinLabelStyle.Normal);
            Put(parent, label, x, y, w, 32);
        }

        private void BuildBaseCard()
        {
            Put(this, _cardBase, 16, 16, 560, 196);
            Put(_cardBase, MkLabel("基本信息", SkinLabelStyle.Title), 20, 10, 200, 26);

            // Captions start at CN = 20 with a width of 76, so they end at 96, and inputs begin at
            // X1 = 100, leaving a 4 px gap. The right-hand captions in each row use their own
            // widths instead.
            const int X1 = 100, CN = 20;
            Caption(_cardBase, "证照名称 *", CN, 44, 76);
            Put(_cardBase, _name, X1, 44, 444, 32);

            Caption(_cardBase, "证照编号 *", CN, 80, 76);
            Put(_cardBase, _certNo, X1, 80, 168, 32);

            // 统一 CaptionWidth=76：分类/发证日期分别在编号/发证机关行内右侧
            Caption(_cardBase, "分类", 278, 80, 40);
            // The suggestion list is taken from the values already stored in the category column.
            // The other SuggestBoxes use the subject, org and owner columns in the same way.
            _category = new SuggestBox(_cardBase, "如：经营许可", 322, 80, 192, 32, delegate { return CertificateService.DistinctValues("category"); });

            Caption(_cardBase, "证照主体", CN, 116, 76);
            _subject = new SuggestBox(_cardBase, "如：某某有限公司", X1, 116, 414, 32, delegate { return CertificateService.DistinctValues("subject"); });

            Caption(_cardBase, "发证机关", CN, 152, 76);
            Put(_cardBase, _auth, X1, 152, 168, 32);
            Caption(_cardBase, "发证日期", 278, 152, 62);
            Put(_cardBase, _issue, 344, 152, 198, 32);
        }

        private void BuildValidCard()
        {
            Put(this, _cardValid, 16, 224, 560, 196);
            Put(_cardValid, MkLabel("有效期与提醒", SkinLabelStyle.Title), 20, 10, 220, 26);

            const int X1 = 100, CN = 20;
            Caption(_cardValid, "到期日期", CN, 42, 76);
            Put(_cardValid, _expire, X1, 42, 108, 32);
            Put(_cardValid, _perpetual, 216, 48, 36, 20);
            Put(_cardValid, MkLabel("长期有效", SkinLabelStyle.Normal), 256, 42, 66, 32);
            Put(_cardValid, _needAnnual, 330, 48, 36, 20);
            Put(_cardValid, MkLabel("需要年审", SkinLabelStyle.Normal), 370, 42, 66, 32);

            Caption(_cardValid, "下次年审日", CN, 78, 76);
            Put(_cardValid, _annual, X1, 78, 100, 32);
            Caption(_cardValid, "重要度", 206, 78, 48);
            Put(_cardValid, _importance, 256, 78, 92, 32);
            Caption(_cardValid, "业务状态", 354, 78, 56);
            Put(_cardValid, _status, 412, 78, 132, 32);

            Put(_cardValid, MkLabel("提醒档位", SkinLabelStyle.Normal), CN, 112, 62, 26);
            // The chips are placed left to right starting at x = 88. Each one is as wide as its
            // measured text plus 26 px, followed by a 4 px gap. For example, a text that measures
            // 30 px gives a 56 px chip, and the next chip starts at 88 + 56 + 4 = 148.
            int x = 88;
            for (int i = 0; i < _chips.Length; i++)
            {
                SkinCheckBox chip = new SkinCheckBox();
                chip.Text = ChipText[i];
                chip.Font = UITheme.SmallFont;
                chip.Tag = ChipDays[i];
                int w = TextRenderer.MeasureText(ChipText[i], chip.Font).Width + 26;
                Put(_cardValid, chip, x, 114, w, 22);
                _chips[i] = chip;
                x += w + 4;
            }

            Caption(_cardValid, "自定义", CN, 148, 50);
            Put(_cardValid, _customDays, 74, 148, 78, 32);
            // The wording matches ComposeOffsets: custom days are merged with the ticked chips,
            // not used instead of them.
            Put(_cardValid, MkLabel("天（叠加到上面档位）", SkinLabelStyle.Hint), 158, 148, 172, 32);
            SkinButton reset = MkButton("恢复默认", SkinButton.SkinButtonStyle.Secondary);
            Put(_cardValid, reset, 338, 148, 104, 32);
            // Reloads the configured default scheme, which unticks every chip first and rewrites
            // the custom box.
            reset.Click += delegate { ApplyDefaultOffsets(); };

            SkinLabel hint = MkLabel("命中档位生成待办；免打扰时段只入待办不打扰。", SkinLabelStyle.Hint);
            Put(_cardValid, hint, CN, 178, 500, 16);
        }

        private void BuildOwnerCard()
        {
            Put(this, _cardOwner, 16, 432, 560, 152);
            Put(_cardOwner, MkLabel("责任与保管", SkinLabelStyle.Title), 20, 10, 220, 26);

            const int X1 = 100, CN = 20;
            Caption(_cardOwner, "管理部门", CN, 42, 76);
            _org = new SuggestBox(_cardOwner, "如：行政部", X1, 42, 150, 32, delegate { return CertificateService.DistinctValues("org"); });

            Caption(_cardOwner, "责任人", 288, 42, 60);
            _owner = new SuggestBox(_cardOwner, "姓名", 350, 42, 118, 32, delegate { return CertificateService.DistinctValues("owner"); });

            Caption(_cardOwner, "联系电话", CN, 78, 76);
            Put(_cardOwner, _phone, X1, 78, 150, 32);
            Caption(_cardOwner, "保管位置", 288, 78, 70);
            Put(_cardOwner, _keep, 362, 78, 180, 32);

            Caption(_cardOwner, "费用（元）", CN, 114, 76);
            Put(_cardOwner, _cost, X1, 114, 100, 32);
        }

        private void BuildAttCard()
        {
            Put(this, _cardAtt, 592, 16, 312, 340);
            Put(_cardAtt, _attTitle, 20, 10, 120, 26);
            _attCount.TextAlign = ContentAlignment.MiddleRight;
            // 标题右侧预留 112px 给附件计数
            Put(_cardAtt, _attCount, 180, 10, 112, 26);

            Put(_cardAtt, _attType, 16, 42, 148, 32);
            _attType.SelectedIndex = 0;
            Put(_cardAtt, _btnUpload, 172, 42, 124, 32);

            _attList.Font = UITheme.ListFont;
            _attList.RowHeight = 32;
            SkinDataColumn nameColumn = new SkinDataColumn();
            nameColumn.Text = "文件名";
            nameColumn.Width = 0;
            _attList.Columns.Add(nameColumn);
            SkinDataColumn sizeColumn = new SkinDataColumn();
            sizeColumn.Text = "大小";
            sizeColumn.Width = 64;
            sizeColumn.Align = SkinDataAlign.Right;
            _attList.Columns.Add(sizeColumn);
            Put(_cardAtt, _attList, 12, 82, 288, 190);

            Put(_cardAtt, _btnOpenAtt, 16, 282, 82, 32);
            Put(_cardAtt, _btnDelAtt, 104, 282, 82, 32);
            Put(_cardAtt, _btnReveal, 192, 282, 104, 32);

            // This is only the initial text; RefreshAttachments replaces it with one of three
            // texts depending on the saved state and the file count.
            _attHint.Text = "双击打开；证照首次保存后才能上传。";
            Put(_cardAtt, _attHint, 16, 316, 288, 18);
        }

        private void BuildRemarkCard()
        {
            Put(this, _cardRemark, 592, 368, 312, 216);
            Put(_cardRemark, MkLabel("备注", SkinLabelStyle.Title), 20, 10, 200, 26);
            _remark.Multiline = true;
            Put(_cardRemark, _remark, 16, 42, 280, 160);
        }

        private void BuildFooter()
        {
            _msg.TextAlign = ContentAlignment.MiddleLeft;
            Put(this, _msg, 16, 596, 528, 36);

            Put(this, _btnSaveNext, 556, 596, 120, 36);
            Put(this, _btnSave, 684, 596, 100, 36);
            Put(this, _btnCancel, 792, 596, 112, 36);

            // Esc triggers the Cancel button, which closes the form with DialogResult.Cancel.
            CancelButton = _btnCancel;
            // 留空：避免 Enter 在多字段表单里误触保存
            AcceptButton = null;
        }

        private void Wire()
        {
            // Turning on "long-term valid" clears and disables the expiry box. Turning it off
            // re-enables the box but does not restore the old date. Save stores an empty
            // ExpireDate while the toggle is on.
            _perpetual.CheckedChanged += delegate
            {
                _expire.Enabled = !_perpetual.Checked;
                if (_perpetual.Checked) _expire.Text = string.Empty;
            };
            // Save stores an empty NextAnnualDate when annual review is off, so whatever text the
            // disabled box holds is dropped.
            _needAnnual.CheckedChanged += delegate { _annual.Enabled = _needAnnual.Checked; };

            _btnSave.Click += delegate { Save(false); };
            _btnSaveNext.Click += delegate { Save(true); };
            _btnCancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };

            _btnUpload.Click += delegate { Upload(); };
            _btnOpenAtt.Click += delegate { OpenSelectedAttachment(); };
            _btnDelAtt.Click += delegate { DeleteSelectedAttachment(); };
            _btnReveal.Click += delegate { RevealAttachment(); };
            _attList.ItemActivate += delegate { OpenSelectedAttachment(); };
            _attList.SelectionChanged += delegate { UpdateAttButtons(); };
        }

        // =====================================================================
        // 填充与读写
        // =====================================================================
        private void Fill()
        {
            // There are two paths. A new record applies the template if there is one, then fills
            // today's defaults and the reminder scheme. An existing record is mapped from _origin,
            // and its scheme is looked up through a fallback chain.
            AppConfig cfg = AppServices.Cfg;
            _attList.Items.Clear();
            // With the list empty, this disables Open, Delete and Reveal. Upload follows _certId,
            // which is empty for a new record.
            UpdateAttButtons();

            if (_origin == null)
            {
                if (_template != null) MapFrom(_template);

                // Defaults fill only blank boxes, so dates copied from the template win. The
                // expiry default is today plus one year, and it is skipped when the template is
                // perpetual.
                if (string.IsNullOrEmpty(_issue.Text)) _issue.Text = DateTime.Today.ToString("yyyy-MM-dd");
                if (string.IsNullOrEmpty(_expire.Text) && !_perpetual.Checked)
                    _expire.Text = DateTime.Today.AddYears(1).ToString("yyyy-MM-dd");

                if (_template != null)
                {
                    // The certificate number is unique to each certificate, so it is cleared, and
                    // the status is reset to the first, active entry rather than copied from the
                    // template.
                    _certNo.Text = string.Empty;
                    SelectText(_status, "生效中");
                    // The template's reminder scheme is applied only if it has one. Otherwise the
                    // default scheme is ticked below, as 保存并继续 does for the next record.
                    if (!string.IsNullOrEmpty(_template.ReminderOffsets))
                        LoadOffsets(_template.ReminderOffsets, cfg == null ? "365,180,90,30,15,7,3,1" : cfg.DefaultReminderOffsets);
                }
                // Covers both a missing template and a template without its own scheme, so a new
                // record always starts with ticks from either the template or the default scheme.
                if (_template == null || string.IsNullOrEmpty(_template.ReminderOffsets)) ApplyDefaultOffsets();

                // These guards cover the no-template path, where nothing has selected an item yet;
                // index 0 is the first entry of each list.
                if (_importance.SelectedIndex < 0) _importance.SelectedIndex = 0;
                if (_status.SelectedIndex < 0) _status.SelectedIndex = 0;
                _expire.Enabled = !_perpetual.Checked;
                _annual.Enabled = _needAnnual.Checked;
                RefreshAttachments();
                ActiveControl = _name;
                return;
            }

            MapFrom(_origin);
            SelectText(_importance, ImportanceText(_origin.Importance));
            SelectText(_status, StatsService.StatusText(_origin.BizStatus));
            // The enabled states come from the stored flags, matching what the toggle handlers
            // would produce.
            _expire.Enabled = !_origin.IsPerpetual;
            _annual.Enabled = _origin.NeedAnnualReview;
            // 证照自身未存提醒方案时向提醒引擎查询，仍为空则用默认方案
            LoadOffsets(string.IsNullOrEmpty(_origin.ReminderOffsets) ? ReminderEngine.GetOffsets(_origin.Id) : _origin.ReminderOffsets,
                cfg == null ? "365,180,90,30,15,7,3,1" : cfg.DefaultReminderOffsets);
            RefreshAttachments();
        }

        /// <summary>
        /// Copies every field the form shows from src; a null src leaves the controls unchanged.
        /// MapFrom is used for both the edit source and a template.
        /// </summary>
        private void MapFrom(Certificate src)
        {
            if (src == null) return;
            _name.Text = src.Name;
            _certNo.Text = src.CertNo;
            _subject.Value = src.SubjectName;
            _category.Value = src.CategoryName;
            _auth.Text = src.IssuingAuthority;
            _issue.Text = src.IssueDate;
            _expire.Text = src.ExpireDate;
            _annual.Text = src.NextAnnualDate;
            _perpetual.Checked = src.IsPerpetual;
            _needAnnual.Checked = src.NeedAnnualReview;
            _phone.Text = src.Phone;
            _keep.Text = src.KeepLocation;
            _remark.Text = src.Remark;
            // CostAmount is stored as an integer number of hundredths. For example, 12345 is shown
            // as "123.45". The invariant culture keeps the decimal point a dot.
            _cost.Text = (src.CostAmount / 100.0).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            _org.Value = src.OrgName;
            _owner.Value = src.OwnerName;
            SelectText(_importance, ImportanceText(src.Importance));
            SelectText(_status, StatsService.StatusText(src.BizStatus));
        }

        private void ApplyDefaultOffsets()
        {
            AppConfig cfg = AppServices.Cfg;
            LoadOffsets(cfg == null ? "365,180,90,30,15,7,3,1" : cfg.DefaultReminderOffsets,
                cfg == null ? "365,180,90,30,15,7,3,1" : cfg.DefaultReminderOffsets);
        }

        /// <summary>把档位方案拆到已知复选框 + 自定义框</summary>
        private void LoadOffsets(string offsets, string fallback)
        {
            // Example: "365,90,45,30" ticks the 1-year, 3-month and 1-month chips and puts "45" in
            // the custom box. Because ParseDays returns the days in descending order, custom days
            // come out descending too, so "20,45" gives "45,20".
            string text = string.IsNullOrEmpty(offsets) ? fallback : offsets;
            List<int> all = ParseDays(text);
            List<int> custom = new List<int>();
            // Every chip is unticked first, so ticks from a previous scheme or record do not carry
            // over.
            for (int i = 0; i < _chips.Length; i++) _chips[i].Checked = false;
            for (int i = 0; i < all.Count; i++)
            {
                int idx = Array.IndexOf(ChipDays, all[i]);
                if (idx >= 0) _chips[idx].Checked = true;
                else custom.Add(all[i]);
            }
            _customDays.Text = custom.Count > 0 ? string.Join(",", custom.ConvertAll<string>(delegate(int d) { return d.ToString(System.Globalization.CultureInfo.InvariantCulture); }).ToArray()) : string.Empty;
        }

        /// <summary>
        /// Splits on ASCII commas, full-width commas, spaces and semicolons. It keeps integers from
        /// 1 to 3650, silently drops other tokens and repeats, and returns the days largest first.
        /// For example, "7，30;abc 30 0" gives [30, 7]. An empty or null text gives an empty list.
        /// </summary>
        private static List<int> ParseDays(string text)
        {
            List<int> list = new List<int>();
            if (string.IsNullOrEmpty(text)) return list;
            string[] parts = text.Split(new char[] { ',', '，', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
            {
                int v;
                if (int.TryParse(parts[i].Trim(), out v) && v > 0 && v <= 3650 && !list.Contains(v)) list.Add(v);
            }
            list.Sort();
            list.Reverse();
            return list;
        }

        /// <summary>
        /// Builds the stored scheme from the ticked chips plus the custom box. For example, ticking
        /// 30 and 7 with custom "45,7" gives [30, 7, 45], which is written as "45,30,7". With
        /// nothing ticked and the custom box blank, it returns an empty string.
        /// </summary>
        private string ComposeOffsets()
        {
            List<int> list = new List<int>();
            for (int i = 0; i < _chips.Length; i++) if (_chips[i].Checked) list.Add(ChipDays[i]);
            // The custom days are added to the ticked chips rather than replacing them, which is
            // what the hint label promises; a day already ticked is not added twice.
            foreach (int d in ParseDays(_customDays.Text)) if (!list.Contains(d)) list.Add(d);
            list.Sort();
            list.Reverse();
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = 0; i < list.Count; i++)
            {
                if (sb.Length > 0) sb.Append(',');
                sb.Append(list[i].ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Turns a stored importance key into combo text. Any other key, including null, shows the
        /// first level.
        /// </summary>
        private static string ImportanceText(string s)
        {
            switch (s)
            {
                case "critical": return "关键";
                case "important": return "重要";
                default: return "一般";
            }
        }

        /// <summary>
        /// Matches the item text exactly. When nothing matches, the first item is selected, so an
        /// unknown stored status shows the first status and would be saved as "active" on the next
        /// save.
        /// </summary>
        private static void SelectText(SkinComboBox c, string text)
        {
            for (int i = 0; i < c.Items.Count; i++)
                if (Convert.ToString(c.Items[i]) == text) { c.SelectedIndex = i; return; }
            if (c.Items.Count > 0) c.SelectedIndex = 0;
        }

        /// <summary>
        /// The inverse of ImportanceText. It reads the combo's selected item, and anything
        /// unmatched, including no selection, gives "normal".
        /// </summary>
        private string ImportanceKey()
        {
            switch (_importance.SelectedItem)
            {
                case "关键": return "critical";
                case "重要": return "important";
                default: return "normal";
            }
        }

        /// <summary>
        /// The case strings must match the items of _status exactly; an unmatched or missing
        /// selection gives "active".
        /// </summary>
        private string StatusKey()
        {
            switch (_status.SelectedItem)
            {
                case "草稿": return "draft";
                case "换证中": return "renewing";
                case "年审中": return "annual";
                case "挂失": return "lost";
                case "已过期": return "expired";
                case "待注销": return "to_cancel";
                case "已注销": return "cancelled";
                case "已作废": return "voided";
                case "已归档": return "archived";
                default: return "active";
            }
        }

        // =====================================================================
        // 校验与保存
        // =====================================================================
        private bool ValidateInput()
        {
            if (_name.Text.Trim().Length == 0) return Fail("请填写证照名称", _name);
            if (_certNo.Text.Trim().Length == 0) return Fail("请填写证照编号", _certNo);
            if (!_perpetual.Checked)
            {
                DateTime dt;
                if (!TryDate(_expire.Text, out dt)) return Fail("到期日期格式应为 yyyy-MM-dd", _expire);
            }
            if (_issue.Text.Trim().Length > 0)
            {
                DateTime dt;
                if (!TryDate(_issue.Text, out dt)) return Fail("发证日期格式应为 yyyy-MM-dd", _issue);
            }
            if (!_perpetual.Checked && _issue.Text.Trim().Length > 0)
            {
                DateTime issue, expire;
                // Compared only when both dates parse. An expiry on the same day as the issue date
                // passes.
                if (TryDate(_expire.Text, out expire) && TryDate(_issue.Text, out issue) && expire < issue)
                    return Fail("到期日期不能早于发证日期", _expire);
            }
            if (_needAnnual.Checked && _annual.Text.Trim().Length > 0)
            {
                DateTime dt;
                if (!TryDate(_annual.Text, out dt)) return Fail("下次年审日格式应为 yyyy-MM-dd", _annual);
            }
            if (_cost.Text.Trim().Length > 0)
            {
                decimal amount;
                // Save parses the cost the same way, so any value that passes here converts there.
                if (!decimal.TryParse(_cost.Text.Trim(), out amount) || amount < 0m) return Fail("费用请填写不小于 0 的数字", _cost);
            }
            _msg.Text = string.Empty;
            return true;
        }

        /// <summary>
        /// Tries the listed exact formats with the invariant culture first, such as an eight-digit
        /// yyyyMMdd value. If none match, it falls back to DateTime.TryParse with the current
        /// culture, so it accepts more than the listed formats. A null or blank text fails.
        /// </summary>
        private static bool TryDate(string text, out DateTime value)
        {
            string s = (text ?? "").Trim();
            string[] formats = new string[]
            {
                "yyyy-MM-dd", "yyyy/M/d", "yyyy/MM/dd", "yyyy.M.d", "yyyyMMdd", "yyyy-M-d"
            };
            if (DateTime.TryParseExact(s, formats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out value)) return true;
            return DateTime.TryParse(s, out value);
        }

        /// <summary>认得出的日期一律存为 yyyy-MM-dd（SQLite 的 date() 只认这种写法）；空值与认不出的原样返回。</summary>
        internal static string DateText(string text)
        {
            DateTime value;
            return TryDate(text, out value) ? value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : (text ?? "").Trim();
        }

        /// <summary>
        /// Always returns false, so a check can simply write "return Fail(...)". Focus moves only
        /// when the control can take it; a disabled box, for example, cannot.
        /// </summary>
        private bool Fail(string message, Control focus)
        {
            _msg.Text = message;
            _msg.Style = SkinLabelStyle.Danger;
            _msg.Tag = SkinLabelStyle.Danger;
            if (focus != null && focus.CanFocus) focus.Focus();
            return false;
        }

        /// <summary>
        /// A failed validation or failed store leaves the form open with the message shown. A plain
        /// save closes the form with OK. A "save and continue" clears the form for the next record
        /// but keeps a few shared fields.
        /// </summary>
        private void Save(bool keepOpen)
        {
            if (!ValidateInput()) return;
            AppConfig cfg = AppServices.Cfg;

            // With an Id, the form starts from the stored record, so fields this form never
            // assigns keep their stored values. If the lookup returns null, a new Certificate is
            // used instead.
            Certificate c = !string.IsNullOrEmpty(_certId) ? CertificateService.Get(_certId, cfg) ?? new Certificate() : new Certificate();
            c.Name = _name.Text.Trim();
            c.CertNo = _certNo.Text.Trim();
            c.SubjectName = _subject.Value;
            c.CategoryName = _category.Value;
            c.OrgName = _org.Value;
            c.OwnerName = _owner.Value;
            c.Phone = _phone.Text.Trim();
            c.IssuingAuthority = _auth.Text.Trim();
            c.IssueDate = DateText(_issue.Text);
            c.IsPerpetual = _perpetual.Checked;
            c.ExpireDate = c.IsPerpetual ? string.Empty : DateText(_expire.Text);
            c.NeedAnnualReview = _needAnnual.Checked;
            c.NextAnnualDate = c.NeedAnnualReview ? DateText(_annual.Text) : string.Empty;
            c.KeepLocation = _keep.Text.Trim();
            c.Remark = _remark.Text.Trim();
            c.Importance = ImportanceKey();
            c.BizStatus = StatusKey();
            c.ReminderOffsets = ComposeOffsets();
            decimal amount;
            // The amount is converted to hundredths with Math.Round's default round-half-to-even.
            // For example, "12.345" becomes 1234.5 and then 1234. A blank, unparseable or zero
            // cost stores 0.
            c.CostAmount = decimal.TryParse(_cost.Text.Trim(), out amount) && amount > 0m ? (long)Math.Round(amount * 100m) : 0L;

            string error;
            // On failure, _certId is not changed, so a record that was never saved still cannot
            // receive uploads.
            if (!CertificateService.Save(c, cfg, out error))
            {
                _msg.Text = error;
                _msg.Style = SkinLabelStyle.Danger;
                _msg.Tag = SkinLabelStyle.Danger;
                return;
            }

            // Taking c.Id after the store enables uploads, and a later save in this form starts
            // from this stored record.
            _certId = c.Id;
            _msg.Style = SkinLabelStyle.Success;
            _msg.Tag = SkinLabelStyle.Success;
            _msg.Text = "已保存：" + c.InternalNo + "　可继续上传附件，或点「保存并继续」录入下一本。";
            RefreshAttachments();
            UpdateTitle(c.Name);

            if (!keepOpen)
            {
                DialogResult = DialogResult.OK;
                Close();
                return;
            }

            // 保留用户刚填的分类/主体/机构/责任人/联系电话/发证机关，方便下一条参考
            string keepSubject = _subject.Value;
            string keepCategory = _category.Value;
            string keepOrg = _org.Value;
            string keepOwner = _owner.Value;
            string keepPhone = _phone.Text;
            string keepAuth = _auth.Text;

            ResetForNext();

            _subject.Value = keepSubject;
            _category.Value = keepCategory;
            _org.Value = keepOrg;
            _owner.Value = keepOwner;
            _phone.Text = keepPhone;
            _auth.Text = keepAuth;
            _name.Focus();
        }

        /// <summary>保存并继续：清空表单，提醒方案恢复默认</summary>
        private void ResetForNext()
        {
            // Clearing the Id makes the next Save build a new Certificate. The attachment list is
            // emptied directly instead of being queried.
            _certId = string.Empty;
            _name.Text = string.Empty;
            _certNo.Text = string.Empty;
            _subject.Value = string.Empty;
            _category.Value = string.Empty;
            _auth.Text = string.Empty;
            _issue.Text = DateTime.Today.ToString("yyyy-MM-dd");
            _expire.Text = DateTime.Today.AddYears(1).ToString("yyyy-MM-dd");
            _annual.Text = string.Empty;
            _perpetual.Checked = false;
            _needAnnual.Checked = false;
            _keep.Text = string.Empty;
            _cost.Text = string.Empty;
            _remark.Text = string.Empty;
            _org.Value = string.Empty;
            _owner.Value = string.Empty;
            // Index 0 is the active status and the lowest importance, the same defaults Fill falls
            // back to.
            _status.SelectedIndex = 0;
            _importance.SelectedIndex = 0;
            ApplyDefaultOffsets();
            _attList.Items.Clear();
            _attCount.Text = "0 个";
            UpdateAttButtons();
            UpdateTitle(null);
        }

        private void UpdateTitle(string name)
        {
            Text = (string.IsNullOrEmpty(name) ? "新增证照" : "编辑证照 · " + name) + " - 无忧证照管理系统";
        }

        // =====================================================================
        // 附件
        // =====================================================================
        private void RefreshAttachments()
        {
            // Without an Id, the service is not called and the list simply shows nothing. Each row
            // keeps its AttachmentItem in Tag for SelectedAttachment, and images get the accent
            // badge colour.
            List<AttachmentItem> items = !string.IsNullOrEmpty(_certId) ? AttachmentService.List(_certId) : new List<AttachmentItem>();
            _attList.Items.Clear();
            for (int i = 0; i < items.Count; i++)
            {
                AttachmentItem a = items[i];
                SkinDataItem row = new SkinDataItem(new string[] { a.FileName, a.SizeText });
                row.Tag = a;
                row.BadgeColor = a.IsImage ? UITheme.Current.Accent : UITheme.Current.TextSecondary;
                _attList.Items.Add(row);
            }
            _attList.UpdateScroll();
            // The first row is selected so that Open, Delete and Reveal are usable right after a
            // refresh.
            if (items.Count > 0) _attList.SelectedIndex = 0;
            _attCount.Text = items.Count.ToString() + " 个";
            _attHint.Text = string.IsNullOrEmpty(_certId) ? "证照首次保存后才能上传附件。" : (items.Count == 0 ? "还没有附件：上传扫描件或照片，随库一起备份。" : "双击打开；删除只解除关联，不影响其他证照。");
            UpdateAttButtons();
        }

        /// <summary>
        /// Upload depends only on whether the record has an Id; the other three buttons depend only
        /// on whether a row is selected.
        /// </summary>
        private void UpdateAttButtons()
        {
            bool has = _attList.SelectedItem != null;
            bool saved = !string.IsNullOrEmpty(_certId);
            _btnUpload.Enabled = saved;
            _btnOpenAtt.Enabled = has;
            _btnDelAtt.Enabled = has;
            _btnReveal.Enabled = has;
        }

        /// <summary>
        /// This check repeats the disabled Upload button as a guard. AddMany returns the success
        /// count and fills the failed list; only the first failure is shown in the message.
        /// </summary>
        private void Upload()
        {
            if (string.IsNullOrEmpty(_certId))
            {
                _msg.Text = "请先保存证照，再上传附件。";
                _msg.Style = SkinLabelStyle.Danger;
                _msg.Tag = SkinLabelStyle.Danger;
                return;
            }
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "选择要上传的附件（可多选）";
                dialog.Multiselect = true;
                dialog.Filter = "常见文件|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.pdf;*.doc;*.docx;*.xls;*.xlsx;*.txt|所有文件|*.*";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                string kind = AttachmentService.TypeKeyOf(_attType.SelectedItem);
                List<string> failed;
                int ok = AttachmentService.AddMany(_certId, dialog.FileNames, kind, out failed);
                // The list is refreshed before the message, so files added in a partly failed
                // batch appear in it.
                RefreshAttachments();
                if (failed.Count > 0)
                {
                    _msg.Text = "上传 " + ok + " 个成功，" + failed.Count + " 个失败：" + failed[0];
                    _msg.Style = SkinLabelStyle.Danger;
                    _msg.Tag = SkinLabelStyle.Danger;
                }
                else
                {
                    _msg.Text = "已上传 " + ok + " 个附件。";
                    _msg.Style = SkinLabelStyle.Success;
                    _msg.Tag = SkinLabelStyle.Success;
                }
            }
        }

        /// <summary>
        /// Returns null when no row is selected or when the row's Tag is not an AttachmentItem.
        /// </summary>
        private AttachmentItem SelectedAttachment()
        {
            SkinDataItem item = _attList.SelectedItem;
            return item == null ? null : item.Tag as AttachmentItem;
        }

        private void OpenSelectedAttachment()
        {
            AttachmentItem item = SelectedAttachment();
            if (item == null) return;
            // A missing file is reported by name instead of passing a bad path to the shell.
            if (string.IsNullOrEmpty(item.AbsolutePath) || !File.Exists(item.AbsolutePath))
            {
                _msg.Text = "附件文件已丢失：" + item.FileName;
                _msg.Style = SkinLabelStyle.Danger;
                _msg.Tag = SkinLabelStyle.Danger;
                return;
            }
            // Hands the file to the program the shell associates with it; errors from the shell
            // are shown in the footer message.
            try { System.Diagnostics.Process.Start(item.AbsolutePath); }
            catch (Exception ex)
            {
                _msg.Text = "打开失败：" + ex.Message;
                _msg.Style = SkinLabelStyle.Danger;
                _msg.Tag = SkinLabelStyle.Danger;
            }
        }

        private void RevealAttachment()
        {
            AttachmentItem item = SelectedAttachment();
            if (item == null || string.IsNullOrEmpty(item.AbsolutePath)) return;
            // Opens Explorer on the containing folder with the file highlighted. The path is
            // quoted so that paths with spaces are passed as one argument.
            try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + item.AbsolutePath + "\""); }
            catch (Exception ex) { _msg.Text = "打开所在位置失败：" + ex.Message; }
        }

        private void DeleteSelectedAttachment()
        {
            AttachmentItem item = SelectedAttachment();
            if (item == null) return;
            // Answering no leaves the record and the list untouched.
            if (!SkinMessageBox.Confirm("确定删除附件「" + item.FileName + "」？" + "\r\n" + "只解除与本证照的关联，不会影响其他证照的同一文件。", "删除附件")) return;
            string error;
            if (!AttachmentService.Delete(item.Id, out error))
            {
                _msg.Text = error;
                _msg.Style = SkinLabelStyle.Danger;
                _msg.Tag = SkinLabelStyle.Danger;
                return;
            }
            // The list is refreshed before the success message; the item's name is still available
            // from the local variable.
            RefreshAttachments();
            _msg.Text = "已删除附件：" + item.FileName;
            _msg.Style = SkinLabelStyle.Success;
            _msg.Tag = SkinLabelStyle.Success;
        }

        // =====================================================================
        /// <summary>
        /// 换肤之后补设提醒档位复选框的字号与主题字色，确保档位文字稳定可读。
        /// </summary>
        private void ReapplyChipStyle()
        {
            for (int i = 0; i < _chips.Length; i++)
            {
                // Guards against running before BuildValidCard has filled the array.
                if (_chips[i] == null) continue;
                _chips[i].Font = UITheme.SmallFont;
                _chips[i].ForeColor = UITheme.Current.TextPrimary;
            }
        }
    }
}
