/*
 * Counts network bytes sent and received by this process and its WebView2 browser processes
 * through a kernel ETW session on TCP and UDP send and receive events. Start checks for elevation,
 * opens the session, runs its blocking event pump on a pool thread, and starts a loop that
 * rebuilds the tracked process IDs every four seconds. The event handlers add matching event sizes
 * to two shared counters with Interlocked, and SampleRate drains those counters and divides by the
 * time since the previous sample. Dispose stops the loop and the session.
 */
using System.Diagnostics;
using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Session;
using Microsoft.Web.WebView2.Core;

namespace calveLor.Services;

/// <summary>一次流量采样结果（KB/s）。</summary>
public sealed class TrafficRateSample
{
    public bool Ok { get; init; }
    public double DownKBps { get; init; }
    public double UpKBps { get; init; }
    public string Message { get; init; } = string.Empty;
}

/// <summary>
/// 监控本进程树（含 WebView2 浏览器子进程）的实时下行 / 上行流量。
/// 使用系统内核 ETW（TCP/IP Send·Recv）按进程统计字节数，无需内核驱动；
/// 需要管理员权限。
/// </summary>
public sealed class NetworkTrafficMonitorService : IDisposable
{
    /// <summary>
    /// A fixed session name lets Start find and stop a session left behind by an earlier run.
    /// </summary>
    private const string SessionName = "RalteVelNetTrafficMon";

    private readonly int ownProcessId = Environment.ProcessId;
    private readonly Stopwatch sampleClock = new();

    /// <summary>
    /// Replaced as a whole by the refresh loop through Volatile.Write and never changed in place,
    /// so handlers on the ETW thread always read a complete set.
    /// </summary>
    private HashSet<int> trackedProcessIds;
    private CoreWebView2Environment? webViewEnvironment;
    private TraceEventSession? session;
    private CancellationTokenSource? refreshLoopCancellation;
    private long bytesDown;
    private long bytesUp;
    private string startError = string.Empty;

    public NetworkTrafficMonitorService()
    {
        trackedProcessIds = new HashSet<int> { ownProcessId };
    }

    public bool IsActive { get; private set; }

    /// <summary>绑定 WebView2 子进程查询所需的环境对象（可在启动监控前设置）。</summary>
    public void AttachWebViewEnvironment(CoreWebView2Environment? environment)
    {
        webViewEnvironment = environment;
    }

    /// <summary>启动监控；失败时返回 false 并给出原因（需要管理员权限）。</summary>
    public bool Start(out string error)
    {
        // Calling Start again while active does nothing and reports success.
        if (IsActive)
        {
            error = string.Empty;
            return true;
        }

        try
        {
            // Without elevation nothing is opened, and the reason is kept so SampleRate can report
            // it.
            if (TraceEventSession.IsElevated() != true)
            {
                startError = "需要管理员权限才能统计软件流量。";
                error = startError;
                return false;
            }

            // 先清理上一次崩溃/强杀残留的会话名。
            if (TraceEventSession.GetActiveSessionNames().Contains(SessionName))
            {
                // Opening with Create over the existing name and disposing at once with
                // StopOnDispose stops the leftover session before the new one is made.
                using var stale = new TraceEventSession(SessionName, TraceEventSessionOptions.Create) { StopOnDispose = true };
            }

            session = new TraceEventSession(SessionName, TraceEventSessionOptions.Create) { StopOnDispose = true };
            session.EnableKernelProvider(KernelTraceEventParser.Keywords.NetworkTCPIP);

            session.Source.Kernel.TcpIpRecv += OnReceive;
            session.Source.Kernel.TcpIpRecvIPV6 += OnReceive;
            session.Source.Kernel.UdpIpRecv += OnReceive;
            session.Source.Kernel.UdpIpRecvIPV6 += OnReceive;
            session.Source.Kernel.TcpIpSend += OnSend;
            session.Source.Kernel.TcpIpSendIPV6 += OnSend;
            session.Source.Kernel.UdpIpSend += OnSend;
            session.Source.Kernel.UdpIpSendIPV6 += OnSend;

            _ = Task.Run(() =>
            {
                // Process blocks until the session stops, so it runs on a pool thread; disposing
                // the session ends it.
                try { session.Source.Process(); }
                catch { /* 会话被停止时退出处理循环 */ }
            });

            refreshLoopCancellation = new CancellationTokenSource();
            _ = RunProcessRefreshLoopAsync(refreshLoopCancellation.Token);

            sampleClock.Restart();
            IsActive = true;
            error = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            startError = $"流量监控启动失败：{ex.Message}";
            error = startError;
            session?.Dispose();
            session = null;
            IsActive = false;
            return false;
        }
    }

    /// <summary>返回自上次采样以来的平均速率。</summary>
    public TrafficRateSample SampleRate()
    {
        if (!IsActive)
        {
            return new TrafficRateSample { Ok = false, Message = string.IsNullOrEmpty(startError) ? "监控未启动" : startError };
        }

        var seconds = sampleClock.Elapsed.TotalSeconds;
        sampleClock.Restart();
        if (seconds <= 0)
        {
            return new TrafficRateSample { Ok = true, DownKBps = 0, UpKBps = 0 };
        }

        // Exchange reads and zeroes each counter in one step, so no event is counted twice or lost
        // between samples; 2,048,000 bytes down over 2 s gives 2,048,000 / 1024 / 2 = 1000 KB/s.
        var down = Interlocked.Exchange(ref bytesDown, 0);
        var up = Interlocked.Exchange(ref bytesUp, 0);
        return new TrafficRateSample
        {
            Ok = true,
            DownKBps = down / 1024d / seconds,
            UpKBps = up / 1024d / seconds
        };
    }

    private void OnReceive(TraceEvent data)
    {
        if (!trackedProcessIds.Contains(data.ProcessID)) return;
        Interlocked.Add(ref bytesDown, GetEventSize(data));
    }

    private void OnSend(TraceEvent data)
    {
        if (!trackedProcessIds.Contains(data.ProcessID)) return;
        Interlocked.Add(ref bytesUp, GetEventSize(data));
    }

    private static long GetEventSize(TraceEvent data)
    {
        // The boxed payload is matched against uint, int and long; a missing field or any other
        // type counts as zero.
        return data.PayloadByName("size") switch
        {
            uint size => size,
            int size => size,
            long size => size,
            _ => 0L
        };
    }

    private async Task RunProcessRefreshLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // Rebuilt from scratch each pass, so exited WebView2 processes drop out while this
                // process always stays in.
                var ids = new HashSet<int> { ownProcessId };
                if (webViewEnvironment is not null)
                {
                    var infos = await webViewEnvironment.GetProcessExtendedInfosAsync();
                    foreach (var info in infos)
                    {
                        ids.Add(info.ProcessInfo.ProcessId);
                    }
                }

                Volatile.Write(ref trackedProcessIds, ids);
            }
            catch
            {
                // WebView2 进程枚举偶发失败，保留上一次的进程集合。
            }

            try { await Task.Delay(TimeSpan.FromSeconds(4), cancellationToken); }
            catch (TaskCanceledException) { break; }
        }
    }

    public void Dispose()
    {
        // The refresh loop is cancelled first, then disposing the session stops it and ends the
        // Process call on the pool thread.
        refreshLoopCancellation?.Cancel();
        refreshLoopCancellation?.Dispose();
        session?.Dispose();
        session = null;
        IsActive = false;
    }
}
