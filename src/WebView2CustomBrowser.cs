/*
 * Shows a modal sign-in window with an embedded browser for the authentication library's
 * interactive flow, and returns the redirect URI that carries the result. A TaskCompletionSource
 * links the browser events to the awaited result. The browser is created once the window is shown.
 * A navigation to an address that starts with the redirect URI is cancelled as it starts, since
 * nothing serves that address; the address completes the result and the window closes. Closing
 * the window before that cancels it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Identity.Client.Extensibility;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

public class WebView2CustomBrowser : ICustomWebUi
{
    public async Task<Uri> AcquireAuthorizationCodeAsync(Uri authorizationUri, Uri redirectUri, CancellationToken cancellationToken)
    {
        var tcs = new TaskCompletionSource<Uri>();

        var window = new Window
        {
            Width = 800,
            Height = 600,
            Title = "Sign in",
            WindowStartupLocation = WindowStartupLocation.CenterScreen
        };

        var webView = new WebView2
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            VerticalAlignment = System.Windows.VerticalAlignment.Stretch
        };

        window.Content = webView;

        // The WebView2 creates its browser only once it has a window handle, so it starts when
        // the window is shown.
        window.Loaded += async (sender, args) =>
        {
            await webView.EnsureCoreWebView2Async();
            webView.CoreWebView2.NavigationStarting += (s, e) =>
            {
                // The prefix test ignores case, so a redirect that adds a query string after the
                // registered URI still matches.
                if (e.Uri.StartsWith(redirectUri.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    e.Cancel = true;
                    tcs.TrySetResult(new Uri(e.Uri));
                    window.Close();
                }
            };
            webView.CoreWebView2.Navigate(authorizationUri.ToString());
        };

        window.Closed += (sender, args) =>
        {
            if (!tcs.Task.IsCompleted)
            {
                tcs.TrySetCanceled();
            }
        };

        window.ShowDialog();
        // ShowDialog returns only after Closed has run, so by now the task is settled. A window
        // closed by the user surfaces to the caller as a cancelled task.
        return await tcs.Task;
    }
}
