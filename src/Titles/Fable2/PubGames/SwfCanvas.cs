/*
 * SwfCanvas keeps a row-major float RGBA buffer, four floats per pixel, that starts filled with a
 * background colour. Callers paint it with straight-alpha source-over blending, either a span at a
 * time or a pixel at a time, and ToImage then turns it into a Godot RGBA8 image. SwfBitmapSampler
 * copies a Godot image as RGBA8 bytes. If the image needs decompressing or converting, it works on
 * a duplicate so the caller's image is left as it was. Pixels are read back as 0–1 floats, and
 * coordinates outside the bitmap return false.
 */
using System;
using Godot;

namespace Peldelix.Titles.Fable2.PubGames;

/// <summary>Straight-alpha RGBA float target the rasterizer writes into.</summary>
public sealed class SwfCanvas
{
    private readonly float[] _pixels;

    public SwfCanvas(int width, int height, Color background)
    {
        Width = width;
        Height = height;
        // Pixel (x, y) starts at float index (y * Width + x) * 4.
        _pixels = new float[width * height * 4];
        for (var i = 0; i < _pixels.Length; i += 4)
        {
            _pixels[i] = background.R;
            _pixels[i + 1] = background.G;
            _pixels[i + 2] = background.B;
            _pixels[i + 3] = background.A;
        }
    }

    public int Width { get; }
    public int Height { get; }

    public void BlendSpan(int x0, int x1, int y, float r, float g, float b, float a)
    {
        // x0 and x1 are inclusive and are clamped into the row. If x0 ends up past x1, for example
        // a span lying wholly off the right edge, neither loop runs.
        if (a <= 0f || y < 0 || y >= Height) return;
        if (x0 < 0) x0 = 0;
        if (x1 >= Width) x1 = Width - 1;
        // When a is 1, the blend reduces to the source colour with alpha 1, so the pixels are
        // written directly.
        if (a >= 1f)
        {
            var index = (y * Width + x0) * 4;
            for (var x = x0; x <= x1; x++)
            {
                _pixels[index] = r;
                _pixels[index + 1] = g;
                _pixels[index + 2] = b;
                _pixels[index + 3] = 1f;
                index += 4;
            }
            return;
        }
        for (var x = x0; x <= x1; x++) Blend(x, y, r, g, b, a);
    }

    public void Blend(int x, int y, float r, float g, float b, float a)
    {
        if (a <= 0f || x < 0 || y < 0 || x >= Width || y >= Height) return;
        var i = (y * Width + x) * 4;
        var dest = _pixels[i + 3];
        // Source-over alpha: a source alpha of 0.5 over a destination alpha of 0.5 gives 0.5 + 0.5
        // * 0.5 = 0.75.
        var outAlpha = a + dest * (1f - a);
        // This guards the division below; the pixel is set to transparent black instead.
        if (outAlpha <= 0f)
        {
            _pixels[i] = 0f;
            _pixels[i + 1] = 0f;
            _pixels[i + 2] = 0f;
            _pixels[i + 3] = 0f;
            return;
        }
        // Colours are straight, so the weighted sum is divided by outAlpha. Red 1 at 0.5 over red
        // 0 at 0.5 gives (0.5 + 0) / 0.75 ≈ 0.667.
        var invSource = dest * (1f - a);
        _pixels[i] = (r * a + _pixels[i] * invSource) / outAlpha;
        _pixels[i + 1] = (g * a + _pixels[i + 1] * invSource) / outAlpha;
        _pixels[i + 2] = (b * a + _pixels[i + 2] * invSource) / outAlpha;
        _pixels[i + 3] = outAlpha;
    }

    public Image ToImage()
    {
        var bytes = new byte[Width * Height * 4];
        for (var i = 0; i < bytes.Length; i++)
            bytes[i] = (byte)Mathf.Clamp(Mathf.RoundToInt(_pixels[i] * 255f), 0, 255);
        return Image.CreateFromData(Width, Height, false, Image.Format.Rgba8, bytes);
    }
}

/// <summary>Samples an RGBA8 copy of a bitmap; samples outside it report no hit.</summary>
public sealed class SwfBitmapSampler
{
    private readonly byte[] _pixels;

    public SwfBitmapSampler(Image image)
    {
        var source = image;
        if (source.IsCompressed())
        {
            source = (Image)image.Duplicate(false);
            source.Decompress();
        }
        if (source.GetFormat() != Image.Format.Rgba8)
        {
            if (source == image) source = (Image)image.Duplicate(false);
            source.Convert(Image.Format.Rgba8);
        }
        Width = source.GetWidth();
        Height = source.GetHeight();
        _pixels = source.GetData();
    }

    public int Width { get; }
    public int Height { get; }

    public bool TrySample(int x, int y, out float r, out float g, out float b, out float a)
    {
        r = g = b = a = 0f;
        if (x < 0 || y < 0 || x >= Width || y >= Height) return false;
        var i = (y * Width + x) * 4;
        // This also rejects reads when the byte data is shorter than width * height * 4.
        if (i + 3 >= _pixels.Length) return false;
        r = _pixels[i] / 255f;
        g = _pixels[i + 1] / 255f;
        b = _pixels[i + 2] / 255f;
        a = _pixels[i + 3] / 255f;
        return true;
    }
}
