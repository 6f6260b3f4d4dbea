using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace AITradeController.Services;

/// <summary>
/// 策略云 (lornetra.com): cloud.php 按账号备份当前配置 / 本机保存的策略; plaza.php 是策略广场
/// (交易大赛选手 / 作者精选 / 用户分享) 的列表与下载。失败一律抛出可读原因。
/// </summary>
public static class StrategyCloudService
{
    /// <summary>lornetra.com 接口根地址; 测试把它指向本机回环端口。</summary>
    internal static string BaseUrl = "https://lornetra.com/api/v1/";

    /// <summary>
    /// The limits are longer than the license client's: 15 s to connect and 60 s for the whole
    /// request, including the pack JSON body.
    /// </summary>
    private static readonly HttpClient _http = new(new SocketsHttpHandler
    {
        AutomaticDecompression = System.Net.DecompressionMethods.All,
        ConnectTimeout = TimeSpan.FromSeconds(15)
    })
    {
        Timeout = TimeSpan.FromSeconds(60)
    };

    public sealed class PlazaStats
    {
        [JsonPropertyName("is_demo")] public bool IsDemo { get; set; }
        /// <summary>百分数, 如 62.5</summary>
        [JsonPropertyName("win_rate")] public double? WinRate { get; set; }
        /// <summary>小数, 0.12 = 12%</summary>
        [JsonPropertyName("nav_return")] public double? NavReturn { get; set; }
        [JsonPropertyName("max_dd")] public double? MaxDd { get; set; }
        [JsonPropertyName("n_trades")] public int NTrades { get; set; }
    }

    public sealed class CommunityAuthor
    {
        [JsonPropertyName("n")] public int N { get; set; }
        [JsonPropertyName("net")] public double Net { get; set; }
        [JsonPropertyName("win_rate")] public double? WinRate { get; set; }
        [JsonPropertyName("is_demo")] public bool IsDemo { get; set; }
    }

    public sealed class CommunityUsers
    {
        [JsonPropertyName("accounts")] public int Accounts { get; set; }
        [JsonPropertyName("with_trades")] public int WithTrades { get; set; }
        [JsonPropertyName("trades")] public int Trades { get; set; }
        [JsonPropertyName("profit_accounts")] public int ProfitAccounts { get; set; }
        [JsonPropertyName("net")] public double Net { get; set; }
    }

    /// <summary>用户分享的策略 (source=user) 近 7 天的作者与使用者数据</summary>
    public sealed class CommunityInfo
    {
        [JsonPropertyName("author")] public CommunityAuthor? Author { get; set; }
        [JsonPropertyName("users")] public CommunityUsers? Users { get; set; }
        [JsonPropertyName("reports")] public int Reports { get; set; }
    }

    public sealed class PlazaItem
    {
        /// <summary>广场条目 id (下载用)</summary>
        [JsonPropertyName("id")] public int Id { get; set; }
        /// <summary>出版条目 id (举报用, 见 StrategyPublishService.ReportAsync)</summary>
        [JsonPropertyName("item_id")] public int ItemId { get; set; }
        [JsonPropertyName("pack_id")] public string PackId { get; set; } = "";
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("author")] public string Author { get; set; } = "";
        [JsonPropertyName("symbol")] public string Symbol { get; set; } = "";
        [JsonPropertyName("updated_at")] public string UpdatedAt { get; set; } = "";
        [JsonPropertyName("description")] public string Description { get; set; } = "";
        [JsonPropertyName("timeframes")] public string Timeframes { get; set; } = "";
        [JsonPropertyName("downloads")] public int Downloads { get; set; }
        /// <summary>"vip" / "free"</summary>
        [JsonPropertyName("access")] public string Access { get; set; } = "free";
        /// <summary>"competition" / "user" / 其它 (作者精选)</summary>
        [JsonPropertyName("source")] public string Source { get; set; } = "";
        /// <summary>包含的部分: prompts / chart / entry / exit / models / lots</summary>
        [JsonPropertyName("sections")] public List<string> Sections { get; set; } = new();
        [JsonPropertyName("n_indicators")] public int NIndicators { get; set; }
        [JsonPropertyName("can_download")] public bool CanDownload { get; set; }
        [JsonPropertyName("stats")] public PlazaStats? Stats { get; set; }
        [JsonPropertyName("community")] public CommunityInfo? Community { get; set; }
    }

    public sealed class PlazaList
    {
        [JsonPropertyName("items")] public List<PlazaItem> Items { get; set; } = new();
        [JsonPropertyName("risk_notice")] public string RiskNotice { get; set; } = "";
        [JsonPropertyName("community_notice")] public string CommunityNotice { get; set; } = "";
        [JsonPropertyName("vip")] public bool Vip { get; set; }
    }

    private sealed class DownloadData
    {
        [JsonPropertyName("pack_id")] public string PackId { get; set; } = "";
        [JsonPropertyName("pack_json")] public string PackJson { get; set; } = "";
    }

    /// <summary>
    /// All cloud and plaza calls pass through here, so any non-zero code becomes an
    /// InvalidOperationException with the server message.
    /// </summary>
    private static async Task<UpdateService.ApiReply> CallAsync(string path, Dictionary<string, object> body, CancellationToken ct)
    {
        var r = await UpdateService.PostApiAsync(_http, BaseUrl + path, body, ct).ConfigureAwait(false);
        if (r.Code != 0) throw new InvalidOperationException(r.Error);
        return r;
    }

    /// <summary>把一份策略 JSON 备份到该账号的云端 (kind: "live" 当前配置 / "saved" 本机保存的策略)。失败抛出。</summary>
    public static async Task SyncAsync(string json, string kind, long account, string eaVersion, CancellationToken ct = default)
    {
        // The pack JSON is sent as a plain string field, not parsed. A null eaVersion is sent as
        // empty.
        await CallAsync("strategy/cloud.php", new Dictionary<string, object>
        {
            ["action"] = "sync",
            ["account"] = account.ToString(),
            ["kind"] = kind,
            ["ea_version"] = eaVersion ?? "",
            ["pack_json"] = json
        }, ct).ConfigureAwait(false);
    }

    /// <summary>策略广场列表 (含风险提示、社区提示和该账号是否 VIP)。</summary>
    public static async Task<PlazaList> ListPlazaAsync(long account, CancellationToken ct = default)
    {
        var r = await CallAsync("strategy/plaza.php", new Dictionary<string, object>
        {
            ["action"] = "list",
            ["account"] = account.ToString()
        }, ct).ConfigureAwait(false);
        // Unlike the teacher calls, a missing list is an error here, not an empty result.
        var list = r.As<PlazaList>() ?? throw new InvalidOperationException("策略广场没有返回列表");
        list.Items ??= new();
        // Null section lists become empty so callers can test membership directly.
        foreach (var i in list.Items) i.Sections ??= new();
        return list;
    }

    /// <summary>
    /// 下载广场里的一套策略 (riskAckAt = 用户确认风险提示的时间)。返回的包 Meta.Id 定为该条目的 PackId,
    /// 没有 PackId 时为 "plaza-" + id, 与策略页的「当前使用」标记一致。
    /// </summary>
    public static async Task<StrategyPack> DownloadAsync(int id, long account, string riskAckAt, CancellationToken ct = default)
    {
        var r = await CallAsync("strategy/plaza.php", new Dictionary<string, object>
        {
            ["action"] = "download",
            ["account"] = account.ToString(),
            ["id"] = id,
            ["risk_ack_at"] = riskAckAt ?? ""
        }, ct).ConfigureAwait(false);
        var d = r.As<DownloadData>();
        // A blank pack_json counts as no pack.
        if (d == null || string.IsNullOrWhiteSpace(d.PackJson)) throw new InvalidOperationException("服务器没有返回策略包");
        var pack = StrategyPackService.Parse(d.PackJson);
        // This always replaces the id carried inside the pack. For example, id 42 with no PackId
        // gives "plaza-42".
        pack.Meta.Id = string.IsNullOrEmpty(d.PackId) ? "plaza-" + id : d.PackId;
        return pack;
    }
}
