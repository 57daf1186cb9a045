using Godot;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Peldelix.Core;
using Peldelix.Entities;
using Peldelix.Host;
using Peldelix.Level;
using Peldelix.Lighting;
using Peldelix.Models;
using Peldelix.Ui;
using FileAccess = System.IO.FileAccess;

namespace Peldelix.Game;

public partial class GameDebugServer : Node
{
    private Dictionary<string, object> CaptureCameraTelemetry()
    {
        Camera3D camera = GetViewport().GetCamera3D();
        if (camera is not { } || !GodotObject.IsInstanceValid(camera) || !camera.IsInsideTree()) return null;
        Node3D followTarget = null;
        // Current instance only: a previous placement in tree teardown
        // never becomes a distance signal. The same-scene rule keeps a
        // previous world's instance from scoring the current camera against
        // an actor it never met.
        var fx = Engine_SkyEnvironmentNode.Current;
        if (fx is not null && GodotObject.IsInstanceValid(fx) && fx.IsInsideTree()
            && fx.GetParent() is Node3D parent && GodotObject.IsInstanceValid(parent) && parent.IsInsideTree()
            && parent.GetParent() is GameWorld world
            && camera.GetParent() == world) followTarget = parent;
        return GameCameraTelemetry.Describe(camera.GlobalTransform, camera.Fov, followTarget?.GlobalTransform, followTarget != null);
    }

    // A time of day only means something inside 0-24, and the value is
    // written round-trip so what the engine is asked to display is exactly
    // what the caller named.
    internal static string TimeOfDayCommand(double hours)
    {
        if (!double.IsFinite(hours)) return null;
        return "set_time_of_day " + Math.Clamp(hours, 0.0,
            24.0).ToString("R", System.Globalization.CultureInfo.InvariantCulture);
    }

    // JSON cannot carry NaN or infinity, so a non-finite reading goes out as
    // null under its own name.
    internal static Dictionary<string, object> FiniteRenderTelemetry(
        IReadOnlyDictionary<string, object> source) =>
        (source ?? throw new ArgumentNullException(nameof(source))).ToDictionary(
            pair => pair.Key,
            pair => pair.Value is double finite && !double.IsFinite(finite) ? null
                : pair.Value is float single && !float.IsFinite(single) ? null : pair.Value);

    // The sun and glare knobs the post effect draws with, the sun's facing
    // against the camera, and both orbs' visibilities as the sky layers'
    // visibility texture holds them (-1 while there is none).
    private static Dictionary<string, object> SkyReadout()
    {
        var sun = Engine_ClassicTheme.SunDirection;
        var sunColour = Engine_ClassicTheme.SunColour;
        var camera = ((SceneTree)Engine.GetMainLoop()).Root.GetViewport().GetCamera3D();
        float facing;
        if (camera is { })
        {
            var camBasis = camera.GlobalBasis;
            var forward = -camBasis.Z; // the viewer's own -Z
            facing = forward.Dot(new Vector3(-sun.X, sun.Z, sun.Y)); // d = v . s'
        }
        else
        {
            facing = -2.0f;
        }
        var visibility = new float[] { -1.0f, -1.0f };
        var image = Engine_ClassicSkyLayers.Visibility?.GetImage();
        if (image is { } && image.GetWidth() >= 2)
        {
            visibility[0] = image.GetPixel(0, 0).R;
            visibility[1] = image.GetPixel(1, 0).R;
        }
        return new Dictionary<string, object>
        {
            ["sunIntensity"] = ClassicThemeParam(7),
            ["glareIntensity"] = ClassicThemeParam(100),
            ["glareSize"] = ClassicThemeParam(101),
            ["discSize"] = ClassicThemeParam(92),
            ["discIntensity"] = ClassicThemeParam(94),
            ["sunColour"] = new[] { sunColour.X, sunColour.Y, sunColour.Z },
            ["sunDirection"] = new[] { sun.X, sun.Y, sun.Z },
            ["facing"] = facing,
            ["sunVisibility"] = visibility[0],
            ["moonVisibility"] = visibility[1],
            // The colour the glare sprite is blended with: sun colour x glare
            // intensity x facing squared x sun visibility squared.
            ["glareColour"] = new[]
            {
                sunColour.X * ClassicThemeParam(100) * facing * facing
                    * Math.Max(visibility[0], 0.0f) * Math.Max(visibility[0], 0.0f),
                sunColour.Y * ClassicThemeParam(100) * facing * facing
                    * Math.Max(visibility[0], 0.0f) * Math.Max(visibility[0], 0.0f),
                sunColour.Z * ClassicThemeParam(100) * facing * facing
                    * Math.Max(visibility[0], 0.0f) * Math.Max(visibility[0], 0.0f),
            },
            ["glareTexture"] = Engine_ClassicTheme.TopHash(5).ToString("X8"),
            ["sunScreenCamera"] = camera is { } && Engine_PostFxParams.ProjectSun(new Vector3(-sun.X, sun.Z, sun.Y), camera, out var disc, out _)
                ? new[] { disc.X, disc.Y } : null,
            ["sunScreenSprites"] = new[]
            {
                Engine_PostFxEffect.LastSunDisc.X, Engine_PostFxEffect.LastSunDisc.Y,
            },
            ["spriteProjection"] = new[]
            {
                Engine_PostFxEffect.LastProjection.X, Engine_PostFxEffect.LastProjection.Y,
                Engine_PostFxEffect.LastProjection.Z, Engine_PostFxEffect.LastProjection.W,
            },
            ["cameraFov"] = camera?.Fov ?? -1f,
        };
    }

    // Answered the same whether the guest is up or not: which process, which
    // boot of it and for how long have nothing to do with the emulated
    // world, and an agent that cannot ask them gets no way to tell one live
    // socket from the one a previous run left behind.
    static Dictionary<string, object> Ok(Dictionary<string, object> body)
    {
        body["ok"] = true;
        body["pid"] = OS.GetProcessId();
        body["boot"] = BootId;
        body["uptime"] = (int)Uptime.Elapsed.TotalSeconds;
        return body;
    }

    private static List<Dictionary<string, object>> StatedFxRows()
    {
        var rows = new List<Dictionary<string, object>>();
        var fx = new List<HostBridge.GuestStatedFx>();
        if (HostBridge.GetStatedFx(fx) == 0) return rows;
        for (int i = 0; i < fx.Count && i < 24; i++)
        {
            var e = fx[i];
            rows.Add(new Dictionary<string, object>
            {
                ["instance"] = $"{e.Instance:X8}", ["seq"] = e.Sequence,
                ["p"] = new[] { e.P0, e.P1, e.P2, e.P3 },
                ["q"] = new[] { e.Q0, e.Q1, e.Q2, e.Q3 },
                ["walk"] = GameFx.Current?.DescribePlacement(e.Instance),
            });
        }
        return rows;
    }

    private static Dictionary<string, object> Meter()
    {
        var m = HostBridge.GetExpressionMeter();
        var pip = Engine_HudView.Current?.ExpressionPip;
        return new Dictionary<string, object>
        {
            ["known"] = m.Known, ["on"] = m.On, ["up"] = m.Up, ["mode"] = m.Mode,
            ["armedA"] = m.ArmedA, ["armedB"] = m.ArmedB, ["latched"] = m.Latched,
            ["position"] = m.Position, ["speed"] = m.Speed, ["band"] = m.Band,
            ["pipRunning"] = m.PipRunning,
            ["viewPipBinding"] = pip?.Binding, ["viewPipDegrees"] = pip?.Degrees,
        };
    }

    private static Dictionary<string, object> State()
    {
        // What the agent needs to see before it can act at all: where the
        // game is (none, if the guest is not up or has not drawn yet), and
        // whether the engine's own menu is what is on screen.
        var body = new Dictionary<string, object> { ["guest"] = HostBridgeUp() };
        if (GameWhereabouts.Current is { } place)
            body["level"] = new Dictionary<string, object>
            {
                ["name"] = place.DisplayName, ["key"] = place.LevelKey,
                ["world"] = place.World, ["entrance"] = place.Entrance,
                ["hash"] = $"{place.Key:X8}",
            };
        else body["level"] = "none (before the first load, or between levels)";
        if (Engine_UiSource.Current.GetInGameScreens() is { } ui)
        {
            body["screen"] = ui.Current.ToString();
            body["screenId"] = (int)ui.Current;
            var o = new Dictionary<string, object>();
            foreach (var e in ui.Owned) o[$"{e.Value}"] = $"{e.Key:X8}";
            body["owned"] = o;
        }
        else
        {
            body["screen"] = "no manager";
        }
        if (Engine_UiSource.Current.GetPauseState() is { } pause)
        {
            body["pauseScreenId"] = pause.ScreenId;
            body["modalId"] = pause.ModalId;
            body["modalMode"] = pause.ModalMode;
            body["tab"] = pause.CurrentTab;
        }
        body["captureScreen"] = Engine_UiSource.Current.MenuScreenId();
        var region = HostBridge.GetWorldMapRegion();
        body["regionCount"] = region.Count;
        // An empty name is a region the map does not know, never a region
        // whose name is the empty string.
        body["regionKnown"] = region.Name.Length != 0;
        body["regionIndex"] = region.Index;
        body["regionName"] = region.Name;
        body["regionDistance"] = region.Distance;
        body["regionTravel"] = region.Travel;
        return body;
    }

    private static Dictionary<string, object> Rows()
    {
        // Every menu row, each carrying its parent and every field the menu
        // source decoded, with the generation they were read at.
        var rows = new List<Dictionary<string, object>>();
        var menuRows = Engine_UiSource.Current.GetMenuRows(out var generation);
        foreach (var row in menuRows)
        {
            rows.Add(new Dictionary<string, object>
            {
                ["name"] = row.Name, ["parent"] = row.Parent, ["label"] = row.Label,
                ["id"] = row.Id, ["eventType"] = row.EventType, ["rating"] = row.Rating,
            });
        }
        return new Dictionary<string, object>
        {
            ["generation"] = generation, ["screen"] = Engine_UiSource.Current.MenuScreenId(),
            ["rows"] = rows,
        };
    }

    // Parks the connection instead of answering it: the wait is held until
    // its condition is met or its deadline, clamped to 1-570 seconds, runs
    // out. A null answer means the request was parked.
    private Dictionary<string, object>? Wait(StreamPeerTcp client, string until,
        uint wantScreen, double timeout, string logMatch = "")
    {
        if (until.Length == 0)
            return new Dictionary<string, object> { ["ok"] = false, ["error"] = "wait needs 'for'" };
        // A 'log' wait remembers where the log stood as it parked, so a
        // marker already on it cannot answer the request before whatever
        // produced it has happened at all.
        long logOffset = 0;
        if (until == "log")
        {
            if (logMatch.Length == 0)
                return new Dictionary<string, object> { ["ok"] = false,
                    ["error"] = "wait for='log' needs 'match'" };
            try { logOffset = new FileInfo(ProjectSettings.GlobalizePath("user://logs/godot.log")).Length; }
            catch (Exception) { logOffset = 0; }
        }
        _waits.Add(new PendingWait(client, until, wantScreen,
            DateTime.UtcNow.AddSeconds(Math.Clamp(timeout, 1.0, 570.0)), logMatch, logOffset));
        return null;
    }

    private static bool LogMatched(PendingWait wait)
    {
        try
        {
            using var stream = new FileStream(ProjectSettings.GlobalizePath("user://logs/godot.log"),
                FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            if (stream.Length <= wait.LogOffset) return false;
            stream.Seek(wait.LogOffset, SeekOrigin.Begin);
            using var reader = new StreamReader(stream);
            var added = reader.ReadToEnd();
            wait.LogOffset = stream.Length;
            return added.Contains(wait.LogMatch, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception) { return false; }
    }

    private static Dictionary<string, object> FrontEnd()
    {
        if (!HostBridge.TryGetFrontEnd(out var sm, out var state, out var canPressA,
                out var cursor, out var slide, out var slideCount))
            return new Dictionary<string, object> { ["up"] = false };
        return new Dictionary<string, object>
        {
            ["up"] = true, ["screen"] = sm.ToString(), ["state"] = state,
            ["canPressA"] = canPressA, ["cursor"] = cursor,
            ["slide"] = slide, ["slideCount"] = slideCount,
        };
    }

    // `match` is a case-insensitive substring every kept line must contain
    // ("ERROR:", "WARNING:", "SCRIPT ERROR:"), which is how an agent asks
    // for only the failures instead of two thousand info lines.
    static List<string> TailOf(string path, int take, string match)
    {
        var lines = new List<string>();
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(fs);
            string? line;
            while ((line = reader.ReadLine()) is not null)
            {
                if (match.Length != 0 && line.IndexOf(match, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                lines.Add(line);
                if (lines.Count > 4000) lines.RemoveRange(0, 2000);
            }
        }
        catch (System.Exception) { }
        if (lines.Count > take) lines.RemoveRange(0, lines.Count - take);
        return lines;
    }

    static Dictionary<string, object> Tail(int lines, string match)
    {
        // The client's own log.
        string path = GameLogPaths.GodotLog;
        var kept = new List<string>();
        try
        {
            // Opened shared, so reading cannot disturb what is being appended.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(fs);
            string? line;
            while ((line = reader.ReadLine()) is not null)
            {
                if (match.Length != 0 && line.IndexOf(match, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                kept.Add(line);
                // A bound far above any real request: the newest lines are
                // what anyone asks about, and the log is megabytes.
                if (kept.Count > 4000) kept.RemoveRange(0, 2000);
            }
        }
        catch (System.Exception ex) { return new Dictionary<string, object> { ["error"] = ex.Message, ["path"] = path }; }
        int take = lines < 1 ? 1 : lines;
        if (kept.Count > take) kept.RemoveRange(0, kept.Count - take);
        return new Dictionary<string, object> { ["path"] = path, ["lines"] = kept };
    }

    Dictionary<string, object> Shot(string path)
    {
        if (path.Length == 0) return new() { ["error"] = "no path" };
        if (!IsInsideTree()) return new() { ["error"] = "no window" };
        var window = GetWindow();
        if (window is null) return new() { ["error"] = "no window" };
        string? dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // GetImage() is the viewport's texture back in managed memory, which
        // is what SavePng wants.
        var image = window.GetTexture().GetImage();
        // A capture must be what the screen is, not what its backing store holds: an
        // HDR-2D viewport leaves linear values in the texture, and SavePng encodes those
        // values as if they were sRGB. Only the RGBA8, RGBAF and RGBAH formats are
        // converted; any other format is saved unchanged.
        if (window.UseHdr2D)
        {
            var format = image.GetFormat();
            if (format == Image.Format.Rgba8 || format == Image.Format.Rgbaf || format == Image.Format.Rgbah)
                image.LinearToSrgb();
        }
        Error err = image.SavePng(path);
        return new()
        {
            ["path"] = path,
            ["width"] = image.GetWidth(),
            ["height"] = image.GetHeight(),
            ["saved"] = err == Error.Ok,
        };
    }

    static List<object> Hitches()
    {
        var outList = new List<object>();
        lock (Engine_FramePhases.Hitches)
        {
            foreach (var hitch in Engine_FramePhases.Hitches)
            {
                outList.Add(new Dictionary<string, object>
                {
                    ["totalMs"] = Math.Round(hitch.TotalMs, 1), ["phases"] = hitch.Phases, ["gap"] = hitch.Gap,
                });
            }
        }
        return outList;
    }

    // One fixed step is 1 / 30 of a second, so the clock's advance times 30 is
    // the number of steps this sweep covered, and its distance from the nearest
    // whole number is how far the sweep fell short of a step boundary. Only a
    // shortfall above 0.02 steps counts as a rebased sweep.
    void SampleSimRebase()
    {
        var clock = HostBridge.SimClock();
        if (clock is not var (seconds, _) || seconds <= 0.0) return;
        double prev = _rebasePrevSeconds;
        _rebasePrevSeconds = seconds;
        if (prev <= 0.0 || seconds <= prev) return;
        double steps = (seconds - prev) * 30.0;
        // How far short the sweep fell of a whole integer, in steps.
        double short_ = steps - Math.Round(steps);
        SimStepsSeen++;
        if (Math.Abs(short_) <= 0.02) return;
        SimRebasedSteps++;
        SimSkippedSteps += Math.Abs(short_);
        if (Math.Abs(steps) > SimRebaseWorstSteps) SimRebaseWorstSteps = Math.Abs(steps);
    }

    // Samples the engine's clock and time base. Cadence is tick progress per
    // second between two samples with progress between them, so it may be
    // coarser than one step.
    void SampleStatedClock()
    {
        _statedClock = HostBridge.SimClock();
        _timeBase = HostBridge.TimeBase();
        if (_statedClock is not var (seconds, tick)) return;
        ulong usec = Time.GetTicksUsec();
        if (_statedPrevUsec != 0 && usec > _statedPrevUsec && tick > _statedPrevTick)
        {
            double dt = (usec - _statedPrevUsec) / 1_000_000.0;
            _statedHz = (tick - _statedPrevTick) / dt;
        }
        _statedPrevSeconds = seconds;
        _statedPrevTick = tick;
        _statedPrevUsec = usec;
    }

    // A skinned mesh bound to at least a character's number of bones.
    internal static bool IsCharacterBody(Node node) =>
        node is MeshInstance3D mesh && mesh.Skin is { } skin && skin.GetBindCount() >= CharacterBones;

    static void CeilingSwitch(Engine_ShaderCeiling.Category category, bool on)
    {
        switch (category)
        {
            case Engine_ShaderCeiling.Category.Highlight:
                // Null before the layer exists: the request still switches
                // whatever exists.
                Engine_EntityHighlightLayer.Current?.SetEnabled(on);
                break;
            case Engine_ShaderCeiling.Category.EntityFeed:
                var host = GameEntities.Current;
                if (host is not null && GodotObject.IsInstanceValid(host))
                    host.SetProcess(on);
                break;
        }
    }

    // Applies the ceiling to this node's own viewport and every SubViewport
    // found under the scene tree's root.
    void ApplyShaderCeiling(Engine_ShaderCeiling.Request ceiling)
    {
        var viewports = new List<Viewport> { GetViewport() };
        foreach (var viewport in GetTree().Root.FindChildren("*", nameof(SubViewport), true, false))
            viewports.Add((SubViewport)viewport);
        ShaderCeiling.Apply(ceiling, GetTree().Root, viewports);
    }

    // Props and terrain by the names their builder gave them, plus the
    // entity host.
    static IEnumerable<(Node Root, Engine_ShaderCeiling.Category Category)> CeilingRoots(Node root)
    {
        foreach (var node in root.FindChildren("Props", nameof(Node3D), true, false))
        {
            // The name alone is not enough, so the pair is type and name together.
            if (node is Engine_PropStreamer)
                yield return (node, Engine_ShaderCeiling.Category.Props);
        }
        foreach (var pattern in new[] { "Terrain", "AdjacentTerrain*" })
        {
            foreach (var node in root.FindChildren(pattern, nameof(Node3D), true, false))
            {
                // Only the terrain roots, never a piece of geometry that
                // happens to carry the name.
                if (node is not GeometryInstance3D)
                    yield return (node, Engine_ShaderCeiling.Category.Terrain);
            }
        }
        var host = GameEntities.Current;
        if (host is not null && GodotObject.IsInstanceValid(host))
        {
            yield return (host, Engine_ShaderCeiling.Category.Entities);
        }
    }

    // A tree prop carries a fade band, or a model path of the tree class, or
    // is the "_shadow" companion of such a model.
    static bool IsTreeProp(GeometryInstance3D node)
    {
        if (node.HasMeta("tree_fade_band")) return true;
        if (!node.HasMeta("model_path")) return false;
        var path = node.GetMeta("model_path").AsString();
        if (path is null || path.Length == 0) return false;

        if (Engine_PropDrawRange.ClassOf(path) == PropModelClass.Tree) return true;
        int at = path.LastIndexOf("_shadow", StringComparison.OrdinalIgnoreCase);
        return at > 0 && Engine_PropDrawRange.ClassOf(path.Remove(at, "_shadow".Length)) == PropModelClass.Tree;
    }
}
