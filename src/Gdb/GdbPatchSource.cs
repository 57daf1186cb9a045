using System;

namespace Peldelix.Gdb
{
    // A single mod-supplied contribution to a GDB sub‑path: a GDB binary or a CSV overlay.
    public readonly record struct GdbPatchSource(string ModName, string DiskPath, string EntryPath)
    {
        /// <summary>
        /// Only the double extension counts; a plain ".csv" is not treated as CSV.
        /// </summary>
        public bool IsCsv => EntryPath.EndsWith(".gdb.csv", StringComparison.OrdinalIgnoreCase);
    }
}
