/*
 * Shows every certificate's expiry date and annual-review date on a month calendar, colour-coded
 * by how soon each falls due. RefreshData runs LoadEntries to rebuild the flat list _all from
 * CertificateService, then LoadDeptOptions to refill the department filter, then RefreshCalendar
 * to group the filtered entries into _byDate by day. The same dictionary instance is handed to
 * MonthGrid, which paints a Monday-first 6×7 grid from it. A click on the grid updates the grid's
 * own Month and SelectedDate and raises DaySelected, and the page copies those values back.
 * RefreshSide then lists the selected day's entries and counts upcoming items across all dates.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;
using CertGuard.Core.Models;
using CertGuard.Core.Services;
using DeskUi;

namespace CertGuard.App.Pages
{
    /// <summary>
    /// 证照到期日历。
    ///
    /// 以月为单位网格化展示所有证照的"到期日"与"年审日"，按剩余天数用色分级：
    ///   已逾期（红）  /  7 天内（橙）  /  其余在途（蓝）  /  年审（绿）
    ///
    /// 布局：左侧月历网格（约 68% 宽），右侧当日事项列表 + 概览统计。
    /// 顶部工具栏含月份前后翻页、"今天"按钮与部门筛选。
    /// </summary>
    public sealed class CalendarPage : ShellPage
    {
        /// <summary>
        /// Toolbar controls; their positions come only from LayoutPage, so they have no size until
        /// the first layout pass.
        /// </summary>
        private readonly SkinCard _cardTop = MkCard(null);
        private readonly SkinButton _btnPrev = MkButton(null, "‹ 上月", SkinButton.SkinButtonStyle.Primary);
        private readonly SkinButton _btnToday = MkButton(null, "今天", SkinButton.SkinButtonStyle.Secondary);
        private readonly SkinButton _btnNext = MkButton(null, "下月 ›", SkinButton.SkinButtonStyle.Primary);
        private readonly SkinLabel _lblMonth = MkLabel(null, "", SkinLabelStyle.HeadingMd);
        private readonly SkinComboBox _cboDept = MkCombo(null, "全部部门");
        private readonly SkinLabel _lblLegend = MkLabel(null, "", SkinLabelStyle.SmallCaption);

        private readonly SkinCard _cardCal = MkCard(null);
        private readonly MonthGrid _grid = new MonthGrid();

        /// <summary>
        /// Side panel showing the selected day's entries plus the summary text.
        /// </summary>
        private readonly SkinCard _cardSide = MkCard(null);
        private readonly SkinLabel _lblSideTitle = MkLabel(null, "当日到期", SkinLabelStyle.HeadingMd);
        private readonly SkinLabel _lblSideDate = MkLabel(null, "", SkinLabelStyle.BodyMuted);
        private readonly SkinDataList _list = MkGrid(null);
        private readonly SkinLabel _lblSideHint = MkLabel(null, "", SkinLabelStyle.SmallCaption);

        /// <summary>
        /// Always the first day of the viewed month: it is built with day 1, AddMonths keeps day 1,
        /// and the grid's Month setter also normalises.
        /// </summary>
        private DateTime _month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        /// <summary>
        /// May point outside _month, for example after paging; RefreshCalendar can move it into the
        /// viewed month.
        /// </summary>
        private DateTime _selected = DateTime.Today;
        private bool _loadingDepts;          // LoadDeptOptions 重填部门时不再触发 RefreshData
        private string _loadError = "";      // LoadEntries 的失败说明，RefreshSide 显示它而不是统计

        // 全部到期条目（按 date 分桶）
        private readonly Dictionary<DateTime, List<CalendarEntry>> _byDate = new Dictionary<DateTime, List<CalendarEntry>>();
        /// <summary>
        /// Unfiltered entries for all departments; the department filter is applied only when
        /// reading it, in RefreshCalendar and RefreshSide.
        /// </summary>
        private readonly List<CalendarEntry> _all = new List<CalendarEntry>();

        public CalendarPage()
        {
            Controls.Add(_cardTop);
            _cardTop.Controls.Add(_btnPrev);
            _cardTop.Controls.Add(_btnToday);
            _cardTop.Controls.Add(_btnNext);
            _cardTop.Controls.Add(_lblMonth);
            _cardTop.Controls.Add(_cboDept);
            _cardTop.Controls.Add(_lblLegend);
            _lblLegend.TextAlign = ContentAlignment.MiddleRight;

            Controls.Add(_cardCal);
            _cardCal.Controls.Add(_grid);
            // Clicking a greyed day of another month moves the grid to that month; the page then
            // takes the month over and refreshes.
            _grid.DaySelected += (s, e) =>
            {
                _selected = _grid.SelectedDate;
                if (_grid.Month != _month) { _month = _grid.Month; RefreshCalendar(); }
                else RefreshSide();
            };

            Controls.Add(_cardSide);
            _cardSide.Controls.Add(_lblSideTitle);
            _cardSide.Controls.Add(_lblSideDate);
            _cardSide.Controls.Add(_list);
            _cardSide.Controls.Add(_lblSideHint);
            _lblSideHint.TextAlign = ContentAlignment.TopLeft;

            Col(_list, "证照名称",   0,  SkinDataAlign.Left);
            Col(_list, "管理部门",   88, SkinDataAlign.Left);
            Col(_list, "状态",       76, SkinDataAlign.Left);

            _btnPrev.Click += (a, b) => ShiftMonth(-1);
            _btnNext.Click += (a, b) => ShiftMonth(+1);
            _btnToday.Click += (a, b) =>
            {
                // Jumps back to today's month and selects today; RefreshCalendar may still move
                // the selection to a nearby day with entries.
                _month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                _selected = DateTime.Today;
                RefreshCalendar();
            };
            // Changing the department reloads entries and options and rebuilds the buckets with
            // the new filter. Refilling the options inside RefreshData does not start another one.
            _cboDept.SelectedIndexChanged += (a, b) => { if (!_loadingDepts) RefreshData(); };
        }

        /// <summary>
        /// Positions are relative to each control's parent card; the toolbar and main area take
        /// fixed pixel offsets and the rest scales with w and h.
        /// </summary>
        protected override void LayoutPage(int w, int h)
        {
            // 顶部工具栏
            Place(_cardTop, 16, 16, w, 62);
            Place(_btnPrev,  16,  14, 84, 34);
            Place(_btnToday, 106, 14, 72, 34);
            Place(_btnNext,  184, 14, 84, 34);
            Place(_lblMonth, 282, 14, 150, 34);
            Place(_cboDept,  w - 16 - 148, 14, 148, 34);
            // The legend fills the gap between the month label (ending at 432) and the department
            // combo. With w = 1000 it gets 1000 - 614 = 386 px; below w = 774 it falls under 160
            // px and is hidden.
            int legendMax = w - 16 - 148 - 12 - 438;
            Place(_lblLegend, 438, 14, legendMax > 0 ? legendMax : 0, 34);
            _lblLegend.Visible = legendMax >= 160;

            // 主体
            int top = 78 + 12;
            int availH = h + 16 - top;     // = h - top + 16
            int mainH = availH;
            // A floor height of 220 keeps the grid and side list usable when the page is very
            // short.
            if (mainH < 220) mainH = 220;

            // The calendar takes 68% of the width left after the 12 px gap. With w = 1000: calW =
            // 988 * 68 / 100 = 671, sideX = 699, sideW = 317.
            int calW = (w - 12) * 68 / 100;
            Place(_cardCal, 16, top, calW, mainH);
            Place(_grid, 12, 12, calW - 24, mainH - 24);

            int sideX = 16 + calW + 12;
            int sideW = w - calW - 12;
            Place(_cardSide, sideX, top, sideW, mainH);
            Place(_lblSideTitle, 16, 12, sideW - 32, 26);
            Place(_lblSideDate, 16, 38, sideW - 32, 22);
            int listTop = 66;
            int hintH = 46;
            // The list fills the space between the date line and the hint, which is mainH - 124 px
            // tall; the hint sits 52 px above the card's bottom.
            Place(_list, 12, listTop, sideW - 24, mainH - listTop - hintH - 12);
            Place(_lblSideHint, 16, mainH - hintH - 6, sideW - 32, hintH);
        }

        /// <summary>
        /// The order matters: RefreshCalendar buckets _all and reads CurrentDept, so entries and
        /// the refilled department list must both be ready first.
        /// </summary>
        public override void RefreshData()
        {
            LoadEntries();
            LoadDeptOptions();
            RefreshCalendar();
        }

        /// <summary>
        /// MonthGrid reads UITheme.Current only when it paints, so invalidating it is enough to
        /// repaint it in the new palette.
        /// </summary>
        public override void ReapplyTheme()
        {
            base.ReapplyTheme();
            _grid.Invalidate();
        }

        /// <summary>
        /// Keeps the chosen department by its text. If that department no longer exists, IndexOf
        /// gives -1 and the selection falls back to index 0, the "all departments" item.
        /// </summary>
        private void LoadDeptOptions()
        {
            string keep = _cboDept.SelectedItem as string;
            var depts = CertificateService.DistinctValues("org");
            _cboDept.Items.Clear();
            _cboDept.Items.Add("全部部门");
            for (int i = 0; i < depts.Count; i++) _cboDept.Items.Add(depts[i]);
            int idx = keep == null ? 0 : _cboDept.Items.IndexOf(keep);
            // Setting SelectedIndex raises SelectedIndexChanged. The flag makes that handler skip
            // RefreshData, which would otherwise reload everything again from inside RefreshData.
            _loadingDepts = true;
            try { _cboDept.SelectedIndex = idx < 0 ? 0 : idx; }
            finally { _loadingDepts = false; }
        }

        /// <summary>
        /// Each certificate yields up to two entries: Kind 0 for its expiry when it is not
        /// perpetual, and Kind 1 for its next annual review when it needs one. Either entry is
        /// skipped silently when its date string does not parse.
        /// </summary>
        private void LoadEntries()
        {
            // The list is cleared before loading, so a failure part-way leaves only the entries
            // added before the exception, and the side panel shows the failure.
            _all.Clear();
            _loadError = "";
            try
            {
                // 取全部证照（日历上要把已到期项也展示，因此状态取 all）
                var list = CertificateService.List(AppServices.Cfg, "", "all", 20000);
                for (int i = 0; i < list.Count; i++)
                {
                    Certificate c = list[i];
                    if (!c.IsPerpetual)
                    {
                        DateTime exp;
                        if (TryParseDate(c.ExpireDate, out exp))
                        {
                            CalendarEntry e = new CalendarEntry();
                            e.CertId = c.Id;
                            e.Name = c.Name;
                            e.OrgName = c.OrgName;
                            e.Date = exp;
                            e.RemainDays = c.RemainDays;
                            e.IsPerpetual = false;
                            e.Kind = 0;
                            _all.Add(e);
                        }
                    }
                    if (c.NeedAnnualReview)
                    {
                        DateTime ann;
                        if (TryParseDate(c.NextAnnualDate, out ann))
                        {
                            CalendarEntry e = new CalendarEntry();
                            e.CertId = c.Id;
                            // The review suffix is added to the name, so the grid, the side list
                            // and the name sort all show it without checking Kind.
                            e.Name = c.Name + "（年审）";
                            e.OrgName = c.OrgName;
                            e.Date = ann;
                            // Review entries compute their own remaining days from date parts
                            // only. With today the 10th and a review on the 3rd, RemainDays is -7;
                            // with a review on the 17th it is 7.
                            e.RemainDays = (int)(ann.Date - DateTime.Today).TotalDays;
                            e.Kind = 1;
                            _all.Add(e);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _loadError = "加载日历数据失败：" + ex.Message;
            }
        }

        /// <summary>
        /// Tries the invariant culture first, then the current culture. Null or empty input, or
        /// text neither culture accepts, returns false with d left at DateTime.MinValue.
        /// </summary>
        private static bool TryParseDate(string s, out DateTime d)
        {
            d = DateTime.MinValue;
            if (string.IsNullOrEmpty(s)) return false;
            DateTime tmp;
            if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out tmp)) { d = tmp; return true; }
            if (DateTime.TryParse(s, out tmp)) { d = tmp; return true; }
            return false;
        }

        /// <summary>
        /// An empty string means no filter, both for the "all departments" item and when nothing is
        /// selected.
        /// </summary>
        private string CurrentDept
        {
            get { string item = _cboDept.SelectedItem as string; return item == null || item == "全部部门" ? "" : item; }
        }

        /// <summary>
        /// Rebuilds the day buckets from _all under the current filter. It then picks the selected
        /// day, passes the state to the grid, and updates the legend and side panel. Bucket keys
        /// are midnight dates, so entries with a time of day still land on their calendar day.
        /// </summary>
        private void RefreshCalendar()
        {
            _lblMonth.Text = _month.ToString("yyyy 年 M 月");
            _byDate.Clear();
            string dept = CurrentDept;
            for (int i = 0; i < _all.Count; i++)
            {
                CalendarEntry e = _all[i];
                if (dept.Length > 0 && e.OrgName != dept) continue;
                List<CalendarEntry> bucket;
                if (!_byDate.TryGetValue(e.Date.Date, out bucket)) { bucket = new List<CalendarEntry>(); _byDate[e.Date.Date] = bucket; }
                bucket.Add(e);
            }

            // 若当前选中日没有事项，跳到视图月内离它最近的有事项的日子
            if (!_byDate.ContainsKey(_selected.Date))
            {
                DateTime? first = null;
                foreach (var kv in _byDate)
                {
                    // Only days inside the viewed month are candidates. If none has entries,
                    // _selected stays as it was, even when it lies in another month.
                    if (kv.Key.Year != _month.Year || kv.Key.Month != _month.Month) continue;
                    if (kv.Value.Count == 0) continue;
                    if (!first.HasValue) first = kv.Key;
                    else if (Math.Abs((kv.Key - _selected.Date).Ticks) < Math.Abs((first.Value - _selected.Date).Ticks)) first = kv.Key;
                }
                // Example: the 15th is selected with no entries, and entries exist on the 3rd and
                // the 18th. The distances are 12 and 3 days, so the 18th is chosen. On a tie the
                // day met first is kept, because the comparison is strict.
                if (first.HasValue) _selected = first.Value;
            }

            _grid.Month = _month;
            _grid.SelectedDate = _selected;
            // The grid gets the dictionary itself, not a copy, so later changes to _byDate or its
            // lists appear at the grid's next paint.
            _grid.Entries = _byDate;
            _grid.Invalidate();

            // 显示本月合计到期数
            int monthTotal = 0, monthOverdue = 0;
            foreach (var kv in _byDate)
            {
                if (kv.Key.Year != _month.Year || kv.Key.Month != _month.Month) continue;
                monthTotal += kv.Value.Count;
                for (int i = 0; i < kv.Value.Count; i++) if (kv.Value[i].IsOverdue) monthOverdue++;
            }
            _lblLegend.Text = "本月到期 " + monthTotal + " 项" + (monthOverdue > 0 ? "（逾期 " + monthOverdue + "）" : "")
                            + "\u3000·\u3000红=逾期\u3000橙=7 天内\u3000蓝=其余";
            RefreshSide();
        }

        /// <summary>
        /// Keeps _selected as it is; RefreshCalendar moves it into the new month only if that day
        /// has no entries and the new month has some.
        /// </summary>
        private void ShiftMonth(int delta)
        {
            _month = _month.AddMonths(delta);
            RefreshCalendar();
        }

        /// <summary>
        /// Rebuilds the side list for _selected from the bucket already filtered in _byDate. The
        /// summary counts are recomputed from _all.
        /// </summary>
        private void RefreshSide()
        {
            _list.Items.Clear();
            _lblSideDate.Text = _selected.ToString("yyyy 年 M 月 d 日 dddd", CultureInfo.GetCultureInfo("zh-CN"));

            List<CalendarEntry> entries;
            if (_byDate.TryGetValue(_selected.Date, out entries) && entries.Count > 0)
            {
                // Sorting works in place on the bucket that MonthGrid also paints, so the grid
                // cell shows its names in this order from its next paint onward.
                entries.Sort(delegate (CalendarEntry a, CalendarEntry b) { return string.Compare(a.Name, b.Name, StringComparison.CurrentCulture); });
                for (int i = 0; i < entries.Count; i++)
                {
                    CalendarEntry e = entries[i];
                    SkinDataItem it = new SkinDataItem(new string[] { e.Name, e.OrgName, StatusOf(e) });
                    it.BadgeColor = (Color?)ColorOf(e);
                    // The certificate id rides on each row, so row handlers can find the
                    // certificate without looking it up by name.
                    it.Tag = e.CertId;
                    _list.Items.Add(it);
                }
                _lblSideTitle.Text = "当日事项（" + entries.Count + "）";
            }
            else
            {
                _lblSideTitle.Text = "当日事项（0）";
            }
            _list.UpdateScroll();

            int soon = 0;
            int within30 = 0;
            string dept = CurrentDept;
            for (int i = 0; i < _all.Count; i++)
            {
                CalendarEntry e = _all[i];
                // These counts read _all under the same department filter as the grid, over
                // every date, not only the selected one. Past dates are skipped; rd = 0 (today)
                // counts in both totals, and every item in the 7-day count is also in the 30-day
                // count.
                if (dept.Length > 0 && e.OrgName != dept) continue;
                if (e.Date < DateTime.Today) continue;
                int rd = (int)(e.Date.Date - DateTime.Today).TotalDays;
                if (rd <= 7) soon++;
                if (rd <= 30) within30++;
            }
            // A load failure message replaces the 7/30-day summary, so the counts are not shown
            // when _all may be only partly loaded.
            _lblSideHint.Text = _loadError.Length > 0 ? _loadError : "未来 7 天 " + soon + " 项，未来 30 天 " + within30 + " 项。\r\n点日期查看当天要办的事；红底为已逾期，需优先处理。";
        }

        /// <summary>
        /// The checks run in order, so an overdue entry never reaches the "today" case. RemainDays
        /// is negated for display, so -3 gives "逾期 3 天".
        /// </summary>
        private static string StatusOf(CalendarEntry e)
        {
            if (e.IsPerpetual) return "长期";
            if (e.IsOverdue) return "逾期 " + (-e.RemainDays) + " 天";
            if (e.RemainDays == 0) return "今天到期";
            return e.RemainDays + " 天";
        }

        /// <summary>
        /// Precedence is overdue, then due soon, then annual review, then the default accent, so an
        /// overdue review shows red, not green. It matches MonthGrid.EntryColor, so list badges
        /// agree with the grid's markers.
        /// </summary>
        private static Color ColorOf(CalendarEntry e)
        {
            if (e.IsOverdue) return UITheme.Current.Danger;
            if (e.IsSoon) return UITheme.Current.Warning;
            if (e.Kind == 1) return UITheme.Current.Success;
            return UITheme.Current.Accent;
        }
    }

    /// <summary>
    /// 月历网格控件。
    ///
    /// 网格固定为 6 行（覆盖月初到月末），第一行自然包含本月第一天所在的一周；
    /// 其它月的日期用灰色弱化；今天用品牌蓝强调；周六/周日加淡色底纹。
    /// 每格按高度尽量显示事项，放不下时在末尾行显示「还有 N 项…」。
    /// </summary>
    internal sealed class MonthGrid : Control
    {
        /// <summary>
        /// Raised after a click has already updated _selected and, for a greyed day, _month;
        /// handlers read both back through the properties.
        /// </summary>
        public event EventHandler DaySelected;

        private DateTime _month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        private DateTime _selected = DateTime.Today;
        private Dictionary<DateTime, List<CalendarEntry>> _entries = new Dictionary<DateTime, List<CalendarEntry>>();

        private const int HeaderH = 30;
        private const int Rows = 6;
        private const int Cols = 7;

        public MonthGrid()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Font = UITheme.ListFont;
            Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Any day given is normalised to the first of its month, because painting and hit-testing
        /// both start from _month.
        /// </summary>
        public DateTime Month { get { return _month; } set { _month = new DateTime(value.Year, value.Month, 1); } }

        public DateTime SelectedDate
        {
            get { return _selected; }
            // Stores only the date part, so equality checks against midnight keys and cell dates
            // match.
            set { _selected = value.Date; }
        }

        public Dictionary<DateTime, List<CalendarEntry>> Entries
        {
            get { return _entries; }
            // Null is ignored and the previous dictionary is kept, so painting never has to check
            // for null.
            set { if (value != null) _entries = value; }
        }

        /// <summary>
        /// Maps the pointer to a row and column, then to a date, with the same Monday-first offset
        /// OnPaint uses. Example: a month starting on Wednesday has offset (3 + 6) % 7 = 2, so row
        /// 0, column 0 is two days before the 1st. That day belongs to the previous month, so
        /// _month moves there.
        /// </summary>
        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            int cellW = ClientSize.Width / Cols;
            int cellH = (ClientSize.Height - HeaderH) / Rows;
            if (cellW <= 0 || cellH <= 0) return;
            if (e.Y < HeaderH) return;          // 点到表头，忽略
            // Leftover pixels from the integer division sit to the right and below the last cells;
            // clamping assigns clicks there to the last column or row.
            int col = Math.Min(Cols - 1, e.X / cellW);
            int row = Math.Min(Rows - 1, (e.Y - HeaderH) / cellH);
            DateTime first = _month;
            int offset = ((int)first.DayOfWeek + 6) % 7;    // 周一=0
            DateTime date = first.AddDays(row * Cols + col - offset);
            _selected = date.Date;
            if (date.Month != _month.Month) _month = new DateTime(date.Year, date.Month, 1);
            Invalidate();
            if (DaySelected != null) DaySelected(this, EventArgs.Empty);
        }

        /// <summary>
        /// Fills the background, draws the weekday header, then paints all 42 cells. Cells too
        /// small to hold anything stop painting after the background fill.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            UITheme.Palette p = UITheme.Current;

            using (SolidBrush bg = new SolidBrush(p.Surface)) g.FillRectangle(bg, ClientRectangle);

            int w = ClientSize.Width;
            int h = ClientSize.Height;
            int cellW = w / Cols;
            int cellH = Math.Max(1, (h - HeaderH) / Rows);
            if (cellW <= 4 || cellH <= 4) return;

            // 表头：周一~周日
            string[] week = new string[] { "一", "二", "三", "四", "五", "六", "日" };
            using (Font head = new Font("Microsoft YaHei UI", 8.5f, System.Drawing.FontStyle.Bold))
            using (SolidBrush fg = new SolidBrush(p.TextSecondary))
            {
                for (int i = 0; i < 7; i++)
                {
                    Rectangle r = new Rectangle(i * cellW, 0, cellW, HeaderH);
                    TextRenderer.DrawText(g, week[i], head, r, p.TextSecondary,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
            }
            using (Pen sep = new Pen(p.Border))
            {
                g.DrawLine(sep, 0, HeaderH - 1, w, HeaderH - 1);
            }

            DateTime first = _month;
            // This is the same offset formula OnMouseClick uses, so each painted date matches the
            // date a click on that cell selects.
            int offset = ((int)first.DayOfWeek + 6) % 7;
            using (Font dayFont = new Font("Microsoft YaHei UI", 9f, System.Drawing.FontStyle.Regular))
            using (Font dayBold = new Font("Microsoft YaHei UI", 9f, System.Drawing.FontStyle.Bold))
            using (Font itemFont = new Font("Microsoft YaHei UI", 6.75f, System.Drawing.FontStyle.Regular))
            {
                for (int row = 0; row < Rows; row++)
                {
                    for (int col = 0; col < Cols; col++)
                    {
                        int idx = row * Cols + col;
                        DateTime date = first.AddDays(idx - offset);
                        Rectangle cell = new Rectangle(col * cellW, HeaderH + row * cellH, cellW, cellH);
                        DrawCell(g, cell, date, dayFont, dayBold, itemFont, p);
                    }
                }
            }
        }

        /// <summary>
        /// Background precedence is selected, then today, then another month, then weekend, so a
        /// selected weekend day in another month still gets the selection fill and border.
        /// </summary>
        private void DrawCell(Graphics g, Rectangle cell, DateTime date, Font dayFont, Font dayBold, Font itemFont, UITheme.Palette p)
        {
            bool inMonth = date.Month == _month.Month && date.Year == _month.Year;
            bool isToday = date.Date == DateTime.Today;
            bool isSel = date.Date == _selected.Date;

            Rectangle inner = new Rectangle(cell.X + 1, cell.Y + 1, cell.Width - 2, cell.Height - 2);
            if (isSel)
            {
                using (SolidBrush b = new SolidBrush(p.AccentSoft)) g.FillRectangle(b, inner);
                using (Pen pen = new Pen(p.Accent, 2.0f)) g.DrawRectangle(pen, inner);
            }
            else if (isToday)
            {
                using (SolidBrush b = new SolidBrush(p.AccentSoft)) g.FillRectangle(b, inner);
            }
            else if (!inMonth)
            {
                using (SolidBrush b = new SolidBrush(p.AppBg)) g.FillRectangle(b, inner);
            }
            else if (date.DayOfWeek == System.DayOfWeek.Saturday || date.DayOfWeek == System.DayOfWeek.Sunday)
            {
                using (SolidBrush b = new SolidBrush(p.SurfaceAlt)) g.FillRectangle(b, inner);
            }

            // 格右/下分隔线
            using (Pen line = new Pen(p.Border))
            {
                g.DrawLine(line, cell.X, cell.Bottom - 1, cell.Right, cell.Bottom - 1);
                g.DrawLine(line, cell.Right - 1, cell.Y, cell.Right - 1, cell.Bottom);
            }

            // 日期数字
            Color dayColor = !inMonth ? p.TextDisabled : isToday ? p.Accent : p.TextPrimary;
            Rectangle dayRect = new Rectangle(cell.X + 6, cell.Y + 3, 26, 16);
            TextRenderer.DrawText(g, date.Day.ToString(CultureInfo.InvariantCulture),
                isToday ? dayBold : dayFont, dayRect, dayColor,
                TextFormatFlags.VerticalCenter);

            // 事项
            List<CalendarEntry> list;
            // Days without entries show only their number: no badge and no item lines.
            if (!_entries.TryGetValue(date.Date, out list) || list.Count == 0) return;

            string badge = list.Count.ToString(CultureInfo.InvariantCulture);
            // A wider badge fits two-digit counts.
            int badgeW = list.Count > 9 ? 22 : 18;
            Rectangle bd = new Rectangle(cell.X + 32, cell.Y + 4, badgeW, 15);
            // The badge turns to the danger colour when any entry that day is overdue, whatever
            // the others are.
            using (SolidBrush bb = new SolidBrush(HasOverdue(list) ? p.Danger : p.Accent))
                g.FillRectangle(bb, bd);
            using (Font badgeF = new Font("Microsoft YaHei UI", 7f, System.Drawing.FontStyle.Bold))
                TextRenderer.DrawText(g, badge, badgeF, bd, Color.White,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

            int itemsTop = cell.Y + 20;
            int itemH = 15;
            // Counts how many 15 px lines fit under the number row. A cell 80 px tall gives (80 -
            // 24) / 15 = 3. With 5 entries, one line is given up for the overflow text, so 2 names
            // show followed by "还有 3 项…".
            int capacity = Math.Max(0, (cell.Bottom - 4 - itemsTop) / itemH);
            if (capacity == 0) return;
            int shown = Math.Min(capacity, list.Count);
            bool hasMore = list.Count > shown;
            // When only one line fits and entries overflow, shown drops to 0 and that line holds
            // only the overflow text.
            if (hasMore && shown > 0) shown--;
            for (int i = 0; i < shown; i++)
            {
                CalendarEntry e = list[i];
                Rectangle r = new Rectangle(cell.X + 5, itemsTop + i * itemH, cell.Width - 6, itemH);
                using (SolidBrush sb = new SolidBrush(EntryColor(e, p)))
                    g.FillRectangle(sb, new Rectangle(r.X, r.Y + 3, 3, itemH - 6));
                Rectangle txtRect = new Rectangle(r.X + 4, r.Y, r.Width - 4, itemH);
                TextRenderer.DrawText(g, e.Name, itemFont, txtRect, EntryColor(e, p),
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            }
            if (hasMore)
            {
                int moreY = itemsTop + shown * itemH;
                Rectangle mr = new Rectangle(cell.X + 5, moreY, cell.Width - 8, itemH);
                TextRenderer.DrawText(g, "还有 " + (list.Count - shown) + " 项…", itemFont, mr, p.TextSecondary,
                    TextFormatFlags.VerticalCenter);
            }
        }

        /// <summary>
        /// Returns true as soon as any entry is overdue. An empty list returns false.
        /// </summary>
        private static bool HasOverdue(List<CalendarEntry> list)
        {
            for (int i = 0; i < list.Count; i++) if (list[i].IsOverdue) return true;
            return false;
        }

        /// <summary>
        /// Uses the same precedence as CalendarPage.ColorOf, but with the palette passed in from
        /// the current paint.
        /// </summary>
        private static Color EntryColor(CalendarEntry e, UITheme.Palette p)
        {
            if (e.IsOverdue) return p.Danger;
            if (e.IsSoon) return p.Warning;
            if (e.Kind == 1) return p.Success;
            return p.Accent;
        }
    }
}
