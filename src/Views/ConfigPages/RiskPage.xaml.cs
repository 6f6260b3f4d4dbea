using System.Windows.Controls;

namespace AITradeController.Views.ConfigPages
{
    /// <summary>
    /// 参数设置页: 交易 / 分析 / 止损 / 挂单 / 风控 / AI-3 盯盘 与「截图/周期」, 并收纳 AI 模型、过滤、提示词三个子页;
    /// 底部「保存配置」「重新加载」对所有子页生效。
    /// </summary>
    public partial class RiskPage : UserControl
    {
        public RiskPage()
        {
            InitializeComponent();
        }
    }
}
