/*
 * Encrypts and decrypts byte arrays with AES in ECB mode without padding, one 16-byte block at a
 * time. Init must run first: it builds the key and two ciphers that Encrypt and Decrypt then
 * share. Encrypt pads its input with ReallocToMultipleOf16, and both methods slice the array into
 * blocks that pass through a BouncyCastle CipherStream.
 */
using System;
using System.IO;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.IO;
using Org.BouncyCastle.OpenSsl;

namespace SylaTra
{
    class AESWrapper
    {
        private KeyParameter key;
        /// <summary>
        /// Both ciphers stay null until Init runs, and each call to Init replaces them with ciphers
        /// bound to the new key.
        /// </summary>
        private IBufferedCipher encryptCipher;
        private IBufferedCipher decryptCipher;
        internal void Init(string key)
        {
            // The string is turned into ASCII bytes, so each non-ASCII character becomes '?' in
            // the key.
            Init(GetBytes(key));
        }
        internal void Init(byte[] keyBytes)
        {
            // Length divided by 8 equals 256 only for lengths of 2048 to 2055 bytes, so any other
            // key, such as a 10-byte one, is handed to Utility.Realloc with a target of 32 bytes,
            // the size of an AES-256 key.
            if (keyBytes.Length / 8 != 256)
            {
                keyBytes = Utility.Realloc(keyBytes, 32);
            }

            key = ParameterUtilities.CreateKeyParameter("AES", keyBytes);
            encryptCipher = CipherUtilities.GetCipher("AES/ECB/NoPadding");
            encryptCipher.Init(true, this.key);

            decryptCipher = CipherUtilities.GetCipher("AES/ECB/NoPadding");
            decryptCipher.Init(false, this.key);
        }
        static private byte[] GetBytes(string key)
        {
            return System.Text.Encoding.ASCII.GetBytes(key);
        }
        public byte[] Encrypt(byte[] data)
        {
            // ECB without padding needs whole blocks: a 20-byte input has 20 % 16 = 4 and grows by
            // 12 to 32 bytes. When the length is already a multiple of 16, the caller's own array
            // comes back and is the one passed to ReplaceBytes.
            byte[] rump = ReallocToMultipleOf16(data);

            for (int i = 0; i < rump.Length; i += 16)
            {
                byte[] block = Utility.MyGetBytes(rump, i, i+16);

                block = EncryptBlock(block);

                if (block == null)
                    return null;

                Utility.ReplaceBytes(rump, i, block);
            }
            return rump;
        }
        public byte[] Decrypt(byte[] data)
        {
            if (data == null)
                return null;

            // Decrypted blocks go into this copy, not into data.
            byte[] rump = new byte[data.Length];
            for (int i = 0; i < data.Length; i++)
                rump[i] = data[i];

            for (int i = 0; i < data.Length; i += 16)
            {
                byte[] block = Utility.MyGetBytes(data, i, i+16);
                block = DecryptBlock(block);
                if (block == null)
                    return null;
                Utility.ReplaceBytes(rump, i, block);
            }
            return rump;
        }
        private byte[] ReallocToMultipleOf16(byte[] data)
        {
            int size = data.Length % 16;
            if (size == 0)
                return data;

            return Utility.Realloc(data, data.Length + (16 - size));
        }
        private byte[] EncryptBlock(byte[] data)
        {
            MemoryStream memoryStream = new();
            CipherStream stream = 
                new (memoryStream, null, encryptCipher);

            // Half the block goes in byte by byte and the rest in one Write, which is 8 and 8 for
            // a 16-byte block. Closing the stream finishes the cipher, which pushes the encrypted
            // block into memoryStream before ToArray reads it.
            for (int i = 0; i != data.Length / 2; ++i)
                stream.WriteByte(data[i]);

            stream.Write(data, data.Length/2, data.Length - data.Length / 2);

            stream.Close();

            return memoryStream.ToArray();
        }
        private byte[] DecryptBlock(byte[] data)
        {
            BinaryReader reader = new (
                new CipherStream(
                    new MemoryStream(data, false),
                    decryptCipher, null));

           byte[] result = new byte[data.Length];

            for (int i = 0; i != data.Length / 2; ++i)
                result[i] = reader.ReadByte();

            // For a 16-byte block num is 16 - 8 = 8. A short read means the cipher gave back fewer
            // bytes than the block, and the null returned then makes Decrypt return null too.
            int num = result.Length - data.Length / 2; //7 for a 16 byte cipher
            byte[] buffer = reader.ReadBytes(num);

            if(buffer.Length < num)
                return null;

            buffer.CopyTo(result, data.Length / 2); 

            return result;
        }
    }
}
