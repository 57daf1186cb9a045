/*
 * Stores a set of event kinds as bits in four fixed 64-bit fields, so copying the value never
 * allocates. With returns a new mask with one bit added, and Has tests a bit. Both quietly ignore
 * kinds outside 0..255.
 */
using System;

namespace Peldelix.Mods
{
    /// <summary>
    /// 256-bit event mask. Bit N = ModApi.Events kind N (0..255).
    /// Immutable value: With/Has/IsZero. Storage is four 64-bit words.
    /// </summary>
    public readonly struct ModEventMask : IEquatable<ModEventMask>
    {
        public const int Words = 4;
        public const int Capacity = Words * 64;

        private readonly ulong _w0, _w1, _w2, _w3;

        private ModEventMask(ulong w0, ulong w1, ulong w2, ulong w3)
        {
            _w0 = w0; _w1 = w1; _w2 = w2; _w3 = w3;
        }

        public bool IsZero => (_w0 | _w1 | _w2 | _w3) == 0;

        /// <summary>64-bit word at index 0..3; any other index yields 0.</summary>
        public ulong Word(int index) => index switch
        {
            0 => _w0,
            1 => _w1,
            2 => _w2,
            3 => _w3,
            _ => 0,
        };

        /// <summary>
        /// The kind selects word kind/64 and bit kind%64, so kind 130 reads bit 2 of word 2; the
        /// range check runs first so negative kinds never reach the division.
        /// </summary>
        public bool Has(int kind) => kind >= 0 && kind < Capacity
                                     && ((Word(kind / 64) >> (kind % 64)) & 1UL) != 0;

        public ModEventMask With(int kind)
        {
            // An out-of-range kind returns the mask unchanged instead of throwing.
            if (kind < 0 || kind >= Capacity) return this;
            ulong bit = 1UL << (kind % 64);
            // The range check guarantees a word index of 0..3, so the default arm is word 3; kind
            // 200 sets bit 8 there.
            return (kind / 64) switch
            {
                0 => new ModEventMask(_w0 | bit, _w1, _w2, _w3),
                1 => new ModEventMask(_w0, _w1 | bit, _w2, _w3),
                2 => new ModEventMask(_w0, _w1, _w2 | bit, _w3),
                _ => new ModEventMask(_w0, _w1, _w2, _w3 | bit),
            };
        }

        public bool Equals(ModEventMask other)
            => _w0 == other._w0 && _w1 == other._w1 && _w2 == other._w2 && _w3 == other._w3;

        public override bool Equals(object? obj) => obj is ModEventMask m && Equals(m);
        public override int GetHashCode() => HashCode.Combine(_w0, _w1, _w2, _w3);
        public static bool operator ==(ModEventMask a, ModEventMask b) => a.Equals(b);
        public static bool operator !=(ModEventMask a, ModEventMask b) => !a.Equals(b);
    }
}
