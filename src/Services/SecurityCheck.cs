using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

namespace AITradeController.Services;

/// <summary>
/// 启动安全检查: 挂着调试器或开着反编译/调试工具时不让程序启动。
/// 不安全时返回 false, reason 给一个短代码 (显示在提示框里, 方便客服对照)。
/// </summary>
public static class SecurityCheck
{
    // 常见的 .NET 反编译 / 调试工具进程名 (不区分大小写)
    static readonly string[] Tools =
        { "dnspy", "dnspy-x86", "ilspy", "dotpeek64", "dotpeek32", "de4dot", "x64dbg", "x32dbg", "ollydbg", "windbg" };

    public static bool IsSafe(out string? reason)
    {
        reason = null;
        if (Debugger.IsAttached) reason = "D1";                                  // 托管调试器
        else if (OperatingSystem.IsWindows() && IsDebuggerPresent()) reason = "D2";   // 原生调试器
        else if (OperatingSystem.IsWindows() && CheckRemoteDebuggerPresent(Process.GetCurrentProcess().Handle, out var remote) && remote)
            reason = "D3";                                                       // 其它进程挂上来的调试器
        else if (Process.GetProcesses().Any(p => Tools.Contains(NameOf(p), StringComparer.OrdinalIgnoreCase)))
            reason = "T1";                                                       // 反编译 / 调试工具在运行
        return reason == null;
    }

    // A process that exits while the list is read has no name any more; it counts as no tool.
    static string NameOf(Process p)
    {
        try { return p.ProcessName; } catch { return ""; }
    }

    [DllImport("kernel32.dll")]
    static extern bool IsDebuggerPresent();

    [DllImport("kernel32.dll")]
    static extern bool CheckRemoteDebuggerPresent(IntPtr hProcess, out bool isDebuggerPresent);
}
