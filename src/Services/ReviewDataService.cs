/*
 * Reads the append-only archive files an expert advisor writes (order events, analysis cycles,
 * prompt history and bar snapshots) and turns them into review objects and Chinese text reports,
 * without writing any file. LoadOrders folds orders.jsonl events into one ReviewOrder per ticket.
 * LoadContext and PreferCycleScreenshot then attach the matching AI analysis round to one order,
 * and BuildPostCloseOutcome describes price movement after the close from bar files.
 * LoadPromptVersions and LoadOrders together feed BuildPromptPerformance, which the report and
 * digest methods format, while BuildIdleDiagnosis counts recent cycle verdicts. File reads go
 * through SafeReadLines with shared access, and each per-line parse swallows its own errors so one
 * bad line is skipped; the only instance state is the archive root.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace AITradeController.Services;

/// <summary>读取 EA 写在 MQL5/Files/AITradeController/archive/ 下的完整档案 (纯读, 不占单据通道)。</summary>
public class ReviewDataService
{
    /// <summary>
    /// Directory that every archive file name is combined with; set once in the constructor.
    /// </summary>
    private readonly string _root;

    /// <summary>
    /// The path is stored as given. If it does not exist, every archive loader returns empty
    /// results, because each one checks File.Exists before reading.
    /// </summary>
    public ReviewDataService(string archiveRoot) => _root = archiveRoot;

    /// <summary>解析全部订单: 开仓事件打底, 平仓事件合并。</summary>
    public List<ReviewOrder> LoadOrders()
    {
        // The map finds an existing record by ticket so later events merge into it. The list holds
        // the same objects in first-seen order until the final sort.
        var map = new Dictionary<long, ReviewOrder>();
        var list = new List<ReviewOrder>();
        var path = Path.Combine(_root, "orders.jsonl");
        // A missing orders file gives an empty list, not an exception.
        if (!File.Exists(path)) return list;
        foreach (var line in SafeReadLines(path))
        {
            try
            {
                using var doc = JsonDocument.Parse(line);
                var e = doc.RootElement;
                var type = GetStr(e, "type");
                var ticket = GetLong(e, "ticket");
                // GetLong returns 0 for a missing or non-numeric ticket, so such events are
                // dropped here.
                if (ticket <= 0) continue;
                if (type == "open")
                {
                    // The first open event for a ticket creates the record. It is the same object
                    // in both map and list, so later changes show in both.
                    if (!map.TryGetValue(ticket, out var o)) { o = new ReviewOrder { Ticket = ticket }; map[ticket] = o; list.Add(o); }
                    // 回填的开仓事件可能重复写入, 总是覆盖会让开仓时间和价格漂移 — 已有开仓记录时跳过回填事件
                    bool backfilled = e.TryGetProperty("backfilled", out var bfEl) && bfEl.ValueKind == JsonValueKind.True;
                    // A backfilled open is accepted only while no open time is recorded. Example:
                    // an open at 10:00 followed by a backfilled open at 10:05 keeps 10:00. A
                    // repeated open without the flag still overwrites every field below.
                    if (!string.IsNullOrEmpty(o.OpenTime) && backfilled) continue;
                    o.Symbol = GetStr(e, "symbol");
                    o.Direction = GetStr(e, "direction");
                    o.OpenTime = GetStr(e, "time");
                    // Missing price and lots become 0. Sl and Tp stay null, which keeps "no stop
                    // set" distinct from a zero value.
                    o.OpenPrice = GetDouble(e, "price") ?? 0;
                    o.Lots = GetDouble(e, "lots") ?? 0;
                    o.Sl = GetDouble(e, "sl");
                    o.Tp = GetDouble(e, "tp");
                    // Confidence is truncated toward zero, so 72.9 becomes 72; a missing value
                    // stays null.
                    o.Confidence = GetDouble(e, "confidence") is { } c ? (int)c : null;
                    o.Verdict = GetStr(e, "detectionResult");
                    // 开仓是建仓时才有的元数据 (关联 prompts_history.jsonl 的同名事件); 重复同票不清零
                    if (GetStr(e, "promptHash") != "" || string.IsNullOrEmpty(o.PromptHash)) o.PromptHash = GetStr(e, "promptHash");
                    if (GetStr(e, "shotPath") != "" || string.IsNullOrEmpty(o.Screenshot)) o.Screenshot = GetStr(e, "shotPath");
                }
                else if (type == "open_shot")
                {
                    // 补图事件只更新截图, 其余开仓字段不动
                    var shot = GetStr(e, "shotPath");
                    // A screenshot event for a ticket not seen yet is ignored; it never creates a
                    // record.
                    if (shot != "" && map.TryGetValue(ticket, out var o)) o.Screenshot = shot;
                }
                else if (type == "partial_close")
                {
                    if (!map.TryGetValue(ticket, out var o))
                    {
                        // A partial close with no prior open creates a placeholder, using "?" when
                        // the event lacks a symbol or direction.
                        o = new ReviewOrder { Ticket = ticket, Symbol = GetStr(e, "symbol") is { Length: > 0 } s ? s : "?", Direction = GetStr(e, "direction") is { Length: > 0 } d ? d : "?" };
                        map[ticket] = o; list.Add(o);
                    }
                    // 本腿盈亏按手数比例摊回 (事件的 profit 是整笔原始盈亏, 分段平仓不该重复累加)
                    var partProfit = GetDouble(e, "profit") ?? 0;
                    // Example: profit 30, closedLots 0.1, remainLots 0.2 gives 30 × 0.1 / 0.3 =
                    // 10. If either lot count is missing or not positive, the full profit is
                    // added.
                    if (GetDouble(e, "closedLots") is { } closedLots && GetDouble(e, "remainLots") is { } remainLots
                        && closedLots > 0 && remainLots > 0)
                        partProfit = partProfit * closedLots / (closedLots + remainLots);
                    // Profits from successive legs accumulate, and a null starting value counts as
                    // 0.
                    o.PartialProfit = (o.PartialProfit ?? 0) + partProfit;
                    o.PartialCount++;
                    // A missing price renders as nothing in the interpolation. The lot parts are
                    // left out when absent.
                    var info = $"{ReviewOrder.ShortTimeStatic(GetStr(e, "time"))} @ {GetDouble(e, "price")} 平 "
                        + (GetDouble(e, "closedLots") is { } cL ? $"{cL:0.00} 手" : "")
                        + (GetDouble(e, "remainLots") is { } rL ? $", 剩 {rL:0.00} 手" : "");
                    // Legs are joined with "; ". The profit is shown with an explicit sign, such
                    // as +10.00 or -5.00, and zero as 0.00.
                    o.PartialInfo += (o.PartialInfo.Length > 0 ? "; " : "") + $"{info} 盈亏 {partProfit:+0.00;-0.00;0.00}";
                }
                else if (type == "close")
                {
                    // A close with no open creates a placeholder, so the order still appears in
                    // the review list.
                    if (!map.TryGetValue(ticket, out var o))
                    {
                        // 有平仓没开仓 = EA 在启用档案功能前已经开的仓, 档案里没有开仓上下文
                        o = new ReviewOrder { Ticket = ticket, Symbol = "?", Direction = "?" };
                        map[ticket] = o; list.Add(o);
                    }
                    // Symbol and direction are filled from the close event only when empty or "?".
                    // A value taken from the open event is never overwritten.
                    if (string.IsNullOrEmpty(o.Symbol) || o.Symbol == "?") { var sym = GetStr(e, "symbol"); if (sym != "") o.Symbol = sym; }
                    if (string.IsNullOrEmpty(o.Direction) || o.Direction == "?") { var dir = GetStr(e, "direction"); if (dir != "") o.Direction = dir; }
                    // If several close events exist for a ticket, the last one in the file
                    // determines these fields.
                    o.CloseTime = GetStr(e, "time");
                    // "price" is preferred, then "closePrice", then 0.
                    o.ClosePrice = GetDouble(e, "price") ?? GetDouble(e, "closePrice") ?? 0;   // 兼容旧字段
                    // Close profit is stored as reported, with no lot proration, and stays null
                    // when absent.
                    o.Profit = GetDouble(e, "profit");
                    // Excursion values are only set when present, so a close event without them
                    // keeps earlier values.
                    if (GetDouble(e, "mfe") is { } mfe) o.Mfe = mfe;
                    if (GetDouble(e, "mae") is { } mae) o.Mae = mae;
                    // 平仓截图
                    var csShot = GetStr(e, "shotPath");
                    if (!string.IsNullOrEmpty(csShot)) o.CloseScreenshot = csShot;
                    // 平仓原因分类 (EA 写 closeReason; 老档案缺失则靠 msg 回退推断)
                    var reason = "";
                    // A JSON null closeReason is treated as empty.
                    if (e.TryGetProperty("closeReason", out var crEl)) reason = crEl.GetString() ?? "";
                    // The fallback scans msg for "sl_hit" before "tp_hit"; a message containing
                    // both is classified as a stop.
                    if (string.IsNullOrEmpty(reason))
                    {
                        var msg = GetStr(e, "msg");
                        // 只识别止损/止盈短标签; 其它留空
                        if (msg.Contains("sl_hit")) reason = "sl_hit";
                        else if (msg.Contains("tp_hit")) reason = "tp_hit";
                    }
                    // Always assigned, so a later close event with no recognisable reason clears
                    // an earlier one.
                    o.CloseReason = reason;
                }
            }
            catch { /* 单行损坏不影响其余 */ }
        }
        // Closed orders sort by close time and open ones by open time, newest first. Ordinal
        // string order matches chronological order only while all timestamps share one fixed-width
        // format and offset.
        return list.OrderByDescending(o => string.IsNullOrEmpty(o.CloseTime) ? o.OpenTime : o.CloseTime, StringComparer.Ordinal).ToList();
    }

    /// <summary>为一笔单定位同轮的 AI 输入快照和两个 AI 的分析结论 (中栏用)。定位不到返回空的上下文。</summary>
    public ReviewOrderContext LoadContext(ReviewOrder order)
    {
        // Every field keeps its default when no round is found, and callers receive this empty
        // context.
        var ctx = new ReviewOrderContext();
        // Placeholders created from close-only events have no open time and return the empty
        // context here.
        if (!DateTimeOffset.TryParse(order.OpenTime, out var opened)) return ctx;
        // 开仓前 45 分钟内最近一轮 AI-1 分析
        var earliest = opened.AddMinutes(-45);
        // Example: open at 10:00:00 gives candidates from 09:15:00 to 10:02:00, and the strict
        // pick must be at or before 10:00:30.
        var strictLatest = opened.AddSeconds(30);       // 通常的一轮: 分析时间 ≤ 开仓时间 (允许 30 秒时钟误差)
        var latest = opened.AddMinutes(2);              // 放宽窗口: 开仓时间可能略早于分析时间
        // 先选严格窗口内最近的一轮 AI-1; 没有则取放宽窗口内最早的一轮。
        var ai1Rows = new List<(DateTimeOffset time, string timeText, JsonElement e)>();
        // AI-2 rows keep the ai1Time they reference, so they can be matched to one exact AI-1
        // round.
        var ai2Rows = new List<(DateTimeOffset time, string ai1Time, JsonElement e)>();
        // 候选行的 JsonDocument 需要保留到读取结束, 否则 JsonElement 会访问已释放的内存。
        var docs = new List<JsonDocument>();
        // The finally block disposes every retained document, even if selection throws.
        try
        {
            foreach (var line in ReadCycleLinesAround(opened))
            {
                try
                {
                    // The JsonElement stored in the tuples points into this document, so it must
                    // stay alive until the fields are read.
                    var doc = JsonDocument.Parse(line);   // 留着, 不 dispose
                    var e = doc.RootElement;
                    var type = GetStr(e, "type");
                    var ts = GetStr(e, "time");
                    // Rows of other types are disposed at once, so only candidate rows hold
                    // memory.
                    if (type != "ai1_analysis" && type != "ai2_review") { doc.Dispose(); continue; }
                    // Rows outside the 45-minute-before to 2-minute-after window are also released
                    // immediately.
                    if (!DateTimeOffset.TryParse(ts, out var tsD) || tsD > latest || tsD < earliest) { doc.Dispose(); continue; }
                    docs.Add(doc);
                    if (type == "ai1_analysis") ai1Rows.Add((tsD, ts, e));
                    else ai2Rows.Add((tsD, GetStr(e, "ai1Time"), e));
                }
                catch { /* 损坏行跳过 */ }
            }
            // Example: AI-1 rounds at 09:50, 09:58 and 10:01 with an open at 10:00 pick 09:58. If
            // only 10:01 existed, the next line would pick it.
            var pick = ai1Rows.Where(x => x.time <= strictLatest).OrderByDescending(x => x.time).FirstOrDefault();
            // A default tuple has a null timeText, which is how "no strict candidate" is detected.
            if (pick.timeText is null) pick = ai1Rows.OrderBy(x => x.time).FirstOrDefault();
            if (pick.timeText is not null)
            {
                var e = pick.e;
                ctx.Ai1Reason        = GetStr(e, "reason");
                ctx.Ai1Decision      = GetStr(e, "decision");
                ctx.Ai1MarketState   = GetStr(e, "marketState");
                // A missing confidence becomes 0, while spread and ATR stay null when absent;
                // fractions are truncated.
                ctx.Ai1Confidence    = (int)(GetDouble(e, "confidence") ?? 0);
                ctx.Spread           = GetDouble(e, "spread") is { } sp ? (int)sp : null;
                ctx.AtrPoints        = GetDouble(e, "atrPoints") is { } at ? (int)at : null;
                ctx.Ai1Time          = pick.timeText;
                // Stored for PreferCycleScreenshot, which can swap the order's image for this one.
                ctx.CycleScreenshot  = GetStr(e, "screenshot");

                // AI-2 先按 ai1Time 匹配到同一轮 AI-1
                var ai2 = ai2Rows.Where(x => x.ai1Time == pick.timeText).OrderByDescending(x => x.time).FirstOrDefault();
                // A default tuple's JsonElement has ValueKind Undefined; that is the no-match test
                // here and below. The time fallback accepts AI-2 rows from 5 s before the AI-1
                // round up to open + 30 s, or up to open + 2 min for a round from the relaxed window.
                if (ai2.e.ValueKind == JsonValueKind.Undefined)
                    // 兼容旧档案: 没有 ai1Time 的, 退回按时间找
                    ai2 = ai2Rows.Where(x => x.time <= (pick.time > strictLatest ? latest : strictLatest) && x.time >= pick.time.AddSeconds(-5))
                                 .OrderByDescending(x => x.time).FirstOrDefault();
                // Without a match, the AI-2 fields keep their defaults.
                if (ai2.e.ValueKind != JsonValueKind.Undefined)
                {
                    ctx.Ai2Reason    = GetStr(ai2.e, "reason");
                    ctx.Ai2Verdict   = GetStr(ai2.e, "verdict");
                    ctx.Ai2RiskLevel = GetStr(ai2.e, "riskLevel");
                }
            }
        }
        finally { foreach (var d in docs) d.Dispose(); }
        // Returned even when only the AI-1 part was found.
        return ctx;
    }

    /// <summary>
    /// 把订单截图换成同轮 AI-1 分析记录的截图。
    /// 订单截图缺失或与同轮截图的 snap 段不一致时改用同轮截图; 同轮截图不存在时保持原值。
    /// </summary>
    public static void PreferCycleScreenshot(ReviewOrder o, ReviewOrderContext ctx)
    {
        // Example: "chart_EURUSD_snap_1234.png" gives "snap_1234.png", and "abc.png" gives
        // "abc.png". Directories are ignored, so copies in different folders compare equal.
        static string SnapKey(string p)
        {
            var n = Path.GetFileName(p);
            int i = n.IndexOf("snap_", StringComparison.OrdinalIgnoreCase);
            return i >= 0 ? n[i..] : n;   // 不含 snap 段的文件名整名当键
        }
        // Any exception leaves the order's screenshot as it was.
        try
        {
            var cyc = ctx.CycleScreenshot;
            // With no cycle image on disk, the order's own path is kept.
            if (string.IsNullOrEmpty(cyc) || !File.Exists(cyc)) return;
            // A missing or deleted order image is replaced outright.
            if (string.IsNullOrEmpty(o.Screenshot) || !File.Exists(o.Screenshot)) { o.Screenshot = cyc; return; }
            // Matching keys, compared case-insensitively, keep the order's own path.
            if (!string.Equals(SnapKey(o.Screenshot), SnapKey(cyc), StringComparison.OrdinalIgnoreCase))
                o.Screenshot = cyc;
        }
        catch { /* 图片被占用或路径异常不影响解析 */ }
    }

    /// <summary>平仓之后行情走出来的结果, 从 MT5 写的 bars_*.json 算 (平仓「后见之明」, 不是建仓输入)。</summary>
    public static string BuildPostCloseOutcome(ReviewOrder o, string bridgeDir, int bars = 30)
    {
        try
        {
            // Open orders, an empty bridge directory or an unparseable close time all give an
            // empty string.
            if (!o.IsClosed || string.IsNullOrEmpty(bridgeDir) || !DateTimeOffset.TryParse(o.CloseTime, out var closeTime))
                return "";
            // Timeframes are tried from finest to coarsest. The first file whose bars reach back
            // to the close time decides the result.
            foreach (var tf in new[] { "M5", "M15", "H1", "H4", "D1" })
            {
                var file = Path.Combine(bridgeDir, "bars_" + tf + ".json");
                if (!File.Exists(file)) continue;
                string text;
                // Shared read access lets the writer keep the file open while it is read.
                using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var sr = new StreamReader(fs, Encoding.UTF8))
                    text = sr.ReadToEnd();
                using var doc = JsonDocument.Parse(text);
                var root = doc.RootElement;
                // Files with fewer than 10 bars are passed over in favour of the next timeframe.
                if (!root.TryGetProperty("bars", out var arr) || arr.GetArrayLength() < 10) continue;
                // 把 bars 文件「写入时间 − 文件内 serverTime」当服务器与客户端的时差, 把 closeTime 折回服务器时间。
                // 没有 serverTime → 时差当 0。
                long closeServer = closeTime.ToUnixTimeSeconds();
                if (root.TryGetProperty("serverTime", out var stEl) && stEl.TryGetInt64(out var barsServerNow) && barsServerNow > 0)
                    closeServer -= new DateTimeOffset(File.GetLastWriteTime(file)).ToUnixTimeSeconds() - barsServerNow;
                // The digits value sets the decimal places used by F below and defaults to 2.
                var digits = root.TryGetProperty("digits", out var dEl) ? dEl.GetInt32() : 2;
                // 按 K 线的 time 字段过滤出平仓时刻之后的 K 线
                var series = new List<(long t, double o, double h, double l, double c)>();
                foreach (var el in arr.EnumerateArray())
                {
                    // Each bar is read as [time, open, high, low, close]; shorter arrays are
                    // skipped.
                    if (el.GetArrayLength() < 5) continue;
                    series.Add((el[0].GetInt64(), el[1].GetDouble(), el[2].GetDouble(), el[3].GetDouble(), el[4].GetDouble()));
                }
                // If the oldest bar is newer than the close, the next timeframe is tried.
                if (series.Count == 0 || series[0].t > closeServer) continue;  // 这份文件不覆盖平仓时刻
                // Takes at most the given number of bars (30 by default), starting at the bar
                // whose time equals or follows the close.
                var after = series.Where(x => x.t >= closeServer).Take(bars).ToList();
                // Fewer than 3 bars ends the method with an empty string rather than trying a
                // coarser file.
                if (after.Count < 3) return "";                                // 平仓之后 K 线不够, 不下结论

                // The extremes are taken over the whole post-close window, and lastClose comes
                // from its final bar.
                double maxHigh = after.Max(x => x.h), minLow = after.Min(x => x.l), lastClose = after[^1].c;
                // Example: with digits 2, 1.5 becomes "1.50", always with a dot separator.
                string F(double v) => v.ToString("F" + digits, CultureInfo.InvariantCulture);
                // Any direction other than "buy", including "?", is treated as a sell.
                bool buy = o.Direction.Equals("buy", StringComparison.OrdinalIgnoreCase);
                var sb = new StringBuilder();
                sb.Append($"平仓后 {after.Count} 根 {tf} K 线内: 最高 {F(maxHigh)} / 最低 {F(minLow)}, 第 {after.Count} 根收于 {F(lastClose)}");
                // 原止盈/原止损在事后是否被触及
                if (o.Tp is > 0 && o.CloseReason != "tp_hit")
                {
                    // For a buy, the target counts as reached if any high meets it; for a sell, if
                    // any low does.
                    bool tpHit = buy ? maxHigh >= o.Tp.Value : minLow <= o.Tp.Value;
                    sb.Append(tpHit ? $"; 原止盈 {F(o.Tp.Value)} 事后【被触及】" : $"; 原止盈 {F(o.Tp.Value)} 事后未触及");
                }
                if (o.Sl is > 0 && o.CloseReason != "sl_hit")
                {
                    // For a buy, the stop counts as hit if any low reaches it; for a sell, if any
                    // high does.
                    bool slHit = buy ? minLow <= o.Sl.Value : maxHigh >= o.Sl.Value;
                    sb.Append(slHit ? $"; 原止损 {F(o.Sl.Value)} 事后被触及" : $"; 原止损 {F(o.Sl.Value)} 事后未触及");
                }
                // 按原方向看: 顺向延展 / 逆向回撤 (给 AI 判断「方向对了没有」用)
                double ext = buy ? maxHigh - o.ClosePrice : o.ClosePrice - minLow;
                double adv = buy ? o.ClosePrice - minLow : maxHigh - o.ClosePrice;
                sb.Append($"; 按原方向: 事后最大顺向 {F(ext)} / 最大逆向 {F(adv)}");
                return sb.ToString();
            }
        }
        catch { }
        return "";
    }

    /// <summary>读取指定时间当月和上个月的 cycles 档案行。</summary>
    private IEnumerable<string> ReadCycleLinesAround(DateTimeOffset around)
    {
        // Only the month of the given time and the month before are read, each taken from that
        // time's own offset.
        foreach (var month in new[] { around.ToString("yyyyMM"), around.AddMonths(-1).ToString("yyyyMM") })
        {
            var path = Path.Combine(_root, "cycles_" + month + ".jsonl");
            if (!File.Exists(path)) continue;
            foreach (var line in SafeReadLines(path))
                yield return line;
        }
    }

    /// <summary>读取 AI-1/AI-2/AI-3 原始提示词 (按版本 hash); 找不到整块为空串。</summary>
    public (string ai1, string ai2, string ai3) LoadPrompt(string hash)
    {
        var path = Path.Combine(_root, "prompts_history.jsonl");
        // A missing file or empty hash gives three empty strings, the same result as no match.
        if (!File.Exists(path) || string.IsNullOrEmpty(hash)) return ("", "", "");
        foreach (var line in SafeReadLines(path))
        {
            try
            {
                using var doc = JsonDocument.Parse(line);
                var e = doc.RootElement;
                // The first line with a matching hash wins, and later duplicates are never read.
                if (GetStr(e, "hash") != hash) continue;
                // A prompt field absent from the line comes back as "".
                return (GetStr(e, "ai1_prompt"), GetStr(e, "ai2_prompt"), GetStr(e, "ai3_prompt"));
            }
            catch { }
        }
        return ("", "", "");
    }

    /// <summary>提示词版本清单 (按变更时间升序, 连续同 hash 只留首条)。只读档案, 不占单据通道。</summary>
    public List<PromptVersionInfo> LoadPromptVersions()
    {
        var list = new List<PromptVersionInfo>();
        var path = Path.Combine(_root, "prompts_history.jsonl");
        if (!File.Exists(path)) return list;
        foreach (var line in SafeReadLines(path))
        {
            try
            {
                using var doc = JsonDocument.Parse(line);
                var e = doc.RootElement;
                var hash = GetStr(e, "hash");
                // Lines without a hash are ignored.
                if (hash == "") continue;
                // Only adjacent duplicates in file order collapse. A, B, A yields three entries,
                // and BuildPromptPerformance relies on that to mark re-enabled versions.
                var last = list.LastOrDefault();           // 连续同 hash 是合法数据 (重启/改动), 只取首条
                if (last != null && last.Hash == hash) continue;
                list.Add(new PromptVersionInfo
                {
                    Hash = hash, Time = GetStr(e, "time"),
                    Ai1Model = GetStr(e, "ai1"),
                    Ai1Length = GetStr(e, "ai1_prompt").Length,
                    Ai2Length = GetStr(e, "ai2_prompt").Length
                });
            }
            catch { }
        }
        // Sorting happens after de-duplication, and an empty time sorts first.
        return list.OrderBy(v => v.Time, StringComparer.Ordinal).ToList();
    }

    /// <summary>按提示词版本汇总实盘战绩; 无 prompt_version 的单归"版本未知"。</summary>
    public List<PromptPerf> BuildPromptPerformance()
    {
        var versions = LoadPromptVersions();
        var perfByHash = new Dictionary<string, PromptPerf>(StringComparer.Ordinal);
        var list = new List<PromptPerf>();
        // Example: versions A, B, A. V1 is A with an end at B's start, and V2 is B. The third
        // entry merges into V1, which becomes current with an open end, so no V3 appears.
        for (int i = 0; i < versions.Count; i++)
        {
            var v = versions[i];
            var perf = new PromptPerf
            {
                Hash = v.Hash, Label = "V" + (i + 1),
                StartTime = v.Time,
                EndTime = i + 1 < versions.Count ? versions[i + 1].Time : "",
                Ai1Model = v.Ai1Model,
                IsCurrent = i == versions.Count - 1
            };
            // TryAdd fails only for a hash already seen, which is a return to an earlier prompt
            // set.
            if (perfByHash.TryAdd(v.Hash, perf)) list.Add(perf);
            else  // 同一套提示词回滚/改回来: 并入原版块, 标记 A→B→A
            {
                var prev = perfByHash[v.Hash];
                prev.ReEnabled = true;
                if (i == versions.Count - 1) { prev.IsCurrent = true; prev.EndTime = ""; }
            }
        }
        // The catch-all bucket is appended below only if some order lands in it.
        var unknown = new PromptPerf { Hash = "", Label = "版本未知", IsUnknown = true };
        // Every loaded order, open or closed, goes into exactly one bucket.
        foreach (var o in LoadOrders())
        {
            var target = ResolvePerf(o, versions, perfByHash, unknown);
            target.Tally(o);
        }
        if (unknown.Total > 0) list.Add(unknown);
        return list;
    }

    private static PromptPerf ResolvePerf(ReviewOrder o, List<PromptVersionInfo> versions,
        Dictionary<string, PromptPerf> perfByHash, PromptPerf unknown)
    {
        // An exact hash match wins. A hash with no recorded version falls through to time-based
        // inference.
        if (!string.IsNullOrEmpty(o.PromptHash) && perfByHash.TryGetValue(o.PromptHash, out var exact)) return exact;
        // 兜底: 订单没有可用的版本标记时按开仓时间反推, 取开仓前最近的那个版本
        // (早于首个版本的反推不出来)。
        if (DateTimeOffset.TryParse(o.OpenTime, out var opened))
        {
            PromptVersionInfo? matched = null;
            // Versions are ascending, so the loop keeps the last one starting at or before the
            // open. Example: versions at 09:00, 12:00 and 15:00 with an open at 13:30 give the
            // 12:00 version. An unparseable version time stops the scan.
            foreach (var v in versions)
            {
                if (!DateTimeOffset.TryParse(v.Time, out var vt)) break;
                if (vt > opened) break;
                matched = v;
            }
            if (matched != null && perfByHash.TryGetValue(matched.Hash, out var inferred))
            {
                // Counts only time-inferred assignments, which the report lists separately.
                inferred.InferredCount++;
                return inferred;
            }
        }
        return unknown;
    }

    /// <summary>提示词版本战绩 (效果闭环核心)。只读档案, 同一套提示词下的实盘结果累计。</summary>
    public string BuildPromptPerformanceReport()
    {
        var list = BuildPromptPerformance();
        var sb = new StringBuilder();
        sb.AppendLine("====== 提示词版本战绩 (效果闭环) ======");
        sb.AppendLine();
        // The list is empty only when there are no versions and no orders, because unknown orders
        // alone still produce one entry.
        if (list.Count == 0)
        {
            sb.AppendLine("档案里还没有提示词版本记录。");
            sb.AppendLine("提示词版本在程序启动和每次保存配置时自动快照, 之后开的每一笔单都会打上版本标记。");
            return sb.ToString();
        }
        sb.AppendLine("同一套提示词下的实盘结果汇总。改完提示词之后, 用这里的数字判断改动是变好还是变差。");
        sb.AppendLine();
        foreach (var p in list)
        {
            sb.AppendLine(p.Header);
            // Versions with no orders still get their header, plus a short note.
            if (p.Total == 0)
            {
                sb.AppendLine("    这个版本期间没有成交订单");
                sb.AppendLine();
                continue;
            }
            // Orders exist, but none has a close result.
            if (p.Closed == 0)
            {
                sb.AppendLine($"    {p.Total} 笔没有平仓结果 (仍在仓, 或档案里只有开仓记录)");
                sb.AppendLine();
            }
            else
            {
                sb.AppendLine($"    已平仓 {p.Closed} 笔 | 胜 {p.Wins} 负 {p.Losses} | 胜率 {p.WinRate:0}% | "
                              + $"净盈亏 {p.Net:+0.00;-0.00;0.00} | 每笔均 {p.Avg:+0.00;-0.00;0.00}");
                sb.AppendLine("    平仓构成: " + p.CloseBreakdown);
                if (p.SlHitButWin > 0)
                    sb.AppendLine($"    ({p.SlHitButWin} 笔虽是止损平仓但结果盈利: 止损已被移到成本上方保护利润, 计为胜, 不矛盾)");
                // Shown when manual closes make up at least half of the closed orders, for example
                // 5 of 10.
                if (p.Manual > 0 && p.Manual * 2 >= p.Closed)
                    sb.AppendLine($"    (⚠ {p.Manual}/{p.Closed} 笔是手动平仓 —— 结果由人工干预决定, 这版战绩不能全归因于提示词)");
                if (p.HasExcursion)
                    sb.AppendLine($"    平均最大浮盈 {p.AvgMfe:0.00} / 平均最大浮亏 {p.AvgMae:0.00}");
                if (p.OpenNow > 0)
                    sb.AppendLine($"    另有 {p.OpenNow} 笔无平仓结果 (仍在仓或档案缺平仓记录)");
                if (p.InferredCount > 0)
                    sb.AppendLine($"    (其中 {p.InferredCount} 笔按开仓时间反推归入本版本, 非档案直接标记)");
                sb.AppendLine();
            }
        }
        // 版本对比判据: 建议每个版本积累 30 笔以上再下结论, 否则可能是运气
        var cmp = list.Where(p => !p.IsUnknown && p.Closed > 0).ToList();
        if (cmp.Count >= 2)
        {
            var cur = cmp[^1]; var prev = cmp[^2];
            sb.AppendLine($"对比 {prev.Label} → {cur.Label}:");
            sb.AppendLine($"    胜率 {prev.WinRate:0}% → {cur.WinRate:0}%  ({Delta(cur.WinRate - prev.WinRate)} 个百分点)");
            sb.AppendLine($"    每笔均盈亏 {prev.Avg:+0.00;-0.00;0.00} → {cur.Avg:+0.00;-0.00;0.00}  ({Delta(cur.Avg - prev.Avg)})");
            // The smaller closed count decides the 30-order sample warning below.
            int minN = Math.Min(cur.Closed, prev.Closed);
            // Example: 12/20 wins against 6/20 gives z ≈ 1.91 and p ≈ 0.057, which falls in the
            // middle verdict.
            double p = WinRateDiffPValue(prev.Wins, prev.Closed, cur.Wins, cur.Closed);
            // Below 0.05 counts as significant, below 0.2 as a hint, and anything higher as no
            // visible difference.
            var verdict = p < 0.05 ? $"统计显著 (p≈{p:0.00})"
                : p < 0.2 ? $"有点苗头但不显著 (p≈{p:0.00})"
                : $"看不出差异 (p≈{p:0.00}, 大概率是运气)";
            sb.AppendLine($"    胜率差异检验: {verdict}");
            sb.AppendLine(minN >= 30 ? "    样本量够, 这个对比可以作为决策依据。"
                : $"    ⚠ 样本偏小 (较少的一边只有 {minN} 笔), 差异可能是运气。建议每版本积累 30 笔以上再下结论。");
        }
        else
        {
            sb.AppendLine("还不能做版本对比: 需要至少两个版本各自有平仓订单。");
            sb.AppendLine("改一次提示词、跑够一批单之后, 这里就会出现改前改后的胜率对照。");
        }
        return sb.ToString();
    }

    /// <summary>AI-1 提示词战绩摘要 (喂给 AI-3 用; 只列平仓数, 不编造样本外结论)。</summary>
    public string BuildPromptPerformanceDigest(int maxVersions = 4)
    {
        // Versions with no orders at all are dropped from the digest.
        var list = BuildPromptPerformance().Where(p => p.Total > 0).ToList();
        if (list.Count == 0) return "";
        var sb = new StringBuilder();
        // Keeps the last maxVersions entries. When present, the unknown bucket is last and uses
        // one of those slots.
        foreach (var p in list.TakeLast(maxVersions))
        {
            sb.Append(p.DigestHeader);
            sb.Append(p.Closed == 0 ? $" {p.Total} 笔无平仓结果"
                : $" 平仓 {p.Closed} 笔, 胜率 {p.WinRate:0}%, 净盈亏 {p.Net:+0.00;-0.00;0.00}, "
                  + $"每笔均 {p.Avg:+0.00;-0.00;0.00}, {p.CloseBreakdown}");
            sb.AppendLine();
        }
        var cmp = list.Where(p => !p.IsUnknown && p.Closed > 0).ToList();
        if (cmp.Count >= 2)
        {
            // The same last-two comparison as the full report, without the significance test.
            var cur = cmp[^1]; var prev = cmp[^2];
            sb.AppendLine($"对比 {prev.Label}→{cur.Label}: 胜率 {prev.WinRate:0}%→{cur.WinRate:0}%, "
                          + $"每笔均 {prev.Avg:+0.00;-0.00;0.00}→{cur.Avg:+0.00;-0.00;0.00}"
                          + (Math.Min(cur.Closed, prev.Closed) < 30 ? " (样本不足 30 笔, 仅供参考)" : ""));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Example: 1.5 gives "+1.50", -2 gives "-2.00", and 0 gives "+0.00".
    /// </summary>
    private static string Delta(double d) => d >= 0 ? $"+{d:0.00}" : $"{d:0.00}";

    /// <summary>两个比例差异的两比例 Z 检验 (正态近似)。返回双侧 p 值; 样本为空返回 1 (不敢下结论)。</summary>
    private static double WinRateDiffPValue(int winsA, int nA, int winsB, int nB)
    {
        // An empty sample on either side gives 1, meaning no conclusion.
        if (nA <= 0 || nB <= 0) return 1.0;
        double pA = (double)winsA / nA, pB = (double)winsB / nB;
        // The pooled win rate under the assumption that both versions share one rate.
        double pooled = (double)(winsA + winsB) / (nA + nB);
        double se = Math.Sqrt(pooled * (1 - pooled) * (1.0 / nA + 1.0 / nB));
        // se is 0 when the pooled rate is exactly 0 or 1, meaning all wins or all losses, and
        // returns 1 instead of dividing by zero.
        if (se <= 0) return 1.0;
        // Dividing by √2 here turns z into the argument the erf approximation below expects.
        double z = Math.Abs(pA - pB) / se / Math.Sqrt(2);
        // erf 用 Abramowitz & Stegun 7.1.26 近似
        double t = 1.0 / (1.0 + 0.3275911 * z);
        double phi = 1.0 - ((((1.061405429 * t - 1.453152027) * t + 1.421413741) * t - 0.284496736) * t + 0.254829592)
                     * t * Math.Exp(-z * z);
        // Clamping guards against tiny rounding drift outside [0, 1].
        return Math.Clamp(1.0 - phi, 0.0, 1.0);      // 双侧 p = 1 - erf(|z|/√2)
    }

    private static string FmtFriendly(string iso)
    {
        // An unparseable input is returned unchanged, and an empty one becomes "--".
        if (!DateTimeOffset.TryParse(iso, out var t)) return iso == "" ? "--" : iso;
        return t.ToString("MM-dd HH:mm");
    }

    /// <summary>
    /// 空仓诊断: 解释「为什么最近这么久没有开单」。
    /// 只读 archive/cycles_*.jsonl, 统计最近 days 天内 AI-1/AI-2 给出的结论分布, 解释常态但容易被误认成故障。
    /// </summary>
    public string BuildIdleDiagnosis(int days)
    {
        // The window is measured back from the current time, not from the newest archive entry.
        var cutoff = DateTimeOffset.Now.AddDays(-days);
        int total = 0, buyD = 0, sellD = 0, holdD = 0, approve = 0, reject = 0, posBlocked = 0;
        int newsBlocked = 0, sessionBlocked = 0, tradingPaused = 0;
        var latest = "";
        var seenEvents = new HashSet<string>();
        // Remembers the last counted time and conclusion for each event type, to catch
        // near-duplicate writes.
        var lastByType = new Dictionary<string, (DateTimeOffset time, string key)>();
        // 开仓时间索引 (ticket → openTime)
        var orders = LoadOrders();
        var ticketOpenTime = new Dictionary<long, DateTimeOffset>();
        foreach (var o in orders)
        {
            if (DateTimeOffset.TryParse(o.OpenTime, out var ot)) ticketOpenTime[o.Ticket] = ot;
        }
        // 当月和上个月的档案
        foreach (var month in new[] { DateTimeOffset.Now.ToString("yyyyMM"), DateTimeOffset.Now.AddMonths(-1).ToString("yyyyMM") })
        {
            var path = Path.Combine(_root, "cycles_" + month + ".jsonl");
            if (!File.Exists(path)) continue;
            foreach (var line in SafeReadLines(path))
            {
                try
                {
                    using var doc = JsonDocument.Parse(line);
                    var e = doc.RootElement;
                    var ts = GetStr(e, "time");
                    if (!DateTimeOffset.TryParse(ts, out var tsD) || tsD < cutoff) continue;   // 窗口之前的轮次没有诊断意义
                    var type = GetStr(e, "type");
                    // 同一轮可能被重复写出; 按类型+时间去重, 同一秒的 AI-1 和 AI-2 是不同事件。
                    if (!seenEvents.Add(type + "|" + ts)) continue;
                    var key = GetStr(e, "decision") + "|" + GetStr(e, "verdict") + "|" + GetStr(e, "reason");
                    // 同类型轮次结论没变且时间差 ≤3 秒视为重复写入, 不重复计数
                    if (lastByType.TryGetValue(type, out var last) && last.key == key
                        && Math.Abs((tsD - last.time).TotalSeconds) <= 3) continue;
                    lastByType[type] = (tsD, key);
                    if (type == "ai1_analysis")
                    {
                        total++;
                        // The newest round is tracked by ordinal string comparison.
                        if (string.CompareOrdinal(ts, latest) > 0) latest = ts;
                        // Anything other than buy or sell, including an empty decision, counts as
                        // hold.
                        var d = GetStr(e, "decision").ToLowerInvariant();
                        // 已持仓中的方向信号统计 (代表 AI 给的方向被单仓策略挡掉)
                        var posTicket = (long)(GetDouble(e, "ticket") ?? 0);
                        bool posBlk = posTicket > 0;
                        // 该持仓正是这一轮前后 [ts-30s, ts+3min] 内开出来的, 不算已持仓挡单
                        if (posBlk && ticketOpenTime.TryGetValue(posTicket, out var opened)
                            && opened >= tsD.AddSeconds(-30) && opened <= tsD.AddMinutes(3))
                            posBlk = false;
                        switch (d)
                        {
                            case "buy":  buyD++;  break;
                            case "sell": sellD++; break;
                            default:     holdD++; break;
                        }
                        // posBlocked 只统计 buy/sell 方向信号
                        if ((d == "buy" || d == "sell") && posBlk) posBlocked++;
                        // Each flag counts only when the JSON value is the literal true.
                        if (GetBool(e, "newsBlocked"))     newsBlocked++;
                        if (GetBool(e, "sessionBlocked"))  sessionBlocked++;
                        if (GetBool(e, "tradingPaused"))   tradingPaused++;
                    }
                    else if (type == "ai2_review")
                    {
                        // Verdicts other than APPROVE or REJECT are counted in neither total.
                        var v = GetStr(e, "verdict").ToUpperInvariant();
                        if      (v == "APPROVE") approve++;
                        else if (v == "REJECT")  reject++;
                    }
                }
                catch { /* 单行损坏跳过 */ }
            }
        }
        // 窗口内实际已开仓笔数 (与 AI-1 给出的方向做对账)
        var ordersCount = orders.Count(o =>
            DateTimeOffset.TryParse(o.OpenTime, out var ot) && ot >= cutoff);
        var sb = new StringBuilder();
        sb.AppendLine($"====== 空仓诊断 (最近 {days} 天) ======");
        sb.AppendLine();
        // No AI-1 rounds in the window yields a short explanation only.
        if (total == 0)
        {
            sb.AppendLine("档案里没有找到这段时间的 AI 分析记录。");
            sb.AppendLine("可能原因: EA 未运行 / 刚启用决策档案数据还没积累 / MT5 未连接。");
            return sb.ToString();
        }
        sb.AppendLine($"AI-1 共分析 {total} 次:");
        sb.AppendLine($"  · 给出 BUY:  {buyD} 次");
        sb.AppendLine($"  · 给出 SELL: {sellD} 次");
        // Integer division truncates, so 7 holds out of 9 shows 77%.
        sb.AppendLine($"  · 判定 HOLD (观望): {holdD} 次  ({holdD * 100 / total}%)");
        sb.AppendLine();
        if (approve + reject == 0)
            sb.AppendLine("AI-2 审核: 档案里没有审核记录 (EA C3.46 起才记录 AI-2 结论, 老版本 EA 期间的审核不进档案)");
        else
            sb.AppendLine($"AI-2 审核: 通过 {approve} 次 / 否决 {reject} 次");
        if (posBlocked > 0)
            sb.AppendLine($"给出方向时已持仓: {posBlocked} 次 (单仓模式下不会再开新单)");
        sb.AppendLine($"实际开仓: {ordersCount} 笔");
        // 空仓时给出的方向信号与实际成交对账
        int dirSum = buyD + sellD - posBlocked;
        if (dirSum > ordersCount)
        {
            sb.AppendLine($"对账: 空仓时共给出方向信号 {dirSum} 次, 实际成交 {ordersCount} 笔, 差 {dirSum - ordersCount} 次。");
            sb.AppendLine("      差额去向: 被 AI-2 否决 / 被风控或过滤拦截 / 下单失败 / 同一轮重复信号, 可在 AI 日志页按时间细查。");
        }
        sb.AppendLine();
        if (newsBlocked > 0)     sb.AppendLine($"⚠ 有 {newsBlocked} 轮分析时处于新闻过滤屏蔽期");
        if (sessionBlocked > 0)  sb.AppendLine($"⚠ 有 {sessionBlocked} 轮分析时不在允许的交易时段");
        if (tradingPaused > 0)   sb.AppendLine($"⚠ 有 {tradingPaused} 轮分析时交易处于手动暂停状态");
        sb.AppendLine($"最近一次分析: {FmtFriendly(latest)}");
        sb.AppendLine();
        sb.AppendLine("结论参考:");
        // Math.Max guards against division by zero, although total is already known to be positive
        // here.
        if (holdD * 100 / Math.Max(total, 1) >= 70)
            sb.AppendLine("  · 大部分轮次 AI-1 判定观望 → 不是故障, 是行情不满足你提示词的入场条件。");
        if (posBlocked > 0)
            sb.AppendLine("  · 部分方向信号出现在已持仓期间 → 属正常现象, 系统单仓模式不会加仓。");
        if (reject > approve && reject > 0)
            sb.AppendLine("  · AI-2 否决多于通过 → AI-1 给出的信号质量不高, 或 AI-2 风控标准偏严。");
        if (tradingPaused > 0 || sessionBlocked > 0 || newsBlocked > 0)
            sb.AppendLine("  · 存在过滤/暂停拦截 → 先检查风控和过滤设置是不是你想要的。");
        // Uses the same condition as the reconciliation line above.
        if (ordersCount < dirSum)
            sb.AppendLine("  · 空仓时 AI 给过方向但部分没成交 → 常见原因是被 AI-2 否决或被过滤器拦截 (见上方对账行)。");
        return sb.ToString();
    }

    /// <summary>流式逐行读取 JSONL, 跳过空行; 以共享读方式打开 (EA 可能正在追加写入)。</summary>
    private static IEnumerable<string> SafeReadLines(string path)
    {
        // This is a lazy iterator, so the file opens on first enumeration. It closes when the
        // enumeration ends or is disposed, including on an early return from a foreach.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var sr = new StreamReader(fs, Encoding.UTF8);
        string? line;
        while ((line = sr.ReadLine()) != null)
        {
            // Blank and whitespace-only lines are never handed to the JSON parser.
            if (string.IsNullOrWhiteSpace(line)) continue;
            yield return line;
        }
    }

    /// <summary>
    /// Returns "" for a missing or non-string property, never null.
    /// </summary>
    private static string GetStr(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    /// <summary>
    /// GetInt64 throws on fractional numbers, and the caller's per-line catch then drops the line.
    /// </summary>
    private static long GetLong(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : 0;
    /// <summary>
    /// Returns null when the property is absent or not a number, which lets callers apply their own
    /// defaults.
    /// </summary>
    private static double? GetDouble(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;
    /// <summary>
    /// Only a JSON true counts; strings such as "true" give false.
    /// </summary>
    private static bool GetBool(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
}
