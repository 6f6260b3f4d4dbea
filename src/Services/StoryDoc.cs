namespace AITradeController.Services;

public sealed class StoryDoc
{
    public long PublishedUnix { get; set; }
    public string Title { get; set; } = "";
    public string Source { get; set; } = "";
    public string Summary { get; set; } = "";
    /// <summary>
    /// Starts empty, so a story without paragraphs enumerates nothing.
    /// </summary>
    public List<string> Paragraphs { get; set; } = new();
    public string Copyright { get; set; } = "";
}
