/*
 * Small static helpers shared by the screens, the tables and the mail code: Unix time, value
 * conversion from database and registry objects, the per-user folders, and the text and HTML
 * clean-ups. The string cleaners give "" for null.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace SylaTra
{
    internal static class Util
    {
        /// <summary>
        /// Whole seconds since 1970-01-01 UTC; an Unspecified kind counts as local time, as in
        /// RegistrySettings.UpdateRead.
        /// </summary>
        internal static long date2Unix(DateTime when)
        {
            return new DateTimeOffset(when).ToUnixTimeSeconds();
        }

        internal static DateTime unix2DateTime(long seconds)
        {
            return DateTimeOffset.FromUnixTimeSeconds(seconds).LocalDateTime;
        }

        /// <summary>
        /// Any number or numeric text as an int; null, DBNull and anything unparsable give the
        /// fallback.
        /// </summary>
        internal static int GetInt(object thing, int fallback)
        {
            long value = GetLong(thing, fallback);
            return value < int.MinValue || value > int.MaxValue ? fallback : (int)value;
        }

        internal static long GetLong(object thing)
        {
            return GetLong(thing, 0);
        }

        private static long GetLong(object thing, long fallback)
        {
            if (thing == null || thing is DBNull)
                return fallback;
            if (thing is string text)
                return long.TryParse(text.Trim(), out long parsed) ? parsed : fallback;
            try
            {
                return Convert.ToInt64(thing);
            }
            catch (Exception)
            {
                return fallback;
            }
        }

        internal static string GetString(object thing)
        {
            return Utility.GetString(thing);
        }

        /// <summary>
        /// True for a true bool, a non-zero number (SQLite BOOLEAN columns) or the text "true"
        /// in any case.
        /// </summary>
        internal static bool GetBool(object thing)
        {
            if (thing == null || thing is DBNull)
                return false;
            if (thing is bool b)
                return b;
            if (thing is long || thing is int || thing is short || thing is byte)
                return Convert.ToInt64(thing) != 0;
            return thing.ToString().Trim().ToLower().Equals("true");
        }

        /// <summary>
        /// The per-user application folder, created on first use; it ends with a separator, as
        /// Logger joins file names to it directly.
        /// </summary>
        internal static string MyFolder()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SylaTra");
            Directory.CreateDirectory(folder);
            return folder + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// The wwwroot folder copied beside the program, without a trailing separator.
        /// </summary>
        internal static string WwwRoot()
        {
            return Path.Combine(AppContext.BaseDirectory, "wwwroot");
        }

        /// <summary>
        /// Where the pages handed to the browser are written; HATHelper empties it at launch.
        /// </summary>
        internal static string BrowserFilesFolder()
        {
            string folder = Path.Combine(MyFolder(), "BrowserFiles");
            Directory.CreateDirectory(folder);
            return folder;
        }

        internal static bool InDebugMode()
        {
            return Debugger.IsAttached;
        }

        internal static string HHMMSSTimeStamp()
        {
            return DateTime.Now.ToString("HH:mm:ss");
        }

        /// <summary>
        /// Puts ins right after the opening body tag, or in front of html when it has none.
        /// </summary>
        internal static string InsertAtTop(string ins, string html)
        {
            html ??= string.Empty;
            int body = html.IndexOf("<body", StringComparison.OrdinalIgnoreCase);
            int close = body < 0 ? -1 : html.IndexOf('>', body);
            if (close < 0)
                return ins + html;
            return html.Insert(close + 1, ins);
        }

        /// <summary>
        /// Puts ins right before the closing body tag, or after html when it has none.
        /// </summary>
        internal static string InsertAtBottom(string ins, string html)
        {
            html ??= string.Empty;
            int close = html.LastIndexOf("</body", StringComparison.OrdinalIgnoreCase);
            if (close < 0)
                return html + ins;
            return html.Insert(close, ins);
        }

        /// <summary>
        /// Removes every block from startTag through the next endTag, ignoring case. A block
        /// without its end is left in place.
        /// </summary>
        internal static string RemoveSomeContent(string html, string startTag, string endTag)
        {
            if (string.IsNullOrEmpty(html))
                return string.Empty;
            int start = html.IndexOf(startTag, StringComparison.OrdinalIgnoreCase);
            while (start >= 0)
            {
                int end = html.IndexOf(endTag, start, StringComparison.OrdinalIgnoreCase);
                if (end < 0)
                    break;
                html = html.Remove(start, end + endTag.Length - start);
                start = html.IndexOf(startTag, start, StringComparison.OrdinalIgnoreCase);
            }
            return html;
        }

        /// <summary>
        /// Drops NUL characters and comments from received HTML.
        /// </summary>
        internal static string QuickCleanHtml(string html)
        {
            if (string.IsNullOrEmpty(html))
                return string.Empty;
            return RemoveSomeContent(html.Replace("\0", ""), "<!--", "-->");
        }

        /// <summary>
        /// HTML made safe to pass inside a script string: comments, head, scripts and styles
        /// removed and line breaks turned into spaces.
        /// </summary>
        internal static string CleanHtmlStrict(string html)
        {
            html = HATHelper.CleanHtml(QuickCleanHtml(html));
            return html.Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ").Trim();
        }

        /// <summary>
        /// A chat reply without markdown code fences and without html, head and body wrappers.
        /// </summary>
        internal static string CleanChatResponse(string reply)
        {
            if (string.IsNullOrEmpty(reply))
                return string.Empty;
            reply = Regex.Replace(reply, @"```[a-zA-Z]*", "");
            reply = RemoveSomeContent(reply, "<head", "</head>");
            reply = Regex.Replace(reply, @"<!DOCTYPE[^>]*>|</?(html|body)\b[^>]*>", "", RegexOptions.IgnoreCase);
            return reply.Trim();
        }

        internal static string Text2Html(string text)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;
            string html = WebUtility.HtmlEncode(text.Replace("\r\n", "\n"));
            return "<div>" + html.Replace("\n", "<br>") + "</div>";
        }

        /// <summary>
        /// Turns single quotes into the entity &amp;#39;, which can't end a quoted script string
        /// and reads as a quote in the editor; backslashes are left alone.
        /// </summary>
        internal static string EscapeSingleQuotes(string text)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;
            return text.Replace("'", "&#39;");
        }

        /// <summary>
        /// Line breaks made plain \n, with at most one blank line in a row and none at the ends.
        /// </summary>
        internal static string CleanExcessiveNewLines(string text)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;
            text = text.Replace("\r\n", "\n").Replace("\r", "\n");
            return Regex.Replace(text, @"\n[ \t]*(\n[ \t]*)+\n", "\n\n").Trim('\n');
        }

        /// <summary>
        /// At most two line breaks (&lt;br&gt; in any form) in a row.
        /// </summary>
        internal static string CleanExcessiveBreaks(string html)
        {
            if (string.IsNullOrEmpty(html))
                return string.Empty;
            return Regex.Replace(html, @"(<br\s*/?>\s*){3,}", "<br><br>", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Whitespace-only lines emptied, then runs of blank lines reduced to one.
        /// </summary>
        internal static string ReduceBlankLines(string text)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;
            text = Regex.Replace(text, @"^[ \t]+$", "", RegexOptions.Multiline);
            return CleanExcessiveNewLines(text);
        }

        /// <summary>
        /// Tabs, non-breaking and repeated spaces made single spaces, and each line trimmed.
        /// </summary>
        internal static string CleanText(string text)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;
            text = text.Replace("\r\n", "\n").Replace('\u00a0', ' ').Replace('\t', ' ');
            text = Regex.Replace(text, @" {2,}", " ");
            return string.Join("\n", text.Split('\n').Select(line => line.Trim()));
        }

        /// <summary>
        /// Wraps each line at word boundaries so no line is longer than width, unless a single
        /// word is.
        /// </summary>
        internal static string FormatParagraph(string text, int width)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;
            var sb = new StringBuilder();
            foreach (string line in text.Replace("\r\n", "\n").Split('\n'))
            {
                int length = 0;
                foreach (string word in line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    if (length > 0 && length + 1 + word.Length > width)
                    {
                        sb.Append('\n');
                        length = 0;
                    }
                    else if (length > 0)
                    {
                        sb.Append(' ');
                        length++;
                    }
                    sb.Append(word);
                    length += word.Length;
                }
                sb.Append('\n');
            }
            return sb.ToString().TrimEnd('\n');
        }

        /// <summary>
        /// Splits "Name &lt;mail@host&gt;" into its name and address; a bare address is both.
        /// </summary>
        internal static void getNameEmail(string address, out string name, out string email)
        {
            address = (address ?? string.Empty).Trim();
            email = EmailUtil.Strip(address).Trim();
            int ix = address.IndexOf('<');
            name = ix > 0 ? address.Substring(0, ix).Trim().Trim('"').Trim() : string.Empty;
            if (name.Length == 0)
                name = email;
        }

        internal static bool IsEmail(string address)
        {
            return !string.IsNullOrEmpty(address) && Regex.IsMatch(address.Trim(), @"^[^@\s<>]+@[^@\s<>]+\.[^@\s<>.]+$");
        }
    }
}
