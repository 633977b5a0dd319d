using System;
using System.Security.Cryptography;
using System.Text;

namespace FennoNo.SmartJobManager.Library
{
    /// <summary>
    /// Windows data protection in machine scope, as Base64 text, so that a file encrypted by the
    /// installer can be read by every user on the machine.
    /// </summary>
    public static class CryptoExtensions
    {
        public static string Encrypt(this string text, byte[] entropy)
        {
            var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(text), entropy, DataProtectionScope.LocalMachine);
            return Convert.ToBase64String(data);
        }

        /// <summary>
        /// Throws on text that Encrypt did not make.
        /// </summary>
        public static string Decrypt(this string text, byte[] entropy)
        {
            var data = ProtectedData.Unprotect(Convert.FromBase64String(text), entropy, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(data);
        }
    }
}
