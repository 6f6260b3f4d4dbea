/*
 * Draws a candlestick chart with overlays, keeping two pieces of view state: how many bars fit on
 * screen (_visibleBars) and how many of the newest bars are scrolled off to the right
 * (_rightOffset). SetBars, the mouse wheel, dragging and double-click change that state, and
 * ClampView keeps it in range. Each OnRender pass works out the visible index range and a price
 * range that takes in the live price and nearby levels, then builds the XOf/YOf/XOfTime mappings.
 * It draws the grid, bands, channel, trend lines and candles with those mappings, then passes them
 * to DrawMarkers, which also returns hit rectangles. Level lines follow; their axis tags and
 * in-plot labels go through collision layout, then the legend, corner text, flash, and finally
 * either the marker tooltip or the crosshair. The public lists are plain collections, so edits to
 * them appear only at the next render, for example after Refresh, SetBars or mouse movement.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace AITradeController.Views.Controls;

/// <summary>
///  高性能 K 线图控件(WPF 原生 FrameworkElement)。
///   · 鼠标滚轮缩放、左键拖拽平移、双击重置视图
///   · 右侧价格轴显示当前值,叠加:价位线、区带、通道、趋势线、决策与交易标记
///  数据在 UI 线程写入,渲染同线程,无跨线程竞争。
/// </summary>
public sealed class CandleChart : FrameworkElement
{
    // ---------- 视觉 ----------
    private static readonly Brush BgBrush = new SolidColorBrush(Color.FromRgb(0x0E, 0x11, 0x17));
    private static readonly Brush AxisBg = new SolidColorBrush(Color.FromRgb(0x14, 0x18, 0x20));
    private static readonly Pen GridPen = MakePen(Color.FromRgb(0x22, 0x28, 0x33));
    private static readonly Pen BorderPen = MakePen(Color.FromRgb(0x2A, 0x32, 0x40));
    private static readonly Brush UpBrush = new SolidColorBrush(Color.FromRgb(0x26, 0xA6, 0x9A));
    private static readonly Brush DownBrush = new SolidColorBrush(Color.FromRgb(0xEF, 0x53, 0x50));
    private static readonly Pen UpPen = MakePen(Color.FromRgb(0x26, 0xA6, 0x9A));
    private static readonly Pen DownPen = MakePen(Color.FromRgb(0xEF, 0x53, 0x50));
    private static readonly Brush TextBrush = new SolidColorBrush(Color.FromRgb(0xB0, 0xB8, 0xC4));
    private static readonly Brush LastPriceBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0xC1, 0x07));
    private static readonly Pen CrossPen = MakePen(Color.FromArgb(0x90, 0xFF, 0xFF, 0xFF), 1, true);
    private static readonly Typeface Font = new("Microsoft YaHei UI");
    /// <summary>
    /// Width of the right-hand price axis; the plot area is ActualWidth minus this, and every axis
    /// tag is drawn inside this column.
    /// </summary>
    private const double AxisWidth = 64;
    /// <summary>
    /// Height of the bottom time axis; the plot height is ActualHeight minus this, and
    /// LayoutPlotLabels also uses it as its top limit.
    /// </summary>
    private const double AxisHeight = 22;
    /// <summary>
    /// Height of one axis tag; it also sets the minimum band height that can carry a label and the
    /// spacing step in LayoutAxisTags.
    /// </summary>
    private const double TagH = 16;

    // ---------- 数据 ----------
    private List<ChartBar> _bars = new();
    /// <summary>
    /// Decimal places for price text, used as the "F" format precision for grid, axis tag and hover
    /// prices.
    /// </summary>
    private int _digits = 2;
    /// <summary>
    /// Levels only affect the Y range when they lie within 1.5 price spans of the visible candles,
    /// and they are only drawn when they fall inside the final padded range.
    /// </summary>
    public List<ChartLevel> Levels { get; } = new();
    public List<ChartTrendLine> TrendLines { get; } = new();
    public List<ChartLegendItem> Legend { get; } = new();
    public bool ShowGrid { get; set; } = true;
    /// <summary>右上角标题(AI 洞察: 行情判读 + 操作指南)。</summary>
    public string CornerText { get; set; } = "";
    /// <summary>
    /// Colour for the corner text, its background border, and nothing else.
    /// </summary>
    public Color CornerColor { get; set; } = Color.FromRgb(0xFF, 0xC1, 0x07);
    /// <summary>
    /// Trade-kind markers are drawn one by one as circles; all other kinds are grouped per bar into
    /// arrows or dots in DrawMarkers.
    /// </summary>
    public List<ChartMarker> Markers { get; } = new();
    /// <summary>
    /// Open-to-close lines, drawn dashed and skipped only when lying wholly outside the visible
    /// time window.
    /// </summary>
    public List<ChartTradeLink> TradeLinks { get; } = new();
    /// <summary>
    /// Horizontal fills between two prices; PLo and PHi may come in either order.
    /// </summary>
    public List<ChartBand> Bands { get; } = new();
    /// <summary>双边通道 (上下轨带着斜率向右延伸到图表边缘)。</summary>
    public ChartChannel? Channel { get; set; }
    /// <summary>更新闪光强度(0~1)。</summary>
    public double FlashAlpha { get; set; }
    /// <summary>需要高亮的价位。</summary>
    public double HighlightLevel { get; set; }
    /// <summary>
    /// Glow strength for the level whose Price equals HighlightLevel within 1e-9; it is scaled by
    /// 200 into the alpha byte, so 1.0 gives alpha 200.
    /// </summary>
    public double HighlightAlpha { get; set; }
    /// <summary>实时价(与最后一根收盘价相差 2% 以内时用于当前 K 线)。</summary>
    public double LivePrice { get; set; }

    // ---------- 视图 ----------
    private int _visibleBars = 120;
    /// <summary>
    /// A value of 0 means the newest bar is the right-most drawn candle; each unit hides one more
    /// of the newest bars.
    /// </summary>
    private int _rightOffset;       // 距最右侧留空的根数
    /// <summary>
    /// Extra empty slots added to the bar-width divisor. With plotW 800 and 120 visible bars, barW
    /// = 800/128 = 6.25, so candles fill 750 px and 50 px stay blank before the axis.
    /// </summary>
    private const int RightMarginBars = 8;
    /// <summary>
    /// Drag state: the pointer position and the offset at mouse-down, so each move recomputes the
    /// offset from the start instead of accumulating rounding.
    /// </summary>
    private bool _dragging;
    private Point _dragStart;
    private int _dragStartOffset;
    /// <summary>
    /// Last pointer position over the control, or null after it leaves; drives both marker hover
    /// and the crosshair.
    /// </summary>
    private Point? _mouse;

    public int BarCount => _bars.Count;
    /// <summary>
    /// The time and close accessors return 0 when no bars are loaded.
    /// </summary>
    public long FirstTime => _bars.Count > 0 ? _bars[0].Time : 0;
    public long LastTime => _bars.Count > 0 ? _bars[^1].Time : 0;
    public double LastClose => _bars.Count > 0 ? _bars[^1].Close : 0;

    /// <summary>
    /// ClipToBounds keeps extended lines and tooltips from painting outside the control.
    /// </summary>
    public CandleChart()
    {
        ClipToBounds = true;
        SnapsToDevicePixels = true;
        Cursor = Cursors.Cross;
        Focusable = false;
    }

    /// <summary>
    /// Keeps the given list itself (it is not copied) and decides whether to keep the user's scroll
    /// position. If the old and new time ranges overlap, the new list is treated as a refresh of
    /// the same series. If they do not, the view jumps back to the newest bar. The zoom level is
    /// left as it is.
    /// </summary>
    public void SetBars(List<ChartBar> bars, int digits)
    {
        // 新数据与旧数据的时间范围有重叠时视为同一序列的增量刷新;
        // 若用户已向左回看历史,按新增 K 线根数平移右偏移,保持视窗不动。
        var sameSeries = _bars.Count > 0 && bars.Count > 0
                           && bars[^1].Time >= _bars[0].Time
                           && bars[0].Time <= _bars[^1].Time;
        var drift = 0;
        // Drift is only counted while the user is scrolled back. At offset 0 the view simply
        // follows the newest bar.
        if (sameSeries && _rightOffset > 0)
        {
            var oldLast = _bars[^1].Time;
            // Walks back from the new tail and counts bars newer than the old last bar, stopping
            // at the first one that is not newer, which relies on ascending times. Example: offset
            // 10 with 3 new bars gives offset 13, so the same historical bars stay on screen.
            for (var i = bars.Count - 1; i >= 0 && bars[i].Time > oldLast; i--)
                drift++; // 旧尾部之后新出现的 K 线根数
        }

        _bars = bars;
        _digits = digits;
        if (!sameSeries)
        {
            _rightOffset = 0;
        }
        else
        {
            _rightOffset += drift;
        }
        // The new list may be shorter, so the offset is clamped again before the redraw.
        ClampView();
        InvalidateVisual();
    }

    /// <summary>
    /// Returns to 120 visible bars with the newest bar at the right; also triggered by a
    /// double-click.
    /// </summary>
    public void ResetView()
    {
        _rightOffset = 0;
        _visibleBars = 120;
        ClampView();
        InvalidateVisual();
    }

    /// <summary>
    /// Call this after editing the public overlay lists or properties, because the control does not
    /// observe them.
    /// </summary>
    public void Refresh() => InvalidateVisual();

    /// <summary>
    /// Zoom is kept between 20 and 400 bars. The offset is capped at Count-20, so at least 20 bars
    /// stay left of the view's right edge; for example, with 100 bars the offset is at most 80.
    /// With fewer than 20 bars the offset is forced to 0.
    /// </summary>
    private void ClampView()
    {
        _visibleBars = Math.Clamp(_visibleBars, 20, 400);
        var maxShift = Math.Max(0, _bars.Count - 20);
        _rightOffset = Math.Clamp(_rightOffset, 0, maxShift);
    }

    /// <summary>
    /// Caps the offset at Count-1 so the last visible index computed in OnRender never goes below
    /// 0.
    /// </summary>
    private int VisibleOffsetSafe() => Math.Clamp(_rightOffset, 0, Math.Max(0, _bars.Count - 1));

    /// <summary>服务器时间戳按 TimeOffsetSec 偏移换算为显示时间。</summary>
    private DateTime DisplayTime(long serverUnix)
        => DateTimeOffset.FromUnixTimeSeconds(serverUnix + TimeOffsetSec).UtcDateTime;

    /// <summary>显示时间的偏移修正量(秒)。</summary>
    public long TimeOffsetSec { get; set; }

    // ============================================================
    //  交互:缩放 / 平移
    // ============================================================
    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        // Zoom step is an eighth of the visible count, but at least 5; for example, 120 bars steps
        // by 15. Wheel up (positive Delta) removes bars, which zooms in. Marking the event handled
        // stops it from bubbling further.
        if (_bars.Count == 0) return;
        var step = Math.Max(5, _visibleBars / 8);
        _visibleBars += e.Delta > 0 ? -step : step;
        ClampView();
        InvalidateVisual();
        e.Handled = true;
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        // On the second click of a double-click the view is reset and no drag starts; the
        // following button-up just clears the flags.
        if (e.ClickCount == 2)
        {
            ResetView();
            return;
        }
        // Captures the mouse so moves and the release outside the control still reach it and end
        // the drag.
        _dragging = true;
        _dragStart = e.GetPosition(this);
        _dragStartOffset = _rightOffset;
        CaptureMouse();
        Cursor = Cursors.SizeWE;
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        // Ends any drag and restores the crosshair cursor; it is harmless if no drag was active.
        _dragging = false;
        ReleaseMouseCapture();
        Cursor = Cursors.Cross;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // The position is stored and a redraw requested on every move, drag or not, so the
        // crosshair and hover tooltip follow the pointer.
        var p = e.GetPosition(this);
        _mouse = p;
        if (_dragging && _bars.Count > 0)
        {
            // Uses the same bar-width formula as OnRender, so pixels convert to bars consistently.
            // With barW 6.25, dragging 50 px right adds 8 to the offset and shows older bars.
            var plotW = Math.Max(1, ActualWidth - AxisWidth);
            var barW = plotW / (_visibleBars + RightMarginBars);
            var dx = p.X - _dragStart.X;
            var bars = (int)Math.Round(dx / barW); // 鼠标右移 → 看更早(更左的)K 线
            _rightOffset = _dragStartOffset + bars;
            ClampView();
        }
        InvalidateVisual();
    }

    /// <summary>
    /// Clearing the position hides the crosshair and any tooltip on the next render.
    /// </summary>
    protected override void OnMouseLeave(MouseEventArgs e)
    {
        _mouse = null;
        InvalidateVisual();
    }

    // ============================================================
    //  渲染
    // ============================================================
    protected override void OnRender(DrawingContext dc)
    {
        // The background is painted before the size check, so a control smaller than 60×40 shows
        // only the background.
        var w = ActualWidth;
        var h = ActualHeight;
        dc.DrawRectangle(BgBrush, null, new Rect(0, 0, w, h));
        if (w < 60 || h < 40) return;

        var plotW = w - AxisWidth;
        var plotH = h - AxisHeight;

        // With no bars loaded, only a centred placeholder message is drawn.
        if (_bars.Count == 0)
        {
            DrawText(dc, "等待 EA 写入 K 线数据 (bars_*.json)… 请确认 EA 已挂载且控制台已连接",
                     12, TextBrush, new Point(plotW / 2, plotH / 2), center: true);
            return;
        }

        // Example: 500 bars, offset 10, 120 visible gives last = 489 and first = 370; first is
        // floored at 0 when there are fewer bars than the window.
        int last = _bars.Count - 1 - VisibleOffsetSafe();
        int first = Math.Max(0, last - _visibleBars + 1);
        double barW = plotW / (_visibleBars + RightMarginBars);
        // The candle body takes 62% of its slot, with a minimum of 1 px so bodies stay visible
        // when zoomed far out.
        double candleW = Math.Max(1, barW * 0.62);

        // ---- 价格范围:视窗内真实 K 线(最后一根用实时价)----
        var cur = _bars[^1];
        // High, low and close of the newest bar may be replaced by the live price; these copies
        // are shared by the range scan, the candle loop, the live line and the hover text.
        double curClose = cur.Close, curHigh = cur.High, curLow = cur.Low;
        // 仅当瞬时价在收盘价 2% 范围内时才用于当前 K 线显示,防止品种不符时 sym 数据污染图表。
        var liveOk = LivePrice > 0 && Math.Abs(LivePrice - cur.Close) / Math.Max(1e-9, cur.Close) < 0.02;
        // Example: a close of 100 with a live price of 101.5 (1.5%) is used and widens the high; a
        // live price of 103 (3%) is ignored and the stored bar stays.
        if (liveOk) {
            curClose = LivePrice;
            curHigh = Math.Max(curHigh, LivePrice);
            curLow = Math.Min(curLow, LivePrice);
        }
        // The range covers only the visible bars, so panning rescales the Y axis. The newest bar
        // contributes its live-adjusted high and low.
        double pMin = double.MaxValue, pMax = double.MinValue;
        for (var i = first; i <= last; i++)
        {
            var lo = (i == _bars.Count - 1) ? curLow : _bars[i].Low;
            var hi = (i == _bars.Count - 1) ? curHigh : _bars[i].High;
            pMin = Math.Min(pMin, lo);
            pMax = Math.Max(pMax, hi);
        }
        // A flat range gets a small nonzero span, 0.1% of the max, only so the level-proximity
        // window below has a width.
        var span = pMax - pMin;
        if (span <= 0) span = Math.Max(0.000001, pMax * 0.001);
        // 关键位只在贴近视野时才会扩展 Y 轴，防止远古关键位把 K 线挤成针尖
        foreach (var lv in Levels)
        {
            // Example: visible prices 100–110 (span 10) accept levels strictly between 85 and 125;
            // a level at 130 does not stretch the axis.
            if (lv.Price > pMin - span * 1.5 && lv.Price < pMax + span * 1.5)
            {
                pMin = Math.Min(pMin, lv.Price);
                pMax = Math.Max(pMax, lv.Price);
            }
        }
        // The final range gets 6% padding on each side. For example, 100–110 becomes 99.4–110.6,
        // so the extreme wicks do not touch the plot edges.
        span = pMax - pMin;
        if (span <= 0) span = 0.000001;
        pMin -= span * 0.06;
        pMax += span * 0.06;
        span = pMax - pMin;

        // YOf maps pMin to the plot bottom and pMax to the top. XOf gives slot centres relative to
        // first. XOfTime goes through fractional indices, so times between bars interpolate and
        // times after the last bar extrapolate.
        double YOf(double price) => plotH - (price - pMin) / span * plotH;
        double XOf(int idx) => (idx - first) * barW + barW / 2;
        double XOfTime(long t) => (IndexOfTime(t) - first) * barW + barW / 2;

        // ---- 网格与价格轴(像素对齐 +0.5,线条更清晰)----
        var niceStep = NiceStep(span / 6);
        // The step aims at about six lines (span/6 rounded by NiceStep). Price labels are drawn
        // even when the grid pen is off.
        var grid = ShowGrid ? GridPen : null;
        // Starts at the first multiple of the step at or above pMin, so labels sit on round
        // values.
        for (var p = Math.Ceiling(pMin / niceStep) * niceStep; p <= pMax; p += niceStep)
        {
            var y = Math.Round(YOf(p)) + 0.5;
            if (grid is not null) dc.DrawLine(grid, new Point(0, y), new Point(plotW, y));
            DrawText(dc, p.ToString("F" + _digits, CultureInfo.InvariantCulture), 10, TextBrush, new Point(plotW + 6, y - 7));
        }

        // ---- 底部时间轴区域（独立底框）----
        dc.DrawRectangle(AxisBg, null, new Rect(0, plotH, w, AxisHeight));
        // Separators between the plot and the two axes, offset by half a pixel like the grid.
        dc.DrawLine(BorderPen, new Point(plotW + 0.5, 0), new Point(plotW + 0.5, plotH));
        dc.DrawLine(BorderPen, new Point(0, plotH + 0.5), new Point(w, plotH + 0.5));
        // Example: barW 6.25 gives ceil(14.4) = 15, so one label every 15 bars. Labels are picked
        // by absolute index modulo, so they stay on the same bars while panning.
        var timeEvery = Math.Max(1, (int)Math.Ceiling(90.0 / barW)); // 每 ≥90px 一个刻度
        var tfSec = TfSeconds();
        for (var i = first; i <= last; i++)
        {
            if (i % timeEvery != 0) continue;
            var x = XOf(i);
            var dt = DisplayTime(_bars[i].Time);
            // Daily-or-longer spacing shows dates. Intraday shows HH:mm, except at display-time
            // midnight, which shows the date.
            var label = tfSec >= 86400 ? dt.ToString("MM-dd")
                : (dt.Hour == 0 && dt.Minute == 0) ? dt.ToString("MM-dd") : dt.ToString("HH:mm");
            if (grid is not null) dc.DrawLine(grid, new Point(Math.Round(x) + 0.5, 0), new Point(Math.Round(x) + 0.5, plotH));
            DrawText(dc, label, 10, TextBrush, new Point(x, plotH + 4), center: true);
        }

        // ---- 阻力圈/趋势圈/支撑圈区带 ----
        foreach (var band in Bands)
        {
            // Band edges are clamped to the plot, so a partly visible band is cut off. Bands
            // thinner than 1 px are skipped, and the label needs at least TagH of height.
            var top = Math.Clamp(YOf(Math.Max(band.PLo, band.PHi)), 0, plotH);
            var bot = Math.Clamp(YOf(Math.Min(band.PLo, band.PHi)), 0, plotH);
            if (bot - top < 1) continue;
            dc.DrawRectangle(new SolidColorBrush(band.Fill), null, new Rect(0, top, plotW, bot - top));
            if (!string.IsNullOrEmpty(band.Label) && bot - top >= TagH)
            {
                // The label reuses the band's RGB with a fixed alpha, so it stays legible however
                // transparent the fill is.
                var ft = Format(band.Label, 10, new SolidColorBrush(Color.FromArgb(0xCC, band.Fill.R, band.Fill.G, band.Fill.B)));
                dc.DrawText(ft, new Point(8, (top + bot) / 2 - 7));
            }
        }

        // ---- 双边通道(趋势线 + 平行通道, 带着斜率向右延伸到图表边缘) ----
        if (Channel is { } ch && ch.T1 > ch.T0)
        {
            // Only drawn when T1 > T0. Rail slopes are in price per pixel, measured between the T0
            // and T1 x positions, then extended from T1 to the plot's right edge. Example: upper
            // rail 100 to 102 over 100 px, with 50 px left to the edge, ends at 103.
            var lineP = MakePen(Color.FromRgb(0x42, 0xA5, 0xF5), 1.2);
            var fill = new SolidColorBrush(Color.FromArgb(0x16, 0x42, 0xA5, 0xF5));
            var x0 = XOfTime(ch.T0);
            var xEnd = plotW;
            // The 1e-9 floor avoids division by zero when both times map to the same x.
            var upSlope = (ch.Up1 - ch.Up0) / Math.Max(1e-9, XOfTime(ch.T1) - x0);
            var dnSlope = (ch.Lo1 - ch.Lo0) / Math.Max(1e-9, XOfTime(ch.T1) - x0);
            var upEndP = ch.Up1 + upSlope * (xEnd - XOfTime(ch.T1));
            var dnEndP = ch.Lo1 + dnSlope * (xEnd - XOfTime(ch.T1));
            // The fill quadrilateral has unstroked edges; the two rails are stroked separately
            // below.
            var fillGeo = new StreamGeometry();
            using (var g = fillGeo.Open())
            {
                g.BeginFigure(new Point(x0, YOf(ch.Up0)), isFilled: true, isClosed: true);
                g.LineTo(new Point(xEnd, YOf(upEndP)), isStroked: false, isSmoothJoin: false);
                g.LineTo(new Point(xEnd, YOf(dnEndP)), isStroked: false, isSmoothJoin: false);
                g.LineTo(new Point(x0, YOf(ch.Lo0)), isStroked: false, isSmoothJoin: false);
            }
            // Clipping to the plot keeps the extended fill and rails off both axes; the matching
            // Pop follows the drawing.
            dc.PushClip(new RectangleGeometry(new Rect(0, 0, plotW, plotH)));
            dc.DrawGeometry(fill, null, fillGeo);
            dc.DrawLine(lineP, new Point(x0, YOf(ch.Up0)), new Point(xEnd, YOf(upEndP)));
            dc.DrawLine(lineP, new Point(x0, YOf(ch.Lo0)), new Point(xEnd, YOf(dnEndP)));
            dc.Pop();
            // The label sits above the upper rail's start, at least 4 px from the left edge.
            if (!string.IsNullOrEmpty(ch.Label))
                DrawText(dc, ch.Label, 10, new SolidColorBrush(Color.FromRgb(0x90, 0xCA, 0xF9)),
                         new Point(Math.Max(4, x0 + 4), YOf(ch.Up0) - TagH));
        }

        // ---- 趋势线(通道支撑/阻力, 从起点延伸到图表右边缘) ----
        if (TrendLines.Count > 0)
        {
            // Slopes are computed in pixel space from YOf, then the line is extended to plotW. A
            // line is skipped when its end x is under 1 px right of its start, which includes
            // reversed times and two times both before the first bar, since IndexOfTime clamps
            // those to index 0.
            dc.PushClip(new RectangleGeometry(new Rect(0, 0, plotW, plotH)));
            foreach (var tl in TrendLines)
            {
                var x0 = XOfTime(tl.T0);
                var x1 = XOfTime(tl.T1);
                if (x1 - x0 < 1) continue;
                var slope = (YOf(tl.P1) - YOf(tl.P0)) / (x1 - x0);
                var xEnd = plotW;
                var endY = YOf(tl.P1) + slope * (xEnd - x1);
                dc.DrawLine(MakePen(tl.Color, tl.Thickness), new Point(x0, YOf(tl.P0)), new Point(xEnd, endY));
                if (!string.IsNullOrEmpty(tl.Label))
                {
                    var ft = Format(tl.Label, 10, new SolidColorBrush(tl.Color));
                    var lx = Math.Max(4, x0 + 4);
                    // The label box is kept vertically inside the plot even when the line's start
                    // lies outside it.
                    var ly = Math.Clamp(YOf(tl.P0) - TagH, 2, plotH - TagH);
                    dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(0xB0, 0x0E, 0x11, 0x17)), null,
                                     new Rect(lx - 2, ly - 1, ft.Width + 8, 14));
                    dc.DrawText(ft, new Point(lx + 2, ly - 1));
                }
            }
            dc.Pop();
        }

        // The wick runs from high to low. The body spans open to close with at least 1 px height.
        // A close equal to the open counts as up.
        for (var i = first; i <= last; i++)
        {
            var b = _bars[i];
            var isCur = (i == _bars.Count - 1);
            var o = b.Open;
            var hi = isCur ? curHigh : b.High;
            var lo = isCur ? curLow : b.Low;
            var cl = isCur ? curClose : b.Close;
            var up = cl >= o;
            var cx = Math.Round(XOf(i)) + 0.5;
            dc.DrawLine(up ? UpPen : DownPen, new Point(cx, YOf(hi)), new Point(cx, YOf(lo)));
            var top = YOf(o);
            var bot = YOf(cl);
            var yTop = Math.Min(top, bot);
            var rectH = Math.Max(1, Math.Abs(top - bot));
            dc.DrawRectangle(up ? UpBrush : DownBrush, null,
                             new Rect(cx - candleW / 2, yTop, candleW, rectH));
        }

        // 决策与交易事件标记 + 开平连线
        var markerHits = new List<(Rect Rect, ChartMarker M)>();
        // DrawMarkers appends a hit rectangle for each drawn marker; the hover logic further down
        // uses that list.
        DrawMarkers(dc, markerHits, first, last, barW, plotW, plotH, XOf, YOf, XOfTime);

        // ---------- 价格线标签(带标签的关键位统一入轨:快取 → 碰撞挤开 → 避让标签)----------
        var axisTags = new List<AxisTag>();
        var plotLabels = new List<PlotLabel>();
        // Keeps only levels inside the padded range, in ascending Priority, which is also the
        // order in which plot labels are built.
        var visibleLevels = Levels
            .Where(lv => lv.Price >= pMin && lv.Price <= pMax)
            .OrderBy(lv => lv.Priority) // 先占位的保留原价,后来者被挤开
            .ToList();
        // Lines are drawn in descending Priority, so levels with smaller Priority numbers are
        // painted last and sit on top.
        foreach (var lv in visibleLevels.OrderByDescending(lv => lv.Priority))
        {
            var y = Math.Round(YOf(lv.Price)) + 0.5;
            // Muted levels get alpha 0x88 and a thickness capped at 1.
            var lineCol = lv.Muted ? Color.FromArgb(0x88, lv.Color.R, lv.Color.G, lv.Color.B) : lv.Color;
            dc.DrawLine(MakePen(lineCol, lv.Muted ? Math.Min(lv.Thickness, 1) : lv.Thickness, lv.Dashed),
                new Point(0, y), new Point(plotW, y));
            // The glow requires both HighlightAlpha and HighlightLevel to be positive, and matches
            // on price equality rather than object identity.
            if (HighlightAlpha > 0 && HighlightLevel > 0 && Math.Abs(lv.Price - HighlightLevel) < 1e-9)
            {
                var a = (byte)Math.Clamp(HighlightAlpha * 200, 0, 255);
                dc.DrawLine(MakePen(Color.FromArgb(a, lv.Color.R, lv.Color.G, lv.Color.B), 5), new Point(0, y), new Point(plotW, y));
            }
        }
        // Axis tags take Priority+1, so the live price tag at priority 0 sorts ahead of every
        // level with a priority of 0 or more. Only levels with text get an in-plot label.
        foreach (var lv in visibleLevels)
        {
            var y = Math.Round(YOf(lv.Price)) + 0.5;
            axisTags.Add(new AxisTag {
                Y = y, Priority = lv.Priority + 1, LineColor = lv.Color,
                Text = lv.Price.ToString("F" + _digits, CultureInfo.InvariantCulture),
                Bg = new SolidColorBrush(lv.Muted ? Color.FromArgb(0xCC, lv.Color.R, lv.Color.G, lv.Color.B) : lv.Color),
                Fg = Brushes.Black });
            if (!string.IsNullOrEmpty(lv.Label))
                plotLabels.Add(new PlotLabel { Y = y, Priority = lv.Priority, Text = lv.Label!, Color = lv.Color, Muted = lv.Muted });
        }

        // ---- 实时价水平线/价格轴标签(始终显示当前价,固定不避让)----
        var lpY = Math.Round(YOf(curClose)) + 0.5;
        // The live line and its tag appear only when the current price maps inside the plot. They
        // are green or red by direction when the live price was accepted, otherwise drawn in the
        // fixed last-price colour. The tag is Fixed so other tags move around it.
        if (lpY >= 0 && lpY <= plotH) {
            var liveUp = curClose >= cur.Open;
            var liveBrush = liveOk ? (liveUp ? UpBrush : DownBrush) : LastPriceBrush;
            var liveLine = liveOk ? (liveUp ? Color.FromRgb(0x26, 0xA6, 0x9A) : Color.FromRgb(0xEF, 0x53, 0x50)) : Color.FromRgb(0xFF, 0xC1, 0x07);
            dc.DrawLine(MakePen(liveLine, 1, true), new Point(0, lpY), new Point(plotW, lpY));
            axisTags.Add(new AxisTag {
                Y = lpY, Priority = 0, Fixed = true, LineColor = liveLine,
                Text = curClose.ToString("F" + _digits, CultureInfo.InvariantCulture),
                Bg = liveBrush, Fg = liveOk ? Brushes.White : Brushes.Black });
        }

        // Tags and labels are laid out after the level lines, so they paint over them.
        LayoutAxisTags(dc, axisTags, plotW, plotH);
        LayoutPlotLabels(dc, plotLabels, plotW, plotH, YOf(curClose));

        // ---- 图例 ----
        if (Legend.Count > 0)
        {
            // Items run left to right; the loop stops at the first item that would pass plotW-8,
            // and later items are dropped.
            double lx = 8, ly = 6;
            foreach (var it in Legend)
            {
                var ft = Format(it.Text, 10, TextBrush);
                var itemW = 18 + ft.Width + 12; // 线段 14 + 端距 4
                if (lx + itemW > plotW - 8) break;
                dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(0x90, 0x0E, 0x11, 0x17)), null,
                                 new Rect(lx - 3, ly - 1, itemW, TagH));
                dc.DrawLine(MakePen(it.Color, 2, it.Dashed), new Point(lx, ly + 7), new Point(lx + 14, ly + 7));
                dc.DrawText(ft, new Point(lx + 18, ly));
                lx += itemW + 4;
            }
        }

        // ---- AI 标题指南(右上角)----
        if (!string.IsNullOrEmpty(CornerText))
        {
            // The corner text is right-aligned 14 px inside the plot's right edge, with a
            // translucent box behind it.
            var ft = Format(CornerText, 11, new SolidColorBrush(CornerColor));
            var tx = plotW - ft.Width - 14;
            const double ty = 6;
            dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(0xA8, 0x0E, 0x11, 0x17)),
                             MakePen(Color.FromArgb(0x60, CornerColor.R, CornerColor.G, CornerColor.B)),
                             new Rect(tx - 6, ty - 2, ft.Width + 12, 20));
            dc.DrawText(ft, new Point(tx, ty));
        }

        // ---- 更新閃光 ----
        if (FlashAlpha > 0)
        {
            // A FlashAlpha of 1.0 gives alpha 220, and values above about 1.16 saturate at 255.
            var a = (byte)Math.Clamp(FlashAlpha * 220, 0, 255);
            dc.DrawRectangle(null, MakePen(Color.FromArgb(a, 0xFF, 0xC1, 0x07), 3), new Rect(1.5, 1.5, plotW - 3, plotH - 3));
        }

        // ---------- 事件标记悬停 ----------
        ChartMarker? hovered = null;
        // Each hit rectangle is grown by 3 px per side. Among the rectangles that contain the
        // pointer, the one whose centre is nearest by Manhattan distance wins.
        if (_mouse is Point hm)
        {
            var best = double.MaxValue;
            foreach (var hit in markerHits)
            {
                var grow = new Rect(hit.Rect.X - 3, hit.Rect.Y - 3, hit.Rect.Width + 6, hit.Rect.Height + 6);
                if (!grow.Contains(hm)) continue;
                var dist = Math.Abs(hit.Rect.X + hit.Rect.Width / 2 - hm.X) + Math.Abs(hit.Rect.Y + hit.Rect.Height / 2 - hm.Y);
                if (dist < best) { best = dist; hovered = hit.M; }
            }
        }

        // The tooltip opens 14 px right and below the pointer, flips left or up if it would pass
        // the plot edge, and is kept at least 4 px from the top-left corner.
        if (hovered is not null && _mouse is Point mh)
        {
            const double pad = 6;
            var title = Format(hovered.Title, 11, Brushes.White);
            var body = new FormattedText(hovered.Detail, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                                         Font, 10.5, TextBrush, 1.0) { MaxTextWidth = 360, MaxTextHeight = 220, Trimming = TextTrimming.WordEllipsis };
            var boxW = Math.Max(title.Width, body.Width) + pad * 2 + 4;
            // Body height counts only when Detail is non-empty; the body wraps at 360 px and is
            // ellipsis-trimmed at 220 px.
            var boxH = title.Height + (string.IsNullOrEmpty(hovered.Detail) ? 0 : body.Height + 4) + pad * 2;
            var bx = mh.X + 14; var by = mh.Y + 14;
            if (bx + boxW > plotW - 4) bx = mh.X - boxW - 10;
            if (by + boxH > plotH - 4) by = mh.Y - boxH - 10;
            bx = Math.Max(4, bx); by = Math.Max(4, by);
            dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(0xEE, 0x1E, 0x24, 0x2E)), MakePen(Color.FromArgb(0xC0, hovered.Color.R, hovered.Color.G, hovered.Color.B)), new Rect(bx, by, boxW, boxH));
            dc.DrawRectangle(new SolidColorBrush(hovered.Color), null, new Rect(bx, by, 3, boxH));
            dc.DrawText(title, new Point(bx + pad + 4, by + pad));
            if (!string.IsNullOrEmpty(hovered.Detail)) dc.DrawText(body, new Point(bx + pad + 4, by + pad + title.Height + 4));
        }

        // ---- 十字准线与悬停信息 ----
        if (hovered is null && _mouse is Point hp && hp.X >= 0 && hp.X < plotW && hp.Y >= 0 && hp.Y < plotH)
        {
            // The crosshair is shown only when no marker is hovered and the pointer is inside the
            // plot. Over a candle, the vertical line snaps to its centre; in the right margin it
            // follows the raw x.
            var hovIdx = first + (int)Math.Floor(hp.X / barW);
            var hx = Math.Round(hovIdx >= first && hovIdx <= last ? XOf(hovIdx) : hp.X) + 0.5;
            var hy = Math.Round(hp.Y) + 0.5;
            dc.DrawLine(CrossPen, new Point(hx, 0), new Point(hx, plotH));
            dc.DrawLine(CrossPen, new Point(0, hy), new Point(plotW, hy));
            // Inverse of YOf, so the axis readout matches the pointer's height.
            var hoverPrice = pMin + (plotH - hp.Y) / plotH * span;
            var hpLbl = Format(hoverPrice.ToString("F" + _digits, CultureInfo.InvariantCulture), 10, Brushes.White);
            dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(0x37, 0x47, 0x4F)), null, new Rect(plotW + 1, hy - 8, AxisWidth - 2, 16));
            dc.DrawText(hpLbl, new Point(plotW + 5, hy - 7));
            if (hovIdx >= first && hovIdx <= last)
            {
                var b = _bars[hovIdx];
                var hDt = DisplayTime(b.Time);
                // Uses the same live-price substitution as the candle drawing, so the OHLC readout
                // matches the newest candle shown.
                var hIsCur = (hovIdx == _bars.Count - 1);
                var hHi = hIsCur ? curHigh : b.High;
                var hLo = hIsCur ? curLow : b.Low;
                var hCl = hIsCur ? curClose : b.Close;
                var info = Format($"{hDt:MM-dd HH:mm}  开 {b.Open.ToString("F" + _digits)}  高 {hHi.ToString("F" + _digits)}  低 {hLo.ToString("F" + _digits)}  收 {hCl.ToString("F" + _digits)}  量 {b.Volume}", 10, Brushes.White);
                // 有图例时放在图例下方，避免遮挡图例; 无图例时位于图表顶部
                var infoY = Legend.Count > 0 ? 26 : 6;
                dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(0xD0, 0x1E, 0x24, 0x2E)), null,
                                 new Rect(6, infoY, info.Width + 12, 18));
                dc.DrawText(info, new Point(12, infoY + 2));
                // The time label is centred on the snapped vertical line over the bottom axis.
                var tLbl = Format(hDt.ToString("MM-dd HH:mm"), 10, Brushes.White);
                dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(0x37, 0x47, 0x4F)), null,
                                 new Rect(hx - tLbl.Width / 2 - 4, plotH + 2, tLbl.Width + 8, 18));
                dc.DrawText(tLbl, new Point(hx - tLbl.Width / 2, plotH + 4));
            }
        }
    }

    // ============================================================
    //  交易事件标记(K 线上的 ▲▼ + 开平线段 + 悬停详情)
    // ============================================================
    private void DrawMarkers(DrawingContext dc, List<(Rect Rect, ChartMarker M)> hits,
        int first, int last, double barW, double plotW, double plotH,
        Func<int, double> XOf, Func<double, double> YOf, Func<long, double> XOfTime)
    {
        // Exits before touching _bars[first] when there is nothing to draw.
        if (Markers.Count == 0 && TradeLinks.Count == 0) return;
        // The visible time window runs from the first visible bar to one timeframe past the last,
        // so events inside the last bar's interval count as visible.
        var tMin = _bars[first].Time;
        var tMax = _bars[last].Time + TfSeconds();
        // Clips every marker to the plot; popped at the end of the method.
        dc.PushClip(new RectangleGeometry(new Rect(0, 0, plotW, plotH)));

        // 开仓 ↔ 平仓 连线(浅虚线)
        foreach (var lk in TradeLinks)
        {
            // A link is skipped only when it lies wholly before or wholly after the window, so
            // links crossing the view are still drawn.
            if (lk.T1 < tMin || lk.T0 > tMax) continue;
            var p = MakePen(Color.FromArgb(0xB0, lk.Color.R, lk.Color.G, lk.Color.B), 1.4, dashed: true);
            dc.DrawLine(p, new Point(XOfTime(lk.T0), YOf(lk.P0)), new Point(XOfTime(lk.T1), YOf(lk.P1)));
        }

        // 决策聚合: 同根 K 线上同类型的信号聚成一个带 ×N 角标的 Marker，避免箭头堆叠。
        var drawArrows = barW >= 2.5;
        // Arrows need slots of at least 2.5 px and hold markers at least 5 px. Arrow size is
        // 0.8×barW clamped to 6–11; for example, barW 6.25 gives 6 and barW 12.5 gives 10.
        var drawAllArrows = barW >= 5;
        double arrow = Math.Clamp(barW * 0.8, 6, 11);
        var whiteEdge = MakePen(Colors.White, 1.2);
        // Groups non-trade markers by bar index and kind, so repeated signals on one bar become a
        // single glyph.
        var agg = new Dictionary<(int BarIdx, ChartMarkerKind Kind), List<ChartMarker>>();
        // Sorting by time makes the last entry of each group the newest, which is taken as the
        // representative later.
        foreach (var m in Markers.OrderBy(m => m.Time))
        {
            // The lower bound reaches one timeframe earlier than tMin, so markers just before the
            // first visible bar are still grouped.
            if (m.Time < tMin - TfSeconds() || m.Time > tMax) continue;
            switch (m.Kind)
            {
                // Trade events are not grouped: each is a circle at its own time and price, with
                // partials drawn smaller. Markers with no price or far off-screen are skipped.
                case ChartMarkerKind.TradeOpen:
                case ChartMarkerKind.TradePartial:
                case ChartMarkerKind.TradeClose:
                {
                    var x = XOfTime(m.Time);
                    var y = YOf(m.Price);
                    if (m.Price <= 0 || x < -20 || x > plotW + 20) continue;
                    var r = m.Kind == ChartMarkerKind.TradePartial ? 3.5 : 4.8;
                    dc.DrawEllipse(new SolidColorBrush(m.Color), whiteEdge, new Point(x, y), r, r);
                    if (!string.IsNullOrEmpty(m.Tag))
                    {
                        var ft = Format(m.Tag, 10, new SolidColorBrush(m.Color));
                        var lx = x + r + 4;
                        var ly = y - ft.Height / 2;
                        // The tag flips to the left of the circle when it would pass the plot's
                        // right edge.
                        if (lx + ft.Width > plotW - 4) lx = x - r - 4 - ft.Width;
                        dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(0xB8, 0x0E, 0x11, 0x17)), null,
                                         new Rect(lx - 3, ly - 1, ft.Width + 6, ft.Height + 2));
                        dc.DrawText(ft, new Point(lx, ly));
                    }
                    hits.Add((new Rect(x - r, y - r, r * 2, r * 2), m));
                    break;
                }
                default:
                {
                    // Every other kind goes into a group. Flooring the fractional index assigns an
                    // event to the bar whose open time is at or before it, clamped to valid
                    // indices.
                    if (!drawArrows) continue;
                    if (m.Kind == ChartMarkerKind.AiHold && !drawAllArrows) continue; // 过密时不画观望
                    var i = (int)Math.Clamp(Math.Floor(IndexOfTime(m.Time)), 0, _bars.Count - 1);
                    var key = (i, m.Kind);
                    if (!agg.TryGetValue(key, out var grp)) agg[key] = grp = new();
                    grp.Add(m);
                    break;
                }
            }
        }

        // 按 K 线顺序绘制，同柱内观望排在买卖之后; 同柱同侧的标记依次向外堆叠
        var buyRow = new Dictionary<int, int>();
        // Count how many glyphs are already stacked on each bar. Only AiSell uses the row above
        // the high; every other grouped kind stacks below the low.
        var sellRow = new Dictionary<int, int>();
        // Groups are drawn bar by bar; within a bar, holds come after the other kinds, so they
        // stack farthest out.
        foreach (var (key, buf) in agg.OrderBy(g => g.Key.BarIdx).ThenBy(g => g.Key.Kind == ChartMarkerKind.AiHold ? 1 : 0))
        {
            var (i, kind) = key;
            // 组内只保留最新一条作为代表(同柱同方向的信号彼此高度相关), 同时收集全部时间点到 Detail
            var rep = buf[^1];
            var b = _bars[i];
            var x = XOf(i);
            // Groups whose bar is more than 20 px outside the plot are not drawn and get no hit
            // rectangle.
            if (x < -20 || x > plotW + 20) continue;
            var isSell = kind == ChartMarkerKind.AiSell;
            var dict = isSell ? sellRow : buyRow;
            dict.TryGetValue(i, out var n);
            dict[i] = n + 1;
            // Example with arrow size 8: the first glyph sits 5 px from the wick end, the second
            // 17 px.
            var yOff = 5 + n * (arrow + 4);
            ChartMarker display = rep;
            // For a group, a new display marker is built and the representative is left unchanged.
            // It carries the highest confidence, counts as rejected only if every member was
            // rejected, and gets a ×N title plus a detail line listing each round.
            if (buf.Count > 1)
            {
                // 聚合后附加一行: 本根 K 线内各轮决策的时间、置信度与是否被否决
                var sb = new System.Text.StringBuilder(rep.Detail);
                sb.AppendLine().Append($"本根 K 线内共 {buf.Count} 轮同样决策: ");
                sb.Append(string.Join(" · ", buf.Select(m => DisplayTime(m.Time).ToString("HH:mm") + (m.Kind == ChartMarkerKind.AiHold ? "" : $" {m.Confidence}%") + (m.Rejected ? "✕" : ""))));
                display = new ChartMarker
                {
                    Time = rep.Time, Kind = rep.Kind, Price = rep.Price,
                    Confidence = buf.Max(m => m.Confidence),
                    Rejected = buf.All(m => m.Rejected),
                    Title = rep.Title + $"  (×{buf.Count})",
                    Detail = sb.ToString(),
                    Color = rep.Color, Tag = rep.Tag,
                };
            }
            // Opacity grows with confidence: 0 gives 112, 50 gives 182, and about 102 or more
            // saturates at 255. Rejected signals are fixed at 128.
            var a = (byte)Math.Clamp(112 + display.Confidence * 1.4, 112, 255);
            if (display.Rejected) a = 128;
            var col = new SolidColorBrush(Color.FromArgb(a, display.Color.R, display.Color.G, display.Color.B));
            Rect hit;
            double badgeX, badgeY;
            // Holds are small grey dots below the low and use neither the confidence-based opacity
            // nor the direction.
            if (kind == ChartMarkerKind.AiHold)
            {
                // 观望: K 线下缘稍下的灰点
                var yh = YOf(b.Low) + yOff + 3;
                dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(0x90, 0x9E, 0x9E, 0x9E)), null, new Point(x, yh), 2.4, 2.4);
                hit = new Rect(x -4, yh - 4, 8, 8);
                badgeX = x + 4;
                badgeY = yh - 6;
            }
            else
            {
                // The tip sits at the anchor next to the bar and the base lies farther away, so
                // sell arrows point down at the high and other arrows point up at the low.
                var anchor = isSell ? YOf(b.High) - yOff : YOf(b.Low) + yOff;
                var tip = anchor;
                var bse = isSell ? anchor - arrow : anchor + arrow;
                var geo = new StreamGeometry();
                using (var g = geo.Open())
                {
                    g.BeginFigure(new Point(x, tip), isFilled: true, isClosed: true);
                    g.LineTo(new Point(x - arrow / 2, bse), isStroked: true, isSmoothJoin: false);
                    g.LineTo(new Point(x + arrow / 2, bse), isStroked: true, isSmoothJoin: false);
                }
                dc.DrawGeometry(col, MakePen(Color.FromArgb(0xC0, display.Color.R, display.Color.G, display.Color.B), 1), geo);
                // A rejected signal gets an X across the middle of the arrow, sized at 45% of the
                // arrow in each direction.
                if (display.Rejected)
                {
                    var cross = MakePen(Color.FromRgb(0xFF, 0xA7, 0x26), 1.6);
                    var cy = (tip + bse) / 2;
                    var s = arrow * 0.45;
                    dc.DrawLine(cross, new Point(x - s, cy - s), new Point(x + s, cy + s));
                    dc.DrawLine(cross, new Point(x - s, cy + s), new Point(x + s, cy - s));
                }
                hit = new Rect(x - arrow / 2, Math.Min(tip, bse), arrow, arrow);
                badgeX = x + arrow / 2 + 1;
                badgeY = Math.Min(tip, bse) - 2;
            }
            // The ×N badge needs slots of at least 6 px; the hit rectangle is widened to cover it,
            // so hovering the badge also opens the tooltip.
            if (buf.Count > 1 && barW >= 6)
            {
                // 角标 ×N 放在右侧上方(避免与箭头/轨沿重叠)
                var badge = Format("×" + buf.Count.ToString(), 8.5, new SolidColorBrush(Color.FromArgb(0xB0, 0xB0, 0xB8, 0xC4)));
                dc.DrawText(badge, new Point(badgeX, badgeY));
                hit = new Rect(hit.X, Math.Min(hit.Y, badgeY), hit.Width + badge.Width + 2, hit.Height + 4);
            }
            hits.Add((hit, display));
        }
        // Matches the PushClip at the start of the method.
        dc.Pop();
    }

    /// <summary>价格轴标签布局：按优先级放置，与已放置标签重叠时朝远离当前价的方向挤开，仍放不下则隐藏。</summary>
    private void LayoutAxisTags(DrawingContext dc, List<AxisTag> tags, double plotW, double plotH)
    {
        // Order: the fixed tag first, then ascending Priority, with ties broken by distance from
        // the fixed tag. Each tag is pushed away from the fixed tag, down if at or below it,
        // otherwise up; with no fixed tag every tag moves up. Example: fixed at 200, a tag at 205
        // moves to 217, and a tag at 210 first jumps to 217 and then to 234.
        if (tags.Count == 0) return;
        var placed = new List<AxisTag>();
        var fixedTag = tags.FirstOrDefault(t => t.Fixed);
        foreach (var t in tags.OrderBy(t => (t.Fixed ? -1 : t.Priority)
                                            ).ThenBy(t => Math.Abs(t.Y - (fixedTag?.Y ?? t.Y))))
        {
            var y = t.Y;
            if (!t.Fixed)
            {
                var dir = fixedTag != null && t.Y >= fixedTag.Y ? 1 : -1;
                // Up to 40 jumps, each moving just past the first placed tag found within 17 px.
                for (var guard = 0; guard < 40; guard++)
                {
                    var clash = placed.FirstOrDefault(p => Math.Abs(p.PlacedY - y) < TagH + 1);
                    if (clash == null) break;
                    y = dir > 0 ? clash.PlacedY + TagH + 1 : clash.PlacedY - TagH - 1;
                }
                // After clamping to 8..plotH-8, a tag closer than 14 px to a placed tag is dropped
                // instead of overlapping it.
                y = Math.Clamp(y, 8, plotH - 8);
                if (placed.Any(p => Math.Abs(p.PlacedY - y) < TagH - 2)) continue; // 容不下则隐去
            }
            t.PlacedY = y;
            placed.Add(t);
        }
        foreach (var t in placed)
        {
            // The leader line links the level's true y at the plot edge to the tag's new position.
            if (Math.Abs(t.PlacedY - t.Y) > 1.5) // 被挤开的标签留一条细引线
                dc.DrawLine(MakePen(t.LineColor), new Point(plotW - 6, t.Y), new Point(plotW + 1, t.PlacedY));
            dc.DrawRectangle(t.Bg, null, new Rect(plotW + 1, t.PlacedY - 8, AxisWidth - 2, TagH));
            dc.DrawText(Format(t.Text, 10, t.Fg), new Point(plotW + 5, t.PlacedY - 7));
        }
    }

    /// <summary>
    /// Mutable per-render record: Y is the level's pixel row and PlacedY is written by
    /// LayoutAxisTags.
    /// </summary>
    private sealed class AxisTag
    {
        public double Y, PlacedY;
        public int Priority;
        public bool Fixed; // 永不被避让
        public Color LineColor;
        public string Text = "";
        public Brush Bg = Brushes.Gray, Fg = Brushes.Black;
    }

    /// <summary>图内价位标签：放在价位线远离当前价的一侧，与已放置标签重叠时继续挤开，越界或离线过远则放弃。</summary>
    private void LayoutPlotLabels(DrawingContext dc, List<PlotLabel> labels, double plotW, double plotH, double pivotY)
    {
        // Order is by Priority, then by closeness to the live price row. A label sits below its
        // line when the line is at or below the live price on screen, and above it otherwise.
        // Clashes within 14 px push it further the same way. Example: a line at y 300 under a
        // pivot at 250 starts at 302, and if that clashes with a label at 302 it moves to 316.
        if (labels.Count == 0) return;
        var placed = new List<PlotLabel>();
        foreach (var lb in labels.OrderBy(l => l.Priority).ThenBy(l => Math.Abs(l.Y - pivotY)))
        {
            bool dir = lb.Y >= pivotY; // true = 放在线下方，否则上方
            var y = dir ? lb.Y + 2 : lb.Y - 14 - 1;
            for (var guard = 0; guard < 40; guard++)
            {
                var clash = placed.FirstOrDefault(p => Math.Abs(p.PlacedY - y) < 14);
                if (clash == null) break;
                y = dir ? clash.PlacedY + 14 : clash.PlacedY - 14;
            }
            // Labels are dropped if they end up above AxisHeight, below plotH-14, or more than 42
            // px (three rows) from their own line.
            if (y < AxisHeight || y > plotH - 14 || Math.Abs(y - lb.Y) > 42) continue; // 越界/太远则放弃
            lb.PlacedY = y;
            placed.Add(lb);
        }
        foreach (var lb in placed)
        {
            var br = new SolidColorBrush(lb.Muted ? Color.FromArgb(0xAA, lb.Color.R, lb.Color.G, lb.Color.B) : lb.Color);
            var ft = Format(lb.Text, 10, br);
            // The label is right-aligned 10 px inside the plot edge, next to the price axis.
            var lx = plotW - ft.Width - 10; // 贴右侧 plot 边缘
            dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(0xB8, 0x0E, 0x11, 0x17)), null, new Rect(lx - 4, lb.PlacedY - 1, ft.Width + 8, 14));
            dc.DrawText(ft, new Point(lx, lb.PlacedY - 1));
        }
    }

    /// <summary>
    /// Per-render record; PlacedY is written only for labels that find room.
    /// </summary>
    private sealed class PlotLabel
    {
        public double Y, PlacedY;
        public int Priority;
        public Color Color;
        public bool Muted;
        public string Text = "";
    }

    /// <summary>
    /// Takes the median of up to the last 50 bar gaps, so one long gap does not skew it; for
    /// example, gaps of 60 with a single 3600 still give 60. With fewer than 2 bars it returns 60,
    /// and it never returns less than 1.
    /// </summary>
    private long TfSeconds()
    {
        if (_bars.Count < 2) return 60;
        var diffs = new List<long>();
        for (var i = Math.Max(1, _bars.Count - 50); i < _bars.Count; i++)
            diffs.Add(_bars[i].Time - _bars[i - 1].Time);
        diffs.Sort();
        return Math.Max(1, diffs[diffs.Count / 2]);
    }

    /// <summary>时间戳换算为可小数的索引(K 线中心; 超出范围时按 TF 推算)。</summary>
    private double IndexOfTime(long t)
    {
        // Times at or before the first bar map to 0 with no backward extrapolation. Times at or
        // after the last bar extrapolate by the timeframe; for example, last 120, TF 60 and t 240
        // gives index 2 + 2 = 4.
        if (_bars.Count == 0) return 0;
        if (t <= _bars[0].Time) return 0;
        var last = _bars[^1].Time;
        if (t >= last) return _bars.Count - 1 + (double)(t - last) / TfSeconds();
        // The binary search keeps Time[lo] ≤ t < Time[hi] until the two are adjacent. The fraction
        // then interpolates between them, so bars at 60 and 120 with t 90 give lo + 0.5.
        int lo = 0, hi = _bars.Count - 1;
        while (hi - lo > 1)
        {
            var mid = (lo + hi) / 2;
            if (_bars[mid].Time <= t) lo = mid; else hi = mid;
        }
        var span = _bars[hi].Time - _bars[lo].Time;
        return lo + (span > 0 ? (double)(t - _bars[lo].Time) / span : 0);
    }

    /// <summary>
    /// Rounds to 1, 2, 5 or 10 times a power of ten. For example, 2.3 gives 2, and 0.037 has
    /// magnitude 0.01 and normalised 3.7, so it gives 0.05. Non-positive input gives 1.
    /// </summary>
    private static double NiceStep(double raw)
    {
        if (raw <= 0) return 1;
        var magnitude = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        var norm = raw / magnitude;
        var nice = norm < 1.5 ? 1 : norm < 3 ? 2 : norm < 7 ? 5 : 10;
        return nice * magnitude;
    }

    /// <summary>
    /// Pens are frozen, which makes them immutable and cheaper to render. Dashes are 4 on, 3 off in
    /// units of pen thickness.
    /// </summary>
    private static Pen MakePen(Color c, double thickness = 1, bool dashed = false)
    {
        var p = new Pen(new SolidColorBrush(c), thickness);
        if (dashed) p.DashStyle = new DashStyle(new[] { 4.0, 3.0 }, 0);
        p.Freeze();
        return p;
    }

    /// <summary>
    /// Text is shaped with the current UI culture; the grid and tag prices are already formatted
    /// with the invariant culture by their callers.
    /// </summary>
    private static FormattedText Format(string text, double size, Brush brush)
        => new(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, Font, size, brush, 1.0);

    /// <summary>
    /// Centring is horizontal only; the y coordinate is always the top of the text.
    /// </summary>
    private static void DrawText(DrawingContext dc, string text, double size, Brush brush, Point at, bool center = false)
    {
        var ft = Format(text, size, brush);
        dc.DrawText(ft, center ? new Point(at.X - ft.Width / 2, at.Y) : at);
    }
}
