namespace SylaTra.Tests
{
    /// <summary>
    /// Key exchange and encrypted mail between two accounts A and B, through the pieces that
    /// sending (EmailProcessor.EncryptionHelper) and receiving (YouGotMail, whose end needs the UI
    /// list) call.
    /// </summary>
    public class EncryptionTests
    {
        private const string Footer = "the free AI-powered email client";

        private static PkeeMail Mail(string from, string to) => new PkeeMail
        {
            from = from,
            to = to,
            subject = "Lunch on Friday?",
            html = "<p>See you at noon.</p><hr>Powered by <a href=\"https://RalriTro.com\">myezinbox</a> - " + Footer
        };

        [Fact]
        public void MyKeyPairIsMadeOnceInTheEqualsEndedForm()
        {
            const string a = "a.once@enc.example";
            string key = BouncyCastleECIES.VerifyMyKey(a, "b.once@enc.example");
            string stored = RegistrySettings.GetStringValue($"{a}.private");

            Assert.Equal(key, BouncyCastleECIES.VerifyMyKey(a, "c.once@enc.example"));
            Assert.Equal(stored, RegistrySettings.GetStringValue($"{a}.private"));
            Assert.Equal(key, RegistrySettings.GetStringValue($"{a}.public"));
            Assert.Equal(44, key.Length);
            Assert.Equal(key.Length - 1, key.IndexOf('='));
            Assert.Equal(32, Convert.FromBase64String(PassMan.Decode(stored)).Length);
        }

        [Fact]
        public void MailToAFriendWithAKeyGoesEncryptedAndTheFriendDecryptsIt()
        {
            const string a = "a.enc@enc.example", b = "b.enc@enc.example";
            new AddressBookTable().UpdateKey(b, BouncyCastleECIES.VerifyMyKey(b, a));
            // B's own public key is kept in B's settings, not A's: A knows it only from the book.
            RegistrySettings.Key().DeleteValue($"{b}.public");

            PkeeMail sent = EmailProcessor.EncryptionHelper(Mail(a, b));

            Assert.StartsWith("💥💥💥 Encrypted by myezinbox 💥💥💥", sent.subject);
            Assert.Null(sent.html);
            Assert.DoesNotContain("See you", sent.text);
            // B receives it: YouGotMail stores the key after "My Pub Key:" and decrypts the rest.
            string[] parts = sent.text.Split("My Pub Key:");
            Assert.Equal(2, parts.Length);
            Assert.Equal(BouncyCastleECIES.VerifyMyKey(a, b), parts[1]);
            new AddressBookTable().UpdateKey(a, parts[1]);
            Assert.Equal(Mail(a, b).subject.Length + "|" + Mail(a, b).subject + Mail(a, b).html,
                BouncyCastleECIES.Decrypt(b, a, parts[0].TrimEnd()));

            string cipher = parts[0].TrimEnd();
            string tampered = (cipher[20] == 'A' ? "B" : "A");
            Assert.Null(BouncyCastleECIES.Decrypt(b, a, cipher.Substring(0, 20) + tampered + cipher.Substring(21)));
        }

        [Fact]
        public void WithEncryptionOffTheMailStaysPlainAndCarriesMyKeyInTheFooter()
        {
            const string a = "a.plain@enc.example", b = "b.plain@enc.example";
            new AddressBookTable().UpdateKey(b, BouncyCastleECIES.VerifyMyKey(b, a));
            RegistrySettings.SetValue($"{a}.encryp", false);

            PkeeMail sent = EmailProcessor.EncryptionHelper(Mail(a, b));

            Assert.Equal(Mail(a, b).subject, sent.subject);
            string key = BouncyCastleECIES.VerifyMyKey(a, b);
            Assert.EndsWith($"{Footer}. My Pub Key:{key};{a};", sent.html);
            Assert.StartsWith("<p>See you at noon.</p>", sent.html);
            // B receives it: YouGotMail cuts the key at the first '=' after the marker and logs
            // the sender that FindFrom reads behind it.
            string marker = $"{Footer}. My Pub Key:";
            int idx = sent.html.IndexOf(marker) + marker.Length;
            Assert.Equal(key, sent.html.Substring(idx, sent.html.IndexOf("=", idx) - idx + 1));
            Assert.Equal(a, EmailProcessor.FindFrom(idx, marker.Length, sent.html));
        }

        [Fact]
        public void ImportedAddressCarriesItsKeyIntoAKnownContact()
        {
            const string b = "b.import@enc.example";
            var book = new AddressBookTable();
            Assert.True(book.Insert("Bea", b, "", DateTime.UtcNow));

            book.Update(b, new[] { "Bea", "XXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXX=" });

            Assert.Equal("XXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXX=", book.GetTheirKey(b));
        }
    }
}
