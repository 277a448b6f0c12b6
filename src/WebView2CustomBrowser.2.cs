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
    /// first successful navigation whose address starts with redirectUri. Closing the window
    /// earlier cancels the task.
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
        // The browser core must be ready before Navigate can be called.
        await webView.EnsureCoreWebView2Async(null, null);
        webView.CoreWebView2.Navigate(authorizationUri.ToString());
        webView.CoreWebView2.NavigationCompleted += (sender, args) =>
        {
            if (args.IsSuccess && webView.Source.ToString().StartsWith(redirectUri.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                tcs.TrySetResult(new Uri(webView.Source.ToString()));
                window.Close();
            }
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
