/*
 * Decodes a clip's packed bit stream into blocks of nine samples per bone, caches those blocks,
 * and blends the two samples around the requested time into a pose. Decode finds the clip's span
 * and gets its header from a 256-slot cache. It then picks the 8-frame block that holds the time,
 * and rebuilds that block only when its cache bucket holds another clip, block or bone count.
 * DecodeBlock reads each bone's seven channels (quaternion x, y, z, w, then translation x, y, z)
 * through BitReader, each as a constant or as a run of curve segments, and then turns model-space
 * tracks into parent-local ones. Both caches lock each entry separately, so concurrent Decode
 * calls wait only when they hit the same slot.
 */
using System;
using System.Runtime.CompilerServices;
using Peldelix.Game;

namespace Peldelix.Animations;

/// <summary>
/// Decodifica blocos de animação quantizados e interpola a pose dos ossos.
/// </summary>
public sealed partial class Engine_AnimDecoder
{
    /// <summary>
    /// This is about 2/65535: DequantUnit maps raw 0 to -1 and raw 65535 to about +1.
    /// </summary>
    private const float Q16Scale = 3.0518044e-5f;
    private const float Q16Bias = -1f;
    /// <summary>
    /// Each sample stores a quaternion in floats 0..3 and a translation in floats 4..6.
    /// </summary>
    private const int FloatsPerBoneFrame = 7;
    private const int BlockStride = 8;
    /// <summary>
    /// This is one more than BlockStride. Sample 8 is decoded from the first frame of the next
    /// block, so Interpolate can blend from slot 7 without a second block.
    /// </summary>
    private const int SamplesPerBlock = 9;

    /// <summary>
    /// Decoded blocks are indexed by a mix of clip offset and block index, and each entry serves as
    /// its own lock.
    /// </summary>
    private readonly Block[] _cache;
    /// <summary>
    /// Parsed clip headers live in 256 slots keyed by bits 5..12 of the clip offset.
    /// </summary>
    private readonly HeaderSlot[] _headers = new HeaderSlot[256];
    private readonly Engine_AnimDataFile _file;

    // Em dispositivos LowRamMode a cache de blocos é reduzida de 1024 → 256 entradas.
    internal static int BucketsFor(bool lowRam) => lowRam ? 256 : 1024;

    /// <summary>
    /// The block cache is sized from AndroidMemoryRelease.LowRamMode as read at construction, and
    /// the readonly array is never resized afterwards.
    /// </summary>
    public Engine_AnimDecoder(Engine_AnimDataFile file)
        : this(file, BucketsFor(AndroidMemoryRelease.LowRamMode))
    {
    }

    /// <summary>
    /// Decode picks a bucket by masking with cacheBuckets - 1, which reaches every bucket only for
    /// a power of two, as BucketsFor gives.
    /// </summary>
    internal Engine_AnimDecoder(Engine_AnimDataFile file, int cacheBuckets)
    {
        _file = file;

        _cache = new Block[cacheBuckets];
        
        // Every bucket starts empty with ClipOffset -1, so the first lookup of any block decodes
        // it.
        for (int i = 0; i < _cache.Length; i++) 
            _cache[i] = new Block();

        for (int i = 0; i < _headers.Length; i++)
            _headers[i] = new HeaderSlot();
    }

    /// <summary>
    /// Each block and header slot is marked empty under its own lock, and block arrays are kept for
    /// reuse. A Decode running at the same time either finishes with the old entry while holding
    /// the lock or decodes again.
    /// </summary>
    public void ClearCache()
    {
        for (int i = 0; i < _cache.Length; i++)
        {
            Block block = _cache[i];
            lock (block)
                block.ClipOffset = -1;
        }

        for (int i = 0; i < _headers.Length; i++)
        {
            HeaderSlot slot = _headers[i];
            lock (slot)
            {
                slot.ClipOffset = -1;
                slot.Header = null;
            }
        }
    }

    /// <summary>
    /// Fills pose for clip at timeSeconds and returns true. On any failure it returns false with
    /// pose.Ok false and leaves the pose arrays untouched.
    /// </summary>
    public bool Decode(AnimClip clip, float timeSeconds, DecodedPose pose)
    {
        pose.Ok = false;
        if (!_file.IsOpen || clip.Fps <= 0.0f)
            return false;

        if (!_file.TryGetClipSpan(clip, out int clipOff, out int clipLen))
            return false;

        // Two clips that share offset bits 5..12 evict each other from this slot, which only costs
        // a reparse.
        HeaderSlot headerSlot = _headers[(((uint)clipOff) >> 5) & 255u];
        Engine_AnimDataFile.ClipHeader header;

        lock (headerSlot)
        {
            // A header that failed to parse is cached too, so later calls for that clip return
            // false below without parsing again until the slot is reused.
            if (headerSlot.ClipOffset == clipOff && headerSlot.Header != null)
                header = headerSlot.Header;
            else
            {
                header = _file.ParseClipHeader(clip);
                headerSlot.ClipOffset = clipOff;
                headerSlot.Header = header;
            }
        }
        if (!header.Ok || header.BoneCount == 0)
            return false;
        // Caps bone and frame counts; at 4096 bones a block needs 4096 * 9 * 7 = 258048 floats.
        if (header.BoneCount > 4096 || header.FrameCount > 65536)
            return false;

        // A header with zero frames is treated as one frame.
        int frameCount = header.FrameCount != 0 ? (int)header.FrameCount : 1;
        float frame = clip.Fps * timeSeconds;
        if (frame < 0)
            frame = 0;
        // Clamping to just under the last frame keeps floor(frame) + 1 inside the clip. For
        // example, 20 frames at 30 fps and 1 s give frame 30, which is clamped to 18.999. With one
        // frame maxFrame is negative, so frame becomes 0.
        float maxFrame = (frameCount - 1) - 0.001f;

        if (frame > maxFrame)
            frame = maxFrame > 0 ? maxFrame : 0;

        // Each block covers eight frames: frame 18.999 gives block 2 and fracFrame 2.999, which is
        // blended between samples 2 and 3 of that block.
        uint blockIndex = (uint)frame >> 3;
        float fracFrame = frame - (blockIndex << 3);

        // XOR with the block index puts consecutive blocks of one clip in different buckets,
        // because their keys differ in bit 0.
        int cacheKey = (clipOff >>> 4) ^ (int)blockIndex;
        int cacheIdx = cacheKey & (_cache.Length - 1);
        Block block = _cache[cacheIdx];

        lock (block)
        {
            // Cached data is reused only when clip, block and bone count all match; otherwise this
            // bucket's entry is overwritten.
            if (!(block.ClipOffset == clipOff &&
                block.BlockIndex == blockIndex &&
                block.BoneCount == header.BoneCount))
            {
                if (!DecodeBlock(header, clipOff, clipLen, header.BoneCount, blockIndex, block))
                {
                    // DecodeBlock may already have overwritten part of Data, so the entry is
                    // marked empty rather than keeping its old key.
                    block.ClipOffset = -1;
                    return false;
                }
                block.ClipOffset = clipOff;
                block.BlockIndex = blockIndex;
                block.BoneCount = header.BoneCount;
            }
            // Interpolate stays under the block lock because another thread could otherwise
            // redecode this bucket while it reads.
            Interpolate(block, fracFrame, pose);
        }

        pose.Ok = true;
        return true;
    }

    /// <summary>
    /// Only the low 16 bits are used; see Q16Scale for the mapping.
    /// </summary>
    private static float DequantUnit(uint raw) => (raw & 0xFFFF) * Q16Scale + Q16Bias;
    /// <summary>
    /// Maps raw in 0..2^bits-1 linearly onto -1..+1. Bits of 0 yields 0 instead of dividing by a
    /// zero scale, and bits of 31 or more are treated as 30.
    /// </summary>
    private static float DequantUnitBits(uint raw, uint bits)
    {
        if (bits == 0) 
            return 0.0f;

        if (bits >= 31) 
            bits = 30;

        float scale = (1u << (int)bits) - 1u;
        return (raw * (2f / scale) - 1f);
    }

    /// <summary>
    /// Uses the same linear mapping onto -256..+256: with 24 bits, raw 0 gives -256 and raw
    /// 0xFFFFFF gives +256.
    /// </summary>
    private static float DequantWorldBits(uint raw, uint bits)
    {
        if (bits == 0) 
            return 0f;
        
        if (bits >= 31) 
            bits = 30;
        
        float scale = (1u << (int)bits) - 1u;
        return raw * (512f / scale) - 256f;
    }

    private static float DequantWorld24(uint raw) 
        => DequantWorldBits(raw & 0xFFFFFF, 24);

    /// <summary>
    /// Evaluates a cubic Bezier from 0 to 1 with inner control values h0 and h1 at t = step / run.
    /// The defaults 1/3 and 2/3 make it exactly t. A nonzero curveIndex packs both control values:
    /// stored &gt;&gt; 6 and stored &amp; 63 each map to -1..0.96875 in steps of 1/32, and |x| * x
    /// * 4 is added to the default. For example, hiQuant 16 gives hi -0.5 and h0 = -1 + 1/3.
    /// </summary>
    private static float Mode3CurveFactor(uint curveIndex, uint step, uint run)
    {
        // A run of 0 has no length; DecodeMode3 always passes runs of 1..32.
        if (run == 0) 
            return 0.0f;

        float t = (float)step / run;
        float omt = 1.0f - t;

        float m0 = 3.0f * omt * omt * t;
        float m1 = 3.0f * omt * t * t;
        float m2 = t * t * t;

        float h0 = 1.0f / 3.0f;
        float h1 = 2.0f / 3.0f;

        if (curveIndex != 0)
        {
            uint stored = curveIndex - 1;

            // Stored value 0x820 would give hi = lo = 0, the same pair as curveIndex 0, and this
            // increment means no curveIndex decodes to it.
            if (stored >= 0x820) 
                stored++;

            uint hiQuant = stored >> 6;
            float hi = (float)hiQuant * 0.03125f - 1.0f;

            uint loQuant = stored & 63;
            float lo = (float)loQuant * 0.03125f - 1.0f;

            h0 = Math.Abs(hi) * hi * 4.0f + (1.0f / 3.0f);
            h1 = Math.Abs(lo) * lo * 4.0f + (2.0f / 3.0f);
        }

        return m0 * h0 + m1 * h1 + m2;
    }

    /// <summary>
    /// Rebuilds all nine samples of every bone for blockIndex into block.Data, laid out by bone,
    /// then sample, then the seven channels. Returns false only for a bad bone count or body
    /// offset. A bone whose channel fails keeps whatever was already written.
    /// </summary>
    private bool DecodeBlock(Engine_AnimDataFile.ClipHeader header, int clipOff, int clipLen,
        uint boneCount, uint blockIndex, Block block)
    {
        if (boneCount == 0 || boneCount > 4096)
            return false;

        // For example, 60 bones need 60 * 9 * 7 = 3780 floats. The array is reused and cleared
        // when its size already matches.
        int needed = (int)boneCount * SamplesPerBlock * FloatsPerBoneFrame;
        if (block.Data.Length != needed)
            block.Data = new float[needed];
        else 
            Array.Clear(block.Data, 0, needed);

        // Seed identity rotations.
        for (uint b = 0; b < boneCount; b++)
            for (int s = 0; s < SamplesPerBlock; s++)
                block.Data[(int)b * SamplesPerBlock * FloatsPerBoneFrame + s * FloatsPerBoneFrame + 3] = 1.0f;

        // A body offset past clipLen fails. Bone bit offsets and the reader's cursor count from
        // the start of the body.
        int bodyOffs = header.PackedBodyOffset;
        if (bodyOffs > clipLen)
            return false;

        BitReader reader = new BitReader
        {
            Data = _file.Blob,
            Base = clipOff + bodyOffs,
            Size = clipLen - bodyOffs
        };

        for (uint bone = 0; bone < header.BoneCount; bone++)
        {
            // In the sequential layout, bones follow one another in the stream, so the loop ends
            // once the cursor passes the body. Otherwise each bone seeks to its own offset, and a
            // short offset table ends the loop.
            if (header.Sequential)
            {
                if (reader.CursorBits >= (uint)(reader.Size * 8))
                    break;
            }
            else
            {
                if (bone >= (uint)header.BoneOffsets.Length)
                    break;
                reader.SeekBits(header.BoneOffsets[(int)bone]);
            }

            // The first 8 bits of a bone record are read and discarded. The next 2 bits give 0..3
            // extra channels after the seven standard ones.
            reader.Read(8);
            uint extraChannels = reader.Read(2);
            bool bad = false;
            for (uint channel = 0; channel < FloatsPerBoneFrame && !bad; channel++)
                if (!DecodeChannel(header, ref reader, block, blockIndex, bone, channel))
                    bad = true;
            // Extra channels are decoded with bone and channel set to uint.MaxValue, so their bits
            // are consumed to reach the next record but nothing is written.
            for (uint extra = 0; extra < extraChannels && !bad; extra++)
                if (!DecodeChannel(header, ref reader, block, blockIndex, uint.MaxValue, uint.MaxValue))
                    bad = true;
            // A failed channel leaves the sequential cursor mid-channel, so later bones cannot be
            // located and keep identity rotations and zero translations. With offsets, the next
            // bone seeks afresh.
            if (bad && header.Sequential)
                break;
        }

        // This runs after all bones are decoded because converting a track reads its parents'
        // samples.
        RelocaliseModelSpaceTracks(header, block);
        return true;
    }

    // Converts tracks stored in model space back into parent-local space, using the parent's
    // transform composed up to the root for each sample of the block.
    private static void RelocaliseModelSpaceTracks(Engine_AnimDataFile.ClipHeader header, Block block)
    {
        if (header.ModelSpaceTracks.Length == 0 || header.Parents.Length == 0)
            return;

        Span<float> pq = stackalloc float[4], pt = stackalloc float[3];
        Span<float> q = stackalloc float[4], t = stackalloc float[3];
        for (int f = 0; f < SamplesPerBlock; f++)
        {
            // Each entry reads its parent chain as parent-local. A parent that is itself listed
            // has been converted by then only if it appears earlier in ModelSpaceTracks.
            foreach (int bone in header.ModelSpaceTracks)
            {
                // Bone 0 and indices outside the parent table or bone count are skipped and keep
                // their stored values.
                if (bone <= 0 || bone >= header.Parents.Length || (uint)bone >= header.BoneCount)
                    continue;
                int p = header.Parents[bone];
                // A negative parent or a chain that ComposeToRoot rejects leaves the bone in model
                // space.
                if (p < 0 || (uint)p >= header.BoneCount || !ComposeToRoot(header, block, p, f, pq, pt))
                    continue;
                // This is the offset of this bone's sample f in the bone-major layout.
                int o = (bone * SamplesPerBlock + f) * FloatsPerBoneFrame;
                for (int i = 0; i < 4; i++) 
                    q[i] = block.Data[o + i];
                
                for (int i = 0; i < 3; i++) 
                    t[i] = block.Data[o + 4 + i];
                
                Localise(pq, pt, q, t);
                for (int i = 0; i < 4; i++) 
                    block.Data[o + i] = q[i];
                
                for (int i = 0; i < 3; i++) 
                    block.Data[o + 4 + i] = t[i];
            }
        }
    }

    // Bone's transform at sample f composed from the root down (root ∘ ... ∘ bone), written into
    // pq/pt. False when the parent chain leaves the parent table or the bone count, or loops.
    private static bool ComposeToRoot(Engine_AnimDataFile.ClipHeader header, Block block, int bone,
        int f, Span<float> pq, Span<float> pt)
    {
        // A chain longer than the bone count must revisit a bone.
        Span<int> chain = header.BoneCount <= 256 ? stackalloc int[(int)header.BoneCount] : new int[header.BoneCount];
        int length = 0;
        // Walks up from bone to the first negative parent, recording each bone; b is range-checked
        // before Parents[b] is read in the step.
        for (int b = bone; b >= 0; b = header.Parents[b])
        {
            if (b >= header.Parents.Length || (uint)b >= header.BoneCount || length == chain.Length)
                return false;
            chain[length++] = b;
        }
        // Starts from the identity transform, applies the chain root first, and ends with bone
        // itself.
        pq[0] = 0f; pq[1] = 0f; pq[2] = 0f; pq[3] = 1f;
        pt[0] = 0f; pt[1] = 0f; pt[2] = 0f;
        for (int i = length - 1; i >= 0; i--)
        {
            int o = (chain[i] * SamplesPerBlock + f) * FloatsPerBoneFrame;
            Compose(pq, pt, block.Data.AsSpan(o, 4), block.Data.AsSpan(o + 4, 3));
            // Decoded samples are not unit quaternions, and the next Compose and Localise rotate
            // by pq, which holds only for a unit one.
            float size = MathF.Sqrt(pq[0] * pq[0] + pq[1] * pq[1] + pq[2] * pq[2] + pq[3] * pq[3]);
            if (size > 1e-6f)
                for (int k = 0; k < 4; k++)
                    pq[k] /= size;
        }
        return true;
    }

    // result = parent ∘ child (translation = parentRot(childTrans) + parentTrans,
    // quaternion = parentQuat * childQuat), written back into pq/pt.
    internal static void Compose(Span<float> pq, Span<float> pt, ReadOnlySpan<float> cq, ReadOnlySpan<float> ct)
    {
        // The translation is computed with pq before the quaternion product overwrites it, so
        // these two halves must stay in this order.
        Span<float> rot = stackalloc float[3];
        Rotate(pq, ct, rot);
        pt[0] += rot[0];
        pt[1] += rot[1];
        pt[2] += rot[2];
        float qx = pq[3] * cq[0] + pq[0] * cq[3] + pq[1] * cq[2] - pq[2] * cq[1];
        float qy = pq[3] * cq[1] - pq[0] * cq[2] + pq[1] * cq[3] + pq[2] * cq[0];
        float qz = pq[3] * cq[2] + pq[0] * cq[1] - pq[1] * cq[0] + pq[2] * cq[3];
        float qw = pq[3] * cq[3] - pq[0] * cq[0] - pq[1] * cq[1] - pq[2] * cq[2];
        pq[0] = qx;
        pq[1] = qy;
        pq[2] = qz;
        pq[3] = qw;
    }

    // Local (q, t) such that Compose(parent, result) == (q, t).
    internal static void Localise(ReadOnlySpan<float> pq, ReadOnlySpan<float> pt,
        Span<float> q, Span<float> t)
    {
        // The conjugate is the inverse of pq only because ComposeToRoot normalised it.
        Span<float> inv = stackalloc float[4];
        inv[0] = -pq[0];
        inv[1] = -pq[1];
        inv[2] = -pq[2];
        inv[3] = pq[3];
        // t - pt goes into a separate buffer d because Rotate writes its result into t.
        Span<float> d = stackalloc float[3];
        d[0] = t[0] - pt[0];
        d[1] = t[1] - pt[1];
        d[2] = t[2] - pt[2];
        Rotate(inv, d, t);
        float qx = inv[3] * q[0] + inv[0] * q[3] + inv[1] * q[2] - inv[2] * q[1];
        float qy = inv[3] * q[1] - inv[0] * q[2] + inv[1] * q[3] + inv[2] * q[0];
        float qz = inv[3] * q[2] + inv[0] * q[1] - inv[1] * q[0] + inv[2] * q[3];
        float qw = inv[3] * q[3] - inv[0] * q[0] - inv[1] * q[1] - inv[2] * q[2];
        q[0] = qx;
        q[1] = qy;
        q[2] = qz;
        q[3] = qw;
    }

    // Rotates vector v by quaternion q.
    private static void Rotate(ReadOnlySpan<float> q, ReadOnlySpan<float> v, Span<float> result)
    {
        // Computes v + 2w(u × v) + 2u × (u × v), with u the vector part and w = q[3]; this is
        // exact only for a unit quaternion.
        float qcx = q[1] * v[2] - q[2] * v[1];
        float qcy = q[2] * v[0] - q[0] * v[2];
        float qcz = q[0] * v[1] - q[1] * v[0];
        float cdx = q[1] * qcz - q[2] * qcy;
        float cdy = q[2] * qcx - q[0] * qcz;
        float cdz = q[0] * qcy - q[1] * qcx;
        result[0] = v[0] + 2 * (q[3] * qcx + cdx);
        result[1] = v[1] + 2 * (q[3] * qcy + cdy);
        result[2] = v[2] + 2 * (q[3] * qcz + cdz);
    }

    /// <summary>
    /// Translation channels 4..6 use 24-bit values over -256..256 and rotation channels 0..3 use
    /// 16-bit values over -1..1. Extra channels follow the header's WideExtraChannels flag.
    /// </summary>
    private static bool WorldWidth(Engine_AnimDataFile.ClipHeader header, uint ch)
    {
        return ch == uint.MaxValue ? header.WideExtraChannels : (ch >= 4);
    }

    private static void WriteChannelConstant(Block block, uint bone, uint ch, float v)
    {
        // Extra channels and channel indices of 7 or more are skipped.
        if (bone == uint.MaxValue || ch >= FloatsPerBoneFrame) 
            return;
        for (int s = 0; s < SamplesPerBlock; s++)
            block.Data[(int)(bone * SamplesPerBlock + s) * FloatsPerBoneFrame + ch] = v;
    }

    private bool DecodeChannel(Engine_AnimDataFile.ClipHeader header, ref BitReader reader,
        Block block, uint blockIndex, uint bone, uint ch)
    {
        // A two-bit mode is read: 0 and 1 write those constants, 2 reads one quantised constant,
        // and 3 reads a segment curve.
        uint mode = reader.Read(2);
        switch (mode)
        {
            case 0:
                WriteChannelConstant(block, bone, ch, 0f);
                return true;
            case 1:
                WriteChannelConstant(block, bone, ch, 1f);
                return true;
            case 2:
                {
                    bool w24 = WorldWidth(header, ch);
                    uint u = reader.Read(w24 ? 24u : 16u);
                    float v = w24 ? DequantWorld24(u) : DequantUnit(u);
                    WriteChannelConstant(block, bone, ch, v);
                    return true;
                }
            case 3:
                return DecodeMode3(header, ref reader, block, blockIndex, bone, ch, WorldWidth(header, ch));
        }
        return false;
    }

    /// <summary>
    /// A channel holds a first value of width bits, a 12-bit scale numerator, then 9 bits:
    /// numSegBits in the low 4 and valueBits in the high 5. Next come the segment count, the
    /// starting target finalFrame, and a seek table of one entry per 32 frames. Last come segments
    /// of 17 bits each (run - 1 in the low 5, the curve index above) plus a valueBits target. A
    /// value is firstValue + scale * integer.
    /// </summary>
    private bool DecodeMode3(Engine_AnimDataFile.ClipHeader header, ref BitReader reader,
        Block block, uint blockIndex, uint bone, uint ch, bool useWorld)
    {
        uint startBits = reader.CursorBits;
        uint width = (uint)(useWorld ? 24 : 16);
        uint firstRaw = reader.Read(width);
        float firstValue = useWorld
            ? DequantWorldBits(firstRaw, width)
            : DequantUnitBits(firstRaw, width);

        // Fields are located by absolute bit offsets from startBits, not by the reader's running
        // cursor.
        uint valPos = startBits + width;
        reader.SeekBits(valPos);
        uint numerator = reader.Read(12);
        float valueScale = numerator * 1e-05f;

        uint bitsSeg = reader.Read(9);
        uint numSegBits = bitsSeg & 15;
        uint valueBits = bitsSeg >> 4;

        uint numSegments = 0;
        uint singleSegBits = valPos + 21;
        reader.SeekBits(singleSegBits);
        if (numSegBits != 0)
            numSegments = reader.Read(numSegBits);

        uint finalFrame = valueBits != 0 ? reader.Read(valueBits) : 0;

        uint frameCount = header.FrameCount;
        // The seek table has one entry per 32 frames after the first 32. For example, 100 frames
        // give 99 >> 5 = 3 entries, for frames 32, 64 and 96.
        uint numFrames = frameCount > 1 ? (frameCount - 1) >> 5 : 0;
        uint segmentStart = singleSegBits + numSegBits + valueBits;
        uint segmentPos = segmentStart + (numSegBits + header.BoneIndexBits) * numFrames;
        uint lastOffset = numSegments * (valueBits + 17) + segmentPos;
        // The whole channel must fit in the body's bytes; otherwise this returns false with the
        // reader left mid-channel.
        if ((lastOffset + 7) / 8 > reader.Size)
            return false;

        // Copying the struct lets the random-access reads below move scan's cursor while reader's
        // cursor stays put.
        BitReader scan = reader;

        uint ReadBitsAt(uint bitOffset, uint n)
        {
            scan.SeekBits(bitOffset);
            return scan.Read(n);
        }

        float ValueFromInt(uint v) => firstValue + valueScale * v;

        uint ReadSegmentTarget(uint segIdx)
        {
            uint o = segmentPos + segIdx * (valueBits + 17);
            if (valueBits == 0)
                return 0;
            return ReadBitsAt(o + 17, valueBits);
        }

        uint blockFirst = blockIndex * BlockStride;
        // When the block starts past the clip's end, the channel is only skipped, and its samples
        // keep their seeded values.
        if (blockFirst >= frameCount)
        {
            reader.SeekBits(lastOffset);
            return true;
        }

        uint segIndex = 0;
        uint startFrame = 0;
        uint prevTarget = finalFrame;
        // Seek entry k - 1 holds the segment index and start frame for frame 32k. For example,
        // block 9 starts at frame 72, so it reads entry 1, for frame 64, and walks forward from
        // there.
        uint skelModSlot = blockFirst >> 5;
        if (skelModSlot > 0)
        {
            uint slot = segmentStart + (skelModSlot - 1) * (numSegBits + header.BoneIndexBits);
            segIndex = numSegBits != 0
                ? ReadBitsAt(slot, numSegBits)
                : 0;
            // An index past the segment count is clamped, so the walk below starts at the end.
            if (segIndex > numSegments)
                segIndex = numSegments;
            startFrame = header.BoneIndexBits != 0
                ? ReadBitsAt(slot + numSegBits, header.BoneIndexBits)
                : 0;
            // The first segment walked starts from the previous segment's target, or from
            // finalFrame when it is segment 0.
            prevTarget = segIndex != 0 ? ReadSegmentTarget(segIndex - 1) : finalFrame;
        }

        uint seg = segmentPos + segIndex * (valueBits + 17);
        int filled = 0;
        bool[] sampled = new bool[SamplesPerBlock];

        // Each segment spans frames startFrame to startFrame + run inclusive, and the next segment
        // starts at that end frame. At the shared frame the earlier segment writes its end target
        // (factor 1), and the later one rewrites the same value (factor 0, its from).
        for (; segIndex < numSegments && seg + 17 <= lastOffset && filled < SamplesPerBlock; segIndex++)
        {
            uint cr = ReadBitsAt(seg, 17);
            seg += 17;
            uint run = (cr & 0x1f) + 1;
            uint curve = cr >> 5;
            uint endTarget = valueBits != 0 ? ReadBitsAt(seg, valueBits) : 0;
            seg += valueBits;

            uint endFrame = startFrame + run;
            float from = ValueFromInt(prevTarget);
            float to = ValueFromInt(endTarget);
            for (uint s = 0; s < SamplesPerBlock; s++)
            {
                uint frame = blockFirst + s;
                // Only frames of this block that lie inside both the clip and this segment are
                // written.
                if (frame >= frameCount || frame < startFrame || frame > endFrame)
                    continue;
                float factor = Mode3CurveFactor(curve, frame - startFrame, run);
                float sample = from + (to - from) * factor;
                if (bone != uint.MaxValue && ch < FloatsPerBoneFrame)
                    block.Data[(int)((bone * SamplesPerBlock + s) * FloatsPerBoneFrame + ch)] = sample;
                // sampled counts each sample once, so a frame covered by two segments is not
                // counted twice toward the nine.
                if (!sampled[s])
                {
                    sampled[s] = true;
                    filled++;
                }
            }
            startFrame = endFrame;
            prevTarget = endTarget;
        }

        // When no segment reached the block, all nine samples hold the last target seen.
        if (filled == 0)
            WriteChannelConstant(block, bone, ch, ValueFromInt(prevTarget));
        else if (bone != uint.MaxValue && ch < FloatsPerBoneFrame)
        {
            // Samples after the last segment hold its target, while samples past the clip's end
            // keep their seeded values.
            for (uint s = 0; s < SamplesPerBlock; s++)
            {
                if (blockFirst + s < frameCount && !sampled[s])
                    block.Data[(int)((bone * SamplesPerBlock + s) * FloatsPerBoneFrame + ch)]
                        = ValueFromInt(prevTarget);
            }
        }

        // Moves the shared reader past the whole channel, including segments beyond this block.
        reader.SeekBits(lastOffset);
        return true;
    }

    /// <summary>
    /// Blends samples slot and slot + 1 of the cached block, using normalised linear interpolation
    /// for quaternions and linear interpolation for translations. The pose arrays are reallocated
    /// only when their sizes differ from the bone count.
    /// </summary>
    private static void Interpolate(Block block, float fracFrame, DecodedPose pose)
    {
        int nb = (int)block.BoneCount;
        if (pose.BoneQuats.Length != nb * 4)
            pose.BoneQuats = new float[nb * 4];
        if (pose.BoneTrans.Length != nb * 3)
            pose.BoneTrans = new float[nb * 3];
        pose.BoneCount = nb;

        int slot = (int)fracFrame;
        // After Decode's clamping fracFrame is below 8; this cap keeps nextSlot at most 8, the
        // extra sample.
        if (slot >= BlockStride)
            slot = BlockStride - 1;
        int nextSlot = slot + 1;
        float bf = fracFrame - slot;
        float af = 1.0f - bf;

        for (int b = 0; b < nb; b++)
        {
            int baseCur = (b * SamplesPerBlock + slot) * FloatsPerBoneFrame;
            int baseNext = (b * SamplesPerBlock + nextSlot) * FloatsPerBoneFrame;

            float fcqx = block.Data[baseCur + 0];
            float fcqy = block.Data[baseCur + 1];
            float fcqz = block.Data[baseCur + 2];
            float fcqw = block.Data[baseCur + 3];

            float nqx = block.Data[baseNext + 0];
            float nqy = block.Data[baseNext + 1];
            float nqz = block.Data[baseNext + 2];
            float nqw = block.Data[baseNext + 3];

            float dot = fcqx * nqx + fcqy * nqy + fcqz * nqz + fcqw * nqw;
            // q and -q are the same rotation, so flipping the next quaternion onto the same side
            // keeps the blend on the shorter arc.
            if (dot < 0)
            {
                nqx = -nqx;
                nqy = -nqy;
                nqz = -nqz;
                nqw = -nqw;
            }

            float px = fcqx * af + nqx * bf;
            float py = fcqy * af + nqy * bf;
            float pz = fcqz * af + nqz * bf;
            float pw = fcqw * af + nqw * bf;
            float len = px * px + py * py + pz * pz + pw * pw;
            // A near-zero blend is written unscaled rather than divided by zero.
            float inv = len > 1e-12f ? 1f / MathF.Sqrt(len) : 1f;

            pose.BoneQuats[b * 4 + 0] = px * inv;
            pose.BoneQuats[b * 4 + 1] = py * inv;
            pose.BoneQuats[b * 4 + 2] = pz * inv;
            pose.BoneQuats[b * 4 + 3] = pw * inv;

            float fcx = block.Data[baseCur + 4];
            float fcy = block.Data[baseCur + 5];
            float fcz = block.Data[baseCur + 6];
            float nx = block.Data[baseNext + 4];
            float ny = block.Data[baseNext + 5];
            float nz = block.Data[baseNext + 6];
            pose.BoneTrans[b * 3 + 0] = fcx * af + nx * bf;
            pose.BoneTrans[b * 3 + 1] = fcy * af + ny * bf;
            pose.BoneTrans[b * 3 + 2] = fcz * af + nz * bf;
        }
    }

    /// <summary>
    /// One block cache entry: ClipOffset -1 means empty, and Data is reused when the next decode
    /// needs the same size.
    /// </summary>
    private sealed class Block
    {
        public int ClipOffset = -1;
        public uint BlockIndex;
        public uint BoneCount;
        public float[] Data = Array.Empty<float>();
    }

    /// <summary>
    /// One header cache entry: ClipOffset -1 or a null Header means empty.
    /// </summary>
    private sealed class HeaderSlot
    {
        public int ClipOffset = -1;
        public Engine_AnimDataFile.ClipHeader Header;
    }

    /// <summary>
    /// Bit cursor over Data, starting at byte Base and limited to Size bytes; CursorBits counts
    /// from Base.
    /// </summary>
    private struct BitReader
    {
        public byte[] Data;
        public int Base;
        public int Size;
        public uint CursorBits;

        public void SeekBits(uint bitOffset) => CursorBits = bitOffset;

        /// <summary>
        /// Reads n bits from the 32-bit word that holds the cursor, starting at bit (cursor &amp;
        /// 31) from the least significant end and spilling into the low bits of the next word. For
        /// example, cursor 28 with n = 8 takes bits 28..31 of word 0 as the low 4 bits and bits
        /// 0..3 of word 1 as the high 4.
        /// </summary>
        public uint Read(uint n)
        {
            // An n of 0 or above 32 returns 0 without moving the cursor.
            if (Data == null || n == 0 || n > 32)
                return 0;

            uint bitPos = CursorBits;
            uint shift = bitPos & 31;
            int word = (int)(bitPos >> 5) * 4;
            // A read past Size yields 0 but still advances the cursor by n, so later fields keep
            // their positions.
            if (word + 4 > Size)
            {
                CursorBits += n;
                return 0;
            }

            uint lo = Engine_AnimReader.ReadU32Be(Data, Base + word);
            uint raw;
            if (shift + n > 32)
            {
                if (word + 8 > Size)
                {
                    CursorBits += n;
                    return 0;
                }
                uint hi = Engine_AnimReader.ReadU32Be(Data, Base + word + 4);
                raw = (hi << (int)(32 - shift)) | (lo >> (int)shift);
            }
            else
                raw = lo >> (int)shift;

            // Keeps the low n bits. An n of 32 needs no mask, and in C# 1u << 32 would shift by 0.
            if (n < 32)
                raw &= (1u << (int)n) - 1u;
            CursorBits += n;
            return raw;
        }
    }
}
