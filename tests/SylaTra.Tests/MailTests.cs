/*
 * Drives MailService against the IMAP and SMTP servers of the shared MailServers fixture, then
 * checks the outcome in the settings store, EmailsTable and the servers. Each test uses its own
 * address in MailServers.Domain, so mail seeded with servers.Append and read through
 * servers.Connect stays apart. The spam and delete tests chain their steps: seed mail on the
 * server, bring it into EmailsTable, then act on the stored row.
 */
using System.Text;
using MailKit;
using MailKit.Search;
using MimeKit;

namespace SylaTra.Tests
{
    /// <summary>
    /// The mail jobs that run on Linux, against dovecot and the SMTP listener of MailServers.
    /// </summary>
    public class MailTests : IClassFixture<MailServers>
    {
        /// <summary>
        /// xUnit builds the class fixture once and hands the same instance to every test here, so
        /// the servers start once for the class.
        /// </summary>
        private readonly MailServers servers;

        public MailTests(MailServers servers)
        {
            this.servers = servers;
        }

        [Fact]
        public void ValidateAcceptsTheRightPasswordOnlyAndStoresTheImapServer()
        {
            const string addr = "validate@" + MailServers.Domain;

            Assert.True(MailService.Validate(addr, MailServers.Password, "", 0, "", 0));
            Assert.Equal($"127.0.0.1,{servers.ImapPort}", RegistrySettings.GetStringValue(addr + ".imap"));

            Assert.False(MailService.Validate(addr, "wrong", "", 0, "", 0));
        }

        [Fact]
        public void ProcessSpamStoresTheSpamFolderMessageOnce()
        {
            const string addr = "spam@" + MailServers.Domain;
            servers.Append(addr, "Spam", "pills@other.example", "Cheap pills");

            using (var client = servers.Connect(addr))
            {
                MailService.ProcessSpam(addr, client.GetFolder("Spam"));
                // The same folder is read twice. Assert.Single below shows the second pass adds no
                // copy.
                MailService.ProcessSpam(addr, client.GetFolder("Spam"));
            }

            var stored = Assert.Single(new EmailsTable().GetNewEmails(addr, null, EmailsTable.Spam));
            Assert.StartsWith("Cheap pills", stored.subject);
            // The uid joins the Message-Id given to Append and the account address with a dot. The
            // same message in two accounts therefore gets two keys.
            Assert.Equal("pills@other.example." + addr, stored.uid);

            // Deleted from the Spam list, it stays away on a later read the same day (read times
            // are whole seconds, so this read comes a second after the mail).
            Thread.Sleep(1000);
            using (var client = servers.Connect(addr))
            {
                MailService.ProcessSpam(addr, client.GetFolder("Spam"));
                // The delete sits between two reads on the same connection, and the second read
                // must not bring the message back.
                new EmailsTable().Delete(stored.rowid, EmailsTable.Spam);
                MailService.ProcessSpam(addr, client.GetFolder("Spam"));
            }
            Assert.Empty(new EmailsTable().GetNewEmails(addr, null, EmailsTable.Spam));
        }

        [Fact]
        public void DeleteMessageRemovesTheStoredMailFromTheServer()
        {
            const string addr = "delete@" + MailServers.Domain;
            // DeleteMessage is given only the address and uid, so the password is saved through
            // PassMan first.
            PassMan.Save(addr, MailServers.Password);
            servers.Append(addr, "INBOX", "keep@other.example", "Keep");
            servers.Append(addr, "INBOX", "gone@other.example", "Gone");
            PkeeMail received;
            using (var client = servers.Connect(addr))
            {
                client.Inbox.Open(FolderAccess.ReadOnly);
                var uid = client.Inbox.Search(SearchQuery.HeaderContains("Message-Id", "gone@other.example")).Single();
                // Only the "gone" message is translated and stored, so DeleteMessage has one row
                // to act on while "keep" stays on the server.
                received = PkeeMail.Translate(addr, client.Inbox.GetMessage(uid), new List<string>());
            }
            Assert.True(new EmailsTable().InsertReceivedEmail(received, EmailsTable.Inbox));
            var stored = Assert.Single(new EmailsTable().GetNewEmails(addr, null, EmailsTable.Inbox));
            // InsertReceivedEmail writes the new row's id back into the object it was given.
            Assert.Equal(stored.rowid, received.rowid);

            MailService.DeleteMessage(addr, stored.uid);

            using (var client = servers.Connect(addr))
            {
                client.Inbox.Open(FolderAccess.ReadOnly);
                // An end index of -1 fetches to the last message in the folder.
                var left = client.Inbox.Fetch(0, -1, MessageSummaryItems.Envelope);
                Assert.Equal("keep@other.example", Assert.Single(left).Envelope.MessageId);
            }
        }

        [Fact]
        public void SendFeedbackDeliversSubjectAndTextOverAuth()
        {
            const string addr = "feedback@" + MailServers.Domain;

            // A server that offers no STARTTLS is refused before the password and the mail go out.
            servers.Smtp.OffersStartTls = false;
            Assert.Throws<NotSupportedException>(() => MailService.SendFeedback("Feedback subject", "Works well for me", addr, "pw-feedback"));
            servers.Smtp.OffersStartTls = true;
            // The refused attempt left nothing at the listener.
            Assert.Empty(servers.Smtp.Received);

            Assert.True(MailService.SendFeedback("Feedback subject", "Works well for me", addr, "pw-feedback"));

            var mail = Assert.Single(servers.Smtp.Received);
            Assert.Equal((addr, "pw-feedback"), (mail.User, mail.Password));
            // The recipient is fixed, whatever account sends.
            Assert.Equal(new[] { "app.feedback@mailhost.example" }, mail.Recipients);
            var message = MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(mail.Data)));
            Assert.Equal("Feedback subject", message.Subject);
            Assert.Contains("Works well for me", message.TextBody);
        }
    }
}
