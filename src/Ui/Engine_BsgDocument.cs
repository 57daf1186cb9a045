/*
 * Reads the container into a document of public fields. Parse picks the byte order once from byte
 * 0 and passes it to every read helper. It then walks one cursor through the sections, checking
 * the magic, version 2, each section's byte count against its record count and that no bytes
 * trail. Any mismatch throws InvalidDataException. A short file throws from span slicing or
 * indexing, and a count above int.MaxValue throws from a checked cast. Each node keeps its raw 96
 * bytes next to the decoded fields, so bytes that are not decoded can be written back.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace Peldelix.Ui
{
    // The 'AnarkBGF' model container.
    //
    // Byte 0 selects the byte order ('1' big-endian), the magic sits at 8 (reversed in big-endian
    // files), the version at 16. From 32 follow the extra section's byte count, the node and asset
    // counts and the extra words, then the 96-byte scene nodes and the 5-byte asset records, each
    // section preceded by its byte count. Nothing may trail the asset records.
    public sealed class Engine_BsgDocument
    {
        /// <summary>
        /// Set from byte 0 by Parse; every multi-byte field in the container is read and written in
        /// this order.
        /// </summary>
        public bool BigEndian;
        public int Version;
        /// <summary>
        /// The first 32 bytes as read, including the flag, magic and version, so the reserved bytes
        /// between them can be copied back out.
        /// </summary>
        public byte[] Header = new byte[SectionsStart];
        /// <summary>
        /// The words left in the extra section after the node and asset counts.
        /// </summary>
        public uint[] MemoryExtra = Array.Empty<uint>();
        public BsgSceneNode[] Nodes = Array.Empty<BsgSceneNode>();
        public BsgAsset[] Assets = Array.Empty<BsgAsset>();

        public const string MagicText = "AnarkBGF";
        public const string MagicTextReversed = "FGBkranA";
        public const int MagicOffset = 8;
        public const int VersionOffset = 16;
        public const int SectionsStart = 32;
        public const int SceneNodeSize = 96;
        public const int AssetRecordSize = 5; // 'u32 object_id + u8 type'

        public static Engine_BsgDocument Load(string path) => Parse(File.ReadAllBytes(path));

        public static Engine_BsgDocument Parse(byte[] d)
        {
            // Any value other than 1 in byte 0 selects little-endian.
            var document = new Engine_BsgDocument { BigEndian = d[0] == 1 };

            // Either spelling is accepted whatever the byte-order flag says.
            var magic = Encoding.ASCII.GetString(d, MagicOffset, 8);
            if (magic != MagicText && magic != MagicTextReversed)
                throw new InvalidDataException($"bsg: bad magic '{magic}', expected {MagicText} or {MagicTextReversed}");

            var p = VersionOffset;
            // The checked cast makes a value above int.MaxValue throw OverflowException instead of
            // turning negative.
            document.Version = checked((int)ReadU32(d, ref p, document.BigEndian));
            if (document.Version != 2)
                throw new InvalidDataException($"bsg: unsupported version {document.Version}");

            document.Header = d[..SectionsStart];

            p = SectionsStart;
            // The count starts after its own field, at offset 36, so it spans the two counts and
            // the extra words.
            var extraBytes = checked((int)ReadU32(d, ref p, document.BigEndian));
            var nextSection = p + extraBytes;

            var nodeCount = checked((int)ReadU32(d, ref p, document.BigEndian));
            var assetCount = checked((int)ReadU32(d, ref p, document.BigEndian));

            // Only whole words after the two counts are read; for example, extraBytes 16 gives
            // nextSection 52 and p 44, so (52 - 44) / 4 = 2 words. A count below 8 gives none.
            document.MemoryExtra = new uint[Math.Max(0, (nextSection - p) / 4)];
            for (var i = 0; i < document.MemoryExtra.Length; i++)
                document.MemoryExtra[i] = ReadU32(d, ref p, document.BigEndian);

            // Jumping to the section end skips any remainder that was not a whole word.
            p = nextSection;
            var nodeBytes = checked((int)ReadU32(d, ref p, document.BigEndian));
            if (nodeBytes != nodeCount * SceneNodeSize)
                throw new InvalidDataException($"bsg: scene graph is {nodeBytes} bytes, expected {nodeCount} x {SceneNodeSize}");

            document.Nodes = new BsgSceneNode[nodeCount];
            for (var i = 0; i < nodeCount; i++)
            {
                // Within a node, bytes 9 to 11 and 91 to 94 are not decoded and exist only in Raw.
                var at = p + i * SceneNodeSize;
                var big = document.BigEndian;
                var node = new BsgSceneNode
                {
                    ParentIndex = (int)ReadU32At(d, at, big),
                    ObjectId = ReadU32At(d, at + 4, big),
                    NodeType = d[at + 8],
                    PositionX = ReadF32At(d, at + 12, big),
                    PositionY = ReadF32At(d, at + 16, big),
                    PositionZ = ReadF32At(d, at + 20, big),
                    RotationX = ReadF32At(d, at + 24, big),
                    RotationY = ReadF32At(d, at + 28, big),
                    RotationZ = ReadF32At(d, at + 32, big),
                    ScaleX = ReadF32At(d, at + 36, big),
                    ScaleY = ReadF32At(d, at + 40, big),
                    ScaleZ = ReadF32At(d, at + 44, big),
                    PivotX = ReadF32At(d, at + 48, big),
                    PivotY = ReadF32At(d, at + 52, big),
                    PivotZ = ReadF32At(d, at + 56, big),
                    MinX = ReadF32At(d, at + 60, big),
                    MinY = ReadF32At(d, at + 64, big),
                    MinZ = ReadF32At(d, at + 68, big),
                    MaxX = ReadF32At(d, at + 72, big),
                    MaxY = ReadF32At(d, at + 76, big),
                    MaxZ = ReadF32At(d, at + 80, big),
                    Opacity = ReadF32At(d, at + 84, big),
                    LayerIndex = d[at + 88],
                    RotationOrder = d[at + 89],
                    Orientation = d[at + 90],
                    ForceTranslucent = d[at + 95] != 0,
                    Raw = d[at..(at + SceneNodeSize)],
                };
                document.Nodes[i] = node;
            }

            // nodeBytes already equals nodeCount times 96 here, so this lands on the asset
            // section's byte count.
            p += nodeBytes;
            var assetBytes = checked((int)ReadU32(d, ref p, document.BigEndian));
            if (assetBytes != assetCount * AssetRecordSize)
                throw new InvalidDataException($"bsg: asset section is {assetBytes} bytes, expected {assetCount} x {AssetRecordSize}");

            document.Assets = new BsgAsset[assetCount];
            for (var i = 0; i < assetCount; i++)
            {
                var at = p + i * AssetRecordSize;
                // Each record is a 4-byte object id followed by a one-byte type.
                document.Assets[i] = new BsgAsset(ReadU32At(d, at, document.BigEndian), d[at + 4]);
            }
            p += assetBytes;

            // Every byte must be consumed; any surplus, even padding, rejects the file.
            if (p != d.Length)
                throw new InvalidDataException($"bsg: {d.Length - p} trailing bytes, expected 0");

            return document;
        }

        /// <summary>
        /// Reads at the cursor and moves it on by 4; ReadU32At leaves positioning to its caller.
        /// </summary>
        static uint ReadU32(byte[] d, ref int p, bool be)
        {
            var value = ReadU32At(d, p, be);
            p += 4;
            return value;
        }

        /// <summary>
        /// AsSpan(p, 4) throws ArgumentOutOfRangeException when fewer than 4 bytes remain, which is
        /// how a truncated file fails.
        /// </summary>
        static uint ReadU32At(byte[] d, int p, bool be) =>
            be ? BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(p, 4)) : BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(p, 4));

        static float ReadF32At(byte[] d, int p, bool be) =>
            be ? BinaryPrimitives.ReadSingleBigEndian(d.AsSpan(p, 4)) : BinaryPrimitives.ReadSingleLittleEndian(d.AsSpan(p, 4));
    }

    /// <summary>
    /// One 96-byte scene record. Parse overwrites every field, so the scale and opacity defaults of
    /// 1 only apply to nodes built in code.
    /// </summary>
    public sealed class BsgSceneNode
    {
        public int ParentIndex;
        public uint ObjectId;
        public byte NodeType;

        public float PositionX, PositionY, PositionZ;
        public float RotationX, RotationY, RotationZ;
        public float ScaleX = 1, ScaleY = 1, ScaleZ = 1;
        public float PivotX, PivotY, PivotZ;

        // An empty box is inverted, its maximum below its minimum.
        public float MinX, MinY, MinZ;
        public float MaxX, MaxY, MaxZ;
        /// <summary>
        /// Only the X extents are tested.
        /// </summary>
        public bool IsEmptyBounds => MaxX < MinX;

        public float Opacity = 1;
        public byte LayerIndex;
        public byte RotationOrder;
        public byte Orientation;
        public bool ForceTranslucent;

        /// <summary>
        /// The node's 96 bytes as read. It stays empty for a node built in code, and the writer
        /// then leaves its undecoded bytes zero.
        /// </summary>
        public byte[] Raw = Array.Empty<byte>();
    }

    // A record in the container's trailing asset list.
    public readonly struct BsgAsset
    {
        public readonly uint ObjectId;
        public readonly byte Type;

        public BsgAsset(uint objectId, byte type)
        {
            ObjectId = objectId;
            Type = type;
        }
    }
}
