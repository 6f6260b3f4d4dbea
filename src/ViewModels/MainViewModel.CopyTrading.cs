/*
 * Turns the teaching account's trade events into copy orders for the local MT5 EA, and keeps one
 * follow record per teacher position id in `_copy.Follows`. The record moves through pending,
 * open, closing, closed or failed. `CopyProcess` creates and updates these records from new
 * teacher events and sends commands through the bridge. `OnCopyResult` applies the EA's replies,
 * and `CopyOnStatus` checks the records against the live MT5 position list whenever a status
 * arrives. The setup methods change the followed symbols, consent, pause and settings. Any path
 * that changes state ends with `CopySave` then `RefreshCopyUi`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using AITradeController.Models;
using AITradeController.Services;
using AITradeController.Views.Dialogs;

namespace AITradeController.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        // ---------- 跟单 / 策略 ----------

        // 教学盘新事件 (按 id 顺序) → 开仓 / 平仓 / 改止损止盈; 每个事件只处理一次 (LastEventId).
        private void CopyProcess(long account, LicenseCheckService.TeacherInfo t, List<LicenseCheckService.TeacherEvent> fresh, bool silent)
        {
            // Events for an account other than the one whose copy state is loaded are dropped.
            if (fresh.Count == 0 || _copyAccount != account) return;
            var today = DateTime.Now.ToString("yyyy-MM-dd");
            var changed = false;
            // 同一批里已经平掉的仓: 编号 → 平掉的手数合计
            var closedLots = fresh.Where(e => e.Kind == "close" && !string.IsNullOrEmpty(e.PositionId)).GroupBy(e => e.PositionId).ToDictionary(g => g.Key, g => g.Sum(e => e.Lots));
            foreach (var ev in fresh.OrderBy(e => e.Id))
            {
                // `LastEventId` moves forward even when copying is disabled or the teacher is the
                // user. An event seen while off is never replayed after copying is turned on.
                if (ev.Id <= _copy.LastEventId) continue;
                _copy.LastEventId = ev.Id; changed = true;
                if (!_copy.Enabled || t.IsSelf) continue;
                var key = ev.PositionId ?? "";
                if (key == "") continue;
                if (ev.Kind == "open")
                {
                    // Only symbols on the follow list are copied, with a case-insensitive match.
                    // AI events are skipped, and so is a position that already has a record, so a
                    // repeated open cannot create a second order.
                    if (!_copy.Symbols.Contains(ev.Symbol, StringComparer.OrdinalIgnoreCase) || ev.IsAi || _copy.Follows.ContainsKey(key)) continue;
                    string? skip = null;
                    // The skip reasons are checked in this order, and only the first one that
                    // applies is shown. The 1e-9 tolerance absorbs floating-point error when the
                    // closed lots are summed.
                    if (closedLots.TryGetValue(key, out var closed) && closed >= ev.Lots - 1e-9) skip = Wording("老师已经平掉了", "AI 已经平掉了");
                    else if (!t.CopyAllowed) skip = Wording("教学盘的跟单已关闭", "教学盘的策略已关闭");
                    else if (_copy.Paused) skip = Wording("你暂停了跟单", "你暂停了策略");
                    else if (_copy.PausedDate == today) skip = Wording("今天跟单亏损已到上限", "今天策略亏损已到上限");
                    else if (ev.AgeSec > _copy.MaxAgeSec) skip = $"动作已过去 {ev.AgeSec} 秒 (上限 {_copy.MaxAgeSec} 秒), 不追";
                    else if (!Bridge.IsConnected) skip = "EA 离线";
                    else if (ServerAuthHardDenied) skip = "授权未通过";
                    else if (_copy.Follows.Values.Count(f => f.Status == "open" || f.Status == "pending" || f.Status == "closing") >= _copy.MaxOpen) skip = $"同时持仓已到 {_copy.MaxOpen} 张";
                    if (skip != null)
                    {
                        // In silent mode a skipped open is still marked as processed through
                        // `LastEventId`; only the toast is left out.
                        if (!silent) Toast(Wording("没跟 ", "未开 ") + DirSym(ev.Direction, ev.Symbol) + ": " + skip, "#FFC107");
                        continue;
                    }
                    var fixedLot = CopyStrat;
                    double lots;
                    if (fixedLot) lots = CopyFixedLots;
                    else
                    {
                        // With a proportional lot, teacher lots × `LotMultiple` is rounded to 2
                        // places, capped by `MaxLots` when that is set, and raised to at least
                        // 0.01. For example, 0.30 × 1.5 = 0.45 is capped to 0.40 when `MaxLots` is
                        // 0.40.
                        lots = Math.Round(ev.Lots * _copy.LotMultiple, 2);
                        if (_copy.MaxLots > 0 && lots > _copy.MaxLots) lots = _copy.MaxLots;
                        if (lots < 0.01) lots = 0.01;
                    }
                    _copy.SymbolMap.TryGetValue(ev.Symbol, out var local);
                    // The record is stored as pending before the command goes out, so a reply or a
                    // status check can find it by ref. `TeacherLots` keeps the teacher's size so
                    // that later partial closes can be scaled.
                    _copy.Follows[key] = new CopyFollow { FixedLot = fixedLot, TeacherLots = ev.Lots, EventId = ev.Id, Symbol = ev.Symbol, LocalSymbol = local ?? "", Direction = ev.Direction, Lots = lots, Sl = _copy.CopySlTp ? ev.Sl : 0, Tp = _copy.CopySlTp ? ev.Tp : 0, Status = "pending", OpenedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") };
                    _ = SendCopy("copy_open", new() { ["ref"] = key, ["symbol"] = ev.Symbol, ["local_symbol"] = local ?? "", ["direction"] = ev.Direction, ["lots"] = lots, ["sl"] = _copy.CopySlTp ? ev.Sl : 0, ["tp"] = _copy.CopySlTp ? ev.Tp : 0, ["ref_price"] = ev.Price, ["max_dev_pct"] = _copy.MaxDeviationPct });
                }
                else if (ev.Kind == "close")
                {
                    // A close only acts on a record that is still open, pending or closing. Closes
                    // for unknown, closed or failed records are ignored.
                    if (!_copy.Follows.TryGetValue(key, out var q) || !(q.Status == "open" || q.Status == "pending" || q.Status == "closing")) continue;
                    double closeLots;
                    // A follow that knows the teacher's lots closes its own share of them, so a follow
                    // cut by MaxLots at open is not closed whole by a partial teacher close.
                    if (q.FixedLot || q.TeacherLots > 0)
                    {
                        closeLots = CopyFixedCloseLots(q.Lots, q.TeacherLots, ev.Lots);
                        // The teacher's remaining lots go down by the closed amount, rounded to 4
                        // places and never below 0. Each later partial close is then measured
                        // against what is still open.
                        if (ev.Lots > 0) q.TeacherLots = Math.Round(Math.Max(0, q.TeacherLots - ev.Lots), 4);
                    }
                    else closeLots = ev.Lots > 0 && q.Lots > 0 ? Math.Round(ev.Lots * _copy.LotMultiple, 2) : 0;
                    // The retry count is reset and `ClosingLots` is stored here, so a resend from
                    // `OnCopyResult` or `CopyOnStatus` repeats the same lot amount.
                    q.Status = "closing"; q.ClosingAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"); q.ClosingLots = closeLots; q.CloseRetry = 0;
                    _ = SendCopy("copy_close", new() { ["ref"] = key, ["ticket"] = q.Ticket, ["lots"] = closeLots });
                }
                else if (ev.Kind == "modify" && _copy.FollowModify && _copy.CopySlTp && _copy.Follows.TryGetValue(key, out var mf) && mf.Status == "open")
                    _ = SendCopy("copy_modify", new() { ["ref"] = key, ["ticket"] = mf.Ticket, ["sl"] = ev.Sl, ["tp"] = ev.Tp });
            }
            // Saving and refreshing happen once per batch, and only when at least one new event id
            // was consumed.
            if (changed) { CopySave(); RefreshCopyUi(); }
        }

        /// <summary>
        /// Every copy command is sent fire-and-forget. A failure to send only shows a toast and
        /// leaves the record as it is, to be handled later by `CopyOnStatus`.
        /// </summary>
        private async Task SendCopy(string type, Dictionary<string, object?> payload)
        {
            try { await _bridge.SendCommandAsync(type, payload); }
            catch (Exception ex) { Toast(Wording("跟单指令没发出去: ", "策略指令没发出去: ") + ex.Message, "#FF7A7A"); }
        }

        // 回执的账号 ≠ 当前面板账号 → 丢弃 (切账号迟到的回执不能写进新账号的跟单仓).
        // 按 ref 把 EA 回执直接更新到具体的那条跟单仓 (ticket 确认 / 平仓数据 / 改止损止盈结果).
        private void OnCopyResult(AILogEntry e)
        {
            var mlogin = Status?.Account?.Login ?? 0;
            // The account check runs only when both logins are known (greater than 0). While
            // either is still 0, replies are accepted.
            if (mlogin > 0 && _copyAccount > 0 && mlogin != _copyAccount) return;
            var r = e.Ref ?? "";
            if (r == "" || !_copy.Follows.TryGetValue(r, out var f))
            {
                // A successful open reply for an unknown ref gets a record of its own, so a
                // position the EA opened is still tracked. Every other unmatched reply is ignored.
                if (e.Action == "open" && e.Ok == true && r != "")   // 开仓成功但没有跟单仓记录 → 补一条
                    f = _copy.Follows[r] = new CopyFollow { Status = "open", OpenedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), FixedLot = CopyStrat };
                else return;
            }
            var today = DateTime.Now.ToString("yyyy-MM-dd");
            var sym = string.IsNullOrEmpty(e.Symbol) ? f.Symbol : e.Symbol;
            if (e.Action == "open")
            {
                if (e.Ok == true)
                {
                    // Each field takes the EA's reported value when there is one and keeps the
                    // stored value otherwise. The EA's symbol becomes the local symbol.
                    f.Status = "open"; f.Ticket = e.Ticket ?? f.Ticket; f.LocalSymbol = sym; f.Lots = e.Lots ?? f.Lots; f.Price = e.Price ?? f.Price; f.Sl = e.StopLoss ?? f.Sl; f.Tp = e.TakeProfit ?? f.Tp; f.Note = e.Note ?? "";
                    Toast(Wording("已跟 ", "已开 ") + (CopyStrat ? sym : Dir(f.Direction) + " " + sym + " " + f.Lots.ToString("0.00") + " 手 @ " + f.Price) + (string.IsNullOrEmpty(f.Note) ? "" : "\n" + CopyWords(f.Note)), "#19C2FF");   // 策略单只报品种
                }
                else
                {
                    f.Status = "failed"; f.Note = e.Error ?? "";
                    Toast(Wording("没跟上 ", "未开 ") + DirSym(f.Direction, sym) + ": " + CopyWords(e.Error), "#FF7A7A");
                }
            }
            else if (e.Action == "close")
            {
                var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                if (e.Ok == true)
                {
                    var prof = e.Profit ?? 0;
                    // The EA marks a partial close through the note prefix. Only that prefix
                    // decides whether the record stays open.
                    var partial = (e.Note ?? "").StartsWith("部分平仓");                           // EA 侧: 跟单仓只平了一部分
                    // `DailyLoss` is a signed daily profit total. It is reset to 0 the first time
                    // a close is recorded on a new date.
                    if (_copy.DailyDate != today) { _copy.DailyDate = today; _copy.DailyLoss = 0; }
                    f.ClosingAt = ""; f.CloseRetry = 0; f.Note = e.Note ?? "";
                    if (partial)
                    {
                        // After a partial close, the remaining lots are reduced and never go below
                        // 0. The partial profit is kept apart so it is not counted twice.
                        f.Status = "open"; f.Lots = Math.Round(Math.Max(0, f.Lots - (e.Lots ?? 0)), 2); f.PartialProfit += prof; _copy.DailyLoss += prof;
                    }
                    else { f.Status = "closed"; f.Profit = prof; f.ClosedAt = now; _copy.DailyLoss += prof - f.PartialProfit; }
                    var capWarn = ""; // 当日亏损到了设定上限 → 今天不再开新单
                    // The cap applies once the loss reaches the limit. For example, with
                    // `DailyMaxLoss` 50, a `DailyLoss` of -52 pauses new opens for today. The
                    // `PausedDate` check makes the warning appear only once per day.
                    if (_copy.DailyMaxLoss > 0 && _copy.DailyLoss <= -_copy.DailyMaxLoss && _copy.PausedDate != today)
                    { _copy.PausedDate = today; capWarn = Wording($"\n今天跟单已亏 {_copy.DailyLoss:0.00}, 到了你设的上限, 今天不再跟新单", $"\n今天策略已亏 {_copy.DailyLoss:0.00}, 到了你设的上限, 今天不再开新单"); }
                    // 策略单平仓只报品种
                    if (partial) Toast((CopyStrat ? "已部分平 " + sym : "已部分平 " + sym + " " + (e.Lots ?? 0).ToString("0.00") + " 手 (还剩 " + f.Lots.ToString("0.00") + " 手), 这部分盈亏 " + (prof >= 0 ? "+" : "") + prof.ToString("0.00")) + capWarn, prof >= 0 ? "#8BC34A" : "#FF7A7A");
                    else Toast((CopyStrat ? "已平 " + sym : "已平 " + sym + " " + f.Lots.ToString("0.00") + " 手, 盈亏 " + (f.Profit >= 0 ? "+" : "") + f.Profit.ToString("0.00")) + (string.IsNullOrEmpty(f.Note) ? "" : " · " + CopyWords(f.Note)) + capWarn, f.Profit >= 0 ? "#8BC34A" : "#FF7A7A");
                }
                else
                {
                    // The close-failure branches are chosen by matching the EA's error text, so
                    // they depend on its exact wording.
                    var why = e.Error ?? "";
                    if (why.Contains("没有对应"))                                 // 仓在 MT5 里已经没了 (止损止盈平掉 / 手动平掉)
                    { f.Status = "closed"; f.ClosedAt = now; f.ClosingAt = ""; f.Note = "在 MT5 里已不在 (止损 / 止盈或手动平掉)"; }
                    else if (why.Contains("指令过期") && f.Status == "closing" && f.CloseRetry < 2 && Bridge.IsConnected)  // 平仓指令过期: 在线就重发
                    { f.CloseRetry++; f.ClosingAt = now; _ = SendCopy("copy_close", new() { ["ref"] = r, ["ticket"] = f.Ticket, ["lots"] = f.ClosingLots }); }  // lots 也带上 (部分平仓)
                    else
                    { f.Status = "open"; f.ClosingAt = ""; Toast("平仓没成功 " + sym + ": " + CopyWords(e.Error) + "\n" + Wording("请到 MT5 确认这张跟单仓", "请到 MT5 确认这张策略单"), "#FF7A7A"); }
                }
            }
            else if (e.Action == "modify" && e.Ok == true)
            {
                // Stop loss and take profit fall back to the stored values when the reply omits
                // them.
                f.Sl = e.StopLoss ?? f.Sl; f.Tp = e.TakeProfit ?? f.Tp;
                if (!string.IsNullOrEmpty(e.Note) && !e.Note.Contains("没有变化"))    // 策略单改单只报「已同步 品种 止损止盈」
                    Toast(CopyStrat ? "已同步 " + sym + " 止损止盈" : "跟着改了 " + sym + " 止损止盈: " + e.Note, "#FFC107");
            }
            else if (e.Action == "modify")
                Toast("改止损止盈没成功 " + sym + ": " + CopyWords(e.Error), "#FFC107");

            // Every reply that matches a record is saved, including failures and
            // stop-loss/take-profit updates.
            CopySave(); RefreshCopyUi();
        }

        // 每次状态刷新跑一遍: 用 MT5 仓清单补正跟单仓 (回执丢了 / 平仓没执行 / 仓已经不在)
        private void CopyOnStatus()
        {
            var st = Status;
            // Nothing runs without a status, a loaded copy account or any records.
            if (st == null || _copyAccount <= 0 || _copy.Follows.Count == 0) return;
            if ((st.Account?.Login ?? 0) != _copyAccount) return;   // 切账号瞬间的状态 → 不动
            var cps = st.CopyPositions ?? new();
            var now = DateTime.Now; var nowS = now.ToString("yyyy-MM-dd HH:mm:ss");
            var online = Bridge.IsConnected; var changed = false;
            // First pass, driven by the positions: adopt MT5 positions that have no record,
            // confirm pending ones, revive records wrongly marked as ended, and copy over changed
            // lot sizes.
            foreach (var cp in cps)
            {
                if (string.IsNullOrEmpty(cp.Ref)) continue;
                if (!_copy.Follows.TryGetValue(cp.Ref, out var fx))
                {
                    // A tagged MT5 position with no record is adopted as open, so a lost record or
                    // a lost reply still leaves the position tracked.
                    _copy.Follows[cp.Ref] = new CopyFollow { Status = "open", Ticket = cp.Ticket, Symbol = cp.Symbol, LocalSymbol = cp.Symbol, Direction = cp.Direction, Lots = cp.Lots, Price = cp.OpenPrice, Sl = cp.Sl, Tp = cp.Tp, OpenedAt = cp.OpenTime.Replace("T", " "), FixedLot = CopyStrat };
                    changed = true;
                }
                else if (fx.Status == "pending" && cp.Ticket > 0) { fx.Status = "open"; fx.Ticket = cp.Ticket; changed = true; }   // 回执丢了但 MT5 里有仓
                else
                {
                    // When `ClosedAt` cannot be parsed, for example an empty value on a failed
                    // open, the record is revived at once. Otherwise there is a 10-second grace
                    // period so a close reply can arrive first.
                    if ((fx.Status == "closed" || fx.Status == "failed") && cp.Ticket > 0 && (!DateTime.TryParse(fx.ClosedAt, out var ct) || (now - ct).TotalSeconds > 10))
                    {   // 记成已平 / 失败超过 10 秒, MT5 里仓还在 → 复位成持仓
                        fx.Status = "open"; fx.Ticket = cp.Ticket; fx.Lots = cp.Lots; fx.ClosedAt = ""; fx.ClosingAt = ""; fx.CloseRetry = 0; fx.Note = ""; fx.MissSince = null;
                        changed = true; continue;
                    }
                    if (fx.Status == "open" && cp.Lots > 0 && Math.Abs(cp.Lots - fx.Lots) > 1e-9) { fx.Lots = cp.Lots; changed = true; }  // 手数变了 → 同步
                }
            }
            // Second pass, driven by the records: settle pending and closing records and detect
            // open ones that have gone from MT5. Only existing values change here, never the
            // dictionary keys.
            foreach (var kv in _copy.Follows)
            {
                var f = kv.Value;
                if (!(f.Status == "open" || f.Status == "pending" || f.Status == "closing")) continue;
                var hit = cps.FirstOrDefault(cp => cp.Ref == kv.Key || (cp.Ticket > 0 && cp.Ticket == f.Ticket));   // 先 ref, 再 ticket
                if (f.Status == "pending")
                {
                    // A pending order is marked failed only when it is absent from MT5, the EA is
                    // online, and more than 1900 seconds have passed since `OpenedAt`.
                    if (hit == null && online && DateTime.TryParse(f.OpenedAt, out var ot) && (now - ot).TotalSeconds > 1900)
                    { f.Status = "failed"; f.Note = "指令没有被 EA 执行"; changed = true; }
                }
                else if (f.Status == "closing")
                {
                    // A closing record without a parseable time gets the current time, so its
                    // 120-second and 1900-second timers start from now.
                    if (!DateTime.TryParse(f.ClosingAt, out var cl)) { f.ClosingAt = nowS; changed = true; continue; }   // ClosingAt 是空 / 垃圾串 → 补上当下
                    var ago = (now - cl).TotalSeconds;
                    if (!online || ago < 120) continue;                       // EA 离线或刚发出 → 不动
                    // If the position is no longer in MT5 after the 120-second wait, the close is
                    // treated as done. The profit is not known here, so `DailyLoss` is not
                    // updated.
                    if (hit == null) { f.Status = "closed"; f.ClosedAt = nowS; f.ClosingAt = ""; f.Note = "在 MT5 里已平, 盈亏见 MT5"; changed = true; }
                    else if (f.ClosingLots > 0 && hit.Lots > 0 && hit.Lots < f.Lots - 1e-9) { f.Status = "open"; f.Lots = hit.Lots; f.ClosingAt = ""; f.CloseRetry = 0; changed = true; }   // EA 已平一部分: 如实复位
                    else if (ago > 1900) { if (f.CloseRetry < 2) { f.CloseRetry++; f.ClosingAt = nowS; _ = SendCopy("copy_close", new() { ["ref"] = kv.Key, ["ticket"] = f.Ticket, ["lots"] = f.ClosingLots }); } else { f.Status = "open"; f.ClosingAt = ""; Toast("平仓指令一直没有被执行: " + Dir(f.Direction) + " " + (string.IsNullOrEmpty(f.LocalSymbol) ? f.Symbol : f.LocalSymbol) + "\n" + Wording("老师已经平了, 请到 MT5 手动平掉这张跟单仓", "AI 已经平了, 请到 MT5 手动平掉这张策略单"), "#FF7A7A"); } changed = true; }  // 一直平不掉 → 复位 + 让用户手动
                }
                else if (hit != null)        // 持仓在 MT5 清单里对得上 → miss 重置
                    f.MissSince = null;
                else                          // 持仓在 MT5 清单里对不上 → 在线连续 20 秒才算已平
                {
                    // Positions opened less than 120 seconds ago are not checked, because MT5's
                    // list may not show them yet.
                    if (DateTime.TryParse(f.OpenedAt, out var ot) && (now - ot).TotalSeconds < 120) continue;   // 刚开的仓不算消失
                    if (f.MissSince == null) { f.MissSince = now; continue; }
                    // The 20-second absence window only ends while the EA is online. While
                    // offline, `MissSince` is kept and the decision waits.
                    if (!online || (now - f.MissSince.Value).TotalSeconds < 20) continue;
                    f.Status = "closed"; f.ClosedAt = nowS; f.Note = "在 MT5 里已平 (止损 / 止盈或手动), 盈亏见 MT5"; f.MissSince = null; changed = true;
                }
            }
            if (changed) { CopySave(); RefreshCopyUi(); }
        }

        // 开跟单 / 改品种: 没同意过或条款版本变了 → 先弹同意窗; 同意时间以服务端为准.
        private async Task CopySetSymbolsAsync(long account, List<string> symbols, LicenseCheckService.TeacherInfo? teacher)
        {
            CopyLoad(account);
            CopySyncWording(teacher);
            // Symbols are trimmed, upper-cased, shorter ones dropped and duplicates removed. For
            // example, `[" xauusd", "XAUUSD", "a"]` becomes `["XAUUSD"]`. An empty result turns
            // copying off.
            var list = symbols.Select(s => s.Trim().ToUpperInvariant()).Where(s => s.Length >= 2).Distinct().ToList();
            if (list.Count == 0) { await CopyOffAsync(Wording("已关闭跟单", "已关闭策略")); return; }
            if (teacher == null || !teacher.CopyAllowed) { ShowToast(Wording("这个教学盘没有开通跟单", "这个教学盘没有开通策略")); return; }
            var agree = false;
            // Consent is asked again when the teacher's terms version differs from the one stored.
            // `agree` tells the server that this request carries a new consent.
            if (!_copy.Consented || _copy.TermsVersion != teacher.CopyTerms)
            {
                if (!CopyConsentWindow.Ask(Application.Current?.MainWindow, teacher.Title, list, teacher.CopyNote, CopyStrat)) { ShowToast(Wording("没有开启跟单", "没有开启策略")); return; }
                agree = true;
            }
            var r = await LicenseCheckService.CopySetAsync(account, string.Join(",", list), agree);
            if (!r.Ok) { ShowToast(Wording("跟单没开成: ", "策略没开成: ") + CopyWords(r.Error)); return; }
            // The server's symbol list replaces the local one, so the server decides what is
            // actually followed.
            _copy.Symbols = r.Symbols.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            if (agree) { _copy.ConsentAt = r.AgreedAt == "" ? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") : r.AgreedAt; _copy.TermsVersion = r.TermsVersion; }  // 用服务端时间 (多设备一致)
            // Turning copying on or changing symbols always clears a local pause. The teacher id
            // comes from the server when it sends a positive one.
            _copy.Paused = false; _copy.TeacherId = r.TeacherId > 0 ? r.TeacherId : teacher.Id;
            if (CopyStrat && _copy.FixedLots <= 0) _copy.FixedLots = 0.01;   // 开策略 → 先按 0.01; 可在「策略设置」改
            CopySave(); RefreshCopyUi();
            ShowToast(CopyStrat ? "策略已开启: " + string.Join(", ", _copy.Symbols) + $" (每单 {CopyFixedLots:0.##} 手, 可在「策略设置」里改)" : "跟单已开启: " + string.Join(", ", _copy.Symbols) + " (手数 老师×" + _copy.LotMultiple.ToString("0.##") + ", 可在「跟单设置」里改)");
        }

        // 关跟单: 清空品种列表并告诉服务端; 已跟着开的仓不自动平.
        private async Task CopyOffAsync(string why)
        {
            // Nothing happens when no account is loaded, or when copying is already off.
            if (_copyAccount <= 0) return;
            if (_copy.Enabled)
            {
                _copy.Symbols.Clear();                              // 清空品种列表 = 关
                CopySave(); RefreshCopyUi();
                // A failure on the server side is ignored. The local symbol list is already
                // cleared, so this device stops copying either way.
                try { await LicenseCheckService.CopySetAsync(_copyAccount, "", false); } catch { }
                // Open, pending and closing records are counted so the user knows which positions
                // still need to be closed by hand.
                var open = _copy.Follows.Values.Count(f => f.Status == "open" || f.Status == "pending" || f.Status == "closing");
                ShowToast(why + (open > 0 ? Wording($"。还有 {open} 张跟单仓没平, 不会自动平, 请自己处理", $"。还有 {open} 张策略单没平, 不会自动平, 请自己处理") : ""));
            }
        }

        // 暂停 / 恢复跟单是本地开关 — 不联服务端: 暂停后新老师单不开, 已有跟单仓照常跟平仓 / 改止损止盈.
        private void ToggleCopyPause()
        {
            // Pausing does nothing unless an account is loaded and copying is on.
            if (_copyAccount <= 0 || !_copy.Enabled) return;
            _copy.Paused = !_copy.Paused; CopySave(); RefreshCopyUi();
            ShowToast(_copy.Paused ? Wording("跟单已暂停 (不开新单; 已有的仓照常跟平仓 / 改止损)", "策略已暂停 (不开新单; 已有的仓照常同步平仓 / 改止损)") : Wording("跟单已继续", "策略已继续"));
        }

        // 跟单设置窗, 保存后刷新面板.
        private void OpenCopySettings()
        {
            if (_copyAccount <= 0) return;
            // The settings window edits `_copy` directly. The state is saved only when `Edit`
            // returns true.
            if (CopySettingsWindow.Edit(Application.Current?.MainWindow, _copy)) { CopySave(); RefreshCopyUi(); ShowToast(Wording("跟单设置已保存", "策略设置已保存")); }
        }

        /// <summary>
        /// Only "buy" and "sell" are mapped; any other direction text is shown as it is.
        /// </summary>
        private static string Dir(string d) => d == "buy" ? "Buy" : d == "sell" ? "Sell" : d;
        /// <summary>
        /// In strategy mode the direction is left out of messages, which show only the symbol.
        /// </summary>
        private string DirSym(string d, string sym) => CopyStrat ? sym : Dir(d) + " " + sym;
        private void Toast(string body, string accent)
        {
            // Errors from showing the toast window are swallowed, so a notification can never
            // interrupt copy processing.
            try { TeacherToastWindow.Show(Wording("🔁 跟单 · ", "🔁 策略 · ") + _copyTeacherTitle, body, TeacherLiveUrl, accent); } catch { }
        }

        public BridgeService Bridge => _bridge;

        /// <summary>
        /// If no login is known, the label falls back to the first characters of the binding hash,
        /// at most 8 (fewer if the hash is shorter).
        /// </summary>
        public string CurrentMT5Label => CurrentBinding == null ? "未绑定 MT5"
            : CurrentBinding.Login <= 0 ? "MT5 " + CurrentBinding.Hash.Substring(0, Math.Min(8, CurrentBinding.Hash.Length))
            : $"{CurrentBinding.Server}  ·  {CurrentBinding.Login}";

        public string CurrentMT5DataDir => CurrentBinding?.DataDir ?? "";

        public bool IsEAAuthorized => Status?.Auth?.Authorized ?? false;

        public int AuthDaysLeft => Status?.Auth?.DaysLeft ?? 0;

        public bool AuthInGrace => Status?.Auth?.Grace ?? false;

        /// <summary>
        /// Both `IsEAOnline` and `CanSendCommand` just mirror `IsConnected`.
        /// </summary>
        public bool IsEAOnline => IsConnected;

        public bool CanSendCommand => IsConnected;
    }
}
