/*
 * Fixed sign-in settings: the client name, the authority segment for personal accounts and the
 * local redirect address.
 */
using System.Text.Json;

namespace SylaTra
{
    internal static class SomeConstants
    {
        internal static string ClientName = "MyEzInbox";

        // Entra ID for personal accounts...
        internal static string consumers = "consumers";

        internal static string OutlookCallback = "http://localhost:64722";
    }
}
