/*
 * Tests the strategy pack service. It covers exporting config, chart templates and their
 * indicators into a pack and parsing it back, and warnings for missing files. It also covers
 * library import, update and delete through a trash folder, and applying chosen sections with a
 * recorded undo. The rest covers rebuilding another author's pack as one's own copy, the built-in
 * catalogue packs, and template generation. Most tests lay out a fake MQL5 tree in a temporary
 * folder through Mql. MapConfig supplies a config that maps timeframes to named templates.
 */
using System.Text;
using AITradeController.Models;
using AITradeController.Services;

namespace AITradeController.Tests;

public class StrategyPackTests
{
    /// <summary>
    /// Puts MQL5 in front of the given parts and returns dir.Sub of the combined path.
    /// </summary>
    private static string Mql(TestDir dir, params string[] parts) => dir.Sub(new[] { "MQL5" }.Concat(parts).ToArray());

    /// <summary>
    /// A custom-map template mode with the given map, three prompts and a 0.05 lot size; the export
    /// and rebuild tests look for these values in the packs they build.
    /// </summary>
    private static EAConfig MapConfig(string map) => new()
    {
        MultiTF = { Template = "TPL_CUSTOM_MAP", CustomMap = map },
        Prompts = { Ai1Content = "看 H1 结构", Ai2Content = "审核", Ai3Content = "盯仓" },
        Trading = { LotSize = 0.05 },
    };

    [Fact]
    public void Export_PacksTemplatesAndTheirIndicators_AndReadsBack()
    {
        using var dir = new TestDir();
        // The template lists its indicators as path=Indicators\Name.ex5 lines with CRLF endings.
        // It is written as UTF-16 and must come back character for character.
        var tpl = "<chart>\r\n<indicator>\r\npath=Indicators\\AI_Src.ex5\r\n</indicator>\r\n<indicator>\r\npath=Indicators\\AI_Bin.ex5\r\n</indicator>\r\n</chart>\r\n";
        File.WriteAllText(Path.Combine(Mql(dir, "Profiles", "Templates"), "AI_T1.tpl"), tpl, Encoding.Unicode);
        // AI_Src exists only as source that includes Common.mqh, so the export must carry that
        // include too; AI_Bin exists only as compiled bytes.
        File.WriteAllText(Path.Combine(Mql(dir, "Indicators"), "AI_Src.mq5"), "#include <AI/Common.mqh>\nint OnInit(){return 0;}");
        File.WriteAllText(Path.Combine(Mql(dir, "Include", "AI"), "Common.mqh"), "// shared");
        File.WriteAllBytes(Path.Combine(Mql(dir, "Indicators"), "AI_Bin.ex5"), new byte[] { 1, 2, 3 });
        var cfg = MapConfig("M15=AI_T1,H1=AI_T1");

        var scan = StrategyPackService.ScanForExport(cfg, dir.Path);
        // Only Name and Lots are set in the options, so the lot size is expected in the pack while
        // Models comes back null.
        var pack = StrategyPackService.BuildPack(cfg, scan, new StrategyExportOptions { Name = "我的趋势", Lots = true }, "3.9", "EA 3.9", "XAUUSD", null);
        var back = StrategyPackService.Parse(StrategyPackService.ToJson(pack));

        Assert.Empty(scan.Warnings);
        Assert.Equal("我的趋势", back.Meta.Name);
        Assert.Equal("XAUUSD", back.Meta.Symbol);
        Assert.Equal(pack.Meta.Id, back.Meta.Id);
        Assert.Equal(tpl, Assert.Single(back.Chart!.Templates!).Content);
        Assert.Equal("M15=AI_T1,H1=AI_T1", back.Chart.MultiTF!.CustomMap);
        var src = back.Indicators!.Single(i => i.DisplayName == "AI_Src");
        Assert.True(src.HasSource);
        // The include keeps its path relative to MQL5, with backslashes.
        Assert.Equal("Include\\AI\\Common.mqh", Assert.Single(back.SourceFiles!).Path);
        Assert.Equal(Convert.ToBase64String(new byte[] { 1, 2, 3 }), back.Indicators!.Single(i => i.DisplayName == "AI_Bin").Ex5Base64);
        Assert.Equal("看 H1 结构", back.Prompts!.Ai1);
        Assert.Equal(0.05, back.Lots!.LotSize);
        Assert.Null(back.Models);
    }

    [Fact]
    public void Scan_MissingTemplateAndIndicator_AreWarnedAndLeftOut()
    {
        using var dir = new TestDir();
        // The template names an indicator with no file, and the map names a template, AI_Lost,
        // with no file. Each gives one warning and is left out, while the found template stays.
        File.WriteAllText(Path.Combine(Mql(dir, "Profiles", "Templates"), "AI_T1.tpl"), "path=Indicators\\AI_Gone.ex5\n", Encoding.Unicode);

        var scan = StrategyPackService.ScanForExport(MapConfig("M5=AI_T1,H1=AI_Lost"), dir.Path);

        Assert.Single(scan.Templates);
        Assert.Empty(scan.Indicators);
        Assert.Equal(2, scan.Warnings.Count);
        Assert.Contains(scan.Warnings, w => w.Contains("AI_Lost.tpl"));
        Assert.Contains(scan.Warnings, w => w.Contains("AI_Gone"));
    }

    [Fact]
    public void Parse_BrokenOrForeignFile_ThrowsReadableMessage()
    {
        // Truncated JSON is reported as damaged, and JSON without the pack's shape as not a
        // strategy pack. Both come as InvalidDataException with readable text.
        Assert.Contains("损坏", Assert.Throws<InvalidDataException>(() => StrategyPackService.Parse("{\"meta\": {\"id\": ")).Message);
        Assert.Contains("不是操盘AI 策略包", Assert.Throws<InvalidDataException>(() => StrategyPackService.Parse("{\"trading\":{}}")).Message);
    }

    [Fact]
    public void Library_ImportUpdateDelete_GoesThroughTheTrash()
    {
        using var dir = new TestDir();
        // LibraryDir is static and is set to a temporary folder before any library call.
        StrategyPackService.LibraryDir = dir.Sub("lib");
        var file = Path.Combine(dir.Path, "from_friend.atmpack");
        var pack = StrategyPackService.BuildPack(MapConfig(""), new StrategyExportScan(), new StrategyExportOptions { Name = "老王的", Author = "老王" }, "3.9", "", "", null);
        File.WriteAllText(file, StrategyPackService.ToJson(pack));
        // An unreadable file in the library is expected to be listed by name in bad and skipped,
        // rather than failing the whole load.
        File.WriteAllText(Path.Combine(StrategyPackService.LibraryDir, "broken.atmpack"), "not json");

        var saved = StrategyPackService.AddFileToLibrary(file, StrategyPackService.Load(file));
        Assert.Equal(saved, StrategyPackService.AddFileToLibrary(file, pack));   // 同一个包再导入不重复
        var item = Assert.Single(StrategyPackService.LoadLibrary(out var bad));
        Assert.Equal(["broken.atmpack"], bad);

        item.Pack.Meta.Name = "改过名";
        // The update writes the renamed pack to a new file and removes the old one. After the
        // delete, both old files sit in LibraryTrashDir, hence 2.
        var updated = StrategyPackService.UpdateInLibrary(saved, item.Pack, true);
        Assert.False(File.Exists(saved));
        Assert.Equal("改过名", StrategyPackService.Load(updated).Meta.Name);
        StrategyPackService.DeleteFromLibrary(updated);

        Assert.Empty(StrategyPackService.LoadLibrary(out _));
        Assert.Equal(2, Directory.GetFiles(StrategyPackService.LibraryTrashDir, "*.atmpack").Length);
    }

    [Fact]
    public void Apply_TickedSections_ThenUndo_RestoresFilesAndConfig()
    {
        using var dir = new TestDir();
        var bridge = dir.Sub("bridge");
        var tplDir = Mql(dir, "Profiles", "Templates");
        File.WriteAllText(Path.Combine(tplDir, "AI_T1.tpl"), "old", Encoding.Unicode);
        // The config holds an API key the pack never supplies, so applying the models section must
        // change the model and keep the key.
        var cfg = new EAConfig { Prompts = { Ai1Content = "原来", AppliedSystemId = "trend", AppliedSystemName = "趋势波段" }, Ai1 = { Model = "m-old", ApiKey = "sk-mine" } };
        // The serialised config before the apply is compared with the config after undo, to prove
        // an exact restore.
        var before = StrategyPackService.SerializeConfig(cfg);
        var pack = new StrategyPack
        {
            Meta = { Id = "p1", Name = "包", Author = "老王" },
            Prompts = new PromptSet { Ai1 = "新的", Ai2 = "", Ai3 = "" },
            Chart = new PackChart
            {
                MultiTF = new MultiTFConfig { Preset = "TF_CUSTOM", CustomTimeframes = "M5,H1", Template = "TPL_CUSTOM_MAP", CustomMap = "M5=AI_T1,H1=AI_T2" },
                Templates = [new PackTemplate { Name = "AI_T1", Content = "new1" }, new PackTemplate { Name = "AI_T2", Content = "new2" }],
            },
            Indicators = [new PackIndicator { Path = "Indicators\\AI_Bin", Ex5Base64 = Convert.ToBase64String(new byte[] { 9 }) },
                          new PackIndicator { Path = "Indicators\\AI_Bad", Source = "void f(){ WebRequest(); }" }],
            SourceFiles = [new PackIndicator { Path = "Include\\AI\\C.mqh", Source = "// c" }],
            Exit = new PackExit { Risk = new RiskConfig { ExitMode = 1 } },
            Models = new PackModels { Ai1 = "m-new" },
        };

        var pv = StrategyPackService.BuildPreview(pack, cfg, dir.Path, "XAUUSD");
        Assert.Contains(pv.Sections.Single(s => s.Key == "chart").Lines, l => l.StartsWith("✗") && l.Contains("AI_Bad"));
        // A changed prompt of the same length is still a change.
        Assert.Equal(["AI-1 提示词: 2 字 → 2 字", "AI-2 提示词: 0 字 (不变)"], pv.Sections.Single(s => s.Key == "prompts").Lines.Take(2));
        // Only prompts, chart and models are ticked, so the pack's exit section must leave the
        // risk settings untouched.
        StrategyPackService.ApplyPreview(pv, cfg, bridge, ["prompts", "chart", "models"]);

        Assert.Equal("新的", cfg.Prompts.Ai1Content);
        Assert.Equal("M5=AI_T1,H1=AI_T2", cfg.MultiTF.CustomMap);
        Assert.Equal("m-new", cfg.Ai1.Model);
        Assert.Equal("sk-mine", cfg.Ai1.ApiKey);
        Assert.Equal(new RiskConfig().ExitMode, cfg.Risk.ExitMode);          // 没勾的区块不动
        // Applying is expected to record pack: plus the pack id, and a display name built from the
        // pack name and author.
        Assert.Equal("pack:p1", cfg.Prompts.AppliedSystemId);
        Assert.Equal("策略包 · 包 (老王)", cfg.Prompts.AppliedSystemName);
        Assert.Equal("new1", File.ReadAllText(Path.Combine(tplDir, "AI_T1.tpl")));
        Assert.True(File.Exists(Path.Combine(dir.Path, "MQL5", "Indicators", "AI_Bin.ex5")));
        Assert.False(File.Exists(Path.Combine(dir.Path, "MQL5", "Indicators", "AI_Bad.mq5")));
        Assert.True(File.Exists(Path.Combine(dir.Path, "MQL5", "Include", "AI", "C.mqh")));

        var m = StrategyPackService.FindLatestUndoable(bridge)!;
        Assert.Equal(["prompts", "chart", "models"], m.Sections);
        // The undo record lists the four files written: the two templates, the EX5 and the
        // include.
        Assert.Equal(4, StrategyPackService.UndoFiles(m).Count);
        // Undo runs in this order: files, then config, then MarkUndone. After that,
        // FindLatestUndoable gives null.
        StrategyPackService.UndoConfig(cfg, m);
        StrategyPackService.MarkUndone(m);

        Assert.Equal("old", File.ReadAllText(Path.Combine(tplDir, "AI_T1.tpl")));
        // Undo restores a replaced file to its old content and deletes files that did not exist
        // before the apply.
        Assert.False(File.Exists(Path.Combine(tplDir, "AI_T2.tpl")));
        Assert.False(File.Exists(Path.Combine(dir.Path, "MQL5", "Indicators", "AI_Bin.ex5")));
        Assert.False(File.Exists(Path.Combine(dir.Path, "MQL5", "Include", "AI", "C.mqh")));
        Assert.Equal(before, StrategyPackService.SerializeConfig(cfg));
        Assert.Null(StrategyPackService.FindLatestUndoable(bridge));
    }

    [Fact]
    public void Preview_WithoutMt5_CannotTickTheChartSection()
    {
        var pack = new StrategyPack { Meta = { Id = "p2", Symbol = "EURUSD" }, Chart = new PackChart { MultiTF = new MultiTFConfig(), Templates = [new PackTemplate { Name = "AI_T" }] } };

        // An empty data folder means no terminal, so the only section, chart, is disabled. The
        // pack's EURUSD symbol against the current XAUUSD gives a warning.
        var pv = StrategyPackService.BuildPreview(pack, new EAConfig(), "", "XAUUSD");

        Assert.False(pv.Sections.Single().Enabled);
        Assert.Contains(pv.Warnings, w => w.Contains("EURUSD"));
    }

    [Fact]
    public void Rebuild_OthersPack_BecomesMyCopy_OwnPackKeepsItsId()
    {
        var cfg = MapConfig("");
        var others = new StrategyPack { Meta = { Id = "plaza-7", Name = "老王的", Author = "老王", Category = "trend" }, Lots = new PackLots() };
        var mine = new StrategyPack { Meta = { Id = "mine-1", Name = "我的", Author = "我" } };

        // The first pack has another author, so it is rebuilt as a copy with a new id and an
        // author showing "me, adapted from" the original author, keeping the category. The own
        // pack keeps its id.
        var copy = StrategyPackService.RebuildFromConfig(others, cfg, "", "3.9", "", "XAUUSD", new List<string>());
        var same = StrategyPackService.RebuildFromConfig(mine, cfg, "", "3.9", "", "XAUUSD", new List<string>());

        Assert.NotEqual("plaza-7", copy.Meta.Id);
        Assert.Equal("我 · 改自 老王", copy.Meta.Author);
        Assert.Equal("trend", copy.Meta.Category);
        // The copy takes its lot size and prompts from the current config, not from the pack it
        // came from.
        Assert.Equal(0.05, copy.Lots!.LotSize);
        Assert.Equal("看 H1 结构", copy.Prompts!.Ai1);
        Assert.Equal("mine-1", same.Meta.Id);
        Assert.False(StrategyPackService.IsOthersPack(copy));
    }

    [Fact]
    public void BuiltInPacks_LoadForEveryCatalogueEntry()
    {
        // Exactly 35 catalogue entries carry a pack resource. Each must load with id caopan- plus
        // the resource name with underscores turned into hyphens.
        var withPack = BuiltInSystemService.All.Where(s => s.PackResource.Length > 0).ToList();
        Assert.Equal(35, withPack.Count);
        foreach (var sys in withPack)
        {
            var pack = BuiltInSystemService.LoadPack(sys);
            Assert.Equal("caopan-" + sys.PackResource.Replace('_', '-'), pack.Meta.Id);
            Assert.Equal((sys.Name, sys.Category, sys.Holding, sys.Frequency, sys.Level),
                (pack.Meta.Name, pack.Meta.Category, pack.Meta.Holding, pack.Meta.Frequency, pack.Meta.Level));
            Assert.Equal(sys.Timeframes, StrategyPackService.EffectiveTimeframes(pack.Chart!.MultiTF!));
            // When a pack has analysis settings, the entry's HowOften text must begin with the
            // trigger timeframe followed by the close-analysis wording.
            if (pack.Entry?.Analysis is { } a) Assert.StartsWith(a.TriggerTF + " 收盘分析", sys.HowOften);
        }
    }

    [Fact]
    public void ChartTemplates_WriteAndMap_WritesTplFilesAndMapsEveryTimeframe()
    {
        using var dir = new TestDir();
        var tplDir = Mql(dir, "Profiles", "Templates");
        var setup = new ChatSetupBlock
        {
            Templates = [new TemplateSpec { Name = "trend", Timeframe = "H1", Ma = [new MaSpec { Period = 50 }] },
                         new TemplateSpec { Name = "base", Rsi = new RsiSpec() }],
        };

        // H1 goes to the template that declares H1, and M15, which no template declares, goes to
        // the one with no timeframe. Names gain the AI_ prefix.
        var map = TemplateBuilderService.WriteAndMap(dir.Path, "M15,H1", setup);

        Assert.Equal("M15=AI_base,H1=AI_trend", map);
        // Templates are written as UTF-16, and the MA period appears in them as period=50.
        var text = File.ReadAllText(Path.Combine(tplDir, "AI_trend.tpl"), Encoding.Unicode);
        Assert.Contains("period=50", text);
        Assert.True(File.Exists(Path.Combine(tplDir, "AI_base.tpl")));
    }
}
