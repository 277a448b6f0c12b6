/*
 * Hosts the mail list and drives a separate toolbar window that is kept over the main window's top
 * edge as the window moves, resizes, minimizes and maximizes. On load it applies the saved
 * background color, wires the toolbar buttons to handlers here and starts background downloads,
 * with one ReaderThread per configured account. Each reader reports mail through YouGotMail and
 * its end through ReaderFinishedEventHandler; both hop onto the UI thread before they touch the
 * counters or the list. Status text goes to the toolbar label and to a tooltip history through
 * TitleMessage. The static fields _mailbox, _address and Instance expose the current selection and
 * the window to other classes, and the window bounds are written back through RegistrySettings on close.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Wpf;

namespace SylaTra;

public partial class MainWindow : Window
{
    public static string _copyright = "Copyright (c) 2023 - 2026 RalriTro.com All rights reserved";
    /// <summary>
    /// Compared as a string against the downloaded version text in MaybeCheckVersion. Digit strings
    /// of equal length therefore order like numbers, and a larger value means a newer build.
    /// </summary>
    internal static string _currentversion = "20260207";
    /// <summary>
    /// Set only by MailboxChanged, which also toggles EmailListControl._inbox and the Inbox-only
    /// toolbar buttons to match.
    /// </summary>
    internal static string _mailbox = "Inbox";
    /// <summary>
    /// Set by EmailChanged. "-All-" is the value passed to Switch2Address when no address is
    /// chosen.
    /// </summary>
    internal static string _address = "-All-";
    /// <summary>
    /// Assigned in the constructor so that other classes and background threads can reach this
    /// window.
    /// </summary>
    internal static MainWindow Instance;
    /// <summary>
    /// Created by a field initializer, so it already exists when the constructor body calls
    /// SetVersion on its toolbar.
    /// </summary>
    internal TopBarWindow _topbarWindow = new();
    /// <summary>
    /// Replaced with a fresh list at the start of every download run in GetMailInBackground.
    /// </summary>
    private List<ReaderThread> _readerThreads = [];
    /// <summary>
    /// One-shot timer: it fires once about 5 ms after load and then stops itself.
    /// </summary>
    private readonly DispatcherTimer _afterWindowLoadTimer = new();
    /// <summary>
    /// One-shot timer that reshows the toolbar a short time after the window is maximized.
    /// </summary>
    private readonly DispatcherTimer _placeTopbarWindowTimer = new();
    /// <summary>
    /// Set from WindowState on each state change. While true, MainWindowClosing skips saving the
    /// bounds.
    /// </summary>
    private bool _mainWindowMaximized;
    private bool _mainWindowMinimized;
    /// <summary>
    /// Per-run totals: reset by GetMailInBackground, raised in YouGotMail and read for the summary
    /// in ReaderFinishedEventHandler, all on the UI thread.
    /// </summary>
    private int _totalread;
    private int _attachCount;
    /// <summary>
    /// Last bounds seen on a move or resize. They are persisted at close.
    /// </summary>
    private double _wleft, _wtop, _wheight, _wwidth;

    public MainWindow()
    {
        InitializeComponent();
        Logger.Instance.Info("myezinbox starting...");
        Instance = this;
        _topbarWindow.mainToolbar.SetVersion(_currentversion);

        // move old style api key to .1 key
        string apikey = RegistrySettings.GetStringValue("apikey");
        // The single "apikey" value is copied into slot "apikey.1" only if that slot is empty. The
        // old key is deleted in both cases, so an existing "apikey.1" value wins.
        if (!string.IsNullOrEmpty(apikey))
        {
            if (string.IsNullOrEmpty(RegistrySettings.GetStringValue("apikey.1")))
            {
                RegistrySettings.SetValue("apikey.1", apikey); // move to first api key
            }

            RegistrySettings.Delete("apikey");
        }

        // Each stored value is applied only if it lies between 1 and 4999. A saved left of 0, for
        // example, is ignored and the default position is kept.
        RegistrySettings.GetSizeLocation(out int wwidth, out int wheight, out int wleft, out int wtop);
        if (wwidth > 0 && wwidth < 5000)
        {
            Width = wwidth;
        }

        if (wheight > 0 && wheight < 5000)
        {
            Height = wheight;
        }

        if (wleft > 0 && wleft < 5000)
        {
            Left = wleft;
        }

        if (wtop > 0 && wtop < 5000)
        {
            Top = wtop;
        }

        // SizeChanged is hooked here in code, while Loaded and LocationChanged are hooked from the
        // XAML.
        SizeChanged += WindowSizeChanged;
    }

    protected void WindowLoaded(object sender, RoutedEventArgs e)
    {
        // The wait cursor stays on through the setup below and is reset to the arrow once the
        // version check is scheduled.
        Mouse.OverrideCursor = Cursors.Wait;
        _topbarWindow.mainWindow = this;
        Logger.Instance.Info("WindowLoaded");

        // background color
        string bc = SetupControl.LoadSelectedColor();
        // A null color from SetupControl leaves the control's default background in place.
        if (bc != null)
        {
            emailListControl.Background = (Brush)new BrushConverter().ConvertFromString(bc);
        }
        // The toolbar is sized and placed before it is first shown, so it appears directly over
        // the main window.
        SizeAndPlaceTopbar();
        _topbarWindow.Show();

        MailService.Initialize();
        HATHelper.CleanUpAtLaunch();

        _placeTopbarWindowTimer.Tick += PlaceTopBarWindow;

        _topbarWindow.mainToolbar.DownloadButton.Click += DownloadButtonClick;
        _topbarWindow.mainToolbar.ComposeButton.Click += ComposeButtonClick;
        _topbarWindow.mainToolbar.SettingsButton.Click += SettingsButtonClick;
        _topbarWindow.mainToolbar.AddressButton.Click += AddressButtonClick;
        _topbarWindow.mainToolbar.FilterButton.Click += FilterButtonClick;
        _topbarWindow.mainToolbar.HelpButton.Click += HelpButtonClick;

        // After about 5 ms, AfterWindowLoadEvent clears the window Icon and sets it back.
        _afterWindowLoadTimer.Tick += AfterWindowLoadEvent;
        _afterWindowLoadTimer.Interval = new TimeSpan(0, 0, 0, 0, 5);
        _afterWindowLoadTimer.Start();

        // Because the toolbar is an owned window, WPF keeps it above this window and minimizes and
        // closes it together with this window.
        _topbarWindow.Owner = this;
        // A download and the Poller start here only when the stored "email.check.minutes" value is
        // greater than 5.
        if (RegistrySettings.GetDoubleValue("email.check.minutes") > 5)
        {
            GetMailInBackground();
            Poller.Start();
        }

        MaybeCheckVersion();
        Mouse.OverrideCursor = Cursors.Arrow;

        // qualified fiunny messages
        string[] funny =
        [
            "   Ready when u are...   ",
            "   Hi   ",

            "   Good day!   ",

            "   Howdy!   ",

            "   Cool   ",
            "   Nice!   ",
            "   Your inbox awaits   ",
            "   Ready!   ",
            "   🐶   ",
            "   🐱   ",
            "   😊   "
        ];

        // The greeting is shown without adding it to the tooltip history.
        int randomIndex = new Random().Next(funny.Length);
        TitleMessage(funny[randomIndex], false, false);

        // Outside debug mode a download is requested here, unless the polling set-up above has just
        // started one.
        if (!Util.InDebugMode() && ReaderThread.threadcount < 1)
        {
            GetMailInBackground();
        }
    }

    internal void HideYourself()
    {
    }

    protected void MainWindowStateChanged(object sender, EventArgs e)
    {
        // Minimizing hides the toolbar. Maximizing also hides it and then starts the 99 ms timer,
        // whose tick places it at the screen's top-left and makes it visible again.
        if (WindowState == WindowState.Minimized)
        {
            _topbarWindow.Visibility = Visibility.Hidden;
        }

        if (WindowState == WindowState.Maximized)
        {
            _topbarWindow.Visibility = Visibility.Hidden;
            _placeTopbarWindowTimer.Interval = new TimeSpan(0, 0, 0, 0, 99);
            _placeTopbarWindowTimer.Start();
            _topbarWindow.Left = 9d;
            _topbarWindow.Top = 4d;
        }

        // Both flags are recomputed on every state change, so restoring to Normal clears them
        // both.
        _mainWindowMaximized = WindowState == WindowState.Maximized;
        _mainWindowMinimized = WindowState == WindowState.Minimized;
    }

    private void PlaceTopBarWindow(object sender, EventArgs e)
    {
        // Stopping first makes the timer one-shot. The next maximize starts it again.
        _placeTopbarWindowTimer.Stop();
        _topbarWindow.Left = 9d; // wierd, must be 9 insead of 2, supports second monitor toned down to 3
        _topbarWindow.Top = 0d;
        _topbarWindow.Visibility = Visibility.Visible;
    }

    internal void DeleteEmail(string email)
    {
        emailListControl.DeleteEmail(email);
    }

    internal void TellUser(string title, string message)
    {
        MessageBox.Show(message, title);
    }

    /// <summary>
    /// The address comes, in order, from the argument, then from the toolbar combo's current item
    /// (expected to be an EmailAddress), and otherwise stays "-All-". It is stored in _address
    /// before the list switches to it.
    /// </summary>
    internal void EmailChanged(EmailAddress selectedBox)
    {
        ComboBox box = _topbarWindow.mainToolbar.EmailSelector;
        string addr = "-All-";
        if (selectedBox != null)
        {
            addr = selectedBox.Email;
        }
        else
        {
            if (box.SelectedIndex >= 0 && box.SelectedIndex < box.Items.Count)
            {
                addr = (box.Items[box.SelectedIndex] as EmailAddress).Email;
            }
        }
        _address = addr;
        emailListControl.Switch2Address(addr);
    }

    /// <summary>
    /// The name is chosen like the address in EmailChanged. Only "Inbox" shows the Download,
    /// Compose and Filter buttons, so switching to any other box, for example "Sent", collapses all
    /// three and clears EmailListControl._inbox.
    /// </summary>
    internal void MailboxChanged(Mailbox selectedBox)
    {
        ComboBox box = _topbarWindow.mainToolbar.MailBoxSelector;
        string name = "Inbox";
        if (selectedBox != null)
        {
            name = selectedBox.Name;
        }
        else
        {
            if (box.SelectedIndex >= 0 && box.SelectedIndex < box.Items.Count)
            {
                name = (box.Items[box.SelectedIndex] as Mailbox).Name;
            }
        }
        _mailbox = name;
        if (name.Equals("Inbox"))
        {
            _topbarWindow.mainToolbar.DownloadButton.Visibility = _topbarWindow.mainToolbar.ComposeButton.Visibility = _topbarWindow.mainToolbar.FilterButton.Visibility = Visibility.Visible;
            EmailListControl._inbox = true;
        }
        else
        {
            _topbarWindow.mainToolbar.DownloadButton.Visibility = _topbarWindow.mainToolbar.ComposeButton.Visibility = _topbarWindow.mainToolbar.FilterButton.Visibility = Visibility.Collapsed;
            EmailListControl._inbox = false;
        }
        emailListControl.Switch2Box(name);
    }

    private void SizeAndPlaceTopbar()
    {
        // The toolbar sits 12 px right of and 2 px below the window origin. With a width of 1000
        // the toolbar gets 1000 - 170 = 830. Widths of 100 or less leave the toolbar width
        // unchanged, and its height is capped at 27.
        _topbarWindow.Left = Left + 12; // wierd, must be 12 insead of 9
        _topbarWindow.Top = Top + 2d;
        if (ActualWidth > 100)
        {
            _topbarWindow.Width = ActualWidth - (158 + 12);
        }
        _topbarWindow.MaxHeight = 27;
    }

    /// <summary>
    /// may be called from thread
    /// </summary>
    internal void TitleMessageThreadSafe(string msg, bool replace = false, bool tooltip = true, bool timestamp = false)
    {
        // Dispatcher.Invoke is synchronous, so the calling thread waits until the UI thread has
        // updated the label. Called from the UI thread, the work runs directly.
        Application.Current.Dispatcher.Invoke(() =>
        {
            TitleMessage(msg, replace, tooltip, timestamp);
        });
    }

    internal void Warn(string msg, string title = "Warning")
    {
        // Blocks the calling thread until the user dismisses the message box.
        Application.Current.Dispatcher.Invoke(() =>
        {
            MessageBox.Show(msg, title);
        });
    }

    /// <summary>
    /// puts a timestamp on the msg if asked... Tooltips MUST be single-threaded!!!!
    /// </summary>
    internal void TitleMessage(string msg, bool replace = false, bool tooltip = true, bool timestamp = false)
    {
        // The message is trimmed and padded with three spaces on each side. "Hi" without a
        // timestamp becomes "   Hi   "; with a timestamp the Util.HHMMSSTimeStamp value goes
        // before the text inside the padding.
        string ts = Util.HHMMSSTimeStamp();
        msg = msg.Trim();
        msg = (timestamp ? ($"   {ts} {msg}   ") : ("   " + msg + "   "));
        _topbarWindow.mainToolbar.StatusLabel.Content = msg;
        if (tooltip)
        {
            Stack(msg, replace);
        }
    }

    /// <summary>
    /// The tooltip holds the status history, newest line first, and it must already have a value
    /// because ToString is called on it. Without replace the new message is put on top. With
    /// replace only the new message and the last (oldest) line are kept, so "B\nA" replaced with C
    /// becomes "C\nA".
    /// </summary>
    private void Stack(string msg, bool replace)
    {
        string stack = _topbarWindow.mainToolbar.MainLabel.ToolTip.ToString();
        if (replace)
        {
            string[] lines = stack.Split('\n');
            if (lines.Length > 0)
            {
                _topbarWindow.mainToolbar.MainLabel.ToolTip = msg + "\n" + lines[lines.Length - 1];
            }
            else
            {
                _topbarWindow.mainToolbar.MainLabel.ToolTip = msg;
            }
        }
        else
        {
            _topbarWindow.mainToolbar.MainLabel.ToolTip = msg + "\n" + stack;
        }
    }

    internal void OpenLog()
    {
        // The log is shown as a file URI in a WebView2 window through OpenUri.
        string path = Logger.Path();
        Uri uri = new("file://" + path);
        OpenUri(uri);
    }

    internal void OpenUri(Uri uri)
    {
        // Every call opens a new non-modal 800x900 window holding a WebView2 pointed at the URI.
        // Nothing keeps track of these windows.
        Window w = new()
        {
            Width = 800d,
            Height = 900d
        };
        WebView2 wv = new()
        {
            Source = uri
        };
        w.Content = wv;
        w.Show();
    }

    protected void FilterButtonClick(object sender, RoutedEventArgs e)
    {
        emailListControl.ShowFilter();
    }

    protected void AddressButtonClick(object sender, RoutedEventArgs e)
    {
        // At most one addresses window: a second click is ignored while AddressesWindow.Instance
        // is set.
        if (AddressesWindow.Instance != null)
        {
            return;
        }

        AddressesWindow w = new();
        w.Show();
        // showing it modal does not work, it stays behind the TopbarWindow
    }

    protected void SettingsButtonClick(object sender, RoutedEventArgs e)
    {
        // An existing settings window is brought back through ShowYourself instead of opening a
        // second one.
        if (SettingsWindow.Instance != null)
        {
            SettingsWindow.Instance.ShowYourself();
        }
        else
        {
            SettingsWindow w = new();
            w.Show();
        }
    }

    protected void AfterWindowLoadEvent(object sender, EventArgs e)
    {
        // Stops the timer so the icon reset runs only once.
        _afterWindowLoadTimer.Stop();
        ImageSource icon = Icon;
        Icon = null;
        Icon = icon;
    }

    protected void HelpButtonClick(object sender, RoutedEventArgs e)
    {
        Uri uri = new("https://RalriTro.com/myezinbox/help.html");
        OpenUri(uri);
    }

    protected void ComposeButtonClick(object sender, RoutedEventArgs e)
    {
        emailListControl.Compose(); // for new mail
    }

    protected void DownloadButtonClick(object sender, RoutedEventArgs e)
    {
        // don't try more downloads if already downloading!!!
        if (ReaderThread.threadcount < 1)
        {
            // threadcount is set at the start of each run. A new run starts only when it has
            // dropped to zero or below.
            GetMailInBackground();
        }
    }

    internal void GetMailInBackground()
    {
        // The lock is on this window, so calls that go through it run one at a time.
        lock (this)
        {
            _totalread = 0;
            _attachCount = 0;
            _readerThreads = [];
            // Accounts come from RegistrySettings.Accounts. With no accounts the method returns before the
            // button is disabled or any status is shown.
            List<Account> accounts = RegistrySettings.Accounts();
            if (accounts.Count == 0)
            {
                return;
            }
            _topbarWindow.mainToolbar.DownloadButton.IsEnabled = false;
            TitleMessageThreadSafe("   Download'in...    ");

            _ = new EmailsTable();

            // threadcount starts at the number of accounts and is lowered for each skipped one, so
            // it counts the readers actually started. With three accounts and one skipped it is 2.
            ReaderThread.threadcount = accounts.Count;
            foreach (Account k in accounts)
            {
                // An account whose address contains this host name is never read from, and the
                // count is lowered so that completion can still reach zero.
                if (k.email.ToLower().IndexOf("smtp-brevo.com") >= 0)
                {
                    ReaderThread.threadcount--; // don't read from smtp-brevo.com
                    continue;
                }
                ReaderThread rt = new();
                _readerThreads.Add(rt);
                rt.ReaderFinishedEvent += ReaderFinishedEventHandler;
                // The reader is given the row id of the newest stored Inbox mail for that account,
                // or null when there is none, and starts reading from there.
                int? maxid = MaxRowId(k.email, "Inbox");
                rt.run(k.email, k.password, maxid, false);
            }
            _topbarWindow.mainToolbar.DownloadButton.IsEnabled = true;
        }
    }

    internal void ReaderFinishedEventHandler(object sender, EventArgs e)
    {
        // Raised from the reader's thread, so all list and status work is marshalled to the UI
        // thread.
        ReaderThread rt = (ReaderThread)sender;
        Application.Current.Dispatcher.Invoke(() =>
        {
            // Loads into the list only this account's rows that are newer than the reader's
            // lastrowid. Fonts and sizes are reapplied when a row was loaded here or when
            // YouGotMail already added mail to the list during this run.
            int numloaded = EmailListControl.Instance.LoadNewlyDownloadedEmails(rt.email, rt.lastrowid, "Inbox");
            if (numloaded > 0 || _totalread > 0)
            {
                InitFonts();
                OptimizeSizesAfterDelay(50); // optimize after header text is set
            }

            // While threadcount is still positive, only this account's rows are loaded. The run
            // summary is shown once it has dropped to zero or below.
            if (ReaderThread.threadcount > 0)
            {
                return;
            }

            if (_totalread == 0)
            {
                Random random = new();

                string[] messages =
                [
                    "   Nada...   ",
                    "   Zilch...   ",
                    "   No email 4u!   ",
                    "   Noth'in...   ",
                    "   Zippo...   ",
                    "   Too soon...   ",
                    "   Foobar!   ",
                    "   😕   "
                ];

                int randomIndex = random.Next(messages.Length);
                TitleMessage(messages[randomIndex]);

            }
            else
            {
                // With, say, 4 mails and 2 attachments the status reads "Retrieved 4 email(s) with
                // 2 attachment(s) saved to Downloads".
                if (_attachCount > 0)
                {
                    TitleMessage("   Retrieved " + _totalread + " email(s) with " + _attachCount + " attachment(s) saved to Downloads   ");
                }
                else
                {
                    TitleMessage("   Retrieved " + _totalread + " email(s)   ");
                }
            }
        });
    }

    void OptimizeSizesAfterDelay(int ms = 50)
    {
        // System.Timers.Timer fires on a thread-pool thread. The timer stops itself on the first
        // tick, and the sizing is sent through the Dispatcher because the control belongs to the
        // UI thread.
        System.Timers.Timer timer = new(ms);
        timer.Elapsed += async (sender, args) =>
        {
            timer.Stop();
            await Dispatcher.Invoke(async () =>
            {
                emailListControl.OptimizeSizes();
            });

            // The client id request is started without being awaited, so a failure there does not
            // affect the resize.
            _ = ClientIdProvider.GetClientIdAsync();
        };
        timer.Start();
    }

    private void MaybeCheckVersion()
    {
        // check and display version warning once a week
        double last = RegistrySettings.GetDoubleValue("versioncheck");
        // The first run only stores the current time. After that a check happens at most once per
        // 604800 seconds: with last = 1000 and now = 600000, diff = 599000 is less than a week, so
        // the method returns.
        long now = Util.date2Unix(DateTime.Now);
        if (last == 0)
        {
            RegistrySettings.SetValue("versioncheck", (double)now);
            return;
        }
        double diff = now - last;
        int week = 7 * 24 * 60 * 60;
        if (diff < week)
        {
            return;
        }
        // The timestamp is stored before the check runs, so a failed check is not retried until a
        // week has passed.
        RegistrySettings.SetValue("versioncheck", (double)now);

        // delay to not interfere with start
        Logger.Instance.Info("Check version...");
        // The request runs 90 s later on a timer thread. That is why the result is reported
        // through TitleMessageThreadSafe, and why errors are only logged.
        System.Timers.Timer timer = new(90_000);
        // animation is running here => wrap async check in lambda and interate in GUI thread
        timer.Elapsed += async (sender, args) =>
        {
            timer.Stop();
            try
            {
                string versionobject = await Httper.GetAsync("http://RalriTro.com/sylatra/version.txt");
                if (_currentversion.CompareTo(versionobject.ToString().Trim()) < 0)
                {
                    TitleMessageThreadSafe("   Visit RalriTro.com to download new version " + versionobject + "   ", false, false, false);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("failed to get last version " + ex);
            }
        };
        timer.Start();
    }

    internal void StartReading(string email)
    {
        // Safe to call from a reader thread: the cursor change is marshalled to the UI thread.
        Application.Current.Dispatcher.Invoke(() =>
        {
            Mouse.OverrideCursor = Cursors.Wait;
        });
    }

    internal void WindowSizeChanged(object sender, SizeChangedEventArgs e_not_used)
    {
        // The list is always told about the resize. The saved bounds and the toolbar position are
        // updated only while Left is not 0.
        emailListControl.WindowSizeChanged();
        if (this == null || Left == 0)
        {
            return;
        }
        _wleft = Left; _wtop = Top; _wheight = ActualHeight; _wwidth = ActualWidth;
        SizeAndPlaceTopbar();
    }

    internal bool SendMail(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }
        // The sender is "compose.default" if it is set, otherwise the first configured account.
        // With neither, the user is told and false is returned.
        string email = RegistrySettings.GetStringValue("compose.default");
        if (email == null)
        {
            List<Account> accounts = RegistrySettings.Accounts();
            if (accounts.Count > 0)
            {
                email = accounts[0].email;
            }
        }

        if (email == null)
        {
            _ = MessageBox.Show("You haven't added your email address - unable to send feedback. Or manually send to myezinbox@RalriTro.com",
                    "Oops");
            return false;
        }
        // Without a stored password the method returns false with no message.
        string password = PassMan.Get(email);
        if (password == null)
        {
            return false;
        }
        // The feedback is sent on the UI thread, and true is returned once SendFeedback has been
        // called.
        Application.Current.Dispatcher.Invoke(() =>
        {
            MailService.SendFeedback("myezinbox Feedback", text, email, password);
            TitleMessage("Feedback is on it's way...", false, false);
        });
        return true;
    }


    internal bool SendMail(PkeeMail mail)
    {
        // On failure nothing is changed. Only a successful send marks the mail as sent, adds it to
        // the sent list and updates the status.
        if (!MailService.SendEmail(mail))
        {
            return false;
        }
        mail.sent = true;
        emailListControl.AddSent(mail);
        TitleMessageThreadSafe("Email sent", false, false);
        return true;
    }

    public void Reauth(string address)
    {
        // Invoke blocks the calling thread until the user closes the authorization prompt.
        Application.Current.Dispatcher.Invoke(() =>
        {
            TitleMessage(address);
            _ = MessageBox.Show("Please authorize: " + address, "Google requires reauthorization for email " + address + ", because Google");
        });
    }

    public void YouGotMail(PkeeMail email)
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            // The counters rise only for mail that EmailProcessor.YouGotMail accepts. Updating
            // them on the UI thread keeps them in step with the summary read in
            // ReaderFinishedEventHandler.
            if (EmailProcessor.YouGotMail(email))
            {
                _totalread++;
                _attachCount += email.attachments.Count;
            }
        });
    }

    /// <summary>
    /// Returns the row id only when exactly one newest row is found. Otherwise it returns null, and
    /// the reader gets no starting row id.
    /// </summary>
    internal int? MaxRowId(string address, string folder)
    {
        List<PkeeMail> result = new EmailsTable().GetLastReceivedBy(address, folder);
        return result.Count == 1 ? result[0].rowid : null;
    }

    protected void WindowLocationChanged(object sender, EventArgs e)
    {
        // A window whose Left is exactly 0 leaves the saved bounds unchanged, as in
        // WindowSizeChanged.
        if (this == null || Left == 0)
        {
            return;
        }

        _wleft = Left; _wtop = Top; _wheight = ActualHeight; _wwidth = ActualWidth;
        SizeAndPlaceTopbar();
    }

    protected void MainWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // Bounds are saved only when they were recorded and the window is not maximized, so a
        // maximized close keeps the previous normal size.
        if ((_wwidth > -1) && (_wheight > 1) && (!_mainWindowMaximized))
        {
            RegistrySettings.SaveSizeLocation((int)_wwidth, (int)_wheight, (int)_wleft, (int)_wtop);
        }
        // Exiting the process also ends the toolbar window, any open viewers and the reader
        // threads.
        Environment.Exit(0); // destroys all windows
    }

    internal void SetCursor(bool wait)
    {
        if (wait)
        {
            Mouse.OverrideCursor = Cursors.Wait;
        }
        else
        {
            Mouse.OverrideCursor = Cursors.Arrow;
        }
    }

    internal void TopbarMouseMove(object sender, MouseEventArgs e)
    {
        // DragMove is called only while the left button is held and only on the UI thread, because
        // WPF refuses it otherwise. Dragging the toolbar therefore moves the main window.
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            try
            {
                if (Dispatcher.CheckAccess())
                {
                    DragMove();
                }
            }
            catch (Exception ex)
            {
                _ = MessageBox.Show("what the heck drag move????? " + ex);
                Console.WriteLine("DragMove() " + ex);
            }
        }

        base.OnMouseMove(e);
    }

    internal void SetFontSize(double fontsize)
    {
        emailListControl.SetFontSize(fontsize);
    }

    internal void InitFonts()
    {
        // Only stored sizes from 8 to 22 are applied. A value of 0 or 24 leaves the current font
        // size unchanged.
        double fontsize = RegistrySettings.GetDoubleValue("fontsize");
        if ((fontsize == 0) || (fontsize < 8d) || (fontsize > 22d))
        {
            return;
        }

        emailListControl.SetFontSize(fontsize);
    }

    internal async void MainWindowKeyDown(object sender, KeyEventArgs e)
    {
        // Alt combinations arrive as Key.System with the real key in SystemKey.
        Key k = e.Key == Key.System ? e.SystemKey : e.Key; // lol, we're using ALT as modifer, I still think it sucks that this isn't 'D' automatically

        // ctrl+Z
        if (e.Key is Key.Z && Keyboard.Modifiers is ModifierKeys.Control)
        {
            e.Handled = true;
        }
        // ctrl+A
        if (e.Key is Key.A && Keyboard.Modifiers is ModifierKeys.Control)
        {
            // address
            _topbarWindow.mainToolbar.AddressButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            e.Handled = true;
        }// ctrl+D
        if (e.Key is Key.D && Keyboard.Modifiers is ModifierKeys.Control)
        {
            // download
            _topbarWindow.mainToolbar.DownloadButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            e.Handled = true;
        }
        // ctrl+L opens the log
        if (e.Key is Key.L && Keyboard.Modifiers is ModifierKeys.Control)
        {
            OpenLog();
        }
        // ctrl+N
        if (e.Key is Key.N && Keyboard.Modifiers is ModifierKeys.Control)
        {
            // compose
            _topbarWindow.mainToolbar.ComposeButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }
        // ctrl+S
        if (e.Key is Key.S && Keyboard.Modifiers is ModifierKeys.Control)
        {
            _topbarWindow.mainToolbar.SettingsButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            e.Handled = true;
        }
        // ctrl+H
        if (e.Key is Key.H && Keyboard.Modifiers is ModifierKeys.Control)
        {
            _topbarWindow.mainToolbar.HelpButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            e.Handled = true;
        }
        // ctrl+F
        if (e.Key is Key.F && Keyboard.Modifiers is ModifierKeys.Control)
        {
            _topbarWindow.mainToolbar.FilterButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            e.Handled = true;
        }
    }

    internal bool AuthorizeOutlook(string email)
    {
        // Runs an empty action on the UI thread and always returns false.
        Dispatcher.Invoke(() =>
        {
        });

        return false;
    }
}

/// <summary>
/// Server settings for one mail provider, keyed by the address suffix. The defaults are IMAP port
/// 993, SMTP port 587 and a "Spam" folder name, and the constructor overwrites every one of them.
/// </summary>
internal class EmailServiceParams
{
    public string suffix { get; set; } = string.Empty;
    public string imap { get; set; } = string.Empty;
    public int imap_port { get; set; } = 993;
    public string smtp { get; set; } = string.Empty;
    public int smtp_port { get; set; } = 587;
    public string spam { get; set; } = "Spam";

    public EmailServiceParams(string suffix, string imap, int imap_port, string smtp, int smtp_port = 587, string spam = "Spam")
    {
        this.suffix = suffix;
        this.imap = imap;
        this.imap_port = imap_port;
        this.smtp = smtp;
        this.smtp_port = smtp_port;
        this.spam = spam;
    }
}
