/*
 * Builds the dark-themed pack dialogs entirely in code, using one shared palette of brushes and
 * small factory methods. A caller typically runs SetupWindow, fills a panel with Text, Field, Box
 * and Section results, creates buttons with Btn, and then passes everything to Frame, which lays
 * out a scrolling body above a bottom bar. StyleButton replaces the button template so the palette
 * colours actually show. OpenFolderSelect opens Explorer with a given file highlighted.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace AITradeController.Views.Dialogs;

/// <summary>打包对话框共用的深色样式与小组件工厂（代码构建，无需额外 XAML）。</summary>
internal static class PackUi
{
    /// <summary>
    /// These brush instances are shared by every control built here, so changing the Color of one
    /// of them recolours every element that uses it.
    /// </summary>
    public static readonly Brush FgMain = new SolidColorBrush(Color.FromRgb(240, 243, 248));
    public static readonly Brush FgSub = new SolidColorBrush(Color.FromRgb(168, 176, 188));
    public static readonly Brush FgDim = new SolidColorBrush(Color.FromRgb(107, 114, 128));
    public static readonly Brush FgOk = new SolidColorBrush(Color.FromRgb(76, 175, 80));
    public static readonly Brush FgWarn = new SolidColorBrush(Color.FromRgb(255, 183, 77));
    public static readonly Brush FgErr = new SolidColorBrush(Color.FromRgb(239, 83, 80));
    public static readonly Brush Accent = new SolidColorBrush(Color.FromRgb(30, 136, 229));
    public static readonly Brush BoxBg = new SolidColorBrush(Color.FromRgb(11, 14, 20));
    public static readonly Brush BoxBd = new SolidColorBrush(Color.FromRgb(42, 49, 61));
    public static readonly Brush WinBg = new SolidColorBrush(Color.FromRgb(18, 22, 30));

    public static void SetupWindow(Window w, string title, double width, double height)
    {
        w.Title = title;
        w.Width = width;
        w.Height = height;
        // The minimums apply whatever size is passed; a requested width of 500 still displays at
        // 560.
        w.MinWidth = 560;
        w.MinHeight = 440;
        // Centering is relative to the window's Owner, which the caller has to set.
        w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        w.FontFamily = new FontFamily("Microsoft YaHei UI");
        w.Background = WinBg;
    }

    public static TextBlock Text(string text, double size, Brush fg, Thickness margin, bool bold = false)
        => new()
        {
            Text = text, FontSize = size, Foreground = fg, Margin = margin,
            TextWrapping = TextWrapping.Wrap,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal
        };

    public static TextBox Input(string text, bool multiLine = false)
    {
        var tb = new TextBox
        {
            Text = text, FontSize = 13, Foreground = FgMain, Background = BoxBg,
            BorderBrush = BoxBd, BorderThickness = new Thickness(1),
            Padding = new Thickness(8, 5, 8, 5), CaretBrush = FgMain,
            Margin = new Thickness(0, 4, 0, 0)
        };
        tb.Style = null; // 避免命中全局 TextBox 样式覆盖颜色
        if (multiLine)
        {
            tb.AcceptsReturn = true;
            tb.TextWrapping = TextWrapping.Wrap;
            // Multi-line boxes keep a fixed height of 64, and longer text scrolls inside them.
            tb.Height = 64;
            tb.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        }
        return tb;
    }

    public static Border Box(UIElement child, Thickness margin) => new()
    {
        Margin = margin, Background = BoxBg, BorderBrush = BoxBd,
        BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
        Padding = new Thickness(12, 10, 12, 10), Child = child
    };

    public static void StyleButton(Button b, string text, bool primary)
    {
        b.Content = text;
        b.Padding = new Thickness(18, 6, 18, 6);
        b.Margin = new Thickness(8, 0, 0, 0);
        b.FontSize = 13;
        b.MinWidth = 96;
        b.Cursor = System.Windows.Input.Cursors.Hand;
        // The primary colour is the shared Accent brush, while each non-primary button gets its
        // own new grey brush.
        b.Background = primary ? Accent : new SolidColorBrush(Color.FromRgb(36, 43, 54));
        b.Foreground = Brushes.White;
        b.BorderThickness = new Thickness(0);
        if (primary) b.FontWeight = FontWeights.Bold;

        // 自定义 ControlTemplate(纯圆角色块)
        // 一定要这样做,否则 Button 默认 Template 会用系统灰背景盖住我们设的 Background
        // 禁用时(IsEnabled=False)保持原色,只降不透明度
        var tmpl = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border));
        // TemplateBinding links the Border to the button's own Background and Padding, so later
        // changes to b.Background still show. The button's BorderBrush and BorderThickness are not
        // drawn by this template.
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(5));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Button.PaddingProperty));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);
        tmpl.VisualTree = border;

        // 禁用态:降低整体不透明度但保持原色(灰按钮主要靠这个变暗自然显示)
        var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        // Disabled buttons are drawn at 45% opacity over their normal colour, with no separate
        // disabled brush.
        disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.45));
        tmpl.Triggers.Add(disabled);
        // This replaces the whole default template, so no hover or pressed visuals remain beyond
        // what this template defines.
        b.Template = tmpl;
    }

    /// <summary>勾选区块：返回 (CheckBox, 外框 StackPanel)。lines 为说明行，disabledReason 非空时置灰不可选。</summary>
    public static (CheckBox cb, StackPanel panel) Section(string title, bool isChecked,
        bool enabled, IEnumerable<string> lines, string disabledReason = "")
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        // A section that is not enabled never starts checked: isChecked true with enabled false
        // gives IsChecked false.
        var cb = new CheckBox
        {
            Content = new TextBlock
            {
                Text = title, FontSize = 13.5, FontWeight = FontWeights.SemiBold,
                Foreground = FgMain, TextWrapping = TextWrapping.Wrap
            },
            IsChecked = isChecked && enabled,
            IsEnabled = enabled,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        panel.Children.Add(cb);
        foreach (var ln in lines)
        {
            // The colour comes from the line's first character: "✗ missing" is drawn in FgErr, "⚠
            // old" in FgWarn, and any other line in FgSub.
            var fg = ln.StartsWith("✗") ? FgErr : ln.StartsWith("⚠") ? FgWarn : FgSub;
            panel.Children.Add(Text(ln, 12, fg, new Thickness(28, 3, 0, 0)));
        }
        // The reason line appears only when the section is disabled and the reason is non-empty;
        // for an enabled section the reason is ignored.
        if (!enabled && disabledReason.Length > 0)
            panel.Children.Add(Text("不可选: " + disabledReason, 12, FgWarn, new Thickness(28, 3, 0, 0)));
        return (cb, panel);
    }

    /// <summary>窗口骨架: 上面是可滚动的 body, 底栏左边 foot (可为 null), 右边按钮。</summary>
    public static void Frame(Window w, UIElement body, TextBlock? foot, params Button[] buttons)
    {
        var bar = new DockPanel { Margin = new Thickness(16, 10, 16, 12) };
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var b in buttons) actions.Children.Add(b);
        // DockPanel fills its last child, so the actions are docked right and added first, and the
        // foot text added after them takes the remaining space on the left.
        DockPanel.SetDock(actions, Dock.Right);
        bar.Children.Add(actions);
        if (foot != null) { foot.VerticalAlignment = VerticalAlignment.Center; bar.Children.Add(foot); }
        var root = new DockPanel();
        // The same ordering applies here: the bar is docked to the bottom and added first, so the
        // ScrollViewer added last fills all the space above it.
        DockPanel.SetDock(bar, Dock.Bottom);
        root.Children.Add(bar);
        // The vertical scrollbar appears only when the body is taller than the space left above
        // the bar.
        root.Children.Add(new ScrollViewer
        {
            Content = body, Padding = new Thickness(18, 14, 18, 4),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        });
        w.Content = root;
    }

    public static Button Btn(string text, bool primary)
    {
        var b = new Button();
        // Btn only creates a Button; all of the look comes from StyleButton.
        StyleButton(b, text, primary);
        return b;
    }

    /// <summary>带标题的输入框, 加到 parent 里。</summary>
    public static TextBox Field(Panel parent, string label, string text, bool multiLine = false)
    {
        // The label goes in first, so in a vertical parent panel it sits directly above its input
        // box.
        parent.Children.Add(Text(label, 12.5, FgSub, new Thickness(0, 8, 0, 0)));
        var tb = Input(text, multiLine);
        parent.Children.Add(tb);
        return tb;
    }

    public static void OpenFolderSelect(string path)
    {
        // The path is wrapped in quotes so that paths containing spaces still reach Explorer's
        // /select switch intact. Any exception from starting the process is swallowed, so a
        // failure shows the user nothing.
        try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path + "\""); }
        catch { /* 忽略 */ }
    }
}
