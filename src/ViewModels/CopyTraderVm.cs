/*
 * Data holders for copy trading and its event feed. CopyStore keeps the subscription, consent,
 * sizing limits, daily loss state and the per-ticket CopyFollow records. CopyFollow holds one
 * followed position, and CopyFollowItem and TeacherEventItem are display rows carrying text plus
 * hex colors. Properties marked JsonIgnore are derived or runtime-only and are not persisted.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using AITradeController.Services;

namespace AITradeController.ViewModels;

public sealed class CopyStore
{
    public long TeacherId { get; set; }
    // 订阅品种
    public List<string> Symbols { get; set; } = new();
    public string ConsentAt { get; set; } = ""; // 用户已同意跟单的时间；空=从未确认
    public string TermsVersion{ get; set; } = ""; // 同意时对应的条款版本
    /// <summary>
    /// Copying counts as enabled whenever at least one symbol is subscribed, so clearing Symbols
    /// turns it off.
    /// </summary>
    [JsonIgnore]
    public bool Enabled => Symbols.Count > 0;
    /// <summary>
    /// Only checks that ConsentAt is non-empty; TermsVersion plays no part here.
    /// </summary>
    [JsonIgnore]
    public bool Consented => !string.IsNullOrEmpty(ConsentAt);
    public double LotMultiple { get; set; } = 1.0;
    public double MaxLots { get; set; } = 0.1;
    public double FixedLots { get; set; }
    public int MaxOpen { get; set; } = 3;
    public bool CopySlTp { get; set; } = true;
    public bool FollowModify { get; set; } = true;
    public int MaxAgeSec { get; set; } = 90;
    public double MaxDeviationPct { get; set; } = 0.2;
    /// <summary>
    /// On this default instance, key lookups ignore case.
    /// </summary>
    public Dictionary<string, string> SymbolMap { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public bool Paused { get; set; }
    public string PausedDate { get; set; } = "";
    public double DailyLoss { get; set; }
    public string DailyDate { get; set; } = "";
    public double DailyMaxLoss { get; set; } = 200;
    public long LastEventId { get; set; }
    // ticket → 跟单记录
    public Dictionary<string, CopyFollow> Follows { get; set; } = new();
    public string Wording { get; set; } = "";
}

public sealed class CopyFollow
{
    public long EventId { get; set; }
    public long Ticket { get; set; }
    public string Symbol { get; set; } = "";
    public string LocalSymbol { get; set; } = "";
    public string Direction { get; set; } = "";
    public double Lots { get; set; }
    public double Price { get; set; }
    public double Sl { get; set; }
    public double Tp { get; set; }
    public double Profit { get; set; }
    /// <summary>
    /// A new record starts as "pending".
    /// </summary>
    public string Status { get; set; } = "pending";
    public string OpenedAt { get; set; } = "";
    public string ClosedAt { get; set; } = "";
    public string Note { get; set; } = "";
    public double PartialProfit { get; set; }
    public double ClosingLots { get; set; }
    public string ClosingAt { get; set; } = "";
    public int CloseRetry { get; set; }
    public bool FixedLot { get; set; }
    public double TeacherLots { get; set; } // 老师开仓手数
    /// <summary>
    /// Not serialized, so it is null again after the store is reloaded.
    /// </summary>
    [JsonIgnore] public DateTime? MissSince { get; set; }
}

public sealed class CopyFollowItem
{
    public string Ref { get; init; } = "";
    public string Time { get; init; } = "";
    public string Text { get; init; } = "";
    public string StatusLabel { get; init; } = "";
    public string StatusColor { get; init; } = "#3A404C";
    public string ProfitText { get; init; } = "";
    public string ProfitColor { get; init; } = "#DDD";
}

/// <summary>
/// 一条老师事件的卡片行。
/// 开仓蓝 #19C2FF，平仓按盈亏绿 #8BC34A / 红 #FF7A7A，其它黄 #FFC107。
/// </summary>
public sealed class TeacherEventItem : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    public long Id { get; init; }
    public string Kind { get; init; } = ""; // open/close/modify 等
    public string Time { get; init; } = "";
    public string Text { get; init; } = "";
    public bool Brief { get; init; }
    public bool Simple { get; init; }
    public string PositionId { get; init; } = "";
    public LicenseCheckService.TeacherEvent Ev { get; init; } = new();
    /// <summary>
    /// Simple wins over Brief, which wins over the default labels. In Simple mode only open and
    /// close are mapped, so a "modify" event shows the raw Kind "modify".
    /// </summary>
    public string KindLabel => Simple ? (Kind == "open" ? "AI开启" : Kind == "close" ? "AI关闭" : Kind)
        : Brief ? (Kind == "open" ? "Open" : Kind == "close" ? "Close" : Kind == "modify" ? "Modify" : Kind)
        : Kind == "open" ? "开仓" : Kind == "close" ? "平仓" : Kind == "modify" ? "调整" : Kind;
    /// <summary>
    /// The label is prefixed to the text only in Simple mode.
    /// </summary>
    public string CardText => Simple ? KindLabel + " " + Text : Text;
    /// <summary>
    /// A close with Profit exactly 0 counts as green, and every kind other than open or close is
    /// yellow.
    /// </summary>
    public string KindColor => Kind == "open" ? "#19C2FF" : Kind == "close" ? (Ev.Profit >= 0 ? "#8BC34A" : "#FF7A7A") : "#FFC107";
}
