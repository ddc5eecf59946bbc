/*
 * Makes sure an ed25519 key pair without a passphrase exists for a user under the shared ssh
 * folder, and returns its private path and public key text. An existing complete pair is reused;
 * otherwise leftovers are deleted and ssh-keygen is run as a child process. Failures come back as
 * ok false with a message and empty paths rather than as exceptions.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace VeltaNor.Services
{
    public sealed class KeygenService
    {
        public (bool ok, string msg, string privatePath, string publicKey) EnsureEd25519Key(string username)
        {
            Directory.CreateDirectory(Paths.SshKeyDir);
            // User alice gives ssh/alice_ed25519 and ssh/alice_ed25519.pub under the data folder.
            var privatePath = Path.Combine(Paths.SshKeyDir, username + "_ed25519");
            var publicPath = privatePath + ".pub";

            if (File.Exists(privatePath) && File.Exists(publicPath))
            {
                return (true, "Key already exists.", privatePath, File.ReadAllText(publicPath).Trim());
            }

            // Ensure no old partial files exist
            try
            {
                // A lone half of a pair is removed so that ssh-keygen finds no existing file and
                // does not stop to ask about overwriting it.
                if (File.Exists(privatePath)) File.Delete(privatePath);
                if (File.Exists(publicPath)) File.Delete(publicPath);
            }
            catch (Exception ex)
            {
                return (false, "Cannot clean old key files: " + ex.Message, "", "");
            }

            // -N with an empty string sets no passphrase, and -q silences progress output.
            var psi = new ProcessStartInfo
            {
                FileName = "ssh-keygen",
                ArgumentList = { "-t", "ed25519", "-f", privatePath, "-N", "", "-q" },
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                RedirectStandardInput = true,
                CreateNoWindow = true
            };

            try
            {
                using var p = Process.Start(psi);
                if (p == null) return (false, "Failed to start ssh-keygen.", "", "");

                // After 15 seconds the process and its child processes are killed, and the attempt
                // is reported as a timeout.
                if (!p.WaitForExit(15000))
                {
                    try { p.Kill(true); } catch { }
                    return (false, "ssh-keygen timeout. OpenSSH Client may be misconfigured.", "", "");
                }

                var err = p.StandardError.ReadToEnd();
                if (p.ExitCode != 0)
                    return (false, "ssh-keygen failed: " + err, "", "");

                if (!File.Exists(publicPath))
                    return (false, "Public key not created. Ensure Windows 'OpenSSH Client' is installed.", "", "");

                var pub = File.ReadAllText(publicPath).Trim();
                return (true, "Key generated.", privatePath, pub);
            }
            catch (Exception ex)
            {
                // Any exception here, such as ssh-keygen failing to start, is reported as the tool
                // being unavailable.
                return (false, "ssh-keygen not available. Install Windows 'OpenSSH Client'. " + ex.Message, "", "");
            }
        }
    }
}
