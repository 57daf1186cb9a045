/*
 * Holds one fur record: its record index, base and fur material numbers, a count and a data
 * offset.
 */
namespace Peldelix.Models
{
    public sealed class MdlFurBlock
    {
        public uint RecordIndex { get; set; }
        public uint BaseMaterial { get; set; }
        public uint FurMaterial { get; set; }
        public uint Count { get; set; }
        public int DataOffset { get; set; }
    }
}
