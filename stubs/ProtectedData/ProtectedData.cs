// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled in only where the
// real package can't work (not Windows). It encrypts with AES-GCM under a key kept on this machine (a
// random key file made on first use, readable like LocalMachine-scope data) and binds the entropy as
// associated data, so Unprotect gives the bytes back only on this machine with the same entropy and
// throws CryptographicException otherwise.
using System.IO;

namespace System.Security.Cryptography
{
    public enum DataProtectionScope
    {
        CurrentUser,
        LocalMachine
    }

    public static class ProtectedData
    {
        private const int NonceSize = 12, TagSize = 16;

        private static string KeyPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "dpapi-standin", "machine.key");

        private static byte[] MachineKey()
        {
            if (File.Exists(KeyPath))
                return File.ReadAllBytes(KeyPath);

            Directory.CreateDirectory(Path.GetDirectoryName(KeyPath)!);
            var key = RandomNumberGenerator.GetBytes(32);
            File.WriteAllBytes(KeyPath, key);
            return key;
        }

        public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
        {
            var result = new byte[NonceSize + TagSize + userData.Length];
            var nonce = result.AsSpan(0, NonceSize);
            RandomNumberGenerator.Fill(nonce);
            using var aes = new AesGcm(MachineKey(), TagSize);
            aes.Encrypt(nonce, userData, result.AsSpan(NonceSize + TagSize), result.AsSpan(NonceSize, TagSize), optionalEntropy);
            return result;
        }

        public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
        {
            if (encryptedData.Length < NonceSize + TagSize)
                throw new CryptographicException("The data is not protected data.");

            var plain = new byte[encryptedData.Length - NonceSize - TagSize];
            using var aes = new AesGcm(MachineKey(), TagSize);
            aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
                encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
            return plain;
        }
    }
}
