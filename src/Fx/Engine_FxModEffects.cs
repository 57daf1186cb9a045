using System.Globalization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using Peldelix.Bnk;
using Peldelix.Core;
using Peldelix.Host;
using Peldelix.Mods;
using Godot;

namespace Peldelix.Fx;

/// <summary>
/// Lets a mod's particle effect arrive in the shared `particle_bank.bnk`.
/// An effect travels as `fx/effects/<effectname>.json` and is grafted into
/// the bank: a row is replaced on its id and added otherwise, then the bank
/// is reindexed. Everything the mod does not state stays as the bank had it.
/// </summary>
public static class Engine_FxModEffects
{
    /// <summary>Where authored effects live, one JSON file each.</summary>
    public const string Folder = "fx/effects/";

    /// <summary>Conflict table for each effect a mod states.</summary>
    public const string ConflictTable = "fx/effects";

    /// <summary>Store revision. Only grows.</summary>
    private static int _generation;

    /// <summary>Monotonic so a conflict lookup can cache safely.</summary>
    public static int Generation => Volatile.Read(ref _generation);

    private static readonly object Gate = new();
    private static List<Source> _sources = new();

    /// <summary>One authored effect and the mod and file it came from.</summary>
    public sealed record Source(string Mod, string Path, Engine_FxEffectJson.Definition Effect);

    /// <summary>The authored effects, as loaded.</summary>
    public static IReadOnlyList<Source> Sources
    {
        // Returns a copy, so callers can iterate after the lock is released while SetSources swaps
        // the list.
        get { lock (Gate) return _sources.ToArray(); }
    }

    /// <summary>Sets the authored effects and bumps the generation.</summary>
    public static void SetSources(IReadOnlyList<Source> sources)
    {
        lock (Gate)
        {
            // Copied so later changes to the caller's list do not reach the store.
            _sources = new List<Source>(sources);
        }
        // Bumped after the swap, outside the lock.
        Interlocked.Increment(ref _generation);
    }

    /// <summary>who -> what they have contributed.</summary>
    private static readonly Dictionary<string, List<Source>> _contributed = new(StringComparer.Ordinal);

    /// <summary>Adds, corrects or removes one writer's contribution, and bumps the generation.</summary>
    public static void Contribute(string owner, IReadOnlyList<Source> sources)
    {
        lock (Gate)
        {
            // An empty list withdraws the owner entirely rather than keeping an empty entry.
            if (sources.Count == 0) _contributed.Remove(owner);
            else _contributed[owner] = new List<Source>(sources);
        }
        Interlocked.Increment(ref _generation);
    }

    /// <summary>
    /// The loaded effects first, then every contribution after them.
    /// </summary>
    public static IReadOnlyList<Source> DrawnSources
    {
        get
        {
            lock (Gate)
            {
                // When this list goes to Apply, a later source wins, so a contribution outranks a
                // loaded effect with the same id.
                var drawn = new List<Source>(_sources);
                foreach (var picked in _contributed.Values)
                    drawn.AddRange(picked);
                return drawn;
            }
        }
    }

    /// <summary>
    /// Replaces the sources with every `.json` under `fx/effects/` in the
    /// enabled mods. Returns one human-readable line per refusal and per
    /// loaded effect, so the launcher can show why.
    /// </summary>
    public static List<string> Load(IReadOnlyList<ModOverlay> overlays)
    {
        var messages = new List<string>();
        var found = new List<Source>();
        foreach (var overlay in overlays)
        {
            foreach (var (localRel, json) in ReadFiles(overlay, messages))
            {
                var issues = new List<Engine_FxEffectJson.Issue>();
                var defs = Engine_FxEffectJson.Parse(json, issues);
                // Only error issues become lines. Every definition Parse returns is loaded
                // regardless.
                foreach (var issue in issues.Where(i => i.Error))
                    messages.Add($"REFUSED {overlay.Name}/{localRel}: {(issue.Pointer.Length > 0 ? issue.Pointer + ": " : string.Empty)}{issue.Message}");
                foreach (var def in defs)
                {
                    found.Add(new Source(overlay.Name, localRel, def));
                    messages.Add($"{overlay.Name}/{localRel}: '{def.Name}' ({def.Emitters.Count} emitter(s), {def.Systems.Count} system(s))");
                }
            }
        }
        // Runs even when nothing was found, so disabling every mod clears the sources.
        SetSources(found);
        return messages;
    }

    /// <summary>What <see cref="Apply"/> made of the bank.</summary>
    public sealed class Result
    {
        public int EffectsAdded;
        public int EffectsReplaced;
        public int EmittersAdded;
        public int EmittersReplaced;
        public int SystemsAdded;
        public int SystemsReplaced;
        public int EmittersReferenced;
        public int SystemsReferenced;

        public override string ToString() =>
            $"{EffectsAdded} effect(s) added, {EffectsReplaced} replaced; " +
            $"{EmittersAdded} emitter(s) added, {EmittersReplaced} replaced; " +
            $"{SystemsAdded} system(s) added, {SystemsReplaced} replaced" +
            ((EmittersReferenced + SystemsReferenced) != 0 ? $"; {EmittersReferenced} shipped emitter(s) and {SystemsReferenced} system(s) referenced" : string.Empty) +
            (Conflicts.Count != 0 ? $"; {Conflicts.Count} stated by more than one mod" : string.Empty);

        /// <summary>Something more than one mod stated.</summary>
        public List<RowConflict> Conflicts { get; } = new();

        /// <summary>Entity ids a mod stated an emitter under.</summary>
        public HashSet<uint> StatedEmitters { get; } = new();

        /// <summary>System ids a mod stated.</summary>
        public HashSet<uint> StatedSystems { get; } = new();

        /// <summary>Effect name hashes a mod stated.</summary>
        public HashSet<uint> StatedEffects { get; } = new();
    }

    /// <summary>
    /// Applies the sources to the bank. Emitters and systems are replaced on
    /// their id, else added; an effect is replaced on its name hash, else
    /// added. Local part indices are mapped to the bank's. Reindexes after.
    /// A later source wins over an earlier one for the same id.
    /// </summary>
    public static Result Apply(FxBank bank, IReadOnlyList<Source> sources)
    {
        // An index outside the effect's own emitters or systems maps to -1. A part whose emitter
        // maps to -1 is dropped, and an unmapped system or trail system stays -1.
        static int Map(int[] local, int index) =>
            index < 0 || index >= local.Length ? -1 : local[index];

        var result = new Result();
        var byEntity = new Dictionary<uint, int>();
        // TryAdd keeps the first row when the bank holds an id twice, so only that row is ever
        // replaced.
        for (int i = 0; i < bank.Emitters.Count; i++) byEntity.TryAdd(bank.Emitters[i].EntityId, i);
        var bySystem = new Dictionary<uint, int>();
        for (int i = 0; i < bank.Systems.Count; i++) bySystem.TryAdd(bank.Systems[i].Id, i);
        var byName = new Dictionary<uint, int>();
        for (int i = 0; i < bank.Effects.Count; i++) byName.TryAdd(bank.Effects[i].NameHash, i);

        // These sets hold only the ids the bank had before any source was applied. So "replaced"
        // and "referenced" below always mean a shipped row. An id added by one source and
        // overwritten by a later one counts as added once and never as replaced.
        var statedEmitters = new HashSet<uint>(byEntity.Keys);
        var statedSystems = new HashSet<uint>(bySystem.Keys);
        var statedName = new HashSet<uint>(byName.Keys);
        var stated = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        // Removing and re-adding moves the mod to the end, so each list runs in order of last
        // statement and its last entry is the mod whose row survived. A mod that states a key
        // twice is listed once.
        void State(string key, string mod)
        {
            if (!stated.TryGetValue(key, out var by)) stated[key] = by = new List<string>();
            by.Remove(mod);
            by.Add(mod);
        }

        foreach (var (mod, _, effect) in sources)
        {
            var nameHash = Engine_FxEffectJson.HashOf(effect.Name);
            var emitter = new int[effect.Emitters.Count];
            for (int i = 0; i < effect.Emitters.Count; i++)
            {
                var authored = effect.Emitters[i];
                var statedId = authored.EntityId != 0;
                // A derived id depends on the effect name and the emitter's position, so
                // reordering an effect's emitters gives them different ids.
                var id = statedId ? authored.EntityId : Engine_FxEffectJson.DerivedId(effect.Name, "emitter", i);
                var e = CopyEmitter(authored, id);
                // The texts from FileForm are compared, so "exactly" means an equal serialised
                // form. Any differing field rewrites the row.
                if (byEntity.TryGetValue(id, out var at) && statedEmitters.Contains(id) && FileForm(bank.Emitters[at]) == FileForm(e))
                {
                    // A shipped emitter stated exactly as it is: the bank is not
                    // rewritten over it, and it counts as referenced.
                    emitter[i] = at;
                    result.EmittersReferenced++;
                    continue;
                }
                if (byEntity.TryGetValue(id, out at))
                {
                    bank.Emitters[at] = e;
                    if (statedEmitters.Contains(id)) result.EmittersReplaced++;
                }
                else
                {
                    at = bank.Emitters.Count;
                    bank.Emitters.Add(e);
                    byEntity[id] = at;
                    result.EmittersAdded++;
                }
                emitter[i] = at;
                result.StatedEmitters.Add(id);
                // Derived ids stay out of the conflict table. Two mods sharing an effect name
                // already show up under that effect's own key.
                if (statedId) State($"emitter 0x{id:X8}", mod);
            }
            var system = new int[effect.Systems.Count];
            for (int i = 0; i < effect.Systems.Count; i++)
            {
                var authored = effect.Systems[i];
                var statedId = authored.Id != 0;
                var id = statedId ? authored.Id : Engine_FxEffectJson.DerivedId(effect.Name, "system", i);
                var s = CopySystem(authored, id);
                if (bySystem.TryGetValue(id, out var at) && statedSystems.Contains(id) && FileForm(bank.Systems[at]) == FileForm(s))
                {
                    system[i] = at;
                    result.SystemsReferenced++;
                    continue;
                }
                if (bySystem.TryGetValue(id, out at))
                {
                    bank.Systems[at] = s;
                    if (statedSystems.Contains(id)) result.SystemsReplaced++;
                }
                else
                {
                    at = bank.Systems.Count;
                    bank.Systems.Add(s);
                    bySystem[id] = at;
                    result.SystemsAdded++;
                }
                system[i] = at;
                result.StatedSystems.Add(id);
                if (statedId) State($"system 0x{id:X8}", mod);
            }
            // Tint is cloned so the bank does not hold the mod's array. Pieces go into the new
            // effect's own list.
            var copy = new FxEffect { NameHash = nameHash, Name = effect.Name, ZSortEmitters = effect.ZSortEmitters, UpdateFrequency = effect.UpdateFrequency, Scale = effect.Scale, Tint = (float[])effect.Tint.Clone() };
            copy.Pieces.AddRange(effect.Pieces);
            foreach (var p in effect.Parts)
            {
                var emitterIndex = Map(emitter, p.Emitter);
                if (emitterIndex < 0) continue;
                copy.Parts.Add(new FxEffectPart(emitterIndex, Map(system, p.System), p.Group, p.Vector, Map(system, p.TrailSystem)));
                // The first effect to claim a type id keeps it.
                bank.TypeToEffect.TryAdd(bank.Emitters[emitterIndex].EntityId, nameHash);
            }
            if (byName.TryGetValue(nameHash, out var atName))
            {
                bank.Effects[atName] = copy; // the later mod's version of the same name
                if (statedName.Contains(nameHash)) result.EffectsReplaced++;
            }
            else
            {
                byName[nameHash] = bank.Effects.Count;
                bank.Effects.Add(copy);
                result.EffectsAdded++;
            }
            result.StatedEffects.Add(nameHash);
            State("effect '" + effect.Name + "'", mod);
        }
        // Only keys stated by two or more different mods become conflicts.
        foreach (var (what, by) in stated)
        {
            if (by.Count <= 1) continue;
            var conflict = new RowConflict { Key = what, Winner = by[by.Count - 1] };
            conflict.Losers.AddRange(by.Take(by.Count - 1));
            result.Conflicts.Add(conflict);
        }
        // Runs once, after every source has placed its rows.
        bank.Reindex();
        return result;
    }

    /// <summary>The shipped bank bytes last used for composing, before any mod was grafted.</summary>
    public static byte[]? ShippedBank => Volatile.Read(ref _shippedBank);
    private static byte[]? _shippedBank;

    /// <summary>Path the composed bank is mounted under for the guest.</summary>
    public const string GuestBankPath = "data/art/particles/particle_bank.bnk";

    /// <summary>The guest dress table's store key.</summary>
    public const string DressKey = "peldelix/fx_effect_dress.txt";

    /// <summary>Command that asks the guest to reload its particle bank.</summary>
    public const string ReloadCommand = "fx_reload";

    /// <summary>
    /// Grafts the mods' effects into the guest's particle bank and mounts the
    /// result, together with the dress table when it has any lines.
    /// </summary>
    /// <returns>One line per outcome, for the launcher's journal.</returns>
    public static List<string> ComposeGuestBank(BnkFileSystem mounted, Func<byte[]?> shipped)
    {
        var messages = new List<string>();

        // Effects with no parts are left out of both the composed bank and the dress table.
        var sources = Sources.Where(s => s.Effect.Parts.Count > 0).ToList();
        // Nothing at all when no mod states a particle effect.
        if (sources.Count == 0) return messages;

        var bytes = shipped();
        if (bytes == null)
        {
            messages.Add($"REFUSED the guest's particle bank: {GuestBankPath} was not found, so the mods' effects reach Godot's drawing only");
            return messages;
        }
        // Recorded before composing, so it holds the shipped bytes even when composing is refused.
        Volatile.Write(ref _shippedBank, bytes);
        var composed = Engine_FxBankWriter.Compose(bytes, sources, out var why);
        if (composed == null)
        {
            messages.Add($"REFUSED the guest's particle bank: {why}");
            return messages;
        }
        var written = composed.Bytes;
        // The virtual file is credited to the mod of the last source.
        mounted.AddVirtualFile(GuestBankPath, "<fx:effects>", written.Length, () => written, sources[^1].Mod);
        messages.Add($"the guest's particle bank carries {composed.Result.StatedEffects.Count} effect(s), {composed.Result.StatedEmitters.Count} emitter(s) and {composed.Result.StatedSystems.Count} system(s) " +
            $"from the mods ({bytes.Length} -> {written.Length} bytes)");

        // The guest dress table, mounted only when some recipe states a line.
        var table = DressText(sources);
        if (table.Length > 0)
        {
            var bytesTable = System.Text.Encoding.UTF8.GetBytes(table);
            mounted.AddVirtualFile(DressKey, "<fx:dress>", bytesTable.Length, () => bytesTable, sources[^1].Mod);
            // Every line ends in a newline, so counting newlines counts lines.
            messages.Add($"{table.Count(c => c == '\n')} dress line(s) carry the mods' scale, tint, spin and mesh alignment onto the guest's own instances ({DressKey})");
        }
        return messages;
    }

    /// <summary>One channel of an effect's tint; a missing channel counts as 1.</summary>
    internal static float TintChannel(float[] tint, int channel) => channel < tint.Length ? tint[channel] : 1f;

    /// <summary>
    /// The guest's dress table: a scale/tint line per effect that states a
    /// non-identity value, then spin lines per emitter and align lines per
    /// system, each sorted by id. `R` round-trips a float.
    /// </summary>
    public static string DressText(IReadOnlyList<Source> sources)
    {
        string N(float v) => v.ToString("R", CultureInfo.InvariantCulture);
        var sorted = new SortedDictionary<uint, Engine_FxEffectJson.Definition>();
        // Keyed by name hash, so a later source with the same effect name replaces an earlier
        // one's entry.
        foreach (var (_, _, d) in sources) sorted[Engine_FxEffectJson.HashOf(d.Name)] = d;
        var builder = new System.Text.StringBuilder();
        foreach (var (key, d) in sorted)
        {
            // Identity gets no line at all.
            var scale = d.Scale > 0.0001f ? d.Scale : 1f;
            var tr = TintChannel(d.Tint, 0);
            var tg = TintChannel(d.Tint, 1);
            var tb = TintChannel(d.Tint, 2);
            // A scale at or below 0.0001 counts as 1, and so does a missing tint channel. For
            // example, scale 2 with tint [1, 0.5] gives the key followed by "2 1 0.5 1".
            if (scale == 1f && tr == 1f && tg == 1f && tb == 1f) continue;
            builder.Append("0x").Append(key.ToString("X8", CultureInfo.InvariantCulture))
                .Append(' ').Append(N(scale)).Append(' ').Append(N(tr)).Append(' ').Append(N(tg))
                .Append(' ').Append(N(tb)).Append('\n');
        }
        // Emitters first, then systems, each ascending under its own key, so
        // the text is the same whatever order the files were read in.
        var spin = new SortedDictionary<uint, float>();
        var align = new SortedDictionary<uint, float[]>();
        foreach (var (_, _, d) in sources)
        {
            for (int i = 0; i < d.Emitters.Count; i++)
            {
                var e = d.Emitters[i];
                // Same id rule as Apply, so a line lands on the row Apply placed. A non-finite
                // spin, or one on another emitter type, counts as stating none.
                var id = e.EntityId != 0 ? e.EntityId : Engine_FxEffectJson.DerivedId(d.Name, "emitter", i);
                // Only emitter types 0 and 9 take a spin.
                if (e.Spin != 0 && float.IsFinite(e.Spin) && (e.TypeId == 0 || e.TypeId == 9)) spin[id] = e.Spin;
                // A later source that states none removes an earlier one's line.
                else spin.Remove(id);
            }
            for (int i = 0; i < d.Systems.Count; i++)
            {
                var system = d.Systems[i];
                var id = system.Id != 0 ? system.Id : Engine_FxEffectJson.DerivedId(d.Name, "system", i);
                var m = MeshAlignOf(system);
                // A system with no usable mesh alignment likewise removes an earlier source's
                // line.
                if (m is not null) align[id] = m; else align.Remove(id);
            }
        }
        foreach (var (key, rate) in spin)
            builder.Append("spin 0x").Append(key.ToString("X8", CultureInfo.InvariantCulture)).Append(' ').Append(N(rate)).Append('\n');
        foreach (var (key, v) in align)
            builder.Append("align 0x").Append(key.ToString("X8", CultureInfo.InvariantCulture))
                .Append(' ').Append(N(v[0])).Append(' ').Append(N(v[1])).Append(' ').Append(N(v[2]))
                .Append(' ').Append(N(v[3])).Append('\n');
        return builder.ToString();
    }

    /// <summary>
    /// The normalised mesh alignment of the first visual with a mesh or a
    /// texture, or null when it states none or its length is zero or not finite.
    /// </summary>
    public static float[]? MeshAlignOf(FxSystemDef system)
    {
        foreach (var v in system.Visuals)
        {
            // Only the first visual with a mesh or a texture decides. A texture-only visual ends
            // the search with null rather than looking further.
            if (!v.HasMesh && v.Texture.Length == 0) continue;
            if (!v.HasMesh || !v.HasMeshAlign || v.MeshAlign.Length < 4) return null;
            var length = MathF.Sqrt(v.MeshAlign[0] * v.MeshAlign[0] + v.MeshAlign[1] * v.MeshAlign[1] + v.MeshAlign[2] * v.MeshAlign[2] + v.MeshAlign[3] * v.MeshAlign[3]);
            // Written as !(length > 1e-6f) so that a NaN length also returns null.
            if (!(length > 1e-6f) || !float.IsFinite(length)) return null;
            // Near 1 stays exactly as stated, so a round trip is byte-identical.
            var fix = MathF.Abs(length - 1f) < 1e-5f ? 1f : 1f / length;
            // For example, (0, 0, 0, 2) has length 2 and becomes (0, 0, 0, 1). A length of
            // 1.000005 is within 1e-5, so its values are kept.
            return new[] { v.MeshAlign[0] * fix, v.MeshAlign[1] * fix, v.MeshAlign[2] * fix, v.MeshAlign[3] * fix };
        }
        return null;
    }

    /// <summary>True for the files the guest reloads on <see cref="ReloadCommand"/>.</summary>
    public static bool IsGuestBankFile(string path)
    {
        var p = path.Replace('\\', '/').TrimStart('/');
        // Matches by suffix, so any prefix before art/particles/ is accepted. Both compares ignore
        // case.
        return p.EndsWith("art/particles/particle_bank.bnk", StringComparison.OrdinalIgnoreCase)
            || p.Equals(DressKey, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Asks a connected guest to reload its particle bank when one of the
    /// changed files concerns it. Returns true when the command was posted.
    /// </summary>
    public static bool ReloadGuestBank(IReadOnlyList<string> changed)
    {
        // Returns false without posting when no guest is connected, even if a bank file changed.
        if (!changed.Any(IsGuestBankFile) || !HostBridge.IsGuestUp) return false;
        HostBridge.PostModCommand(ReloadCommand);
        return true;
    }

    /// <summary>
    /// A copy of <paramref name="shared"/> with the effect grafted, for an
    /// editor preview. The shared bank is left untouched.
    /// </summary>
    public static FxBank PreviewBank(FxBank shared, Engine_FxEffectJson.Definition effect)
    {
        // Apply writes into these copied lists and this copied map, so the shared bank's lists
        // stay as they were.
        var copy = new FxBank { Ok = shared.Ok, Version = shared.Version };
        copy.Emitters.AddRange(shared.Emitters);
        copy.Systems.AddRange(shared.Systems);
        copy.Effects.AddRange(shared.Effects);
        foreach (var (k, v) in shared.TypeToEffect) copy.TypeToEffect[k] = v;
        Apply(copy, [new Source("preview", string.Empty, effect)]);
        return copy;
    }

    /// <summary>
    /// Predicts the graft of every enabled mod's effects onto an empty bank
    /// and reports what more than one mod states.
    /// </summary>
    public static List<(string Table, RowConflict Conflict)> DetectConflicts(ModLoadOrder order, IReadOnlyList<ModInstall> installs)
    {
        var found = new List<(string, RowConflict)>();
        // A single enabled mod cannot conflict with itself.
        if (order.Enabled.Count < 2) return found;

        var sources = new List<Source>();
        var messages = new List<string>();
        // Walks the enabled list from the end, so the mod at index 0 is applied last and wins
        // every conflict. With a, b, c enabled, they are applied as c, b, a.
        for (int i = order.Enabled.Count - 1; i >= 0; i--)
        {
            var m = installs.FirstOrDefault(m => string.Equals(m.Name, order.Enabled[i], StringComparison.OrdinalIgnoreCase));
            if (m == null) continue;
            var overlay = new ModOverlay { Name = m.Name, PackagePath = m.PackagePath, AssetRoot = m.PackagePath };
            foreach (var (localRel, json) in ReadFiles(overlay, messages))
                foreach (var def in Engine_FxEffectJson.Parse(json, new List<Engine_FxEffectJson.Issue>()))
                    sources.Add(new Source(m.Name, localRel, def));
        }
        if (sources.Count == 0) return found;
        // On an empty bank every row counts as added, so the conflicts depend only on the mods.
        foreach (var c in Apply(new FxBank(), sources).Conflicts)
            found.Add((ConflictTable, c));
        return found;
    }

    /// <summary>
    /// True when `path` is one of this surface's loose files, and, when so,
    /// the effect's id. Accepts a `files/` prefix.
    /// </summary>
    public static bool IsEffectFile(string path, out string id)
    {
        id = string.Empty;
        // For example, "Files\FX\Effects\Boom.json" gives id "boom". The files/ prefix is stripped
        // after lower-casing, so its case does not matter.
        var p = path.Replace('\\', '/').TrimStart('/').ToLowerInvariant();
        if (p.StartsWith("files/", StringComparison.Ordinal)) p = p["files/".Length..];
        if (!p.StartsWith(Folder, StringComparison.Ordinal) || !p.EndsWith(".json", StringComparison.Ordinal)) return false;
        var inner = p[Folder.Length..^ ".json".Length];
        // Files in subfolders of fx/effects/ are not effects. "fx/effects/.json" yields an empty
        // id and false.
        if (inner.Contains('/')) return false;
        id = inner;
        return id.Length > 0;
    }

    /// <summary>
    /// The one spelling of an effect's file path, lower-cased.
    /// </summary>
    public static string PathOf(string effectName) => Folder + effectName.ToLowerInvariant() + ".json";

    private static List<(string RelativePath, string Json)> ReadFiles(ModOverlay overlay, List<string> lines)
    {
        var found = new List<(string, string)>();
        var package = !string.IsNullOrEmpty(overlay.PackagePath) ? overlay.PackagePath : overlay.AssetRoot;
        // A package path that is an existing mod package is read as an archive. Otherwise the
        // asset root is scanned as a folder.
        if (File.Exists(package) && Engine_Title.IsModPackagePath(package))
        {
            if (!F2ModPackage.TryOpen(package, out var opened, out var why) || opened == null)
            {
                lines.Add("REFUSED " + overlay.Name + ": " + why);
                // A package that fails to open contributes nothing, and none of its files are
                // tried.
                return found;
            }
            using var pkg = opened;
            foreach (var e in pkg.Entries)
            {
                if (!IsEffectFile(e.Path, out var id)) continue;
                // The stored path is rebuilt from the lower-cased id, so it reads the same whether
                // it came from a package or a folder.
                try { found.Add((Folder + id + ".json", System.Text.Encoding.UTF8.GetString(pkg.ReadEntryBytes(e)))); }
                catch (Exception ex) { lines.Add($"REFUSED {overlay.Name}/{e.Path}: {ex.Message}"); }
            }
        }
        else if (Directory.Exists(overlay.AssetRoot))
        {
            foreach (var path in ModManifest.EnumerateAssets(overlay.AssetRoot))
            {
                var rel = Path.GetRelativePath(overlay.AssetRoot, path);
                if (!IsEffectFile(rel, out var id)) continue;
                try { found.Add((Folder + id + ".json", File.ReadAllText(path))); }
                catch (Exception ex) { lines.Add($"REFUSED {overlay.Name}/{rel}: {ex.Message}"); }
            }
        }
        // Sorted ordinally so a mod's effects load in the same order whatever order the archive or
        // directory lists them.
        found.Sort((a, b) => string.CompareOrdinal(a.Item1, b.Item1));
        return found;
    }

    // ---- bank graft ----

    private static FxEmitter CopyEmitter(FxEmitter e, uint id)
    {
        // Copy through Engine_FxEffectJson so the bank never shares the mod's instance.
        var d = Engine_FxEffectJson.Copy(new Engine_FxEffectJson.Definition
        {
            Name = "copy",
            Emitters = { e },
            Parts = { new Peldelix.Fx.FxEffectPart(0, -1, 0, 0, -1) },
        });
        // The id goes on the copy, so an authored EntityId of 0 stays 0 in the source and a later
        // Apply or DressText derives the same id again.
        d.Emitters[0].EntityId = id;
        return d.Emitters[0];
    }

    /// <summary>
    /// The wrapper's name and part are fixed, so two forms differ only where the emitters do.
    /// </summary>
    private static string FileForm(FxEmitter e) => Engine_FxEffectJson.Serialize(new Engine_FxEffectJson.Definition
    {
        Name = "copy",
        Emitters = { e },
        Parts = { new Peldelix.Fx.FxEffectPart(0, -1, 0, 0, -1) },
    });

    /// <summary>
    /// Same wrapper as CopySystem, so two forms differ only where the systems do.
    /// </summary>
    private static string FileForm(FxSystemDef s) => Engine_FxEffectJson.Serialize(new Engine_FxEffectJson.Definition
    {
        Name = "copy",
        Emitters = { new FxEmitter { TypeId = 6 } },
        Systems = { s },
        Parts = { new Peldelix.Fx.FxEffectPart(0, 0, 0, 0, -1) },
    });

    private static FxSystemDef CopySystem(FxSystemDef s, uint id)
    {
        var d = Engine_FxEffectJson.Copy(new Engine_FxEffectJson.Definition
        {
            Name = "copy",
            Emitters = { new FxEmitter { TypeId = 6 } },
            Systems = { s },
            Parts = { new Peldelix.Fx.FxEffectPart(0, 0, 0, 0, -1) },
        });
        // As with emitters, the id goes on the copy and the authored one is left as stated.
        d.Systems[0].Id = id;
        return d.Systems[0];
    }
}
