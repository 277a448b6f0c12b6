/*
 * Shows one email inside a list or a compose window: a header control (_emailTop) sits above a
 * WebView2 browser, which shows the message read-only or loads a TinyMCE or Quill editor page for
 * composing, replying and editing. Init wires the header buttons, and their handlers drive
 * expanding and collapsing, editing, saving, deleting, replying, AI processing and sending. After
 * every navigation, the browser's DOMContentLoaded handler decides what to do from shared state:
 * _extracting, _editMode, the header's _compose and _reply flags and the open/close tooltip.
 * Editor content is read back through scripts and saved with EmailsTable. Sending saves the
 * message, runs it through EmailProcessor.EncryptionHelper, then uses a short timer to hand it to
 * MainWindow.SendMail. Several timers defer work until a page has rendered, and their callbacks
 * reach the controls only through a Dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Threading;
using System.Timers;

using Microsoft.Win32;
using System.IO;
using Microsoft.Web.WebView2;
using System.Text.RegularExpressions;
using System.Text.Json;
using MimeKit;
using Windows.Data.Html;
using Microsoft.Web.WebView2.Wpf;


namespace SylaTra
{
    /// <summary>
    /// Interaction logic for EmailView.xaml
    /// </summary>
    public partial class EmailView : System.Windows.Controls.UserControl
    {
#pragma warning disable CA2211
        public static string _copyright = "Copyright (c) 2023 - 2025 RalriTro.com All rights reserved";
#pragma warning restore CA2211

        public int row;

        /// <summary>
        /// True after the plain-text view was shown and false after the HTML view; while it is
        /// true, _LoadContent4Editing puts the HTML-encoded text into the editor instead of the
        /// HTML.
        /// </summary>
        private bool _viewingText = false;

        /// <summary>
        /// The message this view shows or builds; SetEmail, Compose and SaveOutgoingEmail replace
        /// it, and almost every handler reads it without a null check.
        /// </summary>
        internal PkeeMail _pkee;

        /// <summary>
        /// Created by CreateBrowserAsync the first time the view is expanded or an editor is
        /// opened; it stays null until then.
        /// </summary>
        private WebView2 _browser;

        /// <summary>
        /// Set by Init and null when the parameterless constructor is used; CancelButtonClick
        /// checks it before use, while reply, delete and the sizing code use it directly.
        /// </summary>
        internal EmailListControl _listParent;
        internal ComposeWindow _windowParent;

        /// <summary>
        /// Mirrors the expanded state that BookButtonClick, ViewButtonClick and HideButtonClick
        /// also copy into the header's _open.
        /// </summary>
        internal bool _open;

        /// <summary>
        /// Set by NavigateBrowser2Editor before it navigates to an editor page; the
        /// DOMContentLoaded handler then loads the message into the editor and clears it, and
        /// _CreateReadonlyBrowser clears it as well.
        /// </summary>
        private bool _editMode = false;
        /// <summary>
        /// Set when CreateBrowserAsync loads a pending _navigatingTo page, so that the next
        /// DOMContentLoaded only schedules text extraction and skips the normal handling.
        /// </summary>
        private bool _extracting = false;
        /// <summary>
        /// True while an AI request is running; each tick of the blink timer checks it, and the
        /// timer stops once it is false.
        /// </summary>
        private bool _aiBusy = false;
        /// <summary>
        /// Makes the first expand navigate the browser to the message; later expands only scroll
        /// the list to this view.
        /// </summary>
        private bool _viewLoaded = false;

        /// <summary>
        /// Divisor for the browser's minimum height: a 600 px list gives a minimum of 100 px.
        /// </summary>
        int _heightFactor = 6;
        /// <summary>
        /// File paths picked with Ctrl+A; SaveOutgoingEmail assigns this same list to the message
        /// rather than a copy.
        /// </summary>
        List<string> _attachments = new List<string>();

        /// <summary>
        /// Delay before the actual send runs. Its Elapsed event fires on a thread-pool thread, so
        /// EmailSent reaches windows through the application dispatcher.
        /// </summary>
        System.Timers.Timer _sendTimer = new System.Timers.Timer(50);
        /// <summary>
        /// Page path prepared by ExtractText; CreateBrowserAsync navigates to it once and then
        /// clears it.
        /// </summary>
        string _navigatingTo = string.Empty;

        /// <summary>
        /// Flipped on every blink tick, so the AI button alternates between its hover look and its
        /// normal look.
        /// </summary>
        private bool _alternateAIIcon = true;

        /// <summary>
        /// Drives the AI button blinking while _aiBusy is set.
        /// </summary>
        System.Timers.Timer _aiTimer = new System.Timers.Timer(500); // 1000 ms = 1 second

        /// <summary>
        /// Keeps the subject box tooltip that ExpandOrCollapseViewAsync removes while the view is
        /// expanded.
        /// </summary>
        System.Object _subjectToolTip = string.Empty;

        /// <summary>
        /// Used without a list parent; Init(null, 500) gives the control a fixed height of 500.
        /// </summary>
        public EmailView()
        {
            InitializeComponent();
            Init(null, 500);
        }

        /// <summary>
        /// The default height of 0 keeps the height set in XAML, because Init only assigns positive
        /// values.
        /// </summary>
        public EmailView(EmailListControl elc, double height = 0)
        {
            InitializeComponent();

            Init(elc, height);
        }
        /// <summary>
        /// Stores the list parent, applies the height and attaches the header button and subject
        /// handlers plus the send timer's handler; each call attaches another set of handlers.
        /// </summary>
        internal void Init(EmailListControl elc, double height = 0)
        {
            _listParent = elc;
            if (height > 0)
            {
                this.Height = height;
            }

            _emailTop.BookButton.Click += new RoutedEventHandler(BookButtonClick);
            _emailTop.ReplyButton.Click += new RoutedEventHandler(ReplyButtonClick);
            _emailTop.AIButton.Click += new RoutedEventHandler(AIButtonClick);
            _emailTop.SendButton.Click += new RoutedEventHandler(SendButtonClick);
            _emailTop.EditButton.Click += new RoutedEventHandler(EditButtonClick);
            _emailTop.SaveButton.Click += new RoutedEventHandler(SaveButtonClick);
            _emailTop.DeleteButton.Click += new RoutedEventHandler(DeleteButtonClick);
            _emailTop.CancelButton.Click += new RoutedEventHandler(CancelButtonClick);

            _emailTop._tbSubject.TextChanged += new TextChangedEventHandler(SubjectTextChanged);

            // The handler calls EmailSent, which stops the timer first so that one Start leads to
            // one send.
            _sendTimer.Elapsed += async delegate (object sender, ElapsedEventArgs args)
            {
                EmailSent();
            };
        }

        /// <summary>
        /// Adds a WebView2 without creating a core environment; BeginInit and EndInit group the
        /// property changes so they are applied together.
        /// </summary>
        private void InitializeBrowser()
        {
            _browser = new WebView2();
            _browser.BeginInit();
            _browser.VerticalAlignment = VerticalAlignment.Stretch;
            _browser.HorizontalAlignment = HorizontalAlignment.Stretch;
            edgeContainer.Children.Add(_browser);
            _browser.EndInit();
        }
        /// <summary>
        /// Creates a WebView2 environment whose user-data folder is under local application data
        /// and binds it to _browser, which must already exist.
        /// </summary>
        private async Task CreateWebView2Environment()
        {
            string userDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MyWebView2App",
                "WebView2UserData");

            // Ensure the directory exists
            Directory.CreateDirectory(userDataFolder);

            // A null browser folder makes WebView2 use the installed runtime.
            var environment = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, userDataFolder);
            await _browser.EnsureCoreWebView2Async(environment);
        }
        protected void EmailControlLoaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Saves each change to the subject box for stored messages. Without a message, or with a
        /// rowid below 0, nothing is written, and text equal to the current subject (as when
        /// SetupTop fills the box) causes no write.
        /// </summary>
        protected void SubjectTextChanged(object sender, TextChangedEventArgs e)
        {
            if (_pkee == null) 
            { 
                return;
            }
            if (_pkee.rowid < 0)
            {
                return;
            }
            TextBox tb;
            tb = sender as TextBox;

            if (tb.Text == _pkee.subject)
            {
                return;
            }
            new EmailsTable().UpdateSubject(_pkee, tb.Text);
            _pkee.subject = tb.Text;
        }


        /// <summary>
        /// Collapses this view, then asks the list to open a compose view. When Control is the only
        /// modifier held, the reply becomes a forward; Ctrl+Shift counts as a plain reply.
        /// </summary>
        protected void ReplyButtonClick(object sender, RoutedEventArgs e)
        {
            HideButtonClick(sender, e);
            bool forward = Keyboard.Modifiers == ModifierKeys.Control;
            _listParent.Compose(_pkee, forward);

        }
        /// <summary>
        /// Has two paths. For a compose or reply, it sends the draft text above the footer to the
        /// AI and writes the result back into the editor. For a received message, it sends the
        /// message text to the AI and places the result above the stored HTML.
        /// </summary>
        protected async void AIButtonClick(object sender, RoutedEventArgs e)
        {
            if (!SetupControl.AIReady())
            {
                MessageBox.Show("AI is not configured. Open Settings and setup AI", "Hold on there a sec...");
                return;
            }
            // Does nothing while _editMode is set; NavigateBrowser2Editor sets it and the editor's
            // DOMContentLoaded handler clears it.
            if (_editMode)
            {
                return;
            }

            if (_emailTop._compose || _emailTop._reply)
            {
                // If the editor's HTML comes back empty, the editor's plain text is tried; if that
                // is empty too, the click ends.
                string html = await GetBrowserContent();

                if (string.IsNullOrEmpty(html))
                {
                    html = await GetBrowserText();

                    if (string.IsNullOrEmpty(html))
                        return;

                }
                
                // Finds the footer that Compose adds, trying the HTML form with line breaks, then
                // the one without, then the bare text. Only the part before the footer goes to the
                // AI; for "Hi<p>Powered by <a href=...", position is 2, so "Hi" is processed and
                // the footer is appended again afterwards.
                int position = html.IndexOf("<p><br><br>Powered by <a href=");

                if (position < 0)
                {
                    position = html.IndexOf("<p>Powered by <a href=");
                }

                if (position < 0)
                {
                    position = html.IndexOf("Powered by myezinbox");
                }

                // Without a footer, the draft is left untouched.
                if (position < 0)
                {
                    MessageBox.Show("Unable to find 'Powered by myezinbox footer', it is required to optimize AI processing", "Unable to process with AI");
                    return;
                }

                string toProcess = html.Substring(0, position);
                string lastBit = html.Substring(position);

                // Starts the blinking before the request so the user sees progress while the await
                // is pending.
                _startAIProgress();
                OpenAI openAI = new OpenAI();

                string ai;
                try
                {
                    ai = await openAI.FixEmail(toProcess);
                }
                catch (Exception ex)
                {
                    // On failure the busy flag is cleared, so the blinking stops, and the draft
                    // stays as it was.
                    _aiBusy = false;
                    MessageBox.Show(ex.Message, "Failed to get AI's attention, check your account and try again later");
                    return;
                }

                // Clearing the flag makes the next blink tick stop the timer and collapse the AI
                // button.
                _aiBusy = false;

                // The AI output is cleaned by itself, joined to the footer with a space, and then
                // the joined string is cleaned again.
                string inserted = Util.CleanHtmlStrict(ai) + " " + lastBit;

                inserted = Util.CleanHtmlStrict(inserted);
                // JSON serialization produces a quoted, escaped JavaScript string literal, so
                // quotes and line breaks in the HTML stay inside the script argument.
                string insertedLiteral = JsonSerializer.Serialize(inserted);

                string script = "insertHtml(" + insertedLiteral + ");";

                // A reply is edited in TinyMCE, so its whole content is replaced; a new compose
                // uses the Quill page's insertHtml function.
                if (_emailTop._reply || _editMode)
                {
                    script = "tinymce.activeEditor.setContent(" + insertedLiteral + ")";
                }

                await _browser.ExecuteScriptAsync(script);

                return;
            }

            // The button is disabled for the rest of this path and is not enabled again in this
            // method.
            _emailTop.AIButton.IsEnabled = false;

            string cleanedHtml = Util.CleanHtmlStrict(_pkee.html);
            string results;
            string cleanedText = _pkee.text;

            // Uses the stored text when there is some. Otherwise the cleaned HTML is converted to
            // text with Windows.Data.Html, and NUL characters are removed from the result.
            if (string.IsNullOrEmpty(cleanedText))
            {
                cleanedText = Windows.Data.Html.HtmlUtilities.ConvertToText(cleanedHtml);
                cleanedText = Regex.Replace(cleanedText, "\0", "");

            }
            MainWindow.Instance.TitleMessageThreadSafe("AI is working, one moment please...", false, false, false);
            _startAIProgress();

            try
            {
                OpenAI openAI = new OpenAI();

                results = await openAI.ProcessEmail(cleanedText);
            }
            catch (Exception ex)
            {
                _aiBusy = false;
                // On failure, the page is rebuilt from the unchanged HTML.
                ReloadHtml(_pkee.uid, _pkee.html);

                string err = "Failed to get AI's attention, check your account and try again later";

                MessageBox.Show(ex.Message, err);
                MainWindow.Instance.TitleMessageThreadSafe(err, false, false, false);
                return;
            }

            _aiBusy = false;

            // ProcessResults saves the AI output into the message HTML; the page is then rebuilt
            // from that HTML and told to scroll to the top.
            ProcessResults(_pkee, results);
            ReloadHtml(_pkee.uid, _pkee.html);
            
            _Scroll2Top();
        }

        /// <summary>
        /// Marks the AI as busy and starts the 500 ms timer. On the UI thread, each tick alternates
        /// the button's hover and normal look, and once _aiBusy is false it stops the timer and
        /// collapses the button.
        /// </summary>
        private void _startAIProgress()
        {
            _aiTimer.Elapsed += async delegate (object sender, ElapsedEventArgs args)
            {
                // Elapsed runs on a thread-pool thread, so the button is changed only inside
                // Dispatcher.Invoke.
                Dispatcher.Invoke(() =>
                {
                    if (!_aiBusy)
                    {
                        _aiTimer.Stop();
                        _emailTop.AIButton.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        _emailTop.AIButton.Visibility = Visibility.Visible;
                    }
                    if (_alternateAIIcon)
                    {
                        _emailTop.ButtonMouseEnter(_emailTop.AIButton, null);
                    }
                    else
                    {
                        _emailTop.ButtonMouseLeave(_emailTop.AIButton, null);
                    }
                    _alternateAIIcon = !_alternateAIIcon;
                });
            };

            // The flag is set before Start so that the first tick sees the request as running.
            _aiBusy = true;
            _aiTimer.Start();
        }

        /// <summary>
        /// A result with no angle brackets is treated as plain text: its line breaks become
        /// &lt;br&gt; and it is wrapped in a div, so "A\nB" becomes
        /// "&lt;div&gt;A&lt;br&gt;B&lt;/div&gt;". Any non-null result is put at the top of the
        /// message HTML above three rules, saved, marked as AI-processed in the table and flagged
        /// in the header. A null result changes nothing.
        /// </summary>
        internal void ProcessResults(PkeeMail pkee, string results)
        {
            if (results != null && results.IndexOf("<") == -1 && results.IndexOf(">") == -1)
            {
                // CRLF is replaced before the single LF and CR, so one CRLF becomes one <br>
                // rather than two.
                results = results.Replace("\r\n", "<br>");
                results = results.Replace("\n", "<br>");
                results = results.Replace("\r", "<br>");

                results = "<div>"  + results + "</div>";
            }

            if (results != null)
            {
                results = Util.InsertAtTop(results + "<hr><hr><hr>", pkee.html);
                pkee.html = results;
                EmailsTable emailsTable = new EmailsTable();
                emailsTable.UpdateHtml(pkee);
                emailsTable.MarkAIed(pkee.rowid);
                _emailTop.SetAIProcessed(true);
            }
        }
        /// <summary>
        /// Returns the page that HATHelper.CreateHtmlDocument builds for the message, with the
        /// content treated as HTML rather than text.
        /// </summary>
        private string HtmlTempFile(string uid, string html, string suffix)
        {
            return HATHelper.CreateHtmlDocument(uid, html, false);
        }

        /// <summary>
        /// Rebuilds the page from the given HTML and navigates the browser to it.
        /// </summary>
        private void ReloadHtml(string uid, string html)
        {
            string content = HtmlTempFile(uid, html, "html");

            WV2Helper.Navigate2(_browser, content);
        }

        /// <summary>
        /// Assigns window.onload instead of scrolling at once, so the smooth scroll to the top
        /// happens when the next page load finishes.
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
        /// Hides the window for the whole send. When the recipients are invalid, or any exception
        /// occurs, the window is shown again with a message, and the cursor is reset at the end
        /// either way.
        /// </summary>
        protected async void SendButtonClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Called from the UI thread, Dispatcher.Invoke runs the hide synchronously.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    _windowParent.Hide();
                });
                MainWindow.Instance.TitleMessage($"   Sending, not done yet!   ");

                // The message is saved as non-draft first, then passed through the encryption
                // helper. It is queued for sending only when the recipients are valid; otherwise
                // the window is shown again and nothing is sent.
                _pkee = await SaveOutgoingEmail(false);

                _pkee = EmailProcessor.EncryptionHelper(_pkee);

                if (EmailUtil.ValidTo(_pkee))
                {
                    // EmailSent runs about 50 ms later on a timer thread; the window stays hidden
                    // until it either closes or reappears.
                    _sendTimer.Start();
                    return;
                }
                _windowParent.Show();
                MainWindow.Instance.TitleMessage("Email not sent");
                MessageBox.Show("Please enter a valid recipient", "Email not sent");
                return;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"send failed from {_pkee?.from} to {_pkee?.to} subject {_pkee?.subject}: {ex.Message}");
                _windowParent.Show();
                MainWindow.Instance.TitleMessage("Email not sent");
                MessageBox.Show(ex.Message, "Email not sent");
            }
            finally
            {
                Mouse.OverrideCursor = Cursors.Arrow;
            }

        }

        /// <summary>
        /// Runs on the send timer's thread and sends _pkee through MainWindow. A failure shows the
        /// window again with a prompt to retry; a success closes the window. Both go through the
        /// application dispatcher.
        /// </summary>
        private void EmailSent()
        {
            // Stopped first so that this Elapsed leads to only one send.
            _sendTimer.Stop();
            if (_pkee == null)
            {
                Logger.Instance.Error("why is pkee null in send?");
                return;
            }
            // A failed send shows the window again instead of closing it.
            if (!MainWindow.Instance.SendMail(_pkee))
            {
                MainWindow.Instance.TitleMessageThreadSafe("Email not sent", false, false, false);
                Application.Current.Dispatcher.Invoke(() =>
                {
                    _windowParent.Show();
                    MessageBox.Show("Sorry, can you try that again", "Email not sent");
                });
                return;
            }

            Application.Current.Dispatcher.Invoke(() =>
            {
                _windowParent.Close();
            });
        }
        /// <summary>
        /// The tooltip text holds the open state: a tooltip containing "Close" means the view is
        /// expanded, so the click collapses it, and any other tooltip expands it. The
        /// DOMContentLoaded handler checks the same tooltip before fitting the page.
        /// </summary>
        protected async void BookButtonClick(object sender, RoutedEventArgs e)
        {
            if (_emailTop.BookButton.ToolTip.ToString().IndexOf("Close") > -1)
            {
                _open = false;
                _emailTop.BookButton.ToolTip = "   Read   ";
                _emailTop._open = false;
                // The delete button gets a white background when collapsed and a transparent one
                // when expanded.
                _emailTop.DeleteButton.Background = System.Windows.Media.Brushes.White;

                await ExpandOrCollapseViewAsync(false);

                _emailTop.ViewClick(false);
            }
            else
            {
                _open = true;
                _emailTop.BookButton.ToolTip = "   Close   ";
                _emailTop._open = true;
                _emailTop.DeleteButton.Background = System.Windows.Media.Brushes.Transparent;

                await ExpandOrCollapseViewAsync(true);

                _emailTop.ViewClick(true);
            }
        }

        /// <summary>
        /// Does the same as the expand branch of BookButtonClick but leaves the tooltip unchanged,
        /// and starts the expand without awaiting it.
        /// </summary>
        protected void ViewButtonClick(object sender, RoutedEventArgs e)
        {
            _open = true;
            _emailTop.ViewClick(true);
            _emailTop._open = true;
            _emailTop.DeleteButton.Background = System.Windows.Media.Brushes.Transparent;

            ExpandOrCollapseViewAsync(true);
        }

        /// <summary>
        /// Collapses the view without awaiting the task. Reply and Ctrl+O call it with null
        /// arguments, which this method does not read.
        /// </summary>
        protected void HideButtonClick(object sender, RoutedEventArgs e)
        {
            _open = false;
            _emailTop._open = false;
            _emailTop.ViewClick(false);
            _emailTop.DeleteButton.Background = System.Windows.Media.Brushes.White;
            ExpandOrCollapseViewAsync(false);
        }


        /// <summary>
        /// Puts the header into editing and hides the open/close button so the view cannot be
        /// collapsed from there, then loads the TinyMCE page; the message is inserted once that
        /// page raises DOMContentLoaded.
        /// </summary>
        protected async void EditButtonClick(object sender, RoutedEventArgs e)
        {
            _emailTop.Editing();

            _emailTop.BookButton.Visibility = System.Windows.Visibility.Hidden;

            await NavigateBrowser2Editor(false);
        }

        /// <summary>
        /// Reads the edited HTML back from the editor and writes the HTML to the table only if it
        /// differs. It then derives text from the stored HTML and writes that only if it differs
        /// too, before rebuilding the read-only page.
        /// </summary>
        protected async void SaveButtonClick(object sender, RoutedEventArgs e)
        {
            _emailTop.EndEditing();

            string html = await GetBrowserContent();

            if (html != _pkee.html)
            {
                _pkee.html = html;
                new EmailsTable().UpdateHtml(_pkee);
            }

            // The text always comes from the current HTML, so a save with unchanged HTML gives the
            // same text and writes nothing.
            string text = HATHelper.EditedHtml2Text(_pkee.html);

            if (text != _pkee.text)
            {
                _pkee.text = text;
                new EmailsTable().UpdateText(_pkee);
            }

            _CreateReadonlyBrowser();
            _emailTop.BookButton.Visibility = System.Windows.Visibility.Visible;
        }

        protected async void CancelButtonClick(object sender, RoutedEventArgs e)
        {
            // A compose or reply is kept as a draft; edits of a received mail are discarded.
            if (_emailTop._compose || _emailTop._reply)
            {
                // The true cancel flag is passed to each _getTo call as the recipients are read.
                await SaveOutgoingEmail(true, true);
            }

            _emailTop.EndEditing();

            _emailTop.BookButton.Visibility = System.Windows.Visibility.Visible;
            // Inside a list, an unsent compose or reply is reported through EmailNotSent, and the
            // browser returns to the read-only page.
            if (_listParent != null)
            {
                if (_emailTop._compose || _emailTop._reply)
                {
                    _listParent.EmailNotSent(this);
                }
                _CreateReadonlyBrowser();
            }
            // A compose window is closed whatever kind of message was cancelled.
            if (_windowParent != null)
            {
                    _windowParent.Close();
            }
        }

        /// <summary>
        /// When Control is the only modifier held, a DeleteThread is also started with the
        /// message's received_by and uid; in every case the list then removes this view and the
        /// message.
        /// </summary>
        protected void DeleteButtonClick(object sender, RoutedEventArgs e)
        {
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                new DeleteThread(_pkee.received_by, _pkee.uid);
            }

            _listParent.DeleteEmail(this, _pkee);
        }


        /// <summary>
        /// Stores the message and lets the header fill its fields from it; the browser is not
        /// touched until the view is expanded.
        /// </summary>
        internal void SetEmail(PkeeMail mail)
        {
            _pkee = mail;
            _emailTop.SetupTop(mail);
        }
        /// <summary>
        /// Creates the message if needed, copies the header fields and the editor's HTML and text
        /// into it, and inserts it as outgoing, as a draft when draft is true. An exception while
        /// collecting returns null before anything is written; the insert is outside the try, so
        /// its exceptions reach the caller.
        /// </summary>
        internal async Task<PkeeMail> SaveOutgoingEmail(bool draft, bool cancel = false)
        {
            try
            {
                if (_pkee == null) _pkee = new PkeeMail();

                _pkee.from = _emailTop.From();
                _pkee.subject = _emailTop._tbSubject.Text;
 
                _pkee.to = _emailTop._getTo(0, cancel);
                _pkee.cc = _emailTop._getTo(1, cancel);
                _pkee.bcc = _emailTop._getTo(2, cancel);
                // The list is assigned by reference, so paths added later with Ctrl+A also show up
                // on this message object.
                _pkee.attachments = _attachments;

                string html = await GetBrowserContent();
                // Null editor results are stored as empty strings, so later Length checks on html
                // and text do not throw.
                _pkee.html = html == null ? string.Empty : html;

                string text = await GetBrowserText();
                _pkee.text = text == null ? string.Empty : HATHelper.CleanText(text);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("SaveOutgoingEmail() " + ex);
                return null;
            }

            new EmailsTable().InsertOutgoing(_pkee, draft);

            return _pkee;
        }

        /// <summary>
        /// Builds a new outgoing message. An empty compose gets a long underscore separator and the
        /// footer. A reply or forward gets the quoted original with the footer above it. The header
        /// then switches to compose mode, and the editor page loads: Quill for an empty compose,
        /// TinyMCE otherwise.
        /// </summary>
        internal void Compose(PkeeMail reply = null, bool forward = false)
        {
            _pkee = new PkeeMail();
            bool empty = reply == null;

            bool minus = empty ? true : false;


            string sep = "<br><hr>";
            string tagline = "the free AI-powered email client";
            string powered = "Powered by <a href=\"https://RalriTro.com\">myezinbox</a> - " + tagline;
            if (minus)
            {
                sep = "<br>____________________________________________________________________________________________________<br>";
            }

            _emailTop.subjectLabel.Visibility = Visibility.Visible;
            _emailTop._tbSubject.Height = _emailTop.tbToFromEmail.ActualHeight;

            if (empty)
            {
                _pkee.subject = string.Empty;

                _pkee.html = sep + powered;
            }
            else
            {
                // When the original already carries the footer, or both the link path and the
                // tagline, no second footer or separator is added.
                if (reply.html.IndexOf(powered) > -1 ||
                    (reply.html.IndexOf("RalriTro.com/SylaTraAI") > -1 && reply.html.IndexOf(tagline) > -1))
                {
                    powered = string.Empty;
                    sep = string.Empty;
                }

                // A forward starts with no recipient; a reply copies the original's to field.
                _pkee.to = forward  ? string.Empty : reply.to;
                // The sending account is chosen from the address that received the original.
                _pkee.from = _emailTop.FromFrom(reply.received_by);

                string fwd = forward ? "fwd: " : "re: ";
                
                _pkee.subject = fwd + reply.subject;
                _emailTop.SetupTop(_pkee, empty, forward);

                _pkee.html = reply.html;
                _pkee.text = reply.text;
                // A text-only original is turned into HTML first so it can be quoted.
                if (string.IsNullOrEmpty(_pkee.html) && !string.IsNullOrEmpty(_pkee.text))
                {
                    _pkee.html = Util.Text2Html(reply.text);
                }

                // The position of <body is taken from the unquoted HTML; for a full document the
                // footer then goes inside the body through Util.InsertAtTop, and for a fragment it
                // is put in front.
                int ind = _pkee.html.IndexOf("<body");

                _pkee.html = BlockQuote(_pkee.html);

                if (ind > -1)
                {
                    _pkee.html = Util.InsertAtTop("<br><br>" + powered, _pkee.html);
                }
                else
                {
                    // For the fragment "<p>Hi</p>" the result is "<br><br>" + footer + "<br><hr>"
                    // + the blockquote around "<p>Hi</p>".
                    _pkee.html = "<br><br>" + powered + sep + _pkee.html;
                }
            }
            _pkee.date = DateTime.Now;
            _emailTop.lbDate.Content = _pkee.date.ToShortDateString() + " " + _pkee.date.ToShortTimeString();

            _emailTop.Compose(reply);

            _emailTop.fromPanel.Visibility = Visibility.Visible;
            _emailTop.tbToFromEmail.Focus();
            edgeContainer.Visibility = Visibility.Visible;

            // The task is discarded, so Compose returns before the page loads; DOMContentLoaded
            // later calls _LoadContent4Editing.
            _ = NavigateBrowser2Editor(empty);

        }
        /// <summary>
        /// Wraps the HTML in a blockquote with a grey left border. A full document gets the opening
        /// tag through Util.InsertAtTop and the closing tag through Util.InsertAtBottom; a fragment
        /// is wrapped directly.
        /// </summary>
        string BlockQuote(string html)
        {
            string start = "<blockquote style=\"border:none;border-left:solid #cccccc 0.25em;padding:0 0 0 1em;margin:1em 0 1em 0.5em;\">";
            if (html.IndexOf("<body") < 0)
            {
                return start + html + "</blockquote>";
            }
            html = Util.InsertAtTop(start, html);
            return Util.InsertAtBottom("</blockquote>", html);
        }

        /// <summary>
        /// Outside compose mode, focuses the browser after a 5 ms delay on the UI thread.
        /// Dispatcher.Invoke returns at the lambda's first await, so callers do not wait for the
        /// focus.
        /// </summary>
        private void FocusOnBrowsDoc()
        {
            if (!_emailTop._compose)
            {
                Application.Current.Dispatcher.Invoke(async () =>
                {
                    await Task.Delay(5);
                    _browser.Focus();
                });
            }
        }
        /// <summary>
        /// Stops with a message when no email account exists. Otherwise it chooses the Quill page
        /// for an empty compose or the TinyMCE page, enlarges the browser to fill the list below
        /// the header, sets _editMode, creates the browser if needed and navigates;
        /// DOMContentLoaded then loads the content.
        /// </summary>
        private async Task NavigateBrowser2Editor(bool quill)
        {
            if (RegistrySettings.Accounts().Count < 1)
            {
                MessageBox.Show("Can't send an email without an email account", "Error: no email accounts defined");
                return;
            }

            edgeContainer.Visibility = Visibility.Visible;

            string url;
            if (quill)
            {
                url = Util.WwwRoot() + "/lib/quill/index.html";
            }
            else
            {
                url = Util.WwwRoot() + "/lib/tinymce/tinymce.html";
            }

            if (_listParent != null)
            {
                // The browser gets the list height minus the header: a list of 800 with a 120
                // header gives 680.
                double targetHeight = _listParent.ActualHeight - _emailTop.ActualHeight;

                WV2Helper.IncreaseHeight(_browser, targetHeight);
            }
            // Set before the navigation so that the load handler sees an editor page.
            _editMode = true;
            if (_browser == null)
            {
                await CreateWebBrowser();
            }
            WV2Helper.Navigate2(_browser, url);
        }

        /// <summary>
        /// Loads the message into the editor page that has just loaded. Quill, used for a new
        /// compose, gets insertHtml right away. TinyMCE gets setContent from a one-shot 500 ms
        /// timer, whose callback reaches the browser through the application dispatcher.
        /// </summary>
        private async void _LoadContent4Editing()
        {
            bool quill = this._emailTop._compose;

            // A placeholder is used when there is no message.
            var content = _pkee != null ? _pkee.html : "<div>no edit 4u!</div>";

            content = Util.CleanHtmlStrict(content);
            // When the text view was showing and text exists, the text is edited instead:
            // HTML-encoded so characters such as < show literally, with line breaks turned into
            // <br>, then passed through Util.CleanExcessiveBreaks.
            if (_viewingText && _pkee.text != null && _pkee.text.Length > 0)
            {
                content = System.Net.WebUtility.HtmlEncode(_pkee.text);

                content = content.Replace("\r\n", "<br>");
                content = content.Replace("\n", "<br>");
                content = Util.CleanExcessiveBreaks(content);
            }

            string contentLiteral = JsonSerializer.Serialize(content);

            if (quill)
            {
                string script = "insertHtml(" + contentLiteral + ");";
                await _browser.ExecuteScriptAsync(script);
            }

            if (!quill)
            {
                string script = "tinymce.activeEditor.setContent(" + contentLiteral + ")";
                System.Timers.Timer timer = new System.Timers.Timer(500);

                timer.Elapsed += async delegate (object sender, ElapsedEventArgs args)
                {
                    timer.Stop();

                    Application.Current.Dispatcher.Invoke(new Action(() => _browser.ExecuteScriptAsync(script)));
                };
                timer.Start();
            }
            FocusOnBrowsDoc();
        }

        /// <summary>
        /// Loads the HTML from the table when the message has no body. Without text, it queues a
        /// page for text extraction and stops there; with text, it checks the automatic-AI filters
        /// at once.
        /// </summary>
        internal void MaybeExtractTextMaybeInvokeAI()
        {
            if (string.IsNullOrEmpty(_pkee.html) && string.IsNullOrEmpty(_pkee.text))
            {
                new EmailsTable().LoadHtml(_pkee);
            }
            if (string.IsNullOrEmpty(_pkee.text))
            {
                ExtractText();
                return;
            }
            AutoInvokeAIOnMaybe();
        }

        /// <summary>
        /// Only records the page path. CreateBrowserAsync navigates to it with _extracting set, so
        /// the load saves innerText and then runs the AI filter check.
        /// </summary>
        private void ExtractText()
        {
            string contentfinal = HATHelper.CleanHtml(_pkee.html);

            _navigatingTo = HtmlTempFile(_pkee.uid, contentfinal, "html");
        }

        /// <summary>
        /// Leaves edit mode and shows the message read-only; a message without HTML is shown as its
        /// text instead.
        /// </summary>
        private void _CreateReadonlyBrowser()
        {
            _editMode = false;

            edgeContainer.Visibility = Visibility.Visible;

            if (string.IsNullOrEmpty(_pkee.html))
            {
                BrowsDocToText();
                return;
            }

            string content = HATHelper.Prepare4BrowserNavigate(_pkee);

            WV2Helper.Navigate2(_browser, content);
            WV2Helper.ExecuteScript(_browser, "document.body.readability = true;");

            if (!_emailTop._compose)
            {
                FocusOnBrowsDoc();
            }
        }

        /// <summary>
        /// Waits 200 ms on a one-shot timer, then resizes the browser on the UI thread and focuses
        /// it unless a compose is open.
        /// </summary>
        internal void OptimizeSizesSoon()
        {
            System.Timers.Timer siztimer = new System.Timers.Timer(200);

            siztimer.Elapsed += delegate (object sender, ElapsedEventArgs args)
            {
                siztimer.Stop();

                Dispatcher.Invoke(() =>
                {
                    ResizeBrowser();

                    if (!_emailTop._compose)
                    {
                        FocusOnBrowsDoc();
                    }
                });
            };
            siztimer.Start();
        }

        /// <summary>
        /// Shows the text version with runs of newlines passed through Util.CleanExcessiveNewLines,
        /// schedules a resize and records that the text view is active.
        /// </summary>
        private void BrowsDocToText()
        {
            ShowContent(Util.CleanExcessiveNewLines(_pkee.text), true);

            OptimizeSizesSoon();

            FocusOnBrowsDoc();
            _viewingText = true;
        }

        /// <summary>
        /// Shows the stored HTML and records that the HTML view is active.
        /// </summary>
        private void BrowsDocToHtml()
        {
            ShowContent(_pkee.html, false);
            _viewingText = false;
        }

        /// <summary>
        /// Leaves the current page as it is when the content is empty or the message has neither
        /// HTML nor text.
        /// </summary>
        private void ShowContent(string content, bool text = false)
        {
            if (string.IsNullOrEmpty(content))
            {
                return;
            }
            if (string.IsNullOrEmpty(_pkee.html) && string.IsNullOrEmpty(_pkee.text))
            {
                return;
            }
            string document = HATHelper.CreateHtmlDocument(_pkee.uid, content, text);

            WV2Helper.Navigate2(_browser, document);
            FocusOnBrowsDoc();
        }

        /// <summary>
        /// Reads the page's scroll height with a script and sets the container to it, capped at the
        /// room the list leaves below the header. ExecuteScriptAsync returns JSON such as
        /// "\"1234\"", so the quotes are stripped before parsing; if parsing fails, no size
        /// changes.
        /// </summary>
        internal async void ResizeBrowser()
        {
            await Dispatcher.Invoke(async () =>
            {
                // Get the scrollHeight using JavaScript

                string scrollHeightObject = await _browser.CoreWebView2.ExecuteScriptAsync("document.body.scrollHeight.toString();");

                int height;

                if (int.TryParse(scrollHeightObject.Replace("\"",""), out height))
                { 
                    double targetMaxHeight = _TargetMaxHeight();

                    // A page of 1500 with a target of 680 gets 680; a page of 300 keeps 300.
                    edgeContainer.Height = Math.Min(height, targetMaxHeight);
                    // The Max on the next line uses the same list height / _heightFactor, so the
                    // minimum ends up as the larger of that value and the control's own MinHeight;
                    // a 600 list gives at least 100.
                    edgeContainer.MinHeight = Math.Min(targetMaxHeight, _listParent.ActualHeight / _heightFactor);
                    edgeContainer.MinHeight = Math.Max(edgeContainer.MinHeight, _listParent.ActualHeight / _heightFactor);
                    edgeContainer.MinHeight = Math.Max(edgeContainer.MinHeight, this.MinHeight);
                }
            });

        }

        /// <summary>
        /// Takes the list height plus its padding and margin plus 5, and subtracts the header
        /// height with its padding and margin. A list of 800 with 10 total padding and no margin
        /// gives 815, and a header of 120 leaves 695.
        /// </summary>
        private double _TargetMaxHeight()
        {
            #region _listParent.ActualHeight + _listParent.Padding.Top + _listParent.Padding.Bottom + _listParent.Margin.Top + _listParent.Margin.Bottom
            double listheight = _listParent.ActualHeight +
                _listParent.Padding.Top + _listParent.Padding.Bottom +
                _listParent.Margin.Top + _listParent.Margin.Bottom + 5;
            #endregion

            #region _emailTop.ActualHeight + _emailTop.Padding.Top + _emailTop.Padding.Bottom + _emailTop.Margin.Top + _emailTop.Margin.Bottom
            double emailTopHeight = _emailTop.ActualHeight +
                _emailTop.Padding.Top + _emailTop.Padding.Bottom +
                _emailTop.Margin.Top + _emailTop.Margin.Bottom;
            #endregion
            return (listheight - emailTopHeight);
        }
        /// <summary>
        /// About a second after an extraction page loads, reads document.body.innerText on the UI
        /// thread, saves the cleaned result as the message text and runs the automatic-AI check.
        /// </summary>
        private void ExtractAndSaveText()
        {
            System.Timers.Timer timer;
            timer = new System.Timers.Timer(999);

            timer.Elapsed += async delegate (object sender, ElapsedEventArgs args)
            { 
                timer.Stop();

                await Dispatcher.Invoke(async () =>
                {
                    string result = await _browser.ExecuteScriptAsync("document.body.innerText");

                    // The script result is JSON-encoded, so even an empty body comes back as the
                    // quoted string "\"\"" and passes this check.
                    if (!string.IsNullOrEmpty(result))
                    {
                        _pkee.text = HATHelper.CleanText(result);
                        new EmailsTable().UpdateText(_pkee);
                        AutoInvokeAIOnMaybe();
                    }
                });
            };
            timer.Start(); 
        }

        /// <summary>
        /// Runs the AI automatically only when all of these hold: the text has at least 128
        /// characters, at least one of the from/to filters is set, both filters match (an empty
        /// filter matches any address), and the message date is within 86400 units of now as
        /// measured by Util.date2Unix.
        /// </summary>
        private void AutoInvokeAIOnMaybe()
        {
            if (_pkee.text.Length < 128)
            {
                return;
            }

            string aifromfilter = RegistrySettings.GetStringValue("aifromfilter");
            string aitofilter = RegistrySettings.GetStringValue("aitofilter");

            if (string.IsNullOrEmpty(aifromfilter) && string.IsNullOrEmpty(aitofilter))
            {
                return;
            }
            bool aiFrom = AddressMatches(aifromfilter, _pkee.from);
            bool aiTo = AddressMatches(aitofilter, _pkee.to);

            if (aiFrom && aiTo)
            {
                if (Util.date2Unix(DateTime.Now) - Util.date2Unix(_pkee.date) > 60 * 60 * 24)
                {
                    // don't do this for lots of emails at an inbox load
                    return;
                }
                Logger.Instance.Info("Automatically invoke AI on " + _pkee.subject);

                // Hands the message and this view to EmailProcessor; AIDone takes results in the
                // same form that ProcessResults accepts.
                EmailProcessor proc = new EmailProcessor();

                proc.ProcessWithAI(_pkee, this);
            }
        }

        /// <summary>
        /// Saves the results the same way a manual run does, then shows the HTML view.
        /// </summary>
        internal void AIDone(PkeeMail pkee, string results)
        {
            ProcessResults(pkee, results);

            BrowsDocToHtml();
        }

        bool AddressMatches(string filter, string address)
        {
            if (string.IsNullOrEmpty(filter))
            {
                return true;
            }
            string[] phrases = filter.Split(',');

            foreach (string phrase in phrases)
            {

                string[] words = phrase.Trim().Split(' ');
                int index = 0;
                foreach (string one in words)
                {
                    // An empty word, as in a phrase left empty by a trailing comma, is found at
                    // the current index, so that phrase matches any address.
                    index = address.IndexOf(one, index, StringComparison.OrdinalIgnoreCase);
                    if (index == -1)
                    {
                        break;
                    }
                    index += one.Length;
                }
                if(index != -1)
                {
                    return true;
                }
            }
            return false;

        }

        /// <summary>
        /// Runs 50 ms after a read-only page loads. Unless the header's cancel button is visible,
        /// it fits the container to the page; it then scrolls the list to this view, and if the
        /// message has no text yet it stores the page's innerText, saving it when it is longer than
        /// 32 characters.
        /// </summary>
        private void SizeToContentSoon()
        {
            System.Timers.Timer timer;
            timer = new System.Timers.Timer(50);

            timer.Elapsed += async delegate (object sender, ElapsedEventArgs args)
            {
                timer.Stop();

                await Dispatcher.Invoke(async () =>
                {
                    string scrollHeightObject = await _browser.CoreWebView2.ExecuteScriptAsync("document.body.scrollHeight.toString();");

                    int height;

                    if (!int.TryParse(scrollHeightObject.Replace("\"", ""), out height))
                    {
                        return;
                    }

                    if (!_emailTop.IsCancelButtonVisible())
                    {
                        double targetMaxHeight = _TargetMaxHeight();

                        edgeContainer.Height = Math.Min(height, targetMaxHeight);
                        double minHeight = Math.Min(targetMaxHeight, _listParent.ActualHeight / _heightFactor);
                        minHeight = Math.Max(minHeight, _listParent.ActualHeight / _heightFactor);
                        minHeight = Math.Max(minHeight, this.MinHeight);
                        edgeContainer.MinHeight = minHeight;

                        // When the fitted height is larger than the HTML length in characters, the
                        // container is set to 256: a 300 px page for a 120-character message
                        // becomes 256.
                        if (edgeContainer.Height > _pkee.html.Length)
                        {
                            edgeContainer.Height = 256;
                        }
                    }

                    _listParent._scroll2Top(this);

                    if (!string.IsNullOrEmpty(_pkee.text))
                    {
                        return;
                    }

                    // pkee is the same object as _pkee, so the script result becomes the message
                    // text in memory even when it is too short to be cleaned and saved.
                    PkeeMail pkee = _pkee;
                    pkee.text = await _browser.ExecuteScriptAsync("document.body.innerText");

                    if (_pkee.text != null && _pkee.text.Length > 32)
                    {
                        _pkee.text = HATHelper.CleanText(_pkee.text);
                        new EmailsTable().UpdateText(_pkee);
                    }
                });
            };
            timer.Start();
        }

        /// <summary>
        /// Creates the browser on first use. On expand, it loads the body if needed, tints the
        /// header, hides reply, edit and AI outside the inbox, shows the message on the first
        /// expand and resizes. On collapse, it hides the browser and clears the header backgrounds.
        /// The bottom border is thicker while the view is expanded.
        /// </summary>
        public async Task ExpandOrCollapseViewAsync(bool expand)
        {
            if (_browser == null)
            {
                await CreateBrowserAsync();
            }

            if (expand)
            {
                if (string.IsNullOrEmpty(_pkee.html) && string.IsNullOrEmpty(_pkee.text))
                {
                    new EmailsTable().LoadHtml(_pkee);
                }

                _subjectToolTip = _emailTop._tbSubject.ToolTip;

                SolidColorBrush ivory = new SolidColorBrush(Color.FromRgb(255, 255, 240));
                _emailTop.Background = ivory;
                _emailTop._tbSubject.Background = Brushes.White;
                _emailTop._tbSubject.ToolTip = null;

                if (!EmailListControl._inbox)
                {
                    // Outside the inbox, reply, edit and AI are hidden in a single chained
                    // assignment.
                    _emailTop.ReplyButton.Visibility = _emailTop.EditButton.Visibility = _emailTop.AIButton.Visibility = Visibility.Collapsed;
                }

                if (!_viewLoaded)
                {
                    _viewLoaded = true;
                    _CreateReadonlyBrowser();
                }
                else
                {
                    _listParent._scroll2Top(this);
                }

                edgeContainer.Visibility = Visibility.Visible;
                ResizeBrowser();

                // The AI button is also hidden for messages already processed by AI or with text
                // shorter than 256 characters.
                if (_pkee.ai)
                {
                    _emailTop.AIButton.Visibility = Visibility.Collapsed;
                }
                if (!string.IsNullOrEmpty(_pkee.text) && _pkee.text.Length < 256)
                {
                    _emailTop.AIButton.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                edgeContainer.Visibility = Visibility.Collapsed;
                _emailTop.Background = Brushes.Transparent;
                _emailTop._tbSubject.Background = Brushes.Transparent;
            }

            if (expand)
            {
                edgeBorder.BorderThickness = new Thickness(0, 1, 0, 1.2);
            }
            else
            {
                edgeBorder.BorderThickness = new Thickness(0, 0, 0, 0.2);
            }
        }

        /// <summary>
        /// Waits for CreateBrowserAsync, which creates and sets up the browser.
        /// </summary>
        private async Task CreateWebBrowser()
        {
            await CreateBrowserAsync();
        }

        /// <summary>
        /// Adds a style element that allows horizontal scrolling; it does nothing while the browser
        /// or its core is not ready.
        /// </summary>
        private async void InjectCSSForScrolling()
        {
            if (_browser != null && _browser.CoreWebView2 != null)
            {
                string css = "body { overflow-x: auto; }";
                string script = "var style = document.createElement('style'); style.innerHTML = `" + css + "`; document.head.appendChild(style);";
                await _browser.CoreWebView2.ExecuteScriptAsync(script);
            }
        }

        /// <summary>
        /// Adds a new WebView2, creates its environment with a cache folder under the application
        /// folder and hooks DOMContentLoaded. That handler routes each load to one of three cases:
        /// a pending extraction, an editor page, or an expanded read-only page. A page queued in
        /// _navigatingTo is loaded last, with _extracting set.
        /// </summary>
        private async Task CreateBrowserAsync()
        {
            _browser = new WebView2();
            _browser.VerticalAlignment = VerticalAlignment.Stretch;
            _browser.HorizontalAlignment = HorizontalAlignment.Stretch;
            edgeContainer.Children.Add(_browser);

            string cacheFolder = Util.MyFolder() + "/cache";

            var environment = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, cacheFolder);

            if (_browser != null)
            {
                await _browser.EnsureCoreWebView2Async(environment);
            }

            if (_browser != null)
            {
                _browser.CoreWebView2.DOMContentLoaded += (sender, args) =>
                {
                    // The flag is cleared first, so only this one load is treated as an extraction
                    // and later loads take the normal path.
                    if (_extracting)
                    {
                        _extracting = false;
                        ExtractAndSaveText();
                        return;
                    }

                    _emailTop.IsCancelButtonVisible();

                    if (_emailTop._compose || _emailTop._reply || _editMode)
                    {
                        // After the content is pushed, _editMode is cleared, so a later read-only
                        // load is not treated as an editor unless the header is still in compose
                        // or reply mode.
                        _LoadContent4Editing();
                        _editMode = false;
                        return;
                    }

                    // Only an expanded view, whose tooltip contains "Close", is fitted to its
                    // content.
                    if (_emailTop.BookButton.ToolTip.ToString().IndexOf("Close") > -1)
                    {
                        SizeToContentSoon();
                    }
                };
            }

            if (!string.IsNullOrEmpty(_navigatingTo))
            {
                _extracting = true;
                WV2Helper.Navigate2(_browser, _navigatingTo);
                _navigatingTo = string.Empty;
                InjectCSSForScrolling();
            }

            // Applies the stored font size, if it is in range, once the browser exists.
            _SetFont();
        }

        /// <summary>
        /// Compose pages use the Quill page's getPlainTextContent, and an empty, one-character or
        /// "null" result becomes an empty string. Other pages read TinyMCE's text. Either way the
        /// returned value is the JSON-encoded script result, quotes included.
        /// </summary>
        private async Task<string> GetBrowserText()
        {
            string script;
            if (_emailTop._compose)
            {
                script = "getPlainTextContent();";
                string text = await _browser.ExecuteScriptAsync(script);

                if (text != null && text.Length > 1 && !text.Equals("null"))
                {
                    return text;
                }
                return string.Empty;
            }

            script = "tinymce.activeEditor.getContent({ format: 'text' })";
            return await _browser.ExecuteScriptAsync(script);
        }

        /// <summary>
        /// Reads the HTML through the WV2Helper reader for the editor in use: Quill for a compose,
        /// TinyMCE otherwise.
        /// </summary>
        private async Task<string> GetBrowserContent()
        {
            string content;
            if (_emailTop._compose)
            {
                content = await WV2Helper.GetQuillContent(_browser, _pkee);
            }
            else
            {
                content = await WV2Helper.GetTinyContent(_browser, _pkee);
            }
            return content;
        }

        /// <summary>
        /// For a read-only message, Alt+T and Alt+H switch between the text and HTML views; Alt
        /// combinations arrive as Key.System, so the real key comes from SystemKey. Ctrl+A adds a
        /// chosen file's path to the attachments, and Ctrl+O opens the message in a separate
        /// WebView2 window and collapses this view.
        /// </summary>
        protected void EmailControlKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            System.Windows.Input.Key key;
            key = e.Key == Key.System ? e.SystemKey : e.Key;

            if (Keyboard.Modifiers == ModifierKeys.Alt)
            {
                if (!_emailTop._compose && !_emailTop._reply && !_editMode)
                {
                    if (key == Key.T)
                    {
                        BrowsDocToText();
                    }
                    if (key == Key.H)
                    {
                        BrowsDocToHtml();
                    }
                }
            }

            // Ctrl combinations are read from e.Key directly, because Key.System is reported only
            // for Alt combinations.
            if (e.Key == Key.A && Keyboard.Modifiers == ModifierKeys.Control)
            {
                OpenFileDialog openFileDialog = new OpenFileDialog();
                bool? result = openFileDialog.ShowDialog();

                // A cancelled dialog returns false or null, and nothing is added.
                if (result.GetValueOrDefault())
                {
                    string selectedFilePath = openFileDialog.FileName;
                    _attachments.Add(selectedFilePath);
                }
            }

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
        /// Applies the stored size only when it lies between 8 and 22; a missing or zero value, or
        /// any value outside that range, keeps the current size.
        /// </summary>
        private void _SetFont()
        {
            double fontsize = RegistrySettings.GetDoubleValue("fontsize");
            if (fontsize == 0 || fontsize < 8 || fontsize > 22)
            {
                return;
            }
            _emailTop.SetFontSize(fontsize);
            return;
        }
    }
}
