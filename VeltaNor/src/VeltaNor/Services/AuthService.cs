/*
 * Checks whether a server accepts an SFTP login with a username and password, and trusts the
 * server's host key only when the user's OpenSSH known_hosts already lists it.
 * TestSftpPasswordAsync runs the blocking connect, a root directory listing and a disconnect on a
 * worker thread, and turns every outcome into an (ok, reason) pair instead of throwing.
 * KnownHostKeys is called from the host-key event during Connect and runs ssh-keygen to read the
 * stored keys.
 */
using Renci.SshNet;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace VeltaNor.Services
{
    public sealed class AuthService
    {
        /// <summary>
        /// Test SFTP login using username + personal password via Renci.SshNet.
        /// Returns (ok, reason).
        /// </summary>
        public async Task<(bool ok, string reason)> TestSftpPasswordAsync(string host, int port, string user, string password)
        {
            // The token is only handed to Task.Run; a cancellation it reports surfaces as
            // OperationCanceledException and is mapped to the timeout message below.
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(12));

            try
            {
                return await Task.Run(() =>
                {
                    try
                    {
                        var auth = new PasswordAuthenticationMethod(user, password);
                        var conn = new ConnectionInfo(host, port, user, auth)
                        {
                            Timeout = TimeSpan.FromSeconds(8)
                        };

                        using var sftp = new SftpClient(conn)
                        {
                            OperationTimeout = TimeSpan.FromSeconds(8),
                            KeepAliveInterval = TimeSpan.FromSeconds(3),
                        };
                        // Trust only a host key that OpenSSH's known_hosts holds for this server, as ssh (and restic's sftp) does.
                        sftp.HostKeyReceived += (_, e) => e.CanTrust = KnownHostKeys(host, port).Contains(Convert.ToBase64String(e.HostKey));

                        // Connect
                        sftp.Connect();

                        // Small, cheap call to confirm session is usable
                        _ = sftp.ListDirectory("/").FirstOrDefault();

                        sftp.Disconnect();
                        return (true, "Login OK");
                    }
                    catch (Renci.SshNet.Common.SshAuthenticationException)
                    {
                        // A rejected password raises SshAuthenticationException, which is reported
                        // apart from the network and host-key failures caught next.
                        return (false, "Authentication failed (username/password).");
                    }
                    catch (Exception ex)
                    {
                        // Any other failure, including a host key that known_hosts does not list,
                        // ends here with the library's message appended.
                        return (false, "Connection failed: " + ex.Message);
                    }
                }, cts.Token);
            }
            catch (OperationCanceledException)
            {
                return (false, "Connection timeout. Check host/port/firewall/DNS.");
            }
        }

        /// <summary>The base64 keys that `ssh-keygen -F` finds in the user's known_hosts for host (and port).</summary>
        private static string[] KnownHostKeys(string host, int port)
        {
            // known_hosts stores non-default ports as [host]:port, so only port 22 is looked up by
            // the bare host name; for example, host h on port 2222 is searched as [h]:2222.
            var psi = new ProcessStartInfo
            {
                FileName = "ssh-keygen",
                ArgumentList = { "-F", port == 22 ? host : $"[{host}]:{port}" },
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            using var p = Process.Start(psi)!;
            // Output is read to the end before WaitForExit so that a full stdout pipe cannot stall
            // the child process.
            var lines = p.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.TrimEntries);
            p.WaitForExit();
            // Lines starting with # are ssh-keygen's header lines, and each remaining entry reads
            // host, key type, key. A line like [h]:2222 ssh-ed25519 AAAA... therefore yields its
            // third field. Blank lines drop out at the field-count check, and no match gives an
            // empty array, so no key is trusted.
            return lines.Where(l => !l.StartsWith('#')).Select(l => l.Split(' ')).Where(f => f.Length >= 3).Select(f => f[2]).ToArray();
        }
    }
}
