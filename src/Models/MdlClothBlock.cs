/*
 * Holds one cloth simulation record of a model: counts of simulated vertices, triangles, indices,
 * edges and collision shapes, the begin and end of the simulated range, and int offsets that
 * locate each data array. SimParams starts as six zeros, separately for each instance.
 */
namespace Peldelix.Models
{
    public sealed class MdlClothBlock
    {
        /// <summary>
        /// Byte size of one sphere, plane, capsule, box or weld record, so a count times its size
        /// gives that array's length; for example, three capsules at 56 bytes span 168 bytes.
        /// </summary>
        public const int SphereRecordSize = 32;
        public const int PlaneRecordSize = 52;
        public const int CapsuleRecordSize = 56;
        public const int BoxRecordSize = 148;
        public const int WeldRecordSize = 8;

        public uint RecordIndex { get; set; }
        public uint MeshIndex { get; set; }
        public int BlockOffset { get; set; }
        public int BlockSize { get; set; }
        public uint Unknown16 { get; set; }
        public uint SimVertexCount { get; set; }
        public int SimBegin { get; set; }
        public int SimEnd { get; set; }
        public uint TriangleCount { get; set; }
        public uint IndexCount { get; set; }
        public uint EdgeCount { get; set; }
        public uint BonesPerVertex { get; set; }
        public uint SphereCount { get; set; }
        public uint PlaneCount { get; set; }
        public uint CapsuleCount { get; set; }
        public uint BoxCount { get; set; }
        public uint WeldCount { get; set; }
        public byte FollowByte0 { get; set; }
        public byte FollowByte1 { get; set; }
        public bool RetainsPerStep { get; set; }
        public int RestPosOffset { get; set; }
        public int UvOffset { get; set; }
        public int StreamOneOffset { get; set; }
        public int TangentWOffset { get; set; }
        public int PositionWOffset { get; set; }
        public int IndexListOffset { get; set; }
        public int BoneIdOffset { get; set; }
        public int WeightOffset { get; set; }
        public int FlagOffset { get; set; }
        public int EdgePairOffset { get; set; }
        public int EdgeParamOffset { get; set; }
        public int SphereOffset { get; set; }
        public int PlaneOffset { get; set; }
        public int CapsuleOffset { get; set; }
        public int BoxOffset { get; set; }
        public int WeldOffset { get; set; }
        public int RawVertexOffset { get; set; }
        public uint BoneVertexCount { get; set; }
        public float[] SimParams { get; set; } = new float[6];
    }
}
