using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

using DeskUi;
using CertGuard.Core.Services;

namespace CertGuard.App.Pages
{
    /// <summary>
    /// 仪表盘：8 张统计卡 + 临期分布 + 最近未读待办。
    /// 所有数字都来自 StatsService / TodoService 的真实查询，不做缓存。
    /// </summary>
    public sealed class DashboardPage : ShellPage
    {
        private readonly SkinCard _banner = MkCard(null);
        private readonly SkinLabel _bannerTitle = MkLabel(null, "证照全生命周期管理", SkinLabelStyle.PageTitle);
        private readonly SkinLabel _bannerSub = MkLabel(null, string.Empty, SkinLabelStyle.PageDesc);
        private readonly SkinButton _btnAdd = MkButton(null, "＋ 新增证照", SkinButton.SkinButtonStyle.Primary);
        private readonly SkinButton _btnCheck = MkButton(null, "立即检查提醒", SkinButton.SkinButtonStyle.Secondary);
        private readonly SkinButton _btnBackup = MkButton(null, "立即备份数据", SkinButton.SkinButtonStyle.Secondary);

        // 0总数 1生效 2·30天 3·90天 4·365天 5逾期 6未读 7附件缺失
        private readonly SkinCard[] _statCards = new SkinCard[8];
        /// <summary>
        /// Parallel to _statCards: slot i in these arrays, in _captions and in the values array
        /// built in RefreshData must all follow the index order listed above.
        /// </summary>
        private readonly SkinLabel[] _statValues = new SkinLabel[8];
        private readonly SkinLabel[] _statCaptions = new SkinLabel[8];

        /// <summary>
        /// Static, so all dashboard instances share this one font, and every stat value label is
        /// given it.
        /// </summary>
        private static readonly Font StatFont = new Font("Microsoft YaHei UI", 20F, FontStyle.Bold);
        private readonly string[] _captions = { "证照总数", "生效中", "30 天内到期", "90 天内到期", "365 天内到期", "已过期", "未读待办", "附件缺失" };

        private readonly SkinCard _cardBuckets = MkCard(null);
        private readonly SkinLabel _bucketsTitle = MkLabel(null, "临期分布", SkinLabelStyle.CardTitle);
        private readonly SkinLabel _bucketsHint = MkLabel(null, string.Empty, SkinLabelStyle.Caption);
        private readonly SkinDataList _buckets = MkGrid(null);

        private readonly SkinCard _cardTodos = MkCard(null);
        private readonly SkinLabel _todosTitle = MkLabel(null, "最近未读待办", SkinLabelStyle.CardTitle);
        private readonly SkinLabel _todosHint = MkLabel(null, "双击任一行跳转到「提醒待办」", SkinLabelStyle.Caption);
        private readonly SkinDataList _todos = MkGrid(null);

        public DashboardPage()
        {
            Controls.Add(_banner);
            _banner.Highlight = true;
            _banner.Controls.Add(_bannerTitle);
            _banner.Controls.Add(_bannerSub);
            _banner.Controls.Add(_btnAdd);
            _banner.Controls.Add(_btnCheck);
            _banner.Controls.Add(_btnBackup);
            _bannerSub.Text = "本地单机 · 台账 · 到期提醒 · 可审计 · 可恢复";
            _bannerSub.TextAlign = ContentAlignment.TopLeft;

            for (var i = 0; i < _statCards.Length; i++)
            {
                // Each card is created by passing the page to MkCard, unlike the banner and
                // section cards, which are added through Controls.Add.
                _statCards[i] = MkCard(this);
                _statValues[i] = MkLabel(_statCards[i], "0", SkinLabelStyle.Stat);
                _statCaptions[i] = MkLabel(_statCards[i], _captions[i], SkinLabelStyle.Caption);
                _statValues[i].Font = StatFont;
            }

            Controls.Add(_cardBuckets);
            _cardBuckets.Controls.Add(_bucketsTitle);
            _cardBuckets.Controls.Add(_bucketsHint);
            _cardBuckets.Controls.Add(_buckets);
            _bucketsHint.TextAlign = ContentAlignment.MiddleRight;
            Col(_buckets, "到期区间", 0, SkinDataAlign.Left);
            Col(_buckets, "数量", 90, SkinDataAlign.Right);

            Controls.Add(_cardTodos);
            _cardTodos.Controls.Add(_todosTitle);
            _cardTodos.Controls.Add(_todosHint);
            _cardTodos.Controls.Add(_todos);
            _todosHint.TextAlign = ContentAlignment.MiddleRight;
            Col(_todos, "提醒内容", 0, SkinDataAlign.Left);
            Col(_todos, "剩余", 110, SkinDataAlign.Right);
            Col(_todos, "状态", 90, SkinDataAlign.Left);
            Col(_todos, "生成时间", 150, SkinDataAlign.Left);
            _todos.ItemActivate += delegate
            {
                var form = FindForm() as MainForm;
                if (form != null) { form.SelectPageByName("提醒待办"); }
            };

            // Opens no edit dialog; the button only navigates to the ledger page.
            _btnAdd.Click += delegate
            {
                var form = FindForm() as MainForm;
                if (form != null) { form.SelectPageByName("证照台账"); }
            };
            _btnCheck.Click += delegate { CheckNow(); };
            _btnBackup.Click += delegate { BackupNow(); };
        }

        protected override void LayoutPage(int w, int h)
        {
            Place(_banner, 16, 16, w, 100);
            // The 348 px strip is the three buttons plus two 8 px gaps (104+8+124+8+104),
            // right-aligned 16 px from the edge; with w=1000, tbx=636 and the title gets 600 px.
            var tbw = 348;
            var tbx = w - 16 - tbw;
            Place(_bannerTitle, 20, 18, tbx - 20 - 16, 34);
            Place(_bannerSub, 20, 54, tbx - 20 - 16, 30);
            Place(_btnAdd, tbx, 33, 104, 34);
            Place(_btnCheck, tbx + 112, 33, 124, 34);
            Place(_btnBackup, tbx + 244, 33, 104, 34);

            const int gap = 12;
            // Four columns share the width with three 12 px gaps; with w=1000 each card is
            // (1000-36)/4 = 241 px wide.
            var cardW = (w - gap * 3) / 4;
            var cardH = 84;
            var rowGap = 96;
            // 16 top margin + 100 banner height + 12 gap = 128; the second row starts 96 lower, so
            // 84 px cards leave a 12 px gap between rows.
            var y0 = 16 + 100 + 12;
            for (var i = 0; i < _statCards.Length; i++)
            {
                var col = i % 4;
                var row = i / 4;
                var x = 16 + col * (cardW + gap);
                var y = y0 + row * rowGap;
                Place(_statCards[i], x, y, cardW, cardH);
                Place(_statValues[i], 16, 12, cardW - 32, 38);
                Place(_statCaptions[i], 16, 54, cardW - 32, 20);
            }

            // 168+24 = 192 puts the sections 12 px below the second row's bottom (96+84 = 180);
            // with y0=128, secTop=320.
            var secTop = y0 + 168 + 24;
            // Floored at 120 so the lists keep usable height on a short page, even though the
            // cards then run past h.
            var secMax = h + 16 - secTop;
            if (secMax < 120) { secMax = 120; }
            var bucketsW = (w - 12) * 38 / 100;
            Place(_cardBuckets, 16, secTop, bucketsW, secMax);
            Place(_bucketsTitle, 16, 12, bucketsW - 200, 26);
            Place(_bucketsHint, bucketsW - 16 - 180, 12, 180, 26);
            Place(_buckets, 12, 44, bucketsW - 24, secMax - 56);

            Place(_cardTodos, 16 + bucketsW + 12, secTop, w - bucketsW - 12, secMax);
            Place(_todosTitle, 16, 12, 240, 26);
            Place(_todosHint, w - bucketsW - 12 - 16 - 260, 12, 260, 26);
            Place(_todos, 12, 44, w - bucketsW - 12 - 24, secMax - 56);
        }

        public override void RefreshData()
        {
            try
            {
                var stats = StatsService.Dashboard(AppServices.Cfg);
                // Order must match the card index order, because values[i] is written into
                // _statValues[i].
                var values = new[] { stats.Total, stats.Active, stats.Due30, stats.Due90, stats.Due365, stats.Expired, stats.UnreadTodo, stats.MissingAttachment };
                for (var i = 0; i < _statValues.Length; i++)
                {
                    _statValues[i].Text = values[i].ToString(CultureInfo.InvariantCulture);
                    _statValues[i].Font = StatFont;
                    _statValues[i].ForeColor = UITheme.Current.Accent;
                }

                // These run after the loop has reset every value to the accent colour, so they
                // override it: index 5 is expired, 2 is due within 30 days and 6 is unread.
                if (stats.Expired > 0) { _statValues[5].ForeColor = UITheme.Current.DangerText; }
                if (stats.Due30 > 0) { _statValues[2].ForeColor = UITheme.Current.Warning; }
                if (stats.UnreadTodo > 0) { _statValues[6].ForeColor = UITheme.Current.Warning; }

                // The banner suffix appears only when change records are in progress; pending=2
                // and doing=3 give "在办 5 条（待审批 2 · 办理中 3）".
                var pending = ChangeService.CountStatus("pending");
                var doing = ChangeService.CountStatus("doing");
                _bannerSub.Text = "本地单机 · 台账 · 到期提醒 · 可审计 · 可恢复" +
                                  (pending + doing > 0 ? "　·　换证/变更在办 " + (pending + doing) + " 条（待审批 " + pending + " · 办理中 " + doing + "）" : string.Empty);

                // Reset on every refresh, which also clears a failure message left in the hint by
                // an earlier catch.
                _bucketsTitle.Text = "临期分布";
                _bucketsHint.Text = "按到期日剩余天数统计";
                _buckets.Items.Clear();
                var buckets = StatsService.DueBuckets();
                for (var i = 0; i < buckets.Count; i++)
                {
                    var item = new SkinDataItem(new[] { buckets[i].Label, buckets[i].Value.ToString(CultureInfo.InvariantCulture) });
                    // BucketColor receives the row position, so the colours depend on the order in
                    // which DueBuckets returns its buckets.
                    item.BadgeColor = BucketColor(i, buckets[i].Value);
                    _buckets.Items.Add(item);
                }
                _buckets.UpdateScroll();

                _todos.Items.Clear();
                var todos = TodoService.List("unread", 12);
                for (var i = 0; i < todos.Count; i++)
                {
                    var t = todos[i];
                    var item = new SkinDataItem(new[] { t.Title, Remaining(t.RemainDays), TodoService.StatusText(t.Status), t.CreatedAt });
                    item.Tag = t;
                    item.BadgeColor = RiskColor(t.RiskLevel);
                    _todos.Items.Add(item);
                }
                _todos.UpdateScroll();
                _todosTitle.Text = "最近未读待办（" + todos.Count + "）";
            }
            catch (Exception ex)
            {
                // Controls updated before the failure keep their new values; the rest keep their
                // old ones.
                _bucketsHint.Text = "刷新失败：" + ex.Message;
            }
        }

        /// <summary>
        /// int.MinValue is checked first because negating it overflows; otherwise -3 gives "逾期 3
        /// 天", 0 gives "今天到期" and 5 gives "5 天".
        /// </summary>
        private static string Remaining(int days)
        {
            if (days == int.MinValue) { return "—"; }
            if (days < 0) { return "逾期 " + (-days) + " 天"; }
            if (days == 0) { return "今天到期"; }
            return days + " 天";
        }

        /// <summary>
        /// Any level other than red, orange or yellow, including null, falls through to the success
        /// colour.
        /// </summary>
        private static Color RiskColor(string level)
        {
            if (level == "red") { return UITheme.Current.DangerText; }
            if (level == "orange" || level == "yellow") { return UITheme.Current.Warning; }
            return UITheme.Current.Success;
        }

        /// <summary>
        /// A zero or negative count is greyed whatever its position; otherwise positions 0–1 get
        /// danger, 2–3 warning and the rest accent, so index 3 with value 4 is warning.
        /// </summary>
        private static Color BucketColor(int index, int value)
        {
            if (value <= 0) { return UITheme.Current.TextSecondary; }
            if (index <= 1) { return UITheme.Current.DangerText; }
            if (index <= 3) { return UITheme.Current.Warning; }
            return UITheme.Current.Accent;
        }

        // ---------- 操作 ----------

        private void CheckNow()
        {
            try
            {
                var created = ReminderEngine.CheckNow(AppServices.Cfg);
                if (AppServices.Tray != null) { AppServices.Tray.SetUnread(TodoService.UnreadCount()); }
                RefreshData();
                var form = FindForm() as MainForm;
                if (form != null) { form.RefreshAllPages(); }
                SkinMessageBox.Show(created > 0
                    ? "本次新增 " + created + " 条提醒待办，已可在「提醒待办」查看。"
                    : "检查完成：没有新的到期提醒。", "无忧证照管理系统", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { SkinMessageBox.Show("检查失败：" + ex.Message); }
        }

        private void BackupNow()
        {
            string zip;
            string failReason;
            // "manual" is passed as the backup kind; on failure a null reason is shown as "未知原因".
            var ok = BackupService.Backup(AppServices.Cfg, "manual", out zip, out failReason);
            SkinMessageBox.Show(ok ? "备份完成：" + zip : "备份失败：" + (failReason ?? "未知原因"),
                "无忧证照管理系统", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }
    }
}
