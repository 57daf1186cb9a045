/*
 * Shows one entity's data as a read-only editor view through Godot's dynamic property hooks.
 * Callers fill the string properties and lists. _GetPropertyList rebuilds groups of string rows
 * from them on each call, and _Get answers each row name from the fixed names, the key/value lists
 * or the numbered list rows. Row names built in AddListGroup must match the prefixes TryIndexed
 * parses. _Set reports every property as unhandled.
 */
using Godot;
using Godot.Collections;
using System.Collections.Generic;

namespace Peldelix.Entities;

[Tool, GlobalClass]
public partial class Engine_EntityResource(): ArrayMesh
{
    public string EntityName { get; set; } = string.Empty;
    public string EntityHash { get; set; } = string.Empty;
    public string NameTag { get; set; } = string.Empty;
    public string Faction { get; set; } = string.Empty;
    public string CombatProfile { get; set; } = string.Empty;

    public List<string> ModelPaths { get; } = new();
    public List<uint> ModelHashes { get; } = new();
    public List<string> MissingModels { get; } = new();
    public List<string> Components { get; } = new();
    public List<KeyValuePair<string, string>> Stats { get; } = new();
    public List<KeyValuePair<string, string>> Combat { get; } = new();
    public List<KeyValuePair<string, string>> GdbFields { get; } = new();
    public List<KeyValuePair<string, string>> CreatureFields { get; } = new();

    public override Array<Dictionary> _GetPropertyList()
    {
        Array<Dictionary> properties = new();
        // Name and Hash rows are always listed; the other three scalar rows appear only when their
        // string is non-empty.
        AddGroup(properties, "Entity");
        AddRow(properties, "Name");
        AddRow(properties, "Hash");
        if (NameTag.Length > 0)
            AddRow(properties, "Name Tag");
        if (Faction.Length > 0)
            AddRow(properties, nameof(Faction));
        if (CombatProfile.Length > 0)
            AddRow(properties, "Combat Profile");
        AddPairGroup(properties, "Stats", Stats);
        AddPairGroup(properties, "Combat", Combat);
        AddListGroup(properties, "Models", ModelPaths);
        AddListGroup(properties, "Missing Models", MissingModels);
        AddListGroup(properties, "Components", Components);
        AddPairGroup(properties, "Creature Component", CreatureFields);
        AddPairGroup(properties, "All GDB Fields", GdbFields);
        return properties;
    }

    public override Variant _Get(StringName property)
    {
        string name = property.ToString();

        switch (name)
        {
            case "Name": return EntityName;
            case "Hash": return EntityHash;
            case "Name Tag": return NameTag;
            case nameof(Faction): return Faction;
            case "Combat Profile": return CombatProfile;
        }

        // Lists are searched in this order and the first matching key wins, so a key in both Stats
        // and GdbFields always reads the Stats value; fixed names above take precedence over any
        // pair key.
        foreach (var list in new[] { Stats, Combat, CreatureFields, GdbFields })
        {
            foreach (var pair in list)
            {
                if (pair.Key == name)
                    return pair.Value;
            }
        }

        // List rows use a 1-based index, e.g. "Model 2" returns ModelPaths[1].
        if (TryIndexed(ModelPaths, "Model ", name, out string model))
            return model;
        if (TryIndexed(MissingModels, "Missing ", name, out string missing))
            return missing;
        if (TryIndexed(Components, "Component ", name, out string component))
            return component;

        // Unmatched names return an empty Variant.
        return default;
    }

    public override bool _Set(StringName property, Variant value) => false;

    private static bool TryIndexed(List<string> values, string prefix, string name, out string found)
    {
        found = string.Empty;
        if (!name.StartsWith(prefix, System.StringComparison.Ordinal))
            return false;
        // Rejects non-numeric suffixes and indexes outside 1..Count, so "Model 0" or a name beyond
        // the current list length yields false.
        if (!int.TryParse(name.Substring(prefix.Length), out int index) || index < 1 || index > values.Count)
            return false;
        found = values[index - 1];
        return true;
    }

    /// <summary>
    /// A Nil-typed entry with Group usage starts an inspector section; rows added after it fall
    /// under it until the next group entry.
    /// </summary>
    private static void AddGroup(Array<Dictionary> list, string name)
    {
        list.Add(new Dictionary
        {
            ["name"] = name,
            ["type"] = (int)Variant.Type.Nil,
            ["usage"] = (int)PropertyUsageFlags.Group,
            ["hint_string"] = string.Empty,
        });
    }

    /// <summary>
    /// Rows are String-typed with Editor plus ReadOnly usage, so they show in the inspector but
    /// cannot be edited there.
    /// </summary>
    private static void AddRow(Array<Dictionary> list, string name)
    {
        list.Add(new Dictionary
        {
            ["name"] = name,
            ["type"] = (int)Variant.Type.String,
            ["usage"] = (int)(PropertyUsageFlags.Editor | PropertyUsageFlags.ReadOnly),
        });
    }

    private static void AddPairGroup(Array<Dictionary> list, string group, List<KeyValuePair<string, string>> pairs)
    {
        // Empty lists add neither a header nor rows.
        if (pairs.Count == 0)
            return;
        AddGroup(list, group);
        foreach (var pair in pairs)
        {
            AddRow(list, pair.Key);
        }
    }

    private static void AddListGroup(Array<Dictionary> list, string group, List<string> values)
    {
        if (values.Count == 0)
            return;
        AddGroup(list, group);
        // Prefixes must match the ones _Get passes to TryIndexed; any group name other than these
        // two gets the Component prefix.
        string prefix = group switch
        {
            "Models" => "Model ",
            "Missing Models" => "Missing ",
            _ => "Component ",
        };
        for (int i = 0; i < values.Count; i++)
        {
            AddRow(list, prefix + (i + 1).ToString());
        }
    }
}
