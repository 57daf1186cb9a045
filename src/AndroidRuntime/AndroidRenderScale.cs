using System;
using System.Collections.Generic;
using System.IO;
using Godot;
using Peldelix.Core;
using Peldelix.Game;
using Peldelix.Launcher.Core;

namespace Peldelix.AndroidRuntime;

// Applies the render_scale_percent setting to a running game's rendered resolution.
// The caller supplies how a scale is installed; this class reads the setting, keeps the
// last scale it installed and only installs a new one when it differs.
internal sealed class AndroidRenderScale
{
    /// <summary>
    /// What <see cref="Apply"/> last installed, so the bridge can show the operator the scale
    /// they asked for. 1 before the first.
    /// </summary>
    internal float Applied => _applied ?? 1f;

    /// <summary>
    /// The file's own key set, with the default standing in for a key a file predating the
    /// setting does not spell.
    /// </summary>
    internal static GameWindowSettings ReadSettings(string path)
    {
        // A missing file throws instead of falling back to defaults.
        if (!File.Exists(path))
        {
            throw new FileNotFoundException(
                "Live render-scale configuration is unavailable", path);
        }
        return SettingsOf(RuntimeConfig.ReadValues(path), path);
    }

    internal static GameWindowSettings SettingsOf(
        SortedDictionary<string, string> values, string path)
    {
        if (!values.ContainsKey("render_scale_percent"))
        {
            // The copy keeps the caller's dictionary unchanged, and reusing its comparer keeps key
            // matching the same. The "50" fallback becomes a 0.5 scale.
            values = new SortedDictionary<string, string>(values, values.Comparer);
            values.Add("render_scale_percent", "50");
        }
        return GameWindowSettings.FromValues(values, path);
    }

    // The scale last installed (percent / 100, possibly adjusted by the caller), or null
    // before the first Apply.
    private float? _applied;

    // The size the 2D pass should come out at for a given scale.
    internal static Vector2 ExpectedSize(Vector2 logicalSize, Vector2 stretchScale, float worldScale) =>
        logicalSize * stretchScale * worldScale;

    /// <summary>
    /// Installs one target scale if it differs from the last one installed. Returns true when
    /// it wrote it, so a caller can poll this cheaply.
    ///
    /// <paramref name="adjust"/> lets a caller clamp the value to what the platform can
    /// render.
    /// </summary>
    internal bool Apply(
        GameWindowSettings settings,
        Action<float> apply,
        Func<float, float>? adjust = null)
    {
        // For example, 75 percent gives a target of 0.75.
        float target = settings.RenderScalePercent / 100f;
        if (adjust is not null)
        {
            target = adjust(target);
        }
        // The comparison uses the adjusted value, so a request clamped back to the current scale
        // does not reinstall it. Null never equals a float, so the first call always installs.
        if (_applied == target)
        {
            return false;
        }
        // _applied is only set after apply returns. If apply throws, the next call tries again.
        apply(target);
        _applied = target;
        return true;
    }
}
