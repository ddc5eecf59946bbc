/*
 * Represents one snapshot for data binding. Each setter stores its value and raises
 * PropertyChanged. Setters whose value feeds a computed property (TimeLocal, Note, SizeText,
 * FilesText) also raise it for that property so bound views refresh.
 */
using System.Linq;
using VeltaNor.Core;

namespace VeltaNor.Models
{
    public sealed class SnapshotInfo : NotifyBase
    {
        private string _snapshotId = "";
        public string SnapshotId
        {
            get => _snapshotId;
            set { _snapshotId = value; OnPropertyChanged(nameof(SnapshotId)); }
        }

        private bool _isMarked;
        public bool IsMarked
        {
            get => _isMarked;
            set { _isMarked = value; OnPropertyChanged(nameof(IsMarked)); }
        }

        private System.DateTime _timeUtc;
        public System.DateTime TimeUtc
        {
            get => _timeUtc;
            set { _timeUtc = value; OnPropertyChanged(nameof(TimeUtc)); OnPropertyChanged(nameof(TimeLocal)); }
        }

        // Local time version for UI
        public System.DateTime TimeLocal => TimeUtc == System.DateTime.MinValue ? System.DateTime.MinValue : TimeUtc.ToLocalTime();

        private string _tags = "";
        public string Tags
        {
            get => _tags;
            set { _tags = value; OnPropertyChanged(nameof(Tags)); OnPropertyChanged(nameof(Note)); }
        }

        // Extract "note:xxx" from tags if present
        public string Note
        {
            // Splits Tags on commas, trims and drops empty parts, and returns the text after the
            // first part beginning with note: in any case. For example, "daily, Note:weekly run"
            // gives "weekly run"; it returns empty when there is none.
            get
            {
                if (string.IsNullOrWhiteSpace(Tags)) return "";
                var parts = Tags.Split(',').Select(x => x.Trim()).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
                var p = parts.FirstOrDefault(p2 => p2.StartsWith("note:", System.StringComparison.OrdinalIgnoreCase));
                return p is null ? "" : p.Substring("note:".Length);
            }
        }


        private long? _totalBytes;
        public long? TotalBytes
        {
            get => _totalBytes;
            set { _totalBytes = value; OnPropertyChanged(nameof(TotalBytes)); OnPropertyChanged(nameof(SizeText)); }
        }

        private long? _totalFiles;
        public long? TotalFiles
        {
            get => _totalFiles;
            set { _totalFiles = value; OnPropertyChanged(nameof(TotalFiles)); OnPropertyChanged(nameof(FilesText)); }
        }

        /// <summary>
        /// Size and file count show an ellipsis until a value is set.
        /// </summary>
        public string SizeText => TotalBytes.HasValue ? FormatBytes(TotalBytes.Value) : "…";
        public string FilesText => TotalFiles.HasValue ? TotalFiles.Value.ToString("n0") : "…";

        /// <summary>
        /// Divides by 1024 until the value is under 1024 or reaches TB, printing up to two
        /// decimals, e.g. 1536 bytes gives 1.5 KB; values past TB stay in TB.
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            double v = bytes;
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            int i = 0;
            while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
            return $"{v:0.##} {units[i]}";
        }
    }
}
