using System;
using System.Security.Cryptography;
using System.Text;

namespace FennoNo.SmartJobManager.Library
{
    /// <summary>
    /// Windows data protection, as Base64 text: by default in machine scope, so that a file
    /// encrypted by the installer can be read by every user on the machine.
    /// </summary>
    public static class CryptoExtensions
    {
        public static string Encrypt(this string text, byte[] entropy, DataProtectionScope scope = DataProtectionScope.LocalMachine)
        {
            var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(text), entropy, scope);
            return Convert.ToBase64String(data);
        }

        /// <summary>
        /// Throws on text that Encrypt did not make.
        /// </summary>
        public static string Decrypt(this string text, byte[] entropy, DataProtectionScope scope = DataProtectionScope.LocalMachine)
        {
            var data = ProtectedData.Unprotect(Convert.FromBase64String(text), entropy, scope);
            return Encoding.UTF8.GetString(data);
        }
    }
}
