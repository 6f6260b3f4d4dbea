/*
 * Writes MQL5 source into an MT5 data directory and compiles it with MetaEditor, returning an (Ok,
 * Message) pair instead of throwing. Both public entry points reject an empty data directory and
 * any blacklisted substring before touching disk. One writes to MQL5/Indicators under a sanitized
 * name. The other takes a caller-given relative path, confined to the MQL5 folder. Both hand off
 * to WriteAndCompileFile, which writes the file, runs the compiler and judges success by whether
 * the .ex5 timestamp advanced.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace AITradeController.Services;

/// <summary>
/// 指标建造机 — IndicatorBuilderService。
/// 把指标代码写成 <实例>/MQL5/Indicators/<name>.mq5, 调 metaeditor64.exe 编译成 .ex5。
/// 编译失败只返回错误原文给 AI 自修。
/// </summary>
public static class IndicatorBuilderService
{
    // MQL5 绝不允许的调用签名 —— 指标只许算和画, 不许碰交易/网络/DLL/删文件
    private static readonly string[] Blacklist =
    {
        "OrderSend", "OrderSendAsync", "PositionOpen", "PositionClose", "PositionModify",
        "OrderDelete", "OrderModify", "CTrade", "trade.Buy", "trade.Sell",
        "WebRequest", "SocketCreate", "SocketConnect", "SendFTP", "SendMail",
        "SendNotification", "#import", "FileDelete", "FolderDelete", "FolderClean",
        "TerminalClose", "ShellExecute"
    };

    /// <summary>代码里是否含禁用调用, 返回命中的签名或 null</summary>
    public static string? ScanForbidden(string code) =>
        Blacklist.FirstOrDefault(b => code.Contains(b));

    /// <summary>清成纯词元: 只留字母数字下划线, 强制 AI_ 前缀, 最长 40</summary>
    public static string SanitizeName(string raw)
    {
        // Null becomes empty, and anything but letters, digits and underscore is dropped: "my
        // rsi-2" becomes "myrsi2" and then "AI_myrsi2".
        var clean = new string((raw ?? "").Trim().Where(c =>
            char.IsLetterOrDigit(c) || c == '_').ToArray());
        if (clean.Length == 0) clean = "Indicator";
        // The prefix check ignores case, so "ai_x" keeps its lowercase prefix and is not prefixed
        // twice.
        if (!clean.StartsWith("AI_", StringComparison.OrdinalIgnoreCase)) clean = "AI_" + clean;
        // Truncation runs after prefixing, so the 40-character limit includes "AI_".
        if (clean.Length > 40) clean = clean[..40];
        return clean;
    }

    /// <summary>找 metaeditor64.exe: 优先 <dataDir>/origin.txt 指向的官方安装目, 退回 <dataDir> 自身</summary>
    public static string FindMetaEditor(string dataDir)
    {
        var originFile = Path.Combine(dataDir, "origin.txt");
        if (File.Exists(originFile))
        {
            // origin.txt is read as UTF-16, and whitespace and NUL characters are trimmed from
            // both ends before the text is used as a folder.
            var origin = File.ReadAllText(originFile, Encoding.Unicode).Trim().Trim('\0');
            var cand = Path.Combine(origin, "metaeditor64.exe");
            if (File.Exists(cand)) return cand;
        }
        var local = Path.Combine(dataDir, "metaeditor64.exe");
        if (File.Exists(local)) return local;
        throw new InvalidOperationException("找不到 MetaEditor 编译器 (metaeditor64.exe), 无法编译指标");
    }

    /// <summary>写 .mq5 + 调 MetaEditor 编译。</summary>
    public static (bool Ok, string Message) WriteAndCompile(string dataDir, string rawName, string code)
    {
        if (string.IsNullOrWhiteSpace(dataDir))
            return (false, "未绑定 MT5 实例, 不知道指标该写到哪个数据目录");
        // This is an ordinal substring match, so a listed name inside a comment, string or longer
        // identifier also causes rejection.
        var banned = ScanForbidden(code);
        if (banned != null)
            return (false, $"代码含有禁用调用 [{banned}], 已拒绝写盘。指标只允许计算和画图, 不允许交易/联网/DLL/删文件。");

        var name = SanitizeName(rawName);
        var indDir = Path.Combine(dataDir, "MQL5", "Indicators");
        // The Indicators folder is never created here, unlike the path-based variant.
        if (!Directory.Exists(indDir))
            return (false, "MT5 指标目录不存在: " + indDir);

        return WriteAndCompileFile(dataDir, Path.Combine(indDir, name + ".mq5"), code);
    }

    /// <summary>按相对路径(无扩展名, 如 "Experts/AI_Build/Bear")把 .mq5 写进
    /// MQL5/ 树, 复用本类的禁用签名扫描 + MetaEditor 编译(编 .ex5, 报错片段)。</summary>
    public static (bool Ok, string Message) WriteAndCompileAt(string dataDir, string relPathNoExt, string code)
    {
        if (string.IsNullOrWhiteSpace(dataDir))
            return (false, "未绑定 MT5 实例, 不知道指标该写到哪个数据目录");
        var banned = ScanForbidden(code);
        if (banned != null)
            return (false, $"代码含有禁用调用 [{banned}], 已拒绝写盘。指标只允许计算和画图, 不允许交易/联网/DLL/删文件。");

        var srcPath = Path.Combine(dataDir, "MQL5", relPathNoExt + ".mq5");
        // Comparing full paths against the root plus a separator blocks ".." escapes and sibling
        // folders such as "MQL5x"; case is ignored.
        if (!IsUnderDirectory(Path.Combine(dataDir, "MQL5"), srcPath))
            return (false, "指标路径超出 MQL5 目录: " + relPathNoExt);
        // Creates any missing intermediate folders of the relative path.
        try { Directory.CreateDirectory(Path.GetDirectoryName(srcPath)!); }
        catch (Exception ex) { return (false, "建指标目录失败: " + ex.Message); }
        return WriteAndCompileFile(dataDir, srcPath, code);
    }

    // 核心: 写盘 + MetaEditor /compile + 回读日志(编译是否真重出了 .ex5 来判成败)
    private static (bool Ok, string Message) WriteAndCompileFile(string dataDir, string srcPath, string code)
    {
        var name = Path.GetFileNameWithoutExtension(srcPath);
        var ex5Path = Path.ChangeExtension(srcPath, ".ex5");
        // The log path depends only on the file name, so same-named sources in different folders
        // share one temp log.
        var logPath = Path.Combine(Path.GetTempPath(), "mql_compile_" + name + ".log");

        try
        {
            // Written as UTF-8 with a byte order mark.
            File.WriteAllText(srcPath, code, new UTF8Encoding(true));
            // Removing the old log keeps a previous run's messages from being read as this run's
            // result.
            try { if (File.Exists(logPath)) File.Delete(logPath); } catch { }
            // MinValue when no .ex5 exists yet, so any freshly created output counts as compiled.
            var before = File.Exists(ex5Path) ? File.GetLastWriteTimeUtc(ex5Path) : DateTime.MinValue;

            var me = FindMetaEditor(dataDir);
            // /inc points the compiler at the MQL5 root, and /log sends its output to the temp log
            // read below.
            var psi = new ProcessStartInfo
            {
                FileName = me,
                Arguments = $"/compile:\"{srcPath}\" /inc:\"{Path.Combine(dataDir, "MQL5")}\" /log:\"{logPath}\"",
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var proc = Process.Start(psi);
            if (proc == null) return (false, "MetaEditor 启动失败");
            // Waits at most 90000 ms; on timeout the process is killed and no log is read.
            if (!proc.WaitForExit(90000))
            {
                try { proc.Kill(); } catch { }
                return (false, "编译超时 (90 秒)");
            }

            var log = "";
            // A missing or unreadable log leaves an empty string, giving zero warnings or the
            // no-error-lines message.
            try { if (File.Exists(logPath)) log = File.ReadAllText(logPath, Encoding.Unicode); } catch { }

            // 成败判据: .ex5 有没有被这次编译重写出来 (时间戳晚于编译前)
            var compiled = File.Exists(ex5Path) && File.GetLastWriteTimeUtc(ex5Path) > before;
            if (compiled)
            {
                var warnings = log.Split('\n').Count(l => l.Contains(" : warning "));
                return (true, $"{name}.ex5 编译成功" + (warnings > 0 ? $" ({warnings} 个警告)" : ""));
            }

            // Keeps at most 15 trimmed error or fatal lines.
            var errs = log.Split('\n').Where(l => l.Contains(" : error ") || l.Contains(" : fatal ")).Select(l => l.Trim()).Take(15).ToList();
            // With no such lines, the first 500 characters of the raw log are returned instead.
            var msg = errs.Count > 0 ? string.Join("\n", errs) : "编译失败但日志里没有错误行 (日志: " + Truncate(log, 500) + ")";
            return (false, msg);
        }
        catch (Exception ex)
        {
            // This also covers FindMetaEditor throwing when no compiler is found.
            return (false, "编译过程异常: " + ex.Message);
        }
    }

    private static bool IsUnderDirectory(string baseDir, string path)
    {
        // Normalizing the root to exactly one trailing separator makes the prefix test below match
        // whole folder names only.
        var root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                   + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(path);
        return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Null or empty gives "", and longer text is cut to max characters plus "...".
    /// </summary>
    private static string Truncate(string? s, int max) =>
        string.IsNullOrEmpty(s) ? "" : (s.Length > max ? s[..max] + "..." : s);
}
