/*
 * A user control that exposes one string dependency property, Text, which its markup can bind to
 * for display.
 */
using System.Windows;
using System.Windows.Controls;

namespace AITradeController.Views.Controls;

/// <summary>页面顶部通栏的 AI 总管提示条. 依赖属性 Text: 页面每次刷新信息栏时同步赋值.</summary>
public partial class AgentHint : UserControl
{
    /// <summary>
    /// The empty-string default means the getter returns "" rather than null until a value is
    /// assigned.
    /// </summary>
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(AgentHint), new PropertyMetadata(""));
    public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }

    public AgentHint() => InitializeComponent();
}
