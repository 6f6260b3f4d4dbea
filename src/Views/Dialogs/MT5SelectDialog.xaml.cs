/*
 * Lets the user pick a MetaTrader 5 instance and exposes it through SelectedInstance when the
 * dialog closes with DialogResult true. Refresh fills the list from
 * MT5PathFinder.ScanAllInstances, and rescans whenever Refresh_Click fires. A click on a list item
 * or its button, or a path from Browse_Click resolved by MT5PathFinder.FromManualPath, all lead to
 * SelectAndClose. That method asks MT5LockManager whether another process already holds the
 * instance, and asks the user to confirm before accepting it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using AITradeController.Services;

namespace AITradeController.Views.Dialogs;

/// <summary>
/// 让用户选 MetaTrader 5 安装实例
/// 自动扫描系统中带 Caopan_Bridge 的 MT5 实例,也可手动浏览选择
/// </summary>
public partial class MT5SelectDialog : Window
{
    /// <summary>
    /// Assigned only in SelectAndClose, just before DialogResult is set to true, so callers should
    /// read it only after ShowDialog returns true.
    /// </summary>
    public MT5Instance SelectedInstance { get; private set; }

    public MT5SelectDialog()
    {
        InitializeComponent();
        Refresh();
    }

    // 重新扫描 + 重新填充列表
    private void Refresh()
    {
        // The same folder name is passed to FromManualPath in Browse_Click, so scanned and
        // manually chosen instances are judged the same way.
        var instances = MT5PathFinder.ScanAllInstances(AppInfo.BridgeFolderName);

        InstancesList.ItemsSource = instances;
        CountText.Text = instances.Count.ToString();
    }

    private void Item_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is Border b && b.Tag is MT5Instance inst)
            SelectAndClose(inst);
    }

    private void SelectBtn_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button b && b.Tag is MT5Instance inst)
            SelectAndClose(inst);
        // Marks the routed click as handled so that ancestor elements do not process it as well.
        e.Handled = true;
    }

    /// <summary>
    /// 確認選擇前檢查:
    ///   如果目標 MT5 實例被另一個控制台實例占用,
    ///   弹窗二次确认,避免两个 exe 同时控制同一个 MT5 → 配置冲突
    /// </summary>
    private void SelectAndClose(MT5Instance inst)
    {
        // Instances without a bridge folder skip the lock check and are accepted at once.
        if (inst.HasBridge)
        {
            int existingPid = MT5LockManager.CheckExisting(inst.BridgeDir);
            // A return of 0 means no other holder was found; any other value is shown to the user
            // as the holding process id.
            if (existingPid != 0)
            {
                var r = MessageBox.Show(
                    $"检测到此 MT5 已被另一个 AI 控制台实例占用 (PID={existingPid})。\n\n" +
                    $"如果你确认那个 exe 已经关闭,可以继续绑定。\n" +
                    $"否则两个 exe 同时控制同一个 MT5 会造成配置冲突。\n\n" +
                    $"是否继续?",
                    "MT5 已被占用",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning);
                // Any answer other than Yes leaves SelectedInstance unchanged and keeps the dialog
                // open.
                if (r != MessageBoxResult.Yes) return;
            }
        }

        SelectedInstance = inst;
        DialogResult = true;
        Close();
    }

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        Refresh();
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var d = new Microsoft.Win32.OpenFileDialog
        {
            Title = "选择 MT5 的 terminal64.exe (或 MT5 安装目录里任一文件)",
            Filter = "MT5 主程序 (terminal*.exe)|terminal64.exe;terminal.exe|所有文件 (*.*)|*.*",
            CheckFileExists = false,
            ValidateNames = false,
            FileName = "terminal64.exe",
        };
        // ShowDialog returns a nullable bool; only an explicit true continues.
        if (d.ShowDialog(this) != true) return;

        var inst = MT5PathFinder.FromManualPath(d.FileName, AppInfo.BridgeFolderName);
        // Null means no MT5 data directory could be derived from the chosen path, so nothing is
        // selected and the dialog stays open.
        if (inst == null)
        {
            MessageBox.Show(
                "未能识别 MT5 数据目录。\n\n请确保你选的是 MT5 安装目录里的文件,目录里应该包含 MQL5 子文件夹。",
                "无法识别",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        SelectAndClose(inst);
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
