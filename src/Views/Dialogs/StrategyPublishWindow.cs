using System;
using System.Windows;
using System.Windows.Controls;
using AITradeController.Services;
using AITradeController.ViewModels;

namespace AITradeController.Views.Dialogs;

/// <summary>发布到策略广场: 先按 MT5 授权账号查上架门禁 (近 30 天记录), 合格且同意后才能发布。Published = 真的发出去了。</summary>
public sealed class StrategyPublishWindow : Window
{
    public bool Published { get; private set; }

    private readonly MainViewModel _vm;
    private readonly string _packJson;
    private readonly StackPanel _gate = new();
    private readonly TextBox _name, _author, _desc;
    private readonly RadioButton _vip;
    private readonly CheckBox _consent;
    private readonly Button _publish = PackUi.Btn("发布", true);
    private readonly TextBlock _foot = PackUi.Text("", 12, PackUi.FgSub, new Thickness(0));
    private bool _gateOk;

    public StrategyPublishWindow(MainViewModel vm, string packJson, string name, string desc)
    {
        _vm = vm;
        _packJson = packJson;
        PackUi.SetupWindow(this, "发布到策略广场", 680, 720);
        var body = new StackPanel();
        body.Children.Add(PackUi.Box(_gate, new Thickness(0, 0, 0, 6)));
        _gate.Children.Add(PackUi.Text("正在按 MT5 账号 " + vm.CurrentAccountLogin + " 检查上架条件…", 13, PackUi.FgSub, new Thickness(0)));
        _name = PackUi.Field(body, "名称", name);
        _author = PackUi.Field(body, "作者 (广场上显示的名字)", "");
        _desc = PackUi.Field(body, "说明", desc, true);
        body.Children.Add(PackUi.Text("谁能下载", 12.5, PackUi.FgSub, new Thickness(0, 10, 0, 0)));
        var free = new RadioButton { Content = PackUi.Text("免费: 所有人都能下载", 13, PackUi.FgMain, new Thickness(0)), IsChecked = true, Margin = new Thickness(0, 4, 0, 0) };
        _vip = new RadioButton { Content = PackUi.Text("VIP: 只有 VIP 用户能下载", 13, PackUi.FgMain, new Thickness(0)), Margin = new Thickness(0, 4, 0, 0) };
        body.Children.Add(free);
        body.Children.Add(_vip);
        _consent = new CheckBox
        {
            Content = PackUi.Text("我确认这套策略由我自己编写和运行, 同意把它和近 30 天的交易记录公开展示在策略广场; 它不构成投资建议, 别人套用后的盈亏与我和平台无关。", 12.5, PackUi.FgMain, new Thickness(0)),
            Margin = new Thickness(0, 14, 0, 0)
        };
        _consent.Checked += (_, _) => UpdateButton();
        _consent.Unchecked += (_, _) => UpdateButton();
        body.Children.Add(_consent);
        _publish.Click += async (_, _) => await PublishAsync();
        var cancel = PackUi.Btn("取消", false);
        cancel.IsCancel = true;
        PackUi.Frame(this, body, _foot, _publish, cancel);
        UpdateButton();
        Loaded += async (_, _) => await CheckAsync();
    }

    private void UpdateButton() => _publish.IsEnabled = _gateOk && _consent.IsChecked == true;

    private async System.Threading.Tasks.Task CheckAsync()
    {
        StrategyPublishService.GateResult g;
        try
        {
            g = await StrategyPublishService.CheckAsync(_packJson, _vm.CurrentAccountLogin, _name.Text.Trim(), _desc.Text.Trim());
        }
        catch (Exception ex)
        {
            _gate.Children.Clear();
            _gate.Children.Add(PackUi.Text("✗ 检查上架条件失败: " + ex.Message, 13, PackUi.FgErr, new Thickness(0)));
            return;
        }
        _gate.Children.Clear();
        _gate.Children.Add(g.Ok
            ? PackUi.Text("✓ 这个账号满足上架条件", 13.5, PackUi.FgOk, new Thickness(0), true)
            : PackUi.Text("✗ 这个账号暂时不满足上架条件", 13.5, PackUi.FgErr, new Thickness(0), true));
        foreach (var r in g.Reasons)
            _gate.Children.Add(PackUi.Text("· " + r, 12.5, g.Ok ? PackUi.FgWarn : PackUi.FgErr, new Thickness(12, 3, 0, 0)));
        if (g.Record is { } rec)
            _gate.Children.Add(PackUi.Text($"近 30 天记录: {rec.Days:0.#} 天 · {rec.N} 单 · 净盈亏 {rec.Net:0.##} · 最大回撤 {rec.MaxDd:0.##}" +
                (rec.Running ? " · EA 正在运行" : ""), 12.5, PackUi.FgSub, new Thickness(0, 6, 0, 0)));
        if (g.Item is { Id: > 0 } it)
            _gate.Children.Add(PackUi.Text($"⚠ 广场上已有这套策略 (#{it.Id} {it.Slug})", 12.5, PackUi.FgWarn, new Thickness(0, 6, 0, 0)));
        if (g.Message.Length > 0)
            _gate.Children.Add(PackUi.Text(g.Message, 12.5, PackUi.FgSub, new Thickness(0, 6, 0, 0)));
        if (g.Rules.Length > 0)
            _gate.Children.Add(PackUi.Text(g.Rules, 12, PackUi.FgDim, new Thickness(0, 8, 0, 0)));
        _gateOk = g.Ok;
        UpdateButton();
    }

    private async System.Threading.Tasks.Task PublishAsync()
    {
        var name = _name.Text.Trim();
        if (name.Length == 0)
        {
            _foot.Text = "名称不能为空";
            return;
        }
        _publish.IsEnabled = false;
        _foot.Text = "正在发布…";
        try
        {
            var r = await StrategyPublishService.PublishAsync(_packJson, _vm.CurrentAccountLogin, name, _author.Text.Trim(), _desc.Text.Trim(), _vip.IsChecked == true);
            Published = true;
            MessageBox.Show(r.Message.Length > 0 ? r.Message : "已发布到策略广场: " + name, "发布成功", MessageBoxButton.OK, MessageBoxImage.Information);
            Close();
        }
        catch (Exception ex)
        {
            _foot.Text = "";
            MessageBox.Show("发布失败: " + ex.Message, "发布", MessageBoxButton.OK, MessageBoxImage.Warning);
            UpdateButton();
        }
    }
}
