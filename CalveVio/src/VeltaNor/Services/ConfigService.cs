/*
 * Reads and writes the application's settings as indented JSON in the shared data folder. Load
 * falls back to a default AppConfig when no file is stored.
 */
using System.IO;
using System.Text.Json;
using VeltaNor.Models;

namespace VeltaNor.Services
{
    public sealed class ConfigService
    {
        private static readonly JsonSerializerOptions Opt = new()
        {
            WriteIndented = true
        };

        public AppConfig Load()
        {
            // The folder is created even on a read.
            Directory.CreateDirectory(Paths.ProgramDataRoot);
            if (!File.Exists(Paths.ConfigPath))
                return new AppConfig();

            var json = File.ReadAllText(Paths.ConfigPath);
            var cfg = JsonSerializer.Deserialize<AppConfig>(json);
            // A file holding the JSON literal null deserializes to null, which also yields
            // defaults.
            return cfg ?? new AppConfig();
        }

        public void Save(AppConfig cfg)
        {
            Directory.CreateDirectory(Paths.ProgramDataRoot);
            var json = JsonSerializer.Serialize(cfg, Opt);
            File.WriteAllText(Paths.ConfigPath, json);
        }
    }
}
