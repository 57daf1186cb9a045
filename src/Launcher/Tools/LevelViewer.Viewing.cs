using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Godot;
using Peldelix.Assets;
using Peldelix.Level;
using Peldelix.Lighting;
using Peldelix.Models;

namespace Peldelix.Launcher.Tools;

/// <summary>
/// Loads one level and shows it. This exists because a scene has to be
/// *seen* to be believed: whether the terrain holds together, whether the
/// water is level with something sensible, whether a building decal sits
/// on its wall, is only answered by looking.
///
/// Drag to orbit, wheel to zoom, WASD/QE to fly from where it is standing.
/// </summary>
public partial class LevelViewer : Node3D
{
    /// <summary>
    /// The sun the sky reports and the light each one drives, set beside
    /// one another. The main light's colour and energy are what the
    /// renderer actually applies, so what is printed here is what later
    /// captures reflect.
    /// </summary>
    private void ReportSun()
    {
        // Before the level is mounted _region is null, so this reports that there is no sky
        // environment.
        Engine_SkyEnvironmentNode? node = _region?.GetNodeOrNull<Engine_SkyEnvironmentNode>("SkyEnvironment");
        if (node == null)
        {
            GD.Print("[sun] the region carries no sky environment; nothing states a sun");
            return;
        }
        LightingFrame? f = node.Lighting;
        if (f == null)
        {
            GD.Print("[sun] the sky environment has not evaluated yet");
            return;
        }
        // The rig, taken off the evaluated sun direction.
        Vector3 rig = new Vector3(f.SunDirection[0], f.SunDirection[1], f.SunDirection[2]);
        // A zero direction cannot be normalised, so it is taken as straight up.
        rig = rig.LengthSquared() > 1e-8f ? rig.Normalized() : Vector3.Up;
        // Rounding can push Y just past ±1, and Asin would then give NaN. For example, a sun
        // straight overhead (0,1,0) reads as 90 degrees.
        float elevation = Mathf.RadToDeg(MathF.Asin(Math.Clamp(rig.Y, -1f, 1f)));

        // This is the colour scaled by energy. For example, (1,0.9,0.8) at energy 2 gives
        // (2,1.8,1.6).
        Vector3 authored = new Vector3(
            f.SunColour[0] * f.SunEnergy, f.SunColour[1] * f.SunEnergy, f.SunColour[2] * f.SunEnergy);
        float luminance = Engine_PostFxModel.Luminance(authored.X, authored.Y, authored.Z);

        GD.Print($"[sun] tod={node.TimeOfDay:0.00}h  rig={rig}  elevation={elevation:0.0}deg  "
            + $"shadow={f.SunShadow}");
        GD.Print($"[sun]   main light  colour={f.SunColour[0]:0.000},{f.SunColour[1]:0.000},{f.SunColour[2]:0.000}  "
            + $"energy={f.SunEnergy:0.000}  authored={authored}  luminance={luminance:0.0000}");
        string ambient = f.HasAmbient
            ? $"colour={f.AmbientColour[0]:0.000},{f.AmbientColour[1]:0.000},{f.AmbientColour[2]:0.000} "
              + $"energy={f.AmbientEnergy:0.000}"
            : "NOT STATED by this theme, so Godot's ambient is left alone";
        GD.Print($"[sun]   ambient  {ambient}");
        GD.Print($"[sun]   lightmap={f.LightmapColour[0]:0.000},{f.LightmapColour[1]:0.000},{f.LightmapColour[2]:0.000}  "
            + $"darkening={f.DarkeningColour[0]:0.000},{f.DarkeningColour[1]:0.000},{f.DarkeningColour[2]:0.000}");

        SkyTheme? theme = node.Theme;
        if (theme != null)
        {
            GD.Print($"[sun]   sky dome  SunIntensity={theme.SunIntensity:0.000} "
                + $"(stated={theme.HasSunIntensity})");
        }

        DirectionalLight3D? live = _region?.GetNodeOrNull<DirectionalLight3D>("Sun");
        if (live != null)
        {
            GD.Print($"[sun]   live node  colour={live.LightColor} energy={live.LightEnergy:0.000} "
                + $"shadow={live.ShadowEnabled}");
        }
        else
        {
            GD.Print("[sun]   live node  MISSING — the region has no DirectionalLight3D named 'Sun'");
        }
    }

    private void OnMounted(int fileCount)
    {
        // The flag is set only once the assets exist, so a mount that arrives before them is
        // retried on the next mount.
        if (_requested)
        {
            return;
        }
        // Only the first mount with the game assets in place builds the level.
        Engine_GameAssets? assets = Engine_GameAssets.Instance;
        if (assets == null)
        {
            return;
        }
        _requested = true;
        GD.Print($"[level-viewer] mounted {fileCount:N0} files");

        // PELDELIX_LEVEL_SCENARIO is applied before the level is built.
        string scenario = Godot.OS.GetEnvironment("PELDELIX_LEVEL_SCENARIO");
        // An empty value leaves the current scenario in place.
        if (scenario.Length != 0)
        {
            assets.CurrentScenario = scenario;
        }

        _caption.Text = $"building {LevelName}...";
        // The region is built in full before it joins the tree.
        Node3D? region = assets.BuildLevelNode(string.Empty, LevelName, out string detail);
        if (region == null)
        {
            GD.PrintErr($"[level-viewer] could not build {LevelName}: {detail}");
            QuitViewer(1);
            return;
        }
        string shown = LevelName;

        // The region is the level's own tree, so the sky, its fog zones
        // and its timeline all resolve their paths as the level expects.
        _region = region;
        AddChild(region);

        // Reflections for the level's water plane, if it has one.
        if (region.GetNodeOrNull<Node3D>("Water") is { } water)
        {
            var reflection = new Engine_WaterReflection { Name = "WaterReflections" };
            AddChild(reflection);
            reflection.Mount(water, _camera);
        }

        // PELDELIX_LEVEL_LOD_THRESHOLD overrides the viewport's mesh LOD threshold.
        if (float.TryParse(Godot.OS.GetEnvironment("PELDELIX_LEVEL_LOD_THRESHOLD"),
                NumberStyles.Float, CultureInfo.InvariantCulture, out float lod) && lod > 0f)
        {
            GetViewport().MeshLodThreshold = lod;
        }
        if (float.TryParse(Godot.OS.GetEnvironment("PELDELIX_LEVEL_FLOOR_SHARE"),
                NumberStyles.Float, CultureInfo.InvariantCulture, out float floor))
        {
            // Out-of-range values are pinned. For example, 1.5 becomes 1.
            Engine_LightingFrame.ModernFloorShare = Math.Clamp(floor, 0f, 1f);
        }
        // GI at half resolution, switched by PELDELIX_LEVEL_GI_HALF=1.
        RenderingServer.GISetUseHalfResolution(Godot.OS.GetEnvironment("PELDELIX_LEVEL_GI_HALF") == "1");
        string tod = Godot.OS.GetEnvironment("PELDELIX_LEVEL_TOD");
        if (tod.Length != 0 && float.TryParse(tod, NumberStyles.Float, CultureInfo.InvariantCulture, out float hour))
        {
            // After the load, on the level's own sky.
            if (region.GetNodeOrNull<Engine_SkyEnvironmentNode>("SkyEnvironment") is { } skyNode)
            {
                skyNode.TimeOfDay = hour;
                GD.Print($"[level-viewer] time of day moved to {hour:0.0}h after load");
            }
        }
        // Isolate runs first, and the fixture report after Frame, because it measures distances
        // from the target that Frame sets.
        Isolate(region);
        Frame(region);
        foreach (Node node in Descendants(region))
        {
            // Directional lights are skipped, since their position says nothing about reach.
            // Lights that are neither omni nor spot report a range of 0.
            if (node is Light3D light and not DirectionalLight3D
                && light.GlobalPosition.DistanceTo(_target) < 6f)
            {
                float range = light is OmniLight3D o ? o.OmniRange : (light is SpotLight3D s ? s.SpotRange : 0f);
                GD.Print($"[level-viewer] fixture '{light.Name}' at {light.GlobalPosition} "
                    + $"{light.GlobalPosition.DistanceTo(_target):0.0}m energy={light.LightEnergy:0.00} "
                    + $"range={range:0.0} colour={light.LightColor} visible={light.Visible} "
                    + $"fade={light.DistanceFadeEnabled}/{light.DistanceFadeBegin:0}+{light.DistanceFadeLength:0}");
            }
        }
        if (int.TryParse(Godot.OS.GetEnvironment("PELDELIX_LEVEL_DEBUG"), out int dbg))
        {
            _debugView = dbg;
        }
        if (float.TryParse(Godot.OS.GetEnvironment("PELDELIX_LEVEL_BAKE"), NumberStyles.Float,
                CultureInfo.InvariantCulture, out float bake))
        {
            _bakeWeight = bake;
        }
        GD.Print("[level-viewer] showing " + shown);
    }

    private void Isolate(Node3D region)
    {
        if (Godot.OS.GetEnvironment("PELDELIX_LEVEL_FOG").Equals("off", StringComparison.OrdinalIgnoreCase))
        {
            _fogOff = true;
            GD.Print("[level-viewer] fog off: atmos_fog_on held clear every frame");
        }
        if (float.TryParse(Godot.OS.GetEnvironment("PELDELIX_LEVEL_EXPOSURE"), NumberStyles.Float,
                CultureInfo.InvariantCulture, out float held) && held > 0f)
        {
            // The exposure is held at the given value rather than adapted.
            Engine_PostFxParams.ExposureLock = true;
            Engine_PostFxParams.ExposureLockValue = held;
            GD.Print($"[level-viewer] exposure held at {held}");
        }
        // PELDELIX_LEVEL_POSTFX: a comma-separated list of post-fx stages to
        // switch off.
        foreach (string stage in Godot.OS.GetEnvironment("PELDELIX_LEVEL_POSTFX").Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            switch (stage.Trim().ToLowerInvariant())
            {
                case "bloom": Engine_PostFxParams.Bloom = false; break;
                case "dof": Engine_PostFxParams.Dof = false; break;
                case "rays": Engine_PostFxParams.Rays = false; break;
                case "saturation": Engine_PostFxParams.Saturation = false; break;
                case "all": Engine_PostFxParams.Enabled = false; break;
                case "mask":
                    // The screen-space shadow effect on the camera's compositor.
                    foreach (CompositorEffect e in _camera.Compositor?.CompositorEffects
                        ?? new Godot.Collections.Array<CompositorEffect>())
                    {
                        if (e is Engine_ClassicScreenShadow) { e.Enabled = false; }
                    }
                    break;
            }
            GD.Print("[level-viewer] post-fx stage off: " + stage);
        }
        if (Godot.OS.GetEnvironment("PELDELIX_LEVEL_MIST").Equals("off", StringComparison.OrdinalIgnoreCase))
        {
            // Fog volumes are hidden and volumetric fog is switched off on
            // every sky environment.
            int volumes = 0;
            foreach (Node n in Descendants(region))
            {
                if (n is FogVolume fv)
                {
                    fv.Visible = false;
                    volumes++;
                }
            }
            foreach (Node n in Descendants(region))
            {
                if (n is Engine_SkyEnvironmentNode sky && sky.Environment is { } env)
                {
                    env.VolumetricFogEnabled = false;
                }
            }
            GD.Print($"[level-viewer] mist off: {volumes} volume(s) hidden");
        }
        string mode = Godot.OS.GetEnvironment("PELDELIX_LEVEL_LIGHT");
        // An unset value or "full" leaves the lighting alone, and "ambient" only silences the sun.
        // Any other value falls through to direct-only.
        if (mode.Length == 0 || mode.Equals("full", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        if (mode.Equals("ambient", StringComparison.OrdinalIgnoreCase))
        {
            if (region.GetNodeOrNull<DirectionalLight3D>("Sun") is { } sun)
            {
                sun.LightEnergy = 0f;
            }
            GD.Print("[level-viewer] ambient only: the sun is off");
            return;
        }
        // Otherwise the baked and ambient terms are zeroed on every
        // instance, so what remains is the sun and the level's own lights.
        int paint = 0;
        foreach (Node n in Descendants(region))
        {
            if (n is GeometryInstance3D gi)
            {
                gi.SetInstanceShaderParameter("ambient_colour", new Vector4(0, 0, 0, 1));
                gi.SetInstanceShaderParameter("lightmap_colour", new Vector4(0, 0, 0, 0));
                paint++;
            }
        }
        GD.Print($"[level-viewer] direct only: baked and ambient zeroed on {paint} instance(s)");
    }

    /// <summary>
    /// This walks depth-first in pre-order and excludes the root itself.
    /// </summary>
    private static IEnumerable<Node> Descendants(Node root)
    {
        foreach (Node child in root.GetChildren())
        {
            yield return child;
            foreach (Node g in Descendants(child))
            {
                yield return g;
            }
        }
    }

    private void Frame(Node3D region)
    {
        // Aim at the region's own meshes, and lift the target above the
        // highest terrain chunk.
        Aabb bounds = default;
        bool any = false;
        // Only direct children count, so meshes nested deeper do not widen the bounds.
        foreach (Node child in region.GetChildren())
        {
            if (child is MeshInstance3D mi && mi.Mesh != null)
            {
                Aabb box = mi.GlobalTransform * mi.Mesh.GetAabb();
                bounds = any ? bounds.Merge(box) : box;
                any = true;
            }
        }
        // With no meshes directly under the region, this returns before the environment overrides
        // and before Place.
        if (!any)
        {
            _target = Vector3.Zero;
            _distance = 40f;
            return;
        }
        Vector3 centre = bounds.GetCenter();
        List<MeshInstance3D> terrain = Engine_LevelScene.TerrainChunksOf(region);
        // This seed is overwritten by the first chunk when i is 0, so the target rests on the
        // highest chunk's top even when other meshes reach higher. For example, with bounds
        // topping at 50 and chunks at 10 and 12, the target Y is 14.
        float top = bounds.End.Y;
        for (int i = 0; i < terrain.Count; i++)
        {
            MeshInstance3D patch = terrain[i];
            float end = (patch.GlobalTransform * patch.Mesh!.GetAabb()).End.Y;
            top = i == 0 ? end : Mathf.Max(top, end);
        }
        _target = new Vector3(centre.X, top + 2.0f, centre.Z);
        // A default distance, which PELDELIX_LEVEL_DISTANCE overrides when
        // somebody wants a specific vantage.
        _distance = 45.0f;
        if (float.TryParse(Godot.OS.GetEnvironment("PELDELIX_LEVEL_DISTANCE"), NumberStyles.Float,
                CultureInfo.InvariantCulture, out float distance) && distance > 0f)
        {
            _distance = distance;
        }
        // A definite vantage rather than an oblique orbit.
        if (float.TryParse(Godot.OS.GetEnvironment("PELDELIX_LEVEL_YAW"), NumberStyles.Float,
                CultureInfo.InvariantCulture, out float yaw))
        {
            _yaw = Mathf.DegToRad(yaw);
        }

        // PELDELIX_LEVEL_AT=x,y,z: aim at a point instead of the geometry's
        // own centre.
        string at = Godot.OS.GetEnvironment("PELDELIX_LEVEL_AT");
        if (at.Length != 0)
        {
            string[] p = at.Split(',');
            if (p.Length == 3
                && float.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float tx)
                && float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float ty)
                && float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float tz))
            {
                _target = new Vector3(tx, ty, tz);
            }
        }
        // PELDELIX_LEVEL_PITCH: the camera's pitch in degrees.
        if (float.TryParse(Godot.OS.GetEnvironment("PELDELIX_LEVEL_PITCH"), NumberStyles.Float,
                CultureInfo.InvariantCulture, out float look))
        {
            // The clamp of ±1.5 rad, about ±86°, keeps the view off the vertical, where LookAt's
            // up vector would line up with the view direction.
            _pitch = Math.Clamp(Mathf.DegToRad(look), -1.5f, 1.5f);
        }
        Place();
    }

    /// <summary>
    /// Flying from wherever the camera is standing. WASD/QE, shift to move
    /// faster; dragging still orbits whatever it finds.
    /// </summary>
    private void Fly(float delta)
    {
        // Speed is in units per second.
        float speed = Godot.Input.IsKeyPressed(Key.Shift) ? 120f : 30f;
        Vector3 move = Vector3.Zero;
        if (Godot.Input.IsKeyPressed(Key.W)) { move.Z -= 1; }
        if (Godot.Input.IsKeyPressed(Key.S)) { move.Z += 1; }
        if (Godot.Input.IsKeyPressed(Key.A)) { move.X -= 1; }
        if (Godot.Input.IsKeyPressed(Key.D)) { move.X += 1; }
        if (Godot.Input.IsKeyPressed(Key.E)) { move.Y += 1; }
        if (Godot.Input.IsKeyPressed(Key.Q)) { move.Y -= 1; }
        // Nothing is pressed, so the camera and caption stay as they are.
        if (move == Vector3.Zero)
        {
            return;
        }
        // The camera's own basis, so WASD follows where it is looking.
        _target += _camera.GlobalTransform.Basis * move.Normalized() * speed * delta;
        Place();
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        switch (@event)
        {
            case InputEventMouseButton mb:
                if (mb.ButtonIndex == MouseButton.Left)
                {
                    _orbiting = mb.Pressed;
                }
                else if (mb.Pressed && mb.ButtonIndex == MouseButton.WheelUp)
                {
                    // Each notch scales the distance by 0.85, down to a floor of 0.5. For example,
                    // 45 becomes 38.25. In-then-out is not exact, since 0.85 × 1.18 ≈ 1.003.
                    _distance = MathF.Max(_distance * 0.85f, 0.5f);
                    Place();
                }
                else if (mb.Pressed && mb.ButtonIndex == MouseButton.WheelDown)
                {
                    _distance = MathF.Min(_distance * 1.18f, 8000f);
                    Place();
                }
                break;
            case InputEventMouseMotion mm when _orbiting:
                // The rate is 0.006 rad per pixel, so a 100-pixel drag is about 34°.
                _yaw -= mm.Relative.X * 0.006f;
                _pitch = Math.Clamp(_pitch - mm.Relative.Y * 0.006f, -1.5f, 1.5f);
                Place();
                break;
            case InputEventKey key when key.Pressed:
                // [ and ] step the level's time of day in half hours,
                // without restarting the process.
                if (key.Keycode is Key.Bracketleft or Key.Bracketright)
                {
                    StepTimeOfDay(key.Keycode == Key.Bracketright ? 0.5f : -0.5f);
                }
                break;
        }
    }

    private void StepTimeOfDay(float hours)
    {
        if (_region?.GetNodeOrNull<Engine_SkyEnvironmentNode>("SkyEnvironment") is not { } sky)
        {
            return;
        }
        // The hour wraps, so 23.5 + 0.5 gives 0 and 0 − 0.5 gives 23.5.
        sky.TimeOfDay = Mathf.PosMod(sky.TimeOfDay + hours, 24f);
        // This refreshes the caption's time of day.
        Place();
    }

    private void Place()
    {
        // Y-up: yaw turns about the up axis, pitch tips towards it.
        var offset = new Vector3(
            MathF.Cos(_pitch) * MathF.Sin(_yaw),
            MathF.Sin(_pitch),
            MathF.Cos(_pitch) * MathF.Cos(_yaw));
        _camera.GlobalPosition = _target + offset * _distance;
        _camera.LookAt(_target);
        // This shows -1 when the region has no sky.
        float tod = _region?.GetNodeOrNull<Engine_SkyEnvironmentNode>("SkyEnvironment")?.TimeOfDay ?? -1f;
        _caption.Text = $"{LevelName}   tod={tod:0.0}h   pos={_camera.GlobalPosition}   "
            + $"LMB orbit · wheel zoom · WASDQE fly · [ ] time of day";
    }

    /// <summary>
    /// PELDELIX_LEVEL_LIGHTMAP=1: the terrain's lightmap written beside the
    /// picture, as PNG. A screenshot shows the radiance after the terrain's
    /// material has been applied, which cannot say whether the map itself
    /// is right.
    /// </summary>
    private void WriteLightmap()
    {
        // Only exactly "1" enables this.
        if (Godot.OS.GetEnvironment("PELDELIX_LEVEL_LIGHTMAP") != "1" || _region == null)
        {
            return;
        }
        List<MeshInstance3D> terrain = Engine_LevelScene.TerrainChunksOf(_region);
        ShaderMaterial? material = terrain.Count != 0
            ? terrain[0]?.MaterialOverride as ShaderMaterial : null;
        Texture2D? map = material?.GetShaderParameter("lightmap").As<Texture2D>();
        if (map == null)
        {
            GD.Print("[level-viewer] the terrain carries no lightmap");
            return;
        }
        // Next to the shot file, so the two are found in the same place.
        string path = _shotPath + ".lightmap.png";
        Image image = map.GetImage();
        Error written = image.SavePng(path);
        GD.Print(written == Error.Ok
            ? $"[level-viewer] wrote {path} ({image.GetWidth()}x{image.GetHeight()} {image.GetFormat()})"
            : $"[level-viewer] could not write {path}");
    }

    /// <summary>
    /// PELDELIX_LEVEL_TOUR=N walks the camera along the points given in
    /// PELDELIX_LEVEL_TOUR_POINTS, one capture per stop, so the whole track is
    /// read from one level load rather than N. Without points the stops are
    /// spread over the level's terrain.
    /// </summary>
    private bool TourStep()
    {
        if (!int.TryParse(Godot.OS.GetEnvironment("PELDELIX_LEVEL_TOUR"), out int stops)
            || stops <= 0 || _region == null)
        {
            return false;
        }
        // Spots are computed once, on the first step, and the same list is kept for every later
        // stop.
        _tourSpots ??= TourSpots(stops);

        // Write this stop's picture first, then move on. _tourStop walks
        // -1 (the overview, under the shot's own name), then 0..N-1.
        string stem = Path.ChangeExtension(_shotPath, null);
        // The extension is stripped, so "out/view.png" becomes "out/view" and stop 2 writes
        // "out/view_2.png".
        string file = _tourStop < 0 ? _shotPath : $"{stem}_{_tourStop}.png";
        // This captures what the previous placement drew, before the camera moves on.
        Error ok = GetViewport().GetTexture().GetImage().SavePng(file);
        GD.Print($"[level-viewer] tour {(_tourStop < 0 ? "overview" : _tourStop.ToString())} wrote {file} ({ok})"
            + (_tourStop >= 0 ? $" at {_tourSpots[_tourStop].Item1}" : string.Empty));
        // The mirror dump rides the same stop, so each pass's reflections
        // land next to that pass's picture.
        if (Godot.OS.GetEnvironment("PELDELIX_LEVEL_MIRROR_DUMP") == "1")
        {
            int n = 0;
            foreach (Node node in GetTree().Root.FindChildren("*", "SubViewport", true, false))
            {
                if (node is SubViewport sv && sv.GetParent() is Engine_WaterReflection)
                {
                    Image? image = sv.GetTexture().GetImage();
                    // The counter restarts at each stop, giving names like "view_0_mirror0.png".
                    image?.SavePng(file.Replace(".png", $"_mirror{n++}.png"));
                }
            }
        }

        // The stop index advances after the picture is saved, so K spots give K+1 pictures. The
        // viewer quits with 0 once the last one is written.
        if (++_tourStop >= _tourSpots.Count)
        {
            QuitViewer(0);
            return true;
        }
        (Vector3 item, float yaw, float distance, float pitch) spot = _tourSpots[_tourStop];
        _target = spot.item;
        _yaw = spot.yaw;
        _distance = spot.distance;
        _pitch = spot.pitch;
        Place();

        // Where the floor under the camera actually is, so a stop that
        // has put the camera below it is lifted back above it.
        if (GroundBelow(_camera.GlobalPosition) is float ground)
        {
            // Raising the target lifts the camera by the same amount, because the offset is fixed.
            // For example, with ground at 10 and the camera at 9, the target rises 2.2 and the
            // camera ends at 11.2.
            if (_camera.GlobalPosition.Y < ground + 1.2f)
            {
                _target.Y += (ground + 1.2f) - _camera.GlobalPosition.Y;
                Place();
            }
        }

        // Allow the new frame time to draw and reflections to refresh.
        _framesRendered = ShotWarmupFrames - 45;
        return true;
    }

    /// <summary>
    /// The height of the level's own floor straight below a point,
    /// or null when there is none (air or void). Faces are taken in
    /// each mesh's local space and brought through its own
    /// transform, ignoring overlaps between meshes.
    /// </summary>
    private float? GroundBelow(Vector3 at)
    {
        float? best = null;
        foreach (MeshInstance3D patch in Engine_LevelScene.TerrainChunksOf(_region))
        {
            Mesh? mesh = patch.Mesh;
            if (mesh == null)
            {
                continue;
            }
            Aabb box = patch.GlobalTransform * mesh.GetAabb();
            // Chunks whose XZ footprint misses the point are skipped before any triangle is
            // tested.
            if (at.X < box.Position.X || at.X > box.End.X
                || at.Z < box.Position.Z || at.Z > box.End.Z)
            {
                continue;
            }
            // GetFaces is cached per mesh, since it is a full triangle list with three vertices
            // per face, and tour stops reuse it.
            if (!_groundFaces.TryGetValue(mesh, out Vector3[]? faces))
            {
                _groundFaces[mesh] = faces = mesh.GetFaces();
            }
            // Start the ray above the patch's top, so a camera inside a
            // tall patch still hits it.
            var start = new Vector3(at.X, box.End.Y + 10f, at.Z);
            for (int i = 0; i + 2 < faces.Length; i += 3)
            {
                Variant hit = Geometry3D.RayIntersectsTriangle(start, Vector3.Down,
                    patch.GlobalTransform * faces[i],
                    patch.GlobalTransform * faces[i + 1],
                    patch.GlobalTransform * faces[i + 2]);
                // A miss returns a non-Vector3 variant. The highest hit over all chunks is kept,
                // so an overhang reports its upper surface.
                if (hit.VariantType == Variant.Type.Vector3
                    && (best == null || hit.AsVector3().Y > best.Value))
                {
                    best = hit.AsVector3().Y;
                }
            }
        }

        return best;
    }

    private List<(Vector3 item, float yaw, float distance, float pitch)> TourSpots(int stops)
    {
        var spots = new List<(Vector3, float, float, float)>();

        // PELDELIX_LEVEL_TOUR_POINTS: x,y,z points separated by ';', in the
        // level's own space (y and z swapped into node space), brought
        // through the region's transform.
        List<Vector3> waypoints = new List<Vector3>();
        foreach (string pair in Godot.OS.GetEnvironment("PELDELIX_LEVEL_TOUR_POINTS").Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] xyz = pair.Split(',');
            if (xyz.Length == 3
                && float.TryParse(xyz[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float tx)
                && float.TryParse(xyz[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float ty)
                && float.TryParse(xyz[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float tz))
            {
                // The second and third numbers trade places, so "10,20,3" becomes (10,3,20) before
                // the region's transform.
                waypoints.Add(_region!.GlobalTransform * new Vector3(tx, tz, ty));
            }
        }
        if (waypoints.Count != 0)
        {
            // Subdivide every leg so there are more stops than points
            // without changing where any given point itself is.
            var path = new List<Vector3>();
            for (int i = 0; i < waypoints.Count; i++)
            {
                path.Add(waypoints[i]);
                if (i + 1 < waypoints.Count)
                {
                    // One extra stop per 30 units, at most two per leg.
                    int between = Math.Clamp((int)(waypoints[i].DistanceTo(waypoints[i + 1]) / 30f), 0, 2);
                    for (int extra = 1; extra <= between; extra++)
                    {
                        path.Add(waypoints[i].Lerp(waypoints[i + 1], extra / (between + 1f)));
                    }
                }
            }
            // The path can be shorter than the requested stop count, which gives fewer stops. The
            // count never exceeds it.
            for (int i = 0; i < path.Count && spots.Count < stops; i++)
            {
                // The last point reuses the previous leg's heading. A lone point gives a zero
                // vector, which the yaw test below maps to 0.
                Vector3 ahead = i + 1 < path.Count ? path[i + 1] - path[i] : path[i] - path[Math.Max(i - 1, 0)];
                ahead.Y = 0f;
                // Atan2(-x, -z) points the camera's offset away from the direction of travel, so
                // it sits behind the stop and looks along the path. For example, ahead (0,0,-1)
                // gives yaw 0 and an offset of (0,0,1).
                float yaw = ahead.LengthSquared() > 0.0001f ? MathF.Atan2(-ahead.X, -ahead.Z) : 0f;
                // The eye is lifted 1.6 above the point, set 5 units back and pitched at 12°.
                spots.Add((path[i] + new Vector3(0f, 1.6f, 0f), yaw, 5f, Mathf.DegToRad(12f)));
            }
            return spots;
        }

        // No points given: the stops are spread over the level's terrain
        // chunks rather than where the art happens to sit.
        List<Vector3> items = Engine_LevelScene.TerrainChunksOf(_region)
            .Select(c => c.GlobalTransform * c.Mesh!.GetAabb())
            .Select(b => new Vector3(b.GetCenter().X, b.Position.Y + b.Size.Y * 0.5f + 1.5f, b.GetCenter().Z))
            .OrderBy(v => v.X)
            .ThenBy(v => v.Z)
            .ToList();
        // With no terrain chunks the list stays empty, so the tour quits right after the overview.
        for (int i = 0; i < stops && items.Count > 0; i++)
        {
            // Evenly over the sorted chunks, from a low angle above them,
            // ignoring terrain height.
            spots.Add((items[(int)(((i + 0.5f) / stops) * items.Count)],
                Mathf.DegToRad(45f + (90f * i)), 18f, Mathf.DegToRad(20f)));
        }
        return spots;
    }

    /// <summary>
    /// The linear to sRGB transfer, for the PNG written by
    /// <see cref="WriteShot"/> when the viewport renders in HDR.
    /// </summary>
    private static float LinearToSrgb(float c)
    {
        // HDR values above 1 flatten to white.
        c = Math.Clamp(c, 0.0f, 1.0f);

        // For example, 0.5 encodes to about 0.735, and 0.002 to about 0.026.
        return c <= 0.0031308f
            ? c * 12.92f
            : 1.055f * MathF.Pow(c, 1.0f / 2.4f) - 0.055f;
    }

    private void WriteShot()
    {
        // This runs on every call, including each tour stop.
        WriteLightmap();
        // A running tour takes over, so the single-shot path runs only when there is no tour.
        if (TourStep())
        {
            return;
        }
        Image image = GetViewport().GetTexture().GetImage();
        GD.Print($"[level-viewer] shot format {image.GetFormat()} hdr2d {GetViewport().UseHdr2D}");

        // Under HDR the viewport's pixels are linear, so they are
        // encoded to sRGB before the PNG is written.
        if (GetViewport().UseHdr2D)
        {
            // Float format keeps GetPixel from quantising the linear values. Alpha is forced to 1.
            image.Convert(Image.Format.Rgbaf);

            int width = image.GetWidth();
            int height = image.GetHeight();

            // Only the image is converted, never the viewport's texture.
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    Color c = image.GetPixel(x, y);
                    image.SetPixel(x, y, new Color(
                        LinearToSrgb(c.R),
                        LinearToSrgb(c.G),
                        LinearToSrgb(c.B),
                        1.0f));
                }
            }

            // Rgb8 drops the alpha channel.
            image.Convert(Image.Format.Rgb8);
        }

        Error write = image.SavePng(_shotPath);
        GD.Print(write == Error.Ok ? "[level-viewer] wrote " + _shotPath
            : $"[level-viewer] could not write {_shotPath}: {write}");

        // The sidecar files, beside a picture that was written.
        if (write == Error.Ok)
        {
            // Sidecar files are written only beside a picture that was saved.
            LabSidecar(_shotPath, image.GetSize());
            LabWaterDump(_shotPath);
        }
        // A failed write exits with 1.
        QuitViewer(write == Error.Ok ? 0 : 1);
    }
}
