/*
 * Fixed text for the client's own address, the subject line of encrypted mail, promotional footer
 * lines and key labels.
 */
namespace SylaTra
{
	internal static class Language
	{
		internal const string MyEmail = "myezinbox@RalriTro.example";
		internal const string EncryptedSubjectLine = "💥💥💥 Encrypted by myezinbox 💥💥💥";

		internal const string DownloadAt = "download at RalriTro.example 😊";
		internal const string FreeAIPoweredEmail = "the free AI-powered email client";
		internal const string MyPubKey = "My Pub Key";
		internal const string MyKey = "My Key";
	}
}
