using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace AITradeController.Services;

/// <summary>
/// 程序自更新 (lornetra.com update/check.php): 查新版, 热更新 (下载到暂存目录 → 校验 → 换掉旧文件 → 重启),
/// 下次启动时清理换下来的旧文件。本机标识 MachineTag 也在这里, 每个 lornetra.com 请求都带上它。
/// </summary>
public static class UpdateService
{
    /// <summary>lornetra.com 接口根地址; 测试把它指向本机回环端口。</summary>
    internal static string BaseUrl = "https://lornetra.com/api/v1/";

    /// <summary>程序所在目录 (热更新换文件、启动后清理旧文件都在这里)。</summary>
    internal static string AppDir = AppContext.BaseDirectory;

    /// <summary>下载暂存目录。</summary>
    internal static string StagingDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorneTra", "update_staging");

    private const string OldSuffix = ".old";
    private const string UpdatedArg = "--updated=";

    private static readonly HttpClient _http = new(new SocketsHttpHandler
    {
        AutomaticDecompression = System.Net.DecompressionMethods.All,
        ConnectTimeout = TimeSpan.FromSeconds(15)
    })
    {
        Timeout = TimeSpan.FromMinutes(10)   // 下载安装包也走这个客户端
    };

    private static readonly JsonSerializerOptions _json = new() { PropertyNameCaseInsensitive = true };

    public sealed class UpdateFile
    {
        /// <summary>相对程序目录 (kind=app) 或 MT5 Experts 目录 (kind=ea) 的文件名</summary>
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("url")] public string Url { get; set; } = "";
        [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
        [JsonPropertyName("size")] public long Size { get; set; }
        /// <summary>"app" = 控制台程序文件, "ea" = EA (.ex5)</summary>
        [JsonPropertyName("kind")] public string Kind { get; set; } = "app";
    }

    public sealed class UpdateInfo
    {
        [JsonPropertyName("has_update")] public bool HasExeUpdate { get; set; }
        [JsonPropertyName("ea_update")] public bool HasEaUpdate { get; set; }
        [JsonPropertyName("latest_version")] public string LatestVersion { get; set; } = "";
        [JsonPropertyName("ea_version")] public string EaVersion { get; set; } = "";
        [JsonPropertyName("released")] public string Released { get; set; } = "";
        [JsonPropertyName("notes")] public string Notes { get; set; } = "";
        [JsonPropertyName("files")] public List<UpdateFile> Files { get; set; } = new();
        /// <summary>信封的 code (2004 = 有附言, 界面把 Message 接在后面) 与 message, 没有 JSON 名</summary>
        public int Code { get; set; }
        public string Message { get; set; } = "";
        public bool HasAnyUpdate => HasExeUpdate || HasEaUpdate;
    }

    /// <summary>lornetra.com 的 {code, message, data} 信封; Status 是 HTTP 状态码。</summary>
    internal sealed class ApiReply
    {
        [JsonPropertyName("code")] public int Code { get; set; }
        [JsonPropertyName("message")] public string Message { get; set; } = "";
        [JsonPropertyName("data")] public JsonElement Data { get; set; }
        public int Status { get; set; }

        public T? As<T>() => Data.ValueKind == JsonValueKind.Object ? Data.Deserialize<T>(_json) : default;
        public string Error => string.IsNullOrEmpty(Message) ? $"服务器错误 code={Code}" : Message;
    }

    /// <summary>
    /// 本机标识: 电脑名 + Windows 用户名的摘要。授权按它绑定电脑, 所以电脑名或用户名一改就成了"另一台电脑"。
    /// </summary>
    public static string MachineTag()
    {
        var h = SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName.ToUpperInvariant() + "\n" + Environment.UserName.ToUpperInvariant()));
        return Convert.ToHexString(h, 0, 12).ToLowerInvariant();
    }

    /// <summary>
    /// 向 lornetra.com 发一个 POST: 补上 channel / exe_version / machine 和 User-Agent, 读回信封。
    /// 5xx 当作连不上 (HttpRequestException); 404 / 429 没有信封时照样交回 Status; 其它读不懂的内容抛出。
    /// </summary>
    internal static async Task<ApiReply> PostApiAsync(HttpClient http, string url, Dictionary<string, object> body, CancellationToken ct)
    {
        body["channel"] = "pro";
        body["exe_version"] = AppInfo.Version;
        body["machine"] = MachineTag();
        using var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent.Create(body) };
        req.Headers.UserAgent.ParseAdd("LorneTra-Controller/" + AppInfo.Version);
        using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
        var status = (int)resp.StatusCode;
        if (status >= 500) throw new HttpRequestException($"lornetra.com 暂时不可用 (HTTP {status})", null, resp.StatusCode);
        var s = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        ApiReply? env = null;
        try { env = JsonSerializer.Deserialize<ApiReply>(s, _json); } catch (JsonException) { }
        if (env == null)
        {
            if (status is 404 or 429) return new ApiReply { Code = status, Status = status };
            throw new InvalidOperationException($"lornetra.com 返回了无法识别的内容 (HTTP {status})");
        }
        env.Status = status;
        return env;
    }

    /// <summary>查新版; 服务端按账号和所用系统回最新版本。失败抛出 (带可读原因)。</summary>
    public static async Task<UpdateInfo> CheckAsync(string eaVersion, long account, string systemId = "", CancellationToken ct = default)
    {
        var r = await PostApiAsync(_http, BaseUrl + "update/check.php", new Dictionary<string, object>
        {
            ["account"] = account.ToString(),
            ["ea_version"] = eaVersion ?? "",
            ["system_id"] = systemId ?? ""
        }, ct).ConfigureAwait(false);
        // 2004 is a success that carries a notice for the status line.
        if (r.Code != 0 && r.Code != 2004) throw new InvalidOperationException(r.Error);
        var info = r.As<UpdateInfo>() ?? throw new InvalidOperationException("lornetra.com 没有返回版本信息");
        info.Files ??= new();
        info.Code = r.Code;
        info.Message = r.Message ?? "";
        return info;
    }

    /// <summary>
    /// 热更新 (更新窗口调用): 把 info.Files 下载到暂存目录并逐个校验 SHA-256, EA 文件放进 expertsDir,
    /// 程序文件把旧的改名为 .old 再换上新的, 然后带 --updated=版本 重启本程序并退出当前进程。
    /// 只有 EA 要更新时不重启, 返回 false; 换了程序文件时启动新进程后当前进程直接退出, 不再返回。
    /// 任何一步失败都抛出可读原因, 已换下的程序文件会换回去。
    /// </summary>
    public static async Task<bool> ApplyHotUpdateAsync(UpdateInfo info, string? expertsDir,
        IProgress<string>? progress = null, CancellationToken ct = default)
    {
        if (info.Files.Count == 0) throw new InvalidOperationException("服务器没有给出更新文件");
        if (info.Files.Any(f => f.Kind == "ea") && string.IsNullOrEmpty(expertsDir))
            throw new InvalidOperationException("还没绑定 MT5, 找不到 EA 要放的 Experts 目录");
        if (Directory.Exists(StagingDir)) Directory.Delete(StagingDir, true);
        Directory.CreateDirectory(StagingDir);

        // ① 暂存 + 校验
        var staged = new List<(UpdateFile File, string Path)>();
        foreach (var f in info.Files)
        {
            // Only a bare relative name is accepted, so a file can never land outside its folder.
            if (f.Name.Length == 0 || Path.IsPathRooted(f.Name) || f.Name.Split('/', '\\').Contains(".."))
                throw new InvalidOperationException("更新文件名不合法: " + f.Name);
            progress?.Report($"正在下载 {f.Name} ...");
            var dst = Path.Combine(StagingDir, f.Name);
            Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
            using (var req = new HttpRequestMessage(HttpMethod.Get, f.Url))
            {
                req.Headers.UserAgent.ParseAdd("LorneTra-Controller/" + AppInfo.Version);
                using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode) throw new InvalidOperationException($"下载 {f.Name} 失败 (HTTP {(int)resp.StatusCode})");
                await using var fs = File.Create(dst);
                await resp.Content.CopyToAsync(fs, ct).ConfigureAwait(false);
            }
            string hash;
            await using (var rs = File.OpenRead(dst))
                hash = Convert.ToHexString(await SHA256.HashDataAsync(rs, ct).ConfigureAwait(false));
            if (!string.Equals(hash, f.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"{f.Name} 下载不完整或被改动 (校验不符), 请重试");
            staged.Add((f, dst));
        }

        // ② EA 文件: 新版本 EA 直接放进 Experts (旧版本由 CleanupOldEaFiles 在 EA 连上后清理)
        foreach (var (f, path) in staged.Where(s => s.File.Kind == "ea"))
        {
            progress?.Report("正在安装 EA " + f.Name + " ...");
            File.Copy(path, Path.Combine(expertsDir!, f.Name), true);
        }

        // ③ 程序文件: 运行中的 exe 不能覆盖但能改名 → 旧文件改名 .old, 新文件移进来; 失败则全部换回
        var apps = staged.Where(s => s.File.Kind != "ea").ToList();
        if (apps.Count == 0) return false;
        progress?.Report("正在替换程序文件 ...");
        var swapped = new List<string>();
        try
        {
            foreach (var (f, path) in apps)
            {
                var target = Path.Combine(AppDir, f.Name);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                if (File.Exists(target))
                {
                    File.Delete(target + OldSuffix);
                    File.Move(target, target + OldSuffix);
                }
                swapped.Add(target);
                File.Move(path, target);
            }
        }
        catch (Exception ex)
        {
            foreach (var target in swapped)
            {
                try
                {
                    if (!File.Exists(target + OldSuffix)) continue;
                    File.Delete(target);
                    File.Move(target + OldSuffix, target);
                }
                catch { }
            }
            throw new InvalidOperationException("替换程序文件失败, 已恢复原版本: " + ex.Message, ex);
        }

        // ④ 重启: 新进程凭 --updated=版本 判断更新是否生效 (见 CleanupAfterUpdate)
        progress?.Report("更新完成, 正在重启 ...");
        var exe = Environment.ProcessPath ?? Path.Combine(AppDir, "AITradeController.exe");
        Process.Start(new ProcessStartInfo(exe, UpdatedArg + info.LatestVersion) { UseShellExecute = false, WorkingDirectory = AppDir });
        Environment.Exit(0);
        return true;   // not reached
    }

    /// <summary>
    /// 启动时调用: 删掉热更新换下来的 .old 文件, 并说出上次更新的结果:
    /// "updated" (新版本已在运行), "failed" (重启后还是旧版本), 不是更新后的启动则 ""。
    /// </summary>
    public static string CleanupAfterUpdate(string[] args)
    {
        foreach (var f in Directory.EnumerateFiles(AppDir, "*" + OldSuffix, SearchOption.AllDirectories))
        {
            try { File.Delete(f); } catch { /* 旧进程可能还没完全退出, 下次启动再删 */ }
        }
        var arg = args.FirstOrDefault(a => a.StartsWith(UpdatedArg, StringComparison.OrdinalIgnoreCase));
        if (arg == null) return "";
        var want = arg[UpdatedArg.Length..].Trim();
        // The server's version may carry more parts than AppInfo's "major.minor", e.g. 3.6.2 on 3.6.
        var ok = want.Length == 0 || want == AppInfo.Version || want.StartsWith(AppInfo.Version + ".", StringComparison.Ordinal);
        return ok ? "updated" : "failed";
    }

    /// <summary>删掉下载暂存目录。</summary>
    public static Task CleanupStagingAsync()
    {
        try { if (Directory.Exists(StagingDir)) Directory.Delete(StagingDir, true); } catch { }
        return Task.CompletedTask;
    }

    /// <summary>
    /// 清掉 Experts 目录里本程序 EA 的旧版本 .ex5: 与 keep 中某个文件同名前缀 (如 lornetra.com-C3*) 的 .ex5,
    /// 不在 keep 里 (按完整路径或文件名) 且比 keep 的第一个 (图表上正在跑的 EA) 更旧 (按最后写入时间) 的才删掉;
    /// 更新的版本 (如刚热更新装进来的) 留着, 别家的 EA 不动。返回删掉的个数。
    /// </summary>
    public static int CleanupOldEaFiles(string expertsDir, IEnumerable<string?> keep)
    {
        // Only files of this one folder are looked at, so a kept full path and its bare name mean the same file.
        var names = keep.Where(k => !string.IsNullOrWhiteSpace(k)).Select(k => Path.GetFileName(k!.Trim())).ToList();
        var stems = names.Select(Path.GetFileNameWithoutExtension).Where(s => s!.Length > 0).ToList();
        // With the running EA not in this folder, no file is known to be older, so none is deleted.
        var running = new FileInfo(Path.Combine(expertsDir, names.FirstOrDefault() ?? ""));
        var cutoff = running.Exists ? running.LastWriteTimeUtc : DateTime.MinValue;
        var n = 0;
        foreach (var f in Directory.EnumerateFiles(expertsDir, "*.ex5"))
        {
            var name = Path.GetFileName(f);
            if (names.Contains(name, StringComparer.OrdinalIgnoreCase)) continue;
            if (!stems.Any(s => name.StartsWith(s!, StringComparison.OrdinalIgnoreCase))) continue;
            if (File.GetLastWriteTimeUtc(f) >= cutoff) continue;
            File.Delete(f);
            n++;
        }
        return n;
    }
}
