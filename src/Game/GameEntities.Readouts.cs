using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Animations;
using Peldelix.Core;
using Peldelix.Entities;
using Peldelix.Host;
using Peldelix.Level;
using Peldelix.Lighting;
using Peldelix.Models;

namespace Peldelix.Game;

/// <summary>
/// Guest entities — Lara, the hostiles and objects — drawn as meshes
/// driven by the game's own sim.
/// </summary>
public partial class GameEntities : Node3D
{
    // ── the game's own clock versus Godot's ─────────────────────────────────
    // Two clocks beat only when their periods are commensurable by a
    // practically small fraction: 1:1 locks, 1:2 doubles, but 3:5 drifts —
    // one frame showing two adjacent game ticks, the next two showing none.
    // The evidence is the spread of REPEATS: how many frames each new game
    // tick was shown for. Evenly spread is two clocks in fixed step; a
    // smeared, lopsided spread is the beat, and no amount of coherence within
    // any one frame changes it.

    /// <summary>Count and, a few per second, describe the game's clock
    /// against Godot's.</summary>
    void SampleSimClock()
    {
        var tick = HostBridge.SimTick;
        _renderFrames++;
        // Zero marks an unstarted clock, so the first frame only records the baseline tick and
        // counts no repeats.
        if (_simClockStartMsec == 0)
        {
            _simClockStartMsec = Time.GetTicksMsec();
            _simTickLast = tick;
            return;
        }
        if (tick == _simTickLast)
        {
            _framesOnThisState++;
            return;
        }

        // The game advanced since the last frame.
        var skipped = (int)(tick - _simTickLast);
        // A jump from tick 10 to 13 adds 2 unseen ticks. A gap of 1000 or more, or one that wraps
        // negative in the cast, is treated as a reset, not as skipped ticks.
        if (skipped > 1 && skipped < 1000) _simStatesSkipped += skipped - 1;
        _simTickLast = tick;
        _simAdvances++;

        // The +1 counts the frame on which the previous state first appeared; _framesOnThisState
        // holds only the frames after it.
        var repeats = _framesOnThisState + 1;
        _framesOnThisState = 0;
        // Repeats past the last bucket are clamped into it. With four buckets, a state shown 6
        // frames lands in the "4+" bucket.
        _stateRepeats[Mathf.Min(repeats - 1, _stateRepeats.Length - 1)]++;
    }

    /// <summary>How often the guest advanced against how often Godot drew,
    /// and how the drawn frames were spent on the game's own clock.</summary>
    string SimClockReport()
    {
        if (_simClockStartMsec == 0 || _simAdvances == 0)
            return "\n    game tick: the guest has not advanced a tick yet";
        var elapsed = (Time.GetTicksMsec() - _simClockStartMsec) / 1000f;
        // Rates over less than a second of wall time would swing too much to read.
        if (elapsed < 1f) return "\n    game tick: too little wall time to state a rate";

        // The report reads exactly four buckets, with the last being "4+".
        var shown = _stateRepeats[0] + _stateRepeats[1]
            + _stateRepeats[2] + _stateRepeats[3];
        int modal = 0;
        for (int i = 1; i < _stateRepeats.Length; i++)
            if (_stateRepeats[i] > _stateRepeats[modal]) modal = i;
        // In step means the commonest bucket holds at least 95% of shown ticks, truncated. With 30
        // shown, 28 are needed. Ties go to the lower bucket.
        bool inStep = shown != 0 && _stateRepeats[modal] >= (int)(0.95f * shown);

        return $"\n    game tick: the guest advanced {_simAdvances / elapsed:0.#} " +
            $"time(s)/s, Godot drew {_renderFrames / elapsed:0.#} frame(s)/s " +
            $"over {elapsed:0.#}s" +
            $"\n    each game tick was shown for: " +
            $"1 frame x{_stateRepeats[0]}, 2 x{_stateRepeats[1]}, " +
            $"3 x{_stateRepeats[2]}, 4+ x{_stateRepeats[3]}" +
            (inStep
                ? $" — {modal + 1} frame(s) every time, so these two clocks " +
                  "are IN STEP"
                : " — an UNEVEN spread, which is two clocks beating; that shows " +
                  "as stutter however correct each sample is, and the answer to " +
                  "it is interpolation, never locking") +
            (_simStatesSkipped == 0 ? ""
                : $"\n    game ticks we never sampled: {_simStatesSkipped} — " +
                  "the guest is ticking faster than we look at it");
    }

    static string Quadrants(int[] buckets)
    {
        var total = buckets[0] + buckets[1] + buckets[2] + buckets[3];
        // A zero total is reported in words instead of dividing by it. The percentage is the share
        // in the 0° bucket.
        return total == 0 ? "no moving samples"
            : $"0°={buckets[0]} 90°={buckets[1]} 180°={buckets[2]} 270°={buckets[3]} " +
              $"({100f * buckets[0] / total:0}% on target of {total})";
    }

    /// <summary>
    /// A guest body's placement, converted once: position from the packed vector,
    /// and rotation straight from the packed quaternion, carried into Godot's axes
    /// (×-x, z, y against Godot's up). A quaternion far from unit length cannot be a
    /// rotation at all; it is counted and answered with the identity basis.
    /// </summary>
    internal static Transform3D ToGodot(Vector3 position, Quaternion rotation)

    {
        float norm = rotation.X * rotation.X + rotation.Y * rotation.Y
            + rotation.Z * rotation.Z + rotation.W * rotation.W;
        // Norm is the squared length. NaN or infinity fails IsFinite, and anything outside
        // 0.98..1.02 is rejected. Position is still converted for a rejected quaternion.
        if (!float.IsFinite(norm) || norm < 0.98f || norm > 1.02f)
        {
            NonUnitRotations++;
            return new Transform3D(Basis.Identity, ToGodot(position));
        }

        // 2/|q|² makes the matrix a proper rotation even for a quaternion slightly off unit
        // length, so no separate normalise is needed.
        float s = 2f / norm;
        float x = rotation.X, y = rotation.Y, z = rotation.Z, w = rotation.W;
        // The guest's own rotation matrix, then its axes carried into the
        // engine's as ToGodot does.
        var gx = new Vector3(1 - s * (y * y + z * z), s * (x * y + z * w), s * (x * z - y * w));
        var gy = new Vector3(s * (x * y - z * w), 1 - s * (x * x + z * z), s * (y * z + x * w));
        var gz = new Vector3(s * (x * z + y * w), s * (y * z - x * w), 1 - s * (x * x + y * y));
        // Each column is a guest axis carried through ToGodot, with guest z as Godot's second
        // column. Swapping y and z alone would mirror the body; negating the third column keeps
        // the determinant at +1.
        return new Transform3D(new Basis(ToGodot(gx), ToGodot(gz), -ToGodot(gy)),
            ToGodot(position));
    }

    /// <summary>
    /// Guest (1,2,3) becomes Godot (-1,3,2).
    /// </summary>
    static Vector3 ToGodot(Vector3 guest) => new(-guest.X, guest.Z, guest.Y);

    /// <summary>A placement is usable only when finite and far below
    /// astronomic coordinates.</summary>
    static bool IsUsablePlacement(Vector3 position) =>
        position.IsFinite() && Math.Abs(position.X) < MaxPlacementCoordinate &&
        Math.Abs(position.Y) < MaxPlacementCoordinate &&
        Math.Abs(position.Z) < MaxPlacementCoordinate;

    /// <summary>The hero's feet, read from his rig when his body is drawn.</summary>
    public bool TryHeroFeet(out DynamicActorFeet feet)
    {
        feet = default;
        uint hero = _principals.Item1;
        // The order matters: each validity check short-circuits before the node or rig is touched,
        // and an address of 0 means there is no hero.
        return hero != 0 && IsInsideTree() && IsVisibleInTree() &&
            _nodes.TryGetValue(hero, out var node) && GodotObject.IsInstanceValid(node) &&
            node.IsVisibleInTree() && _skeletons.TryGetValue(hero, out var rig) &&
            GodotObject.IsInstanceValid(rig.Node) &&
            _heroFeet.TryRead(rig.Node, node.GlobalPosition, out feet);
    }

    /// <summary>The world position of the hero's head bone, under the same checks as <see cref="TryHeroFeet"/>.</summary>
    public bool TryHeroHeadPosition(out Vector3 head)
    {
        head = default;
        uint hero = _principals.Item1;
        if (hero == 0 || !IsInsideTree() || !IsVisibleInTree() ||
            !_nodes.TryGetValue(hero, out var node) || !GodotObject.IsInstanceValid(node) ||
            !node.IsVisibleInTree() || !_skeletons.TryGetValue(hero, out var rig) ||
            !GodotObject.IsInstanceValid(rig.Node))
            return false;
        int bone = Engine_TitleGame.Active.Rig.Bone(rig.Node, Engine_TitleRig.RigRole.Head);
        if (bone < 0) return false;
        head = rig.Node.GlobalTransform * rig.Node.GetBoneGlobalPose(bone).Origin;
        return true;
    }

    public List<string> DescribeLooks(Vector3 eye, int take)
    {
        var candidates = new List<(float distance, uint address, MeshInstance3D node)>();
        foreach (var (address, node) in _nodes)
        {
            if (!GodotObject.IsInstanceValid(node) || !node.IsInsideTree() ||
                !node.IsVisibleInTree()) continue;
            candidates.Add((eye.DistanceTo(node.GlobalPosition), address, node));
        }
        // Rows are nearest first, so take keeps the closest bodies. A take above the count returns
        // them all.
        candidates.Sort((a, b) => a.distance.CompareTo(b.distance));

        var rows = new List<string>();
        foreach (var (distance, address, node) in candidates.GetRange(0, Math.Min(take, candidates.Count)))
        {
            string look = _lastLook.TryGetValue(address, out var l)
                ? $"alpha={l.Alpha:0.00} cam={l.CameraAlpha:0.00} " +
                  $"scale={l.Scale:0.00} tint=({l.TintLanes.X:0.00},{l.TintLanes.Y:0.00},{l.TintLanes.Z:0.00},{l.TintLanes.W:0.00}) " +
                  $"flags=0x{l.Flags:X}"
                : "look=?";
            var composites = new List<string>();
            foreach (var composite in HostBridge.GetEntityTextureLayers(address, out _))
            {
                string layers = string.Join("", Array.ConvertAll(composite.Layers,
                    l => $"{l.Mode}{(l.HasTint ? $"t{l.Tint:X8}" : "")}" +
                         $"{(l.Brightness != 1f ? $"b{l.Brightness:0.00}" : "")}"));
                composites.Add(
                    $"0x{composite.Original:X8}{(composite.Wildcard ? "W" : "")}" +
                    $"{(composite.Overlay ? "O" : "")}[{layers}]");
            }
            // The model meta is stored as a 64-bit integer and is cast to uint to print as eight
            // hex digits.
            string model = node.HasMeta(MetaEntityModel)
                ? $@"0x{(uint)node.GetMeta(MetaEntityModel).AsInt64():X8}" : "?";
            rows.Add($@"{address:X8} d={distance:0.0} model={model} " +
                     $@"mesh='{node.Mesh?.ResourceName}' {look} " +
                     $"transparency={node.Transparency:0.00} layers=0x{node.Layers:X} " +
                     $"composites={composites.Count} {string.Join(" ", composites)}");
        }
        return rows;
    }

    /// <summary>
    /// For requests: what the lighting model decides a body's appearance
    /// from, and which lights the level offers it. Exists because screenshots
    /// show the lit result; this shows the inputs. Null when the body has no
    /// node.
    /// </summary>
    public Dictionary<string, object>? DescribeLighting(
        uint address)
    {
        // An address of 0 asks for the hero.
        if (address == 0) address = HostBridge.HeroEntityAddress();
        // A node that has left the tree also yields null, since its global position is not
        // meaningful.
        if (!_nodes.TryGetValue(address, out var node) || !node.IsInsideTree())
            return null;
        var at = node.GlobalPosition;
        var descriptor = new Dictionary<string, object>
        {
            ["address"] = $"{address:X8}",
            ["at"] = $"({at.X:0.0},{at.Y:0.0},{at.Z:0.0})",
            ["layers"] = $"0x{node.Layers:X}",
            ["nodeDeterminant"] = node.GlobalTransform.Basis.Determinant(),
            ["mirroredBones"] = MirroredBones(node),
            ["castShadow"] = node.CastShadow.ToString(),
        };
        foreach (string name in new[]
        {
            "probe_r", "probe_g", "probe_b",
            "lightmap_colour", "ambient_colour", "darkening_colour",
        })
        {
            var value = node.GetInstanceShaderParameter(name);
            // An instance parameter never set reads back as Nil, which is reported as "unset"
            // rather than as a default colour.
            descriptor[name] = value.VariantType == Variant.Type.Nil
                ? "unset" : value.ToString();
        }

        var lights = new List<Light3D>();
        Engine_LevelLights.SnapshotLights(lights);
        var reaching = new List<(float distance, string row)>();
        foreach (var light in lights)
        {
            if (!light.IsInsideTree() || !light.Visible) continue;
            // Light types other than omni and spot get radius 0, so they are listed only at zero
            // distance.
            float radius = light is OmniLight3D omni ? omni.OmniRange
                : light is SpotLight3D spot ? spot.SpotRange : 0f;
            float distance = at.DistanceTo(light.GlobalPosition);
            if (distance > radius) continue;
            var colour = Engine_LightColour.Linear(light);
            reaching.Add((distance,
                $"{light.Name} {light.GetType().Name} d={distance:0.0} range={radius:0.0} " +
                $"energy={light.LightEnergy:0.00} colour=({colour.R:0.00},{colour.G:0.00},{colour.B:0.00}) " +
                $"shadow={light.ShadowEnabled} casters=0x{light.ShadowCasterMask:X}"));
        }
        // Reaching lights are listed nearest first.
        reaching.Sort((a, b) => a.distance.CompareTo(b.distance));
        descriptor["reaching"] = reaching.ConvertAll(r => r.row);
        return descriptor;
    }

    /// <summary>
    /// One body's mesh surface by surface: the shader each material was given
    /// (by its file path) and its texture inputs mapped back to their resource
    /// paths. Exists to localise defects to a surface and a texture rather
    /// than to a mesh.
    /// </summary>
    public List<Dictionary<string, object>>? DescribeSurfaces(
        uint address)
    {
        // Null when the body has no node or the node yields no source mesh.
        if (!_nodes.TryGetValue(address, out var node) ||
            Engine_BodyVariants.SourceMesh(node) is not { } mesh) return null;
        var rows = new List<Dictionary<string, object>>();
        for (int s = 0; s < mesh.GetSurfaceCount(); s++)
        {
            var row = new Dictionary<string, object>
            {
                ["surface"] = s,
                ["name"] = (mesh as ArrayMesh)?.SurfaceGetName(s) ?? string.Empty,
            };
            if (mesh.SurfaceGetMaterial(s) is ShaderMaterial material)
            {
                row["shader"] = Engine_ShaderSpecialisation.PathOf(material.Shader);
                foreach (string param in new[] {
                    "albedo_tex", "normal_tex", "specular_tex", "emission_tex", "orm_tex" })
                {
                    if (material.GetShaderParameter(param).As<Texture2D>()
                        is { } texture)
                        row[param] = texture.ResourcePath.Length > 0
                            ? texture.ResourcePath : texture.ResourceName;
                }
                row["scissor"] =
                    material.GetShaderParameter("alpha_scissor_on").AsBool();
            }
            else
            {
                // Surfaces whose material is not a ShaderMaterial report its type name, or "none"
                // when it has no material.
                row["material"] = mesh.SurfaceGetMaterial(s)?.GetType().Name ?? "none";
            }
            rows.Add(row);
        }
        return rows;
    }

    public List<Dictionary<string, object>> DescribeAttachments(uint address) =>
        _attachments.Describe(address,
            _skeletons.TryGetValue(address, out var rig) ? rig : null);

    /// <summary>How much of a body's rig moves it: bones driven by clips
    /// versus in total, with what its clip animator did last.</summary>
    public Dictionary<string, object>? DescribeRig(uint address)
    {
        if (!_skeletons.TryGetValue(address, out var rig)) return null;
        var (changed, applied) = rig.ChangeCounts;
        return new Dictionary<string, object>
        {
            ["bones"] = rig.BoneCount,
            ["guestBones"] = rig.GuestBoneCount,
            ["mapped"] = rig.Mapped,
            ["guestOnly"] = rig.GuestOnly,
            ["changed"] = changed,
            ["applied"] = applied,
            ["localReads"] = rig.LocalReads,
            ["channels"] = _clipAnimators.TryGetValue(address, out var a)
                ? a.LastChannels : -1,
            ["runnerFlips"] = a?.RigRunnerFlips ?? -1L,
            ["topUid"] = a?.LastTopUid ?? 0u,
            ["runnerUid"] = a?.LastRunnerUid ?? 0u,
            ["topShare"] = a?.LastTopShare ?? -1f,
            ["topKey"] = a?.LastTopKey ?? 0u,
            ["shareSteps"] = a?.RigShareSteps ?? -1L,
        };
    }

    /// <summary>
    /// The management console's "what is a body actually doing" request:
    /// names the busiest rigs and what each did last step. "none" when no
    /// rig applied anything.
    /// </summary>
    public string MostActiveRigs()
    {
        var rows = new List<(int Changed, int Applied, uint Address)>();
        foreach (var (address, rig) in _skeletons)
        {
            var (changed, applied) = rig.ChangeCounts;
            // Only rigs that applied something are kept, which also keeps the percentage below
            // from dividing by zero.
            if (applied > 0) rows.Add((changed, applied, address));
        }
        // Busiest first by bones changed. Only the top three are printed; 30 of 40 reads "30/40
        // (75%)".
        rows.Sort((a, b) => b.Changed.CompareTo(a.Changed));
        var report = new System.Text.StringBuilder();
        for (int i = 0; i < rows.Count && i < 3; i++)
            report.Append($" 0x{rows[i].Address:X8} {rows[i].Changed}/{rows[i].Applied}" +
                          $" ({100d * rows[i].Changed / rows[i].Applied:0}%)");
        return report.Length == 0 ? "none" : report.ToString();
    }
}
