/*
 * Checks small Util and Utility helpers: Unix-time conversion, splicing HTML into a page's body,
 * stripping a chat reply to bare HTML, escaping apostrophes, and reading numbers from loosely
 * typed settings values with a fallback.
 */
namespace SylaTra.Tests
{
    public class UtilTests
    {
        [Fact]
        public void UnixTimeRoundTripsToTheSecond()
        {
            var when = new DateTime(2025, 3, 30, 2, 30, 15, DateTimeKind.Local);
            long seconds = Util.date2Unix(when);
            // The conversion keeps whole seconds, so a time with no fraction round-trips equal.
            Assert.Equal(when, Util.unix2DateTime(seconds));
            // A Utc-kind input is counted without any shift by the local offset.
            Assert.Equal(946684800, Util.date2Unix(new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc)));
        }

        [Fact]
        public void InsertsGoInsideTheBodyOrAroundPlainHtml()
        {
            string page = "<html><body class=\"x\"><p>hi</p></BODY></html>";
            // The closing body tag is matched without regard to case, and a top insert lands just
            // after the opening tag and its attributes.
            Assert.Equal("<html><body class=\"x\"><b>top</b><p>hi</p></BODY></html>", Util.InsertAtTop("<b>top</b>", page));
            Assert.Equal("<html><body class=\"x\"><p>hi</p><i>end</i></BODY></html>", Util.InsertAtBottom("<i>end</i>", page));
            // With no body tag, the text is simply prepended or appended.
            Assert.Equal("<b>top</b><p>hi</p>", Util.InsertAtTop("<b>top</b>", "<p>hi</p>"));
            Assert.Equal("<p>hi</p><i>end</i>", Util.InsertAtBottom("<i>end</i>", "<p>hi</p>"));
        }

        [Fact]
        public void ChatResponseLosesFencesAndPageWrappers()
        {
            string reply = "```html\n<!DOCTYPE html><html><head><title>t</title></head><body><p>Dear Bob,</p></body></html>\n```";
            // The code fence, doctype, head and html and body wrappers are stripped, leaving the
            // body's content.
            Assert.Equal("<p>Dear Bob,</p>", Util.CleanChatResponse(reply));
            Assert.Equal("plain words", Util.CleanChatResponse("  plain words "));
            Assert.Equal(string.Empty, Util.CleanChatResponse(null));
        }

        [Fact]
        public void QuotesReachTheEditorAsWritten()
        {
            // Apostrophes become a numeric entity, while backslashes pass through as written.
            Assert.Equal("<p>don&#39;t C:\\temp</p>", Util.EscapeSingleQuotes("<p>don't C:\\temp</p>"));
        }

        [Fact]
        public void NumbersFromSettingsFallBackOnBadText()
        {
            // GetInt accepts strings, longs, null and DBNull, and returns the default when the
            // value isn't a number.
            Assert.Equal(993, Util.GetInt("993", 143));
            Assert.Equal(143, Util.GetInt("imap", 143));
            Assert.Equal(143, Util.GetInt(null, 143));
            Assert.Equal(143, Util.GetInt(DBNull.Value, 143));
            Assert.Equal(7, Util.GetInt(7L, 0));
            Assert.Equal(1700000000L, Util.GetLong("1700000000"));
            // Longs beyond the int range convert without losing value.
            Assert.Equal(5000000000d, Utility.GetDouble(5000000000L));
            Assert.Equal(5000000000f, Utility.GetFloat(5000000000L));
        }
    }
}
