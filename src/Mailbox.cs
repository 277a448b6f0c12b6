/*
 * Items for the toolbar combo boxes, shown through Name and Email.
 */
namespace SylaTra
{
	public class Mailbox
	{
		public string Name { get; set; } = string.Empty;
	}

	public class EmailAddrezz
	{
		public string Email { get; set; } = string.Empty;

		public EmailAddrezz(string email)
		{
			Email = email;
		}
	}
}
