/*
 * Describes status.json, the runtime snapshot the EA writes and BridgeService reads on each poll.
 * It also holds SuggestionInfo with its share text and AILogEntry, one parsed line of
 * ai_log.jsonl. Every nested section and list is pre-created, so fields absent from the JSON leave
 * empty objects or collections instead of nulls. EAStatus depends on case-insensitive matching
 * against the EA's camelCase names. AILogEntry pins each JSON name with an attribute and makes
 * most values nullable, so an event can omit fields it does not carry; IsReplay never comes from
 * JSON.
 */
using System.Text.Json.Serialization;

namespace AITradeController.Models;

/// <summary>status.json：EA 每轮写出的运行状态（camelCase，按不区分大小写读）。</summary>
public class EAStatus
{
    public AccountInfo Account { get; set; } = new();
    public StatsInfo Stats { get; set; } = new();
    public AuthInfo Auth { get; set; } = new();
    public FiltersInfo Filters { get; set; } = new();
    public SymbolInfo Symbol { get; set; } = new();
    public PositionInfo Position { get; set; } = new();
    public Ai1Status Ai1 { get; set; } = new();
    public Ai2Status Ai2 { get; set; } = new();
    public Ai3Status Ai3 { get; set; } = new();
    public SuggestionInfo Suggestion { get; set; } = new();
    /// <summary>
    /// Starts as an empty list, so a status without copied positions enumerates nothing instead of
    /// failing on null.
    /// </summary>
    public List<CopyPositionInfo> CopyPositions { get; set; } = new();
    public string EaVersion { get; set; } = "";
    public string EaFile { get; set; } = "";
    public bool IsFreeEA { get; set; }
    /// <summary>
    /// Kept as the EA's text; nothing in these models parses it into a date.
    /// </summary>
    public string Timestamp { get; set; } = "";
    public string LastScreenshot { get; set; } = "";
}

public class AccountInfo
{
    public long Login { get; set; }
    public string Server { get; set; } = "";
    public string Company { get; set; } = "";
    public double Balance { get; set; }
    public double Equity { get; set; }
    public string Currency { get; set; } = "";
}

public class StatsInfo
{
    public double TodayProfit { get; set; }
}

public class AuthInfo
{
    public bool Authorized { get; set; }
    public int DaysLeft { get; set; }
    public bool Grace { get; set; }
    public int GraceDaysLeft { get; set; }
}

public class FiltersInfo
{
    public bool TradingPaused { get; set; }
    public bool NewsBlocked { get; set; }
    public bool SessionBlocked { get; set; }
    public string NewsBlockReason { get; set; } = "";
    public string SessionStatus { get; set; } = "";
}

public class SymbolInfo
{
    public string Name { get; set; } = "";
    public double Bid { get; set; }
    public double Ask { get; set; }
    public double Point { get; set; }
    public int Digits { get; set; }
    public double Spread { get; set; }
    public double AtrPoints { get; set; }
}

public class PositionInfo
{
    public bool HasPosition { get; set; }
    public long Ticket { get; set; }
    public string Direction { get; set; } = "";
    public double Lots { get; set; }
    public double OpenPrice { get; set; }
    public double CurrentPrice { get; set; }
    public double StopLoss { get; set; }
    public double TakeProfit { get; set; }
    public double Profit { get; set; }
    /// <summary>浮动点数（points）</summary>
    public double ProfitPips { get; set; }
}

/// <summary>
/// A default instance has zero times and zero prices, so Valid is the only field that tells a real
/// channel from an absent one.
/// </summary>
public class ChannelInfo
{
    public bool Valid { get; set; }
    public long T0 { get; set; }
    public long T1 { get; set; }
    public double Up0 { get; set; }
    public double Up1 { get; set; }
    public double Lo0 { get; set; }
    public double Lo1 { get; set; }
    public string Tf { get; set; } = "";
}

public class Ai1Status
{
    public bool Enabled { get; set; }
    public string Status { get; set; } = "";
    public string Decision { get; set; } = "";
    public int Confidence { get; set; }
    public string Reason { get; set; } = "";
    public string Model { get; set; } = "";
    public string MarketState { get; set; } = "";
    /// <summary>
    /// StopLoss and TakeProfit here are integers, unlike the double prices in PositionInfo and
    /// SuggestionInfo, so they cannot hold a fractional price.
    /// </summary>
    public int StopLoss { get; set; }
    public int TakeProfit { get; set; }
    public string LastAnalysisTime { get; set; } = "";
    /// <summary>距下次分析的秒数，-1 = 未知</summary>
    public int NextAnalysisInSec { get; set; } = -1;
    public string TriggerTF { get; set; } = "";
    public int TriggerMode { get; set; }
    /// <summary>
    /// Both level lists default to empty, so a status without levels simply yields no entries.
    /// </summary>
    public List<double> Support { get; set; } = new();
    public List<double> Resistance { get; set; } = new();
    public ChannelInfo Channel { get; set; } = new();
}

public class Ai2Status
{
    public bool Enabled { get; set; }
    public string Status { get; set; } = "";
    public string Verdict { get; set; } = "";
    public string Reason { get; set; } = "";
    public string RiskLevel { get; set; } = "";
    public string Model { get; set; } = "";
    public string LastAnalysisTime { get; set; } = "";
}

public class Ai3Status
{
    public bool Enabled { get; set; }
    public string Status { get; set; } = "";
    public string Decision { get; set; } = "";
    public int Confidence { get; set; }
    public string Reason { get; set; } = "";
    public string Model { get; set; } = "";
    public string LastCheckTime { get; set; } = "";
    public string LastAnalysisTime { get; set; } = "";
}

public class CopyPositionInfo
{
    public string Ref { get; set; } = "";
    public long Ticket { get; set; }
    public string Symbol { get; set; } = "";
    public string Direction { get; set; } = "";
    public double Lots { get; set; }
    public double OpenPrice { get; set; }
    public double Sl { get; set; }
    public double Tp { get; set; }
    public string OpenTime { get; set; } = "";
}

/// <summary>EA 给出的交易建议（手动跟单用）</summary>
public class SuggestionInfo
{
    /// <summary>
    /// Printed by ToShareText as "#Seq" in the heading of the shared text.
    /// </summary>
    public int Seq { get; set; }
    public bool HasSuggestion { get; set; }
    public bool IsRejected { get; set; }
    public string DirectionCn { get; set; } = "";
    public string Symbol { get; set; } = "";
    public double Entry { get; set; }
    public double Sl { get; set; }
    public double Tp { get; set; }
    public double RiskReward { get; set; }

    /// <summary>复制到剪贴板的分享文字；没有建议时为空串。</summary>
    public string ToShareText()
    {
        // HasSuggestion is checked before IsRejected, so a rejected flag without a suggestion
        // still yields the empty string.
        if (!HasSuggestion) return "";
        // Invariant culture makes Entry, Sl, Tp and the ratio use "." as the decimal separator
        // whatever the machine locale is. For example, RiskReward 2.456 prints as 1:2.46 through
        // the 0.## format, and 2 prints as 1:2.
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        if (IsRejected)
            return string.Create(inv, $"【AI 建议 #{Seq}】{Symbol} {DirectionCn}: 已被 AI-2 否决, 本次不开仓");
        // Entry, Sl and Tp use default double formatting, so they show as many digits as the value
        // holds, while only the ratio is rounded.
        return string.Create(inv, $"【AI 建议 #{Seq}】{Symbol} {DirectionCn}\n入场: {Entry}\n止损: {Sl}\n止盈: {Tp}\n盈亏比: 1:{RiskReward:0.##}\n(AI 分析仅供参考, 非投资建议)");
    }
}

/// <summary>ai_log.jsonl 的一行</summary>
public class AILogEntry
{
    /// <summary>
    /// Seq is the only non-nullable numeric field, so a line without "seq" reads as 0; the nullable
    /// fields stay null when their key is absent.
    /// </summary>
    [JsonPropertyName("time")] public string? Time { get; set; }
    [JsonPropertyName("seq")] public long Seq { get; set; }
    [JsonPropertyName("event")] public string? Event { get; set; }
    [JsonPropertyName("ticket")] public long? Ticket { get; set; }
    [JsonPropertyName("symbol")] public string? Symbol { get; set; }
    [JsonPropertyName("direction")] public string? Direction { get; set; }
    [JsonPropertyName("price")] public double? Price { get; set; }
    [JsonPropertyName("closePrice")] public double? ClosePrice { get; set; }
    [JsonPropertyName("lots")] public double? Lots { get; set; }
    [JsonPropertyName("stopLoss")] public double? StopLoss { get; set; }
    [JsonPropertyName("takeProfit")] public double? TakeProfit { get; set; }
    [JsonPropertyName("profit")] public double? Profit { get; set; }
    [JsonPropertyName("profitScope")] public string? ProfitScope { get; set; }
    [JsonPropertyName("closedLots")] public double? ClosedLots { get; set; }
    [JsonPropertyName("remainLots")] public double? RemainLots { get; set; }
    [JsonPropertyName("mfe")] public double? Mfe { get; set; }
    [JsonPropertyName("mae")] public double? Mae { get; set; }
    [JsonPropertyName("confidence")] public int? Confidence { get; set; }
    [JsonPropertyName("ai1Confidence")] public int? Ai1Confidence { get; set; }
    [JsonPropertyName("verdict")] public string? Verdict { get; set; }
    [JsonPropertyName("ai2Verdict")] public string? Ai2Verdict { get; set; }
    [JsonPropertyName("closeReason")] public string? CloseReason { get; set; }
    [JsonPropertyName("closeShot")] public string? CloseShot { get; set; }
    [JsonPropertyName("msg")] public string? Msg { get; set; }
    [JsonPropertyName("ref")] public string? Ref { get; set; }
    [JsonPropertyName("action")] public string? Action { get; set; }
    /// <summary>
    /// Nullable so that "not reported" stays distinct from an explicit false.
    /// </summary>
    [JsonPropertyName("ok")] public bool? Ok { get; set; }
    [JsonPropertyName("note")] public string? Note { get; set; }
    [JsonPropertyName("error")] public string? Error { get; set; }
    /// <summary>
    /// JsonIgnore keeps this out of reading and writing. BridgeService.ReadLog sets it to true for
    /// entries found on its first read of the log and to false afterwards.
    /// </summary>
    [JsonIgnore] public bool IsReplay { get; set; }
}
