using AITradeController.Services;
using AITradeController.ViewModels;
using AITradeController.Views.ConfigPages;
using AITradeController.Views.Dialogs;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace AITradeController;

public partial class MainWindow : Window
{
    private MT5LockManager? _lockManager;

    public MainWindow()
    {
        InitializeComponent();
        // The pages are built before the safety check, so their constructors run even when startup
        // is then stopped.
        InitEditionPages();
        if (!SecurityCheck.IsSafe(out string? secReason))
        {
            MessageBox.Show("检测到不安全的运行环境,程序无法启动。\n\n请关闭调试/反编译相关工具后重试。\n(代码: " + secReason + ")",
                            "安全检查", MessageBoxButton.OK, MessageBoxImage.Warning);
            Application.Current.Shutdown();
            // Shutdown does not end this constructor, so return is needed to keep the disclaimer
            // and binding steps from running.
            return;
        }
        try
        {
            var disclaimer = new DisclaimerDialog();
            // ShowDialog returns a nullable bool, so only an explicit true goes on; closing the
            // dialog counts as refusal.
            if (disclaimer.ShowDialog() != true)
            {
                Application.Current.Shutdown();
                return;
            }
        }
        catch { }
        try
        {
            var (bridgeDir, binding) = ResolveBridgeDir();

            // Still empty (user cancel / 取消 / none found): create Documents folder so the app stays usable
            if (string.IsNullOrEmpty(bridgeDir))
            {
                // This fallback leaves the binding null, and it is never saved, so the next
                // startup resolves again.
                var docDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "TorravioAI", AppInfo.BridgeFolderName);
                Directory.CreateDirectory(docDir);
                bridgeDir = docDir;
            }

            // Acquire lock
            try
            {
                // If the lock cannot be taken, the app still runs and _lockManager stays null.
                if (Directory.Exists(bridgeDir))
                {
                    _lockManager = new MT5LockManager(bridgeDir);
                }
            }
            catch { }

            var bridge = new BridgeService(bridgeDir);
            var vm = new MainViewModel(bridge);
            vm.CurrentBinding = binding;
            DataContext = vm;
        }
        catch (Exception ex)
        {
            // Log to a file so crashed users can send us the error
            try
            {
                string logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "TorravioAI", "exe_error.log");
                Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
                File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] StartupError:\n{ex}\n\n");
            }
            catch { }
            // Show the actual error instead of silently aborting — gives users
            // something to screenshot for support
            MessageBox.Show($"启动时发生错误,程序仍可运行:\n\n{ex.Message}\n\n详情:\n{ex}",
                            AppInfo.StartupError, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // Release lock on close
        Closed += (_, _) => _lockManager?.Dispose();
    }

    private void InitEditionPages()
    {
        // Pages are instantiated once
        RiskHost.Content   = new AITradeController.Views.ConfigPages.RiskPage();
        ReviewHost.Content = new AITradeController.Views.ReviewPage();
        StudioHost.Content = new AITradeController.Views.StudioPage();
    }

    /// <summary>
    /// Modern flow: read binding cache first; rescan only when needed.
    /// Returns (BridgeDir, Binding). When BridgeDir is empty, no config available.
    /// </summary>
    private (string BridgeDir, MT5Binding? Binding) ResolveBridgeDir()
    {
        // 1. Try cached binding
        var cached = MT5BindingStore.Load();
        // A cached binding whose folder has vanished is skipped and a fresh scan follows.
        if (cached != null && Directory.Exists(cached.BridgeDir))
        {
            // Check for another exe holding the lock
            int existingPid = MT5LockManager.CheckExisting(cached.BridgeDir);
            // Zero means no other console holds the lock.
            if (existingPid != 0)
            {
                // Another console may still be running, warn the user
                if (MessageBox.Show(
                    $"已绑定的 MT5 实例正在被另一个 AI 控制台占用 (PID={existingPid})。\n\n" +
                    $"绑定: {cached.Label}\n\n" +
                    $"如继续启动,两个 exe 同时控制同一个 MT5 会造成配置冲突。\n\n" +
                    $"【是】继续 (强制接管)\n" +
                    $"【否】重新选择其他 MT5",
                    "MT5 已被占用", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
                {
                    // Cancelling this picker returns an empty folder, which sends the caller to
                    // the Documents fallback.
                    return PromptUserSelect();
                }
            }
            // Choosing Yes falls through and keeps the cached binding even though another console
            // holds it.
            try { Directory.CreateDirectory(cached.BridgeDir); } catch { }
            return (cached.BridgeDir, cached);
        }

        // 2. No binding cache -> first time, scan
        var instances = MT5PathFinder.ScanAllInstances(AppInfo.BridgeFolderName);
        if (instances.Count == 0)
        {
            MessageBox.Show(
                "未检测到任何 MT5 实例。\n" +
                "请确认 MT5 已正常安装并至少启动过一次。",
                "未找到 MT5",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            // An empty folder tells the constructor to use the Documents fallback.
            return ("", null);
        }

        if (instances.Count == 1)
        {
            // Only one instance -> bind automatically
            var only = instances[0];
            try { Directory.CreateDirectory(only.BridgeDir); } catch { }
            var b = MT5BindingStore.FromInstance(only);
            // Saving here means later startups take the cache path and skip the scan.
            MT5BindingStore.Save(b);
            return (only.BridgeDir, b);
        }

        // Multiple instances -> show picker dialog
        return PromptUserSelect();
    }

    private (string BridgeDir, MT5Binding? Binding) PromptUserSelect()
    {
        var dlg = new MT5SelectDialog();
        // Cancel or an empty selection gives an empty folder, so the caller falls back to
        // Documents.
        if (dlg.ShowDialog() != true || dlg.SelectedInstance == null)
        {
            return ("", null);
        }
        var chosen = dlg.SelectedInstance;
        try { Directory.CreateDirectory(chosen.BridgeDir); } catch { }
        var b = MT5BindingStore.FromInstance(chosen);
        // Saving makes the chosen instance the cached binding for later startups.
        MT5BindingStore.Save(b);
        return (chosen.BridgeDir, b);
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Subscribe to window state changes to fix maximized padding
        StateChanged += MainWindow_StateChanged;

        // Apply initial maximized state if loaded maximized
        FixMaximizedPadding();
        // Workaround: force restore+maximize after XAML is fully applied.
        // WindowStyle=None + WindowState=Maximized in XAML can fail to trigger
        // on some Windows setups; doing it in Loaded is more reliable.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // ApplicationIdle runs this after layout and rendering, once the XAML state has been
            // applied.
            if (WindowState != WindowState.Maximized)
            {
                WindowState = WindowState.Maximized;
            }
        }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    private void MainWindow_StateChanged(object? sender, EventArgs e)
    {
        FixMaximizedPadding();
    }

    private void FixMaximizedPadding()
    {
        // Compensate for WindowStyle=None canvas overflow in maximized mode.
        // Window.Padding does not add to outer position; use a margin on an outer panel instead.
        if (RootGrid != null)
        {
            // The icon shows the action the button will take next: restore when maximized,
            // maximize otherwise.
            if (WindowState == WindowState.Maximized)
            {
                RootGrid.Margin = new Thickness(0);
                MaximizeIcon.Kind = MaterialDesignThemes.Wpf.PackIconKind.WindowRestore;
            }
            else
            {
                RootGrid.Margin = new Thickness(0);
                MaximizeIcon.Kind = MaterialDesignThemes.Wpf.PackIconKind.WindowMaximize;
            }
        }
    }

    // Custom chrome (WindowStyle=None) does not respect multi-monitor work area in
    // maximized state. Hook WM_GETMINMAXINFO to do it ourselves.

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The window handle exists only from OnSourceInitialized on, so the hook cannot be added
        // earlier.
        var hwnd = new WindowInteropHelper(this).Handle;
        HwndSource.FromHwnd(hwnd)?.AddHook(WindowProc);
    }

    private IntPtr WindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_GETMINMAXINFO)
        {
            WmGetMinMaxInfo(hwnd, lParam);
            // Marking the message handled and returning zero keeps the default procedure from
            // replacing the values written below.
            handled = true;
        }
        return IntPtr.Zero;
    }

    private static void WmGetMinMaxInfo(IntPtr hwnd, IntPtr lParam)
    {
        var mmi = Marshal.PtrToStructure<MINMAXINFO>(lParam);
        // DEFAULTTONEAREST still yields a monitor when the window lies off every screen.
        var monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
        if (monitor != IntPtr.Zero)
        {
            // cbSize must be set before the call, or GetMonitorInfo rejects the struct.
            var monitorInfo = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
            if (GetMonitorInfo(monitor, ref monitorInfo))
            {
                var work = monitorInfo.rcWork;
                var monitorRect = monitorInfo.rcMonitor;
                // The position is relative to the monitor's own origin, e.g. a 48 px taskbar on
                // the left gives X = 48.
                mmi.ptMaxPosition.X = work.left - monitorRect.left;
                mmi.ptMaxPosition.Y = work.top - monitorRect.top;
                // A 1920x1080 monitor with a 40 px bottom taskbar gives a size of 1920x1040.
                mmi.ptMaxSize.X     = work.right - work.left;
                mmi.ptMaxSize.Y     = work.bottom - work.top;
                // Minimum drag size in device pixels, the same on every monitor.
                mmi.ptMinTrackSize.X = 960;
                mmi.ptMinTrackSize.Y = 600;
                // PtrToStructure returned a copy, so the changes must be written back to lParam.
                Marshal.StructureToPtr(mmi, lParam, true);
            }
        }
    }

    private const int WM_GETMINMAXINFO = 0x0024;
    private const uint MONITOR_DEFAULTTONEAREST = 2;

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X; public int Y; }
    [StructLayout(LayoutKind.Sequential)]
    private struct MINMAXINFO
    {
        public POINT ptReserved;
        public POINT ptMaxSize;
        public POINT ptMaxPosition;
        public POINT ptMinTrackSize;
        public POINT ptMaxTrackSize;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct RECT { public int left, top, right, bottom; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct MONITORINFO
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
    }

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr handle, uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);

    private void MinimizeBtn_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void MaximizeBtn_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e) => Close();
}
