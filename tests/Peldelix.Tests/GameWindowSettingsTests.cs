/*
 * Writes a title config through RuntimeConfig, reads it back and checks what
 * GameWindowSettings.FromValues derives from it: window size, vsync, render scale, and the
 * resolved 3D scaling, MSAA and temporal settings. It also checks the fallback to the window keys
 * when the resolution string does not parse, and to defaults when there are no values at all.
 */
using Godot;
using Peldelix.Game;
using Peldelix.Launcher.Core;
using Xunit;

namespace Peldelix.Tests;

public sealed class GameWindowSettingsTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder, which Dispose deletes along with
    /// everything in it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("peldelix-window-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    // The game window takes its settings from the title's config as the launcher writes it.
    [Fact]
    public void WindowSettingsFollowTheTitlesConfigAndFallBackWhereItSaysNothing()
    {
        string path = Path.Combine(_root, "peldelix.toml");
        // WriteValues reports failure through its return value and fills error, which becomes the
        // assertion message.
        Assert.True(RuntimeConfig.WriteValues(path, new Dictionary<string, string>
        {
            ["display_resolution"] = "1920x1080",
            ["window_width"] = "800",
            ["window_height"] = "600",
            ["vsync"] = "true",
            ["vsync_mode"] = "off",
            ["render_scaler"] = "FSR",
            ["fsr_quality"] = "quality",
            ["render_scale_percent"] = "300",
            ["msaa"] = "3",
            ["taa"] = "true",
        }, out string error), error);

        GameWindowSettings settings = GameWindowSettings.FromValues(RuntimeConfig.ReadValues(path), path);

        // display_resolution parses here, so it wins over window_width and window_height, and the
        // config path is kept as Source.
        Assert.Equal((new Vector2I(1920, 1080), path), (settings.Size, settings.Source));
        // vsync_mode "off" turns vsync off whatever vsync says; the percentage is held to 200.
        Assert.False(settings.Vsync);
        Assert.Equal(200, settings.RenderScalePercent);
        // An FSR quality preset carries its own scale.
        Assert.Equal(0.6666667f, settings.RenderScale);
        var quality = settings.ResolveRoot3DQuality(new Vector2I(1920, 1080), activeWorld: true);
        // A requested msaa of 3 resolves to 2x, and taa true turns temporal on.
        Assert.Equal((Viewport.Scaling3DModeEnum.Fsr, Viewport.Msaa.Msaa2X, true), (quality.Scaling, quality.Msaa, quality.Temporal));

        // "1920X1080" is no size: the window keys give it.
        Assert.True(RuntimeConfig.WriteValues(path, new Dictionary<string, string>
        {
            ["display_resolution"] = "1920X1080",
            ["window_width"] = "800",
            ["window_height"] = "600",
        }, out error), error);
        // The upper-case X separator does not parse, so the size falls back to 800 by 600 from the
        // window keys.
        Assert.Equal(new Vector2I(800, 600), GameWindowSettings.FromValues(RuntimeConfig.ReadValues(path), path).Size);

        // With no values and an empty path, the settings come from the defaults, with vsync on.
        GameWindowSettings defaults = GameWindowSettings.FromValues(new Dictionary<string, string>(), string.Empty);
        Assert.Equal((GameWindowSettings.DefaultSize, true), (defaults.Size, defaults.Vsync));
        Assert.StartsWith("defaults (no ", defaults.Source);
    }
}
