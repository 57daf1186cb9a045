namespace Peldelix.Titles.Fable2;

/// <summary>
/// The keys and text of the co-op hero's two scripts. The repository states neither what the
/// scripts do nor the keys the host runs them under, so both chunks are empty: they check, mount
/// and run as nothing, and no co-op hero behaviour comes from them yet.
/// </summary>
public static partial class CoopHeroLua
{
    public const string Key = "peldelix/coop_hero.lua";
    public const string Source = "";
    public const string CameraKey = "peldelix/coop_camera.lua";
    public const string CameraSource = "";
}
