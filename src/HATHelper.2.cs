/*
 * Prepares mail HTML for display by saving it to files named after the message id in the browser
 * files folder, and turns HTML into text for plain views and tooltips. Prepare4BrowserNavigate
 * parses the mail with HtmlAgilityPack, strips script, style and comment nodes, and saves the
 * result. CleanHtml performs a similar removal on raw strings and also drops the head section.
 * CleanUpAtLaunch empties the folder on a background thread so files from earlier runs are
 * cleared.
 */
using HtmlAgilityPack;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace SylaTra {

  /// <summary>
  /// Html Agility Pack Utility
  /// </summary>
  class HATHelper {
    internal static string Prepare4BrowserNavigate(PkeeMail pkee) {
      var path = tempBrowserFile(pkee.uid, "html");
      var doc = new HtmlDocument();
      doc.LoadHtml(pkee.html);
      Clean(doc);
      doc.Save(path);
      return path;
    }


    internal static string CreateHtmlDocument(string uuid, string content, bool text = false) {
      // Null or empty content writes no file and returns an empty path.
      if ((content==null) || (content.Length == 0)) {
        return string.Empty;
      }

      var suffix = text ? "txt" : "html";
      var path = tempBrowserFile(uuid, suffix);
      var doc = new HtmlDocument();
      doc.LoadHtml(content);
      doc.Save(path);
      return path;
    }


    internal static void Clean(HtmlDocument doc) {
      // ToList takes a snapshot first, because removing nodes while enumerating Descendants would
      // change the tree being walked.
      foreach (var element in doc.DocumentNode.Descendants("script").ToList())
        element.Remove();

      foreach (var element in doc.DocumentNode.Descendants("style").ToList())
        element.Remove();

      foreach (var comment in doc.DocumentNode.DescendantsAndSelf().Where(n => n.NodeType == HtmlNodeType.Comment).ToList())
        comment.Remove();
    }


    // Sadly it just is not acceptable just to remove <head> ... </head> and we have to do all this to work correctly
    internal static string CleanHtml(string html) {
      html = Util.RemoveSomeContent(html, "<head", "</head>");
      html = Util.RemoveSomeContent(html, "<script", "</script>");
      html = Util.RemoveSomeContent(html, "<style", "</style>");
 
      return html;
    }


    // html -> text
    internal static string EditedHtml2Text(string html) {
      return CleanText(Windows.Data.Html.HtmlUtilities.ConvertToText(html));
    }


    internal static string CleanText(string text) {
      // turn escaped \n and \t into real ones
      text = text.Replace("\\n", "\n");
      text = text.Replace("\\t", "\t");
      // weird NUL character thing - looks like a space but it's not...
      text = System.Text.RegularExpressions.Regex.Replace(text, @"\0", "");

      text = Util.CleanText(text);
      text = Util.ReduceBlankLines(text);

      return text;
    }


    internal static string buildTooltip(string text) {
      if (string.IsNullOrEmpty(text)) {
        return null;
      }

      var clean = CleanText(text);

      if (string.IsNullOrEmpty(clean)) {
        return null;
      }

      // The text is cut to 768 characters (3 * 256) before it is wrapped with a width of 150 and
      // its runs of newlines are reduced.
      clean = clean.Substring(0, Math.Min(3 * 256, clean.Length));

      clean = Util.FormatParagraph(clean, 150);
      clean = Util.CleanExcessiveNewLines(clean);

      return clean;
    }


    // clean up on launch
    internal static void CleanUpAtLaunch() {
      var thread = new Thread(ThreadProc);
      thread.Start();
    }

    /// <summary>
    /// Any failure, such as a missing folder or a locked file, is swallowed, and that also stops
    /// deletion of the remaining files.
    /// </summary>
    private static void ThreadProc() {
      try {
        var directory = new System.IO.DirectoryInfo(Util.BrowserFilesFolder());
        foreach (var file in directory.GetFiles()) {
          file.Delete();
        }
      } catch (Exception ex) {
      }
    }


    ////  **** Temp File Helpers ****


    static string tempBrowserFile(string uid, string suffix) {
      // Slashes in the uid become dashes, so the uid cannot add directory levels to the combined
      // path.
      uid = uid.Replace("/", "-").Replace("\\", "-"); // legacy - was format in reading
      return System.IO.Path.Combine(Util.BrowserFilesFolder(), uid + "." + suffix);
    }

    static string saveToTempHtml(string uid, string html, string suffix) {
      string fullpath = tempBrowserFile(uid, suffix);
      System.IO.File.WriteAllText(fullpath, html);
      return fullpath;
    }
  }

}
