/*
 * Drives the header strip of one email view in WPF: the sender or recipient line, the subject, the
 * date and the action buttons. SetupTop fills the header from a PkeeMail, Compose turns it into an
 * editable new-mail or reply form, and ViewClick, Editing and EndEditing swap button sets as the
 * body is opened, edited or closed. The _compose and _reply flags, plus the Save and Cancel
 * buttons' visibility, tell the hover handlers when to leave buttons alone. _getTo turns the To or
 * CC box into a comma-joined address list, and SubjectTrimmer strips padding from the subject on
 * the UI thread after a short timer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Timers;
using Timer = System.Timers.Timer;

namespace SylaTra
{
    public partial class EmailTop : UserControl
    {
        /// <summary>
        /// Set by Compose when no mail is passed; while true the hover handlers do not show or hide
        /// any buttons.
        /// </summary>
        internal bool _compose = false;
        /// <summary>
        /// Set by Compose when a mail is passed; blocks the hover handlers the same way _compose
        /// does.
        /// </summary>
        internal bool _reply = false;
        /// <summary>
        /// The mail currently shown; set by SetupTop or by Compose in reply mode, and read by
        /// ViewClick.
        /// </summary>
        private PkeeMail _mail;
        /// <summary>
        /// Whether the body is open; decides which book image SwapButtonImage picks and keeps the
        /// book button shown in MyMouseLeave.
        /// </summary>
        internal bool _open = false;

        public EmailTop()
        {
            InitializeComponent();
            // Hidden keeps the element's layout space and Collapsed gives it up, so the book and
            // delete slots stay reserved while the other controls take no room until a mode shows
            // them.
            lbTo.Visibility = subjectLabel.Visibility = fromPanel.Visibility = Visibility.Collapsed;
            AIFlag.Visibility = Visibility.Collapsed;
            BookButton.Visibility = Visibility.Hidden;
            Util.InDebugMode();
            DeleteButton.Visibility = Visibility.Hidden;
            ccStack.Visibility = SendButton.Visibility = ReplyButton.Visibility = AIButton.Visibility = EditButton.Visibility = SaveButton.Visibility = CancelButton.Visibility = Visibility.Collapsed;
            ReReadAccounts(false);
        }

        /// <summary>
        /// Fills the sender combo with one Mailbox per account email, in the order RegistrySettings
        /// returns them, and selects the first.
        /// </summary>
        internal void ReReadAccounts(bool reread)
        {
            List<Account> accounts = RegistrySettings.Accounts();
            List<Mailbox> addys = new List<Mailbox>();
            foreach (Account k in accounts)
            {
                addys.Add(new Mailbox { Name = k.email });
            }
            FromComboBox.ItemsSource = addys;
            FromComboBox.SelectedIndex = 0;
        }

        protected void MyMouseEnter(object sender, MouseEventArgs e)
        {
            // Either Save or Cancel being visible counts as editing here; MyMouseLeave checks only
            // Save.
            bool editing = SaveButton.Visibility == Visibility.Visible || CancelButton.Visibility == Visibility.Visible;
            if (_compose || editing || _reply)
            {
                return;
            }
            if (!editing && !_compose && !_reply)
            {
                DeleteButton.Visibility = Visibility.Visible;
            }

            BookButton.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// When the body is open the book stays visible; otherwise leaving the header hides both
        /// the book and delete buttons again.
        /// </summary>
        protected void MyMouseLeave(object sender, MouseEventArgs e)
        {
            bool editing = SaveButton.Visibility == Visibility.Visible;
            if (_compose || editing || _reply)
            {
                return;
            }
            BookButton.Visibility = Visibility.Visible;
            if (!_open)
            {
                BookButton.Visibility = Visibility.Hidden;
                DeleteButton.Visibility = Visibility.Hidden;
            }
        }

        protected void DeleteCommandExecuted(object sender, ExecutedRoutedEventArgs e)
        {
        }

        /// <summary>
        /// The forward flag skips the whole address and tooltip setup for unsent mail, and compose
        /// only clears the tooltip, so the address line keeps whatever text it had.
        /// </summary>
        internal void SetupTop(PkeeMail mail, bool compose = false, bool forward = false)
        {
            // In the designer there is no real mail or main window to read, so nothing is filled
            // in.
            if (DesignerProperties.GetIsInDesignMode(this))
            {
                return;
            }
            _mail = mail;
            _tbSubject.Text = mail.subject;
            // "hh:mm tt" is a 12-hour clock with AM/PM, so 15:05 shows as "03:05 PM" after the
            // short date.
            lbDate.Content = mail.date.ToShortDateString() + " " + mail.date.ToString("hh:mm tt");
            string TAB = "   ";
            string attachments = string.Empty;
            // Each non-empty attachment name becomes its own indented line, later appended to the
            // tooltip; null or empty entries are skipped.
            for (int i = 0; i < mail.attachments.Count; i++)
            {
                if (mail.attachments[i] != null && mail.attachments[i].Length > 0)
                {
                    attachments += "\n" + TAB + "Attachment: " + mail.attachments[i];
                }
            }
            if (!mail.sent)
            {
                if (!forward)
                {
                    if (compose)
                    {
                        tbToFromEmail.ToolTip = null;
                    }
                    else
                    {
                        string from = TAB + "From: " + mail.from;
                        Util.getNameEmail(mail.from, out _, out string fromEmail);
                        // The address length limit scales with the window: the width is divided by
                        // 8, cast to int, then divided by 5. A 1600-wide window gives 200 / 5 =
                        // 40; a 1000-wide one gives 25, which is raised to 32; a 4800-wide one
                        // gives 120, which drops to 52. Values from 53 to 100 are kept as is.
                        int n = (int)(MainWindow.Instance.ActualWidth / 8) / 5;
                        if (n > 100)
                        {
                            n = 52;
                        }
                        if (n < 32)
                        {
                            n = 32;
                        }
                        // The bare address from the From header is preferred; the raw header is
                        // used only when no address can be pulled out.
                        if (fromEmail == null || fromEmail.Length == 0)
                        {
                            tbToFromEmail.Text = Shorten(mail.from ?? "", n);
                        }
                        else
                        {
                            tbToFromEmail.Text = Shorten(fromEmail ?? "", n);
                        }
                        if (attachments.Length > 0)
                        {
                            // The text is cut two characters shorter before the link marker is
                            // appended, so it stays close to the n limit.
                            tbToFromEmail.Text = Shorten(tbToFromEmail.Text, n - 2) + " 🔗\uFE0F";
                        }
                        // Mail in the Sent folder shows its recipient instead, which replaces the
                        // text built above, including any attachment marker.
                        if (mail.folder.Equals("Sent"))
                        {
                            tbToFromEmail.Text = Shorten(mail.to ?? "", n);
                        }
                        if (mail.ai)
                        {
                            SetAIProcessed(false);
                        }
                        string to = mail.to;
                        string receivedBy = mail.received_by;
                        string str = EmailUtil.Strip(to);
                        string str2 = EmailUtil.Strip(receivedBy);
                        // With no To value, the received-by address takes its place, so the
                        // tooltip then shows it as "To:".
                        if (string.IsNullOrEmpty(str))
                        {
                            str = str2;
                            str2 = string.Empty;
                        }
                        string tipTo;
                        if (string.IsNullOrEmpty(str) && string.IsNullOrEmpty(str2))
                            tipTo = string.Empty;
                        else if (string.IsNullOrEmpty(str))
                            tipTo = $"{TAB}Received by: {str2}\n";
                        else if (string.IsNullOrEmpty(str2))
                            tipTo = $"{TAB}To: {str}\n";
                        else if (EmailUtil.Strip(mail.to).Equals(EmailUtil.Strip(mail.received_by)))
                            tipTo = $"{TAB}To: {mail.to}\n";
                        else
                            tipTo = $"{TAB}To: {mail.to}\n{TAB}Received by: {mail.received_by}\n";
                        tbToFromEmail.ToolTip = tipTo + from + attachments + TAB;
                    }
                }
            }
            else
            {
                // Only the name is used here; the tooltip shows the recipient's name rather than
                // the full To header.
                Util.getNameEmail(mail.to, out string name, out string email);
                tbToFromEmail.Text = Shorten(mail.to, 32);
                tbToFromEmail.ToolTip = $"{TAB}To: {name}\n{TAB}From: {mail.from}{attachments}{TAB}";
            }
            // Unread received mail gets a bold subject; ViewClick sets it back to regular when the
            // mail is opened.
            if (!mail.read && !mail.sent)
            {
                _tbSubject.FontWeight = FontWeights.Bold;
            }
        }

        /// <summary>
        /// Text shorter than max is returned whole; anything else becomes max - 3 characters plus
        /// "...", so the result is exactly max long. With max 32, a 40-character address becomes 29
        /// characters plus "...".
        /// </summary>
        private string Shorten(string text, int max)
        {
            if (text == null)
            {
                return string.Empty;
            }
            if (text.Length < max)
            {
                return text;
            }
            return text.Substring(0, max - 3) + "...";
        }

        private string Between(string str, string sep)
        {
            int num = str.IndexOf(sep);
            if (num < 0)
            {
                return str;
            }
            if (sep == "<")
            {
                sep = ">";
            }
            int num2 = str.IndexOf(sep, num + 1);
            if (num2 < 0)
            {
                return str;
            }
            return str.Substring(num + 1, num2 - num - 1);
        }

        /// <summary>
        /// A null argument starts a new message; a mail argument starts a reply and marks that mail
        /// read. Both make the address boxes editable, show Send, Cancel, AI and the CC row, and
        /// hide Edit and Delete.
        /// </summary>
        internal void Compose(PkeeMail reply)
        {
            _compose = (reply == null);
            _reply = !_compose;
            if (_reply)
            {
                _mail = reply;
                _mail.read = true;
            }
            lbTo.Content = "To:";
            lbTo.Visibility = Visibility.Visible;
            SendButton.Visibility = Visibility.Visible;
            DeleteButton.Visibility = Visibility.Collapsed;
            CancelButton.Visibility = Visibility.Visible;
            EditButton.Visibility = Visibility.Collapsed;
            AIButton.Visibility = Visibility.Visible;
            ccStack.Visibility = Visibility.Visible;
            _tbSubject.ToolTip = null;
            if (!_reply)
            {
                // Only new messages get the padded subject; replies keep their subject text as it
                // is.
                TrimSubjectSoon();
            }
            tbToCCEmail.IsReadOnly = tbToFromEmail.IsReadOnly = false;
            if (reply != null)
            {
                // In a reply the To box is prefilled with the original sender's full From header.
                tbToFromEmail.Text = reply.from;
            }
            // The thin borders mark the To, CC and subject boxes as editable fields.
            tbToCCEmail.BorderThickness = tbToFromEmail.BorderThickness = _tbSubject.BorderThickness = new Thickness(0.2);
        }

        private void TrimSubjectSoon()
        {
            var trimmer = new SubjectTrimmer(this);
            // The padding goes into the subject box now and is trimmed off about 100 ms later by
            // SubjectTrimmer, so the first layout pass sees the padded text and the user ends up
            // with the plain subject.
            string subject = " \r\n                                                                                                                                                                                                        \r\n                                            ";
            _tbSubject.Text += subject;
            trimmer.timer = new Timer(100.0);
            trimmer.timer.Elapsed += new ElapsedEventHandler(trimmer.OnTimedEvent);
            trimmer.timer.Start();
        }

        private string[] SplitAddresses(string content)
        {
            if (content.IndexOf(',') > 0)
            {
                return content.Split(',');
            }
            if (content.IndexOf(';') > 0)
            {
                return content.Split(';');
            }
            return new string[1] { content };
        }

        internal string _getTo(int whichlist, bool cancel)
        {
            string[] array;
            if (whichlist == 0)
            {
                array = SplitAddresses(tbToFromEmail.Text);
            }
            else
            {
                array = SplitAddresses(tbToCCEmail.Text);
            }
            string text = string.Empty;
            for (int i = 0; i < array.Length; i++)
            {
                if (string.IsNullOrEmpty(array[i]))
                {
                    continue;
                }
                object obj = EmailUtil.FixEmail(array[i].Trim());
                // When cancel is true, no message box is shown. Either way an entry FixEmail
                // rejects is skipped.
                if (obj == null)
                {
                    if (!cancel)
                        MessageBox.Show("Problem with email \"" + array[i].ToLower().Trim() + "\", ignorning");
                    continue;
                }
                if (text.Length > 0)
                {
                    text += ",";
                }
                text += ((obj != null) ? obj.ToString() : null);
            }
            return text;
        }

        /// <summary>
        /// true opens the view: shows Edit, Reply, AI and Delete, marks unread mail read both in
        /// memory and in the emails table by rowid, and returns true. false closes it, hides those
        /// buttons, shows the AI flag again for AI-processed mail, and returns false.
        /// </summary>
        internal bool ViewClick(bool view)
        {
            if (view)
            {
                EditButton.Visibility = ReplyButton.Visibility = AIButton.Visibility = DeleteButton.Visibility = Visibility.Visible;
                if (_mail != null && !_mail.read)
                {
                    _tbSubject.FontWeight = FontWeights.Regular;
                    _mail.read = true;
                    new EmailsTable().MarkRead(_mail.rowid);
                }
                AIFlag.Visibility = Visibility.Collapsed;
                return true;
            }
            EditButton.Visibility = ReplyButton.Visibility = AIButton.Visibility = Visibility.Collapsed;
            DeleteButton.Visibility = Visibility.Hidden;
            // Closing the view reads _mail, so SetupTop or Compose must have run first.
            if (_mail.ai)
            {
                AIFlag.Visibility = Visibility.Visible;
            }
            return false;
        }

        /// <summary>
        /// Measuring with unbounded space yields the box's natural text width; the result never
        /// drops below 52.
        /// </summary>
        internal double _toWidth()
        {
            double result = 52.0;
            tbToFromEmail.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            if (tbToFromEmail.DesiredSize.Width > result)
            {
                result = tbToFromEmail.DesiredSize.Width;
            }
            return result;
        }

        /// <summary>
        /// Same measurement as _toWidth, for the CC box, with the same 52 minimum.
        /// </summary>
        internal double _ccWidth()
        {
            double result = 52.0;
            tbToCCEmail.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            if (tbToCCEmail.DesiredSize.Width > result)
            {
                result = tbToCCEmail.DesiredSize.Width;
            }
            return result;
        }

        /// <summary>
        /// Making Save visible is also what the hover handlers take as editing, so they stop
        /// changing buttons until EndEditing hides it again.
        /// </summary>
        internal void Editing()
        {
            SaveButton.Visibility = CancelButton.Visibility = Visibility.Visible;
            ReplyButton.Visibility = EditButton.Visibility = DeleteButton.Visibility = Visibility.Collapsed;
            AIFlag.Visibility = Visibility.Collapsed;
        }

        internal bool IsCancelButtonVisible()
        {
            return CancelButton.Visibility == Visibility.Visible;
        }

        internal void EndEditing()
        {
            SaveButton.Visibility = CancelButton.Visibility = Visibility.Collapsed;
            DeleteButton.Visibility = EditButton.Visibility = ReplyButton.Visibility = AIButton.Visibility = Visibility.Visible;
        }

        public void BookButtonEnter(object sender, MouseEventArgs e)
        {
            SwapButtonImage(sender as Button, color: true);
        }

        public void BookButtonLeave(object sender, MouseEventArgs e)
        {
            SwapButtonImage(sender as Button, color: false);
        }

        public void ButtonMouseEnter(object sender, MouseEventArgs e)
        {
            SwapButtonImage(sender as Button, color: true);
        }

        public void ButtonMouseLeave(object sender, MouseEventArgs e)
        {
            SwapButtonImage(sender as Button, color: false);
        }

        /// <summary>
        /// Buttons are matched by Name. The book shows a preview of its next state: hovering while
        /// open shows the closed book, hovering while closed shows the open one, and leaving
        /// restores the image for the current state. The other buttons switch to a ".color" image
        /// on hover.
        /// </summary>
        private void SwapButtonImage(Button butt, bool color)
        {
            BitmapImage bitmap = new BitmapImage();
            bitmap.BeginInit();
            string str = (color ? ".color" : string.Empty);
            if (butt.Name.Equals(BookButton.Name))
            {
                if (_open && color || (!_open && !color))
                {
                    bitmap.UriSource = new Uri("pack://application:,,,/images/closed.book.png", UriKind.Absolute);
                }
                else
                {
                    bitmap.UriSource = new Uri("pack://application:,,,/images/open.book.png", UriKind.Absolute);
                }
                bitmap.EndInit();
                bookimage.Source = bitmap;
            }
            else if (butt.Name.Equals(ReplyButton.Name))
            {
                ChangeImage(bitmap, replyimage, "reply" + str);
            }
            else if (butt.Name.Equals(EditButton.Name))
            {
                ChangeImage(bitmap, editimage, "edit" + str);
            }
            else if (butt.Name.Equals(SendButton.Name))
            {
                ChangeImage(bitmap, sendimage, "send" + str);
            }
            else if (butt.Name.Equals(SaveButton.Name))
            {
                ChangeImage(bitmap, saveimage, "save" + str);
            }
            else if (butt.Name.Equals(CancelButton.Name))
            {
                ChangeImage(bitmap, cancelimage, "cancel" + str);
            }
            else if (butt.Name.Equals(AIButton.Name))
            {
                ChangeImage(bitmap, robotimage, "robot" + str);
            }
            else if (butt.Name.Equals(DeleteButton.Name))
            {
                ChangeImage(bitmap, trashimage, "trash" + str);
            }
        }

        /// <summary>
        /// The bitmap arrives already in BeginInit from SwapButtonImage; this sets its pack URI,
        /// ends init and assigns it to the image.
        /// </summary>
        private static void ChangeImage(BitmapImage bitmap, Image img, string image)
        {
            bitmap.UriSource = new Uri("pack://application:,,,/images/" + image + ".png", UriKind.Absolute);
            bitmap.EndInit();
            img.Source = bitmap;
        }

        /// <summary>
        /// Uses the selected account, falls back to the first listed one, and returns an empty
        /// string when the combo has no items.
        /// </summary>
        internal string From()
        {
            if (FromComboBox.SelectedItem != null)
            {
                return (FromComboBox.SelectedItem as Mailbox).Name;
            }
            foreach (Mailbox item in FromComboBox.ItemsSource)
            {
                return item.Name;
            }
            return string.Empty;
        }

        /// <summary>
        /// Selects the account matching from, ignoring case, and returns from unchanged whether or
        /// not a match was found.
        /// </summary>
        internal string FromFrom(string from)
        {
            foreach (Mailbox item in FromComboBox.ItemsSource)
            {
                if (item.Name.ToLower().Equals(from.ToLower()))
                {
                    FromComboBox.SelectedItem = item;
                    break;
                }
            }
            return from;
        }

        /// <summary>
        /// Unlike FromFrom, this compares with case-sensitive Equals and selects by index; no match
        /// leaves the selection unchanged.
        /// </summary>
        internal void SetFrom(string addr)
        {
            for (int i = 0; i < FromComboBox.Items.Count; i++)
            {
                if ((FromComboBox.Items[i] as Mailbox).Name.Equals(addr))
                {
                    FromComboBox.SelectedIndex = i;
                    break;
                }
            }
        }

        /// <summary>
        /// false only shows the flag, leaving its current color as it is.
        /// </summary>
        internal void SetAIProcessed(bool highlight)
        {
            if (highlight)
            {
                AIFlag.Foreground = Brushes.DeepSkyBlue;
            }
            AIFlag.Visibility = Visibility.Visible;
        }

        internal void SetFontSize(double fontsize)
        {
            lbDate.FontSize = _tbSubject.FontSize = (tbToFromEmail.FontSize = fontsize);
            // Setting the control's own FontSize lets child elements that have no size of their
            // own inherit it.
            base.FontSize = fontsize;
        }

        /// <summary>
        /// Holds the timer and owner for one delayed subject trim; TrimSubjectSoon creates a new
        /// one each time.
        /// </summary>
        private sealed class SubjectTrimmer
        {
            public Timer timer;
            public EmailTop owner;
            private Func<Task> trimSubject;

            public SubjectTrimmer(EmailTop owner)
            {
                this.owner = owner;
            }

            /// <summary>
            /// System.Timers.Timer raises Elapsed on a pool thread, so Stop makes it fire once and
            /// the trim is marshalled to the UI thread through the Dispatcher. Invoke with a
            /// Func&lt;Task&gt; returns the lambda's task, which is then awaited.
            /// </summary>
            internal async void OnTimedEvent(object sender, ElapsedEventArgs args)
            {
                timer.Stop();
                if (trimSubject == null)
                {
                    trimSubject = async () =>
                    {
                        // Trim removes the padding added in TrimSubjectSoon, along with any
                        // leading or trailing whitespace the user's subject had.
                        owner._tbSubject.Text = owner._tbSubject.Text.Trim();
                    };
                }
                await owner.Dispatcher.Invoke(trimSubject);
            }
        }
    }
}
