/*
 * Handles both directions of a mail encryption scheme, plus optional AI processing. On receipt,
 * YouGotMail decrypts ECIES-encrypted messages, rebuilds the subject and html from a
 * "length|subject" header, and stores any sender public key found in the text or html in the
 * address book. It then cleans the html, saves the mail to Inbox and adds it to the email list. On
 * sending, EncryptionHelper produces the formats that YouGotMail parses: either the encrypted text
 * with our key appended, or html with our key embedded after a marker phrase. YouGotSpam and
 * ProcessWithAI are separate entry points that share none of this state.
 */
using System;
using System.Windows;
using System.Windows.Threading;

using static SylaTra.DebugUtil;
using static SylaTra.Util;
using static SylaTra.EmailUtil;

namespace SylaTra
{
    /// <summary>
    /// Processes emails, inc calls to AI and encryption.
    /// </summary>
	internal class EmailProcessor
	{
        internal static bool YouGotMail(PkeeMail email)
        {
            if (email.from.Equals(email.received_by))
                return false; // don't process sent messages

            // Encrypted mail is recognised only by having no html, some text, and the marker that
            // EncryptionHelper puts into the subject.
            if (string.IsNullOrEmpty(email.html) && !string.IsNullOrEmpty(email.text) && email.subject.IndexOf("💥💥💥 Encrypted by myezinbox 💥💥💥") > -1)
            {
                // we got an encrypted email
                // the sender's pub key is appended to the text
                string[] parts = email.text.Split("My Pub Key:", StringSplitOptions.None);
                // Only an exact single split is used: the text before the marker becomes the
                // ciphertext, and the text after it becomes the sender's key.
                if (parts.Length == 2)
                {
                    email.text = parts[0].TrimEnd();
                    string senders_key = parts[1];

                    new AddressBookTable().UpdateKey(Strip(email.from), senders_key);
                }
                // the decrypted email is in the format subject length|subject html
                string pt = BouncyCastleECIES.Decrypt(Raw(email.received_by),
                                                        Raw(email.from),
                                                        email.text);


                if (!string.IsNullOrEmpty(pt))
                {
                    // Finds the '|' within the first 9 characters, so the length prefix can have
                    // at most 8 digits. Example: pt "6|foobar<p>hi</p>" gives i=1 and subjlen=6,
                    // so the subject is "foobar" and the html is "<p>hi</p>".
                    int i = -1;
                    for (int j = 0; j < pt.Length && j < 9 && i < 0; j++)
                        if (pt[j] == '|')
                            i = j;

                    int subjlen = int.Parse(pt.Substring(0, i));
                    if (subjlen > 0)
                        email.subject = pt.Substring(i + 1, subjlen);
                    else
                        email.subject = string.Empty;

                    email.html = pt.Substring(i + 1 + subjlen);
                }
            }

            string my_key_phrase = "the free AI-powered email client. My Pub Key:";
            // Looks for the key embedded in html by a sender who did not encrypt; a null html is
            // treated as not found.
            int start = email.html == null ? -1 : email.html.IndexOf(my_key_phrase);
            if (start > 0)
            {
                // found html encryption
                start += my_key_phrase.Length;

                // The key runs from just after the phrase up to and including the first '='. For
                // example, start=100 and end=143 give a 44-character key ending in '='.
                int end = email.html.IndexOf("=", start); // we will have a trailing = if encryption enabled
                FindFrom(start, my_key_phrase.Length, email.html);

                if (end > 0)
                {
                    string senders_key = email.html.Substring(start, end - start + 1);
                    // Removes the key text from the html before it is cleaned and stored.
                    email.html = email.html.Replace(" My Pub Key:" + senders_key, string.Empty);

                    if (!email.subject.ToLower().StartsWith("re:"))
                    {
                        // we only accept a key if the person is sending it directly, beware replies that may have others keys embedded
                        new AddressBookTable().UpdateKey(Raw(email.from), senders_key);
                        if (AddressBookControl.Instance != null) // not in a test
                            AddressBookControl.Instance.Refresh();
                    }
                }
            }

            // Cleaning runs last, so it applies to the decrypted html with the key already
            // removed.
            email.html = QuickCleanHtml(email.html);

            EmailsTable table = new EmailsTable();
            // The mail is added to the visible list only if the insert into the Inbox folder
            // reports success.
            if (table.InsertReceivedEmail(email, "Inbox"))
            {
                EmailListControl.Instance.AddEmail2List(email, false, false, "Inbox");
                return true;
            }
            return false;
        }

        internal static string FindFrom(int start, int keyfinderlen, string html)
        {
            if (start > 0)
            {
                int end = html.IndexOf("=", start); // we will have a trailing = if encryption enabled
                int from = html.IndexOf(";", end);
                string ret = null;

                if (from > 0)
                {
                    int end3 = html.IndexOf(";", from + 1);
                    ret = html.Substring(from + 1, end3 - from - 1);
                    Logger.Instance.Info("from " + ret);
                    return ret;
                }
            }
            return null;
        }

        /// <summary>
        /// Stores the mail in the Spam folder as received, with no decryption, key handling or list
        /// update.
        /// </summary>
        internal static bool YouGotSpam(PkeeMail email)
        {
            EmailsTable table = new EmailsTable();
            if (table.InsertReceivedEmail(email, "Spam"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs fire-and-forget; the result reaches the view through parent.AIDone, and failures
        /// are only logged.
        /// </summary>
        internal async void ProcessWithAI(PkeeMail pkee, EmailView parent)
        {
            // Skips mail already processed by AI, and text that is empty or shorter than 256
            // characters.
            if (pkee.ai || string.IsNullOrEmpty(pkee.text) || pkee.text.Length < 256)
                return;

            if (pkee.text.IndexOf("Powered by myezinbox") > 0)
                return; // avoid mirroring

            if (!SetupControl.AIReady())
                return;

            try
            {
                if (string.IsNullOrEmpty(pkee.html) && string.IsNullOrEmpty(pkee.text))
                {
                    EmailsTable table = new EmailsTable();
                    table.LoadHtml(pkee);
                }
                OpenAI ai = new OpenAI();
                var x = await ai.ProcessEmail(pkee.text);
                parent.AIDone(pkee, x);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("Failed to get AI's attention, check your account and try again later " + ex.Message);
            }
        }

        internal static PkeeMail EncryptionHelper(PkeeMail _pkee)
        {
            // Encryption is a per-sender registry flag named "<from>.encryp", which is on when the
            // value is absent.
            bool do_encryption = RegistrySettings.GetBoolValue(_pkee.from + ".encryp", defaultValue: true);

            // the emailer generates the key pair
            string key = BouncyCastleECIES.VerifyMyKey(_pkee.from, Raw(_pkee.to));
            // our private key
            string mykey = PassMan.Decode(RegistrySettings.GetStringValue(_pkee.from + ".private"));

            object theirKeyPublic = new AddressBookTable().GetTheirKey(Raw(_pkee.to));
            // A recipient key counts as present only if it is a string longer than 10 characters.
            bool haveTheirKey = theirKeyPublic != null && (theirKeyPublic as string).Length > 10;

            if (do_encryption && haveTheirKey && key != null && mykey != null)
            {
                // we only try if we have both keys(private for us, public for them)
                string subject = _pkee.subject;
                // The receiver detects encryption by the prefix of this subject, so the original
                // subject travels inside the ciphertext instead.
                _pkee.subject = "💥💥💥 Encrypted by myezinbox 💥💥💥 download at RalriTro.com 😊";
                // Builds the "length|subject" header that YouGotMail parses; subject "foobar"
                // gives "6|foobar" followed by the html.
                string buff = $"{subject.Length}|{subject}" + _pkee.html;
                _pkee.text = BouncyCastleECIES.Encrypt(mykey, theirKeyPublic as string, buff);
                // clear out html and provide our key for a clean reply
                string buff2 = "My Pub Key:" + key;
                _pkee.text += ("\r\n" + buff2);
                // Clearing the html makes the message match the receiver's test of "no html, some
                // text".
                _pkee.html = null;
            }
            else if (do_encryption)
            {
                // append our key for future messages
                _pkee.html = _pkee.html.Replace("the free AI-powered email client", $"{Language.FreeAIPoweredEmail}. {Language.MyPubKey}:{key};{_pkee.from};");
            }
            // Returns the same instance it was given, now modified.
            return _pkee;
        }

        /// <summary>
        /// Exercises EncryptionHelper on a sample message whose html carries the phrase that the
        /// non-encrypting branch replaces.
        /// </summary>
        internal static void TestEncryption()
        {
            // test appending pub key
            var pkee = new PkeeMail()
            {
                from = "alice@email.com",
                to = "bob@email.com",
                subject = "foobar",
                html = "<p>hello</p>" + "the free AI-powered email client"
            };
            EncryptionHelper(pkee);
        }
    }
}
