/*
 * Turns a tone-map theme's flat value array into named post-processing parameters and supplies the
 * small maths helpers used with them. Derive fills a caller-owned Derived object in place.
 * CopyFrom moves one Derived into another while keeping each object's own arrays, so a producer
 * and a consumer can each hold an instance. ChooseColourRoute decides from texture format and
 * usage flags whether the colour buffer is written directly, through a copy, or not at all.
 */
using System;

using Godot;

using Peldelix.Level;

namespace Peldelix.Lighting;

public static class Engine_PostFxModel
{
    public enum ColourRoute
    {
        Unusable = 0,
        Direct = 1,
        Staged = 2
    }

    public sealed class Derived
    {
        public bool TonemapEnabled = true;
        public float[] SunUv = new float[] { 0.5f, 0.5f };

        public float ExposureSpeed = 0.01f;
        public float BlackMin = 0.1f;
        public float MidMin = 0.3f;
        public float WhiteMin = 0.6f;
        public float Knee = 0.36f;
        public float ColourSensitivity = 0.15f;
        public float[] Pct = new float[] { 0.01f, 0.5f, 0.99f };

        public float ContrastEnhancement;
        public float ContrastExponent = 2f;
        public float ContrastMaxDeviation = 32f;

        public float BloomFactor = 1f;
        public float BloomThresholdAvg = 0.9f;
        public float WhiteFactor = 0.9f;
        public float BloomBlurSize = 4f;
        public float[] InverseBloom = new float[] { 0.2f, 0.01f, 0f };

        public float RadialFactor = 0.2f;
        public float RadialFalloff = 0.87f;
        public float RadialMagnification = 0.935f;
        public float RadialBlurSize = 1.4f;
        public float RadialBlurIntensity = 0.9f;

        public float Saturation;
        public float SaturationMasked;
        public float Brightness;
        public float BrightnessMasked;

        public float Darkening;
        public float DarkeningParam;
        public float Gamma = 1f;

        public float DofNearPlane = 1f;
        public float DofNearFocal = 5f;
        public float DofFarFocal = 6f;
        public float DofFarPlane = 60f;
        public float DofNearBlur;
        public float DofFarBlur;

        /// <summary>
        /// Writes into this object's own SunUv, Pct and InverseBloom arrays rather than taking o's,
        /// so the two instances never share arrays. Both objects need at least 2, 3 and 3 elements
        /// in those arrays.
        /// </summary>
        public void CopyFrom(Derived o)
        {
            TonemapEnabled = o.TonemapEnabled;
            SunUv[0] = o.SunUv[0]; SunUv[1] = o.SunUv[1];
            ExposureSpeed = o.ExposureSpeed;
            BlackMin = o.BlackMin; MidMin = o.MidMin; WhiteMin = o.WhiteMin;
            Knee = o.Knee;
            ColourSensitivity = o.ColourSensitivity;
            Pct[0] = o.Pct[0]; Pct[1] = o.Pct[1]; Pct[2] = o.Pct[2];
            ContrastEnhancement = o.ContrastEnhancement;
            ContrastExponent = o.ContrastExponent;
            ContrastMaxDeviation = o.ContrastMaxDeviation;
            BloomFactor = o.BloomFactor;
            BloomThresholdAvg = o.BloomThresholdAvg;
            WhiteFactor = o.WhiteFactor;
            BloomBlurSize = o.BloomBlurSize;
            InverseBloom[0] = o.InverseBloom[0];
            InverseBloom[1] = o.InverseBloom[1];
            InverseBloom[2] = o.InverseBloom[2];
            RadialFactor = o.RadialFactor;
            RadialFalloff = o.RadialFalloff;
            RadialMagnification = o.RadialMagnification;
            RadialBlurSize = o.RadialBlurSize;
            RadialBlurIntensity = o.RadialBlurIntensity;
            Saturation = o.Saturation;
            SaturationMasked = o.SaturationMasked;
            Brightness = o.Brightness;
            BrightnessMasked = o.BrightnessMasked;
            Darkening = o.Darkening;
            DarkeningParam = o.DarkeningParam;
            Gamma = o.Gamma;
            DofNearPlane = o.DofNearPlane;
            DofNearFocal = o.DofNearFocal;
            DofFarFocal = o.DofFarFocal;
            DofFarPlane = o.DofFarPlane;
            DofNearBlur = o.DofNearBlur;
            DofFarBlur = o.DofFarBlur;
        }
    }

    public const int Bins = 512;
    public const float Range = 4f;
    public const int CurveSize = 512;
    public const float ExposureMin = 1f;
    public const float ExposureMax = 16f;
    public const float ExposureBlend = 0.05f;
    public const int GaussianTaps = 7;
    public const float SdrKneeY = 0.58f;
    public const float HdrKneeY = 0.8f;
    public const float MinWhiteX = 2f;
    public const float PeakToneBlend = 0.35f;

    private const float Pi = (float)Math.PI;

    /// <summary>
    /// Only half-float RGBA colour is accepted. A colour texture with storage access is written
    /// Direct. Otherwise Staged needs an MSAA texture that can be copied from and a colour texture
    /// that can be copied to, so a null msaaUsage makes a non-storage colour texture Unusable.
    /// </summary>
    public static ColourRoute ChooseColourRoute(
        RenderingDevice.DataFormat format,
        RenderingDevice.TextureUsageBits colourUsage,
        RenderingDevice.TextureUsageBits? msaaUsage)
    {
        if (format != RenderingDevice.DataFormat.R16G16B16A16Sfloat)
        {
            return ColourRoute.Unusable;
        }
        if ((colourUsage & RenderingDevice.TextureUsageBits.StorageBit) != 0)
        {
            return ColourRoute.Direct;
        }
        bool staged = msaaUsage.HasValue
            && (msaaUsage.Value & RenderingDevice.TextureUsageBits.CanCopyFromBit) != 0
            && (colourUsage & RenderingDevice.TextureUsageBits.CanCopyToBit) != 0;
        if (!staged)
        {
            return ColourRoute.Unusable;
        }
        return ColourRoute.Staged;
    }

    private static float Clampf(float v, float lo, float hi) => MathF.Min(MathF.Max(v, lo), hi);

    /// <summary>
    /// Reads the theme's V array by fixed index, so V must hold at least 38 values. Sun UV,
    /// darkening and gamma come from the caller, and a null sunUv falls back to 0.5, 0.5.
    /// WhiteFactor is fixed at 0.9 whatever the theme holds.
    /// </summary>
    public static void Derive(ToneMapTheme t, bool tonemapEnabled, float[] sunUv, float darkening, float darkeningParam, float gamma, Derived o)
    {
        float[] a = t.V;
        o.TonemapEnabled = tonemapEnabled;
        o.SunUv[0] = sunUv != null ? sunUv[0] : 0.5f;
        o.SunUv[1] = sunUv != null ? sunUv[1] : 0.5f;

        o.ExposureSpeed = a[0];
        float bWhite = a[9];
        float bMid = a[10];
        // With a[10] = 0.5 and a[9] = 0.2 this gives 0.5 × 0.8 + 0.5 = 0.9; with both at 0 it is
        // 0.
        o.BlackMin = (1f - bMid) * (1f - bWhite) + bMid;
        o.MidMin = a[11] * bWhite;
        o.WhiteMin = a[12] * bWhite;
        // a[1] = 0.6 gives exp(0) = 1, and each 0.1 step multiplies the knee by e.
        o.Knee = MathF.Exp(a[1] * 10f - 6f);
        o.ColourSensitivity = a[19];
        float pctBias = a[2];
        float pct1 = a[3];
        float pct99 = a[4];
        float pct999 = a[5];
        // a[2] slides the outer percentiles together: bias 0 keeps a[3] and a[5], bias 1 collapses
        // both onto a[4].
        o.Pct[0] = pct1 + (pct99 - pct1) * pctBias;
        o.Pct[1] = pct99;
        o.Pct[2] = pct99 + (pct999 - pct99) * (1f - pctBias);

        o.ContrastEnhancement = a[6];
        o.ContrastExponent = a[7];
        o.ContrastMaxDeviation = a[8];

        o.BloomFactor = a[14];
        o.BloomThresholdAvg = a[13];
        o.WhiteFactor = 0.9f;
        o.BloomBlurSize = Clampf(a[15], 1f, 4f);
        o.InverseBloom[0] = a[16];
        o.InverseBloom[1] = a[17];
        o.InverseBloom[2] = a[18];

        o.RadialFactor = a[27];
        o.RadialFalloff = a[28];
        o.RadialMagnification = a[29];
        o.RadialBlurSize = a[30];
        o.RadialBlurIntensity = a[31];

        o.Saturation = a[23];
        o.SaturationMasked = a[24];
        o.Brightness = a[25];
        o.BrightnessMasked = a[26];

        o.Darkening = darkening;
        o.DarkeningParam = darkeningParam;
        o.Gamma = gamma;

        o.DofNearPlane = a[32];
        o.DofNearFocal = a[33];
        o.DofFarFocal = a[34];
        o.DofFarPlane = a[35];
        o.DofNearBlur = a[36];
        o.DofFarBlur = a[37];
    }

    /// <summary>
    /// Fills the first seven entries of outWeights with half of a symmetric kernel, centre tap
    /// first. The sum counts the centre once and every other tap twice, because each is applied on
    /// both sides, so the mirrored kernel totals 1. Sigma is floored at 0.0001; at that floor the
    /// centre weight is 1 and the others are 0.
    /// </summary>
    public static void FixedGaussianWeights(float sigma, float[] outWeights)
    {
        float s = MathF.Max(sigma, 0.0001f);
        Span<float> weights = stackalloc float[GaussianTaps];
        for (int i = 0; i < GaussianTaps; i++)
        {
            float x = i;
            weights[i] = MathF.Exp(-(x * x) / (2f * s * s)) / (MathF.Sqrt(2f * Pi) * s);
        }
        float sum = weights[0];
        for (int i = 1; i < GaussianTaps; i++)
        {
            sum += 2f * weights[i];
        }
        for (int i = 0; i < GaussianTaps; i++)
        {
            outWeights[i] = weights[i] / MathF.Max(sum, 1e-8f);
        }
    }

    public static float Luminance(float r, float g, float b) => 0.2125f * r + 0.7154f * g + 0.0721f * b;

    /// <summary>
    /// Scales the black-to-white span by knee over the black-to-mid span, floors it at MinWhiteX
    /// and returns the inverse square. For example, black 0.1, mid 0.3, white 2.1 and knee 0.36
    /// give 1.8, then 3.6, then about 0.077. The floor caps the result at 0.25.
    /// </summary>
    public static float ComputeInvWhiteSq(float smBlack, float smMid, float smWhite, float knee)
    {
        float refWhitePct = knee / MathF.Max(smMid - smBlack, 0.0001f);
        float x = MathF.Max(MathF.Max(smWhite - smBlack, 0.0001f) * refWhitePct, MinWhiteX);
        return 1f / (x * x);
    }

    /// <summary>
    /// Values up to the shoulder pass through unchanged. Values above it are compressed
    /// exponentially toward headroom, with the slope continuous at the shoulder. For example,
    /// headroom 1 and curved 1.0 give roll 0.42 and 0.58 + 0.42 × (1 − e^-1) ≈ 0.845. If headroom
    /// is at or below the shoulder, roll is floored at 0.0001.
    /// </summary>
    public static float FableShoulder(float curved, float headroom)
    {
        float shoulder = headroom > 1.001f ? HdrKneeY : SdrKneeY;
        if (curved <= shoulder) return curved;
        float roll = MathF.Max(headroom - shoulder, 0.0001f);
        return shoulder + roll * (1f - MathF.Exp(-(curved - shoulder) / roll));
    }
}
