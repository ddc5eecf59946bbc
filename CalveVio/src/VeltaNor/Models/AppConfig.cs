using System;
using System.Collections.Generic;

namespace VeltaNor.Models
{
    public sealed class AppConfig
    {
        // Backend selection: rest (REST server) or sftp
        public string Backend { get; set; } = "rest";
        public bool ScheduleEnabled { get; set; } = false;
        public bool RunResticCheck { get; set; } = false;
        public bool AlsoLocalCopy { get; set; } = false;
        public int QuotaGb { get; set; } = 0;

        public string GetResticRepository(string? remoteAuthPassword = null)
        {
            var backend = (Backend ?? "").Trim().ToLowerInvariant();
            if (backend == "sftp")
            {
                // restic SFTP backend forwards to system ssh, so no need for separate SFTP password.
                return $"sftp:{User}@{Host}:{(RepoPath ?? "").Replace("{user}", User ?? "", StringComparison.OrdinalIgnoreCase)}";
            }

            var scheme = UseHttps ? "https" : "http";
            var rest = BuildRestPath();

            // If we have a remote password, embed it as REST basic auth in the URL (no prompts).
            // NOTE: This is standard for restic REST.
            if (!string.IsNullOrWhiteSpace(User) && !string.IsNullOrWhiteSpace(remoteAuthPassword))
            {
                var u = Uri.EscapeDataString(User);
                var p = Uri.EscapeDataString(remoteAuthPassword);
                return $"rest:{scheme}://{u}:{p}@{Host}:{Port}{rest}";
            }

            return $"rest:{scheme}://{Host}:{Port}{rest}";
        }

        private string BuildRestPath()
        {
            // Keep it simple and safe for Restic REST server.
            var p = (RepoPath ?? "").Trim();
            if (string.IsNullOrWhiteSpace(p)) p = "/{user}";
            if (!p.StartsWith('/')) p = "/" + p;

            if (p.Contains("{user}", StringComparison.OrdinalIgnoreCase))
                return p.Replace("{user}", User ?? "", StringComparison.OrdinalIgnoreCase);

            if (p.EndsWith('/')) return p + User;
            return p + "/" + User;
        }

        // IDs/hostnames (non-sensitive)
        public string Host { get; set; } = "backupserver.example";
        public int Port { get; set; } = 443;
        public string User { get; set; } = "";
        public string RepoPath { get; set; } = "/{user}"; // or "/" for root

        // Transport options
        public bool UseHttps { get; set; } = true;

        // Personal password derived key (usability mode)
        public string PersonalSaltB64 { get; set; } = "";
        public string PersonalHashB64 { get; set; } = ""; // PBKDF2 hash; never store the password

        // Optional SFTP advanced key path
        public string SshKeyPath { get; set; } = "";

        // Backup settings
        public string DailyTime { get; set; } = "02:00"; // local time HH:mm
        public int KeepDaily { get; set; } = 7;
        public int KeepWeekly { get; set; } = 4;
        public int KeepMonthly { get; set; } = 6;

        public List<string> BackupFolders { get; set; } = new();
        public List<string> Excludes { get; set; } = new();

        // VSS snapshot support
        public bool UseVss { get; set; } = true;

        // Optional local copy
        public string LocalCopyPath { get; set; } = ""; // e.g. D:\DORLEDEX_Backups (we'll append DORLEDEX_LocalRepo)
        // Support links (optional)
        public string HelpKbUrl { get; set; } = "";
        public string HelpTicketUrl { get; set; } = "";
    }
}
