/*
 * Holds the outcome of installing one mod, plus a helper that builds a failed result carrying only
 * an error and an optional name and path.
 */
using System;
using System.Collections.Generic;

namespace Peldelix.Mods;

/// <summary>Result of installing one mod. A non-empty `Error` means the install failed.</summary>
public sealed record ModInstallResult(
    string Name,
    string Title,
    string Version,
    string Path,
    bool HardMod,
    IReadOnlyList<string> NativeSources,
    IReadOnlyList<string> MissingDependencies,
    IReadOnlyList<string> Warnings,
    string Error,
    bool Replaces)
{
    /// <summary>
    /// Warnings and missing dependencies do not affect this; only an empty Error counts as success.
    /// </summary>
    public bool Ok => Error.Length == 0;

    /// <summary>
    /// The name fills both Name and Title, and the lists are empty.
    /// </summary>
    public static ModInstallResult Failed(string error, string name = "", string path = "")
        => new(name, name, string.Empty, path, false, Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>(), error, false);
}
