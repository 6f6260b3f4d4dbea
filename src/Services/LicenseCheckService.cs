/*
 * Talks to a remote HTTP API through one shared HttpClient for two jobs: checking whether an MT5
 * account may run, and the teaching-feed, teacher-selection and copy-symbol calls. CheckAsync
 * posts the account with a fresh random nonce. It accepts a pass only when the reply echoes this
 * account, this machine's tag and that nonce, and its signature verifies against the public key
 * held here. SaveLastOk and LoadLastOk keep a per-account record of the last pass in a local JSON
 * file for callers' offline rules. The teacher wrappers all go through TeacherCallAsync, which
 * turns transport failures and error codes into a message; each wrapper then maps the data onto
 * its result type and backfills nulls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace AITradeController.Services;

/// <summary>
/// 服务器授权核验 (lornetra.com license/check.php) 与 AI 教学 / 跟单接口 (teacher/feed.php)。
/// 核验只认授权服务器签过名的「通过」; 连不上服务器返回 NetworkError 而不是抛出, 由调用方按离线规则处理。
/// </summary>
public static class LicenseCheckService
{
    /// <summary>lornetra.com 接口根地址; 测试把它指向本机回环端口。</summary>
    internal static string BaseUrl = "https://lornetra.com/api/v1/";

    /// <summary>每个账号最近一次核验通过的时间 (本机)。</summary>
    internal static string LastOkPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorneTra", "license_ok.json");

    /// <summary>
    /// 授权服务器的 ECDSA P-256 公钥 (PEM)。它由发行方随正式版本提供, 不在源码里;
    /// 没有公钥时任何「通过」回复都验不过签名, 核验结果为 BadSignature, 绝不放行。
    /// </summary>
    private const string PublicKeyPem = "";

    public const string GuideVideoUrl = "https://lornetra.com/guide/teacher.php";

    /// <summary>
    /// One static client is reused for every call. ConnectTimeout limits connection setup to 10 s,
    /// Timeout limits each whole request to 20 s, and replies in any supported compression are
    /// decompressed automatically.
    /// </summary>
    private static readonly HttpClient _http = new(new SocketsHttpHandler
    {
        AutomaticDecompression = System.Net.DecompressionMethods.All,
        ConnectTimeout = TimeSpan.FromSeconds(10)
    })
    {
        Timeout = TimeSpan.FromSeconds(20)
    };

    /// <summary>
    /// Only Ok is a pass. BadSignature covers any reply that claims success but fails the echo or
    /// signature checks, and also data that cannot be parsed.
    /// </summary>
    public enum Outcome { Ok, Denied, BadSignature, NetworkError }

    public sealed class Result
    {
        public Outcome Outcome { get; init; }
        /// <summary>"expired" / "inactive" / "machine_mismatch" / 其它 (没有该账号的授权)</summary>
        public string Reason { get; init; } = "";
        public string Expiry { get; init; } = "";
    }

    /// <summary>
    /// The signed text in CheckAsync joins these fields as account|machine|status|expiry|nonce; Sig
    /// itself and Reason are not part of it.
    /// </summary>
    private sealed class LicenseReply
    {
        [JsonPropertyName("account")] public string Account { get; set; } = "";
        [JsonPropertyName("machine")] public string Machine { get; set; } = "";
        [JsonPropertyName("status")] public string Status { get; set; } = "";
        [JsonPropertyName("reason")] public string? Reason { get; set; }
        [JsonPropertyName("expiry")] public string? Expiry { get; set; }
        [JsonPropertyName("nonce")] public string Nonce { get; set; } = "";
        [JsonPropertyName("sig")] public string Sig { get; set; } = "";
    }

    /// <summary>
    /// 核验一个 MT5 账号。拒绝 (code≠0 或 status≠ok) 直接采信; 「通过」必须是本账号、本机、本次随机数,
    /// 且签名用授权服务器公钥验得过, 否则为 BadSignature。网络不通 / 超时 / 5xx / 429 → NetworkError。
    /// </summary>
    public static async Task<Result> CheckAsync(long account, CancellationToken ct = default)
    {
        // 16 random bytes become 32 lowercase hex characters. A new nonce for every call means a
        // reply to an earlier check cannot satisfy this one.
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        UpdateService.ApiReply r;
        // An InvalidOperationException from PostApiAsync is classed as BadSignature, not as a
        // network failure. Once the caller's token is cancelled, the exception is not caught here
        // and propagates.
        try
        {
            r = await UpdateService.PostApiAsync(_http, BaseUrl + "license/check.php", new Dictionary<string, object>
            {
                ["account"] = account.ToString(),
                ["nonce"] = nonce
            }, ct).ConfigureAwait(false);
        }
        catch (InvalidOperationException) { return new Result { Outcome = Outcome.BadSignature }; }
        catch (Exception) when (!ct.IsCancellationRequested) { return new Result { Outcome = Outcome.NetworkError }; }
        // HTTP 429 is reported as a network problem so the caller applies its offline rules
        // instead of treating it as a denial.
        if (r.Status == 429) return new Result { Outcome = Outcome.NetworkError };

        LicenseReply? d;
        // Malformed reply data makes As throw JsonException, which is reported as BadSignature.
        try { d = r.As<LicenseReply>(); }
        catch (JsonException) { return new Result { Outcome = Outcome.BadSignature }; }
        // A zero code with no data is a success that cannot be verified, so it is rejected.
        if (r.Code == 0 && d == null) return new Result { Outcome = Outcome.BadSignature };
        // Any non-zero code is a denial even when d is null, hence the null-conditional reads. d!
        // holds here because the zero-code null case has already returned and a non-zero code
        // short-circuits the ||.
        if (r.Code != 0 || d!.Status != "ok")
            return new Result { Outcome = Outcome.Denied, Reason = d?.Reason ?? "", Expiry = d?.Expiry ?? "" };

        // A missing Expiry becomes an empty segment, so account 123 with no expiry is checked as
        // "123|<machine>|ok||<nonce>".
        var signed = $"{d.Account}|{d.Machine}|{d.Status}|{d.Expiry}|{d.Nonce}";
        // All four conditions must hold; Verify runs last, so it is skipped when an echo check
        // already fails.
        var good = d.Account == account.ToString() && d.Machine == UpdateService.MachineTag()
                   && d.Nonce == nonce && Verify(signed, d.Sig);
        return good
            ? new Result { Outcome = Outcome.Ok, Expiry = d.Expiry ?? "" }
            : new Result { Outcome = Outcome.BadSignature };
    }

    /// <summary>
    /// Any failure, whether key import, bad Base64 in the signature or a mismatch, returns false,
    /// so CheckAsync reports BadSignature instead of throwing. The check hashes the UTF-8 bytes
    /// with SHA-256 and reads the signature in ECDsa's default fixed-length r||s format.
    /// </summary>
    private static bool Verify(string text, string sigBase64)
    {
        try
        {
            using var key = ECDsa.Create();
            key.ImportFromPem(PublicKeyPem);
            return key.VerifyData(Encoding.UTF8.GetBytes(text), Convert.FromBase64String(sigBase64), HashAlgorithmName.SHA256);
        }
        catch { return false; }
    }

    private sealed class LastOkEntry
    {
        [JsonPropertyName("at")] public DateTime At { get; set; }
        [JsonPropertyName("machine")] public string Machine { get; set; } = "";
    }

    private static Dictionary<string, LastOkEntry> ReadLastOk()
    {
        // A missing file, unreadable JSON or a JSON null all come back as an empty dictionary, so
        // a corrupt file only loses history.
        try { return JsonSerializer.Deserialize<Dictionary<string, LastOkEntry>>(File.ReadAllText(LastOkPath)) ?? new(); }
        catch { return new(); }
    }

    /// <summary>记下该账号在本机最近一次核验通过的时间。</summary>
    public static void SaveLastOk(long account, DateTime at)
    {
        try
        {
            var d = ReadLastOk();
            // Reads and rewrites the whole file: entries for other accounts are kept and this
            // account's entry is replaced. The current machine tag is stamped so LoadLastOk can
            // reject a file copied from another computer. Every failure is swallowed.
            d[account.ToString()] = new LastOkEntry { At = at, Machine = UpdateService.MachineTag() };
            Directory.CreateDirectory(Path.GetDirectoryName(LastOkPath)!);
            File.WriteAllText(LastOkPath, JsonSerializer.Serialize(d));
        }
        catch { }
    }

    /// <summary>
    /// 该账号在本机最近一次核验通过的时间; 没有记录、记录来自别的电脑或时间在未来 (不是真核验过) 时为 null。
    /// </summary>
    public static DateTime? LoadLastOk(long account)
    {
        if (!ReadLastOk().TryGetValue(account.ToString(), out var e)) return null;
        // Both checks use local time, so an entry stamped an hour ahead of now returns null, as
        // does one whose Machine differs from this machine's tag.
        return e.Machine == UpdateService.MachineTag() && e.At <= DateTime.Now ? e.At : null;
    }

    // ---------------- AI 教学动态 / 教学盘 / 跟单 ----------------

    public enum FeedOutcome { Found, NotFound, NoTeacher, Error }

    /// <summary>
    /// FetchTeacherFeedAsync resets CreatedAt to "" when the server sends null for it.
    /// </summary>
    public sealed class TeacherEvent
    {
        [JsonPropertyName("id")] public long Id { get; set; }
        /// <summary>open / close / modify</summary>
        [JsonPropertyName("kind")] public string Kind { get; set; } = "";
        /// <summary>北京时间 "yyyy-MM-dd HH:mm", 不为 null</summary>
        [JsonPropertyName("created_at")] public string CreatedAt { get; set; } = "";
        [JsonPropertyName("symbol")] public string Symbol { get; set; } = "";
        [JsonPropertyName("text")] public string Text { get; set; } = "";
        [JsonPropertyName("position_id")] public string PositionId { get; set; } = "";
        [JsonPropertyName("direction")] public string Direction { get; set; } = "";
        [JsonPropertyName("lots")] public double Lots { get; set; }
        [JsonPropertyName("price")] public double Price { get; set; }
        [JsonPropertyName("sl")] public double Sl { get; set; }
        [JsonPropertyName("tp")] public double Tp { get; set; }
        [JsonPropertyName("profit")] public double Profit { get; set; }
        [JsonPropertyName("is_ai")] public bool IsAi { get; set; }
        [JsonPropertyName("age_sec")] public int AgeSec { get; set; }
    }

    public sealed class TeacherInfo
    {
        [JsonPropertyName("id")] public long Id { get; set; }
        [JsonPropertyName("title")] public string Title { get; set; } = "";
        [JsonPropertyName("live_url")] public string LiveUrl { get; set; } = "";
        [JsonPropertyName("intro")] public string Intro { get; set; } = "";
        [JsonPropertyName("style")] public string Style { get; set; } = "";
        [JsonPropertyName("agent_name")] public string AgentName { get; set; } = "";
        [JsonPropertyName("account_masked")] public string AccountMasked { get; set; } = "";
        [JsonPropertyName("is_demo")] public bool? IsDemo { get; set; }
        [JsonPropertyName("online")] public bool Online { get; set; }
        [JsonPropertyName("is_self")] public bool IsSelf { get; set; }
        [JsonPropertyName("is_default")] public bool IsDefault { get; set; }
        /// <summary>"brief" = 简洁文字</summary>
        [JsonPropertyName("text_style")] public string TextStyle { get; set; } = "";
        /// <summary>"strategy" = 策略措辞</summary>
        [JsonPropertyName("copy_wording")] public string CopyWording { get; set; } = "";
        /// <summary>邀请码 (只有自己的教学盘才有)</summary>
        [JsonPropertyName("code")] public string Code { get; set; } = "";
        [JsonPropertyName("sub_count")] public int SubCount { get; set; }
        [JsonPropertyName("symbols")] public string Symbols { get; set; } = "";
        [JsonPropertyName("copy_allowed")] public bool CopyAllowed { get; set; }
        [JsonPropertyName("copy_note")] public string CopyNote { get; set; } = "";
        [JsonPropertyName("copy_terms")] public string CopyTerms { get; set; } = "";
    }

    public sealed class AgentUiInfo
    {
        [JsonPropertyName("text_style")] public string TextStyle { get; set; } = "";
        [JsonPropertyName("copy_wording")] public string CopyWording { get; set; } = "";
    }

    public sealed class FeedResult
    {
        [JsonPropertyName("events")] public List<TeacherEvent> Events { get; set; } = new();
        [JsonPropertyName("latest_id")] public long LatestId { get; set; }
        /// <summary>default / code / pick / fallback / none</summary>
        [JsonPropertyName("mode")] public string Mode { get; set; } = "";
        [JsonPropertyName("agent_ui")] public AgentUiInfo? AgentUi { get; set; }
        [JsonPropertyName("pick_count")] public int PickCount { get; set; }
        [JsonPropertyName("teacher")] public TeacherInfo? Teacher { get; set; }
        [JsonPropertyName("server_ts")] public long ServerTs { get; set; }
        /// <summary>以下没有 JSON 名, 解析后填</summary>
        public FeedOutcome Outcome { get; set; }
        public string Error { get; set; } = "";
    }

    /// <summary>
    /// Ok stays false unless FetchTeacherListAsync parses the reply.
    /// </summary>
    public sealed class TeacherList
    {
        [JsonPropertyName("teachers")] public List<TeacherInfo> Teachers { get; set; } = new();
        [JsonPropertyName("current_teacher_id")] public long CurrentTeacherId { get; set; }
        [JsonPropertyName("mode")] public string Mode { get; set; } = "";
        public bool Ok { get; set; }
        public string Error { get; set; } = "";
    }

    public sealed class SetTeacherResult
    {
        [JsonPropertyName("teacher")] public TeacherInfo? Teacher { get; set; }
        public bool Ok { get; set; }
        public string Error { get; set; } = "";
    }

    public sealed class CopySetResult
    {
        /// <summary>服务端确认后的品种, 逗号分隔</summary>
        [JsonPropertyName("symbols")] public string Symbols { get; set; } = "";
        [JsonPropertyName("agreed_at")] public string AgreedAt { get; set; } = "";
        [JsonPropertyName("terms_version")] public string TermsVersion { get; set; } = "";
        [JsonPropertyName("teacher_id")] public long TeacherId { get; set; }
        public bool Ok { get; set; }
        public string Error { get; set; } = "";
    }

    /// <summary>调一次 teacher/feed.php; 失败时返回 (null, 可读原因), 不抛出。429 的原因里有「频繁」。</summary>
    private static async Task<(UpdateService.ApiReply? Reply, string Error)> TeacherCallAsync(
        string action, long account, Dictionary<string, object> body)
    {
        // Writes action and account into the caller's dictionary, overwriting any keys with the
        // same names; the account is sent as text.
        body["action"] = action;
        body["account"] = account.ToString();
        try
        {
            // No cancellation token is passed, so these calls end only on completion, on an error,
            // or when the client's 20 s timeout runs out.
            var r = await UpdateService.PostApiAsync(_http, BaseUrl + "teacher/feed.php", body, default).ConfigureAwait(false);
            if (r.Status == 429) return (null, "请求太频繁, 请稍后再试");
            // For the feed action a 404 comes back as a reply with no error, so
            // FetchTeacherFeedAsync can report NotFound; other actions fall to the code check.
            if (r.Status == 404 && action == "feed") return (r, "");
            // A non-zero code returns the server's error text with no reply.
            return r.Code == 0 ? (r, "") : (null, r.Error);
        }
        catch (Exception ex) { return (null, "连不上 lornetra.com: " + ex.Message); }
    }

    /// <summary>取教学动态 (since_id 之后的事件)。HTTP 404 = 该账号没有教学动态功能。</summary>
    public static async Task<FeedResult> FetchTeacherFeedAsync(long account, long sinceId)
    {
        var (r, err) = await TeacherCallAsync("feed", account, new() { ["since_id"] = sinceId }).ConfigureAwait(false);
        if (r == null) return new FeedResult { Outcome = FeedOutcome.Error, Error = err };
        // The order matters: a transport or code error comes first, then 404, and only then is the
        // data parsed.
        if (r.Status == 404) return new FeedResult { Outcome = FeedOutcome.NotFound };
        FeedResult f;
        try { f = r.As<FeedResult>() ?? new FeedResult(); }
        catch (JsonException) { return new FeedResult { Outcome = FeedOutcome.Error, Error = "教学动态返回了无法识别的内容" }; }
        f.Events ??= new();
        // Backfills the lists and strings the server may send as null, so callers can use them
        // without null checks.
        foreach (var e in f.Events) e.CreatedAt ??= "";
        f.Mode ??= "";
        // A parsed feed without a teacher object is NoTeacher even when it contains events.
        f.Outcome = f.Teacher == null ? FeedOutcome.NoTeacher : FeedOutcome.Found;
        return f;
    }

    /// <summary>可选的教学盘列表 (代理的教学盘 + 自己凭邀请码订阅的)。</summary>
    public static async Task<TeacherList> FetchTeacherListAsync(long account)
    {
        var (r, err) = await TeacherCallAsync("list", account, new()).ConfigureAwait(false);
        if (r == null) return new TeacherList { Error = err };
        try
        {
            // A null data payload still counts as success, with an empty teacher list.
            var l = r.As<TeacherList>() ?? new TeacherList();
            l.Teachers ??= new();
            l.Ok = true;
            return l;
        }
        catch (JsonException) { return new TeacherList { Error = "教学盘列表返回了无法识别的内容" }; }
    }

    /// <summary>换教学盘: action = pick (teacherId) / code (邀请码) / default (回代理默认) / none (关掉)。</summary>
    public static async Task<SetTeacherResult> SetTeacherAsync(long account, string action, long teacherId, string? code)
    {
        var (r, err) = await TeacherCallAsync("set", account, new()
        {
            ["mode"] = action,
            ["teacher_id"] = teacherId,
            ["code"] = code ?? ""
        }).ConfigureAwait(false);
        if (r == null) return new SetTeacherResult { Error = err };
        // Only the teacher object is taken from the reply data; Ok is true even when that teacher
        // is null.
        try { return new SetTeacherResult { Ok = true, Teacher = r.As<SetTeacherResult>()?.Teacher }; }
        catch (JsonException) { return new SetTeacherResult { Error = "服务器返回了无法识别的内容" }; }
    }

    /// <summary>设置跟单品种 (逗号分隔, "" = 关闭跟单); agree = 本次同意了跟单条款。</summary>
    public static async Task<CopySetResult> CopySetAsync(long account, string symbolsCsv, bool agree)
    {
        var (r, err) = await TeacherCallAsync("copy_set", account, new()
        {
            ["symbols"] = symbolsCsv ?? "",
            ["agree"] = agree
        }).ConfigureAwait(false);
        if (r == null) return new CopySetResult { Error = err };
        try
        {
            // When the reply carries no data, the requested symbols are echoed back as if the
            // server had confirmed them.
            var c = r.As<CopySetResult>() ?? new CopySetResult { Symbols = symbolsCsv ?? "" };
            c.Symbols ??= ""; c.AgreedAt ??= ""; c.TermsVersion ??= "";
            c.Ok = true;
            return c;
        }
        catch (JsonException) { return new CopySetResult { Error = "服务器返回了无法识别的内容" }; }
    }
}
