/*
 * Derives Android presentation choices from plain inputs: the frame target and its per-frame
 * budget, the post-processing mode from config values, a post-processing toggle read from a JSON
 * request, and the frame cap and vsync pushed through caller-supplied setters.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Godot;

namespace Peldelix.Core;

/// <summary>
/// Pure startup and lifecycle decisions for Android presentation, kept free of any
/// client or rendering state so they can be tested on their own.
/// </summary>
internal static class Engine_PresentationPolicy
{
    internal static int TargetFps(bool android)
    {
        return android ? 30 : 120;
    }

    internal static double BudgetMs(bool android)
    {
        return 1000.0 / TargetFps(android);
    }

    internal static string BudgetLabel(bool android)
    {
        // Invariant formatting keeps the decimal point a period under any culture, giving "target
        // 30 fps / 33.33 ms" on Android.
        return FormattableString.Invariant(
            $"target {TargetFps(android)} fps / {BudgetMs(android):0.00} ms");
    }

    internal static string PostFxMode(IReadOnlyDictionary<string, string> values)
    {
        return Engine_PeldelixConfig.Bool(values, "android_postfx_enabled", true) ? "on" : "off";
    }

    internal static bool? ReadPostFxRequest(JsonElement request)
    {
        // A missing property yields null, so no change is requested; a present but non-boolean
        // value throws instead of reading as false.
        if (!request.TryGetProperty("postFxEnabled", out var value))
        {
            return null;
        }

        if (value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            throw new ArgumentException("postFxEnabled must be a boolean.");
        }

        return value.GetBoolean();
    }

    internal static void ApplyAndroid(
        int maxFps,
        Action<int> setMaxFps,
        Action<DisplayServer.VSyncMode> setVsync)
    {
        ArgumentNullException.ThrowIfNull(setMaxFps);
        ArgumentNullException.ThrowIfNull(setVsync);
        setMaxFps(Math.Max(0, maxFps));
        setVsync(DisplayServer.VSyncMode.Disabled);
    }
}
