using System;
using Godot;

namespace Peldelix.Models;

/// <summary>
/// Classic FX frame feed. The frame is pushed by the Host: 148 floats, or the
/// wider 155-float layout for Fable 3. This feed reads the frame directly (or
/// the editor's <see cref="Replay"/>) and translates it into the classic
/// shader registers every frame.
/// </summary>
public static class Engine_ClassicFeed
{
    /// <summary>
    /// These are offsets into the wider 155-float layout. Its first 148 floats share the layout of
    /// the narrower frame.
    /// </summary>
    private const int FrameFloats = 148;
    private const int Fable3FrameFloats = 155;
    private const int Fable3LocalAmbient = 148;
    private const int Fable3AOContrast = 152;
    private const int Fable3Flicker = 153;
    private const int Fable3ShadowScale = 154;
    private const int ThemeBase = 36;
    private const int ThemeAmbientColour = 2;
    private const int ThemeLightmapColour = 3;
    private const int ThemeDarkeningColour = 4;
    private const int ThemeDistantShadowFactor = 5;
    private const int SunColour = 132;
    private const int SunDirection = 136;

    /// <summary>
    /// All buffers are static and shared. _four is refilled for every register write, so Pump is
    /// not reentrant.
    /// </summary>
    private static readonly float[] _frame = new float[FrameFloats];
    private static readonly float[] _fable3Frame = new float[Fable3FrameFloats];
    private static readonly float[] _four = new float[4];
    private static readonly float[] _block = new float[20];
    private static long _frames, _fed;

    // Sentinel written into the exposure lane of the classic frame blocks.
    public const float ExposureLane = -12345f;

    /// <summary>
    /// When set, Pump feeds THIS frame instead of the host's. The editor driver
    /// composes the frame from the Atmosphere .gdb in-process (its stand-in for
    /// the host send loop). Null in the game -> host feed.
    /// </summary>
    public static float[] Replay;

    public static void Pump(Camera3D camera)
    {
        // _frames counts every call and _fed counts only calls that received a frame, which makes
        // the gap between them visible through Counts.
        _frames++;
        // Per-view constants are written only when there is a camera. Split views without a camera
        // of their own use the one passed in.
        if (camera != null)
            for (int views = Engine_ClassicViews.Count, v = 0; v < views; v++)
                ViewConstants(v, views == 1 ? camera : Engine_ClassicViews.Camera(v) ?? camera,
                    views == 1);
        // Guest seconds drive the classic water channels and the foliage wind.
    var seconds = Peldelix.Level.Engine_GuestAtmosphere.Seconds();
    Seconds = seconds;
        // Time is written before the frame check, so water and wind time advance even while no
        // frame arrives.
        Ps(Engine_ClassicRegisters.Ps.SimulationTime, seconds, seconds, seconds, seconds);
        Vs(Engine_ClassicRegisters.Vs.SimulationTime, seconds, seconds, seconds, seconds);
        // Scene defaults for the registers the material used to roll on its own:
        // the global texture gamma ramp (2.2) and both fade ranges.
        const float gammaRamp = 2.2f;
        Ps(Engine_ClassicRegisters.Ps.GlobalTextureGammaRamp, gammaRamp, gammaRamp, gammaRamp, gammaRamp);
        Ps(Engine_ClassicRegisters.Ps.AtmosphericFactors, 1f, 1f, 0f, 0f);
        Ps(Engine_ClassicRegisters.Ps.FadeBeginDistanceAndRange, 0f, 0f, 0f, 1f);

        // Fable 3 publishes a wider frame with its own ambient/AO/flicker
        // registers; Fable 2 keeps its original 148-float frame. Choose before
        // copying, and never feed one title another's layout.
        bool fable3 = Fable3;
        if (fable3)
        {
            var replay = Replay;
            // A non-null Replay shorter than 155 floats stops here without asking the host.
            if (replay is { Length: >= Fable3FrameFloats })
                Array.Copy(replay, _fable3Frame, Fable3FrameFloats);
            else if (replay != null || Peldelix.Host.HostBridge.GetClassicFrame(_fable3Frame) < 155u)
                return; // no guest frame yet for this title
            // The leading 148 floats are mirrored into _frame, so the shared code below reads one
            // buffer for both layouts.
            Array.Copy(_fable3Frame, _frame, FrameFloats);
        }
        else
        {
            var replay = Replay;
            // Replay takes priority. GetClassicFrame returns the float count, and fewer than 148
            // means no frame yet.
            if (replay is { Length: >= FrameFloats }) Array.Copy(replay, _frame, FrameFloats);
            else if (Peldelix.Host.HostBridge.GetClassicFrame(_frame) < 148u)
                return; // no guest frame yet for this title
        }
        _fed++;

        // The guest atmosphere takes the fed frame.
        Peldelix.Level.Engine_GuestAtmosphere.Take(_frame);

        // The scene flag decides between theme rows and leading frame blocks, and whether wind and
        // atmosphere are fed.
        bool theme = HasScene();

        if (fable3)
        {
            Fable3Lighting(theme);
        }
        else
        {
            Fable2Lighting(theme);
        }

        Peldelix.Level.Engine_GuestAtmosphere.StepTrees(seconds);
        float treeSpeed = Peldelix.Level.Engine_GuestAtmosphere.TreeSpeed;
        Vs(Engine_ClassicRegisters.Vs.TreeConstants, seconds, 0.63f, 0.72f, 0.32f);
        Vs(Engine_ClassicRegisters.Vs.TreeConstants + 1, 0.012f, 0.06f, 0.4f, -1f);
        Vs(Engine_ClassicRegisters.Vs.TreeConstants + 2, 0.0f, 0.0f, treeSpeed, Peldelix.Level.Engine_GuestAtmosphere.TreePhase);
        // Without a scene the wind registers are zeroed.
        Vs(Engine_ClassicRegisters.Vs.HostWindDirection, theme ? _frame[144] : 0f,
            theme ? _frame[145] : 0f, theme ? _frame[146] : 0f, 0f);
        Vector3 ws = theme
            ? new Vector3(_frame[144], _frame[145], _frame[146]) : Vector3.Zero;
        Vs(Engine_ClassicRegisters.Vs.WindDirections, ws.X, ws.Y, ws.Z, 0f);
        Vs(Engine_ClassicRegisters.Vs.WindDirections + 1, -0.35f, 1.53f, 0f, 0f);

        // The displayed water surface advances from the host's integrated
        // _WindDirection.w.
        if (theme) Engine_ClassicWind.Pump(ws, _frame[147]);

        // The single-view alpha-stipple _ScreenUVFactor = screen/32. Split-screen
        // views set their own in ViewConstants.
        if (Engine_ClassicViews.Count == 1
            && Engine.GetMainLoop() is SceneTree sceneTree)
        {
            // For example a 1920x1080 view gives 60 and 33.75.
            Vector2 vp = sceneTree.Root.GetVisibleRect().Size;
            Ps(Engine_ClassicRegisters.Ps.AlphaStippleScreenUVFactor, vp.X / 32f, vp.Y / 32f, 0f, 0f);
        }

        Engine_ClassicTheme.Pump();

        var ambientView = ViewCamera();
        if (ambientView != null)
        {
            var eye = ambientView.GlobalPosition;
            var forward = -ambientView.GlobalTransform.Basis.Z;
            // Godot axes map to guest axes as (-x, z, y), the same mapping as ToGuest. Sun colour
            // is read from 132-134 and direction from 136-138.
            Peldelix.Level.Engine_ClassicClouds.Pump(
                new Vector3(-eye.X, eye.Z, eye.Y),
                new Vector3(-forward.X, forward.Z, forward.Y),
                new Vector3(_frame[SunColour], _frame[133], _frame[134]),
                new Vector3(_frame[SunDirection], _frame[137], _frame[138]));
            // View 0 is the main camera handled above, so extra views start at 1.
            for (int view = 1; view < Engine_ClassicViews.Count; view++)
            {
                var viewport = Engine_ClassicViews.Camera(view);
                if (viewport == null) continue;
                var origin = viewport.GlobalPosition;
                var travel = -viewport.GlobalTransform.Basis.Z;
                Peldelix.Level.Engine_ClassicClouds.PumpView(view,
                    new Vector3(-origin.X, origin.Z, origin.Y),
                    new Vector3(-travel.X, travel.Z, travel.Y),
                    new Vector3(_frame[SunDirection], _frame[137], _frame[138]));
            }
        }

        // The shared atmosphere frame (color/params/coefficients) travels alongside every material.
        Array.Copy(_frame, 16, _block, 0, 20);
        Engine_ClassicConstants.SetFrame(true, Engine_ClassicRegisters.Ps.AtmosphereBetaRayleigh, _block);
        Engine_ClassicConstants.SetFrame(false, Engine_ClassicRegisters.Vs.AtmosphereBetaRayleigh, _block);
        // The atmosphere update runs only when a scene is live.
        if (theme) Engine_ClassicAtmosphere.Update(_frame);
    }

    // Fable 2: ambient, lightmap and darkening colours come from the theme rows
    // when a scene is live, otherwise from the frame's leading blocks.
    private static void Fable2Lighting(bool theme)
    {
        // With a scene the offsets are 44, 48 and 52 (theme rows 2-4). Without one they are the
        // leading blocks 0, 8 and 12.
        int ambientOffset = theme ? Theme(2) : 0;
        int brightnessOffset = theme ? Theme(3) : 8;
        int darkeningOffset = theme ? Theme(4) : 12;

        Ps(Engine_ClassicRegisters.Ps.GlobalAmbientAndBrightness, _frame[ambientOffset],
            _frame[ambientOffset + 1], _frame[ambientOffset + 2], ExposureLane);
        Vs(Engine_ClassicRegisters.Vs.GlobalAmbientAndBrightness, _frame[ambientOffset],
            _frame[ambientOffset + 1], _frame[ambientOffset + 2], ExposureLane);

        // Falls back to slot 4 when 136-138 have squared length at most 1e-6. It is negated below
        // to point toward the sun.
        int sunOffset = _frame[SunDirection] * _frame[SunDirection] + _frame[137] * _frame[137] + _frame[138] * _frame[138] > 1e-6f ? SunDirection : 4;
        float toSunX = -_frame[sunOffset], toSunY = -_frame[sunOffset + 1], toSunZ = -_frame[sunOffset + 2];
        Ps(Engine_ClassicRegisters.Ps.NormalMapLightAngleConstants, toSunX, toSunY, toSunZ, 4f);
        Vs(Engine_ClassicRegisters.Vs.AmbientLightReferenceDirection, toSunX, toSunY, toSunZ, 0f);
        Ps(Engine_ClassicRegisters.Ps.LightmapFactorAndGamma, _frame[brightnessOffset], _frame[brightnessOffset + 1], _frame[brightnessOffset + 2], 1.3f);
        Vs(Engine_ClassicRegisters.Vs.LightmapFactorAndGamma, _frame[brightnessOffset], _frame[brightnessOffset + 1], _frame[brightnessOffset + 2], 2.86f);
        Ps(Engine_ClassicRegisters.Ps.AmbientNormalMapDarkeningColour, _frame[darkeningOffset],
            _frame[darkeningOffset + 1], _frame[darkeningOffset + 2], 0f);
        // Theme(5) is slot 56. Without a scene the distant shadow factor is 1.
        float shadowDistant = theme ? _frame[Theme(5)] : 1f;
        Ps(Engine_ClassicRegisters.Ps.ShadowRangeConstants, 20f, 35f, 2f, shadowDistant);
        Peldelix.Level.Engine_ClassicVistaShadow.Pump(shadowDistant);
    }

    /// <summary>Fable 3's displayed ambient/gains/shadow constants are game state,
    /// not converted Fable 2 theme rows: host frame 148+, 152-154.</summary>
    private static void Fable3Lighting(bool theme)
    {
        float[] f = _fable3Frame;
        const float powExp = 1.3f;
        // Frame ambient times local ambient, raised to 1.3. For example 0.5*0.8 = 0.4 gives about
        // 0.304.
        float ambr = MathF.Pow(f[0] * f[Fable3LocalAmbient + 0], powExp);
        float ambg = MathF.Pow(f[1] * f[Fable3LocalAmbient + 1], powExp);
        float ambb = MathF.Pow(f[2] * f[Fable3LocalAmbient + 2], powExp);
        Ps(Engine_ClassicRegisters.Ps.GlobalAmbientAndBrightness, ambr, ambg, ambb, ExposureLane);
        Vs(Engine_ClassicRegisters.Vs.GlobalAmbientAndBrightness, ambr, ambg, ambb, ExposureLane);

        // Light direction, lightmap factor and darkening colour come from the raw frame.
        Ps(Engine_ClassicRegisters.Ps.NormalMapLightAngleConstants, -f[4], -f[5], -f[6], 4f);
        // Unlike the 148-float path, w carries -f[7] rather than 0.
        Vs(Engine_ClassicRegisters.Vs.AmbientLightReferenceDirection, -f[4], -f[5], -f[6], -f[7]);
        Vs(Engine_ClassicRegisters.Vs.LightmapFactorAndGamma, f[8], f[9], f[10], 1f);
        Ps(Engine_ClassicRegisters.Ps.LightmapFactorAndGamma, f[8], f[9], f[10], 1.3f);
        Ps(Engine_ClassicRegisters.Ps.AmbientNormalMapDarkeningColour, f[12],
            f[13], f[14], 1f);
        float aoContrast = f[Fable3AOContrast];
        float flicker = f[Fable3Flicker];
        // AOContrast register: the VS reads .x only.
        Ps(Engine_ClassicRegisters.Ps.AOContrast, aoContrast, aoContrast, aoContrast, aoContrast);
        Vs(Engine_ClassicRegisters.Vs.AOContrast, aoContrast, 0f, 0f, 0f);
        Ps(Engine_ClassicRegisters.Ps.LightmapFlickeringFactor, flicker, flicker, flicker, flicker);
        Vs(Engine_ClassicRegisters.Vs.LightmapFlickeringFactor, flicker, 0f, 0f, 0f);
        float sdScale = f[Fable3ShadowScale];
        // PS/VS shadow ranges 20/35/2 * host scale plus the per-theme distant factor.
        float shadowDistant = theme ? _frame[Theme(5)] : 1f;
        // The fixed 20/35/2 ranges scale with the host factor. For example 1.5 gives 30, 52.5 and
        // 3.
        Ps(Engine_ClassicRegisters.Ps.ShadowRangeConstants, 20f * sdScale, 35f * sdScale, 2f * sdScale, shadowDistant);
        Vs(Engine_ClassicRegisters.Vs.ShadowRangeConstants, 20f * sdScale, 35f * sdScale, 2f * sdScale, shadowDistant);
        Peldelix.Level.Engine_ClassicVistaShadow.Pump(shadowDistant);
        Vs(Engine_ClassicRegisters.Vs.CameraPixelOffset, 0f, 0f, 0f, 0f);
    }

    private static Camera3D ViewCamera()
    {
        if (Engine.GetMainLoop() is SceneTree tree && tree.Root.GetCamera3D() is { } cam)
            return cam;
        return null;
    }

    /// <summary>
    /// Exposes the 155-float buffer for that title, otherwise the 148-float one.
    /// </summary>
    internal static float[] RawFrame => Fable3 ? _fable3Frame : _frame;
    private static bool Fable3 => Peldelix.Core.Engine_Title.Active == Peldelix.Core.Engine_Title.Fable3;

    /// <summary>Guest-axis global ambient for forward plugin materials.</summary>
    public static Godot.Vector3 GlobalAmbient => new(_frame[0], _frame[1], _frame[2]);

    /// <summary>The FX weather wind, shared via the guest atmosphere.</summary>
    public static Godot.Vector4 Wind => Peldelix.Level.Engine_GuestAtmosphere.Wind;

    /// <summary>The global mist strength from the guest atmosphere.</summary>
    public static float GlobalMistStrength => Peldelix.Level.Engine_GuestAtmosphere.MistStrength;

    public static float Seconds { get; private set; }
    public static (long frames, long fed) Counts => (_frames, _fed);

    /// <summary>
    /// Example: (1,2,3) becomes (-1,3,2).
    /// </summary>
    private static Vector3 ToGuest(Vector3 godot) => new(-godot.X, godot.Z, godot.Y);

    /// <summary>
    /// The host frame is one contiguous state. Its sky theme occupies slots
    /// 36..131; the sun colour and direction follow at 132 and 136.
    /// </summary>
    private static int Theme(int index) => ThemeBase + index * 4;

    /// <summary>
    /// Slot 39 is lane w of the first theme element.
    /// </summary>
    private static bool HasScene() => _frame[39] != 0f; // FrameContents.w: has scene

    public static bool TrySun(out Vector3 colour, out Vector3 direction, out float intensity)
    {
        colour = Peldelix.Level.Engine_DynamicSkyLighting.ResolveRadiance(new Vector3(_frame[132], _frame[133], _frame[134]));
        direction = Peldelix.Level.Engine_DynamicSkyLighting.ResolveGuestTravel(new Vector3(_frame[136], _frame[137], _frame[138]));
        intensity = _frame[141];
        // Only slot 135 (lane w of the sun colour) decides whether a sun is reported.
        return _frame[135] != 0f;
    }

    private static void ViewConstants(int view, Camera3D camera, bool single)
    {
        // Camera position and perspective terms, in guest axes.
        var position = ToGuest(camera.GlobalPosition);
        PsView(view, Engine_ClassicRegisters.Ps.EyePosition, position.X, position.Y, position.Z, 0f);
        VsView(view, Engine_ClassicRegisters.Vs.EyePosition, position.X, position.Y, position.Z, 1f);
        float near = camera.Near, far = camera.Far;
        // For example near 0.1 and far 100 give z ≈ 1.001 and -near*z ≈ -0.1001. The max guards
        // against equal planes.
        float z = far / MathF.Max(far - near, 1e-6f);
        PsView(view, Engine_ClassicRegisters.Ps.PerspectiveConstants, z, -near * z, 0f, 0f);
        // The screen-shadow size, when both sides are positive, takes precedence over the camera
        // viewport.
        Vector2 viewport = Engine_ClassicScreenShadow.Size is { X: > 0, Y: > 0 } shadowSize
            ? new Vector2(shadowSize.X, shadowSize.Y)
            : camera.GetViewport()?.GetVisibleRect().Size ?? new Vector2(1280, 720);
        // The host offset/size pair is (0,0,1/W,1/H) of the current render target.
        PsView(view, Engine_ClassicRegisters.Ps.TileOffsetSize, 0f, 0f, 1f / MathF.Max(viewport.X, 1f), 1f / MathF.Max(viewport.Y, 1f));
        // Dimensions are clamped to at least 1 to avoid dividing by zero.
        PsView(view, Engine_ClassicRegisters.Ps.OneOverRenderTargetSize, 1f / MathF.Max(viewport.X, 1f), 1f / MathF.Max(viewport.Y, 1f), 0f, 0f);
        // The selected camera's +X/+Y axes.
        Vector3 right = ToGuest(camera.GlobalBasis.X), up = ToGuest(camera.GlobalBasis.Y);
        VsView(view, Engine_ClassicRegisters.Vs.CameraPosition, position.X, position.Y, position.Z, 1f);
        VsView(view, Engine_ClassicRegisters.Vs.CameraRightVector, right.X, right.Y, right.Z, 10f);
        VsView(view, Engine_ClassicRegisters.Vs.CameraUpVector, up.X, up.Y, up.Z, 10f);
        // In split-screen every view owns its alpha-stipple screen factor
        // (_ScreenUVFactor = screen/32).
        if (!single && camera.GetViewport() is { } vp)
        {
            Vector2 s = vp.GetVisibleRect().Size;
            // Written per view only in split-screen; a single view gets this from Pump.
            PsView(view, Engine_ClassicRegisters.Ps.AlphaStippleScreenUVFactor, s.X / 32f, s.Y / 32f, 0f, 0f);
        }
    }

    private static void PsView(int view, int register, float x, float y, float z, float w)
    {
        _four[0] = x; _four[1] = y; _four[2] = z; _four[3] = w;
        Engine_ClassicConstants.SetFrameView(view, true, register, _four);
    }

    private static void VsView(int view, int register, float x, float y, float z, float w)
    {
        _four[0] = x; _four[1] = y; _four[2] = z; _four[3] = w;
        Engine_ClassicConstants.SetFrameView(view, false, register, _four);
    }

    private static void Ps(int register, float x, float y, float z, float w)
    {
        _four[0] = x; _four[1] = y; _four[2] = z; _four[3] = w;
        Engine_ClassicConstants.SetFrame(true, register, _four);
    }

    private static void Vs(int register, float x, float y, float z, float w)
    {
        _four[0] = x; _four[1] = y; _four[2] = z; _four[3] = w;
        Engine_ClassicConstants.SetFrame(false, register, _four);
    }
}
