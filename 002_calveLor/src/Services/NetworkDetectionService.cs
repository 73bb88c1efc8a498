/*
 * Reports on the machine's network path: the public exit IP with its carrier and location, whether
 * traffic to the screen server goes through the system proxy, direct download bandwidth, and
 * latency to the screen server. Both IP lookups share QueryAsync, which differs only in whether
 * its handler uses the system proxy. DetectSystemProxyAsync and DetectConnectionMode decide
 * "proxied" with the same test of GetProxy against the target URI. The HTTP work is wrapped in
 * try/catch, so failures come back as result objects with Ok false and a Message rather than as
 * exceptions. Each call builds and disposes its own HttpClient, so calls share no state.
 */
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace calveLor.Services;

/// <summary>一次出口 IP 查询结果。</summary>
public sealed class NetworkDetectionResult
{
    /// <summary>
    /// False whenever Message carries the reason; Ip, Isp and Location are filled only on success.
    /// </summary>
    public bool Ok { get; init; }
    public string Message { get; init; } = string.Empty;
    public string Ip { get; init; } = string.Empty;
    public string Isp { get; init; } = string.Empty;
    public string Location { get; init; } = string.Empty;
}

/// <summary>当前连接方式：系统代理或直连。</summary>
public sealed class ConnectionModeResult
{
    /// <summary>
    /// ProxyEndpoint is "host:port" only when ViaProxy is true, otherwise empty.
    /// </summary>
    public bool ViaProxy { get; init; }
    public string ProxyEndpoint { get; init; } = string.Empty;
}

/// <summary>一次下行测速结果（Mbps）。</summary>
public sealed class SpeedTestResult
{
    public bool Ok { get; init; }
    public string Message { get; init; } = string.Empty;
    public double Mbps { get; init; }
}

/// <summary>多次探测画面服务器的延迟汇总。</summary>
public sealed class LatencyProbeResult
{
    public bool Ok { get; init; }
    /// <summary>
    /// SuccessCount counts samples that got any response, whatever its status; TotalCount is the
    /// requested sample count.
    /// </summary>
    public int SuccessCount { get; init; }
    public int TotalCount { get; init; }
    public double AverageMs { get; init; }
    public double JitterMs { get; init; }
    public string Grade { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
}

/// <summary>检测本机出口 IP、归属地与运营商。</summary>
public sealed class NetworkDetectionService
{
    private const string ApiUrl =
        "http://ip-api.com/json/?fields=status,message,query,countryCode,regionName,city,isp&lang=zh-CN";

    /// <summary>公开测速端点，随机字节，国内可连；测的是本机到此节点的下行带宽。</summary>
    private const string SpeedTestUrl = "https://speed.cloudflare.com/__down?bytes=25000000";

    private const string ScreenServerProbeUrl = "https://mobile.screen-host.example/mobile.html";

    /// <summary>WinINet 刷新选项：通知系统代理设置已变更 / 刷新代理缓存。</summary>
    private const int InternetOptionSettingsChanged = 39;
    private const int InternetOptionRefresh = 37;

    /// <summary>直连（不走代理）查询本机出口 IP。</summary>
    public Task<NetworkDetectionResult> DetectLocalAsync()
    {
        // Passing false makes QueryAsync disable the proxy on its handler, so the reported IP is
        // the direct exit even when a system proxy is configured.
        return QueryAsync(false);
    }

    /// <summary>经系统代理查询出口 IP；未配置系统代理时直接返回提示。</summary>
    public async Task<NetworkDetectionResult> DetectSystemProxyAsync()
    {
        var targetUri = new Uri(ApiUrl);
        var proxy = WebRequest.GetSystemWebProxy();
        // GetProxy hands back the target URI itself when no proxy applies, so comparing the two
        // separates a real proxy from direct access; IsBypassed also catches bypass-list entries.
        var proxied = proxy.GetProxy(targetUri);
        var usesProxy = proxied is not null
            && !string.Equals(proxied.AbsoluteUri, targetUri.AbsoluteUri, StringComparison.OrdinalIgnoreCase)
            && !proxy.IsBypassed(targetUri);
        if (!usesProxy)
        {
            return new NetworkDetectionResult { Ok = false, Message = "未检测到系统代理，当前为直连出网。" };
        }

        return await QueryAsync(true);
    }

    /// <summary>
    /// 用与画面服务器相同的探测地址判断「现在走代理还是直连」。刷新 WinINet
    /// 后再读取，这样 IE 选项或系统代理策略（WPAD/自动配置脚本）的变更也会被
    /// 识别 —— <see cref="WebRequest.GetSystemWebProxy"/> 读的是进程内缓存，
    /// 不刷新就会停留在旧值（常见：启动时是代理模式，关掉后仍显示代理模式）。
    /// </summary>
    public ConnectionModeResult DetectConnectionMode()
    {
        try
        {
            // Must run before GetSystemWebProxy below so the proxy object is built from the
            // refreshed settings.
            RefreshWinInetProxySettings();

            // The screen server URL is used rather than the IP lookup URL, so bypass rules that
            // cover only the screen host are reflected.
            var probeUri = new Uri(ScreenServerProbeUrl);
            var proxy = WebRequest.GetSystemWebProxy();
            var proxied = proxy.GetProxy(probeUri);
            var usesProxy = proxied is not null
                && !string.Equals(proxied.AbsoluteUri, probeUri.AbsoluteUri, StringComparison.OrdinalIgnoreCase)
                && !proxy.IsBypassed(probeUri);

            return new ConnectionModeResult
            {
                ViaProxy = usesProxy,
                ProxyEndpoint = usesProxy ? $"{proxied!.Host}:{proxied.Port}" : string.Empty
            };
        }
        catch
        {
            // Any failure, including the refresh or proxy lookup, is reported as direct mode with
            // no endpoint.
            return new ConnectionModeResult { ViaProxy = false };
        }
    }

    /// <summary>单次探测画面服务器的体感延迟（返回毫秒数），失败返回 null。</summary>
    public async Task<double?> ProbeScreenOnceAsync()
    {
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            var watch = Stopwatch.StartNew();
            using var request = new HttpRequestMessage(HttpMethod.Get, ScreenServerProbeUrl);
            // ResponseHeadersRead stops the clock once headers arrive, so the body download is not
            // counted in the latency.
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            watch.Stop();
            // A non-success status yields null just like a network error or the 5-second timeout.
            return response.IsSuccessStatusCode ? watch.Elapsed.TotalMilliseconds : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// 直连测速节点测量下行带宽（Mbps），最多读取约 8 秒。
    /// </summary>
    public async Task<SpeedTestResult> MeasureDownloadSpeedAsync()
    {
        try
        {
            // UseProxy false measures the direct link even when a system proxy is set.
            using var handler = new HttpClientHandler { UseProxy = false };
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) };
            // The 8-second budget normally ends the transfer well before the 20-second client
            // timeout can.
            using var budget = new CancellationTokenSource(TimeSpan.FromSeconds(8));

            var watch = Stopwatch.StartNew();
            long totalBytes = 0;
            try
            {
                using var response = await client.GetAsync(
                    SpeedTestUrl,
                    HttpCompletionOption.ResponseHeadersRead,
                    budget.Token);
                response.EnsureSuccessStatusCode();
                await using var stream = await response.Content.ReadAsStreamAsync(budget.Token);
                var buffer = new byte[81920];
                while (true)
                {
                    var read = await stream.ReadAsync(buffer, budget.Token);
                    if (read <= 0) break;
                    totalBytes += read;
                }
            }
            catch (OperationCanceledException) when (totalBytes > 0)
            {
                // 正常达到测量时长上限，使用已读字节计算。
            }
            // A cancellation before any byte is read does not match the inner filter and falls to
            // the outer catch as a failure; elapsed time includes the header wait as well as the
            // body transfer.
            watch.Stop();

            // Under 200,000 bytes or under 0.3 s gives an unreliable rate, so it is reported as a
            // failure instead of a number.
            if (totalBytes < 200_000 || watch.Elapsed.TotalSeconds < 0.3)
            {
                return new SpeedTestResult { Ok = false, Message = "测速数据不足，网络可能不稳定，请重试。" };
            }

            // Bytes to megabits per second: 10,000,000 bytes in 8 s gives 80,000,000 bits / 8 /
            // 1,000,000 = 10 Mbps.
            var mbps = totalBytes * 8d / watch.Elapsed.TotalSeconds / 1_000_000d;
            return new SpeedTestResult { Ok = true, Mbps = mbps };
        }
        catch (Exception ex)
        {
            return new SpeedTestResult { Ok = false, Message = $"测速失败：{ex.Message}" };
        }
    }

    /// <summary>
    /// Sends the requested number of direct GETs to the screen server, 120 ms apart, and summarises
    /// the ones that answered; zero or fewer samples sends nothing and returns Ok false.
    /// </summary>
    public async Task<LatencyProbeResult> ProbeScreenServerAsync(int samples = 5)
    {
        try
        {
            using var handler = new HttpClientHandler { UseProxy = false };
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(6) };
            var readings = new List<double>();
            for (var index = 0; index < samples; index++)
            {
                try
                {
                    // 采样计时覆盖整个请求，确保连接、TLS 与网络抖动都被计入。
                    var watch = Stopwatch.StartNew();
                    using var request = new HttpRequestMessage(HttpMethod.Get, ScreenServerProbeUrl);
                    using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
                    watch.Stop();
                    // Any response, even a non-success status, counts as a reading, unlike
                    // ProbeScreenOnceAsync.
                    readings.Add(watch.Elapsed.TotalMilliseconds);
                }
                catch
                {
                    // 单次失败忽略，由成功样本计算结果。
                }
                // No delay after the last sample, so five samples add four 120 ms pauses.
                if (index < samples - 1)
                {
                    await Task.Delay(120);
                }
            }

            if (readings.Count == 0)
            {
                return new LatencyProbeResult
                {
                    Ok = false,
                    TotalCount = samples,
                    Message = "无法连通云机画面服务器，请检查本地网络。"
                };
            }

            var average = readings.Average();
            // Population standard deviation: readings of 100 and 140 ms average 120 and each
            // deviate by 20, giving sqrt((400 + 400) / 2) = 20 ms; a single reading gives 0.
            var jitter = readings.Count > 1
                ? Math.Sqrt(readings.Sum(value => Math.Pow(value - average, 2)) / readings.Count)
                : 0;
            // The top grade needs both an average under 120 ms and no failed sample; 100 ms with 4
            // of 5 successes drops to the middle grade, and 260 ms or more is the lowest.
            var grade = average < 120 && readings.Count == samples ? "优" : average < 260 ? "良" : "较差，画面可能卡顿";
            return new LatencyProbeResult
            {
                Ok = true,
                SuccessCount = readings.Count,
                TotalCount = samples,
                AverageMs = average,
                JitterMs = jitter,
                Grade = grade
            };
        }
        catch (Exception ex)
        {
            return new LatencyProbeResult { Ok = false, TotalCount = samples, Message = $"检测失败：{ex.Message}" };
        }
    }

    private static async Task<NetworkDetectionResult> QueryAsync(bool useSystemProxy)
    {
        try
        {
            using var handler = new HttpClientHandler { UseProxy = useSystemProxy };
            if (useSystemProxy)
            {
                handler.Proxy = WebRequest.GetSystemWebProxy();
                // Default credentials let an authenticating proxy accept the request with the
                // current user's login.
                handler.UseDefaultCredentials = true;
            }
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(6) };
            // GetStringAsync throws on a non-success status, which ends in the catch below.
            var json = await client.GetStringAsync(ApiUrl);
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // A missing or non-"success" status is a failure; the service's own message is passed
            // on when present.
            if (!string.Equals(root.TryGetProperty("status", out var statusElement) ? statusElement.GetString() : null, "success", StringComparison.OrdinalIgnoreCase))
            {
                return new NetworkDetectionResult
                {
                    Ok = false,
                    Message = (root.TryGetProperty("message", out var messageElement) ? messageElement.GetString() : null) ?? "网络查询失败"
                };
            }

            // Absent fields become empty strings rather than failing the lookup.
            var ip = root.TryGetProperty("query", out var queryElement) ? queryElement.GetString() ?? string.Empty : string.Empty;
            var isp = root.TryGetProperty("isp", out var ispElement) ? ispElement.GetString() ?? string.Empty : string.Empty;
            // Blank parts are dropped before joining, so a missing city gives "countryCode/region"
            // with no trailing slash.
            var parts = new[]
            {
                root.TryGetProperty("countryCode", out var countryElement) ? countryElement.GetString() : null,
                root.TryGetProperty("regionName", out var regionElement) ? regionElement.GetString() : null,
                root.TryGetProperty("city", out var cityElement) ? cityElement.GetString() : null
            }.Where(x => !string.IsNullOrWhiteSpace(x));

            return new NetworkDetectionResult
            {
                Ok = true,
                Ip = ip,
                Isp = isp,
                Location = string.Join("/", parts)
            };
        }
        catch (Exception ex)
        {
            // Network errors, timeouts, invalid JSON and non-string fields, which make GetString
            // throw, all end here.
            return new NetworkDetectionResult { Ok = false, Message = $"无法连接检测服务：{ex.Message}" };
        }
    }

    [DllImport("wininet.dll", SetLastError = true)]
    private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

    private static void RefreshWinInetProxySettings()
    {
        try
        {
            InternetSetOption(IntPtr.Zero, InternetOptionSettingsChanged, IntPtr.Zero, 0);
            // Settings-changed is sent before refresh, so the refresh reloads the settings just
            // marked as changed; the boolean results are not checked.
            InternetSetOption(IntPtr.Zero, InternetOptionRefresh, IntPtr.Zero, 0);
        }
        catch
        {
            // 刷新失败时沿用读取到的代理缓存。
        }
    }

    /// <summary>
    /// Maps an ISP name to a Chinese carrier label by case-insensitive substring tests in order, so
    /// the first match wins; unmatched names return unchanged in their original case, and null or
    /// blank gives an empty string.
    /// </summary>
    public static string LocalizeCarrier(string isp)
    {
        if (string.IsNullOrWhiteSpace(isp)) return string.Empty;
        var value = isp.ToLowerInvariant();
        // "ct " keeps its trailing space, so it matches only when a space follows those letters.
        if (value.Contains("telecom") || value.Contains("chinanet") || value.Contains("ct "))
            return "中国电信";
        if (value.Contains("mobile") || value.Contains("cmcc") || value.Contains("tietong"))
            return "中国移动";
        if (value.Contains("unicom") || value.Contains("cnc") || value.Contains("cua"))
            return "中国联通";
        if (value.Contains("cernet") || value.Contains("education")) return "教育网";
        if (value.Contains("broadcast") || value.Contains("cbn")) return "广电网";
        return isp;
    }
}
