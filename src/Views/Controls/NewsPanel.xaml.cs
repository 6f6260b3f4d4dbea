/*
 * Shows TradingView headlines filtered to the symbol of the current MainViewModel status,
 * TradingView ideas for the feed picked in CmbFeed, or a calendar host, depending on which tab is
 * checked. LoadNewsAsync maps the symbol, fetches up to 80 headlines and projects them into Row
 * objects for List. LoadIdeasAsync binds the chosen feed's ideas straight to IdeaList. A
 * three-minute timer runs from Loaded until Unloaded; each tick reloads headlines and reloads
 * ideas only when their tab is checked and the last ideas load is at least ten minutes old.
 * Clicking a headline or idea opens ArticleWindow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using AITradeController.Services;
using AITradeController.Views.Dialogs;
using AITradeController.ViewModels;
using CommunityToolkit.Mvvm.Input;

namespace AITradeController.Views.Controls;

/// <summary>
/// 快讯 + 观点 + 财经日历 面板。
///
/// 快讯/观点: TradingView → 按当前品种过滤，每3分钟后台刷新。
/// 头部按钮可导航到独立的观点页面。
/// </summary>
public partial class NewsPanel : UserControl
{
    /// <summary>
    /// RecentBg is used for rows whose item reports IsRecent; HitBg goes to every other row. Both
    /// are static, so all panel instances share them.
    /// </summary>
    private static readonly Brush RecentBg =
        new SolidColorBrush(
            Color.FromArgb(0x22, 0xFF, 0xC1, 0x07));
    private static readonly Brush HitBg =
        new SolidColorBrush(
            Color.FromArgb(0x01, 0x00, 0x00, 0x00));

    /// <summary>
    /// Display projection of a NewsItem with visibilities and background already worked out; Item
    /// keeps the underlying NewsItem.
    /// </summary>
    public sealed class Row
    {
        public NewsItem Item { get; init; } = new();
        public string TimeText { get; init; } = "";
        public string Title { get; init; } = "";
        public string Source { get; init; } = "";
        public Visibility BreakingVisibility { get; init; } = Visibility.Collapsed;
        public Visibility BodyVisibility { get; init; } = Visibility.Collapsed;
        public Brush RowBackground { get; init; } = Brushes.Transparent;
    }

    private readonly TradingViewNewsService _svc = new();
    private readonly DispatcherTimer _timer = new()
    {
        Interval = TimeSpan.FromMinutes(3),
    };
    /// <summary>
    /// Replaced on each headline load; OnUnloaded cancels it so an in-flight fetch stops without
    /// updating the list.
    /// </summary>
    private CancellationTokenSource _cts;
    /// <summary>
    /// Set while LoadNewsAsync runs so that a timer tick or a tab refresh arriving mid-load returns
    /// at once instead of starting a second fetch.
    /// </summary>
    private bool _loading;
    private string _tvSymbol = "OANDA:XAUUSD";
    /// <summary>
    /// MinValue makes the first tick with the ideas tab checked pass the ten-minute test.
    /// </summary>
    private DateTime _lastIdeasLoad = DateTime.MinValue;

    public NewsPanel()
    {
        InitializeComponent();

        // Each item's Tag holds the feed id that LoadIdeasAsync reads back.
        foreach (var (id, name) in TradingViewNewsService.IdeaFeeds)
            CmbFeed.Items.Add(new ComboBoxItem
                { Content = name, Tag = id });
        CmbFeed.SelectedIndex = 0;

        _timer.Tick += async (_, _) => await TickAsync();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        _timer.Start();
        await LoadNewsAsync();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _timer.Stop();
        _cts?.Cancel();
    }

    /// <summary>后台3分钟轮询：始终刷新快讯，观点仅在观点可见时刷新。</summary>
    private async Task TickAsync()
    {
        await LoadNewsAsync();
        // Example: ideas loaded at 10:00 and ticks at 10:03, 10:06 and 10:09 skip them; a tick at
        // 10:12 reloads, because 12 minutes is at least 10.
        if (TabIdeas.IsChecked == true && (DateTime.Now - _lastIdeasLoad).TotalMinutes >= 10)
            await LoadIdeasAsync();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        if (TabIdeas.IsChecked == true)
            await LoadIdeasAsync();
        else
            await LoadNewsAsync(force: true);
    }

    private async void Tab_Checked(object sender, RoutedEventArgs e)
    {
        // Checked can fire while the XAML is still being built, before these named elements are
        // assigned.
        if (NewsScroller == null || CalendarHost == null || IdeasScroller == null)
            return;
        var showNews = TabNews.IsChecked == true;
        var showIdeas = TabIdeas.IsChecked == true;
        NewsScroller.Visibility = showNews ? Visibility.Visible : Visibility.Collapsed;
        IdeasScroller.Visibility = showIdeas ? Visibility.Visible : Visibility.Collapsed;
        // The calendar is the fallback view, shown only when neither the news tab nor the ideas
        // tab is checked.
        CalendarHost.Visibility = (!showNews && !showIdeas)
            ? Visibility.Visible : Visibility.Collapsed;
        FeedRow.Visibility = showIdeas ? Visibility.Visible : Visibility.Collapsed;
        // Ideas are fetched on the first switch to their tab; later switches reuse the bound list.
        if (showIdeas && IdeaList.ItemsSource == null)
            await LoadIdeasAsync();
    }

    private async void Feed_Changed(object sender, SelectionChangedEventArgs e)
    {
        // IsLoaded skips the SelectionChanged raised when the constructor sets SelectedIndex.
        if (IsLoaded && TabIdeas.IsChecked == true)
            await LoadIdeasAsync();
    }

    /// <summary>导航到独立的观点平台页面(不是弹窗)。</summary>
    private void FullPage_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel m)
            m.NavigateCommand.Execute("ideas");
    }

    /// <summary>快讯点击：打开文章窗口。
    /// 绑在外层 Border 的 MouseLeftButtonUp。</summary>
    private void Item_Click(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is NewsItem n)
            ArticleWindow.ShowNews(Window.GetWindow(this), n);
    }

    private void Idea_Click(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is IdeaItem d)
            ArticleWindow.ShowIdea(Window.GetWindow(this), d);
    }

    /// <summary>加载快讯。</summary>
    private async Task LoadNewsAsync(bool force = false)
    {
        if (_loading) return;
        _loading = true;
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        try
        {
            // With no MainViewModel or no symbol, the name passed in is null and MapSymbol decides
            // the result.
            var sym = TradingViewNewsService.MapSymbol(
                (DataContext as MainViewModel)?.Status?.Symbol?.Name);
            _tvSymbol = sym;
            TxtTitle.Text = TradingViewNewsService.DisplayName(sym) + "快讯 · 观点";
            if (TabNews.IsChecked == true) TxtStatus.Text = "正在获取…";

            var (items, lang) = await _svc.GetHeadlinesAsync(_tvSymbol, 80, ct);
            // A load cancelled during the await leaves the current rows in place.
            if (ct.IsCancellationRequested) return;

            var rows = items.Select(n => new Row
            {
                Item = n,
                TimeText = n.TimeText,
                Title = n.Title,
                Source = n.Source,
                BreakingVisibility = n.IsBreaking ? Visibility.Visible : Visibility.Collapsed,
                BodyVisibility = n.HasBody ? Visibility.Visible : Visibility.Collapsed,
                RowBackground = n.IsRecent ? RecentBg : HitBg,
            }).ToList();

            List.ItemsSource = rows;
            TxtEmpty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            if (rows.Count == 0) TxtEmpty.Text = "暂无该品种的快讯";

            // Up to three distinct non-empty sources are joined with "/"; for example, sources A,
            // B, A, "", C, D give "A/B/C".
            var sources = string.Join("/", items.Select(n => n.Source).Where(s => s.Length > 0)
                .Distinct().Take(3));
            // The server fetch time is shown only when the service reports the cache as its source
            // with a positive Unix timestamp; otherwise the status says the data came from
            // TradingView directly.
            var fetch = _svc.LastSource == "缓存" && _svc.LastCacheUpdatedAt > 0
                ? $"服务器 {DateTimeOffset.FromUnixTimeSeconds(_svc.LastCacheUpdatedAt).ToLocalTime():HH:mm} 抓取"
                : "TradingView 直连";
            var withBody = items.Count(n => n.HasBody);
            if (TabNews.IsChecked == true)
                TxtStatus.Text = $"{sources}{(lang == "en" ? " · 英文" : "")} · {rows.Count} 条 (全文 {withBody}) · {fetch}";
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            if (TabNews.IsChecked == true)
                TxtStatus.Text = "获取失败: " + ex.Message + " (3 分钟后重试)";
            // The connection hint appears only if no list was ever bound, so a failed refresh
            // keeps the earlier headlines on screen.
            if (List.ItemsSource == null)
            {
                TxtEmpty.Text = "无法连接资讯服务器 (api.newsfeed.example)。请检查网络; 也可切到「财经日历」页签查看 MT5 经济日历。";
                TxtEmpty.Visibility = Visibility.Visible;
            }
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>加载观点。</summary>
    private async Task LoadIdeasAsync()
    {
        // The fallback id must match the one in the staleness check below, or the check would drop
        // valid results.
        var feedId = (CmbFeed.SelectedItem as ComboBoxItem)?.Tag as string
            ?? "cn_XAUUSD_recent";
        TxtStatus.Text = "正在获取观点…";
        try
        {
            var (ideas, scrapedAt) = await _svc.GetIdeasAsync(feedId);
            // A slower load of a feed that is no longer selected leaves the list to the newer one.
            if (((CmbFeed.SelectedItem as ComboBoxItem)?.Tag as string ?? "cn_XAUUSD_recent") != feedId) return;
            IdeaList.ItemsSource = ideas;
            // Restarts the ten-minute window that TickAsync checks.
            _lastIdeasLoad = DateTime.Now;
            TxtIdeasEmpty.Visibility = ideas.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            if (ideas.Count == 0) TxtIdeasEmpty.Text = "该分类暂无观点";
            // A scrapedAt of 0 or less shows "--" instead of a time.
            var fetch = scrapedAt > 0 ? DateTimeOffset.FromUnixTimeSeconds(scrapedAt).ToLocalTime().ToString("HH:mm")
                : "--";
            TxtStatus.Text = $"TradingView 观点 · {ideas.Count} 条 · 服务器 {fetch} 抓取 · 点击查看全文与大图";
        }
        catch (Exception ex)
        {
            TxtStatus.Text = "观点获取失败: " + ex.Message;
            // As with headlines, earlier ideas stay visible when a later load fails.
            if (IdeaList.ItemsSource == null)
            {
                TxtIdeasEmpty.Text = "无法连接资讯服务器 (api.newsfeed.example), 请检查网络。";
                TxtIdeasEmpty.Visibility = Visibility.Visible;
            }
        }
    }
}
