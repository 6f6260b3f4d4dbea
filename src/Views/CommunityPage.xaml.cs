/*
 * Shows the user-shared strategies from the plaza list as cards, marks the one whose id matches
 * the applied system, and hands every card action to SystemsPage.Instance. Loading runs on first
 * Loaded and again when the page becomes visible more than two minutes after the last successful
 * load. Apply, a report that returns true, and a publish that returns true each trigger a reload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using AITradeController.Services;
using AITradeController.ViewModels;
using AITradeController.Views.Dialogs;

namespace AITradeController.Views;

/// <summary>「社区」Tab — 用户分享的策略, 按近 7 天盈利账号占比排序。
/// 当前已应用的那一套 (AppliedSystemId=pack:&lt;PackId&gt;) 会被标出。
/// 「应用」「存为我的策略」「举报」「发布当前配置」都交给 SystemsPage 处理。</summary>
public partial class CommunityPage : UserControl
{
    /// <summary>
    /// Set while a load is in flight so that overlapping triggers are dropped rather than queued.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Stays MinValue until the first successful load, so after a failed load the next time the
    /// page is shown it still loads.
    /// </summary>
    private DateTime _loadedAt = DateTime.MinValue;

    private List<StrategyCloudService.PlazaItem> _items = new();
    private MainViewModel? Vm => DataContext as MainViewModel;

    public CommunityPage()
    {
        InitializeComponent();
        IsVisibleChanged += async (_, e) =>
        {
            // Example: if the last load was at 10:00, showing the page at 10:01 keeps the list,
            // while showing it at 10:03 reloads it.
            if (e.NewValue is true && (DateTime.Now - _loadedAt).TotalMinutes > 2) await LoadAsync();
        };
        Loaded += async (_, _) => { if (_loadedAt == DateTime.MinValue) await LoadAsync(); };
    }

    public async Task LoadAsync()
    {
        var vm = Vm;
        // Without a MainViewModel there is no account login to query, so nothing is loaded.
        if (vm == null || _loading) return;
        _loading = true;
        TxtCommunityInfo.Text = "加载中…";
        try
        {
            var list = await StrategyCloudService.ListPlazaAsync(vm.CurrentAccountLogin);
            // Only items whose Source is "user" are kept, in the order the server returned them.
            _items = list.Items.Where(i => i.Source == "user").ToList();
            // A blank notice leaves the previous notice text in place.
            if (!string.IsNullOrWhiteSpace(list.CommunityNotice))
                TxtCommunityNotice.Text = "⚠ " + list.CommunityNotice.Trim();
            _loadedAt = DateTime.Now;
            Render();
        }
        catch (Exception ex)
        {
            TxtCommunityInfo.Text = "加载失败: " + ex.Message;
            // Only the displayed list is cleared; _items keeps the last successful result.
            LstCommunity.ItemsSource = null;
            BoxCommunityEmpty.Visibility = Visibility.Visible;
            TxtCommunityEmpty.Text = "连不上 strategy-plaza.example, 稍后点「刷新」再试。";
        }
        finally { _loading = false; }
    }

    private void Render()
    {
        var applied = Vm?.Config?.Prompts?.AppliedSystemId ?? "";
        // PackId falls back to "plaza-" plus Id, so an item with Id 42 and no PackId is current
        // when AppliedSystemId is "pack:plaza-42".
        LstCommunity.ItemsSource = _items.Select(i => new SystemsPage.PlazaCard
        {
            Item = i,
            IsCurrent = applied == "pack:" + (string.IsNullOrEmpty(i.PackId) ? ("plaza-" + i.Id) : i.PackId),
        }).ToList();
        BoxCommunityEmpty.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        TxtCommunityInfo.Text = _items.Count == 0
            ? ""
            : $"{_items.Count} 套 · 用户分享 · 按近 7 天盈利账号占比排序";
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();

    private async void Apply_Click(object sender, RoutedEventArgs e)
    {
        // The clicked element's Tag must carry its card, and nothing happens before SystemsPage
        // exists.
        if ((sender as FrameworkElement)?.Tag is not SystemsPage.PlazaCard card || SystemsPage.Instance == null) return;
        await SystemsPage.Instance.CommunityApplyAsync(card, Window.GetWindow(this));
        // Reloads so the current-strategy mark follows the newly applied one.
        await LoadAsync();
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not SystemsPage.PlazaCard card || SystemsPage.Instance == null) return;
        await SystemsPage.Instance.CommunitySaveAsync(card);
    }

    private async void Report_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not SystemsPage.PlazaCard card || SystemsPage.Instance == null) return;
        if (await SystemsPage.Instance.CommunityReportAsync(card, Window.GetWindow(this))) await LoadAsync();
    }

    private async void PublishLive_Click(object sender, RoutedEventArgs e)
    {
        if (SystemsPage.Instance == null) return;
        if (SystemsPage.Instance.PublishLive(Window.GetWindow(this))) await LoadAsync();
    }

    private void Mine_Click(object sender, RoutedEventArgs e)
    {
        if (Vm == null) return;
        // Opens as a modal dialog owned by the window hosting this page.
        new StrategyMineWindow(Vm) { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    /// <summary>卡片里的升级超链接, 打开系统管理页的升级入口。</summary>
    private void Upgrade_Click(object sender, RoutedEventArgs e) => SystemsPage.Instance?.OpenUpgrade();
}
