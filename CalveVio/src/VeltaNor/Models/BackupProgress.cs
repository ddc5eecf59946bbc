/*
 * Mutable data carrier for one backup progress report, passed to progress callbacks; Phase starts
 * as "Idle" and CurrentFile as empty.
 */
namespace VeltaNor.Models
{
    public sealed class BackupProgress
    {
        public double Percent { get; set; } // -1 if unknown
        public long BytesDone { get; set; }
        public long TotalBytes { get; set; }
        public int FilesDone { get; set; }
        public int TotalFiles { get; set; }
        public double SecondsRemaining { get; set; }
        public string Phase { get; set; } = "Idle";
        public string CurrentFile { get; set; } = "";

    }
}
