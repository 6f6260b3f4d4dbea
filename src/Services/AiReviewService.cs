/*
 * Sends trade-review and free-form chat requests to an AI relay. It picks one of two wire formats
 * from the model name and the relay: OpenAI-compatible chat completions, or Gemini native
 * generateContent. RunReviewAsync picks which screenshots to attach (losses first, capped), builds
 * a long Chinese review prompt that says which images were attached, compresses the images and
 * always streams the reply. ChatExAsync builds multi-turn payloads, can stream or not, and retries
 * once at 8192 tokens when the upstream rejects the token limit. Every reply, streamed or whole,
 * is reduced to text plus a finish reason. That reason is normalised so that token-limit stops
 * read "length". Two static HttpClients and a per-line idle timeout are shared by all calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AITradeController.Models;

namespace AITradeController.Services
{
    /// <summary>
    /// 交易复盘的 AI 调用。复用 AI-1 的模型/Key 配置 (只读取, 绝不修改)。
    /// </summary>
    public class AiReviewService
    {
        /// <summary>
        /// 调用复盘模型分析订单; 只读取 AI-1 配置, 绝不修改其中任何字段。
        /// 传入 ReviewOrder(列表用, 轻量)或 ReviewOrderContext(订单上下文)来建提示词。
        /// </summary>
        public async Task<string> RunReviewAsync(
            EAConfig config,
            List<ReviewOrder> orders,
            List<ReviewOrderContext> contexts,
            List<PromptVersionBlock> promptVersions,
            string overrideModel = "",
            List<string>? postCloseOutcomes = null,
            System.Action<string>? progress = null,
            CancellationToken ct = default)
        {
            // A blank or whitespace-only override falls back to the AI-1 model, and a missing Ai1
            // section yields "". Unlike ChatExAsync, the API key here has no override and always
            // comes from Ai1.
            string model = !string.IsNullOrWhiteSpace(overrideModel) ? overrideModel : (config.Ai1?.Model ?? "");
            model = model.Trim();
            string apiKey = (config.Ai1?.ApiKey ?? "").Trim();
            // The normalised base URL is later joined directly with "/v1/chat/completions" or
            // "/v1beta/models/...", so both protocols depend on it.
            string baseUrl = RelayConfig.Normalize(config.Relay?.BaseUrl);
            // Rejected before any image is loaded or any request is built, so a missing key costs
            // no work.
            if (model == "" || apiKey == "") throw new System.InvalidOperationException("请先到 [AI 模型] 页配置 AI-1 的模型和 API 密钥");

            // 所有订单一次性送去(用户要求的总结性分析)。图片是次要材料, 用"亏损优先 + 总数上限"控制上传开销。
            // 每笔订单最多 2 张(开仓 + 平仓), 12 张 = 6 单, 任何常见模型的上下文都装得下。
            var chosen = new List<(string Label, string Path)>();
            // These sets record which tickets actually got an image into the request. The prompt
            // uses them to tell the model whether each archived screenshot was attached or left
            // out by the cap.
            var attachedOpen = new HashSet<long>();
            var attachedClose = new HashSet<long>();
            // Descending on bools puts losses first, then orders that have a close screenshot;
            // OrderBy is stable, so ties keep list order. Example: eight losing orders, each with
            // both screenshots, give the first six two images each and hit MaxImages = 12.
            foreach (var o in orders.OrderByDescending(x => x.IsLoss).ThenByDescending(x => x.HasCloseScreenshot))
            {
                // The cap is checked before each add, so an order can get its open image while its
                // close image is dropped once the count reaches 12.
                if (o.HasScreenshot && chosen.Count < MaxImages) { chosen.Add(($"订单 #{o.Ticket} 开仓时截图", o.Screenshot)); attachedOpen.Add(o.Ticket); }
                if (o.HasCloseScreenshot && chosen.Count < MaxImages) { chosen.Add(($"订单 #{o.Ticket} 平仓时截图", o.CloseScreenshot)); attachedClose.Add(o.Ticket); }
            }
            // Returns "" when multi-timeframe is off, and BuildReviewPrompt then omits the
            // timeframe line.
            string tfLabel = ResolveTimeframes(config);
            // Must run after the selection loop, because the prompt text reads attachedOpen and
            // attachedClose.
            string prompt = BuildReviewPrompt(orders, contexts, promptVersions, tfLabel, attachedOpen, attachedClose, postCloseOutcomes);

            // 截图宽度上限: 图少时给 1600, 图多时压到 1024, 控制请求体大小。
            int maxWidth = chosen.Count <= 6 ? 1600 : 1024;
            // 双协议: URL + payload 从模型类型派生, 再也不需要重试探测。
            bool geminiNative = model.StartsWith("gemini", System.StringComparison.OrdinalIgnoreCase) && RelayConfig.SupportsGeminiNative(baseUrl);
            // Reported before the build call because BuildOpenAIRequest and BuildGeminiRequest
            // decode and re-encode every image synchronously.
            progress?.Invoke($"正在压缩 {chosen.Count} 张截图并组装请求...");
            string url, body;
            if (!geminiNative)
            {
                (url, body) = BuildOpenAIRequest(baseUrl, model, prompt, chosen, maxWidth, stream: true);
            }
            else
            {
                (url, body) = BuildGeminiRequest(baseUrl, model, prompt, chosen, maxWidth, stream: true);
            }
            progress?.Invoke($"已发送给 {model}, 等待首个响应 (慢模型首包可能要 1-2 分钟)...");
            // The review always streams, and only the text is kept; the finish reason is dropped.
            // modelSetting and shrinkHint only shape the wording of error messages.
            string content = (await SendStreamingAsync(url, body, apiKey, geminiNative, model, progress, ct, modelSetting: "工具栏【复盘模型】", shrinkHint: "少选几笔订单")).text;
            // Whitespace-only output counts as empty. A reasoning-only "length" stop has already
            // thrown inside SendStreamingAsync.
            if (string.IsNullOrWhiteSpace(content)) throw new System.Exception("AI 返回了空内容, 请重试或换一个模型");
            return content;
        }

        /// <summary>
        /// 流式发送一次聊天补全并在内存中拼出完整结果; 同时上报进度。
        /// 只有响应不是 SSE 时才按普通 JSON 解析。
        /// </summary>
        private static async Task<(string text, string finishReason)> SendStreamingAsync(
            string url, string body, string apiKey, bool gemini, string model,
            System.Action<string>? progress, CancellationToken ct,
            string modelSetting = "工具栏【复盘模型】", string shrinkHint = "少选几笔订单")
        {
            // The request, and below it the response, are disposed when the method exits,
            // including on every throw path.
            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            // The same Bearer header is sent for both protocols. The unvalidated add skips
            // HttpClient's header format checks.
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + apiKey);
            // Both media types are accepted so a relay that ignores the stream flag can still
            // answer with plain JSON, which is handled below.
            req.Headers.TryAddWithoutValidation("Accept", "text/event-stream, application/json");
            req.Content = new StringContent(body, Encoding.UTF8, "application/json");
            HttpResponseMessage resp;
            try
            {
                // ResponseHeadersRead lets SendAsync finish as soon as headers arrive, so the 600
                // s client timeout only bounds the wait for the first response. Body reading is
                // bounded by StreamIdleTimeout instead.
                resp = await _streamHttp.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
            }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested)
            {
                // A TaskCanceledException while the caller's token is not cancelled means the
                // HttpClient timeout fired. It becomes a TimeoutException, while a real user
                // cancel propagates unchanged.
                throw new System.TimeoutException(
                    $"模型 {model} 等了 {_streamHttp.Timeout.TotalSeconds:0} 秒还没开始响应。" +
                    $"这个模型太慢或在中转站上卡住了, 建议在{modelSetting}里填一个响应快的模型 (到 [AI 模型] 页的模型列表里挑), 再重试。");
            }
            using (resp)
            {
                // On failure the error body is read first so the relay's own message can go into
                // the exception text.
                if (!resp.IsSuccessStatusCode)
                {
                    string errBody = await resp.Content.ReadAsStringAsync(ct);
                    int sc = (int)resp.StatusCode;
                    // Known status codes get a Chinese hint, and the shrink advice is supplied by
                    // the caller; any other code gets no hint.
                    string hint = sc switch
                    {
                        400 => "请求被中转拒绝 (常见: 模型不支持图片输入, 或请求体过大) — 试试换模型或" + shrinkHint,
                        401 => "API 密钥无效, 请到 [AI 模型] 页重新填入",
                        413 => "请求体过大 (图片太多), 请" + shrinkHint,
                        429 => "请求频率过高或额度不足, 稍后再试",
                        503 => "此模型在你的令牌分组里没有可用渠道, 请到 [AI 模型] 页换一个模型",
                        _ => ""
                    };
                    // The text "HTTP {sc}" matters: ChatExAsync matches "HTTP 400" in this message
                    // to decide on its token-limit retry.
                    throw new System.Exception($"AI 调用失败 (HTTP {sc}) {hint}\n{Truncate(errBody, 300)}");
                }
                // A missing Content-Type gives "", which sends the response down the non-SSE
                // branch.
                string mediaType = resp.Content.Headers.ContentType?.MediaType ?? "";
                using var stream = await resp.Content.ReadAsStreamAsync(ct);

                // Without an event-stream content type, the whole body is read at once. JSON
                // (after leading whitespace) is parsed as a single response; anything else is
                // treated as SSE text that was sent with the wrong header.
                if (!mediaType.Contains("event-stream", System.StringComparison.OrdinalIgnoreCase))
                {
                    using var sr = new StreamReader(stream, Encoding.UTF8);
                    string whole = await sr.ReadToEndAsync(ct);
                    if (whole.TrimStart().StartsWith("{"))
                        return (gemini ? ParseGeminiResponse(whole) : ParseOpenAIResponse(whole), FinishOf(whole, gemini));
                    return ParseSseText(whole, gemini);
                }

                // Reads the SSE body one line at a time so progress can be reported while text
                // arrives.
                var reader = new StreamReader(stream, Encoding.UTF8);
                var sb = new StringBuilder();
                // Counts reasoning characters only for progress messages; that text never enters
                // the result.
                int reasoningChars = 0;
                // Each chunk may overwrite this, so the last finish reason seen wins.
                string lastFinish = "";
                // MinValue makes the first chunk that adds content report at once.
                DateTime lastReport = DateTime.MinValue;
                while (true)
                {
                    // Each line read races a 180 s delay. The delay also observes ct, so a user
                    // cancel ends the race and is rethrown as OperationCanceledException, not a
                    // timeout.
                    var readTask = reader.ReadLineAsync(ct).AsTask();
                    var done = await Task.WhenAny(readTask, Task.Delay(StreamIdleTimeout, ct));
                    if (done != readTask)
                    {
                        ct.ThrowIfCancellationRequested();
                        // When text has already arrived, the timeout message carries all of it, so
                        // a long partial answer is not lost.
                        throw new System.TimeoutException(sb.Length > 0
                            ? $"模型 {model} 已输出 {sb.Length} 字后 {StreamIdleTimeout.TotalSeconds:0} 秒没有新内容, 连接可能已中断。\n\n已收到的部分内容:\n{sb}"
                            : $"模型 {model} 连接成功但 {StreamIdleTimeout.TotalSeconds:0} 秒内没有输出任何内容 (可能在长时间思考或已卡住)。建议在{modelSetting}里换一个响应快的模型重试。");
                    }
                    string? line = await readTask;
                    // A null line means the server closed the stream, which ends the reply the
                    // same way as [DONE].
                    if (line == null) break;
                    // Only "data:" lines carry payload.
                    if (!line.StartsWith("data:", System.StringComparison.Ordinal)) continue;   // SSE 注释行(": PROCESSING") 和事件名行都跳过
                    // Drops the five-character "data:" prefix and surrounding spaces.
                    string data = line.AsSpan(5).Trim().ToString();
                    // "[DONE]" is the OpenAI-style terminator; anything after it is ignored.
                    if (data == "[DONE]") break;
                    // Empty or non-object payloads are skipped rather than handed to the JSON
                    // parser.
                    if (data.Length == 0 || data[0] != '{') continue;

                    // Progress is throttled to at most one report per 500 ms and only fires when
                    // the chunk added text or reasoning. Example: 20 chunks within 400 ms produce
                    // a single report.
                    if (ParseSseChunk(data, gemini, sb, ref reasoningChars, ref lastFinish)
                        && (DateTime.Now - lastReport).TotalMilliseconds >= 500)
                    {
                        lastReport = DateTime.Now;
                        progress?.Invoke(sb.Length > 0
                            ? $"AI 输出中... 已收到 {sb.Length} 字"
                            : $"AI 思考中... (推理 {reasoningChars} 字, 尚未开始输出正文)");
                    }
                }
                // No body text plus a token-limit stop means the whole budget went to reasoning,
                // so a clearer error replaces an empty result.
                if (sb.Length == 0 && lastFinish == "length")
                    throw new System.Exception("模型把全部输出预算用在了内部推理上, 没有正文。请换一个非推理模型或更强的模型重试。");
                return (sb.ToString(), lastFinish);
            }
        }

        /// <summary>从完整响应体里取 finish reason (兼容两种协议)</summary>
        private static string FinishOf(string json, bool gemini)
        {
            // Any parse failure, or a shape without the expected fields, yields "", which callers
            // treat as not truncated.
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                string fr = "";
                if (gemini)
                {
                    if (root.TryGetProperty("candidates", out var cs) && cs.GetArrayLength() > 0
                        && cs[0].TryGetProperty("finishReason", out var g) && g.ValueKind == JsonValueKind.String)
                        fr = g.GetString() ?? "";
                }
                else if (root.TryGetProperty("choices", out var cs) && cs.GetArrayLength() > 0
                        && cs[0].TryGetProperty("finish_reason", out var f) && f.ValueKind == JsonValueKind.String)
                    fr = f.GetString() ?? "";
                // Either spelling of the token-limit reason, compared case-insensitively, maps to
                // "length", the value ChatExAsync tests for its Truncated flag. Other reasons pass
                // through unchanged.
                return fr.Equals("MAX_TOKENS", System.StringComparison.OrdinalIgnoreCase) || fr.Equals("max_tokens", System.StringComparison.OrdinalIgnoreCase) ? "length" : fr;
            }
            catch { return ""; }
        }

        /// <summary>把整段 SSE 文本解成正文 + finish reason (中转站返回非 SSE 时的安全网)</summary>
        private static (string text, string finishReason) ParseSseText(string sse, bool gemini)
        {
            // Replays a complete SSE body through the same chunk parser as the live stream, so
            // both paths produce identical text.
            var sb = new StringBuilder();
            int r = 0; string fr = "";
            foreach (string rawLine in sse.Split('\n'))
            {
                // Splitting on '\n' and trimming '\r' handles both LF and CRLF line endings.
                string line = rawLine.TrimEnd('\r');
                if (!line.StartsWith("data:", System.StringComparison.Ordinal)) continue;
                string data = line.AsSpan(5).Trim().ToString();
                // Unlike the live loop, "[DONE]" is skipped rather than ending the scan. Any data
                // lines after it are still parsed.
                if (data == "[DONE]" || data.Length == 0 || data[0] != '{') continue;
                // The bool result is not needed here, since no progress is reported.
                ParseSseChunk(data, gemini, sb, ref r, ref fr);
            }
            return (sb.ToString(), fr);
        }

        /// <summary>
        /// 解析一个 SSE data 片段并把其中的正文增量追加到 sb。
        /// 返回 true 表示收到了正文或推理增量(作为进度信号)。
        /// 两个平台的分叉完全封在这里: 业务代码看到的永远是 text delta。
        /// </summary>
        private static bool ParseSseChunk(string data, bool gemini, StringBuilder sb, ref int reasoningChars, ref string finish)
        {
            // A malformed or unexpected chunk returns false and is skipped; one bad fragment does
            // not end the stream.
            try
            {
                using var doc = JsonDocument.Parse(data);
                var root = doc.RootElement;
                // These snapshots let the return value report whether this chunk added anything.
                int before = sb.Length, rBefore = reasoningChars;
                if (gemini)
                {
                    if (root.TryGetProperty("candidates", out var cs) && cs.GetArrayLength() > 0)
                    {
                        var c = cs[0];
                        if (c.TryGetProperty("content", out var ct) && ct.TryGetProperty("parts", out var parts))
                            foreach (var p in parts.EnumerateArray())
                                if (p.TryGetProperty("text", out var t))
                                {
                                    // A Gemini part flagged thought:true counts as reasoning and
                                    // is kept out of the answer text; every other text part is
                                    // appended.
                                    if (p.TryGetProperty("thought", out var th) && th.ValueKind == JsonValueKind.True) reasoningChars += (t.GetString() ?? "").Length;
                                    else sb.Append(t.GetString());
                                }
                        // Only MAX_TOKENS (any case) becomes "length"; other Gemini reasons such
                        // as STOP pass through unchanged.
                        if (c.TryGetProperty("finishReason", out var fr) && fr.ValueKind == JsonValueKind.String)
                            finish = fr.GetString()?.Equals("MAX_TOKENS", System.StringComparison.OrdinalIgnoreCase) == true ? "length" : (fr.GetString() ?? "");
                    }
                }
                else if (root.TryGetProperty("choices", out var cs) && cs.GetArrayLength() > 0)
                {
                    var ch = cs[0];
                    // Streaming chunks carry a delta. Some relays put a full message in the chunk
                    // instead, and that content is appended the same way.
                    if (ch.TryGetProperty("delta", out var d))
                    {
                        if (d.TryGetProperty("content", out var c) && c.ValueKind == JsonValueKind.String) sb.Append(c.GetString());
                        // reasoning_content is used when it is a string; otherwise a string
                        // "reasoning" field is counted.
                        if (d.TryGetProperty("reasoning_content", out var r) && r.ValueKind == JsonValueKind.String) reasoningChars += (r.GetString() ?? "").Length;
                        else if (d.TryGetProperty("reasoning", out var r2) && r2.ValueKind == JsonValueKind.String) reasoningChars += (r2.GetString() ?? "").Length;
                    }
                    else if (ch.TryGetProperty("message", out var msg) && msg.TryGetProperty("content", out var c2) && c2.ValueKind == JsonValueKind.String)
                        sb.Append(c2.GetString());
                    // Here only the exact string "max_tokens" is remapped. An OpenAI "length"
                    // needs no mapping.
                    if (ch.TryGetProperty("finish_reason", out var fr) && fr.ValueKind == JsonValueKind.String)
                        finish = (fr.GetString() == "max_tokens") ? "length" : (fr.GetString() ?? "");
                }
                // True when either the text or the reasoning count grew; SendStreamingAsync uses
                // this as its progress trigger.
                return sb.Length != before || reasoningChars != rBefore;
            }
            catch { return false; }
        }

        /// <summary>
        /// 通用对话(供 AI 助手区使用)。只读取 AI-1 的配置; 传入完整消息列表, 按协议拼成请求。
        /// lastUserImages 为最新一条用户消息附带的截图绝对路径, 会被压缩后附到最后一条用户消息。
        /// </summary>
        public async Task<string> ChatAsync(
            EAConfig config,
            List<(string role, string text)> messages,
            string overrideModel = "",
            int maxTokens = 4096,
            List<string>? lastUserImages = null,
            System.Threading.CancellationToken ct = default,
            string overrideApiKey = "")
        {
            // Always non-streaming, and the Truncated flag is discarded.
            return (await ChatExAsync(config, messages, overrideModel, maxTokens, lastUserImages, ct, overrideApiKey, false)).Text;
        }

        /// <summary>
        /// ChatAsync 的状态型返回版本: 调用方需要知道输出是否被 max_tokens 截断时使用
        /// (ChatAsync 保持原签名不变, 现有调用点不受影响)。
        /// </summary>
        public async Task<(string Text, bool Truncated)> ChatExAsync(
            EAConfig config,
            List<(string role, string text)> messages,
            string overrideModel = "",
            int maxTokens = 4096,
            List<string>? lastUserImages = null,
            System.Threading.CancellationToken ct = default,
            string overrideApiKey = "",
            bool stream = false,
            System.Action<string>? progress = null,
            string modelSetting = "工具栏【复盘模型】")
        {
            // An override model or key wins only when it is not blank, and both values are trimmed
            // before the emptiness check.
            string model = (!string.IsNullOrWhiteSpace(overrideModel) ? overrideModel : (config.Ai1?.Model ?? "")).Trim();
            string apiKey = (!string.IsNullOrWhiteSpace(overrideApiKey) ? overrideApiKey : (config.Ai1?.ApiKey ?? "")).Trim();
            string baseUrl = RelayConfig.Normalize(config.Relay?.BaseUrl);
            if (model == "" || apiKey == "") throw new System.InvalidOperationException("请先到 [AI 模型] 页配置 AI-1 的模型和 API 密钥");

            // 双协议: URL + payload 从模型类型派生, 再也不需要重试探测。
            bool useGeminiNative = model.StartsWith("gemini", System.StringComparison.OrdinalIgnoreCase) && RelayConfig.SupportsGeminiNative(baseUrl);
            // 截图压缩后附带到最后一条用户消息, 让 AI 助手区能针对 K 线图提问
            var lastImgs = new List<(string data, string mime)>();
            // A null list attaches no images.
            foreach (var p in lastUserImages ?? new List<string>())
            {
                // A failed image is skipped silently. LoadCompressedImage already falls back to
                // raw bytes, so only a file that cannot be read at all lands here.
                try { lastImgs.Add(LoadCompressedImage(p, maxWidth: 1280)); } catch { /* 单张加载失败忽略 */ }
            }
            // The index is -1 when there is no user message, and then no image is attached
            // anywhere.
            int lastUserIdx = messages.FindLastIndex(m => m.role == "user");

            object payload;
            string url;
            if (useGeminiNative)
            {
                // Gemini 原生格式: systemInstruction + contents; assistant → model
                string sys = string.Join("\n\n", messages.Where(m => m.role == "system").Select(m => m.text));
                // Gemini turns only accept user and model roles. System text therefore travels
                // inside a user turn instead of a separate field.
                var contents = new List<object>();
                for (int i = 0; i < messages.Count; i++)
                {
                    var m = messages[i];
                    if (m.role == "system") continue;
                    // Any role other than "assistant" is sent as "user".
                    string role = m.role == "assistant" ? "model" : "user";
                    // The joined system text is prepended to the first turn only if that turn is a
                    // user turn; sys is then cleared so it is used once.
                    string text = m.text;
                    // 系统提示词并进第一条用户消息
                    if (sys != "" && role == "user" && contents.Count == 0) { text = sys + "\n\n" + text; sys = ""; }
                    var parts = new List<object> { new { text } };
                    // Images are inline base64 parts, added after the text of the last user turn
                    // only.
                    if (i == lastUserIdx)
                        foreach (var img in lastImgs)
                            parts.Add(new { inlineData = new { mimeType = img.mime, data = img.data } });
                    contents.Add(new { role, parts = parts.ToArray() });
                }
                // If the system text was never merged, it becomes a leading user turn. Example:
                // [system, assistant, user] sends the system text as turn 0, ahead of the model
                // turn.
                if (sys != "") contents.Insert(0, new { role = "user", parts = new object[] { new { text = sys } } });
                payload = contents;
                // The streaming endpoint with alt=sse returns SSE chunks shaped like full
                // responses, which ParseSseChunk reads through its Gemini branch.
                url = stream
                    ? baseUrl + "/v1beta/models/" + model + ":streamGenerateContent?alt=sse"
                    : baseUrl + "/v1beta/models/" + model + ":generateContent";
            }
            else
            {
                // OpenAI 兼容格式
                var apiMessages = new List<object>();
                for (int i = 0; i < messages.Count; i++)
                {
                    var m = messages[i];
                    // Only the last user message switches to the array content form, and only when
                    // at least one image loaded; all others stay plain strings.
                    if (i == lastUserIdx && lastImgs.Count > 0)
                    {
                        var content = new List<object> { new { type = "text", text = m.text } };
                        foreach (var img in lastImgs)
                            content.Add(new { type = "image_url", image_url = new { url = "data:" + img.mime + ";base64," + img.data } });
                        apiMessages.Add(new { role = m.role, content });
                    }
                    else
                        apiMessages.Add(new { role = m.role, content = m.text });
                }
                payload = apiMessages;
                url = baseUrl + "/v1/chat/completions";
            }

            // The body is rebuilt per attempt so the retry below can lower the token limit. For
            // Gemini, the model and the streaming mode are carried by the URL, so the body has
            // neither.
            string Body(int mt)
            {
                if (!useGeminiNative)
                    return stream
                        ? JsonSerializer.Serialize(new { model, messages = payload, max_tokens = mt, stream = true })
                        : JsonSerializer.Serialize(new { model, messages = payload, max_tokens = mt });
                return JsonSerializer.Serialize(new { contents = payload, generationConfig = new { temperature = 0.5, maxOutputTokens = mt } });
            }

            // The streaming path reuses SendStreamingAsync with an image-count hint; the
            // non-streaming path posts once on the 300 s client.
            async Task<(string text, string finishReason)> Exchange(int mt)
            {
                if (stream)
                    return await SendStreamingAsync(url, Body(mt), apiKey, useGeminiNative, model, progress, ct, modelSetting, "少附几张图");
                using var req = new HttpRequestMessage(HttpMethod.Post, url);
                req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + apiKey);
                // Unlike the streaming request, no Accept header is set here.
                req.Content = new StringContent(Body(mt), Encoding.UTF8, "application/json");
                HttpResponseMessage resp;
                try
                {
                    resp = await _http.SendAsync(req, ct);
                }
                catch (TaskCanceledException) when (!ct.IsCancellationRequested)
                {
                    // As in the streaming path, only an HttpClient timeout becomes a
                    // TimeoutException; a caller cancel propagates unchanged.
                    throw new System.TimeoutException(
                        $"模型 {model} 等了 {_http.Timeout.TotalSeconds:0} 秒还没回复完。这个模型太慢或在中转站上卡住了, 换一个响应快的模型再试。");
                }
                using (resp)
                {
                    // The body is read before the status check so a failure message can include
                    // it.
                    string body = await resp.Content.ReadAsStringAsync(ct);
                    if (!resp.IsSuccessStatusCode)
                        throw new System.Exception($"AI 调用失败 (HTTP {(int)resp.StatusCode})\n{Truncate(body, 300)}");
                    // Successful bodies are parsed as one JSON document, and the finish reason
                    // comes from the same text.
                    return (useGeminiNative ? ParseGeminiResponse(body) : ParseOpenAIResponse(body), FinishOf(body, useGeminiNative));
                }
            }

            (string text, string finish) result;
            try
            {
                // One retry at 8192 tokens happens only when the request asked for more than 8192
                // and an HTTP 400 message matches the token-limit pattern. Example: 16000 rejected
                // with "max_tokens too large" is retried at 8192. A 400 about images is rethrown.
                result = await Exchange(maxTokens);
            }
            catch (Exception ex) when (maxTokens > 8192 && ex.Message.Contains("HTTP 400") && System.Text.RegularExpressions.Regex.IsMatch(ex.Message, @"(?i)max_?(completion_|output_)?tokens|maxOutputTokens"))
            {
                // 只拿上游真说了 max_tokens / maxOutputTokens 超限时才降到 8192; 其余 400(如模型不支持图片)仍上抛。
                result = await Exchange(8192);
            }
            // Whitespace-only output counts as a failure even if the call succeeded.
            if (string.IsNullOrWhiteSpace(result.text)) throw new System.Exception("AI 返回了空内容, 请重试");
            // Truncated is true only for the normalised "length" reason.
            return (result.text, result.finish == "length");
        }

        // 非流式调用的整体超时
        private static readonly HttpClient _http = new() { Timeout = System.TimeSpan.FromSeconds(300) };

        // 流式调用: 整体超时更长, 另有逐行空闲超时
        private static readonly HttpClient _streamHttp = new() { Timeout = System.TimeSpan.FromSeconds(600) };

        /// <summary>
        /// This is the longest silence allowed between SSE lines once headers have arrived. It is
        /// separate from the 600 s header timeout.
        /// </summary>
        private static readonly System.TimeSpan StreamIdleTimeout = System.TimeSpan.FromSeconds(180);

        /// <summary>拼出复盘提示词: 归因分类与输出格式说明、各版本提示词全文、逐笔订单信息。</summary>
        private static string BuildReviewPrompt(List<ReviewOrder> orders, List<ReviewOrderContext> contexts, List<PromptVersionBlock> promptVersions, string timeframes, HashSet<long> attachedOpen, HashSet<long> attachedClose, List<string>? postCloseOutcomes = null)
        {
            // The prompt has fixed instructions first, then the prompt archives by version, then
            // one block per order, and a closing language instruction.
            var sb = new StringBuilder();
            sb.AppendLine("你是一名专业的交易复盘分析师。下面是一个 AI 自动交易系统 (AI-1 图表分析 → AI-2 风控审核 → 下单) 的订单档案。");
            sb.AppendLine("请对每笔订单做亏损/盈利归因, 然后横向归纳共性, 最后给出提示词修改建议。");
            sb.AppendLine();
            // Letters A–G are the categories the model must pick per order; the output format
            // below refers to them.
            sb.AppendLine("【归因分类】每笔订单从以下类别中选择最主要的一项并说明依据:");
            sb.AppendLine("  A. 方向判断错误 (信号本身弱, 开仓即走反)");
            sb.AppendLine("  B. 入场时机不佳 (方向对但进早/进晚, 先被扫损)");
            sb.AppendLine("  C. 止损/止盈设置问题 (止损太紧被正常波动打掉, 或止盈不合理)");
            sb.AppendLine("  D. 突发行情 (新闻/数据瞬间反向, 事前图上看不出, 属正常亏损)");
            sb.AppendLine("  E. 模型误读图表 (AI 描述的结构与截图明显不符)");
            sb.AppendLine("  F. 信息不足无法判定");
            sb.AppendLine("  G. 用户手动干预 (平仓方式为'手动平仓'时, 是用户自己提前平的, 不是系统决策;");
            sb.AppendLine("     请单独评估: 按 AI 原定止损/止盈继续持有是否更优, 手动干预是否合理)");
            sb.AppendLine();
            sb.AppendLine("【输出格式】");
            sb.AppendLine("一、逐笔归因: 每笔订单给出 [归因分类] + 2-3 句依据");
            sb.AppendLine("二、共性归纳: 这批订单反映出的系统性问题 (如果样本太少请明确说明结论置信度有限)");
            sb.AppendLine("三、提示词修改建议: 如果问题与提示词有关, 引用提示词原文片段 → 给出修改后的写法; 如果与提示词无关请直说, 不要硬凑修改建议。");
            sb.AppendLine("    修改建议必须遵守下方【改提示词的硬规则】, 并针对标注'当前在用'或'当前配置'的版本给出 (那才是现在实际生效的版本)。");
            sb.AppendLine();
            // Tells the model how to read the stitched multi-timeframe screenshots and warns that
            // the images are compressed.
            sb.AppendLine("【截图判读说明】");
            sb.AppendLine("  · 附图是 EA 下单/平仓当时存档的 MT5 截图, 多数为多周期拼接图: 几张 K 线图横向拼成一张宽图,");
            sb.AppendLine("    每一格是同一品种的不同周期, 具体周期以该格内 MT5 自带的'品种,周期'标签为准。");
            // Skipped when ResolveTimeframes returned "", that is when multi-timeframe is missing
            // or disabled.
            if (!string.IsNullOrWhiteSpace(timeframes))
                sb.AppendLine($"  · 当前设置的周期组合是: {timeframes} (历史截图的组合可能不同, 一律以图内标签为准)。");
            sb.AppendLine("  · 图中的均线等指标以实际可见为准, 不要假设图上有看不到的指标数值。");
            sb.AppendLine("  · 附图经过压缩, 分辨率低于 AI-1 决策时看到的原图。分辨不清的细节不要硬判,");
            sb.AppendLine("    尤其判 E 类(模型误读图表)前, 必须确认该结构在附图上确实清晰可见。");
            sb.AppendLine();
            sb.AppendLine("判读依据说明:");
            sb.AppendLine("  · 若附有'平仓时截图', 请对比开仓图判断止损被打后行情是否按原方向延续 (区分 A 类和 B 类的关键)。");
            sb.AppendLine("  · 若给出 MFE(持仓期间最大浮盈)/MAE(最大浮亏), 请用于量化判断: MFE 高但最终亏损 → 止盈或离场问题; MAE 一路加深 → 方向问题。");
            sb.AppendLine("  · 若给出'平仓后行情' (系统从 MT5 实际 K 线算出的事后走势), 这是最客观的证据, 优先级高于截图判读:");
            sb.AppendLine("      止损后原止盈位被触及 → 方向对、时机/止损问题 (B/C 类); 止损后继续朝原止损方向延伸 → 方向问题 (A 类)。");
            sb.AppendLine("  · 若订单有'中途分批止盈', 盈亏字段已是整笔订单的净结果 (含分批那部分), 不要把分批利润再加一遍。");
            sb.AppendLine("  · 缺这些数据的订单, 归因请基于开仓截图和决策理由推断, 不确定的地方明确说不确定。");
            sb.AppendLine();
            // Shared prompt-editing rules from ReviewChatService are inserted here; the output
            // format section above refers to them by name.
            sb.AppendLine(ReviewChatService.PromptAuthoringRules());
            // The mixed-version warning appears only when more than one prompt version block is
            // passed.
            if (promptVersions.Count > 1)
            {
                sb.AppendLine("⚠ 注意: 这批订单使用了不同版本的提示词, 已按版本分组列出。修改建议请针对标注'当前在用'或'当前配置'的版本给出, 并注明哪些问题是旧版本特有的。");
            }
            // 按版本输出提示词全文, 而不是只放小节标题
            for (int i = 0; i < promptVersions.Count; i++)
            {
                var blk = promptVersions[i];
                // The ticket tag lets the model tie each prompt version to the orders that used
                // it.
                string tag = blk.Tickets.Count > 0
                    ? " (适用订单: " + string.Join(", ", blk.Tickets.Select(t => "#" + t)) + ")"
                    : "";
                sb.AppendLine($"====== AI-1 提示词 {blk.Label}{tag} ======");
                // A missing AI-1 prompt shows a placeholder. Long prompts are cut at 12000
                // characters with a note giving the full length.
                sb.AppendLine(string.IsNullOrWhiteSpace(blk.Ai1) ? "(未找到存档)" : TruncateMarked(blk.Ai1, 12000));
                sb.AppendLine();
                // The AI-2 section is omitted entirely when blank; otherwise it is capped at 8000
                // characters.
                if (!string.IsNullOrWhiteSpace(blk.Ai2))
                {
                    sb.AppendLine($"====== AI-2 风控提示词 {blk.Label} ======");
                    sb.AppendLine(TruncateMarked(blk.Ai2, 8000));
                    sb.AppendLine();
                }
            }
            for (int i = 0; i < orders.Count; i++)
            {
                var o = orders[i];
                // Contexts are matched to orders by position, so the two lists must be parallel. A
                // missing entry falls back to an empty context rather than throwing.
                var c = i < contexts.Count ? contexts[i] : new ReviewOrderContext();
                sb.AppendLine($"====== 订单 {i + 1}: #{o.Ticket} ======");
                sb.AppendLine($"方向: {o.Direction.ToUpperInvariant()}  品种: {o.Symbol}");
                // Lots are printed only when positive, formatted to two decimals.
                sb.AppendLine($"开仓: {o.OpenTime} @ {o.OpenPrice}{(o.Lots > 0 ? $"   手数: {o.Lots:0.00}" : "")}   止损: {o.Sl}   止盈: {o.Tp}");
                sb.AppendLine($"平仓: {o.CloseTime} @ {o.ClosePrice}   方式: {o.CloseReasonText}");
                sb.AppendLine($"盈亏: {o.DisplayProfit} USD (整笔订单净结果)");
                if (o.PartialCount > 0)
                    sb.AppendLine($"中途分批止盈 {o.PartialCount} 次: {o.PartialInfo} (已包含在上面的盈亏里)");
                // Printed when either value exists; a null one formats as empty text.
                if (o.Mfe.HasValue || o.Mae.HasValue)
                    sb.AppendLine($"持仓期间最大浮盈(MFE): {o.Mfe:0.00} USD   最大浮亏(MAE): {o.Mae:0.00} USD");
                // Post-close outcomes are also matched by position and are optional per order.
                if (postCloseOutcomes != null && i < postCloseOutcomes.Count && !string.IsNullOrWhiteSpace(postCloseOutcomes[i]))
                    sb.AppendLine($"平仓后行情 (MT5 实际 K 线): {postCloseOutcomes[i]}");
                if (c.Spread.HasValue) sb.AppendLine($"开仓时点差: {c.Spread} 点   ATR: {c.AtrPoints} 点");
                sb.AppendLine($"AI-1 决策: {c.Ai1Decision} (置信度 {c.Ai1Confidence}%)  市场状态: {c.Ai1MarketState}");
                // The archived AI-1 reason is capped at 1500 characters and the AI-2 reason at
                // 1000, using Truncate's "...(截断)" suffix.
                sb.AppendLine($"AI-1 理由: {(string.IsNullOrWhiteSpace(c.Ai1Reason) ? "(未存档)" : Truncate(c.Ai1Reason, 1500))}");
                if (!string.IsNullOrWhiteSpace(c.Ai2Verdict))
                {
                    sb.AppendLine($"AI-2 审核: {c.Ai2Verdict} (风险等级 {c.Ai2RiskLevel})");
                    sb.AppendLine($"AI-2 理由: {Truncate(c.Ai2Reason, 1000)}");
                }
                // There are three states per image: not archived, attached (with the label used in
                // the request), or archived but left out by the image cap. The label text must
                // match the one RunReviewAsync put in chosen.
                sb.AppendLine(!o.HasScreenshot ? "开仓时截图: 无存档"
                    : attachedOpen.Contains(o.Ticket) ? $"开仓时截图: 已附 (标注'订单 #{o.Ticket} 开仓时截图')"
                    : "开仓时截图: 有存档, 但因单次图片数量上限未附, 请基于文字信息归因");
                sb.AppendLine(!o.HasCloseScreenshot ? "平仓时截图: 无存档"
                    : attachedClose.Contains(o.Ticket) ? $"平仓时截图: 已附 (标注'订单 #{o.Ticket} 平仓时截图')"
                    : "平仓时截图: 有存档, 但因单次图片数量上限未附");
                sb.AppendLine();
            }
            // Final instruction: write the report in Chinese.
            sb.AppendLine("请用中文输出报告。");
            return sb.ToString();
        }

        // ---------------- OpenAI 兼容 ----------------
        private static (string url, string body) BuildOpenAIRequest(string baseUrl, string model, string text, List<(string, string)> images, int maxWidth = 1024, bool stream = false)
        {
            // The prompt comes first. Each image is preceded by its own text label so the model
            // can map images to orders.
            var content = new List<object> { new { type = "text", text } };
            foreach (var (label, path) in images)
            {
                // Every image is decoded and re-encoded here, synchronously, before the body is
                // serialised.
                var (b64, mime) = LoadCompressedImage(path, maxWidth);
                content.Add(new { type = "text", text = "下图: " + label });
                content.Add(new { type = "image_url", image_url = new { url = "data:" + mime + ";base64," + b64 } });
            }
            // max_tokens 固定 8192; stream=true 时中转站逐 token 推 SSE, 长时间输出不会因无数据被掐断。
            string body = JsonSerializer.Serialize(new { model, messages = new[] { new { role = "user", content } }, max_tokens = 8192, stream });
            return (baseUrl + "/v1/chat/completions", body);
        }

        private static string ParseOpenAIResponse(string json)
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.TryGetProperty("choices", out var choices) && choices.GetArrayLength() > 0)
            {
                // Takes choices[0].message.content when it is a string; no choices, or non-string
                // content, gives "".
                var msg = choices[0].GetProperty("message");
                if (msg.TryGetProperty("content", out var c) && c.ValueKind == JsonValueKind.String)
                    return c.GetString() ?? "";
            }
            return "";
        }

        // ---------------- Gemini 原生 ----------------
        private static (string url, string body) BuildGeminiRequest(string baseUrl, string model, string text, List<(string, string)> images, int maxWidth = 1024, bool stream = false)
        {
            // Same layout as the OpenAI body: prompt part first, then a label part and an inline
            // image part for each screenshot.
            var parts = new List<object> { new { text } };
            foreach (var (label, path) in images)
            {
                var (b64, mime) = LoadCompressedImage(path, maxWidth);
                parts.Add(new { text = "下图: " + label });
                parts.Add(new { inlineData = new { mimeType = mime, data = b64 } });
            }
            // maxOutputTokens 同上, 固定 8192
            string body = JsonSerializer.Serialize(new
            {
                contents = new[] { new { parts } },
                generationConfig = new { temperature = 0.4, maxOutputTokens = 8192 }
            });
            // 流式: streamGenerateContent?alt=sse(中转站按 Gemini SSE 协议推送, 每片段同构于生成响应 JSON)
            string url = stream ? baseUrl + "/v1beta/models/" + model + ":streamGenerateContent?alt=sse" : baseUrl + "/v1beta/models/" + model + ":generateContent";
            // For streaming, the caller must parse the reply as Gemini SSE, which
            // SendStreamingAsync does when its gemini flag is set.
            return (url, body);
        }

        /// <summary>
        /// Concatenates every text part of the first candidate. Unlike ParseSseChunk, it does not
        /// check for thought parts.
        /// </summary>
        private static string ParseGeminiResponse(string json)
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.TryGetProperty("candidates", out var cands) || cands.GetArrayLength() == 0) return "";
            var sb = new StringBuilder();
            var content = cands[0].GetProperty("content");
            if (content.TryGetProperty("parts", out var parts))
            {
                foreach (var p in parts.EnumerateArray())
                    if (p.TryGetProperty("text", out var t)) sb.Append(t.GetString());
            }
            return sb.ToString();
        }

        // ---------------- 工具 ----------------
        private static string Truncate(string s, int max) => string.IsNullOrEmpty(s) || s.Length <= max ? (s ?? "") : s[..max] + "...(截断)";

        /// <summary>
        /// The image cap applies per request across all orders; the 1600 vs 1024 width choice
        /// switches at six images.
        /// </summary>
        private const int MaxImages = 12;

        /// <summary>
        /// Maps the configured preset to the label shown in the prompt. A blank custom list becomes
        /// "M15, H1" and an unknown preset "M15, H1, H4".
        /// </summary>
        private static string ResolveTimeframes(EAConfig config)
        {
            var mt = config.MultiTF;
            // A missing or disabled multi-timeframe section returns "", which removes the
            // timeframe line from the prompt.
            if (mt == null || !mt.Enabled) return "";
            return mt.Preset switch
            {
                "TF_ULTRA_SHORT" => "M1, M5",
                "TF_SHORT" => "M5, M15",
                "TF_SHORT_PLUS" => "M15, M30",
                "TF_MID_SHORT" => "M5, M15, H1",
                "TF_STANDARD" => "M5, M15, H1, H4",
                "TF_STANDARD_PLUS" => "M15, H1, H4, D1",
                "TF_MID_LONG" => "H1, H4, D1",
                "TF_LONG" => "H4, D1, W1",
                "TF_FULL" => "M5, M15, H1, H4, D1",
                "TF_DUAL_SHORT" => "M5, M15",
                "TF_DUAL_MID" => "M15, H1",
                "TF_DUAL_LONG" => "H1, H4",
                "TF_ONLY_M1" => "M1",
                "TF_ONLY_M5" => "M5",
                "TF_ONLY_M15" => "M15",
                "TF_ONLY_M30" => "M30",
                "TF_ONLY_H1" => "H1",
                "TF_ONLY_H4" => "H4",
                "TF_ONLY_D1" => "D1",
                "TF_CUSTOM" => string.IsNullOrWhiteSpace(mt.CustomTimeframes) ? "M15, H1" : mt.CustomTimeframes,
                _ => "M15, H1, H4",
            };
        }

        /// <summary>超长提示词的截断: 硬截会把半条段落端给模型, 所以附上省略说明。</summary>
        private static string TruncateMarked(string s, int max) =>
            string.IsNullOrEmpty(s) || s.Length <= max
                ? (s ?? "")
                : s[..max] + $"\n……【以下省略: 全文共 {s.Length} 字, 此处只给出前 {max} 字。未展示部分请勿假设其内容, 修改建议只针对已展示片段】";

        /// <summary>
        /// 读取图片: 宽度超过 maxWidth 就等比缩小, 编码为 JPEG。
        /// 截图只用于宏观判断, 不需要阅读 K 线的价格数字, 适当压缩不影响结论。
        /// </summary>
        internal static (string data, string mime) LoadCompressedImage(string path, int maxWidth = 1024)
        {
            // On any failure in decode, scale or encode, the catch sends the file's raw bytes
            // instead.
            try
            {
                var src = new System.Windows.Media.Imaging.BitmapImage();
                src.BeginInit();
                src.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;  // OnLoad: 读完即关闭文件句柄, 下游才能编码
                // The path must form an absolute Uri; a relative path throws and takes the
                // raw-bytes fallback.
                src.UriSource = new System.Uri(path);
                src.EndInit();
                // Freezing makes the bitmap immutable so it can be wrapped and encoded on whatever
                // thread this runs.
                src.Freeze();
                System.Windows.Media.Imaging.BitmapSource bitmap = src;  // 显式向上转型, 以便之后换成 TransformedBitmap
                // Images are only ever shrunk, never enlarged. Example: a 3200 px wide image with
                // maxWidth 1600 gets scale 0.5 and comes out 1600 px wide at half its height.
                if (src.PixelWidth > maxWidth)
                {
                    double scale = (double)maxWidth / src.PixelWidth;
                    // The same factor on both axes keeps the aspect ratio.
                    var t = new System.Windows.Media.Imaging.TransformedBitmap(src, new System.Windows.Media.ScaleTransform(scale, scale));
                    t.Freeze();
                    bitmap = t;
                }
                // JPEG at quality 85 trades detail for a smaller request body.
                var enc = new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = 85 };
                enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
                using var ms = new System.IO.MemoryStream();
                enc.Save(ms);
                // A successful encode is always reported as image/jpeg, whatever the source format
                // was.
                return (System.Convert.ToBase64String(ms.ToArray()), "image/jpeg");
            }
            catch
            {
                // 解码失败才退回原图直发
                return (System.Convert.ToBase64String(System.IO.File.ReadAllBytes(path)), "image/png");
            }
        }
    }
}
