/*
 * Agent settings read from JSON, with each property bound to a camelCase key through
 * JsonPropertyName. Every property is nullable, so a payload that sends only some keys leaves the
 * rest null, letting a consumer tell "not sent" apart from a real value such as false or 0.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace AITradeController.Services;

/// <summary>
/// 系统下发的一个 Agent 配置。
/// 字段都使用可空类型，可以只下发其中一部分。
/// </summary>
public sealed class AgentSystemSpec
{
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("description")] public string? Description { get; set; }
    [JsonPropertyName("category")] public string? Category { get; set; }

    [JsonPropertyName("holding")] public string? Holding { get; set; }
    [JsonPropertyName("frequency")] public string? Frequency { get; set; }
    [JsonPropertyName("level")] public string? Level { get; set; }

    [JsonPropertyName("trigger")] public string? Trigger { get; set; }
    [JsonPropertyName("triggerTF")] public string? TriggerTF { get; set; }
    /// <summary>
    /// Null means the key was absent, not an interval of zero.
    /// </summary>
    [JsonPropertyName("intervalMinutes")] public int? IntervalMinutes { get; set; }

    [JsonPropertyName("minConfidence")] public int? MinConfidence { get; set; }
    [JsonPropertyName("minRiskReward")] public double? MinRiskReward { get; set; }

    [JsonPropertyName("direction")] public string? Direction { get; set; }
    [JsonPropertyName("riskProfile")] public string? RiskProfile { get; set; }

    /// <summary>
    /// Because this is nullable, a sent false is distinguishable from an omitted value.
    /// </summary>
    [JsonPropertyName("pending")] public bool? Pending { get; set; }
    [JsonPropertyName("pendingExpiryMinutes")] public int? PendingExpiryMinutes { get; set; }

    [JsonPropertyName("exitMode")] public string? ExitMode { get; set; }
    [JsonPropertyName("breakEven")] public bool? BreakEven { get; set; }
    [JsonPropertyName("breakEvenPct")] public int? BreakEvenPct { get; set; }
    [JsonPropertyName("trailing")] public bool? Trailing { get; set; }
    [JsonPropertyName("partialTP")] public bool? PartialTP { get; set; }
    [JsonPropertyName("partialPct")] public int? PartialPct { get; set; }

    /// <summary>
    /// Null means the key was not sent, which differs from an empty list that was sent.
    /// </summary>
    [JsonPropertyName("sessionWindows")] public List<string>? SessionWindows { get; set; }
    [JsonPropertyName("newsFilter")] public bool? NewsFilter { get; set; }
    [JsonPropertyName("ai2")] public bool? Ai2 { get; set; }
    [JsonPropertyName("ai3")] public bool? Ai3 { get; set; }
    [JsonPropertyName("ai3IntervalMinutes")] public int? Ai3IntervalMinutes { get; set; }
}
