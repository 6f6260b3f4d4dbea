/*
 * Runs a chat with a language model about a trade review report or, in studio mode, about building
 * a trading system, and keeps each chat as a JSON session file in a folder chosen by mode.
 * SendAsync appends the user turn to the current session and, once it holds more than 24 messages,
 * folds older turns into a running summary. It then builds one large system prompt from the
 * config, the shared memory notes, the latest digests and the session's report, calls the model,
 * appends the reply and saves the session. Starting a new session hands the previous one to a
 * background task that distills a few notes into a memory file shared by both modes under a static
 * lock. The static Extract methods find the same marker pairs the prompt teaches, so callers can
 * apply the prompt, SETUP, SYSTEM and INDICATOR blocks from a reply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using AITradeController.Models;

namespace AITradeController.Services
{
    /// <summary>
    /// 复盘助手对话：持有复盘报告上下文，支持多轮追问、保存/加载会话。
    /// </summary>
    public class ReviewChatService
    {
        /// <summary>
        /// Number of newest messages kept verbatim. CompressHistoryAsync summarizes everything
        /// before them, and BuildModelMessages sends the last 13 (this plus one). With 25 messages,
        /// indices 0..12 are summarized and indices 12..24 are sent, so index 12 appears in both.
        /// </summary>
        private const int KeepRecentMessages = 12;
        /// <summary>
        /// SendAsync compresses whenever the count exceeds this after adding the user turn.
        /// Messages are never removed, so every later send runs compression again over the whole
        /// older part, with the existing summary as a prefix.
        /// </summary>
        private const int CompressThreshold = 24;
        /// <summary>
        /// SaveMemoryNotes keeps only this many of the newest notes.
        /// </summary>
        private const int MaxMemoryNotes = 30;
        /// <summary>Both modes share the memory file, so its load-change-save runs under one lock.</summary>
        private static readonly object MemoryLock = new();

        /// <summary>
        /// These marker pairs are written into the system prompt and also searched for by the
        /// Extract methods. Because both sides use the same constants, editing a marker here keeps
        /// the prompt and the parser in step.
        /// </summary>
        public const string PromptBlockStartAi1 = "[[[PROMPT_AI1_START]]]";
        public const string PromptBlockEndAi1 = "[[[PROMPT_AI1_END]]]";
        public const string PromptBlockStartAi2 = "[[[PROMPT_AI2_START]]]";
        public const string PromptBlockEndAi2 = "[[[PROMPT_AI2_END]]]";
        public const string PromptBlockStartAi3 = "[[[PROMPT_AI3_START]]]";
        public const string PromptBlockEndAi3 = "[[[PROMPT_AI3_END]]]";
        public const string SetupBlockStart = "[[[SETUP_START]]]";
        public const string SetupBlockEnd = "[[[SETUP_END]]]";
        public const string IndicatorBlockStart = "[[[INDICATOR_START]]]";
        public const string IndicatorBlockEnd = "[[[INDICATOR_END]]]";
        public const string SystemBlockStart = "[[[SYSTEM_START]]]";
        public const string SystemBlockEnd = "[[[SYSTEM_END]]]";

        /// <summary>
        /// The folder name depends on the mode, so review chats and studio chats are listed and
        /// loaded separately.
        /// </summary>
        private readonly string _sessionsDir;
        /// <summary>
        /// Unlike the sessions folder, the memory file sits at the archive root, so both modes read
        /// and write the same notes.
        /// </summary>
        private readonly string _memoryFile;
        private readonly bool _studioMode;
        /// <summary>
        /// Reply token cap passed to ChatExAsync. A reply that reaches it comes back cut off and
        /// sets LastReplyTruncated.
        /// </summary>
        private const int ChatMaxTokens = 16384;
        private readonly AiReviewService _ai = new();

        /// <summary>
        /// Passed to every model call this class makes: the chat turn, history compression and
        /// memory distillation.
        /// </summary>
        public string OverrideApiKey { get; set; } = "";

        private readonly JsonSerializerOptions _jsonOpts = new()
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            WriteIndented = true
        };

        /// <summary>
        /// The session SendAsync writes to. Only StartNewSession and LoadSession replace it.
        /// </summary>
        public ChatSession Current { get; private set; } = new();

        /// <summary>最近订单明细摘要，每次 SendAsync 传入刷新，不存入会话历史。</summary>
        private string _ordersDigest = "";
        /// <summary>提示词版本战绩，随订单明细的刷新一起更新。</summary>
        private string _perfDigest = "";

        /// <summary>
        /// Directory creation errors are swallowed. Later reads and writes catch their own
        /// failures, so a missing folder shows up as empty lists and unsaved sessions.
        /// </summary>
        public ReviewChatService(string archiveRoot, bool studioMode = false)
        {
            _studioMode = studioMode;
            _sessionsDir = Path.Combine(archiveRoot, studioMode ? "studio_sessions" : "chat_sessions");
            _memoryFile = Path.Combine(archiveRoot, "assistant_memory.json");
            try { Directory.CreateDirectory(_sessionsDir); } catch { }
        }

        /// <summary>
        /// The Id is the local time to the second and also names the file session_&lt;Id&gt;.json.
        /// A session with no messages is not written until its first save after a reply.
        /// </summary>
        public void StartNewSession(EAConfig config, string overrideModel, string reportContext)
        {
            // Taken before Current is replaced, so the session being left can be distilled below.
            var prev = Current;
            Current = new ChatSession
            {
                Id = DateTime.Now.ToString("yyyyMMdd_HHmmss"),
                Title = "",
                CreatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
                ReportContext = reportContext ?? ""
            };

            // 离开时提炼上一段对话的记忆（后台执行，只处理有实质内容的对话，且只提炼一次）
            if (config != null && prev.Messages.Count >= 4 && !prev.MemoryDistilled)
            {
                // The flag is set and saved before the background task starts. Reloading this
                // session and leaving it again therefore does not distill it a second time.
                prev.MemoryDistilled = true;
                SaveSession(prev);
                // Fire-and-forget on the thread pool. DistillMemoryAsync catches its own errors,
                // and the task keeps its own reference to prev's message list.
                _ = Task.Run(() => DistillMemoryAsync(config, overrideModel, prev));
            }
        }

        /// <summary>
        /// Only a session with no messages takes the report. One already chatted in keeps its own,
        /// and the review page's ask box opens a new session for a new report.
        /// </summary>
        public void SetReportContext(string report)
        {
            // Sessions with no messages are never written, so the report lives only in memory
            // until the first question.
            if (Current.Messages.Count == 0) Current.ReportContext = report ?? "";
        }

        /// <summary>
        /// Returns (id, "CreatedAt  title") for every readable session file that has messages,
        /// newest first.
        /// </summary>
        public List<(string id, string summary)> ListSessions()
        {
            var list = new List<(string id, string summary)>();
            try
            {
                // Ordinal descending order on the file names is newest first, because the Id
                // inside each name is yyyyMMdd_HHmmss.
                foreach (var f in Directory.GetFiles(_sessionsDir, "session_*.json")
                    .OrderByDescending(x => x, StringComparer.Ordinal))
                {
                    // A corrupt or unreadable file is skipped on its own without ending the
                    // listing.
                    try
                    {
                        var s = JsonSerializer.Deserialize<ChatSession>(File.ReadAllText(f));
                        if (s == null || s.Messages.Count == 0) continue;
                        // An untitled session falls back to its first user message, cut to 24
                        // characters plus the truncation suffix, or "(空)" when there is none.
                        var title = string.IsNullOrWhiteSpace(s.Title)
                            ? Truncate(s.Messages.FirstOrDefault(m => m.Role == "user")?.Content ?? "(空)", 24)
                            : s.Title;
                        list.Add((s.Id, s.CreatedAt + "  " + title));
                    }
                    catch { }
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// 重命名一条会话。正在查看的会话改内存并立即保存，
        /// 其他会话直接改文件；改名不会提炼记忆，不影响 MemoryDistilled 标记。
        /// </summary>
        public bool RenameSession(string id, string newTitle)
        {
            // A null title becomes empty and is rejected together with a blank one. Longer titles
            // are cut to 40 characters without a suffix.
            newTitle = (newTitle ?? "").Trim();
            if (string.IsNullOrEmpty(id) || newTitle.Length == 0) return false;
            if (newTitle.Length > 40) newTitle = newTitle.Substring(0, 40);
            try
            {
                // The open session is changed in memory and saved. SaveSession writes nothing for
                // a session without messages, yet true is still returned and the title stays in
                // memory.
                if (Current.Id == id)
                {
                    Current.Title = newTitle;
                    SaveSession(Current);
                    return true;
                }
                // Other sessions are rewritten whole from the deserialized object, so
                // MemoryDistilled and the other fields round-trip unchanged.
                var path = Path.Combine(_sessionsDir, "session_" + id + ".json");
                if (!File.Exists(path)) return false;
                var s = JsonSerializer.Deserialize<ChatSession>(File.ReadAllText(path));
                if (s == null) return false;
                s.Title = newTitle;
                File.WriteAllText(path, JsonSerializer.Serialize(s, _jsonOpts));
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Current is replaced only when the file exists and deserializes to a non-null session.
        /// Unlike StartNewSession, the session being left is not distilled here.
        /// </summary>
        public bool LoadSession(string id)
        {
            try
            {
                var path = Path.Combine(_sessionsDir, "session_" + id + ".json");
                if (!File.Exists(path)) return false;
                var s = JsonSerializer.Deserialize<ChatSession>(File.ReadAllText(path));
                if (s != null)
                {
                    Current = s;
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Errors are swallowed, so a failed write leaves only the in-memory copy. Empty sessions
        /// are never written.
        /// </summary>
        private void SaveSession(ChatSession s)
        {
            try
            {
                if (s.Messages.Count == 0) return;
                var path = Path.Combine(_sessionsDir, "session_" + s.Id + ".json");
                File.WriteAllText(path, JsonSerializer.Serialize(s, _jsonOpts));
            }
            catch { }
        }

        /// <summary>
        /// 最近一次回复是否因达到 token 上限被截断。ChatExAsync 返回了半截文本但不抛异常，
        /// 必须读这个标记 —— 否则被截断的长块会被静默丢弃。
        /// </summary>
        public bool LastReplyTruncated { get; private set; }

        /// <summary>
        /// Appends the user turn, compresses if needed, calls the model and records the reply.
        /// config must be non-null, because BuildModelMessages reads its members directly. On
        /// failure the user turn is removed and the exception rethrown.
        /// </summary>
        public async Task<string> SendAsync(EAConfig config, string overrideModel,
            string userMessage, string ordersDigest = "", string perfDigest = "",
            List<string> imagePaths = null, CancellationToken ct = default,
            Action<string> progress = null)
        {
            // Cleared first, so a call that throws leaves the flag false rather than carrying over
            // the previous reply's value.
            LastReplyTruncated = false;
            // 只有非空才覆盖 —— 各场景的调用点不一定都填了这两个并行段，
            // 留空表示"不更新"而不是"清掉"，否则上一次的战绩/订单会被莫名抹掉。
            if (!string.IsNullOrWhiteSpace(ordersDigest)) _ordersDigest = ordersDigest;
            // Both digests live only in fields, not in the session, so a loaded session gets
            // whatever digests were sent most recently.
            if (!string.IsNullOrWhiteSpace(perfDigest)) _perfDigest = perfDigest;

            // A session with no Id gets a fresh one, and its report context is passed along so the
            // report set earlier is kept.
            if (string.IsNullOrEmpty(Current.Id))
                StartNewSession(config, overrideModel, Current.ReportContext);

            // Captured before any await. If the user starts or loads another session during the
            // compression or the call, the summary and reply still go to the session that asked.
            ChatSession session = Current;
            // A null image list becomes empty, because BuildModelMessages reads Images.Count on
            // every message.
            session.Messages.Add(new ChatMessage
            {
                Role = "user",
                Content = userMessage,
                Time = DateTime.Now.ToString("HH:mm"),
                Images = imagePaths ?? new List<string>()
            });

            // 长对话压缩
            if (session.Messages.Count > CompressThreshold)
                await CompressHistoryAsync(config, overrideModel, session);

            // Compression has already been awaited, so this request sees the updated
            // HistorySummary.
            var msgs = BuildModelMessages(config, session);
            string reply;
            try
            {
                (reply, LastReplyTruncated) = await _ai.ChatExAsync(config, msgs, overrideModel, ChatMaxTokens,
                    imagePaths, ct, OverrideApiKey, true, progress,
                    _studioMode ? "右上角【智能体模型】" : "工具栏【复盘模型】");
            }
            catch
            {
                // 失败时撤回这一轮的用户消息(含图片),否则重试/发别的会把旧图带进下一轮
                if (session.Messages.Count > 0 && session.Messages[session.Messages.Count - 1].Role == "user")
                    session.Messages.RemoveAt(session.Messages.Count - 1);
                // Compression done earlier in this turn is not undone, so the session keeps the
                // newer summary.
                throw;
            }
            // A truncated reply is still stored and returned. Callers find out through
            // LastReplyTruncated.
            session.Messages.Add(new ChatMessage
            {
                Role = "assistant",
                Content = reply,
                Time = DateTime.Now.ToString("HH:mm")
            });

            // The title comes from the first user message that received a reply: 24 characters
            // plus the suffix when longer.
            if (string.IsNullOrWhiteSpace(session.Title))
                session.Title = Truncate(userMessage, 24);

            // Saved after each successful turn, so a session file always ends with an assistant
            // reply.
            SaveSession(session);
            return reply;
        }

        /// <summary>
        /// 改提示词只有这一种正确的写法（解析依赖字段名和输出格式）。
        /// 之前这部分规则埋在聊天代码里，用户另开一个 AI 会话去写提示词时拿不到，
        /// 就会推荐手搓数据面板、写"圆桌会议"这类和本系统无关的架构。
        /// 现在抽成独立片段：聊天系统提示会内嵌它，交易模板智能体也会拿到同一份。
        /// </summary>
        internal static string PromptAuthoringRules()
        {
            // Static and instance-free, so code outside this class can get the same rule text.
            // BuildModelMessages puts it in the system prompt for both modes.
            var sb = new StringBuilder();
            sb.AppendLine("====== 改提示词的硬规则 (违反会导致解析失败或行为异常) ======");
            sb.AppendLine("1. 用户提示词里只写\"你是什么角色、怎么分析市场、关注什么\"。不要写输出格式段落。");
            sb.AppendLine("   EA 会自动在提示词末尾追加: 多周期说明、市场上下文 (现价/点差/ATR/止损止盈推荐范围)、");
            sb.AppendLine("   输出格式、AI-2 的 AI-1 决策上下文、AI-3 的持仓信息。用户手写这些只会和系统注入的内容冲突。");
            sb.AppendLine("2. 不要在提示词里写具体的止损止盈点数范围, 那是 EA 按用户的交易设置动态注入的。");
            sb.AppendLine("3. EA 强制的输出格式如下 (你不用写进提示词, 但策略描述不能和它冲突):");
            sb.AppendLine("   AI-1 摘要行: DECISION / CONFIDENCE / MARKET STATE / STOP LOSS / TAKE PROFIT / REASON");
            sb.AppendLine("   AI-2 单行:   VERDICT: APPROVE|REJECT / RISK_LEVEL / REASON");
            sb.AppendLine("   AI-3 单行:   MONITOR: HOLD|CLOSE|TIGHTEN / CONFIDENCE / NEW_SL / REASON");
            sb.AppendLine("   字段名保持英文; REASON 必须是最后一个字段 (解析器遇到逗号就截断);");
            sb.AppendLine("   止损止盈是单个整数 EA 点数, 不是价格也不是区间, HOLD 时填 0。");
            sb.AppendLine("4. 在 AI-2 提示词里写\"必须完美才通过\"\"有瑕疵就否决\"是无效的: EA 末尾追加的");
            sb.AppendLine("   【系统最终审核标准(优先级最高)】会把这类要求覆盖成\"没有明确硬伤就 APPROVE\"。");
            sb.AppendLine("   想让 AI-2 更严, 要改硬伤条件的表述, 加狠话没用。");
            sb.AppendLine("5. 只能要求 AI 使用截图里真实可见的内容。要求它读 RSI/MACD/ATR/成交量数值而图上没有,");
            sb.AppendLine("   结果只会是它一直保守 HOLD —— 这是\"长期不开单\"最常见的原因之一。");
            sb.AppendLine("6. 如果用户现有提示词里出现\"圆桌会议\"\"主持人裁决\"\"不参考其他成员观点\"这类说法,");
            sb.AppendLine("   那是别的产品的架构, 与本系统不符, 要直接指出并建议删掉。");
            return sb.ToString();
        }

        /// <summary>一键系统子系统的产品手册（只在智能体模式注入）：需求采集 → 输出格式 → 字段约束 → 指标库用法。</summary>
        private static string AgentSystemGuide()
        {
            // Added to the system prompt only in studio mode. Its SYSTEM example uses the same
            // marker constants that ExtractSystemBlock searches for.
            var sb = new StringBuilder();
            sb.AppendLine("====== ④ 生成一键系统 (用户想要一整套交易系统时) ======");
            sb.AppendLine("用户说\"帮我做一套 xx 系统 / 一键系统 / 完整策略 / 照我的思路配一套\"时:");
            sb.AppendLine("1. 先确认需求, 一条消息里最多问 4 个问题, 用户已经说清的不要再问: 交易风格 (顺势 / 日内短线 / 反转 / 震荡高抛低吸)、持仓多久、只在哪些时段交易 (北京时间)、风险偏好 (保守 / 平衡 / 激进), 以及有没有指定的指标或做法。用户说\"你定\"就按最常见的做法直接给。消息以【一键系统向导】开头时条件已选齐, 跳过提问直接给全套; 向导里选的开仓时段相邻的合并成一段 (如 美盘 20:00-24:00 + 深夜 00:00-03:00 → \"20:00-03:00\"), 「全天不限」= sessionWindows 空数组。");
            sb.AppendLine("2. 需求清楚后, 在同一条回复里一次给齐: AI-1、AI-2、AI-3 三个 PROMPT 块 + 一个 SETUP 块 (timeframes + templates, 每个周期一套模板) + 一个 SYSTEM 块; 需要指标库以外的新指标时再加 INDICATOR 块。");
            sb.AppendLine("3. 先用两三句话讲清这套系统怎么赚钱、什么行情会亏、适合什么人, 再给块。不许承诺收益, 结尾提醒: 新系统没有实盘数据, 先用模拟账户跑一段时间。");
            sb.AppendLine("4. 用户点【应用】后程序会: 编译新指标 → 把整套存成「一键系统 → 我的策略」里的一张卡片 → 打开套用预览让用户逐项确认 (自动备份, 可一键撤销)。手数、每日风控、API Key、模型不会被改, 也不要在块里写它们。");
            sb.AppendLine("5. 每张卡片都是独立完整的一套: 用户要改已经生成的系统 (换参数 / 换指标 / 改提示词) 时, 重新完整给出 PROMPT×3 + SETUP + SYSTEM (名字加「·v2」这类版本号), 不要只给改动的那一块。");
            sb.AppendLine("6. 一套完整回复很长, 提示词写精炼 (每份 600~1500 字), 先讲解再给块, 块之后不要再长篇解释, 保证最后的 SYSTEM 块完整输出。");
            sb.AppendLine("7. 平台不提供高频 / 剥头皮系统: 用户要剥头皮、M1 快进快出、一天几十单时, 说明这条规则, 改成入场周期 M5 及以上、每天几单的日内方案 (triggerTF 不用 M1)。");
            sb.AppendLine("SYSTEM 块格式 (JSON, 字段都可选, 没给的沿用用户当前设置):");
            sb.AppendLine(SystemBlockStart);
            sb.AppendLine("{ \"name\": \"伦敦开盘突破·上班族版\", \"description\": \"一句话说明做法和适合谁\", \"category\": \"intraday\", \"holding\": \"日内\", \"frequency\": \"中\", \"level\": \"进阶\",");
            sb.AppendLine("  \"trigger\": \"close\", \"triggerTF\": \"M5\", \"minConfidence\": 70, \"minRiskReward\": 1.5, \"direction\": \"both\", \"riskProfile\": \"balanced\",");
            sb.AppendLine("  \"pending\": true, \"pendingExpiryMinutes\": 60, \"exitMode\": \"hybrid\", \"breakEven\": true, \"breakEvenPct\": 40, \"trailing\": true, \"partialTP\": true, \"partialPct\": 50,");
            sb.AppendLine("  \"sessionWindows\": [\"15:00-19:00\", \"20:00-00:30\"], \"newsFilter\": true, \"ai2\": true, \"ai3\": true, \"ai3IntervalMinutes\": 10 }");
            sb.AppendLine(SystemBlockEnd);
            sb.AppendLine("SYSTEM 字段: category = beginner 新手入门 / trend 顺势趋势 / intraday 日内短线 / reversal 反转·聪明钱 / range 震荡区间; holding = 日内 / 波段 / 长线; frequency = 多 / 中 / 少; level = 入门 / 进阶 / 高阶;");
            sb.AppendLine("trigger = close (选定周期 K 线收盘时分析, 配 triggerTF: M1/M5/M15/M30/H1/H4) 或 interval (固定间隔, 配 intervalMinutes); minConfidence 50~95; minRiskReward 1.0~5.0; direction = both / buy / sell; riskProfile = conservative / balanced / aggressive;");
            sb.AppendLine("用户说\"稳一点 / 保守 / 怕亏\"时: riskProfile = conservative, minConfidence ≥ 75, minRiskReward ≥ 2.0, 开 breakEven; 说\"激进 / 多开单\"时才用 aggressive; 没说就用 balanced;");
            sb.AppendLine("pending = 是否允许回踩限价挂单; exitMode = fixed 固定止盈 / hybrid 混合 (分批落袋 + 追踪) / trailing 纯追踪; breakEvenPct / partialPct = 浮盈到止盈的百分之几时保本 / 分批 (20~90);");
            sb.AppendLine("sessionWindows = 只允许开仓的北京时间段, 最多 3 段 \"HH:MM-HH:MM\" (可跨零点), 空数组 = 全天; newsFilter = 重大数据前后暂停; ai2 / ai3 = 是否开风控审核 / 持仓监控。");
            sb.AppendLine();
            sb.AppendLine("====== AI 读图指标库 (程序自带, 模板 custom 直接引用, 用户机器上没有会自动安装编译, 不用写 INDICATOR 块) ======");
            sb.AppendLine("这些指标把结论直接用文字和价格写在图上, 左上角面板给出 EA 点数距离 p (与 AI 输出的止损止盈同一单位), 比让 AI 看普通指标估数字准得多。生成一键系统时优先用它们。");
            sb.AppendLine("· AI_Vision (结构, 几乎每套都该带): 暗红阻力区块 R1/R2 (现价上方, R1 最近) 和暗绿支撑区块 S1/S2 (现价下方, S1 最近), xN = 测试次数; R 永远是阻力、S 永远是支撑, 提示词里不要写反; HH/HL/LH/LL, BOS↑↓ 趋势延续, CHoCH↑↓ 趋势转向, INV 失效位, DIV↑↓ RSI 背离, PDH/PDL; 面板 STATE (trending_up/trending_down/ranging/volatile, SQUEEZE, ADX) / STRUCT (BULL/BEAR/MIXED + 最近事件 + INV 点数) / RSI·ATR·EMA 偏离 (OVEREXT = 偏离 2 ATR 以上) / R1·S1 点数。");
            sb.AppendLine("  参数: InpPanelMode 2 = 完整 4 行 (入场周期用), 1 = 精简 2 行 (大周期用); InpShowZones / InpShowPrevDay / InpShowDivergence 开关; InpFastEMA / InpSlowEMA 应与模板均线一致 (入场 20/50, 大周期 50/200)。");
            sb.AppendLine("· AI_Session (开盘突破类): 亚盘区间框 ASIA H/L, 伦敦 / 纽约开盘后第一小时区间 LDN OR / NY OR; 面板 SESSION (ASIA/LONDON/LONDON+NY/NEWYORK/LATE + 距开盘时间), ASIA 区间与现价位置 (ABOVE/BELOW/INSIDE x%/forming), OR 状态 (forming/BROKEN↑↓/inside), DAY 已走波幅占 ADR (EXHAUSTED ≥ 90%)。参数 InpORMinutes 开盘区间分钟数。");
            sb.AppendLine("· AI_Liquidity (扫单 / 突破回踩类): PDH/PDL、PWH/PWL、EQH/EQL xN 等高等低、BSL/SSL 未被碰的高低点、RN 整数关口; SWEEP▲ = 刺破上方后收回 (偏空), SWEEP▼ = 刺破下方后收回 (偏多); 面板 LIQ ABOVE / LIQ BELOW (最近两个及点数), LAST SWEEP (几根前、still below/above 或 reclaimed), ROUND。");
            sb.AppendLine("· AI_SMC (聪明钱类): OB↑/OB↓ 订单块 (fresh 未回踩 / tested), FVG↑/FVG↓ 未回补缺口, EQ 中线; 面板 SMC BIAS、PD PREMIUM / DISCOUNT x% (溢价区找空、折价区找多)、最近的 OB 与 FVG 点数距离 (PRICE INSIDE = 在区块里)。");
            sb.AppendLine("· AI_Range (震荡类): 自动识别横盘区间 RANGE TOP/BOT xN 与 MID; 面板 RANGE (价格、高度 ATR 倍数、K 线数、ADX; none = 不是震荡), POS x% (NEAR TOP/NEAR BOT/MIDDLE), BREAKOUT↑↓ / FAILED BREAK↑↓ 假突破, RSI / 布林 %B / ATR。适合配 bollinger(20,2) + rsi。");
            sb.AppendLine("· AI_Fibo (回撤类): 自动选最近一段推动浪 A→B 画斐波那契; 面板 FIB LEG UP/DOWN (幅度、几根前; B not confirmed = 浪还在走), RETRACE x% (SHALLOW / 38.2-50% / GOLDEN ZONE 50-61.8% / DEEP / LEG BROKEN 超过 100% 作废), 38.2/50/61.8/78.6% 位与 0%(B)、100%(A, INV)、127.2/161.8% 扩展位 (EXT, 止盈目标) 的点数。适合放在结构周期, 入场周期配 AI_Candle 找触发; 同图的 AI_Vision 建议 InpShowZones=false。");
            sb.AppendLine("· AI_VWAP (成交量类, 有画线): 金色 VWAP 线 + ±1σ/±2σ 带, InpAnchor 0 = 每天重新累计 (日内策略) / 1 = 每周 (波段); 面板现价偏离几个 σ、在 VWAP 同一侧连续几根, VWAP SLOPE UP/DOWN/FLAT, RVOL 相对成交量, dPOC 本时段成交最密集价, YESTERDAY VA (周锚定为 LAST WEEK VA) 的 VAH/POC/VAL 及开盘价、现价在价值区上方/里面/下方。成交量是 tick 成交量。");
            sb.AppendLine("· AI_Pivot (枢轴类): 日枢轴 P、R1-R3、S1-S3 + 中枢区间 CPR (宽度占 ADR, 开盘在 CPR 上/里/下) + 周枢轴 wP/wR1/wS1; InpPeriod 0 = 自动 (日内图日枢轴), 1 = 周枢轴 (慢节奏策略), 2 = 月枢轴; 面板现价夹在哪两个枢轴之间、各枢轴点数、TOUCHED 本时段每个枢轴被碰过几次 (第一次碰最可靠)。CPR 宽窄只描述事实, 实测不能预测趋势日 / 震荡日, 提示词里不要这样用。");
            sb.AppendLine("· AI_Candle (K 线形态类): 只标已收盘 K 线的 PIN↑↓ 长影线、ENG↑↓ 吞没、STAR↑↓ 早晨/黄昏之星、IB 内包线 (IB BREAK↑↓ = 收盘突破母线); x/3 质量分, @ 后是所在关键位 (@SWING L/H 前低前高、@FLIP 突破回踩、@PDL/@PDH、@EMA20/50), 没有 @ = 半空中; 面板 LAST 信号 (几根前、顺势/逆势)、signal H/L 到现价点数 (突破 H 入场、止损放 L 外)、triggered / not triggered yet、INSIDE BAR active。适合放在入场周期做触发。");
            sb.AppendLine("同一张图挂多个库指标时面板会自动上下排开 (AI_Vision 在最上), 不用写 InpPanelY; 标注太多会挡 K 线, 一张图建议 AI_Vision + 1 个其它库指标, 最多 2 个。");
            sb.AppendLine("模板写法示例: {\"timeframe\":\"M5\",\"name\":\"AI_我的突破_M5\",\"ma\":[{\"period\":20,\"method\":\"ema\",\"color\":\"orange\"}],\"custom\":[{\"name\":\"AI_Vision\",\"subwindow\":false,\"inputs\":{\"InpPanelMode\":\"1\",\"InpShowZones\":\"false\"}},{\"name\":\"AI_Session\",\"subwindow\":false,\"inputs\":{\"InpORMinutes\":\"60\"}}]}");
            sb.AppendLine("★ 用了哪个库指标, AI-1/AI-2/AI-3 提示词里就必须写【图例】说明它的标签和面板含义 (可以照上面的说明改写), 并要求 AI 直接引用标注里的价格和 p, 不要从纵轴估算; 否则 AI 看不懂这些标注。");
            return sb.ToString();
        }

        /// <summary>
        /// Output order: one system message, then an optional summary system message, then up to 13
        /// recent messages. The system text is rebuilt on every call from config, memory notes,
        /// digests and the session's report, each capped by Truncate.
        /// </summary>
        private List<(string role, string content)> BuildModelMessages(EAConfig config, ChatSession session)
        {
            var msgs = new List<(string, string)>();

            var sys = new StringBuilder();

            // Only the opening role text depends on the mode. The structure description and the
            // prompt-block rules that follow go to both modes.
            if (_studioMode)
            {
                sys.AppendLine("你是操盘AI-C3 自动交易系统内置的「AI 智能体」助手, 用户在这里通过对话定制自己的交易系统。");
                sys.AppendLine("你的四大能力: ① 生成/修改 AI-1/AI-2/AI-3 提示词 ② 生成图表模板、更换截图周期 ③ 编写自定义 MT5 指标 (程序会自动编译验证) ④ 按用户需求生成一整套「一键系统」(提示词 + 周期模板 + 指标 + 开单离场参数, 存成用户自己的策略卡片)。");
                sys.AppendLine("回答用中文, 简洁直接。用户描述需求后, 先用两三句话确认理解并给出方案要点, 再输出对应的块; 需求明确时直接给块, 不要反复追问。");
                sys.AppendLine("消息以【一键系统向导】【提示词向导】【图表模板向导】【指标向导】开头时, 是用户在选择界面里点选好的条件: 不要再提问, 直接按条件给出对应的块;");
                sys.AppendLine("选「你定」的项按最常见、最稳妥的做法定, 在讲解里用一句话说明你怎么定的; 用户选的条件之间有冲突时 (比如「少而精」又「激进」), 按更稳妥的一边做并说明。");
            }
            else
            {
                sys.AppendLine("你是操盘AI-C3 自动交易系统内置的复盘助手, 用户是这套系统的使用者。");
                sys.AppendLine("你的职责: 解答复盘报告的疑问、分析亏损原因、指导用户修改提示词。回答用中文, 简洁直接, 不要空话。");
            }
            sys.AppendLine();
            sys.AppendLine("====== 这套系统的真实结构 (以此为准, 不要套用其它产品的架构) ======");
            sys.AppendLine("三个 AI 串行协作。系统里没有\"圆桌会议\", 没有\"主持人\", 没有 AI-4, 成员之间不投票。");
            sys.AppendLine("· AI-1 分析师: 看 K 线截图 (可能是多周期拼接图), 给出 BUY/SELL/HOLD、置信度、止损止盈点数。");
            sys.AppendLine("· AI-2 风控审核: 看同样的图, 而且 EA 会把 AI-1 的决策/置信度/止损/止盈/风险收益比/市场状态/理由原文喂给它。");
            sys.AppendLine("  它不是独立发言者, 它审的就是 AI-1 报上来的那一单, 输出 APPROVE 或 REJECT。");
            sys.AppendLine("· AI-3 持仓监控: 只在持仓期间按间隔运行, 输出 HOLD/CLOSE/TIGHTEN, 决定平仓或收紧止损。");
            sys.AppendLine("· 只有 AI-1 给出方向 + AI-2 APPROVE + 置信度达标, EA 才真正下单。AI-2、AI-3 都可以在设置里关闭。");
            sys.AppendLine();
            sys.AppendLine(PromptAuthoringRules());
            sys.AppendLine("当用户要求你给出修改后的提示词时, 必须输出完整的新提示词全文(不是差异), 并用以下标记包裹以便程序识别:");
            sys.AppendLine($"AI-1 提示词用 {PromptBlockStartAi1} 和 {PromptBlockEndAi1} 包裹;");
            sys.AppendLine($"AI-2 提示词用 {PromptBlockStartAi2} 和 {PromptBlockEndAi2} 包裹;");
            sys.AppendLine($"AI-3 提示词用 {PromptBlockStartAi3} 和 {PromptBlockEndAi3} 包裹。");
            sys.AppendLine("一次可以同时给出多块, 程序会让用户确认后一起应用。没有把握或用户没要求时不要输出提示词块。");
            sys.AppendLine();
            sys.AppendLine("★ 应用流程 (必须如实告知用户, 严禁编造): 你输出块之后, 输入框上方会出现绿色【应用】按钮,");
            sys.AppendLine("只有用户亲手点击它并确认, 内容才真正写入系统。你自己没有任何直接修改配置的能力, 系统里不存在\"自动应用\"。");
            sys.AppendLine("所以: ① 每次给出块后, 结尾提醒用户\"点击输入框上方的绿色【应用】按钮生效\";");
            sys.AppendLine("② 用户说\"应用吧/没生效/配置没变\"时, 说明他还没点按钮 —— 告诉他去点, 并重新输出完整块保证按钮在场;");
            sys.AppendLine("③ 永远不要宣称\"已应用/将自动应用\", 那不是你能做到的事。");
            sys.AppendLine();

            // ---------------------------------------------------- 截图周期 / 图表模板
            var curTfs = TemplateBuilderService.PresetTimeframes(
                config.MultiTF?.Preset ?? "", config.MultiTF?.CustomTimeframes ?? "");
            sys.AppendLine("====== 截图周期与图表模板 (你有权限提案修改) ======");
            sys.AppendLine($"当前截图周期: {curTfs} | 模板方案: {config.MultiTF?.Template} {config.MultiTF?.CustomMap} | 分析节奏: {config.Analysis?.TriggerSummary}。");
            sys.AppendLine("用户要求更换分析周期或图表指标组合(模板)时, 输出一个 SETUP 块 (JSON), 程序会让用户确认后自动生成 MT5 模板文件并热应用, 下一轮截图立即生效。示例:");
            sys.AppendLine(SetupBlockStart);
            sys.AppendLine("{ \"timeframes\": \"M5,M15\", \"analysisIntervalMinutes\": 3, \"template\": { \"name\": \"AI_短线双均线RSI\", \"ma\": [{\"period\":20,\"color\":\"red\",\"width\":2},{\"period\":60,\"color\":\"yellow\",\"width\":2}], \"rsi\": {\"period\":14} } }");
            sys.AppendLine(SetupBlockEnd);
            sys.AppendLine("需要每个周期看不同模板时 (比如 M5 看信号版、M15 看结构版、H1 看趋势版), 用 templates 数组代替 template, 每项用 timeframe 声明它负责的周期:");
            sys.AppendLine(SetupBlockStart);
            sys.AppendLine("{ \"timeframes\": \"M5,M15,H1\", \"templates\": [ {\"timeframe\":\"M5\",\"name\":\"AI_M5信号\",\"ma\":[{\"period\":20,\"color\":\"red\"}]}, {\"timeframe\":\"M15\",\"name\":\"AI_M15结构\",\"bollinger\":{\"period\":20,\"deviation\":2}}, {\"timeframe\":\"H1\",\"name\":\"AI_H1趋势\",\"ma\":[{\"period\":144,\"color\":\"yellow\"}]} ] }");
            sys.AppendLine(SetupBlockEnd);
            sys.AppendLine("SETUP 块规则:");
            sys.AppendLine("· 各字段都可选: 只换周期就不给 template/templates, 只换模板就不给 timeframes;");
            sys.AppendLine("· timeframes 只能从 M1,M5,M15,M30,H1,H4,D1 里选 2~5 个, 逗号分隔, 从小到大;");
            sys.AppendLine("· templates 数组: 每项的 timeframe 可以是一个或多个周期 (如 \"M15,H1\"); 没写 timeframe 的项作为其余周期的兜底; 尽量让全部截图周期都有归属;");
            sys.AppendLine("· ★ 用户对哪个周期挂什么指标/什么参数有明确要求时, 必须严格照做, 不许替换成你认为更好的组合;");
            sys.AppendLine("  用户没有具体要求时, 才按 \"小周期看入场信号 / 中周期看结构 / 大周期看趋势\" 的思路建议分工, 并讲清理由让用户决定;");
            sys.AppendLine("· template.name 必须以 AI_ 开头 (程序不允许覆盖用户手工保存的模板);");
            sys.AppendLine("· 内置指标支持: ma (最多4条, method 可选 sma/ema, 默认 sma) / bollinger (period, deviation) / rsi (period) / stochastic (k, d, slowing);");
            sys.AppendLine("· template 还可以带 custom 数组挂载已编译的自定义指标: \"custom\": [{\"name\":\"AI_指标英文名\",\"subwindow\":false,\"inputs\":{\"参数名\":\"值\"}}];");
            // Only studio mode allows references to library indicators and same-reply INDICATOR
            // blocks, because only studio mode describes those in the prompt.
            sys.AppendLine(_studioMode
                ? "  name 必须与 MQL5\\Indicators\\ 里已存在的 .ex5 文件名完全一致 (还没编译过的指标不能引用, 程序会拒绝); 例外: AI 读图指标库里的指标和同一条回复 INDICATOR 块里的新指标, 程序会先自动安装编译;"
                : "  name 必须与 MQL5\\Indicators\\ 里已存在的 .ex5 文件名完全一致 (还没编译过的指标不能引用, 程序会拒绝);");
            sys.AppendLine("  主图叠加类 (箭头/均线/通道) 用 subwindow:false, 独立震荡类 (类RSI) 用 subwindow:true; 除以上之外的指标一律不支持, 不要编;");
            sys.AppendLine("  inputs 会随模板一起生效 (EA 截图时就是套用这个模板); 自己写的新指标, 还要把用户要的参数值直接写成源码默认值, 用户手动挂指标时也是同一个效果;");
            sys.AppendLine("· 颜色支持 red/yellow/white/lime/blue/orange/aqua/magenta/gray 或 #RRGGBB; 背景是黑色, 优先亮色;");
            sys.AppendLine("· rsi 和 stochastic 是副窗指标, 最多共 2 个; 副窗越多主图K线越扁, 没特殊要求时最多给 1 个副窗;");
            sys.AppendLine("· 换到更小的周期时建议同时把 analysisIntervalMinutes 调小 (如 M5 主周期建议 3), 并主动提醒用户: 提示词里的周期描述最好配套更新 (可以同时给 PROMPT 块);");
            sys.AppendLine("· 用户没提周期/模板需求时不要输出 SETUP 块。");
            sys.AppendLine();

            // ---------------------------------------------------- 自定义指标编写 (仅智能体模式)
            if (_studioMode)
            {
                // Studio-only section. It teaches the INDICATOR block layout that
                // ExtractIndicatorBlock expects: a "name:" first line followed by the source.
                sys.AppendLine("====== 自定义 MT5 指标 (你可以直接写代码, 程序会自动编译) ======");
                sys.AppendLine("用户要定制指标时, 输出 INDICATOR 块: 第一行是 name: AI_英文名 (仅字母数字下划线, AI_ 开头), 第二行起是完整 mq5 源码:");
                sys.AppendLine(IndicatorBlockStart);
                sys.AppendLine("name: AI_Example");
                sys.AppendLine("#property indicator_chart_window");
                sys.AppendLine("...(完整可编译的 MQL5 指标源码)...");
                sys.AppendLine(IndicatorBlockEnd);
                sys.AppendLine("INDICATOR 块规则:");
                sys.AppendLine("· 必须是完整、自包含、可直接编译的 MQL5 指标源码 (这是 MT5/MQL5, 不是 MQL4);");
                sys.AppendLine("· 经典坑 (编译不报错但图上看不到): OnCalculate 的 time/open/high/low/close 参数默认不是序列数组;");
                sys.AppendLine("  如果你的指标缓冲区用了 ArraySetAsSeries(...,true), 则用到的价格数组也必须逐个 ArraySetAsSeries(high,true) 等, 否则索引会指向几千根前的旧K线, 图形画到视野外;");
                sys.AppendLine("· 禁止交易函数 (OrderSend/CTrade/PositionOpen 等)、网络 (WebRequest/Socket)、DLL (#import)、文件删除 —— 程序写盘前会扫描, 命中即拒绝;");
                sys.AppendLine("· 程序写入 MQL5\\Indicators\\ 后自动用 MetaEditor 编译; 编译报错时错误会自动回传给你, 你必须修正并重新输出完整 INDICATOR 块 (不是差异);");
                sys.AppendLine("· 用户要\"指标+模板\"一条龙时, 可以在同一条回复里同时给 INDICATOR 块和 SETUP 块 (SETUP 的 template.custom 引用该指标名):");
                sys.AppendLine("  程序会先编译指标, 编译成功才生成模板并应用, 失败则模板一并跳过 —— 所以引用名必须与 INDICATOR 块的 name 一致;");
                sys.AppendLine("· 指标已经编译成功过的 (会话记录或长期记忆里有), 后续 SETUP 直接引用即可, 不用重发 INDICATOR 块;");
                sys.AppendLine("· 优先建议用内置指标组合解决需求, 内置满足不了再写自定义指标。");
                sys.AppendLine();

                sys.AppendLine(AgentSystemGuide());
            }

            // ---------------------------------------------------- 战绩学习
            sys.AppendLine("下面若给出【提示词版本战绩】, 那是每一版提示词对应的真实成交结果。给修改建议前先看它:");
            sys.AppendLine("上一次改动让胜率变好还是变差, 有数就用数说话; 某一版平仓样本不足 30 笔时必须提醒用户结论不可靠, 不要把小样本波动当成因果。");

            // 长期记忆
            var memNotes = LoadMemoryNotes();
            if (memNotes.Count > 0)
            {
                sys.AppendLine();
                sys.AppendLine("====== 长期记忆 (你与该用户历史交流的要点) ======");
                foreach (var n in memNotes) sys.AppendLine("· " + n);
            }

            var p = config.Prompts;
            // The AI-2 and AI-3 prompt sections are nested inside this check, so they appear only
            // when an AI-1 prompt exists. AI-3 appears only in studio mode.
            if (p != null && !string.IsNullOrWhiteSpace(p.Ai1Content))
            {
                sys.AppendLine();
                sys.AppendLine("====== 用户当前的 AI-1 提示词 ======");
                sys.AppendLine(Truncate(p.Ai1Content, 4000));
                if (!string.IsNullOrWhiteSpace(p.Ai2Content))
                {
                    sys.AppendLine("====== 用户当前的 AI-2 提示词 ======");
                    sys.AppendLine(Truncate(p.Ai2Content, 2500));
                }
                if (_studioMode && !string.IsNullOrWhiteSpace(p.Ai3Content))
                {
                    sys.AppendLine("====== 用户当前的 AI-3 提示词 ======");
                    sys.AppendLine(Truncate(p.Ai3Content, 2000));
                }
            }

            if (_studioMode)
            {
                // ExitMode 1 maps to hybrid and 2 to pure trailing. Any other value, or a null
                // Risk, is shown as fixed take-profit.
                var exitLabel = config.Risk?.ExitMode switch { 1 => "混合 (分批 + 追踪)", 2 => "纯追踪", _ => "固定止盈" };
                var sess = config.Session;
                // Blank custom windows are dropped before joining. For example, "15:00-19:00", ""
                // and "20:00-00:30" give "只在 15:00-19:00 / 20:00-00:30 开仓 (preset)".
                var winLabel = sess != null && sess.Enabled
                    ? "只在 " + string.Join(" / ", new[] { sess.Custom1, sess.Custom2, sess.Custom3 }
                          .Where(w => !string.IsNullOrWhiteSpace(w))) + " 开仓 (" + sess.Preset + ")"
                    : "全天";
                sys.AppendLine();
                sys.AppendLine($"====== 用户当前的开单与离场设置 ====== " +
                    $"最低置信度 {config.Analysis?.MinConfidence} · 最低盈亏比 {config.Trading?.MinRiskReward} · 方向 {config.Trading?.Direction} · " +
                    $"风险档 {config.StopLoss?.RiskProfile} · 回踩挂单 {(config.Pending?.Enabled == true ? "开" : "关")} · 离场 {exitLabel} · 时段 {winLabel} · " +
                    $"AI-2 {(config.Ai2?.Enabled == true ? "开" : "关")} · AI-3 {(config.Ai3?.Enabled == true ? "开" : "关")}。用户说\"在我现在的基础上改\"时以此为准。");
            }

            // Performance digest is capped at 1500 characters. The orders digest is capped at 3000
            // and the report at 20000, each with the truncation suffix.
            if (!string.IsNullOrWhiteSpace(_perfDigest))
            {
                sys.AppendLine();
                sys.AppendLine("====== 提示词版本战绩 (每版提示词的真实成交结果) ======");
                sys.AppendLine(Truncate(_perfDigest, 1500));
            }

            if (!string.IsNullOrWhiteSpace(_ordersDigest))
            {
                sys.AppendLine();
                sys.AppendLine("====== 最近订单档案 (每次对话自动附上, 可直接引用回答) ======");
                sys.AppendLine(Truncate(_ordersDigest, 3000));
            }

            // The report belongs to the session, unlike the two digests, so each saved session
            // keeps the report it was started with.
            if (!string.IsNullOrWhiteSpace(session.ReportContext))
            {
                sys.AppendLine();
                sys.AppendLine("====== 本次会话基于的复盘报告 ======");
                sys.AppendLine(Truncate(session.ReportContext, 20000));
            }

            msgs.Add(("system", sys.ToString()));

            // The summary covers messages older than the recent window. The full list stays in
            // the session's Messages and is never trimmed.
            if (!string.IsNullOrWhiteSpace(session.HistorySummary))
                msgs.Add(("system", "====== 本会话早前对话摘要 ======\n" + session.HistorySummary));

            // Images are not sent from history. Each message only gets a note with its image
            // count, and the current turn's files reach ChatExAsync through the imagePaths
            // argument.
            var recent = session.Messages.TakeLast(KeepRecentMessages + 1).ToList();
            foreach (var m in recent)
            {
                var content = m.Content;
                if (m.Images.Count > 0) content += $"\n[本消息附带 {m.Images.Count} 张图片]";
                msgs.Add((m.Role, content));
            }

            return msgs;
        }

        /// <summary>
        /// Summarizes all but the last 12 messages and stores the result in HistorySummary. Each
        /// message is cut to 500 characters, and the call uses a 2048-token cap without the
        /// caller's cancellation token. Any failure leaves the previous summary as it was.
        /// </summary>
        private async Task CompressHistoryAsync(EAConfig config, string overrideModel, ChatSession session)
        {
            try
            {
                // With 25 messages, old holds the first 13.
                var old = session.Messages.Take(session.Messages.Count - KeepRecentMessages).ToList();
                if (old.Count == 0) return;
                var transcript = string.Join("\n", old.Select(m => (m.Role == "user" ? "用户" : "助手") + ": " + Truncate(m.Content, 500)));
                var prompt = "把下面的对话压缩成不超过 300 字的要点摘要, 保留结论、数字和已达成的共识, 丢弃寒暄和过程。";
                // The existing summary is sent together with the full older transcript, so the new
                // summary replaces the old one instead of adding to it.
                var prev = string.IsNullOrWhiteSpace(session.HistorySummary) ? "" : "已有摘要:\n" + session.HistorySummary + "\n\n新增对话:\n";
                var summary = await _ai.ChatAsync(config,
                    new List<(string, string)> { ("system", prompt), ("user", prev + transcript) },
                    overrideModel, 2048, null, default, OverrideApiKey);
                session.HistorySummary = summary;
            }
            catch { }
        }

        /// <summary>
        /// Expects {"notes": [...]} at the root. A missing file, bad JSON or a missing "notes"
        /// property all give an empty list, and null or empty entries are dropped.
        /// </summary>
        public List<string> LoadMemoryNotes()
        {
            try
            {
                if (!File.Exists(_memoryFile)) return new List<string>();
                using var doc = JsonDocument.Parse(File.ReadAllText(_memoryFile));
                return doc.RootElement.GetProperty("notes").EnumerateArray()
                    .Select(x => x.GetString() ?? "").Where(x => x != "").ToList();
            }
            catch { return new List<string>(); }
        }

        /// <summary>
        /// The note is stamped to the minute before the duplicate check. The same text added in a
        /// different minute is stored again.
        /// </summary>
        public void AddMemoryNote(string note)
        {
            if (string.IsNullOrWhiteSpace(note)) return;
            // The read, change and write happen under the shared lock, so a background
            // distillation cannot overwrite this note with an older list.
            lock (MemoryLock)
            {
                var notes = LoadMemoryNotes();
                var line = $"[{DateTime.Now:MM-dd HH:mm}] {note.Trim()}";
                if (notes.Any(n => n == line)) return;
                notes.Add(line);
                SaveMemoryNotes(notes);
            }
        }

        /// <summary>
        /// Callers hold MemoryLock. When over the cap only the newest 30 are kept, so 32 notes drop
        /// the first 2. Write errors are swallowed.
        /// </summary>
        private void SaveMemoryNotes(List<string> notes)
        {
            try
            {
                if (notes.Count > MaxMemoryNotes)
                    notes = notes.TakeLast(MaxMemoryNotes).ToList();
                File.WriteAllText(_memoryFile, JsonSerializer.Serialize(new
                {
                    updatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
                    notes
                }, _jsonOpts));
            }
            catch { }
        }

        /// <summary>
        /// Runs on the thread pool after StartNewSession. The model call sits outside the lock, so
        /// the lock covers only the file update. Each message is cut to 400 characters, and the
        /// reply is capped at 1500 tokens.
        /// </summary>
        private async Task DistillMemoryAsync(EAConfig config, string overrideModel, ChatSession session)
        {
            try
            {
                var transcript = string.Join("\n", session.Messages.Select(m => (m.Role == "user" ? "用户" : "助手") + ": " + Truncate(m.Content, 400)));
                var prompt = "从下面这次交易复盘对话中提炼 1-3 条值得长期记住的要点, 供下次对话使用。" +
                             "只记: 用户的交易风格/偏好、达成的结论、做过的提示词修改及原因。每条一行, 以'-'开头, 不超过 50 字。没有值得记的就回复'无'。";
                var result = await _ai.ChatAsync(config,
                    new List<(string, string)> { ("system", prompt), ("user", transcript) },
                    overrideModel, 1500, null, default, OverrideApiKey);
                // A reply of exactly "无" after trimming means nothing to keep, and the memory file
                // is left untouched.
                if (result.Trim() == "无") return;

                lock (MemoryLock)
                {
                    var notes = LoadMemoryNotes();
                    var date = DateTime.Now.ToString("MM-dd");
                    foreach (var line in result.Split('\n'))
                    {
                        // Leading dashes, middle dots and spaces are stripped. For example, "-
                        // 偏好顺势" becomes "偏好顺势".
                        var n = line.Trim().TrimStart('-', '·', ' ');
                        // Fragments under 4 characters are skipped, and so is any note already
                        // contained in an existing line, which also blocks repeats within the same
                        // reply.
                        if (n.Length < 4 || notes.Any(x => x.Contains(n))) continue;
                        // Distilled notes are stamped with the date only, while AddMemoryNote
                        // stamps the time as well.
                        notes.Add($"[{date}] {n}");
                    }
                    SaveMemoryNotes(notes);
                }
            }
            catch { }
        }

        // ================================================================ 提示词块提取

        /// <summary>
        /// 从回复中提取所有修改后的提示词（可多块，覆盖 AI1/AI2/AI3）。
        /// 返回 (目标类型, 新提示词全文) 列表。
        /// </summary>
        public static List<(string target, string content)> ExtractPromptBlocks(string reply)
        {
            // Only the first block per target is taken. Results come in AI1, AI2, AI3 order
            // whatever order the reply used, and bodies under 20 characters are ignored.
            var list = new List<(string, string)>();
            if (string.IsNullOrEmpty(reply)) return list;
            (string target, string start, string end)[] blocks =
            {
                ("AI1", PromptBlockStartAi1, PromptBlockEndAi1),
                ("AI2", PromptBlockStartAi2, PromptBlockEndAi2),
                ("AI3", PromptBlockStartAi3, PromptBlockEndAi3)
            };
            foreach (var (target, start, end) in blocks)
            {
                var content = ExtractBetween(reply, start, end);
                if (content.Length >= 20) list.Add((target, content));
            }
            return list;
        }

        /// <summary>从回复中提取图表模板方案 JSON（SETUP 块），没有则返回空串。</summary>
        public static string ExtractSetupBlock(string reply)
        {
            if (string.IsNullOrEmpty(reply)) return "";
            var json = ExtractBetween(reply, SetupBlockStart, SetupBlockEnd);
            // SETUP bodies under 10 characters count as absent.
            return json.Length >= 10 ? json : "";
        }

        /// <summary>从回复中提取一键系统方案 JSON（SYSTEM 块），没有则返回空串。</summary>
        public static string ExtractSystemBlock(string reply)
        {
            if (string.IsNullOrEmpty(reply)) return "";
            var json = ExtractBetween(reply, SystemBlockStart, SystemBlockEnd);
            // Same rule as the SETUP block: under 10 characters counts as absent.
            return json.Length >= 10 ? json : "";
        }

        /// <summary>
        /// 从回复中提取自定义指标源码（INDICATOR 块）。
        /// 块内第一行必须是 "name: AI_英文名"，之后是完整的 mq5 源码。
        /// 返回 (指标名, 源码)，没有则两者皆空。
        /// </summary>
        public static (string name, string source) ExtractIndicatorBlock(string reply)
        {
            if (string.IsNullOrEmpty(reply)) return ("", "");
            var body = ExtractBetween(reply, IndicatorBlockStart, IndicatorBlockEnd);
            // The body must be at least 50 characters and contain a newline. The first line must
            // start with "name:" in any case. For example, "name: AI_Example\n#property ..."
            // yields ("AI_Example", "#property ...").
            if (body.Length < 50) return ("", "");
            int nl = body.IndexOf('\n');
            if (nl < 0) return ("", "");
            var first = body.Substring(0, nl).Trim();
            if (!first.StartsWith("name:", StringComparison.OrdinalIgnoreCase)) return ("", "");
            var name = first["name:".Length..].Trim();
            var source = body[(nl + 1)..].Trim();
            // 容错: AI 偶尔会给源码包一层 ``` 代码围栏
            source = Regex.Replace(source, @"^```[a-zA-Z0-9+]*\s*", "");
            source = Regex.Replace(source, @"\s*```$", "").Trim();
            // After fence removal the name must be at least 3 characters and the source at least
            // 50. Nothing else is checked here.
            if (name.Length < 3 || source.Length < 50) return ("", "");
            return (name, source);
        }

        /// <summary>
        /// Unknown targets are returned unchanged.
        /// </summary>
        public static string TargetName(string target) => target switch
        {
            "AI1" => "AI-1 分析提示词",
            "AI2" => "AI-2 风控提示词",
            "AI3" => "AI-3 监控提示词",
            _ => target
        };

        /// <summary>
        /// Finds the first start marker and the first end marker after it, using ordinal
        /// comparison. Returns "" if either is missing, otherwise the trimmed text between them
        /// with one surrounding code fence removed.
        /// </summary>
        private static string ExtractBetween(string text, string start, string end)
        {
            int s = text.IndexOf(start, StringComparison.Ordinal);
            if (s < 0) return "";
            int e = text.IndexOf(end, s + start.Length, StringComparison.Ordinal);
            if (e < 0) return "";
            var content = text.Substring(s + start.Length, e - s - start.Length).Trim();
            // Without Multiline, ^ matches only the start of the content, so only a fence on its
            // first line is removed.
            content = Regex.Replace(content, @"^```[a-zA-Z]*\s*", "");
            content = Regex.Replace(content, @"\s*```$", "").Trim();
            return content;
        }

        /// <summary>
        /// Null gives "". Longer text keeps its first max characters plus the truncation suffix, so
        /// the result can be longer than max by the suffix length.
        /// </summary>
        private static string Truncate(string? s, int max)
        {
            if (string.IsNullOrEmpty(s) || s!.Length <= max) return s ?? "";
            return s.Substring(0, max) + "...(截断)";
        }
    }
}
