using System;
using System.Buffers.Binary;
using System.IO;

namespace Peldelix.Lighting;

/// <summary>
/// The cached AO file as written: the 48-byte header, the placement table, the prop bytes and
/// the terrain texels, the layout TryDeserialize reads.
/// </summary>
public static partial class Engine_LevelAmbientOcclusion
{
    /// <summary>
    /// Writes the container in the file layout: magic, version, the counts and the terrain size,
    /// the terrain rect and height range, then 12 bytes per placement (key, offset), the prop
    /// bytes and exactly width * height terrain texels (a short array is padded with zeros).
    /// </summary>
    private static void WriteToStream(Stream stream, StaticAoContainer container)
    {
        int tw = Math.Max(0, container.TerrainWidth);
        int th = Math.Max(0, container.TerrainHeight);
        Span<byte> header = stackalloc byte[48];
        BinaryPrimitives.WriteUInt32LittleEndian(header[0..4], Magic);
        BinaryPrimitives.WriteUInt32LittleEndian(header[4..8], Version);
        BinaryPrimitives.WriteInt32LittleEndian(header[8..12], container.PlacementOffsets.Count);
        BinaryPrimitives.WriteInt32LittleEndian(header[12..16], container.PropAoBytes.Length);
        BinaryPrimitives.WriteInt32LittleEndian(header[16..20], tw);
        BinaryPrimitives.WriteInt32LittleEndian(header[20..24], th);
        BinaryPrimitives.WriteSingleLittleEndian(header[24..28], container.TerrainWorldRect.X);
        BinaryPrimitives.WriteSingleLittleEndian(header[28..32], container.TerrainWorldRect.Y);
        BinaryPrimitives.WriteSingleLittleEndian(header[32..36], container.TerrainWorldRect.Z);
        BinaryPrimitives.WriteSingleLittleEndian(header[36..40], container.TerrainWorldRect.W);
        BinaryPrimitives.WriteSingleLittleEndian(header[40..44], container.TerrainMinHeight);
        BinaryPrimitives.WriteSingleLittleEndian(header[44..48], container.TerrainMaxHeight);
        stream.Write(header);
        Span<byte> entry = stackalloc byte[12];
        foreach (var (key, offset) in container.PlacementOffsets)
        {
            BinaryPrimitives.WriteUInt64LittleEndian(entry[0..8], key);
            BinaryPrimitives.WriteInt32LittleEndian(entry[8..12], offset);
            stream.Write(entry);
        }
        stream.Write(container.PropAoBytes);
        int terrainBytes = tw * th * BytesPerGroundAoTexel;
        int stated = Math.Min(terrainBytes, container.TerrainAoBytes.Length);
        stream.Write(container.TerrainAoBytes, 0, stated);
        if (stated < terrainBytes) stream.Write(new byte[terrainBytes - stated]);
    }

    /// <summary>
    /// A cached AO file is valid when its header is this format and version, the file holds every
    /// byte the header states, and its terrain bake is not below the resolution asked for (see
    /// ShouldRebakeForDimensions).
    /// </summary>
    public static bool IsFileValid(string path, int expectedResolution, bool forceRebuild)
    {
        try
        {
            if (!File.Exists(path)) return false;
            using var file = File.OpenRead(path);
            Span<byte> header = stackalloc byte[48];
            if (file.Read(header) < header.Length) return false;
            if (BinaryPrimitives.ReadUInt32LittleEndian(header[0..4]) != Magic
                || BinaryPrimitives.ReadUInt32LittleEndian(header[4..8]) != Version)
                return false;
            int placements = BinaryPrimitives.ReadInt32LittleEndian(header[8..12]);
            int propBytes = BinaryPrimitives.ReadInt32LittleEndian(header[12..16]);
            int w = BinaryPrimitives.ReadInt32LittleEndian(header[16..20]);
            int h = BinaryPrimitives.ReadInt32LittleEndian(header[20..24]);
            if (placements < 0 || propBytes < 0 || w < 0 || h < 0) return false;
            long required = 48L + placements * 12L + propBytes + (long)w * h * BytesPerGroundAoTexel;
            if (file.Length < required) return false;
            float invSpanX = BinaryPrimitives.ReadSingleLittleEndian(header[32..36]);
            float invSpanZ = BinaryPrimitives.ReadSingleLittleEndian(header[36..40]);
            return !ShouldRebakeForDimensions(w, h, invSpanX, invSpanZ, expectedResolution, forceRebuild);
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }
}
