using System.Collections.Generic;

namespace Peldelix.Gdb;

/// <summary>
/// The outcome of applying rows to a patch database: how many applied, the database, and the errors.
/// </summary>
public sealed class GdbCsvResult
{
    public int Applied { get; set; }
    /// <summary>
    /// Fixed at construction; rows fill it in place.
    /// </summary>
    public GdbPatchDatabase Database { get; } = new();
    public List<string> Errors { get; } = new();
}
