/*
 * Turns bridge events, button commands and timer ticks into view-model state, config writes and EA
 * commands. Config saving runs guards, then clamping, then free-edition limits, before the bridge
 * writes config.json and the prompts are archived. License checks start from a 30-minute timer or
 * from a newly seen account. Each check is awaited, then applied on the dispatcher, where it sets
 * the denial flags, retunes the timer, suspends or resumes the handshake, and pauses or resumes
 * the EA. The remaining helpers probe another MT5 bridge folder, show timed toasts, and group
 * multi-timeframe screenshots by write time.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using AITradeController.Models;
using AITradeController.Services;
using AITradeController.Views.Dialogs;
using MaterialDesignThemes.Wpf;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AITradeController.ViewModels;

/// <summary>
/// 主 ViewModel：导航状态 + 连接状态 + 各页面 ViewModel 引用。
/// </summary>
public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// 接收 BridgeService 的新日志事件 — 实时插入到 ObservableCollection
    /// 顶部，超过 500 条截断。
    /// </summary>
    private void OnAILogAppended(object? sender, AILogEntry e)
    {
        // Any exception is swallowed so that one bad entry cannot break the event handler. Only
        // live copy_result entries reach OnCopyResult; replayed ones are just listed.
        try
        {
            if (e.Event == "copy_result" && !e.IsReplay)
                OnCopyResult(e);

            // The newest entry goes to index 0, so trimming from the end drops the oldest. For
            // example, at 501 entries one removal brings the count back to 500.
            AILogs.Insert(0, e);
            while (AILogs.Count > 500)
            {
                AILogs.RemoveAt(AILogs.Count - 1);
            }
            // 顺便更新"最新一条"留作外部感知
            LatestLog = e;
        }
        catch { /* 不让单次异常把 dispatcher 拖死 */ }
    }

    /// <summary>
    /// Each of the six commands below re-queries its CanExecute, so its button state follows the
    /// new connection state without waiting for other UI events.
    /// </summary>
    private void OnConnectionChanged(object? sender, bool e)
    {
        try
        {
            IsConnected = e;
            ConnectionText = e ? "● 已连接" : "● 未连接";
            RaiseAuthDerivedChanged();
            // 重新评估命令按钮可用性
            PauseTradingCommand.NotifyCanExecuteChanged();
            ResumeTradingCommand.NotifyCanExecuteChanged();
            ForceAnalyzeCommand.NotifyCanExecuteChanged();
            EmergencyCloseCommand.NotifyCanExecuteChanged();
            ReloadPromptsCommand.NotifyCanExecuteChanged();
            ClearSuggestionLinesCommand.NotifyCanExecuteChanged();
        }
        catch { /* 同上 */ }
    }

    // ====================================================================
    // 命令
    // ====================================================================

    [RelayCommand]
    private void Navigate(string pageId)
    {
        // Navigating to "teacher" by command changes CurrentPageId first, which can also trigger
        // OnCurrentPageIdChanged, so ClearTeacherUnread may run twice; the clearing must tolerate
        // that.
        CurrentPageId = pageId;
        // 用户打开「EA 记录」页 = 已读: 清脉冲徽标
        if (pageId == "teacher") ClearTeacherUnread();
    }

    // 主窗口的页签直接改 CurrentPageId (不经 NavigateCommand): 打开「EA 记录」页同样算已读
    partial void OnCurrentPageIdChanged(string value)
    {
        // This generated change hook runs only when CurrentPageId takes a new value, so
        // re-selecting the current tab does not clear the badge again.
        if (value == "teacher") ClearTeacherUnread();
    }

    /// <summary>
    /// Guard failures and bridge errors thrown by SaveConfigFromPageAsync are all turned into an
    /// error toast here. An empty fix list means nothing had to be corrected.
    /// </summary>
    [RelayCommand]
    private async Task SaveConfigAsync()
    {
        try
        {
            // Each fix string looks like "分析间隔 0→1", so the warning toast lists the exact
            // corrections that were written.
            var fixes = await SaveConfigFromPageAsync();
            if (fixes.Count == 0)
                ShowToast("✅ 配置已保存,系统将在 1 秒内热加载");
            else
                ShowToast($"⚠ 已保存,但有 {fixes.Count} 项非法数值被自动修正: "
                          + string.Join("; ", fixes));
        }
        catch (Exception ex)
        {
            ShowToast($"❌ 保存失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 把 UI 上所有数值强制钳到安全范围后保存。
    /// 用户在页面上可能填了非法数值（负数、过小、过大），不钳就写进 config.json 会让
    /// EA 以脏数据运行。返回被修正的字段列表，便于提示。
    /// </summary>
    public async Task<List<string>> SaveConfigFromPageAsync()
    {
        // 配置读取失败或服务器授权否决时禁止保存。
        if (ConfigLoadFailed)
            throw new InvalidOperationException(
                "config.json 之前读取失败, 为防止覆盖真实配置已禁止保存。请先点\"重新读取配置\"确认读取成功后再保存。原始错误: " + _configLoadError);
        // The load-failure guard is checked first, so a broken config read is reported even when
        // the license is also denied.
        if (ServerAuthDenied)
            throw new InvalidOperationException("授权核验未通过 (" + ServerAuthDeniedReason + "), 暂时不能保存配置。续费 / 开通: 联系你的代理");

        // Clamping and the free-edition limits both mutate Config in place before the write. What
        // reaches disk is therefore the corrected values, not what the page showed.
        var fixes = ClampConfigValues(Config);
        // 免费版只允许 AI-1:关掉 AI-2 与 AI-3,并封存它们的工具开关(平仓/收紧止损)。
        EnforceFreeEditionLimits(Config);

        // If the save throws, archiving, change notification and cloud sync are all skipped, and
        // the exception reaches the caller.
        await _bridge.SaveConfigAsync(Config);

        // 用户主动点「保存配置」时把当前提示词归档。
        _archive.SnapshotPrompts(Config);

        // The Config reference is unchanged but its fields were rewritten, so this notification
        // makes the bindings re-read the clamped values.
        OnPropertyChanged(nameof(Config));

        // Cloud sync is scheduled only after a successful local save.
        ScheduleCloudSync();

        return fixes;
    }

    /// <summary>免费版的功能围栏:关掉 AI-2/AI-3 的开关与工具开关。
    /// 纯赋值、幂等;正式版直接跳过。</summary>
    private static void EnforceFreeEditionLimits(EAConfig c)
    {
        // The free edition is recognised by AppInfo.FreeOnly being Visible. Any other value leaves
        // the config untouched.
        if (AppInfo.FreeOnly != Visibility.Visible || c is null) return;
        if (c.Ai2 != null) c.Ai2.Enabled = false;
        if (c.Ai3 != null)
        {
            c.Ai3.Enabled     = false;              // AI-3 整体关
            c.Ai3.CanClose    = false;              // 封存平仓工具开关
            c.Ai3.CanTightenSL = false;             // 封存收紧止损工具开关
        }
    }

    /// <summary>把所有数值强制钳到安全范围。返回被修正的字段列表。</summary>
    private static List<string> ClampConfigValues(EAConfig c)
    {
        // Entries are appended in the order the checks below run, so the toast lists corrections
        // in that same order.
        var fixes = new List<string>();
        // 越界时钳到边界、记一条修正并写回
        void Clamp<T>(string name, T value, T min, T max, Action<T> set) where T : IComparable<T>
        {
            // Values below min become min and values above max become max. For example, AI-3
            // MinConfidence 30 with range 50–100 becomes 50 and records "AI-3 置信度门槛 30→50".
            // In-range values return early without writing or recording anything.
            var clamped = value.CompareTo(min) < 0 ? min : value.CompareTo(max) > 0 ? max : value;
            if (clamped.CompareTo(value) == 0) return;
            fixes.Add($"{name} {value}→{clamped}");
            set(clamped);
        }

        if (c.Analysis != null)
        {
            Clamp("分析间隔", c.Analysis.IntervalMinutes, 1, 1440, v => c.Analysis.IntervalMinutes = v);
            Clamp("开仓置信度门槛", c.Analysis.MinConfidence, 0, 100, v => c.Analysis.MinConfidence = v);
            // 0=定时(默认) 1=收盘(整点)；越界贴边。
            Clamp("分析触发方式", c.Analysis.TriggerMode, 0, 1, v => c.Analysis.TriggerMode = v);

            // 收盘触发周期：仅 M1/M5/M15/M30/H1/H4，非法值回退 M15 并记一条修正。
            var tf = (c.Analysis.TriggerTF ?? "").Trim().ToUpperInvariant();
            // The value was trimmed and upper-cased first, so " h1" passes as "H1".
            bool validTf = tf is "M1" or "M5" or "M15" or "M30" or "H1" or "H4";
            if (!validTf)
            {
                // A null or empty TriggerTF is set to M15 silently. Only a non-empty invalid
                // value, such as "D1", produces a fix entry.
                if (!string.IsNullOrEmpty(c.Analysis.TriggerTF))
                    fixes.Add($"收盘触发周期 {c.Analysis.TriggerTF}→M15 (仅 M1/M5/M15/M30/H1/H4)");
                c.Analysis.TriggerTF = "M15";
            }
            else
                c.Analysis.TriggerTF = tf;
        }

        if (c.Ai3 != null)
        {
            Clamp("AI-3 监控间隔", c.Ai3.IntervalMinutes, 1, 1440, v => c.Ai3.IntervalMinutes = v);
            // The AI-3 confidence floor is 50, unlike the 0 floor used for analysis confidence
            // above.
            Clamp("AI-3 置信度门槛", c.Ai3.MinConfidence, 50, 100, v => c.Ai3.MinConfidence = v);
            Clamp("AI-3 保护点数", c.Ai3.ProtectPips, 0, 100000, v => c.Ai3.ProtectPips = v);
            // 持仓最短时间（0=不限制；上限 1440 = 24 小时）。
            Clamp("AI-3 最短持仓", c.Ai3.MinHoldMinutes, 0, 1440,
                  v => c.Ai3.MinHoldMinutes = v);
        }

        if (c.Trading != null)
        {
            // T is inferred as double here, so the integer literal bounds on the next clamp are
            // widened to double as well.
            Clamp("固定手数", c.Trading.LotSize, 0.01, 100.0,
                  v => c.Trading.LotSize = v);
            Clamp("最小盈亏比", c.Trading.MinRiskReward, 0, 100.0,
                  v => c.Trading.MinRiskReward = v);
        }

        if (c.Pending != null)
        {
            Clamp("挂单有效期(分钟)", c.Pending.ExpiryMinutes, 5, 480,
                  v => c.Pending.ExpiryMinutes = v);
            Clamp("挂单最大回踩距离", c.Pending.MaxOffsetPoints, 100, 100000,
                  v => c.Pending.MaxOffsetPoints = v);
        }

        if (c.StopLoss != null)
        {
            Clamp("ATR 周期", c.StopLoss.AtrPeriod, 1, 500,
                  v => c.StopLoss.AtrPeriod = v);
        }

        if (c.Risk != null)
        {
            var r = c.Risk;
            // 0 笔交易会让 EA 一笔都不下 — 自动归一成 99999
            if (r.MaxDailyTrades <= 0) r.MaxDailyTrades = 99999;
            Clamp("每日最大交易次数", r.MaxDailyTrades, 1, 99999, v => r.MaxDailyTrades = v);
            Clamp("每日盈利目标", r.DailyProfitTarget, 0, 1_000_000, v => r.DailyProfitTarget = v);
            Clamp("每日最大亏损", r.DailyMaxLoss,        0, 1_000_000, v => r.DailyMaxLoss        = v);
            // 金额被清零但开关还开着的组合没有意义(盈利目标=0 当场平仓 / 亏损=0 永久禁止交易),
            // 钳位时一并关掉开关
            if (r.EnableDailyProfitTarget && r.DailyProfitTarget <= 0)
            {
                // This check runs after the amount was clamped, so a negative target that became 0
                // also switches the target off. Each switch change adds its own fix entry.
                r.EnableDailyProfitTarget = false;
                fixes.Add("每日盈利目标金额为0→已关闭该开关");
            }
            if (r.EnableDailyMaxLoss && r.DailyMaxLoss <= 0)
            {
                r.EnableDailyMaxLoss = false;
                fixes.Add("每日最大亏损金额为0→已关闭该开关");
            }
            // The trailing distance and partial close volume are capped at 99, while the other
            // percentages may reach 100.
            Clamp("保本触发比例%",      r.SmartBreakEvenPct,     1, 100, v => r.SmartBreakEvenPct     = v);
            Clamp("追踪启动比例%",      r.SmartTrailingStartPct, 1, 100, v => r.SmartTrailingStartPct = v);
            Clamp("追踪距离比例%",      r.SmartTrailingDistPct,  1,  99, v => r.SmartTrailingDistPct  = v);
            Clamp("落袋触发比例%",      r.PartialTPPercent,      1, 100, v => r.PartialTPPercent      = v);
            Clamp("落袋平仓比例%",      r.PartialCloseVolPct,    1,  99, v => r.PartialCloseVolPct    = v);
            // 模式字段 (BreakEvenMode/PartialTPMode = 0金额 1百分比; ExitMode = 0/1/2)。
            Clamp("保本模式",            r.BreakEvenMode,  0, 1, v => r.BreakEvenMode  = v);
            Clamp("落袋模式",            r.PartialTPMode,  0, 1, v => r.PartialTPMode  = v);
            Clamp("离场模式",            r.ExitMode,       0, 2, v => r.ExitMode       = v);

            // 金额触发模式的 USD 阈值: 非负。
            Clamp("保本固定金额",      r.BreakEvenFixedAmount, 0, 1_000_000, v => r.BreakEvenFixedAmount = v);
            Clamp("保本锁定利润",      r.BreakEvenLockProfit,  0, 1_000_000, v => r.BreakEvenLockProfit  = v);
            Clamp("落袋触发金额",      r.PartialTPAmount,      0, 1_000_000, v => r.PartialTPAmount      = v);

            // ATR 追踪倍数: 0.1-10 倍。
            Clamp("ATR 追踪启动倍数", r.TrailAtrStartMult, 0.1, 10.0,
                  v => r.TrailAtrStartMult = v);
            Clamp("ATR 追踪距离倍数", r.TrailAtrDistMult, 0.1, 10.0,
                  v => r.TrailAtrDistMult = v);
        }

        if (c.Screenshot != null)
        {
            // Screenshot sizes are bounded to 320–4096 wide and 240–4096 high. KeepLatest may be
            // 0.
            Clamp("截图宽度", c.Screenshot.CustomWidth, 320, 4096,
                  v => c.Screenshot.CustomWidth = v);
            Clamp("截图高度", c.Screenshot.CustomHeight, 240, 4096,
                  v => c.Screenshot.CustomHeight = v);
            Clamp("截图保留数量", c.Screenshot.KeepLatest, 0, 10000,
                  v => c.Screenshot.KeepLatest = v);
        }

        if (c.MultiTF != null)
        {
            // The stitched multi-timeframe image uses the same size bounds as the single
            // screenshot.
            Clamp("拼图宽度", c.MultiTF.CustomStitchWidth, 320, 4096,
                  v => c.MultiTF.CustomStitchWidth = v);
            Clamp("拼图高度", c.MultiTF.CustomStitchHeight, 240, 4096,
                  v => c.MultiTF.CustomStitchHeight = v);
        }

        if (c.Weekend != null)
        {
            // Friday close time is kept to a valid clock hour (0–23) and minute (0–59).
            Clamp("周五平仓小时", c.Weekend.FridayCloseHour, 0, 23,
                  v => c.Weekend.FridayCloseHour = v);
            Clamp("周五平仓分钟", c.Weekend.FridayCloseMinute, 0, 59,
                  v => c.Weekend.FridayCloseMinute = v);
        }

        if (c.News != null)
        {
            // 新闻过滤分钟数（0=不过滤前/后；上限 1440 = 24 小时）
            Clamp("新闻前屏蔽分钟", c.News.MinutesBefore, 0, 1440,
                  v => c.News.MinutesBefore = v);
            Clamp("新闻后屏蔽分钟", c.News.MinutesAfter, 0, 1440,
                  v => c.News.MinutesAfter = v);
        }

        return fixes;
    }

    [RelayCommand]
    private async Task ReloadConfigAsync()
    {
        try
        {
            // LoadConfig is synchronous. If it throws, Config keeps its previous object and the
            // catch below blocks saving.
            Config = _bridge.LoadConfig();
            // The save block is lifted only after a load succeeds, so a bad file keeps saving
            // disabled across repeated failed reloads.
            if (ConfigLoadFailed)
            {
                // 原本坏着的文件现在读通了, 解除禁止保存的开关。
                ConfigLoadFailed = false;
                _configLoadError = "";
            }
            ShowToast("已重新读取 config.json");
        }
        catch (Exception ex)
        {
            // 失败必须能看到: UI 上最后一份 Config 被保留着, 用户会以为它代表磁盘真相
            // 并据此保存, 那就会把磁盘上的配置静默覆盖。
            ConfigLoadFailed = true;
            // The stored message is appended to the exception that SaveConfigFromPageAsync throws
            // while saving is blocked.
            _configLoadError = ex.Message;
            ShowToast($"❌ 读取 config.json 失败, 已禁止保存以防覆盖: {ex.Message}");
        }
        // Nothing else is awaited in this method. The completed task keeps the async Task shape
        // the command expects.
        await Task.CompletedTask;
    }

    // ====================================================================
    // EA 控制命令
    // ====================================================================

    [RelayCommand(CanExecute = nameof(CanSendCommand))]
    private async Task PauseTradingAsync()
    {
        // The toast confirms only that the command was sent. OnCommandQueued reports separately
        // when the EA has queued it.
        await _bridge.SendCommandAsync("pause_trading");
        ShowToast("⏸ 已发送暂停指令");
    }

    [RelayCommand(CanExecute = nameof(CanSendCommand))]
    private async Task ResumeTradingAsync()
    {
        await _bridge.SendCommandAsync("resume_trading");
        ShowToast("▶ 已发送恢复指令");
    }

    [RelayCommand(CanExecute = nameof(CanSendCommand))]
    private async Task ForceAnalyzeAsync()
    {
        await _bridge.SendCommandAsync("force_analyze");
        ShowToast("📋 已请求 AI-1 立即分析");
    }

    [RelayCommand(CanExecute = nameof(CanSendCommand))]
    private async Task EmergencyCloseAsync()
    {
        // Closing positions and cancelling pending orders needs an explicit Yes. Any other answer
        // sends nothing.
        var r = MessageBox.Show("确定立即关闭当前持仓、并撤销未成交的 AI 挂单吗？",
                                "紧急平仓",
                                MessageBoxButton.YesNo,
                                MessageBoxImage.Warning);
        if (r != MessageBoxResult.Yes) return;
        await _bridge.SendCommandAsync("close_all_positions");
        ShowToast("⛔ 已发送紧急平仓指令 (持仓全平 + 撤挂单)");
    }

    [RelayCommand(CanExecute = nameof(CanSendCommand))]
    private async Task ReloadPromptsAsync()
    {
        await _bridge.SendCommandAsync("reload_prompts");
        ShowToast("🔄 已发送提示词重载指令");
    }

    // ====================================================================
    // MT5 切换
    // ====================================================================

    [RelayCommand]
    private void SwitchMT5()
    {
        try
        {
            var win = new MT5SelectDialog { Owner = Application.Current?.MainWindow };
            // A cancelled dialog, or one closed without a selected instance, ends the switch with
            // no changes.
            if (win.ShowDialog() != true || win.SelectedInstance is null) return;
            var inst = win.SelectedInstance;

            // 切换前探一次授权状态, 防止误点"未运行/未授权"的实例把死的目录绑进 binding.json
            var (pingAlive, pingAuthorized, pingDaysLeft) = ProbeMT5Auth(inst.BridgeDir);
            // A dead or stale target only triggers a warning, and the user may still switch. The
            // authorization prompt below is skipped for the free edition.
            if (!pingAlive)
            {
                var msg = $"目标 MT5 实例尚未运行 EA, 或 EA 还没启动过:\n\n{inst.DisplayName}\n\n" +
                          "切换后控制台会进入【EA 离线 · 只读模式】, 直到该 MT5 上挂载并启动 EA。\n\n" +
                          "确定切换吗?";
                if (MessageBox.Show(msg, "目标 MT5 未挂 EA", MessageBoxButton.YesNo, MessageBoxImage.Warning)
                        != MessageBoxResult.Yes)
                    return;
            }
            else if (!pingAuthorized && !IsFreeEdition)
            {
                var msg = $"目标 MT5 实例上的 EA 未通过授权:\n\n{inst.DisplayName}\n\n" +
                          "请先联系你的代理给该 MT5 账号开通授权后再切换, 否则控制台主功能将被锁定。\n\n" +
                          "仍要切换吗?";
                if (MessageBox.Show(msg, "目标 MT5 未授权", MessageBoxButton.YesNo, MessageBoxImage.Warning)
                        != MessageBoxResult.Yes)
                    return;
            }

            // The binding is saved before asking about a restart, so answering No still applies it
            // at the next launch.
            var binding = MT5BindingStore.FromInstance(inst);
            MT5BindingStore.Save(binding);
            var rr = MessageBox.Show(
                $"已绑定到新的 MT5 实例:\n\n{binding.Label}\n\n需要重启 exe 才能生效,是否立即重启?",
                "切换成功", MessageBoxButton.YesNo, MessageBoxImage.Information);
            if (rr == MessageBoxResult.Yes)
            {
                try
                {
                    // The new process is started before Shutdown, so the restarted exe comes up
                    // with the saved binding.
                    var exe = Environment.ProcessPath;
                    if (!string.IsNullOrEmpty(exe))
                        System.Diagnostics.Process.Start(exe);
                }
                catch { }
                Application.Current?.Shutdown();
            }
            else
            {
                ShowToast($"⚠ 切换将在下次启动时生效");
            }
        }
        catch (Exception ex)
        {
            // Errors from the dialog, the binding store or the message boxes all end up in this
            // box.
            MessageBox.Show($"切换 MT5 失败: {ex.Message}", "错误");
        }
    }

    /// <summary>
    /// 直接读某个 MT5 桥接目录里的 status.json 看 EA 是否在跑、是否授权。
    /// 用于"切换 MT5"时决定要不要弹二次确认 —— 防止用户误选"未启动"
    /// 或超过 24 小时没写过状态的死目录绑进 binding.json。
    /// </summary>
    // (alive, authorized, daysLeft)
    private static (bool Alive, bool Authorized, int DaysLeft) ProbeMT5Auth(string bridgeDir)
    {
        try
        {
            // The tuple is (alive, authorized, daysLeft). Every failure path returns (false,
            // false, 0), which callers treat as not running.
            if (string.IsNullOrEmpty(bridgeDir) || !Directory.Exists(bridgeDir))
                return (false, false, 0);

            var statusPath = Path.Combine(bridgeDir, "status.json");
            if (!File.Exists(statusPath)) return (false, false, 0);

            var fi = new FileInfo(statusPath);
            // A status file last written more than 24 hours ago counts as dead. For example, a
            // write 30 hours ago returns not alive.
            if ((DateTime.Now - fi.LastWriteTime).TotalHours > 24)
                return (false, false, 0);

            // FileShare.ReadWrite 是关键: EA 持有写句柄时 File.ReadAllText 抛 IOException。
            string statusContent;
            // ReadWrite sharing lets the read succeed while the EA still holds the file open for
            // writing.
            using (var fs = new FileStream(statusPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var sr = new StreamReader(fs, System.Text.Encoding.UTF8))
                statusContent = sr.ReadToEnd();

            if (string.IsNullOrWhiteSpace(statusContent))
                return (false, false, 0);

            // Property names are matched without regard to case. Malformed JSON throws and lands
            // in the catch as not alive.
            var status = System.Text.Json.JsonSerializer.Deserialize<EAStatus>(
                statusContent,
                new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            // A parsed status without an Auth block means the EA is running but unauthorized.
            if (status?.Auth == null)
                return (true, false, 0);   // 没有 Auth 块 → 在跑但视为未授权

            return (true, status.Auth.Authorized, status.Auth.DaysLeft);
        }
        catch
        {
            return (false, false, 0);
        }
    }

    [RelayCommand]
    private void OpenBindingFolder()
    {
        try
        {
            // Explorer's /select switch opens the containing folder with the binding file
            // highlighted. The folder must already exist.
            var path = MT5BindingStore.GetBindingFilePath();
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $"/select,\"{path}\"",
                    UseShellExecute = true,
                });
            }
        }
        catch { }
    }

    [RelayCommand]
    private void ClearLogs()
    {
        try
        {
            // Only the in-memory collection is cleared.
            AILogs.Clear();
            ShowToast("✓ 日志已清空 (磁盘文件不影响)");
        }
        catch { }
    }

    /// <summary>在系统默认浏览器中打开任意 URL。</summary>
    [RelayCommand]
    private void OpenUrl(string url)
    {
        try
        {
            // An empty URL does nothing. A launch failure is reported through the toast.
            if (string.IsNullOrEmpty(url)) return;
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName        = url,
                UseShellExecute = true,
            });
            ShowToast($"已打开浏览器: {url}");
        }
        catch (Exception ex)
        {
            ShowToast($"打开链接失败: {ex.Message}");
        }
    }

    // ====================================================================
    // 工具方法
    // ====================================================================

    /// <summary>授权 ≤7 天或已过期(宽限中)时弹一次; 免费版静默, 每 24h 节流。</summary>
    private void MaybeToastExpiry()
    {
        // Nothing is shown for the free edition, while disconnected, while the EA is unauthorized,
        // or while the server check denies access; the denial has its own toast.
        if (IsFreeEdition || !IsConnected || !IsEAAuthorized || ServerAuthDenied) return;
        // Grace always counts as urgent. Otherwise 1–7 remaining days qualify: 5 days is urgent,
        // while 0 or 8 is not.
        var urgent = AuthInGrace || (AuthDaysLeft > 0 && AuthDaysLeft <= 7);
        if (!urgent)                                          return;
        // The timestamp is updated only when a toast is actually shown, so the 24-hour throttle
        // counts from the last shown toast.
        if ((DateTime.Now - _lastExpiryToastAt).TotalHours < 24) return;
        _lastExpiryToastAt = DateTime.Now;
        ShowToast(AuthInGrace
            ? $"⛔ 授权已到期, 宽限还剩 {Status?.Auth?.GraceDaysLeft ?? 0} 天: EA 只管理持仓、不开新单。请联系你的代理续费"
            : $"⏰ 授权还剩 {AuthDaysLeft} 天到期, 请联系你的代理续费");
    }
    /// <summary>
    /// EA 当前轮次还没读到新指令时发的提示: 指令已排队, AI 返回后立即执行。
    /// </summary>
    private void OnCommandQueued(object? sender, string type)
    {
        // Known command types get readable names. An unknown type is shown as its raw string.
        var action = type switch
        {
            "pause_trading"       => "暂停",
            "resume_trading"      => "恢复交易",
            "close_all_positions" => "紧急平仓",
            "force_analyze"       => "立即分析",
            "reload_prompts"      => "重载提示词",
            "reload_ea"           => "重新加载 EA",
            "clear_suggestion"    => "清除建议线",
            _                     => type,
        };
        ShowToast($"⏳ EA 正在等 AI 回复, 「{action}」指令已排队, AI 返回后立即执行");
    }

    /// <summary>
    /// Every call overwrites the current message and schedules its own hide three seconds later.
    /// </summary>
    public void ShowToast(string message)
    {
        ToastMessage = message;
        ToastVisible = true;
        // 3 秒后自动隐藏
        Task.Delay(3000).ContinueWith(_ =>
            Application.Current?.Dispatcher.Invoke(() => ToastVisible = false));
    }

    // ====================================================================
    // 服务器授权核验
    // ====================================================================

    /// <summary>服务器核验判定当前 MT5 账号没有授权(含长时间连不上授权服务器)。</summary>
    public bool ServerAuthDenied { get; private set; }

    /// <summary>服务器明确否决(或回复签名无效)的那一半。</summary>
    public bool ServerAuthHardDenied { get; private set; }

    /// <summary>连不上授权服务器时沿用上次成功核验的时长。</summary>
    private static readonly TimeSpan LicenseOfflineTolerance = TimeSpan.FromHours(24);

    /// <summary>启动每 30 分钟一次的授权核验定时器; 免费版跳过。</summary>
    private void StartLicenseCheck()
    {
        // The free edition never starts the timer, so ApplyLicenseResult's interval change is
        // skipped because _licenseTimer stays null.
        if (IsFreeEdition) return;

        _licenseTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(30) };
        // Tick handlers run on the dispatcher, and RunLicenseCheckAsync's own guard prevents
        // overlapping checks.
        _licenseTimer.Tick += async (_, _) => await RunLicenseCheckAsync();
        _licenseTimer.Start();
    }

    /// <summary>
    /// 读到 status.json 里的新账号号时立即发起一次核验。每个账号只触发一次。
    /// </summary>
    private void MaybeLicenseCheckOnStatus()
    {
        if (IsFreeEdition) return;

        // Login 0 or less means no account is known yet.
        var acc = Status?.Account?.Login ?? 0;
        if (acc <= 0 || acc == _licenseCheckedAccount) return;

        // The account is marked before the check runs, so it is not retried for this account
        // outside the timer, even if the check was skipped as already running.
        _licenseCheckedAccount = acc;
        _ = RunLicenseCheckAsync();
    }

    private async Task RunLicenseCheckAsync()
    {
        var acc = Status?.Account?.Login ?? 0;
        // _licenseCheckRunning prevents overlapping checks. The finally block always clears it,
        // even when the service throws.
        if (acc <= 0 || _licenseCheckRunning) return;
        _licenseCheckRunning = true;
        try
        {
            var result = await LicenseCheckService.CheckAsync(acc);
            // The result is applied through the dispatcher because ApplyLicenseResult touches
            // bound properties, the bridge and the timer.
            await System.Windows.Application.Current.Dispatcher
                .InvokeAsync(() => ApplyLicenseResult(acc, result));
        }
        catch
        {
            // 网络/解析异常当作「这一次没核成」
        }
        finally
        {
            _licenseCheckRunning = false;
        }
    }

    /// <summary>
    /// If the console moved to another account while the check ran, the result is dropped, so one
    /// account's verdict is never applied to another.
    /// </summary>
    private void ApplyLicenseResult(long acc, LicenseCheckService.Result result)
    {
        // 后台线程交来的结果应用到 UI 线程, 期间控制台可能已切到别的账号
        if (Status?.Account?.Login != acc) return;

        bool denied, hardDenied;
        var reason = "";
        switch (result.Outcome)
        {
            // A successful check stores the current time as the account's last OK, which is the
            // baseline for offline tolerance.
            case LicenseCheckService.Outcome.Ok:
                denied = hardDenied = false;
                LicenseCheckService.SaveLastOk(acc, DateTime.Now);
                break;
            case LicenseCheckService.Outcome.Denied:
                denied = hardDenied = true;
                // Unrecognised denial reasons fall back to the generic no-license message.
                reason = result.Reason switch
                {
                    "expired"          => "该账号授权已于 " + result.Expiry + " 到期, 宽限期也已结束",
                    "inactive"         => "该账号的授权已被停用",
                    "machine_mismatch" => "该账号的控制台已绑定在另一台电脑 (或本机电脑名 / Windows 用户名变了), 请联系代理解绑后重试",
                    _                  => "服务器上没有这个 MT5 账号的授权",
                };
                break;
            case LicenseCheckService.Outcome.BadSignature:
                denied = hardDenied = true;
                reason = "授权核验回复被改过, 请关闭抓包 / 代理类软件";
                break;
            // This covers network errors and any other outcome. A hard denial carries over only if
            // the previous one was for this same account.
            default:
                // 网络不可达: 已经有过一次「不在」的判定就硬守住, 绝不因为断网沿用旧准入。
                hardDenied = ServerAuthHardDenied && _licenseHardDeniedAccount == acc;
                // 没有过一次成功核验 → 宽限时长按「本次会话起点」算。
                var lastOk = LicenseCheckService.LoadLastOk(acc);
                var refreshedAt = lastOk ?? _licenseSessionStart;
                // For example, a last OK 30 hours ago exceeds the 24-hour tolerance and gives a
                // soft denial; one 10 hours ago stays allowed. With no stored OK, the session
                // start is the baseline instead.
                denied = hardDenied || DateTime.Now - refreshedAt > LicenseOfflineTolerance;
                reason = hardDenied ? ServerAuthDeniedReason
                    : "超过 24 小时连不上授权服务器 license.example, 请检查网络";
                break;
        }

        // 网络不可达时 5 分钟后重试, 否则 30 分钟一次
        if (_licenseTimer != null)
        {
            // Network errors retry after 5 minutes. Every other outcome returns to 30 minutes.
            _licenseTimer.Interval = result.Outcome == LicenseCheckService.Outcome.NetworkError
                ? TimeSpan.FromMinutes(5)
                : TimeSpan.FromMinutes(30);
        }

        // 判定真发生变化才断/开握手 —— 否则每 30 分钟白握手一次
        var changed = hardDenied != ServerAuthHardDenied;
        ServerAuthDenied = denied;
        ServerAuthHardDenied = hardDenied;
        if (hardDenied) _licenseHardDeniedAccount = acc;
        ServerAuthDeniedReason = denied ? reason : "";
        // The handshake is toggled only on a real change in hard denial. Soft denial never
        // suspends it.
        if (changed) _bridge.SetHandshakeSuspended(hardDenied);

        // 授权被判否决 → 立即让 EA 停止开新单 (复用同一条 pause_trading 指令通路)
        if (hardDenied && (Status is not { } hs || hs.Filters?.TradingPaused != true))
        {
            // The pause is sent when no status is known or trading is not already paused. The flag
            // records that this check caused the pause.
            _licensePausedEa = true;
            _ = _bridge.SendCommandAsync("pause_trading");
        }
        // 授权恢复后, 撤销由核验下达的暂停
        else if (!hardDenied && _licensePausedEa)
        {
            // Trading is resumed only when this check caused the pause, so a pause the user set
            // manually is left alone.
            _licensePausedEa = false;
            if (Status?.Filters?.TradingPaused == true)
                _ = _bridge.SendCommandAsync("resume_trading");
        }

        RaiseAuthDerivedChanged();

        // The toast is shown once per run of denials. The reset below re-arms it after access
        // returns.
        if (denied && !_licenseDeniedToastShown)
        {
            _licenseDeniedToastShown = true;
            ShowToast(hardDenied
                ? $"⛔ 授权核验未通过: {reason}。已暂停 EA 开新单 (已有持仓照常管理)。续费 / 开通: 联系你的代理"
                : $"⚠ {reason}。恢复联网前不能保存配置");
        }
        if (!denied) _licenseDeniedToastShown = false;    // 恢复后若再次否决, 让用户重新看到一次
    }

    /// <summary>timeframe 字符串("M1"、"H1"、"D1"...)换算成分钟数。</summary>
    private static int TfMinutes(string tf)
    {
        // Letters are skipped to get the number. For example, "H4" gives 4 × 60 = 240, and "D1"
        // gives 1440.
        var s = tf.ToUpperInvariant();
        var digits = new string(s.SkipWhile(c => char.IsLetter(c)).ToArray());
        // If there are no digits, n stays 0, so "H" maps to 0 minutes.
        _ = int.TryParse(digits, out var n);                 // 无数字时 n=0, 下面做保底
        // MN is tested before the switch, which would otherwise read it as 'M' and 1 minute. MN1
        // becomes 43200.
        if (s.StartsWith("MN")) return 43200 * Math.Max(1, n);   // MN1 = 30 天 = 43200 分钟
        return s[0] switch
        {
            'M' => n,
            'H' => n * 60,
            'D' => n * 1440,
            'W' => n * 10080,
            _   => n,
        };
    }

    /// <summary>多周期分图的文件名 snap_&lt;TF&gt;_*.png; 第 1 组是周期。</summary>
    private static readonly Regex MultiTfShotName = new(@"^snap_([A-Z]+\d*)_.*\.png$", RegexOptions.IgnoreCase);

    /// <summary>同一批多周期分图的写盘时间跨度上限。</summary>
    private static readonly TimeSpan MultiTfBatchWindow = TimeSpan.FromSeconds(60);

    /// <summary>
    /// 找出与 <paramref name="fullPath"/> 同批次的所有多周期分图。
    /// 批次 = 同目录下、文件名符合 <see cref="MultiTfShotName"/> 的文件，且写入时间
    /// 不晚于选中文件 5 秒、不早于选中文件 <see cref="MultiTfBatchWindow"/>；每个 TF 取最新一张。
    /// 返回按 TF 升序排序的 (tf, fullPath) 列表；非多周期图则返回空。
    /// </summary>
    private static List<(string TF, string FullPath)> FindMultiTfBatch(string fullPath)
    {
        // Files that do not match the snap_TF_ pattern give an empty list, which callers treat as
        // not multi-timeframe.
        var result = new List<(string TF, string FullPath)>();
        if (!MultiTfShotName.IsMatch(Path.GetFileName(fullPath))) return result;
        var dir = Path.GetDirectoryName(fullPath);
        if (string.IsNullOrEmpty(dir)) return result;

        // The pivot is the selected file's write time. The batch window spans from 60 seconds
        // before it to 5 seconds after.
        var pivot = File.GetLastWriteTime(fullPath);

        var byTf = new Dictionary<string, (string Path, DateTime Written)>(StringComparer.OrdinalIgnoreCase);
        // The glob filters files first, and the regex then pulls out the timeframe group. For
        // example, "snap_H1_x.png" yields H1.
        foreach (var fi in new DirectoryInfo(dir).EnumerateFiles("snap_*_*.png"))
        {
            var m = MultiTfShotName.Match(fi.Name);
            if (!m.Success) continue;
            var written = fi.LastWriteTime;
            // 用写盘时间把同一批次的图和其他批次的旧图区分开。
            if (written > pivot.AddSeconds(5) || written < pivot - MultiTfBatchWindow) continue;
            var tf = m.Groups[1].Value.ToUpperInvariant();
            // Within the window, the newest file for each timeframe wins. Timeframes are compared
            // without regard to case.
            if (!byTf.TryGetValue(tf, out var existing) || written > existing.Written)
                byTf[tf] = (fi.FullName, written);
        }

        // Sorting by TfMinutes orders the result by duration, for example M5, M15, H1, rather than
        // alphabetically.
        foreach (var kv in byTf.OrderBy(k => TfMinutes(k.Key)))
            result.Add((kv.Key, kv.Value.Path));
        return result;
    }

    /// <summary>
    /// 解码一张截图 PNG 的首帧并冻结, 便于跨线程使用。
    /// BitmapCacheOption.OnLoad 让解码一次完成, 文件流关闭后仍可用。
    /// 没有帧时返回 null（调用方负责回退）。
    /// </summary>
    private static BitmapFrame? DecodeShot(string path)
    {
        // ReadWrite sharing allows decoding while a writer still holds the file. OnLoad finishes
        // decoding before the stream is disposed.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var dec = BitmapDecoder.Create(fs, BitmapCreateOptions.IgnoreColorProfile | BitmapCreateOptions.IgnoreImageCache, BitmapCacheOption.OnLoad);
        if (dec.Frames.Count == 0) return null;
        var f = dec.Frames[0];
        // A frozen frame can be handed to the UI thread from the thread that decoded it.
        if (f.CanFreeze) f.Freeze();
        return f;
    }
}
