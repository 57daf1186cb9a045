/*
 * Declares an abstract contract for external mod managers: a name, a layer string, a stamp,
 * counting and comparing mods from a layer JSON string into a Diff, and fingerprint entries with
 * the texts shown when a mod is blocked.
 */
using System.Collections.Generic;

namespace Peldelix.Mods;

public abstract class Engine_ExternalModManager
{
    public abstract string Name { get; }

    public abstract string Layer { get; }

    public abstract string StampNow();

    public abstract int ModCount(string layerJson);

    public abstract Diff Compare(string layerJson);

    public abstract bool IsFingerprintEntry(ModFingerprint.Mod mod);

    public abstract IReadOnlyList<ModFingerprint.Mod> FingerprintEntries();

    public abstract string BlockedText(ModFingerprint.Mod theirs, bool haveAnotherBuild);

    public abstract string OwnBlockedText(ModFingerprint.Mod mine);

    /// <summary>
    /// Result of <see cref="Compare"/>.
    /// </summary>
    public sealed record Diff(int Missing, bool Present, string Notice);
}
