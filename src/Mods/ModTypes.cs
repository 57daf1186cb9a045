/*
 * String constants for relative UI file paths, a store name, a brace-delimited slot token and the
 * value "half", plus enums for authored content kinds and guide block kinds.
 */
namespace Peldelix.Mods;

public static class Engine_ModUiFiles
{
    public const string SpellWheelPath = "ui/spellwheel.json";
    public const string GameStore = "game";
    public const string SlotToken = "{slot}";
    public const string AbilitiesPath = "ui/abilities.json";
    public const string HalfRefund = "half";
}

public enum ModAuthoredKind
{
    GdbRecord,
    BabelString,
    Script,
    CreatorAsset,
}

public enum ModGuideBlockKind
{
    Heading,
    Paragraph,
    ListItem,
    Code,
    Table,
    Rule,
}
