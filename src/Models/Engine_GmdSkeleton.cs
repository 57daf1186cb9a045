using System;
using System.Text;
using Godot;
using Peldelix.Core;

namespace Peldelix.Models;

/// <summary>A named socket on the mesh (port path, campfire).</summary>
public readonly record struct GmdAttachment(string Name, Transform3D Local, int Node);

/// <summary>
/// Skeleton read from a GMD PC container: nodes are an object tree (a node's
/// world transform is its parents' transforms composed with its own local),
/// and attachments are named sockets that carry their own transform and
/// parent node.
///
/// Resolution tries the trailing named attachment block first, then the
/// first node name match.
/// </summary>
public sealed partial class Engine_GmdSkeleton
{
    /// <summary>Node records are 44 bytes: quaternion xyzw + translation + scale + pad.</summary>
    public const int NodeTransformStride = 44;

    /// <summary>Generation limits: node/attachment counts accepted by the parser.</summary>
    public const int MaxNodes = 512;
    public const int MaxAttachments = 64;

    /// <summary>
    /// Basis columns: game +Y maps to Godot -Z and game +Z maps to Godot +Y, so game (0, 0, 1)
    /// becomes (0, 1, 0).
    /// </summary>
    public static readonly Basis ZUpToYUp = new(
        new Vector3(1, 0,  0),
        new Vector3(0, 0, -1),
        new Vector3(0, 1,  0));

    public string[]        Names       { get; }
    public uint[]          NodeHashes  { get; }
    public bool            NodesAreHashed { get; }
    public int[]           Parents     { get; }
    public Transform3D[]   Locals      { get; }
    public GmdAttachment[] Attachments { get; }
    public byte[]          HeaderBytes { get; }
    public Vector3[]       NodeScales  { get; }
    public float[]         NodePads    { get; }
    public byte[]          TrailingBytes { get; }

    public static string HashedNodeName(uint hash) => $"0x{hash:X8}";
    /// <summary>
    /// Gives "0x" followed by 8 uppercase hex digits of the name's CRC, the form hashed node names
    /// take.
    /// </summary>
    public static string HashedNodeName(string name) => HashedNodeName(Engine_MdlEngine47.Crc32Lh(name));

    private static readonly byte[] DefaultHeaderBytes = CreateDefaultHeaderBytes();
    private static readonly byte[] DefaultTrailingBytes = new byte[4];

    private static byte[] CreateDefaultHeaderBytes()
    {
        var bytes = new byte[44];
        Encoding.ASCII.GetBytes("GameMesh", 0, 8, bytes, 0);
        bytes[11] = 3;
        return bytes;
    }

    public static Engine_GmdSkeleton CreateForTesting(string[] names, int[] parents, Transform3D[] locals, GmdAttachment[] attachments)
    {
        // Hashes are filled even though these nodes are looked up by name, so NodeHashes always
        // matches Names in length.
        var hashes = new uint[names.Length];
        for (var i = 0; i < names.Length; i++)
        {
            hashes[i] = Engine_MdlEngine47.Crc32Lh(names[i]);
        }

        return new Engine_GmdSkeleton(names, parents, locals, attachments, hashes, false);
    }

    private Engine_GmdSkeleton(
        string[] names,
        int[] parents,
        Transform3D[] locals,
        GmdAttachment[] attachments,
        uint[] nodeHashes,
        bool nodesAreHashed,
        byte[] headerBytes = null,
        Vector3[] nodeScales = null,
        float[] nodePads = null,
        byte[] trailingBytes = null)
    {
        Names = names;
        Parents = parents;
        Locals = locals;
        Attachments = attachments;
        NodeHashes = nodeHashes;
        NodesAreHashed = nodesAreHashed;
        // Anything shorter than 12 bytes is replaced by the default header. Its byte 11 = 3 makes
        // the big-endian word at offset 8 read 3, which is what the hashed parser requires.
        HeaderBytes = headerBytes is { Length: >= 12 } ? headerBytes : (byte[])DefaultHeaderBytes.Clone();
        if (nodeScales is not null && nodeScales.Length == names.Length)
        {
            NodeScales = nodeScales;
        }
        else
        {
            // Missing or wrong-length scales default to one, and missing or wrong-length pads
            // default to zero.
            NodeScales = new Vector3[names.Length];
            for (var i = 0; i < NodeScales.Length; i++)
            {
                NodeScales[i] = Vector3.One;
            }
        }

        NodePads = nodePads is not null && nodePads.Length == names.Length ? nodePads : new float[names.Length];
        // With no trailing block, four zero bytes are used.
        TrailingBytes = trailingBytes ?? (byte[])DefaultTrailingBytes.Clone();
    }

    /// <param name="bytes">In-container GMD record.</param>
    public static Engine_GmdSkeleton TryParse(byte[] bytes)
        => TryParse(bytes, Engine_Title.Active);

    public static Engine_GmdSkeleton TryParse(byte[] bytes, Engine_Title title)
    {
        // Homeworld: Remastered GMD2 node/attachment wrappers (four-byte counts,
        // stride 8, hash-keyed names).
        if (title.HashedModelNodes)
            return TryParseHashed(bytes);

        // Needs the 44-byte header, the node count at 44-47 and at least one more word.
        if (bytes is null || bytes.Length < 48 + 4 ||
            Encoding.ASCII.GetString(bytes, 0, 8) != "GameMesh")
            return null;

        uint nodeCount = ReadU32(bytes, 44);
        if (nodeCount > MaxNodes) return null;
        var headerBytes = new byte[44];
        Array.Copy(bytes, 0, headerBytes, 0, 44);

        var names       = new string[nodeCount];
        var hashes      = new uint[nodeCount];
        var parents     = new int[nodeCount];
        int at = 48;
        for (uint i = 0; i < nodeCount; i++)
        {
            if (!TryReadStringZ(bytes, ref at, out names[i]) || at + 4 > bytes.Length)
                return null;
            hashes[i]  = Engine_MdlEngine47.Crc32Lh(names[i]);
            // A parent stored as FFFFFFFF becomes -1, which ends the chain in Compose.
            parents[i] = (int)ReadU32(bytes, at);
            at += 4;
        }

        var locals = new Transform3D[nodeCount];
        var nodeScales = new Vector3[nodeCount];
        var nodePads = new float[nodeCount];
        // With zero nodes no transform block is read.
        if (nodeCount != 0 && !TryReadTransforms(bytes, ref at, locals, nodeScales, nodePads))
            return null;

        var attachments = Array.Empty<GmdAttachment>();
        if (!TryFindAttachmentCount(bytes, at, out var attachCount, out int after))
        {
            int trailingFrom = at;
            // With zero nodes the transform count word was never consumed, so one zero word is
            // skipped for it. A zero attachment count is then skipped before the rest is kept as
            // trailing bytes.
            if (nodeCount == 0 && at + 4 <= bytes.Length && ReadU32(bytes, at) == 0)
                trailingFrom += 4;
            if (trailingFrom + 4 <= bytes.Length && ReadU32(bytes, trailingFrom) == 0)
                trailingFrom += 4;
            var trailing = trailingFrom <= bytes.Length ? bytes[trailingFrom..] : (byte[])DefaultTrailingBytes.Clone();
            return new Engine_GmdSkeleton(names, parents, locals, attachments, hashes, false, headerBytes, nodeScales, nodePads, trailing);
        }
        at = after;

        if (!TryReadAttachments(bytes, ref at, attachCount, out attachments))
            return null;
        var trailingBytes = at <= bytes.Length ? bytes[at..] : (byte[])DefaultTrailingBytes.Clone();
        return new Engine_GmdSkeleton(names, parents, locals, attachments, hashes, false, headerBytes, nodeScales, nodePads, trailingBytes);
    }

    /// <summary>GAME/GMD2: node and attachment wrappers carry 32-bit counts,
    /// node records are 8 bytes (name hash + parent), node names are the
    /// printed hashes, and the bytes after the attachments are kept as the
    /// trailing block.</summary>
    private static Engine_GmdSkeleton TryParseHashed(byte[] bytes)
    {
        if (bytes is null || bytes.Length < 13 + 4 ||
            Encoding.ASCII.GetString(bytes, 0, 8) != "GameMesh" ||
            ReadU32(bytes, 8) != 3)
            return null;
        // The header length is 13 plus 8 bytes per entry counted in byte 12. For example, a value
        // of 2 gives a 29-byte header.
        int at = 13 + bytes[12] * 8;
        if (at + 4 > bytes.Length) return null;
        var headerBytes = bytes[..at];

        uint nodeCount = ReadU32(bytes, at); at += 4;
        // Widened to ulong so a large count cannot overflow the bounds check.
        if (nodeCount > MaxNodes || (ulong)at + nodeCount * 8ul > (ulong)bytes.Length) return null;
        var names = new string[nodeCount];
        var hashes = new uint[nodeCount];
        var parents = new int[nodeCount];
        for (uint i = 0; i < nodeCount; i++)
        {
            hashes[i] = ReadU32(bytes, at);
            parents[i] = (int)ReadU32(bytes, at + 4);
            names[i] = HashedNodeName(hashes[i]);
            at += 8;
        }

        var locals = new Transform3D[nodeCount];
        var nodeScales = new Vector3[nodeCount];
        var nodePads = new float[nodeCount];
        if (!TryReadTransforms(bytes, ref at, locals, nodeScales, nodePads) || at + 4 > bytes.Length)
            return null;
        uint attachCount = ReadU32(bytes, at); at += 4;
        // The hashed layout stores the count directly, with no probing. More than 64 attachments
        // rejects the record.
        if (attachCount > MaxAttachments || !TryReadAttachments(bytes, ref at, attachCount, out var attachments))
            return null;

        return new Engine_GmdSkeleton(names, parents, locals, attachments, hashes, true,
            headerBytes, nodeScales, nodePads, bytes[at..]);
    }

    private static bool TryReadTransforms(
        byte[] bytes,
        ref int at,
        Transform3D[] locals,
        Vector3[] nodeScales,
        float[] nodePads)
    {
        if (at + 4 > bytes.Length) return false;
        uint count = ReadU32(bytes, at);
        at += 4;
        // The transform count must equal the node count, and all 44-byte records must fit before
        // any is read.
        if (count != locals.Length || (ulong)at + count * 44ul > (ulong)bytes.Length)
            return false;
        for (int i = 0; i < locals.Length; i++)
        {
            // Each record holds a quaternion at 0-15, a translation at 16-27, a scale at 28-39 and
            // a pad at 40-43. Scale and pad are kept separately and are never folded into locals.
            var basis = new Basis(ReadQuaternion(bytes, at));
            var game  = new Transform3D(basis, new Vector3(
                ReadF32(bytes, at + 16), ReadF32(bytes, at + 20), ReadF32(bytes, at + 24)));
            locals[i] = ToGodot(game);
            nodeScales[i] = new Vector3(
                ReadF32(bytes, at + 28),
                ReadF32(bytes, at + 32),
                ReadF32(bytes, at + 36));
            nodePads[i] = ReadF32(bytes, at + 40);
            at += NodeTransformStride;
        }

        return true;
    }

    private static bool TryReadAttachments(byte[] bytes, ref int at, uint count, out GmdAttachment[] attachments)
    {
        attachments = new GmdAttachment[count];
        for (uint i = 0; i < count; i++)
        {
            if (!TryReadStringZ(bytes, ref at, out string name) || at + 32 > bytes.Length)
                return false;
            var basis = new Basis(ReadQuaternion(bytes, at));
            var game = new Transform3D(
                basis,
                new Vector3(ReadF32(bytes, at + 16), ReadF32(bytes, at + 20), ReadF32(bytes, at + 24)));
            // After the nul-terminated name come 32 bytes: a quaternion (16), a translation (12)
            // and a parent node index (4).
            attachments[i] = new GmdAttachment(name, ToGodot(game), (int)ReadU32(bytes, at + 28));
            at += 32;
        }

        return true;
    }

    /// <summary>Trailing fixed-name socket first, otherwise the first GMD node/dummy name occurrence.</summary>
    public bool TryResolve(string dummy, out Transform3D local)
    {
        local = Transform3D.Identity;
        // An empty name never resolves. A null name throws on Length.
        if (dummy.Length == 0) return false;
        foreach (var att in Attachments)
            if (att.Name.Equals(dummy, StringComparison.OrdinalIgnoreCase))
            {
                local = att.Local;
                return true;
            }

        int n = FindNode(dummy);
        if (n < 0) return false;
        local = Compose(n);
        return true;
    }

    /// <summary>
    /// Like TryResolve, but reports the node the transform is relative to.
    /// `index` skips that many matching trailing attachment entries before
    /// one is used; otherwise the matching node is reported.
    /// </summary>
    public bool TryResolveNode(string dummy, int index, out int node)
        => TryResolveEntry(dummy, index, out node, out _);

    /// <summary>
    /// As TryResolveNode, plus the transform relative to that node: a trailing
    /// attachment entry's local relative to its parent node, or identity when
    /// a node itself matched.
    /// </summary>
    public bool TryResolveEntry(string dummy, int index, out int node, out Transform3D local)
    {
        node = -1;
        local = Transform3D.Identity;
        if (dummy.Length == 0) return false;
        int k = 0;
        foreach (var att in Attachments)
            if (att.Name.Equals(dummy, StringComparison.OrdinalIgnoreCase))
            {
                // index counts only entries whose name matches, so 0 takes the first match. If
                // fewer matches exist, the node lookup below is used instead.
                if (k++ < index) continue;
                node = att.Node;
                // Re-expresses the socket relative to its parent node by undoing that node's
                // composed transform. A parent outside the node range leaves Local as stored.
                local = node >= 0 && node < Locals.Length
                    ? Compose(node).AffineInverse() * att.Local
                    : att.Local;
                return true;
            }

        // A node match ignores index and reports identity as the local.
        int n = FindNode(dummy);
        if (n < 0) return false;
        node = n;
        return true;
    }

    /// <summary>
    /// Hashed skeletons compare the CRC of the requested name. Named ones compare
    /// case-insensitively.
    /// </summary>
    private int FindNode(string dummy) => NodesAreHashed
        ? Array.IndexOf(NodeHashes, Engine_MdlEngine47.Crc32Lh(dummy))
        : Array.FindIndex(Names, n =>
            n.Equals(dummy, StringComparison.OrdinalIgnoreCase));

    /// <summary>World-of-node transform within this skeleton's own frame.</summary>
    public Transform3D ComposeNode(int node) => Compose(node);

    /// <summary>World transform of an attachment (node transform x
    /// attachment local).</summary>
    public Transform3D ComposeAttachment(int attachmentIndex)
    {
        if (attachmentIndex < 0 || attachmentIndex >= Attachments.Length)
            return Transform3D.Identity;
        return ComposeAttachment(Attachments[attachmentIndex]);
    }

    public Transform3D ComposeAttachment(GmdAttachment att)
        => att.Node < 0 || att.Node >= Locals.Length
            ? att.Local
            : Compose(att.Node) * att.Local;

    private Transform3D Compose(int node)
    {
        var t = Transform3D.Identity;
        // Walks from the node up through Parents, prepending each parent's local, so the result is
        // root x ... x parent x node. It stops at a negative or out-of-range parent, and after 64
        // steps, so a parent cycle cannot loop forever.
        for (int i = node, guard = 0; i >= 0 && i < Locals.Length && guard < MaxAttachments; i = Parents[i], guard++)
            t = Locals[i] * t;
        return t;
    }

    /// <summary>Converts a game-space transform to Godot space.</summary>
    public static Transform3D ToGodotSpace(Transform3D game) => ToGodot(game);

    /// <summary>Game (Z-up) to Godot (Y-up): the basis conjugated by ZUpToYUp, the origin rotated
    /// by it.</summary>
    private static Transform3D ToGodot(Transform3D game) =>
        new(ZUpToYUp * game.Basis * ZUpToYUp.Inverse(), ZUpToYUp * game.Origin);

    /// <summary>The inverse of ToGodot: a Godot-space transform back to game space.</summary>
    public static Transform3D ToGameSpace(Transform3D godot) =>
        new(ZUpToYUp.Inverse() * godot.Basis * ZUpToYUp, ZUpToYUp.Inverse() * godot.Origin);

    /// <summary>Accept only a plausible socket record directly after the nodes,
    /// at up to three 4-byte offsets: count 1-64 followed by a printable first
    /// name byte (x1..x8 case).</summary>
    private static bool TryFindAttachmentCount(byte[] bytes, int from, out uint count, out int after)
    {
        count = 0;
        after = from;
        // Probes at from, from+4 and from+8. For example, 00 00 00 00 | 00 00 00 02 | 'p' is
        // accepted at from+4 with count 2, and after points at the 'p'.
        for (int skip = 0; skip <= 2; skip++)
        {
            int at = from + skip * 4;
            if (at + 5 > bytes.Length) return false;
            uint c = ReadU32(bytes, at);
            byte first = bytes[at + 4];
            if (c is >= 1 and <= 64 && first is >= 32 and < 127)
            {
                count = c;
                after = at + 4;
                return true;
            }
        }

        return false;
    }

    private static bool TryReadStringZ(byte[] bytes, ref int at, out string text)
    {
        text = string.Empty;
        int start = at;
        while (at < bytes.Length && bytes[at] != 0) at++;
        // Running off the end without a nul fails, and leaves at equal to bytes.Length.
        if (at >= bytes.Length) return false;
        text = Encoding.ASCII.GetString(bytes, start, at - start);
        at++;               // consume nul
        return true;
    }

    /// <summary>Normalize an authored quaternion; degenerate input (zero, NaN,
    /// infinite) falls back to identity.</summary>
    private static Quaternion ReadQuaternion(byte[] bytes, int at)
    {
        var q = new Quaternion(ReadF32(bytes, at), ReadF32(bytes, at + 4),
            ReadF32(bytes, at + 8), ReadF32(bytes, at + 12));
        float lengthSquared = q.LengthSquared();
        // A squared length at or below 1e-4 (length 0.01) counts as degenerate.
        return float.IsFinite(lengthSquared) && lengthSquared > 1e-4f
            ? q.Normalized()
            : Quaternion.Identity;
    }

    private static float ReadF32(byte[] bytes, int at)
        => BitConverter.Int32BitsToSingle((int)ReadU32(bytes, at));

    /// <summary>
    /// Big-endian: bytes 00 00 00 03 read as 3. Every count, parent index and float in both layouts
    /// goes through this.
    /// </summary>
    private static uint ReadU32(byte[] bytes, int at)
        => (uint)bytes[at] << 24 | (uint)bytes[at + 1] << 16
           | (uint)bytes[at + 2] << 8 | bytes[at + 3];
}
