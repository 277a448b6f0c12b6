/*
 * Prepares mail on both sides of a public-key exchange. YouGotMail handles received mail: it
 * decrypts a text-only encrypted body, saves any public key the sender attached to the address
 * book, cleans the HTML, subject and text, then stores the message in the Inbox and adds it to the
 * list control. EncryptionHelper handles outgoing mail: it either replaces the subject and body
 * with an encrypted "length|subject+html" payload followed by the sender's key, or inserts the key
 * into a fixed phrase in the HTML. YouGotMail parses both of those forms back apart. YouGotSpam
 * only stores mail, and ProcessWithAI sends long message text to the AI and hands the reply to the
 * view.
 */
using System;

namespace SylaTra {
    class EmailProcessor {

        /// <summary>
        /// Returns true only when the Inbox insert succeeds. It returns false for a copy whose
        /// sender equals its recipient, and for a failed insert.
        /// </summary>
        internal static bool YouGotMail(PkeeMail email) {
            // Ignore cc of sent mail
            if (email.from.Equals(email.received_by) ) {
                return false;
            }
            if (string.IsNullOrEmpty(email.html) && !string.IsNullOrEmpty(email.text) 
                && email.subject.IndexOf("💥💥💥 Encrypted by myezinbox 💥💥💥")>-1) {
                // text only message
                // if has My Pub Key, then use it to update our friend's pub key
                // then try to decrypt
                string[] enctext = email.text.Split("My Pub Key:");
                // The split yields exactly two parts only when the marker appears once: the
                // ciphertext comes before it and the sender's key after it. Otherwise the whole
                // text is decrypted and no key is saved.
                if (enctext.Length == 2) {
                    email.text = enctext[0].TrimEnd();
                    string pubkey = enctext[1];
                    new AddressBookTable().UpdateKey(EmailUtil.Raw(email.from), pubkey);
                }
                string decrypted = BouncyCastleECIES.Decrypt(EmailUtil.Raw(email.received_by), EmailUtil.Raw(email.from), email.text);
                // An empty decrypt result leaves the subject and body as received.
                if (!string.IsNullOrEmpty(decrypted)) {
                    // expect size+subject+html
                    int splitter = -1;
                    // Looks for the first '|' within the first nine characters. The digits before
                    // it are the subject length written by EncryptionHelper. For example,
                    // "6|foobar<p>hi</p>" gives splitter 1, subject "foobar" and html "<p>hi</p>".
                    for (int ix = 0; ix < decrypted.Length && ix < 9 && splitter < 0; ix++) {
                        if (decrypted[ix] == '|') { 
                            splitter = ix;
                        }
                    }
                    int subjsize = int.Parse(decrypted.Substring(0, splitter));
                    if (subjsize > 0) {
                        email.subject = decrypted.Substring(splitter + 1 , subjsize);
                    }
                    else {
                        email.subject = string.Empty;
                    }
                    // The length counts UTF-16 chars, matching keepSubject.Length on the sending
                    // side.
                    email.html = decrypted.Substring(splitter + 1 + subjsize);
                }
            }
            // Tries the marker EncryptionHelper inserts first, then the older one.
            string keyfinder = "the free AI-powered email client. My Pub Key:";
            int idx = email.html == null ? -1 : email.html.IndexOf(keyfinder);
            if (idx < 0) { 
                // fall back to the older key marker
                keyfinder = "the free AI-powered email client. My Key:";
                idx = email.html == null ? -1 : email.html.IndexOf(keyfinder);
            }
            if (idx > 0) {
                // lets look for one
                idx += keyfinder.Length;
                int y = email.html.IndexOf("=", idx);
                string _from = FindFrom(idx, keyfinder.Length, email.html);
                if (y > 0) {
                    string publicKey = email.html.Substring(idx, y - idx + 1).Trim();
                    // A reply, meaning a subject that starts with "re:" in any letter case, does
                    // not update the sender's key.
                    if (!email.subject.ToLower().StartsWith("re:")) {
                        new AddressBookTable().UpdateKey(EmailUtil.Raw(email.from), publicKey);
                    }
                }
            }
            object lastRead = RegistrySettings.LastRead(email.received_by);
            if (lastRead != null) {
                DateTimeOffset dateTimeOffset = new DateTimeOffset(email.date);
                long received = dateTimeOffset.ToUnixTimeSeconds();
                long last = Util.GetLong(lastRead);
            }
            // The text is rebuilt from the cleaned HTML, so both parts show the same content.
            email.html = HATHelper.CleanHtml(Util.QuickCleanHtml(email.html));
            email.subject = HATHelper.CleanText(email.subject);
            // A mail with no HTML part keeps the text of its text part.
            if (!string.IsNullOrEmpty(email.html))
                email.text = HATHelper.Html2Text(email.html);
            if (new EmailsTable().InsertReceivedEmail(email, "Inbox")) {
                // ok add it
                EmailListControl.Instance.AddEmail2List(email, false, false, "Inbox");
                return true;
            }
            return false;
        }

        internal static string FindFrom(int start, int keyfinderlen, string html) {
            if (start > 0) {
                int y = html.IndexOf("=", start);
                int from = html.IndexOf(";", y);
                string from_ = null;
                if (from > 0) {
                    int to = html.IndexOf(";", from + 1);
                    from_ = html.Substring(from + 1, to - from - 1);
                    Logger.Instance.Info($"from {from_}");
                    return from_;
                }
            }
            return null; 
        }

        /// <summary>
        /// Stores the message in Spam with no decryption, key handling, cleaning or list update.
        /// </summary>
        internal static bool YouGotSpam(PkeeMail email) {
            if (new EmailsTable().InsertReceivedEmail(email, "Spam")) {
            return true;
            }
            return false;
        }

        /// <summary>
        /// The method is async void, so callers cannot await it. It skips mail already processed,
        /// text under 256 chars, text carrying the product tag, or an AI that is not set up.
        /// Failures are only logged.
        /// </summary>
        internal async void ProcessWithAI(PkeeMail pkee, EmailView parent) {
        if (pkee.ai || string.IsNullOrEmpty(pkee.text) || pkee.text.Length < 256) {
            return;
        }
        if (pkee.text.IndexOf("Powered by myezinbox") > 0) {
            return;
        }
        if (!SetupControl.AIReady()) {
            return;
        }
        try {
                if (string.IsNullOrEmpty(pkee.html) && string.IsNullOrEmpty(pkee.text)) {
                    new EmailsTable().LoadHtmlAndText(pkee);
                }
            string result = await new OpenAI().ProcessEmail(pkee.text, null);
            parent.AIDone(pkee, result);
            
        } catch (Exception ex) {
            Logger.Instance.Error($"Failed to get AI's attention, check your account and try again later {ex.Message}");
        }
        }

        internal static PkeeMail EncryptionHelper(PkeeMail _pkee) {
        // Encryption is on by default, per sender, unless the registry value "<from>.encryp" is
        // false.
        bool encryp = RegistrySettings.GetBoolValue($"{_pkee.from}.encryp", true);

        string myPublicKey = BouncyCastleECIES.VerifyMyKey(_pkee.from, EmailUtil.Raw(_pkee.to));
        string encryptedPk = RegistrySettings.GetStringValue($"{_pkee.from}.private");
        string decryptedPk = PassMan.Decode(encryptedPk);
        object objFriendPublicKey = new AddressBookTable().GetTheirKey(EmailUtil.Raw(_pkee.to));
        bool hasFriendKey = objFriendPublicKey != null && (objFriendPublicKey as string).Length > 10;
        // Encrypts only when the recipient's stored key is longer than 10 chars and both the
        // sender's public key and the decoded private key exist.
        if (encryp && hasFriendKey && myPublicKey != null && decryptedPk != null) {
                string keepSubject = _pkee.subject;
                _pkee.subject = $"💥💥💥 Encrypted by myezinbox 💥💥💥 download at RalriTro.com 😊";
                string s = $"{keepSubject.Length}|{keepSubject}{_pkee.html}";
                _pkee.text = BouncyCastleECIES.Encrypt(decryptedPk, objFriendPublicKey as string, s);
                // append public key
                string tail = $"My Pub Key:{myPublicKey}";
                // The key follows a CRLF after the exact "My Pub Key:" marker that YouGotMail
                // splits on. Clearing the HTML makes the mail text-only, the one case the receiver
                // decrypts.
                _pkee.text = $"{_pkee.text}\r\n{tail}";
                _pkee.html = null;
        } else if (_pkee.html != null) {
            // append a key we play nice later
            _pkee.html = _pkee.html.Replace("the free AI-powered email client"
                , $"the free AI-powered email client. {Language.MyPubKey}:{myPublicKey};{_pkee.from};");
        }
        return _pkee;
        }

        /// <summary>
        /// Runs EncryptionHelper on a sample message that contains the phrase and discards the
        /// result.
        /// </summary>
        internal static void TestEncryption() {
            PkeeMail pkee = new PkeeMail() {
            from = "alice@email.com",
            to = "bob@email.com",
            subject = "foobar",
            html = $"<p>hello</p>the free AI-powered email client"
            };

            EmailProcessor.EncryptionHelper(pkee);
        }
    } // EmailProcessor class
} // namespace SylaTra
