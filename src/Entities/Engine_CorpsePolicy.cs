/*
 * Decides whether a dead creature may be kept as a corpse snapshot and how many such corpses may
 * exist at once. Lifetime and cap settings come from the config key-value map and are cached per
 * switch generation, so repeated property reads reparse only after that generation changes. Record
 * exclusion checks model path tokens, fixed archetype hashes, component reference slots and names
 * up the record's parent chain, and caches results per database instance. IsEligibleCorpse
 * combines the caller's flags with the name check, and SelectEvictionIndex picks which live corpse
 * to fade out when the cap is exceeded.
 */
using System;
using System.Collections.Generic;
using Peldelix.Core;

namespace Peldelix.Entities;

public static class Engine_CorpsePolicy {
    /// <summary>
    /// OpenMW `[Game]` key for how long dead-body snapshots remain before cleanup.
    /// `0` disables corpse destruction entirely.
    /// </summary>
    public const string LifetimeKey = "corpse_lifetime_seconds";

    /// <summary>
    /// Optional hard cap using the same `[Game]` section. `0` = auto from lifetime,
    /// negative = no extra cap, positive = explicit cap.
    /// </summary>
    public const string MaxCountKey = "corpse_max_count";

    /// <summary>
    /// Used when the lifetime key is absent, blank or unparsable, but not when it parses to zero or
    /// below.
    /// </summary>
    public const float DefaultLifetimeSeconds = 45f;
    public const float FadeDurationSeconds = 2f;
    public const float ShadowDropAlpha = 0.35f;
    /// <summary>
    /// Compared as a squared distance in SelectEvictionIndex, so 25 becomes 625.
    /// </summary>
    public const float DistantEvictionRadiusMeters = 25f;

    /// <summary>
    /// Record hashes that are excluded outright, both directly and at every level of the parent
    /// walk.
    /// </summary>
    private const uint BeetlesBaseHash = 2295128118u;
    private const uint BansheesBaseHash = 2386205432u;
    private const uint BansheeChildHash = 419561600u;
    private const uint TrollsBaseHash = 1521143315u;
    private const uint SpireShardsBaseHash = 4260420699u;

    /// <summary>
    /// Each read calls RefreshFromConfig, which answers from the cache unless
    /// Engine_Switches.Generation has moved since the last load.
    /// </summary>
    public static float LifetimeSeconds {
        get {
            RefreshFromConfig();
            return _cachedLifetime;
        }
    }

    public static int ConfiguredMaxCount {
        get {
            RefreshFromConfig();
            return _cachedConfiguredMax;
        }
    }

    /// <summary>
    /// Any lifetime at or below zero is stored as 0, so every non-positive setting disables
    /// corpses.
    /// </summary>
    public static bool Enabled => LifetimeSeconds > 0f;

    private static void ResolveCompactCap(ref bool compact) {
        // Compact caps apply only when Engine_Platform.IsAndroid is true.
        compact = Engine_Platform.IsAndroid;
    }

    private static bool UseCompactCap() {
        bool compact = false;
        ResolveCompactCap(ref compact);
        return compact;
    }

    /// <summary>
    /// Example: with neither key set on a non-compact platform, lifetime 45 and configured 0 go to
    /// ResolveMaxCorpses, which returns 32.
    /// </summary>
    public static int EffectiveMaxCount =>
        ResolveMaxCorpses(LifetimeSeconds, ConfiguredMaxCount, UseCompactCap());

    private static void RefreshFromConfig() {
        // The generation is read before loading, so the stored values are tagged with the
        // generation they were read under.
        int gen = Engine_Switches.Generation;
        lock (CacheGate) {
            if (_cachedGeneration == gen) {
                return;
            }
        }

        var kv = Engine_PeldelixConfig.Read(out _);
        float lifetime = kv.TryGetValue(LifetimeKey, out var lifetimeRaw)
            ? ParseLifetimeSeconds(lifetimeRaw)
            : DefaultLifetimeSeconds;
        // A missing max key yields 0, the auto-from-lifetime mode.
        int configuredMax = kv.TryGetValue(MaxCountKey, out var maxRaw)
            ? ParseConfiguredMaxCount(maxRaw)
            : 0;

        // All three cached values are written together under the same lock used by the generation
        // check.
        lock (CacheGate) {
            _cachedGeneration = gen;
            _cachedLifetime = lifetime;
            _cachedConfiguredMax = configuredMax;
        }
    }

    public static float ParseLifetimeSeconds(string raw) {
        if (string.IsNullOrWhiteSpace(raw)) {
            return DefaultLifetimeSeconds;
        }

        // Whitespace is trimmed before the surrounding double quotes, so a quoted value like "30"
        // parses to 30; with invariant culture "1,5" fails, and NaN or infinity is rejected by
        // IsFinite, both falling back to the default.
        if (!float.TryParse(
                raw.Trim().Trim('"'),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out float seconds)
            || !float.IsFinite(seconds)) {
            return DefaultLifetimeSeconds;
        }

        // Negative values collapse to 0, so -5 disables corpses while 0.5 stays 0.5.
        return seconds <= 0f ? 0f : seconds;
    }

    public static int ParseConfiguredMaxCount(string raw) {
        if (string.IsNullOrWhiteSpace(raw)) {
            return 0;
        }

        // Unparsable text such as "10.5" gives 0 and falls back to the automatic cap; negative
        // numbers pass through and mean no cap.
        return int.TryParse(
            raw.Trim().Trim('"'),
            System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture,
            out int parsed)
            ? parsed
            : 0;
    }

    /// <summary>
    /// A negative configured max means unlimited, and a positive one wins even when lifetime is 0.
    /// Only 0 derives a tier from lifetime: 120 seconds returns 64 on the normal tier and 20 on the
    /// compact tier.
    /// </summary>
    public static int ResolveMaxCorpses(float lifetimeSeconds, int configuredMax, bool compactTier) {
        if (configuredMax < 0) {
            return int.MaxValue;
        }

        if (configuredMax > 0) {
            return configuredMax;
        }

        if (lifetimeSeconds <= 0f) {
            return 0;
        }

        if (compactTier) {
            if (lifetimeSeconds <= 15f) {
                return 8;
            }

            if (lifetimeSeconds <= 30f) {
                return 12;
            }

            return 20;
        }

        if (lifetimeSeconds <= 15f) {
            return 16;
        }

        if (lifetimeSeconds <= 60f) {
            return 32;
        }

        if (lifetimeSeconds <= 180f) {
            return 64;
        }

        return 96;
    }

    /// <summary>
    /// Treats translucent or over-bright tinted appearances as ethereal.
    /// Snapshotting those frames as corpses leaves ghosts behind.
    /// </summary>
    public static bool IsEtherealAppearance(in Peldelix.Host.HostBridge.EntityAppearance look) {
        // Brightest of the three tint lanes; a tint of (1.2, 1.6, 1.0) gives 1.6 and counts as
        // ethereal even at full alpha.
        float toneMax = MathF.Max(
            look.TintLanes.X,
            MathF.Max(look.TintLanes.Y, look.TintLanes.Z));
        return look.Alpha < 0.9f || toneMax > 1.5f;
    }

    /// <summary>
    /// Matched as case-insensitive substrings, so longer words such as "Ghosts" or "wispy" match
    /// too.
    /// </summary>
    private static readonly string[] ExcludedTokens = {
        "beetle", "banshee", "ghost", "shadow", "wisp", "spirit",
        "spectre", "phantom", "summon", "shard", "crawler", "sentinel",
        "darkness", "poltergeist", "slime",
    };

    /// <summary>
    /// A record that holds any of these as a local reference field is excluded.
    /// </summary>
    private static readonly uint[] ExcludedComponentFieldHashes = {
        723405767u,
        1629628236u,
        4244959145u,
        276531532u,
        3928196870u,
        3321885579u,
    };

    /// <summary>
    /// Returns true when the name or model path contains a token marking a
    /// summon/ghost creature that should never be preserved as a corpse.
    /// </summary>
    public static bool HasExcludedName(string? nameOrPath) {
        // Null or empty input never matches.
        if (string.IsNullOrEmpty(nameOrPath)) {
            return false;
        }

        foreach (var token in ExcludedTokens) {
            if (nameOrPath.Contains(token, StringComparison.OrdinalIgnoreCase)) {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Record-based corpse exclusion. Matches the model path tokens, known
    /// archetypes, excluded component slots and the names along the record's
    /// inheritance chain.
    /// </summary>
    public static bool IsExcludedRecord(uint recordHash, string? modelPath) {
        if (HasExcludedName(modelPath)) {
            return true;
        }

        // These two hash values are treated as no record and are not excluded unless the model
        // path already matched.
        if (recordHash == 0u || recordHash == 2166136261u) {
            return false;
        }

        var multi = Peldelix.Gdb.Engine_GameGdb.Database;
        // The cache belongs to one database instance; when Engine_GameGdb.Database returns a
        // different object, all cached results are dropped.
        lock (CacheGate) {
            if (!ReferenceEquals(_cachedGdb, multi)) {
                _cachedGdb = multi;
                ExcludedRecordCache.Clear();
            }

            if (ExcludedRecordCache.TryGetValue(recordHash, out var cachedExcluded)) {
                return cachedExcluded;
            }
        }

        // Evaluated outside the lock, so concurrent callers may compute the same hash; the later
        // write overwrites the earlier one.
        bool excluded = EvaluateRecordExcluded(multi, recordHash);
        lock (CacheGate) {
            // Stores only if the database did not change during evaluation, so an answer from an
            // old database is never cached for a new one.
            if (ReferenceEquals(_cachedGdb, multi)) {
                // Past 4096 entries, the whole cache is cleared rather than trimmed.
                if (ExcludedRecordCache.Count > 4096) {
                    ExcludedRecordCache.Clear();
                }

                ExcludedRecordCache[recordHash] = excluded;
            }
        }

        return excluded;
    }

    public static bool IsExcludedComponentFieldHash(uint fieldHash) {
        foreach (var hash in ExcludedComponentFieldHashes) {
            if (hash == fieldHash) {
                return true;
            }
        }

        return false;
    }

    private static bool IsExcludedArchetypeHash(uint recordHash) {
        return recordHash == BansheesBaseHash
            || recordHash == BeetlesBaseHash
            || recordHash == TrollsBaseHash
            || recordHash == SpireShardsBaseHash
            || recordHash == BansheeChildHash;
    }

    /// <summary>
    /// Only the presence of a matching local reference field matters; its value is ignored.
    /// </summary>
    private static bool HasExcludedComponentSlot(in Peldelix.Gdb.GdbCursor cursor) {
        foreach (var hash in ExcludedComponentFieldHashes) {
            if (cursor.View.TryFindLocalRaw(
                    cursor.Record,
                    hash,
                    (int)Peldelix.Gdb.GdbFieldType.Reference,
                    out _,
                    out _)) {
                return true;
            }
        }

        return false;
    }

    internal static bool EvaluateRecordExcluded(Peldelix.Gdb.GdbMulti? multi, uint recordHash) {
        if (IsExcludedArchetypeHash(recordHash)) {
            return true;
        }

        if (multi == null) {
            return false;
        }

        uint walkHash = recordHash;
        // Walks from the record up through parent references for at most 16 levels, stopping early
        // at either no-record hash.
        for (int depth = 0; depth < 16
                            && walkHash != 0u
                            && walkHash != 2166136261u; depth++) {
            if (IsExcludedArchetypeHash(walkHash) || HasExcludedName(multi.NameOf(walkHash))) {
                return true;
            }

            // A hash the database cannot resolve ends the walk as not excluded, though its
            // archetype and name were already checked.
            if (!multi.TryLookup(walkHash, out var cursor) || !cursor.Valid) {
                break;
            }

            if (HasExcludedComponentSlot(cursor)) {
                return true;
            }

            // A missing parent link or a self-reference ends the walk, and the depth limit stops
            // longer cycles.
            if (!cursor.View.TryFindLocalRaw(
                    cursor.Record,
                    1600329685u,
                    (int)Peldelix.Gdb.GdbFieldType.Reference,
                    out uint nextParent,
                    out _)
                || nextParent == walkHash) {
                break;
            }

            walkHash = nextParent;
        }

        return false;
    }

    private static readonly object CacheGate = new();
    /// <summary>
    /// -1 forces the first property read to load the config.
    /// </summary>
    private static int _cachedGeneration = -1;
    private static float _cachedLifetime = DefaultLifetimeSeconds;
    private static int _cachedConfiguredMax;
    private static Peldelix.Gdb.GdbMulti? _cachedGdb;
    private static readonly Dictionary<uint, bool> ExcludedRecordCache = new();

    public readonly record struct CorpseSlotSummary(
        Godot.Vector3 Position,
        float Age,
        bool FadingOut);

    /// <summary>
    /// The corpse to fade out next when over the cap: the oldest live one farther than
    /// DistantEvictionRadiusMeters from the camera, else the oldest live one. Fading slots are
    /// already leaving and are never chosen; -1 when every slot is fading.
    /// </summary>
    public static int SelectEvictionIndex(ReadOnlySpan<CorpseSlotSummary> slots, Godot.Vector3 cameraPos) {
        float radiusSquared = DistantEvictionRadiusMeters * DistantEvictionRadiusMeters;
        int distant = -1, any = -1;
        for (int index = 0; index < slots.Length; index++) {
            CorpseSlotSummary slot = slots[index];
            if (slot.FadingOut) {
                continue;
            }
            // Larger Age counts as older; because the comparison is strict, ties keep the earlier
            // index.
            if (any < 0 || slot.Age > slots[any].Age) {
                any = index;
            }
            // Example: with the camera at the origin, a slot 30 m away gives 900 > 625 and counts
            // as distant, while one at 20 m gives 400 and does not.
            if (slot.Position.DistanceSquaredTo(cameraPos) > radiusSquared
                && (distant < 0 || slot.Age > slots[distant].Age)) {
                distant = index;
            }
        }
        // A distant corpse wins even when a nearer one is older; an empty span also yields -1.
        return distant >= 0 ? distant : any;
    }

    public readonly record struct CorpseCandidate(
        bool IsDeadCreature,
        bool HasSkeleton,
        bool SawVisibleWhileDead,
        bool SawEtherealWhileAlive,
        bool IsPrincipal,
        bool IsCompanion,
        uint RecordHash,
        string? ModelPath,
        bool RecordExcluded);

    /// <summary>
    /// Every condition must hold; RecordExcluded is supplied by the caller, and the model path is
    /// checked against the name tokens here as well.
    /// </summary>
    public static bool IsEligibleCorpse(in CorpseCandidate candidate) {
        return candidate.IsDeadCreature
            && candidate.HasSkeleton
            && candidate.SawVisibleWhileDead
            && !candidate.SawEtherealWhileAlive
            && !candidate.IsPrincipal
            && !candidate.IsCompanion
            && !candidate.RecordExcluded
            && !HasExcludedName(candidate.ModelPath);
    }
}
