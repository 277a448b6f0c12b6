/*
 * Resolves the sign-in application id. A non-blank value already stored under the AppID setting is
 * returned at once. Otherwise the id is downloaded, checked to be a GUID and stored, so later
 * calls skip the network. Any failure shows a message in the main window title and returns an
 * empty string, so callers must treat an empty result as no id.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace SylaTra
{
    /// <summary>
    /// Retrieves the ClientId. The value is read from the stored settings if available;
    /// otherwise it is fetched from the remote resource and stored in the settings.
    /// </summary>
    static class ClientIdProvider
    {
        private const string RemoteUrl =
            "https://apps.example/myezinbox/appid";

        /// <summary>
        /// Returns the ClientId, fetching it from the remote resource if it has not
        /// been stored yet. Subsequent calls are satisfied from the stored setting
        /// without touching the network.
        /// </summary>
        public static async Task<string> GetClientIdAsync()
        {
            string? cachedId = RegistrySettings.GetStringValue("AppID");

            if (!string.IsNullOrWhiteSpace(cachedId))
                return cachedId!;

            try
            {
                // The client, with its 20-second timeout, is created only when nothing is stored.
                // A timeout or network error ends in the catch below.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
                using var resp = await http.GetAsync(RemoteUrl).ConfigureAwait(false);

                if (resp.IsSuccessStatusCode)
                {
                    // Spaces, line breaks and double quotes are trimmed, so a reply sent as a
                    // quoted string with a trailing newline still parses as a GUID.
                    string body = (await resp.Content.ReadAsStringAsync().ConfigureAwait(false)).Trim(' ','\n',
                    '\r', '\"');
                    if (!string.IsNullOrWhiteSpace(body) && IsValidClientId(body))
                    {
                        RegistrySettings.SetValue("AppID", body);
                        return body;
                    }
                }
            }
            catch { /* fall through to the title message */ }

           MainWindow.Instance.TitleMessageThreadSafe("Unable to access Microsoft at the moment, try again later", false, true, true);
            return "";
        }

        /// <summary>
        /// Synchronous convenience wrapper; prefer <see cref="GetClientIdAsync"/> in async code.
        /// </summary>
        public static string GetClientId()
            => GetClientIdAsync().GetAwaiter().GetResult();

        /// <summary>
        /// Only text that Guid.TryParse accepts reaches SetValue, so nothing else is ever stored as
        /// the id.
        /// </summary>
        private static bool IsValidClientId(string id)
            => !string.IsNullOrWhiteSpace(id) && Guid.TryParse(id, out _);
    }
}
