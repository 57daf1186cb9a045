/*
 * Turns launcher configuration key/value pairs into an immutable set of window, vsync, shadow,
 * render-scale, anti-aliasing and HDR settings, clamping many numeric values and lowercasing
 * string choices. Load resolves the config path and passes the values to FromValues, which returns
 * a fixed default set when that path is empty. RenderScale, ComputeViewport3DParameters and
 * ResolveRoot3DQuality combine the stored values with the live window size to produce the 3D
 * viewport parameters. Source records where the size came from, and ToString prints it in a
 * one-line summary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Godot;
using Peldelix.Core;

namespace Peldelix.Game;

/// <summary>
/// Window / video-mode settings the launcher applies to the mounted game, read from the
/// launcher configuration file. Falls back to defaults when no file is found.
/// </summary>
[StructLayout(LayoutKind.Auto)]
public readonly struct GameWindowSettings
{
    /// <summary>
    /// Used both when no config file exists and when none of the resolution keys yields a positive
    /// width and height.
    /// </summary>
    public static readonly Vector2I DefaultSize = new(1280, 720);

    /// <summary>
    /// Applied as the last step of FromValues through a with-copy; a missing hdr_2d key gives true.
    /// The no-file branch never calls this, so both flags stay false there.
    /// </summary>
    private GameWindowSettings WithAndroidHostValues(IReadOnlyDictionary<string, string> values)
    {
        return this with
        {
            Hdr2D = Engine_PeldelixConfig.Bool(values, "hdr_2d", true),
            CanvasLean = Engine_PeldelixConfig.Bool(values, "canvas_lean", false)
        };
    }
    public bool Hdr2D { get; init; }
    public bool CanvasLean { get; init; }
    public Vector2I Size { get; init; }
    public bool Fullscreen { get; init; }
    public int Monitor { get; init; }
    public bool Vsync { get; init; }
    public string VsyncMode { get; init; }
    public int MaxFps { get; init; }
    public float DrawLatencyTicks { get; init; }
    public float MeshLodPixels { get; init; }
    public int SunShadowMap { get; init; }
    public int SunShadowFilter { get; init; }
    public bool PlacedLightShadows { get; init; }
    /// <summary>
    /// Also serves as the default for sun_shadow_map before that value is clamped to 512..16384.
    /// </summary>
    public const int DefaultPositionalShadowAtlasSize = 4096;

    /// <summary>
    /// The positional shadow atlas exists only when placed-light shadows are enabled or a
    /// shadow budget is set; otherwise its size is 0.
    /// </summary>
    public static int ResolvePositionalShadowAtlasSize(bool placedLightShadows, int shadowBudget = 0,
        int configuredSize = DefaultPositionalShadowAtlasSize)
        => placedLightShadows || shadowBudget > 0
            ? Math.Clamp(configuredSize, 256, 16384)
            : 0;
    /// <summary>
    /// Clamped to 25..200 at load; RenderScale divides it by 100 unless an FSR preset supplies its
    /// own scale.
    /// </summary>
    public int RenderScalePercent { get; init; }
    public int Msaa { get; init; }
    public string Scaler { get; init; }
    public string FsrQuality { get; init; }
    public float FsrSharpness { get; init; }
    public float MipmapBias { get; init; }
    public string ScreenSpaceAa { get; init; }
    public bool Taa { get; init; }
    public int Anisotropic { get; init; }
    public bool Debanding { get; init; }
    public bool Hdr { get; init; }
    public float HdrReferenceNits { get; init; }
    public float HdrPeakNits { get; init; }
    public bool Borderless { get; init; }

    /// <summary>True when display_resolution is "native", so the 3D viewport follows the window size.</summary>
    public bool MatchWindowResolution { get; init; }
    /// <summary>
    /// Holds the config path, or a text saying which defaults were used.
    /// </summary>
    public string Source { get; init; }

    public static GameWindowSettings Load()
    {
        var path = Engine_PeldelixConfig.ResolvePath();
        // With no resolved path an empty dictionary is passed, and FromValues then takes its
        // path-empty branch.
        var values = path.Length != 0 ? Engine_PeldelixConfig.Read(out _) : new Dictionary<string, string>();
        return FromValues(values, path);
    }

    public static GameWindowSettings FromValues(IReadOnlyDictionary<string, string> values, string path)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(path);
        // An empty path means no config file. Members not set here keep their zero, false or null
        // defaults, so VsyncMode is null and MeshLodPixels is 0.
        if (path.Length == 0)
            return new GameWindowSettings
            {
                Size = DefaultSize, Vsync = true, SunShadowFilter = 3, PlacedLightShadows = true,
                RenderScalePercent = 100, Scaler = "bilinear", FsrQuality = "custom", FsrSharpness = 0.2f,
                ScreenSpaceAa = "off", Anisotropic = 4,
                Source = $"defaults (no {Engine_Title.Active.ConfigFileName} found)"
            };

        // Size precedence is a "WxH" display_resolution, then window_width/height, then
        // video_mode_width/height, then DefaultSize. For example, "1920x1080" gives 1920 by 1080.
        int w = 0, h = 0;
        var res = Engine_PeldelixConfig.String(values, "display_resolution", string.Empty).Trim();
        // "native" skips the WxH parse and falls through to the later keys, but it still sets
        // MatchWindowResolution.
        var native = res.Equals("native", StringComparison.OrdinalIgnoreCase);
        // The match is case-sensitive and needs at least one character before the 'x', so "x720"
        // and "1920X1080" both fall through.
        var x = res.IndexOf('x');
        if (!native && x > 0 && int.TryParse(res.AsSpan(0, x), out var pw) &&
            int.TryParse(res.AsSpan(x + 1), out var ph))
        {
            (w, h) = (pw, ph);
        }

        // A pair is discarded if either dimension is zero or negative.
        if (w <= 0 || h <= 0)
        {
            w = Engine_PeldelixConfig.Int(values, "window_width", 0);
            h = Engine_PeldelixConfig.Int(values, "window_height", 0);
        }

        if (w <= 0 || h <= 0)
        {
            w = Engine_PeldelixConfig.Int(values, "video_mode_width", 0);
            h = Engine_PeldelixConfig.Int(values, "video_mode_height", 0);
        }

        var source = path;
        if (w <= 0 || h <= 0)
        {
            w = DefaultSize.X;
            h = DefaultSize.Y;
            // Only the file name is kept, so the log shows that the file existed but left the size
            // unset.
            source = $"defaults (unset in {Path.GetFileName(path)})";
        }

        // Size is floored at 320x240, so "200x100" becomes 320x240. Vsync turns off when vsync is
        // false or when vsync_mode is "off", but VsyncMode still stores "off".
        return new GameWindowSettings
        {
            Size = new Vector2I(Math.Max(320, w), Math.Max(240, h)),
            Fullscreen = Engine_PeldelixConfig.Bool(values, "fullscreen", false),
            Monitor = Math.Max(0, Engine_PeldelixConfig.Int(values, "monitor", 0)),
            Vsync = Engine_PeldelixConfig.Bool(values, "vsync", true) &&
                    !Engine_PeldelixConfig.String(values, "vsync_mode", "mailbox").Trim()
                        .Equals("off", StringComparison.OrdinalIgnoreCase),
            VsyncMode = Engine_PeldelixConfig.String(values, "vsync_mode", "mailbox").Trim().ToLowerInvariant(),
            MaxFps = Math.Max(0, Engine_PeldelixConfig.Int(values, "max_fps", 0)),
            DrawLatencyTicks = Engine_PeldelixConfig.Float(values, "draw_latency_ticks", 0f),
            MeshLodPixels = Math.Clamp(Engine_PeldelixConfig.Float(values, "mesh_lod_pixels", 1f), 0f, 64f),
            SunShadowMap = Math.Clamp(Engine_PeldelixConfig.Int(values, "sun_shadow_map",
                DefaultPositionalShadowAtlasSize), 512, 16384),
            SunShadowFilter = Math.Clamp(Engine_PeldelixConfig.Int(values, "sun_shadow_filter", 3), 0, 5),
            PlacedLightShadows = Engine_PeldelixConfig.Bool(values, "placed_light_shadows", true),
            RenderScalePercent = Math.Clamp(Engine_PeldelixConfig.Int(values, "render_scale_percent", 100), 25, 200),
            Msaa = Engine_PeldelixConfig.Int(values, "msaa", 0),
            Scaler = Engine_PeldelixConfig.String(values, "render_scaler", "bilinear").Trim().ToLowerInvariant(),
            FsrQuality = Engine_PeldelixConfig.String(values, "fsr_quality", "custom").Trim().ToLowerInvariant(),
            FsrSharpness = Math.Clamp(Engine_PeldelixConfig.Float(values, "fsr_sharpness", 0.2f), 0f, 2f),
            MipmapBias = Math.Clamp(Engine_PeldelixConfig.Float(values, "texture_mipmap_bias", 0f), -2f, 2f),
            ScreenSpaceAa = Engine_PeldelixConfig.String(values, "screen_space_aa", "off").Trim().ToLowerInvariant(),
            Taa = Engine_PeldelixConfig.Bool(values, "taa", false),
            Anisotropic = Engine_PeldelixConfig.Int(values, "anisotropic_filtering", 4),
            Debanding = Engine_PeldelixConfig.Bool(values, "debanding", false),
            Hdr = Engine_PeldelixConfig.Bool(values, "hdr_output", false),
            HdrReferenceNits = Math.Max(0f, Engine_PeldelixConfig.Float(values, "hdr_reference_nits", 0f)),
            HdrPeakNits = Math.Max(0f, Engine_PeldelixConfig.Float(values, "hdr_peak_nits", 0f)),
            Borderless = Engine_PeldelixConfig.Bool(values, "borderless", false),
            MatchWindowResolution = native,
            Source = source
        }.WithAndroidHostValues(values);
    }

    /// <summary>
    /// The 3D viewport's (render scale, effective mesh LOD pixels) pair for an actual window
    /// size. Without <see cref="MatchWindowResolution"/> a window taller than the configured
    /// size lowers the render scale so the configured height is kept, and the LOD height is
    /// capped at the configured height. Mesh LOD pixels scale with that height relative to 720.
    /// </summary>
    public (float RenderScale, float MeshLodPixels) ComputeViewport3DParameters(Vector2I actualWindowSize)
    {
        // A window taller than the configured size shrinks the render scale so the configured
        // height is kept. For example, 720 configured in a 1440 window gives 0.5, and a shorter
        // window gives 1.
        var density = !MatchWindowResolution && actualWindowSize.Y > 0 && Size.Y > 0 &&
                      actualWindowSize.Y > Size.Y
            ? (float)Size.Y / actualWindowSize.Y
            : 1f;
        // For example, a 25% scale in that 1440 window would give 0.125, which is raised to the
        // 0.25 floor.
        var renderScale = Mathf.Clamp(RenderScale * density, 0.25f, 2f);
        // Falls back to the configured height when the reported window height is zero or negative.
        var displayHeight = actualWindowSize.Y > 0 ? actualWindowSize.Y : Size.Y;
        var lodHeight = !MatchWindowResolution && Size.Y > 0 && displayHeight > Size.Y
            ? Size.Y
            : displayHeight;
        // With MeshLodPixels 1, a 1080 lodHeight gives 1.5. A 1440 window with 720 configured and
        // no match gives 1.0.
        return (renderScale, MeshLodPixels * (lodHeight / 720f));
    }

    /// <summary>Resolved Root3D quality policy.</summary>
    public (Viewport.Scaling3DModeEnum Scaling, float Scale, float MeshLod, Viewport.Msaa Msaa,
        Viewport.ScreenSpaceAAEnum ScreenSpaceAa, bool Temporal) ResolveRoot3DQuality(
            Vector2I actualWindowSize, bool activeWorld)
    {
        // Without an active world the viewport renders bilinear at scale 1 with no anti-aliasing,
        // and the stored mesh LOD is not height-scaled.
        if (!activeWorld)
            return (Viewport.Scaling3DModeEnum.Bilinear, 1f, MeshLodPixels,
                Viewport.Msaa.Disabled, Viewport.ScreenSpaceAAEnum.Disabled, false);

        // Rounds down to a supported sample count: 6 becomes 4x, and 1 or any negative value
        // disables MSAA.
        Viewport.Msaa msaa = Msaa >= 8 ? Viewport.Msaa.Msaa8X :
            Msaa >= 4 ? Viewport.Msaa.Msaa4X :
            Msaa >= 2 ? Viewport.Msaa.Msaa2X : Viewport.Msaa.Disabled;
        // Scaler was lowercased at load; any other name, including "bilinear", falls back to
        // bilinear.
        var scaling = Scaler switch
        {
            "fsr" => Viewport.Scaling3DModeEnum.Fsr,
            "fsr2" => Viewport.Scaling3DModeEnum.Fsr2,
            _ => Viewport.Scaling3DModeEnum.Bilinear
        };
        // The FSR preset or percentage from RenderScale flows in here, then is scaled by density
        // and clamped to 0.25..2.
        var viewport = ComputeViewport3DParameters(actualWindowSize);
        var ssaa = ScreenSpaceAa switch
        {
            "fxaa" => Viewport.ScreenSpaceAAEnum.Fxaa,
            "smaa" => Viewport.ScreenSpaceAAEnum.Smaa,
            _ => Viewport.ScreenSpaceAAEnum.Disabled
        };
        // FSR2 does its own temporal accumulation, so TAA is not added on top of it.
        var temporal = Taa && scaling != Viewport.Scaling3DModeEnum.Fsr2;
        return (scaling, viewport.RenderScale, viewport.MeshLodPixels, msaa, ssaa, temporal);
    }

    /// <summary>
    /// For example, Scaler "fsr" with FsrQuality "balanced" gives about 0.588. With the bilinear
    /// scaler FsrQuality is ignored.
    /// </summary>
    public float RenderScale => Scaler switch
    {
        // FSR quality presets carry their own scale; "custom" and unknown presets use the
        // configured percentage.
        "fsr" or "fsr2" => FsrQuality switch
        {
            "native" => 1.0f,
            "ultra_quality" => 0.7692308f,
            "quality" => 0.6666667f,
            "balanced" => 0.58823526f,
            "performance" => 0.5f,
            "ultra_performance" => 0.33333334f,
            _ => RenderScalePercent / 100f
        },
        _ => RenderScalePercent / 100f
    };

    public override string ToString()
    {
        // The render scale is printed as a rounded percentage, so 0.6666667 shows as "67%".
        return $"{Size.X}x{Size.Y} fullscreen={Fullscreen} borderless={Borderless} monitor={Monitor} " +
               $"vsync={Vsync}/{VsyncMode} maxFps={MaxFps} renderScale={RenderScale * 100f:0}% " +
               $"scaler={Scaler}/{FsrQuality} msaa={Msaa}x ssaa={ScreenSpaceAa} taa={Taa} " +
               $"aniso={Anisotropic}x hdr={Hdr} ({Source})";
    }
}
