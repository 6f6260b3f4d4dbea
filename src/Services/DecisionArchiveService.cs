/*
 * Archives the trading bridge's activity as append-only JSON Lines files under one folder per
 * bridge directory, so the decision history stays after the bridge's own logs change. Start loads
 * the saved scan state and the known order keys, subscribes to the bridge's log and status events,
 * backfills orders from the bridge's ai_log.jsonl on a worker thread, and schedules cleanup of old
 * daily screenshots. Every handler takes the same lock because the scan markers, the order key set
 * and the pending screenshot map are shared between event callbacks and the backfill thread. Each
 * accepted record advances in-memory markers that SaveState persists, so a restart resumes without
 * writing the same events, analyses or prompt sets again.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using AITradeController.Models;

namespace AITradeController.Services;

/// <summary>
/// DecisionArchiveService — 决策档案（长留+自动淘汰）
/// 监听 BridgeService 的事件流，归档 jsonl
/// 数据路径: Documents/LorneTra/DecisionArchive/{hash}/events_YYYYMM.jsonl … archive_state.json
/// </summary>
public class DecisionArchiveService
{
    /// <summary>
    /// Age limit in whole days for the dated folders under Screenshots/daily; only the cleanup
    /// timer reads it, and order screenshots are never removed by it.
    /// </summary>
    private const int DailyScreenshotKeepDays = 7;
    /// <summary>
    /// Window in seconds within which an analysis with the same signature as the last one counts as
    /// a repeat, even though its timestamp moved forward.
    /// </summary>
    private const int JitterToleranceSec = 3;    // AI分析节拍抖动去重阈值
    private readonly BridgeService _bridge;
    /// <summary>
    /// Single lock for all mutable fields below; the bridge callbacks and the backfill loop can run
    /// at the same time.
    /// </summary>
    private readonly object _lock = new();
    private readonly JsonSerializerOptions _jsonOpts = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    // ---- 扫描状态 (archive_state.json) ----
    private string _lastEventTime = "";
    /// <summary>
    /// Tie-breaker for events sharing the same time string; -1 lets a first event with sequence 0
    /// through.
    /// </summary>
    private long _lastEventSeq = -1;
    /// <summary>
    /// Timestamp strings of the last archived analysis for each of the three AIs, compared by
    /// IsNewer to skip repeated status snapshots.
    /// </summary>
    private string _lastAi1Time = "";
    private string _lastAi2Time = "";
    private string _lastAi3Time = "";
    // ---- 开仓截图拷贝(原图) ----
    private string _lastCycleShotAbs = "";
    /// <summary>
    /// Analysis time of the cycle whose screenshot was last seen; stored with each new open so a
    /// later analysis can be judged newer than it.
    /// </summary>
    private string _lastCycleShotTime = "";
    /// <summary>
    /// Opens waiting for a possibly better screenshot, keyed by ticket: the parsed open time, the
    /// analysis time of the shot used, and the local time the entry was made for pruning.
    /// </summary>
    private readonly Dictionary<long, (DateTimeOffset openedAt, string usedShotTime, DateTime createdLocal)> _pendingShotFix = new();
    /// <summary>
    /// Signatures are decision or verdict plus reason, joined by a bar, and feed the jitter check
    /// together with the times above.
    /// </summary>
    private string _lastAi1Sig = "";
    private string _lastAi2Sig = "";
    private string _lastAi3Sig = "";

    /// <summary>
    /// Hash of the current prompts and models, stamped on order and cycle records so each can be
    /// matched to a line in prompts_history.jsonl.
    /// </summary>
    private string _lastPromptHash = "";
    private readonly string _root;
    private readonly string _screenshotDailyDir;
    private readonly string _screenshotOrdersDir;
    private readonly string _stateFile;
    /// <summary>
    /// Kept in a field so the timer stays referenced for the life of the service.
    /// </summary>
    private System.Threading.Timer? _cleanupTimer;

    // orders.jsonl 去重 key: open|ticket, close|ticket, partial_close|ticket|time
    private readonly HashSet<string> _orderKeys = new();
    /// <summary>
    /// Set before reading so a failed or partial read is not retried; whatever keys were parsed by
    /// then stay in the set.
    /// </summary>
    private bool _orderKeysLoaded;

    /// <summary>
    /// Builds every path up front; nothing touches the disk until Start.
    /// </summary>
    public DecisionArchiveService(BridgeService bridge)
    {
        _bridge = bridge;
        // The default folder name is the first 12 hex characters of the SHA-256 of the bridge
        // path, so each bridge gets its own archive, with "default" used when the path is null.
        _root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "LorneTra", "DecisionArchive", ShortHash(bridge.BridgeDir ?? "default"));
        // The root actually used is what AgentMigration.ArchiveRoot returns, given the bridge
        // path, the hash function and the default above.
        _root = AgentMigration.ArchiveRoot(bridge.BridgeDir, ShortHash, _root);
        _screenshotDailyDir = Path.Combine(_root, "Screenshots", "daily");
        _screenshotOrdersDir = Path.Combine(_root, "Screenshots", "orders");
        _stateFile = Path.Combine(_root, "archive_state.json");
    }

    /// <summary>决策档案根目录</summary>
    public string RootDir => _root;

    /// <summary>
    /// Order matters: folders exist before any append, state is loaded before handlers can compare
    /// against it, and the key set is filled before live or backfilled orders are checked.
    /// </summary>
    public void Start()
    {
        // Any exception ends setup quietly, so later steps in this block do not run while the rest
        // of the app keeps going.
        try
        {
            Directory.CreateDirectory(_root);
            Directory.CreateDirectory(_screenshotDailyDir);
            Directory.CreateDirectory(_screenshotOrdersDir);
            LoadState();
            lock (_lock) EnsureOrderKeysLoaded();
            _bridge.AILogAppended += (_, e) => OnAILog(e);
            _bridge.StatusUpdated += (_, s) => OnStatus(s);
            // Runs without awaiting; it takes the lock per line, so live events can interleave
            // with it.
            Task.Run(BackfillOrdersFromBridgeLog);
            // First cleanup runs 30 seconds after start, then every 6 hours on a pool thread.
            _cleanupTimer = new System.Threading.Timer(
                _ => CleanupOldScreenshots(), null,
                TimeSpan.FromSeconds(30), TimeSpan.FromHours(6));
        }
        catch { /* 归档失败不影响主流程 */ }
    }

    /// <summary>
    /// Writes a prompts_history.jsonl line only when the prompt set changes; null sections of the
    /// config become empty strings.
    /// </summary>
    public void SnapshotPrompts(EAConfig? config)
    {
        if (config == null) return;
        try
        {
            var prompts = config.Prompts ?? new PromptsConfig();
            // prompt 文本哈希: 三 AI 全部 prompt + 各自模型
            var fp = (prompts.Ai1Content ?? "") + "\u0001" +
                     (prompts.Ai2Content ?? "") + "\u0001" +
                     (prompts.Ai3Content ?? "") + "\u0001" +
                     (config.Ai1?.Model ?? "") + "\u0001" +
                     (config.Ai2?.Model ?? "") + "\u0001" +
                     (config.Ai3?.Model ?? "");
            var hash = ShortHash(fp);

            lock (_lock)
            {
                // An unchanged hash, including one restored from archive_state.json, writes
                // nothing, so repeated calls with the same config leave one history line.
                if (hash == _lastPromptHash) return;
                _lastPromptHash = hash;
                var line = JsonSerializer.Serialize(new
                {
                    type = "prompts", time = Now(),
                    hash = hash,
                    ai1 = config.Ai1?.Model ?? "",
                    ai2 = config.Ai2?.Model ?? "",
                    ai3 = config.Ai3?.Model ?? "",
                    ai1_prompt = prompts.Ai1Content ?? "",
                    ai2_prompt = prompts.Ai2Content ?? "",
                    ai3_prompt = prompts.Ai3Content ?? "",
                    // 变更历史带上活动Prompt集身份
                    prompt_set_id = prompts.LibrarySetId ?? "",
                    prompt_set_version = prompts.LibraryVersion ?? "",
                }, _jsonOpts);
                // State is saved right after so the new hash survives a restart and is not logged
                // twice.
                AppendLine(Path.Combine(_root, "prompts_history.jsonl"), line);
                SaveState();
            }
        }
        catch { }
    }

    /// <summary>
    /// Archives one bridge log entry into the monthly events file and, for trade events, into
    /// orders.jsonl.
    /// </summary>
    private void OnAILog(AILogEntry e)
    {
        try
        {
            lock (_lock)
            {
                var et = e.Time ?? "";
                // Time strings are compared ordinally, which matches time order only when they
                // share one fixed format; older entries are dropped.
                if (string.CompareOrdinal(et, _lastEventTime) < 0) return;
                // Same time with a sequence at or below the last one is a repeat; for example,
                // time T with seq 5 after T/5 is skipped, while T/6 is kept.
                if (et == _lastEventTime && e.Seq <= _lastEventSeq) return;
                _lastEventTime = et; _lastEventSeq = e.Seq;
                AppendLine(MonthlyFile("events"), JsonSerializer.Serialize(e, _jsonOpts));
                // Opens without a positive ticket still go into the events file but never reach
                // orders.jsonl.
                if (e.Event == "trade_open" && e.Ticket is > 0)
                    ArchiveOrderOpen(e);
                else if (e.Event is "trade_close" or "partial_tp")
                    ArchiveOrderClose(e);

                SaveState();
            }
        }
        catch { }
    }

    /// <summary>
    /// Fills _orderKeys from orders.jsonl once per process; callers hold _lock.
    /// </summary>
    private void EnsureOrderKeysLoaded()
    {
        if (_orderKeysLoaded) return;
        _orderKeysLoaded = true;
        try
        {
            var path = Path.Combine(_root, "orders.jsonl");
            if (!File.Exists(path)) return;
            foreach (var line in File.ReadAllLines(path))
            {
                try
                {
                    // Each line is parsed on its own so one bad line skips only itself.
                    using var doc = JsonDocument.Parse(line);
                    var r = doc.RootElement;
                    var type = r.GetProperty("type").GetString() ?? "";
                    var ticket = r.TryGetProperty("ticket", out var tk) && tk.ValueKind == JsonValueKind.Number ? tk.GetInt64() : 0;
                    // Records without a numeric positive ticket add no key.
                    if (ticket <= 0) continue;
                    var time = r.TryGetProperty("time", out var t) ? t.GetString() ?? "" : "";
                    // Keys use the stored type, so an open_shot record adds its own key and never
                    // blocks a later open for that ticket.
                    _orderKeys.Add(OrderKey(type, ticket, time));
                }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Opens and full closes are unique per ticket, while partial closes also include their time;
    /// for example ticket 42 gives open:42, close:42 and partial:42:T.
    /// </summary>
    private static string OrderKey(string type, long ticket, string time)
        => type == "partial_close" ? $"partial:{ticket}:{time}" : $"{type}:{ticket}";

    /// <summary>
    /// Records a new open once per ticket, copies the latest cycle screenshot for it and queues the
    /// ticket for a later screenshot swap.
    /// </summary>
    private void ArchiveOrderOpen(AILogEntry e)
    {
        EnsureOrderKeysLoaded();
        // HashSet.Add returns false for a known key, so a ticket already archived live or by
        // backfill is not written again.
        if (!_orderKeys.Add(OrderKey("open", e.Ticket.GetValueOrDefault(), e.Time ?? ""))) return;
        var shot = CopyShotForOrder(e.Ticket.GetValueOrDefault(), _lastCycleShotAbs);
        // Only opens with a parseable time join the swap queue, since the swap needs the open time
        // for its 30-second window.
        if (DateTimeOffset.TryParse(e.Time, out var openedAt))
        {
            _pendingShotFix[e.Ticket.GetValueOrDefault()] = (openedAt, _lastCycleShotTime, DateTime.Now);
            PrunePendingShotFix();
        }
        AppendLine(Path.Combine(_root, "orders.jsonl"), JsonSerializer.Serialize(new
        {
            type = "open", time = e.Time,
            ticket = e.Ticket,
            symbol = e.Symbol, direction = e.Direction,
            price = e.Price, lots = e.Lots,
            sl = e.StopLoss, tp = e.TakeProfit,
            confidence = e.Confidence ?? e.Ai1Confidence,
            detectionResult = !string.IsNullOrEmpty(e.Verdict) ? e.Verdict : e.Ai2Verdict,
            promptHash = _lastPromptHash,
            shotPath = shot,
        }, _jsonOpts));
    }

    /// <summary>
    /// Copies a source image into Screenshots/orders as ticket_filename and returns the copy's
    /// path, or an empty string when there is no ticket or source or the copy fails.
    /// </summary>
    private string CopyShotForOrder(long ticket, string srcAbs)
    {
        try
        {
            if (ticket <= 0 || string.IsNullOrEmpty(srcAbs) || !File.Exists(srcAbs)) return "";
            var dest = Path.Combine(_screenshotOrdersDir, $"{ticket}_{Path.GetFileName(srcAbs)}");
            // An existing copy is kept and its path still returned.
            if (!File.Exists(dest)) File.Copy(srcAbs, dest);
            return dest;
        }
        catch { return ""; }
    }

    /// <summary>
    /// Drops queued opens older than 10 minutes of local time so tickets no analysis ever matches
    /// do not pile up.
    /// </summary>
    private void PrunePendingShotFix()
    {
        if (_pendingShotFix.Count == 0) return;
        var cutoff = DateTime.Now.AddMinutes(-10);
        foreach (var k in _pendingShotFix.Where(kv => kv.Value.createdLocal < cutoff).Select(kv => kv.Key).ToList())
            _pendingShotFix.Remove(k);
    }

    /// <summary>
    /// Gives queued opens the screenshot of a newer analysis taken close to the open, recorded as
    /// an extra open_shot line instead of editing the open line.
    /// </summary>
    private void FixPendingOrderShots(string analysisTime, string? shotAbs)
    {
        if (_pendingShotFix.Count == 0 || string.IsNullOrEmpty(shotAbs)) return;
        if (!DateTimeOffset.TryParse(analysisTime, out var a)) return;
        foreach (var kv in _pendingShotFix.ToList())
        {
            var (openedAt, usedShotTime, createdLocal) = kv.Value;
            // Analyses more than 30 seconds after the open are too late for that order; for
            // example an open at 10:00:10 accepts analyses up to 10:00:40.
            if (a > openedAt.AddSeconds(30)) continue;
            // The analysis must be strictly newer than the one whose shot was used at open; an
            // equal time means the same shot.
            if (!string.IsNullOrEmpty(usedShotTime) && DateTimeOffset.TryParse(usedShotTime, out var n) && a <= n) continue;
            var fixedShot = CopyShotForOrder(kv.Key, shotAbs);
            // Removed even if the copy fails, so each queued open gets at most one swap attempt.
            _pendingShotFix.Remove(kv.Key);
            if (fixedShot == "") continue;
            AppendLine(Path.Combine(_root, "orders.jsonl"), JsonSerializer.Serialize(new
            {
                type = "open_shot", time = openedAt.ToString("yyyy-MM-ddTHH:mm:sszzz"),
                ticket = kv.Key, analysisTime = analysisTime, shotPath = fixedShot,
            }, _jsonOpts));
        }
    }

    /// <summary>
    /// Archives a full or partial close; partial_tp events are stored as partial_close.
    /// </summary>
    private void ArchiveOrderClose(AILogEntry e)
    {
        EnsureOrderKeysLoaded();
        var type = e.Event == "partial_tp" ? "partial_close" : "close";
        if (!_orderKeys.Add(OrderKey(type, e.Ticket.GetValueOrDefault(), e.Time ?? ""))) return;
        // Only full closes get a close screenshot; partial closes record an empty path.
        var shot = type == "close" ? ArchiveCloseScreenshot(e.Ticket.GetValueOrDefault(), e.CloseShot) : "";
        AppendLine(Path.Combine(_root, "orders.jsonl"), JsonSerializer.Serialize(new
        {
            type = type, time = e.Time,
            ticket = e.Ticket,
            symbol = e.Symbol, direction = e.Direction,
            profit = e.Profit, profitScope = e.ProfitScope, price = e.ClosePrice ?? e.Price,
            closedLots = e.ClosedLots, remainLots = e.RemainLots,
            closeReason = e.CloseReason,
            mfe = e.Mfe, mae = e.Mae,
            shotPath = shot, msg = e.Msg,
        }, _jsonOpts));
    }

    /// <summary>
    /// Resolves the bridge's relative close screenshot path against the parent of the bridge folder
    /// and copies it as ticket_close.png.
    /// </summary>
    private string ArchiveCloseScreenshot(long ticket, string? relativePath)
    {
        try
        {
            if (ticket <= 0 || string.IsNullOrEmpty(relativePath)) return "";
            var commonDir = Path.GetDirectoryName(_bridge.BridgeDir);
            if (string.IsNullOrEmpty(commonDir)) return "";
            // Forward slashes in the bridge path are changed to the local separator before
            // combining.
            var src = Path.Combine(commonDir, relativePath.Replace('/', Path.DirectorySeparatorChar));
            var dest = Path.Combine(_screenshotOrdersDir, $"{ticket}_close.png");
            if (File.Exists(src))
            {
                // Overwrite is allowed, so a later close for the same ticket path replaces the
                // picture.
                File.Copy(src, dest, overwrite: true);
                return dest;
            }
            // 1.5秒后重试
            Task.Run(async () => {
                await Task.Delay(1500);
                try { if (File.Exists(src)) File.Copy(src, dest, overwrite: true); } catch { }
            });
            // The destination path is returned either way, so the order record names the file the
            // delayed copy writes.
            return dest;
        }
        catch { return ""; }
    }

    /// <summary>
    /// Turns each status snapshot into at most one new line per AI in the monthly cycles file,
    /// skipping snapshots that repeat an analysis already stored.
    /// </summary>
    private void OnStatus(EAStatus s)
    {
        try
        {
            lock (_lock)
            {
                var a1 = s.Ai1;
                // A new AI1 analysis needs a time, must be newer than the last stored one and must
                // not be a jitter repeat of it.
                if (a1 != null && !string.IsNullOrEmpty(a1.LastAnalysisTime)
                    && IsNewer(a1.LastAnalysisTime, _lastAi1Time)
                    && !IsJitterDuplicate(a1.LastAnalysisTime, _lastAi1Time, a1.Decision + "|" + a1.Reason, _lastAi1Sig))
                {
                    _lastAi1Time = a1.LastAnalysisTime;
                    _lastAi1Sig = a1.Decision + "|" + a1.Reason;
                    // The cycle screenshot is copied before the shot time is updated and the
                    // pending opens are fixed, so those opens can take this new image.
                    var shot = ArchiveCycleScreenshot(s.LastScreenshot);
                    _lastCycleShotTime = a1.LastAnalysisTime;
                    FixPendingOrderShots(a1.LastAnalysisTime, shot);
                    var cycleLine = JsonSerializer.Serialize(new
                    {
                        type = "ai1_analysis", time = a1.LastAnalysisTime, archivedAt = Now(),
                        model = a1.Model, decision = a1.Decision,
                        confidence = a1.Confidence, marketState = a1.MarketState,
                        sl = a1.StopLoss, tp = a1.TakeProfit, reason = a1.Reason,
                        symbol = s.Symbol?.Name,
                        bid = s.Symbol?.Bid, ask = s.Symbol?.Ask,
                        spread = s.Symbol?.Spread, atrPoints = s.Symbol?.AtrPoints,
                        ticket = s.Position?.HasPosition == true ? s.Position.Ticket : 0L,
                        tradingPaused = s.Filters?.TradingPaused,
                        newsBlocked = s.Filters?.NewsBlocked, newsReason = s.Filters?.NewsBlockReason,
                        sessionBlocked = s.Filters?.SessionBlocked, session = s.Filters?.SessionStatus,
                        promptHash = _lastPromptHash,
                        screenshot = shot,
                    }, _jsonOpts);
                    AppendLine(MonthlyFile("cycles"), cycleLine);
                    SaveState();
                }

                // AI2 follows the same rule using its verdict as the signature.
                var a2 = s.Ai2;
                if (a2 != null && !string.IsNullOrEmpty(a2.LastAnalysisTime)
                    && IsNewer(a2.LastAnalysisTime, _lastAi2Time)
                    && !IsJitterDuplicate(a2.LastAnalysisTime, _lastAi2Time, a2.Verdict + "|" + a2.Reason, _lastAi2Sig))
                {
                    _lastAi2Time = a2.LastAnalysisTime;
                    _lastAi2Sig = a2.Verdict + "|" + a2.Reason;
                    AppendLine(MonthlyFile("cycles"), JsonSerializer.Serialize(new
                    {
                        type = "ai2_review", time = a2.LastAnalysisTime, archivedAt = Now(),
                        model = a2.Model, verdict = a2.Verdict,
                        riskLevel = a2.RiskLevel, reason = a2.Reason,
                        ai1Time = _lastAi1Time,
                        promptHash = _lastPromptHash,
                    }, _jsonOpts));
                    SaveState();
                }

                var a3 = s.Ai3;
                // AI3 is keyed by its check time when present, otherwise by its analysis time.
                var ai3Key = a3 == null ? "" : (!string.IsNullOrEmpty(a3.LastCheckTime) ? a3.LastCheckTime : a3.LastAnalysisTime);
                if (a3 != null && !string.IsNullOrEmpty(ai3Key)
                    && IsNewer(ai3Key, _lastAi3Time)
                    && !IsJitterDuplicate(ai3Key, _lastAi3Time, a3.Decision + "|" + a3.Reason, _lastAi3Sig))
                {
                    _lastAi3Time = ai3Key;
                    _lastAi3Sig = a3.Decision + "|" + a3.Reason;
                    AppendLine(MonthlyFile("cycles"), JsonSerializer.Serialize(new
                    {
                        type = "ai3_monitor", time = ai3Key, archivedAt = Now(),
                        model = a3.Model, decision = a3.Decision,
                        confidence = a3.Confidence, reason = a3.Reason,
                        ticket = s.Position?.HasPosition == true ? s.Position.Ticket : 0L,
                        profit = s.Position?.HasPosition == true ? s.Position.Profit : 0d,
                        promptHash = _lastPromptHash,
                    }, _jsonOpts));
                    SaveState();
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Treats an analysis as a repeat when its signature matches the last one and the two times are
    /// at most JitterToleranceSec apart; for example the same BUY|reason at 10:00:00 and 10:00:02
    /// is a repeat, while 10:00:05 is stored.
    /// </summary>
    private static bool IsJitterDuplicate(string time, string last, string sig, string lastSig)
    {
        // With no previous time or signature nothing counts as a repeat.
        if (string.IsNullOrEmpty(last) || string.IsNullOrEmpty(lastSig)) return false;
        if (sig != lastSig) return false;
        // Unparseable times never count as repeats.
        if (!DateTimeOffset.TryParse(time, out var cur) || !DateTimeOffset.TryParse(last, out var prev)) return false;
        return Math.Abs((cur - prev).TotalSeconds) <= JitterToleranceSec;
    }

    /// <summary>
    /// Empty last always counts as newer; when both times parse they are compared as instants,
    /// otherwise the strings are compared ordinally.
    /// </summary>
    private static bool IsNewer(string time, string last)
        => string.IsNullOrEmpty(last) || (DateTimeOffset.TryParse(time, out var a) && DateTimeOffset.TryParse(last, out var b) ? a > b : string.CompareOrdinal(time, last) > 0);

    /// <summary>
    /// Reads the bridge's ai_log.jsonl from the start and adds any open, close or partial-close
    /// record that orders.jsonl lacks, each marked backfilled.
    /// </summary>
    private void BackfillOrdersFromBridgeLog()
    {
        try
        {
            var logFile = Path.Combine(_bridge.BridgeDir ?? "", "ai_log.jsonl");
            if (!File.Exists(logFile)) return;
            var ordersPath = Path.Combine(_root, "orders.jsonl");
            lock (_lock) EnsureOrderKeysLoaded();
            // ReadWrite sharing lets the bridge keep appending while this reads.
            using var fs = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(fs, Encoding.UTF8);
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                var trimmed = line.Trim();
                // Strips a byte-order mark that can prefix the first line.
                if (trimmed.Length > 0 && trimmed[0] == '\uFEFF') trimmed = trimmed.Substring(1);
                // Skips blank lines and anything that does not start as a JSON object.
                if (string.IsNullOrEmpty(trimmed) || trimmed[0] != '{') continue;
                AILogEntry? e;
                try { e = JsonSerializer.Deserialize<AILogEntry>(trimmed); }
                catch { continue; }
                if (e?.Ticket == null || e.Ticket <= 0) continue;
                // The lock is taken per entry so live handlers are not blocked for the whole scan.
                lock (_lock)
                {
                    if (e.Event == "trade_open")
                    {
                        // Keys shared with the live path keep an order seen both ways from being
                        // written twice; continue here moves to the next log line.
                        if (!_orderKeys.Add(OrderKey("open", e.Ticket.Value, e.Time ?? ""))) continue;
                        // Backfilled opens carry no prompt hash or screenshot because the state at
                        // open time is unknown.
                        AppendLine(ordersPath, JsonSerializer.Serialize(new
                        {
                            type = "open", time = e.Time, ticket = e.Ticket,
                            symbol = e.Symbol, direction = e.Direction,
                            price = e.Price, lots = e.Lots, sl = e.StopLoss, tp = e.TakeProfit,
                            confidence = e.Confidence ?? e.Ai1Confidence,
                            detectionResult = !string.IsNullOrEmpty(e.Verdict) ? e.Verdict : e.Ai2Verdict,
                            promptHash = "", shotPath = "",
                            backfilled = true,
                        }, _jsonOpts));
                    }
                    else if (e.Event == "trade_close")
                    {
                        if (!_orderKeys.Add(OrderKey("close", e.Ticket.Value, e.Time ?? ""))) continue;
                        AppendLine(ordersPath, JsonSerializer.Serialize(new
                        {
                            type = "close", time = e.Time, ticket = e.Ticket,
                            symbol = e.Symbol, direction = e.Direction,
                            profit = e.Profit, profitScope = e.ProfitScope, price = e.ClosePrice ?? e.Price,
                            closeReason = e.CloseReason,
                            mfe = e.Mfe, mae = e.Mae,
                            shotPath = ArchiveCloseScreenshot(e.Ticket.Value, e.CloseShot), msg = e.Msg,
                            backfilled = true,
                        }, _jsonOpts));
                    }
                    else if (e.Event == "partial_tp")
                    {
                        if (!_orderKeys.Add(OrderKey("partial_close", e.Ticket.Value, e.Time ?? ""))) continue;
                        AppendLine(ordersPath, JsonSerializer.Serialize(new
                        {
                            type = "partial_close", time = e.Time, ticket = e.Ticket,
                            symbol = e.Symbol, direction = e.Direction,
                            profit = e.Profit, price = e.ClosePrice ?? e.Price,
                            closedLots = e.ClosedLots, remainLots = e.RemainLots,
                            closeReason = e.CloseReason, msg = e.Msg,
                            backfilled = true,
                        }, _jsonOpts));
                    }
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Copies the status screenshot into a folder for today's local date, prefixing the time of
    /// day, and remembers the copy for the next order open.
    /// </summary>
    private string ArchiveCycleScreenshot(string? relativePath)
    {
        try
        {
            if (string.IsNullOrEmpty(relativePath)) return "";
            var commonDir = Path.GetDirectoryName(_bridge.BridgeDir);
            if (string.IsNullOrEmpty(commonDir)) return "";
            var src = Path.Combine(commonDir, relativePath.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(src)) return "";
            var dayDir = Path.Combine(_screenshotDailyDir, DateTime.Now.ToString("yyyy-MM-dd"));
            Directory.CreateDirectory(dayDir);
            // The HHmmss prefix keeps copies of the same file name from different cycles apart
            // within a day.
            var dest = Path.Combine(dayDir, $"{DateTime.Now:HHmmss}_{Path.GetFileName(src)}");
            if (!File.Exists(dest)) File.Copy(src, dest);
            // Updated only after a successful copy, so a failed copy leaves the previous image as
            // the one used for opens.
            _lastCycleShotAbs = dest;
            return dest;
        }
        catch { return ""; }
    }

    /// <summary>
    /// Deletes daily screenshot folders whose yyyy-MM-dd name is before today minus the keep days;
    /// a folder eight days old is deleted, one exactly seven days old is kept.
    /// </summary>
    private void CleanupOldScreenshots()
    {
        try
        {
            if (!Directory.Exists(_screenshotDailyDir)) return;
            var cutoff = DateTime.Now.Date.AddDays(-DailyScreenshotKeepDays);
            foreach (var dir in Directory.GetDirectories(_screenshotDailyDir))
            {
                // Folders whose names do not parse in that format are never deleted.
                if (DateTime.TryParseExact(Path.GetFileName(dir), "yyyy-MM-dd", null,
                    System.Globalization.DateTimeStyles.None, out var d) && d < cutoff)
                {
                    try { Directory.Delete(dir, true); } catch { }
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Picks the file by the local clock at write time, not by the record's time, so a late record
    /// lands in the current month.
    /// </summary>
    private string MonthlyFile(string prefix)
        => Path.Combine(_root, $"{prefix}_{DateTime.Now:yyyyMM}.jsonl");

    private static string Now() => DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");

    /// <summary>
    /// Failed appends are dropped quietly; each record is one line ending in \n.
    /// </summary>
    private static void AppendLine(string path, string line)
    {
        try { File.AppendAllText(path, line + "\n", Encoding.UTF8); } catch { }
    }

    /// <summary>
    /// Returns the first 12 lowercase hex characters of the SHA-256 of the UTF-8 input.
    /// </summary>
    private static string ShortHash(string input)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(input ?? ""));
        return Convert.ToHexString(bytes).Substring(0, 12).ToLowerInvariant();
    }

    /// <summary>
    /// Restores the scan markers; a missing or unreadable file leaves the defaults, so the first
    /// events and analyses seen are archived.
    /// </summary>
    private void LoadState()
    {
        try
        {
            if (!File.Exists(_stateFile)) return;
            var st = JsonSerializer.Deserialize<ArchiveState>(File.ReadAllText(_stateFile));
            if (st == null) return;
            _lastEventTime = st.LastEventTime;
            _lastEventSeq = st.LastEventSeq;
            _lastAi1Time = st.LastAi1Time;
            _lastAi2Time = st.LastAi2Time;
            _lastAi3Time = st.LastAi3Time;
            _lastPromptHash = st.LastPromptHash;
            // Signatures that are null in the file become empty strings, which turns off the
            // jitter check until the next analysis sets them.
            _lastAi1Sig = st.LastAi1Sig ?? "";
            _lastAi2Sig = st.LastAi2Sig ?? "";
            _lastAi3Sig = st.LastAi3Sig ?? "";
        }
        catch { }
    }

    /// <summary>
    /// Rewrites the whole state file after each archived record so a crash loses at most the
    /// current one.
    /// </summary>
    private void SaveState()
    {
        try
        {
            var st = new ArchiveState
            {
                LastEventTime = _lastEventTime, LastEventSeq = _lastEventSeq,
                LastAi1Time = _lastAi1Time, LastAi2Time = _lastAi2Time, LastAi3Time = _lastAi3Time,
                LastPromptHash = _lastPromptHash,
                LastAi1Sig = _lastAi1Sig, LastAi2Sig = _lastAi2Sig, LastAi3Sig = _lastAi3Sig,
            };
            File.WriteAllText(_stateFile, JsonSerializer.Serialize(st));
        }
        catch { }
    }

    /// <summary>
    /// JSON shape of archive_state.json; property names are written as they stand because no naming
    /// policy is set.
    /// </summary>
    private sealed class ArchiveState
    {
        public string LastEventTime { get; set; } = "";
        public long LastEventSeq { get; set; } = -1;
        public string LastAi1Time { get; set; } = "";
        public string LastAi2Time { get; set; } = "";
        public string LastAi3Time { get; set; } = "";
        public string LastPromptHash { get; set; } = "";
        public string LastAi1Sig { get; set; } = "";
        public string LastAi2Sig { get; set; } = "";
        public string LastAi3Sig { get; set; } = "";
    }
}
