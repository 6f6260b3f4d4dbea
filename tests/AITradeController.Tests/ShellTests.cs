/*
 * Checks SecurityCheck.IsSafe in two states. With nothing it looks for running, it gives true and
 * a null reason; with a process named ilspy running, it gives false and reason T1.
 */
using System.Diagnostics;
using AITradeController.Services;

namespace AITradeController.Tests;

public class ShellTests
{
    [Fact]
    public void SecurityCheck_WithNoDebuggerOrTool_IsSafe()
    {
        Assert.True(SecurityCheck.IsSafe(out var reason));
        Assert.Null(reason);
    }

    [Fact]
    public void SecurityCheck_DecompilerRunning_IsUnsafeWithCode()
    {
        if (!OperatingSystem.IsLinux()) return;   // the tool is played by a renamed copy of sleep
        using var dir = new TestDir();
        var tool = Path.Combine(dir.Path, "ilspy");
        File.Copy("/bin/sleep", tool);
        // The copied file needs the execute bit before Process.Start can run it, and finally kills
        // the process and waits for it to exit.
        File.SetUnixFileMode(tool, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        using var p = Process.Start(tool, "30");
        try
        {
            Assert.False(SecurityCheck.IsSafe(out var reason));
            Assert.Equal("T1", reason);
        }
        finally { p.Kill(); p.WaitForExit(); }
    }
}
