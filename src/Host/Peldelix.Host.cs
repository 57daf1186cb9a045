/*
 * Defines the value types that carry guest entity state to the host: attachments, stated effects,
 * entity poses with highlight and appearance, and placements, plus a cache that turns byte ranges
 * into strings. GuestEntity embeds an EntityAppearance whose flag bits and alpha values decide
 * whether an entity is drawn.
 */
using Godot;
using Peldelix.Host;
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;

namespace Peldelix.Host;

public static partial class HostBridge
{
    public readonly partial record struct GuestAttachment
    {
        /// <summary>
        /// Output order is Child, Parent, Index, Ticket, Dummy, which positional patterns and tuple
        /// deconstruction rely on.
        /// </summary>
        public void Deconstruct(out uint Child, out uint Parent, out int Index, out uint Ticket, out string Dummy)
        {
            Child  = this.Child;
            Parent = this.Parent;
            Index  = this.Index;
            Ticket = this.Ticket;
            Dummy  = this.Dummy;
        }
    }

    /// <summary>
    /// Hashes each byte range with 64-bit FNV-1a and reuses the decoded string when the hash and
    /// the bytes both match.
    /// </summary>
    sealed class ByteStrings(Encoding encoding)
    {
        const int Capacity = 4096;

        readonly Dictionary<ulong, (byte[] Bytes, string Text)> _known = [];

        public string Get(byte[] buffer, int at, int length)
        {
            // Zero-length input returns early and never touches the cache.
            if (length == 0)
                return string.Empty;

            var span = buffer.AsSpan(at, length);

            ulong hash = 14695981039346656037UL;
            foreach (byte value in span)
                hash = unchecked((hash ^ value) * 1099511628211UL);

            // The byte comparison guards against hash collisions; a colliding range is decoded and
            // replaces the older entry.
            if (_known.TryGetValue(hash, out var cached)
                && span.SequenceEqual(cached.Bytes))
                return cached.Text;

            // At 4096 entries the whole cache is dropped rather than evicting single entries.
            if (_known.Count >= Capacity)
                _known.Clear();

            string text = encoding.GetString(span);
            // ToArray keeps a private copy, so later writes to the caller's buffer cannot change
            // what is compared.
            _known[hash] = (span.ToArray(), text);
            return text;
        }
    }

    public readonly record struct GuestStatedFx(
        uint Instance,
        uint Sequence,
        float P0, float P1, float P2, float P3,
        float Q0, float Q1, float Q2, float Q3
    );

    /// <summary>
    /// Changed defaults to true, and Highlight 255 means no highlight.
    /// </summary>
    public readonly record struct GuestEntity(
        Vector3   Position,
        Quaternion Rotation,
        uint ModelHash,
        uint Address,
        ulong UniqueId,
        uint RecordHash,
        bool Changed   = true,
        Vector3    PreviousPosition = default,
        Quaternion PreviousRotation = default,
        bool Interpolate = false,
        uint Highlight   = 255u,
        EntityAppearance Appearance = default
    )
    {
        public bool  Highlighted    => Highlight != 255u;
        /// <summary>
        /// Bits 8–15 are red, 16–23 green, 24–31 blue, and the low byte is alpha; 0x0000FF80 gives
        /// red 255, green 0, blue 0, alpha 128.
        /// </summary>
        public Color HighlightColour
            => Color.Color8(
                (byte)(Highlight >>  8),
                (byte)(Highlight >> 16),
                (byte)(Highlight >> 24),
                (byte) Highlight);
    }

    public readonly record struct EntityAppearance(
        float Alpha,
        float CameraAlpha,
        float Scale,
        Vector4 TintLanes,
        uint Flags
    )
    {
        public static readonly EntityAppearance Constructed = new(1f, 1f, 1f, Vector4.One, 1u);

        public float Alpha { get; init; } = Alpha;
        public float CameraAlpha { get; init; } = CameraAlpha;
        public float Scale { get; init; } = Scale;
        public Vector4 TintLanes { get; init; } = TintLanes;
        public uint Flags { get; init; } = Flags;

        public const uint DrawableFlag = 1u;
        public const uint SaturationFlag = 2u;
        public const uint NoAlphaDepthFlag = 4u;
        public const uint DeadCreatureFlag = 8u;

        public bool Drawable => (Flags & DrawableFlag) != 0;
        public bool SaturationMask => (Flags & SaturationFlag) != 0;
        public bool NoAlphaDepthWrites => (Flags & NoAlphaDepthFlag) != 0;
        public bool IsDeadCreature => (Flags & DeadCreatureFlag) != 0;
        /// <summary>
        /// Clears only the dead-creature bit and keeps every other field.
        /// </summary>
        public EntityAppearance VisualOnly => IsDeadCreature
            ? this with { Flags = Flags & ~DeadCreatureFlag }
            : this;
        public float Opacity => Alpha * CameraAlpha;
        /// <summary>
        /// With Alpha 0.5 and CameraAlpha 0, Opacity is 0, so the entity is drawn only when
        /// principal is true.
        /// </summary>
        public bool Drawn(bool principal) => Drawable && (Opacity > 0.0001f || principal && Alpha >= 0.0001f);
        public bool Submitted => Opacity > 0f;
        /// <summary>
        /// The dead-creature bit is ignored, and Flags must otherwise be exactly DrawableFlag.
        /// </summary>
        public bool IsConstructed => Alpha == 1f && CameraAlpha == 1f && Scale == 1f
            && (Flags & ~DeadCreatureFlag) == DrawableFlag
            && TintLanes == Vector4.One;
    }

    public readonly record struct UnknownPlacement(
        uint Vtable,
        uint Entities
    );
}
