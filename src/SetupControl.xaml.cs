/*
 * Builds and drives the settings panel, with nearly every edit written straight back to RegistrySettings so
 * there is no separate save step. On load it fills emailAddressStack with one locked row per
 * stored account plus a blank row for a new one, then restores the filter, consent, polling,
 * provider, key and font values. EmailAccount rows call back into ActionButtonClicked and
 * ChangeDefault through AccountActionHandler. The static checks AIReady, ChatGPTReady, JanAiReady
 * and HaveChatGPTApiKey read the same RegistrySettings keys, so other code can ask whether AI may be used
 * without a loaded panel. API keys are stored encrypted per provider index, and indexes 3 and 4
 * share the key stored under apikey.3 when read.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;

namespace SylaTra
{
public partial class SetupControl : System.Windows.Controls.UserControl, AccountActionHandler
{
	/// <summary>
	/// Set by the constructor, so it always refers to the most recently constructed panel.
	/// </summary>
	internal static SetupControl? Instance;
	protected bool wf = true;
	/// <summary>
	/// Created by TestOpenAIButtonClick and reused by TestJanAIButtonClick when already present.
	/// </summary>
	OpenAI? _chat;

	internal EmailListControl? emailListControl { get; set; }

	public SetupControl()
	{
		Instance = this;

		InitializeComponent();

		Util.InDebugMode();
	}
	 
	/// <summary>
	/// The order of steps matters: MinutesTextbox.Text and _apiPicker.SelectedIndex are set before
	/// their change handlers are attached. This keeps restoring saved values from writing them
	/// back, and keeps the provider notice hidden.
	/// </summary>
	protected void SetupControlLoaded(object sender, RoutedEventArgs e)
	{
		LoadSelectedColor();

		var stackPanelChildren = emailAddressStack.Children;
		EmailAccount myEmail;
		var accounts = RegistrySettings.Accounts();
		
		// Existing accounts get a read-only address, hidden authorize, advanced, password and
		// server controls, and a delete button whose Tag points back to the row so DeleteAccount
		// can find it.
		foreach (Account account in accounts)
		{
			myEmail = new(account);
			myEmail.handler = this;			
			myEmail.Init(account);
			stackPanelChildren.Add(myEmail);
			myEmail.AuthorizeButton.Visibility = Visibility.Hidden;
			myEmail.EncryptionCheckbox.Visibility = myEmail.EncryptionLabel.Visibility = myEmail.DeleteAccountButton.Visibility = Visibility.Visible;
			myEmail.DeleteAccountButton.Click += DeleteAccount!;
			myEmail.DeleteAccountButton.Tag = myEmail;
			myEmail.addressTextbox.IsReadOnly = true;
			myEmail.DefaultSendEmail.Visibility = Visibility.Visible;

			var advButton = myEmail.AdvancedButton;
			var pwGrid = myEmail.passwordGrid;
			var serverGrid1 = myEmail.serverGrid1;
			var serverGrid2 = myEmail.serverGrid2;
			myEmail.serverGrid3.Visibility = myEmail.serverGrid4.Visibility = serverGrid2.Visibility = Visibility.Hidden;
			pwGrid.Visibility = serverGrid1.Visibility = Visibility.Hidden;
			advButton.Visibility = Visibility.Hidden;
		}

		// The parameterless EmailAccount is the blank entry row. It shows the password grid and
		// Advanced button and hides delete, encryption and default-sender controls, because
		// nothing is stored for it yet.
		myEmail = new();  //"Enter New Account"
		myEmail.handler = this;
		var grid1 = myEmail.serverGrid1;
		var grid2 = myEmail.serverGrid2;
		var grid3 = myEmail.serverGrid3;
		var grid4 = myEmail.serverGrid4;
		grid1.Visibility = grid2.Visibility = grid3.Visibility = grid4.Visibility = Visibility.Hidden;
		var pwGrid2 = myEmail.passwordGrid;
		myEmail.AdvancedButton.Visibility = pwGrid2.Visibility = Visibility.Visible;
		myEmail.DefaultSendEmail.Visibility = Visibility.Collapsed;
		var deleteBtn = myEmail.DeleteAccountButton;
		myEmail.EncryptionCheckbox.Visibility = myEmail.EncryptionLabel.Visibility = deleteBtn.Visibility = Visibility.Hidden;
		stackPanelChildren.Add(myEmail);

		AIFromFilterTextbox.Text = Util.GetString(RegistrySettings.GetStringValue("aifromfilter"));
		AIToFilterTextbox.Text = Util.GetString(RegistrySettings.GetStringValue("aitofilter"));
		janAIModel.Text = Util.GetString(RegistrySettings.GetStringValue("janaimodel"));
		Agree1.IsChecked = RegistrySettings.GetBoolValue("agree1", false);
		Agree2.IsChecked = RegistrySettings.GetBoolValue("agree2", false);
		Agree3.IsChecked = RegistrySettings.GetBoolValue("agree3", false);		
		gptApi.IsEnabled = true; 

		// The tip stays visible until JanAIMouseDown stores 23 under newbiemsg.
		if(RegistrySettings.GetDoubleValue("newbiemsg") != 23)
		{
			NewbieMessage.Visibility = Visibility.Visible;
		}

		var mins = (int)RegistrySettings.GetDoubleValue("email.check.minutes");
		MinutesTextbox.Text = mins.ToString();
		MinutesTextbox.TextChanged += MinutesTextboxTextChanged;

		// Index 0 needs no assignment because the ComboBox already starts at SelectedIndex 0.
		int selectedAPI = (int)RegistrySettings.GetDoubleValue("apiprovider");
		if (selectedAPI != 0)
		{
			_apiPicker.SelectedIndex = selectedAPI;
		}

		_apiPicker.SelectionChanged += _apiPickerSelectionChanged;
		// Called directly because the SelectionChanged handler was attached only after the index
		// was restored, so it never fired for the saved provider.
		AISelectionChanged(selectedAPI);

		var codec = new Codec("SylaTraAI" + ".apikey");

		// Both picker entries 3 and 4 read the key stored under apikey.3. For example, a saved
		// provider 4 loads apikey.3 into the password box. AISelectionChanged has already run with
		// the unmapped value.
		if(selectedAPI == 4)
		{
			selectedAPI = 3;
		}

		string key = RegistrySettings.GetStringValue($"apikey.{selectedAPI}");

		_apiKey.Password = codec.Decrypt(key);

		InitFonts();
	}

	/// <summary>
	/// Runs only after the user answers Yes. The stripped address is then removed from RegistrySettings, the
	/// emails table, the token cache, this panel, the main window and the Outlook token store, in
	/// that order.
	/// </summary>
	protected void DeleteAccount(object sender, RoutedEventArgs e)
	{
		var button = sender as Button;

		var emailAccount = button!.Tag as EmailAccount;
		var email = emailAccount!.addressTextbox.Text;
		var parted = EmailUtil.Strip(email);

		if (MessageBox.Show($"Completely remove {parted} from myezinbox?", "Please confirm", MessageBoxButton.YesNo, MessageBoxImage.Question)
			!= MessageBoxResult.Yes)
		{
			return;
		}

		RegistrySettings.RemoveEmail(parted);
		var t = new EmailsTable();
		t.DeleteAll(parted);
		TokenCacheHelper.Delete(parted);
		emailAddressStack.Children.Remove(emailAccount);
		MainWindow.Instance!.DeleteEmail(parted);  
		OutlookService.RemoveTokens(parted);
	}

	/// <summary>
	/// 0 is accepted and means polling is off; otherwise the minimum is 3. For example, "2" only
	/// shows a title message and leaves the last saved value in RegistrySettings, and "5" is saved.
	/// Non-numeric text clears the box and saves nothing.
	/// </summary>
	protected void MinutesTextboxTextChanged(object sender, TextChangedEventArgs e)
	{
		var minimun = 3;
		if(Int32.TryParse(MinutesTextbox.Text, out int val))
		{
			if(val != 0 && val < minimun )	//0 = Don't Check
			{
				MainWindow.Instance!.TitleMessageThreadSafe($"minimun allowed value is {minimun}", false, false, false);
				return;
			}

			RegistrySettings.SetValue("email.check.minutes", val);
			return;
		}

		MinutesTextbox.Text = string.Empty;
	}

	/// <summary>
	/// There are two ways to pass. The first needs all three consents plus a stored key for the
	/// current provider. The second needs only a non-empty janaimodel and no consents.
	/// HaveChatGPTApiKey counts provider 2 as having a key, but the first path still needs the
	/// consents.
	/// </summary>
	internal static bool AIReady()
	{
		if (RegistrySettings.GetBoolValue("agree1", false) 
			&& RegistrySettings.GetBoolValue("agree2", false) 
			&& RegistrySettings.GetBoolValue("agree3", false) 
			&& HaveChatGPTApiKey()
		)
		{
			return true;
		}

		if (JanAiReady())
		{
			return true;
		}

		return false;
	}

	/// <summary>
	/// Provider 2 passes without consents or a key. Every other provider needs all three consents
	/// and a stored key.
	/// </summary>
	internal static bool ChatGPTReady()
	{
		if(RegistrySettings.GetDoubleValue("apiprovider") == 2)
		{
			return true;
		}

		if (RegistrySettings.GetBoolValue("agree1", false) && RegistrySettings.GetBoolValue("agree2", false) && RegistrySettings.GetBoolValue("agree3", false) && HaveChatGPTApiKey())
		{
			return true;
		}

		return false;
	}
	/// <summary>
	/// Only checks that a model name is stored. Nothing is contacted.
	/// </summary>
	internal static bool JanAiReady()
	{
		return !string.IsNullOrEmpty(RegistrySettings.GetStringValue("janaimodel"));
	}

	protected void OpenChatGPTLink(object sender, RoutedEventArgs e)
	{
		Navigate2("https://platform.openai.com/account/api-keys");
	}

	protected void OpenGmailHelpLink(object sender, RoutedEventArgs e)
	{
		Navigate2("https://apps.example/sylatra/gmail.html");
	}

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

	protected void OpenGooglePolicyLink(object sender, RequestNavigateEventArgs e)
	{
		Navigate2("https://developers.google.com/terms/api-services-user-data-policy");
	}

	/// <summary>
	/// UseShellExecute lets the shell open the URL in the default browser. A failure is logged and
	/// shown in a message box instead of being thrown to the caller.
	/// </summary>
	protected void Navigate2(string url)
	{
		try
		{
			var psi = new ProcessStartInfo
			{
				FileName = url,
				UseShellExecute = true
			};
			Process.Start(psi);
		}
		catch (Exception ex)
		{
			Logger.Instance!.Error($"An error occurred: {ex.Message}");
			MessageBox.Show($"An error occurred: {ex.Message}");
		}
	}

	/// <summary>
	/// Attached to the root control and to several inner panels. LostFocus bubbles, so one focus
	/// change can run this more than once. Both callees return without writing when their field is
	/// empty.
	/// </summary>
	internal void SetupControlLostFocus(object sender, RoutedEventArgs e)
	{
		gptApiLostFocus(sender, e);
		gptPromptLostFocus(sender, e);
	}

	/// <summary>
	/// The Authorize branch runs only when the clicked button's text contains "Authorize". Any
	/// other button goes straight to making sure a blank entry row exists. If authorization fails,
	/// the method returns before that step, so no new blank row is added.
	/// </summary>
	public async void ActionButtonClicked(EmailAccount ua, Button button)
	{
		var email = ua.addressTextbox.Text;
		var password = ua.passwordTextbox.Password;

		if (email.Length < 5 || !Util.IsEmail(email))
		{
			MessageBox.Show("Please enter a valid email address", "Error");
			return; 
		}

		if (button.Content.ToString()!.Contains("Authorize"))
		{
			bool isValid;
			// The Microsoft check is a substring test on the lowercased address, so the domain may
			// appear anywhere in it.
			bool isMicrosoft = email.ToLower().IndexOf("outlook.com") >= 0 || email.ToLower().IndexOf("live.com") >= 0 || email.ToLower().IndexOf("hotmail.com") >= 0;

			// smtp-brevo.com addresses are validated synchronously with the typed password. They
			// skip the browser prompt, the server-field check and the wait cursor.
			if (email.ToLower().IndexOf("smtp-brevo.com") >= 0)
			{
				isValid = MailService.ValidateBrevo(email, password);
				if(!isValid)
				{
					return;
				}
			}
			else
			{
				if (isMicrosoft && MessageBox.Show($"Okay to open your browser to authorize access to {email}? It is required by Microsoft.", "Please confirm", MessageBoxButton.YesNo, MessageBoxImage.Question)
				!= MessageBoxResult.Yes)
				{
					return;
				}

				var unknownImap = !MailService.KnownServer(email);
				// All four of the IMAP host, IMAP port, SMTP host and SMTP port fields must be
				// non-empty to count as server info.
				var hasServerInfo = ua.imapTextbox.Text != null && ua.imapPortTextbox.Text != null && ua.smtpTextbox.Text != null && ua.smtpPortTextbox.Text != null
				&& ua.imapTextbox.Text.Length > 0 && ua.imapPortTextbox.Text.Length > 0 && ua.smtpTextbox.Text.Length > 0 && ua.smtpPortTextbox.Text.Length > 0;
				if (!isMicrosoft && unknownImap && !hasServerInfo)
				{
					// The button text decides whether to toggle. The click is raised here only
					// while the text contains "Advanced", and after success only while it equals
					// "simple". This way each path flips the section only from one state.
					if (ua.AdvancedButton.Content.ToString()!.IndexOf("Advanced") > -1)
					{
					  ua.AdvancedButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
					}

					MessageBox.Show("Refer to myezinbox Help for setting up your email provider", "Unknown IMAP/POP/SMTP server details");
					return;
				}

				Mouse.OverrideCursor = Cursors.Wait;

				if (isMicrosoft) {
					OutlookService? ms = new OutlookService();
					isValid = await ms.ValidateAsync(email);
				}
				else
				{
					// An unparsable port reaches Validate as 0, through the default passed to
					// Util.GetInt.
					isValid = MailService.Validate(email, password, ua.imapTextbox.Text, Util.GetInt(ua.imapPortTextbox.Text, 0), ua.smtpTextbox.Text, Util.GetInt(ua.smtpPortTextbox.Text, 0));
				}

				Mouse.OverrideCursor = Cursors.Arrow;
			}
			   
			// On success the address, the optional display name and the password are persisted,
			// and the row switches to the look of a stored account.
			if (isValid)
			{
				 MainWindow.Instance!.TitleMessageThreadSafe($"Successfully authorized {email}", false, true, false);
				 ua.passwordGrid.Visibility = Visibility.Hidden;
				 if (ua.AdvancedButton.Content.ToString()!.ToLower().Equals("simple"))
				 {
					ua.AdvancedButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
				 }

				 button.Visibility = Visibility.Hidden;
				 ua.DeleteAccountButton.Visibility =  ua.DefaultSendEmail.Visibility = Visibility.Visible;
				 ua.DeleteAccountButton.Click += DeleteAccount!;
				 ua.DeleteAccountButton.Tag = ua;
				 RegistrySettings.AddEmail(email);
				 var name = ua.usernameTextbox.Text;
				 if (!string.IsNullOrEmpty(name) )
				 {
				   RegistrySettings.SetValue(email + ".name", name);
				 }
				 PassMan.Save(email, password);
			}
			else
			{
				MainWindow.Instance!.TitleMessageThreadSafe($"Failed to authorize {email}", false, true, false);
				MessageBox.Show("Account authorization failed, account not added", "Error"); 

				return;
			}
		}

		// The loop stops at the first row with an empty address, so at most one blank entry row is
		// kept. ua is reused as the loop variable and no longer refers to the clicked row.
		var foundempty = false;
		var stackPanelChildren = emailAddressStack.Children;
		var enumerator = stackPanelChildren.GetEnumerator();
		while (enumerator.MoveNext() && !foundempty)
		{
			var gui = enumerator.Current;
			if (gui.GetType() == typeof(EmailAccount))
			{
				ua = (EmailAccount)gui;
				if (ua.addressTextbox.Text.Length == 0)
				{
					foundempty = true;
				}
			}
		}

		if (!foundempty)
		{
			// A new blank row hides the password grid with the server grids and then makes it
			// visible again, so only the password grid ends up shown.
			ua = new EmailAccount();
			ua.handler = this;
			var pwGrid = ua.passwordGrid;  //"Enter New Account"
			var serverGrid1 = ua.serverGrid1;
			var serverGrid2 = ua.serverGrid2;
			ua.serverGrid3.Visibility = ua.serverGrid4.Visibility = serverGrid2.Visibility = Visibility.Hidden;
			pwGrid.Visibility = serverGrid1.Visibility = Visibility.Hidden;
			ua.passwordGrid.Visibility = Visibility.Visible;
			stackPanelChildren.Add(ua);
		}
	}

	/// <summary>
	/// Unchecks DefaultSendEmail on every other row that has an address, leaving at most the given
	/// row checked. The blank entry row and rows already unchecked are not touched.
	/// </summary>
	public void ChangeDefault(EmailAccount ua, bool ischecked)
	{
		var enumerator = emailAddressStack.Children.GetEnumerator();
		while (enumerator.MoveNext())
		{
			var gui = enumerator.Current;
			if (gui.GetType() != typeof(EmailAccount))
			{
				continue;
			}

			var current = (EmailAccount)gui;
			if (!current.Equals(ua) && !String.IsNullOrEmpty(current.addressTextbox.Text))
			{
				if (current.DefaultSendEmail.IsChecked != false)
				{
					current.DefaultSendEmail.IsChecked = false;
				}
			}
		}
	}

	/// <summary>
	/// Writes the encrypted value under the plain "apikey" key, not a per-provider key, and only
	/// when the field is non-empty.
	/// </summary>
	protected void gptApiLostFocus(object sender, RoutedEventArgs e)
	{
		if (!string.IsNullOrEmpty(gptApi.Password))
		{
			var codec = new Codec("SylaTraAI" + ".apikey");
			var encoded = codec.Encrypt(gptApi.Password);
			RegistrySettings.SetValue("apikey", encoded);
		}
	}

	protected void gptPromptLostFocus(object sender, RoutedEventArgs e)
	{
		if (string.IsNullOrEmpty(gptPrompt.Text))
		{
			return;
		}
		RegistrySettings.SetValue("prompt.chatgpt", gptPrompt.Text);
	}

	/// <summary>
	/// Saved trimmed on every keystroke.
	/// </summary>
	protected void AIFromFilterTextChanged(object sender, TextChangedEventArgs e)
	{
		RegistrySettings.SetValue("aifromfilter", AIFromFilterTextbox.Text.Trim());
	}

	protected void AIToFilterTextChanged(object sender, TextChangedEventArgs e)
	{
		RegistrySettings.SetValue("aitofilter", AIToFilterTextbox.Text.Trim());
	}


	protected void ComposeQuill(object sender, RoutedEventArgs e)
	{
		if (wf)
		{
			wf = false;
			return;
		}
	}
	 
	/// <summary>
	/// Saves empty text as well, and an empty value makes JanAiReady return false.
	/// </summary>
	protected void janAILostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
	{
		RegistrySettings.SetValue("janaimodel", janAIModel.Text);         
	}

	protected void Agree1Checked(object sender, RoutedEventArgs e)
	{
		RegistrySettings.SetValue("agree1", true);
	}
	protected void Agree1Unchecked(object sender, RoutedEventArgs e)
	{
		RegistrySettings.SetValue("agree1", false);
	}
	protected void Agree2Checked(object sender, RoutedEventArgs e)
	{
		RegistrySettings.SetValue("agree2", true);
	}
	protected void Agree2Unchecked(object sender, RoutedEventArgs e)
	{
		RegistrySettings.SetValue("agree2", false);
	}
	protected void Agree3Checked(object sender, RoutedEventArgs e)
	{
		RegistrySettings.SetValue("agree3", true);
	}
	protected void Agree3Unchecked(object sender, RoutedEventArgs e)
	{
		RegistrySettings.SetValue("agree3", false);
	}
	protected void Agree4Checked(object sender, RoutedEventArgs e)
	{
		RegistrySettings.SetValue("agree4", true);
	}

	protected void Agree4Unchecked(object sender, RoutedEventArgs e)
	{
		RegistrySettings.SetValue("agree4", false);
	}

	/// <summary>
	/// The area starts Collapsed, so the first click shows it. After that it toggles between
	/// Visible and Hidden, and Hidden still keeps its space in the layout. Any click also stops the
	/// tip from showing on later loads.
	/// </summary>
	protected void JanAIMouseDown(object sender, MouseButtonEventArgs e)
	{
		if (janaisettingsarea.Visibility == Visibility.Visible)
		{
			janaisettingsarea.Visibility = Visibility.Hidden;
		}
		else
		{
			janaisettingsarea.Visibility = Visibility.Visible;
		}

		RegistrySettings.SetValue("newbiemsg", 23);
	}

	/// <summary>
	/// Gated by ChatGPTReady. A new OpenAI instance is made on every click and kept in _chat. The
	/// reply, or whatever AskQuestion returns, replaces the placeholder text in OpenAITestLabel.
	/// </summary>
	protected async void TestOpenAIButtonClick(object sender, RoutedEventArgs e)
	{
		if(!ChatGPTReady())
		{
			MessageBox.Show("To enable AI you must enter your API key and agree with the terms of use in the Settings panel (except for Jan.ai)", "Terms of use");
			return;
		}

		var systemPrompt = "You are a helpful assistant";
		var prompt = "What year was Elvis born";
		_chat = new OpenAI();
		Mouse.OverrideCursor = Cursors.Wait;
		OpenAITestLabel.Visibility = Visibility.Visible;
		OpenAITestLabel.Content = "One moment please...";
		var answer = await _chat.AskQuestion(systemPrompt, prompt, false);
		Mouse.OverrideCursor = Cursors.Arrow;
		OpenAITestLabel.Content = answer;
	}

	/// <summary>
	/// Has no readiness check and reuses _chat when an earlier test created it. The result goes to
	/// JanAITestLabel.
	/// </summary>
	protected async void TestJanAIButtonClick(object sender, RoutedEventArgs e)
	{
		Mouse.OverrideCursor = Cursors.Wait;
		var systemPrompt = "You are a helpful assistant";
		var prompt = "What year was Elvis born";
		_chat ??= new OpenAI();
		JanAITestLabel.Visibility = Visibility.Visible;
		JanAITestLabel.Content = "One moment please...";
		var answer = await _chat.AskQuestion(systemPrompt, prompt, false);
		Mouse.OverrideCursor = Cursors.Arrow;
		JanAITestLabel.Content = answer;
	}

	/// <summary>
	/// Growth stops once the size exceeds 21, so the buttons reach at most 22. Shrinking runs while
	/// the size is at least 8, so they reach as low as 7. For example, 21 becomes 22, and a further
	/// click does nothing.
	/// </summary>
	protected void UseBiggerFonts(object sender, RoutedEventArgs e)
	{
		if (FontSizeLabel.FontSize <= 21)
		{
			SetFontSize(FontSizeLabel.FontSize + 1, true, true);
		}
	}

	protected void UseSmallerFonts(object sender, RoutedEventArgs e)
	{
		if (FontSizeLabel.FontSize >= 8)
		{
			SetFontSize(FontSizeLabel.FontSize - 1, false, true);
		}
	}

	/// <summary>
	/// Setting this control's FontSize lets it flow down to child elements. JanAILabel moves by one
	/// step in the given direction instead of taking the new size, and each account row adjusts
	/// through its own SetFontSize. The main window is told only when notInitialization is true, so
	/// the load path leaves it alone.
	/// </summary>
	protected void SetFontSize(double fontsize, bool larger, bool notInitialization)
	{
		FontSize = fontsize;
		JanAILabel.FontSize = larger ? JanAILabel.FontSize + 1 : JanAILabel.FontSize - 1;

		var enumerator = emailAddressStack.Children.GetEnumerator();
		while (enumerator.MoveNext())
		{
			var gui = enumerator.Current;
			if (gui.GetType() != typeof(EmailAccount))
			{
				continue;
			}

			EmailAccount ua = (EmailAccount)gui;
			ua.SetFontSize(fontsize, larger);
		}

		RegistrySettings.SetValue("fontsize", fontsize);

		if(notInitialization)
		{
			MainWindow.Instance!.SetFontSize(fontsize);
		}
	}

	/// <summary>
	/// Saved sizes of 0 or outside 8 to 22 are ignored and the XAML sizes stay. For example, 14 is
	/// above the default of 12 and is applied with larger set to true. Both 12 and 10 are applied
	/// with larger set to false.
	/// </summary>
	protected void InitFonts()
	{
		var initialFontSize = RegistrySettings.GetDoubleValue("fontsize");
		if(initialFontSize == 0 || initialFontSize < 8 || initialFontSize > 22)
		{
			return;
		}

		int initialFontSizeDefault = 12;
		bool larger = initialFontSize > initialFontSizeDefault;

		if (initialFontSize > initialFontSizeDefault )
		{
			SetFontSize(initialFontSize, true, false);
		}

		if (!larger)
		{
			SetFontSize(initialFontSize, false, false);
		}
	}

	protected void BigButtonsChecked(object sender, RoutedEventArgs e)
	{
	}
	protected void BigButtonsUnchecked(object sender, RoutedEventArgs e)
	{
	}
	protected void FeedbackButtonClick(object sender, RoutedEventArgs e)
	{
		if (MainWindow.Instance!.SendMail(FeedbackTextbox.Text))
		{
			FeedbackTextbox.Text = string.Empty;
		}
	}
	protected void ExportSettingsButtonClick(object sender, RoutedEventArgs e)
	{
		var settingsExport = new SettingsExport();
		settingsExport.Export();
	}
	protected void ImportSettingsButtonClick(object sender, RoutedEventArgs e)
	{
		var settingsExport = new SettingsExport();
		settingsExport.Import();
	}
	/// <summary>
	/// Each swatch name maps to the same colour its XAML background shows. Any other sender name
	/// falls back to DarkOrange. The brush is applied to the email list and the main window, then
	/// saved as its string form.
	/// </summary>
	protected void ColorPickerMouseDown(object sender, MouseButtonEventArgs e)
	{
		if (sender is Border border)
		{
			Brush selectedColor = border.Background;

			switch (border.Name)
			{
				case "BackColor1":
				selectedColor = Brushes.AliceBlue;
				break;
				case "BackColor2":
				selectedColor = (SolidColorBrush)new BrushConverter().ConvertFromString("#FFF9E0");
				break;
				case "BackColor3":
				selectedColor = (SolidColorBrush)new BrushConverter().ConvertFromString("#EEFFEE");
				break;
				case "BackColor4":
				selectedColor = Brushes.WhiteSmoke;
				break;
				case "BackColor5":
				selectedColor = Brushes.White;
				break;
				case "BackColor6":
				selectedColor = (SolidColorBrush)new BrushConverter().ConvertFromString("#ddddff");
				break;
				default:
				selectedColor = Brushes.DarkOrange;
				break;
			}

			MainWindow.Instance!.emailListControl.Background = selectedColor;
			MainWindow.Instance!.Background = selectedColor;
			SaveSelectedColor(selectedColor);
		}
	}

	protected void SaveSelectedColor(Brush selectedColor)
	{
		RegistrySettings.SetValue("backcolor", selectedColor.ToString()!);
	}

	/// <summary>
	/// Only returns the stored string. Nothing is applied here.
	/// </summary>
	public static string? LoadSelectedColor()
	{
		return RegistrySettings.GetStringValue("backcolor");
	}

	/// <summary>
	/// Switching provider loads that provider's saved key into the password box, or clears it when
	/// none is saved. Index 2 leaves the box alone, because it is hidden in favour of the URI
	/// field. The new index is then saved and the notice is shown.
	/// </summary>
	private void _apiPickerSelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		var i = (sender as ComboBox)!.SelectedIndex;

		if(i != 2) //Jan.ai
		{
			var codec = new Codec("SylaTraAI" + ".apikey");

			// Index 4 reads apikey.3, so both entries 3 and 4 show the same key.
			string encoded = RegistrySettings.GetStringValue($"apikey.{(i == 4 ? 3 : i)}");
			if (!string.IsNullOrEmpty(encoded))
			{
				var decoded = codec.Decrypt(encoded);
				_apiKey.Password = decoded;
			}
			else
			{
				_apiKey.Password = string.Empty;
			}
		}
	
		RegistrySettings.SetValue("apiprovider", _apiPicker.SelectedIndex);
		AISelectionNotice.Visibility = Visibility.Visible;
		AISelectionChanged(i);
	}

	/// <summary>
	/// Only changes text and visibility. The label is reset to "API Key" each time because case 2
	/// changes it to "URI:".
	/// </summary>
	private void AISelectionChanged(int selected)
	{
		_apikeyLabel.Content = "API Key";

		switch (selected)
		{
			case 0:  //OpenAI
				AISelectionNotice.Content = "OpenAI has a good TOS, powerful processing (gpt-5-mini), and reasonable rates.";
				ApiCredTextblock.Visibility = Visibility.Visible;
				OpenRouterCredTextblock.Visibility = Visibility.Hidden;
				TermsArea.Visibility = _apiKey.Visibility = _apikeyLabel.Visibility = Visibility.Visible;
				JanCredTextblock.Visibility = DeepCredTextblock.Visibility = _uri.Visibility = Visibility.Hidden;
				break;
			case 1:  //deepseek
				AISelectionNotice.Content = "DeepSeek's terms do not respect your privacy. Use with caution.";
				DeepCredTextblock.Visibility = TermsArea.Visibility = _apiKey.Visibility = _apikeyLabel.Visibility = Visibility.Visible;
				OpenRouterCredTextblock.Visibility = JanCredTextblock.Visibility = ApiCredTextblock.Visibility = _uri.Visibility = Visibility.Hidden;
				break;
			case 2:  //Jan.ai
				_apikeyLabel.Content = "URI:";
				AISelectionNotice.Content = "Refer to Jan.AI's documentation for running a Local API Server";
				JanCredTextblock.Visibility =  _uri.Visibility = Visibility.Visible;
				OpenRouterCredTextblock.Visibility = DeepCredTextblock.Visibility = ApiCredTextblock.Visibility = _apiKey.Visibility = _apikeyLabel.Visibility = TermsArea.Visibility = Visibility.Hidden;
				break;
			case 3:  //OpenRouter
			case 4:
				ApiCredTextblock.Visibility = Visibility.Hidden;
				OpenRouterCredTextblock.Visibility = Visibility.Hidden;
				AISelectionNotice.Content = "OpenRouter supports free models, using google/gemma-3-4b-it:free";
				if (selected == 4)
				{
					AISelectionNotice.Content = "OpenRouter supports free models, using x-ai/grok-4-fast";
				}
				OpenRouterCredTextblock.Visibility = Visibility.Visible;
				TermsArea.Visibility = _apiKey.Visibility = _apikeyLabel.Visibility = Visibility.Visible;
				ApiCredTextblock.Visibility = JanCredTextblock.Visibility = DeepCredTextblock.Visibility = _uri.Visibility = Visibility.Hidden;
				break;
		}
	}

	/// <summary>
	/// Provider 2 always counts as having a key. Index 4 checks apikey.3. Every other index checks
	/// apikey with its own number.
	/// </summary>
	internal static bool HaveChatGPTApiKey()
	{
		int selected = (int)RegistrySettings.GetDoubleValue("apiprovider");
		if (selected == 2)
		{
			return true;
		}
		if (selected == 4)
		{
			selected = 3;
		}
		return !string.IsNullOrEmpty(RegistrySettings.GetStringValue($"apikey.{selected}"));
	}

	/// <summary>
	/// An empty box deletes both the plain "apikey" and the key for the current index. Otherwise
	/// the encrypted key is saved under the picker's SelectedIndex (index 4 under apikey.3), and that
	/// index is saved as the provider.
	/// </summary>
	internal void _apiKeyLostFocus(object sender, RoutedEventArgs e)
	{
		var i = _apiPicker.SelectedIndex;
		if (string.IsNullOrEmpty(_apiKey.Password))
		{
			RegistrySettings.Delete($"apikey");
			RegistrySettings.Delete($"apikey.{(i == 4 ? 3 : i)}");
			return;
		}

		var codec = new Codec("SylaTraAI" + ".apikey");
		var encodedkey = codec.Encrypt(_apiKey.Password);

		RegistrySettings.SetValue($"apikey.{(i == 4 ? 3 : i)}", encodedkey);
		RegistrySettings.SetValue("apiprovider", _apiPicker.SelectedIndex);
	}
}
}
