/*
 * Drives the AI teacher picker and the app's self-update checks. The picker fetches the teacher
 * list for the MT5 account and builds a symbol catalogue before showing a dialog. It then applies
 * the alert symbol filter locally at once, and sends any teacher or copy-symbol change to the
 * license service, turning copying off when the teacher changes. Small per-account JSON stores
 * under local app data keep the feed read position and the alert symbols, and each save rewrites
 * the whole file. The scheduler checks for updates at startup and every six hours, sweeps old EA
 * files once, and reruns a self-audit when watched properties change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using AITradeController.Models;
using AITradeController.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AITradeController.ViewModels;

public partial class MainViewModel : ObservableObject
{
    // ---------------- AI static teacher feed (display ↔ EA independent) ----------------

    /// <summary>看 AI 教学趋势: 用浏览器打开 AI 教学 live 页。</summary>
    private void OpenTeacherLive()
    {
        // An empty URL returns silently, with no toast.
        if (string.IsNullOrEmpty(TeacherLiveUrl)) return;
        try
        {
            // UseShellExecute hands the URL to the shell, so the default browser opens it instead
            // of Process.Start trying to run it as an executable.
            Process.Start(new ProcessStartInfo(TeacherLiveUrl) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ShowToast("打开失败: " + ex.Message);
        }
    }

    /// <summary>选 AI 教学: 切换教学盘 / 教学员码 / 关掉, 并设置提醒品种和跟单品种。</summary>
    private async Task OpenTeacherPickerAsync()
    {
        // An account of 0 means no status has arrived from the EA yet.
        var account = Status?.Account?.Login ?? 0;
        if (account <= 0) { ShowToast("还没拿到 MT5 账号 (EA 没连上), 稍后再试"); return; }
        // The flag is set before the first await and cleared in finally, so every early return
        // also releases it.
        if (_teacherPicking) return;                    // 防重入
        _teacherPicking = true;
        try
        {
        var lr = await LicenseCheckService.FetchTeacherListAsync(account);
        if (!lr.Ok) { ShowToast("拿不到教学盘列表: " + lr.Error); return; }
        // 跟单品种来源 = 教学盘挂的交易品种并集; 没给就退回教学动态里见过的品种
        var cat = lr.Teachers.SelectMany(t => SplitSymbols(t.Symbols)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // When no teacher lists symbols, this falls back to symbols seen in the feed history,
        // uppercased and de-duplicated; "eurusd" and "EURUSD" become one "EURUSD".
        if (cat.Count == 0)
            cat = TeacherEventsAll.Where(e => !string.IsNullOrEmpty(e.Ev.Symbol))
                                  .Select(e => e.Ev.Symbol.ToUpperInvariant()).Distinct().OrderBy(x => x).ToList();
        // This runs before _copy.Symbols and _copy.Enabled are read below.
        CopyLoad(account);
        // The current teacher is the one matching CurrentTeacherId, else the default one; it may
        // still be null.
        var cur = lr.Teachers.FirstOrDefault(x => x.Id == lr.CurrentTeacherId)
                  ?? lr.Teachers.FirstOrDefault(x => x.IsDefault);
        // The copy section is offered only for a teacher that allows copying, is not the user's
        // own, and only when the mode is not "none".
        bool copyShown = cur != null && cur.CopyAllowed && !cur.IsSelf && lr.Mode != "none";
        // When the copy section is hidden, initSyms is the same set instance as
        // _teacherSymbolFilter, not a copy of it.
        var initSyms = copyShown ? new HashSet<string>(_copy.Symbols, StringComparer.OrdinalIgnoreCase) : _teacherSymbolFilter;
        // 保存过但介绍里不一定写的品种也给列上打勾
        foreach (var x in (copyShown ? _copy.Symbols.AsEnumerable() : _teacherSymbolFilter.OrderBy(x => x)))
            if (!cat.Contains(x, StringComparer.OrdinalIgnoreCase)) cat.Add(x);
        // Each part of the result (SymbolFilter, Choice, CopySymbols) is applied below only when
        // it is non-null.
        var res = Views.Dialogs.TeacherPickerWindow.Ask(Application.Current?.MainWindow,
            lr.Teachers, lr.CurrentTeacherId, lr.Mode, cat, initSyms, copyShown, cur?.CopyNote ?? "",
            copyShown && cur.CopyWording == "strategy", TeacherAgentBrief);

        // ① 提醒过滤 (查看功能, 即时生效, 不扣授权)
        if (res.SymbolFilter != null)
        {
            // An empty set means alerts for every symbol, as the toast below says.
            _teacherSymbolFilter = new HashSet<string>(res.SymbolFilter, StringComparer.OrdinalIgnoreCase);
            SaveTeacherSymbols(account, _teacherSymbolFilter);
            OnPropertyChanged(nameof(TeacherSymbolFilterText));
            OnPropertyChanged(nameof(TeacherSymbolFilterVisible));
            ShowToast(_teacherSymbolFilter.Count == 0 ? "已改为提醒全部品种"
                      : "只提醒: " + string.Join(", ", _teacherSymbolFilter.OrderBy(x => x)));
        }

        // ② 跟单品种 (授权项 — 要服务端确认, 只对教学盘能用)
        var c = res.Choice;
        bool teacherChanged = false;
        if (c != null)
        {
            var r = await LicenseCheckService.SetTeacherAsync(account, c.Action,
                c.TeacherId, c.Code);
            // A failed change returns here, so copy symbols from the same dialog are not applied.
            if (!r.Ok) { ShowToast("没改成: " + r.Error); return; }
            // A null Teacher (feed turned off or back to the default) counts as a change; for
            // example, cur id 5 and a returned id 7 is a change, while a returned id 5 is not.
            teacherChanged = (r.Teacher == null) || r.Teacher.Id != (cur?.Id ?? 0);
            ShowToast(r.Teacher != null ? "已切换到教学盘: " + r.Teacher.Title
                      : c.Action == "none" ? "已关闭 AI 教学动态" : "已回到代理的默认教学盘");
            // 换了教学盘就关掉原来的跟单 —— 不让跟单品种悄悄指向别人的盘
            if (_copy.Enabled && (r.Teacher == null || r.Teacher.Id != (cur?.Id ?? 0)))
                await CopyOffAsync(Wording("换了教学盘, 跟单已关闭; 要跟新教学盘请重新勾品种",
                                      "换了教学盘, 策略已关闭; 要用新教学盘请重新勾品种"));
            // The feed restarts after every successful change, whatever the action.
            RestartTeacherFeed();
        }
        if (res.CopySymbols != null)
        {
            // Symbols ticked against the old teacher are dropped rather than applied to the new
            // one.
            if (teacherChanged)
            {
                ShowToast(Wording("教学盘已更换, 这次勾的跟单品种没有生效; 请再打开「选 AI 教学」给新教学盘勾品种",
                             "教学盘已更换, 这次勾的品种没有生效; 请再打开「选 AI 教学」给新教学盘勾品种"));
                return;
            }
            await CopySetSymbolsAsync(account, res.CopySymbols, cur);
        }
        }
        catch (Exception ex) { ShowToast("选 AI 教学失败: " + ex.Message); }
        finally { _teacherPicking = false; }
    }

    /// <summary>按账号记下教学动态读到的位置。</summary>
    private static string TeacherStorePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorneTra", "teacher_feed.json");

    /// <summary>
    /// Returns null alike for a missing file, a corrupt file, or an absent account.
    /// </summary>
    private static long? LoadTeacherSince(long account)
    {
        try
        {
            // Keys are the account number written as a decimal string.
            var d = JsonSerializer.Deserialize<Dictionary<string, long>>(File.ReadAllText(TeacherStorePath))
                    ?? new Dictionary<string, long>();
            return d.TryGetValue(account.ToString(), out var v) ? v : null;
        }
        catch { return null; }
    }

    private static void SaveTeacherSince(long account, long id)
    {
        try
        {
            Dictionary<string, long> d;
            // If the existing file can't be parsed, a fresh dictionary replaces it, so entries for
            // other accounts are lost on this write.
            try { d = JsonSerializer.Deserialize<Dictionary<string, long>>(File.ReadAllText(TeacherStorePath))
                      ?? new Dictionary<string, long>(); }
            catch { d = new Dictionary<string, long>(); }
            d[account.ToString()] = id;
            // Creates the folder on first save; any write error is swallowed.
            Directory.CreateDirectory(Path.GetDirectoryName(TeacherStorePath)!);
            File.WriteAllText(TeacherStorePath, JsonSerializer.Serialize(d));
        }
        catch { }
    }

    private static string TeacherSymbolsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorneTra", "teacher_symbols.json");

    /// <summary>
    /// Splits on ASCII and full-width separators; "eurusd，xauusd、 gbpusd" gives EURUSD, XAUUSD,
    /// GBPUSD, and null gives nothing.
    /// </summary>
    private static IEnumerable<string> SplitSymbols(string s) =>
        (s ?? "").Split(new[] { ',', ' ', ';', '，', '、' }, StringSplitOptions.RemoveEmptyEntries)
                 .Select(x => x.Trim().ToUpperInvariant()).Where(x => x.Length > 0);

    private static HashSet<string> LoadTeacherSymbols(long account)
    {
        try
        {
            var d = JsonSerializer.Deserialize<Dictionary<string, List<string>>>(File.ReadAllText(TeacherSymbolsPath))
                    ?? new Dictionary<string, List<string>>();
            // Every path returns a case-insensitive set, empty when nothing is stored or reading
            // fails.
            return d.TryGetValue(account.ToString(), out var v)
                   ? new HashSet<string>(v, StringComparer.OrdinalIgnoreCase) : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
        catch { return new HashSet<string>(StringComparer.OrdinalIgnoreCase); }
    }

    private static void SaveTeacherSymbols(long account, HashSet<string> set)
    {
        try
        {
            Dictionary<string, List<string>> d;
            try { d = JsonSerializer.Deserialize<Dictionary<string, List<string>>>(File.ReadAllText(TeacherSymbolsPath))
                      ?? new Dictionary<string, List<string>>(); }
            catch { d = new Dictionary<string, List<string>>(); }
            // Stored sorted, so the same set always writes the same list.
            d[account.ToString()] = set.OrderBy(x => x).ToList();
            Directory.CreateDirectory(Path.GetDirectoryName(TeacherSymbolsPath)!);
            File.WriteAllText(TeacherSymbolsPath, JsonSerializer.Serialize(d));
        }
        catch { }
    }

    // ---------------- Update (self-update) ----------------

    /// <summary>最近一次更新检查结果 (供更新窗口读取; 为空时更新窗口自己去查)。</summary>
    public UpdateService.UpdateInfo? LatestUpdate { get; private set; }

    /// <summary>
    /// Each call creates new timers and adds another PropertyChanged handler.
    /// </summary>
    private void StartUpdateScheduler()
    {
        // 热替换更新完成后, 清掉暂存目录 (启动时顺便清一次)
        var ur = AITradeController.App.UpdateResult;
        // The staging folder is cleared only after an update attempt, whether it succeeded or
        // failed.
        if (ur == "updated" || ur == "failed") _ = Task.Run(UpdateService.CleanupStagingAsync);
        // The startup check runs on the thread pool; CheckUpdateAsync marshals its UI updates back
        // through the Dispatcher.
        _ = Task.Run(async () =>
        {
            try { await CheckUpdateAsync(silent: true); } catch { /* 开机检查静默失败 */ }
        });
        // A DispatcherTimer ticks on the UI thread, so the periodic check starts there.
        _updateTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(6) };
        _updateTimer.Tick += async (_, _) =>
        {
            try { await CheckUpdateAsync(silent: true); } catch { }
        };
        _updateTimer.Start();

        // 连接/账号就绪后清理一次 MT5 导航器里的旧版本 EA 文件
        var cycle = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        // The 30-second timer never stops; after the first sweep, CleanupOldEaFilesOnce returns at
        // once.
        cycle.Tick += (_, _) => CleanupOldEaFilesOnce();
        cycle.Start();
        // 连接/账号/数据变化时自动自检
        PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(IsConnected) or nameof(CurrentBinding) or nameof(Status)
                or nameof(AiData) or nameof(TeacherMarket) or nameof(TeacherRecommend))
                AuditAndHeal();
        };
    }

    // 自检盯着的数据: AI 数据 / 教学行情 / 教学推荐
    [ObservableProperty] private string _aiData = "";
    [ObservableProperty] private string _teacherMarket = "";
    [ObservableProperty] private string _teacherRecommend = "";

    /// <summary>自检: 连接 / 绑定 / 状态变化时跑, 便宜、可重复; 补上没人启动的修复 (老 EA 还挂在已绑定的桥上就催它重载一次)。</summary>
    private void AuditAndHeal()
    {
        // Without a bridge directory there is nothing to audit.
        var dir = _bridge.BridgeDir;
        if (string.IsNullOrEmpty(dir)) return;
        AgentMigration.KickLegacyEa(dir);
    }

    /// <summary>EA 连上后把 MT5 导航器里的旧版本 EA 文件清掉 (图表上正在跑的不动)。只做一次。</summary>
    private void CleanupOldEaFilesOnce()
    {
        if (_eaCleanupDone) return;
        var eaFile = Status?.EaFile;
        var dataDir = CurrentBinding?.DataDir;
        if (string.IsNullOrEmpty(eaFile) || string.IsNullOrEmpty(dataDir)) return;
        // The flag is set before the background sweep starts, so later ticks never start a second
        // sweep, even if this one throws.
        _eaCleanupDone = true;
        _ = Task.Run(() =>
        {
            try
            {
                var experts = Path.Combine(dataDir, "MQL5", "Experts");
                if (!Directory.Exists(experts)) return;
                // Keeps the EA file reported by the running EA, plus one fixed file name.
                var keep = new[] { eaFile, Path.Combine(experts, "lornetra.com-C3.ex5") };
                var n = UpdateService.CleanupOldEaFiles(experts, keep);
                // The sweep runs off the UI thread, so the toast is invoked through the
                // Dispatcher.
                if (n > 0)
                {
                    // 只弹个 Toast, 不追加主面板日志
                    Application.Current.Dispatcher.Invoke(() => ShowToast($"🧹 已清理 MT5 导航器里 {n} 个旧版本 EA 文件 (图表上正在跑的保留)"));
                }
            }
            catch { /* MT5 可能还占着这些老 .ex5, 下次再试 */ }
        });
    }

    /// <param name="silent">开机/定时检查静默失败; 手动点「检查更新」传 false 会弹消息</param>
    public async Task<UpdateService.UpdateInfo?> CheckUpdateAsync(bool silent)
    {
        try
        {
            var curEa = Status?.EaVersion ?? "";
            // EA 在 status.json 的 account 字段里报; 没报就退回桥里登录的账号
            var acc = Status?.Account?.Login ?? 0;
            // Falls back to the bridge's bound login when the EA reports no account.
            if (acc <= 0) acc = CurrentBinding?.Login ?? 0;
            // Sends an empty system id when the config failed to load.
            var sys = ConfigLoadFailed ? "" : (Config?.Prompts?.AppliedSystemId ?? "");
            // 服务端按账号和所用系统回最新版本
            var info = await UpdateService.CheckAsync(curEa, acc, systemId: sys).ConfigureAwait(false);
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                LatestUpdate = info;
                UpdateAvailable = info.HasAnyUpdate;
                UpdateBadgeText = info.HasAnyUpdate ? "有新版 " + info.LatestVersion : "";
                // Only result code 2004 appends the server's message to the status text.
                UpdateStatusText = info.HasAnyUpdate
                    ? $"发现新版本 {info.LatestVersion} ({info.Released})" + (info.Code == 2004 ? " · " + info.Message : "")
                    : $"已是最新版本 (最后检查 {DateTime.Now:HH:mm})";
                // The "new version" toast appears at most once per run, even though the check
                // repeats every six hours.
                if (info.HasAnyUpdate && !_updateToastShown)
                {
                    _updateToastShown = true;
                    ShowToast("🆕 发现新版本 " + info.LatestVersion + ", 点标题栏「有新版」一键更新");
                }
            });
            return info;
        }
        catch (Exception ex)
        {
            // On failure, LatestUpdate and UpdateAvailable keep their previous values, and only a
            // manual check shows a toast.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                UpdateStatusText = "检查更新失败: " + ex.Message;
                if (!silent) ShowToast("检查更新失败: " + ex.Message);
            });
            return null;
        }
    }

    [RelayCommand]
    private void OpenUpdate()
    {
        try
        {
            // LatestUpdate may be null here; the window then runs its own check.
            var w = new Views.Dialogs.UpdateWindow(this, LatestUpdate)
            {
                Owner = Application.Current.MainWindow
            };
            w.ShowDialog();
        }
        catch (Exception ex)
        {
            ShowToast("打开更新窗口失败: " + ex.Message);
            try
            {
                // Errors are appended, with a timestamp, to a log file in the user's Documents
                // folder, and any failure to write the log is ignored.
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "LorneTra");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "exe_error.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] OpenUpdate:\n{ex}\n\n");
            }
            catch { /* best effort */ }
        }
    }
}
