/*
 * Encrypts and decrypts short strings as URL-safe tokens for the loader's callback. A token holds
 * a 16-byte IV, the AES-CBC ciphertext, and an HMAC-SHA256 over those two, all in Base64. Both
 * keys are random and created once per application domain, so a token decrypts only in the
 * application domain that produced it.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace ControlLoading
{
    internal static class Utility
    {
        private const int IVLength = 16;
        private const int MacLength = 32;

        /// <summary>
        /// A 32-byte key makes RijndaelManaged, with its default 128-bit block, run as AES-256.
        /// </summary>
        private static readonly byte[] Key = CreateRandomBytes(32);
        private static readonly byte[] MacKey = CreateRandomBytes(32);

        private static byte[] CreateRandomBytes(int length)
        {
            byte[] bytes = new byte[length];
            new RNGCryptoServiceProvider().GetBytes(bytes);
            return bytes;
        }

        internal static string DecryptString(string value)
        {
            byte[] b = Convert.FromBase64String(value);
            // 48 bytes is the minimum token length, an IV plus a MAC with no ciphertext. Shorter
            // input is rejected before the MAC is indexed.
            if (b.Length < IVLength + MacLength)
                throw new CryptographicException("Invalid data.");

            int dataLength = b.Length - MacLength;
            byte[] expectedMac;
            using (HMACSHA256 hmac = new HMACSHA256(MacKey))
            {
                expectedMac = hmac.ComputeHash(b, 0, dataLength);
            }
            // Every MAC byte is XOR-compared and the differences are ORed together, so the
            // comparison time does not depend on where the first mismatch lies.
            int diff = 0;
            for (int i = 0; i < MacLength; i++)
                diff |= expectedMac[i] ^ b[dataLength + i];
            if (diff != 0)
                throw new CryptographicException("Invalid data.");

            // The MAC is verified before any decryption, so altered ciphertext never reaches the
            // decryptor.
            byte[] iv = new byte[IVLength];
            Buffer.BlockCopy(b, 0, iv, 0, IVLength);

            using (RijndaelManaged r = new RijndaelManaged())
            {
                MemoryStream ms = new MemoryStream();
                CryptoStream cryptStream = new CryptoStream(ms, r.CreateDecryptor(Key, iv), CryptoStreamMode.Write);
                cryptStream.Write(b, IVLength, dataLength - IVLength);
                cryptStream.FlushFinalBlock();
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        internal static string EncryptString(string value)
        {
            byte[] inputByte = Encoding.UTF8.GetBytes(value);

            using (RijndaelManaged aes = new RijndaelManaged())
            {
                aes.Key = Key;
                // A fresh IV on each call means the same URL yields a different token each time.
                aes.GenerateIV();
                byte[] iv = aes.IV;

                MemoryStream mStream = new MemoryStream();
                mStream.Write(iv, 0, iv.Length);
                CryptoStream cStream = new CryptoStream(mStream, aes.CreateEncryptor(Key, iv), CryptoStreamMode.Write);
                cStream.Write(inputByte, 0, inputByte.Length);
                cStream.FlushFinalBlock();
                byte[] data = mStream.ToArray();

                byte[] mac;
                using (HMACSHA256 hmac = new HMACSHA256(MacKey))
                {
                    mac = hmac.ComputeHash(data);
                }

                // For example, a 20-byte URL pads to 32 bytes of ciphertext. With the 16-byte IV
                // and 32-byte MAC that makes 80 bytes, which encodes to 108 Base64 characters.
                byte[] result = new byte[data.Length + mac.Length];
                Buffer.BlockCopy(data, 0, result, 0, data.Length);
                Buffer.BlockCopy(mac, 0, result, data.Length, mac.Length);
                return Convert.ToBase64String(result);
            }
        }
    }
}
