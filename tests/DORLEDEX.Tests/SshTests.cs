/*
 * Tests key generation and SFTP password checks against a live OpenSSH server whose port, user and
 * password come from environment variables. The key test deletes earlier key files so the first
 * call has to create a key and the second has to reuse it. The login test covers a correct login,
 * a wrong password, an unverified host key and a closed port.
 */
using System.Net;
using System.Net.Sockets;
using VeltaNor.Services;

namespace DORLEDEX.Tests
{
    /// <summary>KeygenService and AuthService against real OpenSSH: the sshd, account and password that .ci/run sets up.</summary>
    [Collection("data folder")]
    public sealed class SshTests
    {
        [Fact]
        public void KeygenMakesThenReusesAnEd25519Key()
        {
            Directory.CreateDirectory(Paths.SshKeyDir);
            // Deleting both files forces the create path, and File.Delete does nothing when a file
            // is already absent.
            foreach (var file in new[] { "keytest_ed25519", "keytest_ed25519.pub" })
                File.Delete(Path.Combine(Paths.SshKeyDir, file));
            var keygen = new KeygenService();

            var made = keygen.EnsureEd25519Key("keytest");
            Assert.True(made.ok, made.msg);
            Assert.StartsWith("ssh-ed25519 ", made.publicKey);
            Assert.Equal(Path.Combine(Paths.SshKeyDir, "keytest_ed25519"), made.privatePath);

            var reused = keygen.EnsureEd25519Key("keytest");
            Assert.Equal((true, "Key already exists.", made.publicKey), (reused.ok, reused.msg, reused.publicKey));
        }

        [Fact]
        public async Task SftpPasswordLoginIsTested()
        {
            var port = int.Parse(Env("SFTP_TEST_PORT"));
            var user = Env("SFTP_TEST_USER");
            var password = Env("SFTP_TEST_PASSWORD");
            var auth = new AuthService();

            Assert.Equal((true, "Login OK"), await auth.TestSftpPasswordAsync("127.0.0.1", port, user, password));
            Assert.Equal((false, "Authentication failed (username/password)."),
                await auth.TestSftpPasswordAsync("127.0.0.1", port, user, password + "x"));
            Assert.Equal((false, "Connection failed: Host key could not be verified."),
                await auth.TestSftpPasswordAsync("127.0.0.2", port, user, password));

            // Binding to port 0 lets the OS pick a free port, and stopping the listener leaves
            // that port closed, so connecting to it should fail.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var closedPort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var (ok, reason) = await auth.TestSftpPasswordAsync("127.0.0.1", closedPort, user, password);
            Assert.False(ok);
            Assert.StartsWith("Connection failed: ", reason);
        }

        /// <summary>
        /// A missing variable throws with a setup hint rather than passing null into the login
        /// calls.
        /// </summary>
        private static string Env(string name) =>
            Environment.GetEnvironmentVariable(name) ?? throw new InvalidOperationException(name + " is not set: start sshd as .ci/run does.");
    }
}
