/*
 * Turns a network exception into a user-facing message made of the original text, a failure
 * category with a local DNS lookup result, and advice. The one-argument Explain reads the relay
 * BaseUrl from the main window's view model and passes it on. The two-argument form classifies by
 * the innermost exception in a fixed order, and some cases return the exception message unchanged.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows;

namespace AITradeController.Services;

/// <summary>
/// 把"底层网络报错"翻译成"是哪里的问题 + 怎么办", 让普通用户不碰代码就能判断
/// 是 证书 / DNS 解析 / 网络被掐 / 超时 哪一种 (这是中转站诊断的第一步)。
/// 注意: 证书或 DNS 问题也会表现成 "连接被远程主机强行关闭", 所以要看报错链底层, 不能只看表面。
/// </summary>
public static class NetDiag
{
    /// <summary>剥掉最里层异常的描述 (链上任一层是 AuthenticationException / SocketException / TaskCanceled 都算, 取最具体的判据)。</summary>
    public static string Explain(Exception ex)
    {
        string? baseUrl = null;
        // Any failure, including no main window or a different DataContext, leaves baseUrl null,
        // so host stays empty in the advice and no DNS lookup runs.
        try { baseUrl = (Application.Current?.MainWindow?.DataContext as ViewModels.MainViewModel)?.Config?.Relay.BaseUrl; } catch { }
        return Explain(ex, baseUrl);
    }

    public static string Explain(Exception ex, string? baseUrl)
    {
        string host = "";
        try { if (!string.IsNullOrWhiteSpace(baseUrl)) host = new Uri(baseUrl)!.Host; } catch { }

        // 取链上最里层异常作为判据
        Exception root = ex;
        while (root.InnerException != null) root = root.InnerException;

        // WinHTTP 证书错误 (0x80072F8F) 经 .NET 包装后 AuthenticationException 可能在外层而非最里层
        bool winHttpCert = (ex.Message.Contains("SSL", StringComparison.OrdinalIgnoreCase))
            || (ex.InnerException?.Message.Contains("SSL", StringComparison.OrdinalIgnoreCase) == true);

        string kind, tip;
        // Certificate checks come first, so a certificate error is not reported as a cut
        // connection.
        if (root is AuthenticationException || root.Message.Contains("certificate", StringComparison.OrdinalIgnoreCase) || root.Message.Contains("证书"))
        {
            kind = "证书校验失败";
            tip = "检查本机系统时间是否准确; 关闭安全软件/公司网关的 HTTPS 拦截试试; Windows 太老 (Win7/2012) 需装补丁更新根证书。";
        }
        else if (root is SocketException s && (s.SocketErrorCode is SocketError.HostNotFound or SocketError.NoData or SocketError.TryAgain))
        {
            kind = "域名解析失败 (DNS)";
            tip = "本机 DNS 解析不到该域名: 换 DNS (223.5.5.5 / 119.29.29.29 / 8.8.8.8) 或检查 hosts 文件。";
        }
        else if (root is SocketException || root is System.IO.IOException
                 || root.Message.Contains("forcibly closed") || root.Message.Contains("强迫关闭") || root.Message.Contains("reset"))
        {
            kind = winHttpCert ? "TLS 握手过程中连接被网络掐断" : "连接被网络掐断";
            tip = "多为这台机器所在网络 (运营商/防火墙/公司网关) 对 " + host + " 做了拦截, 与程序无关。先用浏览器打开 https://" + host + " 验证; 打不开就切换到另一个中转站 (AI 模型页顶部) 并换该站 Key, 或让这台机器走代理/VPN。";
        }
        else if (ex is TimeoutException)
        {
            // An outer TimeoutException is returned as its own message before the timeout category
            // is considered.
            return ex.Message;
        }
        else if (root is TaskCanceledException || root is TimeoutException || ex is TaskCanceledException)
        {
            kind = "连接超时";
            tip = "该机器到 " + host + " 的网络不通或极慢: 用浏览器验证能否打开; 不行就切另一中转站或走代理。";
        }
        else if (root is HttpRequestException hre && hre.StatusCode.HasValue)
        {
            return ex.Message;   // HTTP 状态码错误原文自带上下文, 保持原样
        }
        else if (!(root is HttpRequestException))
        {
            // Only a root that is an HttpRequestException without a status code reaches the
            // generic branch; every other unmatched root returns the raw message.
            return ex.Message;
        }
        else
        {
            kind = "网络错误";
            tip = "用浏览器打开 https://" + host + " 验证; 不行就切另一中转站或走代理。";
        }

        // 附带一次 DNS 解析结果 (最多 1.5s, 帮助判断"解析对不对")
        string dnsInfo = "";
        if (host.Length > 0)
        {
            try
            {
                var t = Dns.GetHostAddressesAsync(host);
                // Wait blocks the caller for up to 1.5 seconds; a failed lookup makes Wait throw,
                // giving the failure note, and an empty result adds nothing. At most three
                // addresses are shown.
                if (t.Wait(1500) && t.Result.Length > 0)
                    dnsInfo = " · 本机解析到 " + string.Join(", ", t.Result.Take(3).Select(a => a.ToString()));
                else if (!t.IsCompleted)
                    dnsInfo = " · DNS 解析超时";
            }
            catch { dnsInfo = " · DNS 解析失败"; }
        }

        // Example: an HttpRequestException wrapping a SocketException reads "outer message → inner
        // message".
        string detail = ReferenceEquals(root, ex) ? ex.Message : ex.Message + " → " + root.Message;
        return $"{detail}\n[诊断] {kind}{dnsInfo}\n[建议] {tip}";
    }
}
