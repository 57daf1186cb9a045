using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Host;

namespace Peldelix.Fx;

// Mirrors the host's decal list into a fixed ring of slots.
//
// Frame layout: 27 words per decal - serial, owner, texture, position, direction,
// half extents and, from word 15, the owner's world matrix.
public sealed class Engine_DecalFeed
{
    public const int Slots = 50;
    const int Words = 27;

    readonly uint[] _words = new uint[Slots * Words];
    readonly Decal[] _slots = new Decal[Slots];
    /// <summary>
    /// Starts at uint.MaxValue so the first Pump restates, unless the host reports that same
    /// serial.
    /// </summary>
    uint _serial = uint.MaxValue;
    int _count;

    public sealed class Decal
    {
        public uint Serial, Owner, Texture;
        public Vector3 Position, Direction;
        public Vector2 Half;

        // The decal in its owner's own frame, for as long as `Owner` is set.
        internal Vector3 LocalPosition, LocalDirection;
    }

    public ReadOnlySpan<Decal> Ring => _slots;

    public void Pump()
    {
        _count = (int)HostBridge.GetDecals(_words, out uint serial);
        // Slots are rebuilt only when the host's serial changes; in between, owned decals are only
        // moved.
        if (serial != _serial) { _serial = serial; Restate(); }
        foreach (Decal d in _slots) if (d != null) Follow(d);
    }

    void Restate()
    {
        var live = new HashSet<uint>();
        // Dead slots are cleared before adding, so their places are reused in this same pass.
        for (int i = 0; i < _count; i++) live.Add(_words[i * Words]);
        for (int i = 0; i < Slots; i++) if (_slots[i] != null && !live.Contains(_slots[i].Serial)) _slots[i] = null;

        for (int i = 0; i < _count; i++)
        {
            uint serial = _words[i * Words];
            // A decal already held keeps its slot and the local frame captured when it arrived.
            if (Array.Exists(_slots, d => d != null && d.Serial == serial)) continue;

            int free = Array.FindIndex(_slots, d => d == null);
            // Ring full: the remaining new decals are skipped until a later restate has a free
            // slot.
            if (free < 0) break;
            int o = i * Words;
            var decal = new Decal
            {
                Serial = serial, Owner = _words[o + 1], Texture = _words[o + 2],
                Position = new Vector3(F(o + 3), F(o + 4), F(o + 5)),
                Direction = new Vector3(F(o + 7), F(o + 8), F(o + 9)),
                Half = new Vector2(F(o + 11), F(o + 12)),
            };
            if (decal.Owner != 0)
            {
                // The local frame is taken once, from the owner's matrix in the frame the decal
                // first appears.
                Transform3D toLocal = OwnerMatrix(o).AffineInverse();
                decal.LocalPosition = toLocal * decal.Position;
                decal.LocalDirection = toLocal.Basis * decal.Direction;
            }
            _slots[free] = decal;
        }
    }

    // A decal without an owner stays where it was put; an owned one follows its
    // owner's current matrix.
    void Follow(Decal decal)
    {
        if (decal.Owner == 0) return;
        // Found by serial in the current frame; a decal missing from it keeps its last position.
        for (int i = 0; i < _count; i++)
        {
            int o = i * Words;
            if (_words[o] != decal.Serial) continue;
            Transform3D owner = OwnerMatrix(o);

            decal.Position = owner * decal.LocalPosition;
            // Normalized so scale in the owner's matrix does not change the direction's length.
            decal.Direction = (owner.Basis * decal.LocalDirection).Normalized();
            return;
        }
    }

    Transform3D OwnerMatrix(int o)
    {
        // 12 words from word 15, row-major 3x4 with translation in each row's last word; 15 + 12 =
        // 27 words.
        int m = o + 15;
        return new Transform3D(
            new Basis(new Vector3(F(m), F(m + 4), F(m + 8)),
                      new Vector3(F(m + 1), F(m + 5), F(m + 9)),
                      new Vector3(F(m + 2), F(m + 6), F(m + 10))),
            new Vector3(F(m + 3), F(m + 7), F(m + 11)));
    }

    float F(int at) => BitConverter.UInt32BitsToSingle(_words[at]);
}
