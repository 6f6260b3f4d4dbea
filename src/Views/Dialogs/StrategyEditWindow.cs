using System.Windows;
using System.Windows.Controls;
using AITradeController.Services;

namespace AITradeController.Views.Dialogs;

/// <summary>编辑「我的策略」里的一张卡片: 名称、说明和 AI-1/2/3 提示词。ShowDialog() 为 true 时 Result 是改好的包。</summary>
public sealed class StrategyEditWindow : Window
{
    public StrategyPack? Result { get; private set; }
    public bool NameChanged { get; private set; }
    public bool PromptsChanged { get; private set; }

    public StrategyEditWindow(StrategyPack pack, bool isCurrent)
    {
        PackUi.SetupWindow(this, "编辑策略: " + pack.Meta.Name, 760, 760);
        var body = new StackPanel();
        if (isCurrent)
            body.Children.Add(PackUi.Text("⚠ 这套策略正在使用。改了提示词, 保存后会问你要不要马上套用。", 12.5, PackUi.FgWarn, new Thickness(0, 0, 0, 4)));
        var name = PackUi.Field(body, "名称", pack.Meta.Name ?? "");
        var desc = PackUi.Field(body, "说明", pack.Meta.Description ?? "", true);
        // A pack without a prompts section gets no prompt boxes: adding one would make it replace
        // the prompts wherever it is applied.
        var p = pack.Prompts;
        TextBox? ai1 = null, ai2 = null, ai3 = null;
        if (p != null)
        {
            TextBox Prompt(string label, string? text)
            {
                var tb = PackUi.Field(body, label, text ?? "", true);
                tb.Height = 180;
                return tb;
            }
            ai1 = Prompt("AI-1 提示词", p.Ai1);
            ai2 = Prompt("AI-2 提示词", p.Ai2);
            ai3 = Prompt("AI-3 提示词", p.Ai3);
        }
        var save = PackUi.Btn("保存", true);
        var cancel = PackUi.Btn("取消", false);
        cancel.IsCancel = true;
        save.Click += (_, _) =>
        {
            var newName = name.Text.Trim();
            if (newName.Length == 0)
            {
                MessageBox.Show("名称不能为空。", "编辑策略", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            NameChanged = newName != (pack.Meta.Name ?? "").Trim();
            pack.Meta.Name = newName;
            pack.Meta.Description = desc.Text.Trim();
            if (p != null)
            {
                PromptsChanged = ai1!.Text != (p.Ai1 ?? "") || ai2!.Text != (p.Ai2 ?? "") || ai3!.Text != (p.Ai3 ?? "");
                p.Ai1 = ai1.Text;
                p.Ai2 = ai2!.Text;
                p.Ai3 = ai3!.Text;
            }
            Result = pack;
            DialogResult = true;
        };
        PackUi.Frame(this, body, null, save, cancel);
    }
}
