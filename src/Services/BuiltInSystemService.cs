/*
 * Holds the catalogue of built-in trading systems and the helpers that get them running. The
 * static list `All` describes each preset. The first five entries carry their own chart templates,
 * and the rest point at a strategy pack embedded as a resource. `IndicatorLibrary` loads every
 * pack once and keeps a shared case-insensitive map from indicator name to source code. Template
 * scanning (`HealTemplateIndicators`, `BuildAiIndicatorSpec`) and compiling
 * (`EnsureLibraryIndicators`) both read that map. Other helpers write template files, add a
 * symbol-adapt line to prompts for non-gold symbols, and score the prompt library to choose a
 * matching prompt set.
 */
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using AITradeController.ViewModels;
using AITradeController.Views;

namespace AITradeController.Services;

/// <summary>
/// 内置系统: 注册好的预设, 把「策略包 + 模板」一次装配好, 让不懂技术的人直接挂上就能跑。
/// Id 要在注册表里稳定不变(用户的选择按它记); Name / ForWho / 参数可以随时调。
/// </summary>
public sealed class BuiltInSystemService
{
    /// <summary>
    /// Prompt-library client owned by this instance; only `FindPromptSetAsync` uses it, which is
    /// why that method is the only non-static member.
    /// </summary>
    private readonly PromptLibraryService _library = new();

    /// <summary>内置系统 id 到系统编号的稳定映射。</summary>
    public static readonly IReadOnlyDictionary<string, int> SystemNumbers =
        new Dictionary<string, int>(StringComparer.Ordinal)
        {
            // ① 新手入门
            ["beginner"] = 1,
            ["sys_beginner_gold_long"] = 2,
            ["sys_beginner_ema_cross"] = 3,
            ["sys_beginner_evening"] = 4,
            ["sys_beginner_sr_bounce"] = 5,
            ["sys_beginner_weekly_pivot"] = 6,

            // ② 顺势趋势
            ["trend"] = 11,
            ["swing"] = 12,
            ["ai_vision_swing"] = 13,
            ["sys_trend_pullback"] = 14,
            ["sys_breakout_retest"] = 15,
            ["sys_trend_confluence"] = 16,
            ["sys_weekly_breakout"] = 17,
            ["sys_fibo_pullback"] = 18,
            ["sys_inside_bar"] = 19,
            ["sys_vwap_week"] = 20,

            // ③ 日内短线
            ["intraday"] = 31,
            ["ai_vision_intraday"] = 32,
            ["sys_session_breakout"] = 33,
            ["sys_pdh_breakout"] = 34,
            ["sys_intraday_ema"] = 35,
            ["sys_vwap_pullback"] = 36,
            ["sys_pivot_breakout"] = 37,
            ["sys_value_area"] = 38,
            ["sys_london_asia_break"] = 39,
            ["sys_m5_london_both"] = 40,
            ["sys_m5_boll_reversal"] = 41,
            ["sys_m5_rsi_pullback"] = 42,

            // ④ 反转 · 聪明钱
            ["sys_liquidity_sweep"] = 51,
            ["sys_smc_ob"] = 52,
            ["sys_divergence"] = 53,
            ["sys_double_top"] = 54,
            ["sys_candle_reversal"] = 55,
            ["sys_vwap_extreme"] = 56,

            // ⑤ 震荡区间
            ["range"] = 61,
            ["sys_range_revert"] = 62,
            ["sys_boll_revert"] = 63,
            ["sys_asia_range"] = 64,
            ["sys_pivot_bounce"] = 65,
            ["sys_va_fade"] = 66,
        };

    /// <summary>按系统编号找内置系统, 给 EA 调用做联合校验用。</summary>
    public static BuiltInSystem? FindByNumber(int no)
        => no <= 0 ? null : All.FirstOrDefault(s => s.No == no);

    /// <summary>
    /// `FindByNumber` searches this list linearly, so an entry's position here does not decide its
    /// number or its lookup. `IndicatorLibrary` opens a pack only for entries whose `PackResource`
    /// is non-empty, so entries built from inline `Templates` add nothing to the indicator library.
    /// </summary>
    public static IReadOnlyList<BuiltInSystem> All { get; } =
    [
        new()
        {
            // Template-based entries set `IntervalMinutes`, `MinConfidence` and `RiskProfile`
            // directly, and `WriteTemplates` turns their `Templates` into files. `PromptKeywords`
            // and `PreferRisk` drive `FindPromptSetAsync`. Example for this entry: a library item
            // whose text contains both 稳健 and 趋势 and whose `RiskProfile` is "conservative" scores
            // 3 + 3 + 2 = 8.
            Id = "beginner", Category = "beginner", Holding = "波段", Frequency = "少", Level = "入门",
            Name = "新手稳健", ForWho = "第一次用, 不知道选什么, 就点这个。",
            Timeframes = "H1,H4,D1", HowOften = "约每 15 分钟分析一次",
            Style = "少做单, 止损偏宽, 只跟大方向",
            TemplateDesc = "H1 = MA20/50 + RSI14 (找入场)\nH4 = MA20/50/100 (看结构)\nD1 = MA50/200 (定大方向)",
            Recommended = true,
            IntervalMinutes = 15, MinConfidence = 70, RiskProfile = "RISK_CONSERVATIVE",
            Templates =
            [
                new TemplateSpec { Timeframe = "H1", Name = "AI_稳健_H1入场", Ma = [new MaSpec { Period = 20 }, new MaSpec { Period = 50 }], Rsi = new RsiSpec { Period = 14 } },
                new TemplateSpec { Timeframe = "H4", Name = "AI_稳健_H4结构", Ma = [new MaSpec { Period = 20 }, new MaSpec { Period = 50 }, new MaSpec { Period = 100, Width = 2 }] },
                new TemplateSpec { Timeframe = "D1", Name = "AI_稳健_D1趋势", Ma = [new MaSpec { Period = 50 }, new MaSpec { Period = 200, Width = 2 }] },
            ],
            PromptKeywords = ["稳健", "保守", "趋势", "均衡"], PreferRisk = "conservative",
        },
        new()
        {
            Id = "intraday", Category = "intraday", Holding = "日内", Frequency = "多", Level = "入门",
            Name = "日内短线", ForWho = "白天盯盘, 当天进出, 不想隔夜。",
            Timeframes = "M5,M15,H1", HowOften = "约每 5 分钟分析一次",
            Style = "出手稍勤, 止损偏紧",
            TemplateDesc = "M5 = EMA9/21 + RSI9 + 随机指标 (找信号)\nM15 = EMA21/55 + RSI14 (看结构)\nH1 = EMA55/200 (定方向)",
            IntervalMinutes = 5, MinConfidence = 60, RiskProfile = "RISK_BALANCED",
            Templates =
            [
                new TemplateSpec { Timeframe = "M5", Name = "AI_短线_M5信号", Ma = [new MaSpec { Period = 9, Method = "ema" }, new MaSpec { Period = 21, Method = "ema" }], Rsi = new RsiSpec { Period = 9 }, Stochastic = new StochSpec { K = 8, D = 3, Slowing = 3 } },
                new TemplateSpec { Timeframe = "M15", Name = "AI_短线_M15结构", Ma = [new MaSpec { Period = 21, Method = "ema" }, new MaSpec { Period = 55, Method = "ema" }], Rsi = new RsiSpec { Period = 14 } },
                new TemplateSpec { Timeframe = "H1", Name = "AI_短线_H1趋势", Ma = [new MaSpec { Period = 55, Method = "ema" }, new MaSpec { Period = 200, Method = "ema", Width = 2 }] },
            ],
            PromptKeywords = ["短线", "日内", "超短"], PreferRisk = "balanced",
        },
        new()
        {
            Id = "trend", Category = "trend", Holding = "波段", Frequency = "中", Level = "入门",
            Name = "趋势波段", ForWho = "只做顺势单, 宁可错过不追反弹。",
            Timeframes = "M15,H1,H4,D1", HowOften = "约每 10 分钟分析一次",
            Style = "顺大势, 逆小势不做",
            TemplateDesc = "M15 = MA10/30 + RSI14 (找入场)\nH1 = MA30/100 + RSI14 (看结构)\nH4 = MA30/100 (中期趋势)\nD1 = MA100/200 (定大势)",
            IntervalMinutes = 10, MinConfidence = 65, RiskProfile = "RISK_BALANCED",
            Templates =
            [
                new TemplateSpec { Timeframe = "M15", Name = "AI_波段_M15入场", Ma = [new MaSpec { Period = 10 }, new MaSpec { Period = 30 }], Rsi = new RsiSpec { Period = 14 } },
                new TemplateSpec { Timeframe = "H1", Name = "AI_波段_H1结构", Ma = [new MaSpec { Period = 30 }, new MaSpec { Period = 100 }], Rsi = new RsiSpec { Period = 14 } },
                new TemplateSpec { Timeframe = "H4", Name = "AI_波段_H4趋势", Ma = [new MaSpec { Period = 30 }, new MaSpec { Period = 100, Width = 2 }] },
                new TemplateSpec { Timeframe = "D1", Name = "AI_波段_D1大势", Ma = [new MaSpec { Period = 100 }, new MaSpec { Period = 200, Width = 2 }] },
            ],
            PromptKeywords = ["趋势", "顺势", "波段"], PreferRisk = "balanced",
        },
        new()
        {
            Id = "range", Category = "range", Holding = "日内", Frequency = "中", Level = "入门",
            Name = "震荡波段", ForWho = "行情上蹿下跳、没有单边时用。",
            Timeframes = "M15,H1", HowOften = "约每 8 分钟分析一次",
            Style = "高抛低吸, 不追突破",
            TemplateDesc = "M15 = 布林带(20,2) + RSI14 + 随机指标 (找入场)\nH1 = 布林带(20,2) + RSI14 (看区间边界)",
            IntervalMinutes = 8, MinConfidence = 65, RiskProfile = "RISK_BALANCED",
            Templates =
            [
                new TemplateSpec { Timeframe = "M15", Name = "AI_震荡_M15入场", Bollinger = new BollSpec { Period = 20, Deviation = 2 }, Rsi = new RsiSpec { Period = 14 }, Stochastic = new StochSpec { K = 8, D = 3, Slowing = 3 } },
                new TemplateSpec { Timeframe = "H1", Name = "AI_震荡_H1区间", Bollinger = new BollSpec { Period = 20, Deviation = 2 }, Rsi = new RsiSpec { Period = 14 } },
            ],
            PromptKeywords = ["震荡", "区间", "箱体"], PreferRisk = "balanced",
        },
        new()
        {
            Id = "swing", Category = "trend", Holding = "长线", Frequency = "少", Level = "入门",
            Name = "长线持仓", ForWho = "不想盯盘, 一单拿几天到几周。",
            Timeframes = "H4,D1,W1", HowOften = "约每 30 分钟分析一次",
            Style = "极少出手, 止损最宽",
            TemplateDesc = "H4 = MA50/100 + RSI14 (找入场)\nD1 = MA50/200 + RSI14 (看趋势)\nW1 = MA20/50 (定大势)",
            IntervalMinutes = 30, MinConfidence = 75, RiskProfile = "RISK_CONSERVATIVE",
            Templates =
            [
                new TemplateSpec { Timeframe = "H4", Name = "AI_长线_H4入场", Ma = [new MaSpec { Period = 50 }, new MaSpec { Period = 100 }], Rsi = new RsiSpec { Period = 14 } },
                new TemplateSpec { Timeframe = "D1", Name = "AI_长线_D1趋势", Ma = [new MaSpec { Period = 50 }, new MaSpec { Period = 200, Width = 2 }], Rsi = new RsiSpec { Period = 14 } },
                new TemplateSpec { Timeframe = "W1", Name = "AI_长线_W1大势", Ma = [new MaSpec { Period = 20 }, new MaSpec { Period = 50, Width = 2 }] },
            ],
            PromptKeywords = ["长线", "持仓", "中长"], PreferRisk = "conservative",
        },

        // ----------------------------------------------------------------------
        // 下面这批不带模板, 由随程序发布的策略包 (PackResource) 装配。
        // ----------------------------------------------------------------------
        new()
        {
            Id = "ai_vision_intraday", Category = "intraday", Holding = "日内", Frequency = "中", Level = "进阶",
            Name = "AI视觉增强·日内",
            ForWho = "想让 AI 看图更准: 关键位、结构、失效位都标好价格, AI 直接引用, 不用自己估。",
            Timeframes = "M5,M15,H1,H4", HowOften = "沿用你现在的分析节奏",
            Style = "顺大周期结构, 回踩关键位入场, 止损放失效位外",
            TemplateDesc = "M5 = EMA20/50 + RSI14 + 视觉标注 (找入场)\nM15 = EMA20/50 + 视觉标注 (看结构)\nH1/H4 = EMA50/200 + 视觉标注精简版 (定方向)",
            PackResource = "ai_vision_intraday",
            VipOnly = true, IsNew = true,
        },
        new()
        {
            Id = "ai_vision_swing", Category = "trend", Holding = "波段", Frequency = "少", Level = "进阶",
            Name = "AI视觉增强·波段",
            ForWho = "同上, 周期放大一级: 少做单, 拿得更久。",
            Timeframes = "M15,H1,H4,D1", HowOften = "沿用你现在的分析节奏",
            Style = "顺大周期结构, 回踩关键位入场, 止损放失效位外",
            TemplateDesc = "M15 = EMA20/50 + RSI14 + 视觉标注 (找入场)\nH1 = EMA20/50 + 视觉标注 (看结构)\nH4/D1 = EMA50/200 + 视觉标注精简版 (定方向)",
            PackResource = "ai_vision_swing",
            VipOnly = true, IsNew = true,
        },
        new()
        {
            Id = "sys_trend_pullback", Category = "trend", Holding = "波段", Frequency = "中", Level = "进阶",
            Name = "AI趋势回调·顺势",
            ForWho = "只做顺大周期的回调: H4 定方向, 价格回到支撑区 / EMA20 并出现拒绝才进场, 不追高不逆势。",
            Timeframes = "M15,H1,H4", HowOften = "M15 收盘分析, 可回踩挂单",
            Style = "顺势回调, 止损放结构失效位外, 分批落袋 + 追踪",
            TemplateDesc = "M15 = EMA20/50 + RSI + AI_Vision (找回调入场)\nH1 = EMA20/50 + AI_Vision (确认结构)\nH4 = EMA50/200 + AI_Vision (定方向)",
            PackResource = "sys_trend_pullback",
            VipOnly = true, IsNew = true,
        },
        new()
        {
            Id = "sys_session_breakout", Category = "intraday", Holding = "日内", Frequency = "中", Level = "进阶",
            Name = "AI开盘突破·伦敦顺势",
            ForWho = "只做伦敦开盘后亚盘区间的突破, 而且只做和 H1 大方向一致的那一边: 收盘突破当下或第一次回踩进场, 止损亚盘中线, 混合离场。开盘区间突破和纽约时段突破在近半年机械测试为负, C3.94 起已去掉。",
            Timeframes = "M5,M15,H1", HowOften = "M5 收盘分析, 北京时间 15:00-18:00 开仓",
            Style = "伦敦亚盘突破 + 顺大方向, 混合离场",
            TemplateDesc = "M5 = EMA20 + AI_Session + AI_Vision 精简 (突破触发)\nM15 = EMA20/50 + AI_Session + AI_Vision (亚盘区间与时段)\nH1 = EMA50/200 + AI_Vision (定方向)",
            PackResource = "sys_session_breakout",
            VipOnly = true, IsNew = true,
        },
        new()
        {
            Id = "sys_liquidity_sweep", Category = "reversal", Holding = "日内", Frequency = "中", Level = "高阶",
            Name = "AI扫单反转·流动性",
            ForWho = "专做「扫完止损再反转」: 前日高低、等高等低被刺破后收回, 结构反转确认就反向进场, 目标对面的流动性。",
            Timeframes = "M5,M15,H1", HowOften = "M5 收盘分析",
            Style = "扫单 + CHoCH 确认才进, 止损放扫单极值外, 固定止盈",
            TemplateDesc = "M5 = EMA20 + RSI + AI_Liquidity + AI_Vision (扫单与反转)\nM15 = EMA20/50 + AI_Liquidity + AI_Vision (流动性级别)\nH1 = EMA50/200 + AI_Vision (大背景)",
            PackResource = "sys_liquidity_sweep",
            VipOnly = true, IsNew = true,
        },
        new()
        {
            Id = "sys_smc_ob", Category = "reversal", Holding = "波段", Frequency = "少", Level = "高阶",
            Name = "AI订单块回踩·SMC",
            ForWho = "聪明钱结构: 顺结构方向, 多单只在折价区回踩看涨订单块 / 缺口, 空单只在溢价区回踩看跌订单块。",
            Timeframes = "M15,H1,H4", HowOften = "M15 收盘分析, 区块边缘挂单",
            Style = "订单块 / 缺口挂单, 止损放区块外, 分批落袋 + 追踪",
            TemplateDesc = "M15 = EMA20/50 + AI_SMC + AI_Vision (入场)\nH1 = EMA50 + AI_SMC + AI_Vision (订单块与溢价折价)\nH4 = EMA50/200 + AI_SMC + AI_Vision (定方向)",
            PackResource = "sys_smc_ob",
            VipOnly = true, IsNew = true,
        },
        new()
        {
            Id = "sys_breakout_retest", Category = "trend", Holding = "波段", Frequency = "中", Level = "进阶",
            Name = "AI突破回踩·关键位",
            ForWho = "关键位 (支撑阻力区块、前日 / 前周高低、整数关口) 被收盘突破后不追, 回踩守住再顺势进场。",
            Timeframes = "M15,H1,H4", HowOften = "M15 收盘分析, 回踩位挂单",
            Style = "突破后等回踩, 假突破不做, 分批落袋 + 追踪",
            TemplateDesc = "M15 = EMA20/50 + AI_Liquidity + AI_Vision (回踩触发)\nH1 = EMA20/50 + AI_Liquidity + AI_Vision (关键位)\nH4 = EMA50/200 + AI_Vision (定方向)",
            PackResource = "sys_breakout_retest",
            VipOnly = true, IsNew = true,
        },
        new()
        {
            Id = "sys_range_revert", Category = "range", Holding = "日内", Frequency = "中", Level = "进阶",
            Name = "AI震荡高抛低吸·区间",
            ForWho = "只在横盘时做: 区间上沿附近做空、下沿附近做多, 目标中线或对侧; 区间一破立刻停手。",
            Timeframes = "M15,H1", HowOften = "M15 收盘分析, 区间边缘挂单",
            Style = "区间边缘反向, 固定止盈, 不做突破",
            TemplateDesc = "M15 = 布林带 + RSI + AI_Range + AI_Vision 精简 (边缘与触发)\nH1 = 布林带 + AI_Range + AI_Vision 精简 (区间是否成立)",
            PackResource = "sys_range_revert",
            VipOnly = true, IsNew = true,
        },
        new()
        {
            Id = "sys_beginner_gold_long", Category = "beginner", Holding = "波段", Frequency = "少", Level = "入门",
            Name = "AI新手·只做多黄金",
            ForWho = "黄金长期偏多, 只做多不做空: 日线趋势向上时等回调到支撑区 / 均线止跌再买, 日线转弱就整段休息。规则少, 刚开始用的人最好上手。",
            Timeframes = "H1,H4,D1", HowOften = "H1 收盘分析, 回调位挂单",
            Style = "只做多, 回调买入, 分批落袋 + 追踪",
            TemplateDesc = "H1 = EMA20/50 + RSI + AI_Vision (找回调买点)\nH4 = EMA20/50 + AI_Vision (中期结构)\nD1 = EMA50/200 + AI_Vision 精简 (大趋势)",
            PackResource = "sys_beginner_gold_long",
            VipOnly = true, IsNew = true,
        },
        new()
        {
            Id = "sys_beginner_ema_cross", Category = "beginner", Holding = "波段", Frequency = "中", Level = "入门",
            Name = "AI新手·均线金叉顺势",
            ForWho = "最容易看懂的经典规则: H1 的 EMA20 上穿 EMA50 (金叉) 做多、下穿 (死叉) 做空, 只做和 H4 大趋势同方向的交叉。",
            Timeframes = "H1,H4", HowOften = "H1 收盘分析, 回踩 EMA20 挂单",
            Style = "金叉 / 死叉 + 回踩进场, 均线缠绕不做",
            TemplateDesc = "H1 = EMA20/50 + RSI + AI_Vision (交叉与入场)\nH4 = EMA50/200 + AI_Vision 精简 (定方向)",
            PackResource = "sys_beginner_ema_cross",
            VipOnly = true, IsNew = true,
        },
        new()
        {
            Id = "sys_beginner_evening", Category = "beginner", Holding = "日内", Frequency = "少", Level = "入门",
            Name = "AI新手·上班族晚盘",
            ForWho = "白天上班、晚上才有空的人用: 只在北京时间 20:00-24:00 (纽约开盘前后, 黄金波动最大的时段) 开仓, 顺大方向做, 当晚了结不过夜。",
            Timeframes = "M15,H1,H4", HowOften = "M15 收盘分析, 北京时间 20:00-24:00 开仓",
            Style = "晚盘顺势回调或开盘突破, 不过夜",
            TemplateDesc = "M15 = EMA20/50 + RSI + AI_Vision + AI_Session (入场与时段)\nH1 = EMA20/50 + AI_Vision (结构)\nH4 = EMA50/200 + AI_Vision 精简 (定方向)",
            PackResource = "sys_beginner_evening",
            VipOnly = true, IsNew = true,
        },
        new()
        {
            Id = "sys_trend_confluence", Category = "trend", Holding = "波段", Frequency = "少", Level = "进阶",
            Name = "AI四周期共振·顺势",
            ForWho = "M15 / H1 / H4 / D1 四个周期方向全部一致才出手, 一周可能只有一两单, 但只做胜算最大的顺势单, 用追踪止损让利润奔跑。",
            Timeframes = "M15,H1,H4,D1", HowOften = "M15 收盘分析",
            Style = "四周期同向 + 回调后 BOS 进场, 纯追踪离场",
            TemplateDesc = "M15 = EMA20/50 + RSI + AI_Vision (入场)\nH1 = EMA20/50 + AI_Vision (确认)\nH4 / D1 = EMA50/200 + AI_Vision 精简 (大势)",
            PackResource = "sys_trend_confluence",
            VipOnly = true, IsNew = true,
        },
        new()
        {
            Id = "sys_weekly_breakout", Category = "trend", Holding = "长线", Frequency = "少", Level = "进阶",
            Name = "AI前周高低突破·波段",
            ForWho = "前一周的最高点 / 最低点是全市场都在看的位置: H4 收盘突破并站稳后, 顺日线方向在回踩处进场, 一单拿几天; 假突破不做。",
            Timeframes = "H1,H4,D1", HowOften = "H1 收盘分析, 回踩位挂单",
            Style = "周线级突破回踩, 分批落袋 + 追踪",
            TemplateDesc = "H1 = EMA20/50 + AI_Vision + AI_Liquidity (回踩入场)\nH4 = EMA20/50 + AI_Vision + AI_Liquidity (PWH / PWL 突破)\nD1 = EMA50/200 + AI_Vision 精简 (定方向)",
            PackResource = "sys_weekly_breakout",
            VipOnly = true, IsNew = true,
        },
        new()
        {
            Id = "sys_pdh_breakout", Category = "intraday", Holding = "日内", Frequency = "中", Level = "进阶",
            Name = "AI前日高低突破·日内",
            ForWho = "昨天的最高点 / 最低点是日内最重要的两条线: M15 收盘突破并站稳后顺 H1 方向在回踩处进场, 目标下一个流动性位置, 当天了结。",
            Timeframes = "M5,M15,H1", HowOften = "M5 收盘分析, 北京时间 14:00-01:00 开仓",
            Style = "PDH / PDL 突破回踩, 假突破不做",
            TestNote = "核心规则 (M15 收盘越过前日高低、顺 H1、回踩进场、1.5 倍止盈) 在 2026-04 ~ 10 的 M5 K 线上机械测试: " +
                       "黄金 121 笔平均 -0.06R, 欧美 178 笔 -0.09R (已扣点差, 不含 AI 过滤)。仅供研究, 不建议直接实盘。",
            TemplateDesc = "M5 = EMA20 + AI_Vision 精简 + AI_Liquidity (入场)\nM15 = EMA20/50 + AI_Vision + AI_Liquidity (突破确认)\nH1 = EMA50/200 + AI_Vision (定方向)",
            PackResource = "sys_pdh_breakout",
            VipOnly = true, IsNew = true,
        },
        new()
        {
            Id = "sys_intraday_ema", Category = "intraday", Holding = "日内", Frequency = "多", Level = "进阶",
            Name = "AI日内回调·EMA20",
            ForWho = "日内趋势明确时, 等 M5 回调到 EMA20 / EMA50 之间、RSI 回到中间, 再出现顺势 K 线就进场; 欧美盘交易, 当天进当天出。",
            Timeframes = "M5,M15,H1", HowOften = "M5 收盘分析, 北京时间 15:00-01:00 开仓",
            Style = "日内顺势回调, 分批落袋 + 追踪",
            TestNote = "核心规则 (H1 与 M15 同向、M5 回踩 EMA20 后顺势收回、RSI(14) 回到中间、止损近 6 根极值外、1.5 倍止盈、欧美盘) 在 2026-04 ~ 10 的 M5 K 线上机械测试: " +
                       "黄金 276 笔平均 -0.07R, 欧美 288 笔 -0.19R (已扣点差和手续费, 不含 AI 过滤)。仅供研究, 不建议直接实盘。",
            TemplateDesc = "M5 = EMA20/50 + RSI + AI_Vision (回调入场)\nM15 = EMA20/50 + AI_Vision (日内趋势)\nH1 = EMA50/200 + AI_Vision 精简 (方向)",
            PackResource = "sys_intraday_ema",
            VipOnly = true, IsNew = true,
        },
        new()
        {
            Id = "sys_divergence", Category = "reversal", Holding = "波段", Frequency = "少", Level = "高阶",
            Name = "AI背离反转·关键位",
            ForWho = "价格在关键阻力区创新高、RSI 却没创新高 (顶背离), 或在支撑区创新低、RSI 没创新低 (底背离), 等结构反转确认后反向进场; 强趋势里不逆势。",
            Timeframes = "M15,H1,H4", HowOften = "M15 收盘分析",
            Style = "关键位背离 + CHoCH 确认, 固定止盈",
            TemplateDesc = "M15 = EMA20/50 + RSI + AI_Vision (反转确认)\nH1 = EMA20/50 + RSI + AI_Vision (关键位背离)\nH4 = EMA50/200 + AI_Vision 精简 (大背景)",
            PackResource = "sys_divergence",
            VipOnly = true, IsNew = true,
        },
        new()
        {
            Id = "sys_double_top", Category = "reversal", Holding = "波段", Frequency = "少", Level = "进阶",
            Name = "AI双顶双底·等高等低",
            ForWho = "价格两次冲到同一个高点都上不去 (双顶), 或两次跌到同一个低点都跌不破 (双底), 等跌破 / 突破颈线确认后反向进场, 目标一个形态高度。",
            Timeframes = "M15,H1,H4", HowOften = "M15 收盘分析, 颈线回抽位挂单",
            Style = "等高等低 + 颈线确认, 分批落袋 + 追踪",
            TemplateDesc = "M15 = EMA20 + RSI + AI_Vision + AI_Liquidity (颈线与入场)\nH1 = EMA20/50 + AI_Vision + AI_Liquidity (双顶双底)\nH4 = EMA50/200 + AI_Vision 精简 (大背景)",
            PackResource = "sys_double_top",
            VipOnly = true, IsNew = true,
        },
        new()
        {
            Id = "sys_boll_revert", Category = "range", Holding = "日内", Frequency = "中", Level = "入门",
            Name = "AI布林回归·均值",
            ForWho = "没有趋势时, 价格冲出布林带外轨常被拉回中轨: M15 冲出外轨又收回、RSI 到极端就反向进场, 目标中轨; H1 有趋势就不做。",
            Timeframes = "M15,H1", HowOften = "M15 收盘分析",
            Style = "外轨回归中轨, 固定止盈, 保守档",
            TemplateDesc = "M15 = 布林带 + RSI + AI_Vision 精简 + AI_Range (信号)\nH1 = 布林带 + AI_Vision 精简 (确认没有趋势)",
            PackResource = "sys_boll_revert",
            VipOnly = true, IsNew = true,
        },
        new()
        {
            Id = "sys_asia_range", Category = "range", Holding = "日内", Frequency = "中", Level = "进阶",
            Name = "AI亚盘区间·高抛低吸",
            ForWho = "北京时间上午到下午黄金通常来回震荡: 在亚盘区间上沿附近做空、下沿附近做多, 目标中线, 伦敦开盘前全部了结; 亚盘走单边就不做。",
            Timeframes = "M5,M15,H1", HowOften = "M5 收盘分析, 北京时间 08:00-14:30 开仓",
            Style = "亚盘区间边缘反向, 固定止盈, 伦敦开盘前离场",
            TemplateDesc = "M5 = 布林带 + RSI + AI_Vision 精简 + AI_Range (边缘与触发)\nM15 = 布林带 + AI_Vision 精简 + AI_Session (亚盘区间)\nH1 = EMA50/200 + AI_Vision 精简 (确认没有强趋势)",
            PackResource = "sys_asia_range",
            VipOnly = true, IsNew = true,
        },
        new()
        {
            Id = "sys_fibo_pullback", Category = "trend", Holding = "波段", Frequency = "中", Level = "进阶",
            Name = "AI斐波回撤·黄金分割",
            ForWho = "趋势里最经典的进场点: 等价格回撤到上一段推动浪的 50%-61.8% 黄金区, M15 出现反转 K 线形态再顺势进场; 回撤太浅不追, 超过 78.6% 不接。",
            Timeframes = "M15,H1,H4", HowOften = "M15 收盘分析",
            Style = "回撤到黄金区 + K 线形态触发, 混合离场",
            TemplateDesc = "M15 = EMA20/50 + RSI + AI_Vision 精简 + AI_Candle (形态触发)\nH1 = EMA20/50 + AI_Vision 精简 + AI_Fibo (推动浪与回撤位)\nH4 = EMA50/200 + AI_Vision 精简 (定方向)",
            PackResource = "sys_fibo_pullback",
            VipOnly = true, IsNew = true,
        },
        new()
        {
            Id = "sys_inside_bar", Category = "trend", Holding = "波段", Frequency = "少", Level = "进阶",
            Name = "AI内包线突破·顺势",
            ForWho = "价格停下来蓄力时最容易看出方向: H4 出现内包线, 收盘突破母线顺大方向的那一侧才进场, 逆势突破不做, 一周几单。",
            Timeframes = "H1,H4,D1", HowOften = "H1 收盘分析",
            Style = "内包线收盘突破顺势进场, 混合离场",
            TemplateDesc = "H1 = EMA20/50 + AI_Vision (进场位置与目标)\nH4 = EMA20/50 + AI_Vision 精简 + AI_Candle (内包线与突破)\nD1 = EMA50/200 + AI_Vision 精简 (定方向)",
            PackResource = "sys_inside_bar",
            VipOnly = true, IsNew = true,
        },
        new()
        {
            Id = "sys_vwap_week", Category = "trend", Holding = "波段", Frequency = "中", Level = "进阶",
            Name = "AI周VWAP·波段顺势",
            ForWho = "机构常用的成本线: 价格站在本周 VWAP 上方且 VWAP 向上时只做多, 回踩 VWAP 不破再买, 反之做空; 价格在 VWAP 上下来回就休息。",
            Timeframes = "H1,H4,D1", HowOften = "H1 收盘分析",
            Style = "周 VWAP 回踩顺势, 混合离场",
            TemplateDesc = "H1 = EMA20 + AI_Vision 精简 + AI_VWAP 周 (回踩进场)\nH4 = EMA20/50 + AI_Vision 精简 + AI_VWAP 周 (斜率与上周价值区)\nD1 = EMA50/200 + AI_Vision 精简 (定方向)",
            PackResource = "sys_vwap_week",
            VipOnly = true, IsNew = true,
        },
        new()
        {
            Id = "sys_vwap_pullback", Category = "intraday", Holding = "日内", Frequency = "中", Level = "进阶",
            Name = "AI日内VWAP·回踩顺势",
            ForWho = "日内只顺着 VWAP 做: 价格在当日 VWAP 上方且 VWAP 向上时回踩做多, 下方且向下时反弹做空; VWAP 走平、来回穿越的震荡日不做。",
            Timeframes = "M5,M15,H1", HowOften = "M5 收盘分析, 北京时间 10:00-00:30 开仓",
            Style = "当日 VWAP 回踩顺势, 混合离场",
            TemplateDesc = "M5 = EMA20 + AI_Vision 精简 + AI_VWAP (回踩触发)\nM15 = EMA20/50 + AI_Vision 精简 + AI_VWAP (斜率、偏离与昨天价值区)\nH1 = EMA50/200 + AI_Vision (定方向)",
            PackResource = "sys_vwap_pullback",
            VipOnly = true, IsNew = true,
            TestNote = "核心规则 (同侧 ≥ 6 根、斜率同向时回踩 VWAP 进场、1.5 倍止盈) 在 2026-04 ~ 10 的 M5 K 线上机械测试: " +
                       "黄金 17 笔平均 -0.40R, 欧美 18 笔 +0.07R (已扣点差, 不含 AI 过滤, 样本偏少)。仅供研究, 不建议直接实盘。",
        },
        new()
        {
            Id = "sys_pivot_breakout", Category = "intraday", Holding = "日内", Frequency = "中", Level = "进阶",
            Name = "AI枢轴突破·日内",
            ForWho = "全球交易员都在看的当日枢轴点: M15 收盘突破 R1 (做多) / S1 (做空) 且方向和 H1 一致, 回踩守住再进场, 目标 R2 / S2, 当天了结。",
            Timeframes = "M5,M15,H1", HowOften = "M5 收盘分析, 北京时间 15:00-01:00 开仓",
            Style = "R1 / S1 突破回踩, 目标 R2 / S2, 混合离场",
            TemplateDesc = "M5 = EMA20 + AI_Vision 精简 + AI_Pivot (回踩进场)\nM15 = EMA20/50 + AI_Vision 精简 + AI_Pivot (突破确认)\nH1 = EMA50/200 + AI_Vision (定方向)",
            PackResource = "sys_pivot_breakout",
            VipOnly = true, IsNew = true,
        },
        new()
        {
            Id = "sys_value_area", Category = "intraday", Holding = "日内", Frequency = "少", Level = "高阶",
            Name = "AI价值区·80%法则",
            ForWho = "成交量分析的经典形态: 今天开在昨天价值区外, 价格又回到价值区里并站稳, 就顺势做到价值区另一侧; 一天最多一两次机会。",
            Timeframes = "M5,M15,H1", HowOften = "M5 收盘分析, 北京时间 09:00-01:00 开仓",
            Style = "开在价值区外又回到里面 → 做到另一侧, 固定止盈",
            TemplateDesc = "M5 = EMA20 + AI_Vision 精简 + AI_VWAP (进场)\nM15 = EMA20/50 + AI_Vision 精简 + AI_VWAP (昨天价值区与今天位置)\nH1 = EMA50/200 + AI_Vision (大环境)",
            PackResource = "sys_value_area",
            VipOnly = true, IsNew = true,
        },
        new()
        {
            Id = "sys_candle_reversal", Category = "reversal", Holding = "波段", Frequency = "中", Level = "进阶",
            Name = "AI K线反转·关键位",
            ForWho = "价格行为交易的核心: 只在支撑阻力区块、前高前低、EMA50 这些关键位上, 出现高质量的长影线 / 吞没 / 星线才反向进场, 半空中的形态一律不做。",
            Timeframes = "M15,H1,H4", HowOften = "M15 收盘分析",
            Style = "关键位 + 高质量反转 K 线, 混合离场",
            TemplateDesc = "M15 = EMA20/50 + RSI + AI_Vision 精简 + AI_Candle (入场)\nH1 = EMA20/50 + AI_Vision (支撑阻力区块) + AI_Candle (主信号)\nH4 = EMA50/200 + AI_Vision 精简 (大方向)",
            PackResource = "sys_candle_reversal",
            VipOnly = true, IsNew = true,
        },
        new()
        {
            Id = "sys_vwap_extreme", Category = "reversal", Holding = "日内", Frequency = "中", Level = "高阶",
            Name = "AI VWAP偏离·极端回归",
            ForWho = "价格一口气冲出当日 VWAP 的 ±2σ 后常被拉回: 等偏离到极端、M5 出现反转 K 线再反向做回 VWAP; 单边趋势日不做。",
            Timeframes = "M5,M15,H1", HowOften = "M5 收盘分析, 北京时间 10:00-00:30 开仓",
            Style = "偏离 ±2σ + 反转 K 线, 回到 VWAP 方向, 固定止盈, 保守档",
            TemplateDesc = "M5 = EMA20 + RSI + AI_Vision 精简 + AI_Candle (反转触发)\nM15 = EMA20/50 + AI_Vision 精简 + AI_VWAP (偏离与斜率)\nH1 = EMA50/200 + AI_Vision (大环境)",
            PackResource = "sys_vwap_extreme",
            VipOnly = true, IsNew = true,
        },
        new()
        {
            Id = "sys_pivot_bounce", Category = "range", Holding = "日内", Frequency = "中", Level = "进阶",
            Name = "AI枢轴反弹·高抛低吸",
            ForWho = "没有趋势的日子价格常在 S1 和 R1 之间来回: 第一次碰到 R1 出现看跌 K 线做空、碰到 S1 出现看涨 K 线做多, 目标回到枢轴 P; 有趋势就不做。",
            Timeframes = "M15,H1", HowOften = "M15 收盘分析, 北京时间 09:00-23:30 开仓",
            Style = "R1 / S1 第一次触碰 + 反转 K 线, 目标 P, 固定止盈, 保守档",
            TemplateDesc = "M15 = EMA20 + RSI + AI_Vision 精简 + AI_Pivot + AI_Candle (枢轴与触发)\nH1 = EMA50/200 + AI_Vision (确认没有强趋势)",
            PackResource = "sys_pivot_bounce",
            VipOnly = true, IsNew = true,
        },
        new()
        {
            Id = "sys_va_fade", Category = "range", Holding = "日内", Frequency = "中", Level = "进阶",
            Name = "AI价值区·高抛低吸",
            ForWho = "今天开在昨天价值区里、VWAP 走平的震荡日: 到价值区上沿 VAH 出现看跌 K 线做空、到下沿 VAL 出现看涨 K 线做多, 目标成交最密集的 POC。",
            Timeframes = "M15,H1", HowOften = "M15 收盘分析, 北京时间 09:00-23:30 开仓",
            Style = "价值区边缘 + 反转 K 线, 目标 POC, 固定止盈, 保守档",
            TemplateDesc = "M15 = EMA20 + RSI + AI_Vision 精简 + AI_VWAP + AI_Candle (价值区与触发)\nH1 = EMA50/200 + AI_Vision (确认没有强趋势)",
            PackResource = "sys_va_fade",
            VipOnly = true, IsNew = true,
        },
        new()
        {
            Id = "sys_beginner_sr_bounce", Category = "beginner", Holding = "波段", Frequency = "少", Level = "入门",
            Name = "AI新手·支撑阻力反弹",
            ForWho = "最直观的做法: 顺 H4 大方向, 价格回到支撑区出现看涨 K 线就买、回到阻力区出现看跌 K 线就卖, 止损放区块外; 图上箭头直接标出 K 线信号, 一周几单。",
            Timeframes = "H1,H4", HowOften = "H1 收盘分析",
            Style = "顺势 + 支撑阻力区 + 反转 K 线, 混合离场, 保守档",
            TemplateDesc = "H1 = EMA20/50 + RSI + AI_Vision (支撑阻力区块) + AI_Candle (K 线信号)\nH4 = EMA50/200 + AI_Vision 精简 (定方向)",
            PackResource = "sys_beginner_sr_bounce",
            VipOnly = true, IsNew = true,
        },
        new()
        {
            Id = "sys_beginner_weekly_pivot", Category = "beginner", Holding = "长线", Frequency = "少", Level = "入门",
            Name = "AI新手·周枢轴顺势",
            ForWho = "节奏最慢的一套: 价格在本周枢轴上方、日线大趋势向上就只做多, 回调到周枢轴附近止跌再买, 目标上方的周阻力; 一周最多一两单, 适合不想盯盘的人。",
            Timeframes = "H4,D1", HowOften = "H4 收盘分析",
            Style = "周枢轴回调顺势, 混合离场, 保守档",
            TemplateDesc = "H4 = EMA20/50 + RSI + AI_Vision + AI_Pivot 周枢轴 (回调买点)\nD1 = EMA50/200 + AI_Vision 精简 + AI_Pivot 周枢轴 (定方向)",
            PackResource = "sys_beginner_weekly_pivot",
            VipOnly = true, IsNew = true,
        },
        new()
        {
            Id = "sys_london_asia_break", Category = "intraday", Holding = "日内", Frequency = "少", Level = "入门",
            Name = "AI伦敦开盘·亚盘突破跟随",
            ForWho = "规则最简单的一套日内短线: 伦敦开盘 2 小时内, 价格第一次收盘突破亚盘区间就顺着方向进场, 止损放亚盘中线, 止盈 1.5 倍止损, 一天最多一单; 这条规则用近半年黄金和欧美的历史 K 线机械测试过 (不含 AI 过滤和滑点, 过去不代表未来)。",
            Timeframes = "M5,M15,H1", HowOften = "M5 收盘分析, 北京时间 15:00-18:00 开仓",
            Style = "亚盘区间突破跟随, 固定 1.5 倍止盈, 不移动止损",
            TemplateDesc = "M5 = EMA20 + AI_Vision 精简 + AI_Session (亚盘区间与突破 K 线)\nM15 = EMA20/50 + AI_Vision 精简 + AI_Session (区间宽度与时段)\nH1 = EMA50/200 + AI_Vision (大环境)",
            PackResource = "sys_london_asia_break",
            VipOnly = true, IsNew = true,
        },
        new()
        {
            Id = "sys_m5_london_both", Category = "intraday", Holding = "日内", Frequency = "中", Level = "入门",
            Name = "AI5分钟·伦敦双向突破",
            ForWho = "「伦敦亚盘突破」的双向版, 想多做几单选这套: 伦敦开盘 4 小时内, M5 收盘突破亚盘区间就顺着方向进场, 止损亚盘中线、止盈 1.5 倍止损, 向上向下各做一次, 一天最多两单。近半年 M5 机械测试: 黄金每笔 +0.38R, 欧美 +0.20R (扣点差手续费, 不含 AI 过滤, 过去不代表未来)。",
            Timeframes = "M5,M15,H1", HowOften = "M5 收盘分析, 北京时间 15:00-20:00 开仓",
            Style = "亚盘区间双向突破, 固定 1.5 倍止盈, 不移动止损",
            TemplateDesc = "M5 = EMA20 + AI_Vision + AI_Session (亚盘区间、突破 K 线、ATR)\nM15 = EMA20/50 + AI_Vision 精简 + AI_Session (区间宽度与时段)\nH1 = EMA50/200 + AI_Vision (大环境)",
            PackResource = "sys_m5_london_both",
            VipOnly = true, IsNew = true,
        },
        new()
        {
            Id = "sys_m5_boll_reversal", Category = "intraday", Holding = "日内", Frequency = "中", Level = "进阶",
            Name = "AI5分钟·布林反转",
            ForWho = "5 分钟图的布林带反转: H1 没有明确趋势时, M5 上一根收在布林带 (20, 2.5) 外轨外、这一根收回轨道内并且是实体够大的反向 K 线, 就反向进场, 目标中轨, 3 小时内了结。只建议用于黄金。",
            Timeframes = "M5,H1", HowOften = "M5 收盘分析, 北京时间 10:00-01:00 开仓",
            Style = "布林 2.5σ 外轨收回反转, 目标中轨, 固定止损止盈",
            TestNote = "核心规则 (H1 无趋势、M5 收出布林 2.5σ 外轨后反向实体收回、止损极值外、目标中轨) 在 2026-04 ~ 10 的 M5 K 线上机械测试: " +
                       "黄金 147 笔平均 +0.09R (前后两半段 +0.11 / +0.07), 略低于 +0.1R 的上架线; 欧美 132 笔 -0.36R (M5 上点差占止损比例太大)。" +
                       "已扣点差和手续费, 不含 AI 过滤。只建议用于黄金, 仅供研究, 先用模拟盘验证。",
            TemplateDesc = "M5 = 布林带 (20, 2.5) + AI_Vision (信号 K 线与 ATR)\nH1 = EMA20/50/200 + AI_Vision (确认没有趋势)",
            PackResource = "sys_m5_boll_reversal",
            VipOnly = true, IsNew = true,
        },
        new()
        {
            Id = "sys_m5_rsi_pullback", Category = "intraday", Holding = "日内", Frequency = "中", Level = "入门",
            Name = "AI5分钟·RSI顺势回调",
            ForWho = "顺着大趋势做 5 分钟的急跌 / 急涨回调: H1 和 M15 同向、M5 还在 EMA50 同一侧时, RSI(2) 跌到 10 以下做多 / 升到 90 以上做空, 止损 1.5 个 ATR、止盈 1.5 倍止损, 欧美盘交易, 4 小时内了结。",
            Timeframes = "M5,M15,H1", HowOften = "M5 收盘分析, 北京时间 15:00-24:00 开仓",
            Style = "RSI(2) 顺势回调, 固定止损止盈",
            TestNote = "核心规则 (H1 与 M15 同向、M5 仍在 EMA50 同侧、RSI(2) < 10 / > 90 顺势进场、止损 1.5 ATR、1.5 倍止盈、欧美盘) 在 2026-04 ~ 10 的 M5 K 线上机械测试: " +
                       "黄金 153 笔平均 -0.04R, 欧美 171 笔 -0.19R (已扣点差和手续费, 不含 AI 过滤)。接近持平偏负, 能不能赚取决于 AI 过滤掉多少坏信号; 仅供研究, 先用模拟盘验证。",
            TemplateDesc = "M5 = EMA50 + RSI(2) + AI_Vision (回调信号与 ATR)\nM15 = EMA20/50 + AI_Vision 精简 (中周期方向)\nH1 = EMA20/50/200 + AI_Vision (大趋势)",
            PackResource = "sys_m5_rsi_pullback",
            VipOnly = true, IsNew = true,
        },
    ];

    /// <summary>分类的显示标题。</summary>
    public static string CategoryTitle(string key) => key switch
    {
        "beginner" => "新手入门",
        "trend" => "顺势趋势",
        "intraday" => "日内短线",
        "reversal" => "反转 · 聪明钱",
        "range" => "震荡区间",
        _ => "",
    };

    /// <summary>策略包指标库: 显示名 -> 指标源码, 从所有内置策略包里收集, 第一次用到时建好。</summary>
    private static Dictionary<string, string>? _indicatorLibrary;
    /// <summary>
    /// Maps indicator display names to source. When two packs carry the same name, the pack that
    /// comes first in `All` wins, because entries are added with `TryAdd`.
    /// </summary>
    public static IReadOnlyDictionary<string, string> IndicatorLibrary
    {
        // The result is built on first read and then reused for the rest of the process. A pack
        // that failed to load stays missing until restart.
        get
        {
            // Any non-null map counts as built, including an empty one, so a failed first build is
            // not retried.
            if (_indicatorLibrary != null) return _indicatorLibrary;

            // Case-insensitive keys let names taken from template files, such as `ai_vision` and
            // `AI_Vision`, find the same source.
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // 从所有内置系统的策略包里收集指标源码
            foreach (var sys in All.Where(s => s.PackResource.Length > 0))
            {
                // `LoadPack` throws when a resource is missing, and the parser may throw on bad
                // content. Each pack is isolated so that one bad pack only drops its own
                // indicators.
                try
                {
                    // Every pack is fully parsed here just to collect indicators, so the first
                    // read of this property costs one parse per pack-based system.
                    var pack = LoadPack(sys);
                    // A pack without an indicator list is treated as having none.
                    foreach (var ind in pack.Indicators ?? [])
                    {
                        // Indicators shipped without source cannot be compiled locally, so they
                        // are left out. This makes `HasSource` the precondition for the `!` on
                        // `Source`.
                        if (ind.HasSource)
                            dict.TryAdd(ind.DisplayName, ind.Source!);
                    }
                }
                catch { /* 某个策略包读不出来不影响其它 */ }
            }
            // Stores and returns the map in one step; later reads return it at the early check
            // above.
            return _indicatorLibrary = dict;
        }
    }

    /// <summary>按模板里的 path= 扫描用到的自建指标, 只补齐指标库里有的这些 (输出是装了哪些)。</summary>
    public static List<(string Name, bool Ok, string Message)> HealTemplateIndicators(string dataDir, string customMap)
    {
        // The case-insensitive set removes duplicates when several templates use the same
        // indicator.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The template folder under the given terminal data directory; `BuildAiIndicatorSpec` uses
        // the same layout.
        var dir = Path.Combine(dataDir, "MQL5", "Profiles", "Templates");
        // `customMap` is a comma list of `timeframe=template` pairs, for example
        // "H1=AI_稳健_H1入场,M15=foo.tpl"; a null map is treated as empty and yields an empty result.
        foreach (var pair in (customMap ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            // Here a pair without '=' is still accepted and read whole as a template name, which
            // `BuildAiIndicatorSpec` does not allow.
            var eq = pair.IndexOf('=');
            // Examples: "H1=abc" gives "abc", "abc" gives "abc", and "H1= abc " gives "abc" after
            // the trim.
            var tplName = (eq < 0 ? pair : pair[(eq + 1)..]).Trim();
            // A pair like "H1=" leaves nothing to open and is skipped.
            if (tplName.Length == 0) continue;
            // Adds the `.tpl` extension unless it is already there in any letter case, so "x" and
            // "x.TPL" both resolve to a file in the template folder.
            var path = Path.Combine(dir, tplName.EndsWith(".tpl", StringComparison.OrdinalIgnoreCase) ? tplName : tplName + ".tpl");
            // A missing file, or any error while checking for it, skips only this pair.
            try { if (!File.Exists(path)) continue; }
            catch { continue; }
            string text;
            // An unreadable template is skipped instead of aborting the whole scan.
            try { text = File.ReadAllText(path); } catch { continue; }
            // Matches whole lines such as `path=Indicators\Foo.ex5`, with optional spaces or tabs
            // and an optional trailing CR, and captures `Foo`. A path into a subfolder of
            // Indicators does not match, because the capture cannot contain a backslash.
            foreach (Match m in Regex.Matches(text, @"(?m)^[ \t]*path[ \t]*=[ \t]*Indicators\\([^\\\r\n]+?)\.ex5[ \t]*\r?$"))
                used.Add(m.Groups[1].Value);
        }
        // Only names the library has source for are passed on; stock or third-party indicators
        // found in templates are dropped here and get no result line.
        return EnsureLibraryIndicators(dataDir, used.Where(IndicatorLibrary.ContainsKey));
    }

    /// <summary>把指定的自建指标编译进终端 (已编译好且源码一致就跳过)。</summary>
    public static List<(string Name, bool Ok, string Message)> EnsureLibraryIndicators(string dataDir, IEnumerable<string> names)
    {
        // Collects one entry for each name that was actually built or installed. Names that were
        // already up to date, or unknown, produce no entry, so an empty list can mean nothing
        // needed doing.
        var results = new List<(string, bool, string)>();
        // Names differing only in case are handled once.
        foreach (var name in names.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Guards callers that pass names not in the library; such names are ignored silently.
            if (!IndicatorLibrary.TryGetValue(name, out var src)) continue;

            // The source file lands in the terminal's Indicators folder as `<name>.mq5`, and the
            // compiled `.ex5` sits next to it.
            var mq5 = Path.Combine(dataDir, "MQL5", "Indicators", name + ".mq5");
            var ex5 = Path.ChangeExtension(mq5, ".ex5");
            // Defaults to "needs building", so any failure inside the check leads to a rebuild
            // rather than a skip.
            bool upToDate = false;
            // Up to date means four things hold: both files exist, the ex5 is not older than the
            // mq5, and the mq5 on disk equals the library source after CRLF is turned into LF. A
            // checkout that only differs in line endings therefore does not force a recompile.
            try
            {
                // 内容一致且 ex5 不旧才算数: 指标源码升级了必须重编,
                // 否则终端里还在跑旧的 ex5。
                upToDate =
                    File.Exists(ex5) && File.Exists(mq5) &&
                    File.GetLastWriteTimeUtc(ex5) >= File.GetLastWriteTimeUtc(mq5) &&
                    File.ReadAllText(mq5).Replace("\r\n", "\n") == src.Replace("\r\n", "\n");
            }
            catch { upToDate = false; }
            // Skipping here also means no result entry is added for this name.
            if (upToDate) continue;   // 本机已有可用版本, 不覆盖

            // Writes the source and compiles it under `Indicators\<name>`; the returned message is
            // what gets reported back if nothing else replaces it.
            var (ok, msg) = IndicatorBuilderService.WriteAndCompileAt(dataDir, "Indicators\\" + name, src);
            // Falls back only when local compilation fails.
            if (!ok)
            {
                // 本机编译不出来就用随程序发布的预编译版补上。
                try
                {
                    // Marks success only if a bundled ex5 resource exists and is written. The
                    // compiler message is kept inside the new text; when no resource exists, `ok`
                    // stays false and the compiler message is reported unchanged.
                    if (InstallBundledEx5(dataDir, name)) { ok = true; msg = $"本机编译没成功 ({msg}), 已装上程序自带的编译版本"; }
                }
                catch (Exception ex) { msg = $"{msg}; 程序自带的编译版本也没写进去: {ex.Message}"; }
            }
            // The tuple records whether this name ended up usable, with a message that tells
            // whether the build came from the local compiler or from the bundled binary.
            results.Add((name, ok, msg));
        }
        // The caller receives results in the order the distinct names were first seen.
        return results;
    }

    /// <summary>程序自带的预编译指标 (资源: BuiltInIndicators/&lt;名字&gt;.ex5)。
    /// 没有这份资源就返回 null。</summary>
    public static byte[]? BundledEx5(string name)
    {
        // The resource name is `BuiltInIndicators.<name>.ex5`, so `name` must match the embedded
        // file name exactly for the lookup to succeed.
        using var s = typeof(BuiltInSystemService).Assembly.GetManifestResourceStream("BuiltInIndicators." + name + ".ex5");
        // A missing resource is the normal "no bundled build" case and is not treated as an error.
        if (s == null) return null;
        // The stream is copied into memory so callers get a plain byte array after both streams
        // are disposed.
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>把 <see cref="BundledEx5"/> 里的预编译版补到终端的 MQL5\Indicators 里。有这份资源才返回 true。</summary>
    public static bool InstallBundledEx5(string dataDir, string name)
    {
        // Without a bundled binary nothing is written, and the caller keeps its own failure state.
        var bin = BundledEx5(name);
        if (bin == null) return false;

        // Targets the same path `EnsureLibraryIndicators` checks, so a later check finds this
        // file.
        var ex5 = Path.Combine(dataDir, "MQL5", "Indicators", name + ".ex5");
        // Creates the Indicators folder if the data directory does not have one yet.
        Directory.CreateDirectory(Path.GetDirectoryName(ex5)!);
        // Overwrites any existing ex5 of that name; IO errors propagate to the caller, which turns
        // them into a message.
        File.WriteAllBytes(ex5, bin);
        return true;
    }

    /// <summary>按周期列出模板里挂着的自建指标及其参数串,
    /// 格式为 "周期:名字@窗口=参数,...|...;周期:..."; 只算指标库里有源码的指标。</summary>
    public static string BuildAiIndicatorSpec(string dataDir, string customMap)
    {
        // An empty data directory or map gives an empty spec, the same as "no custom indicators".
        if (string.IsNullOrEmpty(dataDir) || string.IsNullOrEmpty(customMap)) return "";
        // Templates are read from the same folder that `HealTemplateIndicators` scans.
        var tplDir = Path.Combine(dataDir, "MQL5", "Profiles", "Templates");
        // One entry per timeframe that yields at least one usable indicator.
        var lines = new List<string>();
        // Empty items from doubled or trailing commas are dropped by the split.
        foreach (var pair in customMap.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            // Unlike `HealTemplateIndicators`, this needs the timeframe in front of '='.
            var eq = pair.IndexOf('=');
            // Skips both a missing '=' (-1) and a leading '=' (0), since neither names a
            // timeframe.
            if (eq <= 0) continue;
            // Timeframe keys are normalised to upper case, so "h1=..." is reported as "H1".
            var tf = pair[..eq].Trim().ToUpperInvariant();
            var tpl = pair[(eq + 1)..].Trim();
            // The `__NONE__` check is exact and case-sensitive after trimming.
            if (tf.Length == 0 || tpl.Length == 0 || tpl == "__NONE__") continue;   // __NONE__ = 不挂任何指标
            // Adds `.tpl` the same way the heal scan does, so both methods open the same file for
            // a given map entry.
            var tplPath = Path.Combine(tplDir, tpl.EndsWith(".tpl", StringComparison.OrdinalIgnoreCase) ? tpl : tpl + ".tpl");
            // Any failure while checking or reading the file skips only this timeframe.
            string text;
            try { if (!File.Exists(tplPath)) continue; text = File.ReadAllText(tplPath); } catch { continue; }

            // Holds the `name@window=params` pieces for the indicators in this one template.
            var subs = new List<string>();
            // Indicators come back in file order, each with its window index and input overrides.
            foreach (var (cname, window, overrides) in ParseTemplateCustomIndicators(text))
            {
                // Only indicators with library source can be described, because their parameter
                // order comes from that source.
                if (!IndicatorLibrary.TryGetValue(cname, out var src)) continue;
                // A null result means an input type could not be encoded, so the whole indicator
                // is left out instead of sending a parameter list of the wrong length.
                var vals = PositionalInputs(src, overrides);
                // Example: indicator `Foo` in window 1 with inputs `int Period=14`, `double
                // Dev=2.5` and `bool Show=true` becomes "Foo@1=i14,d2.5,b1".
                if (vals != null) subs.Add($"{cname}@{window}={string.Join(",", vals)}");   // 带窗口号
            }
            // Example line: "H1:Foo@0=i14|Bar@1=d2.5"; a timeframe with no usable indicators adds
            // nothing.
            if (subs.Count > 0) lines.Add($"{tf}:{string.Join("|", subs)}");
        }
        // The timeframe lines are joined with ';', for example "H1:Foo@0=i14;M15:Bar@0=b1".
        return string.Join(";", lines);
    }

    /// <summary>解析模板里的自建指标: (指标名, 窗口号, 参数覆盖表)。</summary>
    private static List<(string name, int window, Dictionary<string, string> overrides)> ParseTemplateCustomIndicators(string text)
    {
        // One tuple per `<indicator>` block that named a custom ex5 path, in file order.
        var result = new List<(string, int, Dictionary<string, string>)>();
        // Starts at -1 so the first `<window>` tag gives index 0. Windows are counted over the
        // whole file with no reset, so the index is the window's order of appearance.
        int wnd = -1;
        // Null means no custom path has been seen yet in the current indicator block.
        var curName = (string?)null;
        // Non-null only while inside an `<indicator>` block; the later null checks rely on this.
        var curOverrides = (Dictionary<string, string>?)null;
        // True between `<inputs>` and `</inputs>`, where lines are read as key=value overrides.
        bool inInputs = false;
        // Splitting on '\n' and then trimming also strips a trailing '\r', so CRLF files parse the
        // same as LF files.
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            // Tag matching is case-insensitive and needs the tag alone on its line.
            if (line.Equals("<window>", StringComparison.OrdinalIgnoreCase)) { wnd++; continue; }
            // Each new block starts with a fresh, case-insensitive override table and no name.
            if (line.Equals("<indicator>", StringComparison.OrdinalIgnoreCase)) { curName = null; curOverrides = new(StringComparer.OrdinalIgnoreCase); inInputs = false; continue; }
            if (line.Equals("</indicator>", StringComparison.OrdinalIgnoreCase))
            {
                // Blocks without a custom path, such as built-in moving averages, are dropped.
                // `Math.Max` maps an indicator that appears before any `<window>` to window 0.
                if (curName != null && curOverrides != null) result.Add((curName, Math.Max(wnd, 0), curOverrides));
                // Clears state so that lines after the block cannot attach to it.
                curName = null; curOverrides = null; inInputs = false; continue;
            }
            // Ignores everything outside indicator blocks, including chart-level settings.
            if (curOverrides == null) continue;
            // Entering the inputs section changes how the following lines are read.
            if (line.Equals("<inputs>", StringComparison.OrdinalIgnoreCase)) { inInputs = true; continue; }
            // Leaving the inputs section sends later lines back to path matching.
            if (line.Equals("</inputs>", StringComparison.OrdinalIgnoreCase)) { inInputs = false; continue; }
            if (inInputs)
            {
                // Splits at the first '=', so values that contain '=' stay whole.
                var eq = line.IndexOf('=');
                // Lines without '=', or starting with it, are ignored; a repeated key keeps its
                // last value.
                if (eq > 0) curOverrides[line[..eq].Trim()] = line[(eq + 1)..].Trim();
            }
            else
            {
                // The same path shape as the heal scan, matched case-insensitively: a file
                // directly in Indicators, and the captured name has no folder or extension.
                var m = Regex.Match(line, @"^path\s*=\s*Indicators\\([^\\]+?)\.ex5\s*$", RegexOptions.IgnoreCase);
                // If a block has more than one matching path line, the last one wins.
                if (m.Success) curName = m.Groups[1].Value;
            }
        }
        // An empty list means the template has no custom indicators.
        return result;
    }

    /// <summary>按指标源码的 input 顺序, 用模板里的覆盖值 (没有就用源码默认值) 生成参数串
    /// (类型字母 c/i/d/b1/b0 加数值, 数值用 IC 格式化)。源里出现 int/long/double/bool 以外的输入类型就整段放弃
    /// (返回 null: 数量会对不上)。</summary>
    private static List<string>? PositionalInputs(string source, Dictionary<string, string> overrides)
    {
        // Collects one encoded value per matched input, in declaration order.
        var result = new List<string>();
        // Matches `input <type> <name> = <default>;` at the start of a line. Declarations starting
        // with `sinput`, or without '=', are not matched and take no slot. The captured default
        // stops before ';' or '/', so a trailing `// note` is not included.
        foreach (Match m in Regex.Matches(source, @"(?m)^\s*input\s+(\w+)\s+(\w+)\s*=\s*([^;/]+?)\s*;"))
        {
            // The declared type picks the encoding letter below.
            var type = m.Groups[1].Value;
            var name = m.Groups[2].Value;
            // Template overrides are looked up by input name, ignoring case; otherwise the source
            // default is used.
            var value = overrides.TryGetValue(name, out var o) ? o : m.Groups[3].Value.Trim();
            // An input named exactly `InpChartId` always becomes "c". This check runs before the
            // type switch, so its declared type never causes the null result.
            if (name == "InpChartId") { result.Add("c"); continue; }   // 图表 id 固定写 'c'
            // Any type outside the handled cases returns null for the whole indicator.
            switch (type)
            {
                // `int` and `long` are both encoded with the `i` prefix.
                case "int":
                case "long":
                    // Tries the value, then the source default, then 0. Example: override "abc"
                    // with default "20" gives "i20"; override "30" gives "i30".
                    result.Add("i" + (long.TryParse(value, out var lv) ? lv : (long.TryParse(m.Groups[3].Value.Trim(), out var lvDefault) ? lvDefault : 0)));
                    break;
                // `double` values are parsed with the invariant culture, so "2.5" reads the same
                // on any system locale.
                case "double":
                    result.Add("d" + (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var dv) ? dv
                                                                 : (double.TryParse(m.Groups[3].Value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var dvDefault) ? dvDefault : 0d))
                                       .ToString("0.######", CultureInfo.InvariantCulture));
                    break;
                case "bool":
                    // Only "true" (any case) or "1" gives b1; anything else, including a default
                    // of "false", gives b0.
                    result.Add(value.Equals("true", StringComparison.OrdinalIgnoreCase) || value == "1" ? "b1" : "b0");
                    break;
                default:
                    // For example, `input ENUM_TIMEFRAMES Tf = PERIOD_H1;` makes the whole
                    // indicator unusable here.
                    return null;
            }
        }
        // An indicator with no matched inputs gives an empty list, not null, and is still reported
        // with an empty parameter part.
        return result;
    }

    /// <summary>读取一个内置系统包含的策略包(资源)。</summary>
    public static StrategyPack LoadPack(BuiltInSystem sys)
    {
        // Pack resources are named `BuiltInPacks.<PackResource>.atmpack`, so an entry's
        // `PackResource` must match the embedded file name.
        var resource = $"BuiltInPacks.{sys.PackResource}.atmpack";
        // A missing resource throws with a reinstall hint. `IndicatorLibrary` swallows this, but
        // direct callers see it.
        using var stream = typeof(BuiltInSystemService).Assembly.GetManifestResourceStream(resource)
            ?? throw new InvalidOperationException($"程序里缺少内置策略包 {sys.PackResource}, 请重新安装控制台");
        // The pack text is decoded as UTF-8 before it is handed to the parser.
        using var reader = new StreamReader(stream, Encoding.UTF8);
        // Reads the whole resource and leaves the format rules to `StrategyPackService.Parse`.
        return StrategyPackService.Parse(reader.ReadToEnd());
    }

    /// <summary>
    /// 写出该系统的图表模板(均线 / RSI / 布林带), 返回周期到模板的映射; 出错时返回空串并给出原因。
    /// </summary>
    public static string WriteTemplates(string mt5DataDir, BuiltInSystem sys, out string error)
    {
        // Cleared at the start so callers can test for an empty `error` after a success.
        error = "";
        try
        {
            // Only `sys.Templates` goes into the setup block, so the result depends on the entry
            // having inline templates.
            var setup = new ChatSetupBlock { Templates = sys.Templates };
            // Passes the comma list of timeframes together with the templates; the returned map
            // string comes straight from `TemplateBuilderService`.
            return TemplateBuilderService.WriteAndMap(mt5DataDir, sys.Timeframes, setup);
        }
        catch (Exception ex)
        {
            // Any exception becomes a message, and the empty return value tells the caller it
            // failed.
            error = ex.Message;
            return "";
        }
    }

    /// <summary>
    /// 品种适配: 内置策略文档按黄金 XAUUSD 写; EA 挂黄金以外的品种时,
    /// 在发给 AI 的文档前面加一段说明, 让它知道含 黄金 / XAUUSD 的字样都按当前品种理解。
    /// 返回 "" 表示品种是黄金 (或为空), 不用加。
    /// </summary>
    public static string SymbolAdaptLine(string symbol)
    {
        // A null symbol is treated as empty, and surrounding spaces are removed before the checks.
        symbol = (symbol ?? "").Trim();
        if (symbol.Length == 0) return "";
        // Case-insensitive test for "XAU" anywhere in the symbol, so "xauusd.m" and "XAUEUR" both
        // return "". The Chinese word for gold also counts.
        if (symbol.ToUpperInvariant().Contains("XAU") || symbol.Contains("黄金")) return "";
        // For "EURUSD" this returns the adapt paragraph naming EURUSD, ending in a blank line so
        // the document that follows starts on its own paragraph.
        return $"【品种适配】本 EA 当前挂载品种为 {symbol}。下文中出现的 黄金/XAUUSD/金价 等字样一律按当前品种 {symbol} 理解与执行, 支撑阻力与止损止盈的数量级以图表实际价格为准。\n\n";
    }

    /// <summary>
    /// 在提示词库里找一份与该系统匹配的提示词 (关键词命中 3 分, 风险档一致 2 分)。
    /// 都没得分就取排序最前的一份; 库取不到或没有可用提示词则返回 null。
    /// </summary>
    public async Task<PromptLibraryItem?> FindPromptSetAsync(BuiltInSystem sys, CancellationToken ct = default)
    {
        // Any failure, including cancellation through `ct`, ends in the catch and returns null, so
        // callers cannot tell "no match" from "error".
        try
        {
            // A manifest without an item list is treated as empty and therefore returns null
            // below.
            var sets = (await _library.GetManifestAsync(ct)).Items ?? new List<PromptLibraryItem>();
            // Experimental items are never chosen, not even as the fallback.
            var candidates = sets.Where(i => !i.IsExperimental).ToList();
            // With no usable items there is nothing to score or fall back to.
            if (candidates.Count == 0) return null;

            // Remains null unless some item scores above zero.
            PromptLibraryItem? best = null;
            // Starting at 0 means an item must score at least 2 or 3 to be picked by score.
            var bestScore = 0;
            foreach (var item in candidates)
            {
                // Name, category, style, description and risk fields are joined with spaces into
                // one text searched for keywords.
                var hay = $"{item.Name} {item.Category} {item.CategoryLabel} {item.Style} {item.Description} {item.RiskProfile} {item.RiskProfileLabel}";
                // Example: keywords ["短线", "日内"] and `PreferRisk` "balanced" against an item
                // containing both words with `RiskProfile` "Balanced" gives 3 + 3 + 2 = 8.
                var score = 0;
                // Each keyword adds at most 3 per item, however often it appears in the text.
                foreach (var kw in sys.PromptKeywords)
                {
                    // Empty keywords are skipped, since an empty string would match every item.
                    if (string.IsNullOrEmpty(kw)) continue;
                    if (hay.Contains(kw, StringComparison.OrdinalIgnoreCase)) score += 3;
                }
                // The risk bonus needs an exact, case-insensitive match with the item's
                // `RiskProfile` field; a partial match does not count.
                if (!string.IsNullOrEmpty(sys.PreferRisk)
                    && string.Equals(item.RiskProfile, sys.PreferRisk, StringComparison.OrdinalIgnoreCase))
                    score += 2;

                // A strict greater-than keeps the earlier item on ties, so manifest order breaks
                // ties.
                if (score > bestScore)
                {
                    bestScore = score;
                    best = item;
                }
            }

            // With no scoring item, the item with the lowest `SortOrder` is used; `OrderBy` is
            // stable, so equal values keep manifest order.
            var chosen = bestScore > 0 ? best : candidates.OrderBy(i => i.SortOrder).FirstOrDefault();
            if (chosen == null) return null;
            // A second library call fetches the full item by the chosen id; the manifest entry
            // alone is not returned.
            var detail = await _library.GetDetailAsync(chosen.Id, ct);
            // The detail response may still hold no item, in which case null is returned.
            return detail.Item;
        }
        catch { return null; }
    }
}
