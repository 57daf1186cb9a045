/*
 * Drives the level viewer frame by frame. Without a shot path it only pushes the debug globals,
 * pumps the classic path and flies the camera. With a shot path it first holds while props stream
 * and the classic load settles, then counts warm-up frames before writing the shot.
 * _framesRendered advances only after both holds pass, so the blocks past the holds that test for
 * a zero counter all run in one frame, applying the environment-driven edits and reports in file
 * order. The last 240 warm-up frames add up viewport timings. The frame whose counter reaches
 * ShotWarmupFrames prints the final reports and calls WriteShot.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Godot;
using Peldelix.Core;
using Peldelix.Entities;
using Peldelix.Level;
using Peldelix.Lighting;
using Peldelix.Models;
using Peldelix.Textures;

namespace Peldelix.Launcher.Tools;

public partial class LevelViewer : Node3D
{
    /// <summary>
    /// Godot calls this once per frame with delta in seconds. Each frame is either interactive (no
    /// shot path) or one step of the shot countdown.
    /// </summary>
    public override void _Process(double delta)
    {
        // A negative _debugView leaves the global untouched. Zero and above select a view, and the
        // value is re-sent every frame.
        if (_debugView >= 0)
            RenderingServer.GlobalShaderParameterSet("fable_light_debug", _debugView);
        // Only a positive weight is pushed; zero or a negative value leaves fable_bake_weight as
        // it was.
        if (_bakeWeight > 0f)
            RenderingServer.GlobalShaderParameterSet("fable_bake_weight", _bakeWeight);
        // Without a loaded region nothing below runs: no pumping, no flying and no shot progress.
        if (_region == null) return;

        // Gives the classic path the camera and the visible viewport size each frame, ahead of the
        // Status call and the holds below.
        Engine_ClassicPath.Pump(this, _camera, GetViewport().GetVisibleRect().Size);
        LabPump();

        // Fires on the frame that starts with the counter one short of ShotWarmupFrames. The
        // counter is only incremented near the end of _Process, so this is the same frame that
        // writes the shot, and these prints land just before its final reports.
        if (_shotPath.Length > 0 && _framesRendered == ShotWarmupFrames - 1)
        {
            GD.Print(Engine_ClassicPath.Status());
            // Any non-empty value turns on the shadow probe. The tilt variable's text is passed to
            // TiltReport as it stands.
            if (OS.GetEnvironment("PELDELIX_LEVEL_SHADOW_PROBE").Length > 0) ShadowProbe();
            if (OS.GetEnvironment("PELDELIX_LEVEL_TILT") is { Length: > 0 } tilt) TiltReport(tilt);
        }
        // Re-applied on every frame that has a region, after the pumps, so the fog-off request
        // lasts for the whole session.
        if (_fogOff) RenderingServer.GlobalShaderParameterSet("atmos_fog_on", false);

        // _frames counts every frame with a region, interactive or not, and is separate from
        // _framesRendered. With a period of 60 the sun report prints on frames 60, 120, 180 and so
        // on. A period of zero or less skips both the report and the increment.
        if (_reportPeriod > 0 && ++_frames % _reportPeriod == 0) ReportSun();

        // An empty shot path means interactive viewing: the camera flies and none of the hold,
        // diagnostic or shot steps run.
        if (_shotPath.Length == 0)
        {
            Fly((float)delta);
            return;
        }

        // Wait for the props to finish streaming before the shot. Bounded, so
        // a prop that never arrives cannot hang the launcher.
        if (_framesRendered == 0 && ++_framesWaited < 2400
            && Engine_PropStreamer.TryGetProgress(out int done, out int baked)
            && done < baked)
        {
            // The && chain short-circuits, so _framesWaited only grows while the first frame is
            // still pending. After the 2400th wait, or when TryGetProgress reports nothing, the
            // frame goes through even with props missing. Returning here leaves _framesRendered at
            // 0.
            _caption.Text = $"streaming {done}/{baked}...";
            return;
        }

        // Hold the shot until the classic material path has loaded, bounded so
        // a load that never finishes cannot hang the launcher.
        if (_framesRendered == 0 && !_classicLoaded && _region != null && Engine_ClassicMaterial.Active
            && ++_classicFramesWaited >= 20000)
        {
            // The wait counter only advances while the load is held. On the 20000th held frame the
            // hold is abandoned: _classicLoaded is set, the censuses in the else branch are
            // skipped for good, and this becomes the first counted frame.
            GD.PrintErr("[level-viewer] classic load hold NOT done after 20000 frames; the shot shows a partly lit frame");
            _classicLoaded = true;
            _caption.Text = "";
        }
        else if (_framesRendered == 0 && !_classicLoaded && _region != null && Engine_ClassicMaterial.Active)
        {
            // The load begins once, on the first held frame.
            if (_classicLoadFrom == 0)
            {
                // _classicLoadFrom doubles as the started flag: zero means Begin has not run yet.
                // The stored Stopwatch timestamp later gives the hold duration printed at the end
                // of this branch.
                _classicLoadFrom = Stopwatch.GetTimestamp();
                Engine_ClassicLoad.Begin(_region);
            }
            // Keep holding while any prop streamer is still settling or the
            // load reports work left.
            int pending = 0;
            // Settling is summed over every prop streamer under the region, matched by class name.
            // Because the last argument is false, nodes created at runtime without an owner are
            // found too.
            foreach (Node n in _region.FindChildren("*", nameof(Engine_PropStreamer), true, false))
                pending += ((Engine_PropStreamer)n).Settling;
            // Pump is told whether every streamer is idle. It returns a non-empty note while it
            // still has work, and either condition keeps the hold.
            string note = Engine_ClassicLoad.Pump(pending == 0);
            // The caption shows the pending bake count in preference to the load's note. Returning
            // keeps the counter at 0, so the load is pumped again next frame.
            if (note.Length > 0 || pending > 0) { _caption.Text = "classic load: " + (pending > 0 ? $"{pending} bake(s)" : note) + "..."; return; }
            // Reached only on the frame where nothing is pending and Pump returns an empty note.
            // _classicLoaded then keeps this branch from running again.
            Engine_ClassicLoad.End();
            _classicLoaded = true;

            // Census of the drawn meshes: how many shapes repeat and how many
            // are unique.
            var meshCount = new Dictionary<ulong, int>();
            // shapeCount is keyed by a rolling hash of the mesh and all its material overrides,
            // meshCount by the mesh alone. Comparing the two separates nodes that share geometry
            // from nodes that also share materials.
            var shapeCount = new Dictionary<long, int>();
            int drawn = 0, drawnShared = 0;
            foreach (Node node in _region.FindChildren("*", nameof(MeshInstance3D), true, false))
            {
                if (node is not MeshInstance3D instance || instance.Mesh is not { } mesh
                    || !instance.IsVisibleInTree()) continue;
                drawn++;
                // Example: mesh id 10 with no instance override gives 310. A single surface whose
                // override id is 5 then makes 310*31+5 = 9615. A missing override adds 0 but still
                // multiplies by 31, so the surface count shapes the key.
                long key = (long)(mesh.GetInstanceId() * 31 + (instance.MaterialOverride?.GetInstanceId() ?? 0));
                bool preserved = false;
                for (int i = 0; i < mesh.GetSurfaceCount(); i++)
                {
                    key = key * 31 + (long)(instance.GetSurfaceOverrideMaterial(i)?.GetInstanceId() ?? 0);
                    // A node counts as a transfer pair when any of its surfaces has a transfer
                    // override. Every surface is checked, with no early exit.
                    preserved |= Engine_ClassicTransfer.SurfaceOverride(instance, i) != null;
                }
                if (preserved) drawnShared++;
                shapeCount[key] = shapeCount.GetValueOrDefault(key) + 1;
                meshCount[mesh.GetInstanceId()] = meshCount.GetValueOrDefault(mesh.GetInstanceId()) + 1;
            }
            // Second pass over the same nodes: visible meshes carrying model_path meta are grouped
            // by that path, collecting the distinct mesh ids drawn for each.
            var byModel = new Dictionary<string, HashSet<ulong>>();
            foreach (Node node in _region.FindChildren("*", nameof(MeshInstance3D), true, false))
                if (node is MeshInstance3D instance && instance.Mesh is { } mesh
                    && instance.IsVisibleInTree() && instance.HasMeta("model_path"))
                {
                    string modelPath = instance.GetMeta("model_path").AsString();
                    if (!byModel.TryGetValue(modelPath, out HashSet<ulong> ids)) byModel[modelPath] = ids = [];
                    ids.Add(mesh.GetInstanceId());
                }
            // Example: path A drawn through meshes {1, 2} and path B through {3} gives 2 distinct
            // paths, plurals 3 and splitModels 1.
            int plurals = 0, splitModels = 0;
            foreach (var ids in byModel.Values)
            {
                plurals += ids.Count;
                if (ids.Count > 1) splitModels++;
            }
            GD.Print($"[level-viewer] model paths: {byModel.Count} distinct, drawn through {plurals} meshes ({splitModels} paths split across several)");
            int singles = 0, oneUser = 0;
            // singles counts shapes drawn by exactly one node; oneUser counts meshes referenced by
            // exactly one node.
            foreach (int uses in shapeCount.Values) if (uses == 1) singles++;
            foreach (int uses in meshCount.Values) if (uses == 1) oneUser++;
            GD.Print($"[level-viewer] drawn census: {drawn} visible mesh node(s), {shapeCount.Count} distinct shapes " +
                $"({singles} drawn once), {drawnShared} with a transfer pair, {meshCount.Count} meshes ({oneUser} used by one node)");
            // Measure the render time of every sub-viewport, so each pass can
            // be reported at the shot.
            foreach (Node node in GetTree().Root.FindChildren("*", nameof(SubViewport), true, false))
                RenderingServer.ViewportSetMeasureRenderTime(((SubViewport)node).GetViewportRid(), true);

            // Census of what the main camera sees, by shader family and pass
            // count.
            var mainFrustum = _camera.GetFrustum();
            var textured = new SortedDictionary<string, int>();
            foreach (Node node in _region.FindChildren("*", nameof(GeometryInstance3D), true, false))
            {
                // Nodes hidden in the tree, or without render layer bit 1, are left out of the
                // main-view census.
                if (node is not GeometryInstance3D gi || !gi.IsVisibleInTree()
                    || (gi.Layers & 1) == 0) continue;
                // Moving the local AABB into world space yields the axis-aligned box that encloses
                // the transformed box.
                Aabb wbox = gi.GlobalTransform * gi.GetAabb();
                bool vis = true;
                foreach (Plane p in mainFrustum)
                {
                    Vector3 center = wbox.GetCenter(), ext = wbox.Size * 0.5f;
                    // r is the box's half-extent projected onto the plane normal. A centre more
                    // than r on the positive side of any plane puts the whole box outside the
                    // view. Example: half extents (1, 2, 0) and normal (0, 1, 0) give r = 2, so a
                    // centre at distance 3 is culled.
                    float r = Mathf.Abs(p.Normal.X) * ext.X + Mathf.Abs(p.Normal.Y) * ext.Y
                            + Mathf.Abs(p.Normal.Z) * ext.Z;
                    if (p.DistanceTo(center) > r) { vis = false; break; }
                }
                if (!vis) continue;
                // Only MeshInstance3D and MultiMeshInstance3D supply a mesh here; other geometry
                // nodes are skipped.
                Mesh? geom = gi is MeshInstance3D cm ? cm.Mesh
                           : gi is MultiMeshInstance3D cmm ? cmm.Multimesh?.Mesh
                           : null;
                if (geom == null) continue;
                for (int i = 0; i < geom.GetSurfaceCount(); i++)
                {
                    // Material precedence: the instance override first, then the surface override
                    // (MeshInstance3D only), then the mesh's own surface material.
                    Material? mat = gi.MaterialOverride
                                 ?? ((gi as MeshInstance3D)?.GetSurfaceOverrideMaterial(i)
                                 ?? geom.SurfaceGetMaterial(i));
                    int passes = 0;
                    // A null material is counted as family 'none'; a material without xenos_family
                    // meta counts as 'other'.
                    string fam = (mat?.GetMeta("xenos_family", "other") ?? "none").AsString();
                    bool lit = false;
                    // The walk follows NextPass and stops at 32 passes, so even a chain that leads
                    // back into itself ends. A surface counts as lit if any pass carries
                    // xenos_group_variant.
                    for (Material? m = mat; m != null && passes < 32; m = m.NextPass)
                    {
                        passes++;
                        lit |= m.HasMeta("xenos_group_variant");
                    }
                    // Batched nodes get a 'batch:' prefix, so a family F feeds CountKind under 'F
                    // surfaces', 'F passes' and 'F lit surfaces', or the batch: forms of these.
                    string kind = gi is MultiMeshInstance3D ? "batch:" + fam : fam;
                    CountKind(kind + " surfaces", 1, ref textured);
                    CountKind(kind + " passes", passes, ref textured);
                    if (lit) CountKind(kind + " lit surfaces", 1, ref textured);
                }
            }
            // The SortedDictionary prints the census in key order.
            GD.Print("[level-viewer] main-view census: "
                + string.Join(", ", textured.Select(kv => $"{kv.Key} {kv.Value}")));
            GD.Print("[level-viewer] classic casters: "
                + string.Join(", ", Engine_ClassicCasters.Census().Select(kv => $"{kv.Key} {kv.Value}")));
            // Measured from the first held frame to the end of the hold, which begins only after
            // the streaming wait is over.
            GD.Print($"[level-viewer] classic load hold done in {Stopwatch.GetElapsedTime(_classicLoadFrom).TotalSeconds:0.00} s after streaming");
            _caption.Text = "";
        }

        // Restart the temporal filter once the level has had time to retire its
        // creation transients (shader compiles, first-touch geometry): the
        // history seeded then is not what the converged image is.
        if (_framesRendered == 120 && !_historyReset)
        {
            // The reset happens once, at counted frame 120, after the first frames' transients
            // have passed through the filter.
            _historyReset = true;
            Engine_PostFxEffect.ResetHistory();
        }
        // The lab hero is built only on the first counted frame, and only when PELDELIX_LEVEL_HERO
        // is exactly '1' and no hero exists yet.
        if (_framesRendered == 0 && _labHero == null && OS.GetEnvironment("PELDELIX_LEVEL_HERO") == "1" && _region != null)
        {
            // Build composes the parts parsed from PELDELIX_LEVEL_HERO_PARTS and reports how many
            // parts it composited and rejected. The loader callback returns null when the bytes
            // cannot be read, and otherwise whatever TryCreateMesh returns.
            Mesh hero = Engine_MdlComposite.Build(
                ParseHeroPreviewParts(OS.GetEnvironment("PELDELIX_LEVEL_HERO_PARTS")),
                path =>
                {
                    byte[]? data = Engine_BnkMeshLoader.ReadBytes(path);
                    return data == null ? null
                        : Engine_MdlMesh.TryCreateMesh(data, path, out _, out _);
                },
                out int composited, out int rejected);
            // The hero is parented to the viewer itself, not to the region.
            _labHero = new MeshInstance3D { Name = "LabHero", Mesh = hero };
            AddChild(_labHero);
            // The hero stands 1.2 m below the focal target. Its position is set after AddChild,
            // once the node is in the tree and its global transform can be resolved.
            _labHero.GlobalPosition = _target + new Vector3(0f, -1.2f, 0f);
            Transform3D labRegion = _region.GlobalTransform;
            // LightEntityAt receives the position in the region's local space, found by inverting
            // the region's global transform.
            Vector3 labLocal = labRegion.AffineInverse() * _labHero.GlobalPosition;
            Engine_LevelBakedLighting.LightEntityAt(_labHero, labLocal, Engine_SkyEnvironmentNode.Current?.Lighting);
            // Surfaces that have an override material after lighting are counted as transfer
            // overrides. A null hero gives zero surfaces.
            int transfers = 0;
            for (int s = 0; s < (hero?.GetSurfaceCount() ?? 0); s++)
                if (_labHero.GetSurfaceOverrideMaterial(s) != null) transfers++;
            // The first four PRT constants are printed only when surface 0's override is a
            // ShaderMaterial holding an array parameter.
            if (_labHero.GetSurfaceOverrideMaterial(0) is ShaderMaterial labMaterial
                && labMaterial.GetShaderParameter("vs_g_PRTConstants").Obj is Godot.Collections.Array labCoeffs)
                GD.Print($"[level-viewer] lab hero prt[0..3]: " +
                         $"{string.Join(" ", labCoeffs.Take(4))} probe {_labHero.GetMeta(Engine_LevelBakedLighting.ProbeMetaName)}");
            GD.Print($"[level-viewer] lab hero: parts {composited}/{composited + rejected}, surfaces {hero?.GetSurfaceCount()}, " +
                $"probe {_labHero.HasMeta(Engine_LevelBakedLighting.ProbeMetaName)}, transfer overrides {transfers}");
        }

        // Repaint named nodes with a flat colour, for locating what a shot
        // contains. PELDELIX_LEVEL_PAINT is a ';'-free comma list of node names.
        if (_framesRendered == 0)
        {
            // Each comma-separated name is trimmed and used as a FindChildren pattern, so
            // wildcards can match many nodes. The class filter also matches subclasses of
            // GeometryInstance3D.
            foreach (string name in OS.GetEnvironment("PELDELIX_LEVEL_PAINT").Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                // One material per name, shared by every match: opaque red, unshaded, with culling
                // off so back faces show too.
                var material = new StandardMaterial3D
                {
                    AlbedoColor = new Color(1, 0, 0, 1),
                    ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                    CullMode = BaseMaterial3D.CullModeEnum.Disabled,
                };
                int count = 0;
                foreach (Node node in GetTree().Root.FindChildren(name.Trim(), "GeometryInstance3D", true, false))
                {
                    ((GeometryInstance3D)node).MaterialOverride = material;
                    count++;
                }
                GD.Print($"[level-viewer] painted {count} node(s) named '{name.Trim()}'");
            }
        }

        if (_framesRendered == 0)
        {
            // PELDELIX_LEVEL_HIDE uses the same comma list but no class filter. Only Node3D
            // matches are hidden and counted.
            foreach (string name in OS.GetEnvironment("PELDELIX_LEVEL_HIDE").Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                int count = 0;
                foreach (Node node in GetTree().Root.FindChildren(name.Trim(), "", true, false))
                    if (node is Node3D spatial)
                    {
                        // Details print for the first six hidden nodes per name, and the MultiMesh
                        // dump for the first two, which keeps the log short.
                        if (count < 6)
                        {
                            Mesh? mesh = spatial is MeshInstance3D m ? m.Mesh : (spatial as MultiMeshInstance3D)?.Multimesh?.Mesh;
                            // The family comes from the classic family meta on surface 0's
                            // ShaderMaterial; otherwise it prints as '-'.
                            string family = mesh is { } previewMesh && previewMesh.GetSurfaceCount() > 0
                                && previewMesh.SurfaceGetMaterial(0) is ShaderMaterial surfaceMaterial
                                && surfaceMaterial.HasMeta(Engine_ClassicMaterial.FamilyMetaName)
                                ? surfaceMaterial.GetMeta(Engine_ClassicMaterial.FamilyMetaName).AsString()
                                : "-";
                            GD.Print($"[level-viewer] hiding {spatial.Name} ({spatial.GetClass()}) at {spatial.GlobalPosition} transfer={mesh?.HasMeta(Engine_MdlTransfer.DescriptorMeta)} probe={spatial.HasMeta(Engine_LevelBakedLighting.ProbeMetaName)} family={family}");
                        }
                        if (count < 2 && spatial is MultiMeshInstance3D multi)
                            GD.Print($"[level-viewer] multimesh {multi.Name}: visible {multi.IsVisibleInTree()} count {multi.Multimesh?.InstanceCount} visibleCount {multi.Multimesh?.VisibleInstanceCount} range {multi.VisibilityRangeBegin}..{multi.VisibilityRangeEnd} layers 0x{multi.Layers:X} aabb {multi.Multimesh?.GetAabb()} custom {multi.Multimesh?.UseCustomData} colors {multi.Multimesh?.UseColors} first {(multi.Multimesh?.InstanceCount > 0 ? multi.Multimesh.GetInstanceTransform(0).Origin.ToString() : "-")} override {multi.MaterialOverride?.GetClass()}:{(multi.MaterialOverride as ShaderMaterial)?.Shader?.ResourcePath} surface0 {(multi.Multimesh?.Mesh?.SurfaceGetMaterial(0) as ShaderMaterial)?.Shader?.Code.Split('\n')[2]}");
                        // Hiding comes after the prints, so the reported visibility is the state
                        // before the node was hidden.
                        spatial.Visible = false;
                        count++;
                    }
                GD.Print($"[level-viewer] hid {count} node(s) named '{name.Trim()}'");
            }
        }

        // Set a shader parameter on every ShaderMaterial of the named nodes,
        // including through material chains. Value forms: 1, 1.2, 1.2,3.4,5.6,
        // 7.8 (vector2/3/4), 1u (uint).
        if (_framesRendered == 0)
        {
            // Rules are separated by ';' and written target:uniform=value. A rule is skipped when
            // its colon is missing or first, or when '=' does not come after the colon. Example:
            // 'Rock*:gain=0.5,1' sets Vector2(0.5, 1), and 'Rock*:mode=3u' sets a uint 3.
            foreach (string rule in OS.GetEnvironment("PELDELIX_LEVEL_UNIFORM").Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = rule.IndexOf(':');
                int equals = rule.IndexOf('=');
                if (colon <= 0 || equals <= colon) continue;
                string target = rule[..colon].Trim();
                string uniform = rule[(colon + 1)..equals].Trim();
                string literal = rule[(equals + 1)..].Trim();
                bool unsigned = literal.EndsWith('u');
                // Numbers parse with the invariant culture, so '.' is always the decimal point. A
                // trailing 'u' keeps only the first number, as a uint. Four or more numbers build
                // a Vector4 from the first four.
                float[] numbers = literal.TrimEnd('u').Split(',')
                    .Select(t => float.Parse(t.Trim(), System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                Variant value = unsigned ? (uint)numbers[0]
                    : numbers.Length switch { 1 => numbers[0], 2 => new Vector2(numbers[0], numbers[1]),
                        3 => new Vector3(numbers[0], numbers[1], numbers[2]), _ => new Vector4(numbers[0], numbers[1], numbers[2], numbers[3]) };
                int set = 0;
                // unique covers every match of one rule, so a material shared by many meshes is
                // set and counted once.
                var unique = new HashSet<ulong>();
                foreach (Node hit in GetTree().Root.FindChildren(target, "", true, false))
                {
                    // Descendant MeshInstance3D nodes, plus the match itself when it is one.
                    var nodes = hit.FindChildren("*", "MeshInstance3D", true, false).OfType<MeshInstance3D>()
                        .Concat(hit is MeshInstance3D mi ? [mi] : []);
                    // For each surface, GetActiveMaterial gives the material in effect, and every
                    // ShaderMaterial along its NextPass chain is set.
                    foreach (MeshInstance3D mesh in nodes)
                    for (int s = mesh.Mesh?.GetSurfaceCount() ?? 0, i = 0; i < s; i++)
                        for (Material? m = mesh.GetActiveMaterial(i); m != null; m = m.NextPass)
                            if (m is ShaderMaterial sm && unique.Add(sm.GetInstanceId()))
                            {
                                sm.SetShaderParameter(uniform, value);
                                set++;
                            }
                }
                GD.Print($"[level-viewer] uniform '{uniform}' = ({string.Join(", ", numbers)}) on {set} material(s) under '{target}'");
            }
        }

        // Drop every material pass beyond the first `k` on the named nodes'
        // surfaces (PELDELIX_LEVEL_LAYERS="target:k;..."), isolating what each
        // layer of a chain contributes.
        if (_framesRendered == 0)
        {
            foreach (string rule in OS.GetEnvironment("PELDELIX_LEVEL_LAYERS").Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = rule.IndexOf(':');
                // Rules are target:k with k of at least 1; anything else is skipped.
                if (colon <= 0 || !int.TryParse(rule[(colon + 1)..].Trim(), out int keep) || keep < 1) continue;
                string target = rule[..colon].Trim();
                int cut = 0;
                foreach (Node hit in GetTree().Root.FindChildren(target, "", true, false))
                {
                    var nodes = hit.FindChildren("*", "MeshInstance3D", true, false).OfType<MeshInstance3D>();
                    foreach (MeshInstance3D mesh in nodes)
                        for (int s = mesh.Mesh?.GetSurfaceCount() ?? 0, i = 0; i < s; i++)
                        {
                            Material? m = mesh.GetActiveMaterial(i);
                            // depth counts the passes walked, and at depth k the onward link is
                            // cut. Example: k = 2 on chain A→B→C sets B.NextPass to null, leaving
                            // A→B and counting one cut. A chain of k passes or fewer is left as it
                            // is.
                            for (int depth = 1; m != null; m = m.NextPass, depth++)
                                if (depth == keep && m.NextPass != null)
                                {
                                    // Materials are shared resources, so any other node drawing
                                    // the same material also loses the dropped passes.
                                    m.NextPass = null;
                                    cut++;
                                }
                        }
                }
                GD.Print($"[level-viewer] kept {keep} layer(s) on {cut} chain(s) under '{target}'");
            }
        }

        if (_framesRendered == 0)
        {
            // Times three per-node getters over nodes whose exact class is MeshInstance3D or
            // MultiMeshInstance3D, and reports microseconds per node.
            if (OS.GetEnvironment("PELDELIX_LEVEL_BENCH_AABB").Length > 0)
            {
                var instances = GetTree().Root.FindChildren("*", nameof(GeometryInstance3D), true, false)
                    .OfType<GeometryInstance3D>().ToList();
                foreach (string type in new[] { "MeshInstance3D", "MultiMeshInstance3D" })
                {
                    var of = instances.Where(n => n.GetClass() == type).ToList();
                    if (of.Count == 0) continue;
                    var watch = Stopwatch.StartNew();
                    Aabb merged = new();
                    foreach (var n in of) merged = merged.Merge(n.GetAabb());
                    // Elapsed milliseconds × 1000 ÷ node count: 2 ms over 4000 nodes prints 0.50
                    // us.
                    double aabbUs = watch.Elapsed.TotalMilliseconds * 1000 / of.Count;
                    watch.Restart();
                    Transform3D xformSum = Transform3D.Identity;
                    // Each loop's result goes into the printed line, so every timed loop has
                    // visible output.
                    foreach (var n in of) xformSum = n.GlobalTransform;
                    double xformUs = watch.Elapsed.TotalMilliseconds * 1000 / of.Count;
                    watch.Restart();
                    bool inTreeSum = true;
                    foreach (var n in of) inTreeSum &= n.IsInsideTree();
                    double treeUs = watch.Elapsed.TotalMilliseconds * 1000 / of.Count;
                    GD.Print($"[level-viewer] bench {type} x{of.Count}: GetAabb {aabbUs:0.00} us, GlobalTransform {xformUs:0.00} us, IsInsideTree {treeUs:0.00} us ({merged.Size.X:0}, {xformSum.Origin.X:0}, {inTreeSum})");
                }
            }

            // Geometry at a point ahead of the camera (or PELDELIX_LEVEL_AT): the
            // bounds of the water surfaces, and for terrain and props within
            // 4 m of it the nearest vertex in the horizontal plane.
            if (OS.GetEnvironment("PELDELIX_LEVEL_HEIGHTS").Length > 0)
            {
                // Without PELDELIX_LEVEL_AT, the point lies on the camera's forward axis at one
                // length of that axis from the camera, which is 1 m for an unscaled basis.
                Vector3 origin = _camera.GlobalPosition;
                Vector3 look = -_camera.GlobalBasis.Z;
                Vector3 target = origin + look * origin.DistanceTo(origin + look);
                if (OS.GetEnvironment("PELDELIX_LEVEL_AT") is { Length: > 0 } at)
                {
                    // PELDELIX_LEVEL_AT is 'x,y,z' in world units, parsed with the invariant
                    // culture.
                    float[] f = at.Split(',').Select(t => float.Parse(t, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                    target = new Vector3(f[0], f[1], f[2]);
                }
                foreach (string group in new[] { "Water", "VistaOcean" })
                {
                    foreach (Node nodes in GetTree().Root.FindChildren(group, "", true, false))
                    {
                        // Group names are node name patterns, not Godot groups. Candidates are the
                        // match's GeometryInstance3D descendants plus the match itself. The second
                        // OfType drops the null appended when the match is not geometry.
                        var cand = nodes.FindChildren("*", nameof(GeometryInstance3D), true, false).OfType<GeometryInstance3D>().Append(nodes as GeometryInstance3D).OfType<GeometryInstance3D>();
                        foreach (GeometryInstance3D node in cand)
                        {
                            Aabb bb = node.GlobalTransform * node.GetAabb();
                            // 'over' checks only the X/Z extent of the world box; the box's height
                            // is printed, not compared.
                            bool over = target.X >= bb.Position.X && target.X <= bb.End.X
                                && target.Z >= bb.Position.Z && target.Z <= bb.End.Z;
                            GD.Print($"[level-viewer] heights: {group}/{node.Name} y {bb.Position.Y:0.00}..{bb.End.Y:0.00} x {bb.Position.X:0}..{bb.End.X:0} z {bb.Position.Z:0}..{bb.End.Z:0}{(over ? "  OVER THE POINT" : "")} visible={node.IsVisibleInTree()}");
                        }
                    }
                }
                // For terrain and props, only ArrayMesh nodes whose world box, widened by 4 m on X
                // and Z, covers the point are searched, and only the vertices of surface 0.
                foreach (string group in new[] { "Terrain", "Props" })
                {
                    float best = float.MaxValue;
                    Vector3 answer = default;
                    int used = 0;
                    foreach (Node nodes in GetTree().Root.FindChildren(group, "", true, false))
                        foreach (MeshInstance3D mi in nodes.FindChildren("*", nameof(MeshInstance3D), true, false).OfType<MeshInstance3D>())
                        {
                            if (mi.Mesh is not ArrayMesh array || array.GetSurfaceCount() == 0) continue;
                            Aabb bb = mi.GlobalTransform * mi.GetAabb();
                            if (target.X < bb.Position.X - 4 || target.X > bb.End.X + 4
                                || target.Z < bb.Position.Z - 4 || target.Z > bb.End.Z + 4) continue;
                            used++;
                            foreach (Vector3 v in (Vector3[])array.SurfaceGetArrays(0)[(int)Mesh.ArrayType.Vertex])
                            {
                                Vector3 w = mi.GlobalTransform * v;
                                // Distance is horizontal only. Squared lengths are compared, and
                                // the square root is taken once for printing. Example: a vertex 3
                                // m off in X and 4 m in Z scores 25 and prints 5.0 m.
                                Vector2 d = new(w.X - target.X, w.Z - target.Z);
                                float dists = d.LengthSquared();
                                if (dists < best) { best = dists; answer = w; }
                            }
                        }
                    GD.Print($"[level-viewer] heights at {target}: {group}: {(used == 0 ? "no mesh over the point" : $"nearest vertex {answer} ({Mathf.Sqrt(best):0.0} m away, {used} mesh(es))")}");
                }
            }

            if (OS.GetEnvironment("PELDELIX_LEVEL_TEXFLAGS").Length > 0)
            {
                // The first texture of every material, counted by its top flag
                // bits, listing the translucent ones.
                var seen = new HashSet<string>();
                // seen dedups by texture name, so each first texture is parsed once however many
                // materials list it. Only mesh surface materials are examined, not overrides.
                var byFlags = new Dictionary<int, int>();
                var translucent = new List<string>();
                foreach (Node node in GetTree().Root.FindChildren("*", nameof(GeometryInstance3D), true, false))
                {
                    Mesh? mesh = node is MeshInstance3D mi ? mi.Mesh
                               : node is MultiMeshInstance3D mm ? mm.Multimesh?.Mesh : null;
                    for (int s = 0; s < (mesh?.GetSurfaceCount() ?? 0); s++)
                    {
                        var mat = mesh!.SurfaceGetMaterial(s);
                        if (mat == null || !mat.HasMeta("mdl_texture_names")) continue;
                        var names = mat.GetMeta("mdl_texture_names").AsStringArray();
                        if (names.Length == 0 || names[0].Length == 0 || !seen.Add(names[0])) continue;
                        byte[]? file = Engine_BnkMeshLoader.ReadBytes(names[0]);
                        if (file == null || !TexHeader.TryParse(file, out TexHeader th, out _)) continue;
                        // The mask keeps bits 5–7, so flags 0xA3 fall under key 0xA0. Because bit
                        // 7 is set, that texture is also listed as translucent, up to 40 entries.
                        int key = th.Flags & 0xE0;
                        byFlags[key] = byFlags.GetValueOrDefault(key) + 1;
                        if ((th.Flags & 128) != 0 && translucent.Count < 40)
                            translucent.Add($"{names[0]} (0x{th.Flags:X}, fmt {th.PixelFormat})");
                    }
                }
                GD.Print($"[level-viewer] texflags over {seen.Count} diffuse textures: " +
                    $"{string.Join(", ", byFlags.OrderBy(p => p.Key).Select(p => $"0x{p.Key:X2}={p.Value}"))}");
                foreach (string line in translucent) GD.Print("[level-viewer] translucent: " + line);
            }

            if (OS.GetEnvironment("PELDELIX_LEVEL_UNBOUND").Length > 0)
            {
                // unbound, visited and kinds are handed by ref to ScanMaterial. visited.Count is
                // what the report prints as the number of materials checked.
                var unbound = new Dictionary<string, HashSet<string>>();
                var visited = new HashSet<ulong>();
                var kinds = new Dictionary<string, List<string>>();
                foreach (Node node in GetTree().Root.FindChildren("*", nameof(GeometryInstance3D), true, false))
                {
                    ScanMaterial(((GeometryInstance3D)node).MaterialOverride, ref visited, ref unbound, ref kinds);
                    // A MeshInstance3D is scanned through GetActiveMaterial, a MultiMesh through
                    // its mesh's own surface materials.
                    if (node is MeshInstance3D instance && instance.Mesh is { } mesh)
                        for (int i = 0; i < mesh.GetSurfaceCount(); i++)
                            ScanMaterial(instance.GetActiveMaterial(i), ref visited, ref unbound, ref kinds);
                    else if (node is MultiMeshInstance3D multi && multi.Multimesh?.Mesh is { } multiMesh)
                        for (int i = 0; i < multiMesh.GetSurfaceCount(); i++)
                            ScanMaterial(multiMesh.SurfaceGetMaterial(i), ref visited, ref unbound, ref kinds);
                }
                foreach (KeyValuePair<string, HashSet<string>> found in unbound.OrderBy(p => p.Key))
                    GD.Print($"[level-viewer] unbound {found.Key}: {found.Value.Count} shader pair(s), e.g. {string.Join(" | ", found.Value.Take(4))}");
                GD.Print($"[level-viewer] unbound report: {visited.Count} materials checked");

                // kinds starts afresh, so the census below holds only what WalkKinds adds for
                // visible nodes.
                kinds = new Dictionary<string, List<string>>();
                foreach (GeometryInstance3D node in GetTree().Root.FindChildren("*", nameof(GeometryInstance3D), true, false))
                {
                    if (!node.IsVisibleInTree()) continue;
                    if (node is MeshInstance3D perNode && perNode.Mesh is { } perMesh)
                    {
                        for (int i = 0; i < perMesh.GetSurfaceCount(); i++)
                        {
                            // Surfaces whose ShaderKey is 'classic' are left out, so the census
                            // lists only the other kinds.
                            string kind = ShaderKey(perNode.GetActiveMaterial(i));
                            if (kind != "classic")
                                WalkKinds(kind, node, $"{perMesh.ResourceName} s{i}", ref kinds);
                        }
                        continue;
                    }
                    if (node is MultiMeshInstance3D batch && batch.Multimesh?.Mesh is { } batchMesh)
                    {
                        // A MultiMesh is listed with its visible instance count.
                        for (int i = 0; i < batchMesh.GetSurfaceCount(); i++)
                        {
                            string kind = ShaderKey(batch.MaterialOverride ?? batchMesh.SurfaceGetMaterial(i));
                            if (kind != "classic")
                                WalkKinds(kind, node, $"{batchMesh.ResourceName} s{i} x{batch.Multimesh.VisibleInstanceCount}", ref kinds);
                        }
                        continue;
                    }
                    // A MeshInstance3D or MultiMeshInstance3D without a mesh reaches this point
                    // and is skipped. Any other geometry class is keyed by its class name and its
                    // override's shader key.
                    if (node is MeshInstance3D || node is MultiMeshInstance3D) continue;
                    WalkKinds($"{node.GetClass()} {ShaderKey(node.MaterialOverride)}", node, "", ref kinds);
                }
                foreach (KeyValuePair<string, List<string>> found in kinds.OrderByDescending(p => p.Value.Count))
                    GD.Print($"[level-viewer] census {found.Key}: {found.Value.Count}, e.g. {string.Join(" | ", found.Value.Take(6))}");
            }

            if (OS.GetEnvironment("PELDELIX_LEVEL_EMBED_REPORT").Length > 0 && _region != null)
            {
                // Runtime resources the region holds, by class and approximate
                // size.
                (var seen, var count, var bytes) = (new HashSet<ulong>(), new Dictionary<string, int>(), new Dictionary<string, long>());
                // Account records each resource once, by instance id. ShaderMaterials, and
                // textures that are not an ImageTexture with an image, are neither counted nor
                // sized.
                void Account(Resource? resource)
                {
                    if (resource == null || !seen.Add(resource.GetInstanceId())) return;
                    switch (resource)
                    {
                        case ShaderMaterial:
                            break;
                        // An ImageTexture's size is the byte length of its image data.
                        case ImageTexture itx when itx.GetImage() is { } im: Tally("ImageTexture", im.GetData().Length); break;
                        case Texture2D:
                            break;
                        // An ArrayMesh's size counts only packed float32 and int32 arrays, at 4
                        // bytes per element; other array types add 0.
                        case ArrayMesh am:
                            long meshBytes = 0;
                            for (int s = 0; s < am.GetSurfaceCount(); s++)
                                foreach (Variant entry in am.SurfaceGetArrays(s))
                                    meshBytes += entry.VariantType == Variant.Type.PackedFloat32Array ? ((float[])entry).Length * 4L
                                        : entry.VariantType == Variant.Type.PackedInt32Array ? ((int[])entry).Length * 4L
                                        : 0;
                            Tally("ArrayMesh", meshBytes);
                            break;
                        default:
                            // Other classes are tallied with size -1, which Tally clamps to 0, so
                            // they appear with a count and no bytes.
                            Tally(resource.GetClass(), -1);
                            break;
                    }
                }
                void Tally(string kind, long size)
                {
                    count[kind] = count.GetValueOrDefault(kind) + 1;
                    bytes[kind] = bytes.GetValueOrDefault(kind) + Math.Max(0, size);
                }
                foreach (Node node in _region.FindChildren("*", nameof(GeometryInstance3D), true, false))
                {
                    var instance = (GeometryInstance3D)node;
                    Account(instance.MaterialOverride);
                    Account(instance.MaterialOverlay);
                    if (instance is MeshInstance3D meshInstance)
                    {
                        Account(meshInstance.Mesh);
                        for (int i = 0; i < meshInstance.GetSurfaceOverrideMaterialCount(); i++)
                            Account(meshInstance.GetSurfaceOverrideMaterial(i));
                    }
                    else if (instance is MultiMeshInstance3D multi && multi.Multimesh is { } multiMesh)
                    {
                        // MultiMesh nodes are tallied per node at 64 bytes per instance, without
                        // the seen check.
                        Tally("MultiMesh", multiMesh.InstanceCount * 64L); // per instance, roughly
                        Account(multiMesh.Mesh);
                    }
                }
                foreach (KeyValuePair<string, long> found in bytes.OrderByDescending(p => p.Value))
                    GD.Print($"[level-viewer] embed report: {found.Key} x{count[found.Key]} ~{found.Value / 1.048576e6:0.0} MB");
            }

            // PELDELIX_CLASSIC_THEME_TOD is given in hours, and Build receives the fraction of the
            // day: 13.5 h becomes 0.5625. This step runs only while the classic material path is
            // active.
            if (float.TryParse(OS.GetEnvironment("PELDELIX_CLASSIC_THEME_TOD"), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float classicTod)
                && Engine_ClassicMaterial.Active)
            {
                // The lighting source is the first WorldEnvironment in the tree that is an
                // Engine_SkyEnvironmentNode.
                var lighting = GetTree().Root.FindChildren("*", nameof(WorldEnvironment), true, false)
                    .OfType<Engine_SkyEnvironmentNode>().FirstOrDefault();
                // Build fills a 148-float frame and a 20-float light image. Row(o) prints the
                // three values that start at offset o.
                float[] themeFrame = new float[148];
                string Row(int o) => $"({themeFrame[o]:0.###}, {themeFrame[o + 1]:0.###}, {themeFrame[o + 2]:0.###})";
                var image = new float[20];
                if (lighting != null
                    && Engine_ClassicEditorFrame.Build(lighting.LightingGdbs, classicTod / 24f, themeFrame, image))
                {
                    // On success, the built frame and light image are assigned as replay data, and
                    // the placed lights are bound to this region.
                    Engine_ClassicFeed.Replay = themeFrame;
                    Engine_ClassicLights.Replay = image;
                    Engine_ClassicPlacedLights.Level = _region;
                    GD.Print($"[level-viewer] classic frame from the level's themes at {classicTod:0.0}h: "
                        + $"ambient {Row(0)} travel {Row(4)} lightmap factor {Row(8)} darkening {Row(12)} sun {Row(132)} sun-twin dir {Row(136)} close fog {Row(32)} ranges {Row(28)} "
                        + $"light0 colour ({image[4]:0.###}, {image[5]:0.###}, {image[6]:0.###}) x {image[7]:0.###}");
                }
                else GD.Print("[level-viewer] classic theme frame: no environment node or no themes");
            }

            // PELDELIX_CLASSIC_EVAL names a JSON file holding 'tod', a 'frame' array of at least
            // 148 numbers, and an optional 'theme' array. The built frame is compared row by row
            // against 'frame'.
            string evalPath = OS.GetEnvironment("PELDELIX_CLASSIC_EVAL");
            if (evalPath.Length > 0)
            {
                using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(evalPath));
                // This tod is passed to Build as stored in the file, without the division by 24
                // applied to PELDELIX_CLASSIC_THEME_TOD.
                float tod = (float)doc.RootElement.GetProperty("tod").GetDouble();
                float[] iso = doc.RootElement.GetProperty("frame").EnumerateArray()
                    .Select(e => (float)e.GetDouble()).ToArray();
                var lighting = GetTree().Root.FindChildren("*", nameof(WorldEnvironment), true, false)
                    .OfType<Engine_SkyEnvironmentNode>().FirstOrDefault();
                var key = new float[148];
                var khz = new float[20];
                if (lighting == null || !Engine_ClassicEditorFrame.Build(lighting.LightingGdbs, tod, key, khz))
                    GD.Print("[level-viewer] classic eval: no environment node or no themes");
                else
                {
                    string[] names = ["ambient", "travel(G)", "lightmap", "darkening",
                        "atm rayleigh", "atm mie", "atm sun", "atm ranges", "atm close fog"];
                    // 37 rows of four floats cover the 148-float frame. Rows 0–8 are named, rows
                    // 9–32 print as theme 0–23, and rows 33–36 have their own labels.
                    for (int row = 0; row < 37; row++)
                    {
                        int o = row * 4;
                        string log = row < 9 ? names[row]
                            : row >= 33 ? row switch { 33 => "sun colour", 34 => "sun travel",
                                35 => "shadow/int/452/mist", _ => "wind" }
                            : $"theme {row - 9}";
                        float diff = 0;
                        // A row is marked DIFF when any of its four components differs by more
                        // than 0.001.
                        for (int c = 0; c < 4; c++) diff = MathF.Max(diff, MathF.Abs(key[o + c] - iso[o + c]));
                        GD.Print($"[level-viewer] classic eval {(diff > 1e-3f ? "DIFF" : " ok ")} [{o,3}] {log,-20} " +
                            $"ours ({key[o]:0.####}, {key[o + 1]:0.####}, {key[o + 2]:0.####}, {key[o + 3]:0.####})  " +
                            $"live ({iso[o]:0.####}, {iso[o + 1]:0.####}, {iso[o + 2]:0.####}, {iso[o + 3]:0.####})");
                    }
                    if (doc.RootElement.TryGetProperty("theme", out System.Text.Json.JsonElement theme))
                    {
                        float[] mat = theme.EnumerateArray().Select(e => (float)e.GetDouble()).ToArray();
                        var ours = Engine_ClassicEditorFrame.Theme;
                        int matched = 0;
                        foreach (Engine_ClassicThemeParams.Param param in Engine_ClassicThemeParams.All)
                        {
                            // Each theme parameter takes four floats per index. The tolerance is
                            // 0.001, scaled by the live first component when its magnitude exceeds
                            // 1, so a live value of 50 allows 0.05.
                            int o = param.Index * 4;
                            float diff = 0;
                            for (int c = 0; c < 4; c++) diff = MathF.Max(diff, MathF.Abs(ours[o + c] - mat[o + c]));
                            if (diff <= 1e-3f * MathF.Max(1f, MathF.Abs(mat[o]))) { matched++; continue; }
                            GD.Print($"[level-viewer] classic eval theme DIFF {param.Index,3} {param.Name,-40} " +
                                $"ours ({ours[o]:0.####}, {ours[o + 1]:0.####}, {ours[o + 2]:0.####}, {ours[o + 3]:0.####})  " +
                                $"live ({mat[o]:0.####}, {mat[o + 1]:0.####}, {mat[o + 2]:0.####}, {mat[o + 3]:0.####})");
                        }
                        GD.Print($"[level-viewer] classic eval theme: {matched}/{194} parameters match");
                    }
                }
            }
            // PELDELIX_LEVEL_PS_REGS="27,28": prints those pixel-shader constant
            // registers of the frame.
            foreach (string r in OS.GetEnvironment("PELDELIX_LEVEL_PS_REGS").Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                // Register numbers go through int.Parse, so an entry that is not a number throws.
                int reg = int.Parse(r.Trim());
                // ReadFrame is asked for one register starting at reg, and its first four values
                // are printed.
                float[] value = Engine_ClassicConstants.ReadFrame(true, reg, 1);
                GD.Print($"[level-viewer] ps c{reg} = ({value[0]}, {value[1]}, {value[2]}, {value[3]})");
            }
            // The same variable also turns on the sky overlay and atmosphere texture samples
            // below.
            if (OS.GetEnvironment("PELDELIX_LEVEL_PS_REGS").Length > 0)
            {
                // The sky overlay texture's mean colour and alpha range,
                // sampled every fourth pixel.
                if (Engine_ClassicSkyDome.Instance?.MaterialOverride is ShaderMaterial sky
                    && sky.GetShaderParameter("ps_g_SkyOverlayTexture0").Obj is Texture2D overlay
                    && overlay.GetImage() is { } image)
                {
                    // Compressed images are decompressed first, because GetPixel reads
                    // uncompressed data.
                    if (image.IsCompressed()) image.Decompress();
                    double r = 0, g = 0, b = 0, a = 0; int n = 0;
                    // amin starts at 1 and amax at 0, so the first sample sets both.
                    double amax = 0, amin = 1;
                    for (int y = 0; y < image.GetHeight(); y += 4)
                        for (int x = 0; x < image.GetWidth(); x += 4)
                        {
                            Color c = image.GetPixel(x, y);
                            r += c.R; g += c.G; b += c.B; a += c.A; n++;
                            amin = Math.Min(amin, c.A); amax = Math.Max(amax, c.A);
                        }
                    GD.Print($"[level-viewer] sky overlay {((Resource)overlay).ResourcePath} {image.GetWidth()}x{image.GetHeight()} {image.GetFormat()} mean rgba ({r / n:0.000}, {g / n:0.000}, {b / n:0.000}, {a / n:0.000}) alpha [{amin:0.000}, {amax:0.000}] blend {sky.GetShaderParameter("ps_g_SkyOverlayTextureBlend")}");
                }
                // Samples of the atmosphere's two lookup textures.
                Image extinction = Engine_ClassicAtmosphere.ExtinctionTexture.GetImage();
                Image inscattering = Engine_ClassicAtmosphere.InScatteringTexture.GetImage();
                var ext = new System.Text.StringBuilder("[level-viewer] extinction:");
                // Extinction is sampled at these x positions along row 0, and inscattering at the
                // z positions below.
                foreach (int x in new[] { 0, 1, 2, 4, 8, 16, 32, 64, 128, 255 })
                {
                    Color c = extinction.GetPixel(x, 0);
                    ext.Append($" [{x}]=({c.R:0.000},{c.G:0.000},{c.B:0.000})");
                }
                GD.Print(ext.ToString());
                var ins = new System.Text.StringBuilder("[level-viewer] inscattering:");
                foreach (int z in new[] { 0, 8, 16, 32, 48, 63 })
                {
                    Color c = inscattering.GetPixel(z, 0);
                    ins.Append($" [{z}]=({c.R:0.000},{c.G:0.000},{c.B:0.000})");
                }
                GD.Print(ins + $" rebuilds {Engine_ClassicAtmosphere.Rebuilds}");
            }

            // Runs after all the environment-driven edits above, still within the first counted
            // frame.
            LabApply();
        }
        // Main-viewport timing starts on the first counted frame. Sums begin 240 frames before the
        // shot, so the averages cover the last 240 warm-up frames, the shot frame included.
        if (_framesRendered == 0) RenderingServer.ViewportSetMeasureRenderTime(GetViewport().GetViewportRid(), true);
        if (_framesRendered >= ShotWarmupFrames - 240)
        {
            Rid vp = GetViewport().GetViewportRid();
            _cpuSum += RenderingServer.ViewportGetMeasuredRenderTimeCpu(vp);
            _gpuSum += RenderingServer.ViewportGetMeasuredRenderTimeGpu(vp);
            _setupSum += RenderingServer.GetFrameSetupTimeCpu();
            _timed++;
        }
        // PELDELIX_LEVEL_PROBE=1: place a white reference sphere at the focal
        // point.
        if (_framesRendered == 0 && OS.GetEnvironment("PELDELIX_LEVEL_PROBE") == "1")
        {
            // A 4×4 white texture gives the probe sphere a neutral albedo, so only the scene's
            // lighting tints it.
            var white = Image.CreateEmpty(4, 4, false, Image.Format.Rgba8);
            white.Fill(Colors.White);
            var material = new ShaderMaterial
            {
                Shader = GD.Load<Shader>("res://src/Engine/material/standard_material.gdshader"),
            };
            material.SetShaderParameter("albedo_tex", ImageTexture.CreateFromImage(white));
            material.SetShaderParameter("has_normal", false);
            // Radius 0.45 and height 0.9 make a full sphere 0.9 m across. It is placed at the
            // focal target once it is in the tree.
            var sphere = new MeshInstance3D
            {
                Mesh = new SphereMesh { Radius = 0.45f, Height = 0.9f },
                MaterialOverride = material,
                GIMode = GeometryInstance3D.GIModeEnum.Dynamic,
                Name = "LightProbeSphere",
            };
            AddChild(sphere);
            sphere.GlobalPosition = _target;
            // The sphere's own lightmap term is zeroed.
            sphere.SetInstanceShaderParameter("lightmap_colour", new Vector4(0, 0, 0, 0));
        }

        // Progress prints every 30 counted frames, once the classic load has finished or been
        // forced through.
        if (_classicLoaded && _framesRendered % 30 == 0)
            GD.Print($"[level-viewer] frame {_framesRendered}: {Engine.GetFramesPerSecond():0} fps, process {Performance.GetMonitor(Performance.Monitor.TimeProcess) * 1000:0.0} ms");
        // The counter advances here, after every first-frame step. Frames below ShotWarmupFrames
        // stop at this point; the frame that reaches it goes on to the final reports and
        // WriteShot.
        if (++_framesRendered < ShotWarmupFrames) return;
        // Final reports for the shot frame: environment state, classic frame phases, averaged
        // viewport timings and per-pass render info.
        Godot.Environment? environment = Engine_SkyEnvironmentNode.Current?.Environment;
        GD.Print(environment == null ? "[level-viewer] no sky environment node is current"
            : $"[level-viewer] environment: modern={Engine_LightingFrame.ModernModel} " +
              $"sdfgi={environment.SdfgiEnabled} cascades={environment.SdfgiCascades} cell={environment.SdfgiMinCellSize:0.##} " +
              $"ambient={environment.AmbientLightSource} colour=({environment.AmbientLightColor.R:0.###},{environment.AmbientLightColor.G:0.###},{environment.AmbientLightColor.B:0.###}) energy={environment.AmbientLightEnergy:0.###} " +
              $"interior={Engine_LightingFrame.CurrentInterior}");
        // Only phases whose key starts with 'classic' and whose value is a string-keyed dictionary
        // are printed. That dictionary must hold avgMs, peakMs and allocKB.
        foreach ((string key, object value) in Engine_FramePhases.Report())
            if (key.StartsWith("classic", StringComparison.Ordinal)
                && value is Dictionary<string, object> phase)
                GD.Print($"[level-viewer] phase {key}: avg {phase["avgMs"]} ms peak {phase["peakMs"]} ms alloc {phase["allocKB"]} KB");
        // Math.Max(1, _timed) keeps each average defined when no frame was timed.
        GD.Print($"[level-viewer] viewport render over {_timed} frames: cpu {_cpuSum / Math.Max(1, _timed):0.00} ms " +
            $"gpu {_gpuSum / Math.Max(1, _timed):0.00} ms, frame setup {_setupSum / Math.Max(1, _timed):0.00} ms, " +
            $"fps {Engine.GetFramesPerSecond():0}");
        GD.Print($"[level-viewer] primitives in frame: {Performance.GetMonitor(Performance.Monitor.RenderTotalPrimitivesInFrame):0}, " +
            $"objects {Performance.GetMonitor(Performance.Monitor.RenderTotalObjectsInFrame):0}");
        GD.Print($"[level-viewer] draw calls in frame: {Performance.GetMonitor(Performance.Monitor.RenderTotalDrawCallsInFrame):0}, " +
            $"prop shadow batches {Engine_PropShadow.Batches} ({Engine_PropShadow.SurfacesMerged} surfaces merged), " +
            $"prop proxies {Engine_ShadowProxy.Active}");
        // Only sub-viewports that update every frame are reported. Their render-time measurement
        // was switched on during the first counted frame.
        foreach (Node node in GetTree().Root.FindChildren("*", nameof(SubViewport), true, false))
            if (node is SubViewport viewport && viewport.RenderTargetUpdateMode == SubViewport.UpdateMode.Always)
            {
                Rid port = viewport.GetViewportRid();
                GD.Print($"[level-viewer] pass {viewport.Name}: draw calls {RenderingServer.ViewportGetRenderInfo(port, RenderingServer.ViewportRenderInfoType.Visible, RenderingServer.ViewportRenderInfo.DrawCallsInFrame)}, " +
                    $"objects {RenderingServer.ViewportGetRenderInfo(port, RenderingServer.ViewportRenderInfoType.Visible, RenderingServer.ViewportRenderInfo.ObjectsInFrame)}, " +
                    $"render cpu {RenderingServer.ViewportGetMeasuredRenderTimeCpu(port):0.00} ms");
            }
        Rid mainViewport = GetViewport().GetViewportRid();
        GD.Print($"[level-viewer] pass main: draw calls {RenderingServer.ViewportGetRenderInfo(mainViewport, RenderingServer.ViewportRenderInfoType.Visible, RenderingServer.ViewportRenderInfo.DrawCallsInFrame)}, " +
            $"objects {RenderingServer.ViewportGetRenderInfo(mainViewport, RenderingServer.ViewportRenderInfoType.Visible, RenderingServer.ViewportRenderInfo.ObjectsInFrame)}");
        if (OS.GetEnvironment("PELDELIX_LEVEL_MIRRORED") == "1" && _region != null)
            GD.Print("[level-viewer] mirrored: " + System.Text.Json.JsonSerializer.Serialize(Engine_CasterCensus.Mirrored(_region)));
        // Unlike the main-view census, this one ignores the frustum and render layers and counts
        // every visible classic surface.
        if (OS.GetEnvironment("PELDELIX_LEVEL_CLASSIC_AMB") == "1")
        {
            // Visible classic surfaces counted by shader family, ambient token
            // and whether they are drawn in a batch.
            var census = new Dictionary<string, int>();
            foreach (Node node in GetTree().Root.FindChildren("*", nameof(GeometryInstance3D), true, false))
            {
                if (node is not GeometryInstance3D gi || !gi.IsVisibleInTree()) continue;
                Mesh? geom = gi is MeshInstance3D cm ? cm.Mesh
                           : gi is MultiMeshInstance3D cmm ? cmm.Multimesh?.Mesh
                           : null;
                for (int i = 0; geom != null && i < geom.GetSurfaceCount(); i++)
                {
                    Material? material = gi.MaterialOverride
                                      ?? ((gi as MeshInstance3D)?.GetSurfaceOverrideMaterial(i)
                                      ?? geom.SurfaceGetMaterial(i));
                    if (material is not ShaderMaterial sm || !sm.HasMeta("xenos_pixel_tokens")) continue;
                    // The ambient token is the first space-separated pixel token starting with
                    // 'AMB'; surfaces without one count as AMB0.
                    string ambient = ((string)sm.GetMeta("xenos_pixel_tokens")).Split(' ')
                        .FirstOrDefault(t => t.StartsWith("AMB", StringComparison.Ordinal)) ?? "AMB0";
                    string key = $"{sm.GetMeta("xenos_family", "?").AsString()} {ambient} {(gi is MultiMeshInstance3D ? "batch" : "single")}";
                    census[key] = census.GetValueOrDefault(key) + 1;
                }
            }
            foreach (KeyValuePair<string, int> line in census.OrderByDescending(p => p.Value))
                GD.Print($"[level-viewer] classic ambient: {line.Key} x{line.Value}");
        }
        if (OS.GetEnvironment("PELDELIX_LEVEL_MATERIALS") == "1")
            GD.Print("[level-viewer] materials: " + System.Text.Json.JsonSerializer.Serialize(Engine_CasterCensus.Materials(GetTree().Root)));
        if (OS.GetEnvironment("PELDELIX_LEVEL_CASTERS") == "1")
            GD.Print("[level-viewer] casters: " + System.Text.Json.JsonSerializer.Serialize(Engine_CasterCensus.Describe(GetTree().Root)));
        // The shot is written last, after every report for this frame has been printed.
        WriteShot();
    }
}
