using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Peldelix.Assets;
using Peldelix.Core;

namespace Peldelix.Mods;

/// <summary>
/// The set of mods a session runs, reduced to the fields two players' sessions have to agree on.
/// Each entry is a name, a title, a version, a content digest, a size and a native flag. A
/// short digest covers the api version and the ordered entries, so two sets compare cheaply.
/// </summary>
public sealed class ModFingerprint
{
    /// <summary>The reduced form of one mod in a load order.</summary>
    public readonly record struct Mod(
        string Name,
        string Title,
        string Version,
        string Sha256,
        long Size = 0,
        bool Native = false)
    {
        /// <summary>
        /// Reads as the title or name followed by the version; with an empty version Trim drops the
        /// trailing space, so "Foo " becomes "Foo".
        /// </summary>
        public string Label => $"{Display} {Version}".Trim();

        /// <summary>The title when there is one, otherwise the name.</summary>
        public string Display => Title.Length != 0 ? Title : Name;
    }

    /// <summary>
    /// Held as given: TryDecode stores the sender's digest rather than recomputing it from records
    /// that may be incomplete.
    /// </summary>
    private readonly string _digest;

    private ModFingerprint(int apiVersion, IReadOnlyList<Mod> mods, int total, string digest)
    {
        ApiVersion = apiVersion;
        Mods = mods;
        Total = total;
        _digest = digest;
    }

    public int ApiVersion { get; }

    public IReadOnlyList<Mod> Mods { get; }

    public int Total { get; }

    /// <summary>The prefix of an encoded fingerprint.</summary>
    public const string WirePrefix = "mods=";

    /// <summary>Fields per mod record on the wire: name, title, version, sha256, size, native.</summary>
    public const int WireFields = 6;

    /// <summary>Fields per record in the shorter form without size and native flag.</summary>
    public const int WireFieldsV1 = 4;

    /// <summary>Characters of a package digest on the wire.</summary>
    public const int WireShaChars = 12;

    /// <summary>The default byte budget of an encoded fingerprint, measured in UTF-8.</summary>
    public const int WireBudget = 1024;

    /// <summary>Eight bytes, as hex, covering the api version and every mod's name, version and digest, in order.</summary>
    public string Digest() => _digest;

    /// <summary>Whether every mod counted in Total is listed; an encoded message can drop records to fit its budget.</summary>
    public bool Complete => Mods.Count == Total;

    /// <summary>A fingerprint over a copy of the given mods, in their order.</summary>
    public static ModFingerprint From(int apiVersion, IReadOnlyList<Mod> mods)
    {
        // Copied so later changes to the caller's list do not alter the set; Total equals the
        // count, so the result is always Complete.
        List<Mod> ordered = [.. mods];
        return new ModFingerprint(apiVersion, ordered, ordered.Count, ComputeDigest(apiVersion, ordered));
    }

    private static string ComputeDigest(int apiVersion, IReadOnlyList<Mod> mods)
    {
        // Name and Sha256 are lower-cased; title, size and native flag are not part of the digest.
        var account = new StringBuilder();
        // One header line, then one line per mod: lower-cased name, version as given, lower-cased
        // sha256. Example: api 2 and mod Foo 1.0 give "peldelix-mods/1\napi=2\nfoo\t1.0\t<sha>\n".
        // Version case and mod order both change the digest.
        account.Append("peldelix-mods/1\napi=").Append(apiVersion.ToString(CultureInfo.InvariantCulture)).Append('\n');
        foreach (Mod mod in mods)
            account.Append(mod.Name.ToLowerInvariant()).Append('\t')
                .Append(mod.Version).Append('\t')
                .Append(mod.Sha256.ToLowerInvariant()).Append('\n');
        // The first 8 bytes of the SHA-256 become 16 lower-case hex characters.
        return Convert.ToHexString(Engine_Hash.Sha256(Encoding.UTF8.GetBytes(account.ToString()))[..8]).ToLowerInvariant();
    }

    /// <summary>
    /// What differs between two fingerprinted sets, in terms a player can act on, or an empty
    /// string when the sets agree.
    /// </summary>
    public string Describe(ModFingerprint other, string self, string otherName)
    {
        // Equal digests end the comparison, so differences in title, size or native flag are never
        // reported.
        if (Digest() == other.Digest())
            return string.Empty;
        List<string> reason = [];
        if (ApiVersion != other.ApiVersion)
            reason.Add($"{self} runs mod API {ApiVersion}, {otherName} runs mod API {other.ApiVersion}");
        // Names match case-insensitively; with duplicate names the last entry wins.
        Dictionary<string, Mod> theirs = new(StringComparer.OrdinalIgnoreCase);
        foreach (Mod mod in other.Mods)
            theirs[mod.Name] = mod;
        Dictionary<string, Mod> mine = new(StringComparer.OrdinalIgnoreCase);
        foreach (Mod mod in Mods)
            mine[mod.Name] = mod;
        // Versions compare ordinally; only when they agree are the digests compared, and SameBytes
        // lets a 12-character wire digest match a full one.
        foreach (Mod mod in Mods)
            if (theirs.TryGetValue(mod.Name, out Mod theirMod))
            {
                if (!string.Equals(mod.Version, theirMod.Version, StringComparison.Ordinal))
                    reason.Add($"{mod.Display}: {self} has {Shown(mod.Version)}, {otherName} has {Shown(theirMod.Version)}");
                else if (!SameBytes(mod.Sha256, theirMod.Sha256))
                    reason.Add($"{mod.Label} is a different package on each side");
            }
            // A missing mod is only named when the other side's list is complete.
            else if (other.Complete)
                reason.Add($"{otherName} lacks {mod.Label}");
        // Every listed entry of the other side is real even when its list was cut short, so mods
        // only they have are always named.
        foreach (Mod mod in other.Mods)
            if (!mine.ContainsKey(mod.Name))
                reason.Add($"{self} lacks {mod.Label}");
        if (!other.Complete)
            reason.Add($"{otherName} has {other.Total} mods enabled, more than one message could list");
        // Order is checked only when nothing else differs and both complete lists have the same
        // length, so a reorder is never reported alongside another reason.
        if (reason.Count == 0 && other.Complete && Mods.Count == other.Mods.Count)
        {
            bool reordered = false;
            for (int n = 0; n < Mods.Count; n++)
                if (!string.Equals(Mods[n].Name, other.Mods[n].Name, StringComparison.OrdinalIgnoreCase))
                {
                    reordered = true;
                    break;
                }
            if (reordered)
                reason.Add($"the load order differs ({self}: {Order(this)}; {otherName}: {Order(other)})");
        }
        // Digests differed but no listed entry explains it, for instance duplicate names that
        // collapse in the dictionaries.
        return reason.Count == 0 ? "the mod sets differ" : string.Join("; ", reason);
    }

    /// <summary>An empty version reads as "no version".</summary>
    private static string Shown(string version) => version.Length == 0 ? "no version" : version;

    /// <summary>
    /// Compares the common prefix case-insensitively, so "ab12" matches "AB12ef". An empty value on
    /// either side never matches, so an unreadable package reads as a different package.
    /// </summary>
    private static bool SameBytes(string left, string right)
    {
        int length = Math.Min(left.Length, right.Length);
        return length > 0 && string.Compare(left, 0, right, 0, length, StringComparison.OrdinalIgnoreCase) == 0;
    }

    private static string Order(ModFingerprint set)
    {
        List<string> names = new(set.Mods.Count);
        foreach (Mod mod in set.Mods)
            names.Add(mod.Display);
        return string.Join(", ", names);
    }

    /// <summary>
    /// The wire form: "mods=" {digest}/{apiVersion}/{total}:, then per mod
    /// name \t title \t version \t sha256(12) \t size \t native(0|1), records separated by '\n'.
    /// The title is empty when it equals the name. Records that would exceed the budget are left
    /// out; the total still counts them.
    /// </summary>
    public string Encode(int budget = WireBudget)
    {
        StringBuilder builder = new();
        builder.Append(WirePrefix).Append(Digest()).Append('/')
            .Append(ApiVersion.ToString(CultureInfo.InvariantCulture)).Append('/')
            .Append(Total.ToString(CultureInfo.InvariantCulture)).Append(':');
        // The budget covers the header too; if the header alone exceeds it, no record is written
        // and Total still counts every mod.
        int used = Encoding.UTF8.GetByteCount(builder.ToString());
        bool first = true;
        foreach (Mod mod in Mods)
        {
            // Only the first 12 characters are sent; Describe compares prefixes, so the receiver
            // can still match its full digest.
            string sha = mod.Sha256.Length > WireShaChars ? mod.Sha256[..WireShaChars] : mod.Sha256;
            // An empty title stands for the name; TryDecode restores it.
            string title = string.Equals(mod.Title, mod.Name, StringComparison.Ordinal) ? string.Empty : mod.Title;
            // Every record but the first carries its leading newline, and that byte counts against
            // the budget.
            string record = (first ? string.Empty : "\n")
                + Field(mod.Name) + "\t" + Field(title) + "\t" + Field(mod.Version) + "\t" + Field(sha)
                + "\t" + mod.Size.ToString(CultureInfo.InvariantCulture)
                + "\t" + (mod.Native ? "1" : "0");
            int bytes = Encoding.UTF8.GetByteCount(record);
            // Stopping at the first record that does not fit, rather than skipping it, keeps the
            // listed mods a prefix of the load order.
            if (used + bytes > budget)
                break;
            builder.Append(record);
            used += bytes;
            first = false;
        }
        return builder.ToString();
    }

    /// <summary>Replaces control characters, which separate the wire fields, with spaces.</summary>
    private static string Field(string value)
    {
        StringBuilder builder = new(value.Length);
        foreach (char c in value)
            builder.Append(char.IsControl(c) || c is '\t' or '\n' or '\r' ? ' ' : c);
        return builder.ToString();
    }

    /// <summary>
    /// Reads an encoded fingerprint, keeping its own digest; false when the message is malformed or
    /// lists more mods than its total.
    /// </summary>
    public static bool TryDecode(string message, out ModFingerprint? set)
    {
        set = null;
        if (!message.StartsWith(WirePrefix, StringComparison.Ordinal))
            return false;
        int colon = message.IndexOf(':', WirePrefix.Length);
        if (colon < 0)
            return false;
        // The header is digest/api/total; the digest must be non-empty, but its characters are not
        // checked.
        string[] head = message[WirePrefix.Length..colon].Split('/');
        if (head.Length != 3 || head[0].Length == 0
            || !int.TryParse(head[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int api)
            || !int.TryParse(head[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int total) || total < 0)
            return false;
        List<Mod> mods = [];
        // An empty body decodes to no mods, which is valid for any total of zero or more.
        string body = message[(colon + 1)..];
        if (body.Length != 0)
            foreach (string record in body.Split('\n'))
            {
                string[] field = record.Split('\t');
                // Six fields is the full form and four the shorter one; any other count or an
                // empty name fails the whole message.
                if (field.Length != WireFields && field.Length != WireFieldsV1 || field[0].Length == 0)
                    return false;
                long size = 0L;
                bool native = false;
                // Four-field records keep size 0 and native false.
                if (field.Length == WireFields)
                {
                    if (!long.TryParse(field[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out size) || size < 0)
                        return false;
                    if (field[5] is not "0" and not "1")
                        return false;
                }
                if (field.Length == WireFields)
                    native = field[5] == "1";
                // An empty wire title decodes as the name, undoing Encode.
                mods.Add(new Mod(field[0], field[1].Length == 0 ? field[0] : field[1], field[2], field[3], size, native));
            }
        // A message listing more mods than its own total is refused.
        if (mods.Count > total)
            return false;
        // The sender's digest is kept, lower-cased, so Describe compares against what the sender
        // computed, not against the listed records.
        set = new ModFingerprint(
            api,
            mods,
            total,
            head[0].ToLowerInvariant());
        return true;
    }

    /// <summary>The game's enabled mods, fingerprinted.</summary>
    public static ModFingerprint Current()
        => Current(Engine_GameAssets.ModsRoot, 2);

    /// <summary>
    /// What this client's player sessions fingerprint as: the curated mods, plus the external
    /// manager's entries when one is active.
    /// </summary>
    public static ModFingerprint CurrentForCoop()
    {
        Engine_ExternalModManager? registry = Engine_TitleGame.Active.ExternalMods;
        // External entries come after the curated ones, and that order is part of the digest.
        return registry is null ? Current() : WithExternal(Current(), registry.FingerprintEntries());
    }

    /// <summary>Appends external entries to a fingerprint and recomputes its digest.</summary>
    public static ModFingerprint WithExternal(ModFingerprint set, IReadOnlyList<Mod> external)
    {
        // With no external entries the same instance is returned; otherwise a new set is built and
        // its digest recomputed.
        if (external.Count == 0)
            return set;
        List<Mod> mods = [.. set.Mods];
        mods.AddRange(external);
        return From(set.ApiVersion, mods);
    }

    /// <summary>Every enabled mod that resolves to an installed package, in load order.</summary>
    public static ModFingerprint Current(string? modsRoot, int apiVersion)
    {
        List<Mod> mods = [];
        // An active mod session is resolved even when the folder does not exist.
        if (!string.IsNullOrEmpty(modsRoot) && (Directory.Exists(modsRoot) || ModSession.IsActive))
        {
            (ModLoadOrder order, List<ModInstall> installs) = ModSession.Resolve(modsRoot);
            // Duplicate installs of one name resolve to the last one found; the fingerprint then
            // follows the enabled order, not discovery order.
            Dictionary<string, ModInstall> install = new(StringComparer.OrdinalIgnoreCase);
            foreach (ModInstall found in installs)
                install[found.Name] = found;
            foreach (string name in order.Enabled)
            {
                if (!install.TryGetValue(name, out ModInstall? found) || !File.Exists(found.PackagePath))
                    // Enabled but without a package on disk: not part of the fingerprint.
                    continue;
                mods.Add(Describe(found));
            }
        }
        return From(apiVersion, mods);
    }

    /// <summary>Every installed mod whose package exists, as sync items.</summary>
    public static List<ModSync.Item> Installed(string? modsRoot)
    {
        List<ModSync.Item> items = [];
        if (string.IsNullOrEmpty(modsRoot) || !Directory.Exists(modsRoot))
            return items;
        foreach (ModInstall found in ModWorkspace.DiscoverModInstalls(modsRoot))
            if (File.Exists(found.PackagePath))
                items.Add(new ModSync.Item(Describe(found), ModSync.Source.Installed, found.PackagePath));
        return items;
    }

    public static Mod Describe(ModInstall mod)
    {
        // Size 0 is shared by unreadable files and by records decoded from the four-field form.
        long size = 0;
        try
        {
            size = new FileInfo(mod.PackagePath).Length;
        }
        catch (Exception)
        {
            /* The size stays 0 when the file cannot be read. */
        }
        return new Mod(
            mod.Name,
            ModText.ForMod(mod, mod.Metadata.Title),
            mod.Metadata.Version,
            HashPackage(mod.PackagePath),
            size,
            HasNative(mod.PackagePath));
    }

    /// <summary>Whether the package carries a native library.</summary>
    public static bool HasNative(string packagePath)
    {
        if (!F2ModPackage.TryOpen(packagePath, out F2ModPackage? package, out _) || package is null)
            return false;
        using (package)
            foreach (F2ModEntry entry in package.Entries)
                if (ModNative.IsNativePath(entry.Path))
                    return true;
        return false;
    }

    private static readonly object HashLock = new();
    private static readonly Dictionary<string, (string Stamp, string Sha256)> Hashes = new(StringComparer.Ordinal);

    /// <summary>
    /// SHA-256 of a package's bytes, cached in memory and beside the package under the package's
    /// stamp; empty when the package cannot be read.
    /// </summary>
    public static string HashPackage(string packagePath)
    {
        // An empty stamp means the package cannot be read; no hash is attempted and the mod's
        // digest is empty.
        string stamp = ModManifest.ComputeStamp(packagePath);
        if (stamp.Length == 0)
            return string.Empty;
        // The lock guards only the lookup and the store; hashing runs outside it, so two threads
        // may hash the same package, both storing the same value.
        lock (HashLock)
            if (Hashes.TryGetValue(packagePath, out (string Stamp, string Sha256) known) && known.Stamp == stamp)
                return known.Sha256;

        // The value survives the process in a cache file keyed to the stamp.
        string cacheRoot = Path.Combine(Path.GetDirectoryName(packagePath) ?? string.Empty, ".cache", "fingerprints");
        // Example: mods/foo.pak caches to mods/.cache/fingerprints/foo.pak.sha256, holding the
        // stamp line, then the 64-character hex digest.
        string cachePath = Path.Combine(cacheRoot, Path.GetFileName(packagePath) + ".sha256");
        string sha = ReadCached(cachePath, stamp);
        if (sha.Length == 0)
        {
            // A read failure returns empty and leaves both caches untouched, so the next call
            // tries again.
            try
            {
                using FileStream stream = File.OpenRead(packagePath);
                sha = Convert.ToHexString(Engine_Hash.Sha256(stream)).ToLowerInvariant();
            }
            catch (Exception)
            {
                return string.Empty;
            }
            try
            {
                Directory.CreateDirectory(cacheRoot);
                File.WriteAllText(cachePath, stamp + "\n" + sha + "\n");
            }
            catch (Exception)
            {
                // The mods folder may be read-only; the digest is then recomputed next time.
            }
        }
        // The memory cache is refreshed whether the value came from the file or was hashed now.
        lock (HashLock)
            Hashes[packagePath] = (stamp, sha);
        return sha;
    }

    /// <summary>The cached sha for a stamp, and only for the stamp it was written under; empty when
    /// the cache file is missing, stale or malformed.</summary>
    private static string ReadCached(string cachePath, string stamp)
    {
        try
        {
            if (!File.Exists(cachePath))
                return string.Empty;
            string[] lines = File.ReadAllLines(cachePath);
            // A stamp mismatch means the package changed since the file was written; a second line
            // not exactly 64 characters counts as malformed.
            return lines.Length >= 2 && lines[0] == stamp && lines[1].Length == 64
                ? lines[1]
                : string.Empty;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }
}
