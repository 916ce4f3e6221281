/*
 * Shows a paged, searchable list of catalog entries from SoftwareCenterService. AppItem and
 * AppListPage carry the data between them. Load runs the query on a thread-pool thread and hands
 * the result to Show through BeginInvoke. The _busy flag blocks overlapping loads and is cleared
 * either in Show or when the result cannot be delivered. Show keeps the shown page number and the
 * last result, which the previous/next handlers use. A failed query becomes an AppListPage with
 * Error set, shown in the empty-state panel with a retry action.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using DeskUi;

namespace CertGuard.App
{
    /// <summary>应用软件中心的一个条目（列表接口的一行）。</summary>
    public sealed class AppItem
    {
        public string Id = "";
        public string Title = "";
        public string Intro = "";
        public string CategoryName = "";
        public string TypeName = "";
        public string SizeText = "";
        public int DownloadCount;
        public int Hit;
        /// <summary>
        /// Show treats any non-zero Free as free and zero as paid.
        /// </summary>
        public int Free;
        public string CreateTime = "";
        public string CoverUrl = "";
        public string DetailUrl = "";
    }

    /// <summary>一页查询结果；Error 非空表示这次没取到。</summary>
    public sealed class AppListPage
    {
        public int PageNum = 1;
        public List<AppItem> Items = new List<AppItem>();
        public int Total;
        /// <summary>
        /// HasNext alone decides whether the next-page button is enabled and whether the "last
        /// page" note appears.
        /// </summary>
        public bool HasNext;
        /// <summary>
        /// Show treats both null and empty as success.
        /// </summary>
        public string Error;
    }
}

namespace CertGuard.App.Pages
{
    /// <summary>应用软件中心：关键字搜索、分页浏览软件目录，双击打开详情。</summary>
    public sealed class SoftwareCenterPage : ShellPage
    {
        private readonly SoftwareCenterService _service = new SoftwareCenterService();
        private readonly SkinCard _cardTop = MkCard();
        private readonly SkinTextBox _txtKeyword = MkText("搜索软件名称 / 简介");
        private readonly SkinButton _btnSearch = MkButton("搜索", SkinButton.SkinButtonStyle.Primary);
        private readonly SkinLabel _lblStatus = MkLabel(string.Empty, SkinLabelStyle.Caption);

        private readonly SkinCard _cardList = MkCard();
        private readonly SkinLabel _lblTitle = MkLabel("应用软件中心", SkinLabelStyle.CardTitle);
        private readonly SkinDataList _grid = MkGrid();
        private readonly SkinEmptyState _empty = MkEmpty("暂无软件", string.Empty, "重试", SkinGlyphKind.Inbox);
        private readonly SkinButton _btnPrev = MkButton("‹ 上一页");
        private readonly SkinButton _btnNext = MkButton("下一页 ›");
        private readonly SkinButton _btnOpen = MkButton("查看详情", SkinButton.SkinButtonStyle.Primary);
        private readonly SkinLabel _lblPage = MkLabel(string.Empty, SkinLabelStyle.Caption);

        /// <summary>
        /// This holds the page number reported by the last result shown, not the one last
        /// requested.
        /// </summary>
        private int _page = 1;
        /// <summary>
        /// _loaded turns true at the first Load, even if it fails, so RefreshData fetches only
        /// once. _busy is true from the start of a Load until its result is shown or dropped.
        /// </summary>
        private bool _loaded, _busy;
        /// <summary>
        /// This stays null until the first result arrives; the next-page handler checks for that.
        /// </summary>
        private AppListPage _last;

        public SoftwareCenterPage()
        {
            Controls.Add(_cardTop);
            _cardTop.Controls.Add(_txtKeyword);
            _cardTop.Controls.Add(_btnSearch);
            _cardTop.Controls.Add(_lblStatus);
            _lblStatus.TextAlign = ContentAlignment.MiddleRight;

            Controls.Add(_cardList);
            _cardList.Controls.Add(_lblTitle);
            _cardList.Controls.Add(_grid);
            _cardList.Controls.Add(_empty);
            _cardList.Controls.Add(_btnPrev);
            _cardList.Controls.Add(_btnNext);
            _cardList.Controls.Add(_btnOpen);
            _cardList.Controls.Add(_lblPage);
            Col(_grid, "软件名称", 0, SkinDataAlign.Left);
            Col(_grid, "分类", 110, SkinDataAlign.Left);
            Col(_grid, "类型", 90, SkinDataAlign.Left);
            Col(_grid, "大小", 80, SkinDataAlign.Right);
            Col(_grid, "下载", 70, SkinDataAlign.Right);
            Col(_grid, "费用", 60, SkinDataAlign.Center);
            Col(_grid, "发布日期", 110, SkinDataAlign.Left);
            _empty.Visible = false;

            _btnSearch.Click += delegate { Load(1); };
            _txtKeyword.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Load(1); } };
            // A second guard on top of the disabled button, so page 1 never requests page 0.
            _btnPrev.Click += delegate { if (_page > 1) Load(_page - 1); };
            // Moves on only when the last result reported more rows; with no result yet, nothing
            // happens.
            _btnNext.Click += delegate { if (_last != null && _last.HasNext) Load(_page + 1); };
            _btnOpen.Click += delegate { OpenSelected(); };
            _grid.ItemActivate += delegate { OpenSelected(); };
            // Retry reloads the page currently shown, with whatever keyword is in the box now.
            _empty.ActionClicked += delegate { Load(_page); };
        }

        protected override void LayoutPage(int w, int h)
        {
            Place(_cardTop, 16, 16, w, 62);
            // The keyword box is 360 px wide at most and shrinks to w - 140 on narrow pages. The
            // search button and status label are placed from that width. For example, w = 400
            // gives a 260 px box, the button at x 284, and a status label 0 px wide.
            Place(_txtKeyword, 16, 14, Math.Min(360, w - 140), 34);
            Place(_btnSearch, Math.Min(360, w - 140) + 24, 14, 88, 34);
            Place(_lblStatus, Math.Min(360, w - 140) + 124, 14, Math.Max(0, w - Math.Min(360, w - 140) - 140), 34);
            // The list card fills the height below the top card but never goes under 200 px. For
            // example, h = 600 gives cardH 526, a grid 422 px high, and buttons at y 476.
            int cardH = Math.Max(200, h + 16 - 90);
            Place(_cardList, 16, 90, w, cardH);
            Place(_lblTitle, 16, 12, 300, 26);
            Place(_grid, 12, 44, w - 24, cardH - 104);
            Place(_empty, 12, 44, w - 24, cardH - 104);
            // The empty-state panel shares the grid's bounds and is kept on top, so when visible
            // it covers the grid.
            _empty.BringToFront();
            int by = cardH - 50;
            Place(_btnPrev, 16, by, 100, 34);
            Place(_btnNext, 124, by, 100, 34);
            Place(_btnOpen, 232, by, 100, 34);
            Place(_lblPage, 344, by, Math.Max(0, w - 360), 34);
        }

        /// <summary>切页和刷新都会调用；只有第一次进入时才去联网取数。</summary>
        public override void RefreshData()
        {
            if (!_loaded) Load(1);
        }

        private void Load(int page)
        {
            if (_busy) return;
            _busy = true;
            // Marked loaded before the query finishes, so a failed first load is retried only
            // through the empty-state action or a search.
            _loaded = true;
            // The keyword is read on the UI thread; the worker uses this copy.
            string keyword = _txtKeyword.Text.Trim();
            _lblStatus.Text = "正在加载…";
            // Search and paging are disabled while the load runs; the open button keeps its
            // earlier state.
            _btnSearch.Enabled = _btnPrev.Enabled = _btnNext.Enabled = false;
            // 页面第一次显示前可能还没有句柄；先建好，结果才能经 BeginInvoke 送回来。
            if (!IsHandleCreated) CreateHandle();
            ThreadPool.QueueUserWorkItem(delegate
            {
                AppListPage result;
                // Any exception from the query becomes an error page that carries the requested
                // page number, so Show still runs and clears _busy.
                try { result = _service.Query(page, SoftwareCenterService.DefaultPageSize, keyword); }
                catch (Exception ex) { result = new AppListPage { PageNum = page, Error = ex.Message }; }
                Action show = delegate { Show(result); };
                // If the page is disposed or has no handle, Show can never run, so _busy is
                // cleared here on the worker thread. The same happens if BeginInvoke throws
                // because the handle went away in the meantime.
                try { if (IsHandleCreated && !IsDisposed) BeginInvoke(show); else _busy = false; }
                catch { _busy = false; }
            });
        }

        private void Show(AppListPage p)
        {
            _busy = false;
            _last = p;
            // Taking the page from the result keeps paging in step with what is displayed,
            // including an error page for the requested number.
            _page = p.PageNum;
            _grid.Items.Clear();
            foreach (AppItem it in p.Items)
            {
                var row = new SkinDataItem(it.Title, it.CategoryName, it.TypeName, it.SizeText,
                    it.DownloadCount.ToString(CultureInfo.InvariantCulture), it.Free != 0 ? "免费" : "付费", it.CreateTime);
                row.Tag = it;
                row.BadgeColor = UITheme.Current.Accent;
                _grid.Items.Add(row);
            }
            _grid.UpdateScroll();
            // The first row is pre-selected so that "view details" works without a click; with no
            // rows, the selection is cleared.
            _grid.SelectedIndex = p.Items.Count > 0 ? 0 : -1;
            bool failed = !string.IsNullOrEmpty(p.Error);
            // The panel shows for a failure and also for a successful query with zero rows; only
            // the failure case gets a retry action text.
            _empty.Visible = failed || p.Items.Count == 0;
            _empty.Title = failed ? "暂时无法连接应用软件中心" : "没有找到相关软件";
            _empty.Description = failed ? p.Error : "换个关键字试试。";
            _empty.Glyph = failed ? SkinGlyphKind.Warning : SkinGlyphKind.Inbox;
            _empty.ActionText = failed ? "重试" : string.Empty;
            _lblStatus.Text = failed ? "加载失败：" + p.Error : "共 " + p.Total + " 款软件";
            _lblPage.Text = "第 " + p.PageNum + " 页 · 共 " + p.Total + " 条" + (p.HasNext ? "" : " · 已是最后一页");
            _btnSearch.Enabled = true;
            // These follow the displayed result: previous only after page 1, next only when
            // HasNext, open only when rows exist.
            _btnPrev.Enabled = p.PageNum > 1;
            _btnNext.Enabled = p.HasNext;
            _btnOpen.Enabled = p.Items.Count > 0;
        }

        private void OpenSelected()
        {
            SkinDataItem row = _grid.SelectedItem;
            if (row == null) return;
            // Each row's Tag holds the AppItem set in Show; `as` yields null if the Tag is
            // anything else, and that null is passed on to ResolveDetailUrl.
            AppServices.OpenUrl(SoftwareCenterService.ResolveDetailUrl(row.Tag as AppItem));
        }
    }
}
