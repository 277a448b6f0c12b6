/*
 * Drives WebView2 controls for mail display and editing: it opens a message in its own window,
 * navigates with one delayed retry when the browser core is not ready yet, and reads or writes
 * editor HTML through scripts. The retry and the content setter both wait on a timer and then go
 * back through the dispatcher, because timer callbacks run off the UI thread.
 */
using System.Net.Http;
using System.Text;
using System.Windows;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Web.WebView2.Core;
using static System.Net.WebRequestMethods;

namespace SylaTra
{
	internal class WV2Helper
	{
		internal static void OpenWV2Window(PkeeMail pkee, double height, double width)
		{
			Window window = new()
			{
				Height = height,
				Width = width,
				Title = pkee.subject,
			};

			string html = HATHelper.Prepare4BrowserNavigate(pkee);

			// The returned string is treated as a local path and turned into a file URI for the
			// new browser.
			Uri destUri = new Uri("file://" + html);

			WebView2 wv2 = new()
			{
				Source = destUri,
			};

			window.Content = wv2;
			window.Show();
		}

		internal static void Navigate2(WebView2 wv2, string file)
		{
			if (wv2.CoreWebView2 != null)
			{
				wv2.CoreWebView2.Navigate(file);
				return;
			}

			// Error Handling for not finding the CoreWebView2 right away
			Logger.Instance.Error("Navigate failed, CoreWebView2 is null");

			// Retry once after about a second; the timer stops on its first tick, so a second
			// failure is only logged.
			System.Timers.Timer t = new(999);
			t.Elapsed += async delegate (object? sender, System.Timers.ElapsedEventArgs args)
			{
				t.Stop();

				// Elapsed fires on a pool thread, so the control is touched only through its
				// dispatcher.
				wv2.Dispatcher.Invoke(() =>
				{
					if (wv2.CoreWebView2 != null)
					{
						wv2.CoreWebView2.Navigate(file);
						return;
					}
					else
					{
						Logger.Instance.Error("Navigate failed, CoreWebView2 is still null");
					}
				});
			};
			t.Start();
		}

		internal static async void ExecuteScript(WebView2 wv2, string script)
		{
			await wv2.CoreWebView2.ExecuteScriptAsync(script);
		}

		internal static async void SetContent(WebView2 wv2, string content)
		{
			// JSON serialization yields a quoted, escaped JavaScript string literal, so quotes or
			// newlines in the HTML cannot break the script.
			string script = "tinymce.activeEditor.setContent(" + System.Text.Json.JsonSerializer.Serialize(content) + ")";

			// tinymce is taking its sweet time...
			System.Timers.Timer t = new(500);
			t.Elapsed += async delegate (object? sender, System.Timers.ElapsedEventArgs args)
			{
				t.Stop();

				Application.Current.Dispatcher.Invoke(() =>
				{
					wv2.ExecuteScriptAsync(script);
				});
			};
			t.Start();
		}

		internal static void IncreaseHeight(WebView2 wv2, double max)
		{
			// Grows by 185 per call, capped at max: ActualHeight 400 with max 500 gives 500.
			double height = Math.Min(wv2.ActualHeight + 185, max);
			wv2.Height = height;
		}

		internal static async Task<string> GetQuillContent(WebView2 wv2, PkeeMail pkee)
		{
			try
			{
				string script = "getQuillHtml();";
				string content = await wv2.ExecuteScriptAsync(script);

				// ExecuteScriptAsync returns JSON, so a JavaScript null arrives as the text null.
				if (content == null || content.Equals("null"))
				{
					return null;
				}

				// Strip the surrounding JSON quotes, leaving the Base64 payload to decode as
				// UTF-8.
				content = content.Substring(1, content.Length - 2);
				var base64 = Convert.FromBase64String(content);
				return (Encoding.UTF8.GetString(base64));
			}
			catch (Exception e)
			{
				MessageBox.Show("darn");
				Logger.Instance.Error("GetQuillContent Failed " + e.Message);
				// On failure the caller still gets the message's stored HTML, with the error text
				// in front of it.
				return e.Message + "<br>" + pkee.html;
			}
		}

		internal static async Task<string> GetTinyContent(WebView2 wv2, PkeeMail pkee)
		{
			try
			{
				string script = "tinymce.activeEditor.getContent();";
				string content = await wv2.ExecuteScriptAsync(script);

				// Undo the backslash escapes in the returned JSON string, then trim its
				// surrounding quotes.
				content = System.Text.RegularExpressions.Regex.Unescape(content);
				if (content.StartsWith("\""))
				{
					content = content.Substring(1, content.Length - 2);
				}

				return (content);
			}
			catch (Exception e)
			{
				MessageBox.Show("darn");
				Logger.Instance.Error("GetTinyContent Failed " + e.Message);
				return e.Message + "<br>" + pkee.html;
			}
		}
	}
}
