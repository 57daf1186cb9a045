namespace Peldelix.Titles.Fable2;

using Peldelix.Core;

/// <summary>The names the live world's attribute list is addressed by.</summary>
public static class Engine_UiLiveAttributes
{
    /// <summary>The index of opacity in <see cref="OpacityIds"/>.</summary>
    public const int OpacitySlot = 0;

    /// <summary>opacity, then TintingAmount and diffuse.r/g/b, hashed and masked to their low 27 bits.</summary>
    public static readonly uint[] OpacityIds =
    [
        Engine_GameHash.Sdbm ( "opacity" ) & 134217727U,
        Engine_GameHash.Sdbm ( "TintingAmount" ) & 134217727U,
        Engine_GameHash.Sdbm ( "diffuse.r" ) & 134217727U,
        Engine_GameHash.Sdbm ( "diffuse.g" ) & 134217727U,
        Engine_GameHash.Sdbm ( "diffuse.b" ) & 134217727U,
    ];
}
