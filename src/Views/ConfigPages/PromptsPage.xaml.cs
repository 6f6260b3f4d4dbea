/*
 * Gives the user two ways to fill the three AI prompts held in MainViewModel.Config.Prompts: apply
 * a template from an online library, or have an AI draft one prompt from the latest chart
 * screenshot. Each time the page loads or becomes visible, it copies the AI-1 model and the
 * timeframe preset into the generator fields and loads the library manifest if it has not been
 * loaded yet. Selecting a list entry fetches its detail into _selectedLibraryItem. The apply
 * button then backs up the current prompts, overwrites all three, saves and hot-reloads, and
 * restores the old values if the save throws. The generator writes its result into one prompt only
 * and leaves saving to the user.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AITradeController.Models;
using AITradeController.Services;
using AITradeController.ViewModels;

namespace AITradeController.Views.ConfigPages
{
    public partial class PromptsPage : UserControl
    {
        /// <summary>
        /// Both services are created with the page and live as long as it does.
        /// </summary>
        private readonly PromptGeneratorService _genSvc = new PromptGeneratorService();
        private readonly PromptLibraryService _librarySvc = new PromptLibraryService();
        /// <summary>
        /// Holds the full sorted manifest. ApplyLibraryFilter builds the visible list from it, so
        /// changing the risk filter never refetches.
        /// </summary>
        private List<PromptLibraryItem> _allLibraryItems = new();
        /// <summary>
        /// Once true, later Loaded and visibility events skip the fetch. Only RefreshLibrary_Click
        /// and ApplyLibrary_Click clear it.
        /// </summary>
        private bool _libraryLoaded;
        /// <summary>
        /// Guards against overlapping fetches, since both Loaded and IsVisibleChanged call
        /// EnsureLibraryLoadedAsync.
        /// </summary>
        private bool _libraryLoading;
        /// <summary>
        /// Set only when the detail for the current selection has arrived. It is null while a
        /// detail fetch is pending, so Apply cannot use the previous template.
        /// </summary>
        private PromptLibraryItem? _selectedLibraryItem;
        /// <summary>
        /// "all" shows every item. Any other value comes from a RadioButton Tag and is matched
        /// case-insensitively against RiskProfile.
        /// </summary>
        private string _riskFilter = "all";

        public PromptsPage()
        {
            InitializeComponent();
            // After the first successful load, EnsureLibraryLoadedAsync returns at once, so only
            // SyncFromConfig repeats on later events.
            Loaded += async (_, _) => { SyncFromConfig(); await EnsureLibraryLoadedAsync(); };
            IsVisibleChanged += async (_, _) =>
            {
                if (IsVisible)
                {
                    // Runs on every show. The timeframe box is always overwritten with the
                    // config's preset, and the model box whenever AI-1 has a non-blank model.
                    SyncFromConfig();
                    await EnsureLibraryLoadedAsync();
                }
            };
        }

        // ==================== 数据同步 ====================

        private void SyncFromConfig()
        {
            // Does nothing until a MainViewModel with a config is bound.
            if (DataContext is not MainViewModel vm || vm.Config == null) return;

            var model = vm.Config.Ai1?.Model;
            if (!string.IsNullOrWhiteSpace(model))
                CmbGenModel.Text = model;

            // 默认时间周期跟随 EA 当前的周期套餐
            TxtTimeframes.Text = ResolveTimeframes(vm.Config.MultiTF?.Preset, vm.Config.MultiTF?.CustomTimeframes);
        }

        /// <summary>把 EA 的 MultiTF 套餐 / 自定义周期映射成可读的周期串, 给生成提示词页当默认值用</summary>
        private static string ResolveTimeframes(string? preset, string? custom)
        {
            // A null or empty preset and any unknown preset both give "M15, H1, H4". "TF_CUSTOM"
            // returns the custom text as is, or "M15, H1" when it is blank.
            if (string.IsNullOrEmpty(preset)) return "M15, H1, H4";
            return preset switch
            {
                "TF_ULTRA_SHORT" => "M1, M5",
                "TF_SHORT" => "M5, M15",
                "TF_SHORT_PLUS" => "M15, M30",
                "TF_MID_SHORT" => "M5, M15, H1",
                "TF_STANDARD" => "M5, M15, H1, H4",
                "TF_STANDARD_PLUS" => "M15, H1, H4, D1",
                "TF_MID_LONG" => "H1, H4, D1",
                "TF_LONG" => "H4, D1, W1",
                "TF_FULL" => "M5, M15, H1, H4, D1",
                "TF_DUAL_SHORT" => "M5, M15",
                "TF_DUAL_MID" => "M15, H1",
                "TF_DUAL_LONG" => "H1, H4",
                "TF_ONLY_M1" => "M1",
                "TF_ONLY_M5" => "M5",
                "TF_ONLY_M15" => "M15",
                "TF_ONLY_M30" => "M30",
                "TF_ONLY_H1" => "H1",
                "TF_ONLY_H4" => "H4",
                "TF_ONLY_D1" => "D1",
                "TF_CUSTOM" => string.IsNullOrWhiteSpace(custom) ? "M15, H1" : custom!,
                _ => "M15, H1, H4"
            };
        }

        /// <summary>
        /// Fetches the manifest, labels the entry matching the applied set, sorts and filters the
        /// list, then selects an item. That selection triggers the detail fetch in
        /// PromptLibrary_SelectionChanged.
        /// </summary>
        private async Task EnsureLibraryLoadedAsync(bool force = false)
        {
            // force skips only the already-loaded check. A call made while a fetch is running is
            // dropped, even a forced one.
            if (_libraryLoading || (_libraryLoaded && !force)) return;
            _libraryLoading = true;
            // Stays disabled here. Only the detail handler re-enables it, once a selection has
            // full prompts.
            BtnApplyLibrary.IsEnabled = false;
            LblLibraryStatus.Text = "⏳ 正在获取最新模板...";
            LblLibraryStatus.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0xD5, 0x4F));
            try
            {
                var manifest = await _librarySvc.GetManifestAsync();
                var vm = DataContext as MainViewModel;
                var prompts = vm?.Config?.Prompts;
                // Missing config values become empty strings, so an empty id matches only an item
                // whose Id is empty.
                var currentId = prompts?.LibrarySetId ?? "";
                var currentVersion = prompts?.LibraryVersion ?? "";
                var currentHash = prompts?.LibraryContentHash ?? "";
                // Hashes the three prompts as they are now, to compare against the hash recorded
                // when the library set was applied.
                var currentLocalHash = prompts == null ? "" : PromptLibraryService.ComputePromptHash(prompts.Ai1Content, prompts.Ai2Content, prompts.Ai3Content);
                // Counts as modified only when a hash was recorded and the live prompts no longer
                // hash to it. With no recorded hash, it is never modified.
                var localModified = !string.IsNullOrWhiteSpace(currentHash) &&
                                    !string.Equals(currentLocalHash, currentHash, System.StringComparison.OrdinalIgnoreCase);
                foreach (var item in manifest.Items)
                {
                    if (string.Equals(item.Id, currentId, System.StringComparison.OrdinalIgnoreCase))
                    {
                        // Example: recorded hash equals the local hash, but the manifest item
                        // carries a different ContentHash, which gives "有更新". If the local prompts
                        // were edited, "已自定义" wins regardless of the manifest.
                        item.StateLabel = localModified
                            ? "已自定义"
                            : string.Equals(item.ContentHash, currentHash, System.StringComparison.OrdinalIgnoreCase)
                                ? "当前使用"
                                : "有更新";
                        // With no recorded hash, the hash comparison above cannot match a
                        // non-empty ContentHash, so an equal version string is taken as the set in
                        // use instead.
                        if (string.IsNullOrWhiteSpace(currentHash) && string.Equals(item.Version, currentVersion, System.StringComparison.OrdinalIgnoreCase))
                            item.StateLabel = "当前使用";
                    }
                }
                // Sorted by SortOrder, then by name ignoring case, so equal SortOrder values still
                // get a stable order.
                _allLibraryItems = manifest.Items
                    .OrderBy(x => x.SortOrder)
                    .ThenBy(x => x.Name, System.StringComparer.OrdinalIgnoreCase)
                    .ToList();
                ApplyLibraryFilter();
                _libraryLoaded = true;

                // The current-set suffix appears only when a set id is recorded.
                LblLibraryStatus.Text = $"✅ 已加载 {manifest.Count} 套 · 库版本 {manifest.LibraryVersion}"
                    + (string.IsNullOrWhiteSpace(currentId) ? "" : $" · 当前 {currentId} {currentVersion}");
                LblLibraryStatus.Foreground = new SolidColorBrush(Color.FromRgb(0x69, 0xF0, 0xAE));

                // Reselects the applied set if the active risk filter shows it. Otherwise it
                // selects the first visible item, or clears the selection when the list is empty.
                var current = _allLibraryItems.FirstOrDefault(x =>
                    string.Equals(x.Id, currentId, System.StringComparison.OrdinalIgnoreCase));
                if (current != null && (_riskFilter == "all" || string.Equals(current.RiskProfile, _riskFilter, System.StringComparison.OrdinalIgnoreCase)))
                    LstPromptLibrary.SelectedItem = current;
                else
                    LstPromptLibrary.SelectedIndex = LstPromptLibrary.Items.Count > 0 ? 0 : -1;
            }
            catch (System.Exception ex)
            {
                // _libraryLoaded stays false, so the next Loaded or visibility event tries again.
                LblLibraryStatus.Text = "❌ 在线提示词库加载失败: " + ex.Message;
                LblLibraryStatus.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x6B, 0x6B));
            }
            finally
            {
                // Cleared in finally so that a failed fetch does not block later ones.
                _libraryLoading = false;
            }
        }

        private async void RefreshLibrary_Click(object sender, RoutedEventArgs e)
        {
            _libraryLoaded = false;
            await EnsureLibraryLoadedAsync(true);
        }

        private void RiskFilter_Checked(object sender, RoutedEventArgs e)
        {
            // A sender that is not a RadioButton with a string Tag is ignored.
            if (sender is not RadioButton rb || rb.Tag is not string filter) return;
            _riskFilter = filter;
            ApplyLibraryFilter();
        }

        private void ApplyLibraryFilter()
        {
            // Returns while the list control does not exist yet.
            if (LstPromptLibrary == null) return;
            // For "all", the master list itself becomes the ItemsSource. Other filters produce a
            // new list.
            var filtered = _riskFilter == "all"
                ? _allLibraryItems
                : _allLibraryItems.Where(x => string.Equals(x.RiskProfile, _riskFilter, System.StringComparison.OrdinalIgnoreCase)).ToList();
            LstPromptLibrary.ItemsSource = filtered;
            // Picks the first entry only when nothing is selected, so a selection that is already
            // valid is kept.
            if (filtered.Count > 0 && LstPromptLibrary.SelectedIndex < 0)
                LstPromptLibrary.SelectedIndex = 0;
        }

        private async void PromptLibrary_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (LstPromptLibrary.SelectedItem is not PromptLibraryItem summary) return;
            // Clearing these first means the previous template cannot be applied while the new
            // detail loads.
            _selectedLibraryItem = null;
            BtnApplyLibrary.IsEnabled = false;
            TxtLibraryTitle.Text = summary.Name;
            TxtLibraryMeta.Text = summary.MetaLine + " · v" + summary.Version;
            TxtLibraryDescription.Text = "正在加载模板正文...";
            TxtLibraryChangeLog.Text = "";
            TxtLibraryAi1.Text = "";
            TxtLibraryAi2.Text = "";
            TxtLibraryAi3.Text = "";

            try
            {
                var detail = await _librarySvc.GetDetailAsync(summary.Id);
                // The user may have moved to another entry during the await. A late response for
                // an old selection is discarded so it cannot overwrite newer details.
                if (LstPromptLibrary.SelectedItem is not PromptLibraryItem selected ||
                    !string.Equals(selected.Id, summary.Id, System.StringComparison.OrdinalIgnoreCase))
                    return;
                var item = detail.Item;
                _selectedLibraryItem = item;
                TxtLibraryTitle.Text = item.Name + (item.IsExperimental ? "（实验版）" : "");
                TxtLibraryMeta.Text =
                    $"{item.RiskProfileLabel} · {item.CategoryLabel} · {item.Style} · 频率 {item.Frequency} · RR {item.MinRiskReward} · v{item.Version}";
                TxtLibraryDescription.Text = item.Description;
                TxtLibraryChangeLog.Text = "兼容: 单周期 + 多周期 · 契约 " + item.ContractVersion + " · " + item.ChangeLog;
                TxtLibraryAi1.Text = item.Prompts?.Ai1 ?? "";
                TxtLibraryAi2.Text = item.Prompts?.Ai2 ?? "";
                TxtLibraryAi3.Text = item.Prompts?.Ai3 ?? "";
                // Apply is allowed only when all three prompts in the detail are non-blank.
                BtnApplyLibrary.IsEnabled = !string.IsNullOrWhiteSpace(item.Prompts?.Ai1) &&
                                            !string.IsNullOrWhiteSpace(item.Prompts?.Ai2) &&
                                            !string.IsNullOrWhiteSpace(item.Prompts?.Ai3);
            }
            catch (System.Exception ex)
            {
                // _selectedLibraryItem stays null here, and the button stays disabled.
                TxtLibraryDescription.Text = "❌ 模板详情加载失败: " + ex.Message;
            }
        }

        private async void ApplyLibrary_Click(object sender, RoutedEventArgs e)
        {
            // Requires a bound config with prompts and a loaded template detail.
            if (DataContext is not MainViewModel vm || vm.Config?.Prompts == null || _selectedLibraryItem?.Prompts == null) return;
            // Refuses while a position is open, so one position is never monitored by two
            // different AI-3 prompts.
            if (vm.Status.Position.HasPosition)
            {
                MessageBox.Show(
                    "当前存在持仓，禁止中途更换 AI-3 监控提示词。\n请平仓后再一键应用，避免同一持仓前后使用两套监控逻辑。",
                    "有持仓，已阻止更新",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }
            var item = _selectedLibraryItem;
            var warn = item.IsExperimental ? "\n\n⚠ 这是实验版策略，建议先在模拟盘或小仓位测试。" : "";
            if (MessageBox.Show(
                    "确定一键应用【" + item.Name + "】吗？\n\n系统会先备份当前三份提示词，然后覆盖 AI-1 / AI-2 / AI-3 并立即热重载。" + warn,
                    "确认应用提示词模板",
                    MessageBoxButton.YesNo,
                    item.IsExperimental ? MessageBoxImage.Warning : MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            BtnApplyLibrary.IsEnabled = false;
            // Snapshot of every field overwritten below, used by the rollback in the catch block.
            var oldAi1 = vm.Config.Prompts.Ai1Content;
            var oldAi2 = vm.Config.Prompts.Ai2Content;
            var oldAi3 = vm.Config.Prompts.Ai3Content;
            var oldSetId = vm.Config.Prompts.LibrarySetId;
            var oldVersion = vm.Config.Prompts.LibraryVersion;
            var oldHash = vm.Config.Prompts.LibraryContentHash;
            var oldAppliedAt = vm.Config.Prompts.LibraryAppliedAt;
            // True only between the in-memory overwrite and a successful save. The catch block
            // rolls back only in that window.
            var configChanged = false;
            try
            {
                // Backups go under BridgePath/prompt_backups. CreateDirectory is a no-op if the
                // folder already exists.
                var backupDir = Path.Combine(vm.BridgePath, "prompt_backups");
                Directory.CreateDirectory(backupDir);
                // The name is "prompts_", a local yyyyMMdd_HHmmss timestamp, "_", the old set id
                // passed through SafeFilePart, then ".json".
                var backupPath = Path.Combine(backupDir, $"prompts_{System.DateTime.Now:yyyyMMdd_HHmmss}_{SafeFilePart(vm.Config.Prompts.LibrarySetId)}.json");
                var backup = new
                {
                    createdAt = System.DateTime.Now.ToString("O"),
                    librarySetId = vm.Config.Prompts.LibrarySetId,
                    libraryVersion = vm.Config.Prompts.LibraryVersion,
                    ai1 = vm.Config.Prompts.Ai1Content,
                    ai2 = vm.Config.Prompts.Ai2Content,
                    ai3 = vm.Config.Prompts.Ai3Content,
                };
                // Written as UTF-8 without a BOM. If this write throws, configChanged is still
                // false, so the catch only reports the error and the prompts stay unchanged.
                await File.WriteAllTextAsync(backupPath, System.Text.Json.JsonSerializer.Serialize(backup, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));

                vm.Config.Prompts.Ai1Content = item.Prompts.Ai1;
                vm.Config.Prompts.Ai2Content = item.Prompts.Ai2;
                vm.Config.Prompts.Ai3Content = item.Prompts.Ai3;
                vm.Config.Prompts.LibrarySetId = item.Id;
                vm.Config.Prompts.LibraryVersion = item.Version;
                vm.Config.Prompts.LibraryContentHash = item.ContentHash;
                vm.Config.Prompts.LibraryAppliedAt = System.DateTime.Now.ToString("O");
                configChanged = true;
                // If the save throws, the catch block restores the snapshot.
                await vm.SaveConfigFromPageAsync();
                configChanged = false;
                // Reload errors are swallowed so they cannot reach the rollback path after the
                // save succeeded; the box below says whether the reload went out.
                var reloaded = false;
                // When the command cannot execute, reloaded stays false and the message below
                // reports that no reload was sent.
                if (vm.ReloadPromptsCommand.CanExecute(null))
                {
                    try
                    {
                        await vm.ReloadPromptsCommand.ExecuteAsync(null);
                        reloaded = true;
                    }
                    catch
                    {
                    }
                }
                // Setting DataContext to null and back forces every binding on the page to re-read
                // the updated prompt fields.
                var keepDataContext = DataContext;
                DataContext = null;
                DataContext = keepDataContext;
                // Reselects the applied item, which also refetches its detail.
                LstPromptLibrary.SelectedItem = item;
                MessageBox.Show(
                    $"✅ 已应用【{item.Name}】v{item.Version}\n\n" +
                    $"原提示词备份:\n{backupPath}\n\n" + (reloaded ? "EA 已收到热重载指令。" : "热重载指令没有发出, EA 可能还在用旧提示词。"),
                    "应用成功",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                // Reloads the manifest so the state labels reflect the newly recorded hash and
                // version.
                _libraryLoaded = false;
                await EnsureLibraryLoadedAsync(true);
            }
            catch (System.Exception ex)
            {
                if (configChanged)
                {
                    // Restores only the in-memory values captured before the overwrite.
                    vm.Config.Prompts.Ai1Content = oldAi1;
                    vm.Config.Prompts.Ai2Content = oldAi2;
                    vm.Config.Prompts.Ai3Content = oldAi3;
                    vm.Config.Prompts.LibrarySetId = oldSetId;
                    vm.Config.Prompts.LibraryVersion = oldVersion;
                    vm.Config.Prompts.LibraryContentHash = oldHash;
                    vm.Config.Prompts.LibraryAppliedAt = oldAppliedAt;
                }
                MessageBox.Show("应用失败，原配置未被删除:\n" + ex.Message, "提示词应用失败", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Re-enables whenever a template detail is loaded; the check covers only that
                // Prompts is non-null.
                BtnApplyLibrary.IsEnabled = _selectedLibraryItem?.Prompts != null;
            }
        }

        /// <summary>
        /// Keeps letters, digits, '-' and '_', so "trend/v2 set" becomes "trendv2set". A blank
        /// input, or one with nothing left after stripping, gives "custom". char.IsLetterOrDigit
        /// also accepts non-Latin letters.
        /// </summary>
        private static string SafeFilePart(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "custom";
            var chars = value.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray();
            var safe = new string(chars);
            return string.IsNullOrWhiteSpace(safe) ? "custom" : safe;
        }

        // ==================== 生成 ====================

        private async void Generate_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not MainViewModel vm || vm.Config == null) return;

            // The AI-1 API key, trimmed, is reused for generation, and generation cannot start
            // without it.
            var apiKey = vm.Config.Ai1?.ApiKey?.Trim() ?? "";
            if (string.IsNullOrEmpty(apiKey))
            {
                MessageBox.Show("请先在 [AI 模型] 页面填好 AI-1 的 API 密钥，才能调 AI 生成提示词。", "需要 API 密钥",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // 自动定位当前品种最新 K 线图, 不再让用户配路径 (用户不应该关心文件系统)
            var screenshotPath = PromptGeneratorService.FindLatestScreenshot(vm.BridgePath);

            // The combo boxes' display text is sent as-is. Fixed defaults are used when nothing is
            // selected.
            var targetAI = (CmbTargetAI.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "AI-1 分析师";
            var direction = (CmbDirection.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "多空都做";
            var style = (CmbStyle.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "均衡";

            // Blank fields fall back to defaults: model "gemini-2.5-flash", symbol "XAUUSD",
            // timeframes "M15, H1, H4". The base URL goes through RelayConfig.Normalize.
            var req = new PromptGeneratorService.GenerateRequest
            {
                BaseUrl = RelayConfig.Normalize(vm.Config.Relay?.BaseUrl),
                ApiKey = apiKey,
                Model = CmbGenModel.Text?.Trim() is { Length: > 0 } m ? m : "gemini-2.5-flash",
                ScreenshotPath = screenshotPath ?? "",
                Symbol = TxtSymbol.Text?.Trim() is { Length: > 0 } s ? s : "XAUUSD",
                Timeframes = TxtTimeframes.Text?.Trim() is { Length: > 0 } t ? t : "M15, H1, H4",
                Direction = direction,
                Style = style,
                TargetAI = targetAI,
                ExtraRequirements = TxtExtra.Text?.Trim() ?? "",
            };

            BtnGenerate.IsEnabled = false;
            LblGenStatus.Text = "⏳ AI 正在根据 K 线图生成提示词, 请稍候 (约 10-30 秒) ...";
            LblGenStatus.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0xD5, 0x4F));
            // Hides the previous result while the new one is generated.
            CardResult.Visibility = Visibility.Collapsed;

            try
            {
                var result = await _genSvc.GeneratePromptAsync(req);
                TxtResult.Text = result;
                CardResult.Visibility = Visibility.Visible;

                // Text containing "AI-1" or "AI-2" picks that AI; anything else is shown as AI-3.
                var displayName = targetAI.Contains("AI-1") ? "AI-1" : targetAI.Contains("AI-2") ? "AI-2" : "AI-3";
                LblApplyTarget.Text = $"采用 → 填入 {displayName}";
                ShowGenStatus($"✅ 生成完成 ({result.Length} 字)", false);
            }
            catch (System.Exception ex)
            {
                ShowGenStatus("❌ 生成失败: " + ex.Message, true);
            }
            finally
            {
                // Re-enabled in finally, so a failed generation does not lock the button.
                BtnGenerate.IsEnabled = true;
            }
        }

        // ==================== 采用到指定 AI ====================

        private void ApplyResult_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not MainViewModel vm || vm.Config?.Prompts == null) return;

            // Takes the trimmed text box contents, so manual edits to the result are applied too.
            var content = TxtResult.Text?.Trim() ?? "";
            if (string.IsNullOrEmpty(content))
            {
                MessageBox.Show("没有生成结果可以采用, 请先点【AI 生成提示词】。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Reads the target from the combo box as it is now, not as it was at generation time.
            // Text matching neither "AI-2" nor "AI-3" goes to AI-1.
            var targetAI = (CmbTargetAI.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "AI-1 分析师";
            int tabIndex;
            string tabName;
            if (targetAI.Contains("AI-2"))
            {
                vm.Config.Prompts.Ai2Content = content;
                tabName = "AI-2 风控提示词";
                tabIndex = 2;
            }
            else if (targetAI.Contains("AI-3"))
            {
                vm.Config.Prompts.Ai3Content = content;
                tabName = "AI-3 监控提示词";
                tabIndex = 3;
            }
            else
            {
                vm.Config.Prompts.Ai1Content = content;
                tabName = "AI-1 分析提示词";
                tabIndex = 1;
            }

            // 强刷绑定, 保证编辑框显示新内容
            var keep = DataContext;
            DataContext = null;
            DataContext = keep;
            TabPrompts.SelectedIndex = tabIndex;

            // Only the in-memory config changes here; nothing is saved to disk.
            MessageBox.Show($"✅ 已将生成的提示词填入【{tabName}】。\n\n确认无误后请点页面底部的【保存配置】。",
                "已采用", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Success uses the same brush as the library status after a successful load, and errors
        /// the same as a failed load.
        /// </summary>
        private void ShowGenStatus(string text, bool isError)
        {
            LblGenStatus.Text = text;
            LblGenStatus.Foreground = isError
                ? new SolidColorBrush(Color.FromRgb(0xFF, 0x6B, 0x6B))
                : new SolidColorBrush(Color.FromRgb(0x69, 0xF0, 0xAE));
        }
    }
}
