using System.Collections.Generic;
using Godot;
namespace Peldelix.Ui;

/// <summary>
/// The host's texture handle table: each registered texture gets one key, counted up from
/// <c>0xFFFF_0000</c>, and keys below that are never served.
/// </summary>
public static class Engine_UiHostTextures
{
    private const uint FirstKey = 0xFFFF_0000u;
    /// <summary>
    /// Each texture is held in both directions, and nothing here removes an entry.
    /// </summary>
    private static readonly Dictionary<Texture2D, uint> Keys = new();
    private static readonly Dictionary<uint, Texture2D> Textures = new();
    private static uint _next = FirstKey;

    public static uint Register(Texture2D texture)
    {
        // The same texture always gets the same key.
        if (Keys.TryGetValue(texture, out var key)) return key;
        key = _next++;
        Keys[texture] = key;
        Textures[key] = texture;
        return key;
    }

    /// <summary>
    /// Keys below FirstKey return null without a lookup.
    /// </summary>
    public static Texture2D TryGet(uint key)
        => key >= FirstKey && Textures.TryGetValue(key, out var texture) ? texture : null;
}
