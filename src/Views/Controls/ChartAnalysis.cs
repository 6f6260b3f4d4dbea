/*
 * Derives chart annotations from OHLC bars: horizontal support and resistance levels, at most one
 * rising and one falling trend line, and parallel price channels. Each public entry checks or
 * trims the bar list, computes an ATR over the newest bars, and uses it as the unit for price
 * tolerances. It then finds fractal pivots and tests lines drawn through pairs of pivots. Analyze
 * passes pivots to Levels and BestTrend, while AutoChannel and RefineChannel gather pivot-pair
 * slopes with AddPairSlopes and let TightChannel pick the narrowest envelope.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AITradeController.Views.Controls
{
    /// <summary>
    /// 图表自动判图:从 K 线结构自己算出支撑/压力位、趋势线、回归通道。
    /// </summary>
    public static class ChartAnalysis
    {
        /// <summary>最多参与计算的 K 线数。</summary>
        private const int MaxBars = 300;

        /// <summary>
        /// Half the ATR from the latest Analyze call, or 0 when that call returned early; being
        /// static, it is shared by all callers and the last call wins.
        /// </summary>
        public static double LastTolerance { get; private set; }

        /// <summary>支撑/压力位(最多各 2 条)与上升/下降趋势线(最多各 1 条)。</summary>
        public static (List<AutoLevel> levels, List<AutoTrend> trends) Analyze(List<ChartBar> all)
        {
            var levels = new List<AutoLevel>();
            var trends = new List<AutoTrend>();
            LastTolerance = 0;
            // Too little data gives two empty lists, never null.
            if (all == null || all.Count < 40) return (levels, trends);
            // Only the newest 300 bars are used, so every index below is relative to this window.
            var bars = all.Count > MaxBars ? all.GetRange(all.Count - MaxBars, MaxBars) : all;
            double atr = Atr(bars);
            // Flat data, where every true range is zero, would make all tolerances zero.
            if (atr <= 0) return (levels, trends);
            LastTolerance = atr * 0.5;
            // Width-3 pivots serve as level and trend anchors; the denser width-2 pivots are only
            // used to count touches.
            var (majorHigh, majorLow) = Pivots(bars, 3);
            var (minorHigh, minorLow) = Pivots(bars, 2);
            levels.AddRange(Levels(bars, atr, majorHigh, majorLow, minorHigh, minorLow));
            var up = BestTrend(bars, atr, majorLow, minorLow, true);
            if (up != null) trends.Add(up);
            var down = BestTrend(bars, atr, majorHigh, minorHigh, false);
            if (down != null) trends.Add(down);
            return (levels, trends);
        }

        /// <summary>图上已有通道精修:斜率取与原通道斜率相近的支点对斜率,
        /// 按最紧包络重算上下沿,保证上下成一对平行线且落在结构线附近。
        /// 不适用(区间太短、ATR 归零、图数据起点比通道起点晚太多)返回 null。</summary>
        public static ChartChannel RefineChannel(List<ChartBar> bars, ChartChannel ai)
        {
            // Requires at least 40 bars and a channel whose end time is after its start time.
            if (bars == null || bars.Count < 40 || ai.T1 <= ai.T0) return null;
            double atr = Atr(bars);
            if (atr <= 0) return null;
            long testSpan = ai.T1 - ai.T0;
            // 图数据起点晚于通道起点超过区间的 20% 时不精修
            if (bars[0].Time > ai.T0 + testSpan / 5) return null;
            // x0 is the first bar at or after T0 and x1 the last bar at or before T1; they must be
            // at least 15 bars apart.
            int x0 = bars.FindIndex(b => b.Time >= ai.T0);
            int x1 = bars.FindLastIndex(b => b.Time <= ai.T1);
            if (x0 < 0 || x1 - x0 < 15) return null;
            // Averages the upper and lower edge slopes in price per bar index, e.g. Up rising 10
            // and Lo rising 6 over 20 bars gives (10+6)/2/20 = 0.4.
            double sAi = (ai.Up1 - ai.Up0 + (ai.Lo1 - ai.Lo0)) / 2.0 / (x1 - x0);
            // The band keeps near-flat channels usable, e.g. sAi 0.4 and atr 2 give max(0.2, 0.08)
            // = 0.2, so slopes from 0.2 to 0.6 pass.
            double band = Math.Max(0.5 * Math.Abs(sAi), 0.04 * atr);
            var (top, bot) = Pivots(bars, 2);
            // sAi always passes its own band filter, so TightChannel is given at least one slope.
            var slopes = new List<double> { sAi };
            AddPairSlopes(bars, top, x0, x1, b => b.High, slopes);
            AddPairSlopes(bars, bot, x0, x1, b => b.Low, slopes);
            var best = TightChannel(bars, x0, x1, atr, slopes.Where(s => Math.Abs(s - sAi) <= band));
            if (best == null) return null;
            var (_, slope, cu, cl) = best.Value;
            double span = slope * (x1 - x0);
            // Endpoint times snap to actual bar times rather than the given channel's times.
            return new ChartChannel { T0 = bars[x0].Time, T1 = bars[x1].Time,
                Up0 = cu, Up1 = cu + span, Lo0 = cl, Lo1 = cl + span, Label = ai.Label };
        }

        /// <summary>自动通道:在最近 40~200 根的几种候选长度上找上下沿同时贴紧结构线、
        /// 宽度适中的回归通道,按触碰数、覆盖长度与宽度打分取最优。</summary>
        public static ChartChannel AutoChannel(List<ChartBar> all)
        {
            if (all == null || all.Count < 40) return null;
            var bars = all.Count > MaxBars ? all.GetRange(all.Count - MaxBars, MaxBars) : all;
            double atr = Atr(bars);
            if (atr <= 0) return null;
            int n = bars.Count;
            var (top, bot) = Pivots(bars, 2);
            ChartChannel best = null;
            double bestScore = double.MinValue;
            // Every candidate window ends at the newest bar; longer windows are tried later.
            foreach (var len in new[] { 40, 60, 90, 120, 160, 200 })
            {
                // For example, n = 100 tries only 40, 60 and 90.
                if (len > n - 5) continue;
                int x0 = n - len, x1 = n - 1;
                var slopes = new List<double>();
                AddPairSlopes(bars, top, x0, x1, b => b.High, slopes);
                AddPairSlopes(bars, bot, x0, x1, b => b.Low, slopes);
                // With no pivot pair in the window the slope list is empty and TightChannel
                // returns null.
                var tight = TightChannel(bars, x0, x1, atr, slopes.Where(s => Math.Abs(s) <= 0.45 * atr));
                if (tight == null) continue;
                var (width, slope, cu, cl) = tight.Value;
                if (width < 2 * atr || width > 10 * atr) continue;
                // Pivots within 0.4·ATR of an edge count as touches, thinned to at least 4 bars
                // apart.
                int dHigh = Spaced(top.Where(k => k >= x0 && Math.Abs(bars[k].High - (cu + slope * (k - x0))) <= 0.4 * atr).ToList(), 4).Count;
                int dLow = Spaced(bot.Where(k => k >= x0 && Math.Abs(bars[k].Low - (cl + slope * (k - x0))) <= 0.4 * atr).ToList(), 4).Count;
                if (dHigh < 1 || dLow < 1 || dHigh + dLow < 4) continue;
                // Example: 3 + 2 touches, len 120 of n 300, width 4·ATR gives 5 + 0.8 − 0.8 = 5.0;
                // on a tie the earlier, shorter window is kept.
                double score = dHigh + dLow + (double)len / n * 2 - width / atr * 0.2;
                if (score <= bestScore) continue;
                bestScore = score;
                double span = slope * (x1 - x0);
                best = new ChartChannel { T0 = bars[x0].Time, T1 = bars[x1].Time,
                    Up0 = cu, Up1 = cu + span, Lo0 = cl, Lo1 = cl + span, Label = "自动通道 (系统算法)" };
            }
            return best;
        }

        /// <summary>区间内相隔至少 5 根的支点对斜率;f 取价(上沿用最高价,下沿用最低价)。</summary>
        private static void AddPairSlopes(List<ChartBar> bars, List<int> piv, int x0, int x1, Func<ChartBar, double> f, List<double> slopes)
        {
            // Every pair at least 5 bars apart adds one slope, so the count grows with the square
            // of the pivot count.
            var k = piv.Where(i => i >= x0 && i <= x1).ToList();
            for (int a = 0; a < k.Count; a++)
                for (int b = a + 1; b < k.Count; b++)
                    if (k[b] - k[a] >= 5)
                        slopes.Add((f(bars[k[b]]) - f(bars[k[a]])) / (k[b] - k[a]));
        }

        /// <summary>逐个候选斜率求最紧包络,返回宽度最小的一组 (width, slope, chUp, lo)。</summary>
        private static (double width, double slope, double chUp, double lo)? TightChannel(List<ChartBar> bars, int x0, int x1, double atr, IEnumerable<double> slopes)
        {
            (double width, double slope, double chUp, double lo)? best = null;
            // The buffers are reused for every slope; sorting scrambles them, but each entry is
            // rewritten before the next sort.
            var dh = new double[x1 - x0 + 1];
            var dl = new double[x1 - x0 + 1];
            foreach (var slope in slopes)
            {
                for (int x = x0; x <= x1; x++)
                {
                    // Subtracting the line detrends the bars, so the largest value is the upper
                    // edge's offset at x0 and the smallest dl is the lower edge's.
                    dh[x - x0] = bars[x].High - slope * (x - x0);
                    dl[x - x0] = bars[x].Low - slope * (x - x0);
                }
                Array.Sort(dh);
                Array.Sort(dl);
                // Needs at least two bars in the window, which the callers' 15- and 40-bar checks
                // provide.
                double d1 = dh[dh.Length - 1], d2 = dh[dh.Length - 2];
                double e1 = dl[0], e2 = dl[1];
                // 最外一点比次外一点突出超过 0.8·ATR 时视为孤立尖刺,改用次外一点
                double chUp = d1 - d2 > 0.8 * atr ? d2 : d1;
                double lo = e2 - e1 > 0.8 * atr ? e2 : e1;
                // The narrowest width wins; on a tie the earlier slope is kept.
                if (best == null || chUp - lo < best.Value.width)
                    best = (chUp - lo, slope, chUp, lo);
            }
            return best;
        }

        #region ATR / 摆动

        /// <summary>近 period 根的真实波幅均值。</summary>
        private static double Atr(List<ChartBar> bars, int period = 100)
        {
            int last = bars.Count;
            double sum = 0; int cnt = 0;
            // Starts at index 1 or later because a true range needs the previous close; with
            // exactly 100 bars only 99 ranges are averaged.
            for (int i = Math.Max(1, last - period); i < last; i++)
            {
                double h = bars[i].High, l = bars[i].Low, pc = bars[i - 1].Close;
                sum += Math.Max(h - l, Math.Max(Math.Abs(h - pc), Math.Abs(l - pc)));
                cnt++;
            }
            // A single bar yields no range and returns 0.
            return cnt > 0 ? sum / cnt : 0;
        }

        /// <summary>经典分形摆动:左右各 w 根最高/最低价的极值点下标。</summary>
        private static (List<int> high, List<int> low) Pivots(List<ChartBar> bars, int w)
        {
            var high = new List<int>(); var low = new List<int>();
            // The first and last w bars can never be pivots.
            for (int i = w; i < bars.Count - w; i++)
            {
                bool isH = true, isL = true;
                // An equal value on the left disqualifies a bar but an equal value on the right
                // does not, so on a flat run only the first bar counts.
                for (int k = i - w; k < i; k++) { if (bars[k].High >= bars[i].High) isH = false; if (bars[k].Low <= bars[i].Low) isL = false; }
                for (int k = i + 1; k <= i + w; k++) { if (bars[k].High > bars[i].High) isH = false; if (bars[k].Low < bars[i].Low) isL = false; }
                if (isH) high.Add(i);
                if (isL) low.Add(i);
            }
            return (high, low);
        }

        /// <summary>
        /// Greedily keeps sorted indices at least gap after the last kept one, e.g. {3,5,8,12} with
        /// gap 4 gives {3,8,12}; duplicates collapse.
        /// </summary>
        private static List<int> Spaced(IEnumerable<int> idx, int gap)
        {
            var res = new List<int>();
            foreach (var i in idx.OrderBy(k => k))
                if (res.Count == 0 || i - res[res.Count - 1] >= gap) res.Add(i);
            return res;
        }

        #endregion

        #region 支撑 / 压力位

        /// <summary>水平位:高低点归类(容差 = 0.5·ATR),至少两次触碰,
        /// 收盘价来回穿越过多的价格区剔除。最多支撑 2 + 压力 2。</summary>
        private static List<AutoLevel> Levels(List<ChartBar> bars, double atr,
            List<int> mh, List<int> ml, List<int> sh, List<int> sl)
        {
            int n = bars.Count;
            double tol = 0.5 * atr;
            double close = bars[n - 1].Close;
            // Only major pivots supply candidate prices, sorted ascending.
            var cand = mh.Select(i => bars[i].High).Concat(ml.Select(i => bars[i].Low)).OrderBy(p => p).ToList();
            var clusters = new List<List<double>>();
            foreach (var p in cand)
            {
                // A price joins the previous cluster if it is within tol of that cluster's running
                // average, e.g. tol 1: 100, 100.6 average 100.3, so 101.5 starts a new cluster.
                if (clusters.Count > 0 && p - clusters[clusters.Count - 1].Average() <= tol)
                    clusters[clusters.Count - 1].Add(p);
                else clusters.Add(new List<double> { p });
            }
            var res = new List<AutoLevel>();
            foreach (var cluster in clusters)
            {
                cluster.Sort();
                // For an even count this takes the upper of the two middle prices.
                double price = cluster[cluster.Count / 2];
                var touch = Spaced(sh.Where(k => Math.Abs(bars[k].High - price) <= tol)
                    .Concat(sl.Where(k => Math.Abs(bars[k].Low - price) <= tol)).ToList(), 4);
                if (touch.Count < 2) continue;
                int dir = 0, flips = 0;
                // Flips are counted from the first touch onward; closes within tol of the level
                // are ignored.
                for (int i = touch[0]; i < n; i++)
                {
                    double d = bars[i].Close - price;
                    if (Math.Abs(d) <= tol) continue;
                    int sign = d > 0 ? 1 : -1;
                    if (dir != 0 && sign != dir) flips++;
                    dir = sign;
                }
                // Allowed flips are touches/2 + 1, e.g. 4 touches tolerate 3 flips.
                if (flips > touch.Count / 2 + 1) continue;
                // A level equal to the last close is treated as resistance.
                res.Add(new AutoLevel { Price = price, Touches = touch.Count, IsSupport = price < close });
            }
            var outLv = new List<AutoLevel>();
            // 支撑、压力各取离收盘价最近的两条(距收盘价至少 0.6·ATR,彼此相隔至少 1.8·ATR)
            foreach (var support in new[] { true, false })
            {
                var chosen = new List<AutoLevel>();
                foreach (var l in res.Where(l => l.IsSupport == support && Math.Abs(l.Price - close) >= 0.6 * atr).OrderBy(l => Math.Abs(l.Price - close)))
                {
                    // Levels are visited nearest first, so a farther level within 1.8·ATR of one
                    // already kept is dropped.
                    if (chosen.Any(q => Math.Abs(q.Price - l.Price) < 1.8 * atr)) continue;
                    chosen.Add(l);
                    if (chosen.Count == 2) break;
                }
                outLv.AddRange(chosen);
            }
            return outLv;
        }

        #endregion

        #region 趋势线

        /// <summary>单条上升/下降趋势线:在每对支点上尝试,整条线不被 K 线深度刺破、
        /// 收盘价穿线不超 1 根,按触碰数 + 时间覆盖 + 活跃度 + 离现价挑最优。</summary>
        private static AutoTrend BestTrend(List<ChartBar> bars, double atr, List<int> anchors, List<int> minor, bool support)
        {
            int n = bars.Count;
            double close = bars[n - 1].Close;
            int dir = support ? 1 : -1;
            AutoTrend best = null;
            double bestScore = double.MinValue;
            // dir turns "beyond the wrong side of the line" into a negative value for both support
            // and resistance.
            double P(int k) => support ? bars[k].Low : bars[k].High;
            for (int a = 0; a < anchors.Count; a++)
            {
                for (int b = a + 1; b < anchors.Count; b++)
                {
                    int i = anchors[a], j = anchors[b];
                    // For example, with n = 300 the later anchor must be at index 135 or above.
                    if (j - i < 6 || j < n * 0.45) continue;   // 端点须较新,否则就是历史遗迹
                    double pi = P(i);
                    double slope = (P(j) - pi) / (j - i);
                    if (Math.Abs(slope) > 0.45 * atr) continue;
                    bool broke = false; int strays = 0;
                    // Violations are checked from the first anchor through the newest bar, not
                    // just up to j.
                    for (int k = i; k < n && !broke; k++)
                    {
                        double line = pi + slope * (k - i);
                        double excess = dir * (bars[k].Close - line);
                        double pen = dir * (P(k) - line);
                        if (pen < -0.9 * atr || (k <= j && pen < -0.35 * atr)) broke = true;   // 刺破过深,或两端点之间刺破
                        else if (excess < -0.15 * atr) { if (++strays > 1 || k >= n - 3) broke = true; }   // 收盘穿线只放过 1 根,且不能在最近 3 根
                    }
                    if (broke) continue;
                    double proj = dir * (close - (pi + slope * (n - 1 - i)));   // 现价相对趋势线的距离,顺方向为正
                    // A line the price has left more than 3·ATR behind is rejected.
                    if (proj > 3 * atr) continue;
                    // The anchors are appended so they count as touches before thinning.
                    var touches = Spaced(minor.Where(k => k >= i && Math.Abs(P(k) - (pi + slope * (k - i))) <= 0.3 * atr).Append(i).Append(j).ToList(), 4);
                    if (touches.Count < 3) continue;   // 两端点之外至少再有一次触碰
                    // Example: 4 touches, j − i = 120, last touch 290, n = 300, proj 1·ATR gives
                    // 12 + 0.8 + 2.9 − 0.3 = 15.4.
                    double score = touches.Count * 3 + (double)(j - i) / n * 2 + (double)touches[touches.Count - 1] / n * 3 - proj / atr * 0.3;
                    if (score <= bestScore) continue;
                    bestScore = score;
                    best = new AutoTrend { T0 = bars[i].Time, T1 = bars[j].Time,
                        P0 = pi, P1 = P(j), IsSupport = support, Touches = touches.Count };
                }
            }
            return best;
        }

        #endregion

        public sealed class AutoLevel { public double Price; public int Touches; public bool IsSupport; }
        /// <summary>
        /// T0 and T1 are bar times of the two anchors, and P0 and P1 are their lows for support or
        /// highs for resistance.
        /// </summary>
        public sealed class AutoTrend { public long T0, T1; public double P0, P1; public bool IsSupport; public int Touches; }
    }
}
