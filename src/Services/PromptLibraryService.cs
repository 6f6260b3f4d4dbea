using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace AITradeController.Services;

/// <summary>
/// 在线提示词库 (lornetra.com prompt/library.php): manifest 是各套模板的摘要 (不含正文), detail 是一套的三份提示词。
/// 失败抛出可读原因。
/// </summary>
public sealed class PromptLibraryService
{
    /// <summary>lornetra.com 接口根地址; 测试把它指向本机回环端口。</summary>
    internal static string BaseUrl = "https://lornetra.com/api/v1/";

    private static readonly HttpClient _http = new(new SocketsHttpHandler
    {
        AutomaticDecompression = System.Net.DecompressionMethods.All,
        ConnectTimeout = TimeSpan.FromSeconds(10)
    })
    {
        Timeout = TimeSpan.FromSeconds(30)
    };

    /// <summary>
    /// Matching is case-insensitive, so envelope and item fields bind whatever casing the server
    /// uses.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new() { PropertyNameCaseInsensitive = true };

    public sealed class Manifest
    {
        [JsonPropertyName("items")] public List<PromptLibraryItem> Items { get; set; } = new();
        [JsonPropertyName("library_version")] public string LibraryVersion { get; set; } = "";
        public int Count => Items.Count;
    }

    public sealed class Detail
    {
        [JsonPropertyName("item")] public PromptLibraryItem Item { get; set; } = new();
    }

    private sealed class Envelope<T>
    {
        [JsonPropertyName("code")] public int Code { get; set; }
        [JsonPropertyName("message")] public string Message { get; set; } = "";
        [JsonPropertyName("data")] public T? Data { get; set; }
    }

    private static async Task<T> GetAsync<T>(string query, CancellationToken ct) where T : class
    {
        // The query is appended as given, so callers must escape their own values.
        using var req = new HttpRequestMessage(HttpMethod.Get, BaseUrl + "prompt/library.php?" + query);
        req.Headers.UserAgent.ParseAdd("LorneTra-Controller/" + AppInfo.Version);
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        var s = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        Envelope<T>? env;
        // The HTTP status is not checked on its own. The body decides, and the status only appears
        // in error messages.
        try { env = JsonSerializer.Deserialize<Envelope<T>>(s, _json); }
        catch (JsonException e) { throw new InvalidOperationException($"提示词库返回了无法识别的内容 (HTTP {(int)resp.StatusCode})", e); }
        if (env == null) throw new InvalidOperationException($"提示词库无响应 (HTTP {(int)resp.StatusCode})");
        // A zero code with no data is still an error, so callers always receive non-null data.
        if (env.Code != 0 || env.Data == null)
            throw new InvalidOperationException(string.IsNullOrEmpty(env.Message) ? $"服务器错误 code={env.Code}" : env.Message);
        return env.Data;
    }

    /// <summary>各套模板的摘要 (Prompts 为空)。</summary>
    public async Task<Manifest> GetManifestAsync(CancellationToken ct = default)
    {
        var m = await GetAsync<Manifest>("action=manifest", ct).ConfigureAwait(false);
        // "items": null in the JSON would otherwise leave Items null and make Count throw.
        m.Items ??= new();
        return m;
    }

    /// <summary>一套模板的全文; ContentHash 按三份正文重新算, 与提示词页判断「已自定义」的算法一致。</summary>
    public async Task<Detail> GetDetailAsync(string id, CancellationToken ct = default)
    {
        // A null id is sent as an empty value.
        var d = await GetAsync<Detail>("action=detail&id=" + Uri.EscapeDataString(id ?? ""), ct).ConfigureAwait(false);
        if (d.Item == null) throw new InvalidOperationException("提示词库里没有这套模板: " + id);
        // The hash is recomputed locally, replacing whatever ContentHash the server sent, so it
        // compares equal to the hash of the same prompts once applied.
        if (d.Item.Prompts != null) d.Item.ContentHash = ComputePromptHash(d.Item.Prompts.Ai1, d.Item.Prompts.Ai2, d.Item.Prompts.Ai3);
        return d;
    }

    /// <summary>
    /// Nulls count as empty. The "\n---\n" separator keeps ("ab","","") and ("a","b","") apart.
    /// The output is 64 lowercase hex characters.
    /// PromptsPage hashes the applied prompts with it too.
    /// </summary>
    internal static string ComputePromptHash(string? ai1, string? ai2, string? ai3)
    {
        var text = (ai1 ?? "") + "\n---\n" + (ai2 ?? "") + "\n---\n" + (ai3 ?? "");
        var bytes = System.Text.Encoding.UTF8.GetBytes(text);
        using var sha = System.Security.Cryptography.SHA256.Create();
        return System.Convert.ToHexString(sha.ComputeHash(bytes)).ToLowerInvariant();
    }
}
