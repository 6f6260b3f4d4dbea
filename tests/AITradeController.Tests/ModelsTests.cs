/*
 * Covers several areas. One is the move from the legacy AI_Bridge folder and the old per-user
 * folder names to the new ones. Others are the magic-number fix, the one-time reload command sent
 * to a legacy EA, and the saved terminal binding. The rest are support and resistance levels found
 * in bars, and the text and URL rules on several models. Each test builds what it needs in a
 * temporary folder or in memory, then checks the resulting files, fields or strings.
 */
using System.Text;
using System.Text.Json;
using AITradeController.Models;
using AITradeController.Services;
using AITradeController.Views.Controls;

namespace AITradeController.Tests;

public class ModelsTests
{
    /// <summary>
    /// A legacy status carrying this eaVersion is what marks a bridge as this app's own; the
    /// foreign-bridge test uses another version string and expects nothing copied.
    /// </summary>
    static string OurStatus => "{\"eaVersion\":\"操盘AI 3.2\"}";

    [Fact]
    public void Migration_CopiesLegacyBridgeAndLocalDataOnce_WithoutOverwriting()
    {
        using var dir = new TestDir();
        var legacy = dir.Sub("MQL5", "Files", "AI_Bridge");
        File.WriteAllText(Path.Combine(legacy, "status.json"), OurStatus);
        File.WriteAllText(Path.Combine(legacy, "config.json"), "old-config");
        File.WriteAllText(Path.Combine(legacy, "ai_log.jsonl"), "old-log");
        // The legacy path is given with a trailing separator, and MapBridgeDir is still expected
        // to map it to the sibling Caopan_Bridge folder and create that folder.
        var bridge = AgentMigration.MapBridgeDir(legacy + Path.DirectorySeparatorChar);
        Assert.Equal(Path.Combine(dir.Path, "MQL5", "Files", "Caopan_Bridge"), bridge);
        Assert.True(Directory.Exists(bridge));
        // The new bridge already has its own log before migration, so the assert below proves
        // existing files are never overwritten by legacy copies.
        File.WriteAllText(Path.Combine(bridge, "ai_log.jsonl"), "new-log");
        var docs = dir.Sub("docs");
        var local = dir.Sub("local");
        // Old per-user folders under the AITradeController name: notes are expected to be copied
        // to CaopanAI, DecisionArchive is expected to be left out, and the local keys are expected
        // to be copied.
        File.WriteAllText(Path.Combine(dir.Sub("docs", "AITradeController", "notes"), "a.txt"), "a");
        File.WriteAllText(Path.Combine(dir.Sub("docs", "AITradeController", "DecisionArchive"), "x.jsonl"), "x");
        File.WriteAllText(Path.Combine(dir.Sub("local", "AITradeController"), "keys.json"), "k");

        // One call migrates three places at once: the bridge, the documents folder and the local
        // app-data folder.
        AgentMigration.EnsureMigrated(bridge, docs, local);

        Assert.Equal("old-config", File.ReadAllText(Path.Combine(bridge, "config.json")));
        Assert.Equal("new-log", File.ReadAllText(Path.Combine(bridge, "ai_log.jsonl")));
        Assert.True(File.Exists(Path.Combine(bridge, ".migrated")));
        Assert.Equal("a", File.ReadAllText(Path.Combine(docs, "CaopanAI", "notes", "a.txt")));
        Assert.False(Directory.Exists(Path.Combine(docs, "CaopanAI", "DecisionArchive")));
        Assert.Equal("k", File.ReadAllText(Path.Combine(local, "CaopanAI", "keys.json")));

        // With both markers written, a later start copies nothing new.
        File.WriteAllText(Path.Combine(legacy, "trades.jsonl"), "t");
        AgentMigration.EnsureMigrated(bridge, docs, local);
        Assert.False(File.Exists(Path.Combine(bridge, "trades.jsonl")));
    }

    [Fact]
    public void Migration_LeavesAForeignLegacyBridgeAlone()
    {
        using var dir = new TestDir();
        var legacy = dir.Sub("AI_Bridge");
        // A status naming a different EA makes this legacy folder foreign, so neither its config
        // nor a .migrated marker may appear in the new bridge.
        File.WriteAllText(Path.Combine(legacy, "status.json"), "{\"eaVersion\":\"Other EA 1.0\"}");
        File.WriteAllText(Path.Combine(legacy, "config.json"), "theirs");
        var bridge = dir.Sub("Caopan_Bridge");

        AgentMigration.EnsureMigrated(bridge, dir.Sub("docs"), dir.Sub("local"));

        Assert.False(File.Exists(Path.Combine(bridge, "config.json")));
        Assert.False(File.Exists(Path.Combine(bridge, ".migrated")));
    }

    [Fact]
    public void FixMagic_ReplacesTheLegacyNumberOnlyWhenFlagged()
    {
        using var dir = new TestDir();
        var cfg = new EAConfig();
        // The default magic number is not the legacy 190001. Without the flag file, FixMagic is
        // expected to leave 190001 in place.
        Assert.NotEqual(190001, cfg.Trading.MagicNumber);
        cfg.Trading.MagicNumber = 190001;
        AgentMigration.FixMagic(cfg, dir.Path);
        Assert.Equal(190001, cfg.Trading.MagicNumber);

        // Once a file named MagicFlag exists in the folder, FixMagic replaces the legacy number
        // with the EAConfig default.
        File.WriteAllText(Path.Combine(dir.Path, AgentMigration.MagicFlag), "");
        AgentMigration.FixMagic(cfg, dir.Path);
        Assert.Equal(new EAConfig().Trading.MagicNumber, cfg.Trading.MagicNumber);
    }

    [Fact]
    public void KickLegacyEa_SendsOneReloadCommandToALiveLegacyEa()
    {
        using var dir = new TestDir();
        var legacy = dir.Sub("AI_Bridge");
        File.WriteAllText(Path.Combine(legacy, "status.json"), OurStatus);
        // The status naming this app, together with a heartbeat file, is what makes the legacy EA
        // count as live and so eligible for a reload command.
        File.WriteAllText(Path.Combine(legacy, "heartbeat.txt"), "1");
        var bridge = dir.Sub("Caopan_Bridge");

        AgentMigration.KickLegacyEa(bridge);

        var cmd = Path.Combine(legacy, "command.json");
        var bytes = File.ReadAllBytes(cmd);
        // The command file is expected to begin with the UTF-8 byte order mark, so the JSON is
        // decoded only from byte 3 onward.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes[..3]);
        using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3));
        Assert.Equal("reload_ea", doc.RootElement.GetProperty("action").GetString());
        // The EA takes the command; a second start does not prompt it again.
        File.Delete(cmd);
        // The legacy status and heartbeat are still present, yet the second call must not write
        // the command again, so the reload is sent at most once.
        AgentMigration.KickLegacyEa(bridge);
        Assert.False(File.Exists(cmd));
    }

    [Fact]
    public void BindingStore_SavesAndLoadsTheBinding_MappingALegacyBridge()
    {
        using var dir = new TestDir();
        // The binding points at the legacy AI_Bridge folder and is expected to load back with its
        // bridge mapped to Caopan_Bridge.
        var inst = new MT5Instance
        {
            Hash = "ABC", DataDir = dir.Path, BridgeDir = Path.Combine(dir.Path, "MQL5", "Files", "AI_Bridge"),
            Login = 5012345, Server = "Demo-1", SymbolName = "XAUUSD",
        };
        // Save, Load and Clear take no location, so the stored binding is shared state; finally
        // clears it so later tests start with no binding.
        try
        {
            MT5BindingStore.Save(MT5BindingStore.FromInstance(inst));
            var b = MT5BindingStore.Load();

            Assert.NotNull(b);
            Assert.Equal(5012345, b!.Login);
            Assert.Equal("Demo-1", b.Server);
            Assert.Equal("XAUUSD", b.SymbolName);
            Assert.Equal(Path.Combine(dir.Path, "MQL5", "Files", "Caopan_Bridge"), b.BridgeDir);
        }
        finally { MT5BindingStore.Clear(); }
        Assert.Null(MT5BindingStore.Load());
    }

    [Fact]
    public void ChartAnalysis_FindsTheRangeEdgesOfAnOscillatingSeries()
    {
        // 200 bars swinging between about 100 and 110 with a 20-bar period.
        var bars = new List<ChartBar>();
        for (int i = 0; i < 200; i++)
        {
            // mid swings between 100 and 110. High and Low sit 0.5 beyond mid, so the extremes are
            // 110.5 and 99.5, the prices the levels are checked against within 1.
            double mid = 105 + 5 * Math.Sin(i * Math.PI / 10);
            // Times step by 900 seconds, which gives 15-minute bars.
            bars.Add(new ChartBar { Time = 1_700_000_000 + i * 900, Open = mid - 0.2, Close = mid + 0.2, High = mid + 0.5, Low = mid - 0.5 });
        }

        var (levels, _) = ChartAnalysis.Analyze(bars);

        Assert.Contains(levels, l => l.IsSupport && Math.Abs(l.Price - 99.5) < 1);
        Assert.Contains(levels, l => !l.IsSupport && Math.Abs(l.Price - 110.5) < 1);
        // The first 30 bars, a bit over one and a half swings, are expected to be too few to yield
        // any level.
        Assert.Empty(ChartAnalysis.Analyze(bars.GetRange(0, 30)).levels);
    }

    /// <summary>
    /// Mode 0 expects a fixed interval in minutes. Mode 1 expects analysis on bar close of
    /// TriggerTF, shown upper-cased and ignoring the interval; an empty timeframe falls back to
    /// M15.
    /// </summary>
    [Theory]
    [InlineData(0, "M15", 15, "每 15 分钟分析一次")]
    [InlineData(1, "h1", 15, "H1 K 线收盘时分析")]
    [InlineData(1, "", 5, "M15 K 线收盘时分析")]
    public void TriggerSummary_FollowsTheTriggerMode(int mode, string tf, int interval, string expected)
    {
        var a = new AnalysisConfig { TriggerMode = mode, TriggerTF = tf, IntervalMinutes = interval };
        Assert.Equal(expected, a.TriggerSummary);
    }

    [Fact]
    public void ShareText_CarriesTheSuggestionOrNothing()
    {
        // RiskReward 2.246 is expected to appear rounded to two places, as 1:2.25.
        var s = new SuggestionInfo { Seq = 7, HasSuggestion = true, DirectionCn = "做多", Symbol = "XAUUSD", Entry = 2345.6, Sl = 2339.1, Tp = 2360.2, RiskReward = 2.246 };
        var text = s.ToShareText();
        Assert.Contains("#7", text);
        Assert.Contains("XAUUSD 做多", text);
        Assert.Contains("入场: 2345.6", text);
        Assert.Contains("止损: 2339.1", text);
        Assert.Contains("止盈: 2360.2", text);
        Assert.Contains("1:2.25", text);

        // A rejected suggestion shares only the rejection note without price lines, and a default
        // SuggestionInfo shares an empty string.
        s.IsRejected = true;
        Assert.Contains("否决", s.ToShareText());
        Assert.DoesNotContain("入场", s.ToShareText());
        Assert.Equal("", new SuggestionInfo().ToShareText());
    }

    /// <summary>
    /// Every input, including null, blanks, mixed case, http, a missing scheme, another host and a
    /// non-URL, is expected to normalise to the one canonical https site with no path or trailing
    /// slash.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("   ")]
    [InlineData("https://buyapikey.com")]
    [InlineData("https://BuyApiKey.com/v1/")]
    [InlineData("http://buyapikey.com/")]
    [InlineData("buyapikey.com")]
    [InlineData("https://some-other-relay.example/v1")]
    [InlineData("not a url")]
    public void Normalize_GivesTheCanonicalOwnSite(string? url)
    {
        Assert.Equal("https://buyapikey.com", RelayConfig.Normalize(url));
    }

    [Fact]
    public void RelaySite_Rules()
    {
        // Host is expected to lower-case the host and drop the scheme and path, and to give an
        // empty string for null.
        Assert.Equal("buyapikey.com", RelayConfig.Host("https://BuyApiKey.com/v1"));
        Assert.Equal("", RelayConfig.Host(null));
        // IsOfficial accepts the canonical host with any path. Another host is neither official
        // nor accepted by SupportsGeminiNative, and the canonical site is not retired.
        Assert.True(RelayConfig.IsOfficial("https://buyapikey.com/v1"));
        Assert.False(RelayConfig.IsOfficial("https://some-other-relay.example"));
        Assert.False(RelayConfig.IsRetired("https://buyapikey.com"));
        Assert.False(RelayConfig.SupportsGeminiNative("https://some-other-relay.example"));
    }
}
