using System.Collections.Generic;

namespace Peldelix.Gdb
{
    public sealed class GdbRecordConflict
    {
        public uint RecordHash { get; set; }
        public uint PropertyHash { get; set; }
        public string RecordName { get; set; } = string.Empty;
        public string PropertyName { get; set; } = string.Empty;
        public string DatabaseSubPath { get; set; } = string.Empty;
        public string WinnerMod { get; set; } = string.Empty;
        public List<string> LoserMods { get; } = new List<string>();
        /// <summary>
        /// Example output: "[Speed] Cart (0x0000ABCD) in X.gdb: won by 'A', overridden in [B, C]".
        /// The property part is omitted when PropertyName is empty, and the record shows only hex
        /// when RecordName is empty.
        /// </summary>
        public override string ToString()
        {
            string recordLabel = string.IsNullOrEmpty(RecordName)
                ? $"0x{RecordHash:X8}"
                : $"{RecordName} (0x{RecordHash:X8})";
            string propertyPart = !string.IsNullOrEmpty(PropertyName) ? $"[{PropertyName}] " : string.Empty;
            return $"{propertyPart}{recordLabel} in {DatabaseSubPath}: won by '{WinnerMod}', overridden in [{string.Join(", ", LoserMods)}]";
        }
    }

    // Result of composing one GDB sub‑path from the overlays of the contributing mods.
    public sealed class CompositeGdbResult
    {
        // Number of overlays applied to this database.
        public int Applied { get; set; }

        // Sub‑path of the resolved binary, e.g. "Startup/startupskus.gdb".
        public string SubPath { get; set; } = string.Empty;

        // Cache path of the composite binary file on disk.
        public string CachePath { get; set; } = string.Empty;

        // In-memory GDB representation of the composite database.
        public byte[] Binary { get; set; } = System.Array.Empty<byte>();

        // Winning mod, or empty when there is none.
        public string WinningMod { get; set; } = string.Empty;

        // Names of the mods that contributed to this composition.
        public List<string> ContributingMods { get; } = new List<string>();

        /// <summary>
        /// One entry per conflict, each naming the winning mod and the mods it overrode.
        /// </summary>
        public List<GdbRecordConflict> Conflicts { get; } = new List<GdbRecordConflict>();

        /// <summary>
        /// Free-text lists, filled by whatever code composes this result.
        /// </summary>
        public List<string> Refused { get; } = new List<string>();
        public List<string> AddedEntries { get; } = new List<string>();
        public List<string> AddedProperties { get; } = new List<string>();
        public List<string> Materialised { get; } = new List<string>();

    }
}
