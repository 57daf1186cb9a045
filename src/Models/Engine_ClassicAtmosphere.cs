/*
 * Builds two one-row lookup textures for sky shading from a per-frame float array: a 256-texel
 * RGBA8 extinction ramp and a 64-texel half-float RGBA in-scattering ramp. Update copies the frame
 * values both ramps depend on into a snapshot and returns early when the snapshot matches the
 * previous one. Otherwise it refills both byte buffers and uploads them into the existing
 * textures. The textures are created lazily, once, under a lock, by either the property getters or
 * Update, so readers can fetch them before any Update has run.
 */
using System;
using System.Buffers.Binary;
using System.Threading;
using Godot;
using Peldelix.Textures;

namespace Peldelix.Models;

public static class Engine_ClassicAtmosphere
{
    private const int ExtinctionWidth = 256;
    private const int InScatteringWidth = 64;
    private static readonly byte[] _extinction = new byte[ExtinctionWidth * 4];
    /// <summary>
    /// Eight bytes per texel: four half-float channels of two bytes each.
    /// </summary>
    private static readonly byte[] _inScattering = new byte[InScatteringWidth * 4 * 2];
    /// <summary>
    /// Update fills 31 of the 32 slots (12 raw values, 13 theme entries, and two extra lanes for
    /// each of three of them), so the last slot stays zero in both arrays.
    /// </summary>
    private static readonly float[] _inputs = new float[8 + 4 + 20];
    private static readonly float[] _lastInputs = new float[8 + 4 + 20];
    private static ImageTexture _extinctionTexture;
    private static ImageTexture _inScatteringTexture;
    private static readonly object CreateGate = new();
    /// <summary>
    /// Forces the first Update to rebuild, even when its snapshot equals the all-zero initial
    /// _lastInputs.
    /// </summary>
    private static bool _ever;
    private static long _rebuilds;

    public static ImageTexture ExtinctionTexture
    {
        get
        {
            EnsureCreated();
            return _extinctionTexture;
        }
    }

    public static ImageTexture InScatteringTexture
    {
        get
        {
            EnsureCreated();
            return _inScatteringTexture;
        }
    }

    public static long Rebuilds => _rebuilds;

    /// <summary>
    /// Reads frame entries up to index 116, so the array must have at least 117 elements.
    /// </summary>
    public static void Update(float[] frame)
    {
        int at = 0;
        for (int ramp = 16; ramp < 28; ramp++)
        {
            _inputs[at++] = frame[ramp];
        }

        foreach (int index in new[] { 7, 8, 9, 10, 11, 12, 14, 15, 16, 17, 18, 19, 20 })
        {
            int slot = 36 + index * 4;
            _inputs[at++] = frame[slot];
            if (index is 10 or 11 or 19)
            {
                _inputs[at++] = frame[slot + 1];
                _inputs[at++] = frame[slot + 2];
            }
        }

        // An unchanged snapshot means both ramps would come out identical, so the rebuild and
        // upload are skipped.
        if (_ever && _inputs.AsSpan().SequenceEqual(_lastInputs))
        {
            return;
        }

        _inputs.AsSpan().CopyTo(_lastInputs);
        _ever = true;
        _rebuilds++;
        // Upload needs the textures to exist, and Update may run before either getter.
        EnsureCreated();
        FillExtinction(frame);
        FillInScattering(frame);
        Engine_TextureUpload.UpdateFromData(_extinctionTexture, ExtinctionWidth, 1, false, Image.Format.Rgba8, _extinction);
        Engine_TextureUpload.UpdateFromData(_inScatteringTexture, InScatteringWidth, 1, false, Image.Format.Rgbah, _inScattering);
    }

    /// <summary>
    /// Double-checked creation: the in-scattering texture is assigned last with Volatile.Write, so
    /// a non-null read on the fast path implies the extinction texture is already set.
    /// </summary>
    private static void EnsureCreated()
    {
        if (Volatile.Read(ref _inScatteringTexture) is not null)
        {
            return;
        }

        lock (CreateGate)
        {
            if (_inScatteringTexture is not null)
            {
                return;
            }

            _extinctionTexture = Engine_TextureUpload.CreateTexture(Image.CreateEmpty(ExtinctionWidth, 1, false, Image.Format.Rgba8), false);
            var blank = Image.CreateEmpty(InScatteringWidth, 1, false, Image.Format.Rgbah);
            Volatile.Write(ref _inScatteringTexture, Engine_TextureUpload.CreateTexture(blank, false));
        }
    }

    /// <summary>
    /// Theme entries are four floats wide starting at frame[36]; for example, index 10 lane 2 reads
    /// frame[78].
    /// </summary>
    private static float Theme(float[] frame, int index, int lane = 0)
    {
        return frame[36 + index * 4 + lane];
    }

    /// <summary>
    /// Texel i stands for height i*7.8125, up to 2000 at i = 256. The distance is a power curve in
    /// that height, fitted so that at height mieH it equals rayleigh0*mieH, and at atmosphereH it
    /// adds mieAbsorption0*(atmosphereH - mieH) to that. At texel 0 the distance is 0, giving full
    /// transmittance.
    /// </summary>
    private static void FillExtinction(float[] frame)
    {
        float rayleighH = Theme(frame, 14);
        float mieH = Math.Max(Theme(frame, 15) - rayleighH, 1f);
        // These clamps keep halfH = mieH/atmosphereH strictly below 1, so log10(halfH) in the
        // exponent is never zero.
        float atmosphereH = Math.Max(Theme(frame, 17) - rayleighH, mieH + 9f);
        // The 0.01 floors keep rho and hg positive, so log10(rho/hg) stays finite.
        float rayleigh0 = Math.Max(Theme(frame, 16), 0.01f);
        float mieAbsorption0 = Math.Max(Theme(frame, 18), 0.01f);
        float hScale = 1f / atmosphereH;
        float currentRho = rayleigh0 * mieH;
        float currentHg = MathF.FusedMultiplyAdd(mieAbsorption0, atmosphereH, MathF.FusedMultiplyAdd(-mieAbsorption0, mieH, currentRho));
        float rho = currentRho * hScale;
        float hg = hScale * currentHg;
        float halfH = hScale * mieH;
        float power = (float)Math.Log10(rho / hg) / (float)Math.Log10(halfH);

        float betaR = frame[20] + frame[16];
        float betaG = frame[21] + frame[17];
        float betaB = frame[22] + frame[18];
        for (int index = 0; index < ExtinctionWidth; index++)
        {
            float distance = (float)Math.Pow(index * 7.8125f * hScale, power) * hg * atmosphereH;
            // Transmittance per channel is exp(-beta*distance); the byte conversion truncates, so
            // 0.5 becomes 127.
            float r = Math.Clamp((float)Math.Exp(-(betaR * distance)), 0f, 1f);
            float g = Math.Clamp((float)Math.Exp(-(betaG * distance)), 0f, 1f);
            float b = Math.Clamp((float)Math.Exp(-(betaB * distance)), 0f, 1f);
            int at = index * 4;
            _extinction[at] = (byte)(r * 255f);
            _extinction[at + 1] = (byte)(g * 255f);
            _extinction[at + 2] = (byte)(b * 255f);
            _extinction[at + 3] = 255;
        }
    }

    /// <summary>
    /// Texel i stands for cosT = i/64, covering 0 to 63/64. Each texel combines a 1+cos² term with
    /// a (1-g²)/(1+g²-2g·cosT)^1.5 phase term, where g depends on sun elevation. It then scales by
    /// a sun color blended between the two theme colors, and by green and blue falloffs.
    /// </summary>
    private static void FillInScattering(float[] frame)
    {
        Vector3 rayleigh = new(frame[16], frame[17], frame[18]);
        Vector3 mie = new(frame[20], frame[21], frame[22]);
        Vector3 toSun = new(frame[24], frame[25], frame[26]);
        float intensity = Theme(frame, 7);
        Vector3 sunHorizon = new(Theme(frame, 10), Theme(frame, 10, 1), Theme(frame, 10, 2));
        Vector3 sunCenter = new(Theme(frame, 11), Theme(frame, 11, 1), Theme(frame, 11, 2));
        float coverage = Theme(frame, 12) + 0.5f;
        float elevation = Elevation(toSun);
        float cos = MathF.Cos(elevation);
        float crossing = -(elevation * 0.0318f);
        float peak = MathF.FusedMultiplyAdd(-elevation, 0.05984f, 0.444f);
        float height = crossing + 0.1f;
        // g is the mean of peak and height; at elevation 0 that is (0.444 + 0.1)/2 = 0.272.
        float g = (float)((peak - height) * 0.5 + height);
        float g2 = g * g;
        float numerator = (float)(1.0 - g2);
        float denominator = g2 + 1f;
        float gTwice = g * 2f;
        Vector3 raylAttenuation = rayleigh * 0.059683103f;
        Vector3 mieTemperature = mie * 0.07957747f;
        Vector3 raySum = rayleigh + mie;
        // A channel whose summed coefficients are zero gets a reciprocal of 0 instead of infinity,
        // which makes that output channel zero.
        Vector3 rayCombination = new(
            raySum.X != 0f ? 1f / raySum.X : 0f,
            raySum.Y != 0f ? 1f / raySum.Y : 0f,
            raySum.Z != 0f ? 1f / raySum.Z : 0f);
        Vector3 coverageDelta = sunHorizon - sunCenter;
        for (int index = 0; index < InScatteringWidth; index++)
        {
            float cosT = index / 64f;
            float raylPhase = (float)(cosT * cosT + 1.0);
            float miePhase = numerator / (float)Math.Pow(MathF.FusedMultiplyAdd(-gTwice, cosT, denominator), 1.5);
            // Blend weight from sunCenter (0) toward sunHorizon (1), clamped to that range.
            float attenuation = Math.Clamp(MathF.FusedMultiplyAdd(cosT, 0.5f, coverage), 0f, 1f);
            float transmission = cosT * cos;
            Vector3 sunAtmosphere = new(
                1f,
                MathF.FusedMultiplyAdd(-0.7f, transmission, 1f),
                MathF.FusedMultiplyAdd(-0.9f, transmission, 1f));
            Vector3 attenuationFactor = new(
                MathF.FusedMultiplyAdd(raylAttenuation.X, raylPhase, mieTemperature.X * miePhase) * rayCombination.X,
                MathF.FusedMultiplyAdd(raylAttenuation.Y, raylPhase, mieTemperature.Y * miePhase) * rayCombination.Y,
                MathF.FusedMultiplyAdd(raylAttenuation.Z, raylPhase, mieTemperature.Z * miePhase) * rayCombination.Z);
            Vector3 sunColor = new(
                MathF.FusedMultiplyAdd(coverageDelta.X, attenuation, sunCenter.X),
                MathF.FusedMultiplyAdd(coverageDelta.Y, attenuation, sunCenter.Y),
                MathF.FusedMultiplyAdd(coverageDelta.Z, attenuation, sunCenter.Z));
            float red = sunAtmosphere.X * intensity * attenuationFactor.X * sunColor.X;
            float green = sunAtmosphere.Y * intensity * attenuationFactor.Y * sunColor.Y;
            float blue = sunAtmosphere.Z * intensity * attenuationFactor.Z * sunColor.Z;

            // Alpha is written as 0 in every texel.
            int at = index * 8;
            WriteHalf(_inScattering, at, red);
            WriteHalf(_inScattering, at + 2, green);
            WriteHalf(_inScattering, at + 4, blue);
            WriteHalf(_inScattering, at + 6, 0f);
        }
    }

    /// <summary>
    /// Returns the angle in radians between the reversed direction and its projection onto the XY
    /// plane. The dot product with that projection is never negative, so mirror-image directions
    /// above and below the plane give the same value. A direction straight along +Z uses the X axis
    /// instead and yields π/2. A zero-length vector or projection returns 0.
    /// </summary>
    private static float Elevation(Vector3 dir)
    {
        Vector3 from = -dir;
        Vector3 horizontal = new(from.X, from.Y, 0f);
        if (MathF.Abs(dir.Z - 1f) < 0.0001f)
        {
            horizontal = new Vector3(1f, 0f, 0f);
        }

        float denominator = MathF.Sqrt(from.Dot(from)) * MathF.Sqrt(horizontal.Dot(horizontal));
        if (denominator <= 0.0001f)
        {
            return 0f;
        }

        float raw = from.Dot(horizontal) / denominator;
        // Values within 0.0001 of ±1 are snapped to exact angles, so rounding just outside that
        // range never reaches Acos.
        if (MathF.Abs(raw - 1f) < 0.0001f)
        {
            return 0f;
        }

        if (MathF.Abs(raw + 1f) < 0.0001f)
        {
            return MathF.PI;
        }

        return MathF.Acos(raw);
    }

    /// <summary>
    /// Rounds to Half, so values beyond its range become infinity, and stores the bits
    /// little-endian to match the Rgbah texel layout.
    /// </summary>
    private static void WriteHalf(byte[] into, int at, float value)
    {
        BinaryPrimitives.WriteUInt16LittleEndian(
            into.AsSpan(at, sizeof(ushort)),
            BitConverter.HalfToUInt16Bits((Half)value));
    }
}
