/*
 * Backs a snapshot list view for restic backups. Refresh reads the restic password and the remote
 * login password from SecretsService and settings from ConfigService, then asks ResticService for
 * the snapshot list and fills Snapshots. A background loop then adds each snapshot's size and file
 * count. The download, restore and delete commands repeat the same password checks and report
 * progress and results through StatusText. Any update to Snapshots or StatusText that may come
 * from a worker thread goes through Ui, which moves it onto the WPF dispatcher.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.Diagnostics;
using System.Windows;
using System.Windows.Forms;
using VeltaNor.Core;
using VeltaNor.Models;
using VeltaNor.Services;

namespace VeltaNor.ViewModels
{
    public sealed class BackupsViewModel : NotifyBase
    {
        /// <summary>
        /// Each view model builds its own service instances, and every command uses these three.
        /// </summary>
        private readonly ConfigService _cfgSvc = new ConfigService();
        private readonly SecretsService _secSvc = new SecretsService();
        private readonly ResticService _restic = new ResticService();

        /// <summary>
        /// The view binds to this list. Refresh replaces its contents, and the stats loop edits the
        /// items in place.
        /// </summary>
        public ObservableCollection<SnapshotInfo> Snapshots { get; } = new();

        private SnapshotInfo? _selectedSnapshot;
        public SnapshotInfo? SelectedSnapshot
        {
            get => _selectedSnapshot;
            // The setter raises PropertyChanged on every assignment, even when the value is
            // unchanged.
            set { _selectedSnapshot = value; OnPropertyChanged(); }
        }

        private string _statusText = "";
        public string StatusText
        {
            get => _statusText;
            set { _statusText = value; OnPropertyChanged(); }
        }

        public RelayCommand RefreshCommand { get; }
        public RelayCommand DownloadCommand { get; }
        public RelayCommand RestoreCommand { get; }
        public RelayCommand DeleteCommand { get; }

        public BackupsViewModel()
        {
            // Each command only starts its private async method. Selection and password checks
            // happen inside those methods.
            RefreshCommand = new RelayCommand(async _ => await Refresh());
            DownloadCommand = new RelayCommand(async _ => await DownloadSelected());
            RestoreCommand = new RelayCommand(async _ => await RestoreSelected());
            DeleteCommand = new RelayCommand(async _ => await DeleteSelected());
        }

        private async Task Refresh()
        {
            var pw = _secSvc.LoadResticPassword();
            // Every action needs the restic password, so a blank one stops the action before any
            // service call.
            if (string.IsNullOrWhiteSpace(pw)) { StatusText = "Missing password. Please sign in again."; return; }

            var remotePw = _secSvc.LoadRemoteAuthPassword();

            var cfg = _cfgSvc.Load();
            var backend = (cfg.Backend ?? "").Trim();
            // The remote password may be empty only when the trimmed backend equals "sftp",
            // ignoring case. For example, " SFTP " passes with no remote password, while a null
            // backend becomes "" and needs one.
            if (!string.Equals(backend, "sftp", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(remotePw))
            {
                StatusText = "Missing backup server login password. Please sign in again.";
                return;
            }

            StatusText = "Loading snapshots...";
            var list = await _restic.GetSnapshotsAsync(cfg, pw, remotePw, CancellationToken.None);

            // The list is cleared and refilled in one dispatcher call, so the view never sees a
            // half-built list.
            Ui(() =>
            {
                Snapshots.Clear();
                foreach (var s in list) Snapshots.Add(s);
                StatusText = $"Loaded {Snapshots.Count} snapshot(s). Calculating sizes...";
            });

            // compute stats in background
            _ = Task.Run(async () =>
            {
                // The loop is started and not awaited, so Refresh returns while sizes are still
                // loading. It fetches stats one snapshot at a time, and a failure on one snapshot
                // skips only that snapshot.
                for (var i = 0; i < list.Count; i++)
                {
                    var snap = list[i];
                    try
                    {
                        var (bytes, files) = await _restic.GetSnapshotStatsAsync(cfg, pw, remotePw, snap.SnapshotId, CancellationToken.None);
                        Ui(() =>
                        {
                            // The item is looked up by id instead of updating snap directly. If
                            // the list has been reloaded in the meantime, only a snapshot with the
                            // same id still shown gets the values.
                            var item = Snapshots.FirstOrDefault(x => x.SnapshotId == snap.SnapshotId);
                            if (item != null)
                            {
                                item.TotalBytes = bytes;
                                item.TotalFiles = files;
                            }
                            // Invoke runs synchronously, so i still holds this iteration's value.
                            // The third of five snapshots shows (3/5).
                            StatusText = $"Loaded {Snapshots.Count} snapshot(s). Calculating sizes... ({i + 1}/{list.Count})";
                        });
                    }
                    catch
                    {
                        // ignore per-snapshot stat errors
                    }
                }

                Ui(() => StatusText = $"Loaded {Snapshots.Count} snapshot(s).");
            });
        }

        private async Task DownloadSelected()
        {
            // The selection is checked before the folder dialog opens, so the dialog is never
            // shown without a target.
            if (SelectedSnapshot == null) { StatusText = "Select a snapshot."; return; }
            var pw = _secSvc.LoadResticPassword();
            if (string.IsNullOrWhiteSpace(pw)) { StatusText = "Missing password. Please sign in again."; return; }

            var remotePw = _secSvc.LoadRemoteAuthPassword();

            using var dlg = new FolderBrowserDialog
            {
                Description = "Choose a folder to download (restore) this backup into"
            };
            // Cancelling the dialog returns without changing StatusText.
            if (dlg.ShowDialog() != DialogResult.OK) return;

            var cfg = _cfgSvc.Load();
            var backend = (cfg.Backend ?? "").Trim();
            if (!string.Equals(backend, "sftp", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(remotePw))
            {
                StatusText = "Missing backup server login password. Please sign in again.";
                return;
            }

            var snapId = SelectedSnapshot.SnapshotId;
            if (string.IsNullOrWhiteSpace(snapId)) { StatusText = "No snapshot selected."; return; }

            var shortId = snapId;
            // The id is cut to its first 8 characters for the folder name. An id shorter than that
            // is used whole.
            if (shortId.Length > 8) shortId = shortId.Substring(0, 8);
            // Files go into a new subfolder of the chosen folder. Its name combines the short id
            // with the local time to the second.
            var outDir = Path.Combine(dlg.SelectedPath, $"DORLEDEX_Backup_{shortId}_{DateTime.Now:yyyyMMdd_HHmmss}");
            Directory.CreateDirectory(outDir);

            StatusText = "Downloading...";
            // The progress callback may run off the UI thread, so each update goes through Ui. A
            // percentage is shown only once the total file count is known.
            var (ok, msg) = await _restic.RestoreWithProgressAsync(cfg, pw, remotePw, snapId, outDir, p =>
            {
                Ui(() =>
                {
                    if (p.TotalFiles > 0)
                        StatusText = $"Downloading... {p.Percent:0}% ({p.FilesDone:n0}/{p.TotalFiles:n0} files)";
                    else
                        StatusText = $"Downloading... ({p.FilesDone:n0} files)";
                });
            }, CancellationToken.None);

            // Lenient: when only restoring metadata failed (the folders and all files are there), count it as success
            if (!ok && IsRestoreMetadataWarning(msg))
            {
                // A failure whose message matches a metadata-only fragment is reported as success,
                // and the message is replaced.
                ok = true;
                msg = "Download completed, but Windows blocked restoring some timestamps/attributes (this is usually OK).";
            }

            StatusText = (ok ? "OK: " : "FAIL: ") + msg;

            if (ok)
            {
                try
                {
                    // On success the new folder opens in Explorer. A failure to launch it is
                    // ignored, and the status keeps the OK message.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "explorer.exe",
                        Arguments = QuoteArg(outDir),
                        UseShellExecute = true
                    });
                }
                catch { }
            }
        }

        /// <summary>
        /// Works like DownloadSelected, except that it restores straight into the chosen folder,
        /// with no subfolder, no blank-id check and no Explorer window.
        /// </summary>
        private async Task RestoreSelected()
        {
            if (SelectedSnapshot == null) { StatusText = "Select a snapshot."; return; }
            var pw = _secSvc.LoadResticPassword();
            if (string.IsNullOrWhiteSpace(pw)) { StatusText = "Missing password. Please sign in again."; return; }

            // SFTP needs no server password; other backends need the login password entered once at Sign in
            var remotePw = _secSvc.LoadRemoteAuthPassword();

            using var dlg = new FolderBrowserDialog { Description = "Choose restore target folder" };
            if (dlg.ShowDialog() != DialogResult.OK) return;

            var cfg = _cfgSvc.Load();
            var backend = (cfg.Backend ?? "").Trim();
            if (!string.Equals(backend, "sftp", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(remotePw))
            {
                StatusText = "Missing backup server login password. Please sign in again.";
                return;
            }

            StatusText = "Restoring...";
            // SelectedSnapshot is read again here, after the dialog, so it uses whatever is
            // selected when the dialog closes.
            var (okR, msgR) = await _restic.RestoreWithProgressAsync(cfg, pw, remotePw, SelectedSnapshot.SnapshotId, dlg.SelectedPath, p =>
            {
                Ui(() =>
                {
                    if (p.TotalFiles > 0)
                        StatusText = $"Restoring... {p.Percent:0}% ({p.FilesDone:n0}/{p.TotalFiles:n0} files)";
                    else
                        StatusText = $"Restoring... ({p.FilesDone:n0} files)";
                });
            }, CancellationToken.None);

            // Lenient: when only restoring metadata failed (the folders and all files are there), count it as success
            if (!okR && IsRestoreMetadataWarning(msgR))
            {
                okR = true;
                msgR = "Restore completed, but Windows blocked restoring some timestamps/attributes (this is usually OK).";
            }

            StatusText = (okR ? "OK: " : "FAIL: ") + msgR;
        }

        private async Task DeleteSelected()
        {
            // Several at once: the marked snapshots; if none is marked, the selected one
            var targets = Snapshots.Where(s => s.IsMarked).ToList();
            // The single selected snapshot is used only when no snapshot is marked.
            if (targets.Count == 0 && SelectedSnapshot != null)
                targets.Add(SelectedSnapshot);

            if (targets.Count == 0) { StatusText = "Select snapshot(s) to delete."; return; }

            var pw = _secSvc.LoadResticPassword();
            if (string.IsNullOrWhiteSpace(pw)) { StatusText = "Missing password. Please sign in again."; return; }

            var remotePw = _secSvc.LoadRemoteAuthPassword();

            // SFTP needs no server password; other backends need the login password entered once at Sign in
            var cfg = _cfgSvc.Load();
            var backend = (cfg.Backend ?? "").Trim();
            if (!string.Equals(backend, "sftp", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(remotePw))
            {
                StatusText = "Missing backup server login password. Please sign in again.";
                return;
            }

            var deleted = 0;
            // Deletions run one after another and stop at the first failure. Snapshots already
            // deleted stay deleted, and the list is not reloaded on that path.
            foreach (var s in targets)
            {
                StatusText = $"Deleting... ({deleted + 1}/{targets.Count})";
                var (okD, msgD) = await _restic.DeleteSnapshotAsync(cfg, pw, remotePw, s.SnapshotId, CancellationToken.None);
                if (!okD)
                {
                    StatusText = "FAIL: " + msgD;
                    return;
                }
                deleted++;
            }

            StatusText = $"OK: Deleted {deleted} snapshot(s).";
            // The reload sets its own status at once, so the OK message shows only briefly.
            await Refresh();
        }

        private static bool IsRestoreMetadataWarning(string msg)
        {
            // A null or blank message never counts as a metadata warning, so the result stays a
            // failure.
            if (string.IsNullOrWhiteSpace(msg)) return false;

            // Lower-casing first makes the fragment match ignore case.
            var m = msg.ToLowerInvariant();
            // restic's usual error fragments when restoring metadata fails
            return m.Contains("failed to restore timestamp")
                || m.Contains("error restoring creation time")
                || m.Contains("error restoring file attributes")
                || m.Contains("failed to restore file attributes");
        }

        /// <summary>
        /// Calls the action directly when there is no application dispatcher or the caller is
        /// already on the UI thread. Otherwise the dispatcher runs it and this call waits.
        /// </summary>
        private static void Ui(Action a)
        {
            try
            {
                var d = System.Windows.Application.Current?.Dispatcher;
                if (d != null && !d.CheckAccess()) d.Invoke(a);
                else a();
            }
            catch { a(); }
        }

        private static string QuoteArg(string path)
        {
            // Quotes are added only when the path contains a space. "C:\My Backups\X" gets quotes,
            // while C:\Backups\X is passed unchanged.
            if (!path.Contains(' ')) return path;
            return "\"" + path + "\"";
        }
    }
}
