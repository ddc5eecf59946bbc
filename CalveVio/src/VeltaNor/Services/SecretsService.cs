/*
 * Keeps two passwords encrypted with Windows DPAPI in a JSON file, each stored as Base64 of the
 * protected bytes. Every save reads the whole file, replaces one field and writes it back, so the
 * other password is kept. Loads decrypt a single field and return null on any failure.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace VeltaNor.Services
{
    public sealed class SecretsService
    {
        /// <summary>
        /// Protect and Unprotect must get the same entropy bytes, so changing this string leaves
        /// existing stored passwords unreadable.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("VeltaNor.Secrets.v1");

        private sealed class SecretsFile
        {
            public string ResticPasswordDpapiB64 { get; set; } = "";
            public string RemoteAuthPasswordDpapiB64 { get; set; } = "";
        }


        private static SecretsFile LoadFile()
        {
            if (!File.Exists(Paths.SecretsPath))
                return new SecretsFile();

            try
            {
                var json = File.ReadAllText(Paths.SecretsPath);
                return JsonSerializer.Deserialize<SecretsFile>(json) ?? new SecretsFile();
            }
            catch
            {
                // A malformed file is treated as empty, so the next save rewrites it with only the
                // field being set.
                return new SecretsFile();
            }
        }

        private static void SaveFile(SecretsFile sf)
        {
            Directory.CreateDirectory(Paths.ProgramDataRoot);
            var json = JsonSerializer.Serialize(sf, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(Paths.SecretsPath, json);
        }

        private static string ProtectToB64(string plainText)
        {
            // A null password is stored as the encrypted empty string, which later loads as ""
            // rather than null.
            var bytes = Encoding.UTF8.GetBytes(plainText ?? "");
            // LocalMachine scope ties the ciphertext to this machine, not a user account, so a
            // copied file won't decrypt elsewhere.
            var protectedBytes = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.LocalMachine);
            return Convert.ToBase64String(protectedBytes);
        }

        private static string? UnprotectFromB64(string b64)
        {
            // Empty default fields mean the password was never saved.
            if (string.IsNullOrWhiteSpace(b64)) return null;
            try
            {
                var protectedBytes = Convert.FromBase64String(b64);
                var bytes = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.LocalMachine);
                return Encoding.UTF8.GetString(bytes);
            }
            catch
            {
                // Bad Base64 or data protected on another machine reads as null, the same as
                // unset.
                return null;
            }
        }

        public void SaveResticPassword(string password)
        {
            var sf = LoadFile();
            sf.ResticPasswordDpapiB64 = ProtectToB64(password);
            SaveFile(sf);
        }

        public string? LoadResticPassword()
        {
            var sf = LoadFile();
            return UnprotectFromB64(sf.ResticPasswordDpapiB64);
        }
        public void SaveRemoteAuthPassword(string password)
        {
            var sf = LoadFile();
            sf.RemoteAuthPasswordDpapiB64 = ProtectToB64(password);
            SaveFile(sf);
        }

        public string? LoadRemoteAuthPassword()
        {
            var sf = LoadFile();
            return UnprotectFromB64(sf.RemoteAuthPasswordDpapiB64);
        }
    }
}
