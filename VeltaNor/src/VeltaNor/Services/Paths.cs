/*
 * Derives every file location from one root folder under the machine-wide application data folder,
 * recomputing each path on every access. Config, secrets, log, SSH keys and about text all sit
 * under that root, and callers create the root themselves before writing.
 */
using System;

namespace VeltaNor.Services
{
    public static class Paths
    {
        public static string ProgramDataRoot =>
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DORLEDEXBackup");

        public static string ConfigPath => System.IO.Path.Combine(ProgramDataRoot, "config.json");
        public static string SecretsPath => System.IO.Path.Combine(ProgramDataRoot, "secrets.json");
        public static string LogPath => System.IO.Path.Combine(ProgramDataRoot, "agent.log");
        public static string SshKeyDir => System.IO.Path.Combine(ProgramDataRoot, "ssh");
        public static string AboutPath => System.IO.Path.Combine(ProgramDataRoot, "about.txt");
    }
}
