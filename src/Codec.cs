/*
 * Encrypts strings with a key derived from a passcode through AESWrapper, producing and accepting
 * hex text. It also protects strings for the current Windows user through ProtectedData. Encrypt
 * appends a delimiter before encrypting, and Decrypt rejects any output in which that delimiter is
 * missing.
 */
using System;
using System.Security.Cryptography;
using System.Text;


namespace SylaTra
{
    class Codec
    {
        AESWrapper _aesw;
        string _key = "";
        string _Delimiter = "<||^1^||>";

        /// <summary>
        /// Any failed Encrypt or Decrypt clears this flag, and only Decrypt sets it back to true,
        /// so read it right after the call of interest.
        /// </summary>
        public bool success = true;

        internal Codec(string passcode)
        {
            // The passcode bytes go through the same Utility.GetString conversion that Encrypt
            // applies to its output. The result is right-padded with '0' to 32 characters, and a
            // longer result is kept whole, not cut.
            string sc32 = Utility.GetString(Encoding.UTF8.GetBytes(passcode));
            _key = sc32.PadRight(32, '0');

            _aesw = new AESWrapper();
            _aesw.Init(_key);
        }

        string EncodeBase64(string value)
        {
            var plainTextBytes = Encoding.UTF8.GetBytes(value);
            return Convert.ToBase64String(plainTextBytes);
        }

        static string DecodeBase64(string value)
        {
            var valueBytes = System.Convert.FromBase64String(value);
            return System.Text.Encoding.UTF8.GetString(valueBytes);
        }

        /// <summary>
        /// Uses CurrentUser scope with no extra entropy, so only the same Windows user can
        /// unprotect the Base64 result. Failures throw to the caller because nothing here catches
        /// them.
        /// </summary>
        internal static string Protect(string data)
        {
            var b = Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(data), null, DataProtectionScope.CurrentUser));
            return b;
        }

        internal static string Unprotect(string data)
        {
            var b = ProtectedData.Unprotect(Convert.FromBase64String(data), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(b);
        }


        // encrypt and return HEXified result
        internal string Encrypt(string data)
        {
            try
            {
                var byteData = System.Text.Encoding.UTF8.GetBytes(data + _Delimiter);
                // return the hex string
                return Utility.GetString(_aesw.Encrypt(byteData));
            }
            catch (Exception ex)
            {
                success = false;
                return null;
            }
        }


        // decrypt and return, returns null if failure
        internal string Decrypt(string data)
        {
            try
            {
                // data is hexified binary, convert string to bytes
                var longbytedata = Utility.HexStringToBytes(data);
                if (longbytedata == null)
                {
                    success = false;
                    return null;
                }
                var decrypt = _aesw.Decrypt(longbytedata);
                if (decrypt == null)
                {
                    success = false;
                    return null;
                }
                success = true;
                var text = System.Text.Encoding.UTF8.GetString(decrypt);
                var index = text.IndexOf(_Delimiter);
                // Only the text before the first delimiter is returned. An empty original string
                // puts the delimiter at index 0, so it is reported as a failure.
                if (index > 0)
                {
                    return text.Substring(0, index);
                }
                success = false;
                return null;

            }
            catch (Exception ex)
            {
                success = false;
                return null;
            }
        }


        internal object Decrypt(object value)
        {
            if (value == null)
                return null;
            // The as-cast has static type string, so this calls the string overload and does not
            // recurse. A value that is not a string arrives there as null.
            return Decrypt(value as string);
        }

    }

}
