namespace Peldelix.Equipment;

/// <summary>One weapon found in the game's own databases.</summary>
public sealed class WeaponEntry
{
    /// <summary>Record hash, which is what the game's inventory tables point at.</summary>
    public uint RecordHash { get; init; }

    /// <summary>
    /// Weapon family shown in the folder tree.
    /// </summary>
    public string Family { get; init; } = Engine_WeaponKinds.Fallback;

    /// <summary>Best available display name.</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>Raw weapon type value.</summary>
    public int WeaponType { get; init; }

    /// <summary>The 3D model's path hash, when the weapon has one.</summary>
    public uint ModelHash { get; set; }

    /// <summary>True when <see cref="ModelHash"/> resolved to a mesh on disk.</summary>
    public bool HasModel => ModelPath.Length != 0;

    /// <summary>The decoded record this entry was built from.</summary>
    public ItemDetail Detail { get; init; } = new ItemDetail();

    /// <summary>Extracted mesh path, empty when the model did not resolve.</summary>
    public string ModelPath { get; set; } = string.Empty;
}
