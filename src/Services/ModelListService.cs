/*
 * Fetches the list of chat-capable LLM models from a relay site and turns it into EnumOption items
 * for a multi-select picker. FetchLLMModelsAsync picks the endpoint, retries the GET, then routes
 * the parsed "data" element to one of three parsers by endpoint kind and JSON shape. All three
 * parsers share the same text-model filter, description trimming and sort grouping. The static
 * HttpClient is shared by every instance and can be swapped out by DropPooledConnections, which
 * the next request then uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using AITradeController.Models;

namespace AITradeController.Services;

/// <summary>
/// 从 one-api / new-api 风格中转站拉取 LLM 模型列表, 用完整模型名弹窗多选.
/// 支持三种上游响应格式:
///   - dist 端点: {"data":[{model_name,category,status,vendor_name},...]}
///   - 数组格式: {"data":[{model_name,enable_groups,quota_type,...}],"group_ratio":{...}}
///   - 扁平结构: {"data":{"model_group":{...},"model_info":{...}}}
/// </summary>
public class ModelListService
{
    /// <summary>
    /// Static and not readonly, so DropPooledConnections can replace it; every call to
    /// FetchLLMModelsAsync reads whichever client is current.
    /// </summary>
    private static HttpClient _http = CreateHttp();

    private static HttpClient CreateHttp()
    {
        var client = new HttpClient(new SocketsHttpHandler
        {
            // PooledConnectionLifetime 2 分钟让长连接不僵死
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
            ConnectTimeout = TimeSpan.FromSeconds(10),
        });
        // The 20-second timeout covers a single attempt, so the three attempts plus the 1 s and 2
        // s back-off delays can take about 63 seconds in total.
        client.Timeout = TimeSpan.FromSeconds(20);
        return client;
    }

    /// <summary>
    /// 刷新 TCP 连接池 / DNS 缓存: 切换中转站域名后调用, 防止旧连接池复用造成用户感受的超时.
    /// </summary>
    public static void DropPooledConnections()
    {
        // 替换掉旧 _http, 旧连接池被释放后 TCP 连接会自动关闭
        var old = _http;
        // The new client is published before the old one is disposed, and any exception from
        // Dispose is swallowed so the reset can't fail.
        _http = CreateHttp();
        try { old.Dispose(); } catch { }
    }

    public async Task<List<EnumOption>> FetchLLMModelsAsync(string baseUrl)
    {
        if (string.IsNullOrWhiteSpace(baseUrl)) baseUrl = "https://buyapikey.com";
        // 子路由 + dist 端点时使用新端点; 否则回退 pricing 端点
        var useDistEndpoint = RelayConfig.IsSubRouterDist(baseUrl);
        var endpointPath = useDistEndpoint ? "/api/dist/site/models" : "/api/pricing";
        // TrimEnd stops a trailing slash in the base URL from producing a double slash before the
        // endpoint path.
        var endpoint = baseUrl.TrimEnd('/') + endpointPath;
        string body = "";
        Exception? lastEx = null;
        for (int attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, endpoint);
                req.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                using var resp = await _http.SendAsync(req);
                body = await resp.Content.ReadAsStringAsync();
                // A non-success status throws a plain Exception, which neither catch below
                // handles, so it escapes right away without any retry; the message includes at
                // most the first 200 characters of the body.
                if (!resp.IsSuccessStatusCode)
                    throw new Exception($"接口返回 HTTP {(int)resp.StatusCode}: {body.Substring(0, Math.Min(200, body.Length))}");
                lastEx = null;
                break;
            }
            catch (HttpRequestException ex) { lastEx = ex; }
            catch (TaskCanceledException ex) { lastEx = ex; }
            // Waits 1 s after the first failure and 2 s after the second; no wait follows the
            // third attempt.
            if (attempt < 3) await Task.Delay(attempt * 1000);
        }
        // lastEx is only non-null here when all three attempts failed with a network error or a
        // timeout, since a success clears it and breaks out.
        if (lastEx != null)
            throw new Exception($"连接 {new Uri(endpoint).Host} 失败 (已重试 3 次): {NetDiag.Explain(lastEx, baseUrl)}", lastEx);

        // Invalid JSON makes JsonDocument.Parse throw; doc is disposed at the end of the method,
        // after the parsers have copied out the strings they need.
        using var doc = JsonDocument.Parse(body);
        var root = doc.RootElement;
        if (!root.TryGetProperty("data", out var data))
            throw new Exception("响应缺少 data 字段");

        // dist端点(子路由)返回数组格式: {data:[{model_name,category,status,vendor_name},...]}
        if (useDistEndpoint && data.ValueKind == JsonValueKind.Array)
            return ParseDistFormat(doc.RootElement, data, new Uri(endpoint).Host);

        if (data.ValueKind == JsonValueKind.Array)
            return ParseArrayFormat(doc.RootElement, data);

        // 扁平结构: model_group 含 {GroupName: {GroupRatio, ModelPrice: {modelName: {priceType, price}}}}
        //    多个 group 都有价时挑 Actual (= Price * GroupRatio) 最低的那档
        var best = new Dictionary<string, BestPrice>(StringComparer.OrdinalIgnoreCase);
        if (data.TryGetProperty("model_group", out var mg) && mg.ValueKind == JsonValueKind.Object)
        {
            foreach (var groupProp in mg.EnumerateObject())
            {
                var groupName = groupProp.Name;
                var perGroup = groupProp.Value;
                double groupRatioVal = perGroup.TryGetProperty("GroupRatio", out var gRatio) ? GetDouble(gRatio) : 1.0;
                if (perGroup.TryGetProperty("ModelPrice", out var mp) && mp.ValueKind == JsonValueKind.Object)
                {
                    foreach (var modelProp in mp.EnumerateObject())
                    {
                        var modelName = modelProp.Name;
                        int priceType = modelProp.Value.TryGetProperty("priceType", out var pt) ? pt.GetInt32() : 0;
                        double price = modelProp.Value.TryGetProperty("price", out var pr) ? GetDouble(pr) : 0;
                        double actual = price * groupRatioVal;
                        // Keeps the cheapest group per model; with group A (ratio 0.5, price 2,
                        // actual 1.0) and group B (ratio 1, price 1.5, actual 1.5), A wins, and on
                        // a tie the group seen first stays.
                        if (!best.TryGetValue(modelName, out var cur) || actual < cur.Actual)
                            best[modelName] = new BestPrice { Group = groupName, GroupRatio = groupRatioVal, PriceType = priceType, Price = price, Actual = actual };
                    }
                }
            }
        }

        // 解析 model_info(显示名 + 标签). 标签字段是 "tags", 说明字段是 "illustrate".
        var info = new Dictionary<string, (List<string> tags, string desc)>(StringComparer.OrdinalIgnoreCase);
        if (data.TryGetProperty("model_info", out var mi) && mi.ValueKind == JsonValueKind.Object)
        {
            foreach (var mp in mi.EnumerateObject())
            {
                var modelName = mp.Name;
                var tags = new List<string>();
                if (mp.Value.TryGetProperty("tags", out var ets) && ets.ValueKind == JsonValueKind.Array)
                    foreach (var t in ets.EnumerateArray()) { var ts = t.GetString(); if (!string.IsNullOrWhiteSpace(ts)) tags.Add(ts); }
                var descText = mp.Value.TryGetProperty("illustrate", out var ill) ? ill.GetString() ?? "" : "";
                info[modelName] = (tags, descText);
            }
        }

        // 合并 model_info 与 model_group, 候选取并集, 再按 IsLLMTextModel 过滤
        var allNames = new HashSet<string>(info.Keys, StringComparer.OrdinalIgnoreCase);
        // Candidates are the union of both maps, so a model listed only under model_group still
        // appears, with no tags and an empty description.
        foreach (var modelName in best.Keys) allNames.Add(modelName);
        var items = new List<EnumOption>();
        foreach (var modelName in allNames)
        {
            // A missing entry leaves infoRow as the default tuple with null members, which the two
            // fallbacks below replace.
            info.TryGetValue(modelName, out var infoRow);
            var tags = infoRow.tags ?? new List<string>();
            var desc = infoRow.desc ?? "";
            // With no tags, a model is kept only if its name passes the name checks in
            // IsLLMTextModel.
            if (!IsLLMTextModel(modelName, tags)) continue;

            best.TryGetValue(modelName, out var perBest);

            items.Add(new EnumOption
            {
                Value = modelName,
                DisplayName = string.IsNullOrEmpty(desc) ? "(服务器实时模型)" : TruncateDesc(desc, 50),
                Description = TruncateDesc(desc, 80),
                TagsText = tags.Count > 0 ? string.Join("", tags.Select(t => "[" + t + "]")) : "" ,
                PriceLabel = FormatPrice(perBest),
            });
        }
        // Items with a price label sort first, then by GetSortGroup rank, then by name; OrderBy is
        // stable, so equal keys keep their insertion order.
        return items.OrderBy(m => string.IsNullOrEmpty(m.PriceLabel) ? 1 : 0).ThenBy(m => GetSortGroup(m.Value)).ThenBy(m => m.Value).ToList();
    }

    /// <summary>数组格式解析: 子路由等返回 data: [{model_name, enable_groups, quota_type, ...}]</summary>
    private List<EnumOption> ParseArrayFormat(JsonElement root, JsonElement data)
    {
        var groupRatio = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        // A missing or non-object group_ratio leaves the map empty, so every model is priced at
        // ratio 1.0.
        if (root.TryGetProperty("group_ratio", out var gr) && gr.ValueKind == JsonValueKind.Object)
            foreach (var gp in gr.EnumerateObject()) groupRatio[gp.Name] = GetDouble(gp.Value);

        var items = new List<EnumOption>();
        foreach (var mp in data.EnumerateArray())
        {
            var modelName = mp.TryGetProperty("model_name", out var na) ? na.GetString() ?? "" : "";
            if (string.IsNullOrWhiteSpace(modelName)) continue;
            // 子路由 model_ratio/model_group 都可能空; 用 tags (如 "GPT-5,简单交互") 兜底判断 LLM 模型
            var tags = new List<string>();
            // tags here is one comma-separated string, split with empty parts removed and each
            // part trimmed.
            if (mp.TryGetProperty("tags", out var tagsEl) && tagsEl.ValueKind == JsonValueKind.String)
                tags = (tagsEl.GetString() ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            if (!IsLLMTextModel(modelName, tags)) continue;
            var modelEnableGroups = new List<string>();
            if (mp.TryGetProperty("enable_groups", out var egEl) && egEl.ValueKind == JsonValueKind.Array)
                foreach (var g in egEl.EnumerateArray()) modelEnableGroups.Add(g.GetString() ?? "");
            var desc = mp.TryGetProperty("description", out var de) ? de.GetString() ?? "" : "";

            // Uses the lowest ratio among enabled groups that group_ratio knows; the first known
            // ratio replaces the 1.0 default even if larger, so groups ["a","b"] with ratios 1.5
            // and 0.8 give 0.8, a lone 1.5 gives 1.5, and no known group keeps 1.0.
            double groupRatioVal = 1.0;
            bool hasGroup = false;
            foreach (var g in modelEnableGroups)
                if (groupRatio.TryGetValue(g, out var ratio)) { if (!hasGroup || ratio < groupRatioVal) { groupRatioVal = ratio; hasGroup = true; } }

            // 子路由"实际价格" = 模型参考价 × 该模型所属最优分组倍率 (用户真实计费)
            var quotaType = mp.TryGetProperty("quota_type", out var qtEl) ? qtEl.GetInt32() : 0;   // 0=tokens, 1=按次
            var rawRatio = mp.TryGetProperty("model_ratio", out var mrEl) ? GetDouble(mrEl) : 0d;
            var rawPrice = mp.TryGetProperty("model_price", out var mpEl) ? GetDouble(mpEl) : 0d;
            // quota_type 1 prices per call from model_price; any other value uses model_ratio,
            // though PriceType keeps the raw quota_type, so quota_type 2 stores PriceType 2 with a
            // ratio-based price.
            var priceType = quotaType == 1 ? 1 : 0;
            var rawPrim = priceType == 1 ? rawPrice : rawRatio;
            var best = new BestPrice { PriceType = quotaType, Price = rawPrim, Actual = rawPrim * groupRatioVal };

            items.Add(new EnumOption
            {
                Value = modelName,
                DisplayName = string.IsNullOrEmpty(desc) ? "(服务器实时模型)" : TruncateDesc(desc, 50),
                Description = TruncateDesc(desc, 80),
                TagsText = tags.Count > 0 ? string.Join("", tags.Select(t => "[" + t + "]")) : "" ,
                PriceLabel = FormatPrice(best),
            });
        }
        return items.OrderBy(m => string.IsNullOrEmpty(m.PriceLabel) ? 1 : 0).ThenBy(m => GetSortGroup(m.Value)).ThenBy(m => m.Value).ToList();
    }

    /// <summary>dist端点数组格式解析: 返回 data: [{model_name,vendor_name,category,status},...]. 直接给vendor_name+status</summary>
    private List<EnumOption> ParseDistFormat(JsonElement root, JsonElement data, string host)
    {
        var items = new List<EnumOption>();
        foreach (var mp in data.EnumerateArray())
        {
            var name = mp.TryGetProperty("model_name", out var na) ? na.GetString() ?? "" : "";
            if (string.IsNullOrWhiteSpace(name)) continue;
            // dist端点已有 category=chat 字段做 LLM model 标识
            var category = mp.TryGetProperty("category", out var catEl) ? (catEl.GetString() ?? "") : "";
            // Only entries whose category is "chat", ignoring case, are kept.
            if (!string.Equals(category, "chat", StringComparison.OrdinalIgnoreCase)) continue;
            // Passing the "对话" tag always satisfies the tag check, so this call can only drop a
            // model whose name contains one of the excluded substrings.
            if (!IsLLMTextModel(name, new List<string> { "对话" })) continue;

            // vendor_name/status 用作 TagsText, 帮用户识别供应商 + 状态
            var vendor = mp.TryGetProperty("vendor_name", out var vn) ? (vn.GetString() ?? "").Trim() : "";
            var status = mp.TryGetProperty("status", out var st) ? (st.GetString() ?? "").Trim() : "";
            // vendor 当 tag 显示 (如 [AWS] / [xAI] / [Gemini]), 非正常状态追加显示 [restricted]/[degraded]
            var tagParts = new List<string>();
            if (vendor.Length > 0) tagParts.Add("[" + vendor + "]");
            // A status of "healthy" is not shown; any other non-empty status is added as a
            // bracketed tag after the vendor.
            if (status.Length > 0 && !string.Equals(status, "healthy", StringComparison.OrdinalIgnoreCase))
                tagParts.Add("[" + status + "]");
            var tags = string.Join("", tagParts);
            items.Add(new EnumOption
            {
                Value = name,
                DisplayName = "(服务器实时模型)",
                Description = "",
                TagsText = tags,
                PriceLabel = "", // dist 端点用 status 已表状态, 不再叠加价格标签
            });
        }
        // 地区拦截检测: 返回空列表时判断本机是否被识别为 CN
        if (items.Count == 0)
        {
            // The empty-list error is only raised when client_country is "CN"; any other value, or
            // none, returns an empty list.
            var clientCountry = root.TryGetProperty("client_country", out var cc) ? cc.GetString() ?? "" : "";
            if (string.Equals(clientCountry, "CN", StringComparison.OrdinalIgnoreCase))
                throw new Exception($"{host} 返回的模型列表为空 (本机被识别为 CN; 站方 2026-10 起已对国内开放, 若持续为空请稍后重试, 或在本页顶部切换其他中转站)");
        }
        // No price key here because dist items never carry a price label.
        return items.OrderBy(m => GetSortGroup(m.Value)).ThenBy(m => m.Value).ToList();
    }

    private static string FormatPrice(BestPrice? bp)
    {
        return "";
    }

    /// <summary>
    /// Group and GroupRatio are filled only by the flat model_group parser; ParseArrayFormat leaves
    /// them at their defaults.
    /// </summary>
    private class BestPrice
    {
        public string Group = "";
        public double GroupRatio = 1.0;
        public int PriceType;
        public double Price;
        public double Actual;
    }

    /// <summary>
    /// Trims before removing carriage returns and turning newlines into spaces; a 60-character text
    /// with maxLen 50 returns its first 50 characters followed by "…", so the result can be maxLen
    /// plus one characters long.
    /// </summary>
    private static string TruncateDesc(string? s, int maxLen)
    {
        if (string.IsNullOrEmpty(s)) return "";
        s = s.Trim().Replace("\r", "").Replace("\n", " ");
        return s.Length > maxLen ? s.Substring(0, maxLen) + "…" : s;
    }

    private static double GetDouble(JsonElement el)
    {
        if (el.ValueKind == JsonValueKind.Number) return el.GetDouble();
        // Numeric strings are parsed with the current culture; anything else, including null,
        // booleans and unparsable text, yields 0.
        if (el.ValueKind == JsonValueKind.String && double.TryParse(el.GetString(), out var d)) return d;
        return 0;
    }

    /// <summary>判断模型是否为文本大模型(LLM)</summary>
    private static bool IsLLMTextModel(string id, List<string> tags)
    {
        // Name exclusions run before tags are looked at, so a model whose id contains "embed" is
        // dropped even when tagged as chat.
        if (string.IsNullOrEmpty(id)) return false;
        var lower = id.ToLowerInvariant();
        // 排除音频/图片/视频等非文本模型
        if (new[] { "embedding", "embed", "tts", "whisper", "audio", "transcribe",
                    "imagen", "veo", "midjourney", "mj_", "mj-", "flux", "dall", "stable", "sd-", "sdxl", "moderation", "rerank", "vector",
                    "ocr", "video", "image-gen", "ideogram", "kling", "pika", "runway", "speech", "voice",
                    "wan-", "luma", "minimax-tts", "bge-" }.Any(b => lower.Contains(b)))
            return false;
        // 仅作文本聊天大模型: tag 命中 "对话"/"思考"/"代码" 等, 或 modelId 像 LLM (gpt-/gemini-/claude-/deepseek/qwen/llama/glm/moonshot/ernie...)
        var hasLLMTag = tags.Any(t => t == "对话" || t == "思考" || t == "代码" || t == "Reasoning" || t == "Chat");
        // Name prefixes are matched against the lower-cased id, while the tag check above compares
        // exact strings and is case-sensitive.
        var byName = new[] { "gemini-", "gpt-", "o1-", "o3-", "o4-", "claude-", "deepseek", "qwen", "moonshot-",
                             "yi-", "glm-", "internlm", "ernie", "spark", "doubao", "mistral", "llama", "grok-",
                             "nova-", "command-", "kimi-", "step-", "minimax-" }.Any(p => lower.StartsWith(p));
        // tags 是中英 hint, byName 是 modelId 开头兜底. 任一命中就保留
        return hasLLMTag || byName;
    }

    /// <summary>同层级排序分组: 0=Pro/旗舰 1=Flash/Mini 2=推理(o1/o3/r1/thinking) 3=其他</summary>
    private static int GetSortGroup(string id)
    {
        var lower = id.ToLowerInvariant();
        // Checks run in order and the first match wins, so "x-pro-mini" ranks 0 and "x-r1-mini"
        // ranks 1; "pro" is a plain substring test, and any id containing "preview-" skips this
        // rule.
        if (lower.Contains("pro") && !lower.Contains("preview-")) return 0;
        if (lower.StartsWith("gpt-5.") || lower.StartsWith("gpt-5-")) return 0;
        if (lower.StartsWith("claude-") && (lower.Contains("opus") || lower.Contains("sonnet"))) return 0;
        if (lower.Contains("flash") || lower.Contains("mini") || lower.Contains("haiku") || lower.Contains("nano")) return 1;
        if (lower.StartsWith("o1-") || lower.StartsWith("o3-") || lower.Contains("r1") || lower.Contains("thinking")) return 2;
        return 3;
    }
}
