using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace AITradeController.Views
{
    /// <summary>
    /// VIP 锁定页 — 显示页面标题、锁定标题、简介、功能卡片和升级按钮。
    /// 调用形式:
    ///   Content = new VipLockPage("聊天", "✨ 量化 AI · 非凡版", "VIP 用户专属 ...",
    ///       features: new[] { new("💬", "和 AI 对话", "..."), ... });
    /// </summary>
    public partial class VipLockPage : UserControl
    {
        /// <summary>
        /// 单条功能 — Icon (emoji) / Title / Desc 三段卡片。
        /// </summary>
        public sealed record Feature(string Icon, string Title, string Desc);

        public VipLockPage(string pageTitle, string lockTitle, string description, Feature[]? features = null)
        {
            InitializeComponent();
            TxtPageTitle.Text = pageTitle;
            TxtTitle.Text = lockTitle;
            TxtDesc.Text = description;

            // With null or empty features, the list is not filled and keeps the visibility its
            // XAML gives it.
            if (features != null && features.Length > 0)
            {
                Features.ItemsSource = features;
                Features.Visibility = Visibility.Visible;
            }
        }

        private void Upgrade_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute hands the link to the default browser. Any launch failure is
                // swallowed, so the button simply does nothing.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://vendor-site.example/download.php?from=free",
                    UseShellExecute = true,
                });
            }
            catch
            {
                // 忽略
            }
        }
    }
}
