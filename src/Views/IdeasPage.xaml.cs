/*
 * Shows trading ideas for one feed at a time as a grid of cards, with one tab for each feed in the
 * service's feed list. LoadAsync fetches a feed through _svc and stores the items, the server
 * update time and the local fetch time in _cache. ApplyFilter then reads only the current feed's
 * cache entry, applies the video and gold check boxes, and fills the cards and the status line. A
 * ten-minute timer forces a reload while the page is visible, and tab or visibility changes reuse
 * an entry younger than ten minutes. The _loading flag allows only one fetch at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using AITradeController.Services;
using AITradeController.ViewModels;
using AITradeController.Views.Dialogs;

namespace AITradeController.Views
{
    /// <summary>
    /// 交易者观点（想法）瀑布流。
    ///
    /// 数据：TradingViewNewsService 按分类从资讯服务器获取观点，每个分类缓存 10 分钟。
    ///
    /// 刷新：
    ///   - 页面可见时自动每 10 分钟重新获取一次；
    ///   - 用户也可手动点「刷新」立即获取。
    /// </summary>
    public partial class IdeasPage : UserControl
    {
        private readonly TradingViewNewsService _svc = new();
        /// <summary>
        /// Runs only between Loaded and Unloaded, and the tick handler also checks IsVisible, so a
        /// hidden page does not fetch.
        /// </summary>
        private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMinutes(10) };
        /// <summary>
        /// Set when the items panel loads; UpdateColumns does nothing until then.
        /// </summary>
        private UniformGrid? _grid;

        // 缓存: feed -> (item 列表, 服务器更新时间, 抓取时间)
        private readonly Dictionary<string, (List<IdeaItem> Items, long Updated, DateTime Fetched)> _cache = new();

        /// <summary>
        /// Starts on the first feed, which is also the tab checked in the constructor.
        /// </summary>
        private string _feed = TradingViewNewsService.IdeaFeeds[0].Feed;
        private bool _loading;

        public IdeasPage()
        {
            InitializeComponent();

            foreach (var (feed, label) in TradingViewNewsService.IdeaFeeds)
            {
                // The Tag carries the feed key that Tab_Checked reads. IsChecked is set before the
                // Checked handler is attached, so building the tabs triggers no load.
                var rb = new RadioButton
                {
                    Content = label,
                    Tag = feed,
                    Style = (Style)FindResource("PillTab"),
                    GroupName = "IdeaFeedTabs",
                    IsChecked = feed == _feed
                };
                rb.Checked += Tab_Checked;
                Tabs.Children.Add(rb);
            }

            // force bypasses the cache age check, so every tick while visible makes a request.
            _timer.Tick += async (_, _) => { if (IsVisible) await LoadAsync(force: true); };
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            _timer.Start();
            // Loads only when visible; repeated calls within ten minutes are served from the
            // cache.
            if (IsVisible) await LoadAsync();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e) => _timer.Stop();

        private async void OnVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is true && IsLoaded) await LoadAsync();
        }

        private void GridPanel_Loaded(object sender, RoutedEventArgs e)
        {
            _grid = sender as UniformGrid;
            UpdateColumns();
        }

        private void Cards_SizeChanged(object sender, SizeChangedEventArgs e) => UpdateColumns();

        private void UpdateColumns()
        {
            if (_grid == null) return;
            var w = Cards.ActualWidth;
            if (w <= 0) return;
            // 每张卡片约 300 宽, 一行 1-6 张
            var cols = Math.Clamp((int)Math.Floor(w / 300.0), 1, 6);
            if (_grid.Columns != cols) _grid.Columns = cols;
        }

        // ---------- 交互 ----------

        private async void Tab_Checked(object sender, RoutedEventArgs e)
        {
            // Re-checking the current tab does nothing; only a real feed change scrolls to the top
            // and loads.
            if (sender is RadioButton rb && rb.Tag is string feed && feed != _feed)
            {
                _feed = feed;
                Scroller?.ScrollToTop();
                await LoadAsync();
            }
        }

        /// <summary>仅视频 / 仅黄金只是前端筛选：切换不用等 HTTP。</summary>
        private void Filter_Changed(object sender, RoutedEventArgs e) => ApplyFilter();

        private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync(force: true);

        private void Card_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is IdeaItem item)
                ArticleWindow.ShowIdea(Window.GetWindow(this), item);
        }

        /// <summary>评判腰带: smart-money 判定完成后左下角的句子自动变成按钮, 再点一次弹出评判窗.</summary>
        private void Verdict_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true; // 别冒泡触发卡片的"打开文章"
            if (sender is FrameworkElement fe && fe.Tag is IdeaItem item)
                IdeaVerdictWindow.Show(Window.GetWindow(this), item,
                    DataContext as MainViewModel);
        }

        private void History_Click(object sender, RoutedEventArgs e) =>
            VerdictHistoryWindow.Show(Window.GetWindow(this), DataContext as MainViewModel);

        // ---------- 数据 ----------

        private async Task LoadAsync(bool force = false)
        {
            // A call that arrives during a fetch is dropped; the tail of this method covers a tab
            // that changed meanwhile.
            if (_loading) return;
            // The feed is captured so the result is cached under the feed it was requested for,
            // even if the tab changes during the await.
            var feed = _feed;

            // 当前分类如果在 10 分钟内刚拉过 → 直接展示缓存, 不打扰服务器
            if (!force && _cache.TryGetValue(feed, out var hit))
            {
                // An entry younger than ten minutes is displayed without a request unless force is
                // set.
                if ((DateTime.Now - hit.Fetched).TotalMinutes < 10)
                {
                    ApplyFilter();
                    return;
                }
            }

            _loading = true;
            try
            {
                TxtStatus.Text = "正在从服务器获取观点…";
                var (items, updated) = await _svc.GetIdeasAsync(feed);
                _cache[feed] = (items, updated, DateTime.Now);
                // The result is displayed only if that feed is still selected; otherwise it waits
                // in the cache.
                if (feed == _feed) ApplyFilter();
            }
            catch (Exception ex)
            {
                TxtStatus.Text = "获取失败: " + ex.Message;
                // The empty-area error appears only when no list has ever been shown; an existing
                // list stays on screen, with the failure shown in the status line.
                if (Cards.ItemsSource == null)
                {
                    TxtEmpty.Text = "无法连接资讯服务器 (api.ideas-feed.example), 请检查网络后点右上角「刷新」。";
                    TxtEmpty.Visibility = Visibility.Visible;
                }
            }
            finally
            {
                _loading = false;
            }

            // 用户在加载途中切了 tab → 只再补一次拉当前 tab
            if (feed != _feed) _ = LoadAsync();
        }

        private void ApplyFilter()
        {
            // With no cache entry there is nothing to show, so the current cards stay as they are.
            if (!_cache.TryGetValue(_feed, out var hit)) return;

            IEnumerable<IdeaItem> q = hit.Items;
            if (ChkVideo.IsChecked == true)
                q = q.Where(i => i.IsVideo);
            // The gold filter matches symbols that contain XAU or GOLD in any letter case.
            if (ChkGoldOnly.IsChecked == true)
                q = q.Where(i =>
                    i.Symbol.Contains("XAU", StringComparison.OrdinalIgnoreCase) ||
                    i.Symbol.Contains("GOLD", StringComparison.OrdinalIgnoreCase));

            var list = q.ToList();
            Cards.ItemsSource = list;

            TxtEmpty.Visibility = list.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            if (list.Count == 0)
            {
                // Separates an empty feed from a feed that the filters emptied.
                TxtEmpty.Text = hit.Items.Count == 0
                    ? "该分类暂无观点"
                    : "当前筛选条件下没有观点, 试试取消「仅视频 / 仅黄金」";
            }

            // The server time is in Unix seconds and is shown as local HH:mm; 0 or less prints
            // "--".
            var srvClock = hit.Updated <= 0
                ? "--"
                : DateTimeOffset.FromUnixTimeSeconds(hit.Updated).ToLocalTime().ToString("HH:mm");
            // If no feed entry matches, the default tuple's Label is null, so the raw feed key is
            // shown.
            var label = TradingViewNewsService.IdeaFeeds.FirstOrDefault(f => f.Feed == _feed).Label ?? _feed;
            // The count reads shown / total only when the filters removed items, for example 12 /
            // 40; otherwise it is just the total.
            TxtStatus.Text = $"{label} · {list.Count}{(list.Count != hit.Items.Count ? $" / {hit.Items.Count}" : "")} 条 · 服务器 {srvClock} 抓取 · 每 10 分钟自动更新 · 点击卡片查看全文与大图";

            // Recomputes the column count after the card list changes.
            UpdateColumns();
        }
    }
}
