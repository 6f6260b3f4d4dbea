/*
 * Parses an agent's JSON system plan and turns it into a StrategyPack for the exporter, plus a
 * one-line summary of the plan. BuildPack starts from a separate copy of the current
 * configuration. It fills in prompts and chart templates mapped to analysis periods, then gathers
 * each custom indicator the templates name. Next it overlays the plan's parameters through
 * ApplySpec, so those win over the setup block. Last it stamps the pack metadata. Small
 * normalizers reduce free-form agent values to fixed sets, falling back to an empty string, null
 * or a default mode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using AITradeController.Models;

namespace AITradeController.Services
{
    /// <summary>智能体系统服务: 解析智能体的系统方案，并渲染成导出器能消化的 StrategyPack。</summary>
    public static class AgentSystemService
    {
        /// <summary>
        /// Shared by Parse and by the configuration copy in BuildPack, so both accept
        /// case-insensitive names, trailing commas and comments.
        /// </summary>
        private static readonly JsonSerializerOptions Lenient = new()
        {
            PropertyNameCaseInsensitive = true,
            AllowTrailingCommas = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            // 智能体常把数字写成字符串: openPosition:"1"、maxDailyLoss:"5.5"
            NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString,
        };

        /// <summary>
        /// Accepts only 24-hour "HH:MM-HH:MM" with no spaces, e.g. "08:00-12:30"; "24:00-01:00"
        /// fails because the hour group stops at 23.
        /// </summary>
        private static readonly Regex WindowRx = new(@"^([01]\d|2[0-3]):[0-5]\d-([01]\d|2[0-3]):[0-5]\d$");
        /// <summary>
        /// NormCategory maps anything outside this set to an empty string.
        /// </summary>
        private static readonly string[] Categories = { "beginner", "trend", "intraday", "reversal", "range" };
        /// <summary>
        /// NormTf returns null for any other value, e.g. "D1", so no change is made to TriggerTF.
        /// </summary>
        private static readonly string[] TriggerTfs = { "M1", "M5", "M15", "M30", "H1", "H4" };

        // ==================== 解析与校验 ====================

        /// <summary>解析 SYSTEM 块; 解析不了就返回 null 并把原因写进 error。</summary>
        public static AgentSystemSpec? Parse(string json, out string error)
        {
            // Stays empty on success, so callers can treat a non-empty error as failure.
            error = "";
            try
            {
                // A literal JSON null deserializes to null without throwing, which the next line
                // reports; only JsonException is caught here.
                var s = JsonSerializer.Deserialize<AgentSystemSpec>(json, Lenient);
                if (s == null) { error = "SYSTEM 块是空的"; return null; }
                return s;
            }
            catch (JsonException e) { error = e.Message; return null; }
        }

        /// <summary>一句话摘要，给聊天记录和卡片用。只拿合法的字段来拼。</summary>
        public static string Summary(AgentSystemSpec s)
        {
            var parts = new List<string>();
            // An unknown category normalizes to "" before the lookup, and an empty label is left
            // out of the summary.
            var label = BuiltInSystemService.CategoryTitle(NormCategory(s.Category));
            if (label.Length > 0) parts.Add(label);
            // A trigger part appears if either field is set: close triggers show TriggerTF or M15,
            // otherwise the interval defaults to 15 and is clamped to 1..240, e.g. 500 shows "每
            // 240 分钟分析".
            if (s.Trigger != null || s.IntervalMinutes != null)
                parts.Add(IsClose(s.Trigger)
                    ? (NormTf(s.TriggerTF) ?? "M15") + " 收盘分析"
                    : $"每 {Math.Clamp(s.IntervalMinutes ?? 15, 1, 240)} 分钟分析");
            // Uses the same mapping as ApplySpec, so unrecognized modes read as fixed take-profit.
            if (s.ExitMode != null) parts.Add(NormExit(s.ExitMode) == 2 ? "纯追踪离场" : (NormExit(s.ExitMode) == 1 ? "混合离场" : "固定止盈"));
            // Windows are listed only if at least one passes ValidWindows, at most three of them.
            if (s.SessionWindows is { Count: > 0 } && ValidWindows(s.SessionWindows) is { Count: > 0 } ws) parts.Add("只在 " + string.Join(" / ", ws) + " 开仓");
            return string.Join(" · ", parts);
        }

        // ==================== 渲染成导出器的输入 ====================

        /// <summary>
        /// 把智能体的系统方案渲染成一个 StrategyPack (没有安装包字节), 交给
        /// StrategyPackService.SaveToLibrary 存进「我的策略」。
        ///
        /// 做法: 拿当前配置快照当底板, 再把智能体这次的参数盖上去, 再把这次用到的
        /// 指标和模板补齐。
        /// </summary>
        public static StrategyPack BuildPack(
            AgentSystemSpec s,
            List<(string Id, string Prompt)> prompts,
            ChatSetupBlock? setup,
            (string Name, string Source) agentIndicator,
            EAConfig current, string dataDir, string exeVersion, string eaVersion,
            string symbol, List<string> notes)
        {
            // Deserializing the serialized text yields a new object, so the edits below do not
            // touch current; a null result falls back to a default EAConfig.
            var cfg = JsonSerializer.Deserialize<EAConfig>(
                StrategyPackService.SerializeConfig(current), Lenient) ?? new EAConfig();

            // 1. 提示词
            foreach (var (id, p) in prompts)
            {
                // Ids other than AI1..AI3 are ignored, and a repeated id keeps the last prompt.
                if (id == "AI1") cfg.Prompts.Ai1Content = p;
                else if (id == "AI2") cfg.Prompts.Ai2Content = p;
                else if (id == "AI3") cfg.Prompts.Ai3Content = p;
            }
            if (prompts.Count == 0) notes.Add("这次回复里没有提示词, 卡片里放的是你现在用的提示词");

            // 2. 收集安装包里的指标和模板
            var acc = new StrategyExportScan { DataDir = dataDir };

            // 3. 图表模板 → 分析周期: 每个周期的主图跟着那个周期的模板走
            var tpls = TemplateBuilderService.AllTemplates(setup);
            // Periods come from the setup block, or else from the current preset, and are then
            // forced into a custom multi-timeframe list.
            string periods = TemplateBuilderService.CleanTimeframes(setup?.Timeframes ?? "");
            if (periods.Length == 0)
                periods = TemplateBuilderService.PresetTimeframes(cfg.MultiTF.Preset, cfg.MultiTF.CustomTimeframes);
            cfg.MultiTF.Enabled = true;
            cfg.MultiTF.Preset = "TF_CUSTOM";
            cfg.MultiTF.CustomTimeframes = periods;
            // Only a positive setup interval is used; ApplySpec later overrides it if the plan
            // sets one.
            if (setup?.AnalysisIntervalMinutes is int iv && iv > 0)
                cfg.Analysis.IntervalMinutes = Math.Clamp(iv, 1, 240);

            var customNames = new List<string>();
            if (tpls.Count > 0)
            {
                // Maps each timeframe to the template that claims it, ignoring case; a later
                // template claiming the same timeframe replaces the earlier one.
                var claim = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                string fallback = "";
                foreach (var spec in tpls)
                {
                    var name = TemplateBuilderService.SanitizeName(spec.Name);
                    // Templates are deduplicated by sanitized name, so two specs with the same
                    // name keep the first one's content.
                    if (acc.Templates.All(t => !t.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                        acc.Templates.Add(new PackTemplate { Name = name, Content = TemplateBuilderService.BuildTpl(spec) });
                    var tfs = TemplateBuilderService.CleanTimeframes(spec.Timeframe ?? "");
                    // A template with no timeframes becomes the fallback for unclaimed periods; if
                    // several have none, the last one wins.
                    if (tfs.Length == 0) fallback = name;
                    else
                        foreach (var tf in tfs.Split(','))
                            claim[tf] = name;
                    customNames.AddRange((spec.Custom ?? new List<CustomIndSpec>()).Select(c => c.Name));
                }
                // With no untimed template, every template claimed something, so claim has at
                // least one value and First is defined.
                if (fallback.Length == 0) fallback = claim.Values.First();
                cfg.MultiTF.Template = "TPL_CUSTOM_MAP";
                // Example: periods "M15,H1", claim {M15→A}, fallback B gives "M15=A,H1=B".
                cfg.MultiTF.CustomMap = string.Join(",",
                    periods.Split(',').Select(tf => tf + "=" + (claim.TryGetValue(tf, out var c) ? c : fallback)));
            }
            else
            {
                // 没做图表: 沿用当前配置用到的模板, 让卡片至少是能跑的
                notes.Add("这次回复里没有图表模板, 卡片里放的是你现在用的模板");
                // Falls back to whatever the current configuration references, so the pack stays
                // runnable; scan warnings become notes.
                var cur = StrategyPackService.ScanForExport(cfg, dataDir);
                acc.Templates.AddRange(cur.Templates);
                acc.Indicators.AddRange(cur.Indicators);
                acc.SourceFiles.AddRange(cur.SourceFiles);
                notes.AddRange(cur.Warnings);
            }

            // 4. 指标: 模板里的自定义指标逐个补齐, 认不出的只记一笔不拦截
            string agentInd = agentIndicator.Name.Length > 0 ? IndicatorBuilderService.SanitizeName(agentIndicator.Name) : "";
            // Lookup order per indicator: already collected, agent-written source, built-in
            // library, local .mq5, local .ex5, else only a note.
            foreach (var ind in customNames.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var rel = "Indicators\\" + ind;
                if (acc.Indicators.Any(i => i.Path.Equals(rel, StringComparison.OrdinalIgnoreCase))) continue;
                if (ind.Equals(agentInd, StringComparison.OrdinalIgnoreCase))
                {
                    acc.Indicators.Add(new PackIndicator { Path = rel, Source = agentIndicator.Source });
                    continue;
                }
                if (BuiltInSystemService.IndicatorLibrary.TryGetValue(ind, out var lib))
                {
                    acc.Indicators.Add(new PackIndicator { Path = rel, Source = lib });
                    continue;
                }
                // 也可能是用户自己放在 MQL5/Indicators 里的源码或 ex5 二进制件
                var src = Path.Combine(dataDir, "MQL5", rel + ".mq5");
                // The binary is looked up beside the source path, under the same name with an .ex5
                // extension.
                var ex5 = Path.ChangeExtension(src, ".ex5");
                if (File.Exists(src)) acc.Indicators.Add(new PackIndicator { Path = rel, Source = File.ReadAllText(src) });
                else if (File.Exists(ex5)) acc.Indicators.Add(new PackIndicator { Path = rel, Ex5Base64 = Convert.ToBase64String(File.ReadAllBytes(ex5)) });
                else notes.Add($"模板引用的指标 {ind} 本机和指标库里都没有, MT5 套模板时会跳过它");
            }

            // 5. 智能体参数盖上去
            ApplySpec(cfg, s);

            // 6. 打包
            var opt = new StrategyExportOptions
            {
                Name = string.IsNullOrWhiteSpace(s.Name) ? "AI 智能体生成的系统" : s.Name.Trim(),
                Author = "我 · AI 智能体生成",
                Description = ((s.Description ?? "").Trim() + " AI 智能体根据你的需求生成, 暂无实盘数据; 非投资建议, 请先在模拟账户运行验证。").Trim(),
                Models = false, Lots = false,
            };
            var pack = StrategyPackService.BuildPack(cfg, acc, opt, exeVersion, eaVersion, symbol, notes);
            // The id is "agent-" followed by the first ten hex digits of a new GUID.
            pack.Meta.Id = "agent-" + Guid.NewGuid().ToString("N")[..10];
            pack.Meta.Category = NormCategory(s.Category);
            // Pick accepts only an exact match after trimming; anything else stores an empty
            // string.
            pack.Meta.Holding = Pick(s.Holding, "日内", "波段", "长线");
            pack.Meta.Frequency = Pick(s.Frequency, "多", "中", "少");
            pack.Meta.Level = Pick(s.Level, "入门", "进阶", "高阶");
            pack.Meta.Source = "agent";
            return pack;
        }

        /// <summary>把智能体的方案盖到配置上。只动认得出的字段, 范围都校验一遍。</summary>
        private static void ApplySpec(EAConfig c, AgentSystemSpec s)
        {
            // Each field is applied only when present; absent fields keep the copied
            // configuration's values.
            if (s.Trigger != null) c.Analysis.TriggerMode = IsClose(s.Trigger) ? 1 : 0;
            var tf = NormTf(s.TriggerTF);
            if (tf != null) c.Analysis.TriggerTF = tf;
            // Runs after the setup block's interval in BuildPack, so an interval in the spec wins over
            // the setup's.
            if (s.IntervalMinutes is int iv) c.Analysis.IntervalMinutes = Math.Clamp(iv, 1, 240);
            // Confidence is clamped to 50..95, e.g. 30 becomes 50.
            if (s.MinConfidence is int mc) c.Analysis.MinConfidence = Math.Clamp(mc, 50, 95);

            // Clamped to 1..5, then rounded to two decimals, e.g. 1.234 becomes 1.23 and 7 becomes
            // 5.
            if (s.MinRiskReward is double rr) c.Trading.MinRiskReward = Math.Round(Math.Clamp(rr, 1.0, 5.0), 2);
            // Any unrecognized direction, including an empty string, allows both directions.
            if (s.Direction != null)
                c.Trading.Direction = (s.Direction.Trim().ToLowerInvariant()) switch
                {
                    "buy" or "long" or "多" => "TRADE_BUY_ONLY",
                    "sell" or "short" or "空" => "TRADE_SELL_ONLY",
                    _ => "TRADE_BOTH",
                };
            // Unrecognized profiles map to balanced.
            if (s.RiskProfile != null)
                c.StopLoss.RiskProfile = (s.RiskProfile.Trim().ToLowerInvariant()) switch
                {
                    "conservative" or "保守" => "RISK_CONSERVATIVE",
                    "aggressive" or "激进" => "RISK_AGGRESSIVE",
                    _ => "RISK_BALANCED",
                };

            if (s.Pending is bool p) c.Pending.Enabled = p;
            if (s.PendingExpiryMinutes is int pe) c.Pending.ExpiryMinutes = Math.Clamp(pe, 5, 1440);

            if (s.ExitMode != null) c.Risk.ExitMode = NormExit(s.ExitMode);
            if (s.BreakEven is bool be) c.Risk.UseBreakEven = be;
            // Setting a percentage also sets BreakEvenMode to 0, alongside the clamped value; the
            // same pattern applies to partial take-profit below.
            if (s.BreakEvenPct is int bep) { c.Risk.SmartBreakEvenPct = Math.Clamp(bep, 20, 90); c.Risk.BreakEvenMode = 0; }
            if (s.Trailing is bool tr) c.Risk.UseTrailingStop = tr;
            if (s.PartialTP is bool pt) c.Risk.EnablePartialTP = pt;
            if (s.PartialPct is int pp) { c.Risk.PartialTPPercent = Math.Clamp(pp, 20, 90); c.Risk.PartialTPMode = 0; }

            if (s.SessionWindows != null)
            {
                var ws = ValidWindows(s.SessionWindows);
                // An explicit list with no valid window turns session filtering off, rather than
                // leaving the old setting.
                if (ws.Count == 0) { c.Session.Enabled = false; }
                else
                {
                    // Valid windows switch to custom Beijing-time sessions and clear the four
                    // preset sessions, so only the given windows apply.
                    c.Session.Enabled = true; c.Session.Preset = "SESSION_CUSTOM"; c.Session.Timezone = "TZ_BEIJING";
                    c.Session.Asian = c.Session.Europe = c.Session.Us = c.Session.Late = false;
                    // Up to three slots are filled in order; unused slots become empty strings.
                    c.Session.Custom1 = ws.ElementAtOrDefault(0) ?? "";
                    c.Session.Custom2 = ws.ElementAtOrDefault(1) ?? "";
                    c.Session.Custom3 = ws.ElementAtOrDefault(2) ?? "";
                }
            }

            if (s.NewsFilter is bool nf) c.News.Enabled = nf;
            if (s.Ai2 is bool a2) c.Ai2.Enabled = a2;
            if (s.Ai3 is bool a3) c.Ai3.Enabled = a3;
            // Clamped to 3..240 minutes.
            if (s.Ai3IntervalMinutes is int a3m) c.Ai3.IntervalMinutes = Math.Clamp(a3m, 3, 240);
        }

        private static bool IsClose(string? t)
        {
            var v = (t ?? "").Trim().ToLowerInvariant();
            // Null or any other word counts as interval triggering.
            return v is "close" or "bar" or "candle" or "收盘";
        }

        private static string? NormTf(string? tf)
        {
            var v = (tf ?? "").Trim().ToUpperInvariant();
            return TriggerTfs.Contains(v) ? v : null;
        }

        /// <summary>
        /// Callers check for null first, because Trim on a null mode would throw.
        /// </summary>
        private static int NormExit(string mode) =>
            mode.Trim().ToLowerInvariant() switch { "hybrid" or "混合" or "1" => 1, "trailing" or "追踪" or "2" => 2, _ => 0 };

        private static string NormCategory(string? c)
        {
            var v = (c ?? "").Trim().ToLowerInvariant();
            return Categories.Contains(v) ? v : "";
        }

        private static string Pick(string? v, params string[] allowed)
        {
            var t = (v ?? "").Trim();
            return allowed.Contains(t) ? t : "";
        }

        /// <summary>
        /// Removes spaces and turns full-width colons and tildes into ASCII, e.g. "09：00 ~ 11:30"
        /// becomes "09:00-11:30"; invalid entries are dropped and only the first three valid ones
        /// are kept.
        /// </summary>
        private static List<string> ValidWindows(IEnumerable<string?> raw) =>
            raw.Select(w => (w ?? "").Replace(" ", "").Replace("：", ":").Replace("~", "-"))
               .Where(w => WindowRx.IsMatch(w))
               .Take(3)
               .ToList();
    }

    /// <summary>
    /// Plain data holder whose strings default to empty and whose list defaults to a new empty
    /// list, so none start out null.
    /// </summary>
    public class PromptVersionBlock
    {
        public string Label { get; set; } = "";
        public string Ai1 { get; set; } = "";
        public string Ai2 { get; set; } = "";
        public List<long> Tickets { get; set; } = new List<long>();
    }
}
