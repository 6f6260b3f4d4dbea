/*
 * These tests play the program on the far side of a file-based bridge folder. They write
 * heartbeat, status and log files into a temporary MQL5/Files subfolder and read back the command
 * file that BridgeService writes. Each test builds the service through NewBridge, so anything the
 * service posts lands in the Pump queue and runs on the test thread only inside Until. Tests then
 * alternate between changing files and pumping until an expected event count or file appears. The
 * last test feeds the bridge into DecisionArchiveService and reads the archived result back
 * through ReviewDataService.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using AITradeController.Models;
using AITradeController.Services;

namespace AITradeController.Tests;

/// <summary>The test plays the EA: it writes heartbeat/status/ai_log and takes command.json.</summary>
public class BridgeTests
{
    /// <summary>Stands in for the window's UI context: posted callbacks run only when the test pumps.</summary>
    private sealed class Pump : SynchronizationContext
    {
        /// <summary>
        /// BlockingCollection lets Post add callbacks from any thread while Until takes them, with
        /// a timeout, on the test thread.
        /// </summary>
        private readonly BlockingCollection<(SendOrPostCallback cb, object? st)> _q = new();
        public override void Post(SendOrPostCallback d, object? state) => _q.Add((d, state));

        /// <summary>
        /// Runs queued callbacks on the caller's thread until done returns true, and fails after ms
        /// milliseconds (5000 by default). Each take waits at most 50 ms, so done is rechecked even
        /// when nothing was posted, as when the condition is a file appearing.
        /// </summary>
        public void Until(Func<bool> done, int ms = 5000)
        {
            var sw = Stopwatch.StartNew();
            while (!done())
            {
                // The check comes before the take, so a condition that never comes true fails the
                // test instead of looping forever.
                Assert.True(sw.ElapsedMilliseconds < ms, "timed out waiting for the bridge");
                if (_q.TryTake(out var w, 50)) w.cb(w.st);
            }
        }
    }

    private static (BridgeService bridge, Pump pump) NewBridge(string dir)
    {
        var pump = new Pump();
        var old = SynchronizationContext.Current;
        // The pump is current only while the constructor runs, which lets the service capture it
        // there; the finally restores the thread's previous context even if the constructor
        // throws.
        SynchronizationContext.SetSynchronizationContext(pump);
        try { return (new BridgeService(dir), pump); }
        finally { SynchronizationContext.SetSynchronizationContext(old); }
    }

    /// <summary>
    /// Mirrors the MQL5/Files/&lt;bridge folder&gt; layout inside the temporary directory.
    /// </summary>
    private static string Bridge(TestDir d) => d.Sub("MQL5", "Files", AppInfo.BridgeFolderName);

    [Fact]
    public void Heartbeat_FreshConnects_StaleDisconnects_OnTheCapturedContext()
    {
        using var d = new TestDir();
        var dir = Bridge(d);
        var hb = Path.Combine(dir, "heartbeat.txt");
        // The heartbeat exists before Start, so the first check already sees a fresh file and
        // raises a true event.
        File.WriteAllText(hb, "1");
        var (bridge, pump) = NewBridge(dir);
        var seen = new List<bool>();
        var thread = Environment.CurrentManagedThreadId;
        // Comparing thread ids proves that ConnectionChanged is raised through the pump rather
        // than on a watcher thread.
        bridge.ConnectionChanged += (_, on) => { Assert.Equal(thread, Environment.CurrentManagedThreadId); seen.Add(on); };
        bridge.Start();

        pump.Until(() => seen.Count == 1);
        Assert.True(seen[0]);
        Assert.True(bridge.IsConnected);

        // Backdating the write time by two minutes makes the heartbeat stale without deleting it;
        // the test expects a second event carrying false.
        File.SetLastWriteTime(hb, DateTime.Now.AddMinutes(-2));
        pump.Until(() => seen.Count == 2);
        Assert.False(seen[1]);
        Assert.False(bridge.IsConnected);
    }

    [Fact]
    public void StatusChange_ArrivesAsEAStatus()
    {
        using var d = new TestDir();
        var dir = Bridge(d);
        var st = Path.Combine(dir, "status.json");
        // Nested objects and non-ASCII version text check that every section deserializes into
        // EAStatus.
        File.WriteAllText(st, "{\"account\":{\"login\":5012345},\"symbol\":{\"name\":\"XAUUSD\"},\"ai1\":{\"decision\":\"buy\"},\"eaVersion\":\"操盘AI C3.5\"}");
        var (bridge, pump) = NewBridge(dir);
        var seen = new List<EAStatus>();
        bridge.StatusUpdated += (_, s) => seen.Add(s);
        bridge.Start();

        pump.Until(() => seen.Count == 1);
        Assert.Equal(5012345, seen[0].Account.Login);
        Assert.Equal("XAUUSD", seen[0].Symbol?.Name);
        Assert.Equal("buy", seen[0].Ai1?.Decision);
        Assert.Equal("操盘AI C3.5", seen[0].EaVersion);

        // This rewrite leaves out symbol and eaVersion, so only the decision is checked on the
        // second event.
        File.WriteAllText(st, "{\"account\":{\"login\":5012345},\"ai1\":{\"decision\":\"sell\"}}");
        pump.Until(() => seen.Count == 2);
        Assert.Equal("sell", seen[1].Ai1?.Decision);
    }

    [Fact]
    public void AiLog_LinesArriveInOrder_OldOnesAsReplays()
    {
        using var d = new TestDir();
        var dir = Bridge(d);
        var log = Path.Combine(dir, "ai_log.jsonl");
        // The malformed middle line is expected to be skipped: only a and b arrive, and reading
        // does not stop there.
        File.WriteAllText(log, "{\"event\":\"a\",\"seq\":1}\nnot json\n{\"event\":\"b\",\"seq\":2}\n", Encoding.UTF8);
        var (bridge, pump) = NewBridge(dir);
        var seen = new List<AILogEntry>();
        bridge.AILogAppended += (_, e) => seen.Add(e);
        bridge.Start();
        pump.Until(() => seen.Count == 2);

        // a line still being written arrives only once it is complete
        File.AppendAllText(log, "{\"event\":\"c\",\"seq\":3}\n{\"event\":\"d\",");
        // Only c is complete here; d has no closing brace or newline yet.
        pump.Until(() => seen.Count == 3);
        File.AppendAllText(log, "\"seq\":4}\n");
        pump.Until(() => seen.Count == 4);

        Assert.Equal(new[] { "a", "b", "c", "d" }, seen.Select(e => e.Event));
        // Lines already in the file at Start are flagged IsReplay, and lines appended afterwards
        // are not.
        Assert.Equal(new[] { true, true, false, false }, seen.Select(e => e.IsReplay));
    }

    [Fact]
    public async Task Config_SavesAndLoadsBack_CorruptOneThrows()
    {
        using var d = new TestDir();
        var dir = Bridge(d);
        var (bridge, _) = NewBridge(dir);
        // With no config.json present, LoadConfig returns the defaults.
        Assert.Equal(new EAConfig().Trading.MagicNumber, bridge.LoadConfig().Trading.MagicNumber);   // no file: defaults

        var cfg = new EAConfig();
        cfg.Trading.LotSize = 0.07;
        cfg.Prompts.Ai1Content = "只做突破";
        cfg.MultiTF.Template = "TPL_CUSTOM_MAP";
        cfg.MultiTF.CustomMap = "H1=none";
        // The test expects this value to come back empty after the round trip rather than as
        // saved.
        cfg.MultiTF.AiIndicators = "stale";
        await bridge.SaveConfigAsync(cfg);

        var back = bridge.LoadConfig();
        Assert.Equal(0.07, back.Trading.LotSize);
        Assert.Equal("只做突破", back.Prompts.Ai1Content);
        Assert.Equal("", back.MultiTF.AiIndicators);   // rebuilt from the (absent) templates
        // No temporary file is left behind once the save completes.
        Assert.False(File.Exists(Path.Combine(dir, "config.json.tmp")));

        // the legacy EA's magic number is reset when the migration flag is there
        back.Trading.MagicNumber = 190001;
        await bridge.SaveConfigAsync(back);
        // The flag file is empty; only its presence matters to LoadConfig.
        File.WriteAllText(Path.Combine(dir, AgentMigration.MagicFlag), "");
        Assert.Equal(new EAConfig().Trading.MagicNumber, bridge.LoadConfig().Trading.MagicNumber);

        // A truncated file must throw JsonException instead of silently falling back to defaults.
        File.WriteAllText(Path.Combine(dir, "config.json"), "{\"trading\":{\"lotSize\":");
        Assert.ThrowsAny<JsonException>(() => bridge.LoadConfig());
    }

    [Fact]
    public async Task Command_IsWrittenInEaForm_SecondWaitsWhileFirstIsUntaken()
    {
        using var d = new TestDir();
        var dir = Bridge(d);
        var cmd = Path.Combine(dir, "command.json");
        var (bridge, pump) = NewBridge(dir);
        var queued = new List<string>();
        bridge.CommandQueued += (_, a) => queued.Add(a);
        bridge.Start();
        // Waits until the service has written its own heartbeat, so suspending it can be seen to
        // remove the file.
        pump.Until(() => File.Exists(Path.Combine(dir, "exe_heartbeat.txt")));
        bridge.SetHandshakeSuspended(true);   // the licence cut: handshake stops, commands still go
        Assert.False(File.Exists(Path.Combine(dir, "exe_heartbeat.txt")));

        await bridge.SendCommandAsync("copy_close", new() { ["ref"] = "r1", ["lots"] = 0.1 });
        var bytes = File.ReadAllBytes(cmd);
        // The command file must start with a UTF-8 BOM, and the JSON is parsed from offset 3.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes[..3]);
        using (var doc = JsonDocument.Parse(bytes.AsMemory(3)))
        {
            var r = doc.RootElement;
            Assert.Equal("copy_close", r.GetProperty("action").GetString());
            Assert.Equal("r1", r.GetProperty("params").GetProperty("ref").GetString());
            Assert.False(string.IsNullOrEmpty(r.GetProperty("id").GetString()));
            Assert.True(DateTimeOffset.TryParse(r.GetProperty("time").GetString(), out _));
        }

        // The first command file is still present, so the test expects this one to be queued
        // (CommandQueued fires) rather than written.
        await bridge.SendCommandAsync("pause_trading");
        pump.Until(() => queued.Count == 1);
        Assert.Equal("pause_trading", queued[0]);
        Assert.Contains("copy_close", File.ReadAllText(cmd));   // the first is not overwritten

        // Deleting the file acts as the other side consuming it; the queued command should then be
        // written in its place.
        File.Delete(cmd);   // the EA takes it
        pump.Until(() => File.Exists(cmd));
        Assert.Contains("\"pause_trading\"", File.ReadAllText(cmd));
        // Handshake suspension still holds after the queued command is sent.
        Assert.False(File.Exists(Path.Combine(dir, "exe_heartbeat.txt")));
    }

    [Fact]
    public void EaTrade_GoesThroughArchive_BackIntoReview()
    {
        using var d = new TestDir();
        var dir = Bridge(d);
        // The Files folder is the bridge folder's parent, and screenshot paths such as
        // Screenshots/snap_1.png are relative to it.
        var files = Path.GetDirectoryName(dir)!;
        var shots = Path.Combine(files, "Screenshots");
        Directory.CreateDirectory(shots);
        File.WriteAllText(Path.Combine(shots, "snap_1.png"), "open");
        File.WriteAllText(Path.Combine(shots, "close_1.png"), "close");
        // t0 lies ten minutes back, so T(0) through T(7) all fall in the past; the timestamps
        // carry no UTC offset.
        var t0 = DateTime.Now.AddMinutes(-10);
        string T(int min) => t0.AddMinutes(min).ToString("yyyy-MM-ddTHH:mm:ss");

        var (bridge, pump) = NewBridge(dir);
        var archive = new DecisionArchiveService(bridge);
        try
        {
            archive.Start();
            var cfg = new EAConfig();
            cfg.Ai1.Model = "model-x";
            cfg.Prompts.Ai1Content = "趋势回踩做多";
            // Prompts are snapshotted before any trade event, so the order can be linked to this
            // prompt version by hash.
            archive.SnapshotPrompts(cfg);
            var statuses = 0; var logs = 0;
            bridge.StatusUpdated += (_, _) => statuses++;
            bridge.AILogAppended += (_, _) => logs++;
            // AI-1 says buy while an older position (ticket 555) is held
            File.WriteAllText(Path.Combine(dir, "status.json"), $$"""
                {"ai1":{"decision":"buy","confidence":80,"lastAnalysisTime":"{{T(0)}}"},
                 "ai2":{"verdict":"APPROVE","lastAnalysisTime":"{{T(0)}}"},
                 "position":{"hasPosition":true,"ticket":555},"lastScreenshot":"Screenshots/snap_1.png"}
                """);
            // Start comes after status.json is written, so the first status already reports a held
            // position (ticket 555).
            bridge.Start();
            pump.Until(() => statuses == 1);

            File.WriteAllText(Path.Combine(dir, "ai_log.jsonl"),
                $"{{\"time\":\"{T(1)}\",\"seq\":1,\"event\":\"trade_open\",\"ticket\":1001,\"symbol\":\"XAUUSD\",\"direction\":\"buy\",\"price\":2300.5,\"lots\":0.1,\"verdict\":\"APPROVE\"}}\n" +
                $"{{\"time\":\"{T(5)}\",\"seq\":2,\"event\":\"trade_close\",\"ticket\":1001,\"symbol\":\"XAUUSD\",\"direction\":\"buy\",\"price\":2310.5,\"profit\":10.0,\"closeReason\":\"tp_hit\",\"closeShot\":\"Screenshots/close_1.png\"}}\n");
            pump.Until(() => logs == 2);

            var data = new ReviewDataService(archive.RootDir);
            // The trade_open and trade_close lines for ticket 1001 are expected to merge into a
            // single order.
            var o = Assert.Single(data.LoadOrders());
            Assert.Equal(1001, o.Ticket);
            Assert.Equal("APPROVE", o.Verdict);
            // Reading the order's screenshot paths yields the written contents, so they resolve to
            // the files named in status and in closeShot.
            Assert.Equal("open", File.ReadAllText(o.Screenshot));
            Assert.Equal("close", File.ReadAllText(o.CloseScreenshot));
            Assert.Equal(10.0, o.Profit);
            Assert.Equal("趋势回踩做多", data.LoadPrompt(o.PromptHash).ai1);

            // The buy given while ticket 555 was held should be counted once in the idle
            // diagnosis.
            Assert.Contains("给出方向时已持仓: 1 次", data.BuildIdleDiagnosis(1));
            var report = data.BuildPromptPerformanceReport();
            Assert.Contains("模型 model-x", report);
            Assert.Contains("已平仓 1 笔", report);
            Assert.DoesNotContain("反推", report);   // matched by the order's own prompt version

            // A close without a reason is archived once; a restart's backfill does not append it again.
            var log = Path.Combine(dir, "ai_log.jsonl");
            File.AppendAllText(log, $"{{\"time\":\"{T(6)}\",\"seq\":3,\"event\":\"trade_close\",\"ticket\":1002,\"profit\":-2.0}}\n");
            pump.Until(() => logs == 3);
            File.AppendAllText(log, $"{{\"time\":\"{T(7)}\",\"seq\":4,\"event\":\"trade_open\",\"ticket\":1003}}\n");
            // A second archive on the same bridge performs a startup backfill of the log.
            new DecisionArchiveService(bridge).Start();
            var orders = Path.Combine(archive.RootDir, "orders.jsonl");
            // SpinUntil polls the file directly, with no pumping; the appearance of 1003 shows the
            // backfill read past the 1002 line.
            Assert.True(SpinWait.SpinUntil(() => File.ReadAllText(orders).Contains("\"ticket\":1003"), 5000));   // the backfill got past 1002
            // The 1002 close must appear exactly once, even though both archives saw it.
            Assert.Single(File.ReadAllLines(orders), l => l.Contains("\"ticket\":1002"));
        }
        finally { try { Directory.Delete(archive.RootDir, true); } catch { } }
    }
}
