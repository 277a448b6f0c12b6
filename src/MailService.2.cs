/*
 * Finds the mail servers for an address by its domain, checks a login, reads new mail from the
 * inbox and spam folder over IMAP, sends mail and feedback over SMTP, deletes messages, and saves
 * attachments to the user's Downloads folder. The provider list starts as built-in entries and is
 * replaced by the JSON file's contents once Initialize has loaded it. Outlook-family addresses are
 * handed to OutlookService, which calls back into ProcessFolder and ProcessSpam. Each account
 * keeps a last-read time in RegistrySettings under the address and under "<address>.spam";
 * GetFolderUids uses it to pick new messages and each pass moves it forward. Validate stores a
 * working "host,port" under "<address>.imap", which ReadEmails prefers over the list.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SylaTra
{
    /// <summary>
    /// One provider entry, found by the domain part of an address; the lowercase property names are
    /// also the names written to the providers file.
    /// </summary>
    internal class EmailServiceParams
    {
        public string suffix { get; set; } = string.Empty;
        public string imap { get; set; } = string.Empty;
        public int imap_port { get; set; } = 993;
        public string smtp { get; set; } = string.Empty;
        public int smtp_port { get; set;} = 587;
        /// <summary>
        /// Folder that ReadEmails opens as spam; its name differs per provider, e.g. "[Gmail]/Spam"
        /// or "Bulk".
        /// </summary>
        public string spam { get; set; } = "Spam";

        public EmailServiceParams(string suffix,
                string imap,
                int imap_port,
                string smtp,
                int smtp_port= 587,
                string spam = "Spam"
            )
        {
            this.suffix = suffix;
            this.imap = imap;
            this.imap_port = imap_port;
            this.smtp = smtp;
            this.smtp_port = smtp_port;
            this.spam = spam;
        }
    }

    internal class MailService
    {
        /// <summary>
        /// Built-in providers, used until LoadProvidersFromDisk replaces the list; the zohocloud.ca
        /// entry's port 465 makes the SMTP code choose TLS on connect.
        /// </summary>
        private static List<EmailServiceParams> EmailServices = new()
        {
            new("gmail.com", "imap.gmail.com", 993, "smtp.gmail.com", 587, "[Gmail]/Spam"),
            new("aol.com", "imap.aol.com", 993, "smtp.aol.com", 587, "Bulk"),
            new("yahoo.com", "imap.mail.yahoo.com", 993, "smtp.mail.yahoo.com", 587, "Bulk"),
            new("zoho.com", "imap.zoho.com", 993, "smtp.zoho.com", 587, "Spam"),
            new("zohocloud.ca", "imap.zohocloud.ca", 993, "smtp.zohocloud.ca", 465, "Spam")

        };
        /// <summary>
        /// A relative path, so it resolves against the process's current directory.
        /// </summary>
        private const string ProvidersFile = "EmailServices.v2.json";

        internal static void Initialize()
        {
            LoadProvidersFromDisk();
        }

        /// <summary>
        /// Adds esp to the in-memory list first, so Server finds it at once, then rewrites the
        /// whole file with every entry.
        /// </summary>
        private static void SaveProvidersToDisk(EmailServiceParams? esp = null)
        {
            if (esp != null)
                EmailServices.Add(esp);

            var json = JsonSerializer.Serialize<List<EmailServiceParams>>(EmailServices, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(ProvidersFile, json);
        }

        private static void LoadProvidersFromDisk()
        {
            if (File.Exists(ProvidersFile))
            {
                var json = File.ReadAllText(ProvidersFile);
                // The file's list wholly replaces the built-in one; a built-in domain missing from
                // the file is no longer known.
                EmailServices = JsonSerializer.Deserialize<List<EmailServiceParams>>(json)!;
            }
            else
            {
                // No file yet: the built-in list is written out so later additions have a file to
                // extend.
                SaveProvidersToDisk();
            }
        }

        internal static bool KnownServer(string email)
        {
            return Server(email) != null;
        }

        /// <summary>
        /// Splits at '@' and looks up the second piece; for "a@b@c" that piece is "b". Null input,
        /// no '@' or an unlisted domain gives null.
        /// </summary>
        internal static EmailServiceParams? Server(string email)
        {
            if (email == null || email.IndexOf("@") == -1)
                return null;

            string[] tokens = email.Split('@');

            EmailServiceParams? esp = EmailServices.Find(thing => thing.suffix == tokens[1]);
            return esp;
        }

        /// <summary>
        /// A listed domain uses its stored entry and ignores the host and port arguments; an
        /// unlisted one with imap_port 0 is refused without any network call, otherwise the given
        /// servers are tried.
        /// </summary>
        internal static bool Validate(string email, string password, string imap, int imap_port, string smtp, int smtp_port)
        {
            bool newemail = false;
            // Lowercased so the domain lookup, the login name and the registry keys all use one
            // form.
            email = email.ToLower();

            var esp = Server(email);
            if (esp == null)
            {
                if (imap_port == 0)
                {
                    return false;
                }

                // The new entry takes the given SMTP port and the default spam folder name "Spam".
                esp = new EmailServiceParams(email.Split('@')[1], imap, imap_port, smtp, smtp_port);
                newemail = true;
            }

            try
            {
                using var imapClient = new MailKit.Net.Imap.ImapClient();
                imapClient.Connect(esp.imap, esp.imap_port, MailKit.Security.SecureSocketOptions.SslOnConnect);
                imapClient.Authenticate(email, password);
                imapClient.Inbox.Open(MailKit.FolderAccess.ReadOnly);
                // Stored only after login and opening the inbox both succeed, as "host,port", the
                // form ReadEmails splits at the comma.
                RegistrySettings.SetValue(email + ".imap", $"{esp.imap},{esp.imap_port}");
                imapClient.Disconnect(true);
                imapClient.Dispose();
                if (newemail)
                {
                    // The new provider is saved only after a successful login, so a failed try
                    // leaves the list and file unchanged.
                    SaveProvidersToDisk(esp);
                    newemail = false;
                }
                return true;
            }
            catch (MailKit.Security.AuthenticationException)
            {
                Logger.Instance.Error($"Failed to connect to {esp.imap}.{esp.imap_port} for email {email}");
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Validate() " + e.ToString());
            }

            return false;
        }

        /// <summary>
        /// Case-insensitive substring test at any index past the first character, so any address
        /// containing one of these three texts counts as Outlook.
        /// </summary>
        internal static bool OutlookEmail(string email)
        {
            return email.ToLower().IndexOf("outlook.com") > 0 || email.ToLower().IndexOf("live.com") > 0 || email.ToLower().IndexOf("hotmail.com") > 0;
        }

        internal static void ReadEmails(string email, string password)
        {
            Logger.Instance.Info("incomig read emails " + email);

            if (MailService.OutlookEmail(email))
            {
                new OutlookService().Download(email);
                return;
            }

            EmailServiceParams? esp = Server(email);

            // Host and port recorded by Validate; when present they take precedence over the
            // provider list.
            var esp_remote = RegistrySettings.GetStringValue(email + ".imap");
            Logger.Instance.Info("imap " + email + " " + esp_remote);
            if (!String.IsNullOrEmpty(esp_remote))
            {
                string[] tokens = esp_remote.Split(',');

                Logger.Instance.Info(email + " tokens[1] " + tokens[1]);
                // esp is the list's own object, so this override also changes the shared entry
                // that a later SaveProvidersToDisk writes out.
                esp.imap = tokens[0];
                esp.imap_port = Util.GetInt(tokens[1], esp.imap_port);
            }

            using (var imapClient = new MailKit.Net.Imap.ImapClient())
            {
                try
                {
                    Logger.Instance.Info("connect " + email + " " + esp.imap);
                    // The boolean asks for TLS from the start, matching the SslOnConnect used by
                    // Validate.
                    imapClient.Connect(esp.imap, esp.imap_port, true);

                    Logger.Instance.Info("connected, auth " + email + " " + esp.imap);
                    imapClient.Authenticate(email, password);
                    Logger.Instance.Info("authenticated " + email + " " + esp.imap);

                }
                catch (MailKit.Security.AuthenticationException ae)
                {
                    Logger.Instance.Error($"{email} {esp.imap} {ae.Message}");
                    MainWindow.Instance.Warn("Failed to authorize " + email + ", cannot access email server", ae.Message);

                    // A failed connect or login ends the pass before any folder is read, so
                    // neither last-read time moves.
                    return;
                }
                catch (Exception e)
                {
                    Logger.Instance.Error(email + " " + e.Message);
                    MainWindow.Instance.Warn("Error attempting to access email server for " + email, e.Message);
                    return;
                }

                // An inbox failure is warned about but the spam folder is still read afterwards.
                try
                {
                    Logger.Instance.Info("process folder " + email + "...");
                    ProcessFolder(email, imapClient.Inbox);
                    Logger.Instance.Info("process folder for " + email + " done");
                } 
                catch (Exception e)
                {
                    Logger.Instance.Error(email + " process folder: " + e.Message);
                    MainWindow.Instance.Warn("Error attempting to read " + email, e.Message);
                }

                try
                {
                    // A missing spam folder is only logged; the inbox results already stand.
                    var spam = imapClient.GetFolder(esp.spam);
                    ProcessSpam(email, spam);
                } catch (Exception e)
                {
                    Logger.Instance.Error($"{email} does not have spam folder {esp.spam} {e.Message}");
                }

                imapClient.Disconnect(true);
                Logger.Instance.Info(email + " disconnected (finished reading)");
            }
        }

        /// <summary>
        /// With authonly set, attachments are still saved and the read time still advances, but no
        /// message reaches the main window and the count stays 0.
        /// </summary>
        internal static void ProcessFolder(string email, MailKit.IMailFolder folder, bool authonly = false)
        {
            folder.Open(MailKit.FolderAccess.ReadOnly);
            // Taken before the search, so a message arriving during the pass has a date at or
            // after this time and is picked up next pass.
            var readTime = DateTime.UtcNow;
            var uids = GetFolderUids(folder, email);
            int count = 0;
            foreach (var uid in uids)
            {
                var message = folder.GetMessage(uid);

                // Attachments are written to disk before the message is translated; the returned
                // file names travel with it.
                var files = SaveAttachments(message);

                Logger.Instance.Info($"{email} got email {message.Subject} {message.From}");

                if (!authonly)
                {
                    MainWindow.Instance.YouGotMail(PkeeMail.Translate(email, message, files, false));
                    count++;
                }
            }

            // The read time moves on only once every message is handed on.
            RegistrySettings.UpdateRead(email, readTime);
            Logger.Instance.Info($"New email count for {email}: {count}");
        }

        /// <summary>
        /// Same pass as ProcessFolder under the "&lt;address&gt;.spam" key, but attachments are not
        /// saved and messages go to EmailProcessor flagged as spam.
        /// </summary>
        internal static void ProcessSpam(string email, MailKit.IMailFolder folder) 
        {
            folder.Open(MailKit.FolderAccess.ReadOnly);
            var readTime = DateTime.UtcNow;
            var uids = GetFolderUids(folder, email + ".spam");
            foreach (var uid in uids)
            {
                var message = folder.GetMessage(uid);

                EmailProcessor.YouGotSpam(PkeeMail.Translate(email, message, new List<string>(), true));
            }
            RegistrySettings.UpdateRead(email + ".spam", readTime);
        }

        /// <summary>
        /// Returns the UIDs to read for emailkey: everything since the stored last-read time, or
        /// the last ten days when none is stored.
        /// </summary>
        private static IList<MailKit.UniqueId> GetFolderUids(MailKit.IMailFolder folder, string emailkey)
        {
            IList<MailKit.UniqueId> uids;
            var lastRead = RegistrySettings.LastRead(emailkey);

            if (lastRead != null)
            {
                // The stored value is Unix seconds; e.g. 1000 seconds gives 00:16:40 UTC on the
                // first day of 1970.
                var seconds = DateTimeOffset.FromUnixTimeSeconds(long.Parse(lastRead.ToString()));
                // The server compares dates only, in its own time zone: ask from a day earlier and
                // keep what arrived since the last read.
                var dateQuery = MailKit.Search.SearchQuery.DeliveredAfter(seconds.DateTime.AddDays(-1));
                uids = folder.Search(dateQuery);
                // Keeps UIDs whose server arrival time is at or after the last read; e.g. last
                // read at 10:00 UTC, a message from 09:30 the same day is dropped and one from
                // 10:05 kept. A summary with no InternalDate fails the comparison and is dropped.
                uids = folder.Fetch(uids, new MailKit.FetchRequest(MailKit.MessageSummaryItems.UniqueId | MailKit.MessageSummaryItems.InternalDate))
                    .Where(s => s.InternalDate >= seconds).Select(s => s.UniqueId).ToList();
            }
            else
            {
                // First read of an account: ten days back by local date, with no time filter after
                // the search.
                var dateQuery = MailKit.Search.SearchQuery.DeliveredAfter(DateTime.Now.AddDays(-10));
                uids = folder.Search(dateQuery);
            }

            return uids;
        }

        /// <summary>
        /// Gives false for an empty recipient list or any exception from the password lookup or
        /// sending, which is logged; true only when SendMail finishes.
        /// </summary>
        internal static bool SendEmail(PkeeMail mail)
        {
            try
            {
                string password = PassMan.Get(mail.from);
                if (String.IsNullOrEmpty(mail.to))
                    return false;

                return SendMail(mail, password);
            }
            catch (Exception e)
            {
                Logger.Instance.Error("send email async " + e.Message);
            }

            return false;
        }

        private static bool SendMail(PkeeMail pkee, string password)
        {
            // The same three domain texts as OutlookEmail; the Outlook path reports true once
            // OutlookService returns.
            if (pkee.from.ToLower().IndexOf("outlook.com") > 0 || pkee.from.ToLower().IndexOf("live.com") > 0 || pkee.from.ToLower().IndexOf("hotmail.com") > 0)
            {
                new OutlookService().SendEmail(pkee);
                return true;
            }

            string[] tokens = pkee.from.Split('@');
            // SMTP settings come from the provider list only; the "<address>.imap" record does not
            // apply to sending.
            EmailServiceParams? esp = EmailServices.Find(thing => thing.suffix == tokens[1]);

            string name = RegistrySettings.GetStringValue(pkee.from + ".name");

            using (var smtpClient = new MailKit.Net.Smtp.SmtpClient())
            {
                // Port 465 speaks TLS from the start; any other port must take STARTTLS before the
                // password is sent.
                smtpClient.Connect(esp.smtp, esp.smtp_port, esp.smtp_port == 465 ? MailKit.Security.SecureSocketOptions.SslOnConnect : MailKit.Security.SecureSocketOptions.StartTls);
                smtpClient.Authenticate(pkee.from, password);

                var message = new MimeKit.MimeMessage();
                message.From.Add(new MimeKit.MailboxAddress(name, pkee.from));

                // Recipients are comma-separated; each piece, as split, is both the address and
                // the key for its display name.
                foreach (string to in pkee.to.Split(','))
                {
                    // name is reused here; the sender's name has already been consumed above.
                    name = RegistrySettings.GetStringValue(to + ".name");
                    message.To.Add(new MimeKit.MailboxAddress(name, to));
                }

                message.Subject = pkee.subject;

                var bodyBuilder = new MimeKit.BodyBuilder();
                bodyBuilder.TextBody = pkee.text;
                bodyBuilder.HtmlBody = pkee.html;
                foreach (var attach in pkee.attachments)
                {
                    bodyBuilder.Attachments.Add(attach);
                }

                message.Body = bodyBuilder.ToMessageBody();
                smtpClient.Send(message);
                smtpClient.Disconnect(true);

                return true;
            }
        }

        internal static void DeleteMessage(string email, string messageId)
        {
            try
            {
                var split = messageId.Split("." + email);
                if (split.Length == 1)
                {
                    Logger.Instance.Error("failed to delete message " + messageId);
                    return;
                }

                if (MailService.OutlookEmail(email))
                {
                    new OutlookService().Delete(email, split[0]);
                    return;
                }

                EmailServiceParams? esp = Server(email);

                using (var imapClient = new MailKit.Net.Imap.ImapClient())
                {
                    try
                    {
                        string password = PassMan.Get(email);
                        Logger.Instance.Info($"delete message {split[0]} off server {esp.imap} for {email}");

                        imapClient.Connect(esp.imap, esp.imap_port, true);
                        imapClient.Authenticate(email, password);

                        // Read-write access is needed to set flags and expunge.
                        imapClient.Inbox.Open(MailKit.FolderAccess.ReadWrite);

                        // A substring match on the header, so every inbox message whose Message-Id
                        // contains the text is flagged.
                        IList<MailKit.UniqueId> uids = imapClient.Inbox.Search(MailKit.Search.SearchQuery.HeaderContains("Message-Id", split[0]));
                        imapClient.Inbox.AddFlags(uids, MailKit.MessageFlags.Deleted, true);
                        // IMAP expunge removes every message in the inbox flagged Deleted, not
                        // only the ones flagged here.
                        imapClient.Inbox.Expunge();
                        imapClient.Disconnect(true);
                    }
                    catch (Exception e)
                    {
                        Logger.Instance.Error("delete failed " + e.Message + " " + email + " " + esp.imap);
                    }
                }
            } catch (Exception e)
            {
                Logger.Instance.Error("Delete message for " + email + " failed " + e.Message);
            }
        }


        /// <summary>
        /// Writes each attachment into the user's Downloads folder and returns the bare file names
        /// written; one attachment's failure is logged and the rest still go on.
        /// </summary>
        private static List<string> SaveAttachments(MimeKit.MimeMessage message)
        {
            List<string> filenames = new List<string>();

            foreach (var attachment in message.Attachments)
            {
                // An attached message is written whole as an .eml file instead of being decoded.
                if (attachment is MimeKit.MessagePart)
                {
                    try
                    {
                        // GetFileName strips any directory part of the sender-supplied name,
                        // keeping the file inside Downloads; with no name it gives null and the
                        // path is replaced below.
                        string? fileName = Path.GetFileName(attachment.ContentDisposition?.FileName);

                        string filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", fileName ?? string.Empty);

                        var rfc822 = (MimeKit.MessagePart)attachment;
                        if (String.IsNullOrEmpty(fileName))
                        {
                            filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "attached-message.eml");
                        }

                        filePath = FreePath(filePath);
                        using (var stream = File.Create(filePath))
                        {
                            rfc822.Message.WriteTo(stream);
                        }

                        filenames.Add(Path.GetFileName(filePath));
                    }
                    catch (Exception e)
                    {
                        Logger.Instance.Error("failed with attachment " + e.ToString());
                    }
                }
                else
                {
                    try
                    {
                        // Any attachment that is not a MimePart makes this cast throw, which is
                        // logged and skipped.
                        var part = (MimeKit.MimePart)attachment;
                        var fileName = Path.GetFileName(part.FileName);
                        string filePath = FreePath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", String.IsNullOrEmpty(fileName) ? "attachment" : fileName));
                        using (var stream = File.Create(filePath))
                            part.Content.DecodeTo(stream);

                        filenames.Add(Path.GetFileName(filePath));
                    }
                    catch (Exception e)
                    {
                        Logger.Instance.Error("failed with attachment " + e.ToString());
                    }
                }
            }

            return filenames;
        }

        // A file already in Downloads is kept: the attachment takes the first free name of
        // "x (1).txt", "x (2).txt"...
        private static string FreePath(string filePath)
        {
            string free = filePath;
            for (int n = 1; File.Exists(free); n++)
                free = Path.Combine(Path.GetDirectoryName(filePath), $"{Path.GetFileNameWithoutExtension(filePath)} ({n}){Path.GetExtension(filePath)}");
            return free;
        }

        /// <summary>
        /// Sends text to the fixed feedback address with the sender's display name on both sides;
        /// it has no catch, so connection or login errors reach the caller, and it returns true
        /// once sent.
        /// </summary>
        internal static bool SendFeedback(string subject, string text, string from, string password)
        {
            if (OutlookEmail(from))
            {
                new OutlookService().SendFeedback(subject, text, from);
                return true;
            }

            string name = RegistrySettings.GetStringValue(from + ".name");

            string[] tokens = from.Split('@');
            EmailServiceParams? esp = EmailServices.Find(thing => thing.suffix == tokens[1]);

            using (var smtpClient = new MailKit.Net.Smtp.SmtpClient())
            {

                // The same TLS choice by port as SendMail.
                smtpClient.Connect(esp.smtp, esp.smtp_port, esp.smtp_port == 465 ? MailKit.Security.SecureSocketOptions.SslOnConnect : MailKit.Security.SecureSocketOptions.StartTls);
                smtpClient.Authenticate(from, password);

                var message = new MimeKit.MimeMessage();
                message.From.Add(new MimeKit.MailboxAddress(name, from));
                message.To.Add(new MimeKit.MailboxAddress(name, "myezinbox.feedback@feedback-host.example"));

                message.Subject = subject;

                var bodyBuilder = new MimeKit.BodyBuilder();
                bodyBuilder.TextBody = text;
                message.Body = bodyBuilder.ToMessageBody();

                smtpClient.Send(message);
                smtpClient.Disconnect(true);
            }
            return true;
        }
    }
}
