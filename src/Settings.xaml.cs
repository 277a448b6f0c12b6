using Microsoft.Win32;
using MimeKit;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;


namespace SylaTra
{
    /// <summary>
    /// Provides setup functionality for the application, including user preferences, account management, and UI
    /// customization.
    /// </summary>
    /// <remarks>SetupControl is responsible for initializing and managing configuration settings such as email
    /// accounts, display options, calendar, and API credentials. It loads user preferences from persistent storage,
    /// updates application settings based on user input, and provides UI controls for account management and settings
    /// changes. Instances of this control typically host setup and configuration interfaces, allowing users to adjust
    /// behavior and appearance to their needs. All operations related to configuration and UI updates are performed on
    /// the UI thread and are reflected immediately in the control's state.</remarks>
    public partial class SetupControl : System.Windows.Controls.UserControl, AccountActionHandler
    {
        /// <summary>
        /// Set by the constructor, so it always refers to the most recently constructed
        /// SetupControl.
        /// </summary>
        internal static SetupControl Instance;

        internal EmailListControl emailListControl { get; set; }

        protected bool wf = true;

        OpenAI gpt = null;

        /// <summary>
        /// Initializes a new instance of the SetupControl class and performs required setup for debugging.
        /// </summary>
        public SetupControl()
        {
            // Assigned before InitializeComponent, so Instance is already set while the XAML is
            // being loaded.
            SetupControl.Instance = this;

            InitializeComponent();

            Util.InDebugMode();
        }

        /// <summary>
        /// Handles the loaded event for the setup control, initializing the user interface based on the user's stored
        /// configuration and account settings.
        /// </summary>
        /// <remarks>This method populates the UI with account entries, loads user preferences, and
        /// restores advanced settings such as email check interval, selected API provider, encrypted API key, and text
        /// filters. It also manages visibility and enablement of certain controls based on stored agreements and
        /// preferences. Call this method when the setup control is first displayed to ensure all settings are properly
        /// loaded and reflected in the UI.</remarks>
        /// <param name="sender">The source of the event, typically the setup control instance.</param>
        /// <param name="e">The event data associated with the loaded event.</param>
        protected void SetupControlLoaded(object sender, RoutedEventArgs e)
        {
            SetupControl.LoadSelectedColor();

            UIElementCollection stackPanelChildren = emailAddressStack.Children;

            // Each stored account gets a row that is already authorized: its address is read-only
            // and it shows delete, encryption and default-send controls instead of the Authorize
            // button.
            foreach (Account k in RegistrySettings.Accounts())
            {
                EmailAccount ua = new EmailAccount(k);
                ua.handler = this;
                ua.Init(k);
                stackPanelChildren.Add(ua);

                ua.AuthorizeButton.Visibility = Visibility.Collapsed;
                // This chained assignment makes all four targets Visible, and v takes the same
                // value.
                Visibility v  = ua.EncryptionCheckbox.Visibility = ua.EncryptionLabel.Visibility = ua.DeleteAccountButton.Visibility = Visibility.Visible;

                ua.DeleteAccountButton.Click += this.DeleteAccount;
                // DeleteAccount reads the row back from this Tag, so the Tag must be set on every
                // row that has the Click handler.
                ua.DeleteAccountButton.Tag = ua;
                ua.addressTextbox.IsReadOnly = true;
                ua.DefaultSendEmail.Visibility = Visibility.Visible;

                Button advanced = ua.AdvancedButton;
                Grid advancedsettingsgrid1 = ua.passwordGrid;
                Grid advancedsettingsgrid2 = ua.serverGrid1;
                Grid advancedsettingsgrid3 = ua.serverGrid2;
                // The advanced and server grids stay collapsed for stored accounts. Their server
                // details are not edited here.
                ua.serverGrid3.Visibility = ua.serverGrid4.Visibility = advancedsettingsgrid3.Visibility = v = advancedsettingsgrid2.Visibility = advancedsettingsgrid1.Visibility = advanced.Visibility = Visibility.Collapsed;
            }

            // an extra one for new accounts
            EmailAccount fa = new EmailAccount();
            // The extra row at the end is where a new address is entered. Server grids stay hidden
            // until the user presses Advanced.
            fa.handler = this;
            Grid serverSettings1 = fa.serverGrid1;
            Grid serverSettings2 = fa.serverGrid2; ;
            Grid serverSettings3 = fa.serverGrid3;
            fa.serverGrid4.Visibility = Visibility.Collapsed;
            serverSettings3.Visibility = serverSettings2.Visibility = serverSettings1.Visibility = Visibility.Collapsed;
            Grid passwordGrid = fa.passwordGrid;
            fa.AdvancedButton.Visibility = passwordGrid.Visibility = Visibility.Visible;
            // Hidden rather than Collapsed, so the blank row keeps the same layout width as the
            // filled rows.
            fa.DefaultSendEmail.Visibility = Visibility.Hidden;
            Button deleteBtn = fa.DeleteAccountButton;
            fa.EncryptionCheckbox.Visibility = fa.EncryptionLabel.Visibility = deleteBtn.Visibility = Visibility.Collapsed;
            stackPanelChildren.Add(fa);

            // Load the user's text filters if present
            AIFromFilterTextbox.Text = Util.GetString(RegistrySettings.GetStringValue("aifromfilter"));
            AIToFilterTextbox.Text = Util.GetString(RegistrySettings.GetStringValue("aitofilter"));
            janAIModel.Text = Util.GetString(RegistrySettings.GetStringValue("janaimodel"));

            // Load agreement states if present
            Agree1.IsChecked = RegistrySettings.GetBoolValue("agree1", false);
            Agree2.IsChecked = RegistrySettings.GetBoolValue("agree2", false);
            Agree3.IsChecked = RegistrySettings.GetBoolValue("agree3", false);

            gptApi.IsEnabled = true;

            // The value 23 is written by ChatGptMouseDown and JanAIMouseDown. Any other stored
            // value, including none, shows the tip.
            if (RegistrySettings.GetDoubleValue("newbiemsg") != 23)
            {
                NewbieMessage.Visibility = Visibility.Visible;
            }

            // The cast truncates a stored fraction, so 4.7 is shown as 4.
            int min = (int)RegistrySettings.GetDoubleValue("email.check.minutes");
            MinutesTextbox.Text = min.ToString();
            // Subscribed only after the text is filled in, so loading the value does not run
            // validation or store it again.
            MinutesTextbox.TextChanged += this.MinutesTextboxTextChanged;

            // Provider index: 0 OpenAI, 1 DeepSeek, 2 Jan.ai, 3 OpenRouter. Index 0 is already
            // selected by the XAML.
            int selected = (int)RegistrySettings.GetDoubleValue("apiprovider");
            if(selected != 0)
            {
                _apiPicker.SelectedIndex = selected;
            }
            // Subscribed after the index is restored, so startup neither rewrites "apiprovider"
            // nor shows the selection notice. The int overload is then called directly to set up
            // the provider-specific controls.
            _apiPicker.SelectionChanged += this._apiPickerSelectionChanged;
            this._apiPickerSelectionChanged(selected);

            Codec c = new Codec("SylaTraAI" + ".apikey");
            // Each provider's key is stored encrypted under "apikey.{index}", for example
            // "apikey.3" for OpenRouter.
            string enc_key = RegistrySettings.GetStringValue($"apikey.{selected}");
            _apiKey.Password = c.Decrypt(enc_key);

            this.InitFonts();
        }

        /// <summary>
        /// Handles the deletion of an email account, including UI and backend cleanup.
        /// </summary>
        /// <param name="sender">The source of the event, expected to be a Button with a Tag referencing the EmailAccount.</param>
        /// <param name="e">The event data associated with the delete action.</param>
        protected void DeleteAccount(object sender, RoutedEventArgs e)
        {
            // The Tag holds the EmailAccount row, set when the row was built in
            // SetupControlLoaded.
            EmailAccount a = (sender as Button).Tag as EmailAccount;
            string toRemove = EmailUtil.Strip(a.addressTextbox.Text);

            // Nothing is removed unless the user confirms with Yes.
            MessageBoxResult mbr = System.Windows.MessageBox.Show("Completely remove " + toRemove + " from myezinbox?", "Please confirm", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (mbr != MessageBoxResult.Yes)
            {
                return;
            }

            // Persist deletion
            RegistrySettings.RemoveEmail(toRemove);
            new EmailsTable().DeleteAll(toRemove);
            TokenCacheHelper.Delete(toRemove);

            // Update UI
            emailAddressStack.Children.Remove(a);

            // Update other UI
            MainWindow.Instance.DeleteEmail(toRemove);

            // remove authentication
            OutlookService.RemoveTokens(toRemove);
        }

        /// <summary>
        /// Handles changes to the Minutes textbox and updates the stored email check interval.
        /// </summary>
        /// <remarks>Validates that the entered value is an integer and at least 3 minutes if
        /// not zero. A value below the minimum shows a message and is not stored; non-numeric input clears the
        /// textbox. The validated value is stored for use in email checking. 0 disables checking.</remarks>
        /// <param name="sender">The source of the event, typically the Minutes textbox control.</param>
        /// <param name="e">The event data containing information about the text change event.</param>
        protected void MinutesTextboxTextChanged(object sender, TextChangedEventArgs e)
        {
            // Allowed values are 0, which turns checking off, or 3 and above. For example "2" or
            // "-5" shows a message and leaves the previously stored interval unchanged.
            int minimum = 3;
            if (int.TryParse(MinutesTextbox.Text, out int ret))
            {
                if (ret != 0 && ret < minimum)
                {
                    MainWindow.Instance.TitleMessageThreadSafe("minimun allowed value is " + minimum.ToString(), false, false, false);
                    return;
                }
                // Valid values are stored on each keystroke, so typing "15" stores 1 only if
                // allowed. Here 1 is rejected, and then 15 is stored.
                RegistrySettings.SetValue("email.check.minutes", ret);
            }
            else
            {
                // Non-numeric text is cleared, not stored, so the stored interval keeps its last
                // valid value.
                MinutesTextbox.Text = string.Empty;
            }
        }

        /// <summary>
        /// Determines whether AI-based features are available and fully configured for use.
        /// </summary>
        /// <remarks>This method checks that all required terms have been agreed to and that an
        /// API key is present, or that a Jan.ai model has been configured.</remarks>
        /// <returns><see langword="true"/> if all AI agreements have been accepted and an API key is configured,
        /// or a Jan.ai model is set; otherwise, <see langword="false"/>.</returns>
        internal static bool AIReady()
        {
            // Path one requires all three agreements plus a key for the current provider.
            // Otherwise a configured Jan.ai model alone is enough, with no agreements needed.
            if (RegistrySettings.GetBoolValue("agree1", false) && RegistrySettings.GetBoolValue("agree2", false) && RegistrySettings.GetBoolValue("agree3", false) && HaveChatGPTApiKey())
            {
                return true;
            }

            return JanAiReady();
        }

        /// <summary>
        /// Determines whether the application is ready to interact with ChatGPT based on user agreements and API key
        /// availability.
        /// </summary>
        /// <returns><see langword="true"/> if Jan.ai is the selected provider, or all required agreements have been
        /// accepted and an API key is present; otherwise, <see langword="false"/>.</returns>
        internal static bool ChatGPTReady()
        {
            // Jan.ai, provider 2, skips the agreement and key checks entirely.
            if (RegistrySettings.GetDoubleValue("apiprovider") == 2)
            {
                return true;
            }

            if (RegistrySettings.GetBoolValue("agree1", false) == false)
            {
                return false;
            }

            if (RegistrySettings.GetBoolValue("agree2", false) == false)
            {
                return false;
            }

            // All three agreements must be set. Any missing one returns false before the key is
            // looked at.
            if(RegistrySettings.GetBoolValue("agree3", false) == false)
            {
                return false;
            }

            return HaveChatGPTApiKey();
        }

        /// <summary>
        /// Determines whether a Jan.ai model has been configured.
        /// </summary>
        /// <returns><see langword="true"/> if a Jan.ai model is present; otherwise, <see langword="false"/>.</returns>
        internal static bool JanAiReady()
        {
            // This only checks that the model name is non-empty; it does not check whether the
            // server responds.
            return !string.IsNullOrEmpty(RegistrySettings.GetStringValue("janaimodel"));
        }

        /// <summary>
        /// Handles the OpenAIKey/Website link click event and opens the platform.openai.com url.
        /// </summary>
        /// <param name="sender">The source of the event, typically the link for ChatGPT API keys.</param>
        /// <param name="e">The event data associated with the click event.</param>
        protected void OpenChatGPTLink(object sender, RoutedEventArgs e)
        {
            Navigate2("https://platform.openai.com/account/api-keys");
        }

        /// <summary>
        /// Handles the Gmail link click event and opens the Gmail setup help page.
        /// </summary>
        /// <param name="sender">The source of the event, typically a link or button for accessing Gmail help.</param>
        /// <param name="e">The event data associated with the click event.</param>
        protected void OpenGmailHelpLink(object sender, RoutedEventArgs e)
        {
            Navigate2("https://apps.example/sylatra/gmail.html");
        }

        /// <summary>
        /// Handles the OpenDeepLink button event and opens the deep seek url.
        /// </summary>
        /// <param name="sender">The source of the event, typically the button that triggered the action.</param>
        /// <param name="e">The event data associated with the click action.</param>
        protected void OpenDeepLink(object sender, RoutedEventArgs e)
        {
            Navigate2("https://platform.deepseek.com");
        }

        protected void OpenJanAILink(object sender, RoutedEventArgs e)
        {
            Navigate2("https://jan.ai");
        }

        protected void OpenRouterLink(object sender, RoutedEventArgs e)
        {
            Navigate2("https://openrouter.ai");
        }

        /// <summary>
        /// Handles navigation requests by opening the Google API services user data policy in the default web browser.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The event data containing information about the navigation request.</param>
        protected void OpenGooglePolicyLink(object sender, RequestNavigateEventArgs e)
        {
            Navigate2("https://developers.google.com/terms/api-services-user-data-policy");
        }

        /// <summary>
        /// Opens the specified URL in the default web browser.
        /// </summary>
        /// <remarks>If the URL cannot be opened, an error message is displayed to the user.</remarks>
        /// <param name="url">The URL to navigate to. Must be a valid, non-null web address.</param>
        protected void Navigate2(string url)
        {
            try
            {
                // UseShellExecute is required on .NET Core and later for a URL to open in the
                // default browser, rather than being treated as an executable.
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                };

                Process.Start(psi);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("An error occurred: " + ex.Message);
                System.Windows.MessageBox.Show("An error occurred: " + ex.Message);
            }
        }


        /// <summary>
        /// Handles the loss of focus event for the setup control and performs cleanup actions for AI-related input
        /// fields.
        /// </summary>
        /// <param name="sender">The source of the lost focus event.</param>
        /// <param name="e">The event data associated with the lost focus event.</param>
        internal void SetupControlLostFocus(object sender, RoutedEventArgs e)
        {
            // This is attached to several panels in the XAML, so it runs whenever focus leaves any
            // child. Both callees return early on empty input, so no stored value is cleared here.
            this.gptApiLostFocus(sender, e);

            this.gptPromptLostFocus(sender, e);
        }

        /// <summary>
        /// Handles the action button click for an email account, managing authentication, validation, and account
        /// management logic.
        /// </summary>
        /// <remarks>Authorizes email accounts via OAuth or manual server details, validates server
        /// settings, and updates account lists and UI elements as needed. If the account is not recognized and advanced
        /// settings are not provided, prompts the user to configure server details. Newly authorized accounts are added
        /// to the system and UI.</remarks>
        /// <param name="ua">The EmailAccount instance associated with the clicked button.</param>
        /// <param name="button">The Button control that triggered the action.</param>
        public async void ActionButtonClicked(EmailAccount ua, Button button)
        {
            string email = ua.addressTextbox.Text;
            string password = ua.passwordTextbox.Password;
            // The length check rejects very short input, anything under five characters, before
            // IsEmail is consulted.
            if (email.Length < 5 || !Util.IsEmail(email))
            {
                System.Windows.MessageBox.Show("Please enter a valid email address", "Error");
                return;
            }

            // The button caption selects the action. Any other caption skips authorization and
            // only makes sure a blank row exists below.
            if (button.Content.ToString().Contains("Authorize"))
            {
                // This is a substring match anywhere in the lowercased address, so any address
                // containing "live.com", for example, takes the Microsoft browser flow.
                bool isOutlook = email.ToLower().IndexOf("outlook.com") >= 0 || email.ToLower().IndexOf("live.com") >= 0 || email.ToLower().IndexOf("hotmail.com") >= 0;

                if (isOutlook)
                {
                    MessageBoxResult mbr = System.Windows.MessageBox.Show("Okay to open your browser to authorize access to " + email + "? It is required by Microsoft.", "Please confirm", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (mbr != MessageBoxResult.Yes)
                    {
                        return;
                    }

                }

                // known providers are fully supported, other providers need their server details
                bool serverUnknown = MailService.KnownServer(email) == false;
                // All four server fields (IMAP host and port, SMTP host and port) must be
                // non-empty to count as provided.
                bool advancedProvided = ua.imapTextbox.Text != null && ua.imapPortTextbox.Text != null && ua.smtpTextbox.Text != null && ua.smtpPortTextbox.Text != null &&
                                        ua.imapTextbox.Text.Length > 0 && ua.imapPortTextbox.Text.Length > 0 && ua.smtpTextbox.Text.Length > 0 && ua.smtpPortTextbox.Text.Length > 0;
                // Outlook addresses and known servers can proceed without manual server details.
                // An unknown server with incomplete details opens the advanced panel and stops.
                if (!isOutlook && serverUnknown && !advancedProvided)
                {
                    // A caption containing "Advanced" means the panel is closed. Raising Click
                    // opens it through the row's own handler.
                    if (ua.AdvancedButton.Content.ToString().IndexOf("Advanced") > -1)
                    {
                        ua.AdvancedButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    }

                    System.Windows.MessageBox.Show("Refer to myezinbox Help for setting up your email provider", "Unknown IMAP/POP/SMTP server details");
                    return;
                }

                Mouse.OverrideCursor = Cursors.Wait;

                bool ok;

                if (isOutlook)
                {
                    ok = await new OutlookService().ValidateAsync(email);
                }
                else
                {
                    // A port that fails to parse is passed as 0.
                    ok = MailService.Validate(email, password, ua.imapTextbox.Text, Util.GetInt(ua.imapPortTextbox.Text, 0), ua.smtpTextbox.Text, Util.GetInt(ua.smtpPortTextbox.Text, 0));
                }

                Mouse.OverrideCursor = Cursors.Arrow;

                if (ok)
                {
                    MainWindow.Instance.TitleMessageThreadSafe("Successfully authorized " + email, false, true, false);

                    ua.passwordGrid.Visibility = Visibility.Collapsed;
                    // A caption of "simple" means the advanced panel is open. The simulated click
                    // closes it after a successful authorization.
                    if (ua.AdvancedButton.Content.ToString().ToLower().Equals("simple"))
                    {
                        ua.AdvancedButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    }

                    button.Visibility = Visibility.Collapsed;
                    ua.DeleteAccountButton.Visibility = ua.DefaultSendEmail.Visibility = Visibility.Visible;
                    ua.DeleteAccountButton.Click += this.DeleteAccount;
                    ua.DeleteAccountButton.Tag = ua;
                    // The address is recorded and the password saved only after validation
                    // succeeds. A failed attempt stores nothing.
                    RegistrySettings.AddEmail(email);

                    string name = ua.usernameTextbox.Text;

                    if (string.IsNullOrEmpty(name) == false)
                    {
                        RegistrySettings.SetValue(email + ".name", name);
                    }

                    // The password is saved for OAuth (Outlook) accounts too, where it may be
                    // empty.
                    PassMan.Save(email, password);
                }
                else
                {
                    MainWindow.Instance.TitleMessageThreadSafe("Failed to authorize " + email, false, true, false);
                    System.Windows.MessageBox.Show("Account authorization failed, account not added", "Error");
                    return;
                }
            }

            // The loop stops at the first row whose address is empty. A new blank row is added
            // only when none exists, so there is always one place to enter another account.
            bool foundOne = false;
            UIElementCollection stackPanelChildren = emailAddressStack.Children;
            IEnumerator enumerator = stackPanelChildren.GetEnumerator();
            while (enumerator.MoveNext() && !foundOne)
            {
                if (enumerator.Current.GetType() == typeof(EmailAccount))
                {
                    // The parameter ua is reused here and points at a different row from this
                    // point on.
                    ua = (EmailAccount)enumerator.Current;

                    if (ua.addressTextbox.Text.Length == 0)
                    {
                        foundOne = true;
                    }
                }
            }
            if (!foundOne)
            {
                ua = new EmailAccount();
                ua.handler = this;
                Grid serverSettings1 = ua.passwordGrid;
                Grid serverSettings2 = ua.serverGrid1;
                Grid serverSettings3 = ua.serverGrid2;
                // Same layout as the blank row built in SetupControlLoaded: server grids
                // collapsed, password grid visible.
                ua.serverGrid3.Visibility = ua.serverGrid4.Visibility = serverSettings3.Visibility = serverSettings2.Visibility = serverSettings1.Visibility = Visibility.Collapsed;
                ua.passwordGrid.Visibility = Visibility.Visible;
                stackPanelChildren.Add(ua);
            }
        }

        /// <summary>
        /// Updates the default email account selection so that only the specified account is marked as default.
        /// </summary>
        /// <remarks>This method ensures that only one account is marked as the default for sending email.
        /// All other accounts with entered addresses are set to non-default.</remarks>
        /// <param name="ua">The account to set as the default sender.</param>
        /// <param name="ischecked">true to set the specified account as the default; otherwise, false.</param>
        public void ChangeDefault(EmailAccount ua, bool ischecked)
        {
            IEnumerator enumerator = emailAddressStack.Children.GetEnumerator();
            while (enumerator.MoveNext())
            {
                if (enumerator.Current.GetType() == typeof(EmailAccount))
                {
                    EmailAccount ea = (EmailAccount)enumerator.Current;

                    // enforce only one default send account
                    if (!ea.Equals(ua) && !string.IsNullOrEmpty(ea.addressTextbox.Text))
                    {
                        // IsChecked is nullable. "!= false" also catches the indeterminate null
                        // state.
                        if (ea.DefaultSendEmail.IsChecked != false)
                        {
                            ea.DefaultSendEmail.IsChecked = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Saves the entered API key to application settings when the input loses focus.
        /// </summary>
        /// <remarks>If the API key input is empty, no action is taken and the existing setting remains
        /// unchanged. This method is typically called in response to losing focus from the API key input control.</remarks>
        /// <param name="sender">The source of the event, typically the API key input control.</param>
        /// <param name="e">The event data associated with the lost focus event.</param>
        protected void gptApiLostFocus(object sender, RoutedEventArgs e)
        {
            // An empty password box leaves the stored value untouched rather than deleting it.
            if(string.IsNullOrEmpty(this.gptApi.Password))
            {
                return;
            }

            Codec c = new Codec("SylaTraAI" + ".apikey");
            string enc_key = c.Encrypt(gptApi.Password);
            // This writes the provider-independent "apikey" entry, not "apikey.{index}".
            // HaveChatGPTApiKey reads only the per-provider entry.
            RegistrySettings.SetValue("apikey", enc_key);
        }

        /// <summary>
        /// Saves the current text input to application settings when the prompt text box loses focus.
        /// </summary>
        /// <param name="sender">The source of the event, typically the prompt text box.</param>
        /// <param name="e">The event data associated with the lost focus event.</param>
        protected void gptPromptLostFocus(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(gptPrompt.Text))
            {
                return;
            }
            // An empty prompt is not saved, so the last non-empty prompt stays stored.
            RegistrySettings.SetValue("prompt.chatgpt", gptPrompt.Text);
        }

        /// <summary>
        /// Saves the current 'From' filter text when the text changes.
        /// </summary>
        /// <param name="sender">The source of the event, typically the 'From' filter text box.</param>
        /// <param name="e">The event data associated with the text change.</param>
        protected void AIFromFilterTextChanged(object sender, TextChangedEventArgs e)
        {
            // This is saved on every keystroke. Only the stored copy is trimmed; the text box
            // keeps the user's spaces.
            RegistrySettings.SetValue("aifromfilter", AIFromFilterTextbox.Text.Trim());
        }

        /// <summary>
        /// Saves the trimmed text from the 'To' filter textbox to application settings when the text changes.
        /// </summary>
        /// <param name="sender">The source of the event, typically the 'To' filter textbox.</param>
        /// <param name="e">The event data for the text change event.</param>
        protected void AIToFilterTextChanged(object sender, TextChangedEventArgs e)
        {
            RegistrySettings.SetValue("aitofilter", AIToFilterTextbox.Text.Trim());
        }

        /// <summary>
        /// Handles the compose event for the Quill editor, toggling the internal state on the first invocation.
        /// </summary>
        /// <param name="sender">The source of the event, typically the editor control.</param>
        /// <param name="e">The event data for the compose action.</param>
        protected void ComposeQuill(object sender, RoutedEventArgs e)
        {
            // wf starts true and only ever goes to false, so only the first call takes this
            // branch.
            if (wf)
            {
                wf = false;
                return;
            }
        }


        /// <summary>
        /// Handles the Edit event raised by the control when the editing state is activated.
        /// </summary>
        /// <param name="sender">The control that raised the Edit event.</param>
        /// <param name="e">The event data associated with the Edit event.</param>
        protected void EditQuill(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Handles the Compose tiny event triggered by the associated UI element.
        /// </summary>
        /// <param name="sender">The source of the event, typically the UI element that raised the compose tiny request.</param>
        /// <param name="e">The event data associated with the compose tiny action.</param>
        protected void ComposeTiny(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Handles the event that occurs when a Jan AI object gains keyboard focus.
        /// </summary>
        /// <param name="sender">The source object of the event.</param>
        /// <param name="e">The event data associated with the keyboard focus change.</param>
        protected void janAIGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
        }

        /// <summary>
        /// Handles the LostKeyboardFocus event for the 'Jan AI' object, saving the current 'Jan' model value when the
        /// input loses focus.
        /// </summary>
        /// <param name="sender">The source of the event, typically the Jan AI control.</param>
        /// <param name="e">The event data associated with the lost keyboard focus.</param>
        protected void janAILostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // This is saved on every focus loss, including an empty value, which makes JanAiReady
            // return false.
            RegistrySettings.SetValue("janaimodel", janAIModel.Text);
        }

        /// <summary>
        /// Performs no action.
        /// </summary>
        public void GoogleArgh(bool isgoogle)
        {
        }

        /// <summary>
        /// Saves the state of Agree1 checkbox to local settings when it is checked.
        /// </summary>
        /// <param name="sender">The source of the event, typically the checkbox that was checked.</param>
        /// <param name="e">The event data associated with the checked event.</param>
        protected void Agree1Checked(object sender, RoutedEventArgs e)
        {
            RegistrySettings.SetValue("agree1", true);
        }

        /// <summary>
        /// Handles the unchecked state of the Agree1 checkbox and updates the application setting accordingly.
        /// </summary>
        /// <param name="sender">The source of the event, typically the checkbox that was unchecked.</param>
        /// <param name="e">The event data associated with the unchecked event.</param>
        protected void Agree1Unchecked(object sender, RoutedEventArgs e)
        {
            RegistrySettings.SetValue("agree1", false);
        }

        /// <summary>
        /// Saves the agreement state for the 'Agree2' option when the checkbox is checked.
        /// </summary>
        /// <param name="sender">The source of the event, typically the checkbox that was checked.</param>
        /// <param name="e">The event data associated with the checked event.</param>
        protected void Agree2Checked(object sender, RoutedEventArgs e)
        {
            RegistrySettings.SetValue("agree2", true);
        }

        /// <summary>
        /// Handles the 'Agree2' checkbox unchecked event and updates the stored setting accordingly.
        /// </summary>
        /// <param name="sender">The source of the event, typically the checkbox that was unchecked.</param>
        /// <param name="e">The event data associated with the unchecked event.</param>
        protected void Agree2Unchecked(object sender, RoutedEventArgs e)
        {
            RegistrySettings.SetValue("agree2", false);
        }

        /// <summary>
        /// Called when Agree3 checkbox is checked. Saves the true to local settings.
        /// </summary>
        /// <param name="sender">The source of the event, typically the checkbox that was checked.</param>
        /// <param name="e">The event data associated with the checked event.</param>
        protected void Agree3Checked(object sender, RoutedEventArgs e)
        {
            RegistrySettings.SetValue("agree3", true);
        }

        /// <summary>
        /// Handles the Agree3 checkbox unchecked event and updates the application setting to reflect the unchecked
        /// state.
        /// </summary>
        /// <param name="sender">The source of the event, expected to be the Agree3 checkbox control.</param>
        /// <param name="e">The event data associated with the unchecked event.</param>
        protected void Agree3Unchecked(object sender, RoutedEventArgs e)
        {
            RegistrySettings.SetValue("agree3", false);
        }

        /// <summary>
        /// Called when Agree4 chceckbox is checked. Saves the true to local settings.
        /// </summary>
        /// <param name="sender">The source of the event, typically the checkbox that was checked.</param>
        /// <param name="e">The event data associated with the checked event.</param>
        protected void Agree4Checked(object sender, RoutedEventArgs e)
        {
            RegistrySettings.SetValue("agree4", true);
        }

        /// <summary>
        /// Handles the event when Agree4 checkbox is unchecked. Saves the false to local settings
        /// </summary>
        /// <param name="sender">The source of the event, typically the checkbox that was unchecked.</param>
        /// <param name="e">The event data associated with the unchecked event.</param>
        protected void Agree4Unchecked(object sender, RoutedEventArgs e)
        {
            RegistrySettings.SetValue("agree4", false);
        }

        /// <summary>
        /// Handles the mouse down event for the "My Addresses" element; no action is taken.
        /// </summary>
        /// <param name="sender">The source of the event, typically the UI element that was clicked.</param>
        /// <param name="e">The event data associated with the mouse button press.</param>
        protected void MyAddressesMouseDown(object sender, MouseButtonEventArgs e)
        {

        }

        /// <summary>
        /// Handles the mouse down event for the ChatGPT account preferences section and marks the newcomer message
        /// as seen.
        /// </summary>
        /// <param name="sender">The source of the event, typically the UI element that raised the mouse down event.</param>
        /// <param name="e">The event data associated with the mouse button press.</param>
        protected void ChatGptMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Marks the tip as seen; SetupControlLoaded hides NewbieMessage only for this exact
            // value.
            RegistrySettings.SetValue("newbiemsg", 23);
        }

        /// <summary>
        /// Handles the mouse down event for the 'JanAI' control, toggling the visibility of its settings area.
        /// </summary>
        /// <param name="sender">The source of the event that was clicked.</param>
        /// <param name="e">The event data associated with the mouse button click.</param>
        protected void JanAIMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (janaisettingsarea.Visibility == Visibility.Visible)
            {
                janaisettingsarea.Visibility = Visibility.Collapsed;
            }
            else
            {
                janaisettingsarea.Visibility = Visibility.Visible;
            }
            // Opening or closing the Jan.ai section also counts as having seen the tip.
            RegistrySettings.SetValue("newbiemsg", 23);
        }

        /// <summary>
        /// Handles the mouse down event for the Miscellaneous section; no action is taken.
        /// </summary>
        /// <param name="sender">The source of the event, typically the UI element that was clicked.</param>
        /// <param name="e">The event data associated with the mouse button actions.</param>
        protected void MiscMouseDown(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Handles the OpenAI key Test button click event, initiating a test question using the ChatGPT API and updating
        /// the UI with the response.
        /// </summary>
        /// <remarks>The Test operation is performed asynchronously and may take several seconds to
        /// complete. The UI displays the operation's progress and result. If the required API key or terms are missing,
        /// the operation is not performed.</remarks>
        /// <param name="sender">The source of the event, typically the Test OpenAi button.</param>
        /// <param name="e">The event data associated with the button click.</param>
        protected async void TestOpenAIButtonClick(object sender, RoutedEventArgs e)
        {
            // Jan.ai passes this check without agreements or a key, because ChatGPTReady returns
            // true for provider 2.
            if (!SetupControl.ChatGPTReady())
            {
                System.Windows.MessageBox.Show("To enable AI you must enter your API key and agree with the terms of use in the Settings panel (except for Jan.ai)", "Terms of use");
                return;
            }

            // Tell ChatGPT its role as assistant.
            string systemRole = "You are a helpful assistant";

            // And ask an Elvis question.
            string question = "What year was Elvis born";

            // The OpenAI instance is created once and reused by later test clicks.
            if (gpt == null)
            {
                gpt = new OpenAI();
            }

            Mouse.OverrideCursor = Cursors.Wait;
            OpenAITestLabel.Visibility = Visibility.Visible;
            OpenAITestLabel.Content = "One moment please...";

            // The label is updated only after the awaited answer arrives. Until then it shows the
            // waiting text.
            string answer = await gpt.AskQuestion(systemRole, question, false);

            Mouse.OverrideCursor = Cursors.Arrow;
            OpenAITestLabel.Content = answer;
        }

        protected async void TestJanAIButtonClick(object sender, RoutedEventArgs e)
        {
            // This reads the stored model, not the text box. An edit counts only after the box
            // loses keyboard focus and the value is saved.
            string model = Util.GetString(RegistrySettings.GetStringValue("janaimodel"));
            if(!string.IsNullOrEmpty(model))
            {
                JanAI s = new JanAI();

                Mouse.OverrideCursor = Cursors.Wait;
                string answer = await s.Test(model);

                Mouse.OverrideCursor = Cursors.Arrow;
                this.JanAITestLabel.Visibility = Visibility.Visible;
                JanAITestLabel.Content = answer;
            }
            else
            {
                System.Windows.MessageBox.Show("Follow the setup instructions first", "Oops");
            }
        }

        protected void UseBiggerFonts(object sender, RoutedEventArgs e)
        {
            // The check runs before adding 1, so the largest reachable size is 22. Starting at
            // 21.5, for example, the result is 22.5.
            if (FontSizeLabel.FontSize > 21)
            {
                return;
            }

            this.SetFontSize(FontSizeLabel.FontSize + 1, true, true);
        }

        protected void UseSmallerFonts(object sender, RoutedEventArgs e)
        {
            // The check runs before subtracting 1, so 8 still steps down to 7. The smallest
            // reachable size is therefore 7, which InitFonts would not restore.
            if (FontSizeLabel.FontSize < 8)
            {
                return;
            }
            this.SetFontSize(this.FontSizeLabel.FontSize - 1, false, true);
        }

        protected void SetFontSize(double fontsize, bool larger, bool notInitialization)
        {
            // Sets the UserControl's FontSize, which inherits to children that do not set their
            // own.
            this.FontSize = fontsize;

            // JanAILabel moves one step relative to its own current size, not to fontsize, so it
            // follows the number of calls.
            JanAILabel.FontSize = larger ? JanAILabel.FontSize + 1 : JanAILabel.FontSize - 1;

            // Propagate to EmailAccount UIs
            IEnumerator e = emailAddressStack.Children.GetEnumerator();
            while (e.MoveNext())
            {
                if (e.Current.GetType() == typeof(EmailAccount))
                {
                    EmailAccount ea = (EmailAccount)e.Current;
                    ea.SetFontSize(fontsize, larger);
                }
            }

            // The size is stored on every call, including during initialization, where it rewrites
            // the same value.
            RegistrySettings.SetValue("fontsize", fontsize);

            // During startup the main window is not notified, and only this panel is resized.
            if (notInitialization)
            {
                MainWindow.Instance.SetFontSize(fontsize);
            }
        }

        /// <summary>
        /// Loads application font preferences from stored settings and applies the font size to the application.
        /// </summary>
        /// <remarks>This method retrieves the 'fontsize' setting from the RegistrySettings store and uses it to
        /// initialize the application's font size.</remarks>
        protected void InitFonts()
        {
            double fontsize = RegistrySettings.GetDoubleValue("fontsize");
            // Stored sizes outside 8 to 22, or a missing value read as 0, leave the default layout
            // untouched.
            if (fontsize == 0 || fontsize < 8 || fontsize > 22)
            {
                return;
            }
            int defaultSize = 12;
            bool larger = fontsize > defaultSize;

            // At startup JanAILabel grows by one point for a stored size above the default and
            // shrinks by one otherwise.
            if (fontsize > defaultSize)
            {
                SetFontSize(fontsize, true, false);
            }
            if (!larger)
            {
                SetFontSize(fontsize, false, false);
            }
        }

        /// <summary>
        /// Handles the checked event for the large buttons checkbox.
        /// </summary>
        protected void BigButtonsChecked(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Handles the large buttons checkbox unchecked event.
        /// </summary>
        protected void BigButtonsUnchecked(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Handles the feedback button click event and attempts to send feedback email.
        /// </summary>
        /// <param name="sender">The source of the event, typically the feedback button.</param>
        /// <param name="e">The event data for the click action.</param>
        protected void FeedbackButtonClick(object sender, RoutedEventArgs e)
        {
            // The text is cleared only when sending reports success, so a failed attempt keeps it
            // for another try.
            if(MainWindow.Instance.SendMail(FeedbackTextbox.Text))
            {
                FeedbackTextbox.Text = string.Empty;
            }
        }

        protected void ExportSettingsButtonClick(object sender, RoutedEventArgs e)
        {
            SettingsExport se = new SettingsExport();
            se.Export();
        }

        /// <summary>
        /// Imports settings when import button is clicked
        /// </summary>
        protected void ImportSettingsButtonClick(object sender, RoutedEventArgs e)
        {
            SettingsExport se = new SettingsExport();
            se.Import();
        }

        /// <summary>
        /// This event handler handles clicking the color picker. Saves selected background color to the settings.
        /// </summary>
        /// <remarks>This handler expects the sender to be a Border element named BackColor followed by a digit.
        /// Unrecognized names fall back to dark orange.</remarks>
        /// <param name="sender">The object that triggered the color change event. Must be a Border element; otherwise, no action is taken.</param>
        /// <param name="e">The event data associated with the mouse button click.</param>
        protected void ColorPickerMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is Border border)
            {
                // Determine the selected color based on the Border's name
                System.Windows.Media.Brush selectedColor = border.Background;

                // The brush is chosen by the element's name, not copied from its Background, so
                // renaming a Border changes the result. Any name not listed gives DarkOrange.
                switch (border.Name)
                {
                    case "BackColor1":
                        selectedColor = System.Windows.Media.Brushes.AliceBlue;
                        break;
                    case "BackColor2":
                        selectedColor = new BrushConverter().ConvertFromString("#FFF9E0") as SolidColorBrush;
                        break;
                    case "BackColor3":
                        selectedColor = new BrushConverter().ConvertFromString("#EEFFEE") as SolidColorBrush;
                        break;
                    case "BackColor4":
                        selectedColor = Brushes.WhiteSmoke;
                        break;
                    case "BackColor5":
                        selectedColor = Brushes.White;
                        break;
                    case "BackColor6":
                        selectedColor = new BrushConverter().ConvertFromString("#ddddff") as SolidColorBrush;
                        break;
                    default:
                        selectedColor = System.Windows.Media.Brushes.DarkOrange;
                        break;
                }

                // Set the background color of the EmailListControl
                MainWindow.Instance.emailListControl.Background = selectedColor;

                // Save the selected color to the settings
                SaveSelectedColor(selectedColor);
            }
        }

        /// <summary>
        /// Saves the specified color selection for future use.
        /// </summary>
        /// <param name="selectedColor">The color to save as the current selection. Cannot be null.</param>
        protected void SaveSelectedColor(System.Windows.Media.Brush selectedColor)
        {
            // For a SolidColorBrush, ToString gives the "#AARRGGBB" form, for example "#FFFFFFFF"
            // for White.
            RegistrySettings.SetValue("backcolor", selectedColor.ToString());
        }

        /// <summary>
        /// Loads the previously saved selected color from storage.
        /// </summary>
        /// <returns>A string representing the hexadecimal value of the previously saved color.</returns>
        public static string LoadSelectedColor()
        {
            return RegistrySettings.GetStringValue("backcolor");
        }

        /// <summary>
        /// Handles the selection change event for the API picker control and updates related UI elements and settings.
        /// </summary>
        /// <remarks>This method updates the site configuration fields, the visibility of terms and agreement UI
        /// elements, and persists the selected provider. The UI is made visible when a provider is selected. Call this
        /// method in response to user changes in the API provider selection.</remarks>
        /// <param name="sender">The source of the event, typically the API picker combo box.</param>
        /// <param name="e">The event data associated with the selection change.</param>
        private void _apiPickerSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only the ComboBox raises this event, so the cast does not meet a different sender.
            int selectedIndex = (sender as ComboBox).SelectedIndex;
            
            // For Jan.ai, index 2, the key box is hidden and its contents are left as they were.
            if (selectedIndex != 2)
            {
                String TAG = "SylaTraAI";
                string enc_key = RegistrySettings.GetStringValue($"apikey.{selectedIndex}");
                // A provider with no stored key clears the box, so one provider's key never shows
                // under another.
                if (!string.IsNullOrEmpty(enc_key))
                {
                    Codec c = new Codec(TAG + ".apikey");
                    _apiKey.Password = c.Decrypt(enc_key);
                }
                else
                {
                    _apiKey.Password = string.Empty;
                }
            }

            // Unlike startup, a user selection is stored immediately and shows the provider
            // notice.
            RegistrySettings.SetValue("apiprovider", selectedIndex);

            this.AISelectionNotice.Visibility = Visibility.Visible;

            // Calls the int overload with the same index to switch labels, links and the terms
            // area.
            this._apiPickerSelectionChanged(selectedIndex);
        }

        /// <summary>
        /// Updates the user interface and AI site configuration based on the selected API provider.
        /// </summary>
        /// <remarks>This method adjusts visibility of input controls, labels, and credit links according
        /// to the selected API provider. If the selected site is unsupported, no changes are made.</remarks>
        /// <param name="selected">The index of the selected API provider. 0 corresponds to OpenAI, 1 to DeepSeek, 2 to Jan.ai
        /// and 3 to OpenRouter. Values outside these ranges result in no changes to the UI or configuration.</param>
        private void _apiPickerSelectionChanged(int selected)
        {
            switch (selected)
            {
                case 0:
                // OpenAI and OpenRouter share the key input and terms area, and differ only in
                // notice text and link.
                case 3:
                    _apikeyLabel.Content = "API Key";

                    if (selected == 0)
                    {
                        this.AISelectionNotice.Content = "OpenAI has a good TOS, powerful processing (o4-mini), and very reasonable rates.";
                        this.ApiCredTextblock.Visibility = Visibility.Visible;
                        this.OpenRouterCredTextblock.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        this.AISelectionNotice.Content = "OpenRouter supports free models, myezinbox uses google/gemma-3-1b-it:free";
                        this.OpenRouterCredTextblock.Visibility = Visibility.Visible;
                        this.ApiCredTextblock.Visibility = Visibility.Collapsed;
                    }
                    this._apiKey.Visibility = this._apikeyLabel.Visibility = this.TermsArea.Visibility = Visibility.Visible;
                    this.DeepCredTextblock.Visibility = this._uri.Visibility = this.JanCredTextblock.Visibility = Visibility.Collapsed;
                    break;
                case 1:
                    this.AISelectionNotice.Content = "DeepSeek's terms do not respect your privacy. Use with caution.";
                    _apikeyLabel.Content = "API Key";

                    this.DeepCredTextblock.Visibility = this.TermsArea.Visibility = this._apiKey.Visibility = this._apikeyLabel.Visibility = Visibility.Visible;

                    this.ApiCredTextblock.Visibility = this.JanCredTextblock.Visibility = this._uri.Visibility = this.OpenRouterCredTextblock.Visibility = Visibility.Collapsed;
                    break;
                case 2:
                    {
                        this.AISelectionNotice.Content = "Refer to Jan.AI's documentation for running a Local API Server. Recommended model: Llama 3.2 1B Instruct Q8";
                        _apikeyLabel.Content = "URI:";
                        // Jan.ai hides the key box and terms area. _uri is shown in its place
                        // under the URI label.
                        this._apikeyLabel.Visibility = this.TermsArea.Visibility = Visibility.Collapsed;
                        this.ApiCredTextblock.Visibility = this.DeepCredTextblock.Visibility = this.OpenRouterCredTextblock.Visibility = this._apiKey.Visibility = Visibility.Collapsed;
                        _uri.Visibility = Visibility.Visible;
                        this.JanCredTextblock.Visibility = Visibility.Visible;
                        break;
                    }
             }
        }

        /// <summary>
        /// Determines whether an API key for the currently selected API provider is available in application settings.
        /// </summary>
        /// <remarks>Always returns true when Jan.ai is the selected provider, since it needs no key.</remarks>
        /// <returns>true if Jan.ai is selected or an API key for the selected provider exists and is not empty; otherwise, false.</returns>
        internal static bool HaveChatGPTApiKey()
        {
            // Jan.ai needs no key, so it counts as having one.
            if((int)RegistrySettings.GetDoubleValue("apiprovider") == 2)
            {
                return true;
            }

            // The stored provider index picks the entry, for example "apikey.1" for DeepSeek. Only
            // presence is checked; the key is not decrypted.
            string enc_key = RegistrySettings.GetStringValue($"apikey.{(int)RegistrySettings.GetDoubleValue("apiprovider")}");
            return !string.IsNullOrEmpty(enc_key);
        }

        internal void _apiKeyLostFocus(object sender, RoutedEventArgs e)
        {
            // Clearing the box deletes both the provider-independent entry and the current
            // provider's entry, so HaveChatGPTApiKey becomes false for that provider.
            if(string.IsNullOrEmpty(_apiKey.Password))
            {
                RegistrySettings.Delete("apikey");
                RegistrySettings.Delete($"apikey.{this._apiPicker.SelectedIndex}");
                return;
            }
            Codec c = new Codec("SylaTraAI" + ".apikey");
            string enc_key = c.Encrypt(_apiKey.Password);
            // The entry is keyed by the picker's current index, so a key is saved under whichever
            // provider is selected when focus leaves.
            RegistrySettings.SetValue($"apikey.{this._apiPicker.SelectedIndex}", enc_key);
            // Saving a key also records the selected provider, keeping "apiprovider" consistent
            // with the key just stored.
            RegistrySettings.SetValue("apiprovider", this._apiPicker.SelectedIndex);
        }
    }
}
