using System;
using Godot;
using Peldelix.Textures;

namespace Peldelix.Video;

/// <summary>
/// A Bink movie, as imported.
///
/// A <see cref="Resource"/> rather than an <c>ImageTexture</c>: a Bink is two streams (video
/// and audio), so it carries its own type.
/// </summary>
[Tool]
public partial class Engine_BinkVideo : Resource
{
    [Export] public int Width { get; private set; }
    [Export] public int Height { get; private set; }
    [Export] public int FrameCount { get; private set; }
    [Export] public double FrameSeconds { get; private set; } = 1.0 / 30.0;
    public ImageTexture? Thumbnail { get; private set; }

    /// <summary>
    /// This is the caller's array itself, not a copy. Every decoder from CreateDecoder reads these
    /// same bytes.
    /// </summary>
    private byte[] _data = Array.Empty<byte>();

    /// <summary>
    /// 300 frames at 1/30 s each give 10 s.
    /// </summary>
    public double Duration => FrameCount * FrameSeconds;

    /// <summary>
    /// Parse a Bink from memory and render its first frame as the thumbnail.
    /// </summary>
    public static Engine_BinkVideo? FromBytes(byte[] data, out string error)
    {
        // The probe supplies the size and the first frame and is disposed on return. Playback
        // opens its own decoder through CreateDecoder.
        using var probe = Engine_BinkDecoder.Open(data, out error);
        if (probe == null)
            return null;

        return new Engine_BinkVideo
        {
            _data = data,
            Width = probe.Width,
            Height = probe.Height,
            FrameCount = probe.FrameCount,
            FrameSeconds = probe.FrameSeconds,
            Thumbnail = RenderFirstFrame(probe)
        };
    }

    /// <summary>
    /// A fresh decoder over this video's bytes.
    /// </summary>
    public Engine_BinkDecoder? CreateDecoder(out string error)
    {
        return Engine_BinkDecoder.Open(_data, out error);
    }

    /// <summary>
    /// The first frame as the poster image, converted from YUV to RGB.
    /// </summary>
    private static ImageTexture? RenderFirstFrame(Engine_BinkDecoder d)
    {
        // Half size, rounded up: 641×481 gives 321×241 chroma planes.
        int cw = (d.Width + 1) / 2, ch = (d.Height + 1) / 2;
        var y = new byte[d.Width * d.Height];
        var u = new byte[cw * ch];
        var v = new byte[cw * ch];
        // With no frame or no chroma size the thumbnail stays null, and the video still loads.
        if (!d.NextFrame(y, u, v, out int chromaW, out int chromaH) || chromaW <= 0 || chromaH <= 0)
            return null;

        var rgb = new byte[d.Width * d.Height * 3];
        for (int row = 0; row < d.Height; row++)
        {
            // Chroma is indexed by the size the decoder reported, not by the assumed half size.
            int chromaRow = row * chromaH / d.Height;
            for (int col = 0; col < d.Width; col++)
            {
                int chromaCol = col * chromaW / d.Width;
                int ly = y[row * d.Width + col] - 16;
                int uu = u[chromaRow * chromaW + chromaCol] - 128;
                int vv = v[chromaRow * chromaW + chromaCol] - 128;
                // BT.601 limited range in 8.8 fixed point, with +128 rounding before the shift.
                // White (Y=235, U=V=128) gives (298×219+128)>>8 = 255.
                int scaled = 298 * ly;
                int o = (row * d.Width + col) * 3;
                rgb[o + 0] = Clamp((scaled + 409 * vv + 128) >> 8);
                rgb[o + 1] = Clamp((scaled - 100 * uu - 208 * vv + 128) >> 8);
                rgb[o + 2] = Clamp((scaled + 516 * uu + 128) >> 8);
            }
        }

        return Engine_TextureUpload.CreateTexture(
            Image.CreateFromData(d.Width, d.Height, false, Image.Format.Rgb8, rgb), false);
    }

    private static byte Clamp(int value) => value < 0 ? (byte)0 : value > 255 ? (byte)255 : (byte)value;
}
