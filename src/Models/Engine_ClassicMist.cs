using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Host;

namespace Peldelix.Models;

// The guest's staged mist volumes for the classic path: read once per frame from the host (or a
// replay), picked per node by world bounds, and written into a constant row's five mist registers.
//
// The host's record is 36 floats; no file states its layout. What the layout rests on:
// - 36 floats per record: Engine_ModernMist.Pump reads the same export with stride 36.
// - Floats 0..15, four bounds vectors Min, Max, Origin, Extents (w unused): Engine_ModernMist.Place
//   reads exactly these four as classic-axis positions (Min/Max the box, Origin.Z + Extents.Z the
//   clipped top), and 36 - 20 leaves four 4-float vectors.
// - Floats 16..35, the five registers in Engine_ClassicRegisters order (MistColour,
//   MistDensityTextureScaleAndOffset, MistHeightTextureScaleAndOffset, MistAnimationConstants,
//   MistHeightScaleAndOffsetDensityFallOff): the registers are contiguous (72..76 in both titles)
//   and are the only per-mist constants the classic shaders read.
// - Named fields inside the registers, from their register names and Engine_ModernMist's use:
//   Colour = MistColour.xyz and Density = MistColour.w (albedo and density beside each other);
//   Remap352 = MistDensityTextureScaleAndOffset (ModernMist uses it as scale xy, offset zw);
//   TilingX, TilingY, Speed = MistAnimationConstants.xyz (ModernMist's "motion");
//   NoiseOffset = MistHeightScaleAndOffsetDensityFallOff.y, the height offset (ModernMist hands it
//   on as the surface offset). Inferred only by elimination: Weight =
//   MistHeightScaleAndOffsetDensityFallOff.w, the one lane no register name claims.
// - Strength and clock: Pump scales the density by the same band Engine_ModernMist applies
//   ((strength - 1) * Weight + 1, clamped at 0) and drifts the density texture offset by
//   seconds * Speed over the tiled remap, as Engine_ModernMist.SnapshotVolumes does.
public partial class Engine_ClassicMist : Node
{
    public const int Stride = 36;
    private const int MaxVolumes = 16;
    private const int RegisterCount = 5;
    private const int DensitySize = 64;

    private static readonly float[] _raw = new float[MaxVolumes * Stride];
    private static int _rawCount;
    private readonly List<Volume> _pool = new();
    private static readonly List<Volume> _volumes = new();
    private static Texture2D? _flatHeight;
    private static NoiseTexture2D? _noise;

    public static Engine_ClassicMist? Instance { get; private set; }

    /// <summary>This frame's volumes, in record order.</summary>
    public static IReadOnlyList<Volume> Volumes => _volumes;

    /// <summary>A captured mist list used instead of the host's; null reads the host.</summary>
    public static float[]? Replay;

    /// <summary>A white height texture: the height sampler then leaves the density unscaled.</summary>
    public static Texture2D? FlatHeight
    {
        get
        {
            if (_flatHeight == null)
            {
                Image image = Image.CreateEmpty(1, 1, false, Image.Format.Rgba8);
                image.Fill(Colors.White);
                _flatHeight = ImageTexture.CreateFromImage(image);
            }
            return _flatHeight;
        }
    }

    public sealed class Volume
    {
        public Vector3 Min;
        public Vector3 Max;
        public Vector3 Origin;
        public Vector3 Extents;
        public Vector3 Colour;
        public float Density;
        public Vector4 Remap352;
        public float TilingX;
        public float TilingY;
        public float Speed;
        public float NoiseOffset;
        public float Weight;

        /// <summary>The five mist registers as the record gives them.</summary>
        public readonly Vector4[] Registers = new Vector4[RegisterCount];

        /// <summary>The five registers as written: density scaled by strength, offset drifted by the clock.</summary>
        public readonly Vector4[] Written = new Vector4[RegisterCount];

        /// <summary>The volume's box in Godot axes.</summary>
        public Aabb Bounds;

        /// <summary>The record's index in this frame's list.</summary>
        public int Row;

        /// <summary>The viewport that draws this volume's density texture.</summary>
        public SubViewport? Viewport;

        public Texture2D? Density64 => Viewport?.GetTexture();
    }

    /// <summary>Reads one record of <see cref="Stride"/> floats at <paramref name="offset"/> into <paramref name="volume"/>.</summary>
    public static void Read(float[] raw, int offset, Volume volume)
    {
        volume.Min = new Vector3(raw[offset], raw[offset + 1], raw[offset + 2]);
        volume.Max = new Vector3(raw[offset + 4], raw[offset + 5], raw[offset + 6]);
        volume.Origin = new Vector3(raw[offset + 8], raw[offset + 9], raw[offset + 10]);
        volume.Extents = new Vector3(raw[offset + 12], raw[offset + 13], raw[offset + 14]);
        for (int r = 0; r < RegisterCount; r++)
        {
            int o = offset + 16 + r * 4;
            volume.Registers[r] = new Vector4(raw[o], raw[o + 1], raw[o + 2], raw[o + 3]);
        }
        volume.Colour = new Vector3(volume.Registers[0].X, volume.Registers[0].Y, volume.Registers[0].Z);
        volume.Density = volume.Registers[0].W;
        volume.Remap352 = volume.Registers[1];
        volume.TilingX = volume.Registers[3].X;
        volume.TilingY = volume.Registers[3].Y;
        volume.Speed = volume.Registers[3].Z;
        volume.NoiseOffset = volume.Registers[4].Y;
        volume.Weight = volume.Registers[4].W;

        // Classic to Godot axes as Engine_ModernMist places them: x negated, classic z up, classic
        // y depth, the top clipped to the origin plus extents where there are any.
        float topZ = volume.Extents.Z > 0f ? Mathf.Min(volume.Max.Z, volume.Origin.Z + volume.Extents.Z) : volume.Max.Z;
        Vector3 corner0 = new(-volume.Max.X, volume.Min.Z, volume.Min.Y);
        Vector3 corner1 = new(-volume.Min.X, topZ, volume.Max.Y);
        volume.Bounds = new Aabb(corner0, corner1 - corner0).Abs();
    }

    /// <summary>This frame's raw records.</summary>
    public static float[] RawMists()
    {
        var copy = new float[_rawCount * Stride];
        Array.Copy(_raw, copy, copy.Length);
        return copy;
    }

    /// <summary>The first volume whose box meets <paramref name="box"/> (world space), or null.</summary>
    public static Volume? VolumeFor(Aabb box)
    {
        foreach (Volume volume in _volumes)
        {
            if (volume.Density > 0f && (volume.Bounds.Intersects(box) || volume.Bounds.HasPoint(box.Position)))
            {
                return volume;
            }
        }
        return null;
    }

    /// <summary>Writes the volume's five mist registers into <paramref name="row"/>, for both views or one.</summary>
    public static void WriteRegisters(Volume volume, int row, int view = -1)
    {
        ReadOnlySpan<int> registers =
        [
            Engine_ClassicRegisters.Ps.MistColour,
            Engine_ClassicRegisters.Ps.MistDensityTextureScaleAndOffset,
            Engine_ClassicRegisters.Ps.MistHeightTextureScaleAndOffset,
            Engine_ClassicRegisters.Ps.MistAnimationConstants,
            Engine_ClassicRegisters.Ps.MistHeightScaleAndOffsetDensityFallOff,
        ];
        Span<float> four = stackalloc float[4];
        for (int r = 0; r < RegisterCount; r++)
        {
            if (registers[r] == Engine_ClassicRegisters.Absent)
            {
                continue;
            }
            Vector4 value = volume.Written[r];
            four[0] = value.X; four[1] = value.Y; four[2] = value.Z; four[3] = value.W;
            if (view < 0)
            {
                Engine_ClassicConstants.SetRowBlock(true, row, registers[r], four);
            }
            else
            {
                Engine_ClassicConstants.SetRowBlockView(view, true, row, registers[r], four);
            }
        }
    }

    /// <summary>Reads this frame's records and refreshes <see cref="Volumes"/>.</summary>
    public void Pump(float strength, float seconds)
    {
        int count;
        if (Replay is { } frozen)
        {
            // A partial trailing record is ignored.
            count = Math.Min(frozen.Length / Stride, MaxVolumes);
            Array.Copy(frozen, _raw, count * Stride);
        }
        else
        {
            count = Math.Min((int)HostBridge.GetClassicMists(_raw), MaxVolumes);
        }
        _rawCount = count;
        _volumes.Clear();
        for (int i = 0; i < count; i++)
        {
            // Volumes are made on demand and kept, so index i always maps to the same viewport.
            if (i >= _pool.Count)
            {
                _pool.Add(new Volume { Viewport = MakeViewport(i) });
            }
            Volume volume = _pool[i];
            Read(_raw, i * Stride, volume);
            volume.Row = i;

            float band = Mathf.Max((strength - 1f) * volume.Weight + 1f, 0f);
            Vector4 remap = volume.Remap352;
            volume.Written[0] = new Vector4(volume.Colour.X, volume.Colour.Y, volume.Colour.Z, volume.Density * band);
            volume.Written[1] = new Vector4(
                remap.X * volume.TilingX,
                remap.Y * volume.TilingY,
                (remap.Z * volume.TilingX) + (seconds * volume.Speed),
                (remap.W * volume.TilingY) + (seconds * volume.Speed));
            volume.Written[2] = volume.Registers[2];
            volume.Written[3] = volume.Registers[3];
            volume.Written[4] = volume.Registers[4];
            _volumes.Add(volume);
        }
    }

    /// <summary>A 64 x 64 viewport drawing the tiling density noise.</summary>
    private SubViewport MakeViewport(int index)
    {
        _noise ??= new NoiseTexture2D
        {
            Width = DensitySize,
            Height = DensitySize,
            Seamless = true,
            Noise = new FastNoiseLite(),
        };
        var viewport = new SubViewport
        {
            Name = $"MistDensity{index}",
            Size = new Vector2I(DensitySize, DensitySize),
            RenderTargetUpdateMode = SubViewport.UpdateMode.Always,
            Disable3D = true,
        };
        viewport.AddChild(new TextureRect
        {
            Texture = _noise,
            Size = new Vector2(DensitySize, DensitySize),
            StretchMode = TextureRect.StretchModeEnum.Scale,
        });
        AddChild(viewport);
        return viewport;
    }

    public override void _EnterTree()
    {
        Instance = this;
    }

    public override void _ExitTree()
    {
        if (Instance == this)
        {
            Instance = null;
            // The volumes' viewports leave with this node.
            _volumes.Clear();
        }
    }
}
