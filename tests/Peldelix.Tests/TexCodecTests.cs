using System;
using System.Buffers.Binary;
using Peldelix.Textures;
using Xunit;

namespace Peldelix.Tests;

public class TexCodecTests
{
    // A file with a 444-byte compressed record header at offset 8 declaring 64x32.
    private static byte[] FileWithRecord()
    {
        var file = new byte[8 + 444];
        BinaryPrimitives.WriteUInt16BigEndian(file.AsSpan(8), 64);
        BinaryPrimitives.WriteUInt16BigEndian(file.AsSpan(10), 32);
        return file;
    }

    [Fact]
    public void CompressedRecordGivesItsSizeButNoBlocksFromTheUnstatedCoder()
    {
        byte[] file = FileWithRecord();

        Assert.False(Engine_LhTexCodec.TryDecodeCompressedMip(file, 8, 444, false, Engine_LhTexCodec.TexScheme.Auto,
            out int width, out int height, out byte[] bc1, out _, out _, out _, out string error));

        Assert.Equal((64, 32), (width, height));
        Assert.Empty(bc1);
        Assert.Contains("Huffman block coder", error);
    }

    [Fact]
    public void RecordsOutsideTheFileOrShorterThanTheHeaderAreRefused()
    {
        byte[] file = FileWithRecord();

        Assert.False(Engine_LhTexCodec.TryDecodeCompressedMip(file, 9, 444, true, Engine_LhTexCodec.TexScheme.Auto,
            out _, out _, out _, out _, out _, out _, out string outside));
        Assert.Contains("outside", outside);
        Assert.False(Engine_LhTexCodec.TryDecodeCompressedMip(file, 8, 443, false, Engine_LhTexCodec.TexScheme.Auto,
            out int width, out _, out _, out _, out _, out _, out string shortRecord));
        Assert.Contains("444-byte header", shortRecord);
        Assert.Equal(0, width);
        Assert.False(Engine_LhTexCodec.TryDecodeVariant(file, -1, 4, 2, 4, 4, out _, out string before));
        Assert.Contains("outside", before);
    }

    [Fact]
    public void VariantRecordIsRefusedNamingItsVariant()
    {
        byte[] file = FileWithRecord();

        Assert.False(Engine_LhTexCodec.TryDecodeVariantPooled(file, 8, 444, 1, 64, 32, Engine_LhTexCodec.TexScheme.Auto,
            out byte[] blocks, out string error));

        Assert.Empty(blocks);
        Assert.Contains("variant 1", error);
        Assert.Contains("not stated", error);
    }
}
