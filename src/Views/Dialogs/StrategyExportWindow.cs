using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using AITradeController.Services;
using AITradeController.ViewModels;

namespace AITradeController.Views.Dialogs;

/// <summary>把当前配置保存成策略包, 存进「我的策略」。SavedToLibrary = 真的存了。</summary>
public sealed class StrategyExportWindow : Window
{
    public bool SavedToLibrary { get; private set; }

    public StrategyExportWindow(MainViewModel vm, StrategyExportScan scan)
    {
        PackUi.SetupWindow(this, "保存当前策略", 660, 640);
        var body = new StackPanel();
        var applied = (vm.Config.Prompts?.AppliedSystemName ?? "").Trim();
        if (applied.StartsWith("策略包 · ")) applied = applied["策略包 · ".Length..];
        var name = PackUi.Field(body, "名称", applied);
        var author = PackUi.Field(body, "作者 (以「我」开头表示是你自己的策略)", "我");
        var desc = PackUi.Field(body, "说明 (这套策略怎么做、适合什么行情)", "", true);

        body.Children.Add(PackUi.Text("包里会带上", 12.5, PackUi.FgSub, new Thickness(0, 12, 0, 4)));
        var contents = new List<string> { "AI-1/2/3 提示词", "看图周期和模板方案", "分析节奏、方向、挂单", "离场风控" };
        contents.AddRange(scan.Templates.Select(t => "模板 " + t.Name + ".tpl"));
        contents.AddRange(scan.Indicators.Select(i => "指标 " + i.DisplayName + (i.HasSource ? " (源码)" : " (只有 .ex5)")));
        contents.AddRange(scan.Warnings.Select(w => "⚠ " + w));
        var list = new StackPanel();
        foreach (var c in contents)
            list.Children.Add(PackUi.Text(c, 12, c.StartsWith("⚠") ? PackUi.FgWarn : PackUi.FgMain, new Thickness(0, 2, 0, 0)));
        body.Children.Add(PackUi.Box(list, new Thickness(0)));
        CheckBox Option(string text)
        {
            var cb = new CheckBox { Content = PackUi.Text(text, 13, PackUi.FgMain, new Thickness(0)), Margin = new Thickness(0, 10, 0, 0) };
            body.Children.Add(cb);
            return cb;
        }
        var models = Option("也带上 AI-1/2/3 的模型名 (不含 API Key 和中转站)");
        var lots = Option($"也带上手数 ({vm.Config.Trading.LotSize})");

        var save = PackUi.Btn("存进「我的策略」", true);
        var cancel = PackUi.Btn("取消", false);
        cancel.IsCancel = true;
        save.Click += (_, _) =>
        {
            if (name.Text.Trim().Length == 0)
            {
                MessageBox.Show("给这套策略起个名字。", "保存当前策略", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var opt = new StrategyExportOptions
            {
                Name = name.Text, Author = author.Text, Description = desc.Text,
                Models = models.IsChecked == true, Lots = lots.IsChecked == true
            };
            try
            {
                var pack = StrategyPackService.BuildPack(vm.Config, scan, opt, AppInfo.Version, vm.Status?.EaVersion ?? "",
                    (vm.Status?.Symbol?.Name ?? "").Trim(), null);
                StrategyPackService.SaveToLibrary(pack);
            }
            catch (Exception ex)
            {
                MessageBox.Show("保存失败: " + ex.Message, "保存当前策略", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            SavedToLibrary = true;
            Close();
        };
        PackUi.Frame(this, body, null, save, cancel);
    }
}
