/*
 * Persists one MT5Binding record as indented JSON beside the running executable so a later run can
 * find which terminal was locked. FromInstance copies a scanned MT5Instance into a record, Save
 * stamps BoundAt and overwrites the file, Load reads it back and remaps BridgeDir through
 * AgentMigration.MapBridgeDir, and Clear deletes it. Every failure is swallowed: Load yields null,
 * while Save and Clear do nothing.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Encodings.Web;

namespace AITradeController.Services;

/// <summary>把"主界面当前锁定的 MT5"写盘, 让离线重连(Watchdog)能读到要重新拉起的实例。
///  文件落在 EXE 同目录 (跨次运行持久化; 用户的 keys.json 也在 EXE 同目录)。</summary>
public static class MT5BindingStore
{
    private static readonly string FileName = "mt5_binding.json";

    /// <summary>绑定文件的绝对路径 (用于诊断/提示)。</summary>
    public static string GetBindingFilePath()
    {
        try
        {
            // ProcessPath can be null or have no directory part; in those cases, or if anything
            // throws, the path falls back to AppContext.BaseDirectory below.
            var exePath = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(exePath))
            {
                var exeDir = Path.GetDirectoryName(exePath);
                if (!string.IsNullOrEmpty(exeDir))
                    return Path.Combine(exeDir, FileName);
            }
        }
        catch { }
        return Path.Combine(AppContext.BaseDirectory, FileName);
    }

    public static MT5Binding? Load()
    {
        try
        {
            var file = GetBindingFilePath();
            if (!File.Exists(file)) return null;
            var json = File.ReadAllText(file);
            // A file holding the JSON literal null deserializes to null, which is returned as if
            // no binding existed.
            var b = JsonSerializer.Deserialize<MT5Binding>(json);
            if (b != null)
                // 绑定记录里的 bridgeDir 可能是绝对路径; 映射到当前环境 (发行版路径失效 → 本地 Agent)
                b.BridgeDir = AgentMigration.MapBridgeDir(b.BridgeDir);
            return b;
        }
        catch { return null; }    // 读不到就当没绑定, 调用方会回退
    }

    public static void Save(MT5Binding binding)
    {
        try
        {
            var file = GetBindingFilePath();
            // Mutates the caller's object, replacing the BoundAt that FromInstance set with the
            // save time.
            binding.BoundAt = DateTime.Now;
            var json = JsonSerializer.Serialize(binding, new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,  // 中文不转义, 方便肉眼看
            });
            File.WriteAllText(file, json);
        }
        catch { }     // 写不出来(只读 EXE 目录等)就静默 - 不阻塞主流程
    }

    /// <summary>清除绑定 (比如用户真要杀程序了)。</summary>
    public static void Clear()
    {
        try
        {
            var file = GetBindingFilePath();
            if (File.Exists(file)) File.Delete(file);
        }
        catch { }
    }

    /// <summary>从一个活跃实例构造绑定记录 (主界面锁定实例后的"落盘"动作)。</summary>
    public static MT5Binding FromInstance(MT5Instance inst) => new()
    {
        Hash = inst.Hash,
        DataDir = inst.DataDir,
        BridgeDir = inst.BridgeDir,
        Label = inst.DisplayName,
        Login = inst.Login,
        Server = inst.Server,
        SymbolName = inst.SymbolName,
        BoundAt = DateTime.Now,
    };
}
