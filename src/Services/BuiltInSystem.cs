/*
 * One entry of the built-in trading-system catalogue, with descriptive texts, suggested settings,
 * templates and prompt keywords. It adds three read-only display helpers that look its number up
 * in BuiltInSystemService.SystemNumbers and format its timeframe list.
 */
namespace AITradeController.Services;

/// <summary>内置交易系统目录里的一项</summary>
public class BuiltInSystem
{
    public string Id { get; set; } = "";
    public string Category { get; set; } = "";
    public string Holding { get; set; } = "";
    public string Frequency { get; set; } = "";
    public string Level { get; set; } = "";
    public string Name { get; set; } = "";
    public string ForWho { get; set; } = "";
    public string Timeframes { get; set; } = "";
    public string HowOften { get; set; } = "";
    public string Style { get; set; } = "";
    public string TemplateDesc { get; set; } = "";
    public bool Recommended { get; set; }
    public bool VipOnly { get; set; }
    public bool IsNew { get; set; }
    public int IntervalMinutes { get; set; }
    public int MinConfidence { get; set; }
    public string RiskProfile { get; set; } = "";
    public List<TemplateSpec> Templates { get; set; } = new();
    public List<string> PromptKeywords { get; set; } = new();
    public string PreferRisk { get; set; } = "";
    public string PackResource { get; set; } = "";
    public string TestNote { get; set; } = "";

    /// <summary>系统编号，不在编号表里为 0</summary>
    public int No => BuiltInSystemService.SystemNumbers.TryGetValue(Id, out var n) ? n : 0;
    /// <summary>
    /// Number 7 gives "#07" and 12 gives "#12"; 0, meaning not listed, gives an empty string.
    /// </summary>
    public string NoText => No > 0 ? $"#{No:00}" : "";
    /// <summary>
    /// "M15,H1,H4" becomes "M15 · H1 · H4". Only the commas are replaced, so any spaces next to
    /// them stay; blank text shows "-".
    /// </summary>
    public string TimeframesText => string.IsNullOrWhiteSpace(Timeframes) ? "-" : Timeframes.Replace(",", " · ");
}
