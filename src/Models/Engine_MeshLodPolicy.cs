/*
 * Turns a pixel setting into a level-of-detail threshold scaled by physical height against 720 and
 * by a project scale. It keeps the last accepted inputs so that repeated identical calls publish
 * nothing. Static helpers normalize a threshold by width, derive a distance multiplier and read an
 * optional request value.
 */
using System;
using System.Text.Json;

namespace Peldelix.Models;

internal sealed class Engine_MeshLodPolicy
{
    private (float Pixels, float Width, float Height, float Scale)? _inputs;

    internal float? ParityThreshold { get; private set; }
    internal float? ConfiguredPixels => _inputs?.Pixels;

    internal static float Calculate(float pixels, float physicalHeight, float projectScale)
    {
        if (!float.IsFinite(pixels) || pixels < 0f || pixels > 64f)
            throw new ArgumentOutOfRangeException(nameof(pixels));
        RequirePositive(physicalHeight, nameof(physicalHeight));
        RequirePositive(projectScale, nameof(projectScale));
        // For example, 4 pixels at height 1440 and scale 1 gives 4 × 2 × 1 = 8.
        float threshold = pixels * (physicalHeight / 720f) * projectScale;
        // Large finite inputs can still overflow to infinity, which is rejected here.
        if (!float.IsFinite(threshold))
            throw new ArgumentOutOfRangeException(nameof(physicalHeight));
        return threshold;
    }

    internal bool Apply(float pixels, float physicalWidth, float physicalHeight, float projectScale,
        Action<float> publish)
    {
        ArgumentNullException.ThrowIfNull(publish);
        RequirePositive(physicalWidth, nameof(physicalWidth));
        float threshold = Calculate(pixels, physicalHeight, projectScale);
        var inputs = (pixels, physicalWidth, physicalHeight, projectScale);
        // Width is part of the compared tuple, so a change of width alone republishes an unchanged
        // threshold.
        if (_inputs == inputs) return false;
        // The callback runs before state is stored, so if it throws, the old inputs remain and the
        // next identical call retries.
        publish(threshold);
        _inputs = inputs;
        ParityThreshold = threshold;
        return true;
    }

    internal static float NormalizedThreshold(float threshold, float physicalWidth)
    {
        if (!float.IsFinite(threshold) || threshold < 0f)
            throw new ArgumentOutOfRangeException(nameof(threshold));
        RequirePositive(physicalWidth, nameof(physicalWidth));
        return threshold / physicalWidth;
    }

    internal static float DistanceMultiplier(float projectionX, float projectScale)
    {
        RequirePositive(projectionX, nameof(projectionX));
        RequirePositive(projectScale, nameof(projectScale));
        // For example, projectionX 2 and scale 1 give 1.
        return 2f / projectionX / projectScale;
    }

    internal static float? ReadProfilerThreshold(JsonElement request)
    {
        if (!request.TryGetProperty("meshLodThreshold", out JsonElement value)) return null;
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetSingle(out float thousandths) ||
            !float.IsFinite(thousandths) || thousandths < 0f || thousandths > 256f)
            throw new JsonException("meshLodThreshold must be a finite number from 0 through 256; zero draws full detail.");
        // The value is returned as read, with no unit conversion.
        return thousandths;
    }

    private static void RequirePositive(float value, string name)
    {
        if (!float.IsFinite(value) || value <= 0f)
            throw new ArgumentOutOfRangeException(name);
    }
}
