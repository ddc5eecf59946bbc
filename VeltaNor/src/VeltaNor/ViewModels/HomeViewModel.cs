/*
 * Drives the home screen of a restic-based backup client. It exposes the folder list, daily
 * schedule, optional local-copy settings, quota figures and live backup progress as bindable
 * properties and commands. Settings edits reload the config from ConfigService, change a few
 * fields and save it back, so values written elsewhere survive. The quota state combines a server
 * API reading or a configured gigabyte limit with restic repository usage and the total size of
 * the selected folders. When the folders exceed the remaining space, IsOverQuota disables backup
 * and scheduling. A backup runs restic against the configured repository and, if that succeeds and
 * a local path is set, runs again into a repository under that path.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using System.Threading.Tasks;
using VeltaNor.Core;
using VeltaNor.Services;
using VeltaNor.Models;

namespace VeltaNor.ViewModels
{
    /// <summary>
    /// Every setter raises OnPropertyChanged for itself and for any read-only property computed
    /// from it, so bindings to derived text stay current.
    /// </summary>
    public sealed class HomeViewModel : NotifyBase
    {
        /// <summary>
        /// Each view model creates its own service instances; nothing here shares them with other
        /// screens.
        /// </summary>
        private readonly ConfigService _cfgSvc = new ConfigService();
        private readonly SecretsService _secSvc = new SecretsService();
        private readonly ResticService _restic = new ResticService();
        private readonly QuotaApiService _quotaApi = new QuotaApiService();
        /// <summary>
        /// Config snapshot, reassigned from disk by every save and refresh path; the quota getters
        /// read its QuotaGb when no server total is known.
        /// </summary>
        private AppConfig _cfg;

        private string _dailyTime = "02:00";
        private string _backupNote = "";
        private string _lastStatus = "";
        private bool _isRunning;
        private double _progressPercent;
        private string _progressPhase = "Idle";
        private string _progressDetails = "";
        private string _advancedLog = "";

        private string? _selectedFolder;
        private bool _alsoLocalCopy;
        private string _localCopyPath = "";

        // Quota / usage
        private long _quotaTotalBytes;
        /// <summary>
        /// Byte counts from the server API or restic, together with _quotaTotalBytes above; a total
        /// of zero means "no server figure", and the getters then fall back to the configured
        /// gigabyte limit.
        /// </summary>
        private long _quotaUsedBytes;
        /// <summary>
        /// Sum of file sizes under every entry in Folders, computed on a worker thread by
        /// RefreshSelectedFoldersSizeAsync.
        /// </summary>
        private long _selectedFoldersBytes;
        private string _quotaStatusText = "";
        private bool _isOverQuota;

        /// <summary>
        /// Seeded from the saved config; any add or remove starts a size rescan through the handler
        /// attached in the constructor.
        /// </summary>
        public ObservableCollection<string> Folders { get; }

        public string DailyTime
        {
            get => _dailyTime;
            set { _dailyTime = value; OnPropertyChanged(nameof(DailyTime)); }
        }

        public string BackupNote
        {
            get => _backupNote;
            set { _backupNote = value; OnPropertyChanged(nameof(BackupNote)); }
        }

        public string LastStatus
        {
            get => _lastStatus;
            set { _lastStatus = value; OnPropertyChanged(nameof(LastStatus)); }
        }

        /// <summary>
        /// IsNotRunning is computed from this field, so both names are raised; the commands use
        /// IsNotRunning as their CanExecute.
        /// </summary>
        public bool IsRunning
        {
            get => _isRunning;
            set
            {
                _isRunning = value;
                OnPropertyChanged(nameof(IsRunning));
                OnPropertyChanged(nameof(IsNotRunning));
            }
        }

        public bool IsNotRunning => !IsRunning;

        public double ProgressPercent
        {
            get => _progressPercent;
            set
            {
                _progressPercent = value;
                OnPropertyChanged(nameof(ProgressPercent));
                OnPropertyChanged(nameof(ProgressPercentText));
            }
        }

        /// <summary>
        /// The "0" format rounds to a whole number, e.g. 42.6 shows as "43%".
        /// </summary>
        public string ProgressPercentText => $"{ProgressPercent:0}%";

        public string ProgressPhase
        {
            get => _progressPhase;
            set { _progressPhase = value; OnPropertyChanged(nameof(ProgressPhase)); }
        }

        public string ProgressDetails
        {
            get => _progressDetails;
            set { _progressDetails = value; OnPropertyChanged(nameof(ProgressDetails)); }
        }

        public string AdvancedLog
        {
            get => _advancedLog;
            set { _advancedLog = value; OnPropertyChanged(nameof(AdvancedLog)); }
        }

        public string? SelectedFolder
        {
            get => _selectedFolder;
            set { _selectedFolder = value; OnPropertyChanged(nameof(SelectedFolder)); }
        }

        public RelayCommand AddFolderCommand { get; }
        public RelayCommand RemoveSelectedFolderCommand { get; }
        public RelayCommand ApplyScheduleCommand { get; }
        public RelayCommand RemoveScheduleCommand { get; }
        public RelayCommand BackupNowCommand { get; }

        public RelayCommand BrowseLocalCopyCommand { get; }

        /// <summary>
        /// The setter persists at once through SaveLocalCopySettings, which reloads the config and
        /// writes both local-copy fields. The constructor assigns LocalCopyPath first, so this save
        /// writes the loaded path back unchanged.
        /// </summary>
        public bool AlsoLocalCopy
        {
            get => _alsoLocalCopy;
            set { _alsoLocalCopy = value; OnPropertyChanged(nameof(AlsoLocalCopy)); SaveLocalCopySettings(); }
        }

        /// <summary>
        /// Unlike AlsoLocalCopy, this setter does not save; BrowseLocalCopyCommand saves explicitly
        /// after picking a path.
        /// </summary>
        public string LocalCopyPath
        {
            get => _localCopyPath;
            set { _localCopyPath = value; OnPropertyChanged(nameof(LocalCopyPath)); }
        }

        public string QuotaStatusText
        {
            get => _quotaStatusText;
            set { _quotaStatusText = value; OnPropertyChanged(nameof(QuotaStatusText)); OnPropertyChanged(nameof(ShowQuotaMessage)); }
        }

        public bool ShowQuotaMessage => !string.IsNullOrWhiteSpace(QuotaStatusText);

        /// <summary>
        /// A server-reported total takes priority; otherwise QuotaGb of zero or less means no
        /// limit, and a positive value is shown as the whole number of gigabytes.
        /// </summary>
        public string QuotaTotalText
        {
            get
            {
                if (_quotaTotalBytes > 0)
                    return FormatBytes(_quotaTotalBytes);
                if (_cfg.QuotaGb <= 0)
                    return "Unlimited";
                return $"{_cfg.QuotaGb} GB";
            }
        }
        public string QuotaUsedText => FormatBytes(_quotaUsedBytes);
        public string QuotaRemainingText
        {
            get
            {
                // Clamped at zero, so usage above the total shows "0 B" remaining rather than a
                // negative size.
                if (_quotaTotalBytes > 0)
                    return FormatBytes(Math.Max(0, _quotaTotalBytes - _quotaUsedBytes));
                if (_cfg.QuotaGb <= 0)
                    return "Unlimited";
                // The cast to long comes before the multiplications so that large limits do not
                // overflow int, e.g. QuotaGb 50 gives 53,687,091,200 bytes; with 10 GB used the
                // remaining text is "40 GB".
                long quotaBytes = (long)_cfg.QuotaGb * 1024L * 1024L * 1024L;
                return FormatBytes(Math.Max(0, quotaBytes - _quotaUsedBytes));
            }
        }
        public string SelectedFoldersSizeText => FormatBytes(_selectedFoldersBytes);

        public bool IsOverQuota
        {
            get => _isOverQuota;
            set
            {
                // The equality guard skips redundant notifications. A real change makes the two
                // commands whose CanExecute tests this flag requery it; the null-conditional calls
                // skip commands that are not yet assigned.
                if (_isOverQuota == value) return;
                _isOverQuota = value;
                OnPropertyChanged(nameof(IsOverQuota));
                BackupNowCommand?.RaiseCanExecuteChanged();
                ApplyScheduleCommand?.RaiseCanExecuteChanged();
            }
        }

        public HomeViewModel()
        {
            // The config must be loaded first because Folders, DailyTime and the local-copy fields
            // are initialised from it.
            _cfg = _cfgSvc.Load();

            Folders = new ObservableCollection<string>(_cfg.BackupFolders);
            // The returned task is discarded, so scans run unawaited and may overlap. An add or
            // remove through the commands also starts one from SaveFolders.
            Folders.CollectionChanged += (_, __) => _ = RefreshSelectedFoldersSizeAsync();

            DailyTime = _cfg.DailyTime;

            LocalCopyPath = _cfg.LocalCopyPath;
            AlsoLocalCopy = _cfg.AlsoLocalCopy;

            // Duplicates are ignored by exact string comparison, so paths that differ only in
            // letter case or a trailing separator count as distinct entries.
            AddFolderCommand = new RelayCommand(_ =>
            {
                using var dlg = new FolderBrowserDialog
                {
                    Description = "Select a folder to back up"
                };

                if (dlg.ShowDialog() == DialogResult.OK && !string.IsNullOrWhiteSpace(dlg.SelectedPath))
                {
                    if (!Folders.Contains(dlg.SelectedPath))
                    {
                        Folders.Add(dlg.SelectedPath);
                        SaveFolders();
                        LastStatus = "Folder added.";
                    }
                }
            }, _ => IsNotRunning);

            // The command removes the first entry equal to SelectedFolder and clears the selection
            // so the list has no stale highlight.
            RemoveSelectedFolderCommand = new RelayCommand(_ =>
            {
                if (SelectedFolder == null)
                {
                    LastStatus = "Select a folder to remove.";
                    return;
                }

                Folders.Remove(SelectedFolder);
                SelectedFolder = null;
                SaveFolders();
                LastStatus = "Folder removed.";
            }, _ => IsNotRunning);

            // The over-quota test repeats the CanExecute condition so that a direct Execute call
            // is still refused.
            ApplyScheduleCommand = new RelayCommand(_ =>
            {
                if (IsOverQuota)
                {
                    LastStatus = "Over quota. Please free up space or reduce selection before enabling schedule.";
                    return;
                }
                // Only two-digit, 24-hour input is accepted: "02:00" and "23:59" pass, while
                // "2:00" and "24:00" fail.
                if (!IsValidTime(DailyTime))
                {
                    LastStatus = "Invalid time format (HH:mm).";
                    return;
                }

                // Update config and enable schedule
                _cfg = _cfgSvc.Load();
                // Only DailyTime and ScheduleEnabled are changed here; the rest of the freshly
                // loaded config is saved back as it was on disk.
                _cfg.DailyTime = DailyTime;
                _cfg.ScheduleEnabled = true;
                _cfgSvc.Save(_cfg);

                // build a friendly folder list for the message
                string folderList = Folders.Count == 0
                    ? "(no folders selected)"
                    : string.Join(", ", Folders.Select(f => System.IO.Path.GetFileName(f.TrimEnd('\\', '/'))).Where(n => !string.IsNullOrWhiteSpace(n)));

                // Trailing separators are trimmed so "C:\Data\" yields "Data". A drive root such
                // as "C:\" yields an empty name and is dropped, and if every name is dropped this
                // fallback text is used.
                if (string.IsNullOrWhiteSpace(folderList)) folderList = "(selected folders)";

                // The message mentions the local copy under the same condition BackupNow uses to
                // decide on the second run.
                if (AlsoLocalCopy && !string.IsNullOrWhiteSpace(LocalCopyPath))
                {
                    LastStatus = $"Schedule enabled. Your folders ({folderList}) will be backed up daily at {DailyTime} to DORLEDEX Backup Server and to your local encrypted copy ({LocalCopyPath}).";
                }
                else
                {
                    LastStatus = $"Schedule enabled. Your folders ({folderList}) will be backed up daily at {DailyTime} to DORLEDEX Backup Server.";
                }
            }, _ => IsNotRunning && !IsOverQuota);

            // The command clears only the flag; DailyTime and the folder list stay saved for
            // re-enabling later.
            RemoveScheduleCommand = new RelayCommand(_ =>
            {
                _cfg = _cfgSvc.Load();
                _cfg.ScheduleEnabled = false;
                _cfgSvc.Save(_cfg);
                LastStatus = "Schedule disabled.";
            }, _ => IsNotRunning);

            // Errors are caught inside BackupNow, so the async lambda does not let exceptions
            // escape to the dispatcher.
            BackupNowCommand = new RelayCommand(async _ => await BackupNow(), _ => IsNotRunning && !IsOverQuota);

            BrowseLocalCopyCommand = new RelayCommand(_ =>
            {
                using var dlg = new FolderBrowserDialog
                {
                    Description = "Select a folder on your USB/external drive for the local encrypted copy"
                };

                // Cancelling the dialog leaves the previous path and the saved config untouched.
                if (dlg.ShowDialog() == DialogResult.OK && !string.IsNullOrWhiteSpace(dlg.SelectedPath))
                {
                    LocalCopyPath = dlg.SelectedPath;
                    SaveLocalCopySettings();
                    LastStatus = "Local copy location saved.";
                }
            }, _ => IsNotRunning);

            // reset progress
            ProgressPhase = "Idle";
            ProgressPercent = 0;
            ProgressDetails = "";

            // The status reflects the saved schedule flag, not whether the time is valid.
            LastStatus = _cfg.ScheduleEnabled
                ? $"Ready. Schedule is enabled (daily at {DailyTime})."
                : "Ready. No schedule enabled.";

            // Both refreshes run unawaited. Each one ends by recomputing the over-quota state
            // where it can, so whichever finishes later sees both the folder size and the quota
            // figures.
            _ = RefreshSelectedFoldersSizeAsync();
            _ = RefreshQuotaAsync();
        }

        private async Task RefreshSelectedFoldersSizeAsync()
        {
            try
            {
                // The collection is copied before Task.Run so the worker does not enumerate the
                // observable collection while the UI may change it.
                var folders = Folders.ToList();
                long total = await Task.Run(() =>
                {
                    long sum = 0;
                    foreach (var f in folders)
                        sum += GetDirectorySizeSafe(f);
                    return sum;
                });

                // After the await, execution resumes on the caller's context, so the notifications
                // below reach bindings from there; any failure leaves the previous size in place.
                _selectedFoldersBytes = total;
                OnPropertyChanged(nameof(SelectedFoldersSizeText));
                UpdateQuotaStatus();
            }
            catch
            {
                // silent by design
            }
        }

        /// <summary>
        /// Picks one quota source in order: the server API (when the backend is not SFTP and a
        /// server password exists), then the configured gigabyte limit (none means unlimited), then
        /// restic repository usage measured against that limit.
        /// </summary>
        private async Task RefreshQuotaAsync()
        {
            try
            {
                _cfg = _cfgSvc.Load();
                OnPropertyChanged(nameof(QuotaTotalText));
                // The figures are zeroed so values from an earlier successful call cannot survive
                // a failed one.
                _quotaTotalBytes = 0;
                _quotaUsedBytes = 0;

                // A null backend counts as non-SFTP; the test trims and ignores case, so " SFTP "
                // matches.
                bool backendIsSftp = string.Equals((_cfg.Backend ?? "").Trim(), "sftp", StringComparison.OrdinalIgnoreCase);
                string remotePw = _secSvc.LoadRemoteAuthPassword();

                // Prefer server API quota for non-SFTP backup modes.
                if (!backendIsSftp && !string.IsNullOrWhiteSpace(remotePw))
                {
                    var q = await _quotaApi.TryGetQuotaAsync(_cfg, remotePw, CancellationToken.None);
                    // Negative server values are clamped to zero.
                    if (q.Ok)
                    {
                        _quotaTotalBytes = Math.Max(0, q.TotalBytes);
                        _quotaUsedBytes = Math.Max(0, q.UsedBytes);
                    }
                    else if (_cfg.QuotaGb <= 0)
                    {
                        // This message is set only when there is no configured limit to fall back
                        // on; the unlimited branch below keeps it rather than clearing it.
                        QuotaStatusText = "Quota: server quota could not be read.";
                    }
                }

                // Any server figure ends the search here. The status is cleared and then
                // recomputed; a server used figure with no total is measured against QuotaGb.
                if (_quotaTotalBytes > 0 || _quotaUsedBytes > 0)
                {
                    OnPropertyChanged(nameof(QuotaUsedText));
                    OnPropertyChanged(nameof(QuotaRemainingText));
                    QuotaStatusText = "";
                    IsOverQuota = false;
                    UpdateQuotaStatus();
                    return;
                }

                // With no limit anywhere there is nothing to exceed, so restic is not queried.
                if (_cfg.QuotaGb <= 0)
                {
                    _quotaUsedBytes = 0;
                    OnPropertyChanged(nameof(QuotaUsedText));
                    OnPropertyChanged(nameof(QuotaRemainingText));
                    if (string.IsNullOrWhiteSpace(QuotaStatusText))
                        QuotaStatusText = "";
                    IsOverQuota = false;
                    return;
                }

                // Each early return below sets only a message and leaves IsOverQuota at its
                // current value.
                if (!_restic.IsResticPresent())
                {
                    QuotaStatusText = "Quota: restic.exe not found (cannot query usage).";
                    return;
                }

                string pw = _secSvc.LoadResticPassword();
                if (string.IsNullOrWhiteSpace(pw))
                {
                    QuotaStatusText = "Quota: sign in required to read repository usage.";
                    return;
                }

                // For SFTP backend mode, server password is optional.
                if (!backendIsSftp && string.IsNullOrWhiteSpace(remotePw))
                {
                    // Outside SFTP mode, restic needs the server password to reach the repository,
                    // so usage cannot be read without it.
                    QuotaStatusText = "Quota: missing server password.";
                    return;
                }

                // For SFTP, remotePw may be empty here; GetRepositoryUsedBytesAsync receives it as
                // it is.
                var usedNow = await _restic.GetRepositoryUsedBytesAsync(_cfg, pw, remotePw, CancellationToken.None);
                _quotaUsedBytes = Math.Max(0, usedNow);
                OnPropertyChanged(nameof(QuotaUsedText));
                OnPropertyChanged(nameof(QuotaRemainingText));

                UpdateQuotaStatus();
            }
            catch
            {
                // silent
            }
        }

        /// <summary>
        /// Compares the full size of the selected folders with the remaining quota. Example: server
        /// total 100 GB and 70 GB used leaves 30 GB, so 35 GB of selected folders sets IsOverQuota
        /// and 30 GB exactly does not.
        /// </summary>
        private void UpdateQuotaStatus()
        {
            // No server total and no configured limit means unlimited, so the flag and message are
            // cleared.
            if (_quotaTotalBytes <= 0 && _cfg.QuotaGb <= 0)
            {
                IsOverQuota = false;
                QuotaStatusText = "";
                return;
            }

            long quotaBytes = _quotaTotalBytes > 0
                ? _quotaTotalBytes
                : (long)_cfg.QuotaGb * 1024L * 1024L * 1024L;

            long remaining = Math.Max(0, quotaBytes - _quotaUsedBytes);

            // The test is strictly greater-than, so a selection equal to the remaining space is
            // allowed.
            bool over = _selectedFoldersBytes > remaining;
            IsOverQuota = over;

            if (over)
            {
                QuotaStatusText = $"Over quota: Selected folders ({SelectedFoldersSizeText}) exceed remaining quota ({QuotaRemainingText}).";
            }
            else
            {
                QuotaStatusText = "";
            }

            OnPropertyChanged(nameof(QuotaTotalText));
            OnPropertyChanged(nameof(QuotaUsedText));
            OnPropertyChanged(nameof(QuotaRemainingText));
            OnPropertyChanged(nameof(SelectedFoldersSizeText));
        }

        /// <summary>
        /// Returns 0 for a blank path, a missing folder, or any error raised while enumerating.
        /// Because enumeration is lazy, an error in a subfolder midway reaches the outer catch and
        /// the whole folder counts as 0.
        /// </summary>
        private static long GetDirectorySizeSafe(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return 0;

            try
            {
                if (!System.IO.Directory.Exists(path)) return 0;

                long total = 0;
                foreach (var f in System.IO.Directory.EnumerateFiles(path, "*", System.IO.SearchOption.AllDirectories))
                {
                    try
                    {
                        // A per-file error, such as a file deleted during the scan, skips only
                        // that file.
                        var fi = new System.IO.FileInfo(f);
                        total += fi.Length;
                    }
                    catch
                    {
                        // skip unreadable files
                    }
                }
                return total;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// The checks run in order: quota, restic present, encryption password, then server
        /// password. IsRunning is set only after all of them pass, and each failure returns with a
        /// status message.
        /// </summary>
        private async Task BackupNow()
        {
            // The dispatcher is captured once. Log and ReportProgress go through Invoke so that
            // callbacks from the restic service update bound properties on the dispatcher thread.
            var dispatcher = System.Windows.Application.Current.Dispatcher;

            void Log(string line)
            {
                dispatcher.Invoke(() =>
                {
                    // Blank lines are dropped, and Trim removes the leading newline on the first
                    // entry: "" + "\n" + "a" becomes "a".
                    if (!string.IsNullOrWhiteSpace(line))
                        AdvancedLog = (AdvancedLog + "\n" + line).Trim();
                });
            }

            // Example: phase "Local …", 1.5 GB of 3 GB, 120 of 400 files and 90 s left give "Saved
            // locally: 1.5 GB / 3 GB • 120/400 files • ETA 00:01:30".
            void ReportProgress(BackupProgress p)
            {
                dispatcher.Invoke(() =>
                {
                    ProgressPhase = p.Phase;
                    ProgressPercent = p.Percent;

                    // Any phase starting with "Local", in any case, is labelled as a local save;
                    // every other phase counts as upload.
                    var stage = (p.Phase ?? "").StartsWith("Local", StringComparison.OrdinalIgnoreCase) ? "Saved locally" : "Uploaded";

                    string sizePart =
                        p.TotalBytes <= 0 ? FormatBytes(p.BytesDone) :
                        $"{FormatBytes(p.BytesDone)} / {FormatBytes(p.TotalBytes)}";

                    string filesPart = p.TotalFiles > 0
                        ? $"{p.FilesDone:n0}/{p.TotalFiles:n0} files"
                        : $"{p.FilesDone:n0} files";

                    string etaPart = p.SecondsRemaining > 0
                        ? $"ETA {TimeSpan.FromSeconds(p.SecondsRemaining):hh\\:mm\\:ss}"
                        : "";

                    string curPart = string.IsNullOrWhiteSpace(p.CurrentFile) ? "" : $"Current: {p.CurrentFile}";

                    // The byte part is empty only when both byte counts are zero or negative, and
                    // Where then drops it from the joined line.
                    string line1 =
                        p.TotalBytes > 0 ? $"{stage}: {sizePart}" :
                        p.BytesDone > 0 ? $"{stage}: {sizePart}" :
                        "";

                    string line2 = string.Join(" • ",
                        new[]
                        {
                            line1,
                            filesPart,
                            etaPart
                        }.Where(x => !string.IsNullOrWhiteSpace(x))
                    );

                    // Trim removes the trailing newline when no current file is reported.
                    ProgressDetails = (line2 + "\n" + curPart).Trim();
                });
            }

            try
            {
                // The quota is rechecked at run time because the quota flag may have changed since
                // the command was enabled.
                if (IsOverQuota)
                {
                    dispatcher.Invoke(() => LastStatus = "Over quota. Backup blocked.");
                    return;
                }
                if (!_restic.IsResticPresent())
                {
                    dispatcher.Invoke(() =>
                    {
                        ProgressPhase = "Error";
                        ProgressPercent = 0;
                        IsRunning = false;
                        LastStatus = "Backup engine missing: restic.exe not found.";
                    });

                    Log("BACKUP ENGINE MISSING");
                    Log("Expected restic.exe at: " + _restic.ExePath);
                    Log("Tip: place restic.exe next to VeltaNor.exe OR at " + System.IO.Path.Combine(Paths.ProgramDataRoot, "bin", "restic.exe"));

                    // The modal box blocks until it is dismissed, after the error is already in
                    // the log and status.
                    System.Windows.MessageBox.Show(
                        "Backup engine missing.\n\nrestic.exe not found.\n\nExpected:\n" +
                        _restic.ExePath +
                        "\n\nPlace restic.exe next to the app (same folder) or ProgramData\\DORLEDEXBackup\\bin\\restic.exe.",
                        "DORLEDEX Backup Manager",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Warning);

                    return;
                }

                // The password checks happen before the config is saved, so a missing encryption
                // password leaves the saved settings untouched.
                string pw = _secSvc.LoadResticPassword();
                if (string.IsNullOrWhiteSpace(pw))
                {
                    dispatcher.Invoke(() =>
                    {
                        LastStatus = "Missing encryption secret. Please sign in and enter your personal password again.";
                        ProgressPhase = "Error";
                        IsRunning = false;
                    });
                    Log("ERROR: Missing encryption password. Go to Setup tab and save password.");
                    return;
                }

                string remotePw = _secSvc.LoadRemoteAuthPassword();
                // The current folder list and local-copy settings are written to disk before the
                // run, so the restic service reads exactly what the screen shows. This happens
                // before the server password check below.
                _cfg = _cfgSvc.Load();
                _cfg.BackupFolders = Folders.ToList();
                _cfg.AlsoLocalCopy = AlsoLocalCopy;
                _cfg.LocalCopyPath = LocalCopyPath ?? "";
                _cfgSvc.Save(_cfg);

                bool backendIsSftp = string.Equals((_cfg.Backend ?? "").Trim(), "sftp", StringComparison.OrdinalIgnoreCase);
                if (!backendIsSftp && string.IsNullOrWhiteSpace(remotePw))
                {
                    dispatcher.Invoke(() =>
                    {
                        LastStatus = "Missing backup server login password. Please sign in again.";
                        ProgressPhase = "Error";
                        IsRunning = false;
                    });
                    Log("ERROR: Missing server login password.");
                    return;
                }

                // IsRunning turns true only now; through IsNotRunning it disables the folder,
                // schedule and browse commands.
                dispatcher.Invoke(() =>
                {
                    IsRunning = true;
                    ProgressPhase = "Preparing";
                    ProgressPercent = 0;
                    ProgressDetails = "";
                    AdvancedLog = "";
                    LastStatus = "Backup running...";
                });

                Log("restic.exe: " + _restic.ExePath);
                Log("repo: " + _cfg.GetResticRepository(null));
                Log($"endpoint: {_cfg.Host}:{_cfg.Port} user: {_cfg.User} path: {_cfg.RepoPath} backend: {_cfg.Backend}");
                Log("folders: " + string.Join(" | ", _cfg.BackupFolders));

                // Null when the note is blank; the run then carries no note tag.
                string? noteTag = BuildNoteTag(BackupNote);

                var res = await _restic.BackupNowWithProgressAsync(
                    _cfg, pw, remotePw,
                    ReportProgress,
                    line => Log(line),
                    CancellationToken.None,
                    snapshotTag: noteTag);

                // Optional second run: also store a local encrypted copy (same password).
                bool localOk = true;
                string? localMsg = null;
                // The local copy is attempted only after a successful server run. It uses the same
                // encryption password and no server password, and its progress replaces the server
                // progress in the same fields.
                if (res.ok && _cfg.AlsoLocalCopy && !string.IsNullOrWhiteSpace(_cfg.LocalCopyPath))
                {
                    // Store inside a dedicated folder on the USB/external drive
                    // so it never mixes with other backup files.
                    string localRepo = System.IO.Path.Combine(_cfg.LocalCopyPath, "DORLEDEX_LocalRepo");
                    Log("local_repo: " + localRepo);

                    // The repository is prepared first; if that fails, no local backup is
                    // attempted and the init message is reported.
                    var init = await _restic.EnsureLocalRepoAsync(_cfg, pw, localRepo, CancellationToken.None);
                    if (!init.ok)
                    {
                        localOk = false;
                        localMsg = init.msg;
                    }
                    else
                    {
                        var localRes = await _restic.BackupNowWithProgressAsync(
                            _cfg,
                            pw,
                            null,
                            ReportProgress,
                            line => Log(line),
                            CancellationToken.None,
                            repositoryOverride: localRepo,
                            repositoryDisplayName: "Local",
                            snapshotTag: noteTag);

                        localOk = localRes.ok;
                        localMsg = localRes.msg;
                    }
                }

                dispatcher.Invoke(() =>
                {
                    // The server result decides success or failure; a local failure only changes
                    // the message and phase, and the percentage still reaches 100.
                    if (!res.ok)
                    {
                        LastStatus = "FAIL: " + res.msg;
                        ProgressPhase = "Error";
                        ProgressPercent = 0;
                        ProgressDetails = res.msg;
                    }
                    else if (_cfg.AlsoLocalCopy && !string.IsNullOrWhiteSpace(_cfg.LocalCopyPath))
                    {
                        if (localOk)
                        {
                            // An empty local message is shown as "OK".
                            LastStatus = "OK: " + res.msg + " | Local copy: " + (string.IsNullOrWhiteSpace(localMsg) ? "OK" : localMsg);
                            ProgressPhase = "Done (server + local)";
                        }
                        else
                        {
                            LastStatus = "OK: " + res.msg + " | Local copy failed: " + (localMsg ?? "");
                            ProgressPhase = "Done (local failed)";
                        }
                        ProgressPercent = 100;
                        ProgressDetails = res.msg;
                    }
                    else
                    {
                        LastStatus = "OK: " + res.msg;
                        ProgressPhase = "Upload success";
                        ProgressPercent = 100;
                        ProgressDetails = res.msg;
                    }
                    IsRunning = false;
                });

                // Usage is refreshed after both successful and failed runs that reach this point,
                // but not after an exception.
                _ = RefreshQuotaAsync();
            }
            catch (Exception ex)
            {
                // Only the running flag, phase and status are reset; the percentage and details
                // keep their last values.
                dispatcher.Invoke(() =>
                {
                    IsRunning = false;
                    ProgressPhase = "Error";
                    LastStatus = "Backup failed (exception).";
                });

                Log("EXCEPTION:");
                Log(ex.ToString());

                System.Windows.MessageBox.Show(ex.ToString(), "DORLEDEX Backup Manager",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The config is reloaded before the folders are written, so other fields on disk are kept.
        /// The rescan it starts runs alongside the one fired by CollectionChanged.
        /// </summary>
        private void SaveFolders()
        {
            _cfg = _cfgSvc.Load();
            _cfg.BackupFolders = Folders.ToList();
            _cfgSvc.Save(_cfg);
            _ = RefreshSelectedFoldersSizeAsync();
        }

        /// <summary>
        /// Null paths are stored as empty strings so the config never holds null for LocalCopyPath.
        /// </summary>
        private void SaveLocalCopySettings()
        {
            _cfg = _cfgSvc.Load();
            _cfg.AlsoLocalCopy = AlsoLocalCopy;
            _cfg.LocalCopyPath = LocalCopyPath ?? "";
            _cfgSvc.Save(_cfg);
        }

        private static bool IsValidTime(string s)
        {
            // TryParseExact with "HH:mm" accepts exactly two-digit hours 00–23 and two-digit
            // minutes.
            return TimeOnly.TryParseExact(s, "HH:mm", out _);
        }

        /// <summary>
        /// Divides by 1024 until the value is below 1024 or TB is reached, with up to two decimals:
        /// 1536 gives "1.5 KB", 1,234,567 gives "1.18 MB", 0 gives "0 B", and 2048 TB stays "2048
        /// TB".
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            double size = bytes;
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            int idx = 0;

            while (size >= 1024 && idx < units.Length - 1)
            {
                size /= 1024;
                idx++;
            }

            return $"{size:0.##} {units[idx]}";
        }

        /// <summary>
        /// Turns a free-text note into a compact snapshot tag, or null. Example: "  Before
        /// upgrade!\n" is trimmed and collapsed to "Before upgrade!", then becomes
        /// "Before_upgrade_" and "note:Before_upgrade_".
        /// </summary>
        private static string? BuildNoteTag(string? note)
        {
            if (string.IsNullOrWhiteSpace(note)) return null;
            string cleaned = note.Trim();

            // Collapse whitespace/newlines and remove out-of-charset characters.
            cleaned = Regex.Replace(cleaned, "\\s+", " ");

            // Keep tags compact; snapshot tags are stored in the repository.
            if (cleaned.Length > 40)
                cleaned = cleaned.Substring(0, 40);

            // Truncation to 40 characters happens first and substitution is one-for-one, so the
            // tag body never exceeds 40 characters; letters outside ASCII become underscores.
            cleaned = Regex.Replace(cleaned, "[^0-9A-Za-z ._-]", "_");
            cleaned = cleaned.Replace(' ', '_');
            // The "note:" prefix is added only here, so any non-null result starts with it.
            return string.IsNullOrWhiteSpace(cleaned) ? null : ("note:" + cleaned);
        }
    }
}
