/*
 * Derives every on-disk location from one root folder under the machine-wide application data
 * directory, so the config, secrets, log, SSH key folder and about file sit together.
 */
using System;
using System.IO;

namespace VeltaNor.Services
{
    public static class Paths
    {
        /// <summary>
        /// The root is recomputed on each access, and nothing here creates the folder.
        /// </summary>
        public static string ProgramDataRoot =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DORLEDEXBackup");

        public static string ConfigPath => Path.Combine(ProgramDataRoot, "config.json");
        public static string SecretsPath => Path.Combine(ProgramDataRoot, "secrets.json");
        public static string LogPath => Path.Combine(ProgramDataRoot, "agent.log");
        public static string SshKeyDir => Path.Combine(ProgramDataRoot, "ssh");
        public static string AboutPath => Path.Combine(ProgramDataRoot, "about.txt");
    }
}
