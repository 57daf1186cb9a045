using System;
using Godot;

namespace Peldelix.Lighting;

/// <summary>
/// The frame's shaft volume: the lights, mist volumes and occluder capsules the budget chose,
/// published as the snapshot the post effect reads on the draw side.
/// </summary>
public static partial class Engine_VolumetricLightShafts
{
    /// <summary>The share of the way each channel of the medium tint moves from white (see SetMedium).</summary>
    public const float TintBlend = 0.25f;

    /// <summary>
    /// Publishes this frame's volume: the lights, mists and capsules (each clamped to its limit)
    /// with the medium as it stands. An empty light list hides the volume.
    /// </summary>
    public static void Update(Vector3 eye, ReadOnlySpan<ShaftLightInput> lights, ReadOnlySpan<MistVolumeSnapshot> mists, ReadOnlySpan<VolumetricCapsule> capsules)
    {
        lock (SyncRoot)
        {
            _lightCount = Math.Min(lights.Length, MaxShaftLights);
            _mistCount = Math.Min(mists.Length, MaxMistVolumes);
            _capsuleCount = Math.Min(capsules.Length, MaxCapsules);
            _active = _lightCount > 0;
            lights.Slice(0, _lightCount).CopyTo(SnapshotLights);
            mists.Slice(0, _mistCount).CopyTo(SnapshotMists);
            capsules.Slice(0, _capsuleCount).CopyTo(SnapshotCapsules);
            _snapshotScattering = _mediumScattering;
            _snapshotExtinction = _mediumExtinction;
            _snapshotAnisotropy = _mediumAnisotropy;
            _snapshotFogStart = _fogStart;
        }
    }

    /// <summary>
    /// The capsules a light can be shadowed by: bit i is set when capsule i comes within the
    /// light's reach (its radius and feather included). Only the first 32 capsules have a bit.
    /// </summary>
    public static uint ComputeLightCapsuleMask(Vector3 at, float reach, ReadOnlySpan<VolumetricCapsule> capsules)
    {
        uint mask = 0u;
        int count = Math.Min(capsules.Length, 32);
        for (int i = 0; i < count; i++)
        {
            var capsule = capsules[i];
            float within = MathF.Max(reach, 0f) + capsule.Radius + capsule.Feather;
            if (PointSegmentDistanceSquared(at, capsule.SegA, capsule.SegB) <= within * within) mask |= 1u << i;
        }
        return mask;
    }

    /// <summary>
    /// The snapshot as the shaft pass reads it: the lights, mists and capsules, the direction
    /// towards the sun the post effect draws, and the medium as brightness (the luma of its
    /// scattering over its extinction), tint blend, the guest's mist strength and the colour
    /// contrast of its scattering (brightest over dimmest channel).
    /// </summary>
    public static bool TrySnapshot(
        Span<ShaftLightInput> lightsDst, out int lightCount,
        Span<MistVolumeSnapshot> mistsDst, out int mistCount,
        Span<VolumetricCapsule> capsulesDst, out int capsuleCount,
        out Vector3 sunDirectionToEnvironment, out float globalBrightnessScale, out float globalTintBlend,
        out float mistStrengthScale, out float mistColourContrast)
    {
        bool live = TrySnapshot(lightsDst, out lightCount, mistsDst, out mistCount, capsulesDst, out capsuleCount,
            out Vector3 scattering, out float extinction, out _, out _);
        Engine_PostFxSunSources.Snapshot(out var sun);
        sunDirectionToEnvironment = sun.SunDirection;
        float luma = 0.2126f * scattering.X + 0.7152f * scattering.Y + 0.0722f * scattering.Z;
        float derived = MathF.Max(extinction * 2.2f, MathF.Sqrt(MathF.Max(extinction, 0f)) * 0.14f);
        globalBrightnessScale = derived > 1e-6f ? luma / derived : 0f;
        globalTintBlend = TintBlend;
        mistStrengthScale = Peldelix.Level.Engine_GuestAtmosphere.MistStrength;
        float dimmest = MathF.Min(scattering.X, MathF.Min(scattering.Y, scattering.Z));
        float brightest = MathF.Max(scattering.X, MathF.Max(scattering.Y, scattering.Z));
        mistColourContrast = dimmest > 1e-6f ? brightest / dimmest : 1f;
        return live;
    }
}
