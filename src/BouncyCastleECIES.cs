/*
 * End-to-end encryption between users, with BouncyCastle. Each account has one X25519 key pair:
 * the private key's base64 text is kept PassMan.Encode'd under RegistrySettings "<me>.private", the public
 * key's base64 text under "<me>.public". A public key is 32 bytes, so its text is 44 characters
 * ending in exactly one '=', the form EmailProcessor cuts a received key at. Sender and receiver
 * agree on the same secret from their own private and the other's public key; its SHA-256 is the
 * AES-256-GCM key. The cipher text is base64 of nonce (12 bytes) followed by cipher and tag.
 */
using System;
using System.Text;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace SylaTra
{
    internal static class BouncyCastleECIES
    {
        /// <summary>
        /// Makes my key pair the first time and returns my public key text.
        /// </summary>
        internal static string VerifyMyKey(string me, string to)
        {
            string pub = RegistrySettings.GetStringValue($"{me}.public");
            if (!string.IsNullOrEmpty(pub) && !string.IsNullOrEmpty(RegistrySettings.GetStringValue($"{me}.private")))
                return pub;

            var generator = new X25519KeyPairGenerator();
            generator.Init(new X25519KeyGenerationParameters(new SecureRandom()));
            var pair = generator.GenerateKeyPair();
            string priv = Convert.ToBase64String(((X25519PrivateKeyParameters)pair.Private).GetEncoded());
            pub = Convert.ToBase64String(((X25519PublicKeyParameters)pair.Public).GetEncoded());
            RegistrySettings.SetValue($"{me}.private", PassMan.Encode(priv));
            RegistrySettings.SetValue($"{me}.public", pub);
            Logger.Instance.Info($"Created key pair for {me}");
            return pub;
        }

        /// <summary>
        /// myPrivateKey is the decoded private key text, theirPublicKey the friend's public key text.
        /// </summary>
        internal static string Encrypt(string myPrivateKey, string theirPublicKey, string plain)
        {
            byte[] nonce = new byte[12];
            new SecureRandom().NextBytes(nonce);
            var gcm = Cipher(true, myPrivateKey, theirPublicKey, nonce);
            byte[] input = Encoding.UTF8.GetBytes(plain);
            byte[] output = new byte[nonce.Length + gcm.GetOutputSize(input.Length)];
            Array.Copy(nonce, output, nonce.Length);
            int len = gcm.ProcessBytes(input, 0, input.Length, output, nonce.Length);
            gcm.DoFinal(output, nonce.Length + len);
            return Convert.ToBase64String(output);
        }

        /// <summary>
        /// Decrypts what them sent to me, with my private key from RegistrySettings and their public key from
        /// the address book. Returns null when it fails.
        /// </summary>
        internal static string Decrypt(string me, string them, string cipher)
        {
            try
            {
                string mine = PassMan.Decode(RegistrySettings.GetStringValue($"{me}.private"));
                string theirs = new AddressBookTable().GetTheirKey(them) as string;
                byte[] data = Convert.FromBase64String(cipher);
                byte[] nonce = new byte[12];
                Array.Copy(data, nonce, nonce.Length);
                var gcm = Cipher(false, mine, theirs, nonce);
                byte[] output = new byte[gcm.GetOutputSize(data.Length - nonce.Length)];
                int len = gcm.ProcessBytes(data, nonce.Length, data.Length - nonce.Length, output, 0);
                len += gcm.DoFinal(output, len);
                return Encoding.UTF8.GetString(output, 0, len);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error($"Failed to decrypt mail from {them} to {me}: {ex.Message}");
                return null;
            }
        }

        private static GcmBlockCipher Cipher(bool encrypt, string myPrivateKey, string theirPublicKey, byte[] nonce)
        {
            var agreement = new X25519Agreement();
            agreement.Init(new X25519PrivateKeyParameters(Convert.FromBase64String(myPrivateKey)));
            byte[] secret = new byte[agreement.AgreementSize];
            agreement.CalculateAgreement(new X25519PublicKeyParameters(Convert.FromBase64String(theirPublicKey)), secret, 0);
            byte[] key = DigestUtilities.CalculateDigest("SHA-256", secret);
            var gcm = new GcmBlockCipher(new AesEngine());
            gcm.Init(encrypt, new AeadParameters(new KeyParameter(key), 128, nonce));
            return gcm;
        }
    }
}
