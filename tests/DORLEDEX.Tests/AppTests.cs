using VeltaNor.Services;
using VeltaNor.ViewModels;

namespace DORLEDEX.Tests
{
    [Collection("data folder")]
    public sealed class AppTests
    {
        private readonly ServerFixture _server;

        public AppTests(ServerFixture server) => _server = server;

        [Fact]
        public async Task SetupSavesTestsAndInitializesTheServer()
        {
            File.Delete(Paths.ConfigPath);
            var secrets = new SecretsService();
            secrets.SaveResticPassword(ServerFixture.EncryptionPassword);
            secrets.SaveRemoteAuthPassword(ServerFixture.Password);
            var vm = new SetupViewModel
            {
                Host = "127.0.0.1", Port = _server.Port, User = ServerFixture.User, RepoPath = "/setup/{user}", UseHttps = false
            };

            vm.SaveConfigCommand.Execute(null);
            var saved = new ConfigService().Load();
            Assert.Equal(("127.0.0.1", _server.Port, ServerFixture.User, "/setup/{user}", false),
                (saved.Host, saved.Port, saved.User, saved.RepoPath, saved.UseHttps));

            vm.TestCommand.Execute(null);
            // Until returns silently after 30 s, so the next assert reports whatever status was
            // reached.
            await Until(() => vm.StatusMessage != "Testing server...");
            Assert.Equal("Server OK", vm.StatusMessage);

            // Only the stored remote password changes; the test must then fail with code E2001.
            secrets.SaveRemoteAuthPassword("wrong");
            vm.TestCommand.Execute(null);
            await Until(() => vm.StatusMessage != "Testing server...");
            Assert.Contains("E2001", vm.StatusMessage);

            secrets.SaveRemoteAuthPassword(ServerFixture.Password);
            vm.InitCommand.Execute(null);
            // Init writes to StatusText behind a bracketed prefix, hence the "] OK:" match.
            await Until(() => vm.StatusText.Contains("OK: ") || vm.StatusText.Contains("FAIL: "));
            Assert.Contains("] OK: Repository initialized", vm.StatusText);
            // "/setup/{user}" maps to Root/setup/alice on disk, where the repository's config file
            // must appear.
            Assert.True(File.Exists(Path.Combine(_server.Root, "setup", ServerFixture.User, "config")));
        }

        [Fact]
        public async Task QuotaIsReadFromTheServer()
        {
            var cfg = _server.Config("/{user}");
            var userDir = Directory.CreateDirectory(Path.Combine(_server.Root, ServerFixture.User)).FullName;
            File.WriteAllBytes(Path.Combine(userDir, "blob"), new byte[1234]);
            var quota = new QuotaApiService();

            var q = await quota.TryGetQuotaAsync(cfg, ServerFixture.Password, default);
            Assert.True(q.Ok, q.Error);
            // Available is quota minus used: 1073741824 - 1234 = 1073740590.
            Assert.Equal((ServerFixture.QuotaBytes, 1234L, ServerFixture.QuotaBytes - 1234), (q.TotalBytes, q.UsedBytes, q.AvailBytes));

            var denied = await quota.TryGetQuotaAsync(cfg, "wrong", default);
            Assert.False(denied.Ok);
            Assert.Equal("HTTP 401", denied.Error);
        }

        private static async Task Until(Func<bool> done)
        {
            // At most 300 × 100 ms = 30 s of polling.
            for (var i = 0; i < 300 && !done(); i++)
                await Task.Delay(100);
        }
    }
}
