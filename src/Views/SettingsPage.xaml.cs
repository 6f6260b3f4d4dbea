/*
 * Resets stored application state by deleting files, then reports which deletions worked and which
 * failed. Login and MT5-binding files sit next to the executable, located through GetExeDir.
 * Business config files sit in the bridge directory, read from the page's DataContext when it is a
 * MainViewModel. Each click handler creates its own deleted and failed lists, passes them to
 * SafeDelete for every file, and then turns them into a message box. The full reset asks for
 * confirmation twice, clears both locations, and then shuts the application down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace AITradeController.Views
{
    public partial class SettingsPage : UserControl
    {
        public SettingsPage()
        {
            InitializeComponent();
        }

        // ===== 关键工具:exe 所在目录(与系统环境变量、项目位置完全无关)=====
        private static string GetExeDir()
        {
            // Any exception from reading ProcessPath is swallowed so the BaseDirectory fallback
            // still runs. An empty path, or a path with no directory part, also falls through to
            // that fallback.
            try
            {
                // 方案 A:用 ProcessPath——几乎总是真实 exe 路径
                string exePath = Environment.ProcessPath;
                if (!string.IsNullOrEmpty(exePath))
                {
                    string d = Path.GetDirectoryName(exePath);
                    if (!string.IsNullOrEmpty(d)) return d;
                }
            }
            catch { }

            // 方案 B:回退到 BaseDirectory(也是 exe 所在)
            return AppContext.BaseDirectory;
        }

        // 获取当前 MT5 bridge 目录(用于清除 config.json / status.json)
        private string? GetBridgePath()
        {
            try
            {
                // When DataContext is null or not a MainViewModel, vm is null and the method
                // returns null. Callers treat a null or empty result as having no bridge
                // directory.
                var vm = DataContext as ViewModels.MainViewModel;
                return vm?.BridgePath;
            }
            catch { return null; }
        }

        // ===== 工具方法 =====
        private static bool SafeDelete(string path, List<string> deleted, List<string> failed)
        {
            try
            {
                // A file that does not exist is counted as success but is added to neither list.
                // Running the same reset twice therefore reports "(无文件需要清除)" the second time.
                if (File.Exists(path))
                {
                    File.Delete(path);
                    deleted.Add(Path.GetFileName(path));
                    return true;
                }
                return true; // 文件本来就不存在,不算失败
            }
            catch (Exception ex)
            {
                // Each failure entry is the file name followed by the exception message in
                // parentheses, so the user can see why that particular file stayed.
                failed.Add(Path.GetFileName(path) + " (" + ex.Message + ")");
                return false;
            }
        }

        // ==================== 1. 清除登录 ====================
        private void ResetAuth_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(
                "确认清除当前 VIP 登录?\n\n" +
                "清除后,下次启动需要重新输入 VIP 账号和密码。\n" +
                "模型/API Key 等业务配置不受影响。",
                "确认操作", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            var deleted = new List<string>();
            var failed = new List<string>();
            string dir = GetExeDir();
            // Both auth.dat and auth.json are removed, and either one may already be absent
            // without causing a failure.
            SafeDelete(Path.Combine(dir, "auth.dat"), deleted, failed);
            SafeDelete(Path.Combine(dir, "auth.json"), deleted, failed);

            ShowResult("VIP 登录已清除", deleted, failed, requireRestart: true);
        }

        // ==================== 2. 清除 MT5 绑定 ====================
        private void ResetMT5Binding_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(
                "确认清除 MT5 绑定?\n\n" +
                "清除后,下次启动会弹出 MT5 实例选择窗口让你重新选。\n" +
                " VIP 登录和业务配置不受影响。",
                "确认操作", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            var deleted = new List<string>();
            var failed = new List<string>();
            string dir = GetExeDir();
            SafeDelete(Path.Combine(dir, "mt5_binding.json"), deleted, failed);

            ShowResult("MT5 绑定已清除", deleted, failed, requireRestart: true);
        }

        // ==================== 3. 清除业务配置 ====================
        private void ResetConfig_Click(object sender, RoutedEventArgs e)
        {
            // The bridge directory is checked before the confirmation dialog, so the user is never
            // asked to confirm deleting files in a folder that cannot be found.
            string? bridgePath = GetBridgePath();
            if (string.IsNullOrEmpty(bridgePath) || !Directory.Exists(bridgePath))
            {
                MessageBox.Show("找不到 MT5 桥目录, 请先绑定 MT5 实例。",
                    "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (MessageBox.Show(
                "确认清除业务配置?\n\n" +
                "将清除以下文件:\n" +
                "  • config.json (模型/API Key/提示词/止盈止损等)\n" +
                "  • status.json (EA 状态缓存)\n" +
                "  • ai_log.jsonl (AI 工作日志)\n\n" +
                "下次启动需要重新填模型和 API Key。\n" +
                " VIP 登录和 MT5 绑定保留。",
                "确认操作", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            var deleted = new List<string>();
            var failed = new List<string>();
            SafeDelete(Path.Combine(bridgePath, "config.json"), deleted, failed);
            SafeDelete(Path.Combine(bridgePath, "status.json"), deleted, failed);
            SafeDelete(Path.Combine(bridgePath, "ai_log.jsonl"), deleted, failed);

            ShowResult("业务配置已清除", deleted, failed, requireRestart: true);
        }

        // ==================== 4. 完全重置 ====================
        private void ResetAll_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(
                "⚠ 警告: 完全重置 (恢复出厂) ⚠\n\n" +
                "将清除以下全部内容:\n" +
                "  • VIP 登录凭据 (auth.dat)\n" +
                "  • MT5 绑定 (mt5_binding.json)\n" +
                "  • 业务配置 (config.json, status.json, ai_log.jsonl)\n\n" +
                "清除后程序会自动关闭, 下次启动从空白状态开始。\n\n" +
                "确认继续吗?",
                "危险操作", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            // 二次确认(防止误点)
            if (MessageBox.Show("最后确认: 此操作不可撤销,真的要全部重置吗?",
                "再次确认", MessageBoxButton.YesNo, MessageBoxImage.Stop) != MessageBoxResult.Yes)
                return;

            var deleted = new List<string>();
            var failed = new List<string>();

            // The exe-directory files are deleted first and do not depend on the bridge lookup
            // below, so they are cleared even when no bridge is bound.
            string dir = GetExeDir();

            // exe 所在目录的文件
            SafeDelete(Path.Combine(dir, "auth.dat"), deleted, failed);
            SafeDelete(Path.Combine(dir, "auth.json"), deleted, failed);
            SafeDelete(Path.Combine(dir, "mt5_binding.json"), deleted, failed);

            // MT5 bridge 目录的业务文件
            string? bridgePath = GetBridgePath();
            // Unlike ResetConfig_Click, a missing bridge directory does not stop the full reset.
            // In that case only the exe-directory files are cleared, and the final message does
            // not mention that the bridge files were skipped.
            if (!string.IsNullOrEmpty(bridgePath) && Directory.Exists(bridgePath))
            {
                SafeDelete(Path.Combine(bridgePath, "config.json"), deleted, failed);
                SafeDelete(Path.Combine(bridgePath, "status.json"), deleted, failed);
                SafeDelete(Path.Combine(bridgePath, "ai_log.jsonl"), deleted, failed);
            }

            // The message is built here instead of through ShowResult because it always ends with
            // the shutdown notice. Its icon stays Information even when the failed list has
            // entries.
            MessageBox.Show(
                "完全重置完成!\n\n" +
                (deleted.Count > 0 ? "已清除: \n  " + string.Join("\n  ", deleted) + "\n\n" : "(无文件需要清除)\n\n") +
                (failed.Count > 0 ? "失败:\n  " + string.Join("\n  ", failed) + "\n\n" : "") +
                "程序即将关闭,请手动重新启动。",
                "完成", MessageBoxButton.OK, MessageBoxImage.Information);

            // MessageBox.Show blocks until the user presses OK, so the application shuts down only
            // after the result has been read.
            Application.Current.Shutdown();
        }

        // ===== 统一的结果提示 =====
        private void ShowResult(string title, List<string> deleted, List<string> failed, bool requireRestart)
        {
            // For example, title "MT5 绑定已清除" with deleted ["mt5_binding.json"], no failures and
            // requireRestart true produces "MT5 绑定已清除!", a blank line, "已清除文件:", an indented
            // "mt5_binding.json", and then the restart hint after another blank line.
            string msg = title + "!\n\n" +
                (deleted.Count > 0 ? "已清除文件:\n  " + string.Join("\n  ", deleted) : "(无文件需要清除)") +
                (failed.Count > 0 ? "\n\n失败:\n  " + string.Join("\n  ", failed) : "") +
                (requireRestart ? "\n\n建议重启程序使更改完全生效。" : "");

            // The icon switches to Warning as soon as at least one deletion failed, even if other
            // files were cleared.
            MessageBox.Show(msg, "完成", MessageBoxButton.OK,
                failed.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }
    }
}
