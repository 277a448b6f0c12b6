/*
 * Picks IMAP and SMTP settings for each account from a provider list keyed by the text after '@',
 * then signs in to read, send or delete mail. Initialize must run before any lookup so the list on
 * disk replaces the built-in defaults, and Validate can append a verified entry for an unknown
 * domain and rewrite that file. ReadEmails prefers the IMAP host and port that Validate saved for
 * the account, then hands inbox and spam messages delivered since the last read to the main window
 * and the spam processor. Sending, feedback and deletion use the same lookup, and Outlook-family
 * addresses are passed to OutlookService instead.
 */
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Search;
using MailKit.Security;
using MimeKit;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Net.Security;

namespace SylaTra
{
    /// <summary>
    /// Static-only: the shared provider list is the only state, so changes made by Initialize,
    /// Validate or ReadEmails are seen by every later call.
    /// </summary>
    internal class MailService
    {
        /// <summary>
        /// A relative path, so the file is read and written in the process's current working
        /// directory.
        /// </summary>
        private const string ProvidersFile = "EmailServices.v2.json";
        /// <summary>
        /// Defaults used until Initialize loads or creates the file. Each entry holds a domain
        /// suffix, an IMAP host and port, an SMTP host and port, and a spam folder name. The
        /// relay-only entry has an empty IMAP host and port 0; ReadEmails returns before using it.
        /// </summary>
        private static List<EmailServiceParams> _providers = new List<EmailServiceParams>
        {
            new EmailServiceParams("gmail.com", "imap.gmail.com", 993, "smtp.gmail.com", 587, "[Gmail]/Spam"),
            new EmailServiceParams("aol.com", "imap.aol.com", 993, "smtp.aol.com", 587, "Bulk"),
            new EmailServiceParams("yahoo.com", "imap.mail.yahoo.com", 993, "smtp.mail.yahoo.com", 587, "Bulk"),
            new EmailServiceParams("zoho.com", "imap.zoho.com", 993, "smtp.zoho.com", 587, "Spam"),
            new EmailServiceParams("zohocloud.ca", "imap.zohocloud.ca", 993, "smtp.zohocloud.ca", 465, "Spam"),
            new EmailServiceParams("smtp-brevo.com", "", 0, "smtp-relay.brevo.com", 587, "Spam"),
            new EmailServiceParams("privatedomain.example", "mail.privateemail.com", 993, "mail.privateemail.com", 465, "Spam")
        };
        /// <summary>
        /// Without this call the defaults stay in memory and nothing is written to disk.
        /// </summary>
        internal static void Initialize()
        {
            LoadProvidersFromDisk( );
        }
        /// <summary>
        /// Appends the optional entry, then overwrites the file with the whole list as indented
        /// JSON. Duplicates are not checked here; Validate passes an entry only when Server found
        /// none for that domain.
        /// </summary>
        private static void SaveProvidersToDisk(EmailServiceParams esp = null)
        {
            if( esp != null ) _providers.Add( esp );

            string json = JsonSerializer.Serialize( _providers, new JsonSerializerOptions { WriteIndented = true } );
            File.WriteAllText( ProvidersFile, json );
        }

        private static void LoadProvidersFromDisk()
        {
            if( File.Exists( ProvidersFile ) )
            {
                // The file's contents replace the list entirely, so defaults absent from the file
                // are no longer used.
                _providers = JsonSerializer.Deserialize<List<EmailServiceParams>>( File.ReadAllText( ProvidersFile ) );
            } else
            {
                // When no file exists, the defaults are written out to create it.
                SaveProvidersToDisk( null );
            }
        }

        internal static bool KnownServer( string email )
        {
            var esp = Server( email );
            return esp != null;
        }

        internal static EmailServiceParams Server( string email )
        {
            if( email == null || email.IndexOf( "@" ) == -1 ) return null;

            var tokens = email.Split( '@' );
            var esp = _providers.Find( e => e.suffix == tokens[ 1 ] );
            return esp;
        }

        /// <summary>
        /// Verifies credentials by signing in over IMAP with implicit TLS and opening the inbox
        /// read-only. For a known domain the stored entry is used and the host and port arguments
        /// are ignored. For an unknown domain those arguments build a new entry whose spam folder
        /// is 'Spam'.
        /// </summary>
        internal static bool Validate( string email, string password, string imap, int imap_port, string smtp, int smtp_port )
        {
            bool setNew = false;
            email = email.ToLower();
            var esp = Server( email );
            if( esp == null )
            {
                // A port of 0 means the caller supplied no server settings for an unknown domain,
                // so no connection is tried.
                if( imap_port == 0) return false;
                esp = new EmailServiceParams( email.Split( '@' )[ 1 ], imap, imap_port, smtp, smtp_port, "Spam" );
                setNew = true;
            }

            try
            {
                using( var client = new ImapClient() )
                {
                    client.Connect( esp.imap, esp.imap_port, SecureSocketOptions.SslOnConnect );
                    client.Authenticate( email, password );
                    client.Inbox.Open( FolderAccess.ReadOnly );
                    // Saved as 'host,port', for example 'imap.gmail.com,993', and split on the
                    // comma by ReadEmails.
                    RegistrySettings.SetValue( email + ".imap", $"{esp.imap},{esp.imap_port}" );
                    client.Disconnect( true );
                    client.Dispose();
                    // The entry is persisted only after a successful sign-in, so the file never
                    // gets settings that failed to connect.
                    if( setNew ) SaveProvidersToDisk( esp );
                    setNew = false;
                    return true;
                }
            }
            catch( AuthenticationException )
            {
                // A failed sign-in is logged without the password; any other error logs the full
                // exception. Both paths return false.
                Logger.Instance.Error($"Failed to connect to {esp.imap}.{esp.imap_port} for email {email}");
            }
            catch(Exception ex) 
            {
                Logger.Instance.Error( "Validate() " + ex.ToString() );
            }
            return false;
        }

        internal static bool OutlookEmail(string email)
        {
            // Matches the lowercased address anywhere in the text. Because the test is > 0, a
            // match must start after at least one character.
            if( email.ToLower().IndexOf( "outlook.com" ) > 0 ||
                    email.ToLower().IndexOf( "live.com" ) > 0 ||
                    email.ToLower().IndexOf( "hotmail.com" ) > 0 )
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// One read pass for an account. A connect or sign-in failure warns the user and ends the
        /// pass. An inbox failure also warns, but the spam folder is still tried. A missing spam
        /// folder is only logged.
        /// </summary>
        internal static void ReadEmails( string email, string password )
        {
            Logger.Instance.Info("incomig read emails " + email );

            if( OutlookEmail( email ) )
            {
                new OutlookService().Download(email);
                return;
            }
            // The relay-only provider has no IMAP server, so there is nothing to read.
            if( email.ToLower().IndexOf("smtp-brevo.com")>=0) return;

            var esp = Server( email );
            if( esp == null ) return;

            var savedImap = RegistrySettings.GetStringValue( email + ".imap" );
            Logger.Instance.Info("imap " + email + " " + savedImap );
            // The saved host and port override the provider entry. esp is the shared list object,
            // so this change stays in memory for every later call with the same domain and is
            // written out by the next save.
            if( !string.IsNullOrEmpty( savedImap ) )
            {
                var tokens = savedImap.Split(',');
                Logger.Instance.Info(email + " tokens[1] " + tokens[ 1 ]);
                esp.imap = tokens[ 0 ];
                esp.imap_port = Util.GetInt(tokens[ 1 ], esp.imap_port);
            }

            using( var client = new ImapClient() )
            {
                try
                {
                    Logger.Instance.Info("connect " + email + " " + esp.imap);
                    // The bool overload with true asks for SSL on connect.
                    client.Connect( esp.imap, esp.imap_port, true );
                    Logger.Instance.Info("connected, auth " + email + " " + esp.imap);
                    client.Authenticate( email, password );
                    Logger.Instance.Info("authenticated " + email + " " + esp.imap);
                }
                catch( AuthenticationException ex )
                {
                    Logger.Instance.Error( $"{ email } { esp.imap } { ex.Message }" );
                    MainWindow.Instance.Warn( "Failed to authorize " + email + ", cannot access email server", ex.Message );
                    return;
                }
                catch(Exception ex)
                {
                    Logger.Instance.Error( email + " " + ex.Message );
                    MainWindow.Instance.Warn( "Error attempting to access email server for " + email, ex.Message );
                    return;
                }
                try
                {
                    Logger.Instance.Info("process folder " + email + "...");
                    // Inbox messages are passed on with their attachments saved to Downloads.
                    ProcessFolder( email, client.Inbox );
                    Logger.Instance.Info( "process folder for " + email + " done" );
                }
                catch( Exception ex ) 
                {
                    Logger.Instance.Error( email + " process folder: " + ex.Message );
                    MainWindow.Instance.Warn( "Error attempting to read " + email, ex.Message );
                }
                try
                {
                    // GetFolder throws when the configured spam folder does not exist, and the
                    // catch below only logs it.
                    var spam = client.GetFolder( esp.spam );
                    ProcessSpam( email, spam );
                }
                catch( Exception ex ) 
                {
                    Logger.Instance.Error( $"{ email } does not have spam folder { esp.spam } { ex.Message }" );
                }
                client.Disconnect( true );
                Logger.Instance.Info( email + " disconnected (finished reading)" );
            }
        }

        /// <summary>
        /// Opens the folder read-only, so fetching leaves flags on the server unchanged.
        /// Attachments of every message found are saved even when authonly is true; that flag only
        /// skips translation and the hand-off to the main window. The count includes only
        /// messages handed on. The read time moves on only once every message is handed on.
        /// </summary>
        internal static void ProcessFolder( string email, IMailFolder folder, bool authonly = false )
        {
            folder.Open( FolderAccess.ReadOnly );
            var readTime = DateTime.UtcNow;
            var ids = QueryIds( folder, email );
            int count = 0;
            foreach( var id in ids )
            {
                var m = folder.GetMessage( id );
                var fileNames = SaveAttachments( m );
                Logger.Instance.Info($"{email} got email {m.Subject} {m.From}");
                if( !authonly )
                {
                    var pm = PkeeMail.Translate( email, m, fileNames, false );
                    MainWindow.Instance.YouGotMail( pm );
                    count++;
                }
            }
            RegistrySettings.UpdateRead( email, readTime );
            Logger.Instance.Info( $"New email count for {email}: {count}" );
        }

        /// <summary>
        /// Uses the separate read-time key '&lt;email&gt;.spam', so the inbox and spam folders
        /// track their progress independently. Spam attachments are not saved: an empty name list
        /// is passed, and the last argument is true where ProcessFolder passes false.
        /// </summary>
        internal static void ProcessSpam( string email, IMailFolder folder )
        {
            folder.Open( FolderAccess.ReadOnly );
            var readTime = DateTime.UtcNow;
            var ids = QueryIds( folder, email + ".spam" );
            foreach( var id in ids )
            {
                var m = folder.GetMessage( id );
                var pm = PkeeMail.Translate( email, m, new List<string>(), true );
                EmailProcessor.YouGotSpam(pm);
            }
            RegistrySettings.UpdateRead( email + ".spam", readTime );
        }

        /// <summary>
        /// The stored value is parsed as Unix seconds. When it is missing or unparsable, the search
        /// covers the last 10 days. The server compares dates only, in its own time zone, so it is
        /// asked from a day earlier and the messages it finds are kept only if they arrived at or
        /// after that time. The caller records the new read time once its pass is done.
        /// </summary>
        private static IList<UniqueId> QueryIds( IMailFolder folder, string emailkey )
        {
            var dateString = RegistrySettings.LastRead( emailkey );
            DateTime mailDate;
            if( dateString != null && long.TryParse( dateString.ToString(), out long unixSeconds ) )
            {
                mailDate = DateTimeOffset.FromUnixTimeSeconds( unixSeconds ).UtcDateTime;
            } else
            {
                mailDate = DateTime.UtcNow.AddDays( -10 );
            }
            var dateFilter = SearchQuery.DeliveredAfter( mailDate.AddDays( -1 ) );
            var uniqueIds = folder.Search( dateFilter );
            return folder.Fetch( uniqueIds, MessageSummaryItems.UniqueId | MessageSummaryItems.InternalDate )
                .Where( s => s.InternalDate >= mailDate ).Select( s => s.UniqueId ).ToList();
        }

        /// <summary>
        /// Reads the sender's stored password first. An empty recipient field returns false before
        /// any connection is made. Exceptions from SendMail, such as connect or sign-in failures,
        /// are logged and reported as false.
        /// </summary>
        internal static bool SendEmail( PkeeMail mail )
        {
            try
            {
                var password = PassMan.Get( mail.from );
                if( string.IsNullOrEmpty( mail.to ) ) return false;
                return SendMail( mail, password );
            }
            catch( Exception ex ) { Logger.Instance.Error( "send email async " + ex.Message ); }
            return false;
        }

        /// <summary>
        /// Signs in to the relay's SMTP endpoint and disconnects without sending anything. Any
        /// failure, including a network error, returns false.
        /// </summary>
        internal static bool ValidateBrevo(string address, string password)
        {
            try
            {
                using( var smtpClient = new SmtpClient() )
                {
                    smtpClient.Connect( "smtp-relay.brevo.com", 587, SecureSocketOptions.StartTls );
                    smtpClient.Authenticate( address, password );
                    smtpClient.Disconnect( true );
                }
                return true;
            }
            catch( Exception )
            {
                return false;
            }
        }

        /// <summary>
        /// Chooses SMTP settings from the sender's domain by the same exact, case-sensitive match
        /// as Server, and warns when none is found. Display names come from the stored
        /// '&lt;address&gt;.name' values for the sender and for each recipient. Exceptions are not
        /// caught here; they reach SendEmail.
        /// </summary>
        private static bool SendMail( PkeeMail pkee, string password )
        {
            if( pkee.from.ToLower().IndexOf( "outlook.com" ) > 0 ||
                    pkee.from.ToLower().IndexOf( "live.com" ) > 0 ||
                    pkee.from.ToLower().IndexOf( "hotmail.com" ) > 0 )
            {
                var os = new OutlookService();
                os.SendEmail( pkee );
                return true;
            }

            var tokens = pkee.from.Split( '@' );
            var esp = _providers.Find( e => e.suffix == tokens[ 1 ] );
            if( esp == null )
            {
                MainWindow.Instance.Warn( "Failed to find SMTP settings for " + pkee.from + ", cannot access email server", "Warning" );
                return false;
            }

            var name = RegistrySettings.GetStringValue( pkee.from + ".name" );
            using( var client = new SmtpClient() )
            {
                // Port 465 speaks TLS from the start; any other port must take STARTTLS before
                // the password is sent.
                client.Connect( esp.smtp, esp.smtp_port, esp.smtp_port == 465 ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTls );
                client.Authenticate( pkee.from, password );
                var message = new MimeMessage();
                message.From.Add( new MailboxAddress( name, pkee.from ) );
                // Splits the recipients on ',' only. Each piece is used exactly as it appears,
                // both for the name lookup and as the address.
                var addrs = pkee.to.Split( ',' );
                foreach( string addr in addrs )
                {
                    name = RegistrySettings.GetStringValue( addr + ".name" );
                    message.To.Add( new MailboxAddress( name, addr ) );
                }
                foreach( string addr in pkee.cc.Split( ',', StringSplitOptions.RemoveEmptyEntries ) )
                    message.Cc.Add( new MailboxAddress( RegistrySettings.GetStringValue( addr + ".name" ), addr ) );
                message.Subject = pkee.subject;
                var builder = new BodyBuilder();
                builder.TextBody = pkee.text;
                builder.HtmlBody = pkee.html;
                foreach( var a in pkee.attachments )
                {
                    builder.Attachments.Add( a );
                }
                // ToMessageBody builds the MIME structure from whichever of the text body, HTML
                // body and attachments are set.
                message.Body = builder.ToMessageBody();
                client.Send( message );
                client.Disconnect( true );
                return true;
            }
        }

        internal static void DeleteMessage( string email, string messageId )
        {
            try
            {
                var tokens = messageId.Split( "." + email );
                if( tokens.Length == 1 )
                {
                    Logger.Instance.Error( "failed to delete message " + messageId );
                    return;
                }
                if( OutlookEmail( email ) )
                {
                    new OutlookService().Delete( email, tokens [ 0 ] );
                    return;
                }
                var esp = Server( email );
                using( var client = new ImapClient() )
                {
                    try
                    {
                        var password = PassMan.Get( email );
                        Logger.Instance.Info( $"delete message { tokens [ 0 ] } off server { esp.imap } for { email }" );
                        client.Connect( esp.imap, esp.imap_port, true );
                        client.Authenticate( email, password );
                        client.Inbox.Open( FolderAccess.ReadWrite );
                        // HeaderContains matches a substring, so every inbox message whose
                        // Message-Id contains tokens[0] is selected.
                        var uids = client.Inbox.Search( SearchQuery.HeaderContains( "Message-Id", tokens [ 0 ] ) );
                        // Flags the matches silently. Expunge then permanently removes every inbox
                        // message that carries the deleted flag.
                        client.Inbox.AddFlags( uids, MessageFlags.Deleted, true );
                        client.Inbox.Expunge();
                        client.Disconnect( true );
                    }
                    catch( Exception ex )
                    {
                        Logger.Instance.Error( "delete failed " + ex.Message + " " + email + " " + esp.imap );
                    }
                }
            }
            catch( Exception ex ) 
            {
                Logger.Instance.Error( "Delete message for " + email + " failed " + ex.Message );
            }

        }

        /// <summary>
        /// Writes each attachment into Downloads as a new file, never over an existing one, and
        /// returns the names saved under. Attached messages are written whole as .eml files,
        /// while other parts are decoded from their transfer encoding. Each attachment has its own
        /// try, so one failure is logged and the rest still run.
        /// </summary>
        private static List<string> SaveAttachments( MimeMessage message )
        {
            var files = new List<string>();
            foreach( var attachment in message.Attachments )
            {
                if( attachment is MessagePart )
                {
                    try
                    {
                        var fileName = Path.GetFileName( attachment.ContentDisposition?.FileName );
                        var filePath = DownloadPath( string.IsNullOrEmpty( fileName ) ? "attached-message.eml" : fileName );
                        var rfc822 = (MessagePart)attachment;
                        // With no file name the message goes to 'attached-message.eml' in
                        // Downloads (or the next free name), the path DownloadPath gives, and the
                        // returned list receives the name it was saved under.
                        using( var stream = File.Create( filePath ) )
                        {
                            rfc822.Message.WriteTo( stream );
                        }
                        files.Add( Path.GetFileName( filePath ) );
                    }
                    catch( Exception ex )
                    {
                        Logger.Instance.Error( "failed with attachment " + ex.ToString() );
                    }
                }
                else
                {
                    try
                    {
                        // Any attachment that is not a MessagePart is cast to MimePart. A part
                        // with no file name is saved as 'attachment'.
                        var part = (MimePart)attachment;
                        var fileName = Path.GetFileName( part.FileName );
                        var path = DownloadPath( string.IsNullOrEmpty( fileName ) ? "attachment" : fileName );
                        using( var stream = File.Create( path ) )
                        {
                            part.Content.DecodeTo( stream );
                        }
                        files.Add( Path.GetFileName( path ) );
                    }
                    catch( Exception ex )
                    {
                        Logger.Instance.Error( "failed with attachment " + ex.ToString() );
                    }
                }
            }
            return files;
        }

        /// <summary>
        /// Keeps only the last segment of the name and requires the resolved path to lie directly
        /// under Downloads. The separator added before the prefix test stops a sibling folder such
        /// as 'Downloads2' from matching. Example: '..\..\x.txt' becomes 'x.txt' and resolves to
        /// Downloads\x.txt, while an empty name resolves to Downloads itself and throws. A file
        /// already there is kept, and the first free name of 'x (1).txt', 'x (2).txt'... is used.
        /// </summary>
        private static string DownloadPath( string fileName )
        {
            var downloads = Path.GetFullPath( Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.UserProfile ), "Downloads" ) );
            var full = Path.GetFullPath( Path.Combine( downloads, Path.GetFileName( fileName ) ) );
            if( !full.StartsWith( downloads.TrimEnd( Path.DirectorySeparatorChar ) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase ) )
            {
                throw new IOException( "Attachment name does not denote a file in Downloads: " + fileName );
            }
            for( int n = 1; File.Exists( full ); n++ )
                full = Path.Combine( downloads, $"{Path.GetFileNameWithoutExtension( fileName )} ({n}){Path.GetExtension( fileName )}" );
            return full;
        }

        /// <summary>
        /// Sends a plain-text message from the given account, using the same exact domain lookup as
        /// SendMail. Outlook-family senders go to OutlookService instead. Nothing checks the lookup
        /// result here, and exceptions reach the caller, so true means the send completed.
        /// </summary>
        internal static bool SendFeedback(string subject, string text, string from, string password)
        {
            if( OutlookEmail( from ) )
            {
                new OutlookService().SendFeedback(subject, text, from);
                return true;
            }

            var name = RegistrySettings.GetStringValue( from + ".name" );

            var tokens = from.Split( '@' );
            var esp = _providers.Find( e => e.suffix == tokens[ 1 ] );

            using( var client = new SmtpClient() )
            {
                client.Connect( esp.smtp, esp.smtp_port, esp.smtp_port == 465 ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTls );
                client.Authenticate( from, password );
                var message = new MimeMessage();
                message.From.Add( new MailboxAddress( name, from ) );
                // The recipient reuses the sender's stored display name.
                message.To.Add( new MailboxAddress( name, "app.feedback@mailhost.example" ) );
                message.Subject = subject;
                var builder = new BodyBuilder();
                builder.TextBody = text;
                message.Body = builder.ToMessageBody();
                client.Send( message );
                client.Disconnect( true );
            }
            return true;
        }
    }
}
