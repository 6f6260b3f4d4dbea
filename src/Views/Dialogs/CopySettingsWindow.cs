using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using AITradeController.ViewModels;

namespace AITradeController.Views.Dialogs;

/// <summary>跟单 / 策略设置 — 点「保存」才写回 store 并返回 true; 取消时 store 一个字段都不动。</summary>
public sealed class CopySettingsWindow : Window
{
    private CopySettingsWindow() { }

    public static bool Edit(Window? owner, CopyStore store)
    {
        bool strat = store.Wording == "strategy";
        var w = new CopySettingsWindow { Owner = owner };
        PackUi.SetupWindow(w, strat ? "策略设置" : "跟单设置", 600, 680);
        var panel = new StackPanel();
        var err = PackUi.Text("", 12.5, PackUi.FgErr, new Thickness(0, 8, 0, 0));

        TextBox Field(string label, string hint, double value)
        {
            panel.Children.Add(PackUi.Text(label, 13, PackUi.FgMain, new Thickness(0, 10, 0, 0), true));
            panel.Children.Add(PackUi.Text(hint, 12, PackUi.FgDim, new Thickness(0, 2, 0, 0)));
            var tb = PackUi.Input(value.ToString("0.##", CultureInfo.InvariantCulture));
            panel.Children.Add(tb);
            return tb;
        }
        // 策略按固定手数下单; 跟单按老师手数 × 倍数, 再受单笔上限约束
        var lotMul = strat ? null : Field("手数倍数", "跟单手数 = 老师手数 × 倍数 (不足 0.01 按 0.01)", store.LotMultiple);
        var maxLots = strat ? null : Field("单笔上限 (手)", "单笔跟单手数不超过它; 0 = 不限", store.MaxLots);
        var fixedLots = strat ? Field("每单手数", "每次开单用的固定手数 (0.01 ~ 100)", store.FixedLots > 0 ? store.FixedLots : 0.01) : null;
        var maxOpen = Field("同时持仓上限 (张)", "持仓中的单到这个数就不再开新单", store.MaxOpen);
        var dailyLoss = Field("每日最多亏 (账户货币)", "当天已平亏损到这个数就暂停到明天; 0 = 不限", store.DailyMaxLoss);
        var maxAge = Field("最长追单时间 (秒)", "动作过去超过这个秒数就不追", store.MaxAgeSec);
        var maxDev = Field("最大价格偏离 (%)", "现价偏离" + (strat ? " AI 教学" : "老师") + "成交价超过这个百分比就不开", store.MaxDeviationPct);
        var slTp = new CheckBox { IsChecked = store.CopySlTp, Margin = new Thickness(0, 14, 0, 0), Content = PackUi.Text("同步止损止盈", 13, PackUi.FgMain, new Thickness(0)) };
        var modify = new CheckBox { IsChecked = store.FollowModify, Margin = new Thickness(0, 8, 0, 0), Content = PackUi.Text("之后改止损止盈也跟着改 (需先勾上一项)", 13, PackUi.FgMain, new Thickness(0)) };
        panel.Children.Add(slTp);
        panel.Children.Add(modify);
        panel.Children.Add(PackUi.Text("品种对应", 13, PackUi.FgMain, new Thickness(0, 14, 0, 0), true));
        panel.Children.Add(PackUi.Text("你的平台品种名和" + (strat ? " AI 教学" : "老师") + "不同时填, 一行一个, 如 XAUUSD=XAUUSDm", 12, PackUi.FgDim, new Thickness(0, 2, 0, 0)));
        var map = PackUi.Input(string.Join("\n", store.SymbolMap.Select(kv => kv.Key + "=" + kv.Value)), multiLine: true);
        map.Height = 96;
        panel.Children.Add(map);
        panel.Children.Add(err);

        bool Accept()
        {
            var bad = new List<string>();
            double Num(TextBox? tb, string name, double min, double max, double old)
            {
                if (tb == null) return old;
                if (double.TryParse(tb.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v >= min && v <= max) return v;
                bad.Add($"{name} 要在 {min:0.##} ~ {max:0.##} 之间");
                return old;
            }
            var mul = Num(lotMul, "手数倍数", 0.01, 100, store.LotMultiple);
            var ml = Num(maxLots, "单笔上限", 0, 100, store.MaxLots);
            var fl = Num(fixedLots, "每单手数", 0.01, 100, store.FixedLots);
            var mo = Num(maxOpen, "同时持仓上限", 1, 100, store.MaxOpen);
            var dl = Num(dailyLoss, "每日最多亏", 0, 1_000_000, store.DailyMaxLoss);
            var age = Num(maxAge, "最长追单时间", 1, 3600, store.MaxAgeSec);
            var dev = Num(maxDev, "最大价格偏离", 0, 100, store.MaxDeviationPct);
            var pairs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var ln in map.Text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var kv = ln.Split('=', 2, StringSplitOptions.TrimEntries);
                if (kv.Length == 2 && kv[0].Length > 0 && kv[1].Length > 0) pairs[kv[0].ToUpperInvariant()] = kv[1];
                else bad.Add("品种对应这一行看不懂: " + ln);
            }
            if (bad.Count > 0) { err.Text = string.Join("\n", bad); return false; }
            store.LotMultiple = mul; store.MaxLots = ml; store.FixedLots = fl; store.MaxOpen = (int)mo;
            store.DailyMaxLoss = dl; store.MaxAgeSec = (int)age; store.MaxDeviationPct = dev;
            store.CopySlTp = slTp.IsChecked == true; store.FollowModify = modify.IsChecked == true;
            store.SymbolMap = pairs;
            return true;
        }

        var root = new DockPanel { Margin = new Thickness(20, 16, 20, 16) };
        var bar = DialogBar.Make(w, "保存", "取消", out _, Accept);
        DockPanel.SetDock(bar, Dock.Bottom);
        root.Children.Add(bar);
        root.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = panel });
        w.Content = root;
        return w.ShowDialog() == true;
    }
}
