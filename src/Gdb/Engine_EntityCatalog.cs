/*
 * Finds creature entities across every loaded database. An entity qualifies when its inherited
 * CreatureComponent reference is neither 0 nor 0x811C9DC5 and Engine_EntityModels returns at least
 * one model for it. Build applies this test to each record of each view and sorts the results by
 * name. TryDescribe applies the same test to one hash but leaves NameTagHash unset. ResolveName
 * tries three sources in turn: the entity's own name, then a string on its component made
 * readable, then a hex label.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Peldelix.Level;

namespace Peldelix.Gdb;

/// <summary>A catalogued non-prop entity.</summary>
public sealed class EntityEntry
{
    public uint EntityHash { get; set; }
    public string Name { get; set; } = string.Empty;
    public uint NameTagHash { get; set; }
    /// <summary>
    /// Filled from Engine_EntityModels.ForEntity; qualifying entries always hold at least one hash.
    /// </summary>
    public List<uint> ModelHashes { get; } = new List<uint>();
    public uint CreatureComponent { get; set; }
}

/// <summary>
/// Finds creatures for the dev console: entities whose CreatureComponent is
/// inherited through their templates and that have at least one model.
/// </summary>
public static class Engine_EntityCatalog
{
    public const uint CreatureComponent = 0xC3B9_0D4F;
    public const uint HealthComponent = 0x2654_6FBC;
    public const uint CombatComponent = 0xF6D5_AD36;
    public const uint FactionComponent = 0x8CE6_9EBC;
    public const uint Faction = 0x6F3C_0103;
    public const uint NameTag = 0x9555_A6FC;
    public const uint SoundEventPrefix = 0xABEA_EBD2;

    /// <summary>
    /// The entity's name is resolved, but NameTagHash is not filled here, unlike in Build.
    /// </summary>
    public static bool TryDescribe(GdbMulti multi, uint entityHash, out EntityEntry entry)
    {
        entry = null;
        if (!multi.TryLookup(entityHash, out GdbCursor cursor))
        {
            return false;
        }

        // Any field type other than Reference does not count, and a reference of 0 or 0x811C9DC5
        // is treated as having no creature component.
        if (!multi.TryFindInherited(cursor, CreatureComponent, (int)GdbFieldType.Reference,
                out _, out uint value, out _) ||
            value == 0 || value == 0x811C9DC5)
        {
            return false;
        }

        List<uint> models = Engine_EntityModels.ForEntity(multi, entityHash);
        if (models.Count == 0)
        {
            return false;
        }

        entry = new EntityEntry
        {
            EntityHash = entityHash,
            CreatureComponent = value,
            Name = ResolveName(multi, entityHash, value),
        };
        entry.ModelHashes.AddRange(models);
        return true;
    }

    public static List<EntityEntry> Build(GdbMulti multi)
    {
        List<EntityEntry> entries = new List<EntityEntry>();
        HashSet<uint> seen = new HashSet<uint>();
        foreach (GdbView view in multi.Views)
        {
            for (int index = 0; index < view.RecordCount; index++)
            {
                uint hash = view.RecordHash(index);
                // A hash is added to seen only once it qualifies, so a record that failed in an
                // earlier view is tested again if a later view holds the same hash.
                if (hash == 0 || hash == 0x811C9DC5 || seen.Contains(hash))
                {
                    continue;
                }

                GdbCursor cursor = new GdbCursor(view, index);
                if (!multi.TryFindInherited(cursor, CreatureComponent, (int)GdbFieldType.Reference,
                        out _, out uint component, out _) ||
                    component == 0 || component == 0x811C9DC5)
                {
                    continue;
                }

                List<uint> models = Engine_EntityModels.ForEntity(multi, hash);
                if (models.Count == 0)
                {
                    continue;
                }

                seen.Add(hash);
                EntityEntry entry = new EntityEntry
                {
                    EntityHash = hash,
                    CreatureComponent = component,
                    Name = ResolveName(multi, hash, component),
                };
                entry.ModelHashes.AddRange(models);

                // The name tag is looked up with any field type (-1) and kept only when it is a
                // String or ResourceReference and is neither 0 nor 0x811C9DC5. Otherwise
                // NameTagHash stays 0.
                if (multi.TryLookup(component, out GdbCursor componentCursor) &&
                    multi.TryFindInherited(componentCursor, NameTag, -1,
                        out _, out uint tag, out GdbFieldType tagType) &&
                    (tagType == GdbFieldType.String || tagType == GdbFieldType.ResourceReference) &&
                    tag != 0 && tag != 0x811C9DC5)
                {
                    entry.NameTagHash = tag;
                }

                entries.Add(entry);
            }
        }

        // The comparison is ordinal, so upper-case names sort before lower-case ones. List.Sort is
        // not stable, so entries with equal names have no fixed order.
        entries.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
        return entries;
    }

    private static string ResolveName(GdbMulti multi, uint entityHash, uint component)
    {
        string name = multi.NameOf(entityHash);
        if (name.Length > 0)
        {
            return name;
        }

        if (multi.TryLookup(component, out GdbCursor cursor))
        {
            // SoundEventPrefix is tried before NameTag. The first String or ResourceReference
            // value whose hash has a known, non-empty name wins.
            foreach (uint hash in new[] { SoundEventPrefix, NameTag })
            {
                if (multi.TryFindInherited(cursor, hash, -1,
                        out _, out uint value, out GdbFieldType type) &&
                    (type == GdbFieldType.String || type == GdbFieldType.ResourceReference))
                {
                    string tag = multi.NameOf(value);
                    if (tag.Length > 0)
                    {
                        return Readable(tag);
                    }
                }
            }
        }

        // A hash of 0x1A2B gives "Creature 0x00001A2B".
        return $"Creature 0x{entityHash:X8}";
    }

    /// <summary>
    /// Turns an internal name into a display phrase: a known prefix is dropped,
    /// underscores become spaces and each word is capitalised.
    /// </summary>
    public static string Readable(string value)
    {
        // Only the first matching prefix is removed, and only when text remains after it.
        // "CREATURE_GIANT_RAT" becomes "GIANT_RAT", while "SO_" on its own is left as it is.
        foreach (string prefix in new[] { "SO_", "CREATURE_", "TEXT_CHARACTER_NAME_" })
        {
            if (value.Length > prefix.Length &&
                value.StartsWith(prefix, StringComparison.Ordinal))
            {
                value = value.Substring(prefix.Length);
                break;
            }
        }

        StringBuilder readable = new StringBuilder(value.Length);
        bool freshWord = true;
        foreach (char raw in value)
        {
            // Each underscore becomes its own space, so "A__B" keeps two spaces. The letter after
            // any space is upper-cased and every other character is lower-cased: "GIANT_RAT" gives
            // "Giant Rat".
            char ch = raw == '_' ? ' ' : raw;
            if (ch == ' ')
            {
                freshWord = true;
                readable.Append(ch);
                continue;
            }
            readable.Append(freshWord ? char.ToUpperInvariant(ch) : char.ToLowerInvariant(ch));
            freshWord = false;
        }
        return readable.ToString();
    }
}
