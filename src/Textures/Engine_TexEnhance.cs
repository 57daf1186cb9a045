using System;
using Godot;

namespace Peldelix.Textures;

/// Backend registry. Which backend, if any, is configured by the runtime
/// settings file.
public static class Engine_TexEnhance
{
    /// <summary>
    /// Gate guards only the backend reference.
    /// </summary>
    private static readonly object Gate = new();
    private static ITexUpscaler? _backend;
    private static bool? _runtimeOverride;
    private static bool _registered;

    public static ITexUpscaler? Backend
    {
        get { lock (Gate) return _backend; }
    }

    public static void Register(ITexUpscaler? backend)
    {
        lock (Gate)
        {
            _backend = backend;
        }
        GD.Print("[tex] upscaler backend: " + (backend?.Id ?? "none"));
    }

    public static string BackendId => Backend?.Id ?? "none";

    /// Whether enhancement is on: the session override or the settings
    /// file, and a registered backend. Always off in the editor.
    public static bool Enabled
    {
        get
        {
            if (Godot.Engine.IsEditorHint()) return false;
            return (_runtimeOverride ?? Engine_TexSettings.UpscaleEnabled) && Backend != null;
        }
    }

    /// The one switch every caller uses. Sets enhancement for this session
    /// and, when asked, persists the choice to the runtime settings file.
    public static void SetEnabled(bool enabled, bool persist = false)
    {
        if (Godot.Engine.IsEditorHint()) return;
        // The session override wins over the settings file for the rest of the process.
        _runtimeOverride = enabled;
        if (persist) Engine_TexSettings.PersistUpscaleEnabled(enabled);
        // A backend is created only when none is registered; an existing one is kept.
        if (enabled && Backend == null)
        {
            // Turning enhancement on registers the configured backend.
            Register(Create(Engine_TexSettings.Model));
        }
        // The library is told the effective state: enhancement requested and a backend present.
        Engine_TexLibrary.ApplyEnhancementSetting(enabled && Backend != null);
    }

    /// Wires the backend the runtime settings file names. A model that
    /// names nothing usable resolves to no backend.
    public static void RegisterDefault()
    {
        // Set first, so even a registration of no backend counts, and EnsureRegistered never
        // retries.
        _registered = true;
        Engine_TexSettings.Report();
        var enabled = _runtimeOverride ?? Engine_TexSettings.UpscaleEnabled;
        if (Godot.Engine.IsEditorHint() || !enabled)
        {
            // Off in the editor or when upscaling is disabled: no backend
            // is probed.
            Register(null);
            return;
        }
        Register(Create(Engine_TexSettings.Model));
    }

    /// Registers the default backend once, on first use.
    public static void EnsureRegistered()
    {
        if (_registered) return;
        RegisterDefault();
    }

    private static ITexUpscaler? Create(string model)
    {
        // Names are trimmed and compared case-insensitively. An empty name means off.
        switch (model.Trim().ToLowerInvariant())
        {
            case "off" or "false" or "no" or "0" or "":
                return null;
            case "yes" or "on" or "true" or "resample" or "1":
                return new Engine_TexResample();
            case "realesrgan" or "real-esrgan" or "esrgan":
                var esrgan = Engine_TexRealEsrgan.TryCreate(Peldelix.Core.Engine_AppRoot.BinDirectory, Engine_TexSettings.Weights);
                if (esrgan != null)
                {
                    return esrgan;
                }
                // Reached when the Real-ESRGAN backend could not be created from the bin directory
                // and configured weights.
                GD.Print("[tex] falling back to the classical resampler");
                return new Engine_TexResample();
            default:
                GD.PushWarning("[tex] texture_upscaling_model=" + model + " names no known backend; enhancement stays off");
                return null;
        }
    }
}
