/*
 * Wraps an AESWrapper keyed from a passcode so strings can be encrypted to text and back. A fixed
 * marker is appended before encryption and checked after decryption to confirm the expected
 * plaintext came out. Static helpers protect strings for the current Windows user with DPAPI and
 * carry the result as Base64. Encrypt and Decrypt report failure through the public success flag
 * and a null return instead of throwing.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace SylaTra {
  internal class Codec {
    // Algorithm that have been chosen for the AESWrapper:
    private AESWrapper fAesWrapper;
    private string fKey = "", fMarker = kMarker;

    private const string kMarker = "<||^1^||>";
    internal Codec(string passcode) {
      var temp = Utility.GetString(System.Text.Encoding.UTF8.GetBytes(passcode));
      // PadRight only lengthens. A 10-character key string becomes 32 characters with trailing
      // '0's, while one of 32 or more characters is left unchanged.
      fKey = temp.PadRight(32, '0');
      fAesWrapper = new AESWrapper();
      fAesWrapper.Init(fKey);
    }

    public bool success = true;

    private string EncodeBase64(string value) {
      byte[] valueBytes = System.Text.Encoding.UTF8.GetBytes(value);
      return Convert.ToBase64String(valueBytes);
    }

    private static string DecodeBase64(string value) {
      byte[] toBytes = Convert.FromBase64String(value);
      return System.Text.Encoding.UTF8.GetString(toBytes);
    }

    internal static string Protect(string data) {
      var clearBytes = System.Text.Encoding.UTF8.GetBytes(data);
      // With CurrentUser scope and no extra entropy, only the same Windows user account can
      // unprotect the result.
      var cipherBytes = System.Security.Cryptography.ProtectedData.Protect(clearBytes, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
      return Convert.ToBase64String(cipherBytes);
    }

    internal static string Unprotect(string data) {
      var cipherBytes = Convert.FromBase64String(data);
      var clearBytes = System.Security.Cryptography.ProtectedData.Unprotect(cipherBytes, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
      return System.Text.Encoding.UTF8.GetString(clearBytes);
    }


    internal string Encrypt(string data) {
      try {
        string clear = data + fMarker;
        byte[] clearBytes = Encoding.UTF8.GetBytes(clear);
        byte[] encryptedData = fAesWrapper.Encrypt(clearBytes);

        // The ciphertext is turned into text with Utility.GetString, and Decrypt reverses it with
        // Utility.HexStringToBytes, so the two must stay paired.
        return Utility.GetString(encryptedData);
      } catch (Exception ex) {
        success = false;
        return null;
      }
    }

    internal string Decrypt(string data) {
      try {
        byte[] encryptedData = Utility.HexStringToBytes(data);

        if (encryptedData == null) {
          success = false;
          return null;
        }

        byte[] clearData = fAesWrapper.Decrypt(encryptedData);

        if (clearData == null) {
          success = false;
          return null;
        }

        success = true;
        var tempString = System.Text.Encoding.UTF8.GetString(clearData);

        int pos = tempString.IndexOf(fMarker);
        // The marker must come after at least one character. Encrypting an empty string puts the
        // marker at position 0, so that string decrypts to null with success false.
        if (pos > 0) {
          var result = tempString.Substring(0, pos);
          return result;
        } else {
          success = false;
          return null;
        }

      } catch (Exception ex) {
        success = false;
        return null;
      }
    }

    internal object Decrypt(object value) {
      if (value == null) {
        return null;
      }
      // A non-string value becomes null through the as cast and then goes through the string
      // overload.
      return Decrypt(value as string);
    }
  }
}
