/*
 * Turns a string into Base64 text that only the same Windows user can turn back, using DPAPI in
 * current-user scope, and reverses that; null or empty input gives an empty string both ways.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace ElveRel.Code.Common_Layer
{
    /// <summary>
    /// Keeps the stored passwords readable only by the current user.
    /// </summary>
    public static class DataProtection
    {
        public static string Protect(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(data);
        }

        public static string Unprotect(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            // Throws when the text is not Base64 or was protected under another user.
            byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(text), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(data);
        }
    }
}
