/*
 * Static helpers drive WebView2 controls: they open a window on a prepared local file, navigate
 * with one delayed retry, run scripts, grow height stepwise, and read editor HTML back through
 * script results. Both content readers return the error text followed by the mail's html on
 * failure.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace SylaTra
{
    class WV2Helper
    {
        internal static void OpenWV2Window(PkeeMail pkee, double height, double width)
        {
            Window window = new Window();
            window.Height = height;
            window.Width = width;
            window.Title = pkee.subject;
            string file = HATHelper.Prepare4BrowserNavigate(pkee);
            Uri uri = new Uri("file://" + file);
            WebView2 wv2 = new WebView2();
            wv2.Source = uri;
            window.Content = wv2;
            window.Show();
        }

        internal static void Navigate2(WebView2 wv2, string file)
        {
            if (wv2.CoreWebView2 != null)
            {
                wv2.CoreWebView2.Navigate(file);
            }
            else
            {
                Logger.Instance.Error("Navigate failed, CoreWebView2 is null");
                // One retry after 999 ms; Elapsed fires on a thread-pool thread, so the attempt is
                // marshalled through the control's Dispatcher, and Stop keeps it from repeating.
                var timer = new System.Timers.Timer(999);
                timer.Elapsed += async (sender, args) =>
                {
                    timer.Stop();
                    wv2.Dispatcher.Invoke(() =>
                    {
                        if (wv2.CoreWebView2 != null)
                        {
                            wv2.CoreWebView2.Navigate(file);
                        }
                        else
                        {
                            Logger.Instance.Error("Navigate failed, CoreWebView2 is still null");
                        }
                    });
                };
                timer.Start();
            }
        }

        internal static async void ExecuteScript(WebView2 wv2, string script)
        {
            // Callers cannot await this, and the script's result is discarded.
            await wv2.CoreWebView2.ExecuteScriptAsync(script);
        }

        internal static void IncreaseHeight(WebView2 wv2, double max)
        {
            // Adds 185 per call, capped at max: ActualHeight 400 with max 500 gives 500, while 200
            // gives 385.
            var h = wv2.ActualHeight + 185;
            double hh = Math.Min(h, max);
            wv2.Height = hh;
        }


        internal static async Task<string> GetQuillContent(WebView2 wv2, PkeeMail pkee)
        {
            try
            {
                string getContentScript = "getQuillHtml();";
                var content = await wv2.ExecuteScriptAsync(getContentScript);
                // Results arrive as JSON, so null comes back as the text null and a string comes
                // wrapped in quotes, which are stripped before Base64 decoding into UTF-8 HTML.
                if (content == null || content.Equals("null")) return null;
                content = content.Substring(1, content.Length - 2);
                byte[] bytes = Convert.FromBase64String(content);
                var decodedData = Encoding.UTF8.GetString(bytes);
                return decodedData;
            }
            catch (Exception ex)
            {
                MessageBox.Show("darn");
                Logger.Instance.Error("GetQuillContent Failed " + ex.Message);
                return ex.Message + "<br>" + pkee.html;
            }
        }

        internal static async Task<string> GetTinyContent(WebView2 wv2, PkeeMail pkee)
        {
            try
            {
                string getContentScript = "tinymce.activeEditor.getContent();";
                var content = await wv2.ExecuteScriptAsync(getContentScript);
                // Unescape undoes escapes such as \" and \n in the JSON string, then any
                // surrounding quotes are trimmed.
                content = System.Text.RegularExpressions.Regex.Unescape(content);
                if (content.StartsWith("\"")) {
                    content = content.Substring(1, content.Length - 2);
                }
                return content;
            }
            catch (Exception ex)
            {
                MessageBox.Show("darn");
                Logger.Instance.Error("GetTinyContent Failed " + ex.Message);
                return ex.Message + "<br>" + pkee.html;
            }
        }

    }
}
