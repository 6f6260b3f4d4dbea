/*
 * Configures three AI slots and a relay site. API keys are masked in three text boxes, the three
 * model combo boxes search a shared static model list, and switching relay sites keeps a separate
 * key for each site. On every Loaded the stored relay URL is normalized, which clears the
 * AI-2/AI-3 keys when it changes; the model list is then fetched from the relay once per process.
 * The auto-load, a site switch and a manual refresh all end in ReplaceAIModels, which swaps the
 * shared list and restores each slot's chosen model once binding has run. Status text goes to one
 * label through ShowStatus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using AITradeController.Models;
using AITradeController.Services;
using AITradeController.ViewModels;

namespace AITradeController.Views.ConfigPages
{
    public partial class AIModelsPage : UserControl
    {
        /// <summary>
        /// Static, so the automatic model fetch runs once per process even if the page is created
        /// again. It is set before the await, so a second Loaded during the fetch does not start
        /// another one.
        /// </summary>
        private static bool _autoLoadDone;
        private readonly ModelListService _modelSvc = new ModelListService();

        public AIModelsPage()
        {
            InitializeComponent();
            // Boxes must be registered here before any RefreshKeyMasks call, because that method
            // only walks the boxes in _keyBoxes.
            WireKeyBoxes();
            SetupModelSearch(CmbModel1);
            SetupModelSearch(CmbModel2);
            SetupModelSearch(CmbModel3);

            // 轻量版: AI-2/AI-3 固定同 AI-1, 整块停用 (输入框/下拉/按钮全被禁用)。
            if (AppInfo.FreeOnly == Visibility.Visible)
            {
                // Mouse hits and Tab navigation inside the AI-2/AI-3 panels are blocked, but the
                // controls' IsEnabled is left unchanged.
                PnlAi2Body.IsHitTestVisible = false;
                PnlAi3Body.IsHitTestVisible = false;
                KeyboardNavigation.SetTabNavigation(PnlAi2Body, KeyboardNavigationMode.None);
                KeyboardNavigation.SetTabNavigation(PnlAi3Body, KeyboardNavigationMode.None);
            }
            Loaded += AIModelsPage_Loaded;
            IsVisibleChanged += (_, e) =>
            {
                // Re-masks the keys and re-checks the retired-site item each time the page is
                // shown, so config changed while it was hidden is reflected.
                if (e.NewValue is bool b && b)
                {
                    RefreshKeyMasks();
                    EnsureRetiredSiteItem();
                }
            };
        }

        /// <summary>
        /// Returns null when DataContext is not a MainViewModel. Callers use null-conditional
        /// access, so their actions then do nothing.
        /// </summary>
        private MainViewModel GetViewModel() => DataContext as MainViewModel;

        // 可搜索下拉: ComboBox 作为搜索输入框，输入时实时过滤；不动共享列表的默认视图
        // (三个下拉共用静态 AIModels 列表)，给下拉套一个
        // 私有过滤视图 + TextChanged 重算。下拉关闭后过滤取消, Text/SelectedValue 照常绑定。
        private void SetupModelSearch(ComboBox cb)
        {
            // Each combo gets its own view over the shared list, so setting Filter here leaves the
            // other two combos unfiltered. MoveCurrentTo(null) together with
            // IsSynchronizedWithCurrentItem=false keeps the view's current item from selecting an
            // entry.
            var view = new ListCollectionView(EnumOptions.AIModels);
            view.MoveCurrentTo(null);
            cb.IsSynchronizedWithCurrentItem = false;
            cb.ItemsSource = view;
            cb.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) =>
            {
                // Text set by binding or by RestoreModelSelection arrives without keyboard focus,
                // so it never filters the list.
                if (!cb.IsKeyboardFocusWithin) return;   // 非编辑期间的变更不处理
                var q = (cb.Text ?? "").Trim();
                // An empty query removes the filter. Otherwise an option matches when its Value,
                // DisplayName or Description contains the query, ignoring case; e.g. "gpt" keeps
                // an option whose Value is "GPT-4o".
                view.Filter = q.Length == 0 ? null : new Predicate<object>(o =>
                    o is EnumOption m &&
                    (m.Value.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                     m.DisplayName.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                     m.Description.Contains(q, StringComparison.OrdinalIgnoreCase)));
                // The drop-down opens only when something matches, so an unmatched query does not
                // pop up an empty list.
                if (!cb.IsDropDownOpen && view.Count > 0)
                {
                    cb.IsDropDownOpen = true;
                    // 打开下拉后把光标挪回末尾, 输入才顺
                    if (cb.Template.FindName("PART_EditableTextBox", cb) is TextBox tb)
                    {
                        tb.SelectionStart = tb.Text.Length;
                        tb.SelectionLength = 0;
                    }
                }
            }));
            // Clearing the filter on close means the next open shows the full list.
            cb.DropDownClosed += (_, _) => view.Filter = null;
        }

        // 密钥显示掩码: 前6位 + 8个✳ + 后4位, 输入框获得焦点才明文 (API Key 是直连服务器的凭证)
        private static string MaskKey(string key)
        {
            // Worked example: a 14-character key "abcdefghijklmn" becomes "abcdef" plus 8 stars
            // plus "klmn". A 10-character key becomes 10 stars. Longer keys always show 18
            // characters, so the real length is hidden.
            key = (key ?? "").Trim();
            if (key.Length == 0) return "";
            if (key.Length <= 10) return new string('✳', key.Length);   // 太短无意义, 全掩
            return key[..6] + "✳✳✳✳✳✳✳✳" + key[^4..];
        }

        /// <summary>
        /// Editing is read by RefreshKeyMasks so it never overwrites text being typed. Get and Set
        /// reach the config through the view model on each call, so a later DataContext is picked
        /// up.
        /// </summary>
        private sealed class KeyBoxState
        {
            public bool Editing;
            public Func<string> Get = () => "";
            public Action<string> Set = _ => { };
        }
        private readonly Dictionary<TextBox, KeyBoxState> _keyBoxes = new();

        private void WireKeyBoxes()
        {
            WireKeyBox(TxtKey1, () => GetViewModel()?.Config?.Ai1?.ApiKey ?? "", v => { var c = GetViewModel()?.Config?.Ai1; if (c != null) c.ApiKey = v; });
            WireKeyBox(TxtKey2, () => GetViewModel()?.Config?.Ai2?.ApiKey ?? "", v => { var c = GetViewModel()?.Config?.Ai2; if (c != null) c.ApiKey = v; });
            WireKeyBox(TxtKey3, () => GetViewModel()?.Config?.Ai3?.ApiKey ?? "", v => { var c = GetViewModel()?.Config?.Ai3; if (c != null) c.ApiKey = v; });
        }

        private void WireKeyBox(TextBox tb, Func<string> get, Action<string> set)
        {
            var st = new KeyBoxState { Get = get, Set = set };
            _keyBoxes[tb] = st;
            // Focus swaps the mask for the plain key. SelectAll is queued at Input priority so it
            // runs after the click that gave focus has placed the caret.
            tb.GotKeyboardFocus += (_, _) =>
            {
                st.Editing = true;
                tb.Text = st.Get();   // 编辑时显示明文
                tb.Dispatcher.BeginInvoke(new Action(tb.SelectAll), System.Windows.Threading.DispatcherPriority.Input);
            };
            tb.LostKeyboardFocus += (_, _) =>
            {
                st.Editing = false;
                // Input is trimmed and contains no mask character, so it is stored as the key. An
                // emptied box clears the key.
                var input = tb.Text.Trim();
                if (!input.Contains('✳')) st.Set(input);   // 含掩码字符视为误触没动, 不覆盖
                // Re-reads the config, so a rejected edit shows the old key masked again.
                tb.Text = MaskKey(st.Get());               // 失焦回显掩码
            };
        }

        // 切到本页 / 加载完成时: 把所有密钥框刷成掩码 (若该框正被编辑则跳过)
        private void RefreshKeyMasks()
        {
            foreach (var kv in _keyBoxes)
                if (!kv.Value.Editing) kv.Key.Text = MaskKey(kv.Value.Get());
        }

        private async void AIModelsPage_Loaded(object sender, RoutedEventArgs e)
        {
            RefreshKeyMasks();
            // Unlike the model fetch below, migration runs on every Loaded.
            MigrateRelayUrl();        // 旧地址 → 统一成规范化地址
            if (_autoLoadDone) return;               // 只在程序启动后自动加载一次
            _autoLoadDone = true;
            try
            {
                var baseUrl = CurrentRelayBaseUrl();   // 备选列表跟随当前中转地址
                var models = await _modelSvc.FetchLLMModelsAsync(baseUrl);
                // An empty result leaves the local list as it is. Any exception is swallowed, so
                // startup never shows a fetch error.
                if (models.Count > 0)
                {
                    ReplaceAIModels(models);
                    ShowStatus($"✅ 已自动加载 {models.Count} 个最新模型", false);
                }
            }
            catch { /* 服务器未运行或网络失败时静默失败、沿用本地备选模型列表 */ }
        }

        /// <summary>当前配置的中转地址 (规范化后)。</summary>
        private string CurrentRelayBaseUrl()
            => RelayConfig.Normalize(GetViewModel()?.Config?.Relay?.BaseUrl);

        /// <summary>旧版配置的 BaseUrl 兼容: 不规范的地址统一成规范化地址,
        /// 此时 AI-2/AI-3 的旧密钥作废; 非官方站点给出提示。</summary>
        private void MigrateRelayUrl()
        {
            var relay = GetViewModel()?.Config?.Relay;
            if (relay == null) return;
            var normalized = RelayConfig.Normalize(relay.BaseUrl);
            // The comparison is ordinal, so even a case-only difference counts as a change and
            // clears the AI-2/AI-3 keys.
            if (!string.Equals(relay.BaseUrl, normalized, StringComparison.Ordinal))
            {
                var old = relay.BaseUrl;
                relay.BaseUrl = normalized;
                // 旧 Key 对新地址无效, 清掉免得报无效 Key
                var cfg = GetViewModel()?.Config;
                if (cfg?.Ai2 != null) cfg.Ai2.ApiKey = "";
                if (cfg?.Ai3 != null) cfg.Ai3.ApiKey = "";
                RefreshKeyMasks();
                // A blank old URL is normalized silently. The notice appears only for a non-blank
                // URL that is not official.
                if (!string.IsNullOrWhiteSpace(old) && !RelayConfig.IsOfficial(old))
                    ShowStatus($"ℹ 中转地址 {old} 不是官方站点, 已改为 {RelayConfig.Host(normalized)}; " +
                               $"AI-2/AI-3 旧密钥已清空, 请填入该站 API Key 并保存, MT5 白名单需添加 {normalized}", true);
            }
            // Runs whether or not the URL changed, so the combo and the label always follow the
            // config.
            EnsureRetiredSiteItem();
            UpdateRelayButtonLabel();
        }

        /// <summary>当前中转地址是已废弃站点且不在备选列表里时补一项, 否则下拉框回显为空、
        /// 用户以为旧地址被清掉了。废弃站项带提示, 用户一眼看出在用已废弃站</summary>
        private void EnsureRetiredSiteItem()
        {
            var cur = CurrentRelayBaseUrl();
            // Does nothing unless the current URL is retired.
            if (CmbRelaySite == null || !RelayConfig.IsRetired(cur)) return;
            // Tags are compared ignoring case, so an item differing only in case counts as present
            // and no duplicate is added. Added items stay for the page's lifetime.
            var exists = CmbRelaySite.Items.OfType<ComboBoxItem>()
                .Any(i => string.Equals(i.Tag as string, cur, StringComparison.OrdinalIgnoreCase));
            if (!exists)
            {
                CmbRelaySite.Items.Add(new ComboBoxItem
                {
                    Tag = cur,
                    Content = $"{RelayConfig.Host(cur)} — 已停止推荐 · 你当前在用, 原 Key 照常可用 (新充值建议换上面的站)"
                });
            }
            // Items 变更不会重放 SelectedValue → 手动拉一次绑定
            CmbRelaySite.GetBindingExpression(Selector.SelectedValueProperty)?.UpdateTarget();
        }

        /// <summary>"打开 {中转站域名}"按钮与只读地址框跟随配置</summary>
        private void UpdateRelayButtonLabel()
        {
            var url = CurrentRelayBaseUrl();
            if (LblOpenRelay != null) LblOpenRelay.Text = $"打开 {RelayConfig.Host(url)}";
            if (TxtCurrentRelayUrl != null) TxtCurrentRelayUrl.Text = url;
        }

        private void CopyUrl_Click(object sender, RoutedEventArgs e)
        {
            // The URL comes from the clicked element's Tag. A blank Tag does nothing.
            var url = ((sender as FrameworkElement)?.Tag as string ?? "").Trim();
            if (url.Length == 0) return;
            try
            {
                // Clipboard.SetText can throw when the clipboard is busy, hence the catch.
                Clipboard.SetText(url);
                ShowStatus($"📋 已复制 {url} — 到 MT5: 工具→选项→EA交易 的 WebRequest 列表里粘贴, 一行一个", false);
            }
            catch (Exception ex)
            {
                ShowStatus($"⚠ 复制失败: {ex.Message}, 请手动选中网址复制", true);
            }
        }

        /// <summary>在下拉里挑中转站 = 切换: 直接生效, 无需保存。
        /// 切站按站点分密钥: 先把旧地址的 Key 记进 SiteKeys, 切回旧站时自动恢复;
        /// 新站没有记录过的 Key 时 AI-1 清空等用户填; AI-2/AI-3 独立密钥一律清空 (跟 AI-1)。
        /// 最后立即拉取新站模型列表, 免得用户还要手动点"获取模型"</summary>
        private async void RelaySite_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged also fires while the binding sets the first selection during load.
            // Without this guard, the key shuffle below would run then.
            if (!IsLoaded) return;
            var url = (sender as ComboBox)?.SelectedValue as string;
            if (string.IsNullOrWhiteSpace(url)) return;

            url = RelayConfig.Normalize(url);
            var relay = GetViewModel()?.Config?.Relay;
            var cfg = GetViewModel()?.Config;
            var keyRestored = false;
            if (relay != null)
            {
                // Picking the site already in use does nothing, so no keys are moved.
                if (string.Equals(relay.BaseUrl, url, StringComparison.OrdinalIgnoreCase)) return;
                var prevUrl = RelayConfig.Normalize(relay.BaseUrl);
                relay.BaseUrl = url;
                // 切站按站点分密钥: 备用行的 Key 先记住, 再记下当前 Key, 最后从新站记录里恢复
                relay.SiteKeys ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Keys are stored by host, not by full URL. The old backup pair is copied only
                // when the host has no entry, so a newer stored key wins.
                var legacyHost = RelayConfig.Host(relay.BackupUrl);
                if (!string.IsNullOrWhiteSpace(relay.BackupUrl)
                    && !string.IsNullOrWhiteSpace(relay.BackupApiKey)
                    && !relay.SiteKeys.ContainsKey(legacyHost))
                    relay.SiteKeys[legacyHost] = relay.BackupApiKey;
                // 当前 Key 记给旧站
                var curKey = cfg?.Ai1?.ApiKey ?? "";
                // Worked example: on site A with key kA, switching to C stores
                // SiteKeys[host(A)]=kA and sets AI-1 to SiteKeys[host(C)], or "" if none.
                // Switching back later restores kA. An empty current key leaves A's stored key
                // intact.
                if (curKey.Length > 0) relay.SiteKeys[RelayConfig.Host(prevUrl)] = curKey;
                // 从记录里恢复新站 Key, 没有就清空
                var restored = relay.SiteKeys.TryGetValue(RelayConfig.Host(url), out var stored) ? stored ?? "" : "";
                if (cfg?.Ai1 != null) cfg.Ai1.ApiKey = restored;
                relay.BackupUrl = prevUrl;                          // 旧地址作为备选线路
                relay.BackupApiKey = curKey;                        // (SiteKeys 已有同一把)
                keyRestored = restored.Length > 0;
            }
            // Cleared even when Relay is null.
            if (cfg?.Ai2 != null) cfg.Ai2.ApiKey = "";     // AI-2/AI-3 密钥跟 AI-1 走, 不再有独立配置
            if (cfg?.Ai3 != null) cfg.Ai3.ApiKey = "";
            RefreshKeyMasks();                                  // 密钥框已不编辑中就重绘掩码
            var host = RelayConfig.Host(url);
            UpdateRelayButtonLabel();
            var keyHint = keyRestored
                ? $"AI-1 已自动换成 {host} 的 Key (原站 Key 已记住, 切回时自动恢复)"
                : $"请把 AI-1 换成 {host} 的 Key (原站 Key 已记住, 切回时自动恢复)";
            ShowStatus($"⏳ 已切换到 {host}, {keyHint}; AI-2/AI-3 独立密钥已清空 (暂跟 AI-1)。正在拉取该站模型列表 ...", false);

            try
            {
                // Fetches from the new URL. Unlike the auto-load, failures are reported in the
                // status label.
                var models = await _modelSvc.FetchLLMModelsAsync(url);
                if (models.Count > 0)
                {
                    ReplaceAIModels(models);
                    ShowStatus($"✅ {host}: 已加载 {models.Count} 个模型。{keyHint}, 记得【保存配置】; MT5 白名单需添加 {url}", false);
                }
                else
                {
                    ShowStatus($"⚠ {host} 未返回模型列表, 可点【自动获取最新模型列表】重试", true);
                }
            }
            catch (Exception ex)
            {
                ShowStatus($"⚠ 拉取 {host} 模型列表失败: {ex.Message}  → 点【自动获取最新模型列表】可检测网络并一键修复", true);
            }
        }

        // 在浏览器中打开当前中转站的充值页
        private void OpenSuanliSale_Click(object sender, RoutedEventArgs e)
        {
            // Appends "/pricing" to the normalized base URL. UseShellExecute=true makes the OS
            // open the URL in the default browser.
            var url = CurrentRelayBaseUrl() + "/pricing";
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url, UseShellExecute = true
                });
            }
            catch
            {
                MessageBox.Show($"无法打开浏览器, 请手动访问: {url}", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        // 从选定的中转站拉取最新 LLM 列表并替换下拉框；失败时套自动网络修复
        private async void RefreshModels_Click(object sender, RoutedEventArgs e)
        {
            var baseUrl = CurrentRelayBaseUrl();
            var btn = sender as Button;
            // The button is re-enabled in finally, which covers the early return and both failure
            // paths.
            if (btn != null) btn.IsEnabled = false;
            ShowStatus("⏳ 正在从服务器拉取模型列表 ...", false);

            try
            {
                var models = await _modelSvc.FetchLLMModelsAsync(baseUrl);
                if (models.Count == 0)
                {
                    ShowStatus("⚠ 服务器未返回任何 LLM 模型", true);
                    return;
                }
                ReplaceAIModels(models);
                ShowStatus($"✅ 已加载 {models.Count} 个最新模型 (列表已替换为当前中转站在售模型)", false);
            }
            catch (Exception ex)
            {
                ShowStatus($"❌ 获取失败: {ex.Message}", true);
                ShowStatus($"🔍 正在检测网络 (DNS / 连通性) ...", false);
                // Returns whether a fix was applied plus a message. Progress messages go out as
                // view-model toasts. After a fix, the fetch is retried exactly once.
                var (isFixed, fixMsg) = await NetworkFixService.DiagnoseAndOfferFixDetailedAsync(
                    baseUrl, false, m => GetViewModel()?.ShowToast(m));
                if (isFixed)
                {
                    ShowStatus("⏳ 已修复, 重新拉取模型列表 ...", false);
                    try
                    {
                        var models = await _modelSvc.FetchLLMModelsAsync(baseUrl);
                        if (models.Count > 0)
                        {
                            ReplaceAIModels(models);
                            ShowStatus($"✅ 已加载 {models.Count} 个最新模型", false);
                        }
                        else
                        {
                            ShowStatus("⚠ 服务器未返回任何 LLM 模型", true);
                        }
                    }
                    catch (Exception retryEx)
                    {
                        ShowStatus($"❌ 修复后仍失败: {retryEx.Message}", true);
                    }
                }
                else
                {
                    // Shows the diagnosis message together with the original exception text.
                    ShowStatus($"❌ 获取失败 · {fixMsg}\n{ex.Message}", true);
                }
            }
            finally
            {
                if (btn != null) btn.IsEnabled = true;
            }
        }

        /// <summary>用服务器返回的模型列表替换本地备选列表 (静态 AIModels),
        /// 清空后重新逐条添加, 让绑定到该静态列表的三个下拉框立刻刷新;
        /// 之后把原先选中的模型恢复到下拉框并写回配置, 免得保存时丢掉仍在用的型号。</summary>
        private void ReplaceAIModels(List<EnumOption> serverModels)
        {
            // An empty list is ignored, so the drop-downs never end up empty.
            if (serverModels.Count == 0) return;
            var cfg = GetViewModel()?.Config;
            // The models are captured before Clear, because clearing the bound items can reset
            // each combo's selection and binding may write that back to the config.
            var keep1 = cfg?.Ai1?.Model ?? "";
            var keep2 = cfg?.Ai2?.Model ?? "";
            var keep3 = cfg?.Ai3?.Model ?? "";
            // The shared collection is cleared and refilled in place rather than replaced, so
            // every view built over it in SetupModelSearch sees the change.
            EnumOptions.AIModels.Clear();
            foreach (var m in serverModels) EnumOptions.AIModels.Add(m);
            // Queued at DataBind priority so the restore runs after the combos have processed the
            // collection changes.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                RestoreModelSelection(CmbModel1, keep1, v => { var c = cfg?.Ai1; if (c != null) c.Model = v; });
                RestoreModelSelection(CmbModel2, keep2, v => { var c = cfg?.Ai2; if (c != null) c.Model = v; });
                RestoreModelSelection(CmbModel3, keep3, v => { var c = cfg?.Ai3; if (c != null) c.Model = v; });
            }), System.Windows.Threading.DispatcherPriority.DataBind);
        }

        /// <summary>把下拉框 Text 恢复为 model (模型 ID 换站不变), 并把 model 写回配置</summary>
        private static void RestoreModelSelection(ComboBox cb, string model, Action<string> setConfig)
        {
            // A blank model is skipped. Otherwise the model is written back even if the new list
            // lacks it, since the editable combo keeps it as Text.
            if (string.IsNullOrWhiteSpace(model)) return;
            if (cb.Text != model) cb.Text = model;
            setConfig(model);
        }

        private void ShowStatus(string text, bool isError = false)
        {
            LblFetchStatus.Text = text;
            // Errors show in crimson. Other messages use a dark green brush created on each call.
            LblFetchStatus.Foreground = isError
                ? System.Windows.Media.Brushes.Crimson
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(27, 94, 32));
        }
    }
}
