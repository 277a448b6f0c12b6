/*
 * Callbacks for an account's action-button click and default-account toggle.
 */
using System.Windows.Controls;

namespace SylaTra
{
	internal interface AccountActionHandler
	{
		void ActionButtonClicked(EmailAccount au, Button button);
		void ChangeDefault(EmailAccount ua, bool ischecked);
	}
}
