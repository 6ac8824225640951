// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which .NET offers only on Windows.
#pragma warning disable CA1416 // the stand-in runs where DPAPI is missing: Unix
using System;
using System.IO;

namespace System.Security.Cryptography
{
    public enum DataProtectionScope { CurrentUser, LocalMachine }

    /// <summary>AES-GCM under a random per-user key kept in ~/.config/dpapi-standin/key (mode 0600); the entropy is authenticated data.</summary>
    public static class ProtectedData
    {
        const int NonceSize = 12, TagSize = 16;

        public static byte[] Protect(byte[] userData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            if (userData == null) throw new ArgumentNullException(nameof(userData));
            var result = new byte[NonceSize + TagSize + userData.Length];
            var nonce = new Span<byte>(result, 0, NonceSize); RandomNumberGenerator.Fill(nonce);
            using (var aes = new AesGcm(Key(), TagSize))
                aes.Encrypt(nonce, userData, new Span<byte>(result, NonceSize + TagSize, userData.Length), new Span<byte>(result, NonceSize, TagSize), Associated(optionalEntropy, scope));
            return result;
        }

        public static byte[] Unprotect(byte[] encryptedData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            if (encryptedData == null) throw new ArgumentNullException(nameof(encryptedData));
            if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("The data is invalid.");
            var plain = new byte[encryptedData.Length - NonceSize - TagSize];
            using (var aes = new AesGcm(Key(), TagSize))
                aes.Decrypt(new ReadOnlySpan<byte>(encryptedData, 0, NonceSize), new ReadOnlySpan<byte>(encryptedData, NonceSize + TagSize, plain.Length), new ReadOnlySpan<byte>(encryptedData, NonceSize, TagSize), plain, Associated(optionalEntropy, scope));
            return plain;
        }

        static byte[] Associated(byte[] entropy, DataProtectionScope scope)
        {
            var data = new byte[1 + (entropy?.Length ?? 0)]; data[0] = (byte)scope;
            entropy?.CopyTo(data, 1); return data;
        }

        /// <summary>
        /// Both scopes share this one per-user key file, so data protected with LocalMachine can be
        /// unprotected only by the same user, whereas Windows DPAPI lets any account on the machine
        /// unprotect LocalMachine data.
        /// </summary>
        static byte[] Key()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "dpapi-standin"), path = Path.Combine(folder, "key");
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(folder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                string temp = path + "." + Guid.NewGuid().ToString("N");
                using (var stream = new FileStream(temp, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite }))
                    stream.Write(RandomNumberGenerator.GetBytes(32));
                try { File.Move(temp, path, false); } catch (IOException) { } finally { File.Delete(temp); }
            }
            var key = File.ReadAllBytes(path);
            if (key.Length != 32) throw new CryptographicException("The protection key is damaged.");
            return key;
        }
    }
}
