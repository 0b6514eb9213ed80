/*
 * Encrypts and decrypts strings with Windows DPAPI in CurrentUser scope, so a stored value can be
 * read back only under the same Windows user account. Protected text is Base64 behind a "U:"
 * prefix, and Unprotect throws for any value without it. Empty input maps to an empty string in
 * both directions.
 */
using System;
using System.Security.Cryptography;
using System.Text;
namespace BelreTo
{
    static class PublicAccessSecurity
    {
        public static string ProtectCurrentUserStrict(string value)
        {
            if (String.IsNullOrEmpty(value)) return "";
            byte[] bytes=ProtectedData.Protect(Encoding.UTF8.GetBytes(value),null,DataProtectionScope.CurrentUser);
            return "U:"+Convert.ToBase64String(bytes);
        }
        public static string UnprotectCurrentUserStrict(string value)
        {
            if (String.IsNullOrEmpty(value)) return "";
            if(!value.StartsWith("U:",StringComparison.Ordinal))throw new CryptographicException("Ungültiger Credential-Schutzkontext.");
            byte[] bytes=ProtectedData.Unprotect(Convert.FromBase64String(value.Substring(2)),null,DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
    }
}
