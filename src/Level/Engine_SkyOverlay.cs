/*
 * Feeds two sky overlay textures and a blend factor to shaders as global parameters, once per call
 * to Pump. When classic theme textures are live, the two texture hashes and the second stage's
 * alpha come from the theme's stage picker. Otherwise both overlays use the current environment's
 * sky overlay hash and the blend is zero. The last-sent hashes and blend are cached so that
 * globals are set only on change, and decoded textures are cached by hash.
 */
using Godot;
using Peldelix.Models;
using Peldelix.Textures;

namespace Peldelix.Level;

/// <summary>
/// Overlay0/1 sky textures and their blend factor, submitted per frame as
/// global shader parameters.
/// </summary>
public static class Engine_SkyOverlay
{
    private static readonly StringName Overlay0Name = "fable_sky_overlay0";
    private static readonly StringName Overlay1Name = "fable_sky_overlay1";
    private static readonly StringName OverlayName = "fable_sky_overlay";
    /// <summary>
    /// MaxValue and -1 mean nothing has been sent yet, so the first Pump sets every global.
    /// </summary>
    private static uint _hash0 = uint.MaxValue, _hash1 = uint.MaxValue;
    private static float _blend = -1f;
    private static ImageTexture _empty;
    /// <summary>
    /// Keyed by hash. Failed loads are stored as null, so each bad hash is attempted and logged
    /// once.
    /// </summary>
    private static readonly Dictionary<uint, Texture2D> Textures = new();

    public static void Pump()
    {
        if (Engine_ClassicTheme.TexturesLive)
        {
            Span<(float Alpha, uint Hash)> stages = stackalloc (float, uint)[2];
            Engine_ClassicTheme.Pick(1, stages);
            uint hash0 = stages[0].Hash, hash1 = stages[1].Hash;
            float blend = stages[1].Alpha;

            if (hash0 != _hash0 || hash1 != _hash1)
            {
                _hash0 = hash0;
                _hash1 = hash1;
                RenderingServer.GlobalShaderParameterSet(Overlay0Name,
                    Load(hash0) ?? Empty());
                RenderingServer.GlobalShaderParameterSet(Overlay1Name,
                    Load(hash1) ?? Empty());
                // Forces the blend global to be resent after the textures change, even when the
                // blend value itself is unchanged.
                _blend = -1f;
            }
            if (blend != _blend)
            {
                _blend = blend;
                RenderingServer.GlobalShaderParameterSet(OverlayName, new Vector2(blend, 1f));
            }
            return;
        }
        // Without live theme textures both overlays come from the current
        // environment's sky overlay texture.
        SkyTheme theme = Engine_SkyEnvironmentNode.Current?.Theme;
        uint hash = theme is { HasSkyOverlayTexture: true } ? theme.SkyOverlayTextureHash : 0;
        uint overlay1 = hash;
        if (hash != _hash0 || overlay1 != _hash1)
        {
            _hash0 = hash;
            _hash1 = overlay1;
            RenderingServer.GlobalShaderParameterSet(Overlay0Name,
                Load(hash) ?? Empty());
            RenderingServer.GlobalShaderParameterSet(Overlay1Name,
                Load(overlay1) ?? Empty());
            _blend = -1f;
        }
        float next = 0f;
        if (next != _blend)
        {
            _blend = next;
            RenderingServer.GlobalShaderParameterSet(OverlayName, new Vector2(next, 1f));
        }
    }

    private static ImageTexture Empty()
    {
        // Built lazily as a 4x4 fully transparent texture. It stands in whenever a hash is zero or
        // does not load, so the overlay globals always hold a texture.
        if (_empty == null)
        {
            Image image = Image.CreateEmpty(4, 4, false, Image.Format.Rgba8);
            image.Fill(new Color(0, 0, 0, 0));
            _empty = ImageTexture.CreateFromImage(image);
        }
        return _empty;
    }

    private static Texture2D Load(uint hash)
    {
        // Zero means no overlay, and it is neither loaded nor cached.
        if (hash == 0) return null;
        if (!Textures.TryGetValue(hash, out Texture2D texture))
        {
            texture = Engine_EnvironmentTextures.Load(hash, Engine_BnkMeshLoader.ReadBytes,
                    out string path);
            if (texture == null)
                GD.Print($"[sky] overlay 0x{hash:X8} " +
                         $"{(path.Length == 0 ? "unresolved" : "'" + path + "' did not decode")}");
            Textures[hash] = texture;
        }
        return texture;
    }
}
