/*
 * Exercises the stores: EmailsTable for received mail and its folders, AddressBookTable for
 * contacts, and RegistrySettings with PassMan for the account list and passwords. All tests share
 * one database and settings folder for the run. Each test therefore keeps to its own addresses,
 * and mail listings are filtered by received_by. Received dates its mail five minutes back, so the
 * one-day window that Listed reads includes it.
 */
namespace SylaTra.Tests
{
    public class StoreTests
    {
        /// <summary>
        /// Fills only the fields the tests read back. The message id goes into uid, and a second
        /// mail with the same uid for the account is refused, as the first test shows.
        /// </summary>
        private static PkeeMail Received(string account, string messageId, string subject)
        {
            return new PkeeMail
            {
                uid = messageId,
                received_by = account,
                from = "Sender <sender@example.test>",
                to = account,
                subject = subject,
                html = "<p>" + subject + "</p>",
                text = subject,
                date = DateTime.Now.AddMinutes(-5),
            };
        }

        /// <summary>
        /// Reads the last day of one folder and keeps only this account's mail, since other tests'
        /// rows sit in the same table.
        /// </summary>
        private static List<PkeeMail> Listed(string account, string folder)
        {
            return new EmailsTable().GetAllEmails(DateTime.Now.AddDays(-1), DateTime.Now, folder)
                .Where(m => m.received_by == account).ToList();
        }

        [Fact]
        public void ReceivedMailIsStoredOncePerIdAndListedInItsFolder()
        {
            const string account = "store1@example.test";
            var table = new EmailsTable();

            var first = Received(account, "<m1@example.test>", "First");
            Assert.True(table.InsertReceivedEmail(first, EmailsTable.Inbox));
            // The id matches an earlier mail, so the insert is refused and the first row's subject
            // stays.
            Assert.False(table.InsertReceivedEmail(Received(account, "<m1@example.test>", "First again"), EmailsTable.Inbox));
            Assert.True(table.InsertReceivedEmail(Received(account, "<m2@example.test>", "Spammy"), EmailsTable.Spam));

            var inbox = Listed(account, EmailsTable.Inbox);
            Assert.Equal("First", Assert.Single(inbox).subject);
            // New mail is stored unread.
            Assert.False(inbox[0].read);
            // The view added on arrival is the stored row, shown in its folder, so the reload
            // after a download (matched by rowid) doesn't add it again.
            Assert.Equal((inbox[0].rowid, EmailsTable.Inbox, inbox[0].uid), (first.rowid, first.folder, first.uid));
            Assert.Equal("Spammy", Assert.Single(Listed(account, EmailsTable.Spam)).subject);
            // With the To date cleared, the list runs to today.
            Assert.Single(table.GetAllEmails(null, null, EmailsTable.Inbox), m => m.received_by == account);
        }

        [Fact]
        public void DeleteMovesToDeletedThenRemovesFromDeleted()
        {
            const string account = "store2@example.test";
            var table = new EmailsTable();
            table.InsertReceivedEmail(Received(account, "<d1@example.test>", "Doomed"), EmailsTable.Inbox);
            var mail = Assert.Single(Listed(account, EmailsTable.Inbox));

            // The rowid survives the move, so the same id addresses the row in Deleted.
            table.Delete(mail.rowid, EmailsTable.Inbox);
            Assert.Empty(Listed(account, EmailsTable.Inbox));
            Assert.Equal(mail.rowid, Assert.Single(Listed(account, EmailsTable.Deleted)).rowid);

            table.Delete(mail.rowid, EmailsTable.Deleted);
            Assert.Empty(Listed(account, EmailsTable.Deleted));
        }

        /// <summary>
        /// Reaches CreateTable through a subclass, with a one-column table named by the caller.
        /// </summary>
        private class NewTable : SqliteTable
        {
            internal bool Create(string name) => CreateTable(name, $"CREATE TABLE [{name}] ([x] VARCHAR)");
        }

        [Fact]
        public void CreatingATableReportsSuccess()
        {
            // TestEnv gives each run a fresh folder, so the table doesn't exist yet.
            Assert.True(new NewTable().Create("Made"));
        }

        [Fact]
        public void AddressBookFindsUpdatesAndDeletesIgnoringCase()
        {
            var book = new AddressBookTable();
            // The address comes back in lower case whatever case it was stored in, and names match
            // without regard to case.
            Assert.True(book.Insert("Ada Friend", "Ada@Example.test", null, DateTime.Now));

            Assert.Equal("ada@example.test", book.GetEmail("ADA FRIEND"));
            var id = book.GetId("ada@EXAMPLE.test");
            Assert.NotNull(id);

            // The rename replaces the old name, so a lookup by the old name then finds nothing.
            Assert.True(book.Update(Convert.ToInt32(id), "Ada Lovelace", "Ada@Example.test"));
            Assert.Equal("ada@example.test", book.GetEmail("ada lovelace"));
            Assert.Null(book.GetEmail("Ada Friend"));
            // A name typed with an initial is looked up, not taken for an address.
            Assert.True(book.Insert("Jo B. Quick", "jo@example.test", null, DateTime.Now));
            Assert.Equal("jo@example.test", EmailUtil.FixEmail("Jo B. Quick"));

            // A new contact with an email already stored gets its own row's id, so editing it
            // leaves the older contact alone.
            Assert.True(book.Insert("Ada Twin", "Ada@Example.test", "", DateTime.UtcNow));
            Assert.True(book.Update(Convert.ToInt32(book.GetId("ada@example.test")), "Ada Two", "Ada@Example.test"));
            Assert.Equal("ada@example.test", book.GetEmail("ada lovelace"));
            Assert.Equal("ada@example.test", book.GetEmail("ada two"));

            // Delete goes by address and ignores its case. Afterwards no id is found for it.
            book.Delete("Ada@Example.test");
            Assert.Null(book.GetId("ada@example.test"));
        }

        [Fact]
        public void AccountListAddsListsAndRemoves()
        {
            // Empties the process-wide account list first, since other tests may have filled it.
            RegistrySettings.SaveEmails(string.Empty);
            PassMan.Save("one@example.test", "secret-1");
            RegistrySettings.AddEmail("one@example.test");
            RegistrySettings.AddEmail("two@example.test");
            // Adding an address already listed keeps a single entry.
            RegistrySettings.AddEmail("one@example.test");
            RegistrySettings.SetValue("two@example.test.name", "Two");

            var accounts = RegistrySettings.Accounts();
            Assert.Equal(new[] { "one@example.test", "two@example.test" }, accounts.Select(k => k.email));
            // Accounts fills each entry's password from what PassMan saved, and its name from the
            // address's ".name" setting.
            Assert.Equal("secret-1", accounts[0].password);
            Assert.Equal("Two", accounts[1].name);

            // Removal ignores the address's case and also drops its saved password setting.
            RegistrySettings.RemoveEmail("One@Example.test");
            Assert.Equal("two@example.test", Assert.Single(RegistrySettings.Accounts()).email);
            Assert.Null(RegistrySettings.GetStringValue("one@example.test.password"));
        }

        [Fact]
        public void PasswordIsStoredEncryptedPerAddress()
        {
            // The apostrophe checks that quote characters come back unchanged.
            PassMan.Save("pw@example.test", "s3cret'pass");
            string stored = RegistrySettings.GetStringValue("pw@example.test.password");
            Assert.False(string.IsNullOrEmpty(stored));
            Assert.DoesNotContain("s3cret", stored);
            Assert.Equal("s3cret'pass", PassMan.Get("pw@example.test"));

            // The address is part of the key, so another account's password can't be read with it.
            RegistrySettings.SetValue("other@example.test.password", stored);
            Assert.NotEqual("s3cret'pass", PassMan.Get("other@example.test"));
        }
    }
}
