/*
 * Stand-in for Windows.Data.Html.HtmlUtilities, a Windows Runtime class that doesn't run on Linux.
 * Compiled into the program only when it is not built on Windows; on Windows the real one is used.
 * ConvertToText hands the parsing to HtmlAgilityPack: the text of the document without scripts and
 * styles, with line breaks at block elements and entities decoded.
 */
using HtmlAgilityPack;
using System.Net;
using System.Text;

namespace Windows.Data.Html
{
    internal static class HtmlUtilities
    {
        private static readonly HashSet<string> Blocks = new(StringComparer.OrdinalIgnoreCase)
        {
            "p", "div", "br", "li", "tr", "h1", "h2", "h3", "h4", "h5", "h6", "table", "ul", "ol", "blockquote", "hr", "pre"
        };

        public static string ConvertToText(string html)
        {
            var doc = new HtmlDocument();
            doc.LoadHtml(html ?? string.Empty);
            var sb = new StringBuilder();
            Append(doc.DocumentNode, sb);
            return sb.ToString();
        }

        private static void Append(HtmlNode node, StringBuilder sb)
        {
            switch (node.NodeType)
            {
                case HtmlNodeType.Comment:
                    return;
                case HtmlNodeType.Text:
                    sb.Append(WebUtility.HtmlDecode(node.InnerText));
                    return;
            }
            string name = node.Name;
            if (name is "script" or "style" or "head" or "title")
                return;
            bool block = Blocks.Contains(name);
            if (block && sb.Length > 0 && sb[sb.Length - 1] != '\n')
                sb.Append('\n');
            foreach (var child in node.ChildNodes)
                Append(child, sb);
            if (block && sb.Length > 0 && sb[sb.Length - 1] != '\n')
                sb.Append('\n');
        }
    }
}
