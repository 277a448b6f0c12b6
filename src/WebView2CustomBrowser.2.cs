using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Identity.Client.Extensibility;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

public class WebView2CustomBrowser : ICustomWebUi
{
    /// <summary>
    /// Shows a modal sign-in window. It completes with the full address, query included, of the
    /// first navigation whose address starts with redirectUri; that navigation is cancelled as it
    /// starts, since nothing serves the address. Closing the window earlier cancels the task.
    /// </summary>
    public async Task<Uri> AcquireAuthorizationCodeAsync(Uri authorizationUri, Uri redirectUri, CancellationToken cancellationToken)
    {
        var tcs = new TaskCompletionSource<Uri>();
        Window window = new Window
        {
            Width = 800,
            Height = 600,
            Title = "Sign in",
            WindowStartupLocation = WindowStartupLocation.CenterScreen
        };
        WebView2 webView = new WebView2
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        window.Content = webView;
        // The browser core must be ready before Navigate can be called, and it starts only once
        // the window has a handle, so it is set up when the window is shown.
        window.Loaded += async (sender, args) =>
        {
            await webView.EnsureCoreWebView2Async(null, null);
            webView.CoreWebView2.NavigationStarting += (s, e) =>
            {
                if (e.Uri.StartsWith(redirectUri.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    e.Cancel = true;
                    tcs.TrySetResult(new Uri(e.Uri));
                    window.Close();
                }
            };
            webView.CoreWebView2.Navigate(authorizationUri.ToString());
        };
        // A close caused by a successful redirect finds the task already completed, so the result
        // stands and no cancel is set.
        window.Closed += (sender, args) =>
        {
            if (!tcs.Task.IsCompleted)
            {
                tcs.TrySetCanceled();
            }
        };
        // ShowDialog blocks until the window closes, so the task is already finished when it is
        // awaited.
        window.ShowDialog();
        return await tcs.Task;
    }
}
