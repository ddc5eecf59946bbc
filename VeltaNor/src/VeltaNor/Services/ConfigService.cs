/*
 * Reads and writes the application settings as JSON in the shared data folder, creating that
 * folder first on both paths. A missing file, or a file holding JSON null, yields a default
 * AppConfig. Save replaces the whole file with indented JSON.
 */
using VeltaNor.Models;
using System.IO;
using System.Text.Json;

namespace VeltaNor.Services
{
    public sealed class ConfigService
    {
        public AppConfig Load()
        {
            Directory.CreateDirectory(Paths.ProgramDataRoot);
            if (!File.Exists(Paths.ConfigPath)) return new AppConfig();
            var json = File.ReadAllText(Paths.ConfigPath);
            return JsonSerializer.Deserialize<AppConfig>(json) ?? new AppConfig();
        }

        private static readonly JsonSerializerOptions Opt = new JsonSerializerOptions
        {
            WriteIndented = true
        };

        public void Save(AppConfig cfg)
        {
            Directory.CreateDirectory(Paths.ProgramDataRoot);
            var json = JsonSerializer.Serialize(cfg, Opt);
            File.WriteAllText(Paths.ConfigPath, json);
        }
    }
}
