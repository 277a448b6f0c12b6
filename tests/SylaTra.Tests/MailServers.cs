/*
 * Starts dovecot and SmtpListener and gives tests helpers to reach them. The constructor writes
 * the certificate, passwd file and configuration into a fresh temp folder, starts dovecot under
 * timeout and waits for its IMAPS port. Only then does it write EmailServices.v2.json with both
 * ports and call MailService.Initialize. Connect and Append log in over TLS as one of the passwd
 * users. The certificate is made once per process and shared by dovecot and the STARTTLS of
 * SmtpListener.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using MimeKit;

namespace SylaTra.Tests
{
    /// <summary>
    /// Real mail servers on loopback for MailTests: Debian's dovecot (IMAP over TLS, started here
    /// with its own configuration in a temp folder; it needs root, as in CI) and a small SMTP
    /// listener. EmailServices.v2.json in the working directory points the test domain at both.
    /// The TLS certificate is made here and written to the file named by SSL_CERT_FILE, which the
    /// test host reads as its trust store (set in test.runsettings; see README). Both servers stop
    /// when disposed, dovecot also by itself after ten minutes.
    /// </summary>
    public sealed class MailServers : IDisposable
    {
        internal const string Domain = "mailtest.example";
        internal const string Password = "secret";
        private static readonly string[] Users = { "validate", "spam", "delete" };
        /// <summary>
        /// Lazy makes the certificate once per process; if SSL_CERT_FILE is missing, the exception
        /// is cached and every later access throws it again.
        /// </summary>
        internal static readonly Lazy<(string Cert, string Key)> Certificate = new(MakeCertificate);

        /// <summary>
        /// FreePort asks the system for an unused loopback port, which dovecot binds when it
        /// starts.
        /// </summary>
        internal readonly int ImapPort = FreePort();
        internal readonly SmtpListener Smtp = new();
        private readonly string folder = Path.Combine(Path.GetTempPath(), "sylatra-mail", Guid.NewGuid().ToString("N"));
        private readonly Process dovecot;

        public MailServers()
        {
            string mail = Path.Combine(folder, "mail");
            Directory.CreateDirectory(mail);
            // Mail is kept as the dovecot user.
            File.SetUnixFileMode(mail, (UnixFileMode)0x1FF);
            File.WriteAllText(Path.Combine(folder, "cert.pem"), Certificate.Value.Cert);
            File.WriteAllText(Path.Combine(folder, "key.pem"), Certificate.Value.Key);
            File.WriteAllLines(Path.Combine(folder, "passwd"), Users.Select(u => $"{u}@{Domain}:{{PLAIN}}{Password}::::::"));
            string conf = Path.Combine(folder, "dovecot.conf");
            // The plain imap listener gets port 0 and ssl is required, so the only way in is TLS
            // on ImapPort. Spam is created automatically and matches the spam folder named in
            // EmailServices.v2.json.
            File.WriteAllText(conf, $@"base_dir = {folder}/run
log_path = {folder}/dovecot.log
protocols = imap
listen = 127.0.0.1
ssl = required
ssl_cert = <{folder}/cert.pem
ssl_key = <{folder}/key.pem
auth_mechanisms = plain
auth_failure_delay = 0
first_valid_uid = 1
mail_uid = dovecot
mail_gid = dovecot
mail_location = maildir:{mail}/%u
namespace inbox {{
  inbox = yes
  mailbox Spam {{
    auto = create
  }}
}}
passdb {{
  driver = passwd-file
  args = scheme=PLAIN username_format=%u {folder}/passwd
}}
userdb {{
  driver = passwd-file
  args = username_format=%u {folder}/passwd
}}
service imap-login {{
  inet_listener imap {{
    port = 0
  }}
  inet_listener imaps {{
    port = {ImapPort}
    ssl = yes
  }}
}}
");
            // -F keeps dovecot in the foreground, so it stays a child of timeout and Kill(true) in
            // Dispose ends both.
            dovecot = Process.Start("timeout", $"600 /usr/sbin/dovecot -F -c {conf}");
            WaitForPort(ImapPort);
            // The file carries this instance's ports and is written before MailService.Initialize
            // is called.
            File.WriteAllText("EmailServices.v2.json", $@"[{{ ""suffix"": ""{Domain}"", ""imap"": ""127.0.0.1"", ""imap_port"": {ImapPort},
  ""smtp"": ""127.0.0.1"", ""smtp_port"": {Smtp.Port}, ""spam"": ""Spam"" }}]");
            MailService.Initialize();
        }

        /// <summary>
        /// SslOnConnect matches the imaps listener, and the certificate passes because it is the
        /// one written to SSL_CERT_FILE. The caller owns the connected client.
        /// </summary>
        internal ImapClient Connect(string user)
        {
            var client = new ImapClient();
            client.Connect("127.0.0.1", ImapPort, SecureSocketOptions.SslOnConnect);
            client.Authenticate(user, Password);
            return client;
        }

        /// <summary>
        /// The message goes straight into the mailbox as its owner, with the given Message-Id, so
        /// nothing passes through SMTP.
        /// </summary>
        internal void Append(string user, string mailbox, string messageId, string subject)
        {
            var message = new MimeMessage { MessageId = messageId, Subject = subject };
            message.From.Add(MailboxAddress.Parse("sender@other.example"));
            message.To.Add(MailboxAddress.Parse(user));
            message.Body = new TextPart("plain") { Text = subject + " body" };
            using var client = Connect(user);
            client.GetFolder(mailbox).Append(message);
            client.Disconnect(true);
        }

        public void Dispose()
        {
            dovecot.Kill(true);
            dovecot.WaitForExit(10000);
            Smtp.Dispose();
            File.Delete("EmailServices.v2.json");
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }

        /// <summary>
        /// Once per process: the test host reads its trust store only once.
        /// </summary>
        private static (string, string) MakeCertificate()
        {
            // Throwing here stops the tests early when the variable naming the trust store is
            // missing.
            string trust = Environment.GetEnvironmentVariable("SSL_CERT_FILE")
                ?? throw new InvalidOperationException("SSL_CERT_FILE is not set for the test host (see README)");
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            // Clients connect by IP, so the address goes into the subject alternative name, where
            // host-name checks look.
            names.AddIpAddress(IPAddress.Loopback);
            request.CertificateExtensions.Add(names.Build());
            using var cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            string pem = cert.ExportCertificatePem();
            // The trust file is overwritten with this certificate alone.
            File.WriteAllText(trust, pem);
            return (pem, rsa.ExportPkcs8PrivateKeyPem());
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private void WaitForPort(int port)
        {
            // Up to 100 tries 100 ms apart, about ten seconds, before giving up with dovecot's log
            // in the message.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using var probe = new TcpClient("127.0.0.1", port);
                    return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            string log = Path.Combine(folder, "dovecot.log");
            throw new InvalidOperationException("dovecot did not start: " + (File.Exists(log) ? File.ReadAllText(log) : "no log"));
        }
    }

    /// <summary>
    /// An SMTP server on 127.0.0.1 that accepts EHLO, STARTTLS (unless switched off), AUTH PLAIN
    /// or LOGIN, MAIL, RCPT and DATA from one client at a time and keeps each message with the
    /// credentials it came with.
    /// </summary>
    internal sealed class SmtpListener : IDisposable
    {
        /// <summary>
        /// One received message: the credentials of its session, the RCPT addresses and the DATA
        /// text with CRLF line ends.
        /// </summary>
        internal sealed class Mail
        {
            internal string User, Password, Data;
            internal readonly List<string> Recipients = new();
        }

        internal readonly List<Mail> Received = new();
        internal readonly int Port;
        internal bool OffersStartTls = true;
        private readonly TcpListener listener = new(IPAddress.Loopback, 0);

        internal SmtpListener()
        {
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Task.Run(Serve);
        }

        public void Dispose() => listener.Stop();

        private async Task Serve()
        {
            while (true)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                using (client)
                {
                    // Sessions run one at a time, each to its end before the next accept. An
                    // IOException, such as from a timeout or a dropped connection, ends only that
                    // session.
                    try { Session(client); }
                    catch (IOException) { }
                }
            }
        }

        private void Session(TcpClient client)
        {
            client.ReceiveTimeout = client.SendTimeout = 10000;
            var stream = client.GetStream();
            var reader = new StreamReader(stream, Encoding.Latin1);
            var writer = new StreamWriter(stream, Encoding.Latin1) { NewLine = "\r\n", AutoFlush = true };
            string Ask(string prompt)
            {
                writer.WriteLine("334 " + prompt);
                return reader.ReadLine();
            }
            string Decode(string base64) => Encoding.UTF8.GetString(Convert.FromBase64String(base64));

            var mail = new Mail();
            writer.WriteLine("220 127.0.0.1 test SMTP");
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                string[] words = line.Split(' ');
                string verb = words[0].ToUpperInvariant();
                if (verb == "EHLO")
                    writer.WriteLine("250-127.0.0.1\r\n" + (OffersStartTls ? "250-STARTTLS\r\n" : "") + "250 AUTH PLAIN LOGIN");
                else if (verb == "STARTTLS")
                {
                    writer.WriteLine("220 2.0.0 Ready to start TLS");
                    // The reader and writer are rebuilt on the TLS stream; credentials and
                    // recipients gathered so far are kept.
                    var tls = new SslStream(stream);
                    tls.AuthenticateAsServer(X509Certificate2.CreateFromPem(MailServers.Certificate.Value.Cert, MailServers.Certificate.Value.Key));
                    reader = new StreamReader(tls, Encoding.Latin1);
                    writer = new StreamWriter(tls, Encoding.Latin1) { NewLine = "\r\n", AutoFlush = true };
                }
                else if (verb == "AUTH" && words[1].ToUpperInvariant() == "PLAIN")
                {
                    // The decoded PLAIN answer is authzid, NUL, user, NUL, password, so parts[1]
                    // is the user and parts[2] the password. It arrives on the AUTH line or after
                    // an empty 334.
                    string[] parts = Decode(words.Length > 2 ? words[2] : Ask("")).Split('\0');
                    (mail.User, mail.Password) = (parts[1], parts[2]);
                    writer.WriteLine("235 2.7.0 Authentication successful");
                }
                else if (verb == "AUTH" && words[1].ToUpperInvariant() == "LOGIN")
                {
                    // LOGIN takes the user first, unless it came on the AUTH line, and then the
                    // password; both arrive in base64.
                    mail.User = Decode(words.Length > 2 ? words[2] : Ask("VXNlcm5hbWU6"));
                    mail.Password = Decode(Ask("UGFzc3dvcmQ6"));
                    writer.WriteLine("235 2.7.0 Authentication successful");
                }
                else if (verb == "RCPT")
                {
                    mail.Recipients.Add(line.Substring(line.IndexOf('<') + 1).TrimEnd('>'));
                    writer.WriteLine("250 OK");
                }
                else if (verb == "DATA")
                {
                    writer.WriteLine("354 End data with <CR><LF>.<CR><LF>");
                    var data = new StringBuilder();
                    // Reads up to the lone dot line and undoes dot-stuffing, so a line ..end is
                    // kept as .end. Every line is ended with CRLF again.
                    while ((line = reader.ReadLine()) != null && line != ".")
                        data.Append(line.StartsWith('.') ? line.Substring(1) : line).Append("\r\n");
                    mail.Data = data.ToString();
                    lock (Received) Received.Add(mail);
                    // The stored Mail stays as received, and the next message starts empty apart
                    // from the session's credentials.
                    mail = new Mail { User = mail.User, Password = mail.Password };
                    writer.WriteLine("250 OK");
                }
                else if (verb == "QUIT")
                {
                    writer.WriteLine("221 Bye");
                    return;
                }
                else
                    writer.WriteLine("250 OK");
            }
        }
    }
}
