/*
 * Shows and edits one mail account in a WPF control. When the control loads, it copies the
 * Account's name and address into the text boxes and restores per-address settings from
 * RegistrySettings, most of them keyed by the address plus a suffix. As the address is typed, it
 * detects the provider and fills or clears the server fields from MailService. Authorize and
 * default-sender clicks are passed to an AccountActionHandler. The account must be set through the
 * constructor or Init before Loaded fires, because Loaded reads its fields.
 */
#pragma warning disable

using System;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shell;
using System.Windows.Threading;

namespace SylaTra
{
	public partial class EmailAccount : UserControl
	{
		/// <summary>
		/// ActionButtonClick forwards nothing while this is null.
		/// </summary>
		internal AccountActionHandler handler { get; set; }

		/// <summary>
		/// The default instance lets Loaded read name and email when the parameterless constructor
		/// is used and Init is never called.
		/// </summary>
		public Account account = new Account();

		internal EmailAccount()
		{
			InitializeComponent();
		}

		internal EmailAccount(Account account)
		{
			InitializeComponent();
			this.account = account;
		}

		protected void UserControlLoaded(object sender, RoutedEventArgs e)
		{
			AuthorizeButton.Click -= ActionButtonClick;
			AuthorizeButton.Click += ActionButtonClick;
			AdvancedButton.Click -= AdvancedButtonClick;
			AdvancedButton.Click += AdvancedButtonClick;

			// Runs on every Loaded, which can fire again after the control is reparented. Each run
			// removes the handlers before adding them, so each is attached once.
			usernameTextbox.Text = account.name;
			addressTextbox.Text = account.email;

			if (!string.IsNullOrEmpty(addressTextbox.Text))
			{
				DefaultSendEmail.Visibility = Visibility.Visible;

				// This key holds one address for the whole program, so the radio button is checked
				// only on the account whose email matches exactly, case included. Loaded never
				// unchecks it.
				string sendas = RegistrySettings.GetStringValue("compose.default");
				if (!string.IsNullOrEmpty(sendas))
				{
					if (sendas.Equals(account.email))
					{
						DefaultSendEmail.IsChecked = true;
					}
				}
			}

			DefaultSendEmail.Click -= DefaultSendEmailClick;
			DefaultSendEmail.Click += DefaultSendEmailClick;

			// If no value is stored, encryption defaults to on. On the first Loaded the Checked
			// and Unchecked handlers are attached only after the value is restored, so restoring
			// it writes nothing back.
			EncryptionCheckbox.IsChecked = RegistrySettings.GetBoolValue(addressTextbox.Text + ".encryp", true);
			EncryptionCheckbox.Checked -= EncryptionChecked;
			EncryptionCheckbox.Checked += EncryptionChecked;
			EncryptionCheckbox.Unchecked -= EncryptionUnchecked;
			EncryptionCheckbox.Unchecked += EncryptionUnchecked;

			// Only sizes from 8 to 22 are applied; a stored 30, for example, leaves the inherited
			// size.
			double fs = RegistrySettings.GetDoubleValue("fontsize");
			if ((fs > 0) && (fs >= 8) && (fs <= 22))
			{
				this.FontSize = fs;
			}

			// This handler is attached after the address box is filled, so on the first load that
			// fill does not start provider detection.
			addressTextbox.TextChanged -= addressTextboxTextChanged;
			addressTextbox.TextChanged += addressTextboxTextChanged;
		}

		protected void EncryptionChecked(object sender, RoutedEventArgs e)
		{
			// The key uses the current box text, so after the address is edited the setting is
			// saved under the new address.
			RegistrySettings.SetValue(addressTextbox.Text + ".encryp", true);
		}

		protected void EncryptionUnchecked(object sender, RoutedEventArgs e)
		{
			RegistrySettings.SetValue(addressTextbox.Text + ".encryp", false);
		}

		internal void Init(Account account)
		{
			this.account = account;
		}

		protected void ActionButtonClick(object sender, RoutedEventArgs e)
		{
			if (handler != null)
			{
				handler.ActionButtonClicked(this, sender as Button);
			}
		}

		protected void AdvancedButtonClick(object sender, RoutedEventArgs e)
		{
			Visibility collapsed = Visibility.Collapsed;

			// The first grid's visibility decides the state. The button caption, Simple or
			// Advanced, is what the text-change and lost-focus handlers read to tell whether the
			// panel is open.
			if (serverGrid1.Visibility == collapsed)
			{
				serverGrid1.Visibility = Visibility.Visible;
				serverGrid2.Visibility = Visibility.Visible;
				serverGrid3.Visibility = Visibility.Visible;
				serverGrid4.Visibility = Visibility.Visible;
				AdvancedButton.Content = "Simple";
			}
			else
			{
				serverGrid1.Visibility = collapsed;
				serverGrid2.Visibility = collapsed;
				serverGrid3.Visibility = collapsed;
				serverGrid4.Visibility = collapsed;
				AdvancedButton.Content = "Advanced";
			}
		}

		/// <summary>
		/// Provider detection runs on every keystroke. It fills the server fields from MailService
		/// when it knows the domain and clears them when it does not.
		/// </summary>
		protected void addressTextboxTextChanged(object sender, TextChangedEventArgs e)
		{
			TextBox box = sender as TextBox;
			if (box == null)
			{
				return;
			}

			// The caption check ignores case. Any caption other than authorize hides the password
			// area and skips detection.
			if (!AuthorizeButton.Content.ToString().ToLower().Equals("authorize"))
			{
				passwordGrid.Visibility = Visibility.Collapsed;
				return;
			}

			if (box.Text.Contains("@") && box.Text.Contains("."))
			{
				string emaddr = box.Text.ToLower().Trim();
				// IndexOf greater than zero means the domain must appear after the first
				// character. These providers need no password or server fields.
				if (emaddr.IndexOf("outlook.com")>0 || emaddr.IndexOf("live.com") > 0 || emaddr.IndexOf("hotmail.com") > 0)
				{
					passwordGrid.Visibility = Visibility.Collapsed;
					AdvancedButton.Visibility = Visibility.Collapsed;
					return;
				}
				// The flag is set before the question is shown, so it appears at most once even if
				// declined.
				if (emaddr.IndexOf("@gmail.com") > 0 && RegistrySettings.GetDoubleValue("gmail.help") < 1.0)
				{
					RegistrySettings.SetValue("gmail.help", 1.0);
					if (MessageBox.Show("Gmail requires myezinbox use an app password. " +
						"View help on setting up a Gmail app password?","You can always click Help or Google it later",
						MessageBoxButton.YesNo, MessageBoxImage.Question)== MessageBoxResult.Yes)
					{
						Uri uri = new Uri("https://mailapps.example/sylatra/gmail.html");
						MainWindow.Instance.OpenUri(uri);
					}
				}

				if (DeleteAccountButton.Visibility != Visibility.Visible)
				{
					passwordGrid.Visibility = Visibility.Visible;
					passwordGrid.Visibility = Visibility.Visible;
					AdvancedButton.Visibility = Visibility.Visible;
				}

				// If the domain is known, the servers are filled in and an open advanced panel is
				// collapsed by raising its Click; an unknown domain clears all four boxes.
				EmailServiceParams p = MailService.Server(box.Text);
				if (p != null)
				{
					imapTextbox.Text = p.imap;
					imapPortTextbox.Text = p.imap_port.ToString();
					smtpTextbox.Text = p.smtp;
					smtpPortTextbox.Text = p.smtp_port.ToString();
					if (AdvancedButton.Content.ToString().ToLower().Equals("simple"))
					{
						AdvancedButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
					}
				}
				else
				{
					imapTextbox.Text = imapPortTextbox.Text = smtpTextbox.Text = smtpPortTextbox.Text = string.Empty;
				}
			}
			else
			{
				// The server boxes become editable while the text lacks an @ or a dot.
				imapTextbox.IsReadOnly = imapPortTextbox.IsReadOnly = smtpTextbox.IsReadOnly = smtpPortTextbox.IsReadOnly = false;
			}
		}

		protected void addressTextboxLostFocus(object sender, RoutedEventArgs e)
		{
			if (passwordGrid.Visibility != Visibility.Visible)
			{
				return;
			}

			if (!string.IsNullOrEmpty(imapTextbox.Text))
			{
				return;
			}

			if (string.IsNullOrEmpty(addressTextbox.Text))
			{
				return;
			}

			if ((addressTextbox.Text.IndexOf(".") > addressTextbox.Text.IndexOf("@")) && AdvancedButton.Content.ToString().ToLower().Equals("advanced"))
			{
				AdvancedButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
			}
		}

		protected void usernameTextboxLostFocus(object sender, RoutedEventArgs e)
		{
			string newname = usernameTextbox.Text;
			if (string.IsNullOrEmpty(newname))
			{
				return;
			}

			// An empty name is ignored, so clearing the box keeps the old name. The name is saved
			// under account.email, not the box text.
			account.name = newname;
			RegistrySettings.SetValue(account.email + ".name", account.name);
		}

		protected void DefaultSendEmailClick(object sender, RoutedEventArgs e)
		{
			// The radio button's new checked state goes to the handler, and the box text is then
			// saved as the default address whatever that state is.
			handler.ChangeDefault(this, (sender as RadioButton).IsChecked.Value);
			RegistrySettings.SetValue("compose.default", addressTextbox.Text);
		}

		protected void DefaultSendEmailIsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
		{}

		internal void SetFontSize(double fontsize, bool larger)
		{
			// The same size is set on each listed element and then on the control itself.
			AdvancedButton.FontSize = AuthorizeButton.FontSize = DefaultSendEmail.FontSize =
			addressTextblock.FontSize = addressTextbox.FontSize = imapPortTextbox.FontSize =
			imapTextblock.FontSize = imapTextbox.FontSize = imapportTextblock.FontSize =
			passwordTextblock.FontSize = passwordTextbox.FontSize = passwordTextbox.FontSize =
			passwordTextbox.FontSize = smtpPortTextbox.FontSize = smtpTextblock.FontSize =
			smtpTextbox.FontSize= smtpportTextblock.FontSize =usernameTextblock.FontSize =
			usernameTextbox.FontSize = fontsize;
			this.FontSize = fontsize;
		}

		protected void passwordChanged(object sender, RoutedEventArgs e)
		{
			// The hint text shows only while the password box is empty.
			passwordTextblock.Visibility = string.IsNullOrEmpty(passwordTextbox.Password)?Visibility.Visible:Visibility.Collapsed;
		}
	}
}
