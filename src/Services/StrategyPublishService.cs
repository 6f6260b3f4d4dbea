/*
 * Talks to one strategy-repository endpoint for five actions: check, publish, mine, report and
 * hide. Each public method builds a dictionary keyed by "action" and "account" and passes it to
 * PostAsync. PostAsync adds client fields, posts the dictionary as JSON and returns the code,
 * message and data fields of the reply as a tuple. Each caller then decides which codes count as
 * success. It turns the rest into an InvalidOperationException carrying the server message, or
 * "code=N" when that message is empty. The HttpClient and serializer options are static and every
 * call reuses them.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace AITradeController.Services;

/// <summary>策略在线仓出版 (lornetra.com): 先 check 门禁, 再 publish 真正上架; mine 看已发布; report 举报</summary>
public static class StrategyPublishService
{
    private const string Url = "https://lornetra.com/api/v1/strategy/publish.php";

    /// <summary>
    /// One client serves the whole process, so connections are pooled across calls. ConnectTimeout
    /// caps connection setup at 15 seconds. Timeout caps each whole send at 60 seconds, and the
    /// default completion option buffers the response body inside that window.
    /// </summary>
    private static readonly HttpClient _http = new(new SocketsHttpHandler
    {
        AutomaticDecompression = System.Net.DecompressionMethods.All,
        ConnectTimeout = TimeSpan.FromSeconds(15)
    })
    {
        Timeout = TimeSpan.FromSeconds(60)
    };

    /// <summary>
    /// Case-insensitive matching lets properties without JsonPropertyName, such as
    /// GateResult.Message, also bind to lower-case keys.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>门禁结果: Ok=true 表示合格; Record 是近30天记录</summary>
    public sealed class GateResult
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        [JsonPropertyName("reasons")] public List<string> Reasons { get; set; } = new();
        [JsonPropertyName("record")] public Record? Record { get; set; }
        [JsonPropertyName("item")] public PublishedRef? Item { get; set; }
        [JsonPropertyName("core_hash")] public string CoreHash { get; set; } = "";
        [JsonPropertyName("rules")] public string Rules { get; set; } = "";
        /// <summary>
        /// This property has no attribute, so a "message" key inside data can bind here; CheckAsync
        /// and PublishAsync then overwrite it with the envelope's message.
        /// </summary>
        public string Message { get; set; } = "";
    }

    public sealed class Record
    {
        [JsonPropertyName("days")] public double Days { get; set; }
        [JsonPropertyName("n")] public int N { get; set; }
        [JsonPropertyName("net")] public double Net { get; set; }
        [JsonPropertyName("max_dd")] public double MaxDd { get; set; }
        [JsonPropertyName("running")] public bool Running { get; set; }
    }

    public sealed class PublishedRef
    {
        [JsonPropertyName("id")] public int Id { get; set; }
        [JsonPropertyName("slug")] public string Slug { get; set; } = "";
        [JsonPropertyName("pack_id")] public string PackId { get; set; } = "";
    }

    public sealed class MineItem
    {
        [JsonPropertyName("id")] public int Id { get; set; }
        [JsonPropertyName("slug")] public string Slug { get; set; } = "";
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("status")] public string Status { get; set; } = "";
        [JsonPropertyName("access")] public string Access { get; set; } = "free";
        [JsonPropertyName("downloads")] public int Downloads { get; set; }
        [JsonPropertyName("users30")] public int Users30 { get; set; }
        [JsonPropertyName("hidden_reason")] public string HiddenReason { get; set; } = "";
        [JsonPropertyName("created_at")] public string CreatedAt { get; set; } = "";
        /// <summary>
        /// Known status codes get a display label, and any other value is shown as received, so an
        /// unfamiliar server status still appears instead of going blank.
        /// </summary>
        public string StatusText => Status switch
        {
            "published" => "在架",
            "auto_hidden" => "自动下架",
            "hidden" => "已下架",
            _ => Status
        };
    }

    public sealed class MineReward
    {
        [JsonPropertyName("item")] public string Item { get; set; } = "";
        [JsonPropertyName("month")] public string Month { get; set; } = "";
        [JsonPropertyName("amount")] public int Amount { get; set; }
        [JsonPropertyName("status")] public string Status { get; set; } = "";
        [JsonPropertyName("created_at")] public string CreatedAt { get; set; } = "";
        [JsonPropertyName("paid_at")] public string PaidAt { get; set; } = "";
        public string StatusText => Status switch
        {
            "pending" => "待发放",
            "paid" => "已发放",
            "void" => "已作废",
            _ => Status
        };
    }

    public sealed class Mine
    {
        [JsonPropertyName("items")] public List<MineItem> Items { get; set; } = new();
        [JsonPropertyName("rewards")] public List<MineReward> Rewards { get; set; } = new();
        [JsonPropertyName("reward_pending")] public int RewardPending { get; set; }
        [JsonPropertyName("reward_paid")] public int RewardPaid { get; set; }
        [JsonPropertyName("rules")] public string Rules { get; set; } = "";
        [JsonPropertyName("reward_rules")] public string RewardRules { get; set; } = "";
    }

    /// <summary>
    /// Message can still end up null when the reply carries "message": null, which is why PostAsync
    /// coalesces it to an empty string.
    /// </summary>
    private sealed class Envelope<T>
    {
        [JsonPropertyName("code")] public int Code { get; set; }
        [JsonPropertyName("data")] public T? Data { get; set; }
        [JsonPropertyName("message")] public string Message { get; set; } = "";
    }

    /// <summary>
    /// Returns the envelope fields without judging them. The HTTP status only appears in error
    /// text, so a non-2xx reply with a readable envelope comes back as a normal result.
    /// </summary>
    private static async Task<(int Code, string Msg, T? Data)> PostAsync<T>(
        Dictionary<string, object> body, CancellationToken ct)
    {
        // These writes mutate the caller's dictionary and overwrite any keys of the same name it
        // already holds.
        body["channel"] = "pro";
        body["exe_version"] = AppInfo.Version;
        body["machine"] = UpdateService.MachineTag();
        using var req = new HttpRequestMessage(HttpMethod.Post, Url) { Content = JsonContent.Create(body) };
        req.Headers.UserAgent.ParseAdd("LorneTra-Controller/" + AppInfo.Version);
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        var s = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        Envelope<T>? env;
        try
        {
            // A malformed or empty body throws here and is rewrapped with the HTTP status. A
            // literal JSON null deserializes to null and is handled on the next check.
            env = JsonSerializer.Deserialize<Envelope<T>>(s, _json);
        }
        catch (Exception e)
        {
            throw new InvalidOperationException($"lornetra.com 返回了无法识别的内容 (HTTP {(int)resp.StatusCode})", e);
        }
        if (env == null) throw new InvalidOperationException($"lornetra.com 无响应 (HTTP {(int)resp.StatusCode})");
        return (env.Code, env.Message ?? "", env.Data);
    }

    /// <summary>上架门禁。业绩不合格时 Ok=false 且带原因, 不是错误</summary>
    public static async Task<GateResult> CheckAsync(
        string packJson, long account, string name, string description,
        CancellationToken ct = default)
    {
        // The code is ignored whenever data is present. A failed gate is a normal result with Ok
        // false and Reasons filled, and only a missing data object throws.
        var (code, msg, data) = await PostAsync<GateResult>(new Dictionary<string, object>
        {
            ["action"] = "check",
            ["account"] = account.ToString(),
            ["pack_json"] = packJson,
            ["name"] = name,
            ["description"] = description
        }, ct).ConfigureAwait(false);
        if (data == null) throw new InvalidOperationException(string.IsNullOrEmpty(msg) ? $"服务器错误 code={code}" : msg);
        data.Message = msg;
        return data;
    }

    /// <summary>正式上架; 服务器返回 2001 时同样视为成功, 不报错。access 按 vipOnly 取 vip 或 free。</summary>
    public static async Task<GateResult> PublishAsync(
        string packJson, long account, string name, string author, string description,
        bool vipOnly, CancellationToken ct = default)
    {
        // Consent is always sent as true. After the null check the message is copied in, then the
        // code is tested: code 0 or 2001 with data returns normally, while any other code throws
        // even though data came back.
        var (code, msg, data) = await PostAsync<GateResult>(new Dictionary<string, object>
        {
            ["action"] = "publish",
            ["account"] = account.ToString(),
            ["pack_json"] = packJson,
            ["name"] = name,
            ["author"] = author,
            ["description"] = description,
            ["access"] = vipOnly ? "vip" : "free",
            ["consent"] = true
        }, ct).ConfigureAwait(false);
        if (data == null) throw new InvalidOperationException(string.IsNullOrEmpty(msg) ? $"服务器错误 code={code}" : msg);
        data.Message = msg;
        if (code != 0 && code != 2001) throw new InvalidOperationException(string.IsNullOrEmpty(msg) ? $"服务器错误 code={code}" : msg);
        return data;
    }

    public static async Task<Mine> MineAsync(long account, CancellationToken ct = default)
    {
        var (code, msg, data) = await PostAsync<Mine>(new Dictionary<string, object>
        {
            ["action"] = "mine",
            ["account"] = account.ToString()
        }, ct).ConfigureAwait(false);
        // Unlike CheckAsync, any nonzero code fails here even when data is present.
        if (code != 0 || data == null) throw new InvalidOperationException(string.IsNullOrEmpty(msg) ? $"服务器错误 code={code}" : msg);
        return data;
    }

    /// <summary>举报。返回 (消息, 本次是否刚被下架)</summary>
    public static async Task<(string Message, bool Hidden)> ReportAsync(
        int itemId, long account, string reason, CancellationToken ct = default)
    {
        // Data is a JsonElement, so an absent data key leaves the default element (ValueKind
        // Undefined) and a JSON null gives ValueKind Null; both read as not hidden.
        var (code, msg, data) = await PostAsync<JsonElement>(new Dictionary<string, object>
        {
            ["action"] = "report",
            ["account"] = account.ToString(),
            ["item_id"] = itemId,
            ["reason"] = reason
        }, ct).ConfigureAwait(false);
        if (code != 0) throw new InvalidOperationException(string.IsNullOrEmpty(msg) ? $"服务器错误 code={code}" : msg);
        // Only a literal JSON true counts, so a string "true" or the number 1 yields false.
        var hidden = data.ValueKind == JsonValueKind.Object && data.TryGetProperty("hidden", out var hv) && hv.ValueKind == JsonValueKind.True;
        return (msg, hidden);
    }

    /// <summary>作者下架/重新上架; 返回是否下架</summary>
    public static async Task<bool> HideAsync(int itemId, long account, CancellationToken ct = default)
    {
        // The returned flag is the server's hidden value after the call, read the same way as in
        // ReportAsync.
        var (code, msg, data) = await PostAsync<JsonElement>(new Dictionary<string, object>
        {
            ["action"] = "hide",
            ["account"] = account.ToString(),
            ["item_id"] = itemId
        }, ct).ConfigureAwait(false);
        if (code != 0) throw new InvalidOperationException(string.IsNullOrEmpty(msg) ? $"服务器错误 code={code}" : msg);
        return data.ValueKind == JsonValueKind.Object && data.TryGetProperty("hidden", out var hv) && hv.ValueKind == JsonValueKind.True;
    }
}
