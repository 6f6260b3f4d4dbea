/*
 * Fetches per-system usage counts with one GET and keeps them for ten minutes in static fields
 * shared by all callers. Failures never reach the caller unless the call was cancelled. In that
 * case the caller still gets the previous counts or an empty dictionary, along with a day count.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace AITradeController.Services;

/// <summary>已接入系统统计: lornetra.com usage.php 汇总, 按系统论次数。
/// 网络失败返回空字典, 界面其它部分照常</summary>
public static class SystemUsageService
{
    private const string Url = "https://lornetra.com/api/v1/strategy/usage.php";

    private static readonly HttpClient _http = new(new SocketsHttpHandler
    {
        AutomaticDecompression = System.Net.DecompressionMethods.All,
        ConnectTimeout = TimeSpan.FromSeconds(10)
    })
    {
        Timeout = TimeSpan.FromSeconds(20)
    };

    private static readonly JsonSerializerOptions _json = new() { PropertyNameCaseInsensitive = true };
    private static Dictionary<string, int>? _cache;
    /// <summary>
    /// This value is returned until a reply supplies days.
    /// </summary>
    private static int _cacheDays = 30;
    private static DateTime _cacheAt = DateTime.MinValue;

    public static async Task<(Dictionary<string, int> Counts, int Days)> GetAsync(
        CancellationToken ct = default)
    {
        // Freshness is measured on the local clock, and a cached empty dictionary counts as fresh
        // too.
        if (_cache != null && DateTime.Now - _cacheAt < TimeSpan.FromMinutes(10))
            return (_cache, _cacheDays);
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, Url);
            req.Headers.UserAgent.ParseAdd("LorneTra-Controller/" + AppInfo.Version);
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var env = JsonSerializer.Deserialize<Envelope>(json, _json);
            // A nonzero code or missing counts store an empty dictionary and replace earlier
            // counts, unlike the catch path, which keeps them.
            _cache = env?.Code == 0 ? env.Data?.Counts : null;
            _cache ??= new();
            // Days falls back to 30 both when data is absent and when data lacks a days key.
            _cacheDays = env?.Data?.Days ?? 30;
            _cacheAt = DateTime.Now;
        }
        catch when (!ct.IsCancellationRequested)
        {
            // A failure keeps the last counts and days if there are any. It stores an empty
            // dictionary only when nothing was cached yet. A cancelled call caches nothing and
            // reaches the caller.
            _cache ??= new();
            _cacheAt = DateTime.Now.AddMinutes(-8); // 失败也别频繁重试: 120 秒后才再探
        }
        // The cached dictionary itself is returned, so a caller that changes it changes what later
        // callers see.
        return (_cache, _cacheDays);
    }

    private sealed class Envelope
    {
        [JsonPropertyName("code")] public int Code { get; set; }
        [JsonPropertyName("data")] public Data? Data { get; set; }
    }

    private sealed class Data
    {
        [JsonPropertyName("counts")] public Dictionary<string, int>? Counts { get; set; }
        [JsonPropertyName("days")] public int Days { get; set; } = 30;
    }
}
