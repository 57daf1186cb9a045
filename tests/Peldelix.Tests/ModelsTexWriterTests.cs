/*
 * Checks texture writing. Raw RGBA output must untile back to the source pixels with each pixel's
 * channels reordered as ARGB, the format chosen for a translucent image must be BC3 blocks, and a
 * buffer too small for its size must be refused with an empty output and an error.
 */
using System;
using System.Buffers.Binary;
using Peldelix.Textures;
using Xunit;

namespace Peldelix.Tests;

public class ModelsTexWriterTests
{
    // An 8x8 image whose every byte differs, so a misplaced pixel or channel shows.
    private static byte[] Pixels()
    {
        var rgba = new byte[8 * 8 * 4];
        for (int i = 0; i < rgba.Length; i++) rgba[i] = (byte)(i * 7 + 3);
        return rgba;
    }

    [Fact]
    public void WrittenRgbaTexReadsBackAsItsArgbPixels()
    {
        byte[] rgba = Pixels();
        Assert.True(Engine_TexWriter.TryWrite(rgba, 8, 8, TexSurfaceFormat.Rgba8, out byte[] tex, out string error), error);

        Assert.True(TexHeader.TryParse(tex, out TexHeader? header, out error), error);
        Assert.True(header!.IsRaw);
        Assert.Equal((8, 8, TexSurfaceFormat.Rgba8), (header.Width, header.Height, header.SurfaceFormat));
        // The pixel data follows the header as a big-endian byte count and then the tiled bytes,
        // which must be untiled before they are compared.
        int count = BinaryPrimitives.ReadInt32BigEndian(tex.AsSpan(header.HeaderSize, 4));
        byte[] linear = Engine_Xbox360Tiling.Untile(tex.AsSpan(header.HeaderSize + 4, count), 8, 8, header.TilingBlockBytes);
        for (int p = 0; p < rgba.Length; p += 4)
            Assert.Equal(new[] { rgba[p + 3], rgba[p], rgba[p + 1], rgba[p + 2] }, linear[p..(p + 4)]);
    }

    [Fact]
    public void TranslucentImageIsWrittenAsBc3Blocks()
    {
        byte[] rgba = Pixels();
        var format = Engine_TexWriter.ChooseFormat(rgba, 8, 8);
        Assert.True(Engine_TexWriter.TryWrite(rgba, 8, 8, format, out byte[] tex, out string error), error);

        Assert.True(TexHeader.TryParse(tex, out TexHeader? header, out error), error);
        Assert.Equal(TexSurfaceFormat.Bc3, header!.SurfaceFormat);
        // An 8 by 8 image is four 4x4 blocks of 16 bytes each, so the file is the header, the
        // count word and 64 bytes.
        Assert.Equal(header.HeaderSize + 4 + 4 * 16, tex.Length);
    }

    [Fact]
    public void ShortPixelBufferIsRefused()
    {
        Assert.False(Engine_TexWriter.TryWrite(new byte[10], 8, 8, TexSurfaceFormat.Bc1, out byte[] tex, out string error));
        Assert.Empty(tex);
        Assert.NotEmpty(error);
    }
}
