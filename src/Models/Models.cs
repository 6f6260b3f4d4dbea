/*
 * Small UI-facing models: an option row with value and display texts, a static fallback list of
 * model ids, and the chat session and message shapes with their summary and memory fields.
 */
using System.Collections.ObjectModel;

namespace AITradeController.Models;

public class EnumOption
{
    public string Value { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Description { get; set; } = "";
    public string TagsText { get; set; } = "";
    public string PriceLabel { get; set; } = "";
}

/// <summary>
/// AIModels is one shared static ObservableCollection, so every view bound to it sees later
/// in-place changes. All three entries have the same DisplayName, so only Value tells them apart.
/// </summary>
public static class EnumOptions
{
    /// <summary>中转站模型列表到达前显示的本地兜底列表</summary>
    public static ObservableCollection<EnumOption> AIModels { get; } = new()
    {
        new() { Value = "gemini-2.5-flash", DisplayName = "(本地备选)" },
        new() { Value = "gemini-2.5-pro", DisplayName = "(本地备选)" },
        new() { Value = "gemini-3.1-pro-preview", DisplayName = "(本地备选)" },
    };
}

public class ChatSession
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string CreatedAt { get; set; } = "";
    public string ReportContext { get; set; } = "";
    public string HistorySummary { get; set; } = "";
    public bool MemoryDistilled { get; set; }
    public List<ChatMessage> Messages { get; set; } = new();
}

public class ChatMessage
{
    public string Role { get; set; } = "";
    public string Content { get; set; } = "";
    public string Time { get; set; } = "";
    public List<string> Images { get; set; } = new();
}
