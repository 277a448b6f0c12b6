/*
 * Persists a Microsoft.Identity.Client token cache to a file that is encrypted with Windows DPAPI
 * for the current user. SetEmail or Delete sets one static path. EnableSerialization hooks the
 * before- and after-access callbacks, which read and write that path under a shared lock. SetEmail
 * must therefore run before the cache is used, and every hooked cache uses whichever path was set
 * last.
 */
using System.Security.Cryptography;
using System.IO;

namespace SylaTra
{
	/// <summary>
	/// Provide CacheHelper which can serialize or deserialize ITokenCache
	/// </summary>
	internal static class TokenCacheHelper
	{
		private static string CacheFilePath;
		private static readonly object FileLock = new object();

		internal static void SetEmail(string folder, string scope, string email)
		{
			CacheFilePath = $"{folder}/{email}.{scope}.token";
		}

		/// <summary>
		/// Removes both the imap and smtp token files for the address, skipping either one that is
		/// absent, and leaves CacheFilePath pointing at the smtp file.
		/// </summary>
		internal static void Delete(string email)
		{
			string scope = "imap";

			CacheFilePath = $"{Util.MyFolder()}/{email}.{scope}.token";

			if (File.Exists(CacheFilePath)) File.Delete(CacheFilePath);

			scope = "smtp";

			CacheFilePath = $"{Util.MyFolder()}/{email}.{scope}.token";

			if (File.Exists(CacheFilePath)) File.Delete(CacheFilePath);
		}

		public static void EnableSerialization(Microsoft.Identity.Client.ITokenCache tokenCache)
		{
			tokenCache.SetBeforeAccess(BeforeAccessNotification);
			tokenCache.SetAfterAccess(AfterAccessNotification);
		}

		private static void BeforeAccessNotification(Microsoft.Identity.Client.TokenCacheNotificationArgs args)
		{
			lock (FileLock)
			{
				// With no file, the cache is left as it is, so the first sign-in starts empty.
				if (File.Exists(CacheFilePath))
				{
					byte[] encryptedData = File.ReadAllBytes(CacheFilePath);
					// Unprotect throws if the bytes were not protected by the same Windows user.
					byte[] decryptedData = ProtectedData.Unprotect(encryptedData, null, DataProtectionScope.CurrentUser);
					args.TokenCache.DeserializeMsalV3(decryptedData);
				}
			}
		}

		private static void AfterAccessNotification(Microsoft.Identity.Client.TokenCacheNotificationArgs args)
		{
			// if the access operation resulted in a cache update
			if (args.HasStateChanged)
			{
				lock (FileLock)
				{
					byte[] data = ProtectedData.Protect(args.TokenCache.SerializeMsalV3(), null, DataProtectionScope.CurrentUser);
					File.WriteAllBytes(CacheFilePath, data);
				}
			}
		}
	}
}
