using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using AITradeController.Services;

namespace AITradeController.Views.Dialogs;

/// <summary>
/// 选 AI 教学 — 换教学盘 / 输邀请码 / 回代理默认 / 关掉, 并勾品种: 有跟单时勾的是跟单品种,
/// 否则是提醒品种。结果里 null = 这一项没改 (取消时全是 null)。
/// </summary>
public sealed class TeacherPickerWindow : Window
{
    public sealed record PickChoice(string Action, long TeacherId, string Code);

    public sealed class PickResult
    {
        public List<string>? SymbolFilter { get; init; }
        public PickChoice? Choice { get; init; }
        public List<string>? CopySymbols { get; init; }
    }

    private TeacherPickerWindow() { }

    public static PickResult Ask(Window? owner, IEnumerable<LicenseCheckService.TeacherInfo> teachers, long currentId, string mode,
        IEnumerable<string> symbolCatalog, IEnumerable<string> initialSymbols, bool copyShown, string copyNote,
        bool strategyWording, bool agentBrief)
    {
        var w = new TeacherPickerWindow { Owner = owner };
        PackUi.SetupWindow(w, "选 AI 教学", 640, 720);
        var panel = new StackPanel();
        panel.Children.Add(PackUi.Text("AI 教学", 14, PackUi.FgMain, new Thickness(0, 0, 0, 6), true));

        // 每个选项: 单选框 → (action, teacherId)
        var options = new List<(RadioButton rb, string action, long id)>();
        RadioButton Option(string action, long id, string title, params string[] lines)
        {
            var sp = new StackPanel();
            sp.Children.Add(PackUi.Text(title, 13.5, PackUi.FgMain, new Thickness(0), true));
            foreach (var ln in lines.Where(l => !string.IsNullOrWhiteSpace(l)))
                sp.Children.Add(PackUi.Text(ln, 12, PackUi.FgSub, new Thickness(0, 2, 0, 0)));
            var rb = new RadioButton { GroupName = "teacher", Content = sp, Margin = new Thickness(0, 4, 0, 4) };
            panel.Children.Add(rb);
            options.Add((rb, action, id));
            return rb;
        }
        foreach (var t in teachers)
        {
            var tags = new List<string>();
            if (t.IsDefault) tags.Add("代理默认");
            if (t.IsSelf) tags.Add("我的教学盘");
            var detail = agentBrief ? "" : string.Join(" · ", new[]
            {
                t.AgentName, string.IsNullOrEmpty(t.AccountMasked) ? "" : "账号 " + t.AccountMasked,
                t.IsDemo == true ? "模拟盘" : t.IsDemo == false ? "实盘" : "", t.Style, t.Online ? "EA 在线" : "EA 离线",
                string.IsNullOrEmpty(t.Symbols) ? "" : "品种 " + t.Symbols
            }.Where(x => !string.IsNullOrEmpty(x)));
            var intro = agentBrief || string.IsNullOrEmpty(t.Intro) ? "" : (t.Intro.Length > 120 ? t.Intro[..120] + "…" : t.Intro);
            Option("pick", t.Id, t.Title + (tags.Count > 0 ? " (" + string.Join(", ", tags) + ")" : ""), detail, intro);
        }
        var rbDefault = Option("default", 0, "用代理默认的教学盘");
        var rbNone = Option("none", 0, "不接收 AI 教学动态");
        // 当前状态对应的选项; 选的和它一样就不算改
        var current = mode == "none" ? rbNone
            : (mode == "pick" || mode == "code") ? options.FirstOrDefault(o => o.action == "pick" && o.id == currentId).rb ?? rbDefault
            : rbDefault;
        current.IsChecked = true;

        panel.Children.Add(PackUi.Text("有邀请码? 填在这里 (填了就按邀请码订阅)", 12.5, PackUi.FgSub, new Thickness(0, 10, 0, 0)));
        var code = PackUi.Input("");
        panel.Children.Add(code);

        // 品种勾选: 有跟单 → 跟单 / 策略品种; 否则 → 只提醒这些品种 (一个不勾 = 全部提醒)
        var init = new HashSet<string>(initialSymbols, StringComparer.OrdinalIgnoreCase);
        panel.Children.Add(PackUi.Text(!copyShown ? "只提醒这些品种 (一个不勾 = 全部提醒)"
            : strategyWording ? "开启策略的品种 (勾上并同意风险提示后, 按 AI 教学在您的账户上执行; 全不勾 = 关闭策略)"
            : "跟单品种 (勾上并同意风险提示后, 按教学盘在你的账户上跟单; 全不勾 = 关闭跟单)",
            13.5, PackUi.FgMain, new Thickness(0, 16, 0, 4), true));
        if (copyShown && !string.IsNullOrWhiteSpace(copyNote))
            panel.Children.Add(PackUi.Text("⚠ " + copyNote.Trim(), 12, PackUi.FgWarn, new Thickness(0, 0, 0, 4)));
        var wrap = new WrapPanel();
        var boxes = symbolCatalog.Select(s => new CheckBox
        {
            Content = PackUi.Text(s, 13, PackUi.FgMain, new Thickness(0)), Tag = s,
            IsChecked = init.Contains(s), Margin = new Thickness(0, 4, 18, 4)
        }).ToList();
        foreach (var cb in boxes) wrap.Children.Add(cb);
        panel.Children.Add(boxes.Count > 0 ? wrap : PackUi.Text("暂时没有可选的品种", 12, PackUi.FgDim, new Thickness(0)));

        var root = new DockPanel { Margin = new Thickness(20, 16, 20, 16) };
        var bar = DialogBar.Make(w, "确定", "取消", out _);
        DockPanel.SetDock(bar, Dock.Bottom);
        root.Children.Add(bar);
        root.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = panel });
        w.Content = root;
        if (w.ShowDialog() != true) return new PickResult();

        var picked = boxes.Where(b => b.IsChecked == true).Select(b => (string)b.Tag).ToList();
        var syms = init.SetEquals(picked) ? null : picked;
        var sel = options.First(o => o.rb.IsChecked == true);
        var choice = code.Text.Trim() != "" ? new PickChoice("code", 0, code.Text.Trim())
            : sel.rb != current ? new PickChoice(sel.action, sel.id, "")
            : null;
        return new PickResult
        {
            SymbolFilter = copyShown ? null : syms,
            CopySymbols = copyShown ? syms : null,
            Choice = choice
        };
    }
}
