using System;
using System.Windows;
using System.Windows.Controls;
using AITradeController.Services;
using AITradeController.ViewModels;

namespace AITradeController.Views.Dialogs;

/// <summary>我的发布: 这个 MT5 账号发布到策略广场的策略 (状态、下载量)、作者奖励, 可自己下架 / 重新上架。</summary>
public sealed class StrategyMineWindow : Window
{
    private readonly MainViewModel _vm;
    private readonly StackPanel _body = new();
    private readonly TextBlock _foot = PackUi.Text("", 12, PackUi.FgDim, new Thickness(0));

    public StrategyMineWindow(MainViewModel vm)
    {
        _vm = vm;
        PackUi.SetupWindow(this, "我的发布", 780, 660);
        var refresh = PackUi.Btn("刷新", false);
        refresh.Click += async (_, _) => await ReloadAsync();
        var close = PackUi.Btn("关闭", true);
        close.IsCancel = true;
        close.Click += (_, _) => Close();
        PackUi.Frame(this, _body, _foot, refresh, close);
        Loaded += async (_, _) => await ReloadAsync();
    }

    private async System.Threading.Tasks.Task ReloadAsync()
    {
        _body.Children.Clear();
        var account = _vm.CurrentAccountLogin;
        if (account <= 0)
        {
            _body.Children.Add(PackUi.Text("EA 还没连上, 拿不到 MT5 账号。发布记录按授权账号查询, 请先让 EA 运行起来。", 13, PackUi.FgWarn, new Thickness(0)));
            return;
        }
        _foot.Text = "正在读取…";
        StrategyPublishService.Mine mine;
        try
        {
            mine = await StrategyPublishService.MineAsync(account);
        }
        catch (Exception ex)
        {
            _foot.Text = "";
            _body.Children.Add(PackUi.Text("✗ 读取失败: " + ex.Message, 13, PackUi.FgErr, new Thickness(0)));
            return;
        }
        _foot.Text = $"MT5 账号 {account} · 刷新于 {DateTime.Now:HH:mm:ss}";
        _body.Children.Add(PackUi.Text($"已发布 {mine.Items.Count} 套 · 奖励待发放 {mine.RewardPending} · 已发放 {mine.RewardPaid}",
            14, PackUi.FgMain, new Thickness(0, 0, 0, 10), true));
        if (mine.Items.Count == 0)
            _body.Children.Add(PackUi.Text("还没有发布过策略。在「一键系统 → 我的策略」卡片上点「发布」即可。", 12.5, PackUi.FgSub, new Thickness(0, 0, 0, 10)));
        foreach (var it in mine.Items)
        {
            var info = new StackPanel();
            info.Children.Add(PackUi.Text(it.Name, 13.5, PackUi.FgMain, new Thickness(0), true));
            info.Children.Add(PackUi.Text($"{it.StatusText} · {(it.Access == "vip" ? "VIP" : "免费")} · 下载 {it.Downloads} · 近 30 天在用 {it.Users30} · 发布于 {it.CreatedAt}",
                12, it.Status == "published" ? PackUi.FgOk : PackUi.FgWarn, new Thickness(0, 3, 0, 0)));
            if (it.HiddenReason.Length > 0)
                info.Children.Add(PackUi.Text("下架原因: " + it.HiddenReason, 12, PackUi.FgWarn, new Thickness(0, 3, 0, 0)));
            var toggle = PackUi.Btn(it.Status == "published" ? "下架" : "重新上架", false);
            toggle.VerticalAlignment = VerticalAlignment.Center;
            toggle.Click += async (_, _) => await ToggleAsync(it, account);
            var row = new DockPanel();
            DockPanel.SetDock(toggle, Dock.Right);
            row.Children.Add(toggle);
            row.Children.Add(info);
            _body.Children.Add(PackUi.Box(row, new Thickness(0, 0, 0, 8)));
        }
        if (mine.Rewards.Count > 0)
        {
            _body.Children.Add(PackUi.Text("作者奖励", 13.5, PackUi.FgMain, new Thickness(0, 10, 0, 4), true));
            foreach (var r in mine.Rewards)
                _body.Children.Add(PackUi.Text($"{r.Month} · {r.Item} · {r.Amount} · {r.StatusText}" + (r.PaidAt.Length > 0 ? " (" + r.PaidAt + ")" : ""),
                    12.5, r.Status == "paid" ? PackUi.FgOk : PackUi.FgSub, new Thickness(0, 2, 0, 0)));
        }
        if (mine.Rules.Length > 0)
            _body.Children.Add(PackUi.Text(mine.Rules, 12, PackUi.FgDim, new Thickness(0, 12, 0, 0)));
        if (mine.RewardRules.Length > 0)
            _body.Children.Add(PackUi.Text(mine.RewardRules, 12, PackUi.FgDim, new Thickness(0, 8, 0, 0)));
    }

    private async System.Threading.Tasks.Task ToggleAsync(StrategyPublishService.MineItem it, long account)
    {
        var hide = it.Status == "published";
        if (hide && MessageBox.Show("从策略广场下架「" + it.Name + "」?\n\n下架后别人看不到也下载不了, 以后可以在这里重新上架。", "下架",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        try
        {
            var hidden = await StrategyPublishService.HideAsync(it.Id, account);
            _vm.ShowToast(hidden ? "已下架: " + it.Name : "已重新上架: " + it.Name);
        }
        catch (Exception ex)
        {
            MessageBox.Show((hide ? "下架" : "重新上架") + "失败: " + ex.Message, "我的发布", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        await ReloadAsync();
    }
}
