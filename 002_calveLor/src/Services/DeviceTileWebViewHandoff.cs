/*
 * Offers one awaitable step that blanks a WebView2 tile and reports whether the blanking was
 * confirmed. It listens to navigation events only for the duration of that call.
 */
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;

namespace calveLor.Services;

/// <summary>
/// 在宿主窗口连接等操作开始前，停止已经存在的 WebView2 内嵌播放。
///
/// 通过导航到空白文档实现；仅当该次导航成功完成且 CoreWebView2.Source 确认为空白文档时返回 true，
/// 超时则返回 false。
/// </summary>
internal static class DeviceTileWebViewHandoff
{
    public static async Task<bool> SuspendAsync(
        WebView2 webView,
        TimeSpan? timeout = null)
    {
        // The events and Navigate are called on CoreWebView2 without a null check, so the control
        // must already have been initialised.
        var coreWebView = webView.CoreWebView2;
        // Continuations run asynchronously, so setting the result inside the event handler does
        // not resume the awaiting caller on the event's own call stack.
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        ulong? blankNavigationId = null;
        void NavigationStarting(CoreWebView2 sender, CoreWebView2NavigationStartingEventArgs args)
        {
            // Recording this navigation's id lets the completion handler ignore other navigations
            // that finish in the meantime.
            if (string.Equals(args.Uri, "about:blank", StringComparison.OrdinalIgnoreCase))
                blankNavigationId = args.NavigationId;
        }

        void NavigationCompleted(CoreWebView2 sender, CoreWebView2NavigationCompletedEventArgs args)
        {
            if (args.NavigationId == blankNavigationId)
            {
                completion.TrySetResult(
                    args.IsSuccess &&
                    string.Equals(sender.Source, "about:blank", StringComparison.OrdinalIgnoreCase));
            }
        }

        // The handlers are attached before Navigate so the starting event of this navigation
        // cannot be missed.
        coreWebView.NavigationStarting += NavigationStarting;
        coreWebView.NavigationCompleted += NavigationCompleted;
        try
        {
            coreWebView.Navigate("about:blank");
            var finished = await Task.WhenAny(
                completion.Task,
                Task.Delay(timeout ?? TimeSpan.FromSeconds(2)));
            // A completion arriving after the default two seconds counts as false. The handlers
            // are removed in finally, so later events no longer reach this completion.
            return finished == completion.Task && await completion.Task;
        }
        finally
        {
            coreWebView.NavigationStarting -= NavigationStarting;
            coreWebView.NavigationCompleted -= NavigationCompleted;
        }
    }
}
