using System.Text.Json;
using CalveVio;
using VeltaNor.Models;
using VeltaNor.Services;

namespace DORLEDEX.Tests
{
    [Collection("data folder")]
    public sealed class AgentTests
    {
        private readonly ServerFixture _server;

        public AgentTests(ServerFixture server) => _server = server;

        [Fact]
        public async Task ScheduledRunBacksUpToServerAndLocalCopy()
        {
            var cfg = _server.Config("/agent/{user}");
            cfg.BackupFolders.Add(ServerFixture.MakeFolder());
            cfg.AlsoLocalCopy = true;
            cfg.LocalCopyPath = Directory.CreateTempSubdirectory("dorledex-local").FullName;
            var secrets = new SecretsService();
            secrets.SaveResticPassword(ServerFixture.EncryptionPassword);
            secrets.SaveRemoteAuthPassword(ServerFixture.Password);
            var restic = new ResticService();
            Assert.True((await restic.InitRepoAsync(cfg, ServerFixture.EncryptionPassword, ServerFixture.Password)).ok);

            var result = await RunScheduledAsync(cfg);

            Assert.StartsWith("OK:", result);
            var snapshot = Assert.Single(await restic.GetSnapshotsAsync(cfg, ServerFixture.EncryptionPassword, ServerFixture.Password, default));
            Assert.Contains("scheduled", snapshot.Tags.Split(','));
            var (bytes, _) = await restic.GetSnapshotStatsAsync(cfg, ServerFixture.EncryptionPassword, ServerFixture.Password, snapshot.SnapshotId, default);
            // 10 bytes is "alpha" plus "bravo" from MakeFolder.
            Assert.Equal(10, bytes);
            Assert.Single(Directory.GetFiles(Path.Combine(cfg.LocalCopyPath, "DORLEDEX_LocalRepo", "snapshots")));
        }

        [Fact]
        public async Task ScheduledRunWithoutSecretsIsAborted()
        {
            var cfg = _server.Config("/agent/{user}");
            cfg.BackupFolders.Add(ServerFixture.MakeFolder());
            // With the secrets file gone, the scheduled run must stop before backing up and report
            // why.
            File.Delete(Paths.SecretsPath);

            Assert.Equal("FAIL: missing encryption password", await RunScheduledAsync(cfg));
        }

        /// <summary>Schedules cfg for this minute, runs the agent's BackupWorker and returns state.json's LastResult.</summary>
        private static async Task<string?> RunScheduledAsync(AppConfig cfg)
        {
            // With under 10 seconds left in the minute, wait into the next one so DailyTime still
            // matches when the worker checks it; at second 55 this waits 61 - 55 = 6 s and lands
            // at second 1.
            if (DateTime.Now.Second > 50)
                await Task.Delay(TimeSpan.FromSeconds(61 - DateTime.Now.Second));
            cfg.ScheduleEnabled = true;
            cfg.DailyTime = DateTime.Now.ToString("HH:mm");
            new ConfigService().Save(cfg);
            var statePath = Path.Combine(Paths.ProgramDataRoot, "state.json");
            // Deleting state.json first means its appearance marks this run's result, not an
            // earlier one.
            File.Delete(statePath);

            var worker = new BackupWorker();
            await worker.StartAsync(default);
            try
            {
                // Polls at most 120 × 500 ms = 60 s; if the file never appears, ReadAllText below
                // throws instead of returning.
                for (var i = 0; i < 120 && !File.Exists(statePath); i++)
                    await Task.Delay(500);
            }
            finally
            {
                await worker.StopAsync(default);
            }
            using var state = JsonDocument.Parse(File.ReadAllText(statePath));
            return state.RootElement.GetProperty("LastResult").GetString();
        }
    }
}
