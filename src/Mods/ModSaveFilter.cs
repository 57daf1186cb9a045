/*
 * Mod-owned inventory records are taken out of a save's EntityManager document before writing and
 * put back on load. RecordsIn gathers record ids. Filter strips matching InventoryItem nodes from
 * every entity, drops or renumbers appearance modifiers that point at inventory positions, and
 * zeroes weapon-set handles, returning what the hero held. Restore appends those items after the
 * hero's current inventory, re-adds worn modifiers at the new positions and refills cleared weapon
 * handles. The player-store pair and LuaClearKeys do the same for prefixed keys in the slot text
 * and at runtime.
 */
namespace Peldelix.Mods;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Peldelix.Save;

// Mod items are kept out of the hero's save: every mod record is pulled from the save before it is
// written and held in the sidecar, then woven back in on load. Vanilla items keep their RecordIDs and
// stay put. Worn appearance indices shift with the inventory, and weapon set handles that point at a
// cut record are cleared and restored.
public static class ModSaveFilter
{
    // EC component hashes: FNV-1 of the component type name.
    static readonly uint InventoryHash = Fnv1("InventoryComponent");
    static readonly uint ModifierHash = Fnv1("AppearanceModifierManagerComponent");
    static readonly uint WeaponSetHash = Fnv1("WeaponSetManagerComponent");

    // Every non-zero inventory record id held by any entity in the save.
    public static HashSet<uint> RecordsIn(SaveStream stream)
    {
        var records = new HashSet<uint>();
        var entities = stream.Document("EntityManager")?.Child("Entities");
        if (entities == null) return records;
        foreach (var entity in entities.All("Entity"))
        {
            var components = entity.Child("EntityComponents");
            if (components == null) continue;
            // Every EC component is scanned, not just the inventory one, so items nested in any
            // component count.
            foreach (var component in components.All("EC"))
            foreach (var item in component.All("InventoryItem"))
                if (item.Child("RecordID")?.Text is uint id && id != 0) records.Add(id);
        }
        return records;
    }

    // Pull the given records out of the inventories; clears cross-references; return what the hero held.
    public static SaveSidecar.HeldRecords Filter(SaveStream stream, ISet<uint> records)
    {
        var held = new SaveSidecar.HeldRecords();
        // An empty set returns an empty result without touching the save.
        if (records.Count == 0) return held;
        var entities = stream.Document("EntityManager")?.Child("Entities");
        if (entities == null) return held;
        foreach (var entity in entities.All("Entity"))
        {
            // Cut nodes are kept only for the hero; other entities lose them outright.
            bool hero = IsHero(entity);
            var components = entity.Child("EntityComponents");
            if (components == null) continue;
            var inventory = Component(components, InventoryHash);
            var modifier = Component(components, ModifierHash);
            var weaponSet = Component(components, WeaponSetHash);
            // Positions count pieces, not nodes, so a stack with Count 3 covers three indices
            // starting at pos.
            var cut = new List<(int pos, int count, SaveNode item, uint id)>();
            var renumber = new List<(int start, int newStart)>(); // position after each stack -> pieces removed up to it
            if (inventory != null)
            {
                int position = 0, removed = 0;
                var kept = new List<SaveNode>();
                foreach (var child in inventory.Children)
                {
                    if (child.Name != "InventoryItem") { kept.Add(child); continue; }
                    uint id = child.Child("RecordID")?.Text is uint raw ? raw : 0u;
                    // A missing, non-int or sub-1 Count counts as one piece.
                    int count = Math.Max(1, child.Child("Count")?.Text is int stated ? stated : 1);
                    if (id != 0 && records.Contains(id))
                    {
                        cut.Add((position, count, child, id));
                        removed += count;
                        if (hero) held.Inventory.Add(child);
                    }
                    else kept.Add(child);
                    position += count;
                    // Recorded after each stack, cut or kept, so the list is ordered by position.
                    renumber.Add((position, removed));
                }
                // Non-item children and kept items stay in their original order; the list is
                // replaced only when something was cut.
                if (cut.Count != 0) inventory.Children = kept;
            }
            // Modifiers are touched only on entities that actually lost items.
            if (modifier != null && cut.Count != 0)
            {
                var kept = new List<SaveNode>();
                foreach (var modification in modifier.Children)
                {
                    int index;
                    SaveNode slot;
                    if (modification.Name != "Modifier" || (slot = modification.Child("InventoryIndex")) == null
                                                         || slot.Text is not int slotIndex) { kept.Add(modification); continue; }
                    index = slotIndex;
                    // Find returns a default tuple when nothing matches, so a null item means the
                    // index lies outside every cut stack.
                    var match = cut.Find(c => index >= c.pos && index < c.pos + c.count);
                    // A modifier on a cut stack is removed from every entity; only the hero's is
                    // kept, paired with the record id.
                    if (match.item != null) { if (hero) held.Worn.Add((match.id, modification)); continue; }
                    // Stacks cut in front of the index shift it down.
                    int shrink = 0;
                    // The last entry whose start is at or below the index gives the shift. Stacks
                    // of 2 kept, 3 cut and 1 kept give (2,0),(5,3),(6,3); index 5 becomes 2, while
                    // index 3 falls in the cut stack and is dropped.
                    foreach (var (start, newStart) in renumber)
                        if (index >= start) shrink = newStart;
                    slot.Text = index - shrink;
                    kept.Add(modification);
                }
                modifier.Children = kept;
            }
            // This checks the whole record set rather than this entity's cut list, so it runs even
            // when nothing was cut here.
            if (weaponSet != null)
                // Zero every direct or nested handle that points at a cut record.
                foreach (var handle in weaponSet.Children)
                {
                    // Only direct children and one level of nesting are checked.
                    if (handle.Text is uint directHandle && directHandle != 0 && records.Contains(directHandle))
                    {
                        // Only the hero's last melee and ranged handles are remembered; other
                        // zeroed handles are not recorded.
                        if (hero && handle.Name == "LastMeleeWeaponID") held.Melee = directHandle;
                        if (hero && handle.Name == "LastRangedWeaponID") held.Ranged = directHandle;
                        handle.Text = 0u;
                    }
                    foreach (var nested in handle.Children)
                        if (nested.Text is uint id && id != 0 && records.Contains(id)) nested.Text = 0u;
                }
        }
        return held;
    }

    // Weave the held records back into the hero's inventory.
    public static bool Restore(SaveStream stream, SaveSidecar.HeldRecords held)
    {
        var entities = stream.Document("EntityManager")?.Child("Entities");
        if (entities == null) return false;
        // The hero is the first entity that IsHero accepts.
        var hero = entities.All("Entity").FirstOrDefault(IsHero)?.Child("EntityComponents");
        if (hero == null) return false;
        var inventory = Component(hero, InventoryHash);
        // With held items but no inventory, nothing at all is restored, including worn modifiers
        // and weapon handles.
        if (inventory == null && held.Inventory.Count != 0) return false;
        var placed = new Dictionary<uint, int>(); // mod record -> its inventory position
        if (inventory != null)
        {
            // Starts past every piece already present, so held stacks are appended. With 4 pieces
            // and held stacks of 2 and 1, they land at 4 and 6.
            int position = 0;
            foreach (var child in inventory.Children)
                if (child.Name == "InventoryItem") position += Math.Max(1, child.Child("Count")?.Text is int stated ? stated : 1);
            foreach (var item in held.Inventory)
            {
                uint id = item.Child("RecordID")?.Text is uint raw ? raw : 0u;
                int count = Math.Max(1, item.Child("Count")?.Text is int stated ? stated : 1);
                // TryAdd keeps the first position when one record id appears in several held
                // stacks.
                placed.TryAdd(id, position);
                inventory.Children.Add(item.Clone());
                position += count;
            }
        }
        var modifier = Component(hero, ModifierHash);
        if (modifier != null)
            foreach (var (id, template) in held.Worn)
                if (placed.TryGetValue(id, out int index))
                {
                    var modification = template.Clone();
                    var slot = modification.Child("InventoryIndex");
                    if (slot != null) slot.Text = index;
                    else modification.Field("InventoryIndex", index);
                    modifier.Children.Add(modification);
                }
        var weaponSet = Component(hero, WeaponSetHash);
        if (weaponSet != null)
        {
            // A handle is refilled only while its slot is still zero, so a value set since
            // filtering is left alone.
            if (held.Melee != 0 && weaponSet.Child("LastMeleeWeaponID") is { } melee
                                && melee.Text is uint meleeValue && meleeValue == 0) melee.Text = held.Melee;
            if (held.Ranged != 0 && weaponSet.Child("LastRangedWeaponID") is { } ranged
                                 && ranged.Text is uint rangedValue && rangedValue == 0) ranged.Text = held.Ranged;
        }
        return true;
    }

    // Pull the keys carrying one of the given prefixes out of the slot file for the sidecar;
    // the text is left as it is when none match.
    public static (string text, Dictionary<string, string> held) FilterPlayerStore(string text, IReadOnlyList<string> prefixes)
    {
        var held = new Dictionary<string, string>(StringComparer.Ordinal);
        var kept = new List<(string key, string expression)>();
        // Prefix matching ignores case and skips empty prefixes, while held keys themselves are
        // compared ordinally.
        foreach (var (key, expression) in SaveSidecar.ParsePlayerStore(text))
            if (prefixes.Any(p => p.Length != 0 && key.StartsWith(p, StringComparison.OrdinalIgnoreCase))) held[key] = expression;
            else kept.Add((key, expression));
        // Returning the original text when nothing matched leaves its formatting untouched.
        return (held.Count == 0 ? text : SaveSidecar.PlayerStoreText(kept), held);
    }

    public static string RestorePlayerStore(string text, IReadOnlyDictionary<string, string> held)
    {
        var entries = SaveSidecar.ParsePlayerStore(text);
        // Keys already in the text win; held entries are added only when missing, after the
        // existing ones.
        var present = new HashSet<string>(entries.Select(l => l.Key), StringComparer.Ordinal);
        foreach (var (key, expression) in held)
            if (!present.Contains(key)) entries.Add((key, expression));
        return SaveSidecar.PlayerStoreText(entries);
    }

    // Lua that nils every PeldelixModSave key starting with one of the given prefixes.
    public static string LuaClearKeys(IReadOnlyList<string> prefixes)
    {
        // An empty prefix list yields an empty script.
        if (prefixes.Count == 0) return string.Empty;
        var list = new StringBuilder("if type(PeldelixModSave)=='table' then local p={");
        // Backslashes are escaped before quotes so each prefix stays a valid Lua string literal.
        foreach (string prefix in prefixes) list.Append('"').Append(prefix.Replace("\\", "\\\\").Replace("\"", "\\\"")).Append("\",");
        // The Lua prefix test with k:sub is case-sensitive, unlike FilterPlayerStore. Matching
        // keys are collected first and set to nil after the traversal.
        list.Append("} local gone={} for k in pairs(PeldelixModSave) do if type(k)=='string' then for _,q in ipairs(p) do if k:sub(1,#q)==q then gone[#gone+1]=k break end end end end for _,k in ipairs(gone) do PeldelixModSave[k]=nil end end");
        return list.ToString();
    }
    /// <summary>
    /// The hero has a UniqueID with UIDGameID 1 and UIDEditorID 0.
    /// </summary>
    static bool IsHero(SaveNode entity)
    {
        var id = entity.Child("UniqueID");
        return id != null && id.Child("UIDGameID")?.Text is uint game && game == 1
                          && id.Child("UIDEditorID")?.Text is uint editor && editor == 0;
    }

    // The EC child whose Hash attribute matches.
    static SaveNode Component(SaveNode components, uint hash)
    {
        // Returns the first EC whose Hash attribute is a uint equal to the given hash.
        foreach (var component in components.All("EC"))
            if (component.TryGetAttribute("Hash", out var value) && value is uint componentHash && componentHash == hash) return component;
        return null;
    }

    /// <summary>
    /// 32-bit FNV-1: start from the offset basis, then multiply by the prime and XOR each byte. The
    /// uint arithmetic wraps modulo 2^32, and ASCII encoding turns non-ASCII characters into '?'.
    /// </summary>
    public static uint Fnv1(string text)
    {
        uint h = 2166136261;
        foreach (byte c in System.Text.Encoding.ASCII.GetBytes(text)) h = (h * 16777619) ^ c;
        return h;
    }
}
