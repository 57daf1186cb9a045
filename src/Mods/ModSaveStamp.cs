using System;
using System.Collections.Generic;
using System.Linq;
using Peldelix.Save;

namespace Peldelix.Mods;

/// <summary>
/// Builds and compares the installed-mods stamp carried in a save's sidecar. For each save it records
/// every loaded mod's name, title, version and hash, the order it loaded in, the key prefixes it owns,
/// and the save records reported as belonging to it.
///
/// Every decision here is a pure function, so it is testable. Record ownership is not decided here:
/// producers report each mod's record ids through <see cref="RecordsByMod"/>.
/// </summary>
public static class ModSaveStamp
{
    /// <summary>
    /// The title of the notice that lists the mods a save was made with.
    /// </summary>
    public const string NoticeTitle = "Mods in this save";

    /// <summary>
    /// Appended to the name of a mod that the save was made with but that is not enabled now.
    /// </summary>
    public const string NotEnabledMark = " — not enabled, its items are left out";

    /// <summary>
    /// Supplies the names of the mods that are session-only. A stamped session-only mod that is absent
    /// now does not count as missing. Null, or a provider not yet attached, reports none.
    /// </summary>
    public static Func<ISet<string>> SessionNames { get; set; }

    /// <summary>The key prefixes a mod owns: <c>{name}.</c>.</summary>
    public static List<string> KeyPrefixes(string name) => new() { name + "." };

    /// <summary>The stamp layer for a given fingerprint + each mod's record ids (pure; <paramref name="recordsByMod"/>
    /// keyed by mod name, ordinal-ignore-case).</summary>
    public static SaveSidecar.ModsLayer Build(ModFingerprint set,
        IReadOnlyDictionary<string, IReadOnlyCollection<uint>> recordsByMod, ISet<string> sessionNames = null)
    {
        // Api and Digest come from the whole fingerprint, so they describe the set as a whole
        // rather than any one entry.
        var layer = new SaveSidecar.ModsLayer { Api = set.ApiVersion, Digest = set.Digest() };
        // Order is the position in set.Mods, counted from 0, so the third mod loaded is stamped
        // with Order 2.
        var order = 0;
        foreach (var mod in set.Mods)
        {
            var entry = new SaveSidecar.ModEntry
            {
                Name = mod.Name,
                Title = mod.Title,
                Version = mod.Version,
                Sha256 = mod.Sha256,
                Order = order++,
                Native = mod.Native,
                Session = sessionNames != null && sessionNames.Contains(mod.Name),
                Keys = KeyPrefixes(mod.Name),
            };
            // The name lookup uses the passed dictionary's own comparer. Ids are sorted ascending,
            // so reports {7, 3, 5} are stored as 3, 5, 7 whatever order the producer gave them in.
            if (recordsByMod.TryGetValue(mod.Name, out var ids))
                entry.Records.AddRange(ids.OrderBy(r => r));
            layer.Set.Add(entry);
        }
        return layer;
    }

    /// <summary>Each mod's record ids as reported by the producers, keyed by mod name
    /// (ordinal-ignore-case). Empty by default.</summary>
    public static IReadOnlyDictionary<string, IReadOnlyCollection<uint>> RecordsByMod { get; set; }
        = new Dictionary<string, IReadOnlyCollection<uint>>(StringComparer.OrdinalIgnoreCase);

    /// <summary>The stamp layer for the current Lua-mod fingerprint (empty set stamps as "no mods").</summary>
    public static SaveSidecar.ModsLayer Current()
        => Build(ModFingerprint.Current(), RecordsByMod, SessionNames?.Invoke());

    /// <summary>How a save's stamp relates to the running installed set. <see cref="Missing"/> holds the
    /// stamped mods that are not installed now; <see cref="Changed"/> the ones whose version or hash
    /// differs; <see cref="Added"/> the installed mods the stamp does not name.
    /// Order-only differences and API-only differences count as neither.</summary>
    public sealed record Diff(
        IReadOnlyList<SaveSidecar.ModEntry> Missing,
        IReadOnlyList<(SaveSidecar.ModEntry Saved, ModFingerprint.Mod Now)> Changed,
        IReadOnlyList<ModFingerprint.Mod> Added)
    {
        /// <summary>
        /// Stamped session-only mods that are absent never reach Missing, so a save that lacks only
        /// those still compares Same.
        /// </summary>
        public bool Same => Missing.Count == 0 && Changed.Count == 0 && Added.Count == 0;

        /// <summary>The union of the missing mods' record ids: what must be held back so their content
        /// does not surface as stock or as foreign records.</summary>
        public HashSet<uint> MissingRecords()
        {
            // An id recorded by two missing mods appears once.
            var ids = new HashSet<uint>();
            foreach (var m in Missing)
                ids.UnionWith(m.Records);
            return ids;
        }

        /// <summary>
        /// A missing mod's footprint as slot footprint prefixes: the entry's recorded keys, or
        /// <c>{name}.</c> when it recorded none.
        /// </summary>
        public List<string> MissingKeys()
        {
            // Duplicates are not removed. Two missing entries with the same prefix contribute it
            // twice.
            var keys = new List<string>();
            foreach (var m in Missing)
                keys.AddRange(m.Keys.Count != 0 ? m.Keys : ModSaveStamp.KeyPrefixes(m.Name));
            return keys;
        }
    }

    /// <summary>
    /// The notice text about the mods a save was made with: one line per mod that is not session-only,
    /// with <see cref="NotEnabledMark"/> after each missing one, then the external extensions' own notice.
    /// </summary>
    public static string NoticeText(SaveSidecar.ModsLayer stamp, Diff diff, Engine_ExternalModManager.Diff external = null)
    {
        // Names are matched ignoring case, the same way Compare matched them.
        var missing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var m in diff.Missing)
            missing.Add(m.Name);

        // The list at the top is what this world was made with and which of those mods is switched off
        // now; the paragraph below it explains that what a disabled mod left is kept.
        var installed = 0;
        // Only mods that are not session-only are counted. A stamp holding only session-only mods
        // gets no heading and no list lines.
        foreach (var m in stamp.Set)
            if (!m.Session)
                installed++;
        var notes = new System.Text.StringBuilder();
        if (installed != 0)
            notes.Append("This save was made with these mods:\n");
        foreach (var m in stamp.Set)
        {
            if (m.Session)
                continue;
            notes.Append(m.Label);
            if (missing.Contains(m.Name))
                notes.Append(NotEnabledMark);
            notes.Append('\n');
        }
        // The paragraph is added only when some stamped mod is missing. Session-only mods are
        // never counted as missing.
        if (missing.Count != 0)
            notes.Append("\nWhat a mod not enabled left in the save is kept with it and comes back when that mod is enabled again.\n");
        // The external extensions report what they hold the same way, appended on its own line.
        if (external != null && external.Notice.Length != 0)
        {
            // The blank separator is added only when text precedes it, so an external notice on
            // its own starts the text.
            if (notes.Length != 0)
                notes.Append('\n');
            notes.Append(external.Notice);
        }
        // This is empty when there are no listed mods, nothing is missing, and there is no
        // external notice.
        return notes.ToString();
    }

    /// <summary>
    /// Carries a previous stamp's held records forward into the current one: every held entry whose mod
    /// the current stamp does not name, and that is not empty, is kept. With no previous stamp the
    /// current one is returned as it is.
    /// </summary>
    public static SaveSidecar.ModsLayer Restamp(SaveSidecar.ModsLayer previous, SaveSidecar.ModsLayer current)
    {
        // current is changed in place and returned. A previous held entry replaces any held entry
        // current already has under the same name.
        if (previous == null)
            return current;
        // A mod this session does not know must survive a session that happens to lack it, or its
        // records read as what they replace the next time it loads.
        foreach (var (name, held) in previous.Held)
            if (current.Find(name) == null && !held.IsEmpty)
                current.Held[name] = held;
        return current;
    }

    /// <summary>Compare a save's stamp against the running installed set. A save with no stamp yields a
    /// diff where everything installed is "added".</summary>
    public static Diff Compare(SaveSidecar.ModsLayer stamp, ModFingerprint current)
    {
        // If two installed mods differ only by case, the later one wins.
        var byName = new Dictionary<string, ModFingerprint.Mod>(StringComparer.OrdinalIgnoreCase);
        foreach (var m in current.Mods)
            byName[m.Name] = m;

        var missing = new List<SaveSidecar.ModEntry>();
        var changed = new List<(SaveSidecar.ModEntry, ModFingerprint.Mod)>();
        // Stamped names are collected so installed mods the stamp does not name can be picked out
        // as Added.
        var stamped = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A null stamp is read as an empty set, so every installed mod lands in Added.
        foreach (var saved in stamp?.Set ?? new List<SaveSidecar.ModEntry>())
        {
            stamped.Add(saved.Name);
            if (!byName.TryGetValue(saved.Name, out var now))
            {
                // A session-only mod that this session does not carry is not a missing need.
                if (!saved.Session)
                    missing.Add(saved);
                continue;
            }
            // Versions compare case-sensitively, so "1.0" and "1.0.0" differ. Hashes ignore case,
            // so upper- and lower-case hex of the same hash match. Order and API are not compared.
            if (!string.Equals(saved.Version, now.Version, StringComparison.Ordinal)
                || !string.Equals(saved.Sha256, now.Sha256, StringComparison.OrdinalIgnoreCase))
                changed.Add((saved, now));
        }
        // This includes session-only mods installed now that the stamp does not name.
        var added = new List<ModFingerprint.Mod>();
        foreach (var m in current.Mods)
            if (!stamped.Contains(m.Name))
                added.Add(m);
        return new Diff(missing, changed, added);
    }
}
