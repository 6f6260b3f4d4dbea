/*
 * Builds a long instruction text that asks a chat model to write a reusable role prompt for one of
 * three trading roles (AI-1, AI-2 or AI-3). It then sends that text, with an optional chart
 * screenshot, to a chat-completions endpoint and returns the model's reply. GeneratePromptAsync
 * checks the key, gets the text from BuildGenericMetaPrompt (which uses BuildStyleMode), builds
 * the request JSON by hand, and turns common HTTP failures into user-facing exceptions.
 * BuildMetaPrompt builds a different, longer instruction text using the same role detection.
 * FindLatestScreenshot works on its own and returns the newest PNG in a Screenshots folder next to
 * a given file. The only shared state is the static HttpClient.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace AITradeController.Services;

/// <summary>调用 AI 自动生成 AI-1 / AI-2 / AI-3 角色提示词</summary>
public class PromptGeneratorService
{
    /// <summary>
    /// One client is shared by all instances and calls, so the 120-second timeout covers every
    /// request, including slow image-plus-generation replies; a timeout surfaces as an exception
    /// from SendAsync.
    /// </summary>
    private static readonly HttpClient _http = new()
    {
        Timeout = TimeSpan.FromSeconds(120)
    };

    /// <summary>
    /// Settings for one generation call; any property the caller leaves unset keeps the default
    /// shown here.
    /// </summary>
    public class GenerateRequest
    {
        public string BaseUrl { get; set; } = "https://buyapikey.com";
        public string ApiKey { get; set; } = "";
        public string Model { get; set; } = "gemini-2.5-flash";
        /// <summary>
        /// Used only if the path is non-empty and the file exists; otherwise the request goes out
        /// as text only, with no error.
        /// </summary>
        public string ScreenshotPath { get; set; } = "";  // 最新的 MT5 图表截图
        public string Symbol { get; set; } = "XAUUSD";
        public string Timeframes { get; set; } = "M15, H1, H4";
        public string Direction { get; set; } = "多空都做";
        public string Style { get; set; } = "均衡";
        /// <summary>
        /// Matched by substring, not exact value. Anything that matches neither the AI-2 nor the
        /// AI-3 keywords is treated as AI-1.
        /// </summary>
        public string TargetAI { get; set; } = "AI-1 分析师";  // 要生成哪个 AI 的提示词
        /// <summary>
        /// Empty or whitespace-only text is ignored by both prompt builders.
        /// </summary>
        public string ExtraRequirements { get; set; } = "";  // 用户额外要求
    }

    /// <summary>生成最终提示词 (通过后端 AI)</summary>
    public async Task<string> GeneratePromptAsync(GenerateRequest req)
    {
        // Fails before any file or network work, so a blank or whitespace key never reaches the
        // endpoint.
        if (string.IsNullOrWhiteSpace(req.ApiKey))
            throw new InvalidOperationException("请先在 [AI 模型] 页面填入 API 密钥");

        var metaPrompt = BuildGenericMetaPrompt(req);

        var url = req.BaseUrl.TrimEnd('/') + "/v1/chat/completions";
        var messages = new StringBuilder();
        // The JSON is one messages array holding a single user message whose content is an array
        // of parts. The text part goes through JsonSerializer.Serialize, so quotes, newlines and
        // Chinese characters are escaped correctly.
        messages.Append("[{\"role\":\"user\",\"content\":[");
        messages.Append("{\"type\":\"text\",\"text\":" + JsonSerializer.Serialize(metaPrompt) + "}");

        if (!string.IsNullOrEmpty(req.ScreenshotPath) && File.Exists(req.ScreenshotPath))
        {
            // The whole file is loaded into memory, and its base64 form is about 4/3 its size, so
            // large screenshots inflate the request body.
            var imgBytes = await File.ReadAllBytesAsync(req.ScreenshotPath);
            var b64 = Convert.ToBase64String(imgBytes);
            // The data URL always declares image/png, whatever the file's real format.
            messages.Append(",{\"type\":\"image_url\",\"image_url\":{\"url\":\"data:image/png;base64," + b64 + "\"}}");
        }

        // Closes, in order, the content array, the message object and the messages array opened
        // above.
        messages.Append("]}]");

        // Only the model name is serialized; max_tokens is fixed at 4096, which caps the length of
        // the generated prompt.
        var body = "{\"model\":" + JsonSerializer.Serialize(req.Model) +
                   ",\"messages\":" + messages +
                   ",\"max_tokens\":4096}";

        using var httpReq = new HttpRequestMessage(HttpMethod.Post, url);
        httpReq.Content = new StringContent(body, Encoding.UTF8, "application/json");
        // TryAddWithoutValidation adds the Bearer value as-is, without header-format parsing.
        httpReq.Headers.TryAddWithoutValidation("Authorization", "Bearer " + req.ApiKey);
        httpReq.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

        using var resp = await _http.SendAsync(httpReq);
        // The body is read before checking the status, so error responses can show the server's
        // text.
        var content = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode)
        {
            // Keeps at most the first 300 characters: a 1000-character error body is cut to 300,
            // while a 120-character body is kept whole.
            var short_err = content.Substring(0, Math.Min(300, content.Length));
            // A 503 is given the model-not-available message only if the text contains 分组; a 503
            // without that word falls through to the generic message below.
            if (resp.StatusCode == System.Net.HttpStatusCode.ServiceUnavailable
                && short_err.Contains("分组")) {
                throw new Exception(
                    $"❌ 模型【{req.Model}】在你的令牌分组里没有可用渠道。\n" +
                    $"请到 [AI 模型] 页面点【自动获取最新模型列表】换一个能用的模型, 推荐: gemini-2.5-flash / gemini-3.1-pro-preview。\n\n原始错误: {short_err}");
            }
            // 401 and 429 each get their own hint; the truncated server text is appended in every
            // case.
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized) {
                throw new Exception($"❌ API 密钥无效或已过期。请到 [AI 模型] 页面重新填入正确的密钥。\n\n原始错误: {short_err}");
            }
            if (resp.StatusCode == System.Net.HttpStatusCode.TooManyRequests) {
                throw new Exception($"❌ 请求频率过高被限流。稍等几秒后重试, 或换更便宜的快速模型。\n\n原始错误: {short_err}");
            }
            // Any other non-success status, such as 400 or 500, is reported with its numeric code.
            throw new Exception($"AI 返回 HTTP {(int)resp.StatusCode}: {short_err}");
        }

        // Parse throws JsonException on a body that is not JSON. The path below expects
        // choices[0].message.content, and GetProperty throws if message or content is missing.
        using var json = JsonDocument.Parse(content);
        var root = json.RootElement;
        // Covers a missing choices property and an empty choices array alike; both end in the
        // "empty response" exception.
        if (root.TryGetProperty("choices", out var choices) && choices.GetArrayLength() > 0)
        {
            root = choices[0];
            root = root.GetProperty("message");
            root = root.GetProperty("content");
            // A JSON null content becomes an empty string, and surrounding whitespace or newlines
            // from the model are trimmed.
            return (root.GetString() ?? "").Trim();
        }
        throw new Exception("AI 返回了空响应, 请重试");
    }

    /// <summary>为 AI-1 / AI-2 / AI-3 构建通用角色的 meta-prompt (截图唯一用于识别用户挂载的指标)</summary>
    private static string BuildGenericMetaPrompt(GenerateRequest req)
    {
        // AI-2 is checked first, so a TargetAI that matches both AI-2 and AI-3 keywords is treated
        // as AI-2. "AI-3 监控" gives AI-3, and an empty string or "AI-1 分析师" gives AI-1.
        bool isAI2 = req.TargetAI.Contains("AI-2") || req.TargetAI.Contains("风控");
        bool isAI3 = req.TargetAI.Contains("AI-3") || req.TargetAI.Contains("监控");

        string aiName = isAI2 ? "AI-2" : isAI3 ? "AI-3" : "AI-1";

        // RemoveEmptyEntries with TrimEntries turns "M15, H1, H4" into three entries, the
        // multi-timeframe case. "H1" gives one entry. An empty string or " , " gives none, which
        // still counts as single timeframe, with the placeholder 当前周期 as the primary timeframe.
        var timeframeList = req.Timeframes
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        bool singleTimeframe = timeframeList.Length <= 1;
        string primaryTimeframe = timeframeList.Length > 0 ? timeframeList[0] : "当前周期";

        // Expands the short role name into the descriptive title used in the opening sentence of
        // the instruction text.
        string roleTitle = aiName switch {
            "AI-1" => "AI-1 分析师 - 主分析角色, 看 K 线图给出明确买/卖/观望决策",
            "AI-2" => "AI-2 风控审核员 - 审核 AI-1 的开仓决策是否合理, 输出 APPROVE 或 REJECT",
            "AI-3" => "AI-3 持仓监控专家 - 持仓期间定期分析, 判断是否需要平仓 / 收紧止损",
            _ => aiName
        };

        var sb = new StringBuilder();

        // The text opens by casting the model as a prompt engineer for the chosen role; everything
        // after adds constraints on the prompt it must write.
        sb.AppendLine($"你是一名 \"AI 提示词工程师\", 任务是为 AI 自动交易系统生成 {roleTitle} 的角色提示词.");
        sb.AppendLine();

        // ---- 核心准则: 截图仅用于识别用户图表配置 ----
        sb.AppendLine("# 重要: 你看截图的目的");
        // The symbol appears here only to describe the screenshot. Later rules forbid any symbol
        // name in the generated prompt.
        sb.AppendLine($"我给你一张 MT5 图表截图 (品种: {req.Symbol}).");
        sb.AppendLine($"你看这张图的目的 **不是分析当前行情**, 而是观察用户的 **图表配置**:");
        sb.AppendLine("  - 用户用了什么周期 (M1/M5/M15/M30/H1/H4/D1/W1 等)");
        sb.AppendLine("  - 用户配置了哪些指标 (EMA/SMA 均线、MACD、RSI、布林带、ATR、支撑阻力线、趋势线、通道、自定义指标等)");
        sb.AppendLine("  - 图表上有几个子面板, 分别显示什么");
        sb.AppendLine("  - 图表风格、颜色、是否有自动画线/通道/区间等配置");
        sb.AppendLine();
        sb.AppendLine("# 绝对禁止");
        sb.AppendLine("- 不要提及任何具体价格、点位、数值 (如 \"4530 阻力位\" \"4496 支撑区\" \"RSI 当前 72\")");
        sb.AppendLine("- 不要分析当前趋势方向 (如 \"目前空头主导\" \"价格处于上涨通道\")");
        sb.AppendLine("- 不要描述当前 K 线形态 (如 \"出现吞没形态\")");
        sb.AppendLine("- 不要给出任何与当前截图行情相关的判断");
        sb.AppendLine("- 不要写 JSON 输出格式、示例输出、代码块");
        sb.AppendLine("- 不要写品种名/EA-point/SLTP 固定点数说明; 系统会自动追加或由参数控制");
        sb.AppendLine("- 不要在最终提示词正文中出现具体品种名 (例如 XAUUSD、BTCUSD、EURUSD 等), 统一用 \"当前交易品种\" 代替");
        sb.AppendLine("- 不要写 \"市场复杂多变\" \"需要综合判断\" \"结合多方面因素\" 这类空泛句子; 每条规则都必须能执行、能判断、能筛选");
        // These two role-specific bans cover context the trading system supplies at run time, so
        // the generated prompt must not repeat it.
        if (isAI2)
            sb.AppendLine("- 不要复述 AI-1 的具体决策内容 (方向、置信度、SL/TP、理由), 系统调用 AI-2 时会自动拼接");
        if (isAI3)
            sb.AppendLine("- 不要写当前持仓信息 (开仓价、当前盈亏、持仓时长、当前止损止盈), 系统调用 AI-3 时会自动拼接");
        sb.AppendLine("- 提示词是长期使用的通用模板, 截图中的具体行情几分钟后就变了, 写进去毫无意义");
        sb.AppendLine();

        // ---- 系统背景 ----
        sb.AppendLine("# 系统背景 (生成时必须理解)");
        sb.AppendLine("这是一个三 AI 协作的 MT5 自动交易系统:");
        // This wording, the single-timeframe section, task item 4 and the role sections all branch
        // on singleTimeframe. Changing one branch without the others would give the model
        // contradictory instructions.
        sb.AppendLine(singleTimeframe
            ? $"- AI-1 分析师: 看 {primaryTimeframe} 周期 K 线图, 给出 BUY / SELL / HOLD、置信度和开仓逻辑"
            : "- AI-1 分析师: 看多周期 K 线图, 给出 BUY / SELL / HOLD、置信度和开仓逻辑");
        sb.AppendLine("- AI-2 风控审核员: 审核 AI-1 的开仓决策是否合理, 不合理则 REJECT, 直接否决开仓");
        sb.AppendLine("- AI-3 持仓监控专家: 持仓后定期看图, 判断 HOLD / CLOSE / TIGHTEN(收紧止损)");
        sb.AppendLine("只有 AI-1 决策有效 + AI-2 APPROVE + 置信度达标, EA 才会真正开仓。");
        sb.AppendLine();

        // ---- 用户配置 ----
        sb.AppendLine("# 用户当前配置");
        // The raw Timeframes string is echoed unchanged, not the trimmed list, so the model sees
        // exactly what the user typed.
        sb.AppendLine($"- 分析周期: {req.Timeframes}");
        sb.AppendLine($"- 方向偏好: {req.Direction}");
        sb.AppendLine($"- 交易风格: {req.Style}");
        sb.AppendLine();

        // Added only for zero or one timeframe. It bans multi-timeframe methods so the generated
        // prompt does not refer to charts the analysing model will never receive.
        if (singleTimeframe)
        {
            sb.AppendLine("# ★ 单周期方案 (极其重要)");
            sb.AppendLine($"用户只使用 **{primaryTimeframe}** 一个周期, AI 每次只会看到这一个周期的图表。");
            sb.AppendLine("因此生成的提示词必须遵守:");
            sb.AppendLine($"- 所有分析方法只围绕 {primaryTimeframe} 这一个周期来写");
            sb.AppendLine("- **禁止**写多周期分析方法论 (\"大周期定方向、小周期找入场\"、\"多周期共振\"、\"高周期确认趋势\" 等一律不要出现)");
            sb.AppendLine("- **禁止**要求参考其他周期 (\"结合 H4 趋势\"、\"回看日线\" 等一律不要出现)");
            sb.AppendLine("- 置信度评分、审核条件等也不能以 \"多周期是否共振\" 作为依据, 改用单周期内的信号强度/形态质量/指标一致性");
            sb.AppendLine();
        }

        // ---- 风格档位约束 ----
        sb.AppendLine("# 风格档位 (必须贯穿整个提示词的决策原则)");
        // The style text comes from BuildStyleMode, so a Style value it does not recognise still
        // yields the balanced rules.
        sb.AppendLine(BuildStyleMode(req.Style));
        sb.AppendLine("请把这个风格档位的取向, 体现在 \"分析方法\" 和 \"决策原则\" 里, 尤其是置信度门槛、盈亏比要求、出手积极程度、HOLD/REJECT 倾向。");
        sb.AppendLine();

        // ---- 用户交易风格偏好 (必须融入, 但仍不能变成当前行情分析) ----
        if (!string.IsNullOrWhiteSpace(req.ExtraRequirements))
        {
            // Emitted only for non-whitespace input. The trimmed text is placed between --- lines
            // so the model can tell user wording from the surrounding instructions.
            sb.AppendLine("# 用户的交易风格偏好 (必须融入提示词)");
            sb.AppendLine("用户描述了自己的交易风格或额外要求, 生成的提示词要贴合这些偏好:");
            sb.AppendLine("---");
            sb.AppendLine(req.ExtraRequirements.Trim());
            sb.AppendLine("---");
            sb.AppendLine("将上述偏好自然融入提示词的分析方法和决策原则中, 不要孤立罗列。");
            sb.AppendLine();
        }

        // The numbered requirements fix the length (400 to 1500 characters), the five allowed
        // sections and the plain-text format.
        sb.AppendLine($"# 任务: 为 {aiName} 生成通用的角色提示词");
        sb.AppendLine("要求:");
        sb.AppendLine("1. 中文, 400-1500 字");
        sb.AppendLine("2. 包含: 「角色定位」「分析方法」「关注的指标」「决策原则」");
        sb.AppendLine("3. 「关注的指标」要基于截图中你实际看到的指标来写, 不要凭空编造用户没有的指标");
        sb.AppendLine(singleTimeframe
            ? "4. 给出通用的、可量化的决策阈值 (例如 \"RR < 1.5 则 REJECT\", \"RSI > 70 时观望\", \"信号数量不足则降低置信度\")"
            : "4. 给出通用的、可量化的决策阈值 (例如 \"RR < 1.5 则 REJECT\", \"RSI > 70 时观望\", \"多周期未共振则降低置信度\")");
        sb.AppendLine("5. 提示词必须是通用的, 适用于任何行情状态 (趋势/震荡/突破/盘整), 不要针对当前截图行情做特殊设计");
        sb.AppendLine("6. 不要写 JSON 输出格式 (系统会自动追加)");
        sb.AppendLine("7. 不要写品种名/风险偏好/EA-point/SLTP 固定点数说明 (系统会自动追加或由参数控制)");
        sb.AppendLine("8. 不要 markdown 代码块包裹, 直接输出纯文本");
        sb.AppendLine("9. 不要任何开场白, 第一行直接是 \"你是一名...\" 开头");
        sb.AppendLine("10. 必须使用固定结构, 只允许以下五个一级段落: 角色定位、分析方法、关注的指标、决策原则、风险过滤");
        sb.AppendLine("11. 每个段落都要有可执行规则, 不要写泛泛而谈的描述; 可以写 RR、置信度、共振数量、RSI/MACD/均线条件等通用阈值, 但不能写具体价格");
        sb.AppendLine();

        // ---- 三角色特别要求 ----
        if (isAI2)
        {
            // Follows the same AI-2-then-AI-3 precedence as aiName, so the role section always
            // matches the role title chosen above.
            sb.AppendLine("# AI-2 特别要求");
            sb.AppendLine(singleTimeframe
                ? $"- 重点写如何审核 AI-1 决策: 信号可靠性、{primaryTimeframe} 周期内的信号质量与一致性、入场位置质量、风险收益比、止损止盈合理性"
                : "- 重点写如何审核 AI-1 决策: 信号可靠性、多周期共振、入场位置质量、风险收益比、止损止盈合理性");
            sb.AppendLine(singleTimeframe
                ? "- 明确 APPROVE / REJECT 的通用条件, 例如 RR 低于阈值、信号孤立无确认、追单过远、结构矛盾时必须 REJECT"
                : "- 明确 APPROVE / REJECT 的通用条件, 例如 RR 低于阈值、信号只来自单周期、追单过远、结构矛盾时必须 REJECT");
            sb.AppendLine("- 风格要偏审慎, 宁可错过也不放行低质量交易。");
        }
        else if (isAI3)
        {
            sb.AppendLine("# AI-3 特别要求");
            sb.AppendLine("- 重点写持仓后的通用监控方法: 趋势是否延续、结构是否破坏、动能是否衰退、是否需要保护利润");
            sb.AppendLine("- 明确 HOLD / CLOSE / TIGHTEN 的通用条件, 不要引用具体持仓价格或当前盈亏");
            sb.AppendLine("- 决策原则要体现: 该守就守、该跑就跑, 不因短暂回撤恐慌, 也不因浮盈过度贪婪。");
        }
        else
        {
            sb.AppendLine("# AI-1 特别要求");
            sb.AppendLine(singleTimeframe
                ? $"- 重点写 {primaryTimeframe} 单周期分析流程: 用趋势结构判断环境和方向, 用形态/指标信号确认入场时机, 信号不足时倾向 HOLD"
                : "- 重点写多周期分析流程: 高周期判断环境和方向, 低周期寻找入场触发, 多周期不共振时倾向 HOLD");
            sb.AppendLine("- 关注截图里真实存在的指标, 写清它们如何参与趋势、动能、过滤、入场确认, 不要堆砌没看到的指标");
            sb.AppendLine("- 明确 BUY / SELL / HOLD 的通用条件, 并给出置信度评分原则。");
        }
        sb.AppendLine();

        // ---- 强制自检 ----
        sb.AppendLine("# 写完后自检");
        // The self-check repeats the earlier bans as a final checklist, including the five-section
        // structure from item 10.
        sb.AppendLine("□ 有没有出现具体价格、点位、当前指标数值? 有就删");
        sb.AppendLine("□ 有没有出现具体品种名? 有就替换成 \"当前交易品种\"");
        sb.AppendLine("□ 有没有分析当前行情、当前趋势、当前形态? 有就改成通用方法");
        sb.AppendLine("□ 有没有编造截图里没看到的指标? 有就删");
        sb.AppendLine("□ 有没有空话套话? 有就改成可执行阈值或可判断条件");
        sb.AppendLine("□ 结构是否只有: 角色定位、分析方法、关注的指标、决策原则、风险过滤? 不是就重排");
        sb.AppendLine("□ 放到 3 天后、3 个月后使用是否仍成立? 不成立就重写");
        sb.AppendLine();

        // ---- 输出格式 ----
        sb.AppendLine("# 输出 (纯文本, 直接是提示词正文)");
        sb.AppendLine("只输出最终提示词正文, 不要解释你的生成过程。");

        // The full text is sent as the single text part of the request in GeneratePromptAsync.
        return sb.ToString();
    }

    /// <summary>把风格档位翻译成喂给 AI 的硬指令 (保守/平衡/积极)</summary>
    private static string BuildStyleMode(string style)
    {
        // Keywords are checked in order: 保守 first, then 积极 or 激进. A string containing both 保守 and
        // 积极 is therefore conservative. Anything else, including the default 均衡 and an empty
        // string, gets the balanced rules.
        string s = style.Trim();
        if (s.Contains("保守"))
        {
            return "【保守型】只在高确定性机会出手, 宁可错过也不做错; 要求结构清晰、信号充分、多周期一致, 置信度门槛更高, RR 要求更严格, 更容易 HOLD / REJECT。";
        }
        if (s.Contains("积极") || s.Contains("激进"))
        {
            return "【积极型】更主动抓取交易机会, 可接受一定不确定性; 趋势中愿意顺势追随, 突破初期可入场, 但仍必须有基本结构和风险收益比约束。";
        }
        return "【平衡型】机会与风险兼顾, 不过度保守也不盲目进场; 要求基本结构与信号确认, RR 通常至少 1.5-2, 趋势明确时可适度积极, 信号矛盾时 HOLD。";
    }

    /// <summary>为 AI-1 / AI-2 / AI-3 构建 meta-prompt (不同角色不同要求)</summary>
    private static string BuildMetaPrompt(GenerateRequest req)
    {
        // Same role detection as BuildGenericMetaPrompt, with AI-2 checked before AI-3 and AI-1 as the
        // fallback.
        bool isAI2 = req.TargetAI.Contains("AI-2") || req.TargetAI.Contains("风控");
        bool isAI3 = req.TargetAI.Contains("AI-3") || req.TargetAI.Contains("监控");

        // These labels are used only in the task sentence; role-specific content below branches on
        // the same flags.
        string aiRole = isAI2 ? "AI-2 风控审核" :
                        isAI3 ? "AI-3 持仓监控" :
                                "AI-1 主分析师";

        var sb = new StringBuilder();
        sb.AppendLine("# 任务");
        sb.AppendLine($"你是顶级量化交易提示词工程师, 请为一个三 AI 协作的 MT5 交易系统中的【{aiRole}】角色, 生成一段高质量的系统提示词 (System Prompt)。");
        sb.AppendLine();

        // ===== 重要背景 =====
        sb.AppendLine("# 系统架构 (你必须充分理解)");
        sb.AppendLine("这个 EA 由三个 AI 角色协作:");
        sb.AppendLine("- **AI-1 主分析师**: 看 K 线图独立决策开仓 → 输出 BUY/SELL/HOLD + 置信度 + SL/TP");
        sb.AppendLine("- **AI-2 风控审核**: 看同一张图 + AI-1 的决策 → 投票 APPROVE/REJECT, REJECT 直接否决开仓");
        sb.AppendLine("- **AI-3 持仓监控**: 持仓中每 N 分钟看图 → 决定 HOLD/CLOSE/TIGHTEN(收紧止损)");
        sb.AppendLine("只有 AI-1 信号通过 + AI-2 APPROVE + 置信度达标, EA 才会真正开仓。");
        sb.AppendLine();

        sb.AppendLine("# 用户的交易配置");
        // Unlike the generic builder, this one lists the symbol directly and inserts
        // ExtraRequirements untrimmed on a single bullet line.
        sb.AppendLine($"- 交易品种: {req.Symbol}");
        // Timeframes is inserted verbatim here and again inside the AI-1 entry-condition example.
        sb.AppendLine($"- 多周期方案: {req.Timeframes}  (EA 会把这些周期的 K 线截图拼成一张网格图发给 AI)");
        sb.AppendLine($"- 方向偏好: {req.Direction}");
        sb.AppendLine($"- 交易风格: {req.Style}");
        if (!string.IsNullOrWhiteSpace(req.ExtraRequirements))
            sb.AppendLine($"- 用户额外要求: {req.ExtraRequirements}");
        sb.AppendLine();

        // ===== 图片作用说明 (强制 AI 只看图识别指标配置, 不要分析当前行情) =====
        if (!string.IsNullOrEmpty(req.ScreenshotPath) && File.Exists(req.ScreenshotPath))
        {
            // The screenshot guidance is added only when the file exists at build time, so without
            // an image the model gets no instructions about reading one.
            sb.AppendLine("# 附图的正确用法 (★★★ 极其重要, 看错了整个提示词就废了)");
            sb.AppendLine("附图是用户当前 MT5 图表的一张快照, 给你的目的 **不是让你分析这一刻的行情**, 而是让你 **识别用户的图表配置**, 据此生成一段 **长期可复用** 的方法论提示词。");
            sb.AppendLine();
            sb.AppendLine("## 你看图时**只**需要提取以下信息:");
            sb.AppendLine("1. **用户挂了哪些技术指标** (如: EMA21/EMA55/EMA200、MACD(12,26,9)、RSI(14)、布林带(20,2)、ATR、Ichimoku、自定义 SMC 指标等) — 看子图和主图覆盖物");
            sb.AppendLine("2. **图上展示了哪些周期** (网格中每张子图的标题, 例: M5/M15/H1/H4)");
            sb.AppendLine("3. **图表风格特征** (蜡烛配色、网格密度、是否有自动画线/通道/区间)");
            sb.AppendLine("4. **品种的波动量级感** (大致是窄幅震荡型品种, 还是宽幅趋势型品种) — 只用来定调风格, 不要写具体数字");
            sb.AppendLine();
            sb.AppendLine("## 你看图时**绝对不要**做的事:");
            sb.AppendLine("- ❌ 不要写当前价位、当前支撑/阻力具体数字 (如 \"4530-4535 是阻力\" \"4496 是支撑\")");
            sb.AppendLine("- ❌ 不要描述当前趋势方向 (如 \"目前处于下跌趋势\" \"当前 H1 偏多\")");
            sb.AppendLine("- ❌ 不要点名当前 K 线形态 (如 \"刚出现锤子线\" \"当前正在突破颈线\")");
            sb.AppendLine("- ❌ 不要写 \"当前 ATR 约多少\" \"今日高低多少\" 之类的快照状态");
            sb.AppendLine("- ❌ 不要把图里看到的任何具体数字 / 颜色形态 写进提示词");
            sb.AppendLine();
            sb.AppendLine("**核心准则**: 提示词会被 EA 持续反复使用, 几分钟后行情就变了, 写死任何具体行情信息都是误导。提示词只能描述 **\"看到 X 类型的形态时应该 Y\"** 这种 **方法论**, 不能描述 **\"现在是 X\"** 这种 **快照**。");
            sb.AppendLine();
        }

        // ===== 严禁写的内容 =====
        sb.AppendLine("# ⚠ 严禁内容 (违反则提示词失效)");
        sb.AppendLine();
        sb.AppendLine("## A) EA 运行时会自动追加, 写了反而干扰系统:");
        sb.AppendLine("1. **不要**写输出格式说明 (DECISION/CONFIDENCE/MARKET STATE/STOP LOSS/TAKE PROFIT/REASON 这些字段 EA 会强制要求 AI 输出)");
        sb.AppendLine("2. **不要**写多周期网格说明 (例如 \"图中有几张图、分别是什么周期\")");
        sb.AppendLine("3. **不要**写市场上下文 (ATR/spread/24h高低/价格) — EA 会动态注入 MARKET CONTEXT");
        sb.AppendLine("4. **不要**写 SL/TP 具体点数范围 (EA 会根据风险档位动态注入)");
        sb.AppendLine("5. **不要**写示例 JSON 或示例输出行");
        // Rule 6 is added only for AI-2 or AI-3, and the two are exclusive because aiRole gives
        // AI-2 precedence.
        if (isAI2) sb.AppendLine("6. **不要**写 AI-1 决策的引用 (开仓方向/置信度/SL/TP/理由) — EA 调用 AI-2 时会自动拼接 AI-1 的决策上下文");
        if (isAI3) sb.AppendLine("6. **不要**写持仓信息 (开仓价/当前盈亏/持仓时长/当前止损止盈) — EA 会自动注入");
        sb.AppendLine();

        // ===== 第二类严禁: 截图快照引用 (最容易犯的错) =====
        sb.AppendLine("## B) 行情快照 (写了几分钟后就过时, 严重误导):");
        // The B rules ban every form of snapshot data (prices, current state, current patterns,
        // time words), because the generated prompt is reused long after the screenshot is out of
        // date.
        sb.AppendLine("7. **绝不**出现任何具体价位数字 (如 4530 / 4496 / 1.0850), 一个都不能有");
        sb.AppendLine("8. **绝不**描述\"当前\"行情状态 (\"目前下跌中\" \"近期震荡\" \"刚突破\" 等都禁止)");
        sb.AppendLine("9. **绝不**点名\"当前\"出现的形态 (\"图上刚出现 XXX\" \"当下正在形成 YYY\")");
        sb.AppendLine("10. **绝不**写时间相关词 (\"今日\" \"本周\" \"近 N 根 K 线\" \"最近一波\" 等都禁止)");
        sb.AppendLine("11. **不要**写\"在 4530-4535 这种价位上方时买入\" — 替换为\"在前期高点上方有效突破时买入\"这种**结构性描述**");
        sb.AppendLine();

        // ===== 特别说明: 必须包含的部分 =====
        sb.AppendLine("# 必须包含的内容 (全部是\"方法论\", 不是\"快照\")");
        sb.AppendLine("提示词必须聚焦在 \"这个 AI 角色的**通用思考方式和分析策略**\", 用中文撰写, 800-1800 字。结构:");
        sb.AppendLine();

        // Each role gets its own numbered section list: five items for AI-2, six for AI-3 and
        // seven for AI-1.
        if (isAI2)
        {
            sb.AppendLine("1. **角色定位**: \"你是 AI-2 风控审核员, 职责是对 AI-1 的开仓决策投票通过或否决\" (开头要明确身份)");
            sb.AppendLine("2. **审核维度**: 应该从哪些**通用维度**审核 AI-1 的决策 (信号可靠性、SL/TP 合理性、市场环境、风险收益比) — 不要带任何具体数字");
            sb.AppendLine("3. **APPROVE 条件**: 什么**类型**的情况下应该通过 (例: \"多周期共振 + 关键结构位突破 + RR≥1.5\" 这种通用规则)");
            sb.AppendLine("4. **REJECT 条件**: 什么**类型**的情况下必须否决 (例: \"信号仅来自单一周期\" \"SL 设置在密集成交区内\" 这种通用规则)");
            sb.AppendLine("5. **核心理念**: AI-2 倾向**保守**, 宁可错过也不冒险, 错过机会不亏钱, 但被否决的烂单会赔钱");
        }
        else if (isAI3)
        {
            sb.AppendLine("1. **角色定位**: \"你是 AI-3 持仓监控员, 在持仓期间评估是否要平仓或收紧止损\" (开头要明确身份)");
            sb.AppendLine("2. **监控维度**: 趋势是否还成立、是否出现反转信号、当前盈亏是否需要保护 — 都用**通用判定方法**, 不要锚定具体价位");
            sb.AppendLine("3. **HOLD 条件**: 趋势健康、未出反转信号 → 继续持有 (用结构性描述, 如\"持仓方向的关键均线未失守\")");
            sb.AppendLine("4. **CLOSE 条件**: 出现明确的趋势反转/形态破坏/危险信号 → 立即平仓 (用形态/信号类型描述)");
            sb.AppendLine("5. **TIGHTEN 条件**: 趋势减弱但未反转, 盈利不错 → 收紧止损保护利润 (返回 NEW_SL 距离开仓价的点数)");
            sb.AppendLine("6. **核心理念**: 持仓后 \"该跑就跑, 该守就守\", 不要因为浮亏就慌张, 也不要因为盈利就贪心");
        }
        else
        {
            sb.AppendLine("1. **角色定位**: \"你是 AI-1 主分析师, 看多周期 K 线图独立决策开仓方向\" (开头要明确身份, 强调专业性)");
            sb.AppendLine("2. **分析框架**: 怎么看图的**通用流程** (大周期定方向 → 小周期找时机, 多周期共振原则)");
            // The symbol is written into the indicator instruction, so the model tailors indicator
            // usage to that instrument.
            sb.AppendLine($"3. **关注的技术指标**: 根据你从附图**识别到的用户实际挂载的指标**, 针对性写清每个指标在 {req.Symbol} 上的使用方法 (例: 如果识别到 EMA21/55/200, 就写均线多空排列、金叉死叉、回踩支撑的判定方法; 如果识别到 MACD, 就写背离/金叉死叉/零轴突破的判定方法)。**不要堆砌用户没挂的指标**, **也不要写指标的当前值**");
            sb.AppendLine("4. **入场条件**: 什么**类型**的形态/信号组合出现时给 BUY 或 SELL (例: \"在 " + req.Timeframes + " 的大周期处于上升趋势且小周期回踩到关键均线时给 BUY\")");
            sb.AppendLine("5. **HOLD 条件**: 什么**类型**的情况必须给 HOLD (信号矛盾、震荡区间、风险事件前, **HOLD 不是失败, 是优秀的风险控制**)");
            // Fixed confidence bands: aligned timeframes plus a key-level break score 80-95, a
            // single-timeframe signal 60-75, and conflicting signals below 60.
            sb.AppendLine("6. **置信度评分原则**: 多周期共振 + 关键位突破 = 80-95, 单周期信号 = 60-75, 信号矛盾 = <60");
            sb.AppendLine("7. **特别注意**: 假突破、流动性猎杀、重大新闻窗口等**通用危险场景**的识别方法");
        }
        sb.AppendLine();

        // ===== 检查清单 (强制 AI 自检) =====
        sb.AppendLine("# 写完后自检 (写完先在心里过一遍, 任何一项命中就要重写)");
        sb.AppendLine("□ 提示词里有没有出现具体价位数字 (如 4530)? → 有就删");
        sb.AppendLine("□ 有没有 \"当前\" \"目前\" \"今日\" \"近期\" \"刚刚\" 这类时间词? → 有就改成方法论描述");
        sb.AppendLine("□ 有没有 \"图中可见\" \"附图显示\" 这种描述具体那张图的话? → 必须删");
        sb.AppendLine("□ 把这段提示词放到 3 天后、3 个月后用还成立吗? → 不成立就重写");
        sb.AppendLine("□ 提到的指标是不是**附图里真实存在**的? → 没看到就别写, 不要凭空堆砌");
        sb.AppendLine();

        // ===== 文风要求 =====
        sb.AppendLine("# 文风要求");
        sb.AppendLine("- 专业、精炼、可执行 (避免 \"市场是复杂的\" 这种空话)");
        sb.AppendLine("- 用条目和小标题组织, 但**不要用 markdown 符号** (不要 # ## ** -, 用纯文本和数字编号)");
        // Style and Direction are quoted verbatim, so whatever text the user entered is what the
        // model adjusts to.
        sb.AppendLine("- 针对用户的 \"" + req.Style + "\" 风格调整严格程度");
        sb.AppendLine("- 针对用户的 \"" + req.Direction + "\" 方向偏好调整入场倾向");
        sb.AppendLine();

        sb.AppendLine("# 输出格式");
        sb.AppendLine("- **只输出提示词正文**, 不要输出任何前言后语, 不要写 \"以下是生成的提示词:\" 之类的引导句");
        sb.AppendLine("- **不要使用 markdown 符号** (# ## *** - ``` 等), 用纯文本");
        sb.AppendLine("- 第一句话必须以 \"你是\" 开头, 明确角色身份");
        return sb.ToString();
    }

    /// <summary>找最新的 MT5 截图 (按文件修改时间倒序)</summary>
    public static string? FindLatestScreenshot(string bridgePath)
    {
        // Returns null when the path is empty or has no directory part (a bare file name such as
        // "bridge.txt" gives an empty directory).
        if (string.IsNullOrEmpty(bridgePath)) return null;
        var dir = Path.GetDirectoryName(bridgePath);
        if (string.IsNullOrEmpty(dir)) return null;
        // The folder is a sibling of the given file: "D:\data\bridge.txt" gives
        // "D:\data\Screenshots".
        var shotsDir = Path.Combine(dir, "Screenshots");
        if (!Directory.Exists(shotsDir)) return null;
        // Only top-level .png files are considered, ordered from the most recent write time down.
        var files = new DirectoryInfo(shotsDir).GetFiles("*.png")
            .OrderByDescending(f => f.LastWriteTime);
        // An empty folder gives null through FirstOrDefault and the null-conditional access.
        return files.FirstOrDefault()?.FullName;
    }
}
