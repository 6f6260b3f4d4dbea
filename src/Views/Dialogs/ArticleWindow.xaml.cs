/*
 * A reader window for either a news item or a user idea, created only through the two static
 * factories because the constructor is private. ShowNews fills the header and, when the item has a
 * body, defers the fetch to the Loaded event, where LoadStoryAsync replaces the paragraph list.
 * ShowIdea already has all its content and splits the description locally. Both paths fill _paras,
 * which the copy button joins, and _link, which the open button launches. Only ShowIdea sets
 * _idea, which the verdict button needs.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using AITradeController.Services;

namespace AITradeController.Views.Dialogs
{
    /// <summary>
    /// 在客户端内直接阅读 TradingView 快讯 / 观点的弹窗。
    ///
    /// 快讯正文通过服务取回 JSON 后渲染; 如果服务器还没缓存这条快讯的正文, 只显示标题和提示。
    /// </summary>
    public partial class ArticleWindow : Window
    {
        /// <summary>
        /// Set only by ShowIdea. Verdict_Click returns early while this is null, so news windows
        /// never open the verdict dialog.
        /// </summary>
        private IdeaItem? _idea;
        private readonly TradingViewNewsService _svc = new();
        private string _link = "";
        private string _imageUrl = "";
        /// <summary>
        /// The list bound to Paras and also joined by Copy_Click, so any loader that replaces it
        /// must reassign ItemsSource as well.
        /// </summary>
        private List<string> _paras = new();

        private ArticleWindow() { InitializeComponent(); }

        /// <summary>打开一条财讯快讯。</summary>
        public static void ShowNews(Window? owner, NewsItem item)
        {
            var w = new ArticleWindow { Owner = owner, Title = "快讯 · " + item.Source };
            w._link = item.Link;
            w.TxtTitle.Text = item.Title;
            w.TxtMeta.Text = $"{item.Source} · {item.PublishedLocal:yyyy-MM-dd HH:mm}";
            w.BtnOpen.Visibility = string.IsNullOrEmpty(item.Link) ? Visibility.Collapsed : Visibility.Visible;

            if (!item.HasBody)
            {
                // 服务器还没抓到这条的正文 (例如刚发布的新快讯) — 如实告知, 不给"转圈圈"的错觉
                w.TxtLoading.Text = "服务器尚未缓存这条快讯的正文 (新条目通常几分钟内补齐), 请稍后再点开。";
                // Amber marks this as a notice. LoadStoryAsync uses red for real failures.
                w.TxtLoading.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0xFF, 0xB7, 0x4D));
            }
            else
            {
                // The fetch starts only after the window is shown, so TxtLoading stays up until
                // the result arrives. LoadStoryAsync catches its own exceptions, so none escape
                // this async lambda.
                w.Loaded += async (_, _) => await w.LoadStoryAsync(item.BodyFile);
            }
            w.Show();
        }

        /// <summary>打开一条用户观点 — 图/文/描述已在条目中, 不需要再去服务器取 JSON。</summary>
        public static void ShowIdea(Window? owner, IdeaItem idea)
        {
            var w = new ArticleWindow { Owner = owner, Title = "观点 · " + idea.Symbol };
            w._idea = idea;
            w.BtnVerdict.Visibility = Visibility.Visible;
            w._link = idea.ChartUrl;
            w.TxtTitle.Text = idea.Title;
            w.TxtMeta.Text = $"{idea.TagText} · {idea.MetaText} · {idea.CreatedLocal:yyyy-MM-dd HH:mm}";
            w.BtnOpen.Visibility = string.IsNullOrEmpty(idea.ChartUrl) ? Visibility.Collapsed : Visibility.Visible;
            // Hidden at first because the idea's content is already at hand. It is shown again
            // only when the description yields no paragraphs.
            w.TxtLoading.Visibility = Visibility.Collapsed;

            if (!string.IsNullOrEmpty(idea.ImageUrl)) w.SetImage(idea.ImageUrl);

            // 文字说明: 按换行分段, 过滤空段, 与快讯正文同样的渲染方式
            w._paras = idea.Description.Replace("\r", "").Split(new[] { "\n\n", "\n" },
                           StringSplitOptions.RemoveEmptyEntries)
                       .Select(p => p.Trim())
                       .Where(p => p.Length > 0)
                       .ToList();
            // Example: "A\r\n\r\nB\n" becomes "A\n\nB\n" and splits to ["A","B"]. Pieces that are
            // only whitespace trim to empty and are dropped.
            w.Paras.ItemsSource = w._paras;
            if (w._paras.Count == 0)
            {
                w.TxtLoading.Text = "(作者没有写文字说明, 只有图表)";
                w.TxtLoading.Visibility = Visibility.Visible;
            }

            w.TxtFoot.Text = "观点来自 TradingView 用户投稿, 经服务器缓存 · 仅代表作者个人看法, 不构成投资建议";
            w.Show();
        }

        /// <summary>显示观点的配图。</summary>
        private void SetImage(string url)
        {
            try
            {
                _imageUrl = url;
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                bmp.BeginInit();
                // A relative or malformed URL makes new Uri throw, and the catch below then hides
                // the image.
                bmp.UriSource = new Uri(url);
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmp.EndInit();
                Img.Source = bmp;
                Img.MaxWidth = 800;   // 避免在大弹窗上被过度放大后发糊
                Img.Visibility = Visibility.Visible;
            }
            catch
            {
                // Collapsing the image leaves no empty image area when setup throws.
                Img.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>通过服务取回正文 JSON 再渲染。</summary>
        private async Task LoadStoryAsync(string bodyFile)
        {
            try
            {
                var s = await _svc.GetStoryAsync(bodyFile);
                // Fallback order: the paragraphs if there are any, then the summary as a single
                // paragraph, otherwise an empty list. Example: 0 paragraphs and summary "X" gives
                // ["X"].
                _paras = s.Paragraphs.Count > 0 ? s.Paragraphs : (string.IsNullOrEmpty(s.Summary) ? new List<string>() : new List<string> { s.Summary });
                Paras.ItemsSource = _paras;
                TxtLoading.Visibility = _paras.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                if (_paras.Count == 0) TxtLoading.Text = "这条快讯只有标题, 没有正文。";
                if (!string.IsNullOrEmpty(s.Copyright)) TxtCopyright.Text = s.Copyright;
                // Replaces the header from ShowNews with the server's source and time.
                // PublishedUnix is read as seconds and shown in local time.
                if (!string.IsNullOrEmpty(s.Source))
                    TxtMeta.Text = $"{s.Source} · {DateTimeOffset.FromUnixTimeSeconds(s.PublishedUnix).ToLocalTime():yyyy-MM-dd HH:mm}";
            }
            catch (Exception ex)
            {
                // TxtLoading keeps its visibility from ShowNews, so the failure text appears where
                // the loading notice was.
                TxtLoading.Text = "加载正文失败: " + ex.Message;
                TxtLoading.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0xEF, 0x53, 0x50));
            }
        }

        private void Img_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // With no image set, or after SetImage failed, there is nothing to enlarge.
            if (Img.Source == null) return;
            // Sized to 90% of the work area, capped at 1400×900. Example: a 1920-wide work area
            // gives 1728, which is capped to 1400.
            var big = new Window
            {
                Title = TxtTitle.Text,
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = System.Windows.Media.Brushes.Black,
                Width = Math.Min(SystemParameters.WorkArea.Width * 0.9, 1400),
                Height = Math.Min(SystemParameters.WorkArea.Height * 0.9, 900),
                Content = new System.Windows.Controls.Image
                {
                    Source = Img.Source,
                    Stretch = System.Windows.Media.Stretch.Uniform,
                    Margin = new Thickness(6),
                },
            };
            // 点击图片 / 按 Esc 关掉大图
            big.MouseLeftButtonUp += (_, _) => big.Close();
            big.KeyDown += (_, k) => { if (k.Key == System.Windows.Input.Key.Escape) big.Close(); };
            // Modal: this window is blocked until the enlarged view closes.
            big.ShowDialog();
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            // Clipboard failures are swallowed, and the footer then keeps its old text.
            try
            {
                // Blank-line joins mirror the paragraph split. An empty _paras leaves an empty
                // body between the header and the trailer.
                var allParas = string.Join("\n\n", _paras);
                Clipboard.SetText(TxtTitle.Text + "\n" + TxtMeta.Text + "\n\n" + allParas + "\n\n— 转载自 TradingView, 仅供参考");
                TxtFoot.Text = "✅ 已复制全文到剪贴板";
            }
            catch { }
        }

        private void Open_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_link)) return;
            // Only absolute http/https links are launched. A file: or relative link is ignored
            // silently.
            if (!Uri.TryCreate(_link, UriKind.Absolute, out var uri)
                || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                return;
            try
            {
                // With UseShellExecute the URL goes to the system's default handler for web links.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = uri.AbsoluteUri, UseShellExecute = true });
            }
            catch { }
        }

        private void Verdict_Click(object sender, RoutedEventArgs e)
        {
            if (_idea == null) return;
            // Looks for the main view model on the owner first, then on the application's main
            // window. A null result is passed on as is.
            var main = Owner?.DataContext as ViewModels.MainViewModel
                       ?? Application.Current?.MainWindow?.DataContext as ViewModels.MainViewModel;
            IdeaVerdictWindow.Show(this, _idea, main);
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
