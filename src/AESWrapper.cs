/*
 * Encrypts and decrypts byte arrays with AES in ECB mode without padding, one 16-byte block at a
 * time. Init turns a string key (through ASCII) or a byte key into one encrypting and one
 * decrypting cipher kept in fields, and it must run before Encrypt or Decrypt. Encrypt first grows
 * its input to a multiple of 16 bytes, then passes each block through a CipherStream. Decrypt does
 * the same on a copy of its input and returns null if any block can't be read in full.
 */
using System.IO;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.IO;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using System.Text;

namespace SylaTra;

class AESWrapper
{
    KeyParameter key_;
    IBufferedCipher encryptCipher_;
    IBufferedCipher decryptCipher_;

    internal void Init(string key)
    {
        this.Init(StringToBytes(key));
    }

    internal void Init(byte[] keyBytes)
    {
        if (keyBytes.Length / 8 != 256)
        {
            keyBytes = Utility.Realloc(keyBytes, 256 / 8);
        }

        // Both ciphers are built from the same key and use ECB with no padding, so each call must
        // supply whole 16-byte blocks; this is why Encrypt resizes its input and Decrypt walks in
        // 16-byte steps.
        this.key_ = ParameterUtilities.CreateKeyParameter("AES", keyBytes);
        this.encryptCipher_ = CipherUtilities.GetCipher("AES/ECB/NoPadding");
        this.encryptCipher_.Init(true, this.key_);
        this.decryptCipher_ = CipherUtilities.GetCipher("AES/ECB/NoPadding");
        this.decryptCipher_.Init(false, this.key_);
    }

    private static byte[] StringToBytes(string key)
    {
        return Encoding.ASCII.GetBytes(key);
    }

    public byte[] Encrypt(byte[] data)
    {
        // When data.Length is already a multiple of 16, Resize16 returns data itself, so res is
        // the caller's own array. Decrypt copies its input first instead.
        var res = Resize16(data);

        for (int i = 0; i < res.Length; i += 16)
        {
            var buff = Utility.MyGetBytes(res, i, i + 16);
            buff = Encrypt16(buff);
            if (buff == null)
                return null;
            Utility.ReplaceBytes(res, i, buff);
        }
        return res;
    }

    public byte[] Decrypt(byte[] data)
    {
        if (data == null)
            return null;

        var res = new byte[data.Length];
        for (int i = 0; i < data.Length; i++)
        {
            res[i] = data[i];
        }

        for (var i = 0; i < data.Length; i += 16)
        {
            var buff = Utility.MyGetBytes(data, i, i + 16);
            buff = Decrypt16(buff);
            if (buff == null)
                return null;
            Utility.ReplaceBytes(res, i, buff);
        }
        return res;
    }

    private byte[] Resize16(byte[] data)
    {
        // Example: 20 bytes gives a padCount of 4, so the array is asked to grow to 20 + 12 = 32
        // bytes.
        var padCount = data.Length % 16;
        if (padCount == 0)
            return data;
        return Utility.Realloc(data, data.Length + (16 - padCount));
    }

    private byte[] Encrypt16(byte[] data)
    {
        var Result = new MemoryStream();

        var encryptStream = new CipherStream(Result, null, encryptCipher_);
        for (var i = 0; i != data.Length / 2; i++)
        {
            encryptStream.WriteByte(data[i]);
        }
        encryptStream.Write(data, data.Length / 2, data.Length - data.Length / 2);
        // Closing finishes the cipher, so the encrypted block lands in Result;
        // MemoryStream.ToArray still works after the stream is closed.
        encryptStream.Close();
        return Result.ToArray();
    }

    private byte[] Decrypt16(byte[] data)
    {
        var decryptStream = new BinaryReader(new CipherStream(new MemoryStream(data, false), decryptCipher_, null));
        var res = new byte[data.Length];
        for (int i = 0; i != data.Length / 2; i++)
        {
            res[i] = decryptStream.ReadByte();
        }
        var remainingBytes = res.Length - data.Length / 2;
        var remainingData = decryptStream.ReadBytes(remainingBytes);
        // A short read means the final block is incomplete; returning null here makes Decrypt
        // return null.
        if (remainingData.Length < remainingBytes)
        {
            return null;
        }
        remainingData.CopyTo(res, data.Length / 2);
        return res;
    }
}
