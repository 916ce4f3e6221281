/*
 * Fetches one page of the software catalogue over HTTP and turns its JSON into AppItem objects.
 * Fetch normalises the paging arguments, applies process-wide network settings once, builds the
 * URL, downloads the body and then walks the code, data and rows fields. At the first problem it
 * puts a message in LastError and returns an empty list. Query wraps the same call into an
 * AppListPage. The static helpers coerce loosely typed JSON values and resolve relative cover and
 * detail links against SiteRoot, so rows with missing fields still yield items.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace CertGuard.App
{
    public class SoftwareCenterService
    {
        public const string SiteRoot = "https://www.softcenter.example";
        public const string ListApi = SiteRoot + "/portal/blog/api/resource/list";
        public const string DetailUrlPrefix = SiteRoot + "/portal/blog/resource/";
        public const int DefaultPageSize = 24;
        /// <summary>联调用：环境变量 ELMEREX_SOFTCENTER_URL 可改用另一台目录服务，缺省为 ListApi。</summary>
        public static string ListUrl
        {
            get
            {
                string v = Environment.GetEnvironmentVariable("ELMEREX_SOFTCENTER_URL");
                // Whitespace-only values count as unset, and a set value is trimmed before use.
                return string.IsNullOrEmpty(v) || v.Trim().Length == 0 ? ListApi : v.Trim();
            }
        }
        private const int Tls12ProtocolValue = 3072;
        /// <summary>
        /// Set as soon as EnsureNetworkSettings runs, even if every setting then fails, so the
        /// settings are attempted at most once per process.
        /// </summary>
        private static bool _netSettingsApplied;
        private static readonly object _netSettingsLock = new object();

        /// <summary>
        /// Reset at the start of each Fetch, so it describes only the latest call on this instance:
        /// null on success, otherwise a short user-facing message.
        /// </summary>
        public string LastError { get; private set; }

        /// <summary>
        /// Never returns null; each failure path returns an empty list with total 0, hasNext false
        /// and LastError set.
        /// </summary>
        public List<AppItem> Fetch(int pageNum, int pageSize, string keyword, out int total, out bool hasNext)
        {
            total = 0;
            hasNext = false;
            LastError = null;
            List<AppItem> result = new List<AppItem>();

            // Out-of-range paging is corrected rather than rejected, e.g. page 0 becomes 1 and
            // size 0 becomes DefaultPageSize, the same rule BuildListUrl applies, so the hasNext
            // arithmetic below uses the values actually requested.
            if (pageNum < 1) pageNum = 1;
            if (pageSize < 1) pageSize = DefaultPageSize;

            // Must run before the request because it changes process-wide defaults that later
            // requests pick up.
            EnsureNetworkSettings();

            string url = BuildListUrl(pageNum, pageSize, keyword);
            string json;
            try
            {
                // 12000 ms serves as both the response timeout and the read timeout in HttpGet;
                // non-success HTTP statuses arrive here as WebException.
                json = HttpGet(url, 12000);
            }
            catch (Exception ex)
            {
                LastError = DescribeNetworkError(ex);
                // An HTTP error status carries a response whose connection is released here.
                WebException web = ex as WebException;
                if (web != null && web.Response != null) web.Response.Close();
                return result;
            }

            if (string.IsNullOrEmpty(json))
            {
                LastError = "服务未返回内容";
                return result;
            }

            object parsed;
            try
            {
                JavaScriptSerializer ser = new JavaScriptSerializer();
                // A body longer than 8 * 1024 * 1024 characters throws and is reported below as a
                // format error.
                ser.MaxJsonLength = 8 * 1024 * 1024;
                parsed = ser.DeserializeObject(json);
            }
            catch (Exception)
            {
                LastError = "返回内容格式异常";
                return result;
            }

            // A top-level JSON array or scalar gives null here and is treated as a format error.
            IDictionary<string, object> root = AsDict(parsed);
            if (root == null)
            {
                LastError = "返回内容格式异常";
                return result;
            }

            // A missing or non-numeric code becomes -1, so a reply without code is an error; with
            // no msg the text ends in that number.
            int code = ToInt(GetValue(root, "code"), -1);
            if (code != 0)
            {
                string msg = ToText(GetValue(root, "msg"));
                LastError = string.IsNullOrEmpty(msg) ? ("服务返回错误码 " + code.ToString(CultureInfo.InvariantCulture)) : msg;
                return result;
            }

            IDictionary<string, object> data = AsDict(GetValue(root, "data"));
            if (data == null)
            {
                LastError = "服务未返回数据";
                return result;
            }

            total = ToInt(GetValue(data, "total"), 0);
            hasNext = ToBool(GetValue(data, "hasNextPage"));

            IList rows = AsList(GetValue(data, "rows"));
            // An empty or absent rows list returns here, before the fallback below, so hasNext
            // then comes only from hasNextPage.
            if (rows == null || rows.Count == 0)
            {
                return result;
            }

            for (int i = 0; i < rows.Count; i++)
            {
                IDictionary<string, object> row = AsDict(rows[i]);
                // Rows that are not JSON objects are skipped, so the item count can be below
                // rows.Count.
                if (row == null)
                {
                    continue;
                }
                result.Add(ParseItem(row));
            }

            // Only when hasNextPage is absent is it derived from total: page 2 of size 24 with
            // total 60 gives 48 < 60, true; page 3 gives 72 < 60, false.
            if (GetValue(data, "hasNextPage") == null && total > 0)
            {
                hasNext = (pageNum * pageSize) < total;
            }

            return result;
        }

        /// <summary>
        /// Packages Fetch with the normalised page number and LastError, which is null on success.
        /// </summary>
        public AppListPage Query(int pageNum, int pageSize, string keyword)
        {
            AppListPage page = new AppListPage();
            page.PageNum = pageNum < 1 ? 1 : pageNum;
            int total = 0;
            bool hasNext = false;
            List<AppItem> items = Fetch(pageNum, pageSize, keyword, out total, out hasNext);
            page.Items = items == null ? new List<AppItem>() : items;
            page.Total = total;
            page.HasNext = hasNext;
            page.Error = LastError;
            return page;
        }

        /// <summary>
        /// Always emits all three parameters; keyword is trimmed, null becomes empty, and the rest
        /// is percent-escaped, so (0, 0, " a b ") appends
        /// ?pageNum=1&amp;pageSize=24&amp;keyword=a%20b to ListUrl.
        /// </summary>
        public static string BuildListUrl(int pageNum, int pageSize, string keyword)
        {
            if (pageNum < 1) pageNum = 1;
            if (pageSize < 1) pageSize = DefaultPageSize;
            StringBuilder sb = new StringBuilder();
            sb.Append(ListUrl);
            sb.Append("?pageNum=").Append(pageNum.ToString(CultureInfo.InvariantCulture));
            sb.Append("&pageSize=").Append(pageSize.ToString(CultureInfo.InvariantCulture));
            sb.Append("&keyword=").Append(Uri.EscapeDataString(keyword == null ? string.Empty : keyword.Trim()));
            return sb.ToString();
        }

        /// <summary>
        /// Prefers the DetailUrl that ParseItem already resolved, then builds one from Id, and
        /// otherwise falls back to the resource listing path.
        /// </summary>
        public static string ResolveDetailUrl(AppItem item)
        {
            if (item == null) return SiteRoot + "/portal/blog/resource";
            if (!string.IsNullOrEmpty(item.DetailUrl)) return item.DetailUrl;
            if (!string.IsNullOrEmpty(item.Id)) return DetailUrlPrefix + Uri.EscapeDataString(item.Id);
            return SiteRoot + "/portal/blog/resource";
        }

        /// <summary>
        /// Double-checked lock: the unlocked test skips locking after the first call, and the
        /// locked test stops a second thread from repeating the work. Each setting has its own try,
        /// so one failure does not block the others.
        /// </summary>
        private static void EnsureNetworkSettings()
        {
            if (_netSettingsApplied) return;
            lock (_netSettingsLock)
            {
                if (_netSettingsApplied) return;
                _netSettingsApplied = true;
                try
                {
                    ServicePointManager.SecurityProtocol =
                        SecurityProtocolType.Tls | (SecurityProtocolType)Tls12ProtocolValue;
                }
                catch (Exception)
                {
                }
                try
                {
                    ServicePointManager.Expect100Continue = false;
                }
                catch (Exception)
                {
                }
                try
                {
                    ServicePointManager.DefaultConnectionLimit = 8;
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Blocks until the whole body is read as UTF-8; KeepAlive false closes the connection
        /// after each call. A null stream throws InvalidOperationException, which
        /// DescribeNetworkError maps to the no-content message.
        /// </summary>
        private static string HttpGet(string url, int timeoutMs)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            req.UserAgent = "CertGuard/1.0 (Windows NT)";
            req.Accept = "application/json, text/plain, */*";
            req.KeepAlive = false;
            req.AllowAutoRedirect = true;

            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (Stream stream = resp.GetResponseStream())
            {
                if (stream == null) throw new InvalidOperationException("服务未返回内容");
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// An HTTP status takes priority: 404 and 403 have their own texts, 500 and above (e.g.
        /// 502) share one text with the number, and any other code such as 401 gets a generic text
        /// with the number. Without a response, known WebExceptionStatus values map to fixed texts
        /// and the rest include the exception message.
        /// </summary>
        private static string DescribeNetworkError(Exception ex)
        {
            WebException web = ex as WebException;
            if (web != null)
            {
                HttpWebResponse resp = web.Response as HttpWebResponse;
                if (resp != null)
                {
                    int code = (int)resp.StatusCode;
                    if (code == 404) return "服务暂不可用（404）";
                    if (code == 403) return "服务拒绝访问（403）";
                    if (code >= 500) return "服务暂时异常（" + code.ToString(CultureInfo.InvariantCulture) + "）";
                    return "服务暂不可用（" + code.ToString(CultureInfo.InvariantCulture) + "）";
                }
                if (web.Status == WebExceptionStatus.Timeout) return "网络超时";
                if (web.Status == WebExceptionStatus.NameResolutionFailure) return "无法解析服务器地址";
                if (web.Status == WebExceptionStatus.ConnectFailure) return "无法连接服务器";
                if (web.Status == WebExceptionStatus.TrustFailure) return "证书校验失败";
                if (web.Status == WebExceptionStatus.SecureChannelFailure) return "安全通道协商失败";
                return "网络异常：" + web.Message;
            }
            if (ex is InvalidOperationException) return "服务未返回内容";
            return "请求失败：" + ex.Message;
        }

        /// <summary>
        /// Each field is read on its own with defaults, so a missing key gives an empty string or 0
        /// rather than an exception; Id is set first because the detail link falls back to it.
        /// </summary>
        private static AppItem ParseItem(IDictionary<string, object> row)
        {
            AppItem item = new AppItem();
            item.Id = ToText(GetValue(row, "id"));
            item.Title = ToText(GetValue(row, "title"));
            item.Intro = ToText(GetValue(row, "intro"));
            item.CategoryName = ToText(GetValue(row, "categoryName"));
            item.TypeName = ToText(GetValue(row, "typeName"));
            item.SizeText = ToText(GetValue(row, "sizeText"));
            item.DownloadCount = ToInt(GetValue(row, "downloadCount"), 0);
            item.Hit = ToInt(GetValue(row, "hit"), 0);
            item.Free = ToInt(GetValue(row, "free"), 0);
            item.CreateTime = ToText(GetValue(row, "createTime"));

            string rawCover = ToText(GetValue(row, "coverUrl"));
            string rawImage = ToText(GetValue(row, "coverImage"));
            item.CoverUrl = ResolveCoverUrl(rawCover, rawImage);

            string rawDetail = ToText(GetValue(row, "detailUrl"));
            item.DetailUrl = ResolveRawDetailUrl(rawDetail, item.Id);
            return item;
        }

        /// <summary>
        /// A relative coverUrl is ignored; coverImage "/portal/a.png" gets SiteRoot prepended,
        /// while "/a.png" and "a.png" both become SiteRoot + "/portal/a.png". If neither value can
        /// be used, the result is an empty string.
        /// </summary>
        private static string ResolveCoverUrl(string coverUrl, string coverImage)
        {
            if (IsAbsoluteHttp(coverUrl)) return coverUrl;
            if (string.IsNullOrEmpty(coverImage)) return string.Empty;
            if (IsAbsoluteHttp(coverImage)) return coverImage;
            if (coverImage.StartsWith("/portal/", StringComparison.OrdinalIgnoreCase))
            {
                return SiteRoot + coverImage;
            }
            if (coverImage.StartsWith("/", StringComparison.Ordinal))
            {
                return SiteRoot + "/portal" + coverImage;
            }
            return SiteRoot + "/portal/" + coverImage;
        }

        /// <summary>
        /// A non-empty id outranks a relative detailUrl; only without an id is the relative link
        /// joined to SiteRoot, directly when it starts with "/" and under "/portal/" otherwise.
        /// </summary>
        private static string ResolveRawDetailUrl(string detailUrl, string id)
        {
            if (IsAbsoluteHttp(detailUrl)) return detailUrl;
            if (!string.IsNullOrEmpty(id)) return DetailUrlPrefix + Uri.EscapeDataString(id);
            if (!string.IsNullOrEmpty(detailUrl))
            {
                if (detailUrl.StartsWith("/", StringComparison.Ordinal)) return SiteRoot + detailUrl;
                return SiteRoot + "/portal/" + detailUrl;
            }
            return string.Empty;
        }

        private static bool IsAbsoluteHttp(string value)
        {
            if (string.IsNullOrEmpty(value)) return false;
            return value.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        }

        private static object GetValue(IDictionary<string, object> dict, string key)
        {
            if (dict == null || string.IsNullOrEmpty(key)) return null;
            object value;
            if (dict.TryGetValue(key, out value)) return value;
            return null;
        }

        /// <summary>
        /// Non-generic dictionaries are copied with non-string keys dropped; any other value yields
        /// null.
        /// </summary>
        private static IDictionary<string, object> AsDict(object value)
        {
            if (value == null) return null;
            IDictionary<string, object> d = value as IDictionary<string, object>;
            if (d != null) return d;
            IDictionary legacy = value as IDictionary;
            if (legacy == null) return null;
            Dictionary<string, object> copy = new Dictionary<string, object>();
            foreach (DictionaryEntry pair in legacy)
            {
                string key = pair.Key as string;
                if (key != null) copy[key] = pair.Value;
            }
            return copy;
        }

        private static IList AsList(object value)
        {
            if (value == null) return null;
            return value as IList;
        }

        /// <summary>
        /// Whole doubles below 9e15 print without decimals (42.0 gives "42"), other doubles keep up
        /// to ten decimals (1.5 gives "1.5"), and objects, arrays and null give an empty string.
        /// </summary>
        private static string ToText(object value)
        {
            if (value == null) return string.Empty;
            if (value is string) return (string)value;
            if (value is double)
            {
                double d = (double)value;
                if (Math.Abs(d) < 9.0e15 && d == Math.Floor(d))
                {
                    return ((long)d).ToString(CultureInfo.InvariantCulture);
                }
                return d.ToString("0.##########", CultureInfo.InvariantCulture);
            }
            if (value is float)
            {
                float f = (float)value;
                return f.ToString("0.##########", CultureInfo.InvariantCulture);
            }
            if (value is decimal)
            {
                return ((decimal)value).ToString(CultureInfo.InvariantCulture);
            }
            if (value is bool)
            {
                return ((bool)value) ? "true" : "false";
            }
            if (value is IDictionary || value is IList)
            {
                return string.Empty;
            }
            try
            {
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Clamps wide numbers to the int range and truncates fractions: 3000000000 gives
        /// int.MaxValue and 12.7 gives 12. Strings are tried as integers, then as decimals, so
        /// "12.7" also gives 12.
        /// </summary>
        private static int ToInt(object value, int fallback)
        {
            if (value == null) return fallback;
            try
            {
                if (value is int) return (int)value;
                if (value is long)
                {
                    long l = (long)value;
                    if (l > int.MaxValue) return int.MaxValue;
                    if (l < int.MinValue) return int.MinValue;
                    return (int)l;
                }
                if (value is decimal)
                {
                    decimal d = (decimal)value;
                    if (d > int.MaxValue) return int.MaxValue;
                    if (d < int.MinValue) return int.MinValue;
                    return (int)d;
                }
                if (value is double)
                {
                    double dd = (double)value;
                    if (dd > int.MaxValue) return int.MaxValue;
                    if (dd < int.MinValue) return int.MinValue;
                    return (int)dd;
                }
                if (value is bool)
                {
                    return ((bool)value) ? 1 : 0;
                }
                string text = ToText(value).Trim();
                if (text.Length == 0) return fallback;
                int n;
                if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) return n;
                decimal d2;
                if (decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out d2))
                {
                    // A decimal string outside the int range throws on this cast and ends in the
                    // fallback through the catch.
                    return (int)d2;
                }
                return fallback;
            }
            catch (Exception)
            {
                return fallback;
            }
        }

        /// <summary>
        /// Numbers are true when non-zero, e.g. "1" true, "0" false; the -1 fallback sends
        /// unreadable values on to match only "true" or "yes", ignoring case, so a negative number
        /// such as -3 gives false.
        /// </summary>
        private static bool ToBool(object value)
        {
            if (value == null) return false;
            if (value is bool) return (bool)value;
            int ival = ToInt(value, -1);
            if (ival >= 0) return ival != 0;
            string text = ToText(value).Trim();
            return string.Equals(text, "true", StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, "yes", StringComparison.OrdinalIgnoreCase);
        }
    }
}
