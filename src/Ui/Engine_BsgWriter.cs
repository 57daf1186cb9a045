/*
 * Serialises an Engine_BsgDocument to the layout Parse reads, then checks the output by parsing it
 * back and comparing field by field. TryWrite reports failure through its error string and empty
 * bytes, and Write turns a non-empty error into InvalidDataException. Emit sizes the buffer once
 * from the counts and walks one cursor through the header, extra section, nodes and assets. Each
 * node starts from its Raw bytes, so undecoded bytes come back unchanged. Same and its helpers
 * define exactly which fields and raw bytes must survive the round trip.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace Peldelix.Ui
{
    // Writes an 'AnarkBGF' document back to bytes and checks that the result parses to the same
    // document. No Godot types, so it runs anywhere.
    public static class Engine_BsgWriter
    {
        /// <summary>
        /// Throws when the emitted bytes fail to parse or parse to a different document.
        /// </summary>
        public static byte[] Write(Engine_BsgDocument doc)
        {
            TryWrite(doc, out var bytes, out var error);
            if (error.Length > 0) throw new InvalidDataException("bsg write: " + error);
            return bytes;
        }

        public static bool TryWrite(Engine_BsgDocument doc, out byte[] bytes, out string error)
        {
            bytes = Emit(doc);

            Engine_BsgDocument reparsed;
            try
            {
                // The exceptions caught are the ones Parse raises on bad data:
                // InvalidDataException from its checks, ArgumentOutOfRange or IndexOutOfRange from
                // short reads, and OverflowException from checked casts.
                reparsed = Engine_BsgDocument.Parse(bytes);
            }
            catch (Exception failure) when (failure is InvalidDataException or ArgumentOutOfRangeException or IndexOutOfRangeException or OverflowException)
            {
                error = "the written bytes do not parse: " + failure.Message;
                // Bytes that failed the check are replaced with an empty array, so callers never
                // receive them.
                bytes = Array.Empty<byte>();
                return false;
            }

            if (!Same(doc, reparsed, out var difference))
            {
                error = "the written bytes parse to a different document: " + difference;
                bytes = Array.Empty<byte>();
                return false;
            }

            error = string.Empty;
            return true;
        }

        static byte[] Emit(Engine_BsgDocument document)
        {
            var big = document.BigEndian;

            // The header is always 32 bytes. A shorter Header is zero-padded and a longer one cut,
            // and then the flag, magic and version are forced from the document's own fields.
            var header = new byte[Engine_BsgDocument.SectionsStart];
            Array.Copy(document.Header, header, Math.Min(document.Header.Length, header.Length));
            header[0] = (byte)(big ? 1 : 0);
            // Big-endian output carries the reversed magic, one of the two spellings Parse
            // accepts.
            Encoding.ASCII.GetBytes(big ? Engine_BsgDocument.MagicTextReversed : Engine_BsgDocument.MagicText, 0, 8, header, Engine_BsgDocument.MagicOffset);
            PutU32(header, Engine_BsgDocument.VersionOffset, (uint)document.Version, big);

            // The extra section's byte count covers the node and asset counts and the extra words.
            var extraBytes = 8 + 4 * document.MemoryExtra.Length;
            var nodesBytes = Engine_BsgDocument.SceneNodeSize * document.Nodes.Length;
            var assetsBytes = Engine_BsgDocument.AssetRecordSize * document.Assets.Length;

            // For example, 1 extra word, 2 nodes and 3 assets give 32 + 4 + 12 + 4 + 192 + 4 + 15
            // = 263 bytes.
            var result = new byte[header.Length + 4 + extraBytes + 4 + nodesBytes + 4 + assetsBytes];
            Array.Copy(header, result, header.Length);

            var p = header.Length;
            PutU32(result, p, (uint)extraBytes, big);
            p += 4;
            PutU32(result, p, (uint)document.Nodes.Length, big);
            p += 4;
            PutU32(result, p, (uint)document.Assets.Length, big);
            p += 4;

            foreach (var word in document.MemoryExtra)
            {
                PutU32(result, p, word, big);
                p += 4;
            }

            // Each section's byte count comes before its records, which is what Parse checks
            // against the counts written above.
            PutU32(result, p, (uint)nodesBytes, big);
            p += 4;
            foreach (var node in document.Nodes)
            {
                EmitNode(result, p, node, big);
                p += Engine_BsgDocument.SceneNodeSize;
            }

            PutU32(result, p, (uint)assetsBytes, big);
            p += 4;
            foreach (var asset in document.Assets)
            {
                PutU32(result, p, asset.ObjectId, big);
                result[p + 4] = asset.Type;
                p += Engine_BsgDocument.AssetRecordSize;
            }

            return result;
        }

        // Overlay the raw bytes captured off the file onto an emitted node, then write the modelled
        // fields over them.
        private static void EmitNode(byte[] d, int at, BsgSceneNode node, bool big)
        {
            // Raw is copied in only when it is exactly 96 bytes; otherwise the undecoded bytes
            // stay zero from the fresh buffer.
            if (node.Raw.Length == Engine_BsgDocument.SceneNodeSize)
                Array.Copy(node.Raw, 0, d, at, Engine_BsgDocument.SceneNodeSize);

            PutU32(d, at + 0, (uint)node.ParentIndex, big);
            PutU32(d, at + 4, node.ObjectId, big);
            d[at + 8] = node.NodeType;

            // Same order as Parse's offsets: nineteen floats from 12 to 87, position first and
            // opacity last.
            var floats = new[]
            {
                node.PositionX, node.PositionY, node.PositionZ,
                node.RotationX, node.RotationY, node.RotationZ,
                node.ScaleX, node.ScaleY, node.ScaleZ,
                node.PivotX, node.PivotY, node.PivotZ,
                node.MinX, node.MinY, node.MinZ,
                node.MaxX, node.MaxY, node.MaxZ,
                node.Opacity,
            };
            for (var i = 0; i < floats.Length; i++)
                PutU32(d, at + 12 + i * 4, BitConverter.SingleToUInt32Bits(floats[i]), big);

            d[at + 88] = node.LayerIndex;
            d[at + 89] = node.RotationOrder;
            d[at + 90] = node.Orientation;
            // Byte 95 is rewritten only when there is no raw copy or its truthiness disagrees with
            // ForceTranslucent. A raw value of 2 with ForceTranslucent true therefore stays 2.
            if (node.Raw.Length != Engine_BsgDocument.SceneNodeSize || (node.Raw[0x5F] != 0) != node.ForceTranslucent)
                d[at + 0x5F] = (byte)(node.ForceTranslucent ? 1 : 0);
        }

        // Field-by-field equality after a round trip, first difference reported.
        //
        // Floats are compared by their bit pattern rather than with '==', so NaN payloads and signed
        // zeros must survive too.
        public static bool Same(Engine_BsgDocument a, Engine_BsgDocument b, out string difference)
        {
            difference = string.Empty;

            // Checks run in this order and stop at the first mismatch, whose label is returned in
            // 'difference'.
            if (a.BigEndian != b.BigEndian) return Differs(out difference, "endian");
            if (a.Version != b.Version) return Differs(out difference, "version");

            // The header bytes outside the byte-order flag, magic and version are written back verbatim.
            if (!SameReservedHeader(a.Header, b.Header)) return Differs(out difference, "header reserved bytes");

            // Word-by-word comparison, so the lengths must match too.
            if (!a.MemoryExtra.AsSpan().SequenceEqual(b.MemoryExtra)) return Differs(out difference, "memory extra words");

            if (a.Nodes.Length != b.Nodes.Length) return Differs(out difference, $"node count {a.Nodes.Length} vs {b.Nodes.Length}");
            for (var i = 0; i < a.Nodes.Length; i++)
                if (!SameNode(a.Nodes[i], b.Nodes[i])) return Differs(out difference, $"node {i}");

            if (a.Assets.Length != b.Assets.Length) return Differs(out difference, "asset count");
            for (var i = 0; i < a.Assets.Length; i++)
            {
                if (a.Assets[i].ObjectId != b.Assets[i].ObjectId || a.Assets[i].Type != b.Assets[i].Type)
                    return Differs(out difference, $"asset {i}");
            }

            return true;
        }

        static bool SameNode(BsgSceneNode x, BsgSceneNode y)
        {
            // All the integer and byte fields must match before the floats are compared.
            if (x.ParentIndex != y.ParentIndex || x.ObjectId != y.ObjectId || x.NodeType != y.NodeType ||
                x.LayerIndex != y.LayerIndex || x.RotationOrder != y.RotationOrder || x.Orientation != y.Orientation ||
                x.ForceTranslucent != y.ForceTranslucent) return false;

            var fx = Floats(x);
            var fy = Floats(y);
            for (var i = 0; i < fx.Length; i++)
                if (BitConverter.SingleToUInt32Bits(fx[i]) != BitConverter.SingleToUInt32Bits(fy[i])) return false;

            // The unmodelled bytes of a node must survive as well.
            if (x.Raw.Length == Engine_BsgDocument.SceneNodeSize && y.Raw.Length == Engine_BsgDocument.SceneNodeSize)
            {
                // Bytes 9 to 11 sit between NodeType and the first float. The raw checks run only
                // when both copies are 96 bytes, so a node built in code without Raw skips them.
                for (var i = 9; i < 12; i++)
                    if (x.Raw[i] != y.Raw[i]) return false;

                // Bytes 91 to 94 sit between Orientation and the flag in byte 95, which is
                // compared through ForceTranslucent above.
                for (var i = 0x5B; i < 0x5F; i++)
                    if (x.Raw[i] != y.Raw[i]) return false;
            }

            return true;
        }

        /// <summary>
        /// Same order as EmitNode's array, so the indices line up with the written offsets.
        /// </summary>
        static float[] Floats(BsgSceneNode n) => new[]
        {
            n.PositionX, n.PositionY, n.PositionZ,
            n.RotationX, n.RotationY, n.RotationZ,
            n.ScaleX, n.ScaleY, n.ScaleZ,
            n.PivotX, n.PivotY, n.PivotZ,
            n.MinX, n.MinY, n.MinZ,
            n.MaxX, n.MaxY, n.MaxZ,
            n.Opacity,
        };

        static bool SameReservedHeader(byte[] a, byte[] b)
        {
            // The ranges leave out byte 0, the magic at 8 to 15 and the version at 16 to 19. A
            // missing byte counts as zero, so a short Header equals its zero-padded rewrite.
            foreach (var (from, to) in new[] { (1, 8), (20, 32) })
                for (var i = from; i < to; i++)
                {
                    var va = i < a.Length ? a[i] : (byte)0;
                    var vb = i < b.Length ? b[i] : (byte)0;
                    if (va != vb) return false;
                }

            return true;
        }

        /// <summary>
        /// Lets each check set the label and return false in one expression.
        /// </summary>
        static bool Differs(out string difference, string what)
        {
            difference = what;
            return false;
        }

        /// <summary>
        /// AsSpan throws when fewer than 4 bytes remain at 'at'; Emit's buffer is sized so that
        /// does not happen.
        /// </summary>
        static void PutU32(byte[] d, int at, uint v, bool big)
        {
            if (big) BinaryPrimitives.WriteUInt32BigEndian(d.AsSpan(at, 4), v);
            else BinaryPrimitives.WriteUInt32LittleEndian(d.AsSpan(at, 4), v);
        }
    }
}
