using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Peldelix.Ui
{
    /// <summary>
    /// <b>Canvas lean</b>: an opt-in flag that renders a scene's UI onto an offscreen target
    /// instead of straight to the backbuffer, with the helpers its setup uses.
    /// </summary>
    internal static class Engine_CanvasLean
    {
        /// <summary>The manifest key.</summary>
        public const string Key = "canvas_lean";

        /// <summary>Whether the current document opted in.</summary>
        internal static bool Enabled;

        internal static string SharedInto;
        internal static string SharedFrom;
        internal static string Blocker;

        /// <summary>
        /// Alpha below which a control counts as invisible.
        /// </summary>
        internal const float InvisibleAlpha = 0.0019607844f;

        /// <summary>
        /// Strict comparison: an alpha exactly at the threshold counts as visible.
        /// </summary>
        internal static bool Invisible(float alpha) => alpha < InvisibleAlpha;

        /// <summary>
        /// Reads the <c>canvasLean</c> request: <c>true</c>/<c>false</c> as given, null when absent;
        /// any other JSON type is rejected rather than guessed at.
        /// </summary>
        internal static bool? ReadRequest(JsonElement request)
        {
            // Null, not false, so callers can tell "not given" apart from an explicit opt-out.
            if (!request.TryGetProperty("canvasLean", out var prop)) return null;
            // Strings, numbers and JSON null are rejected here, before GetBoolean could throw its
            // own exception.
            if (prop.ValueKind != JsonValueKind.True && prop.ValueKind != JsonValueKind.False)
                throw new ArgumentException("canvasLean must be a boolean.");
            return prop.GetBoolean();
        }

        /// <summary>
        /// Deconstructed by position in FirstBetween, so the field order matters.
        /// </summary>
        internal readonly record struct OtherLayer(string Name, int Layer, bool Shows);

        /// <summary>
        /// Names the first shown layer whose layer lies within [lower, upper] inclusive, or null
        /// when there is none. Returns "order" when lower is not below upper.
        /// </summary>
        internal static string FirstBetween(int lower, int upper, IEnumerable<OtherLayer> others)
        {
            // An equal or inverted range is reported before any layer is scanned.
            if (lower >= upper) return "order";
            // The first match in enumeration order wins. Hidden layers are skipped even when in
            // range.
            foreach (var (name, layer, shows) in others)
                if (shows && layer >= lower && layer <= upper) return name;
            return null;
        }

        /// <summary>
        /// The bytes of two full-size passes at the given size and pixel depth; negative sizes
        /// count as zero.
        /// </summary>
        internal static long PassBytes(int width, int height, int bytesPerPixel) =>
            2L * (long)Math.Max(0, width) * Math.Max(0, height) * bytesPerPixel;
    }
}
