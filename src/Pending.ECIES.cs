// TEMPORARY placeholder until issue 3 lands BouncyCastleECIES.cs; delete this file then.
namespace SylaTra
{
    internal static class BouncyCastleECIES
    {
        internal static string VerifyMyKey(string me, string to) => throw new NotImplementedException();
        internal static string Encrypt(string myPrivateKey, string theirPublicKey, string plain) => throw new NotImplementedException();
        internal static string Decrypt(string me, string them, string cipher) => throw new NotImplementedException();
    }
}
