/*
 * Encrypts and decrypts bytes with Windows DPAPI in current-user scope and a fixed extra entropy,
 * so only the same Windows user passing the same entropy can unprotect the result.
 */
using System.Security.Cryptography;
using System.Text;

namespace Lanvatix.Runtime
{
    /// <summary>Keeps secrets protected for the current Windows user (DPAPI).</summary>
    public static class WindowsCredential
    {
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Lanvatix.Studio.Credential.v1");

        public static byte[] Protect(byte[] data) { return ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser); }

        public static byte[] Unprotect(byte[] data) { return ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser); }
    }
}
