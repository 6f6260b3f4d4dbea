/*
 * Keeps the dashboard's resizable layout (news column width, the two top column proportions, the
 * fixed top-row height and the three bottom card columns) in a JSON file under the user's
 * Documents folder, and opens an enlarged view of the latest screenshot. The constructor reads the
 * file once and applies only values that pass range checks. Each splitter drag or double-click
 * updates the shared _layout object and rewrites the whole file. Column groups are stored as star
 * ratios derived from pixel widths, so the proportions still hold at a different window size. The
 * reset button restores defaults and deletes the file rather than saving.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using AITradeController.ViewModels;
using AITradeController.Views.Dialogs;

namespace AITradeController.Views
{
    public partial class DashboardPage : UserControl
    {
        // 底边栏位置 / 布局面板等拖动后立即保存, 重启后原样恢复 (仅 UI 布局, 不影响 AI / 交易)
        private static readonly string LayoutFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "CaopanAI", "dashboard_layout.json");
        /// <summary>
        /// Serialized shape of the layout file; a zero in any field means not customized and
        /// LoadLayout skips it, so a partial file still restores the other values.
        /// </summary>
        private sealed class DashboardLayout
        {
            public double NewsWidth { get; set; }        // 左侧资讯栏宽度 (0 = 用默认)
            public double Ai1Star { get; set; }          // AI 建议 : 实时画面 = 列宽比例
            public double ShotStar { get; set; }
            public double TopRowHeight { get; set; }     // 第一排高度 (0 = 自动)
            public double Card1Star { get; set; }        // 底部三卡片列宽比例
            public double Card2Star { get; set; }
            public double Card3Star { get; set; }
        }
        /// <summary>
        /// This single in-memory copy is written out whole on every save; replacing it with the
        /// loaded object keeps the other saved values when a later drag saves.
        /// </summary>
        private DashboardLayout _layout = new();

        public DashboardPage()
        {
            InitializeComponent();
            // Must run after InitializeComponent, because it assigns the named column and row
            // definitions.
            LoadLayout();
        }

        private void LoadLayout()
        {
            try
            {
                if (!File.Exists(LayoutFile)) return;
                var d = JsonSerializer.Deserialize<DashboardLayout>(File.ReadAllText(LayoutFile));
                if (d == null) return;
                _layout = d;
                // Widths under 200 are ignored and larger ones are capped at 600, so a saved 750
                // is restored as 600.
                if (d.NewsWidth >= 200)
                    ColNews.Width = new GridLength(Math.Min(600, d.NewsWidth));
                // A star pair is applied only when both values are positive, since a single zero
                // star would collapse its column.
                if (d.Ai1Star > 0 && d.ShotStar > 0)
                {
                    ColAi1.Width = new GridLength(d.Ai1Star, GridUnitType.Star);
                    ColShot.Width = new GridLength(d.ShotStar, GridUnitType.Star);
                }
                // Heights below 160, including the 0 written for an auto row, leave the row at its
                // XAML default; otherwise the row is fixed and its children switch to internal
                // scrolling.
                if (d.TopRowHeight >= 160)
                    SetTopRowHeight(d.TopRowHeight);
                // All three card stars must be positive; otherwise the XAML default widths stay.
                if (d.Card1Star > 0 && d.Card2Star > 0 && d.Card3Star > 0)
                {
                    ColCard1.Width = new GridLength(d.Card1Star, GridUnitType.Star);
                    ColCard2.Width = new GridLength(d.Card2Star, GridUnitType.Star);
                    ColCard3.Width = new GridLength(d.Card3Star, GridUnitType.Star);
                }
            }
            catch { /* 布局文件坏了就按默认 */ }
        }

        private void SaveLayout()
        {
            try
            {
                // Creates the Documents subfolder on the first save; the write replaces the file
                // with the full current _layout.
                Directory.CreateDirectory(Path.GetDirectoryName(LayoutFile)!);
                File.WriteAllText(LayoutFile, JsonSerializer.Serialize(_layout));
            }
            catch { /* 保存失败不影响面板使用 */ }
        }

        // 内容变化则顶排最小高度跟着贴身收缩 ("AI 实时画面"保持同一条顶部基准线)
        private void Ai1Body_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            try
            {
                // Sums the actual heights of every row in the AI body grid except index 3, the
                // drag handle, then adds the reason area's minimum height and bottom margin and
                // the grid's vertical margins.
                var rows = GridAi1Body.RowDefinitions;
                double contentH = 0;
                for (int i = 0; i < rows.Count; i++)
                    if (i != 3) contentH += rows[i].ActualHeight;          // 4 号行 = 拖拽手柄
                contentH += BrdReason.MinHeight + BrdReason.Margin.Bottom;  // 原因区最小 (~3 行)
                contentH += GridAi1Body.Margin.Top + GridAi1Body.Margin.Bottom;
                // The left panel's desired height plus 36 can override that sum, and the result is
                // rounded up with a floor of 160; for example, 143.2 becomes 160 and 231.4 becomes
                // 232.
                contentH = Math.Max(contentH, PnlAi1Left.DesiredSize.Height + 36);
                contentH = Math.Max(160, Math.Ceiling(contentH));
                // Reassigns only when the new value differs by at least one pixel, so sub-pixel
                // changes do not re-run row layout.
                if (Math.Abs(RowTop.MinHeight - contentH) >= 1)
                    RowTop.MinHeight = contentH;
            }
            catch { /* 尺寸事件期间容器未稳定, 下次变化再算 */ }
        }

        // 第一排固定住: 截图区和原因区内部各自滚动, 行高不再被子元素撑大
        private void SetTopRowHeight(double px)
        {
            // Sets a fixed pixel height; ApplyTopRowFixed then lifts the caps that ResetTopRow
            // sets, so the children fill the fixed row.
            RowTop.Height = new GridLength(px);
            ApplyTopRowFixed();
        }
        private void ApplyTopRowFixed()
        {
            // These uncapped values pair with ResetTopRow's 320 and 150; the two methods must be
            // changed together.
            ImgShot.MaxHeight = double.PositiveInfinity;   // 截图在较大的图片区里完整缩小显示
            SvReason.MaxHeight = double.PositiveInfinity;  // 原因区吃掉面板给的高度
            SvReason.VerticalAlignment = VerticalAlignment.Stretch;
        }

        // 恢复"贴身路线": 截图区窄高 320, 原因区最多 150, 面板随内容长短伸缩
        private void ResetTopRow()
        {
            // Auto height lets the row follow its content again; the MinHeight set by
            // Ai1Body_SizeChanged still applies.
            RowTop.Height = GridLength.Auto;
            ImgShot.MaxHeight = 320;
            SvReason.MaxHeight = 150;
            SvReason.VerticalAlignment = VerticalAlignment.Top;
        }

        // 拖动分割条结束后: 记录结果
        private void Splitter_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            // Splitters are told apart by their Tag string; a missing or unknown tag matches no
            // case, but the layout is still saved.
            switch ((sender as FrameworkElement)?.Tag as string)
            {
                case "news":
                    // Stored in pixels, unlike the column groups, because this column has a fixed
                    // pixel width.
                    _layout.NewsWidth = ColNews.ActualWidth;
                    break;
                case "ai1":
                    // Converts the current pixel widths to star ratios before Width.Value is read,
                    // so the saved numbers are fractions that sum to about 1.
                    NormalizeStars(ColAi1, ColShot);
                    _layout.Ai1Star = ColAi1.Width.Value;
                    _layout.ShotStar = ColShot.Width.Value;
                    break;
                case "top":
                    if (!RowTop.Height.IsAuto)
                        ApplyTopRowFixed();            // 被拖窄的视图仍可内部滚动
                    // An auto row is saved as 0 so the next load keeps it automatic; otherwise the
                    // actual pixel height is saved.
                    _layout.TopRowHeight = RowTop.Height.IsAuto ? 0 : RowTop.ActualHeight;
                    break;
                case "cards":
                    NormalizeStars(ColCard1, ColCard2, ColCard3);
                    _layout.Card1Star = ColCard1.Width.Value;
                    _layout.Card2Star = ColCard2.Width.Value;
                    _layout.Card3Star = ColCard3.Width.Value;
                    break;
            }
            SaveLayout();
        }

        // 把列宽按实际像素比例转换成星级比例: 重启后窗口宽度不同, 比例关系照样成立
        private static void NormalizeStars(params ColumnDefinition[] cols)
        {
            double total = 0;
            foreach (var c in cols) total += c.ActualWidth;
            // Returns unchanged when nothing has been measured yet, which avoids dividing by zero.
            if (total <= 0) return;
            foreach (var c in cols)
                c.Width = new GridLength(Math.Max(0.05, c.ActualWidth / total), GridUnitType.Star);
        }

        // 双击资讯栏 / 第一排之间的分割条 = 恢复这一块的默认大小
        private void NewsSplitter_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // 310 is the same default that ResetLayout_Click uses; storing 0 makes the next load
            // skip this column.
            ColNews.Width = new GridLength(310);
            _layout.NewsWidth = 0;
            SaveLayout();
        }

        private void TopRowSplitter_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ResetTopRow();
            _layout.TopRowHeight = 0;
            SaveLayout();
        }

        // 按钮 = 恢复全部默认布局并删除已保存的布局文件 (之后仍可继续拖)
        private void ResetLayout_Click(object sender, RoutedEventArgs e)
        {
            ColNews.Width = new GridLength(310);
            ColAi1.Width = new GridLength(2, GridUnitType.Star);
            ColShot.Width = new GridLength(1, GridUnitType.Star);
            ResetTopRow();
            ColCard1.Width = ColCard2.Width = ColCard3.Width = new GridLength(1, GridUnitType.Star);
            // A fresh object zeroes every field, so later saves carry only values changed after
            // the reset.
            _layout = new();
            // The file is deleted rather than saved; a failed delete is ignored and the old file
            // is loaded at the next start.
            try { if (File.Exists(LayoutFile)) File.Delete(LayoutFile); } catch { }
        }

        // ===== 点按钮或缩略图放大"AI 实时画面" =====
        private void ViewDetail_Click(object sender, RoutedEventArgs e)
        {
            ShowScreenshotPopup();
        }

        // 面板里那张缩略图本身就是按钮 (光标会变手形)
        private void ScreenshotPreview_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ShowScreenshotPopup();
        }

        private void ShowScreenshotPopup()
        {
            // The screenshot comes from the view model; without a MainViewModel DataContext this
            // is handled the same as having no screenshot yet.
            var src = (DataContext as MainViewModel)?.LatestScreenshot;
            if (src == null)
            {
                MessageBox.Show("还没有截图。AI 第一次分析后, 这里会显示它实际看到的多周期图。",
                    "AI 实时画面", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // 按图片比例开窗: 横图就开横窗, 竖图开竖窗, 不撑满屏幕比例
            double maxW = SystemParameters.WorkArea.Width * 0.9;
            double maxH = SystemParameters.WorkArea.Height * 0.9;
            double w = 1000, h = 640;
            // A bitmap sizes the window to its pixels plus 40 wide and 80 tall, capped at 90% of
            // the work area; other sources keep 1000 by 640. For example, a 1600x900 image on a
            // 1920x1040 work area gives 1640 by 936.
            if (src is BitmapSource bs)
            {
                w = Math.Min(bs.PixelWidth + 40, maxW);
                h = Math.Min(bs.PixelHeight + 80, maxH);
            }

            var win = new Window
            {
                Title = "AI 看到的实时画面 (点击图片或按 Esc 关闭)",
                Width = w, Height = h,
                Owner = Window.GetWindow(this),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = System.Windows.Media.Brushes.Black,
                Content = new Image
                {
                    Source = src, Stretch = System.Windows.Media.Stretch.Uniform,
                    Margin = new Thickness(8)
                }
            };
            // A left click anywhere in the window, or Esc, closes it; ShowDialog blocks until
            // then.
            win.MouseLeftButtonUp += (_, _) => win.Close();
            win.KeyDown += (_, k) => { if (k.Key == System.Windows.Input.Key.Escape) win.Close(); };
            win.ShowDialog();
        }
    }
}
