using VeltaNor.Models;
using VeltaNor.Services;

namespace DORLEDEX.Tests
{
    [Collection("data folder")]
    public sealed class ResticServiceTests
    {
        private const string Pw = ServerFixture.EncryptionPassword;
        private readonly ServerFixture _server;
        private readonly ResticService _restic = new();

        public ResticServiceTests(ServerFixture server) => _server = server;

        [Fact]
        public async Task BackupListStatsRestoreUsageAndDelete()
        {
            var folder = ServerFixture.MakeFolder();
            var cfg = _server.Config("/jobs/{user}");
            cfg.BackupFolders.Add(folder);
            var remote = ServerFixture.Password;
            Assert.True((await _restic.InitRepoAsync(cfg, Pw, remote)).ok);

            var progress = new List<BackupProgress>();
            // The "note:" tag prefix is what surfaces later as the snapshot's Note.
            var (ok, msg) = await _restic.BackupNowWithProgressAsync(cfg, Pw, remote, progress.Add, _ => { }, default, snapshotTag: "note:first_run");
            Assert.True(ok, msg);
            Assert.Contains(progress, p => p.Phase == "Backup" && p.Percent >= 0);

            var snapshot = Assert.Single(await _restic.GetSnapshotsAsync(cfg, Pw, remote, default));
            Assert.Equal("first_run", snapshot.Note);
            Assert.Equal(10, (await _restic.GetSnapshotStatsAsync(cfg, Pw, remote, snapshot.SnapshotId, default)).bytes);

            var target = Directory.CreateTempSubdirectory("dorledex-restore").FullName;
            var restored = await _restic.RestoreWithProgressAsync(cfg, Pw, remote, snapshot.SnapshotId, target, _ => { }, default);
            Assert.True(restored.ok, restored.msg);
            // Restic restores the full source path under the target; the leading '/' is trimmed
            // because Path.Combine returns a rooted second argument unchanged.
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(target, folder.TrimStart('/'), "a.txt")));

            Assert.True(await _restic.GetRepositoryUsedBytesAsync(cfg, Pw, remote, default) > 0);

            // After deletion the list must be empty, proving the only snapshot was removed.
            Assert.True((await _restic.DeleteSnapshotAsync(cfg, Pw, remote, snapshot.SnapshotId, default)).ok);
            Assert.Empty(await _restic.GetSnapshotsAsync(cfg, Pw, remote, default));

            // The repository exists and the encryption password is right, so only the wrong remote
            // password can make this fail.
            var (wrongOk, _) = await _restic.BackupNowWithProgressAsync(cfg, Pw, "wrong", _ => { }, _ => { }, default);
            Assert.False(wrongOk);
        }
    }
}
