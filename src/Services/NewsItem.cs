/*
 * Holds one news headline with a Unix-seconds publish time and derives local-time flags and
 * display text from it on each read.
 */
namespace AITradeController.Services;

public sealed class NewsItem
{
    public long PublishedUnix { get; set; }

    public bool HasBody => BodyFile.Length > 0;

    public DateTimeOffset PublishedLocal => DateTimeOffset.FromUnixTimeSeconds(PublishedUnix).ToLocalTime();

    /// <summary>
    /// Urgency defaults to 2, so an item counts as breaking only when it is set to 1 or lower.
    /// </summary>
    public bool IsBreaking => Urgency <= 1;

    /// <summary>
    /// A future publish time gives a negative age, so it also counts as recent.
    /// </summary>
    public bool IsRecent => (DateTimeOffset.Now - PublishedLocal).TotalMinutes <= 60d;

    public string TimeText
    {
        get
        {
            DateTimeOffset local = PublishedLocal;
            return local.Date == DateTimeOffset.Now.Date ? local.ToString("HH:mm") : local.ToString("MM-dd HH:mm");
        }
    }

    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Source { get; set; } = "";
    public int Urgency { get; set; } = 2;
    public string Link { get; set; } = "";
    public string BodyFile { get; set; } = "";
}
