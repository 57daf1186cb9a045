using System.Collections.Generic;
using Godot;
using Peldelix.Core;
using Peldelix.Textures;

namespace Peldelix.AndroidRuntime;

/// <summary>
/// android_render_thread: whether Godot's renderer runs on its own thread. The engine picks its
/// thread model once, as it starts, so the setting takes effect at the next launch; what this
/// launch can do is hold the setting against the thread model the engine is running and say when
/// the two differ.
/// </summary>
public static class AndroidRenderThread
{
    public const string Key = "android_render_thread";

    private static bool Configured(IReadOnlyDictionary<string, string> values) =>
        Engine_PeldelixConfig.Bool(values, Key, false);

    /// <summary>The thread model the engine runs: its start-up arguments or the project's thread model.</summary>
    private static bool Running => Engine_TextureUpload.ResolveIsSeparateRenderThread(
        string.Empty,
        System.Environment.GetCommandLineArgs(),
        OS.GetCmdlineArgs(),
        ProjectSettings.GetSetting("rendering/driver/threads/thread_model", 1).AsInt32());

    /// <summary>
    /// Checks the setting against the running engine. Returns an empty text when they agree, or
    /// the reason they do not.
    /// </summary>
    public static string Apply(IReadOnlyDictionary<string, string> values)
    {
        bool wanted = Configured(values);
        bool running = Running;
        if (wanted == running)
        {
            return string.Empty;
        }
        string error = $"{Key} = {(wanted ? "true" : "false")}, but the engine started with its renderer "
            + (running ? "on a thread of its own" : "on the main thread")
            + "; the engine's thread model is set when it starts, from its start-up arguments or project settings";
        GD.PushWarning("[android] " + error);
        return error;
    }

    /// <summary>The running thread model and the setting, for the diagnostics page.</summary>
    public static string Describe(IReadOnlyDictionary<string, string> values) =>
        (Running ? "separate" : "main") + $" ({Key} = {(Configured(values) ? "true" : "false")})";
}
