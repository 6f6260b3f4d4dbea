/*
 * Defines the settings tree that BridgeService serializes to config.json for the EA. The root
 * object constructs each section with its defaults, so a fresh instance is already a complete
 * configuration. Most types are plain property bags; AnalysisConfig also derives a display
 * sentence, Ai3Config extends AiConfig, and RelayConfig keeps a static table of known relay sites.
 * Normalize and the four Is/Supports checks all resolve a URL through Find, which compares hosts
 * produced by Host, so they agree on which URLs are the same site.
 */
using System.Text.Json.Serialization;

namespace AITradeController.Models;

/// <summary>config.json：Agent 写、EA 读的全部业务配置。new EAConfig() 即出厂默认值。</summary>
public class EAConfig
{
    /// <summary>
    /// Each section is created inline, so new EAConfig() and a deserialized file that omits a
    /// section both end up with that section holding the defaults below; an explicit JSON null
    /// would still replace it with null.
    /// </summary>
    public TradingConfig Trading { get; set; } = new();
    public AnalysisConfig Analysis { get; set; } = new();
    public MultiTFConfig MultiTF { get; set; } = new();
    public StopLossConfig StopLoss { get; set; } = new();
    public PendingConfig Pending { get; set; } = new();
    public RiskConfig Risk { get; set; } = new();
    public SessionConfig Session { get; set; } = new();
    public NewsConfig News { get; set; } = new();
    public WeekendConfig Weekend { get; set; } = new();
    public ScreenshotConfig Screenshot { get; set; } = new();
    public NotifyConfig Notify { get; set; } = new();
    public AiConfig Ai1 { get; set; } = new();
    public AiConfig Ai2 { get; set; } = new();
    public Ai3Config Ai3 { get; set; } = new();
    public PromptsConfig Prompts { get; set; } = new();
    public RelayConfig Relay { get; set; } = new();
}

public class TradingConfig
{
    public int MagicNumber { get; set; } = 290001;
    public string Direction { get; set; } = "TRADE_BOTH";
    public double LotSize { get; set; } = 0.01;
    public double MinRiskReward { get; set; } = 1.5;
}

public class AnalysisConfig
{
    /// <summary>0 = 按间隔，1 = 按 K 线收盘</summary>
    public int TriggerMode { get; set; }
    /// <summary>
    /// TriggerSummary uses this only when TriggerMode is exactly 1, and any other mode value falls
    /// to the IntervalMinutes wording. In that sentence a blank value reads as M15 and " h1 " is
    /// trimmed and upper-cased to H1, while the stored value stays as typed.
    /// </summary>
    public string TriggerTF { get; set; } = "M15";
    public int IntervalMinutes { get; set; } = 15;
    public int MinConfidence { get; set; } = 70;

    /// <summary>分析节奏的显示文字，如 "H1 K 线收盘时分析" / "每 15 分钟分析一次"</summary>
    [JsonIgnore]
    public string TriggerSummary => TriggerMode == 1
        ? $"{(string.IsNullOrWhiteSpace(TriggerTF) ? "M15" : TriggerTF.Trim().ToUpperInvariant())} K 线收盘时分析"
        : $"每 {IntervalMinutes} 分钟分析一次";
}

public class MultiTFConfig
{
    public bool Enabled { get; set; } = true;
    public string Preset { get; set; } = "TF_STANDARD";
    public string CustomTimeframes { get; set; } = "";
    public string Template { get; set; } = "TPL_DEFAULT";
    public string CustomMap { get; set; } = "";
    /// <summary>
    /// BridgeService.SaveConfigAsync overwrites this on every save when Template is TPL_CUSTOM_MAP,
    /// regenerating it from CustomMap, so hand edits do not survive under that template; for other
    /// templates the stored text is saved back as is.
    /// </summary>
    public string AiIndicators { get; set; } = "";
    public bool StitchImages { get; set; } = true;
    public int CustomStitchWidth { get; set; } = 1920;
    public int CustomStitchHeight { get; set; } = 1080;
}

public class StopLossConfig
{
    public string RiskProfile { get; set; } = "RISK_BALANCED";
    public int AtrPeriod { get; set; } = 14;
}

public class PendingConfig
{
    public bool Enabled { get; set; }
    public int ExpiryMinutes { get; set; } = 60;
    public int MaxOffsetPoints { get; set; } = 300;
}

public class RiskConfig
{
    /// <summary>0 固定止盈，1 混合 (落袋+追踪)，2 纯追踪</summary>
    public int ExitMode { get; set; }
    public int MaxDailyTrades { get; set; } = 99999;
    public bool EnableDailyProfitTarget { get; set; }
    public double DailyProfitTarget { get; set; }
    public bool EnableDailyMaxLoss { get; set; }
    public double DailyMaxLoss { get; set; }
    public bool UseBreakEven { get; set; } = true;
    /// <summary>0 金额，1 百分比</summary>
    public int BreakEvenMode { get; set; } = 1;
    public double BreakEvenFixedAmount { get; set; }
    public double BreakEvenLockProfit { get; set; }
    public int SmartBreakEvenPct { get; set; } = 50;
    public bool UseTrailingStop { get; set; } = true;
    public int SmartTrailingStartPct { get; set; } = 60;
    public int SmartTrailingDistPct { get; set; } = 30;
    public double TrailAtrStartMult { get; set; } = 1.0;
    public double TrailAtrDistMult { get; set; } = 1.0;
    public bool EnablePartialTP { get; set; }
    /// <summary>0 金额，1 百分比</summary>
    public int PartialTPMode { get; set; } = 1;
    public double PartialTPAmount { get; set; }
    public int PartialTPPercent { get; set; } = 50;
    public int PartialCloseVolPct { get; set; } = 50;
}

public class SessionConfig
{
    /// <summary>
    /// Session filtering is off by default even though all four session flags default to true;
    /// Preset, Timezone and the three Custom slots start empty.
    /// </summary>
    public bool Enabled { get; set; }
    public string Preset { get; set; } = "";
    public string Timezone { get; set; } = "";
    public bool Asian { get; set; } = true;
    public bool Europe { get; set; } = true;
    public bool Us { get; set; } = true;
    public bool Late { get; set; } = true;
    public string Custom1 { get; set; } = "";
    public string Custom2 { get; set; } = "";
    public string Custom3 { get; set; } = "";
}

public class NewsConfig
{
    public bool Enabled { get; set; } = true;
    public int MinutesBefore { get; set; } = 30;
    public int MinutesAfter { get; set; } = 30;
}

public class WeekendConfig
{
    /// <summary>
    /// With FridayCloseMinute left at 0, the defaults give a Friday cut-off of 22:00.
    /// </summary>
    public int FridayCloseHour { get; set; } = 22;
    public int FridayCloseMinute { get; set; }
}

public class ScreenshotConfig
{
    public int CustomWidth { get; set; } = 1920;
    public int CustomHeight { get; set; } = 1080;
    public int KeepLatest { get; set; } = 50;
}

/// <summary>
/// Sound is nullable so that a file written without the key deserializes to null instead of false,
/// which the summary rule treats the same as true.
/// </summary>
public class NotifyConfig
{
    /// <summary>只有显式 false 才静音</summary>
    public bool? Sound { get; set; }
}

public class AiConfig
{
    public string Model { get; set; } = "gemini-2.5-flash";
    public string ApiKey { get; set; } = "";
    public bool Enabled { get; set; } = true;
}

/// <summary>
/// Inherits Model, ApiKey and Enabled, so the Ai3 section serializes those keys alongside its own
/// fields and starts with the same default model id as Ai1 and Ai2.
/// </summary>
public class Ai3Config : AiConfig
{
    public int IntervalMinutes { get; set; } = 5;
    public int MinConfidence { get; set; } = 70;
    public int ProtectPips { get; set; }
    public int MinHoldMinutes { get; set; }
    public bool CanClose { get; set; } = true;
    public bool CanTightenSL { get; set; } = true;
}

public class PromptsConfig
{
    /// <summary>
    /// Every prompt and library field defaults to an empty string; LibraryAppliedAt is stored as
    /// text rather than a DateTime, so its format is whatever the writer chose.
    /// </summary>
    public string Ai1Content { get; set; } = "";
    public string Ai2Content { get; set; } = "";
    public string Ai3Content { get; set; } = "";
    public string LibrarySetId { get; set; } = "";
    public string LibraryVersion { get; set; } = "";
    public string LibraryContentHash { get; set; } = "";
    public string LibraryAppliedAt { get; set; } = "";
    public string AppliedSystemId { get; set; } = "";
    public string AppliedSystemName { get; set; } = "";
}

/// <summary>中转站配置，兼管本程序自家中转站点的判定与网址规整。</summary>
public class RelayConfig
{
    public string BaseUrl { get; set; } = DefaultUrl;
    public string BackupUrl { get; set; } = "";
    public string BackupApiKey { get; set; } = "";
    /// <summary>按站点 host 记下的 API Key，切回旧站时恢复</summary>
    public Dictionary<string, string>? SiteKeys { get; set; }

    /// <summary>
    /// Sites holds only this entry, so Normalize returns this value for every input. IsOfficial and
    /// SupportsGeminiNative are true only for URLs on its host, and IsRetired and IsSubRouterDist
    /// are false for every input.
    /// </summary>
    public const string DefaultUrl = "https://buyapikey.com";

    /// <summary>本程序自家的中转站。Retired = 已停止推荐但原 Key 照常可用；Dist = 子路由，模型列表走 /api/dist/site/models；
    /// GeminiNative = 支持 Gemini 原生 /v1beta/models 接口。</summary>
    private static readonly (string Url, bool Retired, bool Dist, bool GeminiNative)[] Sites =
    {
        (DefaultUrl, false, false, true),
    };

    /// <summary>
    /// Matches on host alone and ignores case, so scheme, port, path and trailing slashes do not
    /// matter. Blank input gives an empty host that matches no entry, and the first matching entry
    /// wins.
    /// </summary>
    private static (string Url, bool Retired, bool Dist, bool GeminiNative)? Find(string? url)
    {
        var host = Host(url);
        foreach (var s in Sites)
            if (string.Equals(Host(s.Url), host, StringComparison.OrdinalIgnoreCase)) return s;
        return null;
    }

    /// <summary>规范化中转地址：去掉结尾的 "/" 与 "/v1"；空白或非自家站点一律改为默认站。</summary>
    public static string Normalize(string? url) => Find(url)?.Url ?? DefaultUrl;

    /// <summary>地址的域名（小写）；解析不了就原样返回去空白后的文本。</summary>
    public static string Host(string? url)
    {
        // A missing scheme is prefixed so that text like "host/v1" parses as an absolute URI with
        // that host. If parsing still fails, the trimmed original url comes back with its case
        // kept, not the prefixed text, so Find depends on its own case-insensitive comparison.
        var u = (url ?? "").Trim();
        if (u.Length == 0) return "";
        if (!u.Contains("://")) u = "https://" + u;
        return Uri.TryCreate(u, UriKind.Absolute, out var uri) ? uri.Host.ToLowerInvariant() : (url ?? "").Trim();
    }

    /// <summary>
    /// A property pattern on the nullable tuple is false when Find returns null, so an unknown host
    /// is neither official, retired, dist nor native.
    /// </summary>
    public static bool IsOfficial(string? url) => Find(url) is { Retired: false };
    public static bool IsRetired(string? url) => Find(url) is { Retired: true };
    public static bool IsSubRouterDist(string? url) => Find(url) is { Dist: true };
    public static bool SupportsGeminiNative(string? url) => Find(url) is { GeminiNative: true };
}
