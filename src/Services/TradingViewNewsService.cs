/*
 * Fetches headlines, trading ideas and story bodies over HTTP. A caching server is tried first,
 * and only headlines fall back to TradingView's headline endpoint. MapSymbol turns an MT5 symbol
 * into the TradingView code that GetHeadlinesAsync sends, and DisplayName turns that code into a
 * label. Every request goes through GetJsonAsync on one static HttpClient, which turns failed
 * statuses and unparseable JSON into exceptions. LastSource and LastCacheUpdatedAt are
 * per-instance state set by each successful GetHeadlinesAsync, so overlapping calls on one
 * instance overwrite each other's values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace AITradeController.Services;

/// <summary>
/// TradingView 快讯 / 观点。先问资讯缓存服务器 (它定时抓取 TradingView 并缓存正文); 缓存服务器不通时,
/// 快讯改为直连 TradingView (没有正文)。观点只有缓存服务器有。
/// </summary>
public sealed class TradingViewNewsService
{
    /// <summary>资讯缓存服务器与 TradingView 快讯接口的根地址; 测试把它们指向本机回环端口。</summary>
    internal static string CacheBase = "https://api.newsfeed.example/";
    internal static string TvBase = "https://news-headlines.tradingview.com/";

    private const string DefaultSymbol = "OANDA:XAUUSD";

    /// <summary>
    /// Shared by every instance and call. Connecting gives up after 8 seconds and a whole request
    /// after 20, and compressed responses of any supported encoding are unpacked.
    /// </summary>
    private static readonly HttpClient _http = new(new SocketsHttpHandler
    {
        AutomaticDecompression = System.Net.DecompressionMethods.All,
        ConnectTimeout = TimeSpan.FromSeconds(8)
    })
    {
        Timeout = TimeSpan.FromSeconds(20)
    };

    /// <summary>
    /// Case-insensitive matching lets camelCase JSON fields bind to the PascalCase properties of
    /// the private DTOs below.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>观点分类: (feed id, 显示名); id = 站点_品种_排序</summary>
    public static readonly (string Feed, string Label)[] IdeaFeeds =
    {
        ("cn_XAUUSD_recent", "黄金 · 最新"),
        ("cn_XAUUSD_popular", "黄金 · 热门"),
        ("cn_EURUSD_recent", "欧元/美元"),
        ("cn_BTCUSD_recent", "比特币"),
        ("cn_USOIL_recent", "原油"),
    };

    /// <summary>MT5 品种名开头 (去掉经纪商后缀、只留字母数字后比较) → TradingView 代码与中文名</summary>
    private static readonly (string[] Prefixes, string Tv, string Name)[] Known =
    {
        (new[] { "XAU", "GOLD" }, "OANDA:XAUUSD", "黄金"),
        (new[] { "XAG", "SILVER" }, "OANDA:XAGUSD", "白银"),
        (new[] { "BTC" }, "BITSTAMP:BTCUSD", "比特币"),
        (new[] { "ETH" }, "BITSTAMP:ETHUSD", "以太坊"),
        (new[] { "USOIL", "WTI", "XTI" }, "TVC:USOIL", "原油"),
        (new[] { "UKOIL", "BRENT", "XBR" }, "TVC:UKOIL", "布伦特原油"),
        (new[] { "US30", "DJ30", "DOW" }, "TVC:DJI", "道指"),
        (new[] { "NAS100", "US100", "USTEC", "NDX" }, "NASDAQ:NDX", "纳指"),
        (new[] { "US500", "SPX" }, "SP:SPX", "标普"),
    };

    /// <summary>
    /// MapSymbol only treats a symbol as a forex pair when both of its first two three-letter
    /// groups appear in this list.
    /// </summary>
    private static readonly string[] Currencies = { "USD", "EUR", "GBP", "JPY", "AUD", "NZD", "CAD", "CHF", "CNH", "HKD", "SGD" };

    /// <summary>最近一次快讯的来源: "缓存" (缓存服务器) 或 "TradingView" (直连)</summary>
    public string LastSource { get; private set; } = "";

    /// <summary>缓存服务器最近一次抓取的 Unix 秒; 直连时为 0</summary>
    public long LastCacheUpdatedAt { get; private set; }

    /// <summary>MT5 品种 → TradingView 代码, 如 "XAUUSD.m" → "OANDA:XAUUSD", "EURUSDm" → "FX:EURUSD"; 认不出的按黄金。</summary>
    public static string MapSymbol(string? mt5Symbol)
    {
        // Uppercases and keeps only ASCII letters and digits, so "XAUUSD.m" becomes "XAUUSDM" and
        // a null symbol becomes empty, which then falls through to the default.
        var s = new string((mt5Symbol ?? "").ToUpperInvariant().Where(char.IsAsciiLetterOrDigit).ToArray());
        // Entries are checked in order and the first prefix hit wins, so "GOLDUSD" maps to gold
        // just like "XAUUSD".
        foreach (var k in Known)
            if (k.Prefixes.Any(p => s.StartsWith(p, StringComparison.Ordinal))) return k.Tv;
        // "EURUSDm" becomes "EURUSDM", and since EUR and USD are both listed it yields
        // "FX:EURUSD"; anything after the sixth character is dropped.
        if (s.Length >= 6 && Currencies.Contains(s[..3]) && Currencies.Contains(s[3..6])) return "FX:" + s[..6];
        return DefaultSymbol;
    }

    /// <summary>TradingView 代码的中文名; 没有中文名的用代码本身 (去掉交易所前缀)。</summary>
    public static string DisplayName(string tvSymbol)
    {
        var k = Known.FirstOrDefault(x => x.Tv == tvSymbol);
        // With no match FirstOrDefault yields a default tuple whose Name is null. IndexOf returns
        // -1 when there is no colon, so the slice then starts at 0 and keeps the whole string;
        // "FX:EURUSD" gives "EURUSD".
        return k.Name ?? tvSymbol[(tvSymbol.IndexOf(':') + 1)..];
    }

    private static async Task<T> GetJsonAsync<T>(string url, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.UserAgent.ParseAdd("LorneTra-Controller/" + AppInfo.Version);
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        // Failed statuses throw with the status code attached, so callers can inspect it.
        if (!resp.IsSuccessStatusCode) throw new HttpRequestException($"HTTP {(int)resp.StatusCode}", null, resp.StatusCode);
        var s = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // A body of literal null deserializes to null, and it is rethrown as a JsonException so it
        // surfaces as the same InvalidOperationException as a malformed body.
        try { return JsonSerializer.Deserialize<T>(s, _json) ?? throw new JsonException("null"); }
        catch (JsonException e) { throw new InvalidOperationException("资讯服务器返回了无法识别的内容", e); }
    }

    private sealed class CacheNews
    {
        public long UpdatedAt { get; set; }
        public string Lang { get; set; } = "";
        public List<NewsItem> Items { get; set; } = new();
    }

    private sealed class CacheIdeas
    {
        public long ScrapedAt { get; set; }
        public List<IdeaItem> Items { get; set; } = new();
    }

    private sealed class TvHeadlines
    {
        public List<TvHeadline> Items { get; set; } = new();
    }

    private sealed class TvHeadline
    {
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public string? Source { get; set; }
        public string? Provider { get; set; }
        public long Published { get; set; }
        /// <summary>
        /// Used when the JSON omits the field.
        /// </summary>
        public int Urgency { get; set; } = 2;
        public string? Link { get; set; }
        public string? StoryPath { get; set; }
    }

    /// <summary>
    /// 某品种的快讯 (最多 limit 条) 与语言; 中文没有时用英文 (lang = "en")。
    /// 缓存服务器优先, 不通时直连 TradingView; 两边都不通时抛出。
    /// </summary>
    public async Task<(List<NewsItem> Items, string Lang)> GetHeadlinesAsync(string tvSymbol, int limit, CancellationToken ct = default)
    {
        // Escaping is needed because TradingView codes contain a colon.
        var sym = Uri.EscapeDataString(tvSymbol);
        try
        {
            // limit is sent to the server and also applied again locally with Take, in case more
            // items come back.
            var c = await GetJsonAsync<CacheNews>($"{CacheBase}news?symbol={sym}&limit={limit}", ct).ConfigureAwait(false);
            LastSource = "缓存";
            LastCacheUpdatedAt = c.UpdatedAt;
            // Null lists or languages from explicit JSON nulls become empty values.
            return ((c.Items ?? new()).Take(limit).ToList(), c.Lang ?? "");
        }
        catch (Exception) when (!ct.IsCancellationRequested) { }

        // Captures sym, limit and ct. The source falls back to the provider, and a relative story
        // path is made absolute on the Chinese site.
        async Task<List<NewsItem>> DirectAsync(string lang)
        {
            var tv = await GetJsonAsync<TvHeadlines>($"{TvBase}v2/headlines?client=web&lang={lang}&symbol={sym}", ct).ConfigureAwait(false);
            return (tv.Items ?? new()).Take(limit).Select(h => new NewsItem
            {
                Id = h.Id ?? "",
                Title = h.Title ?? "",
                Source = h.Source ?? h.Provider ?? "",
                Urgency = h.Urgency,
                PublishedUnix = h.Published,
                Link = h.Link ?? (string.IsNullOrEmpty(h.StoryPath) ? "" : "https://cn.tradingview.com" + h.StoryPath),
            }).ToList();
        }
        try
        {
            // Chinese is requested first; only an empty result triggers a second request in
            // English, and the reported language follows that choice.
            var items = await DirectAsync("zh-Hans").ConfigureAwait(false);
            var en = items.Count == 0;
            if (en) items = await DirectAsync("en").ConfigureAwait(false);
            LastSource = "TradingView";
            // 0 tells callers that no cache timestamp applies.
            LastCacheUpdatedAt = 0;
            return (items, en ? "en" : "zh");
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // Neither catch filter matches once ct is cancelled, so cancellation propagates
            // unwrapped and skips the fallback.
            throw new InvalidOperationException("资讯服务器和 TradingView 都连不上: " + ex.Message, ex);
        }
    }

    /// <summary>某分类的观点与缓存服务器抓取时间 (Unix 秒)。失败抛出。</summary>
    public async Task<(List<IdeaItem> Items, long ScrapedAt)> GetIdeasAsync(string feed, CancellationToken ct = default)
    {
        // Ideas have no fallback: any request or parse failure reaches the caller.
        var c = await GetJsonAsync<CacheIdeas>($"{CacheBase}ideas?feed={Uri.EscapeDataString(feed)}", ct).ConfigureAwait(false);
        return (c.Items ?? new(), c.ScrapedAt);
    }

    /// <summary>缓存服务器上一条快讯的正文 (NewsItem.BodyFile)。失败抛出。</summary>
    public Task<StoryDoc> GetStoryAsync(string bodyFile, CancellationToken ct = default) =>
        GetJsonAsync<StoryDoc>($"{CacheBase}story?file={Uri.EscapeDataString(bodyFile)}", ct);
}
