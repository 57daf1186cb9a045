/*
 * Builds a small level graphics file byte by byte and checks what the parser returns. The parser
 * must give the prop blocks and their instances, the heightfields, the water paths and the type
 * where it stopped, or an error for a wrong version or a cut file. Words are written big-endian
 * and strings as ASCII with a zero terminator, so these helpers fix the layout the parser is
 * expected to read.
 */
using System.Buffers.Binary;
using System.Text;
using Peldelix.Core;
using Peldelix.Level;
using Xunit;

namespace Peldelix.Tests;

// The level graphics file read by Engine_EngineLevelFile.
public class LevelFileTests
{
    private static void U32(List<byte> bytes, uint value)
    {
        var word = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(word, value);
        bytes.AddRange(word);
    }

    private static void Text(List<byte> bytes, string text)
    {
        bytes.AddRange(Encoding.ASCII.GetBytes(text));
        bytes.Add(0);
    }

    /// <summary>A version-12 level graphics file: one prop block, a heightfield, a water path, then a type the parser stops at.</summary>
    private static byte[] LevelFile(uint version)
    {
        var bytes = new List<byte>(Encoding.ASCII.GetBytes(Engine_EngineLevelFile.Magic));
        U32(bytes, version);
        U32(bytes, 4);
        U32(bytes, 2);
        foreach (string path in new[] { "props/tree.mdl", "props/tree_shadow.mdl", "props/tree_lod.mdl", "" })
            Text(bytes, path);
        U32(bytes, 1);
        bytes.AddRange(new byte[] { 1, 0, 1 });
        // The hash goes in as two words, high then low, and is read back as 0x0102030405060708.
        U32(bytes, 0x01020304);
        U32(bytes, 0x05060708);
        for (int i = 0; i < Engine_EngineLevelFile.Type2InstanceFloats; i++)
            U32(bytes, BitConverter.SingleToUInt32Bits(i + 0.5f));
        // Type 4 opens a heightfield: its path, then the words 0 and 77, with 77 expected back as
        // the lightmap key.
        U32(bytes, 4);
        Text(bytes, "terrain/hf0");
        U32(bytes, 0);
        U32(bytes, 77);
        // Type 5 holds one water path; the final 99 is a type the parser does not know, so it
        // stops there and reports it.
        U32(bytes, 5);
        Text(bytes, "water/lake");
        U32(bytes, 99);
        return bytes.ToArray();
    }

    [Fact]
    public void LevelFileGivesItsPropsHeightfieldsAndWaterAndStopsAtAnUnknownType()
    {
        EngineLevelFile level = Engine_EngineLevelFile.Parse(LevelFile(12), Engine_Title.Fable2);

        Assert.True(level.Ok, level.Error);
        Assert.Equal(99u, level.StoppedAtType);
        EngineLevelBlock props = Assert.Single(level.PropBlocks);
        Assert.Equal(("props/tree.mdl", "props/tree_shadow.mdl", "props/tree_lod.mdl"), (props.ModelPath, props.ShadowModelPath, props.LodModelPath));
        EngineLevelInstance tree = Assert.Single(props.Instances);
        Assert.Equal(0x0102030405060708ul, tree.Hash);
        Assert.Equal(new[] { 0.5f, 1.5f, 2.5f }, tree.Values[..3]);
        // flag0 set, flag2 set: casts near and far, two-sided.
        Assert.Equal(7, tree.Casting);
        EngineLevelHeightfield heightfield = Assert.Single(level.Heightfields);
        Assert.Equal(("terrain/hf0", 77ul), (heightfield.Path, heightfield.LightmapKey));
        Assert.Equal(new[] { "water/lake" }, level.WaterPaths);
    }

    [Fact]
    public void LevelFileRefusesAnotherVersionAndKeepsWhatItReadBeforeACut()
    {
        // The same bytes with version 13 are refused, with the version named in the error.
        EngineLevelFile newer = Engine_EngineLevelFile.Parse(LevelFile(13), Engine_Title.Fable2);
        Assert.False(newer.Ok);
        Assert.StartsWith("unsupported version 13", newer.Error);

        byte[] whole = LevelFile(12);
        // Dropping seven bytes removes the trailing type word and the last three bytes of
        // "water/lake" with its terminator, so the cut lands inside the type 5 string while the
        // blocks read before it are kept.
        EngineLevelFile cut = Engine_EngineLevelFile.Parse(whole[..(whole.Length - 7)], Engine_Title.Fable2);
        Assert.False(cut.Ok);
        Assert.Equal("truncated reading string for type 5", cut.Error);
        Assert.Single(cut.PropBlocks);
        Assert.Single(cut.Heightfields);
    }
}
