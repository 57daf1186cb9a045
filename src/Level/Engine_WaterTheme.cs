using System;
using System.Collections.Generic;
using Godot;

namespace Peldelix.Level
{
    /// <summary>
    /// The water theme values resolved from the world's day set: thirty floats, each
    /// starting at its default and overwritten only when the record states it.
    /// Indices 0..2 hold the shallow colour and 3..5 the deep colour.
    /// </summary>
    public sealed class WaterTheme
    {
        /// <summary>Whether any index carried a usable value. False means "use the defaults".</summary>
        public bool HasAny { get; set; }
        public float this[int index] => Values[index];

        public static readonly float[] Defaults = new float[]
        {
            0.37f, 0.47f, 0.75f, 0f, 0.1275f, 0.1913f, 0.05f, 0.2f,
            0f, 2f, 2f, 0.75f, 0.3f, 5f, 128f, 0.95f, 75f, 1f,
            0.5f, 1f, 0.052f, 0.011f, -0.019f, 0.019f, 0.047f, 0.055f, 0f, 0f, 0f, 0f,
        };

        /// <summary>
        /// A cloned copy, so writing Values never changes the shared Defaults array.
        /// </summary>
        public float[] Values { get; } = (float[])Defaults.Clone();
        /// <summary>
        /// Marks per index whether the record supplied the value. An index left at its default
        /// stays false.
        /// </summary>
        public bool[] Stated { get; } = new bool[30];

        /// <summary>
        /// The time of day the theme was selected at, or a negative value when this instance
        /// carries no selection (<see cref="Default"/>).
        /// </summary>
        public float SourceTimeOfDay { get; set; } = -1f;

        /// <summary>
        /// A new instance on every call, so a caller may modify it freely. HasAny is false and
        /// SourceTimeOfDay is -1.
        /// </summary>
        public static WaterTheme Default => new WaterTheme();
    }

    /// <summary>Resolves the active water record of the world's day set.</summary>
    public static class Engine_WaterTheme
    {
        /// <summary>The day-set field that links to the water record.</summary>
        public const uint WaterRecord = 510167514u;

        // Member hashes of the shallow and deep colour channels.
        private const uint ShallowWaterColourRedHash = 3001859857u;
        private const uint ShallowWaterColourGreenHash = 636544773u;
        private const uint ShallowWaterColourBlueHash = 2347857416u;
        private const uint DeepWaterColourRedHash = 391137133u;
        private const uint DeepWaterColourGreenHash = 1634148097u;
        private const uint DeepWaterColourBlueHash = 1663712628u;

        /// <summary>
        /// The scalar floats the day-set chain resolves, as theme index and member hash.
        /// </summary>
        private static readonly (int Index, uint MemberHash)[] FloatFields = new[]
        {
            (6, 2686957550u),
            (7, 1942328601u),
            (8, 1211673173u),
            (9, 2611396064u),
            (10, 1648100962u),
            (11, 2939245641u),
            (12, 3942449533u),
            (13, 809640447u),
            (14, 1884260191u),
            (15, 2651275850u),
            (16, 1729966373u),
            (17, 1378038535u),
            (18, 1512259705u),
            (19, 2046320400u),
            (20, 1631153851u),
            (21, 1631153850u),
            (22, 1614376200u),
            (23, 1614376201u),
            (24, 3605019148u),
            (25, 3605019149u),
            (26, 2999867467u),
            (27, 2999867466u),
            (28, 200861214u),
            (29, 3856974731u),
        };

        /// <summary>
        /// Whether a degenerate edge blend has already been logged for this exact
        /// (min, max, bias), compared by bit pattern. Without this an unusable blend would be
        /// logged again on every reapply.
        /// </summary>
        private static readonly object DegenerateLogGate = new object();
        /// <summary>
        /// Keys are bit patterns, so 0 and -0 count as distinct triples.
        /// </summary>
        private static readonly HashSet<(int, int, int)> LoggedDegenerateEdgeBlends = new HashSet<(int, int, int)>();

        /// <summary>
        /// Resolves the active water record for the world's day set and reads its colours and
        /// scalar floats. Returns false when there is no chain, no day set for the time, no
        /// water link, or no usable value.
        /// </summary>
        public static bool TryExtract(IReadOnlyList<byte[]> gdbs, float targetTime, out WaterTheme theme)
        {
            // Assigned before any early return, so a false result still hands back a theme holding
            // the defaults.
            theme = new WaterTheme();
            var chain = Peldelix.Lighting.Chain.Create(gdbs);
            if (chain == null) return false;

            // A non-finite or negative time falls back to 0.5.
            float wanted = float.IsFinite(targetTime) && targetTime >= 0f ? targetTime : 0.5f;
            if (!chain.SelectThemeFromDaySet(wanted, out Peldelix.Lighting.RecordRef dayset, out float selected)) return false;

            var water = chain.ResolveRecordField(dayset, WaterRecord);
            if (!water.Valid) return false;
            // Set only once a water record resolved. It is the day set's selected time, which may
            // differ from wanted. Earlier failures leave it at -1.
            theme.SourceTimeOfDay = selected;

            // Colours first; a colour that cannot be read keeps its defaults. Scalars below.
            var colour = new float[3];
            // The same buffer is reused for the deep colour; the shallow channels are copied out
            // first.
            if (chain.ReadFlatColour(water, ShallowWaterColourRedHash, ShallowWaterColourGreenHash, ShallowWaterColourBlueHash, 0u, colour))
            {
                // Each channel passes through Set separately, so one non-finite channel keeps its
                // default while the others are overwritten.
                Set(theme, 0, colour[0]); Set(theme, 1, colour[1]); Set(theme, 2, colour[2]);
            }
            if (chain.ReadFlatColour(water, DeepWaterColourRedHash, DeepWaterColourGreenHash, DeepWaterColourBlueHash, 0u, colour))
            {
                Set(theme, 3, colour[0]); Set(theme, 4, colour[1]); Set(theme, 5, colour[2]);
            }

            foreach (var (index, memberHash) in FloatFields)
            {
                if (chain.ReadFloat(water, memberHash, out float value)) Set(theme, index, value);
            }

            // Can be false even though a record resolved, when every value read was missing or
            // non-finite. SourceTimeOfDay is still set in that case.
            return theme.HasAny;
        }

        private static void Set(WaterTheme theme, int index, float value)
        {
            // A non-finite value is dropped, leaving the default in place and Stated false.
            if (!float.IsFinite(value)) return;
            theme.Values[index] = value;
            theme.Stated[index] = true;
            theme.HasAny = true;
        }

        /// <summary>Re-arm the once-only log record. Test use only.</summary>
        internal static void ResetLoggedDegenerateEdgeBlendsForTests()
        {
            lock (DegenerateLogGate) LoggedDegenerateEdgeBlends.Clear();
        }

        /// <summary>True the first time a given (min, max, bias) triple is seen, false thereafter. Test use too.</summary>
        public static bool ShouldLogDegenerateEdgeBlend(float min, float max, float bias)
        {
            // HashSet.Add returns true only on first insertion, which gives the once-per-triple
            // behaviour.
            var triple = (BitConverter.SingleToInt32Bits(min), BitConverter.SingleToInt32Bits(max), BitConverter.SingleToInt32Bits(bias));
            lock (DegenerateLogGate) return LoggedDegenerateEdgeBlends.Add(triple);
        }

        /// <summary>
        /// The edge blend as (min, max, bias, 0), read from theme indices 18 (min), 17 (max) and
        /// 19 (bias). A non-finite value, or max − min ≤ 0.0001, gives the neutral ramp
        /// (0, 1, 0, 0) and logs once per distinct triple (<see cref="ShouldLogDegenerateEdgeBlend"/>).
        /// </summary>
        public static Vector4 EdgeBlend(WaterTheme theme)
        {
            // Stored as max at 17 and min at 18, the reverse of their order in the returned
            // vector.
            float max = theme[17];
            float min = theme[18];
            float apparentScale = theme[19];

            // With the defaults (max 1, min 0.5, bias 1) the result is (0.5, 1, 1, 0). An inverted
            // range, or max 0.50005 with min 0.5, is degenerate.
            if (!float.IsFinite(min) || !float.IsFinite(max) || !float.IsFinite(apparentScale) || max - min <= 0.0001f)
            {
                if (ShouldLogDegenerateEdgeBlend(min, max, apparentScale))
                    GD.Print($"[water] theme edge blend is degenerate (min={min}, max={max}, bias={apparentScale}) — using the neutral ramp");
                return new Vector4(0f, 1f, 0f, 0f);
            }
            return new Vector4(min, max, apparentScale, 0f);
        }
    }
}
