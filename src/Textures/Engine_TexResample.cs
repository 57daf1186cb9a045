using System.Runtime.InteropServices;
using Godot;

namespace Peldelix.Textures;

/// <summary>
/// The resampling stage.
///
/// Per filter class:
///   - Scalar maps (specular, ORM) are resampled as stored, without a gamma pass.
///   - NormalAware maps are resampled bicubically; any texel whose XY vector
///     comes out longer than one is scaled back to unit length.
///   - Perceptual maps are resampled in approximately linear light (squared
///     before the resize, square-rooted after).
/// </summary>
public sealed class Engine_TexResample : ITexUpscaler
{
    public string Id => "resample-1";

    public bool TryUpscale(Image source, TexFilterClass filter, int scale, out Image result)
    {
        result = null;
        // Compressed or mipmapped sources are refused, so the caller decides what to do with them.
        if (scale <= 1 || source.IsCompressed() || source.HasMipmaps())
        {
            return false;
        }

        var width = source.GetWidth() * scale;
        var height = source.GetHeight() * scale;
        switch (filter)
        {
            case TexFilterClass.Perceptual:
                result = Colour(source, width, height);
                return result != null;
            case TexFilterClass.NormalAware:
                result = Normal(source, width, height);
                return result != null;
            case TexFilterClass.Scalar:
                result = Scalar(source, width, height);
                return result != null;
            // TexFilterClass.None and any unlisted class never upscale.
            default:
                return false;
        }
    }

    /// <summary>Approximately linear RGB (gamma 2), resampled together with alpha.</summary>
    private static Image Colour(Image source, int width, int height)
    {
        var image = (Image)source.Duplicate();
        // Float channels keep the squared values from being quantized to 8 bits before the resize.
        image.Convert(Image.Format.Rgbaf);

        var data = image.GetData();
        var floats = MemoryMarshal.Cast<byte, float>(data.AsSpan());
        // Steps one RGBA pixel at a time; alpha is left linear, and a trailing partial pixel is
        // skipped.
        for (var i = 0; i + 3 < floats.Length; i += 4)
        {
            floats[i] *= floats[i];
            floats[i + 1] *= floats[i + 1];
            floats[i + 2] *= floats[i + 2];
        }

        // GetData returns a byte array, so the edited values must be written back before the
        // resize sees them.
        image.SetData(image.GetWidth(), image.GetHeight(), false, Image.Format.Rgbaf, data);
        image.Resize(width, height, Image.Interpolation.Lanczos);

        data = image.GetData();
        floats = MemoryMarshal.Cast<byte, float>(data.AsSpan());
        for (var i = 0; i + 3 < floats.Length; i += 4)
        {
            // Lanczos can overshoot outside 0..1; clamping first keeps Sqrt off negatives.
            // Example: 0.5 squares to 0.25 and returns as 0.5.
            floats[i] = MathF.Sqrt(Math.Clamp(floats[i], 0f, 1f));
            floats[i + 1] = MathF.Sqrt(Math.Clamp(floats[i + 1], 0f, 1f));
            floats[i + 2] = MathF.Sqrt(Math.Clamp(floats[i + 2], 0f, 1f));
            floats[i + 3] = Math.Clamp(floats[i + 3], 0f, 1f);
        }

        image.SetData(image.GetWidth(), image.GetHeight(), false, Image.Format.Rgbaf, data);
        image.Convert(Image.Format.Rgba8);
        return image;
    }

    /// <summary>
    /// Bicubic resize; texels whose XY vector grew longer than one are
    /// scaled back to unit length. Z and alpha are left as resampled.
    /// </summary>
    private static Image Normal(Image source, int width, int height)
    {
        var image = (Image)source.Duplicate();
        image.Resize(width, height, Image.Interpolation.Cubic);
        image.Convert(Image.Format.Rgba8);

        var data = image.GetData();
        for (var i = 0; i + 3 < data.Length; i += 4)
        {
            // Byte 0 maps to -1, byte 255 maps to 1.
            var nx = data[i] / 255f * 2f - 1f;
            var ny = data[i + 1] / 255f * 2f - 1f;
            var mag = MathF.Sqrt(nx * nx + ny * ny);
            // Only vectors longer than one are changed; shorter ones keep their resampled length.
            // Example: bytes 255,255 give length about 1.414, rescaled to 0.707 each and stored as
            // 218.
            if (!(mag <= 1f))
            {
                nx /= mag;
                ny /= mag;
                data[i] = Encode(nx);
                data[i + 1] = Encode(ny);
            }
        }

        image.SetData(width, height, false, Image.Format.Rgba8, data);
        return image;
    }

    /// <summary>Resampled as stored, no post-averaging clamp. ORM and
    /// specular maps.</summary>
    private static Image Scalar(Image source, int width, int height)
    {
        var image = (Image)source.Duplicate();
        image.Resize(width, height, Image.Interpolation.Cubic);
        image.Convert(Image.Format.Rgba8);
        return image;
    }

    private static byte Encode(float component)
    {
        // Inverse of the decode above, rounded and then clamped so that 1 stores as 255 and -1 as
        // 0.
        return (byte)Math.Clamp(MathF.Round((component * 0.5f + 0.5f) * 255f), 0f, 255f);
    }
}
