using System.Windows;
using System.Windows.Controls;
using AITradeController.Views.Dialogs;

// ReviewPage 只 using AITradeController.Views, 所以放在这个命名空间
namespace AITradeController.Views;

/// <summary>单行文本输入框 (如重命名会话) — 返回输入的文字, 取消返回 null。</summary>
public sealed class InputDialog : Window
{
    private InputDialog() { }

    public static string? Show(string title, string prompt, string initialText)
    {
        var w = new InputDialog { Owner = Application.Current?.MainWindow };
        PackUi.SetupWindow(w, title, 560, 220);
        w.MinHeight = 200;   // 只有一行输入, 不需要 SetupWindow 的 440 高
        var input = PackUi.Input(initialText);
        var panel = new StackPanel { Margin = new Thickness(20, 16, 20, 16) };
        panel.Children.Add(PackUi.Text(prompt, 13, PackUi.FgSub, new Thickness(0, 0, 0, 4)));
        panel.Children.Add(input);
        panel.Children.Add(DialogBar.Make(w, "确定", "取消", out _));
        w.Content = panel;
        w.Loaded += (_, _) => { input.Focus(); input.SelectAll(); };
        return w.ShowDialog() == true ? input.Text.Trim() : null;
    }
}
