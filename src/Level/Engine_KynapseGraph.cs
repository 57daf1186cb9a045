/*
 * Reads a level's navigation-graph file from a byte buffer and turns it into a hidden Godot line
 * mesh. Build finds the file through TryReadPdl, decodes it with TryParse into a KynapseGraphData
 * of vertices and index-pair edges, and draws one line segment per edge. TryParse walks the buffer
 * with a single running offset: header, fixed-size vertex records, optional per-zone arrays chosen
 * by flag bits, then an optional edge section. Every early exit leaves a usable empty graph and an
 * error text.
 */
using Godot;
using Peldelix.Core;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;

namespace Peldelix.Level;

/// <summary>
/// Kynapse navigation graph loader + visual overlay generator.
/// 
/// Loads PDL files (Kynogon PathData) and converts them into a Godot mesh showing
/// the navigation graph as colored lines. Each level has a `.pdl` file paralleling
/// its `.gdb`. The overlay node is named "KynapseNavGraph".
/// </summary>
public sealed class KynapseGraphData
{
    public uint Version { get; init; }
    public uint Flags { get; init; }
    /// <summary>
    /// Positions are already converted to Godot's Y-up axes; each index lines up with the same
    /// index in VertexTags.
    /// </summary>
    public Vector3[] Vertices { get; init; } = Array.Empty<Vector3>();
    public uint[] VertexTags { get; init; } = Array.Empty<uint>();
    /// <summary>
    /// Each pair holds two distinct indices, both below Vertices.Length, so Build can index
    /// Vertices without checks.
    /// </summary>
    public (uint A, uint B)[] Edges { get; init; } = Array.Empty<(uint, uint)>();
}

public static class Engine_KynapseGraph
{
    public const string NodeName = "KynapseNavGraph";
    public const string MagicHeader = "Kynogon Spatial graph";

    /// <summary>Parse a PDL buffer into vertices + edges. Returns false on
    /// malformed input; never throws.</summary>
    public static bool TryParse(byte[] pdlBytes, out KynapseGraphData graph, out string error)
    {
        // Both out values are set first, so every failure return below still hands back a non-null
        // empty graph and a string.
        graph = new KynapseGraphData();
        error = string.Empty;

        // 48 bytes covers the worst case of the fixed header: the magic, the version, the extra
        // version-3 bytes and the 20-byte field block.
        if (pdlBytes == null || pdlBytes.Length < 48)
        {
            error = "PDL buffer is null or too short.";
            return false;
        }

        var span = pdlBytes.AsSpan();
        var magic = Encoding.ASCII.GetString(span.Slice(0, MagicHeader.Length));
        if (!string.Equals(magic, MagicHeader, StringComparison.Ordinal))
        {
            error = $"Invalid PDL magic header: '{magic}'.";
            return false;
        }

        // Offsets worked: the version sits right after the magic at 21; the field block starts at
        // 25 for version 2 and at 36 for version 3.
        int off = MagicHeader.Length;
        uint version = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(off, 4));
        off += 4;
        if (version == 3u)
        {
            // Version 3 has 11 more header bytes; these are skipped unread.
            off += 11;
        }
        else if (version != 2u)
        {
            error = $"Unsupported PDL version {version}.";
            return false;
        }

        if (off + 20 > span.Length)
        {
            error = "Truncated PDL header.";
            return false;
        }

        uint flags = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(off, 4));
        // Within the 20-byte block, flags is at +0, zoneCount at +12 and vertexCount at +16; bytes
        // +4 to +11 are not read.
        uint zoneCount = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(off + 12, 4));
        uint vertexCount = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(off + 16, 4));
        off += 20;

        if (vertexCount > 500_000 || zoneCount > 500_000)
        {
            error = $"Unreasonable PDL vertex count ({vertexCount}/{zoneCount}).";
            return false;
        }

        // The 20L keeps the product in 64 bits; for example 1,000 vertices need 20,000 bytes after
        // the header.
        long expectedVtxBytes = vertexCount * 20L;
        if (off + expectedVtxBytes > span.Length)
        {
            error = "Truncated PDL vertex array.";
            return false;
        }

        // Vertex layout (20 bytes): 4 unread bytes, float x, y, z, uint tag
        var vertices = new Vector3[vertexCount];
        var tags = new uint[vertexCount];
        for (int i = 0; i < (int)vertexCount; i++)
        {
            float x = BinaryPrimitives.ReadSingleLittleEndian(span.Slice(off + 4, 4));
            float y = BinaryPrimitives.ReadSingleLittleEndian(span.Slice(off + 8, 4));
            float z = BinaryPrimitives.ReadSingleLittleEndian(span.Slice(off + 12, 4));
            uint tag = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(off + 16, 4));
            // Convert Z-up to Godot Y-up
            vertices[i] = new Vector3(x, z, y);
            tags[i] = tag;
            off += 20;
        }

        // Skip optional region data
        if ((flags & StandardPDL_FLAG_Regions) != 0) off += 4 * (int)zoneCount;
        if ((flags & StandardPDL_FLAG_IndexMask) != 0) off += 4 * (int)zoneCount;
        if ((flags & StandardPDL_FLAG_CurvatureMask) != 0) off += 4 * (int)zoneCount;

        var edges = Array.Empty<(uint, uint)>();
        // The edge section is optional; when it is absent, parsing still succeeds with no edges,
        // and Build then returns null.
        if (off + 12 <= span.Length)
        {
            // The 12-byte edge header has an unread first value, then outerCount and innerCount.
            uint outerCount = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(off + 4, 4));
            uint innerCount = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(off + 8, 4));
            off += 12;
            long outerOffset = outerCount * 8L;
            long innerOffset = innerCount * 8L;
            if (innerCount <= 1_000_000 && outerCount <= 1_000_000
                && off + outerOffset + innerOffset <= span.Length)
            {
                // The outerCount eight-byte records are skipped; two parallel arrays of innerCount
                // values follow, the first giving each edge's start and the second its end.
                off += (int)outerOffset;
                var outerVals = span.Slice(off, (int)innerCount * 4);
                var innerVals = span.Slice(off + (int)innerCount * 4, (int)innerCount * 4);
                var list = new List<(uint, uint)>((int)innerCount);
                for (int i = 0; i < (int)innerCount; i++)
                {
                    uint a = BinaryPrimitives.ReadUInt32LittleEndian(outerVals.Slice(i * 4, 4));
                    uint b = BinaryPrimitives.ReadUInt32LittleEndian(innerVals.Slice(i * 4, 4));
                    // Edges with an index past the vertex array, or whose ends are the same
                    // vertex, are dropped.
                    if (a < vertexCount && b < vertexCount && a != b)
                        list.Add((a, b));
                }
                edges = list.ToArray();
            }
        }

        graph = new KynapseGraphData
        {
            Version = version,
            Flags = flags,
            Vertices = vertices,
            VertexTags = tags,
            Edges = edges,
        };
        return true;
    }

    /// <summary>Build a child mesh instance holding nav-graph line geometry.
    /// Returns null if no PDL file is found for this level.</summary>
    public static MeshInstance3D? Build(LevelEntry level, Func<string, byte[]> read, string gdbPath)
    {
        // Locate PDL next to the GDB under pathdata/<gdb-name-without-ext>.pdl
        var pdlBytes = TryReadPdl(level, read, gdbPath, out string pdlPath);
        if (pdlBytes == null)
            return null;

        // Parse errors are discarded here, so a bad file gives the same null result as a missing
        // one.
        if (!TryParse(pdlBytes, out var graph, out _))
            return null;

        if (graph.Vertices.Length == 0 || graph.Edges.Length == 0)
            return null;

        // Line-list geometry, lifted slightly above the graph.
        var points = new Vector3[graph.Edges.Length * 2];
        var yOffset = new Vector3(0, 0.12f, 0);
        for (int i = 0; i < graph.Edges.Length; i++)
        {
            var (a, b) = graph.Edges[i];
            points[i * 2]     = graph.Vertices[(int)a] + yOffset;
            points[i * 2 + 1] = graph.Vertices[(int)b] + yOffset;
        }

        var arrays = new Godot.Collections.Array();
        // Sizing the array to Max fills every surface slot; only the vertex slot is then set.
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = points;

        var mesh = new ArrayMesh();
        Engine_ArrayMeshes.AddSurface(mesh, Mesh.PrimitiveType.Lines, arrays);

        var mat = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.18f, 0.92f, 0.78f, 0.8f), // cyan-green
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
        };

        // The node starts hidden, so the overlay stays invisible until something sets Visible.
        var node = new MeshInstance3D
        {
            Name = NodeName,
            Mesh = mesh,
            MaterialOverride = mat,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            GIMode = GeometryInstance3D.GIModeEnum.Disabled,
            Visible = false, // off by default
        };

        // The metadata keeps the source path and counts on the node for later inspection.
        node.SetMeta("peldelix_pdl_path", pdlPath);
        node.SetMeta("peldelix_pdl_vertices", graph.Vertices.Length);
        node.SetMeta("peldelix_pdl_edges", graph.Edges.Length);
        return node;
    }

    /// <summary>
    /// Tries fixed locations derived from the GDB path and the level entry, and returns the first
    /// non-empty read together with its path.
    /// </summary>
    private static byte[]? TryReadPdl(LevelEntry level, Func<string, byte[]> read, string gdbPath, out string pdlPath)
    {
        // Backslashes become forward slashes, so both separator styles split the same way; for
        // example "levels\a\b.gdb" gives dir "levels/a" and name "b".
        var clean = gdbPath.Replace('\\', '/');
        var lastSlash = clean.LastIndexOf('/');
        var dir = lastSlash >= 0 ? clean[..lastSlash] : string.Empty;
        var fileName = lastSlash >= 0 ? clean[(lastSlash + 1)..] : clean;

        // gdb name -> pdl name: strip ".gdb" and add ".pdl"
        if (fileName.EndsWith(".gdb", StringComparison.OrdinalIgnoreCase))
            fileName = fileName[..^4];

        // The order sets priority: a path beside the GDB beats the same path under "data/", and
        // both beat the paths built from LevelPath.
        string[] candidates =
        [
            $"{dir}/pathdata/{fileName}.pdl",
            $"data/{dir}/pathdata/{fileName}.pdl",
            $"worlds/albion/{level.LevelPath}/{fileName}/pathdata/{fileName}.pdl",
            $"data/worlds/albion/{level.LevelPath}/{fileName}/pathdata/{fileName}.pdl",
        ];

        foreach (var candidate in candidates)
        {
            var data = read(candidate);
            // A null or zero-length read counts as not found, and the next candidate is tried.
            if (data != null && data.Length > 0)
            {
                pdlPath = candidate;
                return data;
            }
        }
        // When nothing matches, pdlPath is empty and Build returns null.
        pdlPath = string.Empty;
        return null;
    }

    // Region-array presence flag bits
    private const uint StandardPDL_FLAG_Regions = 0x1u;
    /// <summary>
    /// The bits are tested in the order 0x1, 0x10, 0x08 in TryParse, but the skips only add up, so
    /// that order does not change the final offset.
    /// </summary>
    private const uint StandardPDL_FLAG_IndexMask = 0x10u; // 1 << 4
    private const uint StandardPDL_FLAG_CurvatureMask = 0x08u; // 1 << 3
}
