using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using Colors = System.Drawing.Color;
using System.Collections.Generic;

namespace SylaTra
{
	public partial class MainToolbar : UserControl
	{
		/// <summary>
		/// Set by each constructor run, so it refers to the most recently created toolbar.
		/// </summary>
		internal static MainToolbar Instance;
		public static string _copyright = "Copyright (c) 2023 - 2025 RalriTro.com All rights reserved";

		Colors startColor = Colors.FromArgb(203, 225, 255);
		Colors endColor = Colors.FromArgb(94, 246, 255);

		public MainToolbar()
		{
			Instance = this;

			InitializeComponent();
			Util.InDebugMode();

			EmailSelector.ItemsSource = FillAddressSelector(EmailSelector);
			EmailSelector.SelectionChanged += EmailSelectorSelectionChanged;

			MailBoxSelector.ItemsSource = FillMailboxSelector(MailBoxSelector);
			MailBoxSelector.SelectionChanged += MailboxSelectionChanged;
		}

		/// <summary>
		/// Sets the combo box's items and selection itself, and returns the list as well.
		/// </summary>
		internal static List<Mailbox> FillMailboxSelector(ComboBox combobox)
		{
			List<Mailbox> mailboxes = new List<Mailbox>() {
				new Mailbox() { Name = "Inbox"},
				new Mailbox() { Name = "Sent"},
				new Mailbox() { Name = "Drafts"},
				new Mailbox() { Name = "Spam"},
				new Mailbox() { Name = "Deleted"}
			};
			combobox.ItemsSource = mailboxes;
			combobox.SelectedIndex = 0;
			return mailboxes;
		}

		/// <summary>
		/// Index 0 is always -All-, so stored accounts start at index 1 in the same order
		/// RegistrySettings.Accounts returns them.
		/// </summary>
		internal static List<EmailAddress> FillAddressSelector(ComboBox combobox)
		{
			List<Account> accounts = RegistrySettings.Accounts();
			List<EmailAddress> emails = new List<EmailAddress>();
			emails.Add(new EmailAddress("-All-"));
			foreach (Account account in accounts)
			{
				emails.Add(new EmailAddress(account.email));
			}
			combobox.ItemsSource = emails;
			combobox.SelectedIndex = 0;
			if (accounts.Count == 0)
				combobox.Visibility = Visibility.Collapsed;
			return emails;
		}

		protected void EmailSelectorSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			var cb = sender as ComboBox;
			// Reads the item at SelectedIndex and passes it on as an EmailAddress.
			EmailAddress emailaddress = cb.Items[cb.SelectedIndex] as EmailAddress;
			MainWindow.Instance.EmailChanged(emailaddress);
		}

		protected void MailboxSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			var cb = sender as ComboBox;
			Mailbox mailbox = cb.Items[cb.SelectedIndex] as Mailbox;
			MainWindow.Instance.MailboxChanged(mailbox);
		}

		protected void MainToolbarKeyDown(object sender, KeyEventArgs e)
		{
			MainWindow.Instance.MainWindowKeyDown(sender, e);
		}

		void SwapMouseImage(Button butt, bool color)
		{
			BitmapImage bitmap = new BitmapImage();
			bitmap.BeginInit();
		}

		/// <summary>
		/// Requires BeginInit to have been called on bitmap, since this sets the source, finishes
		/// loading from images/&lt;name&gt;.png in the application resources and shows it in img.
		/// </summary>
		static void ChangeImage(BitmapImage bitmap, Image img, string image)
		{
			bitmap.UriSource = new Uri("pack://application:,,,/images/" + image + ".png", UriKind.Absolute);
			bitmap.EndInit();
			img.Source = bitmap;
		}

		protected void ButtonMouseEnter(object sender, MouseEventArgs e)
		{
			SwapMouseImage(sender as Button, true);
		}

		protected void ButtonMouseLeave(object sender, MouseEventArgs e)
		{
			SwapMouseImage(sender as Button, false);
		}

		/// <summary>
		/// A double click empties the status text.
		/// </summary>
		protected void StatusLabelMouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			StatusLabel.Content = string.Empty;
		}

		internal void SetVersion(string version)
		{
			MainLabel.ToolTip = $"   myezinbox {_copyright} {version}   ";
		}
	}
}
