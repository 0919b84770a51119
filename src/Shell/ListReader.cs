/*
 * Loads a URL in a WebView2 control, waits for that navigation to complete, and returns the page's
 * rendered HTML.
 */
using System.IO;
using System.Text.Json;
using Microsoft.UI.Xaml.Controls;

namespace Fenmetor.Shell;

public sealed class ListReader
{
    WebView2 _web;

    public ListReader(WebView2 web) => _web = web;

    // 쪽을 열고 HTML을 돌려준다

    public async Task<string> ReadAsync(string url, CancellationToken cancel = default)
    {
        await _web.EnsureCoreWebView2Async();
        var core = _web.CoreWebView2;

        // RunContinuationsAsynchronously keeps the awaiting code from running inline inside the
        // WebView2 event. TrySetResult ignores any later completion events.
        var done = new TaskCompletionSource<Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        void handler(Microsoft.Web.WebView2.Core.CoreWebView2 sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e) => done.TrySetResult(e);
        core.NavigationCompleted += handler;
        try
        {
            core.Navigate(url);
            try
            {
                // Waits at most 30 seconds, and a timeout becomes an IOException. Cancellation
                // propagates as OperationCanceledException.
                var args = await done.Task.WaitAsync(TimeSpan.FromSeconds(30), cancel);
                if (!args.IsSuccess) throw new IOException($"쪽을 열지 못했습니다({args.WebErrorStatus})");
            }
            catch (TimeoutException)
            {
                throw new IOException("30초 안에 쪽이 열리지 않았습니다");
            }
        }
        finally
        {
            core.NavigationCompleted -= handler;   // 실패해도 뗀다 — 남겨 두면 다음 호출의 TCS에 전달돼 그 쪽 대기를 알림 없이 풀어 버린다
        }

        // ExecuteScriptAsync returns the script result as a JSON literal, so deserializing it
        // unescapes the HTML. A JSON null yields an empty string.
        return JsonSerializer.Deserialize<string>(await core.ExecuteScriptAsync("document.documentElement.outerHTML")) ?? "";
    }
}
