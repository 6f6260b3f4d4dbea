/*
 * Lists economic calendar events from calendar.json in the bridge directory of the MainViewModel
 * set as DataContext. A 60-second DispatcherTimer started on Loaded and stopped on Unloaded calls
 * Load. Load skips reparsing while the file's last-write time equals the cached _lastWrite, and
 * both Loaded and the refresh button clear that cache to force a reread. Event times are shifted
 * by the gap between the file's write time and its serverTime field, then compared with the
 * current time to choose each row's background.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using AITradeController.ViewModels;

namespace AITradeController.Views.Controls;

/// <summary>财经日历侧栏卡: 每 60 秒检查桥接目录下的 calendar.json, 文件有更新时重读, 按本地时间列出中/高影响事件.
/// 一小时内将发生的事件高亮, 刚过去半小时内的另色标注.</summary>
public partial class CalendarPanel : UserControl
{
    /// <summary>
    /// DispatcherTimer ticks on the UI thread, so Load can touch controls directly.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(60) };
    /// <summary>
    /// MinValue differs from any real write time, so resetting to it makes the next Load parse the
    /// file.
    /// </summary>
    private DateTime _lastWrite = DateTime.MinValue;

    /// <summary>
    /// Display model for one event; brushes and text are computed in Load so the item template can
    /// bind to them as they are.
    /// </summary>
    public sealed class Row
    {
        public string TimeText { get; set; } = "";
        public string Currency { get; set; } = "";
        public string Name { get; set; } = "";
        public string ValuesText { get; set; } = "";
        public Brush ImportanceBrush { get; set; } = Brushes.Gray;
        public Brush RowBackground { get; set; } = Brushes.Transparent;
    }

    public CalendarPanel()
    {
        InitializeComponent();
        _timer.Tick += (_, _) => Load();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Forces a full parse each time the control is loaded, instead of keeping rows from an
        // earlier visit.
        _lastWrite = DateTime.MinValue;
        Load();
        _timer.Start();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e) => _timer.Stop();

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        _lastWrite = DateTime.MinValue;
        Load();
    }

    private void Load()
    {
        // Without a MainViewModel this returns quietly; the timer keeps retrying every tick.
        if (DataContext is not MainViewModel vm)
            return;
        try
        {
            string path = Path.Combine(vm.Bridge.BridgeDir, "calendar.json");
            if (!File.Exists(path))
            {
                // The empty-state text keeps whatever message it last held.
                List.ItemsSource = null;
                TxtEmpty.Visibility = Visibility.Visible;
                return;
            }
            var writeTime = File.GetLastWriteTime(path);
            // _lastWrite is updated before parsing, so a file that fails to parse is not retried
            // until it is written again or Refresh is clicked.
            if (writeTime == _lastWrite)
                return;
            _lastWrite = writeTime;
            string json;
            // FileShare.ReadWrite allows reading while the writing process still holds the file
            // open.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var sr = new StreamReader(fs, Encoding.UTF8))
                json = sr.ReadToEnd();
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A missing "available" counts as true; a non-boolean value throws and lands in the
            // catch.
            bool available = !root.TryGetProperty("available", out var avEl) || avEl.GetBoolean();
            long serverTime = root.TryGetProperty("serverTime", out var stEl) ? stEl.GetInt64() : 0;
            long localNow = new DateTimeOffset(writeTime).ToUnixTimeSeconds();
            // Treats serverTime as the server clock at write time. Example: local write time 1000
            // and serverTime 4600 give an offset of -3600, so an event at 8200 is shown at 4600.
            // Without serverTime the offset is 0.
            long deltaOffset = serverTime > 0 ? (localNow - serverTime) : 0;
            var rows = new List<Row>();
            if (root.TryGetProperty("events", out var evEl))
            {
                long now = DateTimeOffset.Now.ToUnixTimeSeconds();
                foreach (var ev in evEl.EnumerateArray())
                {
                    // A missing "time" throws, so one bad event aborts the whole load and the
                    // previous rows stay.
                    long origTime = ev.GetProperty("time").GetInt64();
                    long localTs = origTime + deltaOffset;
                    var dt = DateTimeOffset.FromUnixTimeSeconds(localTs).ToLocalTime();
                    string imp = ev.TryGetProperty("importance", out var impEl) ? (impEl.GetString() ?? "") : "";
                    string actual = ev.TryGetProperty("actual", out var aEl) ? (aEl.GetString() ?? "") : "";
                    string forecast = ev.TryGetProperty("forecast", out var fEl) ? (fEl.GetString() ?? "") : "";
                    string previous = ev.TryGetProperty("previous", out var pEl) ? (pEl.GetString() ?? "") : "";
                    // Example: actual "1.2", forecast empty, previous "0.9" gives "实 1.2  前 0.9";
                    // TrimEnd drops trailing spaces when the last part is empty.
                    string values = "";
                    if (actual != "")
                        values += "实 " + actual + "  ";
                    if (forecast != "")
                        values += "预 " + forecast + "  ";
                    if (previous != "")
                        values += "前 " + previous;
                    long delta = localTs - now;
                    // Imminent means 0 < delta <= 3600 (the next hour). Just passed means -1800 <
                    // delta <= 0, so an event at exactly now counts as just passed.
                    bool imminent = delta > 0 && delta <= 3600;
                    bool justPassed = delta <= 0 && delta > -1800;
                    rows.Add(new Row {
                        TimeText = dt.ToString("HH:mm"),
                        Currency = ev.TryGetProperty("currency", out var cEl) ? (cEl.GetString() ?? "") : "",
                        Name = ev.TryGetProperty("name", out var nEl) ? (nEl.GetString() ?? "") : "",
                        ValuesText = values.TrimEnd(),
                        ImportanceBrush = imp == "high" ? new SolidColorBrush(Color.FromRgb(211, 47, 47)) : new SolidColorBrush(Color.FromRgb(245, 124, 0)),
                        RowBackground = imminent ? new SolidColorBrush(Color.FromArgb(48, 255, 193, 7))
                            : justPassed ? new SolidColorBrush(Color.FromArgb(34, 66, 165, 245))
                            : Brushes.Transparent,
                    });
                }
            }
            List.ItemsSource = rows;
            TxtEmpty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The empty message depends on "available": no events in range, or no calendar from
            // this broker.
            TxtEmpty.Text = available ? "未来 24 小时没有中/高影响的财经事件" : "此券商的 MT5 未提供经济日历";
            TxtHint.Text = $"中/高影响 · 本地时间 · 更新 {writeTime:HH:mm}";
        }
        catch (Exception ex)
        {
            // Only the hint changes on failure; the list keeps its previous items.
            TxtHint.Text = "读取失败: " + ex.Message;
        }
    }
}
