/*
 * Computes SHA-256 and SHA-1 digests. Each call uses either the platform's
 * System.Security.Cryptography types or the managed block hashers below, depending on UsesManaged.
 * The one-shot span overloads give the managed hasher a single Append and then call Finish. The
 * stream overloads go through Drain, which reads fixed-size chunks. Incremental wraps either an
 * IncrementalHash or a ManagedSha256 behind one append and get-and-reset surface. BlockHash owns
 * buffering, length counting and padding: it calls the subclass's Compress for every full 64-byte
 * block and Digest once at the end, then re-initializes so the instance can hash another message.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Numerics;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.Arm;
using System.Security.Cryptography;
using ArmSha256 = System.Runtime.Intrinsics.Arm.Sha256;

namespace Peldelix.Core;

/// <summary>
///     Legacy SHA-1/SHA-256 deferring to the platform everywhere except Bionic.
///     There, Mono's HashAlgorithm.Create returns null and every direct class faults on .cctor,
///     so both algorithms come from testable portable implementations.
/// </summary>
public static class Engine_Hash
{
    /// <summary>
    /// The property is re-read on every call, so each entry point below takes the managed path only
    /// while Engine_Platform reports Linux Bionic.
    /// </summary>
    public static bool UsesManaged => Engine_Platform.IsLinuxBionic;

    // ---------------- One-shot ----------------

    public static byte[] Sha256(ReadOnlySpan<byte> data)
    {
        if (!UsesManaged) return SHA256.HashData(data);
        // The whole span goes through one Append, and Finish then pads it and returns a new
        // 32-byte array.
        var h = new ManagedSha256();
        h.Append(data);
        return h.Finish();
    }

    public static byte[] Sha256(Stream stream)
    {
        if (!UsesManaged) return SHA256.HashData(stream);
        // The stream is read from its current position until Read returns zero; it is neither
        // rewound nor closed here.
        return Drain(new ManagedSha256(), stream);
    }

    public static byte[] Sha1(ReadOnlySpan<byte> data)
    {
        if (!UsesManaged) return SHA1.HashData(data);
        var h = new ManagedSha1();
        h.Append(data);
        return h.Finish();
    }

    public static byte[] Sha1(Stream stream)
    {
        if (!UsesManaged) return SHA1.HashData(stream);
        return Drain(new ManagedSha1(), stream);
    }

    // ---------------- Instances (call sites that keep the classic SHA256 shape) ----------------

    public static HashAlgorithm CreateSha256()
    {
        // Both branches return a HashAlgorithm, so callers use the usual base-class calls; on the
        // managed object those reach Append and Finish through the HashCore/HashFinal overrides.
        return !UsesManaged ? SHA256.Create() : new ManagedSha256();
    }

    public static Incremental CreateIncrementalSha256()
    {
        // Exactly one backend is created, and it stays fixed for the lifetime of the instance.
        return new Incremental(UsesManaged);
    }

    private static byte[] Drain(BlockHash hash, Stream stream)
    {
        // 65536 is a multiple of 64, so while every read is full, Append compresses straight from
        // this buffer and stages nothing; a short read leaves its tail of fewer than 64 bytes
        // staged for Finish.
        var buffer = new byte[65536];
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) hash.Append(buffer.AsSpan(0, read));

        // Finish also re-initializes the hasher, although this instance is dropped afterwards.
        return hash.Finish();
    }

    // ---------------- Incremental ----------------

    /// <summary>Platform IncrementalHash on desktop; a managed hasher on Bionic.</summary>
    public sealed class Incremental : IDisposable
    {
        /// <summary>
        /// Exactly one of these two fields is non-null, set in the constructor; the null-forgiving
        /// accesses below rely on that.
        /// </summary>
        private readonly ManagedSha256? _managed;
        private readonly IncrementalHash? _platform;

        internal Incremental(bool managed)
        {
            if (managed)
                _managed = new ManagedSha256();
            else
                _platform = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        }

        public void AppendData(ReadOnlySpan<byte> data)
        {
            if (_managed != null)
                _managed.Append(data);
            else
                _platform!.AppendData(data);
        }

        /// <summary>Digest and reset, matching IncrementalHash.GetHashAndReset.</summary>
        public byte[] GetHashAndReset()
        {
            // The managed Finish re-initializes state after producing the digest, so the next
            // AppendData starts a new message, as with the platform call.
            return _managed != null ? _managed.Finish() : _platform!.GetHashAndReset();
        }

        public void Dispose()
        {
            _platform?.Dispose();
            _managed?.Dispose();
        }
    }

    // ---------------- Core ----------------

    /// <summary>
    ///     Shared MD padding and 64-byte block staging with a 64-bit message length, exposed through
    ///     the HashAlgorithm HashCore/HashFinal overrides.
    /// </summary>
    public abstract class BlockHash : HashAlgorithm
    {
        /// <summary>
        /// Staging buffer holding a partial block. Bytes 0 up to _filled are input not yet
        /// compressed, and Finish reuses the buffer for padding.
        /// </summary>
        private readonly byte[] _block = new byte[64];
        /// <summary>
        /// Stays between 0 and 63 between calls; it reaches 64 only briefly before the staged block
        /// is compressed.
        /// </summary>
        private int _filled;
        /// <summary>
        /// Total message length in bytes. It is converted to bits only in Finish.
        /// </summary>
        private ulong _length;

        /// <summary>
        /// Restores the subclass chaining state; Initialize calls it after clearing the base
        /// fields.
        /// </summary>
        protected abstract void Reset();
        /// <summary>
        /// Always receives exactly 64 bytes, either the staging buffer or a slice taken directly
        /// from the caller's span.
        /// </summary>
        protected abstract void Compress(ReadOnlySpan<byte> block);
        protected abstract byte[] Digest();

        public void Append(ReadOnlySpan<byte> data)
        {
            // Counted before any early return, so bytes that are only staged still contribute to
            // the final length.
            _length += (uint)data.Length;
            // Completes the staged block first so blocks stay in input order. Example: with 40
            // staged and 30 arriving, 24 fill the block, it is compressed, and the remaining 6 are
            // staged at offset 0.
            if (_filled > 0)
            {
                var take = Math.Min(64 - _filled, data.Length);
                data.Slice(0, take).CopyTo(_block.AsSpan(_filled));
                _filled += take;
                data = data.Slice(take);
                // Not enough input to complete a block; the staged bytes wait for the next Append
                // or Finish.
                if (_filled < 64) return;

                Compress(_block);
                _filled = 0;
            }

            // Full blocks are compressed in place from the input without copying.
            while (data.Length >= 64)
            {
                Compress(data.Slice(0, 64));
                data = data.Slice(64);
            }

            // Stages the remainder of fewer than 64 bytes at offset 0; _filled becomes 0 when the
            // input ended on a block boundary.
            data.CopyTo(_block);
            _filled = data.Length;
        }

        /// <summary>Pad, compress the final block(s), yield the digest, and reset for reuse.</summary>
        public byte[] Finish()
        {
            // Byte count times eight; for example, 3 input bytes give a length field of 24.
            var bitLength = _length * 8UL;
            // The padding marker byte; _filled is at most 63 here, so the index is in range.
            _block[_filled++] = 0x80;
            // The length needs bytes 56 to 63. If the marker ends past byte 55, this block is
            // zero-filled and compressed, and a second block carries only zeros and the length.
            // Example: 60 staged bytes give _filled 61 and two blocks; 55 staged give _filled 56
            // and one block.
            if (_filled > 56)
            {
                _block.AsSpan(_filled).Clear();
                Compress(_block);
                _filled = 0;
            }

            _block.AsSpan(_filled, 56 - _filled).Clear();
            // The 64-bit bit length is written big-endian into the last 8 bytes of the final
            // block.
            BinaryPrimitives.WriteUInt64BigEndian(_block.AsSpan(56), bitLength);
            Compress(_block);
            var digest = Digest();
            // Runs after Digest has copied the state out, so the returned bytes are unaffected
            // while the next Append starts a new message.
            Initialize();
            return digest;
        }

        public sealed override void Initialize()
        {
            _filled = 0;
            _length = 0;
            // Wipes staged input and padding so nothing from the previous message stays in the
            // buffer.
            Array.Clear(_block);
            Reset();
        }

        /// <summary>
        /// All HashAlgorithm entry points funnel into the same Append and Finish used by the static
        /// helpers.
        /// </summary>
        protected sealed override void HashCore(byte[] array, int ibStart, int cbSize)
        {
            Append(array.AsSpan(ibStart, cbSize));
        }

        protected sealed override void HashCore(ReadOnlySpan<byte> source)
        {
            Append(source);
        }

        protected sealed override byte[] HashFinal()
        {
            return Finish();
        }
    }

    public sealed class ManagedSha256 : BlockHash
    {
        /// <summary>
        /// The 64 SHA-256 round constants; CompressArm reads them four at a time and the scalar
        /// loop reads one per round.
        /// </summary>
        private static readonly uint[] K =
        {
            0x428a2f98,
            0x71374491,
            0xb5c0fbcf,
            0xe9b5dba5,
            0x3956c25b,
            0x59f111f1,
            0x923f82a4,
            0xab1c5ed5,
            0xd807aa98,
            0x12835b01,
            0x243185be,
            0x550c7dc3,
            0x72be5d74,
            0x80deb1fe,
            0x9bdc06a7,
            0xc19bf174,
            0xe49b69c1,
            0xefbe4786,
            0x0fc19dc6,
            0x240ca1cc,
            0x2de92c6f,
            0x4a7484aa,
            0x5cb0a9dc,
            0x76f988da,
            0x983e5152,
            0xa831c66d,
            0xb00327c8,
            0xbf597fc7,
            0xc6e00bf3,
            0xd5a79147,
            0x06ca6351,
            0x14292967,
            0x27b70a85,
            0x2e1b2138,
            0x4d2c6dfc,
            0x53380d13,
            0x650a7354,
            0x766a0abb,
            0x81c2c92e,
            0x92722c85,
            0xa2bfe8a1,
            0xa81a664b,
            0xc24b8b70,
            0xc76c51a3,
            0xd192e819,
            0xd6990624,
            0xf40e3585,
            0x106aa070,
            0x19a4c116,
            0x1e376c08,
            0x2748774c,
            0x34b0bcb5,
            0x391c0cb3,
            0x4ed8aa4a,
            0x5b9cca4f,
            0x682e6ff3,
            0x748f82ee,
            0x78a5636f,
            0x84c87814,
            0x8cc70208,
            0x90befffa,
            0xa4506ceb,
            0xbef9a3f7,
            0xc67178f2
        };

        /// <summary>
        /// The eight 32-bit chaining words; _w is the message schedule, reused for every block so
        /// Compress allocates nothing.
        /// </summary>
        private readonly uint[] _state = new uint[8];
        private readonly uint[] _w = new uint[64];

        public ManagedSha256()
        {
            // The size in bits that HashAlgorithm reports; Digest produces the matching 32 bytes.
            HashSizeValue = 256;
            Reset();
        }

        protected override void Reset()
        {
            // The SHA-256 initial hash values, restored on construction and by every Initialize.
            _state[0] = 0x6a09e667;
            _state[1] = 0xbb67ae85;
            _state[2] = 0x3c6ef372;
            _state[3] = 0xa54ff53a;
            _state[4] = 0x510e527f;
            _state[5] = 0x9b05688c;
            _state[6] = 0x1f83d9ab;
            _state[7] = 0x5be0cd19;
        }

        /// <summary>
        ///     The SHA-256 round functions on the aarch64 sha2 extension, four rounds per instruction
        ///     pair: four consecutive 32-bit additions are exactly one 128-bit add, so
        ///     `state + K[i..i+3] + w[i..i+3]` is two adds.
        /// </summary>
        private void CompressArm(ReadOnlySpan<byte> block)
        {
            // Loads state words 0-3 and 4-7 as two vectors and keeps copies for the feed-forward
            // addition at the end.
            var abcd = Vector128.Create(_state);
            var efgh = Vector128.Create((ReadOnlySpan<uint>)_state.AsSpan(4));
            var abcdSaved = abcd;
            var efghSaved = efgh;

            // Four vectors of four schedule words each; ReverseElement8 swaps the bytes in each
            // 32-bit lane because message words are big-endian.
            Span<Vector128<uint>> windows = stackalloc Vector128<uint>[4];
            for (var i = 0; i < 4; i++)
                windows[i] = AdvSimd.ReverseElement8(Vector128.Create(block.Slice(i * 16, 16)).AsUInt32());

            // 16 iterations of four rounds make 64 rounds, and windows acts as a four-slot ring
            // indexed by i & 3.
            for (var i = 0; i < 16; i++)
            {
                var wk = windows[i & 3] + Vector128.Create((ReadOnlySpan<uint>)K.AsSpan(i * 4));
                // HashUpdate2 needs abcd as it was before HashUpdate1 replaced it.
                var abcdInput = abcd;
                abcd = ArmSha256.HashUpdate1(abcd, efgh, wk);
                efgh = ArmSha256.HashUpdate2(efgh, abcdInput, wk);
                // For i below 12, the slot just consumed is refilled with the words for iteration
                // i + 4; for example, i = 0 produces words 16-19, used at i = 4. The last four
                // iterations need no further words.
                if (i < 12)
                    windows[i & 3] = ArmSha256.ScheduleUpdate1(
                        ArmSha256.ScheduleUpdate0(windows[i & 3], windows[(i + 1) & 3]),
                        windows[(i + 2) & 3],
                        windows[(i + 3) & 3]);
            }

            (abcd + abcdSaved).CopyTo(_state);
            (efgh + efghSaved).CopyTo(_state, 4);
        }

        protected override void Compress(ReadOnlySpan<byte> block)
        {
            // Checked on every block; when the instructions are unavailable, the scalar rounds
            // below run instead.
            if (ArmSha256.IsSupported)
            {
                CompressArm(block);
                return;
            }

            var w = _w;
            for (var i = 0; i < 16; i++) w[i] = BinaryPrimitives.ReadUInt32BigEndian(block.Slice(i * 4, 4));

            // Expands the 16 input words to 64 using the two small sigma functions over earlier
            // words.
            for (var i = 16; i < 64; i++)
            {
                var s0 = BitOperations.RotateRight(w[i - 15], 7) ^ BitOperations.RotateRight(w[i - 15], 18) ^
                         (w[i - 15] >> 3);
                var s1 = BitOperations.RotateRight(w[i - 2], 17) ^ BitOperations.RotateRight(w[i - 2], 19) ^
                         (w[i - 2] >> 10);
                w[i] = w[i - 16] + s0 + w[i - 7] + s1;
            }

            // Working copies; the state changes only through the additions after all 64 rounds.
            var a = _state[0];
            var b = _state[1];
            var c = _state[2];
            var d = _state[3];
            var e = _state[4];
            var f = _state[5];
            var g = _state[6];
            var h = _state[7];
            for (var i = 0; i < 64; i++)
            {
                var s1 = BitOperations.RotateRight(e, 6) ^ BitOperations.RotateRight(e, 11) ^
                         BitOperations.RotateRight(e, 25);
                var ch = (e & f) ^ (~e & g);
                var t1 = h + s1 + ch + K[i] + w[i];
                var s0 = BitOperations.RotateRight(a, 2) ^ BitOperations.RotateRight(a, 13) ^
                         BitOperations.RotateRight(a, 22);
                var maj = (a & b) ^ (a & c) ^ (b & c);
                var t2 = s0 + maj;
                h = g;
                g = f;
                f = e;
                e = d + t1;
                d = c;
                c = b;
                b = a;
                a = t1 + t2;
            }

            _state[0] += a;
            _state[1] += b;
            _state[2] += c;
            _state[3] += d;
            _state[4] += e;
            _state[5] += f;
            _state[6] += g;
            _state[7] += h;
        }

        protected override byte[] Digest()
        {
            var digest = new byte[32];
            // Each state word is written big-endian, four bytes per word, giving 32 bytes.
            for (var i = 0; i < 8; i++) BinaryPrimitives.WriteUInt32BigEndian(digest.AsSpan(i * 4), _state[i]);

            return digest;
        }
    }

    public sealed class ManagedSha1 : BlockHash
    {
        /// <summary>
        /// The five 32-bit chaining words; _w holds the 80-word schedule and is reused across
        /// blocks.
        /// </summary>
        private readonly uint[] _state = new uint[5];
        private readonly uint[] _w = new uint[80];

        public ManagedSha1()
        {
            HashSizeValue = 160;
            Reset();
        }

        protected override void Reset()
        {
            _state[0] = 0x67452301;
            _state[1] = 0xefcdab89;
            _state[2] = 0x98badcfe;
            _state[3] = 0x10325476;
            _state[4] = 0xc3d2e1f0;
        }

        protected override void Compress(ReadOnlySpan<byte> block)
        {
            var w = _w;
            for (var i = 0; i < 16; i++) w[i] = BinaryPrimitives.ReadUInt32BigEndian(block.Slice(i * 4, 4));

            // Each expanded word is the XOR of four earlier words rotated left by one bit.
            for (var i = 16; i < 80; i++)
                w[i] = BitOperations.RotateLeft((w[i - 3] ^ w[i - 8] ^ w[i - 14] ^ w[i - 16]), 1);

            var a = _state[0];
            var b = _state[1];
            var c = _state[2];
            var d = _state[3];
            var e = _state[4];
            for (var i = 0; i < 80; i++)
            {
                uint f;
                uint k;
                // Four stages of 20 rounds, each with its own function and constant; rounds 20-39
                // and 60-79 share the same XOR function.
                switch (i)
                {
                    case < 20:
                        f = (b & c) | (~b & d);
                        k = 0x5a827999;
                        break;
                    case < 40:
                        f = b ^ c ^ d;
                        k = 0x6ed9eba1;
                        break;
                    case < 60:
                        f = (b & c) | (b & d) | (c & d);
                        k = 0x8f1bbcdc;
                        break;
                    default:
                        f = b ^ c ^ d;
                        k = 0xca62c1d6;
                        break;
                }

                var temp = BitOperations.RotateLeft(a, 5) + f + e + k + w[i];
                e = d;
                d = c;
                // b is rotated left by 30 bits as it moves into c.
                c = BitOperations.RotateLeft(b, 30);
                b = a;
                a = temp;
            }

            _state[0] += a;
            _state[1] += b;
            _state[2] += c;
            _state[3] += d;
            _state[4] += e;
        }

        protected override byte[] Digest()
        {
            var digest = new byte[20];
            // Five big-endian state words give the 20-byte digest.
            for (var i = 0; i < 5; i++) BinaryPrimitives.WriteUInt32BigEndian(digest.AsSpan(i * 4), _state[i]);

            return digest;
        }
    }
}
