using Godot;

namespace Peldelix.AndroidRuntime;

/// <summary>
/// Which of a hero's abilities the HUD offers. A fighter's HUD has none of a mage's keys, so the
/// others aren't drawn to be reached for and missed. (A form choice belongs here too, whenever a
/// class has more than one; the original's Celes had both. Vivi's staff and the summoner's spells
/// are chosen from their own button, below.)
/// </summary>
public readonly record struct TouchHero(bool Ranged, bool Magic, bool SpellMenu, bool Villager = false)
{
    /// <summary>
    /// Turns on ranged, magic and the spell menu, and leaves Villager at its default of false.
    /// </summary>
    public static readonly TouchHero Everything = new(true, true, true);
}
