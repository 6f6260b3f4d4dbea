/*
 * Builds a two-column grid image from a batch of multi-timeframe screenshots, and polls a teacher
 * event feed for the logged-in account. The feed path runs RunTeacherFeedAsync, which fetches off
 * the UI thread (first catching up missed events for open copy follows), and then
 * ApplyTeacherFeed, which runs on the dispatcher. ApplyTeacherFeed updates the bound Teacher*
 * properties, trims the event lists, raises toasts and unread counts, and passes new events to the
 * copy logic. Shared fields such as _teacherAccount, _teacherSinceId, _teacherPrimed and
 * _teacherFresh carry state between polls, and the poll timer interval is retuned by each outcome.
 */
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using AITradeController.Models;
using AITradeController.Services;
using AITradeController.Views.Dialogs;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AITradeController.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Returns null unless at least two screenshots decode, so a batch that shrinks to one frame
    /// after failures yields no grid. Tiles are sized from the first frame, scaled down to at most
    /// 960 px wide. Example: three 1920x1080 shots give scale 0.5, 960x540 tiles, 2 rows and a
    /// 1924x1084 canvas with 4 px gaps.
    /// </summary>
    private static System.Windows.Media.Imaging.BitmapSource ComposeMultiTfGrid(
        List<(string Tf, string Path)> batch)
    {
        var frames = new List<System.Windows.Media.Imaging.BitmapFrame>();
        foreach (var (_, p) in batch)
        {
            // A shot that fails to decode is skipped rather than failing the whole grid.
            try
            {
                var f = DecodeShot(p);
                if (f != null) frames.Add(f);
            }
            catch { }
        }
        // Rows round up, so an odd count leaves the last row's right tile empty on the dark
        // background.
        if (frames.Count < 2) return null;

        int cols = 2, rows = (frames.Count + cols - 1) / cols;

        double scale = Math.Min(1.0, 960.0 / Math.Max(1, frames[0].PixelWidth));
        int tileW = (int)Math.Round(frames[0].PixelWidth * scale);
        int tileH = (int)Math.Round(frames[0].PixelHeight * scale);
        int gridW = cols * tileW + (cols - 1) * 4;
        int gridH = rows * tileH + (rows - 1) * 4;

        var visual = new System.Windows.Media.DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // Fills the whole canvas so gaps and any empty tile show as dark grey.
            dc.DrawRectangle(new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(51, 51, 51)), null,
                new System.Windows.Rect(0, 0, gridW, gridH));

            for (int i = 0; i < frames.Count; i++)
            {
                var tile = new System.Windows.Rect(
                    (i % cols) * (tileW + 4),
                    (i / cols) * (tileH + 4),
                    tileW, tileH);
                var bmp = frames[i];

                // Each frame is fitted into its tile keeping its aspect ratio and centred.
                // Example: a 1280x720 frame in a 960x540 tile gives s = 0.75 and fills the tile
                // exactly, while a narrower frame is letterboxed left and right.
                double s = Math.Min(tile.Width / bmp.PixelWidth, tile.Height / bmp.PixelHeight);
                double w = bmp.PixelWidth * s, h = bmp.PixelHeight * s;
                dc.DrawImage(bmp, new System.Windows.Rect(
                    tile.X + (tile.Width - w) / 2, tile.Y + (tile.Height - h) / 2, w, h));
            }
        }

        var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(
            gridW, gridH, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        rtb.Render(visual);
        // Freezing makes the bitmap read-only, so it can be handed to bindings and the encoder
        // without further changes.
        rtb.Freeze();
        return rtb;
    }

    /// <summary>
    /// Writes the grid as PNG over the same file every time and returns its path, or an empty
    /// string on any failure. FileShare.Read lets other readers open the file while it is written.
    /// </summary>
    private static string SaveGrid(System.Windows.Media.Imaging.BitmapSource bmp)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(MultiTfGridFile));
            var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
            enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
            using var fs = new FileStream(MultiTfGridFile, FileMode.Create, FileAccess.Write,
                                          FileShare.Read);
            enc.Save(fs);
            return MultiTfGridFile;
        }
        catch { return ""; }
    }

    /// <summary>多图模式拼好的网格图 (每次覆盖同一个文件)。</summary>
    private static string MultiTfGridFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "CaopanAI", "multitf_grid.png");

    /// <summary>
    /// Only when a batch of two or more shots composes into a grid are the screenshot properties
    /// replaced. Otherwise the result is false and they are left as they were. A failed save still
    /// returns true, with an empty LatestScreenshotFile.
    /// </summary>
    private bool TryShowMultiTfGrid(string fullPath)
    {
        try
        {
            var batch = FindMultiTfBatch(fullPath);
            if (batch.Count < 2) return false;

            var grid = ComposeMultiTfGrid(batch);
            if (grid == null) return false;

            // The label lists the timeframes in batch order, joined with slashes.
            LatestScreenshot = grid;

            LatestScreenshotPath =
                $"多图模式 · {batch.Count} 个周期 {string.Join(" / ", batch.Select(b => b.TF))} (每个周期一张, 一起发给 AI)";
            LatestScreenshotFile = SaveGrid(grid);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// These Teacher* properties have private setters that raise nothing themselves;
    /// RaiseTeacherChanged or SetTeacherVisible must be called after they are assigned.
    /// </summary>
    public bool TeacherFeedVisible { get; private set; }

    public bool TeacherHasTeacher { get; private set; }

    public bool TeacherIsSelf { get; private set; }

    public bool TeacherIsDemo { get; private set; }

    /// <summary>
    /// True only when the demo text was set to the live label, which happens only when a teacher is
    /// present and IsDemo is false.
    /// </summary>
    public bool TeacherIsLive => TeacherDemoText == "实盘";

    public bool TeacherOnline { get; private set; }

    public string TeacherOnlineText => TeacherOnline ? "EA 在线" : "EA 离线";

    public bool TeacherBrief { get; private set; }

    /// <summary>
    /// Brief-style teachers hide the meta block even when a teacher is present.
    /// </summary>
    public bool TeacherMetaVisible => TeacherHasTeacher && !TeacherBrief;

    public bool TeacherStrat { get; private set; }

    public bool TeacherAgentBrief { get; private set; }

    public bool TeacherAgentStrat { get; private set; }

    /// <summary>
    /// The agent-level flags come from the no-teacher result and are cleared whenever a teacher is
    /// found.
    /// </summary>
    public bool TeacherWhatIsVisible => !TeacherAgentBrief && !TeacherAgentStrat;

    /// <summary>
    /// The strategy wording takes precedence over the brief style when both are set.
    /// </summary>
    public string TeacherEmptyHintCard => TeacherStrat
        ? "今天还没有动态"
        : (TeacherBrief ? "还没有动态" : "教学盘开仓 / 平仓 / 改止损后几秒内显示在这里, 并弹出提醒");

    public string TeacherEmptyHintPage => TeacherStrat
        ? "今天还没有动态。"
        : (TeacherBrief
            ? "还没有动态。"
            : "教学盘开仓 / 平仓 / 改止损后几秒内显示在这里, 并弹出右下角提醒。还没有动态。");

    public int TeacherSubCount { get; private set; }

    public int TeacherUnread { get; private set; }

    public bool TeacherUnreadVisible => TeacherUnread > 0;

    public bool TeacherHasNew { get; private set; }

    /// <summary>
    /// Each command is created once on first access and cached in its backing field.
    /// </summary>
    public IRelayCommand OpenTeacherLiveCommand =>
        _openTeacherLive ??= new RelayCommand(OpenTeacherLive);

    public IRelayCommand PickTeacherCommand => _pickTeacher ??= new RelayCommand(() => OpenTeacherPickerAsync());

    public IRelayCommand GoTeacherPageCommand => _goTeacherPage ??= new RelayCommand(() => Navigate("teacher"));

    public IRelayCommand CopyInviteCodeCommand =>
        _copyInviteCode ??= new RelayCommand(() => CopyText(TeacherInviteCode, "邀请码已复制"));

    public IRelayCommand CopyLiveUrlCommand =>
        _copyLiveUrl ??= new RelayCommand(() => CopyText(TeacherLiveUrl, "教学盘链接已复制"));

    public IRelayCommand OpenGuideVideoCommand => _openGuideVideo ??= new RelayCommand(OpenGuideVideo);

    /// <summary>
    /// Empty text copies nothing and shows no toast. Clipboard failures are reported as a toast
    /// instead of throwing.
    /// </summary>
    private void CopyText(string s, string toast)
    {
        if (string.IsNullOrEmpty(s)) return;
        try { Clipboard.SetText(s); ShowToast(toast); }
        catch (Exception ex) { ShowToast("复制失败: " + ex.Message); }
    }

    /// <summary>
    /// The free edition never starts polling. Each tick awaits one run, and overlapping ticks are
    /// dropped by the _teacherRunning guard in RunTeacherFeedAsync.
    /// </summary>
    void StartTeacherFeed()
    {
        if (IsFreeEdition) return;
        _teacherTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _teacherTimer.Tick += async (_, _) => await RunTeacherFeedAsync();
        _teacherTimer.Start();
    }

    /// <summary>
    /// A 60-minute interval is the NotFound back-off and is left alone here. Otherwise the poll
    /// runs every 2 s while copying is enabled and allowed now, and every 5 s otherwise.
    /// </summary>
    void SetTeacherPollInterval()
    {
        if (_teacherTimer == null) return;
        if (_teacherTimer.Interval >= TimeSpan.FromMinutes(60)) return;
        var want = TimeSpan.FromSeconds(_copy.Enabled && _copyAllowedNow ? 2 : 5);
        if (_teacherTimer.Interval != want) _teacherTimer.Interval = want;
    }

    /// <summary>
    /// Undoes the NotFound back-off once the feed answers with a teacher or no-teacher result.
    /// </summary>
    void RestoreTeacherPollAfter404()
    {
        if (_teacherTimer != null && _teacherTimer.Interval >= TimeSpan.FromMinutes(60))
            _teacherTimer.Interval = TimeSpan.FromSeconds(5);
    }

    /// <summary>
    /// Triggers an immediate poll when a status update reports a different, valid account, instead
    /// of waiting for the next tick.
    /// </summary>
    void MaybeTeacherFeedOnStatus()
    {
        if (IsFreeEdition) return;
        var acc = Status?.Account?.Login ?? 0;
        if (acc <= 0 || acc == _teacherAccount) return;
        _ = RunTeacherFeedAsync();
    }

    /// <summary>
    /// Zeroing the account forces the full account-switch path in RunTeacherFeedAsync. The fresh
    /// flag suppresses toasts for the next applied result and marks it as a priming pass for
    /// CopyProcess.
    /// </summary>
    void RestartTeacherFeed()
    {
        _teacherAccount = 0;
        _teacherFresh = true;
        _ = RunTeacherFeedAsync();
    }

    /// <summary>
    /// Returns early when nothing is pending, to avoid needless change notifications.
    /// </summary>
    public void ClearTeacherUnread()
    {
        if (TeacherUnread == 0 && !TeacherHasNew) return;
        TeacherUnread = 0;
        TeacherHasNew = false;
        OnPropertyChanged(nameof(TeacherUnread));
        OnPropertyChanged(nameof(TeacherUnreadVisible));
        OnPropertyChanged(nameof(TeacherHasNew));
    }

    /// <summary>
    /// The whole run is skipped without an account, while another run is in flight, or after a hard
    /// server denial. Exceptions are swallowed, and the finally block always clears the running
    /// flag, including on the early returns.
    /// </summary>
    async Task RunTeacherFeedAsync()
    {
        var acc = Status?.Account?.Login ?? 0;
        if (acc <= 0 || _teacherRunning || ServerAuthHardDenied) return;
        _teacherRunning = true;
        try
        {
            List<LicenseCheckService.TeacherEvent> missed = null;
            // On an account switch, per-account state is reloaded. The since id starts at 0 so the
            // next fetch returns the full current feed, while the saved seen id only limits which
            // events toast.
            if (acc != _teacherAccount)
            {
                _teacherAccount = acc;
                _teacherPrimed = false;
                long? seen = LoadTeacherSince(acc);
                _teacherHadStore = seen != null;
                _teacherSeenId = seen ?? 0;
                _teacherSymbolFilter = LoadTeacherSymbols(acc);
                _teacherSinceId = 0;
                long catchUpFrom = 0;
                // List clearing and copy state loading touch UI-bound collections, so they run on
                // the dispatcher. The catch-up start is read back from there.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    TeacherEvents.Clear();
                    TeacherEventsAll.Clear();
                    OnPropertyChanged(nameof(TeacherEventsEmpty));
                    CopyLoad(acc);
                    // Catch-up happens only if copy state records a last event id and at least one
                    // follow is still open, pending or closing.
                    if (_copy.LastEventId > 0 && _copy.Follows.Values.Any(f =>
                        f.Status is "open" or "pending" or "closing"))
                        catchUpFrom = _copy.LastEventId;
                });
                if (catchUpFrom > 0)
                {
                    missed = new List<LicenseCheckService.TeacherEvent>();
                    // Pages forward for at most 20 requests. It stops on an empty or non-Found
                    // page, on no id progress (which prevents looping on the same page), or on a
                    // page with fewer than 20 events.
                    for (int page = 0; page < 20; page++)
                    {
                        var c = await LicenseCheckService.FetchTeacherFeedAsync(acc, catchUpFrom);
                        if (c.Outcome == LicenseCheckService.FeedOutcome.Error)
                        {
                            // Resetting the account makes the next tick retry the whole switch,
                            // including the catch-up, instead of continuing with a partial missed
                            // list.
                            _teacherAccount = 0;
                            return;
                        }
                        if (c.Outcome != LicenseCheckService.FeedOutcome.Found || c.Events.Count == 0)
                            break;
                        missed.AddRange(c.Events);
                        // Advances by the higher of the reported latest id and the page's largest
                        // event id.
                        long maxId = Math.Max(c.LatestId, c.Events.Max(e => e.Id));
                        if (maxId <= catchUpFrom)
                            break;
                        catchUpFrom = maxId;
                        if (c.Events.Count < 20)
                            break;
                    }
                }
            }
            // After a switch _teacherSinceId is 0, so this fetches the full feed. On later polls
            // it fetches only events after the last stored id.
            var r = await LicenseCheckService.FetchTeacherFeedAsync(acc, _teacherSinceId);
            // A main-fetch error after a catch-up is treated like a catch-up error so the missed
            // events are not lost. Without a catch-up, the error is passed on to be applied.
            if (missed != null && r.Outcome == LicenseCheckService.FeedOutcome.Error)
            {
                _teacherAccount = 0;
                return;
            }
            await Application.Current.Dispatcher.InvokeAsync(() => ApplyTeacherFeed(acc, r, missed));
        }
        catch { }
        finally { _teacherRunning = false; }
    }

    /// <summary>
    /// Results for an account that is no longer current are dropped, since the account may change
    /// while the fetch is awaited.
    /// </summary>
    void ApplyTeacherFeed(long acc, LicenseCheckService.FeedResult r, List<LicenseCheckService.TeacherEvent> missed = null)
    {
        if (Status?.Account?.Login != acc) return;
        switch (r.Outcome)
        {
            case LicenseCheckService.FeedOutcome.NotFound:

                // NotFound backs polling off to hourly and hides the feed until
                // RestoreTeacherPollAfter404 resets it.
                if (_teacherTimer != null) _teacherTimer.Interval = TimeSpan.FromMinutes(60);
                SetTeacherVisible(false);
                break;
            case LicenseCheckService.FeedOutcome.Error:
                // An error whose message contains the rate-limit wording slows a 2 s poll back to
                // 5 s. Other errors change nothing.
                if ((r.Error ?? "").Contains("频繁") && _teacherTimer != null && _teacherTimer.Interval < TimeSpan.FromSeconds(5))
                    _teacherTimer.Interval = TimeSpan.FromSeconds(5);
                break;
            case LicenseCheckService.FeedOutcome.NoTeacher:
                TeacherHasTeacher = false;
                TeacherTitle = "AI 教学动态";
                TeacherSubtitle = "";
                TeacherLiveUrl = "";
                TeacherIsSelf = false;
                TeacherMode = r.Mode;
                TeacherIntro = "";
                TeacherInviteCode = "";
                TeacherSubCount = 0;
                TeacherBrief = false;
                TeacherStrat = false;
                TeacherAgentBrief = r.AgentUi?.TextStyle == "brief";
                TeacherAgentStrat = r.AgentUi?.CopyWording == "strategy";
                // The hint picks among three cases: mode "none" means the user opted out, a
                // positive PickCount means there are teachers to pick, and otherwise the agent has
                // none.
                TeacherNoTeacherText = r.Mode == "none"
                    ? "你已选择不接收 AI 教学动态。点「选 AI 教学」可以重新开启。"
                    : (r.PickCount > 0
                        ? "你还没有选 AI 教学。点「选 AI 教学」从你代理的教学盘里选一个。"
                        : "你的代理还没有开通 AI 教学盘。有邀请码? 点「选 AI 教学」输入。");
                TeacherEvents.Clear();
                TeacherEventsAll.Clear();
                // Passing a null teacher lets the copy logic react to having no teacher.
                CopyOnTeacher(acc, null);
                RestoreTeacherPollAfter404();
                SetTeacherPollInterval();
                RaiseTeacherChanged();
                SetTeacherVisible(true);
                _teacherPrimed = true;
                _teacherFresh = false;
                break;
            default:
                var t = r.Teacher;
                // The copy logic sees the teacher before the display properties change.
                CopyOnTeacher(acc, t);
                RestoreTeacherPollAfter404();
                SetTeacherPollInterval();
                TeacherHasTeacher = true;
                TeacherTitle = t.Title;
                TeacherLiveUrl = t.LiveUrl;
                TeacherIsSelf = t.IsSelf;
                TeacherMode = r.Mode;
                TeacherNoTeacherText = "";
                TeacherIntro = t.Intro ?? "";
                TeacherStyle = t.Style ?? "";
                TeacherAgentName = t.AgentName ?? "";
                TeacherAccountMasked = t.AccountMasked ?? "";
                TeacherIsDemo = t.IsDemo == true;
                // A null IsDemo leaves the text empty, so TeacherIsLive stays false.
                TeacherDemoText = t.IsDemo == true ? "模拟盘" : (t.IsDemo == false ? "实盘" : "");
                TeacherOnline = t.Online;
                TeacherBrief = t.TextStyle == "brief";
                TeacherStrat = t.CopyWording == "strategy";
                TeacherAgentBrief = false;
                TeacherAgentStrat = false;
                TeacherModeText = r.Mode switch
                {
                    "code" => "凭邀请码订阅",
                    "pick" => "你选的教学盘",
                    "fallback" => "你选的教学盘已停用, 已退回代理默认",
                    _ => "代理默认教学盘",
                };
                // The invite code and subscriber count are exposed only for the user's own
                // teaching account.
                TeacherInviteCode = t.IsSelf ? (t.Code ?? "") : "";
                TeacherSubCount = t.IsSelf ? t.SubCount : 0;
                TeacherSubtitle = TeacherBrief ? "" : BuildTeacherSubtitle(t, r.Mode);
                RaiseTeacherChanged();
                SetTeacherVisible(true);
                bool simple = t.CopyWording == "strategy";
                // Today is computed in UTC+8 from the server timestamp when provided, else local
                // UTC now, and formatted yyyy-MM-dd to match the prefix of CreatedAt.
                var nowBj = (r.ServerTs > 0
                        ? DateTimeOffset.FromUnixTimeSeconds(r.ServerTs)
                        : DateTimeOffset.UtcNow)
                    .ToOffset(TimeSpan.FromHours(8));
                string today = simple ? nowBj.ToString("yyyy-MM-dd") : "";
                // In strategy wording, entries not created today are pruned from both lists before
                // new ones are added.
                if (simple)
                {
                    for (int i = TeacherEventsAll.Count - 1; i >= 0; i--)
                        if (!TeacherEventsAll[i].Ev.CreatedAt.StartsWith(today, StringComparison.Ordinal))
                            TeacherEventsAll.RemoveAt(i);
                    for (int i = TeacherEvents.Count - 1; i >= 0; i--)
                        if (!TeacherEvents[i].Ev.CreatedAt.StartsWith(today, StringComparison.Ordinal))
                            TeacherEvents.RemoveAt(i);
                }
                var toast = new List<LicenseCheckService.TeacherEvent>();
                foreach (var ev in r.Events)
                {
                    // Duplicates already in the full list are skipped entirely, neither listed nor
                    // toasted.
                    if (TeacherEventsAll.Any(x => x.Id == ev.Id)) continue;
                    // Toast candidates are collected before the display filters, so a hidden
                    // modify event still counts for toasts and copying.
                    if (ev.Id > _teacherSinceId) toast.Add(ev);
                    if (simple && ev.Kind == "modify") continue;
                    if (simple && !ev.CreatedAt.StartsWith(today, StringComparison.Ordinal))
                        continue;
                    // For a value in yyyy-MM-dd HH:mm:ss form, Substring(5, 11) gives MM-dd HH:mm.
                    // Shorter strings are shown as they are.
                    string when = ev.CreatedAt.Length >= 16 ? ev.CreatedAt.Substring(5, 11) : ev.CreatedAt;
                    var item = new TeacherEventItem
                    {
                        Id = ev.Id, Kind = ev.Kind, Time = when,
                        Text = (simple && !string.IsNullOrEmpty(ev.Symbol)) ? ev.Symbol : ev.Text,
                        PositionId = ev.PositionId, Ev = ev, Brief = t.TextStyle == "brief",
                        Simple = simple,
                    };
                    // Each insert goes to the top, so the last event in r.Events ends up first in
                    // both lists.
                    TeacherEventsAll.Insert(0, item);
                    TeacherEvents.Insert(0, item);
                }
                // The full list keeps at most 100 items and the card list at most 3, dropping the
                // oldest at the bottom.
                while (TeacherEventsAll.Count > 100)
                    TeacherEventsAll.RemoveAt(TeacherEventsAll.Count - 1);
                while (TeacherEvents.Count > 3)
                    TeacherEvents.RemoveAt(TeacherEvents.Count - 1);
                OnPropertyChanged(nameof(TeacherEventsEmpty));
                // Events up to the last seen id (saved at the previous run) were shown already and
                // do not toast again.
                var fresh = toast.Where(e => e.Id > _teacherSeenId && (!simple || e.CreatedAt.StartsWith(today, StringComparison.Ordinal)))
                                 .ToList();
                // An empty symbol filter lets every fresh event through.
                var matched = _teacherSymbolFilter.Count == 0 ? fresh
                    : fresh.Where(e => _teacherSymbolFilter.Contains(e.Symbol)).ToList();
                // No toast for the user's own account, for a first pass with no saved since id, or
                // right after a restart. This keeps the existing backlog from popping up as new.
                if (matched.Count > 0 && !t.IsSelf && (_teacherPrimed || _teacherHadStore) && !_teacherFresh)
                {

                    // Unread counts grow only while the user is on another page.
                    if (CurrentPageId != "teacher")
                    {
                        TeacherUnread += matched.Count;
                        TeacherHasNew = true;
                        OnPropertyChanged(nameof(TeacherUnread));
                        OnPropertyChanged(nameof(TeacherUnreadVisible));
                        OnPropertyChanged(nameof(TeacherHasNew));
                    }
                    // The toast shows the newest matched event, and the body notes how many more
                    // there are.
                    var latest = matched.OrderByDescending(e => e.Id).First();
                    string evText = (simple && !string.IsNullOrEmpty(latest.Symbol))
                        ? latest.Symbol : latest.Text;
                    string body = matched.Count > 1
                        ? $"{evText}\n(还有 {matched.Count - 1} 条, 见左侧「AI 教学」)" : evText;
                    // Accent picks one colour for opens, one for profitable or break-even closes,
                    // one for losing closes, and one for any other kind.
                    string accent = latest.Kind == "open" ? "#19C2FF"
                        : (latest.Kind == "close" ? (latest.Profit >= 0 ? "#8BC34A" : "#FF7A7A") : "#FFC107");
                    string title = "🤖 AI 教学动态 · " + t.Title;
                    try { TeacherToastWindow.Show(title, body, t.LiveUrl, accent); }
                    catch { }
                }
                // Missed catch-up events are merged in front of this poll's events, and duplicate
                // ids keep the first occurrence.
                var copyEvents = missed == null || missed.Count == 0
                    ? toast
                    : missed.Concat(toast).GroupBy(e => e.Id).Select(g => g.First()).ToList();
                // The last argument is true on the first pass after an account switch or restart.
                CopyProcess(acc, t, copyEvents, !_teacherPrimed || _teacherFresh);
                _teacherPrimed = true;
                _teacherFresh = false;
                // The since id is persisted only when it advances. This also marks that a store
                // now exists, so later first passes may toast.
                if (r.LatestId > _teacherSinceId)
                {
                    _teacherSinceId = r.LatestId;
                    SaveTeacherSince(acc, r.LatestId);
                    _teacherHadStore = true;
                }
                break;
        }
    }

    /// <summary>
    /// Own accounts get a fixed sentence. Otherwise the parts are joined with " · ", and a null
    /// IsDemo adds no demo/live part.
    /// </summary>
    static string BuildTeacherSubtitle(LicenseCheckService.TeacherInfo t, string mode)
    {
        if (t.IsSelf) return "这是你自己的教学盘 (学员那边会收到这个账号的开平仓动态, 全部显示为 AI 单)";
        var parts = new List<string> { "教学账号 " + t.AccountMasked };
        if (t.IsDemo == true) parts.Add("模拟盘");
        else if (t.IsDemo == false) parts.Add("实盘");
        if (!string.IsNullOrEmpty(t.Style)) parts.Add(t.Style);
        parts.Add(t.Online ? "EA 在线" : "EA 离线");
        parts.Add(mode switch
        {
            "code" => "凭邀请码订阅",
            "pick" => "你选的教学盘",
            "fallback" => "你选的教学盘已停用, 已退回代理默认",
            _ => "代理默认教学盘",
        });
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Every property derived from the teacher fields must be listed here, or bound views will not
    /// refresh it after a poll.
    /// </summary>
    void RaiseTeacherChanged()
    {
        foreach (var p in new[] { nameof(TeacherHasTeacher), nameof(TeacherTitle), nameof(TeacherLiveUrl), nameof(TeacherSubtitle),
            nameof(TeacherIsSelf), nameof(TeacherMode), nameof(TeacherNoTeacherText), nameof(TeacherNoTeacherHint), nameof(TeacherEventsEmpty),
            nameof(TeacherIntro), nameof(TeacherStyle), nameof(TeacherAgentName), nameof(TeacherAccountMasked),
            nameof(TeacherDemoText), nameof(TeacherIsDemo), nameof(TeacherIsLive), nameof(TeacherOnline), nameof(TeacherOnlineText),
            nameof(TeacherBrief), nameof(TeacherMetaVisible), nameof(TeacherModeText),
            nameof(TeacherInviteCode), nameof(TeacherSubCount),
            nameof(TeacherNavText), nameof(TeacherIsStudentView), nameof(TeacherShowSelf), nameof(TeacherIntroVisible),
            nameof(TeacherSymbolFilterText), nameof(TeacherSymbolFilterVisible),
            nameof(CopyVisible),
            nameof(TeacherDeclHeader), nameof(TeacherDeclText),
            nameof(TeacherStrat), nameof(TeacherAgentBrief), nameof(TeacherAgentStrat), nameof(TeacherWhatIsVisible),
            nameof(TeacherEmptyHintCard), nameof(TeacherEmptyHintPage) })
            OnPropertyChanged(p);
    }

    /// <summary>
    /// Also raises TeacherNoTeacherHint, which depends on visibility.
    /// </summary>
    void SetTeacherVisible(bool v)
    {
        if (TeacherFeedVisible == v) return;
        TeacherFeedVisible = v;
        OnPropertyChanged(nameof(TeacherFeedVisible));
        OnPropertyChanged(nameof(TeacherNoTeacherHint));
    }

    /// <summary>
    /// Symbols are listed in sorted order so the text is stable.
    /// </summary>
    public string TeacherSymbolFilterText =>
        _teacherSymbolFilter.Count == 0 ? "" : "只提醒: " + string.Join(", ", _teacherSymbolFilter.OrderBy(x => x));

    public bool TeacherSymbolFilterVisible => TeacherIsStudentView && _teacherSymbolFilter.Count > 0;

    public string TeacherNavText => TeacherIsSelf ? "我的教学盘" : "AI 教学";

    public bool TeacherNoTeacherHint => TeacherFeedVisible && !TeacherHasTeacher;

    public bool TeacherIsStudentView => TeacherHasTeacher && !TeacherIsSelf;

    public bool TeacherShowSelf => TeacherHasTeacher && TeacherIsSelf;

    public bool TeacherIntroVisible => TeacherHasTeacher && !string.IsNullOrWhiteSpace(TeacherIntro);

    /// <summary>
    /// True only when a teacher is present, so the no-teacher state shows its own hint instead of
    /// the empty list text.
    /// </summary>
    public bool TeacherEventsEmpty => TeacherHasTeacher && TeacherEvents.Count == 0;

    void OpenGuideVideo()
    {
        try
        {
            // UseShellExecute makes the system open the URL with its default handler instead of
            // treating it as an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(LicenseCheckService.GuideVideoUrl) { UseShellExecute = true });
        }
        catch (Exception ex) { ShowToast("打开失败: " + ex.Message); }
    }
}
