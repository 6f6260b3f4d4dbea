/*
 * Checks how a terminal data folder is recognised from a chosen executable path, and how the
 * single-instance lock behaves. The first test builds a fake data folder whose bridge holds a
 * heartbeat and a status file. It then expects FromManualPath to report that folder, the bridge, a
 * running state, and the account, symbol and balance parsed from status.json. The lock test covers
 * three cases: its own lock, a lock naming another live process, and a lock whose file is too old
 * to count.
 */
using System.Diagnostics;
using AITradeController.Services;

namespace AITradeController.Tests;

public class MT5InstanceTests
{
    [Fact]
    public void ManualPath_ReadsHeartbeatAndStatusOfTheBridge()
    {
        using var dir = new TestDir();
        var bridge = dir.Sub("MQL5", "Files", AppInfo.BridgeFolderName);
        // The heartbeat file in the bridge folder is what this test relies on for IsRunning to
        // come out true.
        File.WriteAllText(Path.Combine(bridge, "heartbeat.txt"), "1");
        File.WriteAllText(Path.Combine(bridge, "status.json"),
            "{\"account\":{\"login\":5012345,\"server\":\"Demo-1\",\"balance\":1000.5},\"symbol\":{\"name\":\"XAUUSD\"}}");
        var exe = Path.Combine(dir.Path, "terminal64.exe");
        File.WriteAllText(exe, "");

        // The manual path points at the executable itself, and DataDir is expected to be the
        // folder that holds it.
        var inst = MT5PathFinder.FromManualPath(exe, AppInfo.BridgeFolderName);

        Assert.NotNull(inst);
        Assert.Equal(dir.Path, inst!.DataDir);
        Assert.True(inst.HasBridge);
        Assert.True(inst.IsRunning);
        Assert.Equal(5012345, inst.Login);
        Assert.Equal("XAUUSD", inst.SymbolName);
        Assert.Equal(1000.5, inst.Balance);
    }

    [Fact]
    public void ManualPath_WithoutMql5_IsRejected()
    {
        using var dir = new TestDir();
        // A folder with no MQL5 subfolder is expected to give null, using the default bridge name.
        Assert.Null(MT5PathFinder.FromManualPath(dir.Path));
    }

    [Fact]
    public void Lock_IsHeldBySecondConsoleOnlyWhileItsProcessLives()
    {
        using var dir = new TestDir();
        var lockFile = Path.Combine(dir.Path, "exe.lock");
        using (new MT5LockManager(dir.Path))
        {
            Assert.True(File.Exists(lockFile));
            Assert.Equal(0, MT5LockManager.CheckExisting(dir.Path));   // our own lock
        }
        Assert.False(File.Exists(lockFile));

        // A sleeping child process supplies a live process id to write into the lock, and finally
        // kills it whatever the asserts do.
        using var other = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false })!;
        try
        {
            // Lock content is the owner's process id on the first line and a round-trip timestamp
            // on the second, which is the layout CheckExisting reads back.
            File.WriteAllText(lockFile, $"{other.Id}\n{DateTime.Now:O}");
            Assert.Equal(other.Id, MT5LockManager.CheckExisting(dir.Path));

            File.SetLastWriteTime(lockFile, DateTime.Now.AddSeconds(-10));   // stale: taken over
            // The process is still alive here, so only the ten-second-old write time makes
            // CheckExisting give 0.
            Assert.Equal(0, MT5LockManager.CheckExisting(dir.Path));
        }
        finally { other.Kill(); }
    }
}
