using Godot;
using Peldelix.Assets;
using Peldelix.Bnk;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable3;

/// <summary>
/// The title's art, read from the game's mounted banks by bank path ("art/gui/....tex"), one
/// cache shared by every Fable 3 surface.
/// </summary>
public static class Fable3Art
{
    private static Engine_UiTextureCache? _cache;
    private static BnkFileSystem? _banks;

    /// <summary>The texture at the bank path, or null while nothing is mounted or when it is not in the banks.</summary>
    public static Texture2D? Load(string path)
    {
        if (Engine_GameAssets.Instance?.Archives is not { } banks) return null;
        if (_cache is null) _cache = new Engine_UiTextureCache(banks);
        else if (!ReferenceEquals(_banks, banks)) _cache.Repoint(banks);
        _banks = banks;
        return _cache.Load(path);
    }
}
