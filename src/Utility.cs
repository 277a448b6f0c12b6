/*
 * Keeps per-user settings and the mail account list in the registry, and supplies loose conversion
 * and byte-array helpers. Every RegistrySettings accessor goes through Key(), which opens or
 * creates the per-user subkey on each call and caches only the user name in a static field.
 * Several setters write both the registry and ConfigurationManager.AppSettings. The window size
 * and location go to Properties.Settings instead. The account list is one comma-separated registry
 * value that SaveEmails, AddEmail and RemoveEmail rewrite and GetEmails parses, and Accounts turns
 * it into Account objects with passwords from PassMan. Utility's object converters map null or
 * unparsable input to 0, false or an empty string rather than throwing.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;

namespace SylaTra
{
    /// <summary>
    /// Holds per-user settings under HKCU\Software\SylaTraAI\&lt;user name&gt;, so Windows
    /// accounts sharing a machine each keep their own accounts and window layout.
    /// </summary>
    public class RegistrySettings
    {
        /// <summary>
        /// Filled by the first Key() call and reused by every later call, so Username() is only
        /// consulted while this is still null.
        /// </summary>
        private static string userName;
        internal static RegistryKey Key()
        {
            if (userName == null)
            {
                userName = Username();
            }
            // CreateSubKey opens a key that exists and creates it otherwise, so each level of
            // Software\SylaTraAI\<user> is ensured before use and the returned key is writable.
            return Registry.CurrentUser.CreateSubKey("Software").CreateSubKey("SylaTraAI").CreateSubKey(userName);
        }

        /// <summary>
        /// Username must have some value or we have problems
        /// </summary>
        /// <returns>user name</returns>
        internal static string Username()
        {
            var name = Environment.UserName;
            if (string.IsNullOrEmpty(name))
            {
                var id = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
                if (id.Contains('\\'))
                {
                    name = id.Split('\\')[1];
                }
            }
            if (string.IsNullOrEmpty(name))
            {
                // A fixed name keeps Key() from being handed a null or empty subkey name.
                return "Unknown";
            }
            return name;      
        }

 
        /// <summary>
        /// Read through registry values
        /// </summary>
        internal static void DebugRegistryValues()
        {
            using (var key = Key())
            {
                if (key != null)                
                {
                    foreach (var valueName in key.GetValueNames())
                    {
                        var registryValue = key.GetValue(valueName)?.GetType().Name;
                    }
                }
            }
        }

        #region ---------------------------------------------------------------------------- Getters ( Key only )

        /// <summary>
        /// Booleans are stored as the text "1" or "0" by SetValue(string, bool); any other integer
        /// reads as false, and text that is not an integer makes int.Parse throw. A missing value
        /// returns defaul.
        /// </summary>
        internal static bool GetBoolValue(String field, bool defaul = false)
        {
            var value = Key().GetValue(field, null);
            if (value == null)
            {
                return defaul;
            }
            return int.Parse(value.ToString()) == 1;
        }

        /// <summary>
        /// A missing value yields the 0 default; present values are parsed from their text with the
        /// current culture, so both a DWORD and a string such as "1.5" are accepted.
        /// </summary>
        internal static double GetDoubleValue(String field)
        {
            var value = Key().GetValue(field, 0);
            if (value == null)
            {
                return 0;
            }
            return double.Parse(value.ToString());
        }


        internal static string GetStringValue(String field)
        {
            // Returns null when the value is absent, so callers can tell "never set" from an empty
            // string.
            var value = Key().GetValue(field, null);
            return value?.ToString();
        }

        /// <summary>
        /// Null means the value is absent and an empty string means it exists but is empty;
        /// otherwise entries are trimmed and sorted, e.g. " b@x, a@x" becomes "a@x,b@x". Case and
        /// duplicates are kept.
        /// </summary>
        internal static string GetEmails()
        {
            var emails = Key().GetValue("emails", null);
            if (emails == null)
            {
                return null;
            }
            if (string.IsNullOrEmpty(emails.ToString()))
            {
                return string.Empty;
            }
            return string.Join(",", emails.ToString().Split(',').Select(x => x.Trim()).OrderBy(x=>x));
        }
        #endregion

        #region ---------------------------------------------------------------------------- Setters ( Key only )


        internal static void SetValue(String field, String value)
        {
            // Stored as REG_SZ, then mirrored into AppSettings under the same name.
            Key().SetValue(field, value);
            ConfigurationManager.AppSettings[field] = value;
        }

        internal static void SaveEmails(String value)
        {
            if (value == null)
            {
                value = string.Empty;
            }
            value = string.Join(",", value.ToLower().Split(',').Select(x => x.Trim()).OrderBy(x => x));
            Key().SetValue("emails", value);
            ConfigurationManager.AppSettings["emails"] = value;
        }
        /// <summary>
        /// Appends the address as given, with no lowercasing, trimming or duplicate check. Accounts
        /// skips repeated addresses when the list is read back, and AppSettings is not updated
        /// here.
        /// </summary>
        internal static void AddEmail(String value)
        {
            var key = Key();
            // GetEmails returns the trimmed, sorted form, so appending also rewrites the earlier
            // entries in that form.
            var existing = GetEmails();
            if (string.IsNullOrEmpty(existing))
            {
                key.SetValue("emails", value);
            }
            else
            {
                existing += ("," + value);
                key.SetValue("emails", existing);
            }
        }

        /// <summary>
        /// remove email from registry and email list
        /// </summary>
        /// <param name="email"></param>
        internal static void RemoveEmail(string email)
        {
            if (string.IsNullOrEmpty(email))
            {
                return;
            }
            // The address is lowercased, trimmed and then passed through EmailUtil.Strip before it
            // is used to build the per-account value names and to search the list.
            email = EmailUtil.Strip(email.ToLower().Trim());
            var regKey = Key();
            // Delete logs and continues when a value is absent, so an account lacking some of
            // these values is still removed.
            Delete(regKey, $"{email}.private");
            Delete(regKey, $"{email}.public");
            Delete(regKey, $"{email}.encryp");
            Delete(regKey, $"{email}.imap");
            Delete(regKey, $"{email}.password");
            Delete(regKey, $"{email}.read");
            var emails = regKey.GetValue("emails", string.Empty).ToString().ToLower();
            // IndexOf is a substring test and only decides whether to go on; the exact per-entry
            // match happens in the loop below.
            if (emails.IndexOf(email) == -1)
            {
                return; // shouldn't happen
            }
            // The whole list is this one address, so it is emptied without splitting.
            if (emails.Equals(email))
            {
                // was last one
                regKey.SetValue("emails", string.Empty);
                return;
            }
            // Rebuilds the list without the address, keeping order and trimming entries; e.g.
            // removing "b@x" from "a@x, b@x,c@x" gives "a@x,c@x". AppSettings is not updated here.
            var all = emails.Split(',');
            emails = string.Empty;
            for (var i = 0; i < all.Length; i++)
            {
                var thisMail = all[i].Trim();
                if (thisMail.Equals(email))
                {
                    continue; // this is the one we are deleting
                }
                if (string.IsNullOrEmpty(emails))
                {
                    emails = thisMail;
                }
                else
                {
                    emails += "," + thisMail;
                }
            }
            regKey.SetValue("emails", emails);
        }

        internal static void SetValue(String field, bool value)
        {
            // Written as "1"/"0" text, the form GetBoolValue parses back.
            Key().SetValue(field, value ? "1" : "0");
            ConfigurationManager.AppSettings[field] = value ? "1" : "0";
        }

        internal static void SetValue(String field, double value)
        {
            // RegistryKey.SetValue stores a double as its string text (REG_SZ), which
            // GetDoubleValue parses back; AppSettings gets the same text.
            Key().SetValue(field, value);
            ConfigurationManager.AppSettings[field] = value.ToString();
        }

        internal static object? LastRead(String address)
        {
            // Returns the Unix-seconds text written by UpdateRead, or null when the address has
            // never been marked.
            return GetStringValue($"{address}.read");
        }

        internal static void UpdateRead(String address, DateTime lastCheckTimestamp)
        {
            // For a Utc DateTime the offset is zero, while Local or Unspecified use the local
            // offset, so the stored seconds describe an absolute instant.
            DateTimeOffset dateTimeOffset = new DateTimeOffset(lastCheckTimestamp);
            long unixTimestamp = dateTimeOffset.ToUnixTimeSeconds();
            SetValue($"{address}.read", unixTimestamp.ToString());
        }
        #endregion

        #region ---------------------------------------------------------------------------- Setters & Getters ( both Properties and Key )

        /// <summary>
        /// Save
        /// </summary>
        /// <param name="w"></param>
        /// <param name="h"></param>
        /// <param name="x"></param>
        /// <param name="y"></param>
        internal static void SaveSizeLocation(int w, int h, int x, int y)
        {
            // Ints are stored as DWORD values, which GetSizeLocation unboxes with a direct int
            // cast.
            var key = Key();
            key.SetValue("w", w);
            key.SetValue("h", h);
            key.SetValue("x", x);
            key.SetValue("y", y);

            // The same four numbers are also persisted to the application settings; Save() writes
            // them out.
            Properties.Settings.Default.w = w;
            Properties.Settings.Default.h = h;
            Properties.Settings.Default.x = x;
            Properties.Settings.Default.y = y;
            Properties.Settings.Default.Save();
        }


        /// <summary>
        /// Retrieve ask size and location from registry and convert to int
        /// </summary>
        /// <param name="w"></param>
        /// <param name="h"></param>
        /// <param name="x"></param>
        /// <param name="y"></param>
        internal static void GetSizeLocation(out int w, out int h, out int x, out int y)
        {
            var key = Key();
            // Missing values default to 0; the (int) cast needs each value to be a DWORD, as
            // SaveSizeLocation writes them.
            w = (int) key.GetValue("w", 0);
            h = (int) key.GetValue("h", 0);
            x = (int) key.GetValue("x", 0);
            y = (int) key.GetValue("y", 0);
        }

        internal static void SaveSize(string what, int w, int h)
        {
            // Values are named "<what>.w" and "<what>.h", so each window name keeps its own size;
            // nothing is written to Properties.Settings here.
            var key = Key();
            key.SetValue(what + ".w", w);
            key.SetValue(what + ".h", h);
        }

        internal static void GetSize(string what, out int w, out int h)
        {
            var key = Key();
            // Same DWORD requirement as GetSizeLocation; a size that was never saved reads as 0 by
            // 0.
            w = (int) key.GetValue(what + ".w", 0);
            h = (int) key.GetValue(what + ".h", 0);
        }

        /// <summary>
        /// Move registry value and delete old one
        /// </summary>
        /// <param name="regkey"></param>
        /// <param name="badkey"></param>
        /// <param name="goodkey"></param>
        internal static void Move(RegistryKey regkey, String badkey, String goodkey)
        {
            // A missing source is logged and nothing is changed.
            var value = regkey.GetValue(badkey, null);
            if (value == null)
            {
                Logger.Instance.Info("no " + badkey + " to move");
                return;
            }
            Logger.Instance.Info($"set {goodkey} to {value}");
            // SetValue infers the kind from the boxed type, so an int stays a DWORD and a string
            // stays REG_SZ; the new name is written before the old one is deleted, so the value is
            // never absent under both names.
            regkey.SetValue(goodkey, value);
            Logger.Instance.Info("remove up " + badkey);
            Delete(regkey, badkey);
        }

        /// <summary>
        /// Delete something from the registry
        /// </summary>
        /// <param name="regkey">parent registry key</param>
        /// <param name="value">value to delete</param>
        internal static void Delete(RegistryKey regkey, string value)
        {
            // DeleteValue throws when the value does not exist; the error is logged and swallowed
            // so callers can delete names that may be absent.
            try
            {
                regkey.DeleteValue(value);
            }
            catch (Exception)
            {
                Logger.Instance.Error("Failed to delete " + value);
            }
        }

        /// <summary>
        /// Delete something from the registry
        /// </summary>
        /// <param name="value">value to delete</param>
        internal static void Delete(string value)
        {
            // Same as the overload above but against Key(), and failures are ignored without
            // logging.
            var key = Key();
            try
            {
                key.DeleteValue(value);
            }
            catch (Exception)
            {
            }
        }
        #endregion

        /// <summary>
        /// Build the account list
        /// </summary>
        /// <returns>the accounts</returns>
        internal static List<Account> Accounts()
        {
            string addresses = string.Empty;
            var accounts = new List<Account>();
            // Works from the trimmed, sorted list from GetEmails, so the returned accounts come
            // out in that sorted order.
            var emails = GetEmails();
            if (!string.IsNullOrEmpty(emails))
            {
                foreach (var address in emails.Split(','))
                {
                    // Each entry gets its password from PassMan and, when "<email>.name" exists, a
                    // display name; this happens before the duplicate check.
                    var account = new Account();
                    account.email = address;
                    account.password = PassMan.Get(account.email);

                    var name = GetStringValue(account.email + ".name");
                    if (name != null)
                    {
                        account.name = name;
                    }
                    // Duplicates are found by exact string match on the trimmed entry, so only the
                    // first copy is kept and entries differing only in case are both kept.
                    if (accounts.FirstOrDefault(k => k.email == address) == null)
                    {
                        // don't add if dup
                        if (addresses.Length > 0)
                        {
                            addresses += ",";
                        }
                        addresses += account.email.Trim().ToLower();
                        accounts.Add(account);
                    }
                }
            }
            return accounts;
        }

        internal static string GetComposeDefault()
        {
            // Null when no default is stored.
            return GetStringValue("compose.default");
        }
    }

    /// <summary>
    /// Static helpers for converting boxed values of unknown type and for copying, patching,
    /// growing and decoding byte arrays.
    /// </summary>
    public class Utility
    {


        /// <summary>
        ///     Test to see if app folder is writable (don't use if installed in Program Files on Win10 or lower)
        /// </summary>
        /// <returns>bool</returns>
        private static bool CanWriteToCurrentFolder()
        {            
            // The relative path resolves against the process's current directory.
            var fileName = @".\" + "tmpfileonly23.tmp";
            FileStream? fs = null;
            try
            {
                // OpenWrite creates the file when it is missing, so success shows the directory
                // accepts new files.
                fs = File.OpenWrite(fileName);
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return false;
            }
            // The handle is closed first because an open handle would make File.Delete fail.
            fs.Close();
            // clean up
            File.Delete(fileName);
            return true;
        }

        /// <summary>
        ///     Backup a file
        /// </summary>
        /// <param name="from">file name</param>
        /// <param name="to">backup file name</param>
        private static void Backup(string from, string to)
        {
            // A missing source is a no-op.
            if (!File.Exists(from))
            {
                return;
            }
            // File.Copy without overwrite throws when the target exists, so an old backup is
            // removed first.
            if (File.Exists(to))
            {
                File.Delete(to);
            }
            File.Copy(from, to);
        }


        /// <summary>
        ///     Convert any numeric to an int
        /// </summary>
        /// <param name="thing">any object</param>
        /// <returns>int</returns>
        private static int GetInt(object thing)
        {
            // Each boxed type is tested exactly because unboxing must name the stored type; e.g. a
            // boxed short cannot be cast straight to int.
            if (thing == null)
            {
                return 0;
            }
            if (thing.GetType() == typeof(int))
            {
                return (int)thing;
            }
            if (thing.GetType() == typeof(short))
            {
                return ((short)thing);
            }

            if (thing.GetType() == typeof(float))
            {
                // Floating values are truncated toward zero: 2.9 gives 2 and -2.9 gives -2.
                return (int)(float)thing;
            }
            if (thing.GetType() == typeof(double))
            {
                return (int)(double)thing;
            }

            if (thing.GetType() == typeof(byte))
            {
                return ((byte)thing);
            }

            if (thing.GetType() == typeof(Int64))
            {
                return (int)(Int64)thing;
            }
            if (thing.GetType() == typeof(Int32))
            {
                return (int)thing;
            }

            if (thing.GetType() == typeof(Int16))
            {
                return ((Int16)thing);
            }

            if (thing.GetType() == typeof(UInt16))
            {
                return ((UInt16)thing);
            }
            // Any other type, such as decimal or text, goes through its string form; text that is
            // not a whole number, such as "3.5", returns 0.
            try
            {
                if (thing.GetType() == typeof(string))
                {
                    return int.Parse((string)thing);
                }
                return int.Parse(thing.ToString());
            }
            catch (Exception)
            {
                return 0;
            }
        }

        internal static string GetString(object thing)
        {
            // Null and DBNull both become an empty string.
            if (thing == null)
            {
                return string.Empty;
            }
            if (thing.GetType() == typeof(string))
            {
                return (string)thing;
            }
            if (thing.GetType() == typeof(DBNull))
            {
                return string.Empty;
            }
            // Byte arrays become uppercase hex with two digits per byte, e.g. {0x0A, 0xFF} gives
            // "0AFF"; the zero pad keeps bytes below 16 two characters wide.
            if (thing.GetType() == typeof(byte[]))
            {
                var sb = new StringBuilder();
                var bytes = (byte[])thing;
                for (var i = 0; i < bytes.Length; i++)
                {
                    if (bytes[i] < 16)
                    {
                        sb.Append("0" + bytes[i].ToString("X"));
                    }
                    else
                    {
                        sb.Append(bytes[i].ToString("X"));
                    }
                }
                return sb.ToString();
            }
            return thing.ToString();
        }

        private static bool GetBool(object thing)
        {
            if (thing == null)
            {
                return false;
            }

            if (thing.GetType() == typeof(bool))
            {
                return (bool)thing;
            }

            if (thing.GetType() == typeof(Boolean))
            {
                return (Boolean)thing;
            }
            // Any non-bool input counts as true only when its text is "true" in any case, so "1"
            // or "yes" give false.
            return thing.ToString().ToLower().Equals("true");
        }

        /// <summary>
        ///     Convert any numeric to a double
        /// </summary>
        /// <param name="thing">any object</param>
        /// <returns>double</returns>
        internal static double GetDouble(object thing)
        {
            if (thing == null)
            {
                return 0;
            }
            if (thing.GetType() == typeof(double))
            {
                return (double)thing;
            }
            if (thing.GetType() == typeof(int))
            {
                return ((int)thing);
            }
            if (thing.GetType() == typeof(Int16))
            {
                return ((Int16)thing);
            }

            if (thing.GetType() == typeof(float))
            {
                return ((float)thing);
            }

            if (thing.GetType() == typeof(byte))
            {
                return ((byte)thing);
            }

            if (thing.GetType() == typeof(Int64))
            {
                return (Int64)thing;
            }

            if (thing.GetType() == typeof(Int32))
            {
                return ((Int32)thing);
            }
            if (thing.GetType() == typeof(Int16))
            {
                return ((Int16)thing);
            }

            // Types not listed, such as decimal or strings, are parsed from their text with 0 on
            // failure.
            return ParseDouble(thing);
        }

        /// <summary>
        /// Same dispatch as GetDouble, narrowed to float; a double beyond float range becomes
        /// infinity.
        /// </summary>
        internal static float GetFloat(object thing)
        {
            if (thing == null)
            {
                return 0;
            }
            if (thing.GetType() == typeof(double))
            {
                return (float)(double)thing;
            }
            if (thing.GetType() == typeof(int))
            {
                return ((int)thing);
            }
            if (thing.GetType() == typeof(Int16))
            {
                return ((Int16)thing);
            }

            if (thing.GetType() == typeof(float))
            {
                return ((float)thing);
            }

            if (thing.GetType() == typeof(byte))
            {
                return ((byte)thing);
            }

            if (thing.GetType() == typeof(Int64))
            {
                return (Int64)thing;
            }

            if (thing.GetType() == typeof(Int32))
            {
                return ((Int32)thing);
            }
            if (thing.GetType() == typeof(Int16))
            {
                return ((Int16)thing);
            }

            // Falls back to the text parse, then narrows the result.
            return (float)ParseDouble(thing);
        }

        /// <summary>
        ///     Parse the text of any object as a double
        /// </summary>
        /// <param name="thing">any object</param>
        /// <returns>double, 0 when it can't be parsed</returns>
        private static double ParseDouble(object thing)
        {
            if (thing == null)
            {
                return 0;
            }
            try
            {
                // double.Parse uses the current culture, so whether "1,5" is one and a half
                // depends on the machine's settings.
                return double.Parse(thing.ToString());
            }
            catch (Exception)
            {
                return 0;
            }
        }

        internal static void ReplaceBytes(byte[] bytes, int start, byte[] with)
        {
            // Null or empty arrays and a negative start leave bytes unchanged.
            if (start < 0 || bytes == null || with == null || bytes.Length < 1 || with.Length < 1)
            {
                return;
            }
            // Overwrites in place and stops at the end of bytes, so a long patch is cut off; e.g.
            // length 4, start 2, with {9,9,9} changes indices 2 and 3 only, and a start past the
            // end writes nothing.
            for (var i = 0; i < with.Length && start + i < bytes.Length; i++)
            {
                bytes[start + i] = with[i];
            }
        }

        /// <summary>
        /// Get/Copy a subset of an array of bytes
        /// </summary>
        /// <param name="bytes">the src of bytes</param>
        /// <param name="start">start (inclusive)</param>
        /// <param name="stop">stop (exclusive)</param>
        /// <returns></returns>
        internal static byte[]? MyGetBytes(byte[] bytes, int start, int stop)
        {
            // An empty or reversed range returns null rather than an empty array; stop must not
            // exceed bytes.Length or the copy below throws.
            if (start >= stop)
            {
                return null;
            }
            // Copies bytes[start] up to but not including bytes[stop], e.g. start 2, stop 5 gives
            // three bytes.
            var b = new byte[stop - start];
            for (var i = 0; i < b.Length; i++)
            {
                b[i] = bytes[i + start];
            }

            return b;
        }

        /// <summary>
        /// Realloc to be larger
        /// </summary>
        /// <param name="bytes">original data</param>
        /// <param name="newSize">new size</param>
        /// <returns>new array</returns>
        internal static byte[] Realloc(byte[] bytes, int newSize)
        {
            // Copies the first min(old, new) bytes, so a smaller newSize truncates and a larger
            // one leaves a zero tail.
            var b = new byte[newSize];
            for (var i = 0; i < b.Length; i++)
            {
                if (i < bytes.Length)
                {
                    b[i] = bytes[i];
                }
                else
                {
                    b[i] = 0;
                }
            }
            return b;
        }

        internal static byte[]? HexStringToBytes(string text)
        {
            // Null or empty text returns null without calling the decoder.
            if (text == null || text.Length == 0)
            {
                return null;
            }
            try
            {
                // BouncyCastle's Hex decoder does the conversion; any decode error is printed and
                // turned into null.
                return Org.BouncyCastle.Utilities.Encoders.Hex.Decode(text);
            }
            catch (Exception e)
            {
                Console.WriteLine("HexStringToBytes failed " + e.Message);
                return null;
            }
        }
    }
}
