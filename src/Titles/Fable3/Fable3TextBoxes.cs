// Text box geometry for the stacked corner and subtitles boxes, and the
// meter tracks that size them.
#nullable enable
using System;
using System.Collections.Generic;

using Peldelix.Core;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable3
{
    public static class Fable3TextBoxes
    {
        public static readonly Engine_UiTextBoxStack.Box Corner = new("Corner", false,
            new Engine_UiTextBoxStack.Range(117.71001f, 367.35f),
            new Engine_UiTextBoxStack.Range(30.000002f, 198f), 0f);

        public static readonly Engine_UiTextBoxStack.Box Subtitles = new("Subtitles", true,
            new Engine_UiTextBoxStack.Range(185.92001f, 1115.5201f),
            new Engine_UiTextBoxStack.Range(30.000002f, 150f), 0f);

        public static readonly Engine_UiTextBoxStack.Box[] Stacked = { Corner, Subtitles };

        /// <summary>
        /// Both attribute ids are hashed once, when the type is initialised.
        /// </summary>
        static readonly uint PositionX = Engine_GameHash.AttributeId("position.x");
        static readonly uint PositionY = Engine_GameHash.AttributeId("position.y");

        /// <summary>The X and Y meter names of a box.</summary>
        public static (string X, string Y) MetersOf(Engine_UiTextBoxStack.Box box) =>
            box.Name == Subtitles.Name ? ("SubtitlesX", "SubtitlesY") : ("CornerX", "CornerY");

        /// <summary>
        /// The size's percent across the range, clamped to 0..100, or null when
        /// the range is empty.
        /// </summary>
        public static float? MeterPercent(Engine_UiTextBoxStack.Range range, float size) =>
            range.Max != range.Min
                ? Math.Clamp((size - range.Min) / (range.Max - range.Min) * 100f, 0f, 100f)
                : null;

        /// <summary>
        /// The X and Y position tracks of the meter's second slide, by element.
        /// </summary>
        public static Dictionary<int, (BgfAnimation? X, BgfAnimation? Y)> PositionTracks(Engine_BgfDocument document, int meter)
        {
            var tracks = new Dictionary<int, (BgfAnimation? X, BgfAnimation? Y)>();
            int seen = 0;
            foreach (BgfSlide slide in document.Slides)
            {
                if (slide.OwnerElement != meter)
                {
                    continue;
                }
                // seen counts only this meter's slides, so index 1 is the meter's second slide
                // wherever it sits in the document.
                int index = seen++;
                if (index != 1)
                {
                    continue;
                }
                foreach (BgfSlideEntry entry in slide.Entries)
                {
                    // A null activation list is treated as empty.
                    foreach (int label in entry.ActivatedAnimations ?? Array.Empty<int>())
                    {
                        // Labels outside the animation table are skipped rather than throwing.
                        if (label < 0 || label >= document.Animations.Length)
                        {
                            continue;
                        }
                        BgfAnimation track = document.Animations[label];
                        bool wantsX = track.AttributeId == PositionX;
                        if (!wantsX && track.AttributeId != PositionY)
                        {
                            continue;
                        }
                        // X and Y tracks of one element merge into a single entry, and an axis
                        // without a track stays null. A later track on the same axis replaces the
                        // earlier one.
                        var (x, y) = tracks.TryGetValue(track.ElementOrdinal, out var entered) ? entered : default;
                        tracks[track.ElementOrdinal] = wantsX ? (track, y) : (x, track);
                    }
                }
            }
            return tracks;
        }

        /// <summary>A track evaluated at a percent scaled by ten, or null without a track.</summary>
        public static float? At(BgfAnimation? track, float percent) =>
            track?.Evaluate((int)(percent * 10f));

        /// <summary>Keeps the last applied meter percent so a refit reports it again.</summary>
        public sealed class MeterLag
        {
            /// <summary>The percent applied before the latest change.</summary>
            public float? AtFit { get; private set; }

            /// <summary>Takes the applied percent as the fit, then applies a new percent when given.</summary>
            public void Laid(float? percent)
            {
                // AtFit lags one call behind. After Laid(20) and then Laid(60), AtFit is 20 and
                // the applied value is 60.
                AtFit = _applied;
                // A null percent keeps the applied value, so after Laid(null) AtFit equals the
                // applied percent.
                if (percent != null)
                {
                    _applied = percent;
                }
            }

            /// <summary>Takes the applied percent as the fit again.</summary>
            public void Refit() => AtFit = _applied;

            float? _applied;
        }
    }
}
