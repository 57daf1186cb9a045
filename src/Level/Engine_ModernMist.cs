/*
 * Mirrors the guest's staged mist records onto Godot fog volumes kept under one node per host.
 * Pump reads the atmosphere and up to sixteen records, grows a pool of FogVolume nodes that each
 * own a ShaderMaterial, and has Place turn each record into a Godot-space box and shader
 * parameters, pushing only values that changed. Pool nodes past the live count are hidden, not
 * freed. When the live count changes, Pump switches the baked mist and the environment's
 * volumetric fog. SnapshotVolumes hands the values cached per node to the light-shaft pass, so it
 * reflects the latest Pump.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Godot;
using Peldelix.Core;
using Peldelix.Host;
using Peldelix.Lighting;
using Peldelix.Models;

namespace Peldelix.Level;

/// <summary>
/// The level's volumetric columns on the modern scene, a Godot <see cref="FogVolume"/>
/// apiece, lit and shadowed by the environment's volumetric fog.
///
/// The fog nodes are children of this node.
/// </summary>
public partial class Engine_ModernMist : Node3D
{
    /// <summary>
    /// Room for sixteen records of 36 floats each (16 × 36 = 576), matching MaxVolumes and the
    /// stride used in Pump.
    /// </summary>
    private readonly float[] _raw = new float[576];
    /// <summary>
    /// Scratch record reused for every index; Place copies what it needs out of it, so overwriting
    /// it on the next read leaves earlier entries untouched.
    /// </summary>
    private readonly Models.Engine_ClassicMist.Volume _volume = new();

    private const string ShaderPath = "res://src/Engine/level/environment/modern_mist.gdshader";
    private const int MaxVolumes = 16;

    /// <summary>
    /// Pool indexed the same as the staged records; nodes are only ever added, so its Count can
    /// exceed Drawn.
    /// </summary>
    private readonly List<DrawnMist> _drawn = [];
    private Shader _shader;
    /// <summary>
    /// Forces the first Pump to run even when the guest frame reports no change.
    /// </summary>
    private bool _pumpedOnce;

    public static Engine_ModernMist Instance { get; private set; }

    /// <summary>The volumes currently live. Zero means there are none.</summary>
    public int Drawn { get; private set; }

    /// <summary>
    /// Writes up to <paramref name="dst"/>.Length of the currently live volumes' snapshots into
    /// <paramref name="dst"/> and returns how many were written. Called after
    /// <see cref="Pump"/>, which keeps the drawn nodes in step with the staged records.
    /// </summary>
    public int SnapshotVolumes(Span<Engine_VolumetricLightShafts.MistVolumeSnapshot> dst)
    {
        if (Drawn <= 0 || dst.IsEmpty)
        {
            return 0;
        }

        // The running clock in seconds; the noise drifts by it times the column's speed.
        float seconds = Time.GetTicksMsec() * 0.001f;
        int count = Math.Min(Drawn, _drawn.Count);
        int written = 0;

        for (int i = 0; i < count && written < dst.Length; i++)
        {
            DrawnMist drawn = _drawn[i];

            // Hidden pool entries and columns whose extinction is effectively zero add nothing to
            // the shafts, so they take no slot in dst.
            if (!drawn.Visible || drawn.Extinction <= 1e-5f)
            {
                continue;
            }

            Vector3 half = drawn.Size * 0.5f;
            Vector3 corner0 = drawn.Position - half;
            Vector3 corner1 = drawn.Position + half;

            // xy scale the cached remap by the tiling and zw add the time drift; e.g. remap (2, 2,
            // 0.5, 0) with motion (3, 1, 0.1) at 10 s gives (6, 2, 2.5, 1).
            Vector4 remap = new(
                drawn.Remap.X * drawn.Motion.X,
                drawn.Remap.Y * drawn.Motion.Y,
                (drawn.Remap.Z * drawn.Motion.X) + (seconds * drawn.Motion.Z),
                (drawn.Remap.W * drawn.Motion.Y) + (seconds * drawn.Motion.Z));

            dst[written++] = new Engine_VolumetricLightShafts.MistVolumeSnapshot(
                Min: corner0,
                Extinction: drawn.Extinction,
                Max: corner1,
                Flatten: drawn.Flatten,
                LinearAlbedo: new Vector3(
                    MathF.Max(drawn.Albedo.X, 0f),
                    MathF.Max(drawn.Albedo.Y, 0f),
                    MathF.Max(drawn.Albedo.Z, 0f)),
                NoiseScaleOffset: remap);
        }

        return written;
    }

    public override void _ExitTree()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    /// <summary>Finds or creates the scene's one volume under <paramref name="host"/>.</summary>
    public static Engine_ModernMist Ensure(Node host)
    {
        // The cached node is reused only while it still exists and sits under this host; otherwise
        // the host's child of that name is adopted, or a new one is added, and it becomes
        // Instance.
        if (Instance is { } cached && GodotObject.IsInstanceValid(cached) && cached.GetParent() == host)
        {
            return cached;
        }

        Engine_ModernMist node = host.GetNodeOrNull<Engine_ModernMist>("Engine_ModernMist");

        if (node is null)
        {
            node = new Engine_ModernMist { Name = "Engine_ModernMist" };
            host.AddChild(node);
        }

        Instance = node;
        return node;
    }

    /// <summary>
    /// Reads the guest's staged mists into fog volumes, once per changed guest frame. The baked
    /// mist shows only while none are staged.
    /// </summary>
    public void Pump()
    {
        // Runs only when the guest frame has changed, apart from the first call; the atmosphere
        // read below is itself limited to once per process frame.
        if (_pumpedOnce && !Engine_GuestFrame.Changed) return;
        _pumpedOnce = true;

        Engine_GuestAtmosphere.Read();

        // The return of GetClassicMists is taken as the record count and capped at sixteen, the
        // number of records _raw holds.
        int count = Math.Min((int)HostBridge.GetClassicMists(_raw), MaxVolumes);
        // The shader loads on the first Pump and is shared by every pool material.
        _shader ??= GD.Load<Shader>(ShaderPath);

        float strength = Engine_GuestAtmosphere.MistStrength;
        const int stride = 36;

        for (int i = 0; i < count; i++)
        {
            Models.Engine_ClassicMist.Read(_raw, i * stride, _volume);

            // The pool grows by one node per new index; TopLevel lets Place set GlobalPosition
            // independently of this node's transform.
            if (i >= _drawn.Count)
            {
                ShaderMaterial material = new() { Shader = _shader };
                FogVolume node = new()
                {
                    Name = $"LiveMist{i}",
                    Shape = RenderingServer.FogVolumeShape.Box,
                    Material = material,
                    TopLevel = true,
                };
                AddChild(node);
                _drawn.Add(new DrawnMist { Node = node, Material = material });
            }

            Place(_drawn[i], _volume, strength);
        }

        // Nodes past the live count are hidden, skipping ones already applied and hidden so
        // repeated Pumps make no node calls.
        for (int i = count; i < _drawn.Count; i++)
        {
            if (_drawn[i].Applied && !_drawn[i].Visible)
            {
                continue;
            }

            _drawn[i].Node.Visible = false;
            _drawn[i].Visible = false;
            _drawn[i].Applied = true;
        }

        // The baked mist and environment fog change only when the live count changes, not on every
        // Pump.
        if (count != Drawn)
        {
            Drawn = count;

            // Drawing a staged column and a baked one shades the same box twice.
            Node3D baked = Engine_LevelScene.BakedMist;

            if (baked is not null && GodotObject.IsInstanceValid(baked))
            {
                baked.Visible = count == 0;
            }

            if (count != 0)
            {
                Engine_SkyEnvironmentNode env = Engine_SkyEnvironmentNode.Current;
                Godot.Environment environment = env?.Environment;

                if (environment != null)
                {
                    // Reduced keeps the volume at zero density.
                    bool full = Engine_LightingFrame.ModernModel && Engine_LightingFrame.VolumetricFogEnabled;
                    // Fog is switched on whenever columns are live; outside the modern model with
                    // volumetric fog, the global density is set to 0 so the environment adds no
                    // fog of its own.
                    environment.VolumetricFogEnabled = true;

                    if (!full)
                    {
                        environment.VolumetricFogDensity = 0f;
                    }
                }
            }
            else
            {
                Engine_SkyEnvironmentNode env = Engine_SkyEnvironmentNode.Current;
                Godot.Environment environment = env?.Environment;

                // With no columns left, the fog is turned off again unless the modern model has
                // volumetric fog on in its own right.
                if (environment != null && !(Engine_LightingFrame.ModernModel && Engine_LightingFrame.VolumetricFogEnabled))
                {
                    environment.VolumetricFogEnabled = false;
                }
            }
        }
    }

    private static readonly StringName AlbedoName = "albedo";
    private static readonly StringName ExtinctionName = "extinction";
    private static readonly StringName RemapName = "remap";
    private static readonly StringName MotionName = "motion";
    private static readonly StringName FlattenName = "flatten";

    /// <summary>
    /// Holds what was last sent to one node and its material, so Place can skip unchanged values;
    /// Applied stays false until the first Place has pushed everything.
    /// </summary>
    private sealed class DrawnMist
    {
        public required FogVolume Node;
        public required ShaderMaterial Material;
        public bool Applied;
        public bool Visible;
        public Vector3 Size;
        public Vector3 Position;
        public Vector3 Albedo;
        public float Extinction;
        public Vector4 Remap;
        public Vector3 Motion;
        public float Flatten;
    }

    /// <summary>
    /// Classic coordinates map to Godot as (x, y, z) → (−x, z, y); the mist's z bounds become Godot
    /// y, and its y bounds become Godot z.
    /// </summary>
    private static void Place(DrawnMist entry, Models.Engine_ClassicMist.Volume v, float strength)
    {
        // The column's box, its top clipped to the origin plus extents where there are any.
        float topZ = v.Extents.Z > 0f
            ? Mathf.Min(v.Max.Z, v.Origin.Z + v.Extents.Z)
            : v.Max.Z;
        // Taking -Max.X for the low corner keeps corner0 below corner1 after the negation; the top
        // clip means, for example, Max.Z 10, Origin.Z 2, Extents.Z 5 gives a top of 7.
        Vector3 corner0 = new(-v.Max.X, v.Min.Z, v.Min.Y);
        Vector3 corner1 = new(-v.Min.X, topZ, v.Max.Y);

        Vector3 size = (corner1 - corner0).Abs();
        // Boxes 0.01 thick or less on any axis, or with no density, are hidden rather than sent to
        // the renderer.
        bool usable = size.X > 0.01f && size.Y > 0.01f && size.Z > 0.01f && v.Density > 0f;

        if (!entry.Applied || entry.Visible != usable)
        {
            entry.Node.Visible = usable;
            entry.Visible = usable;
        }

        if (!usable)
        {
            entry.Applied = true;
            return;
        }

        Vector3 origin = (corner0 + corner1) * 0.5f;

        // A squared distance of 0.0001 means changes under 0.01 units are not pushed.
        if (!entry.Applied || entry.Size.DistanceSquaredTo(size) > 0.0001f)
        {
            entry.Node.Size = size;
            entry.Size = size;
        }

        if (!entry.Applied || entry.Position.DistanceSquaredTo(origin) > 0.0001f)
        {
            entry.Node.GlobalPosition = origin;
            entry.Position = origin;
        }

        // The strength scales the extinction by the column's own weight.
        Vector3 albedo = v.Colour;
        // Weight sets how far strength reaches this column: strength 0.5 with weight 1 gives band
        // 0.5, weight 0 leaves it at 1, and strength 0 with weight 2 gives −1, clamped so
        // extinction is 0.
        float band = (strength - 1f) * v.Weight + 1f;
        float extinction = v.Density * Mathf.Max(band, 0f);

        // Tiling and speed travel together as one vec3 parameter, the layout SnapshotVolumes reads
        // back from Motion.
        Vector3 motion = new(v.TilingX, v.TilingY, v.Speed);

        // Only on change.
        if (!entry.Applied || entry.Albedo != albedo)
        {
            entry.Material.SetShaderParameter(AlbedoName, albedo);
            entry.Albedo = albedo;
        }

        if (!entry.Applied || Mathf.Abs(entry.Extinction - extinction) > 1e-5f)
        {
            entry.Material.SetShaderParameter(ExtinctionName, extinction);
            entry.Extinction = extinction;
        }

        if (!entry.Applied || entry.Remap != v.Remap352)
        {
            entry.Material.SetShaderParameter(RemapName, v.Remap352);
            entry.Remap = v.Remap352;
        }

        if (!entry.Applied || entry.Motion != motion)
        {
            entry.Material.SetShaderParameter(MotionName, motion);
            entry.Motion = motion;
        }

        if (!entry.Applied || entry.Flatten != v.NoiseOffset)
        {
            entry.Material.SetShaderParameter(FlattenName, v.NoiseOffset);
            entry.Flatten = v.NoiseOffset;
        }

        // Set last so that every parameter is pushed on the first call.
        entry.Applied = true;
    }
}
