using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AITradeController.Models;
using AITradeController.Services;
using AITradeController.ViewModels;
using MaterialDesignThemes.Wpf;

namespace AITradeController.Views;

/// <summary>
/// "AI 智能体" 页: 和复盘助手同一套多会话聊天 (studio_sessions), 能生成提示词 / 图表模板 /
/// 自定义指标 / 一整套一键系统; 回复里的块由用户点【应用】确认后才生效。
/// </summary>
public partial class StudioPage : UserControl
{
    private static readonly string SettingsFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "CaopanAI", "studio_settings.json");

    // 向导: 每种问 AgentSystemGuide 要的条件, 没选的发"你定"
    private const string SessionField = "开仓时段 (北京时间)";
    private static readonly Dictionary<string, string[]> FieldOptions = new()
    {
        ["交易风格"] = new[] { "顺势", "日内短线", "反转", "震荡高抛低吸" },
        ["持仓多久"] = new[] { "1 小时以内", "当天平仓", "持仓几天" },
        [SessionField] = new[] { "全天不限", "亚盘 08:00-15:00", "欧盘 15:00-20:00", "美盘 20:00-24:00", "深夜 00:00-03:00" },
        ["风险偏好"] = new[] { "保守", "平衡", "激进" },
        ["要写的提示词"] = new[] { "AI-1 / AI-2 / AI-3 全套", "只写 AI-1", "只写 AI-2", "只写 AI-3" },
        ["截图周期"] = new[] { "M5,M15,H1", "M15,H1,H4", "H1,H4,D1" },
        ["指标画在"] = new[] { "主图叠加", "独立副窗" },
    };
    private static readonly Dictionary<string, (string Title, string[] Fields, string Extra)> Wizards = new()
    {
        ["system"] = ("一键系统向导", new[] { "交易风格", "持仓多久", SessionField, "风险偏好" }, "指定的指标或做法"),
        ["prompt"] = ("提示词向导", new[] { "要写的提示词", "交易风格", "持仓多久", "风险偏好" }, "指定的指标或做法"),
        ["template"] = ("图表模板向导", new[] { "截图周期", "交易风格" }, "想在图上看的指标"),
        ["indicator"] = ("指标向导", new[] { "指标画在" }, "指标要算什么、画什么"),
    };
    private string _wizardKind = "";
    private readonly List<(string Label, Func<string> Value)> _wizardValues = new();

    private ReviewChatService? _chat;
    private readonly ObservableCollection<ChatBubble> _bubbles = new();
    private bool _chatBusy;
    private CancellationTokenSource? _chatCts;
    private bool _loadingSessionList;

    // 最近一条带块的回复给出的方案 (SYSTEM 方案要和同一条回复的其它块一起打包)
    private List<(string Name, string Prompt)> _pendingPrompts = new();
    private ChatSetupBlock? _pendingSetup;
    private (string Name, string Source) _pendingIndicator = ("", "");
    private AgentSystemSpec? _pendingSystem;

    public StudioPage()
    {
        InitializeComponent();
        ChatList.ItemsSource = _bubbles;
        _bubbles.CollectionChanged += (_, _) =>
            PnlChatEmpty.Visibility = _bubbles.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(SettingsFile));
            TxtAgentModel.Text = doc.RootElement.GetProperty("agentModel").GetString() ?? "";
        }
        catch { }

        IsVisibleChanged += (_, e) =>
        {
            if (e.NewValue is not true) return;
            EnsureChat();
            Ready();
            // 一键系统页的"让智能体设计一套"会先留下要打开的向导
            if (Vm is { } vm && vm.PendingStudioWizard.Length > 0)
            {
                ShowWizard(vm.PendingStudioWizard);
                vm.PendingStudioWizard = "";
            }
        };
    }

    private MainViewModel? Vm => DataContext as MainViewModel;

    private ReviewChatService? EnsureChat()
    {
        if (_chat != null) return _chat;
        var root = Vm?.Archive?.RootDir;
        if (string.IsNullOrEmpty(root)) return null;
        _chat = new ReviewChatService(root, studioMode: true);
        RefreshSessionList();
        return _chat;
    }

    /// <summary>智能体要绑定的 MT5 (会话和指标都放在它的目录里) 和 AI-1 的密钥; 缺了就在状态栏说明。</summary>
    private bool Ready()
    {
        var vm = Vm;
        var why = string.IsNullOrEmpty(vm?.Archive?.RootDir) ? "还没有绑定 MT5 实例, 智能体的会话和指标都要放在 MT5 目录里, 请先绑定 MT5。"
            : vm?.Config == null ? "配置未加载, 无法调用 AI。"
            : string.IsNullOrWhiteSpace(vm.Config.Ai1?.ApiKey) ? "智能体使用 AI-1 的 API 密钥, 请先到 [AI 模型] 页填好 AI-1 的密钥。"
            : "";
        TxtStatus.Text = why;
        return why.Length == 0;
    }

    private void TxtAgentModel_LostFocus(object sender, RoutedEventArgs e)
    {
        try { File.WriteAllText(SettingsFile, JsonSerializer.Serialize(new { agentModel = TxtAgentModel.Text.Trim() })); }
        catch { }
    }

    // ============ 聊天 ============

    private void TxtChatInput_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Shift) == 0)
        {
            e.Handled = true;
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
        var text = TxtChatInput.Text.Trim();
        if (text == "" || !Ready()) return;
        TxtChatInput.Text = "";
        await SendAsync(text);
    }

    private async Task SendAsync(string text)
    {
        var vm = Vm;
        var chat = EnsureChat();
        if (_chatBusy || vm?.Config == null || chat == null || !Ready()) return;
        List<string>? images = null;
        if (ChkScreenshot.IsChecked == true)
        {
            if (File.Exists(vm.LatestScreenshotFile)) images = new List<string> { vm.LatestScreenshotFile };
            else AddBubble("[系统] 还没有图表截图可附带, 这条消息不带图发送。", isUser: false);
        }

        _chatBusy = true;
        SetSendButtonMode(cancelMode: true);
        _chatCts = new CancellationTokenSource();
        AddBubble(images == null ? text : text + "\n[附图: 最新图表截图]", isUser: true);
        var thinking = AddBubble("思考中... 0 秒", isUser: false);
        var phase = "思考中...";
        var sw = Stopwatch.StartNew();
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) => thinking.Content = $"{phase} {(int)sw.Elapsed.TotalSeconds} 秒";
        timer.Start();
        try
        {
            var reply = await chat.SendAsync(vm.Config, TxtAgentModel.Text.Trim(), text, "", "", images, _chatCts.Token,
                p => Dispatcher.BeginInvoke(() => phase = p));
            _bubbles.Remove(thinking);
            AddBubble(reply, isUser: false);
            RefreshSessionList();
            CheckBlocks(reply);
            if (chat.LastReplyTruncated)
                AddBubble("[系统] ⚠ 这条回复超过了模型单次能输出的长度, 后半段被截断了, 末尾的块可能没给完。" +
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
            TxtChatInput.Focus();
        }
    }

    private void SetSendButtonMode(bool cancelMode)
    {
        IconSendChat.Kind = cancelMode ? PackIconKind.Close : PackIconKind.Send;
        LblSendChat.Text = cancelMode ? "取消" : "发送";
    }

    private ChatBubble AddBubble(string content, bool isUser)
    {
        var bubble = new ChatBubble { Content = content, IsUser = isUser, Time = DateTime.Now.ToString("HH:mm") };
        _bubbles.Add(bubble);
        ChatScroll.ScrollToEnd();
        return bubble;
    }

    // ============ 向导 ============

    private void Wizard_Click(object sender, RoutedEventArgs e) => ShowWizard((sender as FrameworkElement)?.Tag as string ?? "");

    private void ShowWizard(string kind)
    {
        if (!Wizards.TryGetValue(kind, out var w)) return;
        _wizardKind = kind;
        _wizardValues.Clear();
        PnlWizardFields.Children.Clear();
        TxtWizardTitle.Text = $"【{w.Title}】选好条件发给智能体, 不选的由智能体定 (你定)";
        foreach (var label in w.Fields)
        {
            PnlWizardFields.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
            if (label == SessionField)
            {
                // 时段可多选, 相邻的由智能体合并成一段
                var boxes = FieldOptions[label].Select(o => new CheckBox { Content = o, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) }).ToList();
                boxes.ForEach(b => PnlWizardFields.Children.Add(b));
                _wizardValues.Add((label, () => string.Join(" + ", boxes.Where(b => b.IsChecked == true).Select(b => (string)b.Content))));
            }
            else
            {
                var cmb = new ComboBox { ItemsSource = FieldOptions[label].Prepend("你定").ToList(), SelectedIndex = 0, MinWidth = 120, Margin = new Thickness(0, 0, 16, 6) };
                PnlWizardFields.Children.Add(cmb);
                _wizardValues.Add((label, () => cmb.SelectedItem as string ?? ""));
            }
        }
        TxtWizardExtra.Text = "";
        HintAssist.SetHint(TxtWizardExtra, w.Extra + " (留空 = 你定)");
        PnlWizard.Visibility = Visibility.Visible;
    }

    private async void BtnWizardSend_Click(object sender, RoutedEventArgs e)
    {
        if (_chatBusy || !Wizards.TryGetValue(_wizardKind, out var w) || !Ready()) return;
        static string Or(string v) => string.IsNullOrWhiteSpace(v) ? "你定" : v.Trim();
        var parts = _wizardValues.Select(v => v.Label + ": " + Or(v.Value()))
            .Append(w.Extra + ": " + Or(TxtWizardExtra.Text));
        PnlWizard.Visibility = Visibility.Collapsed;
        await SendAsync($"【{w.Title}】" + string.Join("; ", parts));
    }

    private void BtnWizardClose_Click(object sender, RoutedEventArgs e) => PnlWizard.Visibility = Visibility.Collapsed;

    // ============ 应用回复里的块 ============

    /// <summary>从回复里找 PROMPT / SETUP / INDICATOR / SYSTEM 块; 有就亮出【应用】按钮。没有块的回复保留上一套方案。</summary>
    private void CheckBlocks(string reply)
    {
        var prompts = ReviewChatService.ExtractPromptBlocks(reply);
        var setupText = ReviewChatService.ExtractSetupBlock(reply);
        var indicator = ReviewChatService.ExtractIndicatorBlock(reply);
        var systemText = ReviewChatService.ExtractSystemBlock(reply);
        if (prompts.Count == 0 && setupText.Length == 0 && indicator.name.Length == 0 && systemText.Length == 0) return;

        ClearPending();
        _pendingPrompts = prompts;
        if (setupText.Length > 0)
        {
            _pendingSetup = TemplateBuilderService.ParseSetupBlock(setupText, out var error);
            if (_pendingSetup == null && error.Length > 0)
                AddBubble("[系统] 回复里的 SETUP 配置块格式有误, 这部分不会应用: " + error, isUser: false);
        }
        if (indicator.name.Length > 0)
        {
            var banned = IndicatorBuilderService.ScanForbidden(indicator.source);
            if (banned == null) _pendingIndicator = indicator;
            else AddBubble($"[系统] 回复里的指标代码含有禁用调用 [{banned}], 不会写盘。可以回复\"去掉 {banned} 后重发完整指标\"。", isUser: false);
        }
        if (systemText.Length > 0)
        {
            _pendingSystem = AgentSystemService.Parse(systemText, out var error);
            if (_pendingSystem == null)
                AddBubble("[系统] 回复里的 SYSTEM 方案格式有误, 无法存成策略卡片: " + error +
                          "\n可以回复\"SYSTEM 块格式错了, 请修正后完整重发\"。", isUser: false);
        }

        var parts = new List<string>();
        if (_pendingIndicator.Name.Length > 0) parts.Add("指标 " + IndicatorBuilderService.SanitizeName(_pendingIndicator.Name));
        if (_pendingPrompts.Count > 0) parts.Add("提示词 " + string.Join("+", _pendingPrompts.Select(p => p.Name.Replace("AI", "AI-"))));
        if (_pendingSetup != null) parts.Add("周期/模板");
        if (parts.Count == 0 && _pendingSystem == null) return;
        TxtApply.Text = _pendingSystem != null
            ? "应用: 把这套系统存成「我的策略」卡片并预览套用 (" + string.Join(" + ", parts.Prepend(_pendingSystem.Name ?? "一键系统")) + ")"
            : "应用智能体生成的修改: " + string.Join(" + ", parts) + " (会先确认)";
        BtnApply.Visibility = Visibility.Visible;
    }

    private void ClearPending()
    {
        _pendingPrompts = new();
        _pendingSetup = null;
        _pendingIndicator = ("", "");
        _pendingSystem = null;
        BtnApply.Visibility = Visibility.Collapsed;
    }

    private async void BtnApply_Click(object sender, RoutedEventArgs e)
    {
        var vm = Vm;
        var chat = EnsureChat();
        if (_chatBusy || vm?.Config == null || chat == null) return;
        var system = _pendingSystem;
        var prompts = _pendingPrompts;
        var setup = _pendingSetup;
        var (indName, indSource) = _pendingIndicator;

        var lines = ReviewPage.DescribeBlocks(prompts, setup);
        if (indName.Length > 0) lines.Insert(0, $"· 编译新指标 {IndicatorBuilderService.SanitizeName(indName)} (写进 MQL5\\Indicators)");
        var question = system != null
            ? "把这套系统存成「一键系统 → 我的策略」里的一张卡片, 再打开套用预览逐项确认吗?\n\n" +
              (system.Name ?? "") + "\n" + AgentSystemService.Summary(system) + "\n\n" + string.Join("\n", lines)
            : "确定应用智能体生成的以下修改吗?\n\n" + string.Join("\n", lines) +
              "\n\n全文见聊天记录。改动会热加载, 下一轮分析生效; 提示词旧版本自动存档。";
        if (MessageBox.Show(question, "应用智能体方案", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        try
        {
            var applied = new List<string>();
            if (indName.Length > 0)
            {
                TxtStatus.Text = "正在编译指标 " + indName + "...";
                var dataDir = vm.CurrentMT5DataDir;
                var (ok, msg) = await Task.Run(() => IndicatorBuilderService.WriteAndCompile(dataDir, indName, indSource));
                TxtStatus.Text = "";
                if (!ok)
                {
                    // 编译失败: 其它块一并不应用, 错误回传给智能体修正
                    AddBubble("[系统] 指标编译失败, 这次的方案先不应用, 已把错误发给智能体修正:\n" + msg, isUser: false);
                    await SendAsync($"指标 {indName} 编译失败, 错误如下:\n{msg}\n请修正后重新输出完整的 INDICATOR 块, 这次回复里的其它块也完整重发。");
                    return;
                }
                applied.Add(msg);
                chat.AddMemoryNote($"指标 {IndicatorBuilderService.SanitizeName(indName)} 已编译成功, 模板里可直接引用。");
            }

            if (system != null)
            {
                var notes = new List<string>();
                var symbol = (vm.Status?.Symbol?.Name ?? "").Trim();
                var pack = AgentSystemService.BuildPack(system, prompts, setup, (indName, indSource), vm.Config,
                    vm.CurrentMT5DataDir, AppInfo.Version, vm.Status?.EaVersion ?? "", symbol, notes);
                StrategyPackService.SaveToLibrary(pack);
                vm.ScheduleCloudSync();
                ClearPending();
                AddBubble("[系统] 已存成「我的策略」里的卡片: " + pack.Meta.Name +
                          (notes.Count > 0 ? "\n· " + string.Join("\n· ", notes) : ""), isUser: false);
                chat.AddMemoryNote("生成了一键系统卡片: " + pack.Meta.Name + " (" + AgentSystemService.Summary(system) + ")");
                SystemsPage.ShowApplyStatic(vm, pack, symbol, Window.GetWindow(this));
                return;
            }

            if (prompts.Count > 0 || setup != null)
                applied.AddRange(await ReviewPage.ApplyBlocksAsync(vm, prompts, setup));
            ClearPending();
            var summary = string.Join(" + ", applied);
            TxtStatus.Text = "✅ 已应用: " + summary;
            AddBubble("[系统] 已应用并保存: " + summary + "。EA 会热加载, 下一轮分析生效。", isUser: false);
            chat.AddMemoryNote("应用了智能体方案: " + summary);
        }
        catch (Exception ex)
        {
            TxtStatus.Text = "❌ 应用失败: " + ex.Message;
            MessageBox.Show("应用失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ============ 历史会话: 切换 / 重命名 / 新建 ============

    private void RefreshSessionList()
    {
        if (_chat == null) return;
        _loadingSessionList = true;
        try
        {
            CmbSessions.ItemsSource = _chat.ListSessions()
                .Select(x => new ReviewPage.SessionItem { Id = x.Item1, Display = x.Item2 }).ToList();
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
        if (CmbSessions.SelectedValue is not string id || id == _chat.Current.Id) return;
        if (_chatBusy)
        {
            _loadingSessionList = true;
            try { CmbSessions.SelectedValue = _chat.Current.Id; }
            finally { _loadingSessionList = false; }
            TxtStatus.Text = "智能体还在回答, 等它答完 (或点「取消」) 再切换会话";
            return;
        }
        if (!_chat.LoadSession(id)) return;

        _bubbles.Clear();
        foreach (var m in _chat.Current.Messages)
            _bubbles.Add(new ChatBubble { Content = m.Content, IsUser = m.Role == "user", Time = m.Time });
        ChatScroll.ScrollToEnd();
        ClearPending();
        var lastAssistant = _chat.Current.Messages.LastOrDefault(m => m.Role == "assistant");
        if (lastAssistant != null) CheckBlocks(lastAssistant.Content);
    }

    private void BtnRenameChat_Click(object sender, RoutedEventArgs e)
    {
        var chat = EnsureChat();
        if (chat == null) { Ready(); return; }
        var id = CmbSessions.SelectedValue as string ?? chat.Current.Id;
        if (string.IsNullOrEmpty(id) || (chat.Current.Id == id && chat.Current.Messages.Count == 0))
        {
            AddBubble("[系统] 还没有可命名的会话, 先发一条消息。", isUser: false);
            return;
        }
        var current = chat.Current.Id == id ? chat.Current.Title : "";
        var name = InputDialog.Show("重命名会话", "给这个会话起个名字, 方便以后在列表里找:", current);
        if (string.IsNullOrWhiteSpace(name)) return;
        if (chat.RenameSession(id, name)) RefreshSessionList();
    }

    private void BtnNewChat_Click(object sender, RoutedEventArgs e)
    {
        if (_chatBusy)
        {
            TxtStatus.Text = "智能体还在回答, 等它答完 (或点「取消」) 再开新会话";
            return;
        }
        var chat = EnsureChat();
        if (chat == null || Vm?.Config is not { } config) { Ready(); return; }
        chat.StartNewSession(config, TxtAgentModel.Text.Trim(), "");
        _bubbles.Clear();
        ClearPending();
        RefreshSessionList();
        AddBubble("[新会话] 说说你想要什么, 或用上方的向导点选条件。", isUser: false);
    }
}
