/*
 * Draws an EA-exported candlestick chart with AI and trade overlays, and keeps it current. A
 * 5-second timer re-reads the bars JSON for the chosen timeframe from the bridge directory. When
 * that file changes, it hands the bars to Chart and recomputes automatic levels, trend lines and a
 * channel with ChartAnalysis. Beside it, JSONL archive files are parsed into AI-1 decision
 * records, with any AI-2 review attached, and into per-ticket order histories. These become
 * markers and open-to-close links. Each Status change on the view model first runs OnStatusTick
 * (corner countdown, flash on a new analysis, price-near-level toasts) and then ApplyOverlays,
 * which clears and rebuilds every Chart collection from the current checkbox states. Those layer
 * checkbox states are saved to a JSON file in the user's Documents folder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Media;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using AITradeController.Models;
using AITradeController.Services;
using AITradeController.ViewModels;

namespace AITradeController.Views.Controls
{
    /// <summary>K 线图 + AI 叠加层:入场/止损/止盈 = AI 最近一次建议(EAStatus.Suggestion)。</summary>
    public partial class ChartPanel : UserControl
    {
        /// <summary>
        /// Per-user preferences file that stores the layer checkbox states. LoadLayerPrefs reads it
        /// in the constructor and SaveLayerPrefs rewrites it after every layer change.
        /// </summary>
        private static readonly string LayerPrefPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "CaopanAI", "chart_layers.json");

        /// <summary>
        /// Palette shared by markers, levels and legend entries. Buy, win and take-profit use
        /// greens, while sell, loss and stop-loss use reds and oranges, so a colour means the same
        /// thing in every layer.
        /// </summary>
        private static readonly Color ClrBuy = Color.FromRgb(38, 166, 154);
        private static readonly Color ClrSell = Color.FromRgb(239, 83, 80);
        private static readonly Color ClrHold = Color.FromRgb(158, 158, 158);
        private static readonly Color ClrWin = Color.FromRgb(105, 240, 174);
        private static readonly Color ClrLoss = Color.FromRgb(255, 112, 67);
        private static readonly Color ClrAiSupport = Color.FromRgb(102, 187, 106);
        private static readonly Color ClrAiResist = Color.FromRgb(239, 83, 80);
        private static readonly Color ClrSugEntry = Color.FromRgb(255, 215, 0);
        private static readonly Color ClrSugSl = Color.FromRgb(255, 112, 67);
        private static readonly Color ClrSugTp = Color.FromRgb(105, 240, 174);
        private static readonly Color ClrPosSl = Color.FromRgb(229, 115, 115);
        private static readonly Color ClrPosTp = Color.FromRgb(129, 199, 132);
        private static readonly Color ClrAutoSup = Color.FromRgb(38, 198, 218);
        private static readonly Color ClrAutoRes = Color.FromRgb(255, 167, 38);
        private static readonly Color ClrChannel = Color.FromRgb(66, 165, 245);

        /// <summary>
        /// View model currently subscribed to. HookVm swaps it when DataContext changes, and
        /// OnUnloaded sets it to null; while it is null, Tick does nothing.
        /// </summary>
        private MainViewModel _vm;
        /// <summary>
        /// True only while LoadLayerPrefs is assigning checkbox values. It turns SaveLayerPrefs
        /// into a no-op, so the file is not rewritten from a half-loaded state.
        /// </summary>
        private bool _loadingPrefs;
        /// <summary>
        /// Set while checkboxes are assigned in code, either all at once by All_Click or ChkAll by
        /// SyncAllCheckbox. Layer_Changed then returns at once, so it does not save, redraw or
        /// re-sync for every single box.
        /// </summary>
        private bool _syncingAll;
        /// <summary>
        /// Seconds added to true UTC epochs from the archive to place them on the same time axis as
        /// the bar timestamps. Computed in Tick from the bars file's serverTime, and 0 until a file
        /// supplies one.
        /// </summary>
        private long _serverUtcOffsetSec;
        /// <summary>
        /// Channel computed from the bars by ChartAnalysis. It is shown only when the AI-1 status
        /// has no valid channel of its own.
        /// </summary>
        private ChartChannel _autoChannel;
        /// <summary>
        /// Account money per point for one lot, learned from an open position in ApplyOverlays. It
        /// stays 0 until one qualifies, and while it is 0, PointsText leaves out the money
        /// estimate.
        /// </summary>
        private double _moneyPerPointPerLot;

        /// <summary>
        /// Polling interval for the bars file and the archive. Each tick calls Tick.
        /// </summary>
        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };

        /// <summary>
        /// Timeframe tag taken from the selected radio button. It forms the file name
        /// bars_&lt;tf&gt;.json.
        /// </summary>
        private string _tf = "H1";
        /// <summary>
        /// Cache key for the bars file together with _lastFile. Setting it to MinValue forces the
        /// next Tick to re-read and re-parse.
        /// </summary>
        private DateTime _lastFileWrite = DateTime.MinValue;
        /// <summary>
        /// Path of the last bars file handled. Tick compares it to detect a timeframe switch and to
        /// clear the chart only once when a file goes missing.
        /// </summary>
        private string _lastFile = "";
        // ── EA 档案(JSONL)── AI-1 决策 + AI-2 复核 + 订单成交
        private readonly List<Ai1Rec> _ai1 = new List<Ai1Rec>();
        /// <summary>
        /// One record per ticket, merged from every open, close and partial-close line in
        /// orders.jsonl. The dictionary is rebuilt from scratch on each archive reload.
        /// </summary>
        private readonly Dictionary<long, OrderRec> _orders = new Dictionary<long, OrderRec>();
        /// <summary>
        /// Names and byte lengths of the archive files at the last parse. When the freshly built
        /// stamp is equal, LoadArchiveIfChanged skips the work.
        /// </summary>
        private string _archiveStamp = "";
        private string _symbol = "";                          // 当前行情的品种名,用来过滤
        /// <summary>
        /// Horizontal levels found by ChartAnalysis.Analyze. They are recomputed only when the bars
        /// file changes and cleared when it disappears.
        /// </summary>
        private List<ChartAnalysis.AutoLevel> _autoLevels = new List<ChartAnalysis.AutoLevel>();
        /// <summary>
        /// Sloped trend lines from the same analysis pass as _autoLevels.
        /// </summary>
        private List<ChartAnalysis.AutoTrend> _autoTrends = new List<ChartAnalysis.AutoTrend>();
        private List<ChartBar> _bars = new List<ChartBar>();  // 当前窗口的 K 线,校准 AI 通道用

        /// <summary>
        /// 60 ms animation clock for the new-analysis flash and the level highlight pulse. It is
        /// started on demand and stops itself once both deadlines have passed.
        /// </summary>
        private readonly DispatcherTimer _anim = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(60) };
        /// <summary>
        /// False until the first Status is seen. That first status only records the last analysis
        /// time, so opening the panel does not flash for an analysis that already existed.
        /// </summary>
        private bool _ai1Seeded;
        /// <summary>
        /// Makes sure EnsureAnim attaches the animation handler only once, however many status
        /// ticks arrive.
        /// </summary>
        private bool _animHooked;
        /// <summary>
        /// LastAnalysisTime from the previous status. A different non-empty value means a new AI-1
        /// analysis has arrived.
        /// </summary>
        private string _lastAi1Time = "";
        /// <summary>
        /// Moment the flash fades out. It is set 1500 ms ahead when a new analysis arrives.
        /// </summary>
        private DateTime _flashUntil = DateTime.MinValue;
        /// <summary>
        /// Moment the level highlight pulse ends. It is set 6 seconds ahead when a price alert
        /// fires.
        /// </summary>
        private DateTime _highlightUntil = DateTime.MinValue;

        // 价格接近关键位的提醒(EA status.symbol.bid/point/atr)
        private bool _alertSeeded;
        /// <summary>
        /// Last toast time for each level price, used for a 15-minute cooldown. The key is the
        /// exact double value, so a level that moves even slightly counts as a new one.
        /// </summary>
        private readonly Dictionary<double, DateTime> _alertedAt = new Dictionary<double, DateTime>();
        /// <summary>
        /// Level prices that were within the alert zone on the previous status. A toast fires only
        /// when a level enters this set, not while it stays inside.
        /// </summary>
        private readonly HashSet<double> _nearNow = new HashSet<double>();

        /// <summary>
        /// Preferences are loaded before the control is loaded. Layer_Changed returns early on
        /// IsLoaded during this time, so restoring the boxes does not trigger saves or redraws.
        /// </summary>
        public ChartPanel()
        {
            InitializeComponent();
            _timer.Tick += (_, _) => Tick();
            LoadLayerPrefs();
        }

        /// <summary>
        /// Runs on every load, including a reload after the control was unloaded. Resetting the
        /// write time forces a full re-read, because the timeframe or the data may have changed in
        /// the meantime.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            HookVm();
            _lastFileWrite = DateTime.MinValue;
            Tick();
            _timer.Start();
        }

        /// <summary>
        /// Restores the checkbox states. A missing key or a value that is not a JSON boolean falls
        /// back to its default: the automatic levels and trend lines default to off, everything
        /// else to on. A missing file, or JSON that cannot be parsed, leaves the XAML defaults
        /// untouched.
        /// </summary>
        private void LoadLayerPrefs()
        {
            try
            {
                if (!File.Exists(LayerPrefPath)) return;
                using var doc = JsonDocument.Parse(File.ReadAllText(LayerPrefPath));
                var root = doc.RootElement;
                // Reads one flag, treating only true and false tokens as valid. A string such as
                // "true" yields the default.
                bool Get(string key, bool dft)
                {
                    if (!root.TryGetProperty(key, out var v)
                        || (v.ValueKind != JsonValueKind.True && v.ValueKind != JsonValueKind.False))
                        return dft;
                    return v.GetBoolean();
                }
                _loadingPrefs = true;
                ChkSupport.IsChecked = Get("support", true);
                ChkResist.IsChecked = Get("resist", true);
                ChkChannel.IsChecked = Get("channel", true);
                ChkSug.IsChecked = Get("suggestion", true);
                ChkPos.IsChecked = Get("position", true);
                ChkAutoSR.IsChecked = Get("autoSR", false);
                ChkAutoTrend.IsChecked = Get("autoTrend", false);
                ChkGrid.IsChecked = Get("grid", true);
                ChkTrail.IsChecked = Get("trail", true);
                ChkTrades.IsChecked = Get("trades", true);
                ChkAlert.IsChecked = Get("alert", true);
                // ChkAll is not stored in the file. It is derived here from the eleven restored
                // flags.
                SyncAllCheckbox();
            }
            catch { }
            finally { _loadingPrefs = false; }
        }

        /// <summary>
        /// Writes all eleven flags every time. A null IsChecked is saved as false, and any I/O or
        /// serialization error is swallowed, so preferences simply fail to persist.
        /// </summary>
        private void SaveLayerPrefs()
        {
            if (_loadingPrefs) return;
            try
            {
                // Creates the CaopanAI folder under Documents if it does not exist yet, so the
                // write below does not fail on first use.
                Directory.CreateDirectory(Path.GetDirectoryName(LayerPrefPath));
                var prefs = new Dictionary<string, bool>
                {
                    ["support"] = ChkSupport.IsChecked == true,
                    ["resist"] = ChkResist.IsChecked == true,
                    ["channel"] = ChkChannel.IsChecked == true,
                    ["suggestion"] = ChkSug.IsChecked == true,
                    ["position"] = ChkPos.IsChecked == true,
                    ["autoSR"] = ChkAutoSR.IsChecked == true,
                    ["autoTrend"] = ChkAutoTrend.IsChecked == true,
                    ["grid"] = ChkGrid.IsChecked == true,
                    ["trail"] = ChkTrail.IsChecked == true,
                    ["trades"] = ChkTrades.IsChecked == true,
                    ["alert"] = ChkAlert.IsChecked == true,
                };
                File.WriteAllText(LayerPrefPath, JsonSerializer.Serialize(prefs));
            }
            catch { }
        }

        /// <summary>
        /// ChkAll is checked only when every one of the eleven layer boxes is checked, and
        /// unchecked otherwise. The flag makes Layer_Changed ignore any change event raised by this
        /// assignment.
        /// </summary>
        private void SyncAllCheckbox()
        {
            _syncingAll = true;
            ChkAll.IsChecked = ChkAutoSR.IsChecked == true && ChkAutoTrend.IsChecked == true
                && ChkSupport.IsChecked == true && ChkResist.IsChecked == true
                && ChkChannel.IsChecked == true && ChkSug.IsChecked == true
                && ChkPos.IsChecked == true && ChkGrid.IsChecked == true
                && ChkTrail.IsChecked == true && ChkTrades.IsChecked == true
                && ChkAlert.IsChecked == true;
            _syncingAll = false;
        }

        /// <summary>
        /// Stops both timers and drops the view-model subscription so the unloaded control no
        /// longer redraws. OnLoaded restores all of this through HookVm, Tick and _timer.Start.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            _timer.Stop();
            _anim.Stop();
            if (_vm != null) _vm.PropertyChanged -= Vm_PropertyChanged;
            _vm = null;
        }

        /// <summary>
        /// Idempotent: it does nothing when DataContext is still the same view model. Tick calls it
        /// on every poll, so a DataContext replaced later is picked up within one timer interval.
        /// </summary>
        private void HookVm()
        {
            var vm = DataContext as MainViewModel;
            if (ReferenceEquals(vm, _vm)) return;
            if (_vm != null) _vm.PropertyChanged -= Vm_PropertyChanged;
            _vm = vm;
            if (_vm != null) _vm.PropertyChanged += Vm_PropertyChanged;
        }

        /// <summary>
        /// Only Status updates matter here. OnStatusTick runs first so the highlight level and the
        /// corner text are set before ApplyOverlays refreshes the chart.
        /// </summary>
        private void Vm_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Status")
            {
                OnStatusTick();
                ApplyOverlays();
            }
        }

        /// <summary>
        /// The RadioButton's Tag holds the timeframe string, for example H1. Clearing both cache
        /// keys makes the next Tick load the new file even when its write time matches. Chart is
        /// null-checked because Checked can fire during InitializeComponent, before later named
        /// elements are assigned. Tick waits for IsLoaded, and OnLoaded loads the data anyway.
        /// </summary>
        private void Tf_Checked(object sender, RoutedEventArgs e)
        {
            if (sender is not RadioButton rb || rb.Tag is not string tf) return;
            _tf = tf;
            _lastFileWrite = DateTime.MinValue;
            _lastFile = "";
            Chart?.ResetView();
            if (IsLoaded) Tick();
        }

        /// <summary>
        /// Handles a single layer box being toggled by the user. It re-derives ChkAll, persists the
        /// states and redraws. During programmatic changes (_syncingAll) or before the control is
        /// loaded it does nothing.
        /// </summary>
        private void Layer_Changed(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded || _syncingAll) return;
            SyncAllCheckbox();
            SaveLayerPrefs();
            ApplyOverlays();
        }

        /// <summary>
        /// Applies ChkAll's new state to all eleven boxes while _syncingAll suppresses their
        /// individual handlers. It then saves and redraws once.
        /// </summary>
        private void All_Click(object sender, RoutedEventArgs e)
        {
            bool on = ChkAll.IsChecked == true;
            _syncingAll = true;
            ChkAlert.IsChecked = on;
            ChkTrades.IsChecked = on;
            ChkTrail.IsChecked = on;
            ChkGrid.IsChecked = on;
            ChkPos.IsChecked = on;
            ChkSug.IsChecked = on;
            ChkChannel.IsChecked = on;
            ChkResist.IsChecked = on;
            ChkSupport.IsChecked = on;
            ChkAutoTrend.IsChecked = on;
            ChkAutoSR.IsChecked = on;
            _syncingAll = false;
            SaveLayerPrefs();
            ApplyOverlays();
        }

        private void ResetView_Click(object sender, RoutedEventArgs e) => Chart.ResetView();

        /// <summary>
        /// Main poll. It resolves the bars file for the current timeframe and re-parses it only
        /// when the path or its write time changed. In every case it ends with an archive check and
        /// an overlay rebuild, because status data can change without the file changing.
        /// </summary>
        private void Tick()
        {
            HookVm();
            if (_vm == null) return;
            try
            {
                // The bridge directory comes from the view model, so this path follows any change
                // to Bridge.BridgeDir.
                string path = Path.Combine(_vm.Bridge.BridgeDir, "bars_" + _tf + ".json");
                // The empty chart and the "no data" text are set only once per missing path, so
                // the chart does not flicker on every poll. Overlays are still refreshed, since
                // live status keeps changing.
                if (!File.Exists(path))
                {
                    if (_lastFile != path)
                    {
                        Chart.SetBars(new List<ChartBar>(), 2);
                        _lastFile = path;
                        TxtUpdated.Text = "无数据 (需要 EA C3.51+)";
                        _autoLevels.Clear();
                        _autoTrends.Clear();
                    }
                    ApplyOverlays();
                    return;
                }

                DateTime write = File.GetLastWriteTime(path);
                // The bars are unchanged, but the archive files grow on their own schedule, so
                // they are still checked before redrawing.
                if (path == _lastFile && write == _lastFileWrite)
                {
                    LoadArchiveIfChanged();
                    ApplyOverlays();
                    return;
                }

                string json;
                // FileShare.ReadWrite lets the read succeed while the EA still holds the file open
                // for writing.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var sr = new StreamReader(fs, Encoding.UTF8))
                    json = sr.ReadToEnd();

                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // Price precision passed to the chart. It defaults to 2 when the exporter omits
                // it.
                int digits = root.TryGetProperty("digits", out var dg) ? dg.GetInt32() : 2;
                string symbol = root.TryGetProperty("symbol", out var sym) ? sym.GetString() ?? "" : "";
                // When serverTime is the server's wall clock written as an epoch at the file's
                // write moment, two offsets follow. Example: local UTC+8, server UTC+2, file
                // written at 12:00 local (04:00 UTC), serverTime = 06:00. TimeOffsetSec = 12:00 −
                // 06:00 = 21600, which moves bar times onto the local wall clock.
                // _serverUtcOffsetSec = 06:00 − 04:00 = 7200, which moves UTC archive epochs onto
                // the bar axis. Without serverTime, both keep their previous values.
                if (root.TryGetProperty("serverTime", out var st) && st.TryGetInt64(out long serverTime) && serverTime > 0)
                {
                    long wallAsUtc = new DateTimeOffset(DateTime.SpecifyKind(write, DateTimeKind.Utc)).ToUnixTimeSeconds();
                    long realUtc = new DateTimeOffset(write).ToUnixTimeSeconds();
                    Chart.TimeOffsetSec = wallAsUtc - serverTime;
                    _serverUtcOffsetSec = serverTime - realUtc;
                }
                _symbol = symbol;

                var bars = new List<ChartBar>();
                // Each bar is an array [time, open, high, low, close, volume?]. Rows with fewer
                // than five entries are skipped, and volume defaults to 0 when absent.
                if (root.TryGetProperty("bars", out var arr))
                {
                    foreach (var x in arr.EnumerateArray())
                    {
                        if (x.GetArrayLength() < 5) continue;
                        bars.Add(new ChartBar
                        {
                            Time = x[0].GetInt64(),
                            Open = x[1].GetDouble(),
                            High = x[2].GetDouble(),
                            Low = x[3].GetDouble(),
                            Close = x[4].GetDouble(),
                            Volume = x.GetArrayLength() > 5 ? x[5].GetInt64() : 0L,
                        });
                    }
                }
                // _bars is kept so ApplyOverlays can calibrate the AI channel against exactly the
                // bars that are on screen.
                Chart.SetBars(bars, digits);
                _bars = bars;

                // The automatic analysis runs only here, so its cost is paid once per new bars
                // file and not on every status update.
                var (levels, trends) = ChartAnalysis.Analyze(bars);
                _autoLevels = levels;
                _autoTrends = trends;
                _autoChannel = ChartAnalysis.AutoChannel(bars);

                TxtSymbol.Text = symbol;
                // Shows the file's local write time, which tells the user how fresh the EA export
                // is.
                TxtUpdated.Text = "K线 " + write.ToString("HH:mm:ss") + " · 本地时间";
                // The cache keys are committed only after a successful parse. A file that fails to
                // parse is tried again on the next tick.
                _lastFile = path;
                _lastFileWrite = write;
                LoadArchiveIfChanged();
                ApplyOverlays();
            }
            catch (Exception ex)
            {
                // Any read or parse error replaces the timestamp text with the exception message.
                // The bars and overlays from the previous good file stay as they were.
                TxtUpdated.Text = "读取失败: " + ex.Message;
            }
        }

        /// <summary>
        /// Rebuilds _ai1 and _orders from the two last cycles_*.jsonl files in name order plus
        /// orders.jsonl. It re-parses only when the size stamp changed or force is true. Each parse
        /// starts from empty collections, so records that drop out of those files disappear from
        /// the chart.
        /// </summary>
        private void LoadArchiveIfChanged(bool force = false)
        {
            try
            {
                string root = _vm?.Archive?.RootDir;
                // Without an archive directory it returns immediately, leaving the previous
                // records and the stamp unchanged.
                if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) return;

                var cycleFiles = Directory.GetFiles(root, "cycles_*.jsonl").OrderBy(f => f).TakeLast(2).ToList();
                string ordersPath = Path.Combine(root, "orders.jsonl");
                // Stamp example: "x.jsonl:1200|y.jsonl:3400|560". The trailing part is the size of
                // orders.jsonl, or 0 when that file does not exist. Appending to any file changes
                // a length and triggers a re-parse.
                string stamp = string.Join("|", cycleFiles.Select(f => f + ":" + new FileInfo(f).Length.ToString()))
                    + "|" + (File.Exists(ordersPath) ? new FileInfo(ordersPath).Length.ToString() : "0");
                if (!force && stamp == _archiveStamp) return;
                _archiveStamp = stamp;

                _ai1.Clear();
                // Maps each AI-1 time string to its record. It both drops duplicate analyses and
                // lets later ai2_review lines find their analysis.
                var byTime = new Dictionary<string, Ai1Rec>();
                // Analyses older than 45 days are not loaded at all. Orders have no such age
                // limit.
                long cutoff = DateTimeOffset.UtcNow.AddDays(-45).ToUnixTimeSeconds();
                foreach (string file in cycleFiles)
                {
                    foreach (string line in ReadLinesShared(file))
                    {
                        // Lines under 10 characters (blank or truncated) are skipped before any
                        // JSON parsing is attempted.
                        if (line.Length < 10) continue;
                        try
                        {
                            using var doc = JsonDocument.Parse(line);
                            var o = doc.RootElement;
                            string type = Str(o, "type");
                            if (type == "ai1_analysis")
                            {
                                string time = Str(o, "time");
                                // Epoch returns 0 for a time it cannot parse, so those records are
                                // dropped here together with the old ones.
                                long epoch = Epoch(time);
                                if (epoch <= 0 || epoch < cutoff) continue;
                                var rec = new Ai1Rec
                                {
                                    Epoch = epoch,
                                    TimeKey = time,
                                    Symbol = Str(o, "symbol"),
                                    Decision = Str(o, "decision").ToLowerInvariant(),
                                    Confidence = Int(o, "confidence"),
                                    Reason = Str(o, "reason"),
                                    Model = Str(o, "model"),
                                    Bid = Dbl(o, "bid"),
                                    Sl = Int(o, "sl"),
                                    Tp = Int(o, "tp"),
                                };
                                // For a repeated time string the first record read is kept and
                                // later ones are ignored.
                                if (byTime.ContainsKey(time)) continue;
                                byTime[time] = rec;
                                _ai1.Add(rec);
                            }
                            else if (type == "ai2_review")
                            {
                                // A review is joined by the exact ai1Time string. If its analysis
                                // was not read earlier (it lies in an older file, or was filtered
                                // out by the cutoff), the review is ignored.
                                string ai1Time = Str(o, "ai1Time");
                                if (ai1Time.Length > 0 && byTime.TryGetValue(ai1Time, out var rec))
                                {
                                    rec.Ai2Verdict = Str(o, "verdict").ToUpperInvariant();
                                    rec.Ai2Risk = Str(o, "riskLevel");
                                    rec.Ai2Reason = Str(o, "reason");
                                }
                            }
                        }
                        catch { }
                    }
                }

                _orders.Clear();
                if (File.Exists(ordersPath))
                {
                    foreach (string line in ReadLinesShared(ordersPath))
                    {
                        if (line.Length < 10) continue;
                        try
                        {
                            using var doc = JsonDocument.Parse(line);
                            var y = doc.RootElement;
                            long ticket = Lng(y, "ticket");
                            // Lines without a positive ticket or a parseable time cannot be
                            // placed, so they are skipped.
                            if (ticket <= 0) continue;
                            long epoch = Epoch(Str(y, "time"));
                            if (epoch <= 0) continue;
                            // Open, partial and close events for one ticket may arrive on separate
                            // lines. They are merged into a single record.
                            if (!_orders.TryGetValue(ticket, out var ord))
                            {
                                ord = new OrderRec { Ticket = ticket };
                                _orders[ticket] = ord;
                            }
                            string type = Str(y, "type");
                            string symbol = Str(y, "symbol");
                            // Symbol and direction are overwritten only by non-empty values, so a
                            // close line without them keeps what the open line set.
                            if (symbol.Length > 0) ord.Symbol = symbol;
                            string direction = Str(y, "direction");
                            if (direction.Length > 0) ord.Direction = direction.ToLowerInvariant();

                            if (type == "open")
                            {
                                // The earliest open time is kept, but price, lots, stops and
                                // confidence come from the last open line read.
                                if (ord.OpenEpoch == 0 || epoch < ord.OpenEpoch) ord.OpenEpoch = epoch;
                                ord.OpenPrice = Dbl(y, "price");
                                ord.Lots = Dbl(y, "lots");
                                ord.Sl = Dbl(y, "sl");
                                ord.Tp = Dbl(y, "tp");
                                ord.Confidence = Int(y, "confidence");
                                ord.Verdict = Str(y, "detectionResult");
                            }
                            else if (type == "close")
                            {
                                // If several close lines exist, the last one read wins.
                                ord.CloseEpoch = epoch;
                                ord.ClosePrice = Dbl(y, "price");
                                ord.Profit = Dbl(y, "profit");
                                ord.CloseReason = Str(y, "closeReason");
                            }
                            else if (type == "partial_close")
                            {
                                // The logged profit is scaled by the fraction of lots actually
                                // closed. Example: profit 30, closedLots 0.02, remainLots 0.04
                                // gives 30 × 0.02 / 0.06 = 10. When either lot figure is 0, the
                                // logged profit is kept as it is.
                                double closedLots = Dbl(y, "closedLots");
                                double remainLots = Dbl(y, "remainLots");
                                double profit = Dbl(y, "profit");
                                if (closedLots > 0 && remainLots > 0)
                                    profit = profit * closedLots / (closedLots + remainLots);
                                ord.Partials.Add((epoch, Dbl(y, "price"), profit, closedLots));
                            }
                        }
                        catch { }
                    }
                }
            }
            // A file that cannot be read clears the stamp, so the next tick tries again.
            catch { _archiveStamp = ""; }
        }

        /// <summary>
        /// Lazy line reader: the file stays open until the caller's foreach finishes. Shared
        /// read-write access lets it read while the log is being appended.
        /// </summary>
        private static IEnumerable<string> ReadLinesShared(string path)
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var sr = new StreamReader(fs, Encoding.UTF8);
            string line;
            while ((line = sr.ReadLine()) != null)
                yield return line;
        }

        /// <summary>
        /// Returns "" for a missing or non-string property, so callers can use Length and case
        /// conversion without null checks.
        /// </summary>
        private static string Str(JsonElement r, string k)
        {
            if (!r.TryGetProperty(k, out var v) || v.ValueKind != JsonValueKind.String) return "";
            return v.GetString() ?? "";
        }

        /// <summary>
        /// Returns 0 when the property is missing, is not a number, or does not fit an Int32. A
        /// fractional value such as 12.5 also yields 0.
        /// </summary>
        private static int Int(JsonElement r, string k)
        {
            if (!r.TryGetProperty(k, out var v) || v.ValueKind != JsonValueKind.Number || !v.TryGetInt32(out int n)) return 0;
            return n;
        }

        /// <summary>
        /// Same contract as Int, for 64-bit values such as ticket numbers.
        /// </summary>
        private static long Lng(JsonElement r, string k)
        {
            if (!r.TryGetProperty(k, out var v) || v.ValueKind != JsonValueKind.Number || !v.TryGetInt64(out long n)) return 0L;
            return n;
        }

        /// <summary>
        /// Returns 0 for a missing or non-numeric property. Callers treat 0 as "not set".
        /// </summary>
        private static double Dbl(JsonElement r, string k)
        {
            if (!r.TryGetProperty(k, out var v) || v.ValueKind != JsonValueKind.Number) return 0d;
            return v.GetDouble();
        }

        /// <summary>
        /// A timestamp without an offset is taken as the local time of this machine, while an
        /// explicit offset is honoured. A parse failure returns 0, which every caller treats as
        /// invalid.
        /// </summary>
        private static long Epoch(string iso)
        {
            if (!DateTimeOffset.TryParse(iso, null, DateTimeStyles.AssumeLocal, out var dto)) return 0L;
            return dto.ToUnixTimeSeconds();
        }

        /// <summary>
        /// Converts a true UTC epoch into the bar axis. With the offset of 7200 from the Tick
        /// example, an order at 04:00 UTC is placed at 06:00 server time.
        /// </summary>
        private long ToServer(long epoch) => epoch + _serverUtcOffsetSec;

        /// <summary>
        /// Unknown decisions are shown upper-cased rather than hidden.
        /// </summary>
        private static string DecisionCn(string d) => d switch
        {
            "buy" => "买入",
            "sell" => "卖出",
            "hold" => "观望",
            _ => d.ToUpperInvariant(),
        };

        /// <summary>
        /// Both AI-3 reason codes share one label. Codes not listed here are labelled by
        /// ReviewOrder.CloseReasonLabel.
        /// </summary>
        private static string CloseReasonCn(string r) => r switch
        {
            "sl_hit" => "止损",
            "tp_hit" => "止盈",
            "ai3_close" or "monitor_close" => "AI-3 平仓",
            "risk_close" => "风控平仓",
            "exe_manual_close" => "控制台手动平仓",
            "manual" => "MT5 手动平仓",
            "trailing" => "移动止损",
            _ => ReviewOrder.CloseReasonLabel(r),
        };

        /// <summary>
        /// The match is lenient: when either the chart symbol or the record's symbol is empty, the
        /// record counts as a match.
        /// </summary>
        private bool SymbolMatch(string s) =>
            _symbol.Length == 0 || s.Length == 0 || string.Equals(s, _symbol, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Rebuilds markers and trade links. Chart.FirstTime is the left edge of the loaded bars;
        /// with no bars, both collections stay empty. It runs after ApplyOverlays has cleared the
        /// legend, so its legend entries come first.
        /// </summary>
        private void ApplyTrailAndTrades(string ccy)
        {
            Chart.Markers.Clear();
            Chart.TradeLinks.Clear();
            long first = Chart.FirstTime;
            if (first <= 0) return;

            if (ChkTrail.IsChecked == true && _ai1.Count > 0)
            {
                int shown = 0;
                foreach (var rec in _ai1)
                {
                    if (!SymbolMatch(rec.Symbol)) continue;
                    long t = ToServer(rec.Epoch);
                    // Only decisions before the first bar are skipped; there is no upper bound on
                    // time.
                    if (t < first) continue;

                    var kind = rec.Decision == "buy" ? ChartMarkerKind.AiBuy
                             : rec.Decision == "sell" ? ChartMarkerKind.AiSell
                             : ChartMarkerKind.AiHold;
                    // Only the exact verdict REJECT is drawn as rejected. APPROVE adds text to the
                    // title and any other verdict adds nothing.
                    bool rejected = rec.Ai2Verdict == "REJECT";
                    // The time is shown in local time, while the marker is placed at the
                    // server-axis time computed above.
                    var local = DateTimeOffset.FromUnixTimeSeconds(rec.Epoch).ToLocalTime();
                    string title = $"{local:MM-dd HH:mm}  AI-1 {DecisionCn(rec.Decision)}"
                        + (kind != ChartMarkerKind.AiHold ? $" · 信心 {rec.Confidence}%" : "")
                        + (rejected ? "  → AI-2 否决" : rec.Ai2Verdict == "APPROVE" ? "  → AI-2 批准" : "");

                    var detail = new StringBuilder();
                    if (rec.Bid > 0) detail.Append($"当时价 {rec.Bid}");
                    // Stop-loss and take-profit here are point distances from Ai1Rec, not prices,
                    // and they are shown only for buy or sell decisions that have a stop set.
                    if (kind != ChartMarkerKind.AiHold && rec.Sl > 0) detail.Append($" · 止损 {rec.Sl} 点 / 止盈 {rec.Tp} 点");
                    if (detail.Length > 0) detail.AppendLine();
                    // Long texts are cut so the marker tooltip stays bounded: 260 characters for
                    // the reason, 200 for the AI-2 reason.
                    if (rec.Reason.Length > 0) detail.Append("理由: ").Append(Trunc(rec.Reason, 260));
                    if (rejected && rec.Ai2Reason.Length > 0) detail.AppendLine().Append("AI-2: ").Append(Trunc(rec.Ai2Reason, 200));
                    if (rec.Model.Length > 0) detail.AppendLine().Append(rec.Model);

                    Chart.Markers.Add(new ChartMarker
                    {
                        Time = t,
                        Kind = kind,
                        Confidence = rec.Confidence,
                        Rejected = rejected,
                        Color = kind == ChartMarkerKind.AiBuy ? ClrBuy : kind == ChartMarkerKind.AiSell ? ClrSell : ClrHold,
                        Title = title,
                        Detail = detail.ToString().TrimEnd(),
                    });
                    shown++;
                }
                if (shown > 0)
                    Chart.Legend.Add(new ChartLegendItem { Text = "▲▼ AI-1 决策 (✕ = AI-2 否决)", Color = ClrBuy });
            }

            // Orders are drawn in open-time order. Orders with no open line have OpenEpoch 0 and
            // sort first.
            if (ChkTrades.IsChecked == true && _orders.Count > 0)
            {
                int shown = 0;
                foreach (var ord in _orders.Values.OrderBy(o => o.OpenEpoch))
                {
                    if (!SymbolMatch(ord.Symbol)) continue;
                    bool isBuy = ord.Direction == "buy";
                    Color dirColor = isBuy ? ClrBuy : ClrSell;
                    string dirText = isBuy ? "买入" : "卖出";
                    long openT = ord.OpenEpoch > 0 ? ToServer(ord.OpenEpoch) : 0L;
                    long closeT = ord.CloseEpoch > 0 ? ToServer(ord.CloseEpoch) : 0L;
                    // An order is shown when either its open or its close falls inside the loaded
                    // window. A trade opened before the window but closed inside it still gets its
                    // close marker.
                    if (!((openT != 0 && openT >= first) || (closeT != 0 && closeT >= first))) continue;

                    if (openT > 0 && ord.OpenPrice > 0)
                    {
                        var local = DateTimeOffset.FromUnixTimeSeconds(ord.OpenEpoch).ToLocalTime();
                        Chart.Markers.Add(new ChartMarker
                        {
                            Time = openT,
                            Kind = ChartMarkerKind.TradeOpen,
                            Price = ord.OpenPrice,
                            Color = dirColor,
                            Title = $"{local:MM-dd HH:mm}  开仓 {dirText} {ord.Lots} 手 @ {ord.OpenPrice}",
                            Detail = $"止损 {ord.Sl} · 止盈 {ord.Tp}"
                                + (ord.Confidence > 0 ? $" · AI-1 信心 {ord.Confidence}%" : "")
                                + (ord.Verdict.Length > 0 ? " · AI-2 " + ord.Verdict : "")
                                + $"\n单号 {ord.Ticket}",
                        });
                        shown++;
                    }

                    // Each partial close is checked against the window on its own and needs a
                    // positive price. Its profit was already scaled when it was loaded.
                    foreach (var (time, price, profit, lots) in ord.Partials)
                    {
                        long pt = ToServer(time);
                        if (pt < first || price <= 0) continue;
                        var local = DateTimeOffset.FromUnixTimeSeconds(time).ToLocalTime();
                        Chart.Markers.Add(new ChartMarker
                        {
                            Time = pt,
                            Kind = ChartMarkerKind.TradePartial,
                            Price = price,
                            Color = profit >= 0 ? ClrWin : ClrLoss,
                            Tag = Money(profit, ccy),
                            Title = $"{local:MM-dd HH:mm}  分批止盈 {lots} 手 @ {price}",
                            Detail = $"该部分盈亏 {Money(profit, ccy)} · 单号 {ord.Ticket}",
                        });
                    }

                    if (closeT > 0 && ord.ClosePrice > 0)
                    {
                        var local = DateTimeOffset.FromUnixTimeSeconds(ord.CloseEpoch).ToLocalTime();
                        Color pnlColor = ord.Profit >= 0 ? ClrWin : ClrLoss;
                        // Holding time is computed from the raw epochs; the server offset cancels
                        // out in the difference.
                        string held = ord.OpenEpoch > 0 ? Held(ord.CloseEpoch - ord.OpenEpoch) : "";
                        Chart.Markers.Add(new ChartMarker
                        {
                            Time = closeT,
                            Kind = ChartMarkerKind.TradeClose,
                            Price = ord.ClosePrice,
                            Color = pnlColor,
                            Tag = Money(ord.Profit, ccy),
                            Title = $"{local:MM-dd HH:mm}  平仓 @ {ord.ClosePrice}  {Money(ord.Profit, ccy)}",
                            Detail = "原因: " + CloseReasonCn(ord.CloseReason)
                                + (held.Length > 0 ? " · 持仓 " + held : "")
                                + $"\n{dirText} {ord.Lots} 手 @ {ord.OpenPrice} → {ord.ClosePrice} · 单号 {ord.Ticket}",
                        });
                        // The open-to-close link is drawn only when both ends are known, and it
                        // takes the win or loss colour of the final profit.
                        if (openT > 0 && ord.OpenPrice > 0)
                        {
                            Chart.TradeLinks.Add(new ChartTradeLink
                            {
                                T0 = openT,
                                P0 = ord.OpenPrice,
                                T1 = closeT,
                                P1 = ord.ClosePrice,
                                Profit = ord.Profit,
                                Color = pnlColor,
                            });
                        }
                        shown++;
                    }
                }
                if (shown > 0)
                    Chart.Legend.Add(new ChartLegendItem { Text = "● 成交 开仓→平仓 (绿赚红亏)", Color = ClrWin });
            }
        }

        /// <summary>
        /// Keeps the first n characters and adds an ellipsis when the text is longer.
        /// </summary>
        private static string Trunc(string s, int n) => s.Length > n ? s.Substring(0, n) + "…" : s;

        /// <summary>
        /// Always carries a sign: -3.456 with USD gives "-3.46 USD", and 0 gives "+0.00". The
        /// currency is left out when it is empty.
        /// </summary>
        private static string Money(double v, string ccy) =>
            (v >= 0 ? "+" : "-") + Math.Abs(v).ToString("0.00") + (ccy.Length > 0 ? " " + ccy : "");

        /// <summary>
        /// 150 s gives "2 分" (integer minutes), 5400 s gives "1.5 小时", and 90000 s gives "1 天",
        /// since 1.04 days rounds to one decimal that is dropped by the 0.# format.
        /// </summary>
        private static string Held(long sec)
        {
            if (sec >= 3600)
            {
                if (sec >= 86400) return $"{sec / 86400d:0.#} 天";
                return $"{sec / 3600d:0.#} 小时";
            }
            return $"{sec / 60} 分";
        }

        /// <summary>
        /// Attaches the frame handler only once. Starting the timer is left to the code that sets a
        /// deadline.
        /// </summary>
        private void EnsureAnim()
        {
            if (_animHooked) return;
            _animHooked = true;
            _anim.Tick += (_, _) =>
            {
                DateTime now = DateTime.Now;
                // The flash fades linearly from 1 to 0 over 1500 ms; with 750 ms remaining the
                // alpha is 0.5.
                double flash = (_flashUntil - now).TotalMilliseconds / 1500d;
                Chart.FlashAlpha = Math.Clamp(flash, 0d, 1d);
                double highlight = (_highlightUntil - now).TotalSeconds;
                // While a highlight is active, the alpha pulses between 0.35 and 1.0 following
                // |sin| of the current millisecond, once per second.
                Chart.HighlightAlpha = highlight <= 0 ? 0d : 0.35 + 0.65 * Math.Abs(Math.Sin(now.Millisecond / 1000d * Math.PI));
                Chart.Refresh();
                // Once both effects have expired, the timer stops and the chart is redrawn with
                // both alphas at 0, so no faded remnant stays on screen.
                if (flash <= 0 && highlight <= 0)
                {
                    _anim.Stop();
                    Chart.FlashAlpha = 0d;
                    Chart.HighlightAlpha = 0d;
                    Chart.Refresh();
                }
            };
        }

        /// <summary>
        /// Per-status work that does not depend on the layer redraw: corner text, new-analysis
        /// detection and proximity alerts. Alerts require ChkAlert, AI-1 data and a positive bid.
        /// </summary>
        private void OnStatusTick()
        {
            var status = _vm?.Status;
            if (status == null) return;
            EnsureAnim();

            var ai = status.Ai1;
            if (ai != null)
            {
                if (!ai.Enabled)
                {
                    Chart.CornerText = "AI-1 已关闭";
                    Chart.CornerColor = Color.FromRgb(158, 158, 158);
                }
                else if (ai.NextAnalysisInSec >= 0)
                {
                    // A countdown of 95 s shows as "01:35". With TriggerMode 1 and a trigger
                    // timeframe set, the text counts to that bar's close. At 0 or below it reads
                    // as analysing, shown in green; up to 30 s it is orange, otherwise amber.
                    int sec = ai.NextAnalysisInSec;
                    string tf = string.IsNullOrWhiteSpace(ai.TriggerTF) ? "" : ai.TriggerTF.Trim().ToUpperInvariant();
                    bool onBarClose = ai.TriggerMode == 1 && tf.Length > 0;
                    Chart.CornerText = sec <= 0 ? "AI-1 正在分析…"
                        : onBarClose ? $"距 {tf} 收盘  {sec / 60:00}:{sec % 60:00}"
                        : $"下次 AI 分析  {sec / 60:00}:{sec % 60:00}";
                    Chart.CornerColor = sec <= 0 ? Color.FromRgb(105, 240, 174)
                        : sec <= 30 ? Color.FromRgb(255, 167, 38)
                        : Color.FromRgb(255, 193, 7);
                }
                else
                {
                    string text = (ai.Status ?? "").Trim();
                    // A leading "- " in the status text is removed before "AI-1 " is prepended; an
                    // empty status clears the corner text.
                    if (text.StartsWith("- ")) text = text.Substring(2);
                    Chart.CornerText = text.Length > 0 ? "AI-1 " + text : "";
                    Chart.CornerColor = Color.FromRgb(176, 184, 196);
                }

                string lastTime = ai.LastAnalysisTime ?? "";
                if (!_ai1Seeded)
                {
                    _ai1Seeded = true;
                    _lastAi1Time = lastTime;
                }
                else if (lastTime.Length > 0 && lastTime != _lastAi1Time)
                {
                    _lastAi1Time = lastTime;
                    // A new analysis starts a 1.5 s flash. The archive reload is queued at
                    // Background priority, so the current status handling and redraw finish first.
                    // force makes it re-parse even when the size stamp is unchanged.
                    _flashUntil = DateTime.Now.AddMilliseconds(1500);
                    if (!_anim.IsEnabled) _anim.Start();
                    Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                    {
                        LoadArchiveIfChanged(true);
                        ApplyOverlays();
                    }));
                }
            }

            if (ChkAlert.IsChecked != true || ai == null || status.Symbol == null || status.Symbol.Bid <= 0) return;
            // Alerts are skipped when the live quote belongs to a different symbol than the loaded
            // bars.
            if (_symbol.Length > 0 && !string.Equals(status.Symbol.Name, _symbol, StringComparison.OrdinalIgnoreCase)) return;

            double bid = status.Symbol.Bid;
            double point = status.Symbol.Point;
            // The alert zone is 15% of ATR in price units. For example, ATR 200 points with point
            // 0.01 gives 0.3. Without ATR or point it falls back to 0.04% of bid: bid 2000 gives
            // 0.8.
            double zone = status.Symbol.AtrPoints > 0 && point > 0 ? status.Symbol.AtrPoints * point * 0.15 : bid * 0.0004;
            if (zone <= 0) return;

            DateTime now = DateTime.Now;
            var levels = new List<(double Price, string Label)>();
            if (ChkSupport.IsChecked == true)
                for (int i = 0; i < ai.Support.Count; i++)
                    levels.Add((ai.Support[i], $"AI 支撑 S{i + 1}"));
            if (ChkResist.IsChecked == true)
                for (int i = 0; i < ai.Resistance.Count; i++)
                    levels.Add((ai.Resistance[i], $"AI 阻力 R{i + 1}"));

            var near = new HashSet<double>();
            // The first evaluation only records which levels are already near, so starting up next
            // to a level gives no toast.
            bool firstRound = !_alertSeeded;
            _alertSeeded = true;
            foreach (var (price, label) in levels)
            {
                if (price <= 0 || Math.Abs(bid - price) > zone) continue;
                near.Add(price);
                // A level still near from the previous status does not toast again; only entering
                // the zone counts.
                if (firstRound || _nearNow.Contains(price)) continue;
                // The same price toasts at most once every 15 minutes, even if it leaves the zone
                // and re-enters it.
                if (_alertedAt.TryGetValue(price, out var lastAt) && (now - lastAt).TotalMinutes < 15) continue;

                _alertedAt[price] = now;
                // If several levels enter the zone in one status, the last one processed is the
                // one highlighted.
                Chart.HighlightLevel = price;
                _highlightUntil = now.AddSeconds(6);
                if (!_anim.IsEnabled) _anim.Start();

                string distance = point > 0
                    ? $"{Math.Abs(bid - price) / point:0} 点"
                    : Math.Abs(bid - price).ToString("0.##");
                // The toast adds the AI-1 decision from the last round; any value other than buy
                // or sell is shown as watching.
                bool directional = ai.Decision == "buy" || ai.Decision == "sell";
                string lastCall = directional ? $"AI-1 上轮: {DecisionCn(ai.Decision)} {ai.Confidence}%" : "AI-1 上轮: 观望";
                string side = bid < price ? "下方" : "上方";
                _vm.ShowToast($"📍 价格接近 {label} {price} ({side} {distance}) · {lastCall}");
                try
                {
                    var cfg = _vm.Config;
                    // The sound plays unless the config exists and explicitly sets Notify.Sound to
                    // false; a missing config or Notify section means it plays.
                    if (cfg == null || cfg.Notify?.Sound != false)
                        SystemSounds.Asterisk.Play();
                }
                catch { }
            }

            // This round's near set replaces the previous one, so a level that left the zone can
            // alert again later (subject to the cooldown).
            _nearNow.Clear();
            foreach (double p in near) _nearNow.Add(p);
        }

        /// <summary>
        /// Rebuilds all overlays from scratch on every call, finishing with one Refresh. AI levels,
        /// the suggestion and the position open price are collected into primaryPrices before the
        /// automatic levels are added, so automatic levels close to them can be suppressed.
        /// </summary>
        private void ApplyOverlays()
        {
            var status = _vm?.Status;
            Chart.Levels.Clear();
            Chart.TrendLines.Clear();
            Chart.Legend.Clear();
            Chart.Bands.Clear();
            Chart.Channel = null;
            Chart.ShowGrid = ChkGrid.IsChecked == true;

            double live = 0d;
            // The live price is used only when the quote's symbol matches the loaded bars;
            // otherwise it stays 0 and no live line is shown.
            if (status?.Symbol != null && status.Symbol.Bid > 0
                && (_symbol.Length == 0 || string.Equals(status.Symbol.Name, _symbol, StringComparison.OrdinalIgnoreCase)))
                live = status.Symbol.Bid;
            Chart.LivePrice = live;
            if (live > 0)
                TxtLive.Text = live.ToString("F" + Math.Max(0, Math.Min(5, status.Symbol.Digits)).ToString());

            double point = status?.Symbol?.Point > 0 ? status.Symbol.Point : 0d;
            string ccy = status?.Account?.Currency ?? "";
            double tol = 0d;
            var primaryPrices = new List<double>();

            // Example: priceDiff 1.5 with point 0.01 gives "150 点". With _moneyPerPointPerLot 1.0
            // and 0.01 lots, " ≈ 1.50 USD" is appended. Without a point size it returns "".
            string PointsText(double priceDiff, double lotsUsed)
            {
                if (point <= 0) return "";
                double pts = Math.Abs(priceDiff) / point;
                string text = $"{pts:0} 点";
                if (_moneyPerPointPerLot > 0)
                    text += $" ≈ {pts * _moneyPerPointPerLot * lotsUsed:0.00} {ccy}";
                return text;
            }

            // tol is captured by this local function. It is 0, which disables the check, until it
            // is assigned from ChartAnalysis.LastTolerance further down, just before the automatic
            // levels that use it.
            bool NearPrimary(double price) => tol > 0 && primaryPrices.Any(p => Math.Abs(p - price) <= tol);

            // Money per point per lot is learned only from a position with at least 50 points of
            // movement. Example: profit 12 over 120 points on 0.1 lots gives 1.0. Smaller moves
            // keep the previously learned value.
            if (status?.Position != null && status.Position.HasPosition && point > 0
                && status.Position.Lots > 0 && Math.Abs(status.Position.ProfitPips) >= 50)
            {
                double perPoint = Math.Abs(status.Position.Profit) / Math.Abs(status.Position.ProfitPips) / status.Position.Lots;
                if (perPoint > 0 && double.IsFinite(perPoint)) _moneyPerPointPerLot = perPoint;
            }
            // Lot size used for money estimates on the suggestion lines; it is 0.01 when the
            // config gives none.
            double lotSize = _vm?.Config?.Trading?.LotSize > 0 ? _vm.Config.Trading.LotSize : 0.01;

            // Markers and trade links are rebuilt on every overlay pass, so they follow checkbox
            // and archive changes.
            ApplyTrailAndTrades(ccy);

            if (status != null)
            {
                if (status.Ai1 != null)
                {
                    // AI support and resistance lines get priority 1, between the suggestion and
                    // position lines (0) and the automatic levels (2).
                    if (ChkSupport.IsChecked == true && status.Ai1.Support.Count > 0)
                    {
                        for (int i = 0; i < status.Ai1.Support.Count; i++)
                        {
                            Chart.Levels.Add(new ChartLevel
                            {
                                Price = status.Ai1.Support[i],
                                Label = $"AI支撑 S{i + 1}",
                                Color = ClrAiSupport,
                                Dashed = true,
                                Priority = 1,
                            });
                        }
                        primaryPrices.AddRange(status.Ai1.Support);
                        Chart.Legend.Add(new ChartLegendItem { Text = "AI 支撑位", Color = ClrAiSupport, Dashed = true });
                    }
                    if (ChkResist.IsChecked == true && status.Ai1.Resistance.Count > 0)
                    {
                        for (int i = 0; i < status.Ai1.Resistance.Count; i++)
                        {
                            Chart.Levels.Add(new ChartLevel
                            {
                                Price = status.Ai1.Resistance[i],
                                Label = $"AI阻力 R{i + 1}",
                                Color = ClrAiResist,
                                Dashed = true,
                                Priority = 1,
                            });
                        }
                        primaryPrices.AddRange(status.Ai1.Resistance);
                        Chart.Legend.Add(new ChartLegendItem { Text = "AI 阻力位", Color = ClrAiResist, Dashed = true });
                    }
                }

                // The AI channel is preferred and is calibrated against the loaded bars by
                // RefineChannel. If that returns null, the channel is drawn exactly as the AI gave
                // it. Only when the AI channel is absent or invalid is the automatic channel used.
                if (ChkChannel.IsChecked == true && status.Ai1?.Channel != null && status.Ai1.Channel.Valid)
                {
                    var ch = status.Ai1.Channel;
                    var aiChannel = new ChartChannel
                    {
                        T0 = ch.T0, T1 = ch.T1,
                        Up0 = ch.Up0, Up1 = ch.Up1,
                        Lo0 = ch.Lo0, Lo1 = ch.Lo1,
                        Label = "AI 趋势通道 (" + ch.Tf + ")",
                    };
                    var refined = ChartAnalysis.RefineChannel(_bars, aiChannel);
                    if (refined != null) refined.Label = "AI 趋势通道 (" + ch.Tf + " · 已按K线校准)";
                    Chart.Channel = refined ?? aiChannel;
                    Chart.Legend.Add(new ChartLegendItem { Text = "AI 趋势通道", Color = ClrChannel });
                }
                else if (ChkChannel.IsChecked == true && _autoChannel != null)
                {
                    Chart.Channel = _autoChannel;
                    Chart.Legend.Add(new ChartLegendItem { Text = "自动通道 (系统算法)", Color = ClrChannel });
                }

                bool hasPos = status.Position != null && status.Position.HasPosition;

                // A suggestion rejected by AI-2 is not drawn.
                if (ChkSug.IsChecked == true && status.Suggestion != null && status.Suggestion.HasSuggestion && !status.Suggestion.IsRejected)
                {
                    var s = status.Suggestion;
                    // Uses the supplied risk-reward ratio, or computes |Tp − Entry| / |Entry −
                    // Sl|. Entry 2000, Sl 1990 and Tp 2025 give 25/10, shown as "1:2.5". With a
                    // zero stop distance the text is omitted.
                    double rr = s.RiskReward > 0 ? s.RiskReward
                        : Math.Abs(s.Entry - s.Sl) > 0 ? Math.Abs(s.Tp - s.Entry) / Math.Abs(s.Entry - s.Sl) : 0d;
                    string rrText = rr > 0 ? $" · 盈亏比 1:{rr:0.0}" : "";
                    Chart.Levels.Add(new ChartLevel
                    {
                        Price = s.Entry,
                        Label = $"建议{s.DirectionCn} 入场 #{s.Seq}{rrText}",
                        Color = ClrSugEntry,
                        Thickness = 1.5,
                        Priority = 0,
                    });
                    // PointsText takes the absolute difference, so these labels read the same for
                    // buy and sell suggestions.
                    Chart.Levels.Add(new ChartLevel { Price = s.Sl, Label = "建议止损 −" + PointsText(s.Entry - s.Sl, lotSize), Color = ClrSugSl, Dashed = true, Priority = 0 });
                    Chart.Levels.Add(new ChartLevel { Price = s.Tp, Label = "建议止盈 +" + PointsText(s.Tp - s.Entry, lotSize), Color = ClrSugTp, Dashed = true, Priority = 0 });
                    primaryPrices.Add(s.Entry);
                    primaryPrices.Add(s.Sl);
                    primaryPrices.Add(s.Tp);
                    // Suggestion bands are drawn only when no position is open; while one is open,
                    // the position's own bands are drawn instead (when ChkPos is on).
                    if (!hasPos && s.Sl > 0 && s.Tp > 0)
                    {
                        Chart.Bands.Add(new ChartBand { PLo = s.Entry, PHi = s.Tp, Fill = Color.FromArgb(28, 105, 240, 174), Label = "止盈空间" });
                        Chart.Bands.Add(new ChartBand { PLo = s.Entry, PHi = s.Sl, Fill = Color.FromArgb(28, 255, 112, 67), Label = "止损空间" });
                    }
                    Chart.Legend.Add(new ChartLegendItem { Text = "AI 建议 入场/止损/止盈", Color = ClrSugEntry });
                }

                if (ChkPos.IsChecked == true && hasPos)
                {
                    var pos = status.Position;
                    // Distances to the stops are measured from the live bid when it is available,
                    // otherwise from the position's own current price.
                    double price = live > 0 ? live : pos.CurrentPrice;
                    bool isBuy = string.Equals(pos.Direction, "buy", StringComparison.OrdinalIgnoreCase);
                    string pnl = Money(pos.Profit, ccy);
                    string toSl = pos.StopLoss > 0 && point > 0 ? $" · 距止损 {Math.Abs(price - pos.StopLoss) / point:0} 点" : "";
                    string toTp = pos.TakeProfit > 0 && point > 0 ? $" · 距止盈 {Math.Abs(pos.TakeProfit - price) / point:0} 点" : "";
                    Chart.Levels.Add(new ChartLevel
                    {
                        Price = pos.OpenPrice,
                        Label = $"持仓 {(isBuy ? "买入" : "卖出")} {pos.Lots} 手 · {pnl}{toSl}{toTp}",
                        Color = Colors.White,
                        Thickness = 1.2,
                        Priority = 0,
                    });
                    if (pos.StopLoss > 0)
                        Chart.Levels.Add(new ChartLevel { Price = pos.StopLoss, Label = "持仓止损 −" + PointsText(pos.OpenPrice - pos.StopLoss, pos.Lots), Color = ClrPosSl, Dashed = true, Priority = 0 });
                    if (pos.TakeProfit > 0)
                        Chart.Levels.Add(new ChartLevel { Price = pos.TakeProfit, Label = "持仓止盈 +" + PointsText(pos.TakeProfit - pos.OpenPrice, pos.Lots), Color = ClrPosTp, Dashed = true, Priority = 0 });
                    if (pos.TakeProfit > 0)
                        Chart.Bands.Add(new ChartBand { PLo = pos.OpenPrice, PHi = pos.TakeProfit, Fill = Color.FromArgb(26, 129, 199, 132), Label = "到止盈" });
                    if (pos.StopLoss > 0)
                        Chart.Bands.Add(new ChartBand { PLo = pos.OpenPrice, PHi = pos.StopLoss, Fill = Color.FromArgb(26, 229, 115, 115), Label = "到止损" });
                    // Only the position's open price suppresses nearby automatic levels; its
                    // stop-loss and take-profit do not.
                    primaryPrices.Add(pos.OpenPrice);
                    Chart.Legend.Add(new ChartLegendItem { Text = "持仓", Color = Colors.White });
                }
            }

            tol = ChartAnalysis.LastTolerance;
            if (ChkAutoSR.IsChecked == true && _autoLevels.Count > 0)
            {
                int shown = 0;
                foreach (var lv in _autoLevels)
                {
                    // An automatic level within tol of any AI, suggestion or position price is
                    // skipped, and the legend entry appears only if at least one automatic level
                    // remains.
                    if (NearPrimary(lv.Price)) continue;
                    Chart.Levels.Add(new ChartLevel
                    {
                        Price = lv.Price,
                        Label = (lv.IsSupport ? "自动支撑" : "自动阻力") + $" · 触碰{lv.Touches}次",
                        Color = lv.IsSupport ? ClrAutoSup : ClrAutoRes,
                        Muted = true,
                        Priority = 2,
                    });
                    shown++;
                }
                if (shown > 0)
                    Chart.Legend.Add(new ChartLegendItem { Text = "自动支撑/阻力 (系统算法)", Color = ClrAutoSup });
            }

            if (ChkAutoTrend.IsChecked == true && _autoTrends.Count > 0)
            {
                foreach (var tr in _autoTrends)
                {
                    Color baseColor = tr.IsSupport ? ClrAutoSup : ClrAutoRes;
                    // Automatic trend lines use the automatic support or resistance colour at
                    // alpha 170, so they read as secondary to the AI lines.
                    Chart.TrendLines.Add(new ChartTrendLine
                    {
                        T0 = tr.T0, T1 = tr.T1,
                        P0 = tr.P0, P1 = tr.P1,
                        Color = Color.FromArgb(170, baseColor.R, baseColor.G, baseColor.B),
                        Label = tr.IsSupport ? $"自动趋势线(支撑) · 触碰{tr.Touches}次" : $"自动趋势线(压力) · 触碰{tr.Touches}次",
                        Thickness = 1.1,
                    });
                }
                Chart.Legend.Add(new ChartLegendItem { Text = "自动趋势线", Color = ClrAutoRes });
            }

            Chart.Refresh();
        }

        /// <summary>
        /// One AI-1 analysis from the cycles archive. The AI-2 fields are filled when a matching
        /// review line is found. Sl and Tp are whole point distances, unlike the price values in
        /// OrderRec.
        /// </summary>
        private sealed class Ai1Rec
        {
            public long Epoch;
            public int Confidence;
            public double Bid;
            public int Sl;
            public int Tp;
            public string TimeKey = "";
            public string Symbol = "";
            public string Decision = "";
            public string Reason = "";
            public string Model = "";
            public string Ai2Verdict = "";
            public string Ai2Risk = "";
            public string Ai2Reason = "";
        }

        /// <summary>
        /// One ticket's history merged from orders.jsonl. Zero values mean the corresponding event
        /// or field was never seen.
        /// </summary>
        private sealed class OrderRec
        {
            public long Ticket;
            public long OpenEpoch;
            public long CloseEpoch;
            public double OpenPrice;
            public double ClosePrice;
            public double Lots;
            public double Sl;
            public double Tp;
            public double Profit;
            public int Confidence;
            public string Symbol = "";
            public string Direction = "";
            public string Verdict = "";
            public string CloseReason = "";
            /// <summary>
            /// Each partial close's time is a true UTC epoch, and its profit is already scaled to
            /// the lots closed.
            /// </summary>
            public List<(long Time, double Price, double Profit, double Lots)> Partials = new List<(long Time, double Price, double Profit, double Lots)>();
        }
    }
}
