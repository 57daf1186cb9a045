/*
 * Exercises the model and texture code on small inputs built in memory: a box-and-quad scene for
 * self-occlusion, hand-written .tex headers, prepared image cache entries, a minimal big-endian
 * MeshFile that is rewritten and parsed back, a GLB whose dummy nodes get renamed, an embedded
 * glTF whose tangents are transformed, and a probe transfer lookup. Each builder writes exactly
 * the bytes its parser expects, so a change to a format's layout has to be made in both the
 * builder and the assertions. Only the prepared-image test touches the disk, in a temporary folder
 * it deletes afterwards.
 */
using System.Buffers;
using System.Buffers.Binary;
using Godot;
using Peldelix.Models;
using Peldelix.Textures;
using Xunit;

namespace Peldelix.Tests;

public class ModelsTests
{
    // A closed box of side 2 around the origin, its faces as 12 triangles.
    private static Engine_ModelSelfAo.CompositeSurfaceInput Box()
    {
        // Bit 0 of i picks the sign of x, bit 1 the sign of y and bit 2 the sign of z, so vertex 5
        // is (1, -1, 1) and vertex 6 is (-1, 1, 1).
        var p = new Vector3[8];
        for (int i = 0; i < 8; i++)
            p[i] = new Vector3((i & 1) != 0 ? 1 : -1, (i & 2) != 0 ? 1 : -1, (i & 4) != 0 ? 1 : -1);
        // Six faces of four corner indices each; the two faces on one axis differ only in that
        // axis's bit, as 0, 1, 3, 2 against 4, 5, 7, 6 for z.
        int[] quads = { 0, 1, 3, 2, 4, 5, 7, 6, 0, 1, 5, 4, 2, 3, 7, 6, 0, 2, 6, 4, 1, 3, 7, 5 };
        var indices = new List<int>();
        // Each quad a, b, c, d becomes the triangles (a, b, c) and (a, c, d), giving 36 indices in
        // all.
        for (int q = 0; q < quads.Length; q += 4)
            indices.AddRange(new[] { quads[q], quads[q + 1], quads[q + 2], quads[q], quads[q + 2], quads[q + 3] });
        // The box passes an empty normal array, while Quad supplies one normal per vertex.
        return new Engine_ModelSelfAo.CompositeSurfaceInput(p, Array.Empty<Vector3>(), indices.ToArray());
    }

    // A small upward-facing quad centred at the given point.
    private static Engine_ModelSelfAo.CompositeSurfaceInput Quad(Vector3 at)
    {
        // The four corners sit 0.1 out from the centre on x and z, all in the plane y = at.Y.
        var p = new[] { at + new Vector3(-0.1f, 0, -0.1f), at + new Vector3(0.1f, 0, -0.1f), at + new Vector3(0.1f, 0, 0.1f), at + new Vector3(-0.1f, 0, 0.1f) };
        var n = new[] { Vector3.Up, Vector3.Up, Vector3.Up, Vector3.Up };
        // Triangles (0, 2, 1) and (0, 3, 2) cover the quad.
        return new Engine_ModelSelfAo.CompositeSurfaceInput(p, n, new[] { 0, 2, 1, 0, 3, 2 });
    }

    [Fact]
    public void SelfOcclusionIsHigherInsideABoxThanOutside()
    {
        // At the origin the quad lies inside the box; at y = 3 it sits above the box's top face at
        // y = 1, with nothing over it.
        float[][] inside = Engine_ModelSelfAo.ComputeCompositeSelfAo(new() { Box(), Quad(Vector3.Zero) }, "inside", false);
        float[][] outside = Engine_ModelSelfAo.ComputeCompositeSelfAo(new() { Box(), Quad(new Vector3(0, 3, 0)) }, "outside", false);

        // The result holds one array per input surface and, for the quad, one value per vertex;
        // the asserts expect under 0.1 for the enclosed quad and over 0.9 for the open one.
        Assert.Equal(2, inside.Length);
        Assert.Equal(4, inside[1].Length);
        Assert.All(inside[1], ao => Assert.True(ao < 0.1f, $"inside ao {ao}"));
        Assert.All(outside[1], ao => Assert.True(ao > 0.9f, $"outside ao {ao}"));
    }

    // An 84-byte .tex header as the game writes it: big-endian, the version negated in the first word.
    private static byte[] TexHeaderBytes(int width, int height, int pixelFormat, int codec)
    {
        // Put writes each 32-bit field big-endian at its byte offset.
        var d = new byte[TexHeader.Size + 16];
        void Put(int at, int value) => BinaryPrimitives.WriteInt32BigEndian(d.AsSpan(at, 4), value);
        // The negated -2 reads back as Version 2.
        Put(0, -2);
        Put(4, 16);
        Put(8, 2);
        Put(12, 0x10);
        Put(16, width);
        Put(20, height);
        Put(24, pixelFormat);
        // Three levels, whose offsets 0, 100 and 200 fill the next three words.
        Put(28, 3);
        for (int i = 0; i < 3; i++) Put(32 + i * 4, 100 * i);
        // The codec word sits at offset 80, after the level-offset table.
        Put(80, codec);
        return d;
    }

    [Fact]
    public void TexHeaderReadsTheTextureLayout()
    {
        // error is passed as the failure message so a refused header shows why.
        Assert.True(TexHeader.TryParse(TexHeaderBytes(70, 32, 35, 0), out var header, out string error), error);
        Assert.Equal(2, header!.Version);
        Assert.Equal((70, 32, 3), (header.Width, header.Height, header.LevelCount));
        // Only the first three level offsets are compared.
        Assert.Equal(new[] { 0, 100, 200 }, header.LevelOffsets[..3]);
        // Pixel format 35 is expected to read as Bc1.
        Assert.Equal(TexSurfaceFormat.Bc1, header.SurfaceFormat);
        Assert.True(header.IsCube && header.IsCompressed);
        // Width 70 rounds up to 18 blocks of four; codec 0 packs 8 bytes a block.
        Assert.Equal((18, 8, 8), (header.BlocksWide, header.BlocksHigh, header.BlockStride));
    }

    [Fact]
    public void TexHeaderRefusesMissingOrEmptyHeaders()
    {
        // An all-zero buffer of exactly the header size is refused with a fixed message.
        Assert.False(TexHeader.TryParse(new byte[TexHeader.Size], out _, out string none));
        Assert.Equal("no .tex header", none);
        // A zero width is refused, and the message gives the size as width x height, here 0 and 32
        // as "0x32".
        Assert.False(TexHeader.TryParse(TexHeaderBytes(0, 32, 35, 0), out _, out string empty));
        Assert.Contains("0x32", empty);
    }

    [Fact]
    public void PreparedImageFileReturnsOnlyAMatchingEntry()
    {
        // A fresh folder per run; nothing here creates it, so TryWrite has to create the folder
        // for the first assert to pass.
        string dir = Path.Combine(Path.GetTempPath(), "peldelix-prepared-" + Guid.NewGuid().ToString("N"));
        try
        {
            string path = Path.Combine(dir, "entry.bin");
            byte[] payload = { 1, 2, 3, 4, 5, 6, 7, 8 };
            // An entry stores width, height, format and the mips flag alongside its payload.
            Assert.True(Engine_PreparedImageFile.TryWrite(path, 4, 4, 35, true, payload));

            Assert.Equal(payload, Engine_PreparedImageFile.TryRead(path, 4, 4, 35, true));
            // Changing any one of those four values gives a miss rather than the stored bytes.
            Assert.Null(Engine_PreparedImageFile.TryRead(path, 8, 4, 35, true));
            Assert.Null(Engine_PreparedImageFile.TryRead(path, 4, 4, 36, true));
            Assert.Null(Engine_PreparedImageFile.TryRead(path, 4, 4, 35, false));

            // TryReadPooled matches nothing; it hands back the stored values and the payload in a
            // rented array that may be longer than length.
            Assert.True(Engine_PreparedImageFile.TryReadPooled(path, out int w, out int h, out int format, out bool mips,
                out byte[] pooled, out int length));
            Assert.Equal((4, 4, 35, true, 8), (w, h, format, mips, length));
            Assert.Equal(payload, pooled.AsSpan(0, length).ToArray());
            // The rented array goes back to the shared pool once compared.
            ArrayPool<byte>.Shared.Return(pooled);

            // A cut-short entry and a missing one read as misses.
            File.WriteAllBytes(path, File.ReadAllBytes(path)[..30]);
            Assert.Null(Engine_PreparedImageFile.TryRead(path, 4, 4, 35, true));
            Assert.Null(Engine_PreparedImageFile.TryRead(Path.Combine(dir, "none.bin"), 4, 4, 35, true));
        }
        finally
        {
            // The recursive delete removes the entry file with the folder.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }

    // A MeshFile of one LOD: a root bone, one mesh "body" with one material, one rigid record of
    // one triangle. Big-endian, as the game's models are.
    private static byte[] MeshFile(string diffuse)
    {
        // body collects everything after Engine_MdlEngine.BodyStart; the local writers append
        // big-endian words, floats by their bit patterns, zero runs and zero-terminated ASCII
        // strings.
        var body = new List<byte>();
        void U8(byte v) => body.Add(v);
        void U32(uint v) { var w = new byte[4]; BinaryPrimitives.WriteUInt32BigEndian(w, v); body.AddRange(w); }
        void F32(float v) => U32(BitConverter.SingleToUInt32Bits(v));
        void Zero(int n) => body.AddRange(new byte[n]);
        void Strz(string v) { body.AddRange(System.Text.Encoding.ASCII.GetBytes(v)); U8(0); }

        Zero(32);
        // One bone named root whose parent word is all ones, which parses back as parent -1.
        U32(1); Strz("root"); U32(0xFFFFFFFF);
        U32(1); for (int i = 0; i < 11; i++) F32(i == 3 ? 1f : 0f);
        Zero(40);
        U32(1); U32(1); U32(0); U32(0); U32(0);           // meshes, rigid, skinned, leaf, tree
        U8(0); U32(0);                                      // no lightmap pairs, no tags
        for (int i = 0; i < 5; i++) U32(0);                 // descriptor: no tail blocks
        U32(0); U32(0);                                     // no probes, no hide regions
        // The parse test expects SpecularPowerMax 32, the minimum 8 plus the range 24.
        U32(0); Strz("body"); F32(8f); F32(24f); U8(0);     // mesh header: specular min 8, range 24
        for (int i = 0; i < 5; i++) F32(0f);
        F32(0.5f); Zero(12);
        // One material: its diffuse path, eight empty strings, then two floats.
        U32(1); Strz(diffuse); for (int i = 0; i < 8; i++) Strz(""); F32(0f); F32(0f);
        Strz("body"); U8(0); U32(0); U32(0); U32(0); U32(3); U32(3); // rigid record: 3 indices, 3 vertices
        Zero(40);
        U32(1); U32(0); U32(0); U8(0); U32(1); U32(0); for (int i = 0; i < 6; i++) F32(0f);
        Zero(3 * 20);
        // The three index entries are the byte pairs 0 0, 0 1 and 0 2, that is 0, 1 and 2 read
        // big-endian.
        for (int i = 0; i < 3; i++) { U8(0); U8((byte)i); }
        U32(0);                                             // no cloth

        // The header before BodyStart is filled at fixed offsets below; its other bytes stay zero.
        var file = new byte[Engine_MdlEngine.BodyStart + body.Count];
        System.Text.Encoding.ASCII.GetBytes("MeshFile").CopyTo(file, 0);
        // Version 35 at offset 8; the parse test checks it and later refuses 37.
        BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(8), 35);
        BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(12), 88);
        // One LOD at offset 56 and its size at 60, which must match the body length for TryParse
        // to accept the file.
        BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(56), 1);
        BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(60), (uint)body.Count);
        // The float at offset 72 reads back as LodReference 150.
        BinaryPrimitives.WriteUInt32BigEndian(file.AsSpan(72), BitConverter.SingleToUInt32Bits(150f));
        body.CopyTo(file, Engine_MdlEngine.BodyStart);
        return file;
    }

    [Fact]
    public void ModelWithARewrittenTextureParsesBackWithItsMeshesAndBones()
    {
        byte[] original = MeshFile("art/body.tex");
        // The patch is keyed by material index and sets only the diffuse path of the body mesh's
        // single material.
        var patch = new Dictionary<int, MdlMaterialTexturePatch> { [0] = new() { Diffuse = "mods/cool/body_red.tex" } };

        // The new path is longer than "art/body.tex", so the rewrite has to grow the file and
        // update the stated LOD size.
        Assert.True(Engine_MdlWriter.TryRewriteMaterialTextures(original, patch, out byte[] rewritten, out string error), error);

        var info = new MdlInfo();
        Assert.True(Engine_MdlEngine.TryParse(rewritten, info));
        Assert.Equal((35u, 1u, 150f), (info.Version, info.LodCount, info.LodReference));
        MdlBone root = Assert.Single(info.Bones);
        Assert.Equal(("root", -1), (root.Name, root.ParentId));
        MdlMesh mesh = Assert.Single(info.Meshes);
        MdlMaterial material = Assert.Single(mesh.Materials);
        Assert.Equal(("body", "mods/cool/body_red.tex", 32f), (mesh.Name, material.Diffuse, material.SpecularPowerMax));
        MdlMeshBuffer buffer = Assert.Single(info.MeshBuffers);
        // VertexCount and FaceCount come from the rigid record's 3 and 3, while its single submesh
        // counts one triangle.
        Assert.Equal((3u, 3u, true), (buffer.VertexCount, buffer.FaceCount, buffer.IsEngineRigid));
        Assert.Equal(1u, Assert.Single(buffer.SubMeshes).FaceCount);
        // The longer path moved the LOD's stated size along with it.
        Assert.Equal(info.LodSizes[0] + Engine_MdlEngine.BodyStart, (uint)rewritten.Length);

        // A model cut short of its stated size, or of another version, does not parse.
        Assert.False(Engine_MdlEngine.TryParse(rewritten[..^1], new MdlInfo()));
        // Only the version word changes, so the size check still passes and the refusal comes from
        // the version alone.
        BinaryPrimitives.WriteUInt32BigEndian(rewritten.AsSpan(8), 37);
        Assert.False(Engine_MdlEngine.TryParse(rewritten, new MdlInfo()));
    }

    [Fact]
    public void ExportedDummiesPairWithTheirAttachmentsPastABlankName()
    {
        // The scene holds no dummy for the blank-named attachment 0, so the container's two
        // children stand for attachments 1 and 2.
        var gmd = Engine_GmdSkeleton.CreateForTesting(new[] { "root", "hand" }, new[] { -1, 0 },
            new[] { Transform3D.Identity, Transform3D.Identity }, new GmdAttachment[]
            {
                new("", Transform3D.Identity, 0),
                new("Weapon.Weapon.Hold", Transform3D.Identity, 0),
                new("Prop.Layout.Light", Transform3D.Identity, 1),
            });
        // Node 0 is the GmdDummies container and nodes 1 and 2 its children, under placeholder
        // names.
        byte[] json = System.Text.Encoding.UTF8.GetBytes(
            "{\"nodes\":[{\"name\":\"GmdDummies\",\"children\":[1,2]},{\"name\":\"a\"},{\"name\":\"b\"}]}");
        // A GLB of one chunk, laid out as binary glTF: a 12-byte header of magic, version 2 and
        // total length, then the JSON chunk's length and type, then the JSON.
        byte[] glb = new byte[20 + json.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(glb, 0x46546C67);
        BinaryPrimitives.WriteUInt32LittleEndian(glb.AsSpan(4), 2);
        BinaryPrimitives.WriteUInt32LittleEndian(glb.AsSpan(8), (uint)glb.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(glb.AsSpan(12), (uint)json.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(glb.AsSpan(16), 0x4E4F534A);
        json.CopyTo(glb, 20);

        // The patch can change the JSON's length, so the chunk length is read back from offset 12.
        byte[] patched = Engine_GmdWriter.PatchGlbGmdDummyNamesAndExtras(glb, gmd);

        int length = (int)BinaryPrimitives.ReadUInt32LittleEndian(patched.AsSpan(12));
        var nodes = System.Text.Json.Nodes.JsonNode.Parse(patched.AsSpan(20, length).ToArray())!["nodes"]!.AsArray();
        // gmd_index is the attachment index, 1 and 2 rather than the child positions, and
        // gmd_parent_node is that attachment's third constructor argument.
        Assert.Equal(("Weapon.Weapon.Hold", 1, 0), ((string)nodes[1]!["name"]!, (int)nodes[1]!["extras"]!["gmd_index"]!, (int)nodes[1]!["extras"]!["gmd_parent_node"]!));
        Assert.Equal(("Prop.Layout.Light", 2, 1), ((string)nodes[2]!["name"]!, (int)nodes[2]!["extras"]!["gmd_index"]!, (int)nodes[2]!["extras"]!["gmd_parent_node"]!));
    }

    [Fact]
    public void GltfTangentsFollowTheNodeMatrixAndFlipUnderAReflection()
    {
        // One triangle with tangent (1, 1, 0, +1) under a node scaled by (-2, 1, 1).
        var floats = new float[] { 0, 0, 0, 1, 0, 0, 0, 1, 0, 1, 1, 0, 1, 1, 1, 0, 1, 1, 1, 0, 1 };
        // 21 floats: three VEC3 positions in 36 bytes, then three VEC4 tangents in 48, 84 bytes in
        // all.
        var bytes = new byte[floats.Length * 4];
        Buffer.BlockCopy(floats, 0, bytes, 0, bytes.Length);
        // The buffer is embedded as a base64 data URI so TryRead needs no other file;
        // componentType 5126 is glTF's 32-bit float.
        string json = "{\"buffers\":[{\"byteLength\":84,\"uri\":\"data:application/octet-stream;base64," + Convert.ToBase64String(bytes) + "\"}],"
            + "\"bufferViews\":[{\"buffer\":0,\"byteLength\":36},{\"buffer\":0,\"byteOffset\":36,\"byteLength\":48}],"
            + "\"accessors\":[{\"bufferView\":0,\"componentType\":5126,\"count\":3,\"type\":\"VEC3\"},{\"bufferView\":1,\"componentType\":5126,\"count\":3,\"type\":\"VEC4\"}],"
            + "\"nodes\":[{\"mesh\":0,\"scale\":[-2,1,1]}],\"meshes\":[{\"primitives\":[{\"attributes\":{\"POSITION\":0,\"TANGENT\":1}}]}]}";

        Assert.True(Engine_GltfReader.TryRead(System.Text.Encoding.UTF8.GetBytes(json), out var model, out string error), error);
        float[] t = model.Primitives[0].Tangents;
        // The model matrix gives (-2, 1, 0) normalized; the inverse transpose would give (-0.5, 1, 0).
        Assert.Equal(-2 / MathF.Sqrt(5), t[0], 4);
        Assert.Equal(1 / MathF.Sqrt(5), t[1], 4);
        // The scale's determinant is -2, a reflection, so the handedness w flips from +1 to -1.
        Assert.Equal(-1f, t[3]);
    }

    [Fact]
    public void TransferWithOneWeightFindsTheSecondProbeFourRowsOn()
    {
        // One weight, two probes: each probe fills four constant rows, so probe 1 starts at row 4.
        var info = new MdlInfo { ShDescriptor = new uint[] { 2, 3, 2, 1, 1 }, ShProbeData = new float[48] };
        // 48 floats over two probes is 24 each, so index 24 opens probe 1.
        info.ShProbeData[24] = 7f; // probe 1, red, first coefficient
        info.MeshBuffers.Add(new MdlMeshBuffer { VertexCount = 1, VertexOffset = 0, FaceOffset = 20, IsEngineRigid = true });
        var data = new byte[24];
        BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(6), 0x4400); // half 4.0: the cluster's first row

        Assert.True(Engine_MdlTransfer.TryExpand(data, info, new[] { 0 }, out float[] red, out _, out _));
        // Row 4 divided by four rows per probe gives probe 1, so the vertex reads that probe's 7.
        Assert.Equal(7f, red[0]);
    }
}
