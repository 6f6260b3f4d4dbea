/*
 * Runs a one-second poll on a thread-pool timer. Each tick reads the EA's heartbeat, status and
 * log files, raises events for what changed, and refreshes the console's own handshake file.
 * config.json is read and written on demand. Commands go to command.json one at a time, and when a
 * previous command file is still present they wait in an in-memory queue that each poll drains one
 * entry at a time. A one-slot semaphore shared by SendCommandAsync and FlushCommand guards that
 * queue and file, and both config.json and command.json are written to a temp file and then
 * renamed.
 */
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using AITradeController.Models;

namespace AITradeController.Services;

/// <summary>
/// 控制台与 EA 的文件桥: 每秒轮询桥目录 (heartbeat.txt / status.json / ai_log.jsonl),
/// 读写 config.json, 投递 command.json。所有事件经构造时捕获的 SynchronizationContext 派发
/// (程序里是窗口的 UI 线程, 测试里没有就直接调用)。
/// </summary>
public class BridgeService
{
    private const int StaleSeconds = 30;            // 心跳超过 30 秒没更新 = 离线 (同 MT5Instance.IsRunning)
    private const int ReplayBytes = 1 << 20;
    private const string HandshakeFile = "exe_heartbeat.txt";   // 控制台这一侧的握手: 每轮刷新
    private static readonly JsonSerializerOptions ReadOpts = new() { PropertyNameCaseInsensitive = true };
    private static readonly JsonSerializerOptions WriteOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    private readonly SynchronizationContext? _ctx;
    private readonly SemaphoreSlim _cmdGate = new(1, 1);
    private readonly Queue<string> _pending = new();    // EA 还没取走上一条 command.json 时排队的指令
    private Timer? _timer;
    /// <summary>
    /// A 0/1 flag swapped atomically in Poll, so a tick that fires while the previous one is still
    /// running returns at once instead of overlapping.
    /// </summary>
    private int _polling;
    /// <summary>
    /// The last seen UTC write time and length of status.json; the file is re-parsed only when
    /// either of them changes.
    /// </summary>
    private (DateTime, long) _statusStamp;
    private long _logPos = -1;                          // -1 = 还没读过: 首次读到的行都是回放
    private volatile bool _handshakeSuspended;

    public string BridgeDir { get; }
    public bool IsConnected { get; private set; }

    public event EventHandler<bool>? ConnectionChanged;
    public event EventHandler<EAStatus>? StatusUpdated;
    public event EventHandler<AILogEntry>? AILogAppended;
    public event EventHandler<string>? CommandQueued;

    public BridgeService(string bridgeDir)
    {
        BridgeDir = bridgeDir.TrimEnd('\\', '/');
        // The context is captured at construction, so the service must be created on the thread
        // that should receive events. If it is created on a worker thread, Raise calls handlers
        // directly on the timer thread.
        _ctx = SynchronizationContext.Current;
        // 老 Agent 的桥文件要在第一次读桥目录之前搬过来
        AgentMigration.EnsureMigrated(BridgeDir);
    }

    private string CommandPath => Path.Combine(BridgeDir, "command.json");

    /// <summary>开始轮询; 第一轮立即在线程池上跑。</summary>
    public void Start() => _timer ??= new Timer(_ => Poll(), null, 0, 1000);

    /// <summary>
    /// Suspending deletes the handshake file at once rather than leaving the last one in place.
    /// Poll checks the flag before every rewrite, so clearing it resumes writes on the next tick.
    /// </summary>
    public void SetHandshakeSuspended(bool suspended)
    {
        _handshakeSuspended = suspended;
        if (suspended) try { File.Delete(Path.Combine(BridgeDir, HandshakeFile)); } catch { }
    }

    public EAConfig LoadConfig()
    {
        var path = Path.Combine(BridgeDir, "config.json");
        // A missing file yields factory defaults. A file containing JSON null throws
        // InvalidDataException, and malformed JSON lets Deserialize throw to the caller.
        if (!File.Exists(path)) return new EAConfig();
        var config = JsonSerializer.Deserialize<EAConfig>(ReadShared(path), ReadOpts)
                     ?? throw new InvalidDataException("config.json 内容为空");
        return AgentMigration.FixMagic(config, BridgeDir);
    }

    public async Task SaveConfigAsync(EAConfig config)
    {
        if (config.MultiTF.Template == "TPL_CUSTOM_MAP")
        {
            // 桥目录 = <数据目录>\MQL5\Files\<桥>
            var dataDir = Path.GetFullPath(Path.Combine(BridgeDir, "..", "..", ".."));
            // The three ".." segments turn <data>\MQL5\Files\<bridge> into <data>. The spec is
            // rebuilt from CustomMap on every save under this template.
            config.MultiTF.AiIndicators = BuiltInSystemService.BuildAiIndicatorSpec(dataDir, config.MultiTF.CustomMap);
        }
        await WriteWholeAsync(Path.Combine(BridgeDir, "config.json"), JsonSerializer.Serialize(config, WriteOpts));
    }

    public async Task SendCommandAsync(string action, Dictionary<string, object?>? payload = null)
    {
        // The command is serialized before the gate is taken, with a fresh id and the local time
        // with offset, so a queued command keeps the time it was issued rather than the time it is
        // flushed.
        var json = JsonSerializer.Serialize(new
        {
            id = Guid.NewGuid().ToString("N"), time = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz"),
            action, @params = payload ?? new Dictionary<string, object?>()
        });
        await _cmdGate.WaitAsync();
        try
        {
            // EA 正在等 AI 回复, 上一条还没取走: 按顺序排队, 文件消失后由轮询写出
            if (_pending.Count > 0 || File.Exists(CommandPath))
            {
                // Checking _pending.Count first keeps the order: even if the file has just been
                // consumed, a new command cannot overtake ones still waiting.
                _pending.Enqueue(json);
                Raise(CommandQueued, action);
                return;
            }
            await WriteWholeAsync(CommandPath, json);
        }
        finally { _cmdGate.Release(); }
    }

    private void Poll()
    {
        if (Interlocked.Exchange(ref _polling, 1) == 1) return;
        try
        {
            // Each step has its own catch, so a failure on one file neither stops the others nor
            // the handshake write; the error is dropped and the step runs again on the next tick.
            try { ReadHeartbeat(); } catch { }
            try { ReadStatus(); } catch { }
            try { ReadLog(); } catch { }
            try { FlushCommand(); } catch { }
            if (!_handshakeSuspended && Directory.Exists(BridgeDir))
                try { File.WriteAllText(Path.Combine(BridgeDir, HandshakeFile), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")); } catch { }
        }
        finally { Volatile.Write(ref _polling, 0); }
    }

    private void ReadHeartbeat()
    {
        var hb = Path.Combine(BridgeDir, "heartbeat.txt");
        // Both sides use local time. A heartbeat written 31 s ago counts as offline and one
        // written 29 s ago as online. ConnectionChanged fires only on a change.
        var fresh = File.Exists(hb) && (DateTime.Now - File.GetLastWriteTime(hb)).TotalSeconds < StaleSeconds;
        if (fresh != IsConnected) { IsConnected = fresh; Raise(ConnectionChanged, fresh); }
    }

    private void ReadStatus()
    {
        var fi = new FileInfo(Path.Combine(BridgeDir, "status.json"));
        if (!fi.Exists || (fi.LastWriteTimeUtc, fi.Length) == _statusStamp) return;
        // 解析失败 (EA 写到一半) 时不记戳, 下一轮重读
        var status = JsonSerializer.Deserialize<EAStatus>(ReadShared(fi.FullName), ReadOpts);
        _statusStamp = (fi.LastWriteTimeUtc, fi.Length);
        if (status != null) Raise(StatusUpdated, status);
    }

    private void ReadLog()
    {
        var path = Path.Combine(BridgeDir, "ai_log.jsonl");
        var replay = _logPos < 0;
        if (!File.Exists(path)) { _logPos = 0; return; }   // 之后 EA 新建的日志都是新行
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // 启动回放只取最后 1 MB (更早的开平仓由 DecisionArchiveService 的回填补档); EA 重建了日志则从头读
        var start = replay ? Math.Max(fs.Length - ReplayBytes, 0) : fs.Length < _logPos ? 0 : _logPos;
        fs.Position = start;
        var bytes = new byte[fs.Length - start];
        var n = fs.ReadAtLeast(bytes, bytes.Length, throwOnEndOfStream: false);
        // 只取完整的行, 末尾半行留到下一轮
        var end = n == 0 ? -1 : Array.LastIndexOf(bytes, (byte)'\n', n - 1);
        _logPos = start + end + 1;
        var lines = Encoding.UTF8.GetString(bytes, 0, end + 1).Split('\n');
        // 从中间截起时第一行是半行, 丢掉
        foreach (var raw in start > 0 && replay ? lines.Skip(1) : lines)
        {
            // Trimming removes \r from CRLF endings and a BOM at the file start. Lines that do not
            // start with "{" or fail to parse are skipped without ending the batch.
            var line = raw.Trim().TrimStart('\uFEFF');
            if (!line.StartsWith('{')) continue;
            AILogEntry? e;
            try { e = JsonSerializer.Deserialize<AILogEntry>(line, ReadOpts); } catch { continue; }
            if (e == null) continue;
            e.IsReplay = replay;
            Raise(AILogAppended, e);
        }
    }

    private void FlushCommand()
    {
        // Wait(0) makes the timer skip this tick instead of blocking while SendCommandAsync holds
        // the gate.
        if (!_cmdGate.Wait(0)) return;
        try
        {
            if (_pending.Count == 0 || File.Exists(CommandPath)) return;
            // The command is peeked before the write and dequeued after it, so if the write
            // throws, the command stays at the head and is retried on the next poll.
            WriteWholeAsync(CommandPath, _pending.Peek()).GetAwaiter().GetResult();
            _pending.Dequeue();
        }
        finally { _cmdGate.Release(); }
    }

    private void Raise<T>(EventHandler<T>? handler, T arg)
    {
        if (handler == null) return;
        // Post does not wait, so handlers run later on the context's thread and Poll carries on
        // without them.
        if (_ctx != null) _ctx.Post(_ => handler(this, arg), null);
        else handler(this, arg);
    }

    private static string ReadShared(string path)
    {
        // Sharing ReadWrite and Delete lets the EA keep writing, replacing or deleting the file
        // while it is open here.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var sr = new StreamReader(fs, Encoding.UTF8);
        return sr.ReadToEnd();
    }

    /// <summary>先写 .tmp 再整体换名, EA 永远读不到半个文件 (UTF-8 带 BOM, 同 AgentMigration.KickLegacyEa)。</summary>
    private static async Task WriteWholeAsync(string path, string text)
    {
        var tmp = path + ".tmp";
        await File.WriteAllTextAsync(tmp, text, new UTF8Encoding(true));
        File.Move(tmp, path, overwrite: true);
    }
}
