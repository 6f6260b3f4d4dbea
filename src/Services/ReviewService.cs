/*
 * Holds archived trade records and turns them into display text for a review view, and tallies
 * per-prompt-version performance. ReviewOrder carries one order's open, close and partial-close
 * data and derives its titles, times, profit text and colour. ReviewOrderContext and
 * PromptVersionInfo are plain holders for the AI cycle and prompt-archive rows. PromptPerf is a
 * mutable accumulator: feed it each order through Tally, then read the counters, rates, averages
 * and header strings, which reflect only the orders tallied so far.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;

namespace AITradeController.Services;

public partial class ReviewOrder : ObservableObject
{
    /// <summary>
    /// The toolkit generates an IsSelected property with change notification from this field; the
    /// other properties have plain setters, so the derived Display text does not notify on its own
    /// when they change.
    /// </summary>
    [ObservableProperty] private bool _isSelected;

    // 档案
    public long Ticket { get; set; }
    public string Symbol { get; set; } = "";
    public string Direction { get; set; } = "";
    public double OpenPrice { get; set; }
    public string OpenTime { get; set; } = "";
    public double Lots { get; set; }
    public double? Sl { get; set; }
    public double? Tp { get; set; }
    public int? Confidence { get; set; }
    public string CloseTime { get; set; } = "";
    public double ClosePrice { get; set; }
    public string CloseReason { get; set; } = "";
    public double? Profit { get; set; }
    public double? Mfe { get; set; }
    public double? Mae { get; set; }
    public string Screenshot { get; set; } = "";
    public string CloseScreenshot { get; set; } = "";
    public string PromptHash { get; set; } = "";

    // 审核结论与部分平仓
    public string Verdict { get; set; } = "";
    public double? PartialProfit { get; set; }
    public int PartialCount { get; set; }
    public string PartialInfo { get; set; } = "";   // 多次部分平仓/加仓的连续区段, 如 "4.28->4.17(-0.70); 4.17->4.26(+0.23)"

    /// <summary>
    /// Closed status depends only on CloseTime being non-empty; ClosePrice and Profit are not
    /// consulted.
    /// </summary>
    public bool IsClosed => !string.IsNullOrEmpty(CloseTime);
    /// <summary>
    /// A null Profit is treated as not a loss.
    /// </summary>
    public bool IsLoss => Profit.HasValue && Profit.Value < 0;

    public string DisplayTitle => $"#{Ticket}  {Direction.ToUpperInvariant()}  {Symbol}";

    public string DisplayOpen => string.IsNullOrEmpty(OpenTime)
        ? "开仓无档案 (启用档案前开的仓)"
        : $"开 {ShortTime(OpenTime)} @ {OpenPrice}";

    public string DisplayClose
    {
        get
        {
            // The format "+0.00;-0.00;0.00" gives separate positive, negative and zero sections,
            // so 1.5 shows "+1.50", -0.7 shows "-0.70" and 0 shows "0.00"; a null PartialProfit
            // interpolates as empty text.
            if (!IsClosed)
                return PartialCount > 0
                    ? $"持仓中 (已分批止盈 {PartialProfit:+0.00;-0.00;0.00})"
                    : "持仓中 / 未记录平仓";
            return $"平 {ShortTime(CloseTime)} @ {ClosePrice}  ({CloseReasonText})"
                   + (PartialCount > 0 ? $"  · 中途分批止盈 {PartialCount} 次" : "");
        }
    }

    public string DisplayProfit
    {
        get
        {
            // A final Profit wins; otherwise the partial figure is shown with a trailing "*" to
            // mark it as partial, and "--" means neither is known.
            if (Profit.HasValue) return $"{Profit.Value:+0.00;-0.00;0.00}";
            if (PartialProfit.HasValue) return $"{PartialProfit.Value:+0.00;-0.00;0.00}*";
            return "--";
        }
    }

    /// <summary>
    /// Colour follows Profit only, so an order with just PartialProfit stays grey, as does an exact
    /// zero.
    /// </summary>
    public string ProfitColor => Profit.HasValue
        ? (Profit.Value < 0 ? "#F44336" : (Profit.Value > 0 ? "#4CAF50" : "#9E9E9E"))
        : "#9E9E9E";

    public string CloseReasonText => CloseReasonLabel(CloseReason);

    /// <summary>平仓原因标记的中文含义。空 code 返回 "未知", 未识别的 code 原样返回。
    /// exe_manual_close = 用户在工具里「一键平仓」的订单。</summary>
    public static string CloseReasonLabel(string code) => code switch
    {
        "sl_hit" => "止损触发",
        "tp_hit" => "止盈触发",
        "stop_out" => "强制平仓",
        "manual_external" => "手动平仓",
        "manual_or_ai3" => "AI-3/风控平仓",
        "friday_close" => "周五风控平仓",
        "daily_max_loss" => "每日最大亏损风控平仓",
        "exe_manual_close" => "控制台一键平仓",
        "external" => "外部平仓 (原因未知)",
        _ => string.IsNullOrEmpty(code) ? "未知" : code,
    };

    /// <summary>
    /// Both checks hit the file system on every read, so a screenshot deleted later flips these to
    /// false.
    /// </summary>
    public bool HasScreenshot => !string.IsNullOrEmpty(Screenshot) && File.Exists(Screenshot);
    public bool HasCloseScreenshot => !string.IsNullOrEmpty(CloseScreenshot) && File.Exists(CloseScreenshot);

    private static string ShortTime(string iso) => ShortTimeStatic(iso);

    /// <summary>
    /// The string is sliced by position without parsing, so there is no time-zone conversion, and
    /// any text of 16 or more characters is cut the same way whatever its layout; shorter text
    /// comes back unchanged.
    /// </summary>
    internal static string ShortTimeStatic(string iso)
    {
        if (string.IsNullOrEmpty(iso)) return "--";
        // "2026-05-29T09:12:28Z" -> "05-29 09:12"
        if (iso.Length < 16) return iso;
        return iso[5..16].Replace("T", " ");
    }
}

/// <summary>订单对应 AI 周期的上下文。缺失的文本字段留空。</summary>
public class ReviewOrderContext
{
    public string Ai1Reason { get; set; } = "";
    public string Ai1Decision { get; set; } = "";
    public int Ai1Confidence { get; set; }
    public string Ai1MarketState { get; set; } = "";
    public string Ai2Reason { get; set; } = "";
    public string Ai2Verdict { get; set; } = "";
    public string Ai2RiskLevel { get; set; } = "";
    public int? Spread { get; set; }
    public int? AtrPoints { get; set; }
    public string CycleScreenshot { get; set; } = "";
    public string Ai1Time { get; set; } = "";
}

/// <summary>提示词档案的一行: hash、时间、模型与各段长度。</summary>
public class PromptVersionInfo
{
    public string Hash { get; set; } = "";
    public string Time { get; set; } = "";
    public string Ai1Model { get; set; } = "";
    public int Ai1Length { get; set; }
    public int Ai2Length { get; set; }
}

/// <summary>某一份启用的提示词 + 按它开的仓算的成绩。</summary>
public class PromptPerf
{
    public string Hash { get; set; } = "";
    public string Label { get; set; } = "";
    public string StartTime { get; set; } = "";
    public string EndTime { get; set; } = "";
    public string Ai1Model { get; set; } = "";
    public bool IsCurrent { get; set; }       // 当前在用的那份(最后一份)
    public bool IsUnknown { get; set; }       // 版本未知: 对应订单早于提示词档案
    public bool ReEnabled { get; set; }       // 一份被启用了多次, 它们的战绩合并看
    public int InferredCount { get; set; }    // 桶里靠反推归属的订单数(无决策快照)

    public int Total { get; set; }
    public int Closed { get; set; }
    public int OpenNow { get; set; }
    public int Wins { get; set; }
    public int Losses { get; set; }
    public double Net { get; set; }
    public int TpHit { get; set; }
    public int SlHit { get; set; }
    public int Manual { get; set; }
    public int OtherClose { get; set; }
    public int SlHitButWin { get; set; } // 触 SL 却盈利

    /// <summary>
    /// Every call increments Total, but an order that is open or lacks Profit goes only to OpenNow.
    /// For example, one open order, a +2 tp_hit and a -1 sl_hit give Total 3, OpenNow 1, Closed 2,
    /// Net 1, WinRate 50 and Avg 0.5.
    /// </summary>
    public void Tally(ReviewOrder o)
    {
        Total++;
        if (!o.IsClosed || !o.Profit.HasValue)
        {
            OpenNow++;
            return;
        }

        Closed++;
        var p = o.Profit.Value;
        Net += p;
        // A zero profit still counts in Closed but as neither a win nor a loss, so it lowers
        // WinRate.
        if (p > 0) Wins++;
        else if (p < 0) Losses++;
        // Codes such as manual_or_ai3, friday_close, stop_out or an empty reason fall into
        // OtherClose.
        switch (o.CloseReason)
        {
            case "tp_hit": TpHit++; break;
            case "sl_hit":
                SlHit++;
                // This flags a stop-loss close that still ended positive.
                if (p > 0) SlHitButWin++;
                break;
            case "manual_external":
            case "exe_manual_close":
                Manual++;
                break;
            default: OtherClose++; break;
        }
        // Excursion averages use their own counts, so only closed orders that carry MFE or MAE
        // enter them.
        if (o.Mfe.HasValue) { _mfeSum += o.Mfe.Value; _mfeN++; }
        if (o.Mae.HasValue) { _maeSum += o.Mae.Value; _maeN++; }
    }

    /// <summary>
    /// WinRate is a percentage from 0 to 100, and both it and Avg are 0 when nothing has closed.
    /// </summary>
    public double WinRate => Closed > 0 ? (double)Wins * 100 / Closed : 0;
    public double Avg => Closed > 0 ? Net / Closed : 0;

    // 浮盈/浮亏极值: 仓位最好/最差曾到过的程度。
    private double _mfeSum;
    private double _maeSum;
    private int _mfeN;
    private int _maeN;
    public bool HasExcursion => _mfeN > 0 || _maeN > 0;
    public double AvgMfe => _mfeN > 0 ? _mfeSum / _mfeN : 0;
    public double AvgMae => _maeN > 0 ? _maeSum / _maeN : 0;

    /// <summary>平仓原因分项, 以 " / " 拼成一行; 没有已平仓订单时为 "无"。</summary>
    public string CloseBreakdown
    {
        get
        {
            var parts = new List<string>();
            if (TpHit > 0) parts.Add($"止盈 {TpHit}");
            if (SlHit > 0) parts.Add($"止损 {SlHit}");
            if (Manual > 0) parts.Add($"手动 {Manual}");
            if (OtherClose > 0) parts.Add($"其他 {OtherClose}");
            return parts.Count > 0 ? string.Join(" / ", parts) : "无";
        }
    }

    public string Header
    {
        get
        {
            // The unknown bucket has no hash, model or time range, so only the label is shown.
            if (IsUnknown)
                return $"{Label}  (早于提示词档案的订单, 无法判断当时用的哪版)";
            var sb = new System.Text.StringBuilder(Label);
            if (IsCurrent) sb.Append(" [当前在用]");
            sb.Append($"  哈希 {ShortHash}");
            if (!string.IsNullOrEmpty(Ai1Model)) sb.Append($"  模型 {Ai1Model}");
            sb.Append($"  生效 {Fmt(StartTime)}");
            // An empty EndTime leaves the range open-ended, as for the version still in use.
            if (!string.IsNullOrEmpty(EndTime)) sb.Append($" → {Fmt(EndTime)}");
            if (ReEnabled) sb.Append("  (这份提示词被启用过多次, 战绩已合并)");
            return sb.ToString();
        }
    }

    /// <summary>摘要行的标题: "Label(生效 ...):" 或 "Label(当前在用生效 ...):"。</summary>
    public string DigestHeader
    {
        get
        {
            if (IsUnknown) return "版本未知(早于档案):";
            // The opening parenthesis is chosen by IsCurrent and closed after the time, giving for
            // example "V2(当前在用生效 05-29 09:12):".
            return $"{Label}{(IsCurrent ? "(当前在用" : "(")}生效 {Fmt(StartTime)}):";
        }
    }

    /// <summary>
    /// Hashes shorter than six characters are shown whole.
    /// </summary>
    private string ShortHash => Hash.Length >= 6 ? Hash[..6] : Hash;
    /// <summary>
    /// A parsed value keeps its own offset rather than being converted to local time; unparseable
    /// text, including empty, is returned as given.
    /// </summary>
    private static string Fmt(string iso)
        => DateTimeOffset.TryParse(iso, out var t) ? t.ToString("MM-dd HH:mm") : iso;
}
