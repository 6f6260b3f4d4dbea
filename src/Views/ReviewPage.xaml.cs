/*
 * Drives the trade review page, which has two halves. The first loads archived orders from the
 * archive root exposed by the main view model and lets the user tick up to eight of them. It then
 * runs an AI review on a background task; the result goes to the report card, is saved as a
 * timestamped JSON file and is handed to the chat as context. The second is a chat panel backed by
 * one lazily created ReviewChatService that keeps several sessions and sends each question with a
 * digest of orders and prompt performance. Each reply is scanned for rewritten prompts or a SETUP
 * block, which the user can apply to the configuration and save. While work is in flight, _running
 * and _chatBusy turn the review and send buttons into cancel buttons, and _loadingSessionList and
 * _loadingReportList mute selection handlers while the combo boxes are refilled.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using AITradeController.Services;
using AITradeController.ViewModels;
using MaterialDesignThemes.Wpf;

namespace AITradeController.Views;

/// <summary>
/// "交易复盘" 页: 列出决策目录里的订单 -> 勾选 -> AI 复盘 -> 可一键诊断
/// + 历史 prompt 版本对比直接指点修改提示词
/// </summary>
public partial class ReviewPage : UserControl
{
    // 复盘页面设置 (复盘用模型 + 订单列宽度)
    private static readonly string SettingsFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "CaopanAI", "review_settings.json");

    /// <summary>
    /// The limit is enforced twice: OrderCheck_Click unticks the box that pushed the count past it,
    /// and BtnReview_Click still takes at most this many ticked orders.
    /// </summary>
    private const int MaxSelectable = 8;     // 一次复盘最多 8 笔 (控制 token 费用)
    /// <summary>
    /// The order list binds to this filtered copy of _all, which ApplyFilter rebuilds, so the tick
    /// state lives on the shared ReviewOrder objects and not in the list itself.
    /// </summary>
    private readonly ObservableCollection<ReviewOrder> _visible = new();
    private List<ReviewOrder> _all = new();
    /// <summary>
    /// True from the start of a review until its finally block; while it is set the review button
    /// acts as cancel and UpdateReviewButton leaves its text alone.
    /// </summary>
    private bool _running;
    private CancellationTokenSource? _reviewCts;   // 进行中的复盘可以点【取消复盘】中断

    // 订单列宽度, 拖动分隔条可调 (会记住)
    private double _ordersWidth;

    // 多会话聊天: 切换 = 载入另一个会话
    private ReviewChatService? _chat;
    /// <summary>
    /// ChatList shows these bubbles; a handler attached in the constructor toggles the empty-chat
    /// placeholder whenever this collection changes.
    /// </summary>
    private readonly ObservableCollection<ChatBubble> _bubbles = new();
    private bool _chatBusy;
    private CancellationTokenSource? _chatCts;          // 进行中的提问可以强行取消 (取消一直转圈的"发送")
    private bool _loadingSessionList;                   // 装载下拉框时不触发切换
    /// <summary>
    /// These pending items are replaced only when a newer reply contains blocks, so an older
    /// proposal stays applicable until ClearPendingBlocks or a successful apply resets it.
    /// </summary>
    private List<(string Name, string Prompt)> _pendingPrompts = new(); // 助手最近一条回复里给出的改后全文
    private ChatSetupBlock? _pendingSetup;              // 助手最近一条回复里给出的完整配置 (改周期/增删模板)
    /// <summary>
    /// Empty means no report; SetReportForChat keeps this value and the visibility of the
    /// ask-about-report panel in step.
    /// </summary>
    private string _reportForChat = "";                 // 报告区的最新复盘报告 (带进聊天上下文)

    // 报告历史: 决策档案\review_reports\report_*.json, 复盘结束/载入历史报告时刷新下拉框
    private bool _loadingReportList;

    public ReviewPage()
    {
        InitializeComponent();
        LstOrders.ItemsSource = _visible;
        ChatList.ItemsSource = _bubbles;
        // The handler is attached before any bubble exists, so the placeholder follows every Add,
        // Remove and Clear from here on.
        _bubbles.CollectionChanged += (_, _) =>
            PnlChatEmpty.Visibility = _bubbles.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Settings load after InitializeComponent because they write into TxtReviewModel and
        // ColOrders.
        LoadSettings();

        // 页面每次切到前台刷新一下
        IsVisibleChanged += (_, e) =>
        {
            // Only the change to visible triggers a reload, and hiding does nothing; this picks up
            // orders written meanwhile and creates the chat once an archive root exists.
            if (e.NewValue is bool b && b)
            {
                RefreshOrders();
                EnsureChat();
                RefreshReportHistory();
            }
        };
    }

    // ============ 多会话聊天: 历史会话列表 ============

    private ReviewChatService? EnsureChat()
    {
        // The service is created once per page, and later calls reuse it even if the archive root
        // changes.
        if (_chat != null) return _chat;
        var root = Vm?.Archive?.RootDir;
        // Without an archive root there is no chat, and callers treat null as "assistant
        // unavailable".
        if (string.IsNullOrEmpty(root)) return null;
        _chat = new ReviewChatService(root, false);
        RefreshSessionList();
        return _chat;
    }

    private void LoadSettings()
    {
        try
        {
            // A missing file leaves the XAML defaults, and any read or parse error is swallowed by
            // the empty catch, so a corrupt file also means defaults.
            if (!File.Exists(SettingsFile)) return;
            using var doc = JsonDocument.Parse(File.ReadAllText(SettingsFile));
            if (doc.RootElement.TryGetProperty("reviewModel", out var rm))
                TxtReviewModel.Text = rm.GetString() ?? "";
            // Widths below 260 are ignored and larger ones are capped at 700; for example a stored
            // 900 gives a 700-pixel column, while a stored 200 keeps the XAML width and leaves
            // _ordersWidth at 0.
            if (doc.RootElement.TryGetProperty("ordersWidth", out var ow) && ow.TryGetDouble(out var w) && w >= 260)
            {
                _ordersWidth = Math.Min(700, w);
                ColOrders.Width = new GridLength(_ordersWidth);
            }
        }
        catch { }
    }

    // 保存复盘页面设置 (复盘用模型和订单列宽度); 只挂 LostFocus, 不在每次按键时写文件

    private void SaveSettings()
    {
        try
        {
            // Both values are written on every save, so saving from the model box also rewrites
            // the last known column width, which is 0 if none was set or loaded; write failures
            // are swallowed.
            File.WriteAllText(SettingsFile, JsonSerializer.Serialize(new
            {
                reviewModel = TxtReviewModel.Text.Trim(),
                ordersWidth = _ordersWidth,
            }));
        }
        catch { }
    }

    private void TxtReviewModel_LostFocus(object sender, RoutedEventArgs e) => SaveSettings();   // ← 点出去才存

    private void OrdersSplitter_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        // The width is read after the drag ends, so the saved value is the column's real laid-out
        // width, which LoadSettings later clamps to 260–700.
        _ordersWidth = ColOrders.ActualWidth;
        SaveSettings();
    }

    /// <summary>
    /// This is null until DataContext is a MainViewModel, and most actions below return early in
    /// that case.
    /// </summary>
    private MainViewModel? Vm => DataContext as MainViewModel;

    /// <summary>
    /// A fresh ReviewDataService is built on each call from the current archive root, so no reader
    /// outlives a change of bound instance; null means nothing is bound.
    /// </summary>
    private ReviewDataService? Data()
    {
        var root = Vm?.Archive?.RootDir;
        return string.IsNullOrEmpty(root) ? null : new ReviewDataService(root);
    }

    // ============ 左侧: 订单列表 ============

    private void RefreshOrders()
    {
        try
        {
            // Ticks are remembered by ticket number because LoadOrders returns new objects;
            // without this step a refresh would drop the user's selection.
            var prevSelected = new HashSet<long>(_all.Where(o => o.IsSelected).Select(o => o.Ticket));
            // A null data service yields an empty list instead of an error.
            _all = Data()?.LoadOrders() ?? new List<ReviewOrder>();
            if (prevSelected.Count > 0)
                foreach (var o in _all)
                    if (prevSelected.Contains(o.Ticket)) o.IsSelected = true;
            ApplyFilter();
        }
        catch (Exception ex)
        {
            // If loading throws, the assignment never happens, so _all keeps its previous contents
            // and only the status line reports the error.
            TxtStatus.Text = $"读取档案失败: {ex.Message}";
        }
    }

    private void ApplyFilter()
    {
        if (TxtOrderListTitle == null || TglLossOnly == null) return;   // 还没初始化完表格
        var lossOnly = TglLossOnly.IsChecked == true;
        // The whole collection is rebuilt in the order of _all; with the loss filter on and, say,
        // 3 losing orders out of 10, the title shows 3 of 10.
        _visible.Clear();
        foreach (var o in _all.Where(o => !lossOnly || o.IsLoss))
            _visible.Add(o);
        TxtOrderListTitle.Text = lossOnly ? $"订单档案 (亏损单 {_visible.Count} 笔 / 共 {_all.Count} 笔)" : $"订单档案 (共 {_visible.Count} 笔)";
        if (_all.Count == 0)
            TxtStatus.Text = "暂无订单档案 (从启用决策档案后的新订单开始记录)";
        UpdateReviewButton();
    }

    private void BtnRefresh_Click(object sender, RoutedEventArgs e) => RefreshOrders();

    private void Filter_Changed(object sender, RoutedEventArgs e) => ApplyFilter();

    private void OrderCheck_Click(object sender, RoutedEventArgs e)
    {
        // The count runs over _all and not _visible, so ticks hidden by the loss filter still
        // count toward the limit.
        var selectedCount = _all.Count(o => o.IsSelected);
        // The box has already been toggled when this runs, so a ninth tick gives a count of 9 and
        // is undone here; unticking never trips the check.
        if (selectedCount > MaxSelectable)
        {
            // 超限就把刚点击的这个取消掉
            if (sender is CheckBox cb && cb.DataContext is ReviewOrder o)
            {
                o.IsSelected = false;
                TxtStatus.Text = $"一次最多选 {MaxSelectable} 笔 (控制 API 费用)";
            }
        }
        UpdateReviewButton();
    }

    private void UpdateReviewButton()
    {
        if (_running) return;
        var n = _all.Count(o => o.IsSelected);
        TxtReviewBtn.Text = n > 0 ? $"开始 AI 复盘 (已选 {n} 笔)" : "开始 AI 复盘";
    }

    // ============ AI 复盘 ============

    private async void BtnReview_Click(object sender, RoutedEventArgs e)
    {
        // A second click during a review only requests cancellation; the catch and finally blocks
        // below restore the button once the task stops.
        if (_running)
        {
            _reviewCts?.Cancel();
            TxtReviewBtn.Text = "正在取消...";
            return;
        }
        var vm = Vm;
        var data = Data();
        if (vm == null || data == null)
        {
            TxtStatus.Text = "尚未绑定 MT5 实例, 没有可用的决策档案";
            return;
        }
        if (vm.Config == null)
        {
            TxtStatus.Text = "配置未加载, 无法调用 AI";
            return;
        }

        // Take keeps the order of _all, so if more than MaxSelectable were ticked only the first
        // eight would be reviewed.
        var selected = _all.Where(o => o.IsSelected).Take(MaxSelectable).ToList();
        if (selected.Count == 0)
        {
            TxtStatus.Text = "请先在左侧勾选要复盘的订单";
            return;
        }

        _running = true;
        _reviewCts = new CancellationTokenSource();
        var ct = _reviewCts.Token;
        TxtReviewBtn.Text = "取消复盘";
        SwitchTab(showReport: true);            // 复盘进行中 / 出结果时自动弹到报告
        // Clearing the chat report hides the ask panel, so nobody asks about a report that is
        // about to be replaced.
        SetReportForChat("");                   // 旧报告作废, 复盘出新结果再结合到聊天上下文
        var reviewModel = TxtReviewModel.Text.Trim();
        // If the review-model box is empty, the display falls back to AI-1's model name, but the
        // raw and possibly empty text is what goes to the review service.
        var modelName = string.IsNullOrWhiteSpace(reviewModel) ? (vm.Config.Ai1?.Model ?? "") : reviewModel;
        TxtReport.Text = $"分析中, 请稍候...\n\n复盘 {selected.Count} 笔订单, 模型 {modelName}。\n" +
                         "慢模型 (如 gpt-5.x) 整套复盘可能要 3-8 分钟; 想快一点可在工具栏【复盘模型】里填一个响应快的模型。\n" +
                         "进行中随时可点【取消复盘】。";

        var sw = Stopwatch.StartNew();
        // Tick and the progress callback both capture phase; it is written only on the UI thread
        // via Dispatcher.BeginInvoke, so the timer and progress updates never race.
        string phase = "读取档案与截图...";
        void Tick()
        {
            TxtStatus.Text = $"AI 复盘中 {(int)sw.Elapsed.TotalSeconds} 秒 · {phase}";
        }
        // The one-second timer keeps the elapsed seconds moving even when no progress arrives, and
        // the immediate Tick call shows 0 seconds at once.
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) => Tick();
        timer.Start();
        Tick();

        try
        {
            // The bridge directory is captured on the UI thread before the background task starts.
            var bridgeDir = vm.Bridge?.BridgeDir ?? "";
            var report = await Task.Run(async () =>
            {
                // Contexts and outcomes are built in the same order as selected, so index i of
                // each belongs to selected[i], which the screenshot loop below depends on.
                var contexts = selected.Select(data.LoadContext).ToList();
                for (int i = 0; i < selected.Count; i++) ReviewDataService.PreferCycleScreenshot(selected[i], contexts[i]);
                var promptVersions = BuildPromptVersions(data, selected, vm);
                var outcomes = selected.Select(o => ReviewDataService.BuildPostCloseOutcome(o, bridgeDir, 30))
                                       .ToList();                                 // 离场后 N 分钟实际走势 → 离场判断评分
                var service = new AiReviewService();
                // Progress strings from the worker are marshalled to the dispatcher before they
                // touch phase and the status text.
                return await service.RunReviewAsync(
                    vm.Config, selected, contexts, promptVersions, reviewModel, outcomes,
                    p => Dispatcher.BeginInvoke(() => { phase = p; Tick(); }), ct);
            }, ct).ConfigureAwait(true);

            var header = $"复盘时间: {DateTime.Now:yyyy-MM-dd HH:mm}\n" +
                         $"复盘订单: {string.Join(", ", selected.Select(o => "#" + o.Ticket))}\n" +
                         $"模型: {modelName}   用时 {(int)sw.Elapsed.TotalSeconds} 秒\n\n";
            TxtReport.Text = header + report;
            TxtStatus.Text = "✅ 复盘完成, 已存档, 可在报告下方直接提问";
            // The new report becomes the current session's chat context and the pending report for
            // the ask box; it is then saved, which also selects it in the history list.
            EnsureChat()?.SetReportContext(TxtReport.Text);
            SetReportForChat(TxtReport.Text);
            SaveReport(selected.Select(o => o.Ticket).ToList(), TxtReport.Text);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            TxtReport.Text = $"已取消本次复盘 (等了 {(int)sw.Elapsed.TotalSeconds} 秒)。\n\n" +
                             "如果是因为太慢: 在工具栏【复盘模型】里填一个响应快的模型再试, 复盘用 AI-1 的密钥和中转, 只换模型名即可。";
            TxtStatus.Text = "已取消复盘";
        }
        catch (Exception ex)
        {
            // Timeout messages are shown as they are, and every other error goes through
            // NetDiag.Explain.
            var msg = ex is TimeoutException ? ex.Message : NetDiag.Explain(ex);
            TxtReport.Text = $"复盘失败 (用时 {(int)sw.Elapsed.TotalSeconds} 秒, 模型 {modelName}):\n\n{msg}";
            TxtStatus.Text = "❌ 复盘失败";
        }
        finally
        {
            // This runs on success, cancel and failure alike, so the button always gets its normal
            // label back and a new review can start.
            timer.Stop();
            _reviewCts?.Dispose();
            _reviewCts = null;
            _running = false;
            UpdateReviewButton();
        }
    }

    /// <summary>
    /// 按 prompt 版本对比战绩
    ///
    /// 这次复盘的订单可能横跨多个 prompt 版本 (改了提示词之后出新单),
    /// AI-1/AI-2 是按不同的提示词分析的, 要把每个组对应的实际生效提示词都交给它。
    /// </summary>
    private static List<PromptVersionBlock> BuildPromptVersions(
        ReviewDataService data, List<ReviewOrder> selected, MainViewModel vm)
    {
        var blocks = new List<PromptVersionBlock>();
        // Orders without a prompt hash share the empty-string key.
        foreach (var grp in selected.GroupBy(o => o.PromptHash ?? ""))
        {
            var (a1, a2, _) = data.LoadPrompt(grp.Key);
            // A blank archived AI-1 text counts as "this version was not archived", whatever AI-2
            // holds.
            bool isArchived = !string.IsNullOrWhiteSpace(a1);
            if (!isArchived)
            {
                // 没有存档就拿当前配置兜底
                a1 = vm.Config?.Prompts?.Ai1Content ?? "";
                a2 = vm.Config?.Prompts?.Ai2Content ?? "";
            }
            // Labels use the first six characters of the hash, so "abcdef1234" is shown as "版本
            // abcdef", and shorter keys are used whole.
            var label = isArchived
                ? "版本 " + grp.Key[..Math.Min(6, grp.Key.Length)]
                : "当前配置(该批订单未存档提示词版本)";
            // Groups can share a label: every unarchived group maps to the one current-config
            // label, and hashes with the same first six characters collide too. Their tickets are
            // merged into one block so the prompt text is not repeated.
            var existing = blocks.FirstOrDefault(b => b.Label == label);
            if (existing != null)
                existing.Tickets.AddRange(grp.Select(o => o.Ticket));
            else
                blocks.Add(new PromptVersionBlock
                {
                    Label = label, Ai1 = a1, Ai2 = a2,
                    Tickets = grp.Select(o => o.Ticket).ToList()
                });
        }

        // 当前在用的 AI-1 提示词不在任何块里 (成交后改过提示词), 单独追加一块, 修改建议针对现行版本
        var curA1 = (vm.Config?.Prompts?.Ai1Content ?? "").Trim();
        // An extra block with no tickets is added only when the current AI-1 text is non-empty, no
        // block already holds it after trimming, and no block is the current-config fallback.
        if (!blocks.Any(b => b.Label.StartsWith("当前配置") || b.Ai1.Trim() == curA1) && curA1 != "")
        {
            blocks.Add(new PromptVersionBlock
            {
                Label = "当前在用(这批订单成交后提示词已改过, 修改建议请针对此版)",
                Ai1 = curA1,
                Ai2 = (vm.Config?.Prompts?.Ai2Content ?? "").Trim(),
                Tickets = new List<long>(),
            });
        }
        return blocks;
    }

    // ============ 复盘报告历史 ============

    private string? ReportsDir()
    {
        var root = Vm?.Archive?.RootDir;
        return string.IsNullOrEmpty(root) ? null : Path.Combine(root, "review_reports");
    }

    /// <summary>
    /// 复盘结束把本次报告连订单号一起存到 {档案目录}\review_reports\report_*.json,
    /// 留档以便日后对比"什么改动效果更好"。存完刷新报告历史下拉框。
    /// </summary>
    private void SaveReport(List<long> tickets, string text)
    {
        try
        {
            var dir = ReportsDir();
            if (dir == null) return;
            Directory.CreateDirectory(dir);
            // The file name embeds a timestamp down to the second, so names sort chronologically
            // as plain strings.
            var file = Path.Combine(dir, $"report_{DateTime.Now:yyyyMMdd_HHmmss}.json");
            var json = JsonSerializer.Serialize(
                new { time = DateTime.Now.ToString("yyyy-MM-dd HH:mm"), tickets, text },
                new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });   // 让中文 / 和 " 不会写成 \u4f60 这种转义
            File.WriteAllText(file, json);
            // Passing the new path selects it in the combo box, and the selection handler ignores
            // this because _loadingReportList is still set at that point.
            RefreshReportHistory(file);
        }
        catch { }
    }

    private void RefreshReportHistory(string? selectFile = null)
    {
        try
        {
            // The flag stays set until finally, so Clear and the reselect below do not trigger
            // CmbReportHistory_SelectionChanged.
            _loadingReportList = true;
            CmbReportHistory.Items.Clear();
            var dir = ReportsDir();
            if (dir == null || !Directory.Exists(dir))
            {
                CmbReportHistory.Visibility = Visibility.Collapsed;
                return;
            }
            // Sorting the yyyyMMdd_HHmmss names in descending string order puts the newest first,
            // and only the 50 newest are listed.
            var files = Directory.GetFiles(dir, "report_*.json")
                .OrderByDescending(f => f)
                .Take(50)
                .ToList();
            CmbReportHistory.Visibility = files.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            foreach (var f in files)
            {
                // The fallback label is the timestamp part of the file name; when the JSON parses,
                // it is replaced by the stored time and ticket count, such as "<time>  (3 笔)".
                var name = Path.GetFileNameWithoutExtension(f).Replace("report_", "");
                try
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(f));
                    var root = doc.RootElement;
                    var time = root.TryGetProperty("time", out var tm) ? tm.GetString() : name;
                    var count = root.TryGetProperty("tickets", out var tk) && tk.ValueKind == JsonValueKind.Array
                        ? tk.GetArrayLength() : 0;
                    name = $"{time}  ({count} 笔)";
                }
                catch { }
                CmbReportHistory.Items.Add(new ComboBoxItem { Content = name, Tag = f });
            }
            if (selectFile != null)
                CmbReportHistory.SelectedItem = CmbReportHistory.Items.OfType<ComboBoxItem>()
                    .FirstOrDefault(i => (string?)i.Tag == selectFile);
        }
        catch { }
        finally
        {
            _loadingReportList = false;
        }
    }

    private void CmbReportHistory_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingReportList || _running) return;   // 刷新下拉框 / 复盘进行中 都不触发载入
        // Tag holds the full file path set in RefreshReportHistory.
        if (CmbReportHistory.SelectedItem is not ComboBoxItem item || item.Tag is not string file) return;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(file));
            var text = doc.RootElement.TryGetProperty("text", out var t) ? t.GetString() ?? "" : "";
            SwitchTab(showReport: true);        // 看历史报告 = 到报告标签
            TxtReport.Text = text;
            EnsureChat()?.SetReportContext(text);   // 载入历史报告 = 切换聊天上下文 (老会话仍可继续问旧报告)
            SetReportForChat(text);
            TxtStatus.Text = "已载入历史复盘报告";
        }
        catch (Exception ex)
        {
            TxtStatus.Text = $"读取报告失败: {ex.Message}";
        }
    }

    // ============ 一键诊断 (不调外部 AI) ============

    private void BtnIdle_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var data = Data();
            if (data == null) return;
            SwitchTab(showReport: true);        // 诊断结果出在报告标签, 点了就跳过去
            TxtReport.Text = data.BuildIdleDiagnosis(3);
            // Diagnosis and statistics output feeds the chat context just like an AI review, so
            // the ask box can question it too.
            SetReportForChat(TxtReport.Text);   // 结合聊天
            TxtStatus.Text = "";
        }
        catch (Exception ex)
        {
            TxtStatus.Text = $"诊断失败: {ex.Message}";
        }
    }

    private void BtnPerf_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var data = Data();
            if (data == null) return;
            SwitchTab(showReport: true);
            TxtReport.Text = data.BuildPromptPerformanceReport();
            SetReportForChat(TxtReport.Text);
            TxtStatus.Text = "";
        }
        catch (Exception ex)
        {
            TxtStatus.Text = $"统计失败: {ex.Message}";
        }
    }

    private void BtnCopy_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Clipboard failures are ignored and leave the status line unchanged.
            Clipboard.SetText(TxtReport.Text);
            TxtStatus.Text = "已复制到剪贴板";
        }
        catch { }
    }

    // ============ 报告 / 聊天 双标签 (分开显示, 左右对比) ============

    private void BtnTabReport_Click(object sender, RoutedEventArgs e) => SwitchTab(showReport: true);
    private void BtnTabChat_Click(object sender, RoutedEventArgs e) => SwitchTab(showReport: false);

    /// <summary>
    /// Both cards share the same space and only one is visible; the active tab label is bold and
    /// fully opaque, and the other is dimmed to 55%.
    /// </summary>
    private void SwitchTab(bool showReport)
    {
        CardReport.Visibility = showReport ? Visibility.Visible : Visibility.Collapsed;
        CardChat.Visibility = showReport ? Visibility.Collapsed : Visibility.Visible;
        TxtTabReport.FontWeight = showReport ? FontWeights.Bold : FontWeights.Normal;
        TxtTabChat.FontWeight = showReport ? FontWeights.Normal : FontWeights.Bold;
        TxtTabReport.Opacity = showReport ? 1 : .55;
        TxtTabChat.Opacity = showReport ? .55 : 1;
        // Opening the chat tab creates the chat service if possible and refreshes the context
        // label before focusing the input.
        if (!showReport)
        {
            EnsureChat();
            UpdateChatContextLabel();
            TxtChatInput.Focus();
        }
    }

    /// <summary>把复盘报告文本结合到聊天上下文 (报告区当前显示的最新报告)</summary>
    private void SetReportForChat(string? text)
    {
        // Null is normalised to empty, so the ordinal comparison and Length checks elsewhere never
        // see null.
        _reportForChat = text ?? "";
        PnlReportAsk.Visibility = _reportForChat.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // ============ 报告区: 就况提问 ============

    private void TxtReportAsk_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter sends, while Shift+Enter reaches the text box and allows multi-line questions.
        if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Shift) == 0)
        {
            e.Handled = true;
            BtnReportAsk_Click(sender, e);
        }
    }

    private void BtnReportAsk_Click(object sender, RoutedEventArgs e)
    {
        var q = TxtReportAsk.Text.Trim();
        if (q == "" || _reportForChat == "") return;
        if (_chatBusy)
        {
            TxtStatus.Text = "复盘助手还在回答上一个问题, 稍等再问";
            return;
        }
        var chat = EnsureChat();
        if (chat == null)
        {
            TxtStatus.Text = "尚未绑定 MT5 实例, 复盘助手不可用";
            return;
        }
        // 报告变了(新复盘出来了) → 自动开新会话带入新报告, 不把旧报告冲进正在聊的会话(老的照旧存着可翻)
        if (!string.Equals(chat.Current.ReportContext, _reportForChat, StringComparison.Ordinal))
        {
            // An empty session is reused by swapping in the report, so asking about a fresh report
            // does not leave behind blank sessions.
            if (chat.Current.Messages.Count > 0)
            {
                chat.StartNewSession(Vm?.Config, TxtReviewModel.Text.Trim(), _reportForChat);
                _bubbles.Clear();
                ClearPendingBlocks();
                RefreshSessionList();
            }
            else
                chat.SetReportContext(_reportForChat);
        }
        TxtReportAsk.Text = "";
        SwitchTab(showReport: false);
        // _chatBusy was checked above, so the send handler called here always starts a request and
        // never cancels one.
        TxtChatInput.Text = q;          // 进聊天框走完整发送流程, 聊天标签里的"思考中"看得到
        BtnSendChat_Click(sender, e);
    }

    private void UpdateChatContextLabel()
    {
        var report = _chat?.Current.ReportContext ?? "";
        if (report.Trim().Length == 0)
        {
            TxtChatContext.Text = "本会话没有带入复盘报告 —— 想问报告, 在【复盘报告】下方的输入框里提问";
            return;
        }
        // The label prefers the "复盘订单:" line from the review header and otherwise uses the first
        // non-blank line; it is cut to 60 characters plus an ellipsis.
        var lines = report.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        var title = lines.FirstOrDefault(l => l.StartsWith("复盘订单:")) ?? lines.FirstOrDefault() ?? "";
        if (title.Length > 60) title = title[..60] + "…";
        TxtChatContext.Text = $"📄 本会话已带入报告 ({report.Length} 字): {title}";
    }

    private string BuildOrdersDigest()
    {
        var sb = new StringBuilder();
        // Only the first 15 orders of _all go in, in load order, whether or not they are ticked or
        // pass the loss filter; each becomes one line with entry and stop, exit or holding state,
        // profit, partial take-profits and MFE/MAE when known.
        foreach (var o in _all.Take(15))
        {
            sb.Append(o.IsSelected ? "[已勾选] " : "");
            sb.Append($"#{o.Ticket} {o.Direction.ToUpperInvariant()} {o.Symbol} ");
            sb.Append(string.IsNullOrEmpty(o.OpenTime) ? "开仓无档案 " : $"开{o.OpenTime}@{o.OpenPrice} 止损{o.Sl} ");
            sb.Append(o.IsClosed ? $"平{o.CloseTime}@{o.ClosePrice}({o.CloseReasonText}) " : "持仓中 ");
            sb.Append($"盈亏{o.DisplayProfit}");
            if (o.PartialCount > 0) sb.Append($" (含中途分批止盈{o.PartialCount}次)");
            if (o.Mfe.HasValue || o.Mae.HasValue)
                sb.Append($" 最大浮盈{o.Mfe:0.00}/最大浮亏{o.Mae:0.00}");
            sb.AppendLine();
        }
        return sb.ToString();
    }

    // ============ 复盘助手聊天 (多会话 + 就况提问 + 指出错误 + 直接修改提示词/配置) ============

    private void TxtChatInput_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Shift) == 0)
        {
            e.Handled = true;
            // Enter while busy is swallowed instead of cancelling; only clicking the send button
            // cancels a running request.
            if (!_chatBusy) BtnSendChat_Click(sender, e);
        }
    }

    private async void BtnSendChat_Click(object sender, RoutedEventArgs e)
    {
        if (_chatBusy)
        {
            _chatCts?.Cancel();     // 发送中再点 = 取消
            return;
        }
        var vm = Vm;
        var chat = EnsureChat();
        if (vm?.Config == null || chat == null) return;
        var question = TxtChatInput.Text.Trim();
        if (question == "") return;

        // The busy flag is set before any await, so repeated clicks become cancel requests and not
        // second sends.
        _chatBusy = true;
        SetSendButtonMode(cancelMode: true);
        _chatCts = new CancellationTokenSource();
        TxtChatInput.Text = "";
        AddBubble(question, isUser: true);
        // The placeholder bubble is kept so the timer can update it each second, and it is removed
        // when the reply, cancellation or error arrives.
        var thinking = AddBubble("思考中... 0 秒", isUser: false);
        var reviewModel = TxtReviewModel.Text.Trim();
        var sw = Stopwatch.StartNew();
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) => thinking.Content = $"思考中... {(int)sw.Elapsed.TotalSeconds} 秒";
        timer.Start();

        var ordersDigest = BuildOrdersDigest();
        var perfDigest = "";
        try
        {
            // The performance digest is optional; any failure leaves it empty and the question is
            // still sent.
            perfDigest = Data()?.BuildPromptPerformanceDigest(4) ?? "";
        }
        catch { }

        try
        {
            var reply = await chat.SendAsync(vm.Config, reviewModel, question, ordersDigest, perfDigest, null, _chatCts.Token, null);
            _bubbles.Remove(thinking);
            AddBubble(reply, isUser: false);
            RefreshSessionList();
            // Each reply is scanned for prompt or SETUP blocks, so the apply button reflects the
            // newest proposal.
            CheckPromptBlocks(reply);
            if (chat.LastReplyTruncated)
                AddBubble("[系统] ⚠ 这条回复超过了模型单次能输出的长度, 后半段被截断了, 末尾的提示词块可能没给完。" +
                          "可以回复「从被截断的地方接着输出」, 或换一个能输出更长内容的模型。", isUser: false);
        }
        catch (OperationCanceledException)
        {
            _bubbles.Remove(thinking);
            AddBubble($"[系统] 已取消本次请求 (等了 {(int)sw.Elapsed.TotalSeconds} 秒), 不产生回复。", isUser: false);
        }
        catch (Exception ex)
        {
            _bubbles.Remove(thinking);
            AddBubble("出错了: " + NetDiag.Explain(ex), isUser: false);
        }
        finally
        {
            timer.Stop();
            _chatCts.Dispose();
            _chatCts = null;
            _chatBusy = false;
            SetSendButtonMode(cancelMode: false);
            UpdateChatContextLabel();
            TxtChatInput.Focus();
        }
    }

    private void SetSendButtonMode(bool cancelMode)
    {
        IconSendChat.Kind = cancelMode ? PackIconKind.Close : PackIconKind.Send;
        LblSendChat.Text = cancelMode ? "取消" : "发送";
    }

    /// <summary>
    /// Scrolling after each add keeps the latest bubble, including the thinking placeholder, in
    /// view.
    /// </summary>
    private ChatBubble AddBubble(string content, bool isUser)
    {
        var bubble = new ChatBubble { Content = content, IsUser = isUser, Time = DateTime.Now.ToString("HH:mm") };
        _bubbles.Add(bubble);
        ChatScroll.ScrollToEnd();
        return bubble;
    }

    /// <summary>从助手回复里找改后的提示词全文 / SETUP 配置块, 有就亮出【应用】按钮</summary>
    private void CheckPromptBlocks(string reply)
    {
        var prompts = ReviewChatService.ExtractPromptBlocks(reply);
        // Prompts are replaced only when some are found, so a reply without blocks leaves the
        // previous proposal pending.
        if (prompts.Count > 0) _pendingPrompts = prompts;

        var setupText = ReviewChatService.ExtractSetupBlock(reply);
        if (setupText.Length > 0)
        {
            // If parsing fails with an empty error, nothing is shown; a non-empty error becomes a
            // system bubble. Either way the previous _pendingSetup is kept.
            var setup = TemplateBuilderService.ParseSetupBlock(setupText, out var error);
            if (setup != null)
                _pendingSetup = setup;
            else if (error.Length > 0)
                AddBubble("[系统] 回复里的 SETUP 配置块格式有误, 无法生成应用按钮: " + error +
                          "\n可以回复\"配置块格式错了, 请修正后重发\"让助手重新输出。", isUser: false);
        }

        if (_pendingPrompts.Count == 0 && _pendingSetup == null)
        {
            BtnApplyPrompt.Visibility = Visibility.Collapsed;
            return;
        }

        var parts = new List<string>();
        if (_pendingPrompts.Count > 0)
            parts.Add("提示词 " + string.Join("+", _pendingPrompts.Select(p => p.Name.Replace("AI", "AI-"))));
        if (!string.IsNullOrWhiteSpace(_pendingSetup?.Timeframes))
            parts.Add("周期 " + TemplateBuilderService.CleanTimeframes(_pendingSetup.Timeframes));
        var templates = TemplateBuilderService.AllTemplates(_pendingSetup)
            .Select(t => TemplateBuilderService.SanitizeName(t.Name)).ToList();
        if (templates.Count > 0)
            parts.Add("模板 " + string.Join("+", templates));
        TxtApplyPrompt.Text = "应用助手生成的修改: " + string.Join(" + ", parts) + " (会先确认)";
        BtnApplyPrompt.Visibility = Visibility.Visible;
    }

    private async void BtnApplyPrompt_Click(object sender, RoutedEventArgs e)
    {
        var vm = Vm;
        if (vm?.Config == null || (_pendingPrompts.Count == 0 && _pendingSetup == null)) return;

        var lines = DescribeBlocks(_pendingPrompts, _pendingSetup);

        // Nothing is written unless the user answers Yes.
        if (MessageBox.Show("确定应用助手生成的以下修改吗?\n\n" + string.Join("\n", lines) +
                            "\n\n全文见聊天记录。改动会热加载, 下一轮分析生效; 提示词旧版本自动存档, 可用【提示词战绩】对比。",
                            "应用助手修改", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        try
        {
            var applied = await ApplyBlocksAsync(vm, _pendingPrompts, _pendingSetup);

            var summary = string.Join(" + ", applied);
            BtnApplyPrompt.Visibility = Visibility.Collapsed;
            // Pending proposals are cleared only after a successful apply; on an exception they
            // stay pending and the button stays visible.
            _pendingPrompts = new();
            _pendingSetup = null;
            TxtStatus.Text = "✅ 已应用并热加载: " + summary;
            AddBubble("[系统] 已应用并保存: " + summary +
                      "。EA 会在 1 秒内热加载, 下一轮分析生效; 换了模板/周期的话, 到仪表盘看下一张截图确认效果。", isUser: false);
            // A memory note describing the applied change is recorded in the current chat session.
            EnsureChat()?.AddMemoryNote("应用了助手提案: " + summary + "。之后的订单和截图都基于这套新设置。");
        }
        catch (Exception ex)
        {
            TxtStatus.Text = "❌ 应用失败: " + ex.Message;
            MessageBox.Show("应用失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>列出 PROMPT / SETUP 提案会改的项 (工作室页也用)</summary>
    internal static List<string> DescribeBlocks(List<(string Name, string Prompt)> prompts, ChatSetupBlock? setup)
    {
        var lines = new List<string>();
        foreach (var (name, prompt) in prompts)
            lines.Add($"· {ReviewChatService.TargetName(name)}  ({prompt.Length} 字)");
        var timeframes = TemplateBuilderService.CleanTimeframes(setup?.Timeframes ?? "");
        if (timeframes.Length > 0)
            lines.Add("· 截图周期 → " + timeframes);
        // The interval is listed clamped to 1–1440 minutes, the same clamp ApplyBlocksAsync uses,
        // so 2000 shows as 1440; zero or negative values are left out.
        if (setup?.AnalysisIntervalMinutes is int minutes && minutes > 0)
            lines.Add($"· 分析间隔 → {Math.Clamp(minutes, 1, 1440)} 分钟");
        foreach (var t in TemplateBuilderService.AllTemplates(setup))
        {
            var tf = TemplateBuilderService.CleanTimeframes(t.Timeframe ?? "");
            lines.Add($"· 图表模板 [{(tf.Length > 0 ? tf : "其余周期")}] → {TemplateBuilderService.SanitizeName(t.Name)} ({TemplateBuilderService.Describe(t)})");
        }
        return lines;
    }

    /// <summary>应用 PROMPT / SETUP 提案并保存配置, 返回改了哪些 (工作室页也用)</summary>
    internal static async Task<List<string>> ApplyBlocksAsync(MainViewModel vm, List<(string Name, string Prompt)> prompts, ChatSetupBlock? setup)
    {
        var timeframes = TemplateBuilderService.CleanTimeframes(setup?.Timeframes ?? "");
        var applied = new List<string>();
        // Names other than AI1, AI2 and AI3 change nothing in the switch but still appear in the
        // applied summary.
        if (prompts.Count > 0 && vm.Config.Prompts != null)
        {
            foreach (var (name, prompt) in prompts)
            {
                switch (name)
                {
                    case "AI1": vm.Config.Prompts.Ai1Content = prompt; break;
                    case "AI2": vm.Config.Prompts.Ai2Content = prompt; break;
                    case "AI3": vm.Config.Prompts.Ai3Content = prompt; break;
                }
            }
            applied.Add(string.Join("、", prompts.Select(p => ReviewChatService.TargetName(p.Name))));
        }
        if (timeframes.Length > 0 && vm.Config.MultiTF != null)
        {
            // Any timeframe list switches the preset to custom, so that exact list is what the
            // configuration uses.
            vm.Config.MultiTF.Preset = "TF_CUSTOM";
            vm.Config.MultiTF.CustomTimeframes = timeframes;
            applied.Add("截图周期(" + timeframes + ")");
        }
        if (setup?.AnalysisIntervalMinutes is int interval && interval > 0 && vm.Config.Analysis != null)
        {
            vm.Config.Analysis.IntervalMinutes = Math.Clamp(interval, 1, 1440);
            applied.Add($"分析间隔({vm.Config.Analysis.IntervalMinutes}分钟)");
        }
        // Templates are mapped against the proposal's timeframes if it has any, otherwise against
        // the current preset's. The files are written under the current data directory, and the
        // map is applied only when WriteAndMap returns a non-empty string.
        if (TemplateBuilderService.AllTemplates(setup).Count > 0 && vm.Config.MultiTF != null)
        {
            var tfs = timeframes.Length > 0
                ? timeframes
                : TemplateBuilderService.PresetTimeframes(vm.Config.MultiTF.Preset, vm.Config.MultiTF.CustomTimeframes);
            var map = TemplateBuilderService.WriteAndMap(vm.CurrentMT5DataDir, tfs, setup);
            if (map.Length > 0)
            {
                vm.Config.MultiTF.Template = "TPL_CUSTOM_MAP";
                vm.Config.MultiTF.CustomMap = map;
                applied.Add("图表模板(" + map + ")");
            }
        }
        // The config is saved once after all edits, so one proposal is persisted in a single save.
        await vm.SaveConfigFromPageAsync();
        return applied;
    }

    // ============ 历史会话: 切换 / 重命名 / 新建 ============

    private void RefreshSessionList()
    {
        if (_chat == null) return;
        // The flag stops CmbSessions_SelectionChanged from loading a session while items and
        // selection are being replaced.
        _loadingSessionList = true;
        try
        {
            var items = _chat.ListSessions()
                .Select(x => new SessionItem { Id = x.Item1, Display = x.Item2 })
                .ToList();
            CmbSessions.ItemsSource = items;
            CmbSessions.DisplayMemberPath = "Display";
            CmbSessions.SelectedValuePath = "Id";
            CmbSessions.SelectedValue = _chat.Current.Id;
        }
        finally
        {
            _loadingSessionList = false;
        }
    }

    private void CmbSessions_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingSessionList || _chat == null) return;
        // Reselecting the session that is already current does nothing.
        if (CmbSessions.SelectedValue is not string id || id == _chat.Current.Id) return;
        if (_chatBusy)
        {
            // 回答进行中不切换, 选中项复原
            _loadingSessionList = true;
            try
            {
                // The old selection is restored under the loading flag, so this reset does not
                // re-enter the handler.
                CmbSessions.SelectedValue = _chat.Current.Id;
            }
            finally
            {
                _loadingSessionList = false;
            }
            TxtStatus.Text = "复盘助手还在回答, 等它答完 (或点「取消」) 再切换会话";
            return;
        }
        // If the load fails, the bubbles and pending proposals are left as they were.
        if (!_chat.LoadSession(id)) return;

        _bubbles.Clear();
        foreach (var m in _chat.Current.Messages)
            _bubbles.Add(new ChatBubble { Content = m.Content, IsUser = m.Role == "user", Time = m.Time });
        ChatScroll.ScrollToEnd();
        UpdateChatContextLabel();
        ClearPendingBlocks();
        // Rescanning the last assistant reply restores the apply button for a proposal made
        // earlier in that session.
        var lastAssistant = _chat.Current.Messages.LastOrDefault(m => m.Role == "assistant");
        if (lastAssistant != null) CheckPromptBlocks(lastAssistant.Content);
    }

    private void ClearPendingBlocks()
    {
        _pendingPrompts = new();
        _pendingSetup = null;
        BtnApplyPrompt.Visibility = Visibility.Collapsed;
    }

    private void BtnRenameChat_Click(object sender, RoutedEventArgs e)
    {
        var chat = EnsureChat();
        if (chat == null) return;
        // If nothing is selected in the list, the current session id is used.
        var id = CmbSessions.SelectedValue as string ?? chat.Current.Id;
        // An untouched current session cannot be renamed; other sessions open the dialog with an
        // empty name, since only the current title is at hand.
        if (string.IsNullOrEmpty(id) || (chat.Current.Id == id && chat.Current.Messages.Count == 0))
        {
            AddBubble("[系统] 还没有可命名的会话, 先发一条消息。", isUser: false);
            return;
        }
        var current = chat.Current.Id == id ? chat.Current.Title : "";
        var name = InputDialog.Show("重命名会话", "给这个会话起个名字, 方便以后在列表里找:", current);
        // Cancel or a blank name leaves the session as it was, and the list refreshes only when
        // the rename succeeds.
        if (string.IsNullOrWhiteSpace(name)) return;
        if (chat.RenameSession(id, name)) RefreshSessionList();
    }

    private void BtnNewChat_Click(object sender, RoutedEventArgs e)
    {
        if (_chatBusy)
        {
            TxtStatus.Text = "复盘助手还在回答, 等它答完 (或点「取消」) 再开新会话";
            return;
        }
        var chat = EnsureChat();
        if (chat == null) return;
        // The new session carries whatever report the ask panel currently holds, which may be
        // empty.
        chat.StartNewSession(Vm?.Config, TxtReviewModel.Text.Trim(), _reportForChat);
        _bubbles.Clear();
        ClearPendingBlocks();
        RefreshSessionList();
        UpdateChatContextLabel();
        AddBubble(_reportForChat.Length > 0
            ? "[新会话] 已带入当前复盘报告作为上下文, 可以开始提问。"
            : "[新会话] 报告区还没有报告, 可以直接问订单; 想问报告, 先复盘或载入历史报告。", isUser: false);
    }

    /// <summary>
    /// CmbSessions binds to these items, using Id as its SelectedValuePath and Display as its
    /// DisplayMemberPath.
    /// </summary>
    public class SessionItem
    {
        public string Id { get; set; } = "";
        public string Display { get; set; } = "";
    }
}
