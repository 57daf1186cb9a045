using Godot;
using Peldelix.Core;
using Peldelix.Host;
using Peldelix.Textures;

namespace Peldelix.Level;

/// <summary>
/// Snow-track pushes from the host weather record, uploaded as an RGBA float
/// texel line of 18 texels for the snow shader branch.
/// </summary>
public static class Engine_SnowPushes
{
    private static readonly StringName PushesName = "fable_snow_pushes";
    private static readonly StringName PushName = "fable_snow_push";
    private const int Texels = 18;
    /// <summary>
    /// The host fills this record. Pushes are read from index 8 onward, 72 floats forming 18 RGBA
    /// texels, and index 4 is sent as the push parameter.
    /// </summary>
    private static readonly float[] _weather = new float[592];
    private static readonly float[] _held = new float[Texels * 4];
    private static readonly byte[] _bytes = new byte[Texels * 4 * 4];
    private static ImageTexture _texture;
    private static bool _on;

    /// <summary>
    /// Runs unconditionally in the frame pump; disabled while the host's
    /// classic weather result is below 80.
    /// </summary>
    public static void Pump()
    {
        // The push parameter is zeroed only on the transition to disabled.
        if (HostBridge.GetClassicWeather(_weather) < 80)
        {
            if (_on)
            {
                _on = false;
                RenderingServer.GlobalShaderParameterSet(PushName, Vector2.Zero);
            }
            return;
        }
        // The texture is rebuilt only when it is missing or a value changed.
        bool dirty = _texture == null;
        for (int i = 0; i < _held.Length; i++)
        {
            float v = _weather[8 + i];
            dirty |= v != _held[i];
            _held[i] = v;
        }
        if (dirty)
        {
            // 72 floats make 288 bytes, which exactly fill an 18x1 Rgbaf image.
            Buffer.BlockCopy(_held, 0, _bytes, 0, _bytes.Length);
            if (_texture == null)
            {
                _texture = Engine_TextureUpload.CreateTexture(Image.CreateFromData(
                    Texels, 1, false, Image.Format.Rgbaf, _bytes), false);
                // The global is bound once; later uploads update this same texture.
                RenderingServer.GlobalShaderParameterSet(PushesName, _texture);
            }
            else Engine_TextureUpload.UpdateFromData(_texture,
                Texels, 1, false, Image.Format.Rgbaf, _bytes);
        }
        _on = true;
        // Sent every enabled frame, whether or not the texels changed.
        RenderingServer.GlobalShaderParameterSet(PushName, new Vector2(_weather[4], 1f));
    }
}
