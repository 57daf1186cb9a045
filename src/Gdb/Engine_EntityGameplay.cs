/*
 * Reads an entity's gameplay values out of a GdbMulti database into an EntityGameplay result.
 * Extract first resolves up to four component records referenced from the entity, then builds
 * ordered lists of cursors for each group of fields, and each field takes its value from the first
 * cursor in its list that has it. TryReadReference follows reference-like fields to a record hash
 * and its name, which gives the combat balance record and the faction name. TryReadValue turns
 * scalar or reference fields into display strings. The class holds no mutable state, only the two
 * read-only label and hash tables.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Peldelix.Gdb;

/// <summary>
/// The gameplay tunables read from the entity's modular components, with their
/// compiled default <c>.gdb</c> values.
/// </summary>
public static class Engine_EntityGameplay
{
    // Creature combat profile/group are balance records reached through a
    // reference field on the combat component, the creature component or the
    // entity itself, searched in that order.
    public const uint CombatBalanceParams = 1221699873u;
    /// <summary>
    /// Read as a plain value from the combat component alone, and only when no balance reference
    /// supplied a profile name.
    /// </summary>
    public const uint CombatBalanceTable  = 391423028u;

    /// <summary>
    /// Returns null when the entity hash is not found or when none of the four component fields
    /// resolves to a record. An entity with at least one component always yields a result, even if
    /// no tunable is found.
    /// </summary>
    public static EntityGameplay? Extract(GdbMulti multi, uint entityHash)
    {
        if (!multi.TryLookup(entityHash, out var entityCursor)) return null;
        var result = new EntityGameplay();

        var hasCreature = TryComponent(multi, entityCursor, 3283684687u, out uint creatureHash, out var creature);
        var hasHealth = TryComponent(multi, entityCursor, 643067836u, out uint healthHash, out var health);
        var hasCombat = TryComponent(multi, entityCursor, 4141198646u, out uint combatHash, out var combat);
        var hasFaction = TryComponent(multi, entityCursor, 2363924156u, out uint factionHash, out var faction);
        if (!hasCreature && !hasHealth && !hasCombat && !hasFaction) return null;

        result.CreatureComponent = creatureHash;
        result.HealthComponent = healthHash;
        result.CombatComponent = combatHash;
        result.FactionComponent = factionHash;

        // Order sets precedence: a field present on both the health and the creature component is
        // taken from health. The entity itself is always the last fallback.
        var sources = new List<GdbCursor>();
        if (hasHealth) sources.Add(health);
        if (hasCreature) sources.Add(creature);
        if (hasCombat) sources.Add(combat);
        sources.Add(entityCursor);

        var combatSources = new List<GdbCursor>();
        if (hasCombat) combatSources.Add(combat);
        if (hasCreature) combatSources.Add(creature);
        combatSources.Add(entityCursor);
        // Stays default when no balance reference is found, so the Valid check below leaves the
        // balance record out of the search.
        GdbCursor balanceCursor = default;
        if (TryReadReference(multi, combatSources, CombatBalanceParams, out uint balanceHash, out string balanceName))
        {
            result.CombatProfileName = balanceName;
            multi.TryLookup(balanceHash, out balanceCursor);
        }
        // Some builds put a direct group/name in the combat component too.
        if (result.CombatProfileName.Length == 0 && hasCombat
            && TryReadValue(multi, new[] { combat }, CombatBalanceTable, out string tableValue))
            result.CombatProfileName = tableValue;

        // The faction component comes first here; only the name of the referenced record is kept,
        // not its hash.
        var factionSources = new List<GdbCursor>();
        if (hasFaction) factionSources.Add(faction);
        if (hasCreature) factionSources.Add(creature);
        if (hasCombat) factionSources.Add(combat);
        factionSources.Add(entityCursor);
        if (TryReadReference(multi, factionSources, 1866203395u, out _, out string factionName))
            result.FactionName = factionName;

        // Output keeps the table order and silently skips labels with no value in any source.
        foreach (var spec in CoreFieldSpecs)
        {
            if (TryReadValue(multi, sources, spec.hash, out string value))
                result.CoreFields.Add(new KeyValuePair<string, string>(spec.label, value));
        }

        // Combat tunables usually live on the referenced balance record, not on
        // the component itself. Search the balance record first.
        var combatValueSources = new List<GdbCursor>();
        // The referenced balance record is searched before the components because combat tunables
        // usually live there.
        if (balanceCursor.Valid) combatValueSources.Add(balanceCursor);
        if (hasCombat) combatValueSources.Add(combat);
        if (hasCreature) combatValueSources.Add(creature);
        combatValueSources.Add(entityCursor);
        foreach (var spec in CombatFieldSpecs)
        {
            if (TryReadValue(multi, combatValueSources, spec.hash, out string value))
                result.CombatFields.Add(new KeyValuePair<string, string>(spec.label, value));
        }

        return result;
    }

    /// <summary>
    /// Finds the component reference, with an expected type of 0x06, and succeeds only if that hash
    /// is nonzero, not the sentinel and names a record that exists.
    /// </summary>
    private static bool TryComponent(GdbMulti multi, GdbCursor entity, uint fieldHash,
                                     out uint componentHash, out GdbCursor component)
    {
        component = default;
        componentHash = 0;
        if (!multi.TryFindInherited(entity, fieldHash, 0x06, out _, out componentHash, out _)) return false;
        if (componentHash == 0 || componentHash == GdbDatabase.FnvOffsetBasis) return false; // Unknown sentinel
        return multi.TryLookup(componentHash, out component);
    }

    private static bool TryReadReference(
        GdbMulti multi, IReadOnlyList<GdbCursor> sources, uint fieldHash,
        out uint recordHash, out string name)
    {
        recordHash = 0;
        name = string.Empty;
        foreach (var cursor in sources)
        {
            // Fields of any type are fetched, then filtered below; a source whose field has the
            // wrong type or an empty value is skipped and the next source is tried.
            if (!multi.TryFindInherited(cursor, fieldHash,
                    expectedType: -1, out _, out uint value, out var type)) continue;
            if (type != GdbFieldType.String && type != GdbFieldType.Reference
                && type != GdbFieldType.ResourceReference) continue;
            if (value == 0 || value == GdbDatabase.FnvOffsetBasis) continue;
            recordHash = value;
            name = multi.NameOf(value);
            return true;
        }
        return false;
    }

    /// <summary>First value of the named field found in any of the source records (own, then parents).</summary>
    private static bool TryReadValue(GdbMulti multi, IReadOnlyList<GdbCursor> sources, uint fieldHash, out string value)
    {
        value = string.Empty;
        foreach (var cursor in sources)
        {
            if (!multi.TryFindInherited(cursor, fieldHash, expectedType: -1,
                    out _, out uint raw, out var type)) continue;
            // Types not listed, and non-finite floats, leave the switch without returning, so the
            // search goes on to the next source.
            switch (type)
            {
                case GdbFieldType.Bool: value = raw != 0 ? "Yes" : "No"; return true;
                case GdbFieldType.Int:
                // The cast to int shows raw values as signed, so 0xFFFFFFFF prints as -1.
                case GdbFieldType.Enum: value = ((int)raw).ToString(CultureInfo.InvariantCulture); return true;
                case GdbFieldType.Float:
                {
                    // The 32 raw bits are reinterpreted as a float, not converted: 0x3F800000
                    // becomes 1 and prints as "1", while 1.23456 prints as "1.235".
                    float f = BitConverter.Int32BitsToSingle((int)raw);
                    if (float.IsFinite(f)) { value = f.ToString("0.###", CultureInfo.InvariantCulture); return true; }
                    break;
                }
                case GdbFieldType.String:
                case GdbFieldType.Reference:
                case GdbFieldType.ResourceReference:
                {
                    value = multi.NameOf(raw);
                    // Falls back to the hex hash when no name is known, for example raw 255 gives
                    // "0x000000FF".
                    if (value.Length == 0) value = "0x" + raw.ToString("X8");
                    return true;
                }
            }
        }
        return false;
    }

    // ---- field tables --------------------------------------------------

    private static readonly (string label, uint hash)[] CoreFieldSpecs =
    {
        ("Starting health", 2204314627u),
        ("Maximum health", 1531107803u),
        ("Health modifier", 4268323476u),
        ("Maximum-health modifier", 2025563820u),
        ("Base level", 2181814128u),
        ("Combat rating", 1734900418u),
        ("Danger level", 1260723110u),
        ("Can be attacked", 1998806757u),
    };

    /// <summary>
    /// Looked up through combatValueSources, so each combat label prefers the balance record's
    /// value over the components and the entity.
    /// </summary>
    private static readonly (string label, uint hash)[] CombatFieldSpecs =
    {
        ("Creature damage", 4156400121u),
        ("Base damage", 272362618u),
        ("Damage amount", 2514206246u),
        ("Damage multiplier", 1407832331u),
        ("Damage taken multiplier", 387067190u),
        ("Melee damage multiplier", 298360241u),
        ("Ranged damage multiplier", 1411097830u),
        ("Attack speed multiplier", 3429832055u),
        ("Melee attack speed multiplier", 2471864713u),
        ("Knockdown damage threshold", 372746615u),
        ("Damage reaction threshold", 1025817629u),
        ("Combat style", 2985736648u),
        ("Combat behaviour group", 928238455u),
    };
}
