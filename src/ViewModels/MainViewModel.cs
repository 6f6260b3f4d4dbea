/*
 * Keeps two kinds of per-account state for the main window: cloud backups of the live config and
 * of locally saved strategy packs, and the copy-trading settings stored in a local JSON file keyed
 * by account login. Cloud sync runs on a 30-minute timer, 20 seconds after start, and after a
 * 2-minute debounce that edits and reconnects restart. A SHA-256 hash per record skips uploads
 * whose content has not changed. Copy state is loaded whenever teacher info arrives for an
 * account, checked against the teacher's id and permission, saved, and pushed into the bound
 * properties, whose labels switch between copy and strategy wording.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AITradeController.Models;
using AITradeController.Services;

namespace AITradeController.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private DispatcherTimer? _cloudTimer;
    private DispatcherTimer? _cloudDebounce;
    /// <summary>
    /// Reentrancy flag for SyncCloudAsync: 0 means idle and 1 means a sync is running. It is only
    /// changed through Interlocked.
    /// </summary>
    private int _cloudBusy;
    /// <summary>
    /// Login whose CopyStore is currently held in _copy. It starts at 0, so CopyLoad(0) loads
    /// nothing and CopySave never writes under account 0.
    /// </summary>
    private long _copyAccount;
    /// <summary>
    /// Set from the latest teacher info in CopyOnTeacher. It is true only for a teacher that is not
    /// self and has copying allowed.
    /// </summary>
    private bool _copyAllowedNow;
    /// <summary>
    /// These commands are created on first access and cached, so bindings keep getting the same
    /// instance.
    /// </summary>
    private IRelayCommand? _openCopySettings;
    private IRelayCommand? _toggleCopyPause;
    private IRelayCommand? _copyOff;
    private readonly BridgeService _bridge;
    [ObservableProperty] private bool _isConnected;
    [ObservableProperty] private MT5Binding? _currentBinding;
    [ObservableProperty] private bool _toastVisible;
    [ObservableProperty] private ImageSource? _latestScreenshot;
    private DispatcherTimer? _screenshotScanTimer;
    [ObservableProperty] private AILogEntry? _latestLog;
    private readonly DecisionArchiveService _archive;
    private DispatcherTimer? _licenseTimer;
    private long _licenseCheckedAccount;
    private bool _licenseCheckRunning;
    private bool _licenseDeniedToastShown;
    private bool _licensePausedEa;
    private long _licenseHardDeniedAccount;
    private DispatcherTimer? _teacherTimer;
    private long _teacherAccount;
    private bool _teacherRunning;
    private bool _teacherPrimed;
    private bool _teacherHadStore;
    private bool _teacherFresh;
    private bool _teacherPicking;
    private long _teacherSinceId;
    private long _teacherSeenId;
    private IRelayCommand? _openTeacherLive;
    private IRelayCommand? _pickTeacher;
    private IRelayCommand? _goTeacherPage;
    private IRelayCommand? _copyInviteCode;
    private IRelayCommand? _copyLiveUrl;
    private IRelayCommand? _openGuideVideo;
    [ObservableProperty] private bool _updateAvailable;
    private DispatcherTimer? _updateTimer;
    private bool _updateToastShown;
    private bool _eaCleanupDone;

    /// <summary>
    /// Win32 FlashWindow import, which takes a window handle and an invert flag.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "FlashWindow")]
    private static extern bool FlashWindow(nint hwnd, bool bInvert);

    /// <summary>
    /// Prefers the login reported in Status when it is positive, then the bound login, then 0.
    /// Callers treat 0 or less as not logged in.
    /// </summary>
    public long CurrentAccountLogin =>
        Status?.Account?.Login > 0 ? Status.Account.Login : (CurrentBinding?.Login ?? 0);

    /// <summary>云备份/恢复按账号隔离: 不同账号各绑各的, 不会把账号 A 的配置同步到账号 B; 也不会在还没登录时胡乱备份/恢复。</summary>
    private static string CloudStatePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "LorneTra", "cloud_sync.json");

    /// <summary>启动云备份: 每 30 分钟一次, 启动后 20 秒先跑一次。</summary>
    private void StartCloudSync()
    {
        // A missing or unreadable hash file gives an empty map. The only effect is that every
        // record is uploaded once more.
        try { if (File.Exists(CloudStatePath)) _cloudHashes = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(CloudStatePath)) ?? new(); }
        catch { _cloudHashes = new(); }

        // 防抖: 配置在改动中不上云 — 停下 2 分钟再传, 省得低代码模式连续微调时传一堆中间版本
        _cloudDebounce = new DispatcherTimer { Interval = TimeSpan.FromMinutes(2) };
        // The tick stops its own timer, so a burst of ScheduleCloudSync calls ends in a single
        // sync.
        _cloudDebounce.Tick += async (_, _) => { _cloudDebounce.Stop(); await SyncCloudAsync(); };
        _cloudTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(30) };
        _cloudTimer.Tick += async (_, _) => await SyncCloudAsync();
        _cloudTimer.Start();
        // The 20-second wait runs on the thread pool, then the sync moves back to the UI
        // dispatcher because it reads view-model state and sets CloudSyncText.
        _ = Task.Run(async () => { await Task.Delay(20000); await Application.Current.Dispatcher.InvokeAsync(async () => await SyncCloudAsync()); });

        // A reconnect goes through the debounce instead of syncing at once.
        PropertyChanged += (_, e) => { if (e.PropertyName == nameof(IsConnected) && IsConnected) ScheduleCloudSync(); };
    }

    /// <summary>备下一次要传的云 (滴一下的功夫): 把反复连着的几处改动攒成一次, 一次都没改就什么都不做。</summary>
    public void ScheduleCloudSync()
    {
        // Does nothing until StartCloudSync has created the timer.
        if (_cloudDebounce == null) return;
        // Stop then Start resets the 2-minute countdown. Edits made 30 seconds apart keep pushing
        // the sync back, and it runs once, 2 minutes after the last edit.
        _cloudDebounce.Stop();
        _cloudDebounce.Start();
    }

    public async Task SyncCloudAsync()
    {
        // A sync that is requested while another is running is dropped, not queued. The finally
        // block clears the flag on every exit path.
        if (Interlocked.Exchange(ref _cloudBusy, 1) == 1) return;
        try
        {
            var account = CurrentAccountLogin;
            // Returns with no account, a failed config load or no config. The finally block still
            // releases the flag.
            if (account <= 0 || ConfigLoadFailed || Config == null) return;
            string cfgJson;
            string dataDir;
            string liveName;
            string ea;
            string sym;
            // Everything is captured on the UI thread first. The config is serialized here and
            // deserialized inside Task.Run, so the background work uses its own object instead of
            // the live Config.
            cfgJson = StrategyPackService.SerializeConfig(Config);
            dataDir = CurrentMT5DataDir ?? "";
            ea = Status?.EaVersion ?? "";
            sym = (Status?.Symbol?.Name ?? "").Trim();
            liveName = (Config.Prompts?.AppliedSystemName ?? "").Trim();
            // A name like "策略包 · Trend" becomes "Trend". If the name is empty after stripping,
            // "当前配置" is used.
            if (liveName.StartsWith("策略包 · ")) liveName = liveName["策略包 · ".Length..];
            if (liveName.Length == 0) liveName = "当前配置";
            await Task.Run(async () =>
            {
                var cfg = JsonSerializer.Deserialize<EAConfig>(cfgJson, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
                var exp = StrategyPackService.ScanForExport(cfg, dataDir);
                var pack = StrategyPackService.BuildPack(cfg, exp, new StrategyExportOptions { Name = liveName }, AppInfo.Version, ea, sym, null);
                pack.Meta.Id = "live"; pack.Meta.CreatedAt = "";             // "当前配置" 是它的身份 — 当前配置不是一个档案, 是个快照
                // Kind and id are both "live", so each account has one live record and every
                // change replaces it.
                await SyncOneAsync(account, "live", "live", StrategyPackService.ToJson(pack), ea);
                foreach (var it in StrategyPackService.LoadLibrary(out _))
                {
                    // 市集 / 比赛模式下载的包不算"本机保存的策略" — 跟用户自己做的分开
                    var fromPlaza = (it.Pack.Meta.Id ?? "").StartsWith("plaza-") || (it.Pack.Meta.Id ?? "").StartsWith("comp-");
                    // Packs whose id starts with plaza- or comp- are skipped. Only packs the user
                    // made are backed up.
                    if (fromPlaza) continue;
                    // The file text is uploaded exactly as stored, so the hash tracks the file
                    // content. When a pack has no id, its path is used as the id.
                    await SyncOneAsync(account, "saved", it.Pack.Meta.Id ?? it.Path, File.ReadAllText(it.Path), ea);
                }
            });
            // Reached only if every record went through. Any exception skips this line and the
            // hash save below, and the outer catch swallows it.
            CloudSyncText = $"✓ 已同步云端 {DateTime.Now:HH:mm}";
            // A failure to write the hash file is ignored. The in-memory map stays valid for this
            // session.
            try { Directory.CreateDirectory(Path.GetDirectoryName(CloudStatePath)!); File.WriteAllText(CloudStatePath, JsonSerializer.Serialize(_cloudHashes)); } catch { }
        }
        catch { }
        finally { Interlocked.Exchange(ref _cloudBusy, 0); }
    }
    // 一份云端记录 = (账号, 种类, id) 而不是 (种类, id) — 不同账号各绑各的
    private async Task SyncOneAsync(long account, string kind, string id, string json, string ea)
    {
        // For example, account 12345 with the live record gives the key "12345|live|live".
        var key = $"{account}|{kind}|{id}";
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(json)));
        if (_cloudHashes.TryGetValue(key, out var old) && old == hash) return;      // 云端已是最新, 省一次请求
        // The hash is stored only after the upload returns without throwing. A failed upload is
        // therefore retried on the next run.
        await StrategyCloudService.SyncAsync(json, kind, account, ea).ConfigureAwait(false);
        _cloudHashes[key] = hash;
    }

    // ---------- 跟单: 我付费订阅的 AI 教学直接在本机替我开平仓 ----------

    public bool CopyVisible => TeacherIsStudentView && (_copyAllowedNow || _copy.Enabled);
    /// <summary>
    /// Someone who already turned copying on still sees the controls after permission is withdrawn,
    /// so they can turn it off.
    /// </summary>
    public bool CopyEnabled => _copy.Enabled;
    public bool CopyPaused => _copy.Paused;
    public string CopyPauseLabel => _copy.Paused ? Wording("继续跟单", "继续策略") : Wording("暂停跟单", "暂停策略");
    private bool CopyStrat => _copy.Wording == "strategy";
    private string Wording(string copy, string strategy) => CopyStrat ? strategy : copy;
    /// <summary>教学/跟单措辞 ("教学盘"/"跟单"/"老师"/"不能跟单") 按代理换成策略措辞 (复制功能不用那些字)。</summary>
    private string CopyWords(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        if (!CopyStrat) return s;
        // The order of replacements matters. Longer phrases go first: if "跟单" ran first, "跟单仓"
        // would become "策略仓" instead of "策略单", and "不能跟单" would become "不能策略".
        return s.Replace("跟单设置", "策略设置").Replace("跟单仓", "策略单").Replace("不能跟单", "不能开策略单")
                .Replace("教学价", " AI 价").Replace("老师", "AI ").Replace("跟单", "策略");
    }
    /// <summary>固定手数: 没设过按 0.01, 限在 0.01 ~ 100 手。</summary>
    private double CopyFixedLots => Math.Min(100, Math.Max(0.01, Math.Round(_copy.FixedLots > 0 ? _copy.FixedLots : 0.01, 2)));
    /// <summary>固定手数下教学盘部分平仓时按比例算我要平的手数; 0 = 不是部分平仓。</summary>
    internal static double CopyFixedCloseLots(double myLots, double teacherLeft, double teacherClosed)
    {
        // Returns 0 for empty input or a full close, meaning teacherClosed reaches teacherLeft.
        // Example: myLots 0.10, teacherLeft 1.0, teacherClosed 0.4 gives 0.04. Example: 0.02 × 0.2
        // / 2 rounds to 0.00 and is raised to 0.01.
        if (myLots <= 0 || teacherLeft <= 1e-9 || teacherClosed <= 0 || teacherClosed >= teacherLeft - 1e-9) return 0;
        var lots = Math.Round(myLots * teacherClosed / teacherLeft, 2);
        return lots < 0.01 ? 0.01 : lots;
    }
    public string CopyStatusText
    {
        get
        {
            // Order of checks: not enabled and not allowed, then not enabled, then enabled but no
            // longer allowed, then the active summary.
            if (!_copy.Enabled)
            {
                if (!_copyAllowedNow) return Wording("这个教学盘没有开通跟单。", "这个教学盘没有开通策略。");
                return Wording("未开启。到右上角「选 AI 教学」勾选要跟的品种, 同意风险提示后开始。", "未开启。到右上角「选 AI 教学」勾选品种, 同意风险提示后开始。");
            }
            if (!_copyAllowedNow) return Wording("教学盘的跟单已被关闭 (代理或平台), 已停止跟单。", "教学盘的策略已被关闭 (代理或平台), 已停止。");
            var s = CopyStrat ? "策略: " + string.Join(", ", _copy.Symbols)
                : "跟单中: " + string.Join(", ", _copy.Symbols) + $" · 手数 老师×{_copy.LotMultiple:0.##}"
                + (_copy.MaxLots > 0 ? $", 单笔 ≤ {_copy.MaxLots:0.##} 手" : "") + $" · 同时 ≤ {_copy.MaxOpen} 张";
            // A manual pause wins over the daily-loss pause. PausedDate is compared with today's
            // local date, so the loss pause ends at local midnight without any reset.
            if (_copy.Paused) s = "已暂停 (" + s + ")";
            else if (_copy.PausedDate == DateTime.Now.ToString("yyyy-MM-dd")) s = "今天亏损已到上限, 暂停到明天 (" + s + ")";
            return s;
        }
    }
    public string CopyTodayText
    {
        get
        {
            var today = DateTime.Now.ToString("yyyy-MM-dd");
            var follows = _copy.Follows.Values;
            // Compares date prefixes of the stored timestamps. A trade opened and closed today is
            // counted once.
            var done = follows.Count(f => f.OpenedAt.StartsWith(today) || f.ClosedAt.StartsWith(today));
            var open = follows.Count(f => f.Status == "open" || f.Status == "pending" || f.Status == "closing");
            // A DailyLoss left over from an earlier day shows as 0 instead of the stale value.
            var loss = _copy.DailyDate == today ? _copy.DailyLoss : 0;
            return Wording($"今天跟了 {done} 笔", $"今天开了 {done} 笔")   // 策略档案没有"跟单"这个词
                 + $" · 持仓中 {open} 张 · 今日已平盈亏 {(loss >= 0 ? "+" : "")}{loss:0.00}"
                 + (_copy.DailyMaxLoss > 0 ? $" (上限 -{_copy.DailyMaxLoss:0.##})" : "");
        }
    }
    // 教学/跟单声明文案: 已订阅(或跟单已开)用跟单口吻; 没订阅用教学口吻 — 不能强制人家跟单
    public string TeacherDeclHeader => _copyAllowedNow || _copy.Enabled
        ? Wording("跟单声明: 跟单是你自己开启的, 延迟、滑点、盈亏自负; 不构成投资建议 (点开看全文)",
              "声明: 策略是您自己开启的, 延迟、滑点、盈亏自负, 不构成投资建议 (点开看全文)")
        : (DeclPlain
            ? "声明: 仅供学习交流, 不构成投资建议 (点开看全文)"
            : "教学声明: 仅供学习交流, 不构成投资建议; 本软件不提供任何跟单功能 (点开看全文)");
    /// <summary>
    /// Without a teacher, the agent's setting decides. Otherwise the teacher's own setting decides.
    /// </summary>
    private bool DeclPlain => !TeacherHasTeacher ? TeacherAgentStrat : TeacherStrat;   // 当前是哪种教学盘
    public string TeacherDeclText => _copyAllowedNow || _copy.Enabled
        ? Wording("这里展示的是代理 AI 教学盘的运行记录, 仅供学习交流, 不构成任何投资建议, 过去的盈利不代表将来。你勾选品种并同意风险提示后, 本软件才会按教学盘的开仓 / 平仓 / 改止损在你的账户上执行, 这是你自己的决定, 随时可以关; 执行有延迟 (通常几秒, 你的 EA 调 AI 时可能更久)、滑点、品种差异, 成交价和盈亏与教学盘不会一致。盈亏自负。",
               "这里展示的是 AI 教学的运行记录, 仅供学习交流, 不构成任何投资建议, 过去的盈利不代表将来。您选择并同意风险提示后, 本软件才会按 AI 教学开仓、平仓、止损。这是您自己的决定, 随时可以关闭。执行延迟、滑点、品种差异、成交价和盈亏与 AI 教学会有差异, 盈亏自负。")
        : (DeclPlain
            ? "这里展示的是 AI 教学的运行记录, 仅供学习交流, 不构成任何投资建议, 过去的盈利不代表将来。没有开启策略时, 本软件不会根据 AI 教学的动作在您的账户上下单、平仓或改止损。您的交易由您自己独立判断, 盈亏自负。"
            : "这里展示的是代理 AI 教学盘的运行记录, 仅供学习交流, 不构成任何投资建议, 过去的盈利不代表将来。本软件不提供任何跟单功能, 不会根据教学盘的动作在你的账户上下单、平仓或改止损。你的交易由你自己独立判断, 盈亏自负。");
    public IRelayCommand OpenCopySettingsCommand => _openCopySettings ??= new RelayCommand(OpenCopySettings);
    public IRelayCommand ToggleCopyPauseCommand => _toggleCopyPause ??= new RelayCommand(ToggleCopyPause);      // ▶/⏸ 也是开关 — 关就是暂停
    public IRelayCommand CopyOffCommand => _copyOff ??= new RelayCommand(() => CopyOffAsync(Wording("你关闭了跟单", "你关闭了策略")));              // 关就是彻底关了
    public bool CopyTodayVisible => _copy.Enabled && !CopyStrat;
    public bool CopyListVisible => !CopyStrat;                              // 跟单明细列表 (策略不逐笔记)
    public string CopySettingsTip => Wording("手数倍数 / 单笔上限 / 同时上限 / 每日最多亏 / 止损止盈 / 品种对应",
                                        "手数 / 同时上限 / 每日最多亏 / 止损止盈 / 品种对应");
    public string CopyTitle => Wording("🔁 我的跟单", "🔁 我的策略");
    public string CopySettingsLabel => Wording("跟单设置", "策略设置");
    public string CopyOffLabel => Wording("关闭跟单", "关闭策略");
    public string CopyPauseTip => Wording("暂停 = 不开新单, 已有的仓照常跟平仓 / 改止损",
                                     "暂停 = 不开新单, 已有的仓照常同步平仓 / 改止损");
    private static string CopyStorePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorneTra", "copy.json");
    private void CopyLoad(long account)
    {
        // The same account keeps its in-memory state, and no file read happens.
        if (account == _copyAccount) return;
        _copyAccount = account;
        try
        {
            // The file holds all accounts, keyed by login as a string. A missing file or bad JSON
            // gives a fresh CopyStore.
            var all = JsonSerializer.Deserialize<Dictionary<string, CopyStore>>(File.ReadAllText(CopyStorePath)) ?? new();
            _copy = all.TryGetValue(account.ToString(), out var s) ? s : new CopyStore();
        }
        catch { _copy = new CopyStore(); }
        // System.Text.Json builds the dictionary with the default comparer. Rebuilding it makes
        // symbol lookups ignore case.
        _copy.SymbolMap = new Dictionary<string, string>(_copy.SymbolMap, StringComparer.OrdinalIgnoreCase);
        RefreshCopyUi();
    }
    private void CopySave()
    {
        if (_copyAccount <= 0) return;
        try
        {
            Dictionary<string, CopyStore> all;
            // The file is read again so entries for other accounts are kept. Only this account's
            // entry is replaced.
            try { all = JsonSerializer.Deserialize<Dictionary<string, CopyStore>>(File.ReadAllText(CopyStorePath)) ?? new(); }
            catch { all = new(); }
            all[_copyAccount.ToString()] = _copy;
            Directory.CreateDirectory(Path.GetDirectoryName(CopyStorePath)!);
            File.WriteAllText(CopyStorePath, JsonSerializer.Serialize(all, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
    private void RefreshCopyUi()
    {
        // All these properties derive from _copy and _copyAllowedNow, so each one is re-announced
        // after any change to them.
        foreach (var p in new[] { nameof(CopyVisible), nameof(CopyEnabled), nameof(CopyPaused), nameof(CopyPauseLabel),
            nameof(CopyStatusText), nameof(CopyTodayText), nameof(TeacherDeclHeader), nameof(TeacherDeclText),
            nameof(CopyTitle), nameof(CopySettingsLabel), nameof(CopyOffLabel), nameof(CopyPauseTip),
            nameof(CopyTodayVisible), nameof(CopyListVisible), nameof(CopySettingsTip) })
            OnPropertyChanged(p);
        // The list is rebuilt from scratch. Under strategy wording it stays empty.
        CopyFollows.Clear();
        if (CopyStrat) return;
        // Shows the 50 follows with the highest EventId, newest first.
        foreach (var kv in _copy.Follows.OrderByDescending(x => x.Value.EventId).Take(50))
        {
            var f = kv.Value;
            var dir = f.Direction == "buy" ? "Buy" : f.Direction == "sell" ? "Sell" : f.Direction;
            var symText = string.IsNullOrEmpty(f.LocalSymbol) || f.LocalSymbol == f.Symbol ? f.Symbol : $"{f.Symbol}→{f.LocalSymbol}";
            var (st, col) = f.Status switch
            {
                "open" => ("持仓中", "#19C2FF"),
                "pending" => ("下单中", "#FFC107"),
                "closing" => ("平仓中", "#FFC107"),
                "closed" => ("已平", f.Profit >= 0 ? "#8BC34A" : "#FF7A7A"),
                "failed" => (Wording("没跟上", "未开"), "#FF7A7A"),
                _ => (f.Status, "#3A404C")
            };
            // For a "yyyy-MM-dd HH:mm…" timestamp this keeps "MM-dd HH:mm", dropping the year and
            // the seconds.
            var time = string.IsNullOrEmpty(f.OpenedAt) ? "" : (f.OpenedAt.Length >= 16 ? f.OpenedAt.Substring(5, 11) : f.OpenedAt);
            CopyFollows.Add(new CopyFollowItem
            {
                Ref = kv.Key,
                Time = time,
                Text = $"{dir} {symText} {f.Lots:0.00} 手" + (f.Price > 0 ? $" @ {f.Price}" : "")
                       + (string.IsNullOrEmpty(f.Note) ? "" : " · " + CopyWords(f.Note)),
                StatusLabel = st,
                StatusColor = col,
                ProfitText = f.Status == "closed" ? (f.Profit >= 0 ? "+" : "") + f.Profit.ToString("0.00") : "",
                ProfitColor = f.Profit >= 0 ? "#8BC34A" : "#FF7A7A"
            });
        }
    }
    private void CopySyncWording(LicenseCheckService.TeacherInfo? t)
    {
        // Null or self teacher info leaves the stored wording unchanged.
        if (t == null || t.IsSelf) return;
        // Any value other than "strategy" is stored as "", which selects copy wording.
        var want = t.CopyWording == "strategy" ? "strategy" : "";
        if ((_copy.Wording ?? "") != want) { _copy.Wording = want; CopySave(); }
    }
    private void CopyOnTeacher(long account, LicenseCheckService.TeacherInfo? t)
    {
        // Loads first, so every check below acts on this account's store.
        CopyLoad(account);
        _copyAllowedNow = t != null && !t.IsSelf && t.CopyAllowed;
        _copyTeacherTitle = t?.Title ?? "";
        CopySyncWording(t);
        // The first teacher seen while enabled is recorded. A different id later clears the chosen
        // symbols, resets the id, tells the server in the background and shows a warning.
        if (_copy.Enabled && t != null && !t.IsSelf && t.Id > 0)
        {
            if (_copy.TeacherId == 0) { _copy.TeacherId = t.Id; CopySave(); }
            else if (_copy.TeacherId != t.Id)
            {
                _copy.Symbols.Clear();                      // 代理调整/换教学盘 → 旧勾选别套到新教学盘
                _copy.TeacherId = 0; CopySave();
                _ = Task.Run(async () =>
                {
                    // Fire-and-forget call. Errors are swallowed, and local state is already
                    // cleared.
                    try { await LicenseCheckService.CopySetAsync(account, "", false); } catch { }
                });
                Toast(Wording("教学盘换了 (代理调整或原教学盘停用), 跟单已关闭。原来跟的仓不会自动平, 请自己处理; 要跟新教学盘请重新勾品种。",
                         "教学盘换了 (代理调整或原教学盘停用), 策略已关闭。原来开的仓不会自动平, 请自己处理; 要用新教学盘请重新勾品种。"), "#FFC107");
            }
        }
        // Withdrawn permission clears the chosen symbols. Open positions are left for the user to
        // handle.
        if (_copy.Enabled && t != null && !t.IsSelf && !t.CopyAllowed)
        {
            _copy.Symbols.Clear();
            CopySave();
            Toast(Wording("教学盘的跟单已被关闭 (代理或平台), 已停止跟单。已开的仓不会自动平, 请自己处理。",
                     "教学盘的策略已被关闭 (代理或平台), 已停止。已开的仓不会自动平, 请自己处理。"), "#FFC107");
        }
        // 策略档案: 默认手数由你自己定 (代理没教过)。开启时若没手动设过就给 0.01 起步 — 每单固定你的手数。
        if (CopyStrat && _copy.Enabled && _copy.FixedLots <= 0 && t != null && !t.IsSelf)
        {
            // Runs once: afterwards FixedLots is above 0, so later calls skip this block.
            _copy.FixedLots = 0.01;
            CopySave();
            Toast("手数改成由你自己设: 以后每单按固定手数开, 现在是 0.01 手, 可在「策略设置」里改。", "#FFC107");
        }
        // Pushes the final state to the UI whether or not any branch above ran.
        RefreshCopyUi();
    }
}
