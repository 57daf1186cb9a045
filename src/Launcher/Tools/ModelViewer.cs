/*
 * Mounts the game archives, lists every .mdl file inside them, and shows one model at a time as a
 * Godot mesh built by the engine's model code, with an orbit camera, two lights and a text
 * caption. _Ready resolves the data folder, mounts it, installs ReadAsset as the byte source for
 * the mesh and texture loaders, fills the sorted catalogue, builds the scene nodes and only then
 * calls Show, because Show writes to the mesh instance, camera and caption that BuildScene
 * creates. Show wraps the index, builds and frames the mesh, applies the display mode and logs
 * skeleton and per-surface texture details. Input handlers change the orbit, the model index or
 * the mode and re-run UpdateCamera or Show; _Process can save one screenshot and quit, and
 * _ExitTree disposes the mounted file system.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Peldelix.Bnk;
using Peldelix.Core;
using Peldelix.Host;
using Peldelix.Models;
using Peldelix.Textures;
using Environment = Godot.Environment;

namespace Peldelix.Launcher.Tools
{
    /// <summary>
    /// Godot-side proof that <see cref="Engine_MdlMesh"/> produces something Godot actually accepts as a
    /// mesh. Loads one model straight out of the game archives, builds its ArrayMesh through the same
    /// engine code the runtime uses, and puts it on screen.
    ///
    /// Controls:
    ///   drag            orbit
    ///   wheel           zoom
    ///   N / P           next / previous model
    ///   W               toggle wireframe   (quick way to verify the triangle winding)
    ///   M               cycle the material display mode: full (diffuse + normal) / no-normal /
    ///                   flat albedo (shading disabled — the base map on its own; this is how a wrong
    ///                   texture mapping is told apart from healthy albedo colour)
    ///   Esc             quit
    ///
    /// The on-screen caption carries the model path, the display mode, the surface and vertex counts
    /// and the extent, and every surface's resolved albedo and normal texture is logged.
    ///
    /// Set PELDELIX_MODEL to open on a particular model, PELDELIX_GAME_DATA to point at the archive folder.
    /// </summary>
    public partial class ModelViewer : Node3D
    {
        /// <summary>
        /// Load this model at startup instead of the first in the catalogue; the PELDELIX_MODEL
        /// environment variable takes precedence. Empty means "the first model found".
        /// </summary>
        [Export]
        public string ModelPath { get; set; } = string.Empty;

        /// <summary>Frames to render before a requested screenshot is taken, letting the first frame's
        /// loading settle.</summary>
        [Export]
        public int ShotWarmupFrames { get; set; } = 6;

        /// <summary>
        /// The M key cycles these with a modulus of 3, so a new member also needs that modulus
        /// changed; PELDELIX_MAT_MODE is parsed by member name, case-insensitively, and
        /// Enum.TryParse also accepts numeric text.
        /// </summary>
        private enum DisplayMode : int
        {
            Full = 0,
            NoNormal = 1,
            Albedo = 2,
        }

        /// <summary>
        /// Virtual paths of every .mdl file, sorted ordinal and case-insensitive; _index always
        /// points into this list after Show has wrapped it.
        /// </summary>
        private readonly List<string> _catalogue = new();
        private BnkFileSystem? _filesystem;
        private int _index;
        private MeshInstance3D? _instance;
        private Camera3D? _camera;
        private Label? _caption;

        /// <summary>
        /// Orbit state in radians plus the camera's distance from _target; Show recomputes
        /// _distance for each model, so the initial 4 only matters before the first model loads.
        /// </summary>
        private float _yaw = 0.6f, _pitch = 0.35f, _distance = 4f;
        private Vector3 _target = Vector3.Zero;
        private bool _orbiting;
        /// <summary>
        /// An empty path means no screenshot is wanted and _Process does nothing.
        /// </summary>
        private string _shotPath = string.Empty;
        private int _framesRendered;
        private DisplayMode _mode = DisplayMode.Full;

        public override void _Ready()
        {
            string data = Engine_GameData.Resolve();
            // Resolve reports "nothing found" as an empty string, which ends the program with exit
            // code 1.
            if (data.Length == 0)
            {
                GD.PrintErr("[viewer] no game data found; set PELDELIX_GAME_DATA or stage assets/Fable2/game.");
                GetTree().Quit(1);
                return;
            }

            _shotPath = OS.GetEnvironment("PELDELIX_MODEL_SHOT");
            string modeEnv = OS.GetEnvironment("PELDELIX_MAT_MODE");
            // An unparsable or empty value leaves the mode at Full.
            if (modeEnv.Length > 0 && Enum.TryParse<DisplayMode>(modeEnv, ignoreCase: true, out DisplayMode parsedMode))
                _mode = parsedMode;

            _filesystem = BnkFileSystem.Mount(data);
            GD.Print($"[viewer] mounted {_filesystem.FileCount:N0} files");

            // The engine does not know about archives; it asks, and the launcher answers. The second
            // line gives the loader an existence probe.
            Engine_BnkMeshLoader.SetResolver(ReadAsset);
            // The lambda reads the _filesystem field at call time rather than capturing the
            // mounted instance.
            Engine_BnkMeshLoader.SetExistsProbe(path => _filesystem.TryGetFile(path, out _));

            // Textures travel through the same resolver.
            Engine_BnkTextureLoader.SetResolver(ReadAsset);

            // The catalogue is filled once; N and P move through it, and an empty catalogue makes
            // Show quit.
            _catalogue.AddRange(
                _filesystem.EnumerateAllFiles()
                    .Where(f => f.VirtualPath.EndsWith(".mdl", StringComparison.OrdinalIgnoreCase))
                    .Select(f => f.VirtualPath)
                    .OrderBy(p => p, StringComparer.OrdinalIgnoreCase));

            // Must precede Show, which dereferences _instance, _camera and _caption.
            BuildScene();

            // The environment variable overrides the exported ModelPath.
            string requested = OS.GetEnvironment("PELDELIX_MODEL");
            if (requested.Length == 0)
                requested = ModelPath;
            if (requested.Length > 0)
            {
                // A stem match (value/hero/candle) is tried first, then any model whose path contains it,
                // then the first model in the catalogue.
                int hit = _catalogue.FindIndex(p =>
                    string.Equals(System.IO.Path.GetFileNameWithoutExtension(p), requested, StringComparison.OrdinalIgnoreCase));
                // For example "candle" first matches a file named candle.mdl exactly by stem;
                // failing that, "cand" would match any path containing it, case-insensitively, and
                // the first such path in sorted order wins.
                if (hit < 0)
                    hit = _catalogue.FindIndex(p => p.Contains(requested, StringComparison.OrdinalIgnoreCase));
                // With no match the viewer still opens, on index 0, and reports the miss.
                _index = hit >= 0 ? hit : 0;
                if (hit < 0)
                    GD.PrintErr($"[viewer] no model matching '{requested}'; showing the first instead.");
            }

            // When nothing was requested _index is still 0, so the first catalogue entry is shown.
            Show(_index);
        }

        /// <summary>
        /// Gives the loaders a null result instead of an exception when the archive is not mounted,
        /// the path is absent, or reading fails for any reason.
        /// </summary>
        private byte[]? ReadAsset(string virtualPath)
        {
            if (_filesystem == null || !_filesystem.TryGetFile(virtualPath, out BnkFile? file))
                return null;
            try
            {
                return file.ReadAllBytes();
            }
            catch (Exception)
            {
                return null;
            }
        }

        private void BuildScene()
        {
            _instance = new MeshInstance3D { Name = "Model" };
            AddChild(_instance);

            // A very far clip plane keeps large models visible; the near plane is set per model in
            // Show.
            _camera = new Camera3D { Name = "Camera", Current = true, Far = 100000f };
            AddChild(_camera);

            DirectionalLight3D key = new DirectionalLight3D { Name = "Key", LightEnergy = 1.2f };
            // Both lights aim at the origin from opposite sides, the key light brighter and higher
            // than the fill.
            key.LookAtFromPosition(new Vector3(3f, 5f, 4f), Vector3.Zero, Vector3.Up);
            AddChild(key);

            DirectionalLight3D fill = new DirectionalLight3D { Name = "Fill", LightEnergy = 0.45f };
            fill.LookAtFromPosition(new Vector3(-4f, 2f, -3f), Vector3.Zero, Vector3.Up);
            AddChild(fill);

            // A flat colour background and colour ambient light keep unlit faces readable without
            // any sky.
            Godot.Environment env = new Godot.Environment
            {
                BackgroundMode = Godot.Environment.BGMode.Color,
                BackgroundColor = new Color(0.11f, 0.12f, 0.15f),
                AmbientLightSource = Godot.Environment.AmbientSource.Color,
                AmbientLightColor = new Color(0.45f, 0.47f, 0.52f),
                AmbientLightEnergy = 0.7f
            };
            AddChild(new WorldEnvironment { Name = "World", Environment = env });

            CanvasLayer hud = new CanvasLayer { Name = "Hud" };
            AddChild(hud);
            _caption = new Label
            {
                Name = "Caption",
                Position = new Vector2(12, 8),
                AutowrapMode = TextServer.AutowrapMode.Off
            };
            // The black outline keeps the caption legible over light-coloured models.
            _caption.AddThemeColorOverride("font_color", new Color(0.92f, 0.93f, 0.96f));
            _caption.AddThemeColorOverride("font_outline_color", new Color(0f, 0f, 0f));
            _caption.AddThemeConstantOverride("outline_size", 4);
            hud.AddChild(_caption);
        }

        private void Show(int index)
        {
            if (_filesystem == null || _catalogue.Count == 0)
            {
                GD.PrintErr("[viewer] no models available.");
                GetTree().Quit(1);
                return;
            }

            // Wraps any integer into range, including negatives: with 10 models, index -1 gives
            // ((-1 % 10) + 10) % 10 = 9 and index 10 gives 0, so P on the first model goes to the
            // last.
            _index = ((index % _catalogue.Count) + _catalogue.Count) % _catalogue.Count;
            string virtualPath = _catalogue[_index];

            // The catalogue is built once at startup, so a path can fail to resolve later; the
            // previous model then stays on screen.
            if (!_filesystem.TryGetFile(virtualPath, out BnkFile? file))
            {
                GD.PrintErr($"[viewer] vanished from the index: {virtualPath}");
                return;
            }

            ArrayMesh? mesh = null;
            string detail = "unreadable";
            try
            {
                // Any exception while reading or building becomes the failure text shown in the
                // caption.
                mesh = Engine_MdlMesh.TryCreateMesh(file.ReadAllBytes(), virtualPath, out detail, out bool usedSkin);
            }
            catch (Exception ex)
            {
                detail = ex.Message;
            }

            // Assigning a null mesh clears the previous model, so a failed load shows an empty
            // scene with the error caption.
            _instance!.Mesh = mesh;
            _instance.Transform = Engine_MdlPlacement.Handedness;

            if (mesh == null)
            {
                _caption!.Text = $"[{_index + 1}/{_catalogue.Count}] {virtualPath}\nFAILED: {detail}";
                GD.Print($"[viewer] {virtualPath}: {detail}");
                return;
            }

            ApplyDisplayMode(mesh);

            Aabb box = mesh.GetAabb();
            // The mesh is drawn under the Handedness transform, so the bounds centre is passed
            // through the same basis to give the point the camera should orbit.
            _target = Engine_MdlPlacement.HandednessBasis * box.GetCenter();

            // Half the box diagonal is the radius of a sphere enclosing the model; the 0.001 floor
            // keeps the distance above zero for an empty or flat box.
            float extent = Math.Max(box.Size.Length() * 0.5f, 0.001f);
            // Distance at which that sphere fills the vertical field of view, with a 1.4 margin: a
            // diagonal of 2 gives radius 1, and at Godot's default 75 degrees that is 1 /
            // tan(37.5°) ≈ 1.30, times 1.4 ≈ 1.83.
            _distance = (extent / MathF.Tan(Mathf.DegToRad(_camera!.Fov) * 0.5f)) * 1.4f;
            string zoomEnv = OS.GetEnvironment("PELDELIX_MODEL_ZOOM");
            // An optional positive multiplier; zero, negative or unparsable values are ignored.
            if (zoomEnv.Length > 0 && float.TryParse(zoomEnv, out float zoom) && zoom > 0f)
                _distance *= zoom;
            // The near plane scales with distance, 0.1% of it but never under 0.01, which keeps
            // depth precision usable for both tiny and huge models.
            _camera.Near = Math.Max(_distance * 0.001f, 0.01f);

            long vertices = 0;
            // Vertex total is the sum of each surface's array length.
            for (int s = 0; s < mesh.GetSurfaceCount(); s++)
                vertices += mesh.SurfaceGetArrayLen(s);

            _caption!.Text =
                $"[{_index + 1}/{_catalogue.Count}] {virtualPath}   ({_mode})\n" +
                $"{mesh.GetSurfaceCount()} surfaces  {vertices:N0} vertices  " +
                $"extent {box.Size.X:F2} x {box.Size.Y:F2} x {box.Size.Z:F2}";

            GD.Print($"[viewer] {virtualPath}: {mesh.GetSurfaceCount()} surfaces, {vertices:N0} vertices, " +
                     $"extent {box.Size.X:F2}x{box.Size.Y:F2}x{box.Size.Z:F2}");

            // Skeletal mesh: dump what the rig will do.
            if (mesh.HasMeta("bone_parents"))
            {
                // Only meshes carrying bone_parents metadata are treated as skeletal; bone_names
                // is read alongside it.
                int[] parents = mesh.GetMeta("bone_parents").AsInt32Array();
                string[] names = mesh.GetMeta("bone_names").AsStringArray();
                int maxUsed = -1;
                for (int s = 0; s < mesh.GetSurfaceCount(); s++)
                {
                    Godot.Collections.Array arrays = mesh.SurfaceGetArrays(s);
                    // Surfaces with no bone array, or a Nil entry there, are skipped; if none
                    // carry bones, maxUsed stays -1.
                    if (arrays.Count > (int)Mesh.ArrayType.Bones && arrays[(int)Mesh.ArrayType.Bones].VariantType != Variant.Type.Nil)
                        foreach (int b in arrays[(int)Mesh.ArrayType.Bones].AsInt32Array())
                            maxUsed = Math.Max(maxUsed, b);
                }
                bool hasRest = mesh.HasMeta("bone_rest");
                GD.Print($"[viewer]   skeleton: {parents.Length} bones, highest index used {maxUsed}" +
                         (hasRest ? ", with local rest transforms" : ", NO rest transforms"));
                // Counts bone names by the text before the first underscore: "ab_cd" counts under
                // "ab", while a name with no underscore or a leading one counts under the whole
                // name.
                Dictionary<string, int> prefixes = new Dictionary<string, int>();
                foreach (string n in names)
                {
                    int u = n.IndexOf('_');
                    string p = u > 0 ? n.Substring(0, u) : n;
                    prefixes[p] = prefixes.TryGetValue(p, out int c) ? c + 1 : 1;
                }
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                foreach (KeyValuePair<string, int> kv in prefixes)
                    sb.Append($" {kv.Key}x{kv.Value}");
                GD.Print($"[viewer]     prefixes:{sb}");
                // The last two entries are relative to the name count; the range check drops
                // indices that fall outside a short name list.
                foreach (int i in new[] { 0, 1, 2, 40, 80, 128, 129, 130, names.Length - 2, names.Length - 1 })
                {
                    if (i >= 0 && i < names.Length)
                        GD.Print($"[viewer]     bone {i} parent {parents[i]} '{names[i]}'");
                }
                // Would Godot take the palette as written?
                Engine_MdlRig? rigProbe = Engine_MdlRig.TryFrom(mesh);
                if (rigProbe.HasValue)
                {
                    Engine_MdlRig rig = rigProbe.Value;
                    HostBridge.BonePose? noRest = null;
                    // The skeleton is built with no rest pose so its bind bounds can be compared
                    // with the mesh bounds printed next.
                    Entities.Engine_EntitySkeleton? probe = Entities.Engine_EntitySkeleton.Build(rig, rig.Names, noRest, null);
                    if (probe != null)
                    {
                        Aabb bind = probe.Bounds(true);
                        GD.Print($"[viewer]     bind bones pos={bind.Position} size={bind.Size}");
                        GD.Print($"[viewer]     mesh aabb  pos={box.Position} size={box.Size}");
                        // The probe skeleton exists only for this measurement, so its node is
                        // freed.
                        probe.Node.QueueFree();
                    }
                    else GD.Print("[viewer]     rig REFUSED — Godot would not take the model's bones");
                }

            }

            // Surface breakdown, resolved exactly as the runtime does.
            byte[] bytes = file.ReadAllBytes();
            // The file is read and parsed again here so the texture names come from the same
            // merge-by-material grouping the runtime uses; n numbers those merged groups.
            if (Engine_MdlData.TryParseInfo(bytes, virtualPath, out MdlInfo info, out _) &&
                Engine_MdlGeometry.TryBuild(bytes, info, out List<MdlGeometry> geos))
            {
                int n = 0;
                foreach (MdlGeometry g in Engine_MdlMerge.ByMaterial(geos))
                {
                    GD.Print($"[viewer]   surface {n}: albedo={DescribeTex(g.Material?.Diffuse)}");
                    GD.Print($"[viewer]              normal={DescribeTex(g.Material?.Normal)}");
                    n++;
                }
            }

            // Runs last so the camera uses the new target and distance; the failure paths above
            // return before it and keep the previous framing.
            UpdateCamera();
        }

        /// <summary>
        /// Applies <see cref="DisplayMode"/> to every surface. Surfaces carry the material computed in
        /// <see cref="Engine_MdlMesh"/>; the modes only override what is drawn on top.
        /// </summary>
        private void ApplyDisplayMode(ArrayMesh mesh)
        {
            for (int i = 0; i < mesh.GetSurfaceCount(); i++)
            {
                // Surfaces whose material is not a StandardMaterial3D keep whatever override they
                // already had.
                if (mesh.SurfaceGetMaterial(i) is not StandardMaterial3D basis)
                    continue;

                if (_mode == DisplayMode.Full)
                {
                    // Full clears the override so the material built by Engine_MdlMesh is drawn
                    // unchanged.
                    _instance!.SetSurfaceOverrideMaterial(i, null);
                    continue;
                }

                // The copy leaves the mesh's own material untouched; both non-full modes turn off
                // normal mapping, and Albedo also removes lighting.
                StandardMaterial3D display = (StandardMaterial3D)basis.Duplicate();
                display.NormalEnabled = false;
                if (_mode == DisplayMode.Albedo)
                    display.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
                _instance!.SetSurfaceOverrideMaterial(i, display);
            }
        }

        /// <summary>Resolves one texture reference, reporting whether its mip chain is complete.</summary>
        private string DescribeTex(string? name)
        {
            if (string.IsNullOrWhiteSpace(name) || _filesystem == null)
                return "-";

            // For example "\tex\a.tex" becomes "tex/a.tex", the form the archive lookup receives.
            string path = name.Replace('\\', '/').TrimStart('/');
            byte[]? bytes = ReadAsset(path);
            if (bytes == null)
                return $"{path} (missing)";

            if (!Engine_TexData.TryDecode(bytes, out TexSurface s, out string error))
                return $"{path} ({error})";

            int full = Engine_TexImage.FullChainLength(s.Width, s.Height);
            // TAIL flags a partial mip chain: more than one level but fewer than the full count; a
            // single level or a complete chain is not flagged.
            string tail = s.MipLevels > 1 && s.MipLevels < full ? "  <-- TAIL" : string.Empty;
            return $"{path} {s.Width}x{s.Height} {s.Format} {s.MipLevels}/{full}{tail}";
        }

        private void UpdateCamera()
        {
            // Spherical coordinates around _target: yaw turns about the Y axis and pitch raises
            // the camera, so yaw 0 and pitch 0 put it on +Z at _distance.
            Vector3 offset = new Vector3(
                MathF.Cos(_pitch) * MathF.Sin(_yaw),
                MathF.Sin(_pitch),
                MathF.Cos(_pitch) * MathF.Cos(_yaw)) * _distance;

            _camera!.Position = _target + offset;
            // Pitch is clamped to ±1.5 rad, just under a right angle, so the view direction never
            // lines up with the up vector given here.
            _camera.LookAt(_target, Vector3.Up);
        }

        public override void _UnhandledInput(InputEvent @event)
        {
            switch (@event)
            {
                case InputEventMouseButton mb:
                    switch (mb.ButtonIndex)
                    {
                        case MouseButton.Left:
                            // Orbiting lasts while the left button is held; the press and the
                            // release each set the flag.
                            _orbiting = mb.Pressed;
                            break;
                        case MouseButton.WheelUp when mb.Pressed:
                            // Each wheel step changes the distance by 10% without recomputing the
                            // near plane.
                            _distance *= 0.9f;
                            UpdateCamera();
                            break;
                        case MouseButton.WheelDown when mb.Pressed:
                            _distance *= 1.1f;
                            UpdateCamera();
                            break;
                    }
                    break;

                case InputEventMouseMotion mm when _orbiting:
                    // Each pixel of mouse movement turns the camera by 0.01 radians.
                    _yaw -= mm.Relative.X * 0.01f;
                    _pitch = Math.Clamp(_pitch + mm.Relative.Y * 0.01f, -1.5f, 1.5f);
                    UpdateCamera();
                    break;

                case InputEventKey key when key.Pressed:
                    switch (key.Keycode)
                    {
                        case Key.N: Show(_index + 1); break;
                        case Key.P: Show(_index - 1); break;
                        case Key.M:
                            // A mode change reloads the model through Show, which reapplies the
                            // overrides to a freshly built mesh.
                            _mode = (DisplayMode)(((int)_mode + 1) % 3);
                            GD.Print($"[viewer] display mode: {_mode}");
                            Show(_index);
                            break;
                        case Key.W:
                            // Toggles viewport-wide wireframe rendering, which stays on across
                            // model changes.
                            GetViewport().DebugDraw = GetViewport().DebugDraw == Viewport.DebugDrawEnum.Wireframe
                                ? Viewport.DebugDrawEnum.Disabled
                                : Viewport.DebugDrawEnum.Wireframe;
                            break;
                        case Key.Escape:
                            GetTree().Quit();
                            break;
                    }
                    break;
            }
        }

        public override void _Process(double delta)
        {
            // Screenshot support, for verification: PELDELIX_MODEL_SHOT=<path> writes one PNG and exits.
            // Waits a few frames first so the first frame's loading has settled.
            if (_shotPath.Length == 0)
                return;

            // The counter is incremented before the comparison, so with the default of 6 the
            // capture happens on the sixth frame; a value of 1 or less captures on the first.
            if (++_framesRendered < ShotWarmupFrames)
                return;

            Image image = GetViewport().GetTexture().GetImage();
            // Creates the target folder first; a bare file name has no directory part and needs
            // none.
            string? dir = System.IO.Path.GetDirectoryName(_shotPath);
            if (!string.IsNullOrEmpty(dir))
                System.IO.Directory.CreateDirectory(dir);

            Error result = image.SavePng(_shotPath);
            GD.Print(result == Error.Ok ? $"[viewer] wrote {_shotPath}" : $"[viewer] could not write {_shotPath}: {result}");
            // The exit code reports whether the PNG was written, 0 on success and 1 otherwise.
            GetTree().Quit(result == Error.Ok ? 0 : 1);
        }

        public override void _ExitTree()
        {
            // Releases the mounted archives; ReadAsset and DescribeTex then see a null file system
            // and return early.
            _filesystem?.Dispose();
            _filesystem = null;
        }
    }
}
