using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace AITradeController.Views.Dialogs;

/// <summary>开跟单 / 开策略前的风险同意窗 — 勾选同意并点「同意并开启」才返回 true。</summary>
public sealed class CopyConsentWindow : Window
{
    private CopyConsentWindow() { }

    public static bool Ask(Window? owner, string title, List<string> symbols, string? note, bool strategyWording)
    {
        string Wording(string copy, string strategy) => strategyWording ? strategy : copy;
        var w = new CopyConsentWindow { Owner = owner };
        PackUi.SetupWindow(w, Wording("开启跟单 — 风险提示", "开启策略 — 风险提示"), 620, 560);

        var lines = new List<string>
        {
            Wording($"你选择了跟随「{title}」的以下品种: ", $"你选择了对以下品种开启「{title}」: ") + string.Join(", ", symbols),
            Wording("同意后, 本软件会按教学盘的开仓 / 平仓 / 改止损止盈, 经你的 EA 在你自己的 MT5 账户上下单。",
               "同意后, 本软件会按 AI 教学的开仓 / 平仓 / 止损, 经您的 EA 在您自己的 MT5 账户上下单。"),
            "⚠ 执行有延迟 (通常几秒, EA 离线或调 AI 时更久)、滑点和品种差异, 成交价和盈亏不会与" + Wording("教学盘", " AI 教学") + "一致; 超时或偏离过大的动作会被跳过。",
            "⚠ 这里的一切仅供学习交流, 不构成任何投资建议, 过去的盈利不代表将来; 杠杆交易可能亏掉全部本金。",
            Wording("这是你自己的决定, 盈亏自负; 随时可以暂停或关闭跟单, 关闭后已开的仓不会自动平。",
               "这是您自己的决定, 盈亏自负; 随时可以暂停或关闭策略, 关闭后已开的单不会自动平。")
        };
        if (!string.IsNullOrWhiteSpace(note)) lines.Add("⚠ " + note.Trim());

        var body = new StackPanel();
        foreach (var ln in lines)
            body.Children.Add(PackUi.Text(ln, 13, ln.StartsWith("⚠") ? PackUi.FgWarn : PackUi.FgSub, new Thickness(0, 0, 0, 10)));

        w.Content = DialogBar.Agree(w, body, "我已阅读并理解以上风险, 自愿开启", "同意并开启", "取消");
        return w.ShowDialog() == true;
    }
}
