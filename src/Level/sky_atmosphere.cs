/*
 * Turns a sky frame and theme into scattering and fog uniforms for a sky atmosphere shader, and
 * evaluates in-scattered colour by cosine. FromFrame, FromFrameScratch and FromFrameInto copy
 * frame values and theme fog settings, with defaults, into AtmosphereInputs. Compute derives an
 * AtmosphereState from those inputs. BuildInScatterLut fills a 64-entry RGBA table from that
 * state, and SampleInScatter evaluates one entry on the CPU. FromFrameScratch reuses one inputs
 * object per thread, so the next call on the same thread overwrites its result. Most arrays follow
 * a vec4 layout with w set to zero or carrying an extra scalar.
 */
using System;
namespace Peldelix.Level
{
    /// <summary>
    /// The array properties are get-only with fixed lengths, so callers fill them in place.
    /// </summary>
    public sealed class AtmosphereInputs
    {
        public float SunIntensity { get; set; } = 1f;
        public float[] SkyColour { get; } = new[] { 1f, 1f, 1f, 0f };
        public float[] ComplementaryColour { get; } = new[] { 1f, 1f, 1f, 0f };
        public float[] SunsetColour { get; } = new[] { 1f, 1f, 1f, 0f };
        public float ComplementaryBias { get; set; }
        public float BetaRayleighMultiplier { get; set; } = 1f;
        public float BetaMieMultiplier { get; set; } = 1f;
        public float FoggingStart { get; set; }
        public float CloseFogMaxDistance { get; set; }
        public float[] CloseFogColour { get; } = new[] { 1f, 1f, 1f };
        public bool HasFog { get; set; }
        public float NearDistance { get; set; }
        public float NearDensity { get; set; }
        public float FarDistance { get; set; }
        public float FarDensity { get; set; }
        /// <summary>
        /// Already in the engine axis order produced by FromFrameInto.
        /// </summary>
        public float[] SunDirection { get; } = new[] { 0f, 0f, 1f, 0f };
    }

    /// <summary>
    /// Written in place by Compute. Each vec4 array is filled in all four components.
    /// </summary>
    public sealed class AtmosphereState
    {
        public float[] BetaRayleigh { get; } = new float[4];
        public float[] BetaMie { get; } = new float[4];
        public float[] SunDirection { get; } = new float[4];
        public float[] ScatteringMisc { get; } = new float[4];
        public float[] LutBetaRayleighPhase { get; } = new float[4];
        public float[] LutBetaMiePhase { get; } = new float[4];
        public float LutCosSunElevation { get; set; } = 1f;
        public float[] LutHg { get; } = new float[4];
        /// <summary>
        /// Lanes 0..2 are fixed at 1, and lane 3 carries the sun intensity into every channel.
        /// </summary>
        public float[] LutScale { get; } = new[] { 1f, 1f, 1f, 1f };
        public float[] LutColourA { get; } = new float[4];
        public float[] LutColourB { get; } = new float[4];
        public float LutBiasPlusHalf { get; set; } = 0.5f;
        public float[] SunElementColour { get; } = new[] { 1f, 1f, 0f, 0f };
        public float[] FogCloseColour { get; } = new[] { 1f, 1f, 1f };
        public float FogOpticalDepthAtFar { get; set; }
        public float FogRecipFarRange { get; set; }
        public float FogExponent { get; set; }
        public bool HasFog { get; set; }
    }

    // Computes SkyAtmosphere uniforms from the guest-derived frame. Every physical scale
    // stays inside Compute(); the caller supplies only the multipliers.
    public static class Engine_SkyAtmosphere
    {
        public static readonly double[] BetaRayleighChannel = { 0.007337032921211229, 0.009459203185216139, 0.025727610716641394 };
        /// <summary>
        /// Per-channel Mie coefficients for red, green and blue, scaled linearly by the Mie
        /// multiplier.
        /// </summary>
        public static readonly float[] BetaMieChannel = { 0.005614891f, 0.006375414f, 0.010514311f };
        /// <summary>
        /// Together with the power base and the channel factors, these give the Rayleigh base
        /// coefficients computed in ComputeInto.
        /// </summary>
        public const double BetaRayleighCommon = 248.05023415027725;
        public const double BetaRayleighPowBase = 0.000580084099999878;
        public const double BetaRayleighPowExponent = 2.0;
        public const float RayleighMultiplierScale = 500f;
        // 3/(16*pi).
        public const float RayleighPhaseNorm = 0.059683103f;
        // 1/(4*pi).
        public const float MiePhaseNorm = 0.07957747f;
        public const float MieGA0 = 0.1f;
        public const float MieGA1 = 0.0318f;
        public const float MieGB0 = 0.444f;
        public const float MieGB1 = 0.05984f;
        public const float HorizonDistance = 1900f;
        /// <summary>
        /// Equals 1 / MaxFogDistance (1 / 2000).
        /// </summary>
        public const float RecipMaxFogDistance = 0.0005f;
        public const float MaxFogDistance = 2000f;
        public const float FogNearRangeFloor = 1f;
        /// <summary>
        /// Keeps the far range at least 9 beyond the near range, so the log ratio in SolveFogCurve
        /// is never zero.
        /// </summary>
        public const float FogFarRangeMargin = 9f;
        public const float FogDensityFloor = 0.01f;
        /// <summary>
        /// Used when the theme has no fogging start, which pushes the start of fog far beyond any
        /// scene distance.
        /// </summary>
        public const float UnfoggedStart = 1e6f;
        public const float DefaultNearDistance = 10f;
        public const float DefaultNearDensity = 0.3f;
        public const float DefaultFarDistance = 100f;
        public const float DefaultFarDensity = 0.3f;
        public const float FogBlendFactor = 1f;
        public const float FogColourFactor = 1f;
        public const int LutWidth = 64;
        public const float Epsilon = 0.0001f;
        /// <summary>
        /// One scratch object per thread. It is created lazily because a ThreadStatic field
        /// initialiser would run only on the first thread.
        /// </summary>
        [ThreadStatic]
        private static AtmosphereInputs _scratchInputs;

        public static AtmosphereInputs FromFrame(SkyFrame frame, SkyTheme theme)
        {
            AtmosphereInputs inputs = new();
            return FromFrameInto(frame, theme, inputs);
        }

        public static AtmosphereInputs FromFrameScratch(SkyFrame frame, SkyTheme theme) =>
            FromFrameInto(frame, theme, _scratchInputs ??= new AtmosphereInputs());

        public static AtmosphereInputs FromFrameInto(SkyFrame frame, SkyTheme theme, AtmosphereInputs inputs)
        {
            // Frame sky parameters 0..3 are sun intensity, complementary bias and the Rayleigh and
            // Mie multipliers, in that order.
            inputs.SunIntensity = frame.SkyParams[0];
            inputs.ComplementaryBias = frame.SkyParams[1];
            inputs.BetaRayleighMultiplier = frame.SkyParams[2];
            inputs.BetaMieMultiplier = frame.SkyParams[3];
            // A negative theme fogging start or close fog distance is clamped to 0.
            inputs.FoggingStart = theme.HasFoggingStart ? MathF.Max(theme.FoggingStart, 0f) : UnfoggedStart;
            inputs.CloseFogMaxDistance = theme.HasCloseFogMaxDistance ? MathF.Max(theme.CloseFogMaxDistance, 0f) : DefaultFarDistance;
            // Always true here; SolveFogCurve can still leave the state without fog.
            inputs.HasFog = true;
            inputs.NearDistance = theme.HasNearDistance ? theme.NearDistance : DefaultNearDistance;
            inputs.NearDensity = theme.HasNearDensity ? theme.NearDensity : DefaultNearDensity;
            inputs.FarDistance = theme.HasFarDistance ? theme.FarDistance : DefaultFarDistance;
            inputs.FarDensity = theme.HasFarDensity ? theme.FarDensity : DefaultFarDensity;
            for (int component = 0; component < 3; component++)
                inputs.CloseFogColour[component] = theme.HasFogColour ? theme.FogColour[component] : 1f;

            for (int component = 0; component < 3; component++)
            {
                inputs.SkyColour[component] = frame.SkyTop[component];
                inputs.ComplementaryColour[component] = frame.SkyBottom[component];
                inputs.SunsetColour[component] = frame.SkySunset[component];
            }

            // Guest dir (x, y, z) maps to (x, z, y).
            inputs.SunDirection[0] = frame.SunDirection[0];
            inputs.SunDirection[1] = frame.SunDirection[2];
            inputs.SunDirection[2] = frame.SunDirection[1];
            inputs.SunDirection[3] = 0f;
            return inputs;
        }

        public static void Compute(AtmosphereInputs theme, AtmosphereState state) => ComputeInto(theme, state);

        // Allocating convenience wrapper for callers that need a fresh state per call.
        public static AtmosphereState Compute(AtmosphereInputs theme)
        {
            AtmosphereState state = new();
            ComputeInto(theme, state);
            return state;
        }

        /// <summary>
        /// Overwrites every state field except the fog curve values, which change only when
        /// SolveFogCurve succeeds. The fog curve values keep older numbers whenever HasFog ends
        /// false.
        /// </summary>
        private static void ComputeInto(AtmosphereInputs theme, AtmosphereState state)
        {
            // 0.0005800841 squared times 248.05 is about 8.35e-5. For red, times 0.007337 and then
            // 500 per unit multiplier, this gives about 3.06e-4.
            double betaDepthProduct = Math.Pow(BetaRayleighPowBase, BetaRayleighPowExponent) * BetaRayleighCommon;
            float[] rayleighBase = new float[3];
            for (int component = 0; component < 3; component++)
                rayleighBase[component] = (float)(betaDepthProduct * BetaRayleighChannel[component]);
            float rayleighMultiplier = theme.BetaRayleighMultiplier * RayleighMultiplierScale;
            float mieMultiplier = theme.BetaMieMultiplier;
            for (int component = 0; component < 3; component++)
            {
                state.BetaRayleigh[component] = rayleighBase[component] * rayleighMultiplier;
                state.BetaMie[component] = BetaMieChannel[component] * mieMultiplier;
            }
            state.BetaRayleigh[3] = 0f;
            state.BetaMie[3] = 0f;

            for (int component = 0; component < 4; component++)
                state.SunDirection[component] = theme.SunDirection[component];

            state.ScatteringMisc[0] = theme.FoggingStart;
            state.ScatteringMisc[1] = HorizonDistance;
            // Reciprocal of the close fog distance, so the default 100 gives 0.01. Zero falls back
            // to 1 to avoid dividing by zero.
            state.ScatteringMisc[2] = theme.CloseFogMaxDistance > 0f
                ? 1f / theme.CloseFogMaxDistance
                : 1f;
            state.ScatteringMisc[3] = RecipMaxFogDistance;

            for (int component = 0; component < 3; component++)
            {
                // Pre-multiplies the phase function normalisers so the LUT loop only scales by
                // angle terms.
                state.LutBetaRayleighPhase[component] = state.BetaRayleigh[component] * RayleighPhaseNorm;
                state.LutBetaMiePhase[component] = state.BetaMie[component] * MiePhaseNorm;
            }
            state.LutBetaRayleighPhase[3] = 0f;
            state.LutBetaMiePhase[3] = 0f;

            float sunElevationAngle = SunElevationAngle(theme.SunDirection);
            state.LutCosSunElevation = MathF.Cos(sunElevationAngle);

            // The Henyey-Greenstein g is the midpoint of two lines in the elevation angle. At
            // angle 0, g = (0.1 + 0.444) / 2 = 0.272, giving LutHg of about 0.926, 1.074 and
            // 0.544.
            float miePhaseExponent = -(sunElevationAngle * MieGA1) + MieGA0;
            float miePhaseScaled = (float)(((MieGB0 - sunElevationAngle * MieGB1) - miePhaseExponent) * 0.5 + miePhaseExponent);
            float miePhaseScaledSquared = miePhaseScaled * miePhaseScaled;
            // Stores 1 - g², 1 + g² and 2g, so the phase is LutHg[0] / (LutHg[1] -
            // LutHg[2]·cos)^1.5.
            state.LutHg[0] = (float)(1.0 - miePhaseScaledSquared);
            state.LutHg[1] = miePhaseScaledSquared + 1f;
            state.LutHg[2] = miePhaseScaled * 2f;
            state.LutHg[3] = 0f;

            state.LutScale[0] = 1f;
            state.LutScale[1] = 1f;
            state.LutScale[2] = 1f;
            state.LutScale[3] = theme.SunIntensity;

            float sunElevationCos = state.LutCosSunElevation;
            // Red and green move from white toward the sunset colour as the cosine rises, while
            // blue is the sunset blue times the cosine. At cosine 0 the result is (1, 1, 0); at
            // cosine 1 it is the sunset colour.
            state.SunElementColour[0] = (theme.SunsetColour[0] - 1f) * sunElevationCos + 1f;
            state.SunElementColour[1] = (theme.SunsetColour[1] - 1f) * sunElevationCos + 1f;
            state.SunElementColour[2] = theme.SunsetColour[2] * sunElevationCos;
            state.SunElementColour[3] = 0f;

            for (int component = 0; component < 3; component++)
            {
                state.LutColourA[component] = theme.SkyColour[component];
                state.LutColourB[component] = theme.ComplementaryColour[component];
            }
            state.LutColourA[3] = 0f;
            state.LutColourB[3] = 0f;
            // The 0.5 offset centres the colour blend, so a bias of 0 gives an even mix at cosine
            // 0.
            state.LutBiasPlusHalf = theme.ComplementaryBias + 0.5f;

            for (int component = 0; component < 3; component++)
                state.FogCloseColour[component] = theme.CloseFogColour[component];
            SolveFogCurve(theme, state);
        }

        /// <summary>
        /// Fits optical depth as a power of distance past the fogging start. With no fogging start
        /// (so the start is 0), near 10, far 100 and both densities 0.3, the depth at far is 0.3·90
        /// + 0.3·10 = 30 and the exponent is ln(3/30) / ln(10/100) = 1, a linear curve.
        /// </summary>
        public static void SolveFogCurve(AtmosphereInputs theme, AtmosphereState state)
        {
            state.HasFog = false;
            // Non-finite distances or densities leave HasFog false without touching the other fog
            // values.
            if (!theme.HasFog || !float.IsFinite(theme.NearDistance) || !float.IsFinite(theme.FarDistance)
                || !float.IsFinite(theme.NearDensity) || !float.IsFinite(theme.FarDensity))
                return;

            float nearRange = MathF.Max(theme.NearDistance - theme.FoggingStart, FogNearRangeFloor);
            float farRange = MathF.Max(theme.FarDistance - theme.FoggingStart, nearRange + FogFarRangeMargin);
            float nearDensity = MathF.Max(theme.NearDensity, FogDensityFloor);
            float farDensity = MathF.Max(theme.FarDensity, FogDensityFloor);
            float opticalDepthAtFar = farDensity * (farRange - nearRange) + nearDensity * nearRange;
            // Written as a negation so that NaN also returns.
            if (!(opticalDepthAtFar > 0f))
                return;
            float exponent = MathF.Log(nearDensity * nearRange / opticalDepthAtFar) / MathF.Log(nearRange / farRange);
            if (!float.IsFinite(exponent))
                return;

            state.HasFog = true;
            state.FogOpticalDepthAtFar = opticalDepthAtFar;
            state.FogRecipFarRange = 1f / farRange;
            state.FogExponent = exponent;
        }

        // Outer loop samples 64 cosine buckets; the inner loop covers the three channels.
        public static float[] BuildInScatterLut(AtmosphereState state)
        {
            float[] lutData = new float[LutWidth * 4];
            float[] reciprocalMedia = new float[3];
            for (int component = 0; component < 3; component++)
                reciprocalMedia[component] = 1f / (state.BetaRayleigh[component] + state.BetaMie[component]);

            float[] colourRange = new float[3];
            for (int component = 0; component < 3; component++)
                colourRange[component] = state.LutColourA[component] - state.LutColourB[component];
            // Red is unramped, while green and blue drop as cos times the elevation cosine grows;
            // at a product of 1, blue keeps 0.1.
            float[] rampCoefficients = { 0f, -0.7f, -0.9f };

            for (int cosBucket = 0; cosBucket < LutWidth; cosBucket++)
            {
                float cos = cosBucket / (float)LutWidth;
                float onePlusCosSquared = cos * cos + 1f;
                float halfGt2Mg = MathF.Pow(state.LutHg[1] - state.LutHg[2] * cos, 1.5f);
                float cosElevationTimesAngle = cos * state.LutCosSunElevation;
                float hgOverHalfGt2Mg = state.LutHg[0] / halfGt2Mg;
                // Clamped blend from colour B toward colour A; with bias 0 the factor is 0.5 at
                // cos 0 and 0.75 at cos 0.5.
                float colourFactor = MathF.Min(MathF.Max(cos * 0.5f + state.LutBiasPlusHalf, 0f), 1f);

                for (int component = 0; component < 3; component++)
                {
                    float scatteringCoefficient = state.LutBetaMiePhase[component] * hgOverHalfGt2Mg
                        + state.LutBetaRayleighPhase[component] * onePlusCosSquared;
                    float rampFactor = rampCoefficients[component] * cosElevationTimesAngle + 1f;
                    float colour = colourRange[component] * colourFactor + state.LutColourB[component];
                    float illuminant = rampFactor * state.LutScale[component] * state.LutScale[3];
                    lutData[cosBucket * 4 + component] = illuminant * (scatteringCoefficient * reciprocalMedia[component]) * colour;
                }
                lutData[cosBucket * 4 + 3] = 0f;
            }
            return lutData;
        }

        // CPU mirror of one LUT sample, using the same cosine convention, without allocating a buffer.
        public static void SampleInScatter(AtmosphereState state, float t, out float r, out float g, out float b)
        {
            // t plays the role of the LUT cosine, so t = i/64 matches bucket i. Values outside
            // 0..1 are clamped.
            t = Math.Clamp(t, 0f, 1f);
            float onePlusT2 = t * t + 1f;
            // The base is floored at Epsilon, which keeps the power and the division after it
            // finite.
            float powerTerm = MathF.Pow(MathF.Max(state.LutHg[1] - state.LutHg[2] * t, Epsilon), 1.5f);
            float tCos = t * state.LutCosSunElevation, hgRatio = state.LutHg[0] / powerTerm;
            float colourFactor = Math.Clamp(t * 0.5f + state.LutBiasPlusHalf, 0f, 1f);

            static float EvalChannel(AtmosphereState s, int h, float rampCoeff, float t, float onePlusT2,
                                      float hgRatio, float tCos, float colourFactor)
            {
                float scatteringMedium = s.BetaRayleigh[h] + s.BetaMie[h];
                // Channels with negligible total extinction return 0 instead of dividing by a
                // near-zero medium.
                if (scatteringMedium <= 1e-8f) return 0f;
                float scatteringCoefficient = s.LutBetaMiePhase[h] * hgRatio + s.LutBetaRayleighPhase[h] * onePlusT2;
                float rampFactor = rampCoeff * tCos + 1f;
                float colour = (s.LutColourA[h] - s.LutColourB[h]) * colourFactor + s.LutColourB[h];
                return rampFactor * s.LutScale[h] * s.LutScale[3] * (scatteringCoefficient / scatteringMedium) * colour;
            }

            r = EvalChannel(state, 0, 0f, t, onePlusT2, hgRatio, tCos, colourFactor);
            g = EvalChannel(state, 1, -0.7f, t, onePlusT2, hgRatio, tCos, colourFactor);
            b = EvalChannel(state, 2, -0.9f, t, onePlusT2, hgRatio, tCos, colourFactor);
        }

        // A is -dir and B flattens that vector.
        public static float SunElevationAngle(float[] sunDirection)
        {
            float[] a = { -sunDirection[0], -sunDirection[1], -sunDirection[2] };
            float[] b = { a[0], a[1], 0f };
            return VectorAngle(a, b);
        }

        private static float VectorAngle(float[] a, float[] b)
        {
            float denominator = MathF.Sqrt(Dot3(a, a)) * MathF.Sqrt(Dot3(b, b));
            // Zero-length inputs give 0 rather than dividing by zero.
            if (denominator <= Epsilon) return 0f;
            float dotOverMagnitudes = Dot3(a, b) / denominator;
            // Cosines within Epsilon of 1 or -1 map straight to 0 or π, which keeps rounding just
            // past ±1 from reaching Acos, where it would return NaN.
            if (MathF.Abs(dotOverMagnitudes - 1f) < Epsilon) return 0f;
            if (MathF.Abs(dotOverMagnitudes + 1f) >= Epsilon) return MathF.Acos(dotOverMagnitudes);
            return MathF.PI;
        }

        private static float Dot3(float[] a, float[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
    }
}
