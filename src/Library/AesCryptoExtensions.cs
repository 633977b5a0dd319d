using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace FennoNo.SmartJobManager.Library
{
    /// <summary>
    /// AES for the Mac settings files: the key is the SHA-256 of the entropy, and the text is the
    /// Base64 of the random IV followed by the cipher text.
    /// </summary>
    public static class AesCryptoExtensions
    {
        public static string EncryptAes(string text, byte[] entropy)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = DeriveKey(entropy);
                aes.GenerateIV();
                using (var encryptor = aes.CreateEncryptor())
                {
                    var plain = Encoding.UTF8.GetBytes(text);
                    return Convert.ToBase64String(aes.IV.Concat(encryptor.TransformFinalBlock(plain, 0, plain.Length)).ToArray());
                }
            }
        }

        public static string DecryptAes(string text, byte[] entropy)
        {
            var data = Convert.FromBase64String(text);
            using (var aes = Aes.Create())
            {
                aes.Key = DeriveKey(entropy);
                aes.IV = data.Take(aes.BlockSize / 8).ToArray();
                using (var decryptor = aes.CreateDecryptor())
                {
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, aes.IV.Length, data.Length - aes.IV.Length));
                }
            }
        }

        private static byte[] DeriveKey(byte[] entropy)
        {
            using (var sha = SHA256.Create())
            {
                return sha.ComputeHash(entropy);
            }
        }
    }
}
