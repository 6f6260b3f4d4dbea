using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AITradeController.Services;
using AITradeController.ViewModels;

namespace AITradeController.Views.Dialogs;

/// <summary>套用策略包: 按区块列出会改什么, 勾选后写模板 / 指标、改配置、留撤销清单, 再保存并让 EA 热加载。</summary>
public sealed class StrategyImportWindow : Window
{
    private readonly MainViewModel _vm;
    private readonly StrategyImportPreview _preview;
    private readonly List<(string Key, CheckBox Cb)> _sections = new();
    private readonly List<(string Path, CheckBox Cb)> _indicators = new();
    private readonly Button _apply = PackUi.Btn("套用勾选的部分", true);

    public StrategyImportWindow(MainViewModel vm, StrategyPack pack, StrategyImportPreview preview)
    {
        _vm = vm;
        _preview = preview;
        var m = pack.Meta;
        PackUi.SetupWindow(this, "套用策略: " + m.Name, 720, 720);
        var body = new StackPanel();
        body.Children.Add(PackUi.Text(string.IsNullOrWhiteSpace(m.Name) ? "未命名策略" : m.Name.Trim(), 16, PackUi.FgMain, new Thickness(0), true));
        var meta = string.Join(" · ", new[] { m.Author, m.CreatedAt, m.Symbol }.Where(s => !string.IsNullOrWhiteSpace(s)));
        if (meta.Length > 0) body.Children.Add(PackUi.Text(meta, 12, PackUi.FgDim, new Thickness(0, 2, 0, 0)));
        if (!string.IsNullOrWhiteSpace(m.Description)) body.Children.Add(PackUi.Text(m.Description.Trim(), 12.5, PackUi.FgSub, new Thickness(0, 6, 0, 0)));
        foreach (var w in preview.Warnings)
            body.Children.Add(PackUi.Text(w, 12.5, PackUi.FgWarn, new Thickness(0, 6, 0, 0)));
        body.Children.Add(PackUi.Text("勾选要套用的部分 (API Key、中转站不会改; 套用前自动备份, 可撤销):", 12.5, PackUi.FgSub, new Thickness(0, 12, 0, 8)));

        var list = new StackPanel();
        foreach (var s in preview.Sections)
        {
            var (cb, panel) = PackUi.Section(s.Title, s.Checked, s.Enabled, s.Lines, s.DisabledReason);
            _sections.Add((s.Key, cb));
            list.Children.Add(panel);
            if (s.Key != "chart" || preview.Indicators.Count == 0) continue;
            // The indicators the pack can install may be unticked one by one, and only count
            // while the chart section itself is ticked.
            panel.Children.Add(PackUi.Text("安装这些指标:", 12, PackUi.FgSub, new Thickness(28, 6, 0, 0)));
            foreach (var ind in preview.Indicators)
            {
                var icb = new CheckBox
                {
                    Content = PackUi.Text(ind.DisplayName + (ind.HasSource ? "" : " (只有 .ex5)"), 12, PackUi.FgMain, new Thickness(0)),
                    IsChecked = true, IsEnabled = cb.IsChecked == true, Margin = new Thickness(44, 3, 0, 0)
                };
                _indicators.Add((ind.Path, icb));
                panel.Children.Add(icb);
            }
            cb.Checked += (_, _) => _indicators.ForEach(i => i.Cb.IsEnabled = true);
            cb.Unchecked += (_, _) => _indicators.ForEach(i => i.Cb.IsEnabled = false);
        }
        body.Children.Add(PackUi.Box(list, new Thickness(0)));

        _apply.Click += async (_, _) => await ApplyAsync(pack);
        var cancel = PackUi.Btn("取消", false);
        cancel.IsCancel = true;
        PackUi.Frame(this, body, null, _apply, cancel);
    }

    private async System.Threading.Tasks.Task ApplyAsync(StrategyPack pack)
    {
        var keys = _sections.Where(s => s.Cb.IsChecked == true).Select(s => s.Key).ToList();
        if (keys.Count == 0)
        {
            MessageBox.Show("一个部分都没勾选。", "套用策略", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The window may have been open a while, so the page's checks run again right before
        // anything is written.
        if (!SystemsPage.GuardPackOpStatic(_vm, "套用")) return;
        _apply.IsEnabled = false;
        Mouse.OverrideCursor = Cursors.Wait;
        List<string> lines;
        var applied = false;
        try
        {
            lines = StrategyPackService.ApplyPreview(_preview, _vm.Config, _vm.BridgePath, keys,
                _indicators.Where(i => i.Cb.IsChecked == true).Select(i => i.Path));
            applied = true;
            await _vm.SaveConfigFromPageAsync();
        }
        catch (Exception ex)
        {
            // Not saved: the apply is taken back through its own undo manifest, so the files and
            // the in-memory config match config.json again.
            if (applied && StrategyPackService.FindLatestUndoable(_vm.BridgePath) is { } um)
            {
                try { StrategyPackService.UndoFiles(um); StrategyPackService.UndoConfig(_vm.Config, um); StrategyPackService.MarkUndone(um); } catch { }
            }
            Mouse.OverrideCursor = null;
            _apply.IsEnabled = true;
            MessageBox.Show("套用失败: " + ex.Message, "失败", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (keys.Contains("prompts") && _vm.ReloadPromptsCommand.CanExecute(null))
        {
            try { await _vm.ReloadPromptsCommand.ExecuteAsync(null); } catch { }
        }
        Mouse.OverrideCursor = null;
        MessageBox.Show($"已套用「{pack.Meta.Name}」\n\n" + string.Join("\n", lines) +
            "\n\nEA 约 1 秒后热加载。不满意可以在「一键系统」页点「撤销上次套用」。",
            "套用完成", MessageBoxButton.OK, MessageBoxImage.Information);
        Close();
    }
}
