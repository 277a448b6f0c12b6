/*
 * Declares the callbacks an implementer receives for account button clicks, a boolean flag, and
 * default-account changes.
 */
using System.Security.RightsManagement;
using System.Windows.Controls;

namespace SylaTra
{
    internal interface AccountActionHandler
    {
        void ActionButtonClicked(EmailAccount au, Button button);
        void GoogleArgh(bool isgoogle);
        void ChangeDefault(EmailAccount ua, bool ischecked);
    }
}
