using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace AutoMate.Utilities.v11
{
    /// <summary>
    /// Encrypts text with AES-GCM under a key made from the key string. The result is Base64 of
    /// the nonce, the tag and the ciphertext.
    /// </summary>
    public static class StringManager
    {
        private const int NonceSize = 12;
        private const int TagSize = 16;

        public static string EncryptAutoMateString(string text, string key)
        {
            var plain = Encoding.UTF8.GetBytes(text);
            var nonce = RandomNumberGenerator.GetBytes(NonceSize);
            var tag = new byte[TagSize];
            var cipher = new byte[plain.Length];
            using (var aes = new AesGcm(KeyBytes(key), TagSize))
            {
                aes.Encrypt(nonce, plain, cipher, tag);
            }

            return Convert.ToBase64String(nonce.Concat(tag).Concat(cipher).ToArray());
        }

        /// <summary>
        /// Gives the text back unchanged when it is no such string or the key is wrong; the tag
        /// tells a wrong key apart every time.
        /// </summary>
        public static string DecryptAutoMateString(string text, string key)
        {
            try
            {
                var data = Convert.FromBase64String(text);
                var plain = new byte[data.Length - NonceSize - TagSize];
                using (var aes = new AesGcm(KeyBytes(key), TagSize))
                {
                    aes.Decrypt(data.AsSpan(0, NonceSize), data.AsSpan(NonceSize + TagSize), data.AsSpan(NonceSize, TagSize), plain);
                }

                return Encoding.UTF8.GetString(plain);
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is CryptographicException)
            {
                return text;
            }
        }

        private static byte[] KeyBytes(string key)
        {
            return SHA256.HashData(Encoding.UTF8.GetBytes(key));
        }
    }
}
