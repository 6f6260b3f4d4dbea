using AITradeController.Models;

namespace AITradeController.Services;

/// <summary>策略包 (.atmpack)：一套交易系统的全部内容。没带的部分为 null，套用时不改。</summary>
public class StrategyPack
{
    public StrategyPackMeta Meta { get; set; } = new();
    public PromptSet? Prompts { get; set; }
    public PackChart? Chart { get; set; }
    public List<PackIndicator>? Indicators { get; set; }
    /// <summary>指标引用的附带源码文件 (如 .mqh)，同样是 Path + Source</summary>
    public List<PackIndicator>? SourceFiles { get; set; }
    public PackEntry? Entry { get; set; }
    public PackExit? Exit { get; set; }
    public PackModels? Models { get; set; }
    public PackLots? Lots { get; set; }
}

public class StrategyPackMeta
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Author { get; set; } = "";
    public string Description { get; set; } = "";
    public string CreatedAt { get; set; } = "";
    public string Symbol { get; set; } = "";
    public string Source { get; set; } = "";
    public string Category { get; set; } = "";
    public string Holding { get; set; } = "";
    public string Frequency { get; set; } = "";
    public string Level { get; set; } = "";
    public string ExeVersion { get; set; } = "";
    public string EaVersion { get; set; } = "";
}

public class PromptSet
{
    public string Ai1 { get; set; } = "";
    public string Ai2 { get; set; } = "";
    public string Ai3 { get; set; } = "";
}

public class PackChart
{
    public MultiTFConfig? MultiTF { get; set; }
    public List<PackTemplate>? Templates { get; set; }
}

public class PackTemplate
{
    public string Name { get; set; } = "";
    public string Content { get; set; } = "";
}

public class PackIndicator
{
    /// <summary>相对 MQL5 的路径，如 "Indicators\\Name"</summary>
    public string Path { get; set; } = "";
    public string Source { get; set; } = "";
    public string Ex5Base64 { get; set; } = "";
    public bool HasSource => !string.IsNullOrEmpty(Source);
    public string DisplayName => System.IO.Path.GetFileName(Path.Replace('\\', '/'));
}

public class PackEntry
{
    public AnalysisConfig? Analysis { get; set; }
    public string Direction { get; set; } = "";
    public PendingConfig? Pending { get; set; }
}

public class PackExit
{
    public RiskConfig? Risk { get; set; }
}

public class PackModels
{
    public string Ai1 { get; set; } = "";
    public string Ai2 { get; set; } = "";
    public string Ai3 { get; set; } = "";
}

public class PackLots
{
    public double LotSize { get; set; }
}

/// <summary>云端提示词库里的一套提示词</summary>
public class PromptLibraryItem
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public string ContentHash { get; set; } = "";
    public string Category { get; set; } = "";
    public string CategoryLabel { get; set; } = "";
    public string Style { get; set; } = "";
    public string Description { get; set; } = "";
    public string RiskProfile { get; set; } = "";
    public string RiskProfileLabel { get; set; } = "";
    public string MetaLine { get; set; } = "";
    public string Frequency { get; set; } = "";
    public string ContractVersion { get; set; } = "";
    public string ChangeLog { get; set; } = "";
    public string StateLabel { get; set; } = "";
    public bool IsExperimental { get; set; }
    public int SortOrder { get; set; }
    public double MinRiskReward { get; set; }
    public PromptSet? Prompts { get; set; }
}
