/*
 * Polls every 30 seconds and, when the local HH:mm equals the configured daily time, runs one
 * restic backup to the server. If that succeeds and a local copy is configured, it runs a second
 * backup into a local repository. Each tick reloads configuration and reads a JSON state file
 * holding the last run's date, minute and result. That file, with a non-blocking semaphore, keeps
 * one minute from triggering twice. Failed preconditions end the run early but are still recorded,
 * and Main hosts the worker through the generic host.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using VeltaNor.Models;
using VeltaNor.Services;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace CalveVio
{
    public sealed class BackupWorker : BackgroundService
    {
        private readonly ConfigService _cfgSvc = new();
        private readonly SecretsService _secSvc = new();
        private readonly ResticService _restic = new();

        /// <summary>
        /// Capacity one; TickAsync takes it with a zero timeout, so a tick that finds a run in
        /// progress returns instead of waiting.
        /// </summary>
        private readonly SemaphoreSlim _runLock = new(1, 1);

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            LogService.Info("CalveVio started.");

            while (!stoppingToken.IsCancellationRequested)
            {
                // Exceptions from a tick, including cancellation, are logged and swallowed so
                // polling continues until the loop condition sees the stop request.
                try
                {
                    await TickAsync(stoppingToken);
                }
                catch (Exception ex)
                {
                    LogService.Error("Agent tick exception: " + ex);
                }

                // Check every 30 seconds (low CPU). If match HH:mm exactly, run.
                try { await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken); } catch { }
            }

            LogService.Info("CalveVio stopping.");
        }

        /// <summary>
        /// Returns early unless scheduling is on, folders are listed and the local minute equals
        /// the trimmed DailyTime. For example, " 02:00 " matches any poll between 02:00:00 and
        /// 02:00:59, so usually two polls match.
        /// </summary>
        private async Task TickAsync(CancellationToken ct)
        {
            var cfg = _cfgSvc.Load();
            if (!cfg.ScheduleEnabled)
                return;

            if (cfg.BackupFolders is null || cfg.BackupFolders.Count == 0)
                return;

            var now = DateTime.Now; // local time
            var nowHHmm = now.ToString("HH:mm");
            if (!string.Equals(nowHHmm, (cfg.DailyTime ?? "").Trim(), StringComparison.Ordinal))
                return;

            // Prevent duplicate runs within same minute
            var state = LoadState();
            var today = now.ToString("yyyy-MM-dd");
            // The second matching poll finds the date and minute saved by the first and returns; a
            // missing or unreadable state file yields null fields, so the run goes ahead.
            if (state.LastRunDateLocal == today && state.LastRunTimeLocal == nowHHmm)
                return;

            // single-run lock
            if (!await _runLock.WaitAsync(0, ct))
                return;

            try
            {
                // re-read config right before run
                cfg = _cfgSvc.Load();
                // Only ScheduleEnabled is re-tested on the fresh config; returning here still
                // releases the lock in finally.
                if (!cfg.ScheduleEnabled)
                    return;

                LogService.Info($"Scheduled backup trigger: {today} {nowHHmm}");

                var encPw = _secSvc.LoadResticPassword();
                var remotePw = _secSvc.LoadRemoteAuthPassword();

                if (string.IsNullOrWhiteSpace(encPw))
                {
                    LogService.Error("Scheduled run aborted: missing encryption password (secrets.json). User must log in once.");
                    // Recording the failed attempt stops the next poll in this minute from
                    // retrying it; the same holds for the two checks below.
                    state.LastRunDateLocal = today;
                    state.LastRunTimeLocal = nowHHmm;
                    state.LastResult = "FAIL: missing encryption password";
                    SaveState(state);
                    return;
                }

                if (string.IsNullOrWhiteSpace(remotePw))
                {
                    LogService.Error("Scheduled run aborted: missing server login password (secrets.json). User must log in once.");
                    state.LastRunDateLocal = today;
                    state.LastRunTimeLocal = nowHHmm;
                    state.LastResult = "FAIL: missing server login password";
                    SaveState(state);
                    return;
                }

                if (!_restic.IsResticPresent())
                {
                    LogService.Error("Scheduled run aborted: restic.exe not found at " + _restic.ExePath);
                    state.LastRunDateLocal = today;
                    state.LastRunTimeLocal = nowHHmm;
                    state.LastResult = "FAIL: restic.exe missing";
                    SaveState(state);
                    return;
                }

                LogService.Info("Backup started (server upload)...");
                var (ok, msg) = await _restic.BackupNowWithProgressAsync(
                    cfg,
                    encPw,
                    remoteAuthPassword: remotePw,
                    onProgress: p =>
                    {
                        // Log only coarse progress to avoid huge logs
                        if (p.Percent >= 0 && (p.Percent >= 99.9 || p.Percent <= 0.1 || ((int)p.Percent % 10) == 0))
                        {
                            // Logs when Percent is at most 0.1, at least 99.9, or its whole part
                            // is a multiple of ten, e.g. 40.7 passes and 45.2 does not. A Percent
                            // of -1 (unknown) is skipped, and several reports between 40 and 41
                            // can each be logged.
                            LogService.Info($"Progress: {p.Phase} {p.Percent:0}% bytes={p.BytesDone}/{p.TotalBytes} files={p.FilesDone}/{p.TotalFiles}");
                        }
                    },
                    onRaw: line =>
                    {
                        if (!string.IsNullOrWhiteSpace(line))
                            LogService.Write("RESTIC", line);
                    },
                    ct: ct,
                    tagSource: "scheduled");

                // Optional local copy: only if server upload succeeded
                if (ok && cfg.AlsoLocalCopy && !string.IsNullOrWhiteSpace(cfg.LocalCopyPath))
                {
                    try
                    {
                        var localRepo = Path.Combine(cfg.LocalCopyPath, "DORLEDEX_LocalRepo");
                        LogService.Info("Local copy enabled. Local repo: " + localRepo);

                        // The local repository is ensured with the same encryption password before
                        // use; on failure no local backup is attempted.
                        var (okLocalInit, msgLocalInit) = await _restic.EnsureLocalRepoAsync(cfg, encPw, localRepo, ct);
                        if (!okLocalInit)
                        {
                            LogService.Error("Local repo init failed: " + msgLocalInit);
                        }
                        else
                        {
                            // Progress and raw output are discarded here, so only the local run's
                            // final result reaches the log.
                            var (okLocal, msgLocal) = await _restic.BackupNowWithProgressAsync(
                                cfg, encPw, remoteAuthPassword: null,
                                onProgress: _ => { },
                                onRaw: _ => { },
                                ct: ct,
                                repositoryOverride: localRepo,
                                repositoryDisplayName: "Local",
                                tagSource: "scheduled");

                            if (!okLocal)
                                LogService.Error("Local backup failed: " + msgLocal);
                            else
                                LogService.Info("Local backup OK.");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Catching here keeps a local-copy failure from skipping the state update
                        // for the server run.
                        LogService.Error("Local copy exception: " + ex);
                    }
                }


                // update state
                state.LastRunDateLocal = today;
                state.LastRunTimeLocal = nowHHmm;
                // State stores the server result only; the local copy's outcome is only logged.
                state.LastResult = (ok ? "OK: " : "FAIL: ") + msg;
                SaveState(state);

                LogService.Info($"Backup finished: ok={ok} msg={msg}");
            }
            finally
            {
                // Reached on every exit after the lock was taken, including the early returns.
                _runLock.Release();
            }
        }

        private static string StatePath => Path.Combine(Paths.ProgramDataRoot, "state.json");

        /// <summary>
        /// Holds only the latest run: local date as yyyy-MM-dd, minute as HH:mm, and a result
        /// prefixed OK: or FAIL:.
        /// </summary>
        private sealed class State
        {
            public string? LastRunDateLocal { get; set; }
            public string? LastRunTimeLocal { get; set; }
            public string? LastResult { get; set; }
        }

        /// <summary>
        /// Any read or parse failure, or a JSON null, gives an empty State instead of throwing.
        /// </summary>
        private static State LoadState()
        {
            try
            {
                if (!File.Exists(StatePath)) return new State();
                return JsonSerializer.Deserialize<State>(File.ReadAllText(StatePath)) ?? new State();
            }
            catch { return new State(); }
        }

        /// <summary>
        /// Creates the folder if needed; write errors are swallowed so a tick never fails here.
        /// </summary>
        private static void SaveState(State st)
        {
            try
            {
                Directory.CreateDirectory(Paths.ProgramDataRoot);
                File.WriteAllText(StatePath, JsonSerializer.Serialize(st, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch { }
        }
    }


    public static class Program
    {
        /// <summary>
        /// Returns 0 when the host stops normally and 1 after logging any exception that escapes
        /// building or running the host.
        /// </summary>
        public static async Task<int> Main(string[] args)
        {
            try
            {
                IHostBuilder hostBuilder = Host.CreateDefaultBuilder(args)
                    .UseWindowsService() // runs as Windows Service when installed; works as console when run interactively
                    .ConfigureServices(services =>
                    {
                        services.AddHostedService<BackupWorker>();
                    });

                var host = hostBuilder.Build();
                await host.RunAsync();
                return 0;
            }
            catch (Exception ex)
            {
                LogService.Error("Agent fatal exception: " + ex);
                return 1;
            }
        }
    }
}
