/*
 * Encrypts text with DPAPI in current-user scope plus fixed entropy and returns Base64; Unprotect
 * reverses this. Empty input gives empty output both ways, and any decryption failure (bad Base64,
 * another user's data, different entropy) also returns empty, so callers cannot tell unreadable
 * from empty.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace BrideTra
{
    /// <summary>Metni bu Windows kullanıcısına bağlı olarak (DPAPI) şifreler ve çözer.</summary>
    public static class Secrets
    {
        /// <summary>
        /// The same entropy must be used to protect and unprotect; changing it makes every stored
        /// value decrypt to an empty string.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("BrideTra/1");

        public static string Protect(string plain)
        {
            if (string.IsNullOrEmpty(plain)) return string.Empty;
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), Entropy, DataProtectionScope.CurrentUser));
        }

        public static string Unprotect(string protectedText)
        {
            if (string.IsNullOrEmpty(protectedText)) return string.Empty;
            try
            {
                var bytes = ProtectedData.Unprotect(Convert.FromBase64String(protectedText), Entropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(bytes);
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
