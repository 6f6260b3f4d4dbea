using CommunityToolkit.Mvvm.ComponentModel;

namespace AITradeController.Views;

/// <summary>复盘聊天气泡；Content 会被打字机计时器反复改写</summary>
public partial class ChatBubble : ObservableObject
{
    [ObservableProperty] private string _content = "";
    public bool IsUser { get; set; }
    public string Time { get; set; } = "";
}
