using System.Net;
using System.Net.Sockets;
using BackupServer;
using Microsoft.AspNetCore.Builder;
using VeltaNor.Models;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DORLEDEX.Tests
{
    /// <summary>The backup-server stand-in on 127.0.0.1 at a free port, shared by the tests of the data folder.</summary>
    public sealed class ServerFixture : IAsyncLifetime
    {
        public const string User = "alice";
        public const string Password = "server-pw";
        public const string EncryptionPassword = "encryption-pw";
        /// <summary>
        /// 1 &lt;&lt; 30 = 1073741824 bytes.
        /// </summary>
        public const long QuotaBytes = 1L << 30;

        private WebApplication? _app;
        public string Root { get; } = Directory.CreateTempSubdirectory("dorledex-server").FullName;
        public int Port { get; private set; }

        public async Task InitializeAsync()
        {
            // Port 0 makes the OS pick a free port; the listener is stopped at once so the server
            // can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            _app = BackupServerStub.Build(new[]
            {
                "--urls", $"http://127.0.0.1:{Port}", "--path", Root,
                "--user", User, "--password", Password, "--quota-bytes", QuotaBytes.ToString()
            });
            await _app.StartAsync();
        }

        public async Task DisposeAsync()
        {
            await _app!.StopAsync();
            // Removes every repository the collection wrote, so Root must be a fresh temporary
            // folder.
            Directory.Delete(Root, true);
        }

        public AppConfig Config(string repoPath) => new()
        {
            Host = "127.0.0.1",
            Port = Port,
            UseHttps = false,
            User = User,
            RepoPath = repoPath,
            UseVss = false
        };

        /// <summary>A new folder holding a.txt ("alpha") and b.txt ("bravo"): 10 bytes.</summary>
        public static string MakeFolder()
        {
            var folder = Directory.CreateTempSubdirectory("dorledex-src").FullName;
            File.WriteAllText(Path.Combine(folder, "a.txt"), "alpha");
            File.WriteAllText(Path.Combine(folder, "b.txt"), "bravo");
            return folder;
        }
    }

    /// <summary>
    /// Every class in the "data folder" collection shares one server instance.
    /// </summary>
    [CollectionDefinition("data folder")]
    public sealed class DataFolderCollection : ICollectionFixture<ServerFixture>
    {
    }
}
