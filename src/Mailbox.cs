/*
 * Items for the toolbar combo boxes, shown through Name and Email.
 */
namespace SylaTra
{
	public class Mailbox
	{
		public string Name { get; set; } = string.Empty;
	}

	public class EmailAddress
	{
		public string Email { get; set; } = string.Empty;

		public EmailAddress(string email)
		{
			Email = email;
		}
	}
}
