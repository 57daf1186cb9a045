using System;
using System.Runtime.CompilerServices;
using Godot;

namespace Peldelix.Lighting;

public static partial class Engine_VolumetricLightShafts
{
    /// <summary>
    /// The snapshot arrays are sized from these limits, so the counts must never exceed them.
    /// </summary>
    public const int MaxShaftLights = 64;
    public const int MaxMistVolumes = 16;

    public const int MaxCapsules = 32;

    public static int MaxActiveShaftLights = 16;

    private static readonly object SyncRoot = new();

    private static Vector3 _mediumScattering;
    private static float _mediumExtinction;
    private static float _mediumAnisotropy = 0.65f;
    private static float _fogStart;
    private static int _mediumGeneration;

    // Current-frame volume.
    private static bool _active;
    private static int _lightCount;
    private static int _mistCount;
    private static int _capsuleCount;

    // Last completed volume — the draw frame reads it (main → draw handoff, see `TrySnapshot`).
    private static readonly ShaftLightInput[] SnapshotLights = new ShaftLightInput[MaxShaftLights];
    private static readonly MistVolumeSnapshot[] SnapshotMists = new MistVolumeSnapshot[MaxMistVolumes];
    private static readonly VolumetricCapsule[] SnapshotCapsules = new VolumetricCapsule[MaxCapsules];
    private static Vector3 _snapshotScattering;
    private static float _snapshotExtinction;
    private static float _snapshotAnisotropy = 0.65f;
    private static float _snapshotFogStart;

    /// <summary>
    /// A candidate light for the shaft lantern. Pure data, without a light node dependency — the caller builds
    /// one of these per light in its own scan; `ScoreCandidateLight` does the scoring.
    /// </summary>
    public readonly record struct ShaftCandidateSpec(
        Vector3 Position,
        float Range,
        Vector3 LinearColor,
        float Energy,
        float FogEnergyScale,
        bool WasActive);

    /// <summary>
    /// Scores one candidate light for slot-fill into a fixed-size lantern — higher means a stronger ask to be
    /// included this frame. The score is a brightness × reach × energy-scale ÷ distance estimate of what the
    /// light contributes to the fog (only the ordering matters); the ×1.15 hysteresis multiplier is applied
    /// when the light was active last frame, so a light near the score floor doesn’t flap in and out.
    /// Ranges of ≤1 mm, and energies/energy-scales of ≤0.0001, can’t carry a meaningful beam and score 0.
    /// </summary>
    public static float ScoreCandidateLight(
        Vector3 eye, Vector3 lightPos, float range,
        Vector3 linearColor, float energy, float fogEnergyScale, bool wasActive)
    {
        if (range <= 0.001f || energy <= 0.0001f || fogEnergyScale <= 0.0001f) return 0f;

        // Negative components are clamped to zero; luminance is the BT.709 weighting
        // (0.2126·R + 0.7152·G + 0.0722·B).
        float r = MathF.Max(linearColor.X, 0f);
        float g = MathF.Max(linearColor.Y, 0f);
        float b = MathF.Max(linearColor.Z, 0f);
        float luma = 0.2126f * r + 0.7152f * g + 0.0722f * b;
        if (luma <= 1e-5f) return 0f;

        // `.DistanceSquaredTo` saves a sqrt; the 2 m floor keeps a camera sitting essentially on top of a lamp
        // from scoring unboundedly higher than one a few metres away.
        float distSquared = MathF.Max(eye.DistanceSquaredTo(lightPos), 4f);
        float effectiveRange = MathF.Min(range, 16f); // a light's own reach, capped at 16 m

        // Worked example: luma 1, energy 2, scale 1, range 10, light 4 m away gives 1·2·1·10/16 =
        // 1.25, or 1.4375 if it was active last frame.
        float score = luma * energy * fogEnergyScale * effectiveRange / distSquared;
        return wasActive ? score * ActiveHysteresisMultiplier : score;
    }

    public const float MaxFogRangeMetres = 80f;
    public const float ActiveHysteresisMultiplier = 1.15f;
    public static int MediumGeneration => _mediumGeneration;

    public static void SetMedium(float density, Color linearTint, float anisotropy = 0.65f, float fogStart = 0f)
    {
        lock (SyncRoot)
        {
            if (density <= 0.00001f)
            {
                // No medium active this frame.
                if (_mediumExtinction != 0f || _mediumScattering != Vector3.Zero) _mediumGeneration++;
                _mediumScattering = Vector3.Zero;
                _mediumExtinction = 0f;
                _mediumAnisotropy = anisotropy;
                _fogStart = 0f;
                // Clearing `_active` and `_lightCount` makes `TrySnapshot` return false until the
                // volume is filled again.
                _active = false;
                _lightCount = 0;
                return;
            }

            // Extinction is the larger of a linear and a square-root term, so thin fog stays
            // visible. At density 0.001 the root term wins (0.0044 against 0.0022); at 0.01 the
            // linear term wins (0.022 against 0.014). The two terms cross near density 0.004.
            float densityExtinction = MathF.Max(density * 2.2f, MathF.Sqrt(density) * 0.14f);
            Color tint = new(
                MathF.Max(linearTint.R, 0f),
                MathF.Max(linearTint.G, 0f),
                MathF.Max(linearTint.B, 0f));
            float largest = MathF.Max(tint.R, MathF.Max(tint.G, tint.B));
            // Each channel moves only a quarter of the way from white toward its ratio to the
            // brightest channel. A tint of (1, 0.5, 0) becomes (1, 0.875, 0.75), so every
            // component is at least 0.75.
            Vector3 normalized = largest > 0.0001f
                ? new Vector3(
                    Mathf.Lerp(1f, tint.R / largest, 0.25f),
                    Mathf.Lerp(1f, tint.G / largest, 0.25f),
                    Mathf.Lerp(1f, tint.B / largest, 0.25f))
                : Vector3.One;
            Vector3 scattering = normalized * densityExtinction;
            // A negative fog start is treated as 0.
            float clampedFogStart = MathF.Max(fogStart, 0f);
            // `_mediumExtinction` holds the raw density, not the derived extinction, so it is
            // compared against `density`. The generation bumps once when any parameter moves past
            // its tolerance.
            if (_mediumScattering.DistanceSquaredTo(scattering) > 1e-8f
                || MathF.Abs(_mediumExtinction - density) > 0.000001f
                || MathF.Abs(_mediumAnisotropy - anisotropy) > 0.0001f
                || MathF.Abs(_fogStart - clampedFogStart) > 0.001f)
                _mediumGeneration++;
            _mediumScattering = scattering;
            _mediumExtinction = density;
            _mediumAnisotropy = anisotropy;
            _fogStart = clampedFogStart;
        }
    }

    public static bool HasActiveMedium
    {
        get
        {
            // Any density above the threshold gives scattering of at least 0.75 × extinction per
            // channel, so this is true exactly when `SetMedium` last received such a density.
            lock (SyncRoot) return _mediumScattering.X > 0.000001f
                                  || _mediumScattering.Y > 0.000001f
                                  || _mediumScattering.Z > 0.000001f;
        }
    }

    // Squared distance from `p` to the segment (a, b), with the projection parameter clamped to [0, 1].
    private static float PointSegmentDistanceSquared(Vector3 p, Vector3 a, Vector3 b)
    {
        Vector3 ab = b - a;
        float abLenSquared = ab.LengthSquared();
        // A segment shorter than 1 mm is treated as the point `a`, which avoids dividing by a
        // near-zero length.
        if (abLenSquared <= 0.000001f) return p.DistanceSquaredTo(a);
        float t = System.Math.Clamp((p - a).Dot(ab) / abLenSquared, 0f, 1f);
        Vector3 closest = a + ab * t;
        return p.DistanceSquaredTo(closest);
    }

    /// <summary>
    /// Clears the current-frame volume (inactive, no shafts/mists/capsules). The snapshot itself stays
    /// whatever it last was.
    /// </summary>
    public static void HideVolume()
    {
        lock (SyncRoot)
        {
            // The snapshot arrays keep their contents, but `TrySnapshot` checks these fields and
            // returns false.
            _active = false;
            _lightCount = 0;
            _mistCount = 0;
            _capsuleCount = 0;
        }
    }

    public readonly record struct ShaftLightInput(
        Vector3 Position,
        float StatedRange,
        float NodeRange,
        Vector3 LinearColor,
        float Energy,
        float FogEnergyScale,
        Vector4 AtlasRect,
        bool IndoorFromOutside,
        Vector3 SpotDir = default,
        float SpotCosHalfAngle = -2f,
        uint CasterMask = 0);

    public readonly record struct VolumetricCapsule(
        Vector3 SegA,
        float Radius,
        Vector3 SegB,
        float Feather);

    public readonly record struct MistVolumeSnapshot(
        Vector3 Min,
        float Extinction,
        Vector3 Max,
        float Flatten,
        Vector3 LinearAlbedo,
        Vector4 NoiseScaleOffset);

    /// <summary>
    /// Overload without mists or capsules; `hostNode` is not used.
    /// </summary>
    public static void Update(Node hostNode, Vector3 eye, System.ReadOnlySpan<ShaftLightInput> lights)
        => Update(eye, lights, System.ReadOnlySpan<MistVolumeSnapshot>.Empty, System.ReadOnlySpan<VolumetricCapsule>.Empty);

    /// <summary>
    /// Copies the last completed volume into the given buffers (each clamped to its destination length)
    /// together with the medium parameters. Returns false when the classic material path is active, volumetric
    /// fog is disabled, or the volume is inactive or has no lights.
    /// </summary>
    public static bool TrySnapshot(
        Span<ShaftLightInput> lightsDst, out int lightCount,
        Span<MistVolumeSnapshot> mistsDst, out int mistCount,
        Span<VolumetricCapsule> capsulesDst, out int capsuleCount,
        out Vector3 mediumScattering, out float mediumExtinction, out float mediumAnisotropy, out float fogStart)
    {
        // Outputs are set first so every false return hands back zeroes, and an anisotropy that
        // matches the field default.
        lightCount = 0;
        mistCount = 0;
        capsuleCount = 0;
        mediumScattering = Vector3.Zero;
        mediumExtinction = 0f;
        mediumAnisotropy = 0.65f;
        fogStart = 0f;

        // These global switches are read before taking the lock.
        if (Peldelix.Models.Engine_ClassicMaterial.Active || !Engine_LightingFrame.VolumetricFogEnabled) return false;

        lock (SyncRoot)
        {
            if (!_active || _lightCount <= 0) return false;

            // Entries beyond a destination's length are dropped. The returned counts give how many
            // were copied.
            lightCount = Math.Min(_lightCount, lightsDst.Length);
            mistCount = Math.Min(_mistCount, mistsDst.Length);
            capsuleCount = Math.Min(_capsuleCount, capsulesDst.Length);
            SnapshotLights.AsSpan(0, lightCount).CopyTo(lightsDst);
            SnapshotMists.AsSpan(0, mistCount).CopyTo(mistsDst);
            SnapshotCapsules.AsSpan(0, capsuleCount).CopyTo(capsulesDst);
            mediumScattering = _snapshotScattering;
            mediumExtinction = _snapshotExtinction;
            mediumAnisotropy = _snapshotAnisotropy;
            fogStart = _snapshotFogStart;
            return true;
        }
    }
}
