using Renci.SshNet;
using System;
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

                        // Connect
                        sftp.Connect();

                        // Small, cheap call to confirm session is usable
                        _ = sftp.ListDirectory("/").FirstOrDefault();

                        sftp.Disconnect();
                        return (true, "Login OK");
                    }
                    catch (Renci.SshNet.Common.SshAuthenticationException)
                    {
                        return (false, "Authentication failed (username/password).");
                    }
                    catch (Exception ex)
                    {
                        return (false, "Connection failed: " + ex.Message);
                    }
                }, cts.Token);
            }
            catch (OperationCanceledException)
            {
                return (false, "Connection timeout. Check host/port/firewall/DNS.");
            }
        }
    }
}
