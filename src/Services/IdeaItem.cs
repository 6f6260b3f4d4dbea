/*
 * Holds one published trading idea as settable fields and recomputes display strings on every
 * read: relative age, a meta line, author initial, badge and tag text, and a shortened excerpt.
 * Times are Unix seconds shown in local time, so the age text changes as the clock moves.
 */
namespace AITradeController.Services;

public sealed class IdeaItem
{
    public long Id { get; set; }
    public long CreatedUnix { get; set; }
    public int Likes { get; set; }
    public int Comments { get; set; }
    public bool IsVideo { get; set; }
    public bool IsEducation { get; set; }
    public bool IsHot { get; set; }

    public DateTimeOffset CreatedLocal => DateTimeOffset.FromUnixTimeSeconds(CreatedUnix).ToLocalTime();

    public string TimeText
    {
        get
        {
            DateTimeOffset created = CreatedLocal;
            // Age is measured against the current clock. For example, 45 seconds is 0.75 minutes,
            // which Math.Max raises to 1. 90 minutes gives 1 hour. Seven days or more switches to
            // an absolute month-day time.
            TimeSpan age = DateTimeOffset.Now - created;
            if (age.TotalMinutes < 60d) return $"{Math.Max(1, (int)age.TotalMinutes)} 分钟前";
            if (age.TotalHours < 24d) return $"{(int)age.TotalHours} 小时前";
            if (age.TotalDays < 7d) return $"{(int)age.TotalDays} 天前";
            return created.ToString("MM-dd HH:mm");
        }
    }

    /// <summary>
    /// The badge and the comment count are left out when they are empty or zero, so such an item
    /// shows only author, age and likes.
    /// </summary>
    public string MetaText =>
        $"{Author}{(AuthorBadge.Length > 0 ? " · " + AuthorBadge : "")} · {TimeText} · 👍 {Likes}{(Comments > 0 ? $" · 💬 {Comments}" : "")}";

    public string AuthorInitial => Author.Length > 0 ? Author[..1].ToUpperInvariant() : "?";

    public string AuthorLine => Author.Length > 0 ? Author : "TradingView 用户";

    public string LikesText => Likes.ToString();

    public string CommentsText => Comments.ToString();

    /// <summary>
    /// Hot takes priority: an item flagged both hot and educational shows only the hot badge, while
    /// TagText lists every flag.
    /// </summary>
    public string BadgeText => IsHot ? "热门" : IsEducation ? "教学" : "";

    /// <summary>去掉重复的标题,取首段,最长 120 字。</summary>
    public string Excerpt
    {
        get
        {
            // Example: with title "Gold" and description "Gold: breakout\n\nmore", the title and
            // ": " are removed. The blank line at index 8 then ends the paragraph, leaving
            // "breakout". A blank line at index 160 or later is ignored, and the 120-character cap
            // applies instead.
            string text = Description.Replace("\r", "").Trim();
            if (Title.Length > 0 && text.StartsWith(Title, StringComparison.Ordinal))
            {
                text = text[Title.Length..].TrimStart('\n', ' ', '：', ':', '-', '—');
            }
            int paragraphEnd = text.IndexOf("\n\n", StringComparison.Ordinal);
            if (paragraphEnd > 0 && paragraphEnd < 160)
            {
                text = text[..paragraphEnd];
            }
            text = text.Replace("\n", " ").Trim();
            return text.Length <= 120 ? text : text[..120] + "…";
        }
    }

    public string TagText =>
        (IsHot ? "🔥热门 " : "") + (IsEducation ? "📘教学 " : "") + (IsVideo ? "🎬视频 " : "") + Symbol;

    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public string ChartUrl { get; set; } = "";
    public string Symbol { get; set; } = "";
    public string Author { get; set; } = "";
    public string AuthorBadge { get; set; } = "";
    public string ImageUrl { get; set; } = "";
}
