/*
 * Sorts a chart symbol into a coarse category by ordered substring tests, then builds text from
 * that category. The text is a one-line focus note, a status line and a prompt block that pins
 * analysis to the symbol. DisplayLine and LockBlock trim the symbol first, and a non-blank
 * category passed by the caller overrides the inferred one.
 */
using System;

namespace AITradeController.Services;

/// <summary>图表品种画像: 把 BTCUSD 这类真实品种喂给 AI, 防它拿黄金模板套币圈</summary>
public static class SymbolProfile
{
    public static string Name(string? raw) => (raw ?? "").Trim();

    /// <summary>从代码推断品种大类; 代码为空就返回空, 认不出就返回"其他品种"</summary>
    public static string Category(string? raw)
    {
        var n = (raw ?? "").ToUpperInvariant();
        if (n.Length == 0) return "";
        // Tests run top to bottom and the first hit wins, so "XAUJPY" is gold and "BTCEUR" is
        // crypto because forex is checked last. Category does not trim, so a whitespace-only
        // symbol falls through to the catch-all.
        if (ContainsAny(n, "BTC", "ETH", "SOL", "DOGE", "XRP", "ADA", "BNB", "LTC")) return "虚拟货币";
        if (ContainsAny(n, "XAU", "GOLD")) return "黄金";
        if (ContainsAny(n, "XAG", "SILVER")) return "白银";
        if (ContainsAny(n, "OIL", "WTI", "BRENT", "USOIL", "UKOIL", "CRUDE")) return "原油";
        if (ContainsAny(n, "NGAS", "NATGAS", "XNG")) return "天然气";
        if (ContainsAny(n, "COPPER", "XCU")) return "铜";
        if (ContainsAny(n, "US30", "DJ30")) return "道琼斯";
        if (ContainsAny(n, "US500", "SPX")) return "标普500";
        if (ContainsAny(n, "NDX", "NAS", "USTEC")) return "纳斯达克";
        if (ContainsAny(n, "DAX", "DE40")) return "德国指数";
        if (ContainsAny(n, "JPY", "EUR", "GBP", "AUD", "CAD", "CHF", "NZD")) return "外汇";
        return "其他品种";
    }

    /// <summary>该品种的关注要点, 一句话</summary>
    public static string Focus(string? raw) => Category(raw) switch
    {
        "黄金" => "关注美元、实际利率、避险情绪。止损按黄金自身波动。",
        "白银" => "白银波动通常大于黄金, 止损要留足。",
        "原油" => "关注库存、美元、地缘, 不要套用黄金价位。",
        "外汇" => "按这对货币的利差与两边央行分析。提示词里的黄金/XAUUSD 一律忽略。",
        "虚拟货币" => "24 小时交易、波动大, 止损按本币种, 不用黄金点值。",
        "纳斯达克" or "德国指数" or "道琼斯" or "标普500" => "看对应股指时段与利率预期, 不要按黄金避险逻辑。",
        _ => "只看本图结构与本品种自身逻辑, 不要套用黄金经验。"
    };

    /// <summary>界面状态行用的一句话; 品种未知时说清楚</summary>
    public static string DisplayLine(string? raw, string? statusCategory = null)
    {
        var sym = Name(raw);
        if (sym.Length == 0)
            return "EA 还没连上, 品种未知。连上后会按图表真实品种分析, 不按提示词里的黄金字样。";
        // A whitespace-only statusCategory counts as absent and falls back to the inferred
        // category.
        var cat = string.IsNullOrWhiteSpace(statusCategory) ? Category(sym) : statusCategory;
        return $"当前 EA 挂在 {sym} ({cat})";
    }

    /// <summary>品种锁定声明: 图表品种是最高优先级, 提示词是模板不是事实</summary>
    public static string LockBlock(string? raw, string? statusCategory = null)
    {
        var sym = Name(raw);
        // An unknown symbol yields an empty string, so the prompt gets no lock block.
        if (sym.Length == 0) return "";
        var cat = string.IsNullOrWhiteSpace(statusCategory) ? Category(sym) : statusCategory;
        return $"【品种锁定 最高优先级】当前图表品种: {sym} ({cat})。" +
               "必须分析这个品种。提示词或观点里如果出现黄金/XAUUSD/贵金属, 那是模板原文, 不是本图, 一律忽略。" +
               $"本品种要点: {Focus(sym)}";
    }

    private static bool ContainsAny(string s, params string[] keys)
    {
        // The match is ordinal and case-sensitive, so callers must pass upper-cased text, as
        // Category does.
        foreach (var k in keys)
            if (s.Contains(k, StringComparison.Ordinal)) return true;
        return false;
    }
}
