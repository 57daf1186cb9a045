/*
 * Reads a tagged, versioned big-endian lightmap container into keyed dictionaries of terrain
 * blobs, object blobs, vertex bakes, u32 arrays and 48-byte blocks. Streamed files are handed to a
 * separate decoder first. One BeReader moves through the sections in a fixed order, and version
 * checks decide whether the changelist word and the block-48 section are present. BeReader also
 * supplies the bounds-checked big-endian primitives used by the light-probe decoders. Each of its
 * reads returns false instead of throwing when the data runs out.
 */
using System;

namespace Peldelix.Lighting
{
    /// <summary>
    /// Decodes the <c>LightmapFile</c> binary container of per-map baked samples.
    ///
    /// Every field is BIG-ENDIAN; blobs are copied as stored. Layout: ASCII tag "LightmapFile",
    /// u32 version (10..12), u32 built changelist (version ≥12 only), u32 terrain count then
    /// {u64 cell key, u32 samples X, Y, u32 blob length, blob}, u32 object-bake count then per
    /// entry {u8 is-object-lightmap, u64 key, then either u32 blob length + blob or u32 count +
    /// u32 values}, u32 array count then {u64 key, u32 count, u32 values}, and (version ≥11)
    /// u32 block-48 count then {u64 key, 48 bytes}.
    /// </summary>
    public static class Engine_LightmapFile
    {
        /// <summary>Container tag at the start of the file.</summary>
        public const string Magic = "LightmapFile";

        public const uint MinVersion = 10;
        public const uint MaxVersion = 12;

        public static bool TryParse(byte[] bytes, out LightmapContainer container, out string error)
        {
            // Streamed files are detected and decoded elsewhere, so the tag check below applies
            // only to the non-streamed layout.
            if (Engine_StreamedLightmapFile.IsStreamed(bytes))
                return Engine_StreamedLightmapFile.TryParse(bytes, out container, out error);
            container = new LightmapContainer();
            error = string.Empty;
            var r = new BeReader(bytes);
            // The tag is compared byte by byte against the ASCII codes of the constant, with no
            // length prefix or terminator.
            if (!r.MatchAscii(Magic)) { error = "magic mismatch (expected \"LightmapFile\")"; return false; }
            if (!r.U32(out uint version) || version < MinVersion || version > MaxVersion)
            {
                error = $"unsupported version (accepts {MinVersion}..{MaxVersion})";
                return false;
            }
            container.Version = version;
            container.BuiltChangelist = 0;
            // Version 12 adds the changelist word; for versions 10 and 11 it stays 0.
            if (version >= 12)
            {
                if (!r.U32(out uint built)) { error = "truncated reading built changelist"; return false; }
                container.BuiltChangelist = built;
            }
            if (!r.U32(out uint terrainCount)) { error = "truncated reading terrain-lightmap count"; return false; }
            for (uint i = 0; i < terrainCount; i++)
            {
                if (!r.U64(out ulong key) || !r.U32(out uint x) || !r.U32(out uint y) ||
                    !r.U32(out uint len) || !r.Bytes(len, out byte[] blob))
                { error = $"truncated terrain lightmap {i}"; return false; }
                // Entries are stored through the indexer, so a repeated key keeps the last entry
                // read.
                container.TerrainLightmapBlobs[key] = new TerrainLightmap { SamplesX = x, SamplesY = y, Blob = blob };
            }
            if (!r.U32(out uint bakeCount)) { error = "truncated reading object-bake count"; return false; }
            for (uint i = 0; i < bakeCount; i++)
            {
                if (!r.U8(out byte kind) || !r.U64(out ulong key))
                { error = $"truncated object bake {i} header"; return false; }
                // Any nonzero kind byte means an object lightmap blob; only 0 selects the
                // vertex-bake form.
                if (kind != 0)
                {
                    if (!r.U32(out uint len) || !r.Bytes(len, out byte[] blob))
                    { error = $"truncated object lightmap {i}"; return false; }
                    container.ObjectLightmapBlobs[key] = blob;
                }
                else
                {
                    if (!r.U32(out uint vals)) { error = $"truncated vertex bake {i} count"; return false; }
                    // A vertex bake with zero values is read but not stored, so its key is absent
                    // from VertexBakes rather than mapped to an empty array.
                    if (vals > 0)
                    {
                        if (!r.U32Array(vals, out uint[] vArr))
                        { error = $"truncated vertex bake {i} data"; return false; }
                        container.VertexBakes[key] = vArr;
                    }
                }
            }
            if (!r.U32(out uint arrayCount)) { error = "truncated reading u32-array count"; return false; }
            for (uint i = 0; i < arrayCount; i++)
            {
                if (!r.U64(out ulong key) || !r.U32(out uint ac) || !r.U32Array(ac, out uint[] arr))
                { error = $"truncated u32 array {i}"; return false; }
                container.U32Arrays[key] = arr;
            }
            // Version 10 ends after the u32 arrays; from version 11 on, a count of fixed 48-byte
            // blocks follows.
            if (version >= 11)
            {
                if (!r.U32(out uint block48Count)) { error = "truncated reading block48 count"; return false; }
                for (uint i = 0; i < block48Count; i++)
                {
                    if (!r.U64(out ulong key) || !r.Bytes(48, out byte[] block))
                    { error = $"truncated block48 {i}"; return false; }
                    container.Blocks48[key] = block;
                }
            }
            // Bytes after the last section are not checked, so parsing succeeds without reaching
            // the end of the buffer.
            return true;
        }
    }

    /// <summary>Big-endian cursor primitives shared by the Peldelix.Lighting parsers.</summary>
    internal sealed class BeReader
    {
        /// <summary>
        /// The buffer is referenced, not copied, so changes to the caller's array change what later
        /// reads return.
        /// </summary>
        private readonly byte[] _data;
        private int _at;

        public BeReader(byte[] data) { _data = data; }
        public int Position => _at;

        /// <summary>Un-reads the last <paramref name="count"/> consumed bytes (single-u32 look-aheads).</summary>
        public void Rewind(int count) { _at -= count; }

        public bool MatchAscii(string text)
        {
            // Fails without consuming anything if the tag would overrun the buffer; a partial
            // match also consumes nothing.
            if (_at + text.Length > _data.Length) return false;
            for (int i = 0; i < text.Length; i++)
                if (_data[_at + i] != (byte)text[i]) return false;
            _at += text.Length;
            return true;
        }

        public bool U8(out byte value)
        {
            value = 0;
            if (_at + 1 > _data.Length) return false;
            value = _data[_at]; _at++;
            return true;
        }

        public bool U16(out ushort value)
        {
            value = 0;
            if (_at + 2 > _data.Length) return false;
            // The most significant byte comes first: bytes 0x12 0x34 give 0x1234.
            value = (ushort)((_data[_at] << 8) | _data[_at + 1]); _at += 2;
            return true;
        }

        public bool U32(out uint value)
        {
            value = 0;
            if (_at + 4 > _data.Length) return false;
            // The shifts happen on int before the cast. A first byte of 0x80 or more gives a
            // negative int, and casting it to uint keeps the same bits.
            value = (uint)(_data[_at] << 24) | (uint)(_data[_at + 1] << 16) |
                    (uint)(_data[_at + 2] << 8) | _data[_at + 3];
            _at += 4;
            return true;
        }

        public bool U64(out ulong value)
        {
            value = 0;
            // The high word comes first, so bytes 00 00 00 01 00 00 00 02 give 0x100000002.
            if (!U32(out uint hi) || !U32(out uint lo)) return false;
            value = ((ulong)hi << 32) | lo;
            return true;
        }

        public bool U32Array(uint count, out uint[] values)
        {
            values = Array.Empty<uint>();
            // The size is computed as a long, so a count near uint.MaxValue cannot wrap before the
            // bounds check. After the check, the per-element reads cannot fail.
            long bytes = count * 4L;
            if (_at + bytes > _data.Length) return false;
            values = new uint[count];
            for (uint i = 0; i < count; i++) U32(out values[i]);
            return true;
        }

        public bool Skip(long count)
        {
            // Negative counts are refused, so Skip never moves the cursor backwards; Rewind is the
            // only way back.
            if (count < 0 || _at + count > _data.Length) return false;
            _at += (int)count;
            return true;
        }

        public bool Bytes(uint count, out byte[] value)
        {
            value = Array.Empty<byte>();
            // An int plus a uint is evaluated as a long, so a count near uint.MaxValue cannot wrap
            // before it is compared with the buffer length.
            if (_at + count > (uint)_data.Length) return false;
            value = new byte[(int)count];
            Array.Copy(_data, _at, value, 0, (int)count);
            _at += (int)count;
            return true;
        }
    }
}
