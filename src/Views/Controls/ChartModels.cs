using System.Windows.Media;

namespace AITradeController.Views.Controls;

/// <summary>K 线一根. Time 为 MT5 的 datetime, 跟标记/关键位共用同一时间轴.</summary>
public sealed class ChartBar
{
    /// <summary>
    /// Shares one time axis with markers, trend lines, channels and trade links, so all must use
    /// the same time unit.
    /// </summary>
    public long Time;
    public double Open, High, Low, Close;
    public long Volume;
}

/// <summary>水平关键位.</summary>
public sealed class ChartLevel
{
    public double Price;
    public Color Color;
    public string Label = "";
    public bool Dashed;
    public bool Muted;
    /// <summary>
    /// Defaults: thickness 1 and priority 1. Trend lines default to 1.3.
    /// </summary>
    public double Thickness = 1;
    public int Priority = 1;
}

/// <summary>图例一行: 色块 + 文字.</summary>
public sealed class ChartLegendItem
{
    public Color Color;
    public string Text = "";
    public bool Dashed;
}

/// <summary>趋势线: (T0, P0) → (T1, P1).</summary>
public sealed class ChartTrendLine
{
    /// <summary>
    /// T0 and T1 are on the bar time axis. Prices are interpolated between P0 and P1.
    /// </summary>
    public long T0, T1;
    public double P0, P1;
    public Color Color;
    public string Label = "";
    public double Thickness = 1.3;
}

/// <summary>通道: 上轨 (T0, Up0) → (T1, Up1), 下轨 (T0, Lo0) → (T1, Lo1).</summary>
public sealed class ChartChannel
{
    public long T0, T1;
    public double Up0, Up1;
    public double Lo0, Lo1;
    public string Label = "";
}

/// <summary>图上标记.</summary>
public sealed class ChartMarker
{
    public long Time;
    public ChartMarkerKind Kind;
    public double Price;
    public int Confidence;
    public bool Rejected;
    public Color Color;
    public string Title = "";
    public string Detail = "";
    public string Tag = "";
}

/// <summary>成交连线: 入场 → 出场.</summary>
public sealed class ChartTradeLink
{
    /// <summary>
    /// Entry at (T0, P0), exit at (T1, P1).
    /// </summary>
    public long T0, T1;
    public double P0, P1;
    public double Profit;
    public Color Color;
}

/// <summary>价格区间带: PLo ~ PHi, 半透明填充.</summary>
public sealed class ChartBand
{
    public double PLo, PHi;
    public Color Fill;
    public string Label = "";
}
