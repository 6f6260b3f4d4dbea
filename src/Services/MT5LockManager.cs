using System;
using System.IO;
using System.Threading;

namespace AITradeController.Services;

/// <summary>
/// 负责在共享的 C:\Users\...\Caopan_Bridge 文件夹下维护一把全局 "进程锁",
/// 以防多开 AI 交易控制台程序导致底层 Python 桥接器/MT5 出现竞态与储存损毁。
/// 当实例启动时加锁并每秒刷新时间戳, 退出或崩溃后由于无法刷新, 5 秒后锁即视为失效, 让接手实例自动无缝接管。
/// </summary>
public class MT5LockManager : IDisposable
{
    private readonly string _lockFilePath;
    private readonly Timer _updateTimer;
    private readonly int _pid;

    /// <summary>
    /// The lock is written once at once, so another console calling CheckExisting sees it before
    /// the first timer tick.
    /// </summary>
    public MT5LockManager(string bridgeDir)
    {
        _lockFilePath = Path.Combine(bridgeDir, "exe.lock");
        _pid = Environment.ProcessId;
        
        // 立即写入一次锁
        Update();
        
        // 开启后台定时器, 每1秒更新锁的时间戳和本地 EXE 进程 PID
        _updateTimer = new Timer(_ => Update(), null, 1000, 1000);
    }

    private void Update()
    {
        try
        {
            File.WriteAllText(_lockFilePath, $"{_pid}\n{DateTime.Now:O}");
        }
        catch { }
    }

    /// <summary>
    /// 启动前检查是否有其他存活 (5秒内刷新过且 PID 仍在运行) 的实例正在运行此桥接目录。
    /// 如果有, 返回该实例的 PID; 如果没有, 或锁已失效, 返回 0。
    /// </summary>
    public static int CheckExisting(string bridgeDir)
    {
        try
        {
            string lockFile = Path.Combine(bridgeDir, "exe.lock");
            if (!File.Exists(lockFile)) return 0;
            
            var fi = new FileInfo(lockFile);
            // With a 1 s refresh and a 5 s limit, about four missed writes pass before the lock
            // counts as stale.
            if ((DateTime.Now - fi.LastWriteTime).TotalSeconds > 5.0) return 0;
            
            string[] lines = File.ReadAllLines(lockFile);
            if (lines.Length >= 1 && int.TryParse(lines[0], out int pid))
            {
                // The own PID gives 0, so a console re-checking after taking the lock does not
                // report itself.
                if (pid == Environment.ProcessId) return 0; // 自身进程
                try
                {
                    using var proc = System.Diagnostics.Process.GetProcessById(pid);
                    if (proc != null && !proc.HasExited)
                    {
                        return pid; // 找到仍然存活的接手方
                    }
                }
                catch { }
            }
        }
        catch { }
        return 0;
    }

    public void Dispose()
    {
        try
        {
            // Waits for a tick already running, so it cannot write the lock again after the delete.
            using var done = new ManualResetEvent(false);
            if (_updateTimer.Dispose(done)) done.WaitOne();
        }
        catch { }
        // 退出时安全删除锁文件
        try
        {
            if (File.Exists(_lockFilePath))
            {
                File.Delete(_lockFilePath);
            }
        }
        catch { }
    }
}
