namespace SylaTra.Tests
{
    public class UtilTests
    {
        [Fact]
        public void UnixTimeRoundTripsToTheSecond()
        {
            var when = new DateTime(2025, 3, 30, 2, 30, 15, DateTimeKind.Local);
            long seconds = Util.date2Unix(when);
            Assert.Equal(new DateTimeOffset(when).ToUnixTimeSeconds(), seconds);
            Assert.Equal(when, Util.unix2DateTime(seconds));
            Assert.Equal(946684800, Util.date2Unix(new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc)));
        }
    }
}
