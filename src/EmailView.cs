/*
 * Shows one message either as a collapsible row in the list or inside a compose window, with a top
 * bar (_emailTop) of buttons and a WebView2 browser placed in edgeContainer. Reading goes through
 * ExpandOrCollapseViewAsync, which loads the body from the EmailsTable when it is empty, navigates
 * to a prepared HTML file and, on DOMContentLoaded, sizes the browser and captures the page text.
 * Composing, replying and editing navigate to a local TinyMCE page instead; its DOMContentLoaded
 * pushes the message HTML in, and Save, Send and Cancel read it back and write it to the database.
 * The AI button either rewrites a draft above its footer or prepends an AI answer to a received
 * message, and _PossiblyInvokeAI can start that automatically from sender and recipient filters.
 * The current PkeeMail in _pkee and the _edit flag are shared by nearly every method, and _edit
 * must be set before navigating to the editor.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Collections.Generic;
using System.IO;
using HtmlAgilityPack;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using static SylaTra.EmailListControl;

namespace SylaTra
{
    public partial class EmailView : System.Windows.Controls.UserControl
    {
        public static String _copyright = "Copyright (c) 2023 - 2025 RalriTro.com All rights reserved";
        /// <summary>
        /// The browser's minimum height is the list's height divided by this value, so 6 gives at
        /// least a sixth of the list.
        /// </summary>
        int _MinDivider = 6;
        // html viewing stuffs
        public int row;
        /// <summary>
        /// Set by the text view so that _LoadContent4Editing edits the plain text instead of the
        /// HTML.
        /// </summary>
        private bool _viewingText = false;
        /// <summary>
        /// File paths picked with Ctrl+A; SaveOutgoingEmail assigns this list as the outgoing
        /// attachments.
        /// </summary>
        List<string> _attaches = new List<string>();
        internal PkeeMail _pkee;
        /// <summary>
        /// Starts after SendButtonClick has saved the mail; its Elapsed handler runs the actual
        /// send on a thread-pool thread.
        /// </summary>
        Timer _sendemailtimer = new Timer(50);

        private WebView2 _browser;

        internal EmailListControl _listParent;
        internal ComposeWindow _windowParent;
        internal bool _open;
        /// <summary>
        /// Set just before navigating to the editor page; the DOMContentLoaded handler reads it to
        /// load editable content and then clears it.
        /// </summary>
        private bool _edit;

        /// <summary>
        /// True while an AI request is running; the flash timer keeps the AI button visible and
        /// flashing until this turns false.
        /// </summary>
        private bool _aiBusy;
        /// <summary>
        /// Alternates each flash tick between the hover look and the normal look of the AI button.
        /// </summary>
        private bool _alternateAIIcon = true;
        /// <summary>
        /// Guards the first expansion so the read-only page is built once; later expansions only
        /// scroll the row to the top.
        /// </summary>
        private bool _created;
        /// <summary>
        /// Set by MaybeExtractTextMaybeInvokeAI for a message with no text; the next read-only
        /// page load saves the body text through ExtractAndSaveText, which then checks the AI.
        /// </summary>
        private bool _extracting = false;
        private Timer _flashtimer = new Timer(500);
        /// <summary>
        /// Holds the subject tooltip while the row is expanded, because expanding clears it and
        /// collapsing puts it back.
        /// </summary>
        object _tooltip = string.Empty;

        public EmailView()
        {
            InitializeComponent();
            Init(null, 500);
        }

        public EmailView(EmailListControl elc, double height = 0)
        {
            InitializeComponent();
            Init(elc, height);
        }

        /// <summary>
        /// Shared by both constructors: stores the owning list, applies a height only when
        /// positive, and wires the top bar's buttons and subject box to this view.
        /// </summary>
        internal void Init(EmailListControl elc, double height = 0)
        {
            _listParent = elc;
            if (height > 0)
                Height = height;
            _emailTop.BookButton.Click += BookButtonClick;
            _emailTop.ReplyButton.Click += ReplyButtonClick;
            _emailTop.AIButton.Click += AIButtonClick;
            _emailTop.SendButton.Click += SendButtonClick;
            _emailTop.EditButton.Click += EditButtonClick;
            _emailTop.SaveButton.Click += SaveButtonClick;
            _emailTop.DeleteButton.Click += DeleteButtonClick;
            _emailTop.CancelButton.Click += CancelButtonClick;
            _emailTop._tbSubject.TextChanged += SubjectTextChanged;
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so the send itself runs
            // off the UI thread.
            _sendemailtimer.Elapsed += async (sender, args) => {
                _SendEmailInBackground();
            };
        }

        void InitializeBrowser()
        {
            this._browser = new Microsoft.Web.WebView2.Wpf.WebView2();
            this._browser.BeginInit();
            this._browser.VerticalAlignment = VerticalAlignment.Stretch;
            this._browser.HorizontalAlignment = HorizontalAlignment.Stretch;
            this.edgeContainer.Children.Add(this._browser);
            this._browser.EndInit();
        }

        private async Task InitializeWebView2Async()
        {
            // Specify a custom user data folder
            string userDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MyWebView2App", "WebView2UserData");
            Directory.CreateDirectory(userDataFolder);

            // Initialize the WebView2 environment with the custom user data folder
            var environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
            await _browser.EnsureCoreWebView2Async(environment);
        }

        protected void EmailControlLoaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Writes subject edits straight to the database as the user types.
        /// </summary>
        protected void SubjectTextChanged(object sender, TextChangedEventArgs e)
        {
            if (_pkee == null) return;
            // A negative rowid means the message has no stored row yet, so there is nothing to
            // update.
            if (_pkee.rowid < 0) return;
            TextBox textBox = sender as TextBox;
            string updated = textBox.Text;
            // Skips the write when the text matches the stored subject, which also covers the
            // change raised when the subject is first filled in.
            if (updated == _pkee.subject) return;
            EmailsTable et = new EmailsTable();
            // The database is updated before the in-memory subject so that the next keystroke
            // compares against the new value.
            et.UpdateSubject(_pkee, textBox.Text);
            _pkee.subject = textBox.Text;
        }

        protected void ReplyButtonClick(object sender, RoutedEventArgs e)
        {
            HideButtonClick(sender, e);
            // Holding Ctrl while clicking Reply turns the reply into a forward.
            var forward = Keyboard.Modifiers == ModifierKeys.Control;
            _listParent.Compose(_pkee, forward);
        }

        /// <summary>
        /// Has two paths: in compose or reply mode it rewrites the draft text above the footer;
        /// otherwise it asks the AI about the received message and prepends the answer to its HTML.
        /// </summary>
        protected async void AIButtonClick(object sender, RoutedEventArgs e)
        {
            if (!SetupControl.AIReady())
            {
                MessageBox.Show("AI is not configured. Open Settings and setup AI", "Hold on there a sec...");
                return;
            }

            // Ignored while _edit is set, that is, while the editor page is still loading its
            // content.
            if (_edit) return;
            bool compose = _emailTop._compose;
            bool forward = _emailTop._reply;

            string html;
            string result;
            // The draft path reads the editor's HTML, falling back to its plain text when the HTML
            // comes back empty.
            if (compose || forward)
            {
                html = await GetEditorContentHtml();
                if (string.IsNullOrEmpty(html))
                {
                    Logger.Instance.Error("Failed to get html content for compose/reply!");
                    html = await GetEditorContentText();
                    if (string.IsNullOrEmpty(html))
                    {
                        return;
                    }
                }

                // get start of powered by (legacy AI)
                int poweredByIndex = html.IndexOf("\n<hr>\n<p>Powered by <a href=");
                // The footer is searched with several markups in turn, from the most specific to
                // the bare text, because older drafts may carry any of these forms; without a
                // footer the draft can't be split and the method stops.
                if (poweredByIndex < 0)
                    poweredByIndex = html.IndexOf("<p><br><br>Powered by <a href=");
                if (poweredByIndex < 0)
                    poweredByIndex = html.IndexOf("<p>Powered by <a href=");
                if (poweredByIndex < 0)
                    poweredByIndex = html.IndexOf("Powered by myezinbox");
                if (poweredByIndex < 0)
                {
                    MessageBox.Show("Unable to find 'Powered by myezinbox footer', it is required to optimize AI processing", "Unable to process with AI");
                    return;
                }
                // firstBit is the draft before the footer, sent to the AI; lastBit is the footer
                // and any quoted original after it, kept unchanged and appended after the rewrite.
                var firstBit = html.Substring(0, poweredByIndex);
                var lastBit = html.Substring(poweredByIndex);

                // show the prompt editor 
                var prompt = await GetEditedPromptAsync(false);
                if (prompt == null)
                    return;

                _StartFlashIcon();
                string email;
                try
                {
                    email = await new OpenAI().FixEmail(firstBit, prompt);
                }
                catch (Exception exc)
                {
                    // On failure the flashing stops and the draft stays as it was.
                    _aiBusy = false;
                    MessageBox.Show(exc.Message, "Failed to get AI's attention, check your account and try again later");
                    return;
                }
                // Clearing _aiBusy makes the next flash tick stop the timer.
                _aiBusy = false;

                // The rewritten text and the kept tail are cleaned together, then single quotes
                // are escaped before the result is handed to WV2Helper.SetContent.
                var cleanresult = Util.CleanHtmlStrict(email) + " " + lastBit;
                cleanresult = Util.CleanHtmlStrict(cleanresult);
                cleanresult = Util.EscapeSingleQuotes(cleanresult);
                WV2Helper.SetContent(_browser, cleanresult);
                return;
            }

            // Disabled for the duration of the request; GetEditedPromptAsync re-enables it when
            // the prompt is cancelled.
            _emailTop.AIButton.IsEnabled = false;
            string cleanHtml = Util.CleanHtmlStrict(_pkee.html);

            string plaintext = _pkee.text;
            // When the message has no stored text, it is derived from the cleaned HTML and NUL
            // characters are stripped from the converted result.
            if (string.IsNullOrEmpty(plaintext))
            {
                var plain2 = Windows.Data.Html.HtmlUtilities.ConvertToText(cleanHtml);
                plaintext = Regex.Replace(plain2, "\0", "");
            }

            try
            {
                var qprompt = await GetEditedPromptAsync(true);
                if (qprompt == null) return;

                _StartFlashIcon();
                MainWindow.Instance.TitleMessageThreadSafe("AI is working, one moment please...");

                // The busy page points to a local GIF under the web root, as the comment below
                // explains.
                string busy = Util.WwwRoot() + "/busy.gif";
                // its not cross-domain and html-ized stuff takes too long, serve locally

                var span = "<br><center><h3>AI is working...</h3>...<img src=\"" + busy + "\"></center>";
                _LoadHtmlIntoBrowser(_pkee.uid, span);

                 // Only plain text is sent to the AI, together with the edited prompt.
                 result = await new OpenAI().ProcessEmail(plaintext, qprompt);
            }
            catch (Exception exc)
            {
                // On failure the flashing stops, the original HTML is shown again in place of the
                // busy page, and the error goes to a message box and the title bar.
                _aiBusy = false;
                _LoadHtmlIntoBrowser(_pkee.uid, _pkee.html);
                var title = "Failed to get AI's attention, check your account and try again later";
                MessageBox.Show(exc.Message, title);
                MainWindow.Instance.TitleMessageThreadSafe(title);
                return;
            }
            // On success the answer is merged into the stored HTML by ProcessResults and the page
            // is reloaded and scrolled to the top.
            _aiBusy = false;
            ProcessResults(_pkee, result);
            _LoadHtmlIntoBrowser(_pkee.uid, _pkee.html);
            _Scroll2Top();

            return;
        }

        /// <summary>
        /// Shows the PromptEditor in a popup under the AI button and turns its events into an
        /// awaitable result; read selects the prompt for reading a received message rather than for
        /// rewriting a draft.
        /// </summary>
        private async Task<string> GetEditedPromptAsync(bool read)
        {
            // The TaskCompletionSource lets the method wait for either the editor's Closed event
            // or the popup closing; TrySetResult keeps the first result and ignores later ones.
            var t = new TaskCompletionSource<bool>();
            string editedPrompt = null;

            var editor = new PromptEditor(read);
            // The negative horizontal offset lines up the popup's right edge with the button's
            // right edge: an editor 400 wide and a button 32 wide give -368. StaysOpen false
            // closes the popup on a click outside it.
            var popup = new Popup
            {
                Child = editor,
                PlacementTarget = _emailTop.AIButton,
                Placement = PlacementMode.Bottom,
                HorizontalOffset = -editor.Width + _emailTop.AIButton.ActualWidth,
                VerticalOffset = 7,
                StaysOpen = false
            };

            // A successful close returns the edited prompt; any other close leaves editedPrompt
            // null.
            editor.Closed += (success, prompt) =>
            {
                popup.IsOpen = false;
                editedPrompt = success ? prompt : null;
                t.TrySetResult(success);
            };

            // Closing the popup without using the editor, such as clicking elsewhere, completes
            // the wait as cancelled.
            popup.Closed += (s, args) => t.TrySetResult(false);

            popup.IsOpen = true;

            // On cancel the AI button is enabled again, because the read path disabled it before
            // asking.
            if (! await t.Task) {
                _emailTop.AIButton.IsEnabled = true;
                return null;
            }
            return editedPrompt;
        }
        /// <summary>
        /// Flashes the AI button every 500 ms by toggling its hover look until _aiBusy is cleared.
        /// </summary>
        private void _StartFlashIcon()
        {
            _flashtimer.Elapsed += async (sender, args) => {
                // Elapsed runs off the UI thread, so all button changes go through the Dispatcher.
                this.Dispatcher.Invoke(() => {
                    // Once _aiBusy is false the timer stops and, outside compose and reply, the AI
                    // button is collapsed because the message is now processed.
                    if (!_aiBusy)
                    {
                        _flashtimer.Stop();
                        bool compose = _emailTop._compose;
                        bool forward = _emailTop._reply;
                        if (!compose && !forward)
                            _emailTop.AIButton.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        _emailTop.AIButton.Visibility = Visibility.Visible;
                    }
                    if (_alternateAIIcon)
                        _emailTop.ButtonMouseEnter(_emailTop.AIButton, null);
                    else
                        _emailTop.ButtonMouseLeave(_emailTop.AIButton, null);
                    _alternateAIIcon = !_alternateAIIcon;
                });
            };
            // _aiBusy is set before the timer starts so the first tick keeps the button visible.
            _aiBusy = true;
            _flashtimer.Start();
        }

        /// <summary>
        /// Prepends the AI answer to the message's HTML, saves it and marks the message as
        /// AI-processed.
        /// </summary>
        internal void ProcessResults(PkeeMail pkee, string results)
        {
            // An answer without angle brackets is treated as plain text: "Hi\r\nThere" becomes
            // "<div>Hi<br>There</div>".
            if (results != null && results.IndexOf("<") == -1 && results.IndexOf(">") == -1)
            {
                // \r\n is replaced first so a Windows line break yields one <br> instead of two.
                results = results.Replace("\r\n", "<br>");
                results = results.Replace("\n", "<br>");
                results = results.Replace("\r", "<br>");
                results = "<div>" + results + "</div>";
            }

            if (results != null)
            {
                // Three horizontal rules separate the AI answer from the original body below it.
                results = Util.InsertAtTop(results + "<hr><hr><hr>", pkee.html);
                pkee.html = results;
                EmailsTable et = new EmailsTable();
                et.UpdateHtml(pkee);
                // MarkAIed and SetAIProcessed record the processing, and ExpandOrCollapseViewAsync
                // later hides the AI button for messages marked ai.
                et.MarkAIed(pkee.rowid);
                _emailTop.SetAIProcessed(true);
            }
        }

        /// <summary>
        /// The suffix argument is not passed on; the document path comes only from
        /// HATHelper.CreateHtmlDocument.
        /// </summary>
        private string _WriteBrowserFile(string uid, string html, string suffix)
        {
            return HATHelper.CreateHtmlDocument(uid, html);
        }
        /// <summary>
        /// Writes the HTML to a file and navigates the browser to it; failures are logged and
        /// reported in a message box rather than thrown.
        /// </summary>
        private void _LoadHtmlIntoBrowser(string uid, string html)
        {
            try
            {
                string fileNamePath = _WriteBrowserFile(uid, html, "html");
                WV2Helper.Navigate2(_browser, fileNamePath);
            }
            catch (Exception exc)
            {
                Logger.Instance.Error($"problem viewing {uid}, {exc.Message}");
                MessageBox.Show("Sorry, can you try that again", "Opps!");
            }
        }

        /// <summary>
        /// The script assigns window.onload, so the smooth scroll happens when the page loaded next
        /// fires its load event.
        /// </summary>
        private void _Scroll2Top()
        {
            string script = @"
                window.onload = function() {
                    document.body.scrollTo({ top: 0, behavior: 'smooth' });
                }
            ";

            WV2Helper.ExecuteScript(_browser, script);
        }

        /// <summary>
        /// Hides the compose window at once, saves the mail as outgoing rather than draft, applies
        /// the encryption helper, and leaves the actual send to the timer; on a failure the window
        /// is shown again and the user told.
        /// </summary>
        protected async void SendButtonClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // hide ourselves           
                Application.Current.Dispatcher.Invoke(new Action(() => { _windowParent.Hide(); }));
                // TitleMessage is shown while the send is still pending.
                MainWindow.Instance.TitleMessage("   Sending, not done yet!   ");

                // SaveOutgoingEmail returns null when reading the form fails; the encryption
                // helper then throws and the catch below reports it.
                _pkee = await SaveOutgoingEmail(false, false);
                _pkee = EmailProcessor.EncryptionHelper(_pkee);
                // When the recipients are not valid the window is shown again and the method
                // returns before the send timer starts.
                if (!EmailUtil.ValidTo(_pkee))
                {
                    _windowParent.Show();
                    MainWindow.Instance.TitleMessage("Email not sent");
                    MessageBox.Show("Please enter a valid recipient", "Email not sent");
                    return;
                }

                // The timer fires once after 50 ms on a thread-pool thread, so this handler
                // returns before the send runs.
                _sendemailtimer.Start();
            }
            catch (Exception exc)
            {
                Logger.Instance.Error($"send failed from {_pkee?.from} to {_pkee?.to} subject {_pkee?.subject}: {exc.Message}");
                _windowParent.Show();
                MainWindow.Instance.TitleMessage("Email not sent");
                MessageBox.Show(exc.Message, "Email not sent");
            }
            finally
            {
                // Runs on success, invalid recipients and errors alike, so the cursor is always
                // reset.
                Mouse.OverrideCursor = Cursors.Arrow;
            }
        }
        private void _SendEmailInBackground()
        {
            // Stopped first so that the 50 ms timer fires only once per click.
            _sendemailtimer.Stop();
            if (_pkee == null)
            {
                Logger.Instance.Error("why is pkee null in send?");
                return;
            }
            // SendMail is called from the timer thread with the saved and encrypted PkeeMail; when
            // it fails the window is shown again instead of closed.
            if (!MainWindow.Instance.SendMail(_pkee))
            {
                MainWindow.Instance.TitleMessageThreadSafe("Email not sent");
                Application.Current.Dispatcher.Invoke(new Action(() => { _windowParent.Show(); MessageBox.Show("Sorry, can you try that again", "Email not sent"); }));
                return;
            }
            // Closing the window must happen on the UI thread, hence the Dispatcher.
            Application.Current.Dispatcher.Invoke(new Action(() => { _windowParent.Close(); }));
        }

        /// <summary>
        /// The Book button's tooltip is the open state: containing "Close" means the row is open
        /// and the click collapses it; otherwise it expands.
        /// </summary>
        protected async void BookButtonClick(object sender, RoutedEventArgs e)
        {
            // Both branches keep _open, the top bar's _open, the tooltip text and the Delete
            // button background in step before resizing the view.
            if (_emailTop.BookButton.ToolTip.ToString().IndexOf("Close") > -1)
            {
                _open = false;
                _emailTop.BookButton.ToolTip = "   Read   ";
                _emailTop._open = false;
                _emailTop.DeleteButton.Background = Brushes.White;
                await ExpandOrCollapseViewAsync(false);
                _emailTop.ViewClick(false);
            }
            else
            {
                _open = true;
                _emailTop.BookButton.ToolTip = "   Close   ";
                _emailTop._open = true;
                _emailTop.DeleteButton.Background = Brushes.Transparent;
                await ExpandOrCollapseViewAsync(true);
                _emailTop.ViewClick(true);
            }
        }

        /// <summary>
        /// Opens the row the same way as the Book button, without awaiting the expansion.
        /// </summary>
        protected void ViewButtonClick(object sender, RoutedEventArgs e)
        {
            _open = true;
            _emailTop.ViewClick(true);
            _emailTop._open = true;
            _emailTop.DeleteButton.Background = Brushes.Transparent;
            this.ExpandOrCollapseViewAsync(true);
        }

        /// <summary>
        /// Collapses the row without awaiting; the reply and Ctrl+O paths call this before opening
        /// another view.
        /// </summary>
        protected void HideButtonClick(object sender, RoutedEventArgs e)
        {
            _open = false;
            _emailTop._open = false;
            this._emailTop.ViewClick(false);
            _emailTop.DeleteButton.Background = Brushes.White;
            this.ExpandOrCollapseViewAsync(false);
        }

        /// <summary>
        /// Switches the top bar into editing and hides the Book button so the row can't be
        /// collapsed while the editor is loading.
        /// </summary>
        protected async void EditButtonClick(object sender, RoutedEventArgs e)
        {
            _emailTop.Editing();
            _emailTop.BookButton.Visibility = Visibility.Hidden;
            await this._CreateEditBrowserAsync(false);
        }
        /// <summary>
        /// Reads the edited HTML back from the editor and saves HTML and text separately, writing
        /// each only if it changed.
        /// </summary>
        protected async void SaveButtonClick(object sender, RoutedEventArgs e)
        {
            _emailTop.EndEditing();
            // The editor's content is read before the page is replaced by the read-only view
            // below.
            string html = await this.GetEditorContentHtml();
            // we'll want to save editor's html change
            if (html != _pkee.html)
            {
                _pkee.html = html;
                EmailsTable et = new EmailsTable();
                et.UpdateHtml(_pkee);
            }
            // The text is derived from the saved HTML so that the stored text matches the edited
            // body.
            string text = HATHelper.Html2Text(_pkee.html);
            if (text != _pkee.text)
            {
                _pkee.text = text;
                EmailsTable et = new EmailsTable();
                et.UpdateText(_pkee);
            }
            // Going back to the read-only page also clears _edit.
            this._CreateReadonlyBrowser();
            _emailTop.BookButton.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// Saves a compose or reply as a draft with cancel set, then leaves edit mode; the cancel
        /// flag is passed through to how recipients are read. Edits of a received mail are
        /// discarded.
        /// </summary>
        protected async void CancelButtonClick(object sender, RoutedEventArgs e)
        {
            if (_emailTop._compose || _emailTop._reply)
                await SaveOutgoingEmail(true, true);
            _emailTop.EndEditing();
            _emailTop.BookButton.Visibility = Visibility.Visible;
            if (this._listParent != null)
            {
                // A compose or reply that was cancelled inside the list is reported as not sent
                // before the row returns to read-only.
                if (_emailTop._compose || _emailTop._reply)
                {
                    this._listParent.EmailNotSent(this);
                }
                this._CreateReadonlyBrowser();
            }
            if (this._windowParent != null)
            {
                _windowParent.Close();
            }
        }

        /// <summary>
        /// Ctrl+Delete also constructs a DeleteThread from the account and uid before the list
        /// deletes this message.
        /// </summary>
        protected void DeleteButtonClick(object sender, RoutedEventArgs e)
        {
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                DeleteThread dt = new DeleteThread(_pkee.received_by, _pkee.uid);
            }

            this._listParent.DeleteEmail(this, _pkee);
        }

        /// <summary>
        /// Sets the message this view shows and fills the top bar from it; the body is loaded
        /// later, when the row expands.
        /// </summary>
        internal void SetEmail(PkeeMail mail)
        {
            _pkee = mail;
            this._emailTop.SetupTop(mail);
        }
     
        /// <summary>
        /// Copies the form into _pkee, creating one if needed, and inserts it as outgoing mail;
        /// draft chooses how it is stored.
        /// </summary>
        internal async Task<PkeeMail> SaveOutgoingEmail(bool draft, bool cancel = false)
        {
            try
            {
                // Compose creates _pkee beforehand, so this only covers views that never composed.
                if (_pkee == null)
                    _pkee = new PkeeMail();
                _pkee.from = _emailTop.From();
                _pkee.subject = _emailTop._tbSubject.Text;
                // Indexes 0, 1 and 2 select To, Cc and Bcc.
                _pkee.to = _emailTop._getTo(0, cancel);
                _pkee.cc = _emailTop._getTo(1, cancel);
                _pkee.bcc = _emailTop._getTo(2, cancel);
                _pkee.attachments = _attaches;
                // A null editor result is stored as an empty body.
                string content = await this.GetEditorContentHtml();
                _pkee.html = content != null ? content : string.Empty;
            }
            catch (Exception exc)
            {
                Logger.Instance.Error("SaveOutgoingEmail() " + exc);
                // Any failure while reading the form returns null and nothing is inserted.
                return null;
            }
            EmailsTable eTable = new EmailsTable();
            // Insertion happens after the try block, so only a fully read form is stored.
            eTable.InsertOutgoing(_pkee, draft);
            return _pkee;
        }
        
        /// <summary>
        /// Builds a new message or a reply/forward: sets recipients, sender and subject, quotes the
        /// original in a blockquote, adds the footer, then opens the editor.
        /// </summary>
        internal void Compose(PkeeMail reply = null, bool forward = false)
        {
            _pkee = new PkeeMail();
            bool bNew = reply == null;
            int original = 0;
            string sep = "<br><hr>";
            var tagline = "the free AI-powered email client";
            // The footer text; the AI button looks for this "Powered by" markup to split a draft
            // into body and footer.
            var powered = "Powered by <a href=\"https://RalriTro.com\">myezinbox</a> - " + tagline;
            if (original != 0)
            {
                sep = "<br>____________________________________________________________________________________________________<br>";
            }
            _emailTop.subjectLabel.Visibility = Visibility.Visible;
            _emailTop._tbSubject.Height = _emailTop.tbToFromEmail.ActualHeight;
            if (bNew)
            {
                _pkee.subject = string.Empty;
                _pkee.html = sep + powered;
            }
            else
            {
                // When the original already carries the footer, either this exact markup or the
                // link path together with the tag line, no second footer or separator is added.
                if (reply?.html.IndexOf(powered) > -1 || reply?.html.IndexOf("RalriTro.com/SylaTraAI") > -1 && reply.html.IndexOf(tagline) > -1)
                {
                    powered = string.Empty;
                    sep = string.Empty;
                }
                // A forward starts with no recipient; a reply copies the original's to field.
                _pkee.to = forward ? string.Empty : reply.to;
                _pkee.from = _emailTop.FromFrom(reply.received_by);
                // The subject gets a lowercase "fwd: " or "re: " prefix on every reply, so
                // prefixes stack over a thread.
                string fw = forward ? "fwd: " : "re: ";
                _pkee.subject = fw + reply.subject;
                _emailTop.SetupTop(_pkee, false, forward);
                _pkee.html = reply.html;
                _pkee.text = reply.text;
                // A text-only original is converted to HTML so it can be quoted like HTML mail.
                if (string.IsNullOrEmpty(_pkee.html) && !string.IsNullOrEmpty(_pkee.text))
                    _pkee.html = Util.Text2Html(reply.text);

                // easy peasy for top-level htmls
                int bodyIndex = _pkee.html.IndexOf("<body");
                bool pisOnTop = true;
                // indent lowest-level? not quite right, but minor! add it ugh
                _pkee.html = _Indent(_pkee.html);
                // With a <body> tag the breaks and footer go in through Util.InsertAtTop; without
                // one they are prefixed to the string, giving "<br><br>" + footer + sep + quoted
                // original.
                if (bodyIndex > -1)
                {
                    // put 2 breaks after <body> to leave room for the typing,
                    if (pisOnTop)
                        _pkee.html = Util.InsertAtTop("<br><br>" + powered, _pkee.html);
                    else
                    {
                        // put a break after <body>
                        _pkee.html = Util.InsertAtTop("<br>", _pkee.html);
                        // and sep+powered before </body>
                        _pkee.html = Util.InsertAtBottom(sep + powered, _pkee.html);
                    }
                }
                else
                {
                    if (pisOnTop)
                        _pkee.html = "<br><br>" + powered + sep + _pkee.html;
                    else
                        _pkee.html = "<br>" + _pkee.html + sep + powered;
                }
            }

            // The date is set to the moment of composing and shown in the top bar.
            _pkee.date = DateTime.Now;
            _emailTop.lbDate.Content = _pkee.date.ToShortDateString() + " " + _pkee.date.ToShortTimeString();
            _emailTop.Compose(reply);

            _emailTop.fromPanel.Visibility = Visibility.Visible;
            _emailTop.tbToFromEmail.Focus();
            edgeContainer.Visibility = Visibility.Visible;
            // Not awaited; the editor page loads the content once its DOMContentLoaded fires.
            _CreateEditBrowserAsync(bNew);
        }
        /// <summary>
        /// Wraps HTML in a blockquote with a grey left border; markup without &lt;body&gt; is
        /// wrapped whole, otherwise the opening and closing tags go in through Util.InsertAtTop and
        /// Util.InsertAtBottom.
        /// </summary>
        private string _Indent(string html)
        {
            string style = "<blockquote style=\"border:none;border-left:solid #cccccc 0.25em;padding:0 0 0 1em;margin:1em 0 1em 0.5em;\">";
            if (html.IndexOf("<body") < 0)
                return style + html + "</blockquote>";

            html = Util.InsertAtTop(style, html);
            return Util.InsertAtBottom("</blockquote>", html);
        }

        /// <summary>
        /// Gives the browser keyboard focus only when not composing, so focus stays in the
        /// recipient box while composing.
        /// </summary>
        private void _Focus()
        {
            if (!_emailTop._compose)
            {
                // The 5 ms delay lets the call return before focus moves to the browser.
                Application.Current.Dispatcher.Invoke(async () => {
                    await Task.Delay(5);
                    _browser.Focus();
                });
            }
        }

        /// <summary>
        /// Opens the TinyMCE page in the browser, creating the browser first if needed; the compose
        /// argument is not used.
        /// </summary>
        private async Task _CreateEditBrowserAsync(bool compose)
        {
            // Editing needs at least one account from RegistrySettings.Accounts(), otherwise a message box is
            // shown and nothing opens.
            if (RegistrySettings.Accounts().Count < 1)
            {
                MessageBox.Show("Can't send an email without an email account", "Error: no email accounts defined");

                return;
            }

            edgeContainer.Visibility = Visibility.Visible;

            // edit mode will render htm with contentable attributes enabled
            string root = Util.WwwRoot() + "/lib/tinymce/tinymce.html";

            // in edit mode fill the window
            if (_listParent != null)
            {
                // Inside the list the editor takes the list's height minus the top bar's height.
                double targetHeight = _listParent.ActualHeight - _emailTop.ActualHeight;
                WV2Helper.IncreaseHeight(_browser, targetHeight);
            }
            // Must be set before navigating, because the DOMContentLoaded handler checks it to
            // load the content into the editor.
            _edit = true;
            if (_browser == null) await this.SimpleCreateBrowserAsync();
            // In the compose window the editor takes the view's height minus the top bar's height.
            if (_windowParent != null)
                _browser.Height = ActualHeight - _emailTop.ActualHeight;
            WV2Helper.Navigate2(_browser, root);

            return;
        }
        /// <summary>
        /// Called from DOMContentLoaded on the editor page to push the message into TinyMCE,
        /// falling back to a placeholder when there is no message.
        /// </summary>
        private async void _LoadContent4Editing()
        {
            // 8=editable, 0 not
            int editable = 0; // 8;
            string content = _pkee != null ? _pkee.html : "<div>no edit 4u!</div>";
            content = Util.CleanHtmlStrict(content);
            // Single quotes become the entity &#39;, so they can't end a quoted script string.
            content = Util.EscapeSingleQuotes(content);

            // In text view with stored text, the text replaces the HTML, with line breaks turned
            // into <br> and runs of breaks trimmed.
            if (_viewingText && _pkee.text != null && _pkee.text.Length > 0)
            {
                content = Util.EscapeSingleQuotes(_pkee.text);
                content = content.Replace("\r\n", "<br>");
                content = content.Replace("\n", "<br>");
                content = Util.CleanExcessiveBreaks(content);
            }
            if (editable > 0)
            {
                var script = "insertHtml('" + content + "');";
                await _browser.ExecuteScriptAsync(script);
            }
            // The content is set through WV2Helper.SetContent, then focus moves to the browser
            // unless composing.
            WV2Helper.SetContent(_browser, content);
            _Focus();
        }

        /// <summary>
        /// Messages with no text yet get it extracted when the row is first opened, and the AI check
        /// happens after extraction. Messages that already have text go straight to the AI check.
        /// </summary>
        internal void MaybeExtractTextMaybeInvokeAI()
        {
            MaybeInvokeAI();
            _extracting = string.IsNullOrEmpty(_pkee.text);
        }

        /// <summary>
        /// Loads the body if it hasn't been loaded, then hands the message to _PossiblyInvokeAI
        /// only when it has text.
        /// </summary>
        internal void MaybeInvokeAI()
        {
            // invoke AI now if opening when no body yet
            if (String.IsNullOrEmpty(_pkee.html) && String.IsNullOrEmpty(_pkee.text))
            {
                EmailsTable et = new EmailsTable();
                et.LoadHtmlAndText(_pkee);
            }
            if (!String.IsNullOrEmpty(_pkee.text))
            {
                _PossiblyInvokeAI();
            }
        }

        /// <summary>
        /// Shows the stored message read-only: loads the body from the database when needed, falls
        /// back to the text view when there is no HTML, and clears _edit so DOMContentLoaded won't
        /// load the editor.
        /// </summary>
        private void _CreateReadonlyBrowser()
        {
            try
            {

                this._edit = false;
                edgeContainer.Visibility = Visibility.Visible;
                // The HTML is loaded from the database on demand when not yet loaded.
                if (string.IsNullOrEmpty(_pkee.html))
                {
                    EmailsTable emt = new EmailsTable();
                    emt.LoadHtmlAndText(_pkee);
                }
                // Still no HTML after loading means a text-only message.
                if (string.IsNullOrEmpty(_pkee.html))
                {
                    _TextView();
                    return;
                }

                // The browser navigates to the file prepared by HATHelper.Prepare4BrowserNavigate;
                // the script after it runs against the page being shown at that moment.
                var htmlPath = HATHelper.Prepare4BrowserNavigate(_pkee);
                WV2Helper.Navigate2(_browser, htmlPath);
                WV2Helper.ExecuteScript(_browser, "document.body.readability = true;");
                if (!_emailTop._compose)
                    _Focus();
            }
            catch (Exception exc)
            {
                Logger.Instance.Error($"problem viewing {_pkee.uid}, {exc.Message}");
                MessageBox.Show("Sorry, can you try that again", "Opps!");
            }
        }

        /// <summary>
        /// Resizes the browser once after 200 ms so that measuring happens after the navigation has
        /// had a moment to render.
        /// </summary>
        internal void OptimizeSizesSoon()
        {
            // A fresh one-shot timer per call; it stops itself on the first tick and marshals the
            // resize to the UI thread.
            Timer siztimer = new Timer(200);
            siztimer.Elapsed += (sender, args) =>
            {
                siztimer.Stop();
                Dispatcher.Invoke(() =>
                {
                    this.ResizeBrowser();
                    if (!_emailTop._compose)
                        _Focus();
                });
            };
            siztimer.Start();
        }

        /// <summary>
        /// Shows the plain text with excess newlines trimmed, schedules a resize and records text
        /// mode for later editing.
        /// </summary>
        private void _TextView()
        {
            _LoadIntoWV2(Util.CleanExcessiveNewLines(_pkee.text), true);
            OptimizeSizesSoon();
            _Focus();
            _viewingText = true;
        }
        
        /// <summary>
        /// Shows the stored HTML and leaves text mode; AIDone uses this to display the merged
        /// result.
        /// </summary>
        private void HtmlView()
        {
            _LoadIntoWV2(_pkee.html);
            _viewingText = false;
        }

        /// <summary>
        /// Writes the content as an HTML document and navigates to it; text marks plain text for
        /// HATHelper.CreateHtmlDocument.
        /// </summary>
        private void _LoadIntoWV2(string content, bool text = false)
        {
            if (String.IsNullOrEmpty(content))
                return;

            // Nothing is shown when the message has neither HTML nor text, even if content was
            // passed.
            if (String.IsNullOrEmpty(_pkee.html) && String.IsNullOrEmpty(_pkee.text))
                return;


            var htmlPath = HATHelper.CreateHtmlDocument(_pkee.uid, content, text);

            WV2Helper.Navigate2(_browser, htmlPath);
            _Focus();
        }

        /// <summary>
        /// Measures the page's scrollHeight and fits the browser to it, capped by _TargetMaxHeight.
        /// </summary>
        internal async void ResizeBrowser()
        {
            await this.Dispatcher.Invoke(async () =>
            {
                string cmdSize = "document.body.scrollHeight.toString();";
                // ExecuteScriptAsync returns JSON, so the number arrives in quotes that are
                // removed before parsing.
                string result = (await _browser.CoreWebView2.ExecuteScriptAsync(cmdSize)).Replace("\"", "");

                if (int.TryParse(result, out int offsetHeight))
                {
                    // With a list 600 high, a target of 550 and a page of 300, Height becomes 300.
                    var target = _TargetMaxHeight();
                    this.edgeContainer.Height = Math.Min(offsetHeight, target);
                    // Min then max with the same list/6 value leaves MinHeight at list/6, for
                    // example 100 for a 600 list, raised to the control's own MinHeight if that is
                    // larger.
                    this.edgeContainer.MinHeight = Math.Min(target, this._listParent.ActualHeight / _MinDivider);
                    this.edgeContainer.MinHeight = Math.Max(this.edgeContainer.MinHeight, this._listParent.ActualHeight / this._MinDivider);
                    this.edgeContainer.MinHeight = Math.Max(this.edgeContainer.MinHeight, this.MinHeight);
                }
            });
        }
        /// <summary>
        /// The space left for the browser: the list's height plus its padding and margins plus 5,
        /// minus the top bar's height with its padding and margins.
        /// </summary>
        private double _TargetMaxHeight()
        {
            var target = _listParent.ActualHeight + _listParent.Padding.Top + _listParent.Padding.Bottom + _listParent.Margin.Top + _listParent.Margin.Bottom + 5;
            var topHeight = _emailTop.ActualHeight + _emailTop.Padding.Top + _emailTop.Padding.Bottom + _emailTop.Margin.Top + _emailTop.Margin.Bottom;
            // For a list 600 high with no padding or margins and a top bar of 80, maxHeight is 605 -
            // 80 = 525.
            var maxHeight = target - topHeight;

            return maxHeight;
        }

        /// <summary>
        /// After about a second, reads the page's innerText, stores the cleaned text, builds the
        /// subject tooltip from it and checks whether the AI should run.
        /// </summary>
        private void ExtractAndSaveText()
        {
            // extracting text takes time
            Timer timer = new Timer(999);
            timer.Elapsed += async (sender, args) =>
            {
                timer.Stop();
                await Dispatcher.Invoke(async () =>
                {
                    // The timer runs off the UI thread; the browser script is run through the
                    // Dispatcher.
                    var text = await _browser.ExecuteScriptAsync("document.body.innerText");
                    if (!String.IsNullOrEmpty(text))
                    {
                        _pkee.text = HATHelper.CleanText(text); ;
                        new EmailsTable().UpdateText(_pkee);
                        _emailTop._tbSubject.ToolTip = HATHelper.buildTooltip(text);
                        _PossiblyInvokeAI();
                    }
                });
            };
            timer.Start();
        }

        /// <summary>
        /// Starts AI processing without a click when the text is long enough, the filters match and
        /// the mail is recent.
        /// </summary>
        private void _PossiblyInvokeAI()
        {
            // Texts under 128 characters are skipped.
            if (_pkee.text.Length < 128)
            {
                // too short, probably not worthwhile
                return;
            }

            string fromfilter = RegistrySettings.GetStringValue("aifromfilter");
            string tofilter = RegistrySettings.GetStringValue("aitofilter");
            // With both filters empty automatic AI is off; with one empty, that side passes in
            // _PassesFilter.
            if (string.IsNullOrEmpty(fromfilter) && string.IsNullOrEmpty(tofilter))
            {
                return;
            }
            // Both the sender and the recipient filter must pass.
            bool passFrom = _PassesFilter(fromfilter, _pkee.from);
            bool passTo = _PassesFilter(tofilter, _pkee.to);
            if (passFrom && passTo)
            {
                // Only mail from the last 24 hours (86,400 seconds) is processed; a message from
                // 25 hours ago gives 90,000 and is skipped.
                long elapsed = Util.date2Unix(DateTime.Now) - Util.date2Unix(_pkee.date);
                if (elapsed > 60 * 60 * 24)
                {
                    // no fun either
                    return;
                }
                Logger.Instance.Info($"Automatically invoke AI on {_pkee.subject}");
                EmailProcessor hp = new EmailProcessor();
                hp.ProcessWithAI(_pkee, this);
            }
        }

        /// <summary>
        /// Merges AI results into the message, saves them through ProcessResults and shows the HTML
        /// view.
        /// </summary>
        internal void AIDone(PkeeMail pkee, string results)
        {
            ProcessResults(pkee, results);
            HtmlView();
        }

        /// <summary>
        /// Matches an address against a comma-separated list of entries, each a space-separated
        /// sequence of pieces that must appear in order.
        /// </summary>
        private bool _PassesFilter(string filter, string address)
        {
            // An empty filter matches every address.
            if (string.IsNullOrEmpty(filter))
            {
                return true;
            }

            // Any entry matching is enough to return true.
            var addresses = filter.Split(new [] { ',' });
            foreach (var entry in addresses)
            {
                var parts = entry.Trim().Split(' ');
                int start = 0;
                foreach (var part in parts)
                {
                    // The search is case-insensitive and continues after the previous piece, so
                    // pieces must appear in order and may not overlap.
                    start = address.IndexOf(part, start, StringComparison.OrdinalIgnoreCase);
                    if (start == -1)
                        break;
                    start += part.Length;
                }
                // start stays non-negative only when every piece was found.
                if (start != -1)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Runs 50 ms after a read-only page loads: sizes the browser, scrolls the row to the top
        /// and captures the page text if none is stored.
        /// </summary>
        private void _SizeAndScrollReadOnlyBrowser()
        {
            Timer timer = new Timer(50);
            timer.Elapsed += async (sender, args) =>
            {
                timer.Stop();
                await Dispatcher.Invoke(async () =>
                {
                    string cmdSize = "document.body.scrollHeight.toString();";
                    string result = (await _browser.CoreWebView2.ExecuteScriptAsync(cmdSize)).Replace("\"", "");
                    if (int.TryParse(result, out int offsetHeight))
                    {
                        // While the Cancel button is visible the row keeps its size and only the
                        // scroll and text capture run.
                        if (_emailTop.IsCancelButtonVisible())
                        {
                            // mouse hover row opened in background, don't mess it up
                        }
                        else
                        {
                            var target = _TargetMaxHeight();
                            this.edgeContainer.Height = Math.Min(offsetHeight, target);
                            // Same height rules as ResizeBrowser: Height is the page height capped
                            // by the target, MinHeight at least list/6 or the control's MinHeight.
                            var target2 = Math.Min(target, this._listParent.ActualHeight / _MinDivider);
                            target2 = Math.Max(target2, this._listParent.ActualHeight / _MinDivider);
                            target2 = Math.Max(target2, this.MinHeight);
                            this.edgeContainer.MinHeight = target2;

                            // When the height in pixels exceeds the HTML's character count, such
                            // as 400 against 200 characters, the height is set to 256.
                            if (_pkee != null && _pkee.html != null && this.edgeContainer.Height > _pkee.html.Length)
                            {
                                this.edgeContainer.Height = 256;
                            }
                        }
                        // move the opened row to top
                        _listParent._scroll2Top(this);

                        // The raw script result is kept in memory; it is cleaned and stored only
                        // when longer than 32 characters.
                        if (string.IsNullOrEmpty(_pkee.text))
                        {
                            var text = await _browser.ExecuteScriptAsync("document.body.innerText");
                            _pkee.text = text;
                            if (_pkee.text != null && _pkee.text.Length > 32)
                            {
                                _pkee.text = HATHelper.CleanText(_pkee.text);
                                EmailsTable emt = new EmailsTable();
                                emt.UpdateText(_pkee);
                            }
                        }
                    }
                });
            };
            timer.Start();
        }

        /// <summary>
        /// Expands the row, loading the body, styling the top bar and building or scrolling the
        /// browser, or collapses it and restores the subject tooltip; the browser is created on
        /// first use.
        /// </summary>
        public async Task ExpandOrCollapseViewAsync(bool expand)
        {
            if (this._browser == null) await this.CreateBrowserAsync();
            if (expand)
            {
                // The body is loaded from the database only when both HTML and text are empty.
                if (string.IsNullOrEmpty(_pkee.html) && String.IsNullOrEmpty(_pkee.text))
                {
                    EmailsTable et = new EmailsTable();
                    et.LoadHtmlAndText(_pkee);
                }

                // The subject tooltip is saved and cleared while open and put back on collapse.
                _tooltip = _emailTop._tbSubject.ToolTip;
                _emailTop.Background = Brushes.Lavender;
                SolidColorBrush sc = new SolidColorBrush(Color.FromRgb(255, 255, 240));
                _emailTop.Background = sc;
                _emailTop._tbSubject.Background = Brushes.White;
                _emailTop._tbSubject.ToolTip = null;
                // when viewing hide all but reply and delete
                if (!EmailListControl._inbox)
                {
                    // Outside the inbox the Edit, AI and Reply buttons are collapsed.
                    _emailTop.EditButton.Visibility = _emailTop.AIButton.Visibility = _emailTop.ReplyButton.Visibility = Visibility.Collapsed;
                }
                // The read-only page is built on the first expansion only; later expansions reuse
                // the loaded page.
                if (!_created)
                {
                    _created = true;
                    this._CreateReadonlyBrowser();
                }
                else
                    _listParent._scroll2Top(this);

                edgeContainer.Visibility = Visibility.Visible;
                ResizeBrowser();
                // The AI button is hidden for messages already processed and for texts under 256
                // characters.
                if (_pkee.ai)
                    _emailTop.AIButton.Visibility = Visibility.Collapsed;
                if (!string.IsNullOrEmpty(_pkee.text) && _pkee.text.Length < 256)
                    _emailTop.AIButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                edgeContainer.Visibility = Visibility.Collapsed;
                _emailTop.Background = Brushes.Transparent;
                _emailTop._tbSubject.Background = Brushes.Transparent;
                _emailTop._tbSubject.ToolTip = _tooltip;
            }

            // The open row gets a thicker top and bottom border; the closed row keeps a thin
            // bottom line.
            if (expand)
                edgeBorder.BorderThickness = new Thickness(0, 1, 0, 1.2);
            else
                edgeBorder.BorderThickness = new Thickness(0, 0, 0, 0.2);
        }

        private async Task SimpleCreateBrowserAsync()
        {
            await CreateBrowserAsync();
            return;
        }

        private async void  InjectCSSForScrolling()
        {
            if (_browser != null && _browser.CoreWebView2 != null)
            {
                var css = "body { overflow-x: auto; }";
                var script = "var style = document.createElement('style'); style.innerHTML = `" + css + "`; document.head.appendChild(style);";
                await _browser.CoreWebView2.ExecuteScriptAsync(script);
            }
        }

        /// <summary>
        /// Creates the WebView2 inside edgeContainer with its data folder under the app's cache,
        /// then attaches the DOMContentLoaded handler that every later navigation goes through.
        /// </summary>
        private async Task CreateBrowserAsync()
        {
            this._browser = new Microsoft.Web.WebView2.Wpf.WebView2();
            this._browser.VerticalAlignment = VerticalAlignment.Stretch;
            this._browser.HorizontalAlignment = HorizontalAlignment.Stretch;

            this.edgeContainer.Children.Add(this._browser);
            // The WebView2 user data folder lives in a cache subfolder of Util.MyFolder().
            var cacheFolder = Util.MyFolder() + "/cache";
            var environment = await CoreWebView2Environment.CreateAsync(null, cacheFolder);
            if (this._browser != null)
                await this._browser.EnsureCoreWebView2Async(environment);
            // The handler routes each finished page: in compose, reply or edit it loads the editor
            // content; otherwise, when the row is open, it sizes and scrolls the read-only page.
            if (this._browser != null)
            {
                // setting focus in some kind of event that fires when done
                this._browser.CoreWebView2.DOMContentLoaded += (sender, args) =>
                {
                    _emailTop.IsCancelButtonVisible();
                    if (_emailTop._compose || _emailTop._reply || _edit)
                    {
                        this._LoadContent4Editing();
                        // Clearing _edit here means only the navigation that set it loads editor
                        // content.
                        _edit = false;
                    }
                    else if (_emailTop.BookButton.ToolTip.ToString().IndexOf("Close") > -1)
                    {
                        this._SizeAndScrollReadOnlyBrowser();
                        if (_extracting)
                        {
                            _extracting = false;
                            ExtractAndSaveText();
                        }
                    }
                };
            }
            Logger.Instance.Debug("injectcssforscrolling not called anymore...");
            // The font size is applied once the browser is ready.
            this._SetFont();
        }

        /// <summary>
        /// Asks TinyMCE for the active editor's content as text; the result comes back as JSON from
        /// ExecuteScriptAsync.
        /// </summary>
        private async Task<string> GetEditorContentText()
        {
            string script = @"tinymce.activeEditor.getContent({ format: 'text' })";
            return await _browser.ExecuteScriptAsync(script);
        }

        /// <summary>
        /// Reads the editor's HTML through WV2Helper.GetTinyContent for the current message.
        /// </summary>
        private async Task<string> GetEditorContentHtml()
        {
            return await WV2Helper.GetTinyContent(_browser, _pkee);
        }

        /// <summary>
        /// Handles the row's shortcuts: Alt+T and Alt+H switch between text and HTML while reading,
        /// Ctrl+A adds an attachment and Ctrl+O opens the message in its own window.
        /// </summary>
        protected void EmailControlKeyDown(object sender, KeyEventArgs e)
        {
            // Alt combinations arrive as Key.System with the real key in SystemKey.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;

            // Text/HTML switching is ignored while composing, replying or editing.
            if (Keyboard.Modifiers == ModifierKeys.Alt && !_emailTop._compose && !_emailTop._reply && !this._edit)
            {
                if (key == Key.T)
                    this._TextView();
                if (key == Key.H)
                    this.HtmlView();
            }

            // The chosen file path is added to _attaches and goes with the next save or send.
            if (e.Key == Key.A && Keyboard.Modifiers == ModifierKeys.Control)
            {
                Microsoft.Win32.OpenFileDialog ofd = new Microsoft.Win32.OpenFileDialog();

                if (ofd.ShowDialog() == true)
                {
                    string filename = ofd.FileName;
                    _attaches.Add(filename);
                }
            }
            // The new window gets this row's current size, then the row collapses.
            if (e.Key == Key.O && Keyboard.Modifiers == ModifierKeys.Control)
            {
                WV2Helper.OpenWV2Window(_pkee, this.ActualHeight, this.ActualWidth);
                HideButtonClick(null, null);
            }
        }

        internal void SetFontSize(double fontsize)
        {
            _emailTop.SetFontSize(fontsize);
        }

        /// <summary>
        /// Applies the saved font size to the top bar, ignoring unset values.
        /// </summary>
        private void _SetFont()
        {
            var font = RegistrySettings.GetDoubleValue("fontsize");
            // 0 means no saved size.
            if (font == 0)
                return;
            // Only sizes from 8 to 22 are applied; others are ignored.
            if (font < 8 || font > 22)
                return;
            _emailTop.SetFontSize(font);
        }
        
    }

    
}
