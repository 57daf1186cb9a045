using System.Collections.Generic;
using Peldelix.Mods;
using Peldelix.Save;

namespace Peldelix.Titles.Fable2;

/// <summary>
/// Strip worn kit and held weapons that reference records an active mod
/// layer doesn't provide. Fable 2's <c>ISafe.LoadObject</c> resolves
/// items by global record id; an id not in <c>ml_References.dat</c> makes
/// the engine <c>Throw()</c> mid-load, wedging the guest at progress 0
/// before the load screen ever starts.
/// </summary>
public static class Fable2KitFilter
{
    /// <summary>
    /// Filter one continue save if its sidecar records saving with mods the
    /// effective set now lacks. Returns the number of slots cleared.
    /// </summary>
    public static int FilterKit(string saveDirectory, Engine_SaveHero.Hero hero)
    {
        var mods = SaveSidecar.Read(saveDirectory).Mods;
        // A sidecar that recorded no mod set gives nothing to compare, so the hero is left as is.
        if (mods == null)
        {
            return 0;
        }
        var diff = ModSaveStamp.Compare(mods, ModFingerprint.Current());
        if (diff.Missing.Count == 0)
        {
            return 0;
        }
        return FilterHero(hero, diff.MissingRecords());
    }

    /// <summary>
    /// Clear every slot of a decoded hero that references a record in
    /// <paramref name="records"/>; compacts the inventory without
    /// desynchronising the per-instance equip-effect list.
    /// </summary>
    public static int FilterHero(Engine_SaveHero.Hero hero, ISet<uint> records)
    {
        // An empty set leaves the hero untouched, including its inventory lists.
        if (records.Count == 0)
        {
            return 0;
        }
        var cleared = 0;
        var keptInv = new List<(uint item, int amount)>();
        var keptInst = new Dictionary<int, Engine_SaveHero.InventoryInstance>();
        for (var i = 0; i < hero.Inventory.Count; i++)
        {
            if (records.Contains(hero.Inventory[i].Item))
            {
                cleared++;
                continue;
            }
            if (hero.InventoryInstances.TryGetValue(i, out var inst))
            {
                // Instances are re-keyed by the compacted index, so they stay with their item:
                // with entries 0,1,2 and entry 1 removed, entry 2's instance moves to key 1.
                keptInst[keptInv.Count] = inst;
            }
            keptInv.Add(hero.Inventory[i]);
        }
        hero.Inventory = keptInv;
        hero.InventoryInstances = keptInst;
        // Every matching entry is counted, so duplicates each add one.
        cleared += hero.Worn.RemoveAll(records.Contains);
        cleared += hero.DogWorn.RemoveAll(records.Contains);
        if (records.Contains(hero.Melee))
        {
            // The slot is cleared by setting it to 0.
            hero.Melee = 0u;
            cleared++;
        }
        if (records.Contains(hero.Ranged))
        {
            hero.Ranged = 0u;
            cleared++;
        }
        return cleared;
    }
}
