/*
 * Finds MetaTrader 5 data directories on this machine and describes each one as an MT5Instance.
 * ScanAllInstances first enumerates 32-character subfolders of %APPDATA%\MetaQuotes\Terminal, then
 * the folders of running terminal64 and terminal processes that contain MQL5. Both passes share
 * one case-insensitive set of data directories, so a folder found twice is kept only from its
 * first source. BuildInstance fills every instance from origin.txt, the write time of
 * heartbeat.txt and status.json inside the bridge folder. AutoDetectBridgeDir picks from the
 * sorted scan, FromManualPath builds one instance from a user-supplied path, and DisplayName and
 * StatusText turn the fields into display text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace AITradeController.Services;

/// <summary>
/// 一个 MT5 实例的所有路径和最近心跳
/// </summary>
public class MT5Instance
{
    /// <summary>
    /// When BuildInstance gets an empty hash, as for running-process and manual-path instances,
    /// this becomes the last folder name of DataDir.
    /// </summary>
    public string Hash { get; set; } = "";                  // 实例唯一标识 (Roaming 下即 32 位哈希目录名; Portable 下为安装目录名)
    public string DataDir { get; set; } = "";              // 完整数据目录 (terminal?.exe 在这下面)
    public string BridgeDir { get; set; } = "";            // 桥接目录的绝对路径
    /// <summary>
    /// BuildInstance reads this from origin.txt in the data directory; the process scan and
    /// FromManualPath set it to the data directory when that file gives nothing.
    /// </summary>
    public string Origin { get; set; } = "";                // EA 首次加载时记录的安装路径 (空 = 不知道装在哪)
    public double Balance { get; set; }                    // 账户余额 (来自 status.json, 扫描时读)
    public bool IsPortable { get; set; }                   // true = Portable 版; false = Roaming 安装版
    public int ProcessId { get; set; }                     // Portable 时: 正在运行的 terminal.exe 进程 ID; Roaming 时 0
    /// <summary>
    /// Set only by ScanRunningTerminals, so Roaming instances keep false even if their terminal is
    /// running.
    /// </summary>
    public bool ProcessRunning { get; set; }               // 此目录下是否有 MT5 进程在跑 (不看心跳)

    /// <summary>是否有活跃心跳 (最近 30 秒内更新过)</summary>
    public bool IsRunning => HeartbeatTime.HasValue
        && (DateTime.Now - HeartbeatTime.Value).TotalSeconds < 30;

    /// <summary>
    /// Local last-write time of heartbeat.txt, not its contents; null when the file is missing or
    /// unreadable, which makes IsRunning false.
    /// </summary>
    public DateTime? HeartbeatTime { get; set; }           // 最后一次心跳
    public bool HasBridge { get; set; }                     // 有没有 Caopan_Bridge 子目录
    /// <summary>
    /// Stays 0 when status.json is missing, unparsable or lacks a usable account.login; DisplayName
    /// treats 0 as no account info.
    /// </summary>
    public long Login { get; set; }                         // 从 status.json 读到的账户号 (最近一次)
    public string Server { get; set; } = "";                // 从 status.json 读到的服务器 (最近一次)
    public string Company { get; set; } = "";               // 从 status.json 读到的账户公司 (AccountInfoString(ACCOUNT_COMPANY))
    public string SymbolName { get; set; } = "";            // 从 status.json 读到的 (控制台用这个品种)
    public string EAState { get; set; } = "";               // EA 停工/迟缓状态 (OK / PAUSED_* / SLOW)

    /// <summary>下拉/显示用 (优先账户+服务器, 其次安装路径, 最后哈希)。</summary>
    public string DisplayName
    {
        get
        {
            // Example: Login 12345, Server empty, Company "ABC", SymbolName empty gives "ABC  ·
            // 账号 12345  ·  未知品种", with Company standing in for the missing server.
            if (Login > 0)
            {
                var sym = string.IsNullOrEmpty(SymbolName) ? "未知品种" : SymbolName;
                var server = string.IsNullOrEmpty(Server) ? Company : Server;
                return $"{server}  ·  账号 {Login}  ·  {sym}";
            }
            if (!string.IsNullOrEmpty(Origin)) return "未运行系统  ·  安装路径: " + Origin;
            // Math.Min keeps the range inside short hashes: a 32-character hash shows its first 8
            // characters, and an empty one shows nothing after the prefix.
            return "哈希 " + Hash[..Math.Min(8, Hash.Length)] + "  ·  无信息";
        }
    }

    /// <summary>实例控制操作的状态文字 (一行说清楚是不是能用和为什么)。</summary>
    public string StatusText
    {
        get
        {
            var pTag = IsPortable ? " [Portable]" : "";
            var procText = ProcessRunning ? " · MT5 进程在运行" : "";
            // Checked first because heartbeat.txt lives inside the bridge folder, so without that
            // folder no heartbeat can be read.
            if (!HasBridge) return "○ 未挂载系统" + pTag + procText;
            if (IsRunning)
            {
                var secAgo = (int)(DateTime.Now - HeartbeatTime!.Value).TotalSeconds;
                return secAgo == 0 ? $"● 运行中 (刚刚心跳){pTag}" : $"● 运行中 ({secAgo} 秒前心跳){pTag}";
            }
            if (HeartbeatTime.HasValue)
            {
                var ts = DateTime.Now - HeartbeatTime.Value;
                // Units are truncated: 90 minutes gives TotalMinutes 90, which is not under 60, so
                // TotalHours 1.5 is cast to "1 小时前"; 30 hours gives "1 天前".
                var label = ts.TotalMinutes < 60 ? $"{(int)ts.TotalMinutes} 分钟前"
                          : ts.TotalHours < 24 ? $"{(int)ts.TotalHours} 小时前"
                          : $"{(int)ts.TotalDays} 天前";
                return $"○ 离线 ({label}){pTag}{procText}";
            }
            return "○ 从未运行" + pTag + procText;
        }
    }
}

/// <summary>
/// MT5 安装位置探测器。
///  背景: MT5 的数据目录在 %APPDATA%\MetaQuotes\Terminal\{哈希}\ 下; 数据目录哈希每台机器不同, 换机器失效。
/// </summary>
public static class MT5PathFinder
{
    /// <summary>
    /// [Roaming 安装版 MT5] 枚举 %APPDATA%\MetaQuotes\Terminal 下所有名字长 32 位的哈希子目录,
    /// 每个哈希目录下取 MQL5\Files。适用于标准安装版 MT5。
    /// </summary>
    public static List<string> FindAllInstalls()
    {
        var results = new List<string>();
        var terminalRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MetaQuotes", "Terminal");
        if (!Directory.Exists(terminalRoot)) return results;

        foreach (var dir in Directory.EnumerateDirectories(terminalRoot))
        {
            var hash = Path.GetFileName(dir);
            if (hash.Length != 32) continue;
            var files = Path.Combine(dir, "MQL5", "Files");
            if (Directory.Exists(files)) results.Add(files);
        }
        return results;
    }

    /// <summary>
    /// 万能扫描: Roaming 安装版 (枚举 %APPDATA%\MetaQuotes\Terminal 的 32 位哈希目录)
    ///  + Portable 版 (枚举运行中的 terminal64 / terminal 进程, 推导安装目录)。
    /// 每个目录看是否有 Caopan_Bridge 子目录 / status.json / origin.txt。
    /// </summary>
    public static List<MT5Instance> ScanAllInstances(string bridgeFolderName = AppInfo.BridgeFolderName)
    {
        var results = new List<MT5Instance>();
        // OrdinalIgnoreCase matches Windows path comparison, so the same folder spelled with
        // different casing is added once. In the final ordering, OrderByDescending over bool
        // places true first, and instances without a heartbeat sort last via DateTime.MinValue.
        var seenDataDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // ===== 1. Roaming 安装版: 枚举 %APPDATA%\MetaQuotes\Terminal 下的 32 位哈希目录 =====
        ScanRoamingMetaQuotes(results, seenDataDirs, bridgeFolderName);

        // ===== 2. Portable 版: 枚举所有正在运行的 terminal64/terminal 进程, 推导安装目录 =====
        ScanRunningTerminals(results, seenDataDirs, bridgeFolderName);

        // 排序: 心跳活跃的 → 有桥接的 → 最近心跳在前
        return results
            .OrderByDescending(x => x.IsRunning)
            .ThenByDescending(x => x.HasBridge)
            .ThenByDescending(x => x.HeartbeatTime ?? DateTime.MinValue)
            .ToList();
    }

    private static void ScanRoamingMetaQuotes(List<MT5Instance> results, HashSet<string> seenDataDirs, string bridgeFolderName)
    {
        try
        {
            var terminalRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "MetaQuotes", "Terminal");
            if (!Directory.Exists(terminalRoot)) return;

            foreach (var dir in Directory.EnumerateDirectories(terminalRoot))
            {
                var hash = Path.GetFileName(dir);
                if (hash.Length != 32) continue;      // 哈希目录固定 32 位, 其他随便过滤

                // Every 32-character folder becomes an instance even without an MQL5 folder or
                // bridge; HasBridge then records whether the bridge exists.
                var inst = BuildInstance(dir, hash, bridgeFolderName);
                inst.IsPortable = false;          // Roaming 根目录枚举 = 安装版
                if (seenDataDirs.Add(inst.DataDir))
                    results.Add(inst);
            }
        }
        catch { }
    }

    private static void ScanRunningTerminals(List<MT5Instance> results, HashSet<string> seenDataDirs, string bridgeFolderName)
    {
        try
        {
            var candidates = new[] { "terminal64", "terminal" };
            foreach (var name in candidates)
            {
                System.Diagnostics.Process[] procs;
                try { procs = System.Diagnostics.Process.GetProcessesByName(name); }
                catch { continue; }

                foreach (var p in procs)
                {
                    try
                    {
                        string? exePath = null;
                        // MainModule can throw for a process this one is not allowed to inspect;
                        // that leaves exePath null and the process is skipped.
                        try { exePath = p.MainModule?.FileName; } catch { }
                        if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath)) continue;

                        var exeDir = Path.GetDirectoryName(exePath);
                        if (string.IsNullOrEmpty(exeDir)) continue;
                        if (!Directory.Exists(Path.Combine(exeDir, "MQL5"))) continue; // 不是真正的 MT5

                        // 推导数据目录: exe 所在目录 (Portable 版的数据目录 == 安装目录)
                        var dataDir = exeDir;
                        // A directory already recorded, by the Roaming pass or by another process
                        // running from the same folder, is skipped here before any files are read.
                        if (!seenDataDirs.Add(dataDir)) continue;     // Roaming 已经扫描过了

                        // The empty hash makes BuildInstance name the instance after the install
                        // folder.
                        var inst = BuildInstance(dataDir, "", bridgeFolderName);
                        inst.IsPortable = true;
                        inst.ProcessId = p.Id;
                        if (string.IsNullOrEmpty(inst.Origin)) inst.Origin = dataDir;
                        // 进程在跑, 那就是活的 (即使心跳文件没更新也算)
                        inst.ProcessRunning = true;
                        results.Add(inst);
                    }
                    catch { }
                    finally
                    {
                        // Each Process object from GetProcessesByName is disposed, including
                        // skipped ones, because the finally also runs after continue.
                        try { p.Dispose(); } catch { }
                    }
                }
            }
        }
        catch { }
    }

    private static MT5Instance BuildInstance(string dataDir, string hashName, string bridgeFolderName)
    {
        // The bridge path is derived, not searched: dataDir\MQL5\Files\<bridgeFolderName>, whether
        // or not it exists.
        var inst = new MT5Instance
        {
            Hash = string.IsNullOrEmpty(hashName) ? Path.GetFileName(dataDir) : hashName,
            DataDir = dataDir,
            BridgeDir = Path.Combine(dataDir, "MQL5", "Files", bridgeFolderName),
        };

        // origin.txt
        try
        {
            var infoFile = Path.Combine(dataDir, "origin.txt");
            if (File.Exists(infoFile)) inst.Origin = File.ReadAllText(infoFile).Trim();
        }
        catch { }

        inst.HasBridge = Directory.Exists(inst.BridgeDir);

        // 心跳
        try
        {
            var hbFile = Path.Combine(inst.BridgeDir, "heartbeat.txt");
            if (File.Exists(hbFile))
                inst.HeartbeatTime = File.GetLastWriteTime(hbFile);
        }
        catch { }

        // status.json (账户号 + 服务器 + 品种 + 余额)
        try
        {
            var stFile = Path.Combine(inst.BridgeDir, "status.json");
            if (File.Exists(stFile))
            {
                var content = File.ReadAllText(stFile);
                // A missing field is skipped and keeps its default, and string fields are also
                // checked for kind. Invalid JSON throws, is caught, and leaves the values read
                // earlier, such as Origin and HeartbeatTime, in place.
                using var doc = JsonDocument.Parse(content);
                var root = doc.RootElement;
                if (root.TryGetProperty("account", out var acc))
                {
                    // TryGetInt64 returns false for a number with a fraction, such as 1.5, leaving
                    // Login at 0.
                    if (acc.TryGetProperty("login", out var lg) && lg.TryGetInt64(out var loginV))
                        inst.Login = loginV;
                    if (acc.TryGetProperty("server", out var sv) && sv.ValueKind == JsonValueKind.String)
                        inst.Server = sv.GetString() ?? "";
                    if (acc.TryGetProperty("company", out var co) && co.ValueKind == JsonValueKind.String)
                        inst.Company = co.GetString() ?? "";
                    if (acc.TryGetProperty("balance", out var bal) && bal.TryGetDouble(out var balV))
                        inst.Balance = balV;
                }
                if (root.TryGetProperty("symbol", out var sym))
                {
                    if (sym.TryGetProperty("name", out var nm) && nm.ValueKind == JsonValueKind.String)
                        inst.SymbolName = nm.GetString() ?? "";
                }
                if (root.TryGetProperty("eaState", out var es) && es.ValueKind == JsonValueKind.String)
                    inst.EAState = es.GetString() ?? "";
            }
        }
        catch { }

        return inst;
    }

    /// <summary>
    /// 给定任意一个路径 (EXE 全路径/EXE 所在目录/数据目录), 构建一个桥接实例。
    /// 判断是否为有效的 MT5 安装目录 (必须包含 MQL5 子目录)。
    /// </summary>
    public static MT5Instance? FromManualPath(string anyPath, string bridgeFolderName = AppInfo.BridgeFolderName)
    {
        try
        {
            // A file path is reduced to its folder and a folder is used as given; a path that
            // exists as neither returns null.
            if (string.IsNullOrEmpty(anyPath)) return null;
            string dataDir;

            if (File.Exists(anyPath))
            {
                dataDir = Path.GetDirectoryName(anyPath) ?? "";
                if (string.IsNullOrEmpty(dataDir)) return null;
            }
            else if (Directory.Exists(anyPath))
            {
                dataDir = anyPath;
            }
            else
            {
                return null;
            }

            // 如果直接在此目录没有找到 MQL5, 尝试向上最多四级查找
            if (!Directory.Exists(Path.Combine(dataDir, "MQL5")))
            {
                // Example: given the folder C:\MT5\MQL5\Files\Caopan_Bridge, the walk checks
                // Files, then MQL5, then C:\MT5, which holds MQL5 and becomes the data directory.
                var curr = dataDir;
                for (int i = 0; i < 4; i++)
                {
                    var parent = Path.GetDirectoryName(curr);
                    if (string.IsNullOrEmpty(parent)) break;
                    curr = parent;
                    if (Directory.Exists(Path.Combine(curr, "MQL5")))
                    {
                        dataDir = curr;
                        break;
                    }
                }
                if (!Directory.Exists(Path.Combine(dataDir, "MQL5"))) return null;
            }

            var inst = BuildInstance(dataDir, "", bridgeFolderName);
            // A folder without origin.txt is treated as Portable; the check is made before Origin
            // is filled from dataDir.
            inst.IsPortable = !File.Exists(Path.Combine(dataDir, "origin.txt"));
            if (string.IsNullOrEmpty(inst.Origin)) inst.Origin = dataDir;

            try
            {
                // 确保桥接子文件夹存在 (这里只建子文件夹, 安装路径绝对不动)
                Directory.CreateDirectory(inst.BridgeDir);
            }
            catch { }

            // Recomputed after the create attempt, because BuildInstance set it before the folder
            // may have existed; a failed create leaves it false.
            inst.HasBridge = Directory.Exists(inst.BridgeDir);
            return inst;
        }
        catch { return null; }
    }

    /// <summary>
    /// 给最智能的首选桥接路径, 用于 UI 默认文本框。
    /// 1. 优先自动找到正在运行的终端 → 其 BridgeDir
    /// 2. 否则找有桥接目录的终端 → 其 BridgeDir
    /// 3. 否则返回排序后第一个实例的 BridgeDir; 一个实例都没有则返回 null
    /// </summary>
    public static string? AutoDetectBridgeDir(string folderName = AppInfo.BridgeFolderName)
    {
        var all = ScanAllInstances(folderName);
        if (all.Count == 0) return null;

        // The scan's sort already puts running instances first, so this lookup and the next one
        // pick the best-ranked match.
        var live = all.FirstOrDefault(x => x.IsRunning);
        if (live != null) return live.BridgeDir;

        var withBridge = all.FirstOrDefault(x => x.HasBridge);
        if (withBridge != null) return withBridge.BridgeDir;

        return all[0].BridgeDir;
    }
}
