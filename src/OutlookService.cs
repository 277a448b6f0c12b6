/*
 * Mail for Outlook-family accounts (outlook.com, live.com, hotmail.com): the same jobs as
 * MailService, but signed in with a Microsoft token instead of a password. Tokens come from the
 * authentication library: silently from the account's token cache file when it holds a usable
 * token, otherwise through the sign-in window. IMAP and SMTP keep separate cache files
 * ('<email>.imap.token' and '<email>.smtp.token' under the settings folder), as TokenCacheHelper
 * names them. All but ValidateAsync block their caller until the work is done.
 */
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Search;
using MailKit.Security;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensibility;
using MimeKit;
using System.Windows;
using System.Windows.Threading;

namespace SylaTra
{
    internal class OutlookService
    {
        private const string ImapHost = "outlook.office365.com";
        private const int ImapPort = 993;
        private const string SmtpHost = "smtp-mail.outlook.com";
        private const int SmtpPort = 587;
        private const string JunkFolder = "Junk";
        private static readonly string[] ImapScopes = { "https://outlook.office.com/IMAP.AccessAsUser.All" };
        private static readonly string[] SmtpScopes = { "https://outlook.office.com/SMTP.Send" };
        /// <summary>
        /// TokenCacheHelper keeps one cache path for the whole process, so only one token request
        /// runs at a time.
        /// </summary>
        private static readonly SemaphoreSlim TokenLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Signs in (showing the sign-in window when no cached token serves) and opens the inbox
        /// read-only. Any failure, including a closed window, is logged and gives false.
        /// </summary>
        internal async Task<bool> ValidateAsync(string email)
        {
            try
            {
                var token = await GetTokenAsync(email, "imap", ImapScopes);
                using (var client = new ImapClient())
                {
                    await client.ConnectAsync(ImapHost, ImapPort, SecureSocketOptions.SslOnConnect);
                    await client.AuthenticateAsync(new SaslMechanismOAuth2(email, token));
                    await client.Inbox.OpenAsync(FolderAccess.ReadOnly);
                    await client.DisconnectAsync(true);
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"Outlook sign-in for {email} failed {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// One read pass, as MailService.ReadEmails: the inbox, then the junk folder as spam.
        /// A missing junk folder is only logged; other errors reach the caller.
        /// </summary>
        internal void Download(string email)
        {
            using (var client = Imap(email))
            {
                MailService.ProcessFolder(email, client.Inbox);
                try
                {
                    MailService.ProcessSpam(email, client.GetFolder(JunkFolder));
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error($"{email} does not have spam folder {JunkFolder} {ex.Message}");
                }
                client.Disconnect(true);
                Logger.Instance.Info(email + " disconnected (finished reading)");
            }
        }

        /// <summary>
        /// Removes every inbox message whose Message-Id contains messageId, as
        /// MailService.DeleteMessage does.
        /// </summary>
        internal void Delete(string email, string messageId)
        {
            using (var client = Imap(email))
            {
                Logger.Instance.Info($"delete message {messageId} off server {ImapHost} for {email}");
                client.Inbox.Open(FolderAccess.ReadWrite);
                var uids = client.Inbox.Search(SearchQuery.HeaderContains("Message-Id", messageId));
                client.Inbox.AddFlags(uids, MessageFlags.Deleted, true);
                client.Inbox.Expunge();
                client.Disconnect(true);
            }
        }

        internal void SendEmail(PkeeMail pkee)
        {
            var message = new MimeMessage();
            message.From.Add(new MailboxAddress(RegistrySettings.GetStringValue(pkee.from + ".name"), pkee.from));
            foreach (var addr in pkee.to.Split(','))
                message.To.Add(new MailboxAddress(RegistrySettings.GetStringValue(addr + ".name"), addr));
            foreach (var addr in pkee.cc.Split(',', StringSplitOptions.RemoveEmptyEntries))
                message.Cc.Add(new MailboxAddress(RegistrySettings.GetStringValue(addr + ".name"), addr));
            message.Subject = pkee.subject;
            var builder = new BodyBuilder();
            builder.TextBody = pkee.text;
            builder.HtmlBody = pkee.html;
            foreach (var a in pkee.attachments)
                builder.Attachments.Add(a);
            message.Body = builder.ToMessageBody();
            Send(pkee.from, message);
        }

        internal void SendFeedback(string subject, string text, string from)
        {
            var name = RegistrySettings.GetStringValue(from + ".name");
            var message = new MimeMessage();
            message.From.Add(new MailboxAddress(name, from));
            message.To.Add(new MailboxAddress(name, "app.feedback@mailhost.example"));
            message.Subject = subject;
            message.Body = new BodyBuilder { TextBody = text }.ToMessageBody();
            Send(from, message);
        }

        /// <summary>
        /// Deletes the account's token cache files, so its next use asks to sign in again.
        /// </summary>
        internal static void RemoveTokens(string email)
        {
            TokenCacheHelper.Delete(email);
        }

        private static ImapClient Imap(string email)
        {
            var token = Wait(GetTokenAsync(email, "imap", ImapScopes));
            var client = new ImapClient();
            client.Connect(ImapHost, ImapPort, SecureSocketOptions.SslOnConnect);
            client.Authenticate(new SaslMechanismOAuth2(email, token));
            return client;
        }

        private static void Send(string from, MimeMessage message)
        {
            var token = Wait(GetTokenAsync(from, "smtp", SmtpScopes));
            using (var client = new SmtpClient())
            {
                client.Connect(SmtpHost, SmtpPort, SecureSocketOptions.StartTls);
                client.Authenticate(new SaslMechanismOAuth2(from, token));
                client.Send(message);
                client.Disconnect(true);
            }
        }

        /// <summary>
        /// The cached token for the account when one serves, else an interactive sign-in with the
        /// address as login hint. scope names the cache file ("imap" or "smtp").
        /// </summary>
        private static async Task<string> GetTokenAsync(string email, string scope, string[] scopes)
        {
            await TokenLock.WaitAsync();
            try
            {
                TokenCacheHelper.SetEmail(Util.MyFolder(), scope, email);
                var app = PublicClientApplicationBuilder.Create(await ClientIdProvider.GetClientIdAsync())
                    .WithAuthority(AzureCloudInstance.AzurePublic, SomeConstants.consumers)
                    .WithRedirectUri(SomeConstants.OutlookCallback)
                    .Build();
                TokenCacheHelper.EnableSerialization(app.UserTokenCache);
                var account = (await app.GetAccountsAsync())
                    .FirstOrDefault(a => string.Equals(a.Username, email, StringComparison.OrdinalIgnoreCase));
                try
                {
                    return (await app.AcquireTokenSilent(scopes, account).ExecuteAsync()).AccessToken;
                }
                catch (MsalUiRequiredException)
                {
                    var result = await app.AcquireTokenInteractive(scopes)
                        .WithLoginHint(email)
                        .WithCustomWebUi(new SignInOnUiThread())
                        .ExecuteAsync();
                    return result.AccessToken;
                }
            }
            finally
            {
                TokenLock.Release();
            }
        }

        /// <summary>
        /// Blocks until the task ends. On the UI thread the dispatcher keeps running meanwhile,
        /// so a sign-in window can still open there.
        /// </summary>
        private static T Wait<T>(Task<T> task)
        {
            if (Application.Current?.Dispatcher.CheckAccess() == true)
            {
                var frame = new DispatcherFrame();
                task.ContinueWith(_ => frame.Continue = false);
                Dispatcher.PushFrame(frame);
            }
            return task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// The library may ask for the sign-in from any thread; the sign-in window is opened on
        /// the UI thread.
        /// </summary>
        private class SignInOnUiThread : ICustomWebUi
        {
            public Task<Uri> AcquireAuthorizationCodeAsync(Uri authorizationUri, Uri redirectUri, CancellationToken cancellationToken)
            {
                return Application.Current.Dispatcher.Invoke(() =>
                    new WebView2CustomBrowser().AcquireAuthorizationCodeAsync(authorizationUri, redirectUri, cancellationToken));
            }
        }
    }
}
