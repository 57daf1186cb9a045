using System;
using Peldelix.Core;
using Peldelix.Game;

namespace Peldelix.AndroidRuntime;

// The engine's per-entity animation-pose cadence dial, on Android. Read on Apply and
// re-read whenever the config reports a change to this key.
//
// Raising it trades visual accuracy for CPU: entities run their full-rate pose work only
// within this many metres.
//
// 0 / unset / not a finite positive number means GameRadius.
public static class AndroidPoseRate
{
    public const string Key = "android_pose_full_rate_m";

    // The launcher's own baked default, for whenever the file is missing or unreadable.
    public const float GameRadius = 55f;
    /// <summary>
    /// A NaN fails "&gt; 0", so NaN, zero and negatives all fall back to the default. Infinity is
    /// caught by IsFinite. For example, -3 and NaN give 55, and 80 gives 80.
    /// </summary>
    public static float Radius(float metres) => !(metres > 0f) || !float.IsFinite(metres) ? GameRadius : metres;

    private static bool _hooked;

    public static void Apply()
    {
        // A missing/unreadable file is a real case (the very first run, or a restore from
        // backup) — the launcher's own baked default stands.
        float configured = 0f;
        try
        {
            configured = Engine_PeldelixConfig.Float(Engine_PeldelixConfig.Read(out _), Key, 0f);
        }
        catch (Exception)
        {
            // Zero is turned back into GameRadius by Radius.
            configured = 0f;
        }
        GameEntities.PoseFullRateRadius = Radius(configured);

        // The handler calls Apply again. Without this flag, every change would add one more
        // subscription.
        if (!_hooked)
        {
            _hooked = true;
            Engine_PeldelixConfig.OnConfigChanged += (name, _) =>
            {
                if (string.Equals(name, Key, StringComparison.OrdinalIgnoreCase))
                {
                    Apply();
                }
            };
        }
    }
}
