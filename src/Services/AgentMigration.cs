/*
 * Moves a renamed agent's bridge files and local data over from the old agent's paths at startup,
 * and helps the old EA hand over. MapBridgeDir turns the legacy bridge folder into its sibling new
 * folder, and LegacyDirOf does the reverse. Every legacy action first checks IsOurs against the
 * old status.json. EnsureMigrated copies only missing files and then writes marker files so later
 * starts skip that work. ArchiveRoot, FixMagic, LegacyEaAlive and KickLegacyEa read or signal
 * legacy state, and most entry points swallow exceptions and fall back to a neutral result.
 */
using System;
using System.IO;
using System.Text.Json;
using AITradeController.Models;

namespace AITradeController.Services;

/// <summary>
/// 改名 Agent 启动时的「配置搬家」：把老 Agent 的桥文件/本地数据搬到新路径。
/// 只接手确认是我们写的桥（status.json 的 eaVersion 以「操盘AI」开头）。
/// 文件只在「目标没有」时补进来，永不覆盖。搬完写 .migrated 标记，此后的启动零开销。
/// </summary>
public static class AgentMigration
{
    const string LegacyBridge = "AI_Bridge";
    const string LegacyData = "AITradeController";
    const int LegacyMagic = 190001; // 老 EA 出厂魔术号
    /// <summary>
    /// Name of the marker file written both in the bridge dir and in the data root; if it exists,
    /// that half of the migration is skipped.
    /// </summary>
    const string Marker = ".migrated";
    const string AppInfoDataDir = "CaopanAI";
    /// <summary>
    /// Only these bridge files are carried over; status.json, heartbeat.txt and any other files in
    /// the old bridge stay where they are.
    /// </summary>
    static readonly string[] BridgeFiles = { "config.json", "trades.jsonl", "ai_log.jsonl" };
    // 顶层跳过这些文件和目录，不整树复制老目录
    static readonly string[] SkipUserData = { "DecisionArchive", "AI_Bridge", "exe_error.log", "screenshot_debug.log" };
    /// <summary>
    /// This mark lives in the new bridge dir, so while it exists the reload command is never sent
    /// again.
    /// </summary>
    const string ReloadMark = "legacy_reload.sent"; // 已经催过一次的记录

    static string Docs => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
    static string Local => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    /// <summary>老桥目录 AI_Bridge 映射到同级的 Caopan_Bridge；其它路径原样返回。</summary>
    public static string MapBridgeDir(string bridgeDir)
    {
        try
        {
            // Trailing separators are trimmed first, so "...\AI_Bridge\" yields the folder name
            // instead of an empty string.
            var name = Path.GetFileName(bridgeDir.TrimEnd('\\', '/'));
            if (!string.Equals(name, LegacyBridge, StringComparison.OrdinalIgnoreCase)) return bridgeDir;
            var parent = Path.GetDirectoryName(bridgeDir.TrimEnd('\\', '/'))!;
            var mapped = Path.Combine(parent, AppInfo.BridgeFolderName);
            // The mapped folder is created so the caller can use it at once; any failure falls
            // back to the unmapped path.
            Directory.CreateDirectory(mapped);
            return mapped;
        }
        catch { return bridgeDir; }
    }

    /// <summary>反推新路径对应的老路径。新路径以 "Caopan_Bridge" 结尾才算新 Agent。</summary>
    public static string LegacyDirOf(string bridgeDir)
    {
        if (string.IsNullOrEmpty(bridgeDir)) return "";
        var name = Path.GetFileName(bridgeDir.TrimEnd('\\', '/'));
        // An empty result means "not a new-agent bridge", and every caller treats it as "no legacy
        // to touch".
        if (!string.Equals(name, AppInfo.BridgeFolderName, StringComparison.OrdinalIgnoreCase)) return "";
        var parent = Path.GetDirectoryName(bridgeDir.TrimEnd('\\', '/'))!;
        // For example, "...\Files\" plus AppInfo.BridgeFolderName maps to "...\Files\AI_Bridge".
        return string.IsNullOrEmpty(parent) ? "" : Path.Combine(parent, LegacyBridge);
    }

    /// <summary>老桥是不是我们的——看 status.json 的 eaVersion，读不到就当不是。</summary>
    public static bool IsOurs(string legacyDir)
    {
        try
        {
            var path = Path.Combine(legacyDir, "status.json");
            // A regex is run on the raw text instead of parsing the JSON; a missing or unreadable
            // file gives false.
            return File.Exists(path)
                && System.Text.RegularExpressions.Regex.IsMatch(File.ReadAllText(path), "\"eaVersion\"\\s*:\\s*\"操盘AI");
        }
        catch { return false; }
    }

    /// <summary>启动即调。</summary>
    public static void EnsureMigrated(string bridgeDir) => EnsureMigrated(bridgeDir, Docs, Local);

    /// <summary>
    /// Overload with explicit Documents and LocalAppData roots; the one-argument form passes the
    /// real special folders.
    /// </summary>
    public static void EnsureMigrated(string bridgeDir, string docs, string local)
    {
        try
        {
            var legacyDir = LegacyDirOf(bridgeDir);
            if (legacyDir.Length == 0 || !IsOurs(legacyDir)) return;

            // ① 桥状态
            var marker = Path.Combine(bridgeDir, Marker);
            if (!File.Exists(marker))
            {
                bool allThere = true;
                foreach (var f in BridgeFiles)
                {
                    CopyIfMissing(Path.Combine(legacyDir, f), Path.Combine(bridgeDir, f));
                    // The check is false only when the legacy file exists but the copy did not
                    // land. Then no marker is written and the next start retries, while files
                    // absent from the old bridge do not block.
                    if (File.Exists(Path.Combine(legacyDir, f)) && !File.Exists(Path.Combine(bridgeDir, f))) allThere = false;
                }
                // CopyIfMissing never creates bridgeDir, so without this check the marker write
                // would throw.
                if (allThere && Directory.Exists(bridgeDir))
                    File.WriteAllText(marker, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            }

            // ② 本地数据
            var dstRoot = Path.Combine(docs, AppInfoDataDir);
            var dataMark = Path.Combine(dstRoot, Marker);
            // The data half has its own marker under the Documents root, independent of the bridge
            // marker.
            if (File.Exists(dataMark)) return;
            CopyTree(Path.Combine(docs, LegacyData), dstRoot, top: true);
            // The LocalAppData tree is copied with top:false, so nothing is skipped there.
            CopyTree(Path.Combine(local, LegacyData), Path.Combine(local, AppInfoDataDir), top: false);
            // Created even when no legacy data existed, so the marker can be written and this step
            // never runs again.
            Directory.CreateDirectory(dstRoot);
            File.WriteAllText(dataMark, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        }
        catch { /* 迁移失败不能阻断 Agent 启动 */ }
    }

    /// <summary>只补目标没有的文件；top=true 时跳过 SkipUserData 中的文件和目录。</summary>
    static void CopyTree(string src, string dst, bool top)
    {
        if (!Directory.Exists(src)) return;
        Directory.CreateDirectory(dst);
        foreach (var f in Directory.GetFiles(src))
        {
            // The skip list applies only at the first level; a nested folder named DecisionArchive
            // is still copied.
            if (top && Array.IndexOf(SkipUserData, Path.GetFileName(f)) >= 0) continue;
            CopyIfMissing(f, Path.Combine(dst, Path.GetFileName(f)));
        }
        foreach (var d in Directory.GetDirectories(src))
        {
            if (top && Array.IndexOf(SkipUserData, Path.GetFileName(d)) >= 0) continue;
            CopyTree(d, Path.Combine(dst, Path.GetFileName(d)), top: false);
        }
    }

    static void CopyIfMissing(string src, string dst)
    {
        // Errors are swallowed here; callers detect a failed copy only by checking the destination
        // afterwards.
        try { if (File.Exists(src) && !File.Exists(dst)) File.Copy(src, dst); } catch { }
    }

    /// <summary>决策档案根：接手了老桥且老目录下已有档案时沿用老档案，否则用 fresh。</summary>
    public static string ArchiveRoot(string bridgeDir, Func<string, string> hash, string fresh)
    {
        try
        {
            var legacyDir = LegacyDirOf(bridgeDir);
            if (legacyDir.Length == 0 || !IsOurs(legacyDir)) return fresh;
            // This reads the real Documents folder rather than a passed-in root, keyed by the hash
            // of the legacy bridge path.
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                LegacyData, "DecisionArchive", hash(legacyDir));
            return Directory.Exists(root) ? root : fresh;
        }
        catch { return fresh; }
    }

    /// <summary>魔术号仍是老值且桥目录里有 MagicFlag 时，改回默认配置的魔术号。</summary>
    public static EAConfig FixMagic(EAConfig config, string bridgeDir)
    {
        try
        {
            // Both conditions are required. The default number comes from a fresh EAConfig, and
            // the same instance is mutated and returned.
            if (config.Trading.MagicNumber == LegacyMagic && File.Exists(Path.Combine(bridgeDir, MagicFlag)))
                config.Trading.MagicNumber = new EAConfig().Trading.MagicNumber;
        }
        catch { }
        return config;
    }

    public const string MagicFlag = "agent_magic.flag";

    /// <summary>老 EA 还在跑吗——只看心跳：heartbeat.txt 在 90 秒内更新过。</summary>
    public static bool LegacyEaAlive(string bridgeDir)
    {
        try
        {
            var legacyDir = LegacyDirOf(bridgeDir);
            if (legacyDir.Length == 0 || !IsOurs(legacyDir)) return false;
            var hb = Path.Combine(legacyDir, "heartbeat.txt");
            // Uses local time. A heartbeat written 100 seconds ago gives false, while one written
            // 30 seconds ago gives true.
            return File.Exists(hb) && (DateTime.Now - File.GetLastWriteTime(hb)).TotalSeconds < 90;
        }
        catch { return false; }
    }

    /// <summary>老 EA 还活着时往老桥丢一次 reload_ea 命令；已经催过就不再催。</summary>
    public static void KickLegacyEa(string bridgeDir)
    {
        try
        {
            if (!LegacyEaAlive(bridgeDir)) return;
            var mark = Path.Combine(bridgeDir, ReloadMark);
            var legacyDir = LegacyDirOf(bridgeDir);
            var cmd = Path.Combine(legacyDir, "command.json");
            if (File.Exists(mark) || File.Exists(cmd)) return; // 旧指令还没消化就不摞
            // The mark is written before the command, so if writing the command then fails, it is
            // not retried.
            File.WriteAllText(mark, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            var json = JsonSerializer.Serialize(
                new { id = Guid.NewGuid().ToString("N"), time = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz"), action = "reload_ea", @params = new { } });
            // The command is written to a temp file and then moved over command.json, so a reader
            // never sees a half-written file; UTF8Encoding(true) adds a BOM.
            var tmp = cmd + ".tmp";
            File.WriteAllText(tmp, json, new System.Text.UTF8Encoding(true));
            File.Move(tmp, cmd, overwrite: true);
        }
        catch { }
    }
}
