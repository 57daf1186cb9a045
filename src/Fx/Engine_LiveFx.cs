using System.Runtime.CompilerServices;
using Godot;
using Godot.Collections;
using Peldelix.Core;
using Peldelix.Host;
using Peldelix.Models;
namespace Peldelix.Fx;

public static class Engine_LiveFx
{
    /// <summary>
    /// The draw settings key for the in-world live effect layer. Defaults to on.
    /// </summary>
    public const string DrawSettingKey = "fx_live_effects";

    /// <summary>Temporary operator override, taking precedence over the persisted setting.</summary>
    public const string DrawEnvironmentVariable = "PELDELIX_FX_LIVE";

    public static bool Draws(IReadOnlyDictionary<string, string> config)
    {
        string? env = OS.GetEnvironment(DrawEnvironmentVariable);
        // Only an exact "1" or "0" overrides; an unset variable or any other value, such as
        // "true", falls through to the persisted setting.
        if (env == "1" || env == "0")
        {
            return env == "1";
        }
        return Engine_PeldelixConfig.Bool(config, DrawSettingKey, true);
    }

    /// <summary>
    /// Whether the guest owns the level environment's effect layer this frame:
    /// the title game states level effects, a host ABI is present, and either
    /// the classic material mode is active or live effects draw.
    /// </summary>
    public static bool GuestOwnsLevelEffects(
        IReadOnlyDictionary<string, string> config)
    {
        // Short-circuit order: the environment and settings are read only when the title game
        // states level effects, a host ABI is present and classic mode is off.
        return Engine_TitleGame.Active.GuestStatesLevelEffects
               && HostBridge.TryGetAbiVersion() is not null
               && (Engine_ClassicMaterial.Active || Draws(config));
    }
}
