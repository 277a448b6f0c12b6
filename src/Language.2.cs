/*
 * Holds fixed display strings as compile-time constants, which are copied into every caller when
 * built, so changing one means rebuilding its users.
 */
namespace SylaTra
{
    internal static class Language
    {
        internal const string MyEmail = "myezinbox@RalriTro.com";
        internal const string EncryptedSubjectLine = "💥💥💥 Encrypted by myezinbox 💥💥💥";
        internal const string DownloadAt = "download at RalriTro.com 😊";
        internal const string FreeAIPoweredEmail = "the free AI-powered email client";
        internal const string MyKey = "My Pub Key";
    }
    
}
