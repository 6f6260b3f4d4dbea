/*
 * Drives the main window's status display. The constructor subscribes to bridge events and loads
 * the config. It then starts a two-second screenshot poll and two delayed background checks, and
 * finally starts the update, cloud-sync, license and teacher-feed loops. Each status push from the
 * EA arrives in OnStatusUpdated, which replaces Status, raises change notifications for every
 * derived dashboard property so bindings re-read them, and runs the per-status hooks. The AI-2 and
 * AI-3 card properties are computed from Status and IsConnected by checks in a fixed order.
 * Screenshots are decoded once per distinct relative path; a multi-timeframe grid is tried first,
 * then a single frame.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using AITradeController.Models;
using AITradeController.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AITradeController.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        // 截图路径绑定到 TextBlock: 用 ObservableProperty 通知 UI 刷新
        [ObservableProperty] private string _latestScreenshotPath = "";
        /// <summary>
        /// Holds the absolute path of the single-frame screenshot on display; it is set only after
        /// a successful decode.
        /// </summary>
        [ObservableProperty] private string _latestScreenshotFile = "";   // 右键菜单用
        /// <summary>
        /// Relative path of the last screenshot that loaded or was shown as a grid.
        /// TryLoadScreenshot compares against it so the same file is not decoded again on every
        /// timer tick and status push. Failed loads leave it unchanged, so they are retried.
        /// </summary>
        private string _lastLoadedScreenshot = "";

        [ObservableProperty] private string _cloudSyncText = "";
        private Dictionary<string, string> _cloudHashes = new();
        private CopyStore _copy = new();
        private string _copyTeacherTitle = "";
        private DateTime _copyLastOfflineToast = DateTime.MinValue;
        public ObservableCollection<CopyFollowItem> CopyFollows { get; } = new();

        // ViewModel 内容属性
        [ObservableProperty] private EAStatus _status = new();
        [ObservableProperty] private EAConfig _config = new();
        [ObservableProperty] private string _connectionText = "未连接";
        [ObservableProperty] private string _lastHeartbeatText = "--";
        [ObservableProperty] private string _bridgePath = "";

        public string PendingStudioWizard { get; set; } = "";

        [ObservableProperty] private string _currentPageId = "dashboard";
        [ObservableProperty] private string _toastMessage = "";
        // C# 侧只记最近一次通知过的建议 seq
        private int _lastNotifiedSuggestionSeq = -1;

        // Teacher 事件流相关
        private HashSet<string> _teacherSymbolFilter = new(StringComparer.OrdinalIgnoreCase);

        [ObservableProperty] private string _updateBadgeText = ""; // 版本更新角标文字
        [ObservableProperty] private string _updateStatusText = "尚未检查"; // 检查更新页状态文字

        /// <summary>
        /// Captured once when the view model is constructed; readonly, so it marks the start of
        /// this process's session.
        /// </summary>
        private readonly DateTime _licenseSessionStart = DateTime.Now;

        public MainViewModel(BridgeService bridge)
        {
            // The handlers are attached before _bridge.Start() further down, so events raised as
            // soon as the bridge starts reach this view model.
            _bridge = bridge;
            // Writes the backing field directly, which sets the initial value without raising
            // PropertyChanged during construction.
            _bridgePath = bridge.BridgeDir;
            _bridge.StatusUpdated += OnStatusUpdated;
            _bridge.AILogAppended += OnAILogAppended;
            _bridge.ConnectionChanged += OnConnectionChanged;
            _bridge.CommandQueued += OnCommandQueued;

            // The archive is created and started before the config load because SnapshotPrompts
            // below needs it.
            _archive = new DecisionArchiveService(bridge);
            _archive.Start();

            try
            {
                Config = _bridge.LoadConfig();
            }
            catch (Exception ex)
            {
                // 加载失败时载入默认值, 仅为避免界面报错
                Config = new EAConfig();
                // This flag later blocks both the prompt snapshot and the template-driven
                // SaveConfigAsync, so the in-memory defaults are never written back in place of
                // the config that failed to load.
                ConfigLoadFailed = true;
                _configLoadError = ex.Message;
            }
            // Applied to whichever config ended up in use, whether it was loaded or the default.
            EnforceFreeEditionLimits(Config);
            if (!ConfigLoadFailed)
                _archive.SnapshotPrompts(Config);
            // Exceptions from starting the bridge are swallowed so construction still finishes and
            // the window can open.
            try { _bridge.Start(); } catch { }

            // The timer is created on the UI thread, so ScanLatestScreenshot runs on the
            // dispatcher. The direct call after Start fills the view immediately instead of
            // waiting for the first two-second tick.
            _screenshotScanTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _screenshotScanTimer.Tick += (_, _) => ScanLatestScreenshot();
            _screenshotScanTimer.Start();
            ScanLatestScreenshot();

            // 网络准备度检测 (延迟 12 秒)
            _ = Task.Run(async () =>
            {
                // Config is read only after the delay, so the relay URL in use at that moment is
                // checked, not the one seen at construction.
                await Task.Delay(12000);
                var relay = Config?.Relay?.BaseUrl;
                if (string.IsNullOrEmpty(relay)) return;  // 没填中转地址, 跳过
                // Marshals to the UI thread so that ShowToast, passed as the callback, touches
                // bound properties on the dispatcher.
                await Application.Current.Dispatcher.InvokeAsync(async () =>
                {
                    await NetworkFixService.StartupCheckAsync(relay, ShowToast);
                });
            });

            // 启动 15 秒后自检并补装图表模板用到的指标
            _ = Task.Run(async () =>
            {
                await Task.Delay(15000);
                var dir = CurrentMT5DataDir;
                var cm = Config?.MultiTF?.CustomMap ?? "";
                // Skips the whole self-check when the MT5 data directory is unknown or the custom
                // map is empty.
                if (string.IsNullOrEmpty(dir) || cm.Length == 0) return;
                try
                {
                    // Runs only in custom-map template mode with a successfully loaded config. It
                    // saves the config only when the rebuilt AI indicator spec differs from the
                    // stored one, and a null stored spec counts as empty. Any failure here is
                    // swallowed so the healing step below still runs.
                    if (!ConfigLoadFailed && Config.MultiTF.Template == "TPL_CUSTOM_MAP")
                    {
                        var expAi = BuiltInSystemService.BuildAiIndicatorSpec(dir, cm);
                        if (expAi != (Config.MultiTF.AiIndicators ?? "")) await _bridge.SaveConfigAsync(Config);
                    }
                }
                catch { }
                List<(string name, bool added, string reason)> healed;
                // A failed heal ends the task silently; an empty result means nothing was
                // installed or attempted, so no toast is shown.
                try { healed = BuiltInSystemService.HealTemplateIndicators(dir, cm); }
                catch { return; }
                if (healed.Count == 0) return;
                // For example, entries ("A", added) and ("B", not added) produce "✓ A; ✗ B".
                var msg = string.Join("; ", healed.Select(h => (h.added ? "✓ " : "✗ ") + h.name));
                await Application.Current.Dispatcher.InvokeAsync(() => ShowToast("已补装图表模板用到的 AI 读图指标: " + msg));
            });

            StartUpdateScheduler(); // 版本更新检查节拍
            StartCloudSync();
            StartLicenseCheck();
            StartTeacherFeed();
        }

        /// <summary>
        /// The checks run in a fixed order: connection, edition, EA authorization, server denial,
        /// grace period, then the remaining days. With 7 or fewer days left the text asks for
        /// renewal (5 days gives the ⏰ line), while 8 days gives the plain ✅ line.
        /// </summary>
        public string AuthStatusText
        {
            get
            {
                if (!IsConnected)
                {
                    return AgentMigration.LegacyEaAlive(_bridge.BridgeDir)
                        ? "● 图表上还是旧版 EA: 请把 lornetra.com-C3 重新拖到图表上"
                        : "● EA 离线 (只读模式)";
                }
                if (IsFreeEdition)
                {
                    return "🆓 免费看盘版 · 无需授权 · AI 只给建议不下单";
                }
                if (!IsEAAuthorized)
                {
                    return "❌ 未授权 - 请联系你的代理";
                }
                if (ServerAuthDenied)
                {
                    return "❌ 授权核验未通过 · " + ServerAuthDeniedReason;
                }
                if (AuthInGrace)
                {
                    return $"⛔ 授权已到期 · 宽限剩 {Status?.Auth?.GraceDaysLeft ?? 0} 天 (只管持仓不开新单) · 请续费";
                }
                if (AuthDaysLeft <= 7)
                {
                    return $"⏰ 授权剩余 {AuthDaysLeft} 天 · 请续费";
                }
                return $"✅ 授权剩余 {AuthDaysLeft} 天";
            }
        }

        /// <summary>
        /// Uses different thresholds from AuthStatusText: red for server denial, grace, or 3 or
        /// fewer days; orange up to 30 days; gold above that. So 5 days shows the renewal text on
        /// an orange brush. A new brush is allocated on every read.
        /// </summary>
        public Brush AuthStatusBrush
        {
            get
            {
                if (!IsConnected)
                {
                    return new SolidColorBrush(Color.FromRgb(158, 158, 158)); // 灰: 未连接
                }
                if (IsFreeEdition)
                {
                    return new SolidColorBrush(Color.FromRgb(255, 215, 0)); // 金色: 免费看盘版
                }
                if (!IsEAAuthorized)
                {
                    return new SolidColorBrush(Color.FromRgb(244, 67, 54)); // 红
                }
                if (ServerAuthDenied || AuthInGrace || AuthDaysLeft <= 3)
                {
                    return new SolidColorBrush(Color.FromRgb(244, 67, 54)); // 红
                }
                if (AuthDaysLeft <= 30)
                {
                    return new SolidColorBrush(Color.FromRgb(255, 152, 0)); // 橙
                }
                return new SolidColorBrush(Color.FromRgb(255, 215, 0)); // 金
            }
        }

        public bool IsFreeEdition => false;
        public bool IsProEdition => true;
        /// <summary>
        /// Falls back to a fresh empty SuggestionInfo, so bindings and HasSuggestion never see
        /// null.
        /// </summary>
        public SuggestionInfo Suggestion => Status?.Suggestion ?? new SuggestionInfo();
        public bool HasSuggestion => Suggestion.HasSuggestion;
        /// <summary>
        /// True only when connected and the EA has reported a version, and its IsFreeEA flag
        /// differs from this console's IsFreeEdition.
        /// </summary>
        public bool EditionMismatch =>
            IsConnected && Status != null && !string.IsNullOrEmpty(Status.EaVersion) &&
            Status.IsFreeEA != IsFreeEdition;

        public string EditionMismatchText => (Status?.IsFreeEA ?? false)
            ? "当前连接的是【免费看盘版 EA】, 请使用免费版控制台 (AITradeController-Free.exe)"
            : "当前连接的是【付费全自动版 EA】, 请使用付费版控制台 (AITradeController.exe)";

        /// <summary>
        /// The first sequence number seen is only recorded, so a suggestion already present at
        /// startup is not announced. After that only a strictly larger seq triggers a toast. For
        /// example: first 12 is recorded silently, 12 again does nothing, 14 toasts and is stored,
        /// and a later 13 is ignored.
        /// </summary>
        private void CheckNewSuggestion(EAStatus s)
        {
            if (!IsFreeEdition || s?.Suggestion == null) return;
            var seq = s.Suggestion.Seq;
            if (_lastNotifiedSuggestionSeq < 0)
            {
                _lastNotifiedSuggestionSeq = seq; // 首次只记录, 不弹
                return;
            }
            if (seq <= _lastNotifiedSuggestionSeq) return;
            _lastNotifiedSuggestionSeq = seq;

            var sg = s.Suggestion;
            if (sg.IsRejected)
                ShowToast($"🛑 AI-2 否决了 AI-1 的{sg.DirectionCn}意图 (#{sg.Seq})");
            else
                ShowToast($"📢 新建议 #{sg.Seq}: {sg.DirectionCn} {sg.Symbol} @ {sg.Entry}  止损 {sg.Sl}  止盈 {sg.Tp}");

            try
            {
                // Sound plays unless Notify.Sound is explicitly false; a null Config or Notify
                // counts as enabled.
                if (Config?.Notify?.Sound != false)
                {
                    if (sg.IsRejected)
                        System.Media.SystemSounds.Hand.Play();
                    else
                        System.Media.SystemSounds.Exclamation.Play();
                }
                // FlashWindow is called only when the main window exists and is not the active
                // window.
                var w = Application.Current?.MainWindow;
                if (w != null && !w.IsActive)
                    FlashWindow(new System.Windows.Interop.WindowInteropHelper(w).Handle, true);
            }
            catch { }
        }

        [RelayCommand]
        private void CopySuggestion()
        {
            try
            {
                var text = Suggestion.ToShareText();
                // An empty share text is reported with a toast and nothing is put on the
                // clipboard.
                if (string.IsNullOrEmpty(text)) { ShowToast("还没有建议可复制"); return; }
                Clipboard.SetText(text);
                ShowToast("✅ 建议已复制, 可直接粘贴到群/笔记");
            }
            catch (Exception ex) { ShowToast("复制失败: " + ex.Message); }
        }

        /// <summary>
        /// The command is enabled only while CanSendCommand is true; RaiseAuthDerivedChanged raises
        /// that property on each status push.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanSendCommand))]
        private async Task ClearSuggestionLinesAsync()
        {
            await _bridge.SendCommandAsync("clear_suggestion");
            ShowToast("已请求清除图表上的建议线");
        }

        [RelayCommand]
        private void OpenUpgrade() => OpenUrl("https://lornetra.com/download.php?from=free");

        /// <summary>MT5 当前账户号 (EA 状态里报出来的)</summary>
        public string MT5AccountText =>
            Status?.Account?.Login is > 0 ? Status.Account.Login.ToString() : "(等待 MT5 报告账号)";

        /// <summary>去掉状态文字前面的跳过前缀 "- " / "-"</summary>
        private static string CleanStatus(string? s)
        {
            // Examples: "- HOLD" becomes "HOLD", "-  x" becomes "x", and null becomes "".
            s = (s ?? "").Trim();
            if (s.StartsWith("- ")) s = s[2..];
            else if (s.StartsWith("-")) s = s[1..].TrimStart();
            return s;
        }

        /// <summary>"2026-07-29T14:32:11+08:00" → "14:32"; 解析不了就原样截断</summary>
        private static string HHmm(string? iso)
        {
            if (string.IsNullOrWhiteSpace(iso)) return "";
            // When parsing succeeds the clock time of the parsed offset is printed. Otherwise a
            // string of 16 or more characters yields characters 11 to 15, the hour-minute slot of
            // a "yyyy-MM-ddTHH:mm" layout, and shorter strings come back unchanged.
            if (DateTimeOffset.TryParse(iso, out var t)) return t.ToString("HH:mm");
            return iso.Length >= 16 ? iso.Substring(11, 5) : iso;
        }

        // 卡片标题用色 (界面已用的那套灰 / 琥珀 / 绿 / 红 / 紫)
        private static readonly Brush BrGrey = new SolidColorBrush(Color.FromRgb(158, 158, 158));
        /// <summary>
        /// Shared static brushes reused by every card property, unlike the auth brushes, which are
        /// allocated on each read.
        /// </summary>
        private static readonly Brush BrAmber = new SolidColorBrush(Color.FromRgb(0xFF, 0xC1, 0x07));
        private static readonly Brush BrGreen = new SolidColorBrush(Color.FromRgb(0x8B, 0xC3, 0x4A));
        private static readonly Brush BrRed = new SolidColorBrush(Color.FromRgb(0xFF, 0x7A, 0x7A));
        private static readonly Brush BrPurple = new SolidColorBrush(Color.FromRgb(0xCD, 0x96, 0xFF));

        private bool Ai2IsVerdict => Status?.Ai2?.Verdict is "APPROVE" or "REJECT";

        /// <summary>
        /// A verdict counts as current only when the status text also begins with a check or cross
        /// mark. A stored verdict whose status has moved on is shown instead as the last verdict by
        /// Ai2LastVerdictText.
        /// </summary>
        private bool Ai2Fresh
        {
            get
            {
                var st = Status?.Ai2?.Status ?? "";
                return Ai2IsVerdict && (st.StartsWith("✅") || st.StartsWith("❌"));
            }
        }

        private bool Ai2Reviewing => (Status?.Ai2?.Status ?? "").StartsWith("🛡");
        private bool Ai2Skipped => (Status?.Ai2?.Status ?? "").TrimStart().StartsWith("-");
        /// <summary>
        /// A missing Ai2 block is not treated as off; only a present block that is disabled, or
        /// whose status contains "已关闭", is.
        /// </summary>
        private bool Ai2Off => Status?.Ai2 is { } o && (!o.Enabled || (o.Status ?? "").Contains("已关闭"));

        /// <summary>
        /// The order of checks decides the headline when several conditions hold at once. Any
        /// status not matched falls back to its cleaned text, and only an empty status shows "待命".
        /// </summary>
        public string Ai2Headline
        {
            get
            {
                if (!IsConnected) return "EA 离线";
                if (Ai2Off) return "审核已关闭";
                if (Ai2Reviewing) return "审核中…";
                if (Ai2Fresh) return Status!.Ai2.Verdict == "APPROVE" ? "APPROVE · 批准开仓" : "REJECT · 否决";
                if (Status?.Ai2?.Verdict == "ERROR") return "审核出错";
                if (Ai2Skipped) return "本轮无需审核";
                var clean = CleanStatus(Status?.Ai2?.Status);
                if (clean != "") return clean;
                return "待命";
            }
        }

        public Brush Ai2HeadlineBrush
        {
            get
            {
                // Off and skipped states go grey before the reviewing check, so a skipped status
                // never turns amber.
                if (!IsConnected || Ai2Off || Ai2Skipped) return BrGrey;
                if (Ai2Reviewing) return BrAmber;
                if (Ai2Fresh) return Status!.Ai2.Verdict == "APPROVE" ? BrGreen : BrRed;
                if (Status?.Ai2?.Verdict == "ERROR") return BrRed;
                return BrGrey;
            }
        }

        public string Ai2Sub
        {
            get
            {
                if (!IsConnected) return "EA 未运行, 显示的是最后一次状态";
                if (Ai2Off) return "AI-1 的开仓信号将直接执行, 不经风控复审 → 建议在「AI 模型」页开启 AI-2";
                if (Ai2Reviewing) return "AI-2 正在复审 AI-1 的开仓信号…";
                if (Ai2Fresh) return ""; // 正文即审核理由
                if (Status?.Ai2?.Verdict == "ERROR") return CleanStatus(Status.Ai2.Status);
                // The skip reason is chosen by text: a direction mismatch in AI-2's status comes
                // first, then low confidence in AI-1's status, and the HOLD explanation is the
                // default.
                if (Ai2Skipped)
                {
                    if (CleanStatus(Status?.Ai2?.Status).Contains("方向不符"))
                        return "AI-1 给出的方向与你的「只做多 / 只做空」设置不符, 信号已忽略";
                    if ((Status?.Ai1?.Status ?? "").Contains("信心不足"))
                        return "AI-1 置信度低于你设置的最低置信度, 没有信号需要审核";
                    return "AI-1 本轮判定观望 (HOLD), 没有开仓信号需要审核";
                }
                return "等待 AI-1 给出开仓信号后审核";
            }
        }

        public string Ai2ReasonText
        {
            // The reason is shown only for a current verdict or an ERROR verdict; otherwise it is
            // blank.
            get { if (!Ai2Fresh && Status?.Ai2?.Verdict != "ERROR") return ""; return Status?.Ai2?.Reason ?? ""; }
        }

        public bool Ai2ShowMeta => Ai2Fresh;

        /// <summary>
        /// Known levels map to fixed labels. Any other non-empty level except "unknown" is shown
        /// raw, for example "extreme" becomes "风险 extreme".
        /// </summary>
        public string Ai2RiskLabel => (Status?.Ai2?.RiskLevel ?? "") switch
        {
            "low" => "风险 低", "high" => "风险 高", "medium" => "风险 中",
            var r when r != "" && r != "unknown" => "风险 " + r,
            _ => ""
        };

        /// <summary>
        /// Every level other than low or high, including an empty one, uses amber.
        /// </summary>
        public Brush Ai2RiskBrush => (Status?.Ai2?.RiskLevel ?? "") switch
        {
            "low" => BrGreen, "high" => BrRed, _ => BrAmber
        };

        public string Ai2TimeText { get { var t = HHmm(Status?.Ai2?.LastAnalysisTime); return t.Length > 0 ? "审核于 " + t : ""; } }
        /// <summary>
        /// Shown only when a verdict exists but is no longer current. For example, verdict REJECT,
        /// analysed at 09:05, risk high gives "上次审核: REJECT · 09:05 · 风险 高", and empty parts drop
        /// their separator.
        /// </summary>
        public string Ai2LastVerdictText => Ai2Fresh || !Ai2IsVerdict ? "" :
            "上次审核: " + Status!.Ai2.Verdict + (HHmm(Status?.Ai2?.LastAnalysisTime) is var t && t != "" ? " · " + t : "") +
            (Ai2RiskLabel is var r && r != "" ? " · " + r : "");

        /// <summary>
        /// Enabled must be true and the status must not contain "未启用"; a null Ai3 block counts as
        /// not enabled.
        /// </summary>
        private bool Ai3On => Status?.Ai3?.Enabled == true && !(Status.Ai3.Status ?? "").Contains("未启用");
        private bool HasPos => Status?.Position?.HasPosition == true;
        private bool Ai3Busy => (Status?.Ai3?.Status ?? "").StartsWith("🔄") || (Status?.Ai3?.Status ?? "").StartsWith("🛡");

        public bool Ai3ShowEnableButton => IsConnected && !Ai3On && !IsFreeEdition;
        /// <summary>
        /// The result block needs a connection, AI-3 enabled, an open position and a non-empty
        /// decision.
        /// </summary>
        public bool Ai3ShowResult => IsConnected && Ai3On && HasPos && !string.IsNullOrEmpty(Status?.Ai3?.Decision);

        public string Ai3Headline
        {
            get
            {
                if (!IsConnected) return "EA 离线";
                if (!Ai3On) return "未启用";
                if (Ai3Busy) return "盯盘分析中…";
                if (!HasPos) return "待命 · 当前无持仓";
                // The decision is matched case-insensitively. An unrecognised decision is shown
                // upper-cased as it is, and Ai3HeadlineBrush gives it purple.
                return (Status?.Ai3?.Decision ?? "").ToUpperInvariant() switch
                {
                    "HOLD" => "继续持有",
                    "CLOSE" => "建议平仓",
                    "TIGHTEN" => "建议收紧止损",
                    "" => "持仓中 · 等待首次检查",
                    var d => d
                };
            }
        }

        public Brush Ai3HeadlineBrush
        {
            get
            {
                if (!IsConnected || !Ai3On) return BrGrey;
                if (Ai3Busy) return BrAmber;
                if (!HasPos) return BrGrey;
                return (Status?.Ai3?.Decision ?? "").ToUpperInvariant() switch
                {
                    "HOLD" => BrGreen, "CLOSE" => BrRed, "TIGHTEN" => BrAmber, _ => BrPurple
                };
            }
        }

        public string Ai3Sub
        {
            get
            {
                if (!IsConnected) return "EA 未运行, 显示的是最后一次状态";
                if (!Ai3On) return IsFreeEdition ? "免费版: 手动开仓后 AI-3 按间隔盯盘, 只给建议不操作"
                                                 : "开启后, 持仓期间每隔几分钟由 AI 复查趋势, 危险时可自动平仓 / 收紧止损 (在「AI 模型」页勾选)";
                if (Ai3Busy) return CleanStatus(Status?.Ai3?.Status);
                if (!HasPos) return "开仓后自动开始按间隔盯盘";
                // Parts are added only when present. For example, confidence 72, last check at
                // 10:15 and status "- 趋势仍在" give "置信度 72%  ·  上次检查 10:15  ·  趋势仍在". A status
                // containing "等待" is dropped, and if every part is missing the result is "".
                var parts = new List<string>();

                var conf = Status?.Ai3?.Confidence ?? 0;
                if (conf > 0) parts.Add($"置信度 {conf}%");
                var last = HHmm(Status?.Ai3?.LastCheckTime);
                if (last != "") parts.Add("上次检查 " + last);
                var sub = CleanStatus(Status?.Ai3?.Status);
                if (sub != "" && !sub.Contains("等待")) parts.Add(sub);
                return string.Join("  ·  ", parts);
            }
        }

        public string Ai3ReasonText => !Ai3ShowResult ? "" : (Status?.Ai3?.Reason ?? "");

        /// <summary>
        /// The card properties are computed and have no notifying setters, so they must be raised
        /// by hand after Status changes. A new card property must be added to this list, or the UI
        /// will keep showing its old value.
        /// </summary>
        private void RaiseDashboardCardsChanged()
        {
            foreach (var p in new[] {
                nameof(Ai2Headline), nameof(Ai2HeadlineBrush), nameof(Ai2Sub), nameof(Ai2ReasonText),
                nameof(Ai2ShowMeta), nameof(Ai2RiskLabel), nameof(Ai2RiskBrush), nameof(Ai2TimeText),
                nameof(Ai2LastVerdictText), nameof(Ai3ShowEnableButton), nameof(Ai3ShowResult),
                nameof(Ai3Headline), nameof(Ai3HeadlineBrush), nameof(Ai3Sub), nameof(Ai3ReasonText) })
                OnPropertyChanged(p);
        }

        /// <summary>
        /// Called from OnStatusUpdated on every push; it also raises the card list so a single call
        /// refreshes everything derived from Status.
        /// </summary>
        private void RaiseAuthDerivedChanged()
        {
            RaiseDashboardCardsChanged();
            OnPropertyChanged(nameof(IsEAAuthorized));
            OnPropertyChanged(nameof(AuthDaysLeft));
            OnPropertyChanged(nameof(IsEAOnline));
            OnPropertyChanged(nameof(CanSendCommand));
            OnPropertyChanged(nameof(AuthStatusText));
            OnPropertyChanged(nameof(AuthStatusBrush));
            OnPropertyChanged(nameof(MT5AccountText));
            OnPropertyChanged(nameof(Suggestion));
            OnPropertyChanged(nameof(HasSuggestion));
            OnPropertyChanged(nameof(EditionMismatch));
            OnPropertyChanged(nameof(EditionMismatchText));
        }

        public string AccountText => Status.Account.Login > 0 ? $"{Status.Account.Login} | {Status.Account.Server}" : "未连接";
        public string BalanceText => $"{Status.Account.Balance:F2} {Status.Account.Currency}";
        public string EquityText => $"{Status.Account.Equity:F2}";
        public string ProfitText => Status.Stats.TodayProfit.ToString("+0.00;-0.00;0.00");

        public DecisionArchiveService Archive => _archive;

        public ObservableCollection<AILogEntry> AILogs { get; } = new();
        public bool ConfigLoadFailed { get; private set; }
        private string _configLoadError = "";

        // 许可证相关
        public string ServerAuthDeniedReason { get; private set; } = "";
        private DateTime _lastExpiryToastAt = DateTime.MinValue;

        // 老师/流派
        public string TeacherTitle { get; private set; } = "";
        public string TeacherSubtitle { get; private set; } = "";
        public string TeacherLiveUrl { get; private set; } = "";
        public string TeacherMode { get; private set; } = "";
        public string TeacherNoTeacherText { get; private set; } = "";
        public string TeacherIntro { get; private set; } = "";
        public string TeacherStyle { get; private set; } = "";
        public string TeacherAgentName { get; private set; } = "";
        public string TeacherAccountMasked { get; private set; } = "";
        public string TeacherDemoText { get; private set; } = "";
        public string TeacherModeText { get; private set; } = "";
        public string TeacherInviteCode { get; private set; } = "";

        // 活动日志相关 (Teacher 事件流)
        public ObservableCollection<TeacherEventItem> TeacherEvents { get; } = new();
        public ObservableCollection<TeacherEventItem> TeacherEventsAll { get; } = new();

        /// <summary>
        /// Prefers the screenshot path reported in the current status. Without one it picks the
        /// most recently written v19_*.png in the Screenshots folder beside the bridge directory.
        /// Errors are swallowed because this runs on the timer every two seconds.
        /// </summary>
        private void ScanLatestScreenshot()
        {
            try
            {
                var ls = Status.LastScreenshot;
                if (!string.IsNullOrEmpty(ls)) { TryLoadScreenshot(ls); return; }
                // Screenshot paths are resolved against the parent of BridgeDir, the same base
                // that TryLoadScreenshot uses.
                var agentDir = Path.GetDirectoryName(_bridge.BridgeDir);
                if (string.IsNullOrEmpty(agentDir)) return;
                var dir = Path.Combine(agentDir, "Screenshots");
                if (!Directory.Exists(dir)) return;
                var di = new DirectoryInfo(dir);
                var latest = di.GetFiles("v19_*.png")
                    .OrderByDescending(f => f.LastWriteTime).FirstOrDefault();
                if (latest == null) return;
                // Built with a forward slash, in the same form as status-reported paths;
                // TryLoadScreenshot converts the separator.
                var rel = "Screenshots/" + latest.Name;
                TryLoadScreenshot(rel);
            }
            catch { }
        }

        private void OnStatusUpdated(object? sender, EAStatus e)
        {
            try
            {
                // Status is assigned first so the derived getters and each hook below read the new
                // snapshot.
                Status = e;
                // A timestamp of 19 or more characters yields characters 11 to 18, the HH:mm:ss
                // slot. For example "yyyy-MM-ddT08:30:15" gives "08:30:15", and a shorter value is
                // shown unchanged.
                LastHeartbeatText = string.IsNullOrEmpty(e.Timestamp)
                    ? "--" : (e.Timestamp.Length >= 19 ? e.Timestamp.Substring(11, 8) : e.Timestamp);
                OnPropertyChanged(nameof(AccountText));
                OnPropertyChanged(nameof(BalanceText));
                OnPropertyChanged(nameof(EquityText));
                OnPropertyChanged(nameof(ProfitText));
                RaiseAuthDerivedChanged();
                MaybeLicenseCheckOnStatus();
                MaybeTeacherFeedOnStatus();
                CopyOnStatus();
                MaybeToastExpiry();
                CheckNewSuggestion(e);
                TryLoadScreenshot(e.LastScreenshot);
            }
            catch { }
        }

        private void TryLoadScreenshot(string? relativePath)
        {
            try
            {
                // An empty path only changes the caption; the image and _lastLoadedScreenshot are
                // left as they were.
                if (string.IsNullOrEmpty(relativePath))
                {
                    LatestScreenshotPath = "(等待截图)";
                    return;
                }
                // Skips all file work when this path already loaded, which is the usual case on
                // repeated ticks.
                if (relativePath == _lastLoadedScreenshot) return;

                var agentDir = Path.GetDirectoryName(_bridge.BridgeDir);
                if (string.IsNullOrEmpty(agentDir)) { LogScreenshot($"filesDir 为空, BridgeDir={_bridge.BridgeDir}"); return; }
                var fullPath = Path.Combine(agentDir, relativePath.Replace('/', Path.DirectorySeparatorChar));
                // A missing file is not recorded in _lastLoadedScreenshot, so it is checked again
                // on the next tick or status push.
                if (!File.Exists(fullPath)) { LatestScreenshotPath = "文件不存在: " + fullPath; LogScreenshot("文件不存在: " + fullPath); return; }

                // 多图模式下拼成网格展示; 失败回落单图显示
                if (TryShowMultiTfGrid(fullPath))
                {
                    // A grid display counts as loaded for the dedupe check, and the single-frame
                    // decode below is skipped.
                    _lastLoadedScreenshot = relativePath;
                    LogScreenshot("✓ 多图模式网格: " + LatestScreenshotPath);
                    return;
                }

                // FileShare.ReadWrite: MT5 写截图时不互斥读
                BitmapFrame frame;
                // FileShare.ReadWrite lets the file be opened while another handle holds it for
                // writing. BitmapCacheOption.OnLoad decodes fully before the stream is disposed,
                // so the frame stays usable after the using block.
                using (var fs = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    var decoder = BitmapDecoder.Create(fs, BitmapCreateOptions.IgnoreColorProfile | BitmapCreateOptions.IgnoreImageCache, BitmapCacheOption.OnLoad);
                    // With no frames the method returns without recording the path, so the file is
                    // tried again later.
                    if (decoder.Frames.Count == 0) return;
                    frame = decoder.Frames[0];
                }
                // Freezing makes the frame read-only and usable from any thread.
                if (frame.CanFreeze) frame.Freeze();

                LatestScreenshot = frame;
                // The size is shown in whole kilobytes by integer division; for example 153600
                // bytes shows as "150 KB".
                LatestScreenshotPath = relativePath + " (" + new FileInfo(fullPath).Length / 1024 + " KB)";
                LatestScreenshotFile = fullPath;   // 右键"复制路径"用
                _lastLoadedScreenshot = relativePath;
                LogScreenshot($"✓ 加载成功: {fullPath} ({frame.PixelWidth}x{frame.PixelHeight})");
            }
            catch (Exception ex)
            {
                // The error is shown and logged, and the path is not recorded, so the same file is
                // retried.
                LatestScreenshotPath = "加载失败: " + ex.Message;
                LogScreenshot($"加载异常: {ex}");
            }
        }

        /// <summary>截图加载的排错日志, 放在程序的「文档」数据目录里。</summary>
        private static string ScreenshotLogPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "CaopanAI", "screenshot_debug.log");

        /// <summary>
        /// Appends one timestamped line, creating the folder when needed. Errors are swallowed so
        /// logging can never interrupt screenshot loading.
        /// </summary>
        private static void LogScreenshot(string msg)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ScreenshotLogPath)!);
                File.AppendAllText(ScreenshotLogPath,
                    $"[{DateTime.Now:HH:mm:ss}] {msg}\n");
            }
            catch { }
        }
    }
}
