using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace AITradeController.Services;

/// <summary>
/// 中转站网络自检: DNS 解析 + TCP 连通; 能在本机修的 (清 DNS 缓存) 就修。诊断文字用 NetDiag 的说法。
/// </summary>
public static class NetworkFixService
{
    /// <summary>解析并连一次中转站主机; 出错时抛出底层异常 (超时为 TaskCanceledException), 交给 NetDiag 解释。</summary>
    private static async Task<IPAddress[]> ProbeAsync(Uri uri)
    {
        // The system resolver is used. The 8-second limit below covers only the connect, not this
        // lookup.
        var ips = await Dns.GetHostAddressesAsync(uri.Host).ConfigureAwait(false);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
        using var sock = new Socket(SocketType.Stream, ProtocolType.Tcp);
        // With an address list, the socket tries each address in turn until one connects or all
        // fail.
        await sock.ConnectAsync(ips, uri.Port, cts.Token).ConfigureAwait(false);
        return ips;
    }

    /// <summary>
    /// This rejects null, blank, relative and host-less URLs. Without an explicit port, the
    /// scheme's default is used (443 for https).
    /// </summary>
    private static Uri? HostOf(string url) =>
        Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var u) && u.Host.Length > 0 ? u : null;

    /// <summary>启动后静默检查一次中转站; 只有连不上时才弹提示。</summary>
    public static async Task StartupCheckAsync(string relayUrl, Action<string> toast)
    {
        var uri = HostOf(relayUrl);
        if (uri == null) return;
        // Success stays silent; only a failure produces a toast.
        try { await ProbeAsync(uri); }
        catch (Exception ex)
        {
            toast($"⚠ 中转站 {uri.Host} 连不上: " + NetDiag.Explain(WrapTimeout(ex), relayUrl));
        }
    }

    /// <summary>
    /// 拉模型失败后的诊断: 查 DNS 与连通性; DNS 解析失败时清掉本机 DNS 缓存再试一次。
    /// 返回 (是否修好, 查到了什么)。silent=false 时修好会另弹一条提示。
    /// </summary>
    public static async Task<(bool Fixed, string Message)> DiagnoseAndOfferFixDetailedAsync(string baseUrl, bool silent, Action<string> toast)
    {
        var uri = HostOf(baseUrl);
        if (uri == null) return (false, "中转地址无效: " + baseUrl);
        try
        {
            var ips = await ProbeAsync(uri);
            // At most three resolved addresses are listed.
            return (false, $"DNS 解析正常 ({string.Join(", ", ips.Take(3))}), {uri.Host}:{uri.Port} 能连通 —— 网络没问题, 请检查中转站状态和 API Key");
        }
        catch (SocketException dns) when (dns.SocketErrorCode is SocketError.HostNotFound or SocketError.NoData or SocketError.TryAgain)
        {
            // 本机能修的只有 DNS 缓存: 清掉后再解析一次
            if (!FlushDnsCache()) return (false, NetDiag.Explain(dns, baseUrl));
            // There is only one retry after the flush. A second failure of any kind is reported
            // with the flush mentioned.
            try
            {
                var ips = await ProbeAsync(uri);
                if (!silent) toast($"🔧 已清理本机 DNS 缓存, {uri.Host} 恢复正常");
                return (true, $"已清理本机 DNS 缓存, {uri.Host} 现在解析到 {string.Join(", ", ips.Take(3))} 并能连通");
            }
            catch (Exception ex) { return (false, "已清理本机 DNS 缓存, 仍然不行 · " + NetDiag.Explain(WrapTimeout(ex), baseUrl)); }
        }
        catch (Exception ex) { return (false, NetDiag.Explain(WrapTimeout(ex), baseUrl)); }
    }

    /// <summary>连接超时取消 → TaskCanceledException, NetDiag 据此说「连接超时」。</summary>
    private static Exception WrapTimeout(Exception ex) =>
        ex is OperationCanceledException and not TaskCanceledException ? new TaskCanceledException("连接超时", ex) : ex;

    /// <summary>ipconfig /flushdns (Windows, 无需管理员); 成功返回 true。</summary>
    private static bool FlushDnsCache()
    {
        // Off Windows no flush is tried, so DNS failures are reported as they are.
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            using var p = Process.Start(new ProcessStartInfo("ipconfig", "/flushdns") { CreateNoWindow = true, UseShellExecute = false });
            // Waits up to 10 seconds. A hang, a failed start or a non-zero exit code all count as
            // not flushed.
            return p != null && p.WaitForExit(10000) && p.ExitCode == 0;
        }
        catch { return false; }
    }
}
