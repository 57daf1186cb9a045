/*
 * Holds one discovered level heightfield with its registry data, and derives the scene path,
 * display name and node name from World, LevelPath, Name and Variant.
 */
namespace Peldelix.Level;

using System.Text;

public sealed class LevelEntry
{
    public string World { get; init; } = "albion";
    public string LevelPath { get; init; } = string.Empty;
    public string Group { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string[] Scenarios { get; init; } = System.Array.Empty<string>();
    /// <summary>
    /// Scenario is the only settable property. The manifest lookup tries it first, and uses
    /// DefaultScenario while it is empty.
    /// </summary>
    public string Scenario { get; set; } = string.Empty;
    public string HeightfieldPath { get; init; } = string.Empty;
    public uint HeightfieldSize { get; init; }
    public string[] AdjacentEhfPaths { get; init; } = System.Array.Empty<string>();
    public string MainEhfPath { get; init; } = string.Empty;
    public string Variant { get; init; } = string.Empty;

    public string ScenePath => Variant.Length != 0
        ? $"res://levels/{World}/{LevelPath}/{Variant}.tscn"
        : $"res://levels/{World}/{LevelPath}.tscn";

    public string DisplayName => Variant.Length != 0 ? Name + "  (" + Variant + ")" : Name;

    // A node name built from the level name and variant, with every
    // character other than a letter, digit or underscore replaced.
    public string SceneNodeName
    {
        get
        {
            var raw = Variant.Length == 0 ? Name : Name + "_" + Variant;
            var builder = new StringBuilder(raw.Length);
            foreach (var ch in raw)
            {
                // 'Old Town' with Variant 'north-2' becomes 'Old_Town_north_2'.
                // char.IsLetterOrDigit also accepts non-ASCII letters, and an empty Name with no
                // variant gives 'Level'.
                builder.Append(char.IsLetterOrDigit(ch) || ch == '_' ? ch : '_');
            }
            return builder.Length != 0 ? builder.ToString() : "Level";
        }
    }

    public override string ToString()
    {
        return World + "/" + LevelPath;
    }
}
