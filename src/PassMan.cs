/*
 * Stores and reads account passwords through RegistrySettings, encrypted with a Codec whose key includes the
 * address. Save and Get must build the same key string or decryption fails. Encode and Decode use
 * one key that does not depend on the address.
 */
using System;
using Newtonsoft.Json.Linq;

namespace SylaTra
{
	static class PassMan
	{
		internal static void Save(string address, string password)
		{
			int letsmakesureits1 = 1;
			Codec c = new Codec($"SylaTraAI.{address}.{letsmakesureits1}");
			string epass = c.Encrypt(password);
			RegistrySettings.SetValue(address + ".password", epass);
		}

		internal static string Get(string address)
		{
			// IndexOf > 0 matches a listed domain anywhere after the first character, and such
			// addresses always get an empty string without reading settings.
			if (address.IndexOf("outlook.com") > 0 ||
				address.IndexOf("live.com") > 0 ||
				address.IndexOf("hotmail.com") > 0
			)
				return string.Empty;

			int letsmakesureits1 = 1;
			Codec c = new Codec($"SylaTraAI.{address}.{letsmakesureits1}");
			string epass = RegistrySettings.GetStringValue(address + ".password");
			// Null means there is no value under "<address>.password".
			if (epass == null)
			{
				Logger.Instance.Error("why is this null " + address);
				return string.Empty;
			}

			if (epass.Length == 0)
				epass = RegistrySettings.GetStringValue(address + ".password") ?? "";

			// Every failure path logs and returns string.Empty, so callers see a missing password
			// and an undecryptable one alike.
			if (epass.Length > 0)
			{
				string pass = c.Decrypt(epass) ?? "";
				if (pass.Length > 0)
					return pass;

				Logger.Instance.Error("Failed to decrypt password for " + address);
			}
			else
				Logger.Instance.Error("Failed to find password for " + address);

			return string.Empty;
		}

		internal static string Encode(string text)
		{
			int vv = 2;
			Codec c = new Codec($"SylaTraAI.{vv}");
			return c.Encrypt(text);
		}

		internal static string Decode( string text)
		{
			int vv = 2;
			Codec c = new Codec($"SylaTraAI.{vv}");
			return c.Decrypt(text);
		}
	}
}
