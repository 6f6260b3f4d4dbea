/*
 * Drives the strategy-system page, which offers three sources of trading setups: pack files in a
 * local library folder, items from the cloud plaza, and built-in systems. All three end in the
 * same apply path. Plaza downloads pass a one-time risk acknowledgement and are saved into the
 * library, then either stop there or open the import preview. Library cards load from disk and
 * open the same preview. Built-in systems either load an embedded pack or write timeframes,
 * templates, prompts and analysis rhythm straight into the shared config, keeping a snapshot for
 * rollback. The _busy flag, the open-position check and the config-load-failed check gate the
 * operations that change or publish configuration, and static entry points let other windows reuse
 * these flows.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AITradeController.Models;
using AITradeController.ViewModels;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using AITradeController.Services;
using AITradeController.Views.Dialogs;
using Microsoft.Win32;

namespace AITradeController.Views;

/// <summary>
/// 一键策略系统页 (菜单「策略系统」)。
/// 「一键生成完整的交易系统」: 看图周期 + 每个周期一套专属模板 + 对应的 AI 提示词 + 分析节奏, 一次配好。
///
/// 三个区块:
/// ① 我的策略 = 「我的策略」文件夹里读出来的策略包。
///    你自己保存的、别人发给你的 .atmpack、从策略广场下载的, 全在这里, 点「应用这套」即可。
///    每张卡片能编辑、能用当前设置更新 (先列出改了哪里)、能发布和删除。
/// ② 策略广场 = 交易大赛选手 / 作者精选的云端策略, 下载前先做风险确认。
/// ③ 内置系统 = 程序里写死的现成方案。新手想先用别人测过的稳健起手就点它。
///
/// 高频「剥头皮」系统已下架 (RetiredScalpPackId), 仍在用它的会在顶部看到提示。
/// </summary>
public partial class SystemsPage : UserControl
{
    /// <summary>当前页面实例, 供其他窗口调用社区套用 / 发布 / 举报。</summary>
    internal static SystemsPage? Instance { get; private set; }

    /// <summary>
    /// RefreshCurrent compares the applied system id against "pack:" plus this id to decide whether
    /// to show the withdrawn-system warning.
    /// </summary>
    private const string RetiredScalpPackId = "caopan-sys-scalp-m1";

    /// <summary>系统类目, 按显示顺序排列。</summary>
    private static readonly (string Key, string Title, string Desc, Brush AccentBrush)[] SysCategories =
    [
        ("beginner", "新手入门", "第一次用就从这里开始: 大周期、开单少、经典均线指标, 先熟悉系统怎么运作。", Rgb(120, 235, 150)),
        ("trend", "顺势趋势", "跟着大方向做, 等回调或突破后进场, 一单拿得久, 适合有耐心、不想频繁盯盘的人。", Rgb(0, 220, 255)),
        ("intraday", "日内短线", "看小周期, 当天进当天出, 开单多一些, 需要多留意盘面和数据时间。", Rgb(205, 150, 255)),
        ("reversal", "反转 · 聪明钱", "在关键位置等价格扫完止损、回踩订单块后反向进场, 进场少而精, 适合懂流动性 / SMC 的交易员。", Rgb(255, 183, 77)),
        ("range", "震荡区间", "只在横盘时高抛低吸, 行情一旦走出趋势就停手。", Rgb(255, 135, 135)),
    ];

    /// <summary>
    /// Each call builds a new brush; it runs only while the static category table is initialised,
    /// so each category gets one brush.
    /// </summary>
    private static Brush Rgb(byte r, byte g, byte b) => new SolidColorBrush(Color.FromRgb(r, g, b));

    /// <summary>策略广场「风险提示」已确认过的标记 (放在 LorneTra 目录下, 升级 exe 不丢)。内容 = 确认时间。</summary>
    private static string RiskAckPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "LorneTra", "plaza_risk_ack.txt");

    /// <summary>下载前的风险二次确认。弹一次: 点「是」→ 写标记文件 (后续静默); 点「否」→ 中止下载。返回确认时间 (null = 用户取消)。</summary>
    private string? EnsureRiskAck() => EnsureRiskAck(_riskNotice);

    /// <summary>静态版本, 供没有本页实例的窗口复用。</summary>
    internal static string? EnsureRiskAck(string riskNotice)
    {
        // If the marker file exists, its trimmed text (the stored acknowledgement time) is
        // returned with no prompt. Any read error is swallowed and falls through to asking again.
        try { if (File.Exists(RiskAckPath)) return File.ReadAllText(RiskAckPath).Trim(); } catch { }

        // No is the default button, so Enter or closing the box declines. Any answer other than
        // Yes returns null, and callers treat that as cancelling the download.
        if (MessageBox.Show(
            "下载前请阅读风险提示\n\n" + riskNotice + "\n\n详见官网《软件授权与风险声明》第 3.6 条。\n\n" +
            "点「是」表示你已阅读并理解上述风险, 自愿下载和套用, 并自行承担全部盈亏。",
            "风险提示", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return null;

        // The "O" round-trip format gives an ISO 8601 local timestamp. The same string is written
        // to the marker and returned, and DownloadPlazaAsync sends it with the download request.
        var ackAt = DateTime.Now.ToString("O");
        // The folder is created first so the write also succeeds on first use. A failed write only
        // means the user is asked again next time.
        try { Directory.CreateDirectory(Path.GetDirectoryName(RiskAckPath)!); File.WriteAllText(RiskAckPath, ackAt); } catch { /* 写不了标记也不阻塞下载 */ }
        return ackAt;
    }

    // ---------- 策略广场 (交易大赛选手 / 作者精选) ----------

    private bool _plazaLoading;
    /// <summary>
    /// True while a download, an undo or a classic apply is running. Most click handlers return at
    /// once while it is set, so these operations do not overlap on the UI thread.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Fallback notice used before the plaza has loaded. LoadPlazaAsync replaces it with the
    /// server's notice whenever that is non-blank, and EnsureRiskAck shows whichever text is
    /// current.
    /// </summary>
    private string _riskNotice = "策略广场里的策略由交易大赛选手 / 用户自行编写、自行运行, 不是本平台的投资建议、推荐或承诺, 平台未对其效果作任何验证或保证。卡片上的胜率、收益、回撤是该账户过去的历史数据, 不代表未来收益, 不承诺盈利, 不保本; 不同账户的资金、券商、点差、执行时机不同, 套用后的结果可能完全不同。黄金 / 外汇等保证金交易风险极高, 可能损失全部本金。请先在模拟账户验证; 是否套用、用多少资金由你自行判断, 全部盈亏自行承担。";
    /// <summary>
    /// MinValue means "never loaded". RenderPlaza then draws nothing, and the five-minute age check
    /// in RefreshCurrent always starts a load. Publishing resets it to force a fresh list.
    /// </summary>
    private DateTime _plazaLoadedAt = DateTime.MinValue;
    /// <summary>
    /// Replaced as a whole on each successful load and left unchanged on failure.
    /// </summary>
    private List<StrategyCloudService.PlazaItem> _plazaItems = new();

    // ---------- 内置系统 ----------

    private List<SystemCard> _sysCards = new();
    /// <summary>
    /// Key of the selected filter chip: "all", "vip", "new", or a category key from SysCategories.
    /// </summary>
    private string _sysFilter = "all";
    /// <summary>
    /// Used only for the prompt-set lookup during a classic apply.
    /// </summary>
    private readonly BuiltInSystemService _svc = new();

    public SystemsPage()
    {
        // Must run first, because the lines below touch named XAML elements such as PnlSysFilter
        // and TxtPlazaRisk.
        InitializeComponent();
        // Each new page replaces Instance, so other windows always reach the most recently
        // constructed page.
        Instance = this;
        // One card per built-in system. The order of BuiltInSystemService.All is kept inside each
        // category group.
        _sysCards = BuiltInSystemService.All.Select(s => new SystemCard { Sys = s }).ToList();
        BuildSysFilter();
        RenderSysGroups();
        // Fire and forget. Usage counts arrive later and trigger a second render only if any card
        // gained text.
        _ = LoadUsageCountsAsync();
        TxtPlazaRisk.Text = "⚠ 风险提示: " + _riskNotice;
        // Refreshes each time the page becomes visible again, so the applied-system text, library
        // and plaza reflect changes made on other pages.
        IsVisibleChanged += (_, e) => { if (e.NewValue is true) RefreshCurrent(); };
        Loaded += (_, _) => RefreshCurrent();
    }

    /// <summary>
    /// Null whenever DataContext is not a MainViewModel; almost every handler below returns early
    /// in that case.
    /// </summary>
    private MainViewModel? Vm => DataContext as MainViewModel;

    /// <summary>
    /// Empty string when the EA has not reported a symbol. Callers treat length 0 as "symbol
    /// unknown".
    /// </summary>
    private string CurrentSymbol => (Vm?.Status?.Symbol?.Name ?? "").Trim();

    private void BuildSysFilter()
    {
        // Chips are rebuilt from scratch. "all" is always present, but category, VIP and new chips
        // appear only when at least one card qualifies. For example, with no range systems there
        // is no range chip.
        PnlSysFilter.Children.Clear();
        AddFilterChip("all", $"全部 {_sysCards.Count}");
        foreach (var c in SysCategories)
        {
            var n = _sysCards.Count(x => x.Sys.Category == c.Key);
            if (n > 0) AddFilterChip(c.Key, $"{c.Title} {n}");
        }
        var vip = _sysCards.Count(x => x.Sys.VipOnly);
        if (vip > 0) AddFilterChip("vip", $"VIP 专享 {vip}");
        var fresh = _sysCards.Count(x => x.Sys.IsNew);
        if (fresh > 0) AddFilterChip("new", $"新上线 {fresh}");
    }

    private void AddFilterChip(string key, string text)
    {
        // IsChecked is set before the Checked handler is attached, so building the chips does not
        // trigger a re-render.
        var chip = new RadioButton
        {
            Content = text,
            GroupName = "sysFilter",
            Tag = key,
            IsChecked = key == _sysFilter,
            Style = (Style)FindResource("SysChip")
        };
        // Picking a chip stores its key and re-renders the groups using MatchesFilter.
        chip.Checked += (_, _) => { _sysFilter = key; RenderSysGroups(); };
        PnlSysFilter.Children.Add(chip);
    }

    /// <summary>
    /// Keys other than all, vip and new are treated as category keys.
    /// </summary>
    private bool MatchesFilter(SystemCard c) => _sysFilter switch
    {
        "all" => true,
        "vip" => c.Sys.VipOnly,
        "new" => c.Sys.IsNew,
        _ => c.Sys.Category == _sysFilter
    };

    /// <summary>读取各内置系统的在用账号数, 拿不到就不显示。</summary>
    private async Task LoadUsageCountsAsync()
    {
        try
        {
            // Returns per-system account counts keyed by system id, plus the window length in days
            // used in the label.
            var (counts, days) = await SystemUsageService.GetAsync();
            // No data means no usage text on any card.
            if (counts.Count == 0) return;
            var changed = false;
            foreach (var card in _sysCards)
            {
                // Only positive counts produce text. For example, counts {id: 12} with days 7 give
                // "近 7 天 12 个账号在用".
                if (counts.TryGetValue(card.Sys.Id, out var n) && n > 0)
                {
                    card.UsageText = $"近 {days} 天 {n} 个账号在用";
                    changed = true;
                }
            }
            // SystemCard raises no change notifications, so new usage text shows only after the
            // groups are rebuilt. That is why a render follows any change.
            if (changed) RenderSysGroups();
        }
        catch { }
    }

    private void RenderSysGroups()
    {
        // Groups follow SysCategories order, and a card whose Category is not in that table never
        // appears. A group left empty by the filter is dropped. For example, the "vip" filter
        // keeps each category that has at least one VIP card.
        var groups = SysCategories.Select(c => new SystemGroup
        {
            Key = c.Key,
            Title = c.Title,
            Desc = c.Desc,
            AccentBrush = c.AccentBrush,
            Cards = _sysCards.Where(x => x.Sys.Category == c.Key && MatchesFilter(x)).ToList()
        }).Where(g => g.Cards.Count > 0).ToList();
        LstSysGroups.ItemsSource = groups;
        // The total ignores the active filter and always counts every card and every category.
        TxtSysCount.Text = $"共 {_sysCards.Count} 套 · {SysCategories.Length} 类";
    }

    private void RefreshCurrent()
    {
        var name = Vm?.Config?.Prompts?.AppliedSystemName;
        var symbol = CurrentSymbol;
        // Without a symbol the text advises starting MT5 first, because applying then cannot adapt
        // prompts to the symbol.
        var symbolLine = symbol.Length > 0 ? "当前 EA 挂载品种: " + symbol + "。" : "EA 未连接, 品种未知 (建议先启动 MT5 再套用)。";
        TxtCurrent.Text = symbolLine + " " + (string.IsNullOrWhiteSpace(name) ? "还没有套用过内置系统, 不会配的话先点「新手稳健」。" : "当前套用: " + name);
        var appliedId = Vm?.Config?.Prompts?.AppliedSystemId ?? "";
        // Pack-based applies store "pack:" plus the pack id, which is why the prefix is added
        // before comparing.
        if (appliedId == "pack:" + RetiredScalpPackId)
            TxtCurrent.Text += "\n⚠ 「AI剥头皮·快进快出」已下架 (平台不提供高频 / 剥头皮策略), 你现在还按它的设置在跑, 建议换一套其它系统, 比如「AI5分钟·伦敦双向突破」。";
        // This check matches the old system by name substring, not by id.
        if ((name ?? "").Contains("AI开盘突破·伦敦纽约"))
            TxtCurrent.Text += "\n⚠ 「AI开盘突破·伦敦纽约」已更新为「AI开盘突破·伦敦顺势」: 开盘区间和纽约时段的突破近半年机械测试为负, 新版只做伦敦开盘的亚盘区间顺势突破。你现在还是旧版设置, 在下面「顺势趋势 / 日内短线」里重新点「应用这套」即可换成新版。";
        // A built-in system counts as weak when it has a test note, has a pack resource, and the
        // applied id equals "pack:caopan-" plus the resource name with underscores turned into
        // hyphens. For example, resource "london_break" matches "pack:caopan-london-break".
        var weak = BuiltInSystemService.All.FirstOrDefault(s =>
            s.TestNote.Length > 0 && s.PackResource.Length > 0 && appliedId == "pack:caopan-" + s.PackResource.Replace('_', '-'));
        if (weak != null)
            TxtCurrent.Text += "\n⚠ 你正在用的「" + weak.Name + "」核心规则机械测试没达到上架线 (卡片上有具体数字), 仅供研究; 建议先只在模拟账户运行, 或换成「AI伦敦开盘·亚盘突破跟随」/「AI5分钟·伦敦双向突破」。";
        // The undo button, library list and plaza list all depend on the applied id or config that
        // may have just changed, so they are refreshed together.
        RefreshPackUndo();
        RefreshLibrary();
        RenderPlaza();
        // Reloads the plaza only if the last load is more than five minutes old. Because
        // _plazaLoadedAt starts at MinValue, the first refresh always loads.
        if ((DateTime.Now - _plazaLoadedAt).TotalMinutes > 5) _ = LoadPlazaAsync();
    }

    private async void RefreshPlaza_Click(object sender, RoutedEventArgs e) => await LoadPlazaAsync();

    private async Task LoadPlazaAsync()
    {
        // _plazaLoading stops overlapping loads from the refresh button, page refresh and
        // post-publish reload. Without a view model nothing is loaded.
        if (Vm is not { } vm || _plazaLoading) return;
        _plazaLoading = true;
        TxtPlazaInfo.Text = "加载中…";
        try
        {
            // Sends the current account login, which is 0 or less while the EA is not connected.
            var list = await StrategyCloudService.ListPlazaAsync(vm.CurrentAccountLogin);
            _plazaItems = list.Items;
            // A blank server notice keeps the previous text.
            if (!string.IsNullOrWhiteSpace(list.RiskNotice)) _riskNotice = list.RiskNotice.Trim();
            TxtPlazaRisk.Text = "⚠ 风险提示: " + _riskNotice;
            _plazaLoadedAt = DateTime.Now;
            // comp counts competition items. other counts every item not shared by users, so it
            // includes the competition ones.
            var comp = _plazaItems.Count(i => i.Source == "competition");
            var other = _plazaItems.Count(i => i.Source != "user");
            // The difference other − comp is the curated set. For example, 3 competition and 2
            // curated give "交易大赛选手 3 位 + 作者精选 2 套". With comp 0 and other 4 the text is "作者精选 4
            // 套". With other 0 it is empty.
            TxtPlazaInfo.Text = other > 0
                ? (comp > 0 ? $"交易大赛选手 {comp} 位" + (other > comp ? $" + 作者精选 {other - comp} 套" : "") : $"作者精选 {other} 套") + " · 一键下载套用, 指标自动安装" + (list.Vip ? " · 你是 VIP, 全部可下载" : "")
                : "";
            RenderPlaza();
        }
        catch (Exception ex)
        {
            // On failure the list is cleared and the error shown in the empty box. _plazaLoadedAt
            // is not updated, so the next visible refresh retries.
            TxtPlazaInfo.Text = "";
            LstPlaza.ItemsSource = null;
            BoxPlazaEmpty.Visibility = Visibility.Visible;
            TxtPlazaEmpty.Text = "连不上 lornetra.com, 策略广场暂时打不开: " + ex.Message + "  (稍后点右上角「刷新」)";
        }
        finally { _plazaLoading = false; }
    }

    private void RenderPlaza()
    {
        if (_plazaLoadedAt == DateTime.MinValue) return;   // 还没加载过, 见 LoadPlazaAsync
        var applied = Vm?.Config?.Prompts?.AppliedSystemId ?? "";
        // User-shared items are left out here, so this list shows only competition and curated
        // entries.
        var official = _plazaItems.Where(i => i.Source != "user").ToList();
        // A card is current when the applied id equals "pack:" plus its PackId. When PackId is
        // empty, "plaza-" plus the item id is used instead; for example, item 42 with no PackId
        // matches "pack:plaza-42".
        LstPlaza.ItemsSource = official.Select(i => new PlazaCard
        {
            Item = i,
            IsCurrent = applied == "pack:" + (string.IsNullOrEmpty(i.PackId) ? "plaza-" + i.Id : i.PackId)
        }).ToList();
        BoxPlazaEmpty.Visibility = official.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Set every time, so a successful render replaces any earlier connection-error text.
        TxtPlazaEmpty.Text = "作者还没有公开策略, 敬请期待。";
    }

    /// <summary>社区策略: 风险确认 + 下载 + 套用 (由其他窗口调用, owner 为空时用本页所在窗口)。</summary>
    internal async Task CommunityApplyAsync(PlazaCard card, Window? owner)
    {
        // Returns silently while another pack operation is running.
        if (_busy) return;
        var vm = Vm;
        // The position and config checks run before any dialog, so the user is not asked to
        // confirm something that will be refused.
        if (vm?.Config == null || !GuardPackOp(vm, "套用")) return;
        if (!ConfirmCommunityApply(card)) return;
        // DownloadPlazaAsync performs the risk acknowledgement, holds _busy while downloading and
        // also saves the pack into the library.
        var pack = await DownloadPlazaAsync(card);
        if (pack == null) return;                                   // 风险二次确认被取消 / 下载失败 → 中止
        if (!GuardPackOp(vm, "套用")) return;                       // 确认/下载期间用户可能开仓了
        try
        {
            // The preview compares the pack against the live config and MT5 data folder. The
            // import window then applies only what the user ticks.
            var preview = StrategyPackService.BuildPreview(pack, vm.Config, vm.CurrentMT5DataDir ?? "", CurrentSymbol);
            new StrategyImportWindow(vm, pack, preview) { Owner = owner ?? Window.GetWindow(this) }.ShowDialog();
        }
        catch (Exception ex) { MessageBox.Show("套用失败: " + ex.Message, "失败", MessageBoxButton.OK, MessageBoxImage.Warning); }
        // Runs even when the import window was cancelled or threw, so the applied-system text
        // always matches the config.
        RefreshCurrent();
    }

    /// <summary>社区策略: 风险确认 + 下载到「我的策略」(不套用)。</summary>
    internal async Task CommunitySaveAsync(PlazaCard card)
    {
        // Saving without applying changes no configuration, so only the busy flag and community
        // confirmation are checked.
        if (_busy) return;
        if (!ConfirmCommunityApply(card)) return;
        if (await DownloadPlazaAsync(card) != null)
            MessageBox.Show("已存进「我的策略」: " + card.Name + "\n以后在「一键系统 → 我的策略」里点「应用这套」即可。",
                "已保存", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>把当前正在用的配置打包并分享到策略广场。返回是否真的发出去了。</summary>
    internal bool PublishLive(Window? owner)
    {
        // Same checks as PublishLive_Click, but this version reports to the calling window whether
        // anything was sent.
        if (_busy) return false;
        var vm = Vm;
        if (vm?.Config == null || !GuardPackOp(vm, "发布")) return false;
        string json, name, desc;
        try
        {
            (json, name, desc) = BuildLivePackJson(vm, CurrentSymbol);
        }
        catch (Exception ex)
        {
            MessageBox.Show("打包当前策略失败: " + ex.Message, "失败", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        // Returns false when the EA account is missing or the publish window closed without
        // publishing.
        if (!OpenPublishStatic(vm, json, name, desc, owner ?? Window.GetWindow(this))) return false;
        _plazaLoadedAt = DateTime.MinValue;      // 发布完自动刷新列表
        _ = LoadPlazaAsync();
        return true;
    }

    /// <summary>
    /// Reuses the click handler, with this page as sender.
    /// </summary>
    internal void OpenUpgrade() => UpgradeVip_Click(this, new RoutedEventArgs());

    /// <summary>举报一套社区策略: 选原因后提交, 返回服务器是否受理。</summary>
    internal async Task<bool> CommunityReportAsync(PlazaCard card, Window? owner)
    {
        var vm = Vm;
        // An item without a positive server id cannot be reported.
        if (_busy || vm == null || card.Item.ItemId <= 0) return false;
        // Reports are counted per licensed MT5 account, so a connected account is required.
        if (vm.CurrentAccountLogin <= 0)
        {
            MessageBox.Show("EA 还没连上, 拿不到 MT5 账号, 举报要按授权账号计数。", "举报", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        // The first reason is preselected, and it is also the fallback if the chosen radio's text
        // cannot be read.
        var reasons = new[] { "含广告 / 联系方式 / 招揽", "疑似骗局或虚假宣传", "高频 / 剥头皮或其它不合规", "内容抄袭官方或他人策略", "其它" };
        var pick = new Window
        {
            Title = "举报: " + card.Name,
            Width = 420,
            Height = 300,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = owner ?? Window.GetWindow(this),
            Background = PackUi.WinBg,
            FontFamily = new FontFamily("Microsoft YaHei UI"),
            ResizeMode = ResizeMode.NoResize
        };
        var panel = new StackPanel { Margin = new Thickness(18) };
        panel.Children.Add(PackUi.Text("举报原因 (累计 3 个不同授权账号举报会自动隐藏这套策略, 作者在后台核查)", 12.5, PackUi.FgSub, new Thickness(0, 0, 0, 8), false));
        // Each radio holds a TextBlock, so its text must be read back from Content rather than
        // from a string.
        var radios = reasons.Select(r => new RadioButton
        {
            Content = new TextBlock { Text = r, Foreground = PackUi.FgMain, FontSize = 13 },
            Margin = new Thickness(0, 3, 0, 3),
            GroupName = "rp"
        }).ToList();
        radios[0].IsChecked = true;
        foreach (var rb in radios) panel.Children.Add(rb);
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0)
        };
        var btnSubmit = new Button();
        PackUi.StyleButton(btnSubmit, "提交举报", true);
        var btnCancel = new Button();
        PackUi.StyleButton(btnCancel, "取消", false);
        // Stays null when the window is closed by Cancel or the title bar, and the method then
        // returns false without contacting the server.
        string? chosen = null;
        btnSubmit.Click += (_, _) =>
        {
            // First always finds a radio, because one starts checked and a radio group keeps one
            // selected.
            var text = radios.First(r => r.IsChecked.GetValueOrDefault()).Content as TextBlock;
            chosen = text != null ? text.Text : reasons[0];
            pick.Close();
        };
        btnCancel.Click += (_, _) => pick.Close();
        buttons.Children.Add(btnSubmit);
        buttons.Children.Add(btnCancel);
        panel.Children.Add(buttons);
        pick.Content = panel;
        // Modal: the lines below run only after the window has closed.
        pick.ShowDialog();
        if (chosen == null) return false;
        try
        {
            // Only the server's message is used; it is shown as a toast, and true means the report
            // was accepted.
            var (message, _) = await StrategyPublishService.ReportAsync(card.Item.ItemId, vm.CurrentAccountLogin, chosen);
            vm.ShowToast(message);
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show("举报失败: " + ex.Message, "举报", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    /// <summary>
    /// Read-only display wrapper around one plaza item for the plaza list; every property is
    /// computed from Item when bindings read it.
    /// </summary>
    public sealed class PlazaCard
    {
        public StrategyCloudService.PlazaItem Item { get; init; } = new();
        public bool IsCurrent { get; init; }

        public string Name => string.IsNullOrWhiteSpace(Item.Name) ? "未命名策略" : Item.Name;
        /// <summary>
        /// Static brushes shared by every card.
        /// </summary>
        private static readonly Brush VipBrush  = new SolidColorBrush(Color.FromRgb(0xFF, 0xC1, 0x07));  // 金 = VIP
        private static readonly Brush FreeBrush = new SolidColorBrush(Color.FromRgb(0x4C, 0xAF, 0x50));  // 绿 = 免费
        private static readonly Brush Warn = new SolidColorBrush(Color.FromRgb(255, 183, 77));
        private static readonly Brush Good = new SolidColorBrush(Color.FromRgb(156, 214, 160));
        private static readonly Brush Dim  = new SolidColorBrush(Color.FromRgb(138, 143, 152));
        /// <summary>
        /// Access is compared against the literal "vip"; every other value displays as free.
        /// </summary>
        private bool IsVip => Item.Access == "vip";
        private bool IsCompetition => Item.Source == "competition";
        /// <summary>
        /// For example, a competition item with vip access shows "大赛选手 · 仅 VIP".
        /// </summary>
        public string AccessText => (IsCompetition ? "大赛选手 · " : "") + (IsVip ? "仅 VIP" : "免费");
        public Brush AccessBrush => IsVip ? VipBrush : FreeBrush;
        public string AuthorLine
        {
            get
            {
                var parts = new List<string>();
                // Blank fields are skipped, but the download count is always added, so the line is
                // never empty.
                if (!string.IsNullOrWhiteSpace(Item.Author)) parts.Add((IsCompetition ? "交易大赛选手 " : "作者 ") + Item.Author.Trim());
                if (!string.IsNullOrWhiteSpace(Item.Symbol)) parts.Add(Item.Symbol);
                if (!string.IsNullOrWhiteSpace(Item.UpdatedAt)) parts.Add((IsCompetition ? "策略更新于 " : "更新 ") + Item.UpdatedAt);
                parts.Add($"{Item.Downloads} 人下载");
                return string.Join(" · ", parts);
            }
        }
        public string StatsText
        {
            get
            {
                // Without stats the text is empty, and StatsVisibility collapses the row.
                if (Item.Stats is not { } s) return "";
                // 合规红线: 展示的胜率/收益/回撤是该作者 / 选手在自己账户的历史数据, 不保证未来收益
                string Pct(double? v) => v == null ? "-" : (v > 0 ? "+" : "") + (v.Value * 100).ToString("0.0") + "%";
                // WinRate is already a percentage and is printed as is, while NavReturn and MaxDd
                // are fractions multiplied by 100. For example, WinRate 55, NavReturn 0.123 and
                // MaxDd 0.08 show "55%", "+12.3%" and "8.0%". A missing value shows "-".
                return $"该{(s.IsDemo ? "模拟" : "实盘")}账户历史数据 (不代表未来收益) · 胜率 {(s.WinRate == null ? "-" : s.WinRate.Value.ToString("0.#") + "%")} · " +
                       $"收益 {Pct(s.NavReturn)} · 最大回撤 {(s.MaxDd == null ? "-" : (s.MaxDd.Value * 100).ToString("0.0") + "%")} · {s.NTrades} 笔";
            }
        }
        public Visibility StatsVisibility => Item.Stats == null ? Visibility.Collapsed : Visibility.Visible;
        public string Description => string.IsNullOrWhiteSpace(Item.Description) ? "(没有说明)" : Item.Description.Trim();
        public string TimeframesText => string.IsNullOrWhiteSpace(Item.Timeframes) ? "-" : Item.Timeframes;
        public string ContentsText
        {
            get
            {
                // Unknown section keys are dropped, and labels keep the order of Item.Sections.
                var map = new Dictionary<string, string> { ["prompts"] = "提示词", ["chart"] = "周期 + 模板", ["entry"] = "开单条件", ["exit"] = "离场风控", ["models"] = "AI 模型", ["lots"] = "手数" };
                var parts = Item.Sections.Where(map.ContainsKey).Select(k => map[k]).ToList();
                // Community items get the longer indicator wording that explains scanning, local
                // compiling and opting out in the import window.
                if (Item.NIndicators > 0) parts.Add(IsCommunity ? $"{Item.NIndicators} 个指标 (分享者自己用的; 有源码的已过安全扫描、在你电脑上编译, 只有 .ex5 的原样复制, 套用窗口里可勾掉)" : $"{Item.NIndicators} 个自定义指标 (自动安装)");
                return "包含: " + (parts.Count > 0 ? string.Join(" · ", parts) : "无");
            }
        }
        public bool CanDownload => Item.CanDownload;
        /// <summary>
        /// The lock icon shows whenever the server says the item cannot be downloaded.
        /// </summary>
        public Visibility LockVisibility => Item.CanDownload ? Visibility.Collapsed : Visibility.Visible;
        public Visibility CurrentVisibility => IsCurrent ? Visibility.Visible : Visibility.Collapsed;

        // -------- 社区策略 (source=user) 专属 --------
        public bool IsCommunity => Item.Source == "user";

        /// <summary>
        /// Trading summary of the sharer's own account over seven days, shown on community cards
        /// and in the community confirmation.
        /// </summary>
        public string Author7Text
        {
            get
            {
                var a = Item.Community?.Author;
                // A missing author block and zero trades are treated the same.
                if (a == null || a.N == 0) return "作者近 7 天: 暂无成交数据";
                // The "+0.00;-0.00" format always shows a sign; for example Net -12.5 gives
                // "-12.50". Fewer than 5 trades adds the small-sample note.
                return $"作者近 7 天 ({(a.IsDemo ? "模拟" : "实盘")}): {a.N} 笔 · " +
                       $"净盈亏 {a.Net:+0.00;-0.00}" + (a.WinRate is double w ? $" · 胜率 {w:0}%" : "") +
                       (a.N < 5 ? " · 样本少" : "");
            }
        }
        public Brush Author7Brush
        {
            // No data is dim, and any net loss is a warning regardless of sample size. A profit
            // counts as good only with at least 5 trades.
            get { var a = Item.Community?.Author; if (a == null || a.N == 0) return Dim; if (a.Net < 0) return Warn; return a.N >= 5 ? Good : Dim; }
        }
        public string Users7Text
        {
            get
            {
                var u = Item.Community?.Users;
                // Zero accounts is treated the same as no users block.
                if (u == null || u.Accounts == 0) return "在用账号: 暂无其他人在用";
                // Returning here also keeps the percentage below from dividing by zero.
                if (u.WithTrades == 0) return $"在用账号 {u.Accounts} 个 · 近 7 天还没有成交";
                // The percentage uses only accounts that traded as the denominator. For example, 3
                // profitable of 4 trading accounts shows "3/4 (75%)".
                return $"在用账号 {u.Accounts} 个 · 近 7 天合计 {u.Trades} 笔 · 盈利账号 {u.ProfitAccounts}/{u.WithTrades} ({100d * u.ProfitAccounts / u.WithTrades:0}%) · 合计 {u.Net:+0.00;-0.00}";
            }
        }
        public Brush Users7Brush
        {
            // Warns when fewer than half of the trading accounts were profitable. For example, 2
            // of 5 gives 4 < 5, a warning, while 2 of 4 is good.
            get { var u = Item.Community?.Users; if (u == null || u.WithTrades == 0) return Dim; return u.ProfitAccounts * 2 < u.WithTrades ? Warn : Good; }
        }
        /// <summary>近 7 天作者自己亏损且样本够 → 醒目提示 (提示而非禁用)。</summary>
        public Visibility AuthorLossVisibility
        {
            // Uses the same 5-trade threshold as Author7Brush.
            get { var a = Item.Community?.Author; return a != null && a.N >= 5 && a.Net < 0 ? Visibility.Visible : Visibility.Collapsed; }
        }
        /// <summary>
        /// The count appears only when positive.
        /// </summary>
        public string ReportText => (Item.Community?.Reports ?? 0) > 0 ? $"举报 ({Item.Community!.Reports})" : "举报";
    }

    /// <summary>社区策略下载/套用前的风险确认 (用户分享的策略平台未验证)。</summary>
    private bool ConfirmCommunityApply(PlazaCard card)
    {
        if (!card.IsCommunity) return true;                  // 大赛 / 作者精选的走下载前的风险提示
        // Community items need this extra confirmation on top of the plaza risk acknowledgement in
        // DownloadPlazaAsync.
        return MessageBox.Show(
            $"「{card.Name}」是用户分享的策略, 平台没有验证过它的效果。\n\n" +
            $"{card.Author7Text}\n{card.Users7Text}\n\n" +
            "7 天数据样本小、波动大, 不代表未来收益。套用后请先在模拟账户跑一段时间再决定是否实盘; 全部盈亏由你自己承担。\n\n确定继续下载并套用?",
            "策略社区 · 风险确认", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
    }

    /// <summary>从策略广场下载并套用 (只套用该策略, 不自动开交易)。</summary>
    private async void PlazaApply_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        // The button's Tag is bound to its PlazaCard; anything else is ignored.
        if ((sender as FrameworkElement)?.Tag is not PlazaCard card) return;
        var vm = Vm;
        if (vm?.Config == null || !GuardPackOp(vm, "套用")) return;
        if (!ConfirmCommunityApply(card)) return;
        var pack = await DownloadPlazaAsync(card);
        if (pack != null) ShowApply(vm, pack);                      // 风险二次确认被取消 / 下载失败 → 不套用
        // Reloads the plaza after every attempt, including cancelled ones. _plazaLoading prevents
        // a second overlapping load.
        _ = LoadPlazaAsync();
    }

    /// <summary>下载到「我的策略」(不套用)。</summary>
    private async void PlazaSave_Click(object sender, RoutedEventArgs e)
    {
        // No position check is needed because saving to the library does not touch the config.
        if (_busy) return;
        if ((sender as FrameworkElement)?.Tag is not PlazaCard card) return;
        if (!ConfirmCommunityApply(card)) return;
        if (await DownloadPlazaAsync(card) != null)               // 风险确认被取消 / 下载失败 → 不提示已保存
            MessageBox.Show("已存进「我的策略」: " + card.Name + "\n以后在上面的「我的策略」里点「应用这套」即可。",
                "已保存", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>打开「我的发布」窗口。</summary>
    private void MinePublished_Click(object sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm) return;
        // Modal, so the page waits until the window closes.
        new StrategyMineWindow(vm) { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    /// <summary>风险确认 + 下载, 下载的包同时存进「我的策略」。</summary>
    private async Task<StrategyPack?> DownloadPlazaAsync(PlazaCard card)
    {
        if (Vm is not { } vm) return null;
        var ack = EnsureRiskAck();                    // 风险二次确认; 取消则中止下载
        if (ack == null) return null;
        // Set only after the acknowledgement, so a cancelled acknowledgement never leaves the page
        // busy.
        _busy = true;
        // Wait cursor for the whole application; it is cleared together with _busy when the
        // download ends.
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            // The acknowledgement time is sent with the item id and account login.
            var pack = await StrategyCloudService.DownloadAsync(card.Item.Id, vm.CurrentAccountLogin, ack);
            StrategyPackService.SaveDownloadedToLibrary(pack);      // 同时存进「我的策略」
            // Refreshing here makes the saved pack appear in the library even if the caller stops
            // afterwards.
            RefreshLibrary();
            return pack;
        }
        catch (Exception ex) { MessageBox.Show("下载失败: " + ex.Message, "策略广场", MessageBoxButton.OK, MessageBoxImage.Warning); return null; }
        finally { Mouse.OverrideCursor = null; _busy = false; }
    }

    // ========== 我的策略: 文件夹里读出来的策略包 ==========

    private void RefreshLibrary()
    {
        // Returns readable packs with their paths, and puts the names of unreadable files into
        // bad.
        var items = StrategyPackService.LoadLibrary(out var bad);
        var applied = Vm?.Config?.Prompts?.AppliedSystemId ?? "";
        // The length check stops an empty or bare "pack:" applied id from matching a pack whose id
        // is empty.
        var cards = items.Select(i => new PackCard
        {
            FilePath = i.Path,
            Pack = i.Pack,
            IsCurrent = applied.Length > 5 && applied == "pack:" + i.Pack.Meta.Id
        }).ToList();
        LstMyPacks.ItemsSource = cards;
        BoxMyEmpty.Visibility = cards.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // For example, 3 packs and one bad file give "3 套   (1 个文件读不了: x.atmpack)"; with no packs
        // only the unreadable part remains.
        TxtMyCount.Text = (cards.Count > 0 ? $"{cards.Count} 套" : "") +
                          (bad.Count > 0 ? $"   ({bad.Count} 个文件读不了: {string.Join(", ", bad)})" : "");
    }

    private void RefreshPackUndo()
    {
        // Looks for the newest apply that can still be undone under the bridge folder; none found
        // disables the undo button.
        var manifest = Vm == null ? null : StrategyPackService.FindLatestUndoable(Vm.BridgePath);
        BtnUndoPack.IsEnabled = manifest != null;
        TxtPackUndo.Text = manifest == null ? "" : $"上次套用: {manifest.CreatedAt}「{manifest.PackName}」, 可撤销";
    }

    /// <summary>
    /// Instance-side shortcut to the shared check.
    /// </summary>
    private bool GuardPackOp(MainViewModel vm, string action) => GuardPackOpStatic(vm, action);

    /// <summary>套用 / 发布 / 撤销前的检查: 配置必须已读入, 且当前没有持仓。</summary>
    internal static bool GuardPackOpStatic(MainViewModel vm, string action)
    {
        // This comes first because a config that failed to load is not the user's real one;
        // applying or publishing it would overwrite the real file.
        if (vm.ConfigLoadFailed)
        {
            MessageBox.Show("config.json 之前读取失败, 为防止覆盖真实配置, 暂时不能" + action + "。请先重新读取配置。", "配置未读取", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        // A missing status or position is treated as "no position".
        if (vm.Status?.Position?.HasPosition ?? false)
        {
            MessageBox.Show("现在有持仓, 换策略会让同一单前后两套逻辑打架。平仓后再" + action + "。", "先平仓", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        return true;
    }

    /// <summary>把当前配置保存成策略包。</summary>
    private void ExportPack_Click(object sender, RoutedEventArgs e)
    {
        // Export changes nothing in the config, so only the load-failure check applies, not the
        // position check.
        var vm = Vm;
        if (vm?.Config == null) return;
        if (vm.ConfigLoadFailed)
        {
            MessageBox.Show("config.json 之前读取失败, 现在内存里不是你的真实配置, 导出没有意义。请先重新读取配置。", "配置未读取", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        try
        {
            // Scans the config and MT5 data folder for templates and indicators to offer in the
            // export window.
            var scan = StrategyPackService.ScanForExport(vm.Config, vm.CurrentMT5DataDir ?? "");
            var win = new StrategyExportWindow(vm, scan) { Owner = Window.GetWindow(this) };
            win.ShowDialog();
            // The library is refreshed and the cloud sync started only when the window reports it
            // saved into the library. The sync is not awaited.
            if (win.SavedToLibrary)
            {
                RefreshLibrary();
                vm.SyncCloudAsync();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("保存失败: " + ex.Message, "失败", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>跳到工作室页, 让智能体设计一套系统。</summary>
    private void AgentDesign_Click(object sender, RoutedEventArgs e)
    {
        if (Vm is not { } vm) return;
        // The pending wizard is set before the page id changes.
        vm.PendingStudioWizard = "system";
        vm.CurrentPageId = "studio";
    }

    /// <summary>导入别人发来的 .atmpack, 加进「我的策略」后可马上套用。</summary>
    private void ImportPack_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var vm = Vm;
        if (vm?.Config == null) return;
        var dlg = new OpenFileDialog
        {
            Filter = "操盘AI 策略包 (*.atmpack)|*.atmpack|所有文件 (*.*)|*.*",
            Title = "选择别人发给你的策略包 (.atmpack)"
        };
        // Cancel or closing the dialog returns null, which GetValueOrDefault turns into false.
        if (!dlg.ShowDialog(Window.GetWindow(this)).GetValueOrDefault()) return;
        StrategyPack pack;
        string savedPath;
        try
        {
            pack = StrategyPackService.Load(dlg.FileName);
            // Returns the path the pack was stored under in the library, which is used below for
            // the fallback name.
            savedPath = StrategyPackService.AddFileToLibrary(dlg.FileName, pack);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "无法添加策略包", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        RefreshLibrary();
        // A pack without a name is shown by its stored file name.
        var name = string.IsNullOrWhiteSpace(pack.Meta.Name) ? Path.GetFileNameWithoutExtension(savedPath) : pack.Meta.Name.Trim();
        if (MessageBox.Show("已添加到「我的策略」: " + name + "\n\n现在就套用吗? (会先显示要改哪些设置, 勾选后再套用)", "已添加",
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            ShowApply(vm, pack);
    }

    /// <summary>把「我的策略」里的一张卡片发布到策略广场 (下载来的别人的策略不能再发布)。</summary>
    private void PublishPack_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        if ((sender as FrameworkElement)?.Tag is not PackCard card) return;
        if (Vm is not { } vm) return;
        string json;
        StrategyPack pack;
        try
        {
            // The raw file text is what gets published; parsing only supplies the metadata checked
            // and passed below.
            json = File.ReadAllText(card.FilePath);
            pack = StrategyPackService.Parse(json);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "无法读取策略包", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var id = pack.Meta.Id ?? "";
        // Ids with these prefixes belong to packs downloaded from the plaza or competition.
        if (id.StartsWith("plaza-") || id.StartsWith("comp-"))
        {
            MessageBox.Show("这张卡片是从策略广场 / 交易大赛下载来的别人的策略, 不能再发布。", "不能发布", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        OpenPublish(vm, json, pack.Meta.Name ?? "", pack.Meta.Description ?? "");
    }

    /// <summary>把当前正在用的配置打包发布。</summary>
    private void PublishLive_Click(object sender, RoutedEventArgs e)
    {
        // Same flow as PublishLive, but the owner is always this page's window.
        if (_busy) return;
        var vm = Vm;
        if (vm?.Config == null) return;
        if (!GuardPackOp(vm, "发布")) return;
        string json, name, desc;
        try
        {
            (json, name, desc) = BuildLivePackJson(vm, CurrentSymbol);
        }
        catch (Exception ex)
        {
            MessageBox.Show("打包当前策略失败: " + ex.Message, "失败", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        OpenPublish(vm, json, name, desc);
    }

    private void OpenPublish(MainViewModel vm, string packJson, string name, string desc)
    {
        // A successful publish resets the load time and reloads, so the new item can appear in the
        // list.
        if (OpenPublishStatic(vm, packJson, name, desc, Window.GetWindow(this)))
        {
            _plazaLoadedAt = DateTime.MinValue;    // 发布完自动刷新列表
            _ = LoadPlazaAsync();
        }
    }

    /// <summary>打开发布窗口 (分享要按 MT5 授权账号校验)。返回是否真的发出去了。</summary>
    internal static bool OpenPublishStatic(MainViewModel vm, string packJson, string name, string desc, Window? owner)
    {
        // A login of 0 or less means the EA has not connected, and publishing is checked against
        // the licensed account.
        if (vm.CurrentAccountLogin <= 0)
        {
            MessageBox.Show("EA 还没连上, 拿不到 MT5 账号。分享要按你的授权账号校验, 请先让 EA 运行起来。", "先连上 EA", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        var win = new StrategyPublishWindow(vm, packJson, name, desc) { Owner = owner };
        win.ShowDialog();
        // Published is set by the window only when the upload went through.
        return win.Published;
    }

    /// <summary>把当前配置打包成策略包 JSON, 返回 (JSON, 名称, 描述)。</summary>
    internal static (string Json, string Name, string Desc) BuildLivePackJson(MainViewModel vm, string symbol)
    {
        // Round-trips the live config through SerializeConfig and a case-insensitive deserialize,
        // which yields a separate EAConfig. Scanning and pack building then work on that object
        // instead of vm.Config.
        var cfg = JsonSerializer.Deserialize<EAConfig>(StrategyPackService.SerializeConfig(vm.Config), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
        var scan = StrategyPackService.ScanForExport(cfg, vm.CurrentMT5DataDir ?? "");
        var name = (vm.Config.Prompts?.AppliedSystemName ?? "").Trim();
        // Removes the "策略包 · " prefix that UpdatePack_Click writes into the applied name. For
        // example, "策略包 · 伦敦 (我)" becomes "伦敦 (我)".
        if (name.StartsWith("策略包 · ")) name = name["策略包 · ".Length..];
        if (name.Length == 0) name = "我的策略";
        // The pack records the app version, the EA version (empty when unknown) and the current
        // symbol.
        var pack = StrategyPackService.BuildPack(cfg, scan, new StrategyExportOptions { Name = name }, AppInfo.Version, vm.Status?.EaVersion ?? "", symbol, null);
        return (StrategyPackService.ToJson(pack), name, pack.Meta.Description ?? "");
    }

    /// <summary>套用策略包的静态入口, 供其他窗口调用。</summary>
    internal static void ShowApplyStatic(MainViewModel vm, StrategyPack pack, string symbol, Window? owner)
    {
        // Same as ShowApply but without RefreshCurrent, so a window without this page can call it.
        if (!GuardPackOpStatic(vm, "套用")) return;
        try
        {
            var preview = StrategyPackService.BuildPreview(pack, vm.Config, vm.CurrentMT5DataDir ?? "", symbol);
            new StrategyImportWindow(vm, pack, preview) { Owner = owner }.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show("套用失败: " + ex.Message, "失败", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void ApplyPack_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        if ((sender as FrameworkElement)?.Tag is not PackCard card) return;
        var vm = Vm;
        if (vm?.Config == null) return;
        StrategyPack pack;
        try
        {
            // The file is reloaded at click time, so edits made on disk since the list was built
            // are used.
            pack = StrategyPackService.Load(card.FilePath);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "无法读取策略包", MessageBoxButton.OK, MessageBoxImage.Warning);
            // A failed load refreshes the list, so a file that vanished or broke stops showing as
            // a normal card.
            RefreshLibrary();
            return;
        }
        ShowApply(vm, pack);
    }

    private void ShowApply(MainViewModel vm, StrategyPack pack)
    {
        // Every apply path ends here, so the config and position checks always run before the
        // preview.
        if (!GuardPackOp(vm, "套用")) return;
        try
        {
            var preview = StrategyPackService.BuildPreview(pack, vm.Config, vm.CurrentMT5DataDir ?? "", CurrentSymbol);
            new StrategyImportWindow(vm, pack, preview) { Owner = Window.GetWindow(this) }.ShowDialog();
        }
        catch (Exception ex)
        {
            MessageBox.Show("套用失败: " + ex.Message, "失败", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        // Runs after the dialog closes, whatever its outcome.
        RefreshCurrent();
    }

    /// <summary>编辑卡片; 正在用的卡片改了提示词时问是否马上套用。</summary>
    private void EditPack_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        if ((sender as FrameworkElement)?.Tag is not PackCard card) return;
        if (Vm is not { } vm) return;
        StrategyPack pack;
        try
        {
            pack = StrategyPackService.Load(card.FilePath);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "无法读取策略包", MessageBoxButton.OK, MessageBoxImage.Warning);
            RefreshLibrary();
            return;
        }
        // IsCurrent tells the edit window that this card is the one in use.
        var win = new StrategyEditWindow(pack, card.IsCurrent) { Owner = Window.GetWindow(this) };
        // A false or null dialog result, or no result, means nothing is written.
        if (!win.ShowDialog().GetValueOrDefault() || win.Result == null) return;
        try
        {
            StrategyPackService.UpdateInLibrary(card.FilePath, win.Result, win.NameChanged);
        }
        catch (Exception ex)
        {
            MessageBox.Show("保存失败: " + ex.Message, "失败", MessageBoxButton.OK, MessageBoxImage.Warning);
            RefreshLibrary();
            return;
        }
        RefreshLibrary();
        // The cloud sync is started without being awaited.
        vm.SyncCloudAsync();
        // Offers to re-apply only when the card is in use and its prompts changed; applying again
        // goes through the preview.
        if (card.IsCurrent && win.PromptsChanged &&
            MessageBox.Show("「" + win.Result.Meta.Name + "」正在使用。改好的提示词要马上套用吗?\n\n(会先显示要改哪些设置, 勾选后再套用; 自动备份, 可撤销)",
                "马上套用?", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            ShowApply(vm, win.Result);
    }

    /// <summary>用当前设置更新一张卡片: 先列出改了哪里, 确认后写回 (旧版本先备份)。</summary>
    private async void UpdatePack_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        if ((sender as FrameworkElement)?.Tag is not PackCard card) return;
        var vm = Vm;
        if (vm?.Config == null) return;
        // Rebuilding from a config that failed to load would write wrong settings into the card,
        // so that case is refused.
        if (vm.ConfigLoadFailed)
        {
            MessageBox.Show("config.json 之前读取失败, 现在内存里不是你的真实配置, 不能拿它更新卡片。请先重新读取配置。", "配置未读取", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        StrategyPack oldPack;
        try
        {
            oldPack = StrategyPackService.Load(card.FilePath);
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "无法读取策略包", MessageBoxButton.OK, MessageBoxImage.Warning);
            RefreshLibrary();
            return;
        }
        var warnings = new List<string>();
        StrategyPack newPack;
        try
        {
            // Rebuilds the pack's sections from the live config. Non-fatal problems are collected
            // in warnings, which are shown de-duplicated in the confirmation.
            newPack = StrategyPackService.RebuildFromConfig(oldPack, vm.Config, vm.CurrentMT5DataDir ?? "", AppInfo.Version, vm.Status?.EaVersion ?? "", CurrentSymbol, warnings);
        }
        catch (Exception ex)
        {
            MessageBox.Show("读取当前设置失败: " + ex.Message, "失败", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // No summary line and no body difference means the card already matches.
        var changes = DescribeChanges(oldPack, newPack);
        if (changes.Count == 0)
        {
            MessageBox.Show("「" + card.Name + "」和你现在的设置一样, 不用更新。", "没有变化", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (MessageBox.Show(
                "用你现在的设置更新「" + card.Name + "」?\n\n" + string.Join("\n", changes) +
                (warnings.Count > 0 ? "\n\n⚠ " + string.Join("\n⚠ ", warnings.Distinct()) : "") +
                (StrategyPackService.IsOthersPack(oldPack) ? "\n\n这是别人的策略, 更新后变成你自己的一份 (作者标「我 · 改自 …」)。" : "") +
                "\n\n旧版本会先备份到「我的策略」下的 _已删除 文件夹。",
                "更新策略卡片", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        try
        {
            // false is passed as the name-changed flag, matching how EditPack_Click passes the
            // window's flag.
            StrategyPackService.UpdateInLibrary(card.FilePath, newPack, false);
            // When the rebuild gave the pack a new id, the applied id and name in the config are
            // pointed at it and saved. Otherwise the card would stop being marked as current.
            if (newPack.Meta.Id != oldPack.Meta.Id && vm.Config.Prompts != null)
            {
                vm.Config.Prompts.AppliedSystemId = "pack:" + newPack.Meta.Id;
                vm.Config.Prompts.AppliedSystemName = "策略包 · " + newPack.Meta.Name.Trim() + " (" + newPack.Meta.Author + ")";
                await vm.SaveConfigFromPageAsync();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("更新失败: " + ex.Message, "失败", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        // These run after both success and failure, so the list, current text and cloud copy match
        // what is on disk.
        RefreshLibrary();
        RefreshCurrent();
        vm.SyncCloudAsync();
    }

    /// <summary>两个版本的策略包之间改了哪些 (一行一项)。</summary>
    private static List<string> DescribeChanges(StrategyPack before, StrategyPack after)
    {
        var lines = new List<string>();
        // Adds one line per differing summary text, in the form "label: old → new".
        void Cmp(string label, string x, string y)
        {
            if (x != y) lines.Add($"· {label}: {x} → {y}");
        }
        // Serializes only the content sections and leaves out Meta, so a change of name, author or
        // date alone is not treated as a change.
        string Body(StrategyPack p) => StrategyPackService.ToJson(new StrategyPack
        {
            Prompts = p.Prompts, Chart = p.Chart, Indicators = p.Indicators, SourceFiles = p.SourceFiles,
            Entry = p.Entry, Exit = p.Exit, Models = p.Models, Lots = p.Lots
        });

        // Prompts are compared only when both packs have them, and the line reports lengths rather
        // than text. For example, "· AI-1 提示词: 1,200 字 → 1,350 字", with group separators that
        // depend on culture.
        if (before.Prompts != null && after.Prompts != null)
        {
            foreach (var (label, x, y) in new[]
                     {
                         ("AI-1 提示词", before.Prompts.Ai1, after.Prompts.Ai1),
                         ("AI-2 提示词", before.Prompts.Ai2, after.Prompts.Ai2),
                         ("AI-3 提示词", before.Prompts.Ai3, after.Prompts.Ai3),
                     })
            {
                if ((x ?? "") != (y ?? ""))
                    lines.Add($"· {label}: {(x ?? "").Length:N0} 字 → {(y ?? "").Length:N0} 字");
            }
        }
        // Temporary cards reuse PackCard's summary texts, so the change list matches what the
        // cards display.
        var oldCard = new PackCard { Pack = before };
        var newCard = new PackCard { Pack = after };
        Cmp("看图周期", oldCard.TimeframesText, newCard.TimeframesText);
        Cmp("模板方案",
            before.Chart?.MultiTF != null ? StrategyPackService.DescribeTemplateScheme(before.Chart.MultiTF) : "",
            after.Chart?.MultiTF != null ? StrategyPackService.DescribeTemplateScheme(after.Chart.MultiTF) : "");
        // Names are sorted before joining, so reordering the indicators alone is not reported.
        Cmp("自定义指标",
            string.Join("、", (before.Indicators ?? new List<PackIndicator>()).Select(i => i.DisplayName).OrderBy(n => n)),
            string.Join("、", (after.Indicators ?? new List<PackIndicator>()).Select(i => i.DisplayName).OrderBy(n => n)));
        Cmp("分析节奏", oldCard.RhythmText, newCard.RhythmText);
        Cmp("离场", oldCard.ExitText, newCard.ExitText);
        // The full-body comparison is used only when no summary line differed, so it catches
        // changes the summaries cannot show.
        if (lines.Count == 0 && Body(before) != Body(after))
            lines.Add("· 细节参数或模板文件有变化 (上面的摘要看不出来)");
        return lines;
    }

    /// <summary>在资源管理器里选中策略包文件, 方便发给别人。</summary>
    private void SharePack_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not PackCard card) return;
        // A file that no longer exists just refreshes the list.
        if (!File.Exists(card.FilePath)) { RefreshLibrary(); return; }
        PackUi.OpenFolderSelect(card.FilePath);
    }

    private void DeletePack_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not PackCard card) return;
        // Deleting moves the file into the trash folder instead of erasing it, and leaves the
        // current config untouched.
        if (MessageBox.Show(
                "从「我的策略」删除「" + card.Name + "」?\n\n已经套用到当前配置的设置不受影响。\n文件会挪到 " +
                StrategyPackService.LibraryTrashDir + " , 删错了可以从那里拖回「我的策略」文件夹。",
                "删除策略", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        try
        {
            StrategyPackService.DeleteFromLibrary(card.FilePath);
        }
        catch (Exception ex)
        {
            MessageBox.Show("删除失败: " + ex.Message, "失败", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        // Refreshes after success or failure.
        RefreshLibrary();
    }

    /// <summary>撤销上次套用: 恢复配置并还原/删除那次写入的模板和指标文件。</summary>
    private async void UndoPack_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var vm = Vm;
        if (vm?.Config == null || !GuardPackOp(vm, "撤销")) return;
        // The manifest is looked up again because the button state may be stale; if none is found,
        // the button is just updated.
        var m = StrategyPackService.FindLatestUndoable(vm.BridgePath);
        if (m == null) { RefreshPackUndo(); return; }
        var sections = string.Join("、", m.Sections.Select(StrategyPackService.SectionTitle));
        if (MessageBox.Show(
                $"撤销 {m.CreatedAt} 套用的「{m.PackName}」?\n\n" + $"恢复到套用前: {sections}\n" +
                (m.Files.Count > 0 ? $"并还原/删除那次写入的 {m.Files.Count} 个模板/指标文件。\n" : "") +
                "\n套用之后你自己改过的 API Key、中转站等不受影响。",
                "撤销上次套用", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // Checked again because a position can open while the confirmation is on screen.
        if (!GuardPackOp(vm, "撤销")) return;
        _busy = true;
        try
        {
            // File restoring runs off the UI thread and returns message lines that are appended to
            // the final message.
            var lines = await Task.Run(() => StrategyPackService.UndoFiles(m));
            // Order matters: the config is restored in memory, saved, and only then is the
            // manifest marked undone. If the save throws, the manifest stays undoable.
            StrategyPackService.UndoConfig(vm.Config, m);
            await vm.SaveConfigFromPageAsync();
            StrategyPackService.MarkUndone(m);
            // Prompts are reloaded only when the undone apply changed prompts; reload errors are
            // ignored.
            if (m.Sections.Contains("prompts") && vm.ReloadPromptsCommand.CanExecute(null))
            {
                try { await vm.ReloadPromptsCommand.ExecuteAsync(null); } catch { }
            }
            RefreshCurrent();
            MessageBox.Show("已恢复到套用前的设置, EA 约 1 秒后热加载。" + (lines.Count > 0 ? "\n\n" + string.Join("\n", lines) : ""),
                "撤销完成", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("撤销失败: " + ex.Message, "失败", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { _busy = false; }
    }

    // ========== 内置系统 ==========

    private async void Apply_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not SystemCard card) return;
        // The button's Tag carries the SystemCard, and the sender and event are passed on for the
        // upgrade path.
        await ApplyCardAsync(card, sender, e);
    }

    private async void BtnSysNo_Click(object sender, RoutedEventArgs e) => await ApplyByNumberAsync();

    private async void TxtSysNo_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Marked handled so Enter does nothing else in the box.
        e.Handled = true;
        await ApplyByNumberAsync();
    }

    /// <summary>按卡片左上角的编号直接套用。</summary>
    private async Task ApplyByNumberAsync()
    {
        // Accepts inputs like "01", "#1" or the full-width "＃3", since leading # signs of either
        // width are trimmed. Zero, negatives and non-numbers show a hint.
        if (!int.TryParse((TxtSysNo.Text ?? "").Trim().TrimStart('#', '＃'), out var no) || no <= 0)
        {
            Vm?.ShowToast("请输入卡片左上角的数字编号, 如 01");
            return;
        }
        // The first card with that number is used.
        var card = _sysCards.FirstOrDefault(c => c.Sys.No == no);
        if (card == null)
        {
            Vm?.ShowToast($"没有编号 #{no:00} 的策略 (编号在每张卡片左上角)");
            return;
        }
        // The box is cleared only when a card was found, so a mistyped number stays for
        // correction.
        TxtSysNo.Text = "";
        // BtnSysNo is passed as sender, because the upgrade path needs one.
        await ApplyCardAsync(card, BtnSysNo, new RoutedEventArgs());
    }

    /// <summary>套用一套内置系统: 带策略包的走策略包预览; 经典系统一次写好周期、模板、提示词和分析节奏, 失败时恢复原配置。</summary>
    private async Task ApplyCardAsync(SystemCard card, object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var vm = Vm;
        if (vm?.Config == null) return;
        var sys = card.Sys;
        // A locked card offers the upgrade page instead of applying.
        if (card.Locked)
        {
            if (MessageBox.Show("【" + sys.Name + "】是全自动版 (VIP) 专享的交易系统。\n\n要打开官网了解升级吗?", "VIP 专享",
                    MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                UpgradeVip_Click(sender, e);
            return;
        }
        // The position is checked three times: here, after the confirmation, and just
        // before saving. The confirmation and the await in between give the EA time to open
        // a trade.
        if (vm.Status?.Position?.HasPosition ?? false)
        {
            MessageBox.Show("现在有持仓, 换成【" + sys.Name + "】会让同一单前后两套逻辑打架。\n\n请先平仓 (或等它自己离场) 再套用。", "先平仓", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Built-ins backed by a pack go through the normal import preview; everything below
        // handles classic systems only.
        if (sys.PackResource.Length > 0)
        {
            StrategyPack pack;
            try
            {
                pack = BuiltInSystemService.LoadPack(sys);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "无法读取内置策略包", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            ShowApply(vm, pack);
            return;
        }

        var symbol = CurrentSymbol;
        // Empty when the symbol needs no adaptation; otherwise this text is prepended to each of
        // the three prompts.
        var adaptLine = BuiltInSystemService.SymbolAdaptLine(symbol);
        // Three cases: no symbol (prompts used as stored), a symbol that gets the adaptation text,
        // or a plain symbol.
        var symbolLine = symbol.Length == 0
            ? "品种: EA 未连接, 无法确认品种 (提示词按库里原样套用)"
            : adaptLine.Length > 0 ? "品种: " + symbol + " (非黄金, 提示词自动加品种适配声明)" : "品种: " + symbol;
        if (MessageBox.Show(
                $"应用【{sys.Name}】? 一次配好 4 样:\n\n" +
                $"1. 看图周期 (写入'自定义周期'): {sys.Timeframes}\n" +
                $"2. 每个周期一套专属模板 (真实写入 MT5, 自动填'周期-模板映射'):\n{Indent(sys.TemplateDesc)}\n" +
                $"3. 分析节奏: {sys.HowOften}\n" +
                "4. 配套提示词 (原提示词自动备份)\n\n" + symbolLine,
                "确认套用", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // Re-checked because the EA may have opened a trade while the confirmation was on screen.
        if (vm.Status?.Position?.HasPosition ?? false)
        {
            MessageBox.Show("确认期间 EA 已经开仓, 这次没有套用。\n\n请先平仓 (或等它自己离场) 再套用【" + sys.Name + "】。", "先平仓", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Set only after both confirmations, so declining never leaves the page busy.
        _busy = true;
        // An empty snapshot means nothing was captured, and the catch then skips restoring.
        var snapshot = "";
        var saved = false;
        try
        {
            // Taken before any field is changed; RestoreClassicApply copies fields back from it if
            // the apply fails before saving.
            snapshot = StrategyPackService.SerializeConfig(vm.Config);
            var lines = new List<string>();
            // Writes the system's template files into the MT5 data folder and returns the
            // timeframe-to-template map. An empty map means templates could not be placed;
            // templateNote then explains why.
            var map = BuiltInSystemService.WriteTemplates(vm.CurrentMT5DataDir, sys, out var templateNote);
            if (map.Length > 0)
            {
                vm.Config.MultiTF.Template = "TPL_CUSTOM_MAP";
                vm.Config.MultiTF.CustomMap = map;
                lines.Add("模板: 每周期专属, 映射 " + map);
            }
            else
            {
                // Without a map the default template is used and any old custom map is cleared, so
                // stale mappings do not remain.
                vm.Config.MultiTF.Template = "TPL_DEFAULT";
                vm.Config.MultiTF.CustomMap = "";
                lines.Add("模板: MT5 未绑定, 先用系统默认模板" + (templateNote.Length > 0 ? " (" + templateNote + ")" : ""));
            }

            // All three prompts must be non-blank to be used; otherwise the current prompts stay
            // and the result line says the library was unreachable.
            var set = await _svc.FindPromptSetAsync(sys);
            if (set?.Prompts != null && !string.IsNullOrWhiteSpace(set.Prompts.Ai1) &&
                !string.IsNullOrWhiteSpace(set.Prompts.Ai2) && !string.IsNullOrWhiteSpace(set.Prompts.Ai3))
            {
                // Backs up before overwriting, so the old prompts can be recovered from the backup
                // folder.
                await BackupPromptsAsync(vm);
                vm.Config.Prompts.Ai1Content = adaptLine + set.Prompts.Ai1;
                vm.Config.Prompts.Ai2Content = adaptLine + set.Prompts.Ai2;
                vm.Config.Prompts.Ai3Content = adaptLine + set.Prompts.Ai3;
                // Records which library set and version was applied, with its hash and time.
                vm.Config.Prompts.LibrarySetId = set.Id;
                vm.Config.Prompts.LibraryVersion = set.Version;
                vm.Config.Prompts.LibraryContentHash = set.ContentHash;
                vm.Config.Prompts.LibraryAppliedAt = DateTime.Now.ToString("O");
                lines.Add("提示词: " + set.Name + (adaptLine.Length > 0 ? " (已适配 " + symbol + ")" : ""));
            }
            else
            {
                lines.Add("提示词: 库暂时连不上, 周期和模板已套好, 稍后到「提示词」页再点一套");
            }

            // Sets the custom timeframe preset to the system's timeframes, with stitched images.
            vm.Config.MultiTF.Enabled = true;
            vm.Config.MultiTF.Preset = "TF_CUSTOM";
            vm.Config.MultiTF.CustomTimeframes = sys.Timeframes;
            vm.Config.MultiTF.StitchImages = true;
            // Mode 0 is paired with IntervalMinutes. PackCard.RhythmText shows any mode other than
            // 1 as "every N minutes".
            vm.Config.Analysis.TriggerMode = 0;
            vm.Config.Analysis.IntervalMinutes = sys.IntervalMinutes;
            vm.Config.Analysis.MinConfidence = sys.MinConfidence;
            vm.Config.StopLoss.RiskProfile = sys.RiskProfile;
            // The built-in id is stored without the "pack:" prefix that pack applies use.
            vm.Config.Prompts.AppliedSystemId = sys.Id;
            vm.Config.Prompts.AppliedSystemName = sys.Name;

            // Third check, just before saving. Throwing sends control to the catch, which restores
            // the snapshot.
            if (vm.Status?.Position?.HasPosition ?? false)
                throw new InvalidOperationException("套用过程中 EA 开了仓, 已取消。请平仓后再套用。");

            await vm.SaveConfigFromPageAsync();
            // Marked right after the save, so a later failure in the prompt reload or the message
            // box does not roll back a config already written.
            saved = true;
            if (vm.ReloadPromptsCommand.CanExecute(null))
            {
                // Prompt reload errors are ignored; the config is already saved.
                try { await vm.ReloadPromptsCommand.ExecuteAsync(null); } catch { }
            }
            RefreshCurrent();
            MessageBox.Show(
                $"已套用【{sys.Name}】\n\n" + $"周期(自定义): {sys.Timeframes}\n" + string.Join("\n", lines) +
                "\n\n「截图/周期」页的 自定义周期 和 周期-模板映射 已自动填好, 「提示词」页已换配套提示词, EA 约 1 秒后热加载。",
                "套用完成", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Rolls back only when the config was not saved. Only the fields listed in
            // RestoreClassicApply are restored in memory.
            if (!saved && snapshot.Length > 0)
            {
                // Errors during the restore are swallowed so the failure message still shows.
                try { RestoreClassicApply(vm.Config, StrategyPackService.DeserializeConfig(snapshot)); } catch { }
            }
            MessageBox.Show("套用失败, 原配置还在:\n" + ex.Message, "失败", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { _busy = false; }
    }

    /// <summary>把经典套用改过的字段恢复成套用前的值。</summary>
    private static void RestoreClassicApply(EAConfig cfg, EAConfig old)
    {
        // Must cover every field ApplyCardAsync changes in the classic branch; a field added there
        // needs a matching line here.
        cfg.MultiTF.Template = old.MultiTF.Template;
        cfg.MultiTF.CustomMap = old.MultiTF.CustomMap;
        cfg.MultiTF.Enabled = old.MultiTF.Enabled;
        cfg.MultiTF.Preset = old.MultiTF.Preset;
        cfg.MultiTF.CustomTimeframes = old.MultiTF.CustomTimeframes;
        cfg.MultiTF.StitchImages = old.MultiTF.StitchImages;
        cfg.Prompts.Ai1Content = old.Prompts.Ai1Content;
        cfg.Prompts.Ai2Content = old.Prompts.Ai2Content;
        cfg.Prompts.Ai3Content = old.Prompts.Ai3Content;
        cfg.Prompts.LibrarySetId = old.Prompts.LibrarySetId;
        cfg.Prompts.LibraryVersion = old.Prompts.LibraryVersion;
        cfg.Prompts.LibraryContentHash = old.Prompts.LibraryContentHash;
        cfg.Prompts.LibraryAppliedAt = old.Prompts.LibraryAppliedAt;
        cfg.Prompts.AppliedSystemId = old.Prompts.AppliedSystemId;
        cfg.Prompts.AppliedSystemName = old.Prompts.AppliedSystemName;
        cfg.Analysis.TriggerMode = old.Analysis.TriggerMode;
        cfg.Analysis.IntervalMinutes = old.Analysis.IntervalMinutes;
        cfg.Analysis.MinConfidence = old.Analysis.MinConfidence;
        cfg.StopLoss.RiskProfile = old.StopLoss.RiskProfile;
    }

    private void UpgradeVip_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Shell execute hands the address to the default browser. Any failure is ignored.
            Process.Start(new ProcessStartInfo { FileName = "https://lornetra.com/download.php?from=free", UseShellExecute = true });
        }
        catch { }
    }

    /// <summary>
    /// Indents every line by four spaces; for example "a\nb" becomes "    a\n    b".
    /// </summary>
    private static string Indent(string multiLine) => "    " + multiLine.Replace("\n", "\n    ");

    /// <summary>套用前把当前三段提示词备份到 prompt_backups 目录。</summary>
    private static async Task BackupPromptsAsync(MainViewModel vm)
    {
        try
        {
            // Backups go under the bridge folder. Names carry a timestamp to the second, so two
            // backups in the same second share a file name.
            var dir = Path.Combine(vm.BridgePath, "prompt_backups");
            Directory.CreateDirectory(dir);
            var file = Path.Combine(dir, $"prompts_{DateTime.Now:yyyyMMdd_HHmmss}_system.json");
            var backup = new
            {
                SavedAt = DateTime.Now.ToString("O"),
                Source = "built_in_system",
                Ai1 = vm.Config.Prompts.Ai1Content,
                Ai2 = vm.Config.Prompts.Ai2Content,
                Ai3 = vm.Config.Prompts.Ai3Content
            };
            var json = JsonSerializer.Serialize(backup, new JsonSerializerOptions { WriteIndented = true });
            // Written as UTF-8 without a byte-order mark. Any failure is swallowed and the apply
            // continues.
            await File.WriteAllTextAsync(file, json, new UTF8Encoding(false));
        }
        catch { }
    }

    /// <summary>单张内置系统卡片。</summary>
    public sealed class SystemCard
    {
        /// <summary>
        /// Brushes for difficulty levels, shared by every card.
        /// </summary>
        private static readonly Brush LevelEasy = new SolidColorBrush(Color.FromRgb(120, 235, 150));
        private static readonly Brush LevelMid  = new SolidColorBrush(Color.FromRgb(143, 179, 232));
        private static readonly Brush LevelHard = new SolidColorBrush(Color.FromRgb(255, 183, 77));

        public BuiltInSystem Sys { get; init; } = new();
        /// <summary>
        /// Settable because LoadUsageCountsAsync fills it in after the cards exist.
        /// </summary>
        public string UsageText { get; set; } = "";

        public string Name => Sys.Name;
        public string ForWho => Sys.ForWho;
        public string TimeframesText => Sys.TimeframesText;
        public string HowOften => Sys.HowOften;
        public string Style => Sys.Style;
        public string TemplateDesc => Sys.TemplateDesc;
        public Visibility RecommendVisibility => Sys.Recommended ? Visibility.Visible : Visibility.Collapsed;
        public string Holding => Sys.Holding;
        public string Frequency => Sys.Frequency;
        public string Level => Sys.Level;
        /// <summary>
        /// "入门" maps to the easy colour, "高阶" to the hard colour, and any other level to the middle
        /// colour.
        /// </summary>
        public Brush LevelBrush => Sys.Level switch
        {
            "入门" => LevelEasy,
            "高阶" => LevelHard,
            _ => LevelMid
        };
        public Visibility NewVisibility => Sys.IsNew ? Visibility.Visible : Visibility.Collapsed;
        public Visibility VipVisibility => Sys.VipOnly ? Visibility.Visible : Visibility.Collapsed;
        public string NoText => Sys.NoText;
        /// <summary>
        /// A number of 0 or less hides the number badge.
        /// </summary>
        public Visibility NoVisibility => Sys.No > 0 ? Visibility.Visible : Visibility.Collapsed;
        public Visibility UsageVisibility => UsageText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        public string TestNote => Sys.TestNote;
        /// <summary>
        /// The test-note row shows only when the system has a note. RefreshCurrent uses the same
        /// note to flag a weak system in use.
        /// </summary>
        public Visibility TestNoteVisibility => Sys.TestNote.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        public bool Locked => Sys.VipOnly && false;
        public string ApplyText => Locked ? "VIP 专享 · 升级解锁" : "应用这套";
    }

    /// <summary>内置系统的一个类目分组。</summary>
    public sealed class SystemGroup
    {
        public string Key { get; init; } = "";
        public string Title { get; init; } = "";
        public string Desc { get; init; } = "";
        public Brush AccentBrush { get; init; } = Brushes.Gray;
        /// <summary>
        /// Built in RenderSysGroups already filtered, so CountText counts only the cards currently
        /// shown.
        /// </summary>
        public List<SystemCard> Cards { get; init; } = new();
        public string CountText => $"{Cards.Count} 套";
    }

    /// <summary>单张策略卡片: 文件名 / 元数据 / 内容摘要 / 当前是否正在用。</summary>
    public sealed class PackCard
    {
        /// <summary>包里没带这一部分时显示的文案。</summary>
        private const string NotInPack = "不改 (包里没带)";

        /// <summary>
        /// Path of the library file; Name falls back to its file name, and share, apply, edit and
        /// delete act on it.
        /// </summary>
        public string FilePath { get; init; } = "";
        public StrategyPack Pack { get; init; } = new();
        public bool IsCurrent { get; init; }

        /// <summary>
        /// Short alias for the pack metadata used by the text properties below.
        /// </summary>
        private StrategyPackMeta M => Pack.Meta;
        /// <summary>
        /// Packs without a name show their file name without the extension.
        /// </summary>
        public string Name => string.IsNullOrWhiteSpace(M.Name) ? Path.GetFileNameWithoutExtension(FilePath) : M.Name.Trim();
        /// <summary>作者 / 日期 / 品种一行 (空项不显示)。</summary>
        public string AuthorLine
        {
            get
            {
                var parts = new List<string>();
                // Blank fields are left out, so the line can be empty.
                if (!string.IsNullOrWhiteSpace(M.Author)) parts.Add("作者 " + M.Author.Trim());
                if (!string.IsNullOrWhiteSpace(M.CreatedAt)) parts.Add("保存于 " + M.CreatedAt);
                if (!string.IsNullOrWhiteSpace(M.Symbol)) parts.Add("做的品种 " + M.Symbol);
                return string.Join(" · ", parts);
            }
        }
        public string Description => string.IsNullOrWhiteSpace(M.Description) ? "(没有填写说明)" : M.Description.Trim();
        /// <summary>
        /// Packs without a chart section show the "not in pack" text, meaning applying them leaves
        /// timeframes unchanged.
        /// </summary>
        public string TimeframesText => Pack.Chart?.MultiTF is { } m
            ? StrategyPackService.EffectiveTimeframes(m)
            : NotInPack;
        public string RhythmText
        {
            get
            {
                var e = Pack.Entry;
                if (e?.Analysis == null) return NotInPack;
                // Mode 1 shows the pack's trigger summary; any other mode shows the interval, for
                // example "每 15 分钟".
                var when = e.Analysis.TriggerMode == 1 ? e.Analysis.TriggerSummary : $"每 {e.Analysis.IntervalMinutes} 分钟";
                // Only the two one-direction values add a suffix; any other direction adds
                // nothing.
                var dir = e.Direction switch { "TRADE_BUY_ONLY" => " · 只做多", "TRADE_SELL_ONLY" => " · 只做空", _ => "" };
                // For example, a 15-minute interval, confidence 70, buy-only with pending entries
                // shows "每 15 分钟 · 置信度 ≥ 70 · 只做多 · 回踩挂单".
                return $"{when} · 置信度 ≥ {e.Analysis.MinConfidence}{dir}" + (e.Pending?.Enabled == true ? " · 回踩挂单" : "");
            }
        }
        public string ExitText
        {
            get
            {
                if (Pack.Exit?.Risk is not { } r) return NotInPack;
                // Mode 1 is mixed, 2 is pure trailing, and anything else is fixed take-profit. For
                // example, mode 1 with break-even and trailing shows "混合 (落袋+追踪) · 保本/追踪".
                var mode = r.ExitMode switch { 1 => "混合 (落袋+追踪)", 2 => "纯追踪", _ => "固定止盈" };
                var extra = new List<string>();
                if (r.UseBreakEven) extra.Add("保本");
                if (r.UseTrailingStop) extra.Add("追踪");
                if (r.EnablePartialTP) extra.Add("分批止盈");
                return mode + (extra.Count > 0 ? " · " + string.Join("/", extra) : "");
            }
        }
        public string ContentsText
        {
            get
            {
                var parts = new List<string>();
                if (Pack.Prompts != null) parts.Add("提示词");
                // The template count is shown only when the chart section carries templates.
                if (Pack.Chart != null) parts.Add(Pack.Chart.Templates?.Count > 0 ? $"周期 + {Pack.Chart.Templates.Count} 个模板" : "周期");
                if (Pack.Indicators?.Count > 0) parts.Add($"{Pack.Indicators.Count} 个自定义指标");
                if (Pack.Entry != null) parts.Add("开单条件");
                if (Pack.Exit != null) parts.Add("离场风控");
                if (Pack.Models != null) parts.Add("AI 模型");
                // The lots entry shows the pack's lot size.
                if (Pack.Lots != null) parts.Add($"手数 {Pack.Lots.LotSize}");
                return "包含: " + (parts.Count > 0 ? string.Join(" · ", parts) : "无");
            }
        }
        public Visibility CurrentVisibility => IsCurrent ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// Packs whose source is "agent" get the agent badge.
        /// </summary>
        public bool IsAgent => M.Source == "agent";
        public Visibility AgentVisibility => IsAgent ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>卡片上的小标签: 类目 / 持仓 / 开单频率 / 难度。</summary>
        public List<string> Tags
        {
            get
            {
                var tags = new List<string>();
                // CategoryTitle turns the stored key into a display title; an empty title adds no
                // tag.
                var cat = BuiltInSystemService.CategoryTitle(M.Category ?? "");
                if (cat.Length > 0) tags.Add(cat);
                if (!string.IsNullOrWhiteSpace(M.Holding)) tags.Add("持仓 " + M.Holding.Trim());
                if (!string.IsNullOrWhiteSpace(M.Frequency)) tags.Add("开单 " + M.Frequency.Trim());
                if (!string.IsNullOrWhiteSpace(M.Level)) tags.Add("难度 " + M.Level.Trim());
                return tags;
            }
        }
        /// <summary>
        /// The tag row is hidden only for non-agent packs with no tags; agent packs always show it.
        /// </summary>
        public Visibility TagsVisibility => !IsAgent && Tags.Count <= 0 ? Visibility.Collapsed : Visibility.Visible;
    }
}
