// A mod's own spell, decoded from a cartridge's spells.json. This is the
// GAME-INDEPENDENT shape (plain strings and numbers).
namespace Peldelix.Mods;

/// <summary>
/// For Mod "fire" and Id "bolt", LookKey is "fire.spells.bolt.look" and Label is
/// "fire/spells/bolt". Record equality compares every field by value.
/// </summary>
public sealed record ModSpell(
    string Mod,          // the declaring mod's name
    string Id,           // this spell's id within that mod
    int Type,
    string Name,
    string Description, string Icon, string Card,
    float Damage,
    string Look,         // a signal name
    float LookEquals, float LookSeconds,
    string OnCast,       // a trigger -- a signal name
    string OnHit)        // a trigger -- a signal name
{
    // The key of this spell's look in the text store: "mod.spells.id.look".
    public string LookKey => Mod + "." + "spells." + Id + ".look";

    // Where messages about it are addressed: "mod/spells/id".
    public string Label => Mod + "/spells/" + Id;
}
