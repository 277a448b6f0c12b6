/*
 * Writes message HTML as files in the browser-files folder, named from the message uid, and
 * derives plain text and short tooltips from HTML. Prepare4BrowserNavigate parses the HTML with
 * HtmlAgilityPack, removes scripts, styles and comments, then saves it. CleanHtml removes similar
 * content at string level through Util. CleanUpAtLaunch deletes the folder's files on a separate
 * thread.
 */
using HtmlAgilityPack;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Windows.Data.Html;

namespace SylaTra
{
    class HATHelper
    {
        // Build all the contents
        internal static string Prepare4BrowserNavigate(PkeeMail pkee)
        {
            string path = CreateFilepath(pkee.uid, "html");

            HtmlDocument doc = new HtmlDocument();
            doc.LoadHtml(pkee.html);
            Clean(doc);

            // Save the cleaned HTML
            doc.Save(path);
            return path;
        }

        // wraps a string of content, writes the file and returns the file path.
        internal static string CreateHtmlDocument(string uuid, string content, bool text = false)
        {
            if (content == null || content.Length == 0)
            {
                return string.Empty;
            }

            // The text flag only changes the suffix. The content is still parsed and saved by
            // HtmlAgilityPack.
            var suffix = text?"txt" : "html";

            string path = CreateFilepath(uuid, suffix);

            HtmlDocument doc = new HtmlDocument();
            doc.LoadHtml(content);
            doc.Save(path);
            return path;
        }


        internal static void Clean(HtmlDocument doc)
        {
            // Get rid of scripts and styles
            foreach (var node in doc.DocumentNode.Descendants("script").ToList())
                node.Remove();

            foreach (var node in doc.DocumentNode.Descendants("style").ToList())
                node.Remove();

            // remove comments
            foreach (var node in doc.DocumentNode.DescendantsAndSelf()
                                                 .Where(n => n.NodeType == HtmlNodeType.Comment)
                                                 .ToList())
            {
                node.Remove();
            }
        }

        internal static string CleanHtml(string html)
        {
            // The head block goes first, so scripts and styles inside it are removed along with
            // it.
            html = Util.RemoveSomeContent(html, @"<head", @"</head>");
            html = Util.RemoveSomeContent(html, @"<script", @"</script>");
            html = Util.RemoveSomeContent(html, @"<style", @"</style>");
            return html;
        }

        internal static string Html2Text(string html)
        {
            String text = HtmlUtilities.ConvertToText(html);
            return CleanText(text);
        }

        internal static string CleanText(string text)
        {
            // Replaces the two-character sequences backslash-n and backslash-t with a real newline
            // and tab, turns apostrophes into backticks and drops NUL characters, all before the
            // Util clean-ups.
            text = text.Replace(@"\n", "\n");
            text = text.Replace(@"\t", "\t");
            text = text.Replace(@"'", "`");
            text = System.Text.RegularExpressions.Regex.Replace(text, "\0", "");
            text = Util.CleanText(text);
            text = Util.ReduceBlankLines(text);
            return text;
        }

        internal static string buildTooltip(string text)
        {
            if (string.IsNullOrEmpty(text))
                return null;

            string tooltip = CleanText(text);

            if (string.IsNullOrEmpty(tooltip))
                return null;

            // Caps the length at 768 characters before formatting, so a 2000-character cleaned
            // text becomes 768.
            tooltip = tooltip.Substring(0, Math.Min(768, tooltip.Length)
                );
            tooltip = Util.FormatParagraph(tooltip, 150);
            tooltip = Util.CleanExcessiveNewLines(tooltip);


            return tooltip;
        }

        // Removes all the generated stuff
        internal static void CleanUpAtLaunch()
        {
            // Returns without waiting for the deletion. The new thread is a foreground thread by
            // default, so process exit does wait for it.
            var t = new Thread(ThreadProc);
            t.Start();
        }

        static void ThreadProc()
        {
            try
            {
                // cleans out the BrowserFiles folder
                DirectoryInfo di = new DirectoryInfo(Util.BrowserFilesFolder());
                // Deletes only top-level files. The try encloses the whole loop, so the first file
                // that cannot be deleted silently stops the rest.
                foreach (var fi in di.GetFiles())
                {
                    fi.Delete();
                }
            }
            catch (Exception ex) { }
        }

        // create path from uid, strips posssible dirsetpath from uid
        static string CreateFilepath(string uid, string suffix)
        {
            // Slashes become hyphens so the uid cannot name a subfolder: INBOX/42 with html
            // becomes INBOX-42.html.
            uid = uid.Replace("/", "-").Replace("\\", "-");
            string path = Path.Combine(Util.BrowserFilesFolder(), uid + "." + suffix);
            return path;
        }


        // writes a filepath and returns it
        static string WriteBrowserFile(string uid, string html, string suffix)
        {
            var fullpath = CreateFilepath(uid, suffix);
            File.WriteAllText(fullpath, html);
            return fullpath;
        }
    }
}
