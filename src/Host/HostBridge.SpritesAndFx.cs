using Godot;
using static Godot.GD;
using System;
using System.Collections.Concurrent;
using static Godot.Colors;


namespace Peldelix.Host;

public static partial class HostBridge {
    /// <summary>
    /// What one world-space icon will show. `Slot` is -1 for none.
    /// </summary>
    public readonly record struct WorldSprite(uint Type, uint TextureHash, Color Colour,
        uint Entity, bool Persistent, bool Fading,
        Vector3 Anchor, float Scale, float SecondsLeft, float Age, string Title, string Opinion,
        bool Pooled = false, int Slot = -1, uint Object = 0, bool PlayerTwo = false);

    /// <summary>
    /// One live FX instance for the inspector rows and how many of its particles are alive.
    /// `StatedColour` is `null` when none.
    /// </summary>
    public readonly partial record struct ActiveFx(uint Instance, uint Handle, uint NameHash, bool Alive, bool Emitting,
        bool Stale, uint LiveParticles, Vector3 Position, Vector3[] Rows, bool Root,
        float Intensity, float Scale, float Fade, uint Owner = 0, uint Attached = 0,
        bool HasGuestTwin = false, bool NamesEffect = false, Color? StatedColour = null,
        uint StatedFlushes = 0, bool SaturationMask = false,
        bool SplineStated = false, bool SplineOverride = false);
}
