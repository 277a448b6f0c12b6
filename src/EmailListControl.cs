/*
 * Keeps a stack panel of EmailView items, one per stored mail, loaded from EmailsTable for a
 * folder and for the date range in the filter control's pickers, and inserted so that dates run
 * newest first. Filtering never removes views: Switch2Address, FilterTextChanged and
 * DateRangeChanged only switch each view between visible and hidden. After views are added,
 * removed or resized, OptimizeSizes gives every row the same to/from column width, measured from
 * the visible rows. System.Timers timers fire on pool threads, so each handler passes its UI work
 * through Dispatcher.Invoke; they drive the startup fade-in, resize debouncing, delayed size
 * passes and batched loading.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace SylaTra
{
    public partial class EmailListControl : UserControl
    {
        /// <summary>
        /// Set by the constructor to the most recently constructed control, so other classes can
        /// reach it without holding a reference.
        /// </summary>
        internal static EmailListControl Instance;
        /// <summary>
        /// Resize debounce timer: WindowSizeChanged restarts it on every call, and when 50 ms pass
        /// without a restart its handler stops it and runs OptimizeSizes on the UI thread.
        /// </summary>
        System.Timers.Timer timer2 = new System.Timers.Timer(50);
        /// <summary>
        /// Fade-in timer, created in EmailListControlLoaded only when accounts exist; FadeIn stops
        /// it through this field once opacity reaches 1.
        /// </summary>
        System.Timers.Timer timer = null;
        /// <summary>
        /// Opacity added per fade tick; at 0.05 every 50 ms the control goes from 0 to 1 in about
        /// twenty ticks, roughly one second.
        /// </summary>
        float pstep = 0.05f;

        public static string _copyright = "Copyright (c) 2023 - 2025 SampleWorks.example All rights reserved";
        internal static bool _inbox = true;

        public EmailListControl()
        {
            Instance = this;
            // Starts transparent; the fade-in timer started on load raises opacity to 1.
            Opacity = 0;
            InitializeComponent();
            Logger.Instance.Info("Email List initialization...");
            Util.InDebugMode();

            // Elapsed runs on a pool thread, so the handler stops the timer and sizes the views
            // inside Dispatcher.Invoke on the UI thread.
            timer2.Elapsed += async (sender, args) =>
            {
                await
                 Dispatcher.Invoke(async () =>
                 {
                     timer2.Stop();
                     OptimizeSizes();
                 });
            };
        }

        #region startup

        /// <summary>
        /// Loaded handler. The filter is wired first because loading reads its date pickers. With
        /// accounts, the Inbox is loaded and a fade-in starts; with none, the settings window opens
        /// at the email address page. In both cases EmailsTable.DeleteOldDeleted runs last.
        /// </summary>
        protected void EmailListControlLoaded(object sender, RoutedEventArgs e)
        {
            ConnectFilterControl();
            List<Account> accounts = RegistrySettings.Accounts();
            // The filter stays hidden until ShowFilter toggles it.
            filtercontrol.Visibility = Visibility.Hidden;
            filtercontrol.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            filtercontrol.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
            if (accounts.Count > 0)
            {
                Logger.Instance.Info("Load emails...");
                Logger.Instance.Info("Loaded emails.");
                LoadEmailsFromDbAtStartup(accounts);
                MainWindow.Instance.ShowInTaskbar = true;
                // Stored in the field, not a local, so FadeIn can stop this timer.
                timer = new System.Timers.Timer(50);
                timer.Elapsed += (object sender, System.Timers.ElapsedEventArgs args) =>
                { 
                    FadeIn();
                };
                timer.Start();
            }
            else
            {
                SettingsWindow setup = new SettingsWindow();
                setup.Show();
                setup.OpenMyEmailAddress();
                MainWindow.Instance.ShowInTaskbar = true;
            }
            new EmailsTable().DeleteOldDeleted();
        }

        /// <summary>
        /// Each tick adds pstep to Opacity on the UI thread; once the next step would reach or pass
        /// 1, it stops the fade timer and sets Opacity to exactly 1, so float rounding never leaves
        /// it just under full.
        /// </summary>
        private async void FadeIn(bool start = false)
        {
            try
            {
                await Dispatcher.Invoke(async () =>
                {
                    if (Opacity < 1 - pstep)
                    {
                        Opacity += pstep;
                    }
                    else
                    {
                        timer.Stop();
                        Opacity = 1; 
                    }
                });
            }
            catch (Exception ex)
            {
            }
        }

        #endregion startup
        #region emails

        /// <summary>
        /// Removes every EmailView, leaving other children in place, and reloads the given folder
        /// for the pickers' date range, then reapplies the chosen account. Walking backward keeps
        /// RemoveAt from shifting indices not yet visited.
        /// </summary>
        internal void Switch2Box(string mailbox)
        {
            for (int i = _emailStack.Children.Count - 1; i >= 0 && i < _emailStack.Children.Count; i--)
            {
                if (_emailStack.Children[i].GetType() == typeof(EmailView))
                {
                    _emailStack.Children.RemoveAt(i);
                }
            }
            DateTime? from = filtercontrol._dpFrom.SelectedDate;
            List<PkeeMail> emaillist = new EmailsTable().GetAllEmails(from, filtercontrol._dpTo.SelectedDate, mailbox);
            for (int i = 0; i < emaillist.Count; i++)
            {
                // startup is true here, so no text extraction or AI call runs for reloaded mails.
                AddEmail2List(emaillist[i], true, false, mailbox);
            }
            // AddEmail2List hides by folder only, so the account selection has to be applied again
            // afterwards.
            Switch2Address(MainWindow._address);
            MainWindow.Instance.InitFonts();
            // Sized now and again 50 ms later, because OptimizeSizes reads ActualWidth, which new
            // views only get after a layout pass.
            OptimizeSizes();
            OptimizeSizesSoon();
        }

        /// <summary>
        /// Shows only the views of the current folder received by, or sent from, that account;
        /// "-All-" shows every view of the folder. Others are hidden like the filter hides them.
        /// </summary>
        internal void Switch2Address(string addr)
        {
            foreach (UIElement child in _emailStack.Children)
            {
                if (child.GetType() != typeof(EmailView))
                {
                    continue;
                }
                EmailView ec = (EmailView)child;
                // Example: with addr "a@x", a view in the shown folder is visible if received_by
                // is "a@x" or if its from address, after EmailUtil.Strip, equals "a@x"; any view
                // of another folder is hidden.
                bool result = ec._pkee.folder.Equals(MainWindow._mailbox)
                    && (addr.Equals("-All-") || ec._pkee.received_by.Equals(addr) || EmailUtil.Strip(ec._pkee.from).Equals(addr));
                ec.Visibility = result ? Visibility.Visible : Visibility.Hidden;
            }
            OptimizeSizes();
        }

        /// <summary>
        /// Adds all Inbox rows at once on the calling thread; dt, when given, replaces the From
        /// picker's date as the start. Does nothing in the designer or when there are no accounts.
        /// </summary>
        internal void LoadEmailsFromDbAtStartup(List<Account> accounts, DateTime? dt = null)
        {
            if (DesignerProperties.GetIsInDesignMode(this))
            {
                return;
            }
            if (accounts == null || accounts.Count == 0)
            {
                return;
            }
            DateTime? from = dt == null ? filtercontrol._dpFrom.SelectedDate : dt;
            DateTime? to = filtercontrol._dpTo.SelectedDate;

            List<PkeeMail> emaillist = new EmailsTable().GetAllEmails(from, to, "Inbox");
            for (int i = 0; i < emaillist.Count; i++)
            {
                AddEmail2List(emaillist[i], true, false, "Inbox");
            }
            MainWindow.Instance.InitFonts();
            OptimizeSizes();
            OptimizeSizesSoon();

            Logger.Instance.Info("Done loading emails at startup");
        }

        /// <summary>
        /// Same query as the method above, but views are added two at a time per 20 ms tick on the
        /// UI thread. Example: 7 rows take four ticks adding 2, 2, 2 and 1. After the last batch, a
        /// 5 ms one-shot timer runs a final size pass.
        /// </summary>
        internal void LoadEmailsFromDbAtStartupSlow(List<Account> accounts, DateTime? dt = null)
        {
            if (accounts == null || accounts.Count == 0)
            {
                return;
            }
            DateTime? from = dt == null ? filtercontrol._dpFrom.SelectedDate : dt;
            DateTime? to = filtercontrol._dpTo.SelectedDate;

            List<PkeeMail> rows = new EmailsTable().GetAllEmails(from, to, "Inbox");

            int i = 0, position = 0, addthismanyatatime = 2;
            System.Timers.Timer timer = new System.Timers.Timer(20);
            timer.Elapsed += async (object sender, System.Timers.ElapsedEventArgs args) =>
            {
                // Stopped at the start of each tick and restarted only while rows remain, so a new
                // tick never begins while a batch is being added.
                timer.Stop();
                i = 0;
                await Dispatcher.Invoke(async () =>
                {
                    while (i < addthismanyatatime && position < rows.Count)
                    {
                        EmailView ec = AddEmail2List(rows[position], true, false, "Inbox");
                        // Hides rows whose stored folder is not Inbox, on top of AddEmail2List
                        // hiding rows outside the shown folder.
                        if (!ec._pkee.folder.Equals("Inbox"))
                        {
                            ec.Visibility = Visibility.Hidden;
                        }
                        i++;
                        position++;
                    }
                    MainWindow.Instance.InitFonts();
                    OptimizeSizes();
                });
                Dispatcher.Invoke(() =>
                {
                    MainWindow.Instance.InitFonts();
                    OptimizeSizes();
                });
                // position carries across ticks while i is reset to 0 each tick, so every tick
                // continues where the previous one stopped.
                if (position < rows.Count)
                {
                    if (!timer.Enabled)
                    {
                        timer.Start();
                    }
                }
                else
                {
                    // A local timer that shadows the resize field; it only schedules one more font
                    // and size pass after the final batch has been laid out.
                    System.Timers.Timer timer2 = new System.Timers.Timer(5);

                    timer2.Elapsed += async (object sender, System.Timers.ElapsedEventArgs args) =>
                    {
                        timer2.Stop();
                        Dispatcher.Invoke(() =>
                        {
                            MainWindow.Instance.InitFonts();
                            OptimizeSizes();
                        });
                    };
                    timer2.Start();
                }
            };
            timer.Start();
        }

        /// <summary>
        /// Fetches this account's rows in the folder newer than lastrowid and adds those whose
        /// rowid has no view yet. Returns how many views were added, so rows already shown count
        /// zero.
        /// </summary>
        internal int LoadNewlyDownloadedEmails(string address, int? lastrowid, string folder = "Inbox")
        {
            int newones = 0;
            List<PkeeMail> emaillist = new EmailsTable().GetNewEmails(address, lastrowid, folder);
            foreach (PkeeMail mail in emaillist)
            {
                if (MaybeAdd2ListControl(mail))
                {
                    newones++;
                }
            }
            return newones;
        }

        /// <summary>
        /// Stopping and restarting on every call means OptimizeSizes runs once, 50 ms after the
        /// last size change in a burst.
        /// </summary>
        internal void WindowSizeChanged()
        {
            if (timer2.Enabled)
            {
                timer2.Stop();
                timer2.Start();
            }
            else
            {
                timer2.Start();
            }
        }

        /// <summary>
        /// One-shot 50 ms timer that lets layout measure new views before their ActualWidth values
        /// are read.
        /// </summary>
        internal void OptimizeSizesSoon()
        {
            System.Timers.Timer siztimer = new System.Timers.Timer(50);
            siztimer.Elapsed += (object sender, System.Timers.ElapsedEventArgs args)
                    =>
                    {
                        siztimer.Stop();
                        Dispatcher.Invoke(new Action(() => { OptimizeSizes(); }));
                    };
            siztimer.Start();
        }

        /// <summary>
        /// Two passes over the children. The first reads visible views only: when a view's date
        /// label, to/from box or cc stack is wider than the current maximum (starting at 10), the
        /// new maximum is taken; the to/from and cc maxima come from _toWidth() and _ccWidth(). The
        /// second pass applies the to/from width to every view, hidden ones included.
        /// </summary>
        internal void OptimizeSizes()
        {
            double maxwidth2from = 10;
            double maxwidthccstack = 10;
            double maxwidthdate = 10;
            UIElementCollection children = _emailStack.Children;
            foreach (UIElement child in children)
            {
                if (child.GetType() != typeof(EmailView))
                {
                    continue;
                }
                EmailView ev = (EmailView)child;
                if (ev.Visibility == Visibility.Hidden || ev.Visibility == Visibility.Collapsed )
                {
                    continue;
                }
                if (ev._emailTop.lbDate.ActualWidth > maxwidthdate)
                {
                    maxwidthdate = ev._emailTop.lbDate.ActualWidth;
                }
                if (ev._emailTop.tbToFromEmail.ActualWidth > maxwidth2from)
                {
                    maxwidth2from = ev._emailTop._toWidth();
                }
                if (ev._emailTop.ccStack.ActualWidth > maxwidthccstack)
                {
                    maxwidthccstack = ev._emailTop._ccWidth();
                }
            }
            // This is 30% of the control width. Example: at 800 px wide the
            // to/from column is capped at 240 px.
            double thirtyPercent = 0.3 * ActualWidth;
            // All three still at 10 means no visible view has a measured width above 10, for
            // example an empty list or one not yet laid out, so nothing is resized.
            if (maxwidth2from == 10 && maxwidthccstack == 10 && maxwidthdate == 10)
            {
                return;
            }
            // Clamped to at least 70 and then at most 30% of the control width. Example: widest
            // 300 in an 800 px control gives 240; widest 40 gives 70. Below about 233 px of
            // control width the 30% cap wins, because it is applied second.
            if (maxwidth2from < 70)
            {
                maxwidth2from = 70;
            }
            if (maxwidth2from > thirtyPercent)
            {
                maxwidth2from = thirtyPercent;
            }
            foreach (UIElement child in children)
            {
                if (child.GetType() != typeof(EmailView))
                {
                    continue;
                }
                EmailView ev = (EmailView)child;
                // Equal MinWidth and MaxWidth fix the width, so the column lines up across all
                // rows.
                ev._emailTop.tbToFromEmail.MinWidth
                    = ev._emailTop.tbToFromEmail.MaxWidth
                    = maxwidth2from;
                bool showingsave = ev._emailTop.SaveButton.Visibility == Visibility.Visible,
                   showingsend = ev._emailTop.SendButton.Visibility == Visibility.Visible;
                // Open views have their browser resized, except those showing Save or Send, the
                // compose state.
                if (ev._open && !showingsave && !showingsend)
                {
                    ev.ResizeBrowser();
                }
            }
        }

        /// <summary>
        /// Hides the view if its folder is not the shown mailbox or if hidden is set, then inserts
        /// it before the first EmailView with an earlier date. Example: existing dates 10, 8, 5 and
        /// new date 7 place it before 5. Equal dates go after the existing ones. With no older view
        /// it is appended. Returns null in the designer.
        /// </summary>
        internal EmailView AddEmail2List(PkeeMail mail, bool startup = false, bool hidden = false, string mailbox = "Inbox")
        {
            if (DesignerProperties.GetIsInDesignMode(this))
            {
                return null;
            }
            EmailView ec = new EmailView(this, -1);
            ec.SetEmail(mail);
            if (!mail.folder.Equals(MainWindow._mailbox))
            {
                hidden = true;
            }
            if (hidden)
            {
                ec.Visibility = Visibility.Hidden;
            }
            for (int i = 0; i < _emailStack.Children.Count; i++)
            {
                UIElement child = _emailStack.Children[i];
                if (child != null && child is EmailView)
                {
                    if ((child as EmailView)?._pkee.date < ec._pkee.date)
                    {
                        _emailStack.Children.Insert(i, ec);
                        // Text extraction and the AI call run only for mails added after startup
                        // that are neither flagged ai nor sent.
                        if (!ec._pkee.ai && !ec._pkee.sent && !startup)
                        {
                            ec.MaybeExtractTextMaybeInvokeAI();
                        }
                        return ec;
                    }
                }
            }
            if (!ec._pkee.ai && !ec._pkee.sent && !startup)
            {
                ec.MaybeExtractTextMaybeInvokeAI();
            }
            _emailStack.Children.Add(ec);
            return ec;
        }
        #endregion emails

        #region compose

        /// <summary>
        /// A null reply opens a blank compose window; otherwise the window is set up from that mail
        /// as a reply, or as a forward when forward is true. Focus goes to the recipient box.
        /// </summary>
        internal void Compose(PkeeMail reply = null, bool forward = false)
        {
            ComposeWindow composewindow = new ComposeWindow();
            composewindow.Show();
            composewindow.InitView(reply, forward);
            composewindow._emailView._emailTop.tbToFromEmail.Focus();
        }
        #endregion compose

        #region scrolling
        /// <summary>
        /// First brings into view the view after the target, then, 2 ms later, the target itself;
        /// if the target is the last view, the list scrolls to the bottom.
        /// </summary>
        internal async void _scrollTo(EmailView ec)
        {
            ScrollToReverse(ec);
            await Task.Delay(TimeSpan.FromMilliseconds(2));
            if (ScrollToRight(ec))
            {
                _emailScrollViewer.ScrollToBottom();
            }
        }

        /// <summary>
        /// Brings into view the top part of the first EmailView after the target; nothing moves if
        /// the target is last or not in the stack.
        /// </summary>
        void ScrollToReverse(EmailView target)
        {
            bool found = false;
            foreach (UIElement child in _emailStack.Children)
            {
                if(child.GetType() != typeof(EmailView))
                {
                    continue;
                }
                EmailView ev = (EmailView)child;
                if (found)
                {
                    ev._emailTop.BringIntoView();
                    return;
                }
                if (ev.Equals(target))
                {
                    found = true;
                }
            }
        }

        /// <summary>
        /// Brings the target into view and returns true when it is the last EmailView: c counts
        /// views and f holds the target's 1-based position. With no views both are 0, which also
        /// returns true; an absent target among views leaves f at 0, which returns false.
        /// </summary>
        bool ScrollToRight(EmailView target)
        {
            int c = 0,f = 0;
            foreach (UIElement child in _emailStack.Children)
            {
                if (child.GetType() != typeof(EmailView))
                {
                    continue;
                }
                c++;
                EmailView ev = (EmailView)child;
                if (ev.Equals(target))
                {
                    ev._emailTop.BringIntoView();
                    f = c;
                }
            }
            return f == c;
        }
        #endregion scrolling

        #region filter

        /// <summary>
        /// Gives the filter a reference back to this list and makes each of its four text boxes
        /// refilter on every change.
        /// </summary>
        private void ConnectFilterControl()
        {
            filtercontrol.emaillist = this;
            filtercontrol.days1.Click += new RoutedEventHandler(DaysClick);
            filtercontrol.fromTextbox.TextChanged += new TextChangedEventHandler(FilterTextChanged);
            filtercontrol.toTextbox.TextChanged += new TextChangedEventHandler(FilterTextChanged);
            filtercontrol.subjectTextbox.TextChanged += new TextChangedEventHandler(FilterTextChanged);
            filtercontrol.bodyTextbox.TextChanged += new TextChangedEventHandler(FilterTextChanged);
        }

        /// <summary>
        /// Re-evaluates every view against all four boxes and shows it only if each one matches;
        /// visibility is set from these boxes alone.
        /// </summary>
        protected void FilterTextChanged(object sender, TextChangedEventArgs e)
        {
            foreach (UIElement child in _emailStack.Children)
            {
                if (child.GetType() != typeof(EmailView))
                {
                    continue;
                }
                EmailView ec = (EmailView)child;
                bool result = ContainsForFilter(filtercontrol.fromTextbox.Text, ec._pkee.from)
                    && ContainsForFilter(filtercontrol.toTextbox.Text, ec._pkee.to)
                    && ContainsForFilter(filtercontrol.subjectTextbox.Text, ec._pkee.subject)
                    && ContainsForFilter(filtercontrol.bodyTextbox.Text, ec._pkee.html);
                  ec.Visibility  = result ? Visibility.Visible : Visibility.Hidden;
            }
        }

        /// <summary>
        /// Case-insensitive word match: every space-separated word must occur in body. Example:
        /// "Foo bar" matches "a bar of foo". Empty keywords match anything, and a double space
        /// yields an empty word, which Contains always finds.
        /// </summary>
        private bool ContainsForFilter(string keywords, string body)
        {
            if (keywords.Length == 0)
            {
                return true;
            }
            string[] split = keywords.ToLower().Split(' ');
            string bod = body.ToLower();
            foreach (string one in split)
            {
                if (!bod.Contains(one))
                {
                    return false;
                }
            }
            return true;
        }

        protected void DaysClick(object sender, RoutedEventArgs e)
        {
        }
        #endregion filter

        /// <summary>
        /// Skips mails that already have a view with the same rowid, so repeated downloads add no
        /// duplicates.
        /// </summary>
        internal bool MaybeAdd2ListControl(PkeeMail mail)
        {
            if (AlreadyAddedView(mail.rowid))
            {
                return false;
            }
            AddEmail2List(mail);
            return true;
        }

        private bool AlreadyAddedView(int rowid)
        {
            foreach (UIElement child in _emailStack.Children)
            {
                if (child.GetType() != typeof(EmailView))
                {
                    continue;
                }
                EmailView ec = (EmailView)child;
                if (ec != null && ec._pkee != null && ec._pkee.rowid == rowid)
                {
                    return true;
                }
            }
            return false;
        }


        #region actions

        internal void RemoveViewFromList(EmailView ec)
        {
            _emailStack.Children.Remove(ec);
        }

        /// <summary>
        /// Removes the view and re-aligns the remaining rows.
        /// </summary>
        internal void EmailNotSent(EmailView ec)
        {
            _emailStack.Children.Remove(ec);
            OptimizeSizes();
        }

        /// <summary>
        /// Toggles the filter, scrolling to the top when it is shown.
        /// </summary>
        internal void ShowFilter()
        {
            if (filtercontrol.Visibility == Visibility.Hidden)
            {
                _emailScrollViewer.ScrollToTop();
                filtercontrol.Visibility = Visibility.Visible;
            }
            else
            {
                filtercontrol.Visibility = Visibility.Hidden;
            }
        }

        internal void CloseFilter()
        {
            filtercontrol.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Removes the view and deletes the row from the table under the mailbox now shown.
        /// </summary>
        internal void DeleteEmail(EmailView emailControl, PkeeMail mail)
        {
            _emailStack.Children.Remove(emailControl);
            new EmailsTable().Delete(mail.rowid, MainWindow._mailbox);
        }
        #endregion actions

        #region methods
        internal void _scroll2Top(EmailView ec)
        {
            _scrollTo(ec);
        }

        internal void MakeBigger(EmailView that)
        {
            // Sets a fixed Height of the current rendered height plus 400 px, so each call grows
            // the view again.
            that.Height = that.ActualHeight + 400;
        }

        internal void DateRangeChanged(DateTime? oldFrom, DateTime? newFrom, DateTime? oldTo, DateTime? newTo)
        {
            // Example: old range 1 to 31 January, new range 5 to 20 January lies inside, so views
            // outside it are hidden; a new range from 1 December is wider and reloads.
            long oldfromu = Util.date2Unix(oldFrom.Value);
            long newfromu = Util.date2Unix(newFrom.Value);
            long oldtou = Util.date2Unix(oldTo.Value);
            long newtou = Util.date2Unix(newTo.Value);
            // When the new range lies inside the old one, the views already loaded are enough, so
            // the ones outside the range are only hidden. Any wider range reloads the shown folder
            // from the database. The Value calls require all four dates to be set.
            if(newfromu >= oldfromu && newtou <= oldtou)
            {
                foreach (UIElement child in _emailStack.Children)
                {
                    if (child.GetType() != typeof(EmailView))
                    {
                        continue;
                    }
                    EmailView ec = (EmailView)child;
                    long ecu = Util.date2Unix(ec._pkee.date);
                    if (ecu < newfromu || ecu > newtou)
                    {
                        ec.Visibility = Visibility.Hidden;
                    }
                }
            }
            else
            {
                // Removes the views here; Switch2Box then finds none left to remove and reloads
                // the shown folder.
                for (int i = _emailStack.Children.Count - 1; i >= 0; i--)
                {
                    UIElement child = _emailStack.Children[i];
                    if (child.GetType() == typeof(EmailView))
                    {
                        _emailStack.Children.Remove(child);
                    }
                }
                Switch2Box(MainWindow._mailbox);
            }
        }

        /// <summary>
        /// Removes every view received by this address, walking backward so removal does not skip
        /// children.
        /// </summary>
        internal void DeleteEmail(string email)
        {
            for (int i = _emailStack.Children.Count - 1; i >= 0; i--)
            {
                UIElement child = _emailStack.Children[i];
                if (child.GetType() != typeof(EmailView))
                {
                    continue;
                }
                if ((child as EmailView)._pkee.received_by == email)
                {
                    _emailStack.Children.Remove(child);
                }
            }
        }

        internal void AddSent(PkeeMail mail)
        {
            // Dispatcher.Invoke lets callers on any thread add the mail; startup is true, so no
            // text extraction or AI call runs.
            Dispatcher.Invoke(new Action(() =>
            {
                AddEmail2List(mail, true);
            }));
        }

        /// <summary>
        /// Applies the size to each EmailView, AddressBookControl and FilterControl child; other
        /// children keep their size.
        /// </summary>
        internal void SetFontSize(double fontsize)
        {
            foreach (UIElement child in _emailStack.Children)
            {
                if (child.GetType() == typeof(EmailView))
                {
                    (child as EmailView).SetFontSize(fontsize);
                }
                else if (child.GetType() == typeof(AddressBookControl))
                {
                    (child as AddressBookControl).FontSize = fontsize;
                }
                else if (child.GetType() == typeof(FilterControl))
                {
                    (child as FilterControl).FontSize = fontsize;
                }
            }
        }
        #endregion methods
    }
}
