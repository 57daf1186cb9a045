using System;
using System.Globalization;
using Godot;
using Peldelix.Core;
using Environment = System.Environment;

namespace Peldelix.Lighting
{
    /// <summary>
    /// One evaluation of the level's lighting: a sun and an ambient, as linear
    /// Godot numbers. Allocated once per controller and written in place, so the
    /// per-frame path allocates nothing.
    /// </summary>
    public sealed class LightingFrame
    {
        /// <summary>
        /// Time-of-day of this evaluation, or a negative value when there is
        /// no native clock. Shadowed lights are keyed on it, so the plugin
        /// owns WHEN a light is shadowed exactly as it owns its COLOUR.
        /// </summary>
        public float TimeOfDay { get; set; }

        /// <summary>Direction the light travels, normalized, linear Godot space.</summary>
        public float[] SunDirection { get; } = new float[3];

        /// <summary>Direction the shading uses, which is NOT <see cref="SunDirection"/> on modern.</summary>
        public float[] LightDirection { get; } = new float[3];

        /// <summary>The reference for the pure-stone test. Equals SunDirection on both models.</summary>
        public float[] AmbientReference { get; } = new float[3];

        /// <summary>Sun colour, normalized 0..1. Intensity lives in <see cref="SunEnergy"/>.</summary>
        public float[] SunColour { get; } = { 1f, 1f, 1f };

        /// <summary>Sun intensity. 0 when the native layer declares no main light.</summary>
        public float SunEnergy { get; set; } = 1f;

        /// <summary>whether the sun casts. With dynamic shadows on, an unshadowed sun leaves props floating (NOT_SUN_SHADOWED).</summary>
        public bool SunShadow { get; set; } = true;

        public bool HasAmbient { get; set; }

        /// <summary>Ambient colour, normalized 0..1.</summary>
        public float[] AmbientColour { get; } = new float[3];

        /// <summary>Ambient intensity. 0 when the native layer declares no ambient.</summary>
        public float AmbientEnergy { get; set; }

        /// <summary>
        /// The background lightmap colour a bake is scaled by. White where
        /// none is painted (LAYMAP_RGB): a bake never disappears because no one
        /// painted a wash.
        /// </summary>
        public float[] LightmapColour { get; } = { 1f, 1f, 1f };

        /// <summary>The darkening colour. A multiply toward this, so white leaves the room alone (IMAGE_GroundLightmap).</summary>
        public float[] DarkeningColour { get; } = { 1f, 1f, 1f };

        /// <summary>
        /// How much of the evaluation is the level's own native paint.
        /// Weights the fill by the native layer's three: the baked ground colour
        /// in particular must be allowed to dominate BY OVERPOWERING THE FILL, not
        /// by having it removed, because the inverted-hull Outline's stepped shade
        /// reduces to `2 * albedo` wherever the Light term is zero and fable's own
        /// world draw keeps building was evaluating those same materials at 0.106
        /// of it.
        /// </summary>
        public float PaintedWeight { get; set; }

        /// <summary>How much of the fill STYLE this frame is allowed to have. One while lit, zero only when finished.</summary>
        public float SkylightWeight { get; set; } = 1f;

        public bool HasSky { get; set; } = true;

        /// <summary>
        /// Copies elements into this frame's own get-only arrays, so no array is shared with the
        /// source. Returns this for chaining.
        /// </summary>
        public LightingFrame CopyFrom(LightingFrame from)
        {
            TimeOfDay = from.TimeOfDay;
            Array.Copy(from.SunDirection, SunDirection, 3);
            Array.Copy(from.LightDirection, LightDirection, 3);
            Array.Copy(from.AmbientReference, AmbientReference, 3);
            Array.Copy(from.SunColour, SunColour, 3);
            SunEnergy = from.SunEnergy;
            SunShadow = from.SunShadow;
            HasAmbient = from.HasAmbient;
            Array.Copy(from.AmbientColour, AmbientColour, 3);
            AmbientEnergy = from.AmbientEnergy;
            Array.Copy(from.LightmapColour, LightmapColour, 3);
            Array.Copy(from.DarkeningColour, DarkeningColour, 3);
            PaintedWeight = from.PaintedWeight;
            SkylightWeight = from.SkylightWeight;
            HasSky = from.HasSky;
            return this;
        }
    }

    /// <summary>
    /// Resolves a sky and a lighting theme into native lighting numbers.
    ///
    /// The two halves are independent: the sky theme gives the
    /// sun a DIRECTION and a COLOUR, the lighting theme gives the ambient an
    /// INTENSITY it tops colour up with.
    /// </summary>
    public static class Engine_LightingFrame
    {
        // WHY: the ambient domain ceiling. A ten-point slider keeps a
        // CALIBRATED number here; a free-form float the F10 copy-CVar path can
        // also create clamps into this domain instead of reaching the tonemap.
        public const float EnergyCeiling = 16f;

        /// <summary>
        /// The light ramps from zero to full over the first 0.08 of height. For example, height
        /// 0.04 gives half energy.
        /// </summary>
        private const float HorizonFade = 0.08f;

        /// <summary>
        /// The room-take ambient level. A window into the sky prints the sky
        /// albedo into a taken room; a bake converged over the level does not
        /// darken the room by reading the open sky through windows. The level
        /// is a NON-LIST ceiling: empty until it
        /// darkened every remote taken room uniformly (az151 mean Y 103→38,
        /// enclosure-ful basket interior 118→52, embedded outdoor +2), 0.05
        /// then worsened remote room takes and darkened rooms inside tent
        /// views. 0.20 keeps a fifth of the sky light in
        /// ceilings without reaching that cost. Calibrated outside the
        /// failure lists.
        /// </summary>
        public const float ModernAmbientLevel = 0.2f;

        /// <summary>Sky-land proxies the room-take level calibrates against: the 20260823 closed-world mean.</summary>
        public const float MeanAuthoredBake = 0.106f;

        /// <summary>Probe-sky mix weight on modern.</summary>
        public const float ModernProbeSkyBlend = 0.6f;

        /// <summary>The authored-ambient blend weight on modern.</summary>
        public const float ModernAuthoredAmbientBlend = 0f;

        // The modern floor share of the sky fill, a runtime tunable.
        public static float ModernFloorShare = 0.2f;

        /// <summary>Reused sky ambient conversion buffer.</summary>
        [ThreadStatic] private static float[]? _skyAmbient;

        /// <summary>Reused second ambient conversion source for the painted-value blend.</summary>
        [ThreadStatic] private static float[]? _authoredAmbient;

        /// <summary>
        /// On modern a dark stone room keeps its own value. Lifting every
        /// dark interior rounded away the band these rooms span (Faille 12 to
        /// 13.4, Palewood 7 to 8, Sunken Grotto 16 to 19). Fable's own
        /// preview stairwells and balconies are authored nearly black and
        /// are expected to be light-bearing contrast (ARCH_PreviewBalcony,
        /// PreviewStairsS_3x4x005), which the additive stair lights supply,
        /// not this number.
        /// </summary>
        private static float LiftInteriorAmbient(float[] colour, float energy)
        {
            // WHY: Authored dark-colour ambients are pushed slightly toward
            // luma-neutral by a smooth amount that can be seen directly in
            // GradingBaseline tint values.
            var neutral = InteriorAmbientNeutral;
            // A luminance-weighted grey. With neutral 0.5, the colour (0.2, 0.1, 0) has lum about
            // 0.114, so red moves to about 0.157.
            var lum = (0.2125f * colour[0]) + (0.7154f * colour[1]) + (0.0721f * colour[2]);
            for (var c = 0; c < 3; c++)
            {
                // This pulls each channel toward grey by InteriorAmbientNeutral. 0 leaves the
                // colour unchanged and 1 makes it fully grey.
                colour[c] += (lum - colour[c]) * neutral;
            }
            // WHY: The linear transition above moves colour toward neutral but
            // leaves the mean unchanged. Scaling the in-shader ambient (env
            // ambient_energy) is the interior-amber lever; default 1.0 is
            // identity.
            return energy * InteriorAmbientScale;
        }

        /// <summary>
        /// Each entry is keyed by config name and holds the read time in seconds with the clamped
        /// value. It is guarded by a lock because InteriorCvar may run off the main thread.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, (double At, float Value)> _cvarCache = new();

        /// <summary>
        /// Generation of the switch cache seen by the last read: a Peldelix tick
        /// that rewrote the file drops the parsed map, so the next read
        /// re-reads it instead of applying a level band or a fog verdict the
        /// file stopped carrying.
        /// </summary>
        private static int _switchesGen = -1;

        /// <summary>Drops <see cref="_cvarCache"/> when the switch generation moved.</summary>
        private static void CheckGeneration()
        {
            // WHY: Polled ahead of the generation comparison: a reload that
            // rewrote the config file must settle its verdicts against the
            // file BEFORE this frame's first switch read, or one frame
            // defaults on.
            Engine_PeldelixConfig.PollReload();
            var gen = Engine_Switches.Generation;
            if (gen != _switchesGen)
            {
                // Clearing the cached switches forces each property below to read env and config
                // again on next use.
                _switchesGen = gen;
                _modernAmbient = null;
                _sunShadows = null;
                _volumetricFog = null;
                lock (_cvarCache)
                {
                    _cvarCache.Clear();
                }
            }
        }

        /// <summary>Interior detection for directional-light exposure, sky fade, fill suppression.</summary>
        public static bool CurrentInterior { get; set; }

        public static float InteriorDarkLift
        {
            // WHY: same clamp tightening as ModernAmbientPeak — the
            // root cause is probe extrapolation (0.721 extrapolated / 0.656
            // actual = 1.104x), not EnergyCeiling.
            get => InteriorCvar("interior_dark_lift", "PELDELIX_INTERIOR_DARK_LIFT", 1f, 0.25f, EnergyCeiling);
        }

        public static float InteriorAmbientNeutral
        {
            get => InteriorCvar("interior_ambient_neutral", "PELDELIX_INTERIOR_NEUTRAL", 0f, 0f, 1f);
        }
        /// <summary>
        /// WHY: interior ambient should not need the baked lightmap to carry all
        /// stone thickness. A cvar scale keeps authored colour, geometry and
        /// lighting mode identical while making the missing bake-lift inspectable.
        /// Default 1.0 is identity.
        /// </summary>
        public static float InteriorBakeScale =>
            InteriorCvar("interior_bake_scale", "PELDELIX_INTERIOR_BAKE", 1f, 0.1f, EnergyCeiling);
        public static float InteriorFogScale =>
            InteriorCvar("interior_fog_scale", "PELDELIX_INTERIOR_FOG", 1f, 0f, 32f);

        /// <summary>
        /// WHY: a grey fog floor damps the bake a surface reads outdoors.
        /// Default 1.0 is identity.
        /// </summary>
        public static float OutdoorFogScale =>
            InteriorCvar("outdoor_fog_scale", "PELDELIX_OUTDOOR_FOG", 1f, 0f, 32f);

        /// <summary>
        /// WHY: multiplier on the interior env Ambient energy (Modern's
        /// amber lever). Separate from InteriorAmbientNeutral
        /// (colour pull-to-greyscale) and InteriorBakeScale (lightmap
        /// multiply): energy is a pure shader add. Default 1.0 is identity.
        /// </summary>
        public static float InteriorAmbientScale =>
            InteriorCvar("interior_ambient_scale", "PELDELIX_INTERIOR_AMBIENT", 1f, 0.1f, 64f);

        /// <summary>
        /// Runtime CVar exposure (env overrides the config file),
        /// cached for a second and clamped into its domain.
        /// </summary>
        private static float InteriorCvar(string name, string env, float fallback, float min, float max)
        {
            CheckGeneration();
            // TickCount64 is in milliseconds. Converting to seconds makes the one-second cache
            // window below a plain comparison.
            var now = Environment.TickCount64 / 1000d;
            lock (_cvarCache)
            {
                if (_cvarCache.TryGetValue(name, out var cached) && now - cached.At < 1d)
                {
                    return cached.Value;
                }
            }
            var value = fallback;
            var raw = Environment.GetEnvironmentVariable(env) ?? string.Empty;
            // The env value wins only if it parses as a non-negative float in invariant culture.
            // "1.5" is taken; "1,5", "-1" or empty fall through to the config file.
            if (float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) && parsed >= 0f)
            {
                value = parsed;
            }
            else
            {
                try
                {
                    value = Engine_PeldelixConfig.Float(Engine_PeldelixConfig.Read(out _), name, fallback);
                }
                catch (Exception)
                {
                    // Config locator failure (isolated tests without the plugin root)
                    // keeps the fallback.
                }
            }
            // The clamp applies to every source, fallback included. For example, env
            // PELDELIX_INTERIOR_FOG=100 becomes 32, and an interior bake scale of 0 becomes 0.1.
            var v = Math.Clamp(value, min, max);
            lock (_cvarCache)
            {
                // The clamped value is cached even when it is just the fallback, so a missing
                // setting is not re-read for a second.
                _cvarCache[name] = (now, v);
            }
            return v;
        }

        private static bool? _modernAmbient;
        private static bool? _volumetricFog;
        private static bool? _sunShadows;

        /// <summary>
        /// True unless the lighting model is switched to classic, by env or by
        /// the config file. An unreadable config falls back to modern.
        ///
        /// This switch SELECTS A SOURCE, it does not modulate one: with it
        /// off the product is the pre-existing Godot fog and ambient, unchanged.
        /// </summary>
        public static bool ModernModel
        {
            get
            {
                // WHY: A visible-proof harness (SkyParity --expect) asks the app for the
                // modern calibration and then runs in a window, but test mode is
                // headless by construction (renderer-class-constraints). Under tests the
                // app root keeps lighting in classic and the env var is the
                // one way in. A real player never runs under tests.
                if (Engine_AppRoot.IsTestHost)
                {
                    // Under the test host, a non-empty env value is read on every call and
                    // bypasses both the cache and the config file.
                    var fromEnv = Environment.GetEnvironmentVariable("PELDELIX_LIGHTING_MODEL") ?? string.Empty;
                    if (fromEnv.Length > 0)
                    {
                        return !IsClassic(fromEnv);
                    }
                }

                CheckGeneration();
                if (_modernAmbient != null)
                {
                    return (bool)_modernAmbient;
                }

                try
                {
                    // Env takes precedence over the config file.
                    var env = Environment.GetEnvironmentVariable("PELDELIX_LIGHTING_MODEL") ?? string.Empty;
                    if (env.Length > 0)
                    {
                        _modernAmbient = !IsClassic(env);
                        return (bool)_modernAmbient;
                    }

                    // A missing lighting_model key, or any spelling other than classic or fable,
                    // selects modern.
                    _modernAmbient = !(Engine_PeldelixConfig.Read(out _).TryGetValue("lighting_model", out var model) && IsClassic(model));
                }
                catch (Exception)
                {
                    // Any failure reading env or config selects modern and caches that verdict
                    // until the switch generation moves.
                    _modernAmbient = true;
                }

                return (bool)_modernAmbient;
            }
        }

        /// <summary>The spellings a switch may carry for classic: classic or fable. Anything else is modern.</summary>
        public static bool IsClassic(string value)
        {
            // Whitespace is trimmed before quotes. So ` "classic" ` counts as classic, but a
            // quoted value with spaces inside the quotes does not.
            var mode = value.Trim().Trim('"');
            return mode.Equals("classic", StringComparison.OrdinalIgnoreCase)
                || mode.Equals("fable", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Product default: Godot DirectionalLight3D shadows on;
        /// `sun_shadows 0` turns them off.
        /// Native <c>sun.shadow</c> is deliberately not the source: it gives speckled land
        /// shadows.
        /// </summary>
        private static bool SunShadowsModernized
        {
            get
            {
                CheckGeneration();
                if (_sunShadows != null)
                {
                    return (bool)_sunShadows;
                }
                try
                {
                    var env = Environment.GetEnvironmentVariable("PELDELIX_SUN_SHADOWS") ?? string.Empty;
                    // Only "0" and "false" (any case) turn shadows off. Any other non-empty value,
                    // such as "off", turns them on.
                    _sunShadows = env.Length > 0
                        ? !(env.Equals("0", StringComparison.OrdinalIgnoreCase) || env.Equals("false", StringComparison.OrdinalIgnoreCase))
                        : Engine_PeldelixConfig.Bool(Engine_PeldelixConfig.Read(out _), "sun_shadows", true);
                }
                catch (Exception)
                {
                    _sunShadows = true;
                }
                return (bool)_sunShadows;
            }
        }

        public static bool VolumetricFogEnabled
        {
            get
            {
                CheckGeneration();
                if (_volumetricFog != null)
                {
                    return (bool)_volumetricFog;
                }
                try
                {
                    var env = Environment.GetEnvironmentVariable("PELDELIX_VOLUMETRIC_FOG") ?? string.Empty;
                    // This follows the same rule as sun shadows: only "0" or "false" disables it,
                    // and an absent setting or a read failure leaves it on.
                    _volumetricFog = env.Length > 0
                        ? !(env.Equals("0", StringComparison.OrdinalIgnoreCase) || env.Equals("false", StringComparison.OrdinalIgnoreCase))
                        : Engine_PeldelixConfig.Bool(Engine_PeldelixConfig.Read(out _), "volumetric_fog", true);
                }
                catch (Exception)
                {
                    _volumetricFog = true;
                }
                return (bool)_volumetricFog;
            }
        }

        /// <summary>
        /// Evaluates a lighting frame into a new instance.
        /// </summary>
        /// <param name="sky">The sky theme.</param>
        /// <param name="lighting">The lighting theme.</param>
        /// <param name="frame">The sky frame evaluated this frame.</param>
        /// <returns>The resolved lighting frame.</returns>
        public static LightingFrame Evaluate(Level.SkyTheme sky, LightingTheme lighting, Level.SkyFrame frame)
        {
            // This allocates a fresh frame each call. Per-frame callers use EvaluateInto with a
            // reused result.
            return EvaluateInto(sky, lighting, frame, new LightingFrame());
        }

        /// <summary>Evaluates a lighting frame into the provided instance.</summary>
        /// <param name="sky">The sky theme.</param>
        /// <param name="lighting">The lighting theme.</param>
        /// <param name="frame">The sky frame.</param>
        /// <param name="result">The frame result to use.</param>
        /// <returns>The resolved lighting frame.</returns>
        public static LightingFrame EvaluateInto(Level.SkyTheme sky, LightingTheme lighting, Level.SkyFrame frame, LightingFrame result)
        {
            // The result is reused, so ambient is zeroed first. Only some branches below write it,
            // and stale values would otherwise survive.
            result.TimeOfDay = frame.TimeOfDay;
            result.HasAmbient = false;
            result.AmbientColour[0] = result.AmbientColour[1] = result.AmbientColour[2] = 0f;
            result.AmbientEnergy = 0f;

            if (ModernModel)
            {
                // Modern: the directional lamp tracks the SUN.
                // Denormalised clocks can yield NaN vectors; neutralize them up front so
                // downstream classifiers never see NaN. Degenerate-zero sun then gates
                // to no-shadow via the horizon fade below.
                var dir = Level.Engine_SkyFrame.ToGodot(frame.SunDirection);
                // A NaN length fails this comparison, so NaN sun vectors also land in the zero
                // branch.
                if (dir.LengthSquared() > 1e-8f)
                {
                    dir = dir.Normalized();
                    result.SunDirection[0] = dir.X;
                    result.SunDirection[1] = dir.Y;
                    result.SunDirection[2] = dir.Z;
                }
                else
                {
                    result.SunDirection[0] = result.SunDirection[1] = result.SunDirection[2] = 0f;
                }
                // On modern, the stone test and the sun share one direction.
                Array.Copy(result.SunDirection, result.AmbientReference, 3);
            }
            else
            {
                // Classic copies the frame's main light direction as given, without normalising
                // it.
                Array.Copy(frame.MainLightDirection, result.SunDirection, 3);
                Array.Copy(frame.MainLightDirection, result.AmbientReference, 3);
            }

            // The sun COLOUR stays whatever the theme declares, falling back to
            // the sky frame's main light colour.
            var sun = lighting.HasMainLightColour ? lighting.MainLightColour : frame.MainLightColour;
            Split(sun, result.SunColour, out var sunE);
            // An absent declaration is native zero: no sky.
            var hasSky = (sun[0] * sun[0]) + (sun[1] * sun[1]) + (sun[2] * sun[2]) > 0.0001f;
            result.HasSky = hasSky;

            // LightDirection defaults to the sun; modern at night and classic below replace it.
            Array.Copy(result.SunDirection, result.LightDirection, 3);
            var sunDy = result.SunDirection[1];
            if (ModernModel)
            {
                if (sunDy > 0f)
                {
                    Array.Copy(result.SunDirection, result.LightDirection, 3);
                    // For example, sunE 2 at height 0.04 gives energy 1.
                    result.SunEnergy = sunE * MathF.Min(sunDy / HorizonFade, 1f);
                }
                else
                {
                    var moonDir = Level.Engine_SkyFrame.ToGodot(frame.MoonDirection);
                    if (moonDir.LengthSquared() > 1e-8f)
                    {
                        moonDir = moonDir.Normalized();
                    }
                    result.LightDirection[0] = moonDir.X;
                    result.LightDirection[1] = moonDir.Y;
                    result.LightDirection[2] = moonDir.Z;
                    var moonDy = moonDir.Y;
                    // At night the moon carries the sun's colour and energy, scaled by moon height
                    // and by sun depth. For example, moon height 0.08 and sun height -0.02 give
                    // sunE × 1 × 0.25.
                    result.SunEnergy = moonDy > 0f
                        ? sunE * MathF.Min(moonDy / HorizonFade, 1f) * MathF.Min(-sunDy / HorizonFade, 1f)
                        : 0f;
                }
            }
            else
            {
                Array.Copy(frame.MainLightDirection, result.LightDirection, 3);
                var dy = frame.MainLightDirection[1];
                result.SunEnergy = sunDy > 0f
                    ? sunE * MathF.Min(sunDy / HorizonFade, 1f)
                    : dy > 0f ? sunE * MathF.Min(dy / HorizonFade, 1f) * MathF.Min(-sunDy / HorizonFade, 1f) : 0f;
            }
            // The outer condition needs energy above 0.01. Within it, either the global switch or
            // an authored shadowed value above 0.5 is enough, since && binds tighter than ||.
            result.SunShadow = result.SunEnergy > 0.01f
                && (SunShadowsModernized || lighting.HasMainLightShadowed && lighting.MainLightShadowed > 0.5f);

            // Modern ambient is the probe-reproduction two-band state. The floor colour comes from the
            // blended sky (0.65/0.35) modulated to take surfaces. The authored
            // ambient is blended in by the painted weight.
            if (ModernModel && hasSky)
            {
                // The thread-static buffer is allocated once per thread and fully overwritten
                // before it is read.
                var groundAmbient = _skyAmbient ?? (_skyAmbient = new float[3]);
                for (var c = 0; c < 3; c++)
                {
                    // A 0.65/0.35 top-to-bottom sky mix. For example, top (0.4, 0.6, 0.8) and
                    // bottom (0.2, 0.2, 0.2) give (0.33, 0.46, 0.59).
                    groundAmbient[c] = (frame.SkyTop[c] * 0.65f) + (frame.SkyBottom[c] * 0.35f);
                }
                Split(groundAmbient, result.AmbientColour, out var floorE);
                // Every world that can see a skyline keeps this floor proportional to the evaluator
                // scalar. It is one owner, with no second skybox colour.
                result.AmbientEnergy = floorE * ModernAmbientLevel;
                result.HasAmbient = result.AmbientEnergy > 0f;
                // This is reached only when every mixed sky channel peaks at 0.0001 or less, since
                // Split returns zero energy there.
                if (!result.HasAmbient)
                {
                    // A world that sees no skyline at all cannot be reproduced by a skylight:
                    // it loses its sun and shadow and shades against its own authored ambient.
                    hasSky = false;
                    result.SunEnergy = 0f;
                    result.SunShadow = false;

                    // Interior/no-skylight worlds must not launder an authored
                    // interior through the outdoor probe-fill calibration.
                    // Take the painted value directly.
                    if (lighting.HasAmbientColour)
                    {
                        Split(lighting.AmbientColour, result.AmbientColour, out var rawE);
                        result.AmbientEnergy = LiftInteriorAmbient(result.AmbientColour, rawE);
                        result.HasAmbient = result.AmbientEnergy > 0f;
                    }
                }

                // WHY: the sky palette is authored per time of day and was
                // ignored on interiors, so every painted interior shaded
                // against one grey-white and took one witness colour. The
                // painted weight blends the declared ambient back in.
                var painted = System.Math.Max(0f, System.Math.Min(lighting.PaintedWeight, 1f));
                if (painted > 0f && lighting.HasAmbientColour)
                {
                    var authored = _authoredAmbient ?? (_authoredAmbient = new float[3]);
                    Split(lighting.AmbientColour, authored, out var aE);
                    for (var c = 0; c < 3; c++)
                    {
                        // A linear blend toward the authored colour. For example, painted 0.25
                        // moves each channel a quarter of the way.
                        result.AmbientColour[c] += (authored[c] - result.AmbientColour[c]) * painted;
                    }
                    // Energy blends by the same weight. For example, sky 0.118 and authored 0.5 at
                    // painted 0.5 give 0.309.
                    result.AmbientEnergy += (aE - result.AmbientEnergy) * painted;
                    result.HasAmbient = result.AmbientEnergy > 0f;
                }
            }
            else if (lighting.HasAmbientColour)
            {
                Split(lighting.AmbientColour, result.AmbientColour, out var rawE);
                // On modern the authored ambient goes through the interior lift;
                // classic takes the split energy as it is.
                result.AmbientEnergy = ModernModel ? LiftInteriorAmbient(result.AmbientColour, rawE) : rawE;
                result.HasAmbient = result.AmbientEnergy > 0f;
            }

            // These are copied whether or not the theme flagged them. An unset theme still carries
            // its white defaults.
            Array.Copy(lighting.LightmapColour, result.LightmapColour, 3);
            Array.Copy(lighting.DarkeningColour, result.DarkeningColour, 3);
            result.HasSky = hasSky;
            result.PaintedWeight = lighting.PaintedWeight;
            // The fill style is whatever paint does not claim. For example, PaintedWeight 0.3
            // gives 0.7; a frame without sky always gets 0.
            result.SkylightWeight = hasSky ? 1f - System.Math.Clamp(lighting.PaintedWeight, 0f, 1f) : 0f;
            return result;
        }

        /// <summary>
        /// Splits a colour whose components carry their own magnitude into a
        /// normalized colour and an energy. Native stores radiance, and Godot's
        /// DirectionalLight3D has no energy of its own.
        /// </summary>
        /// <param name="rgb">The colour to split.</param>
        /// <param name="outColour">The normalised colour receiving the result.</param>
        /// <param name="energy">The energy.</param>
        private static void Split(float[] rgb, float[] outColour, out float energy)
        {
            // Negative components count as zero.
            var r = MathF.Max(rgb[0], 0f);
            var g = MathF.Max(rgb[1], 0f);
            var b = MathF.Max(rgb[2], 0f);
            var peak = MathF.Max(MathF.Max(r, g), b);
            // A near-black input yields zero colour and zero energy rather than dividing by a tiny
            // peak.
            if (peak <= 0.0001f)
            {
                outColour[0] = outColour[1] = outColour[2] = 0f;
                energy = 0f;
                return;
            }

            var inputPeak = peak;
            var ceiling = EnergyCeiling;
            // Peak takes the ceiling; the colour keeps its own shape.
            var outPeak = MathF.Min(inputPeak, ceiling);
            outColour[0] = System.Math.Clamp(r / inputPeak, 0f, 1f);
            outColour[1] = System.Math.Clamp(g / inputPeak, 0f, 1f);
            outColour[2] = System.Math.Clamp(b / inputPeak, 0f, 1f);
            energy = outPeak;
        }

    }

    /// <summary>
    /// What a level resolved its lighting theme to.
    ///
    /// Every field is the uncompressed 0..1 colour a platform header carries,
    /// so the semantics are exact rather than approximated.
    /// </summary>
    public sealed class LightingTheme
    {
        public bool HasAny { get; set; }

        /// <summary>
        /// When this flag is false, EvaluateInto ignores MainLightColour and uses the sky frame's
        /// main light colour instead.
        /// </summary>
        public bool HasMainLightColour { get; set; }
        public bool HasMainLightShadowed { get; set; }
        public bool HasAmbientColour { get; set; }
        public bool HasLightmapColour { get; set; }
        public bool HasDarkeningColour { get; set; }

        /// <summary>The authored sun colour, 0..1 per component. Intensity lives here, not in a scalar.</summary>
        public float[] MainLightColour { get; } = { 1f, 1f, 1f };

        /// <summary>
        /// This is read only together with HasMainLightShadowed. Values above 0.5 count as
        /// shadowed.
        /// </summary>
        public float MainLightShadowed { get; set; }

        /// <summary>The authored ambient colour, 0..1 per component.</summary>
        public float[] AmbientColour { get; } = new float[3];

        /// <summary>The authored background lightmap colour.</summary>
        public float[] LightmapColour { get; } = { 1f, 1f, 1f };

        /// <summary>The authored darkening colour: a multiply toward this.</summary>
        public float[] DarkeningColour { get; } = { 1f, 1f, 1f };

        /// <summary>The time of day the theme was taken against. NEGATIVE means nothing has been taken yet.</summary>
        public float SourceTimeOfDay { get; set; } = -1f;

        /// <summary>How much of the evaluation is the level's own native paint. One means follow it, zero means the surface stays the renderer's own sky-driven fill.</summary>
        public float PaintedWeight { get; set; }
    }
}
