using System;
using System.Collections.Generic;
using System.Numerics;
using Godot;
using Peldelix.Core;
using Peldelix.Lighting;
using Image = Godot.Image;
using Vector3 = Godot.Vector3;
using Vector4 = Godot.Vector4;

namespace Peldelix.AndroidRuntime;

/// <summary>
/// Android-only lean shading. Classic parts that show as fixed work on the GL ES floor are
/// replaced by defines, then the existing shader math is measured.
/// </summary>
public static class AndroidLeanShading
{
    /// <summary>The config key that picks the near fog path.</summary>
    public const string FogKey = "lite_fog";

    /// <summary>The classic screen darkening checked eight MATERIAL-slot pixels every full-computer frame.</summary>
    public const string DarkeningKey = "lite_lean_darkening";

    public const string FogLeanDefine = "FABLE_LITE_FOG_LEAN";
    public const string FogTableDefine = "FABLE_LITE_FOG_TABLE";
    public const string DarkeningDefine = "FABLE_LITE_LEAN_DARKEN";

    /// <summary>One 1025x1 RGBA texture: x = transmittance at that ViewDepth.</summary>
    public const string TableGlobal = "atmos_extinction";

    /// <summary>Spacing of the five near-fog knots.</summary>
    public const float Knot = 7.8125f;

    public const int PerKnot = 4;

    /// <summary>Width of the one-row table.</summary>
    public const int TableTexels = 1025;

    /// <summary>
    /// Normative volumetric range from firstperson.glsl#2014. The horizon smoothstep is a tail
    /// below five millilevels, so the table never folds it and the shader applies shore times table.
    /// </summary>
    public const float VolumetricRange = 128f;

    /// <summary>The fog path used when the key is missing. Table is an option, not the default.</summary>
    public const string FogDefault = "lean";

    /// <summary>
    /// Resolved once per process on first use, so later config edits do not change the path. Off
    /// Android, or if the config cannot be read, it falls back to full fog and classic darkening.
    /// </summary>
    private static readonly Lazy<(FogPath Fog, bool Darkening)> Chosen =
        new(delegate
        {
            if (!Engine_Platform.IsAndroid)
                return (FogPath.Full, false);
            try
            {
                IReadOnlyDictionary<string, string> values = Engine_PeldelixConfig.Read(out _);
                // Table needs the modern lighting model; without it the request drops to lean,
                // never to full.
                return (FogFor(FogWanted(values), Engine_LightingFrame.ModernModel),
                    DarkeningWanted(values));
            }
            catch (Exception)
            {
                return (FogPath.Full, false);
            }
        });

    private static readonly object Gate = new();

    private static FogInputs? _built;
    /// <summary>
    /// HasFog starts false, so Rebuild uploads nothing until Atmosphere reports fog. The 2000 wu
    /// far limit matches the table's own span.
    /// </summary>
    private static FogInputs _inputs = new(false, Vector3.Zero, 0f, 0f, 1f, 2000f, 0f, false,
        Vector3.One, Vector3.One, Vector3.One, Vector3.One, Vector3.One, 1f, 0f);
    private static byte[] _bytes;
    private static Image _image;
    private static ImageTexture _texture;

    /// <summary>Typed default-only bridge. Unknown values do not leak into the shader family.</summary>
    public static FogPath ParseFog(string value) =>
        value.Trim().Trim('"').ToLowerInvariant() switch
        {
            FogDefault => FogPath.Lean,
            "table" => FogPath.Table,
            _ => FogPath.Full,
        };

    public static FogPath FogWanted(IReadOnlyDictionary<string, string> values) =>
        ParseFog(Engine_PeldelixConfig.String(values, FogKey, FogDefault));

    public static FogPath FogFor(FogPath wanted, bool modernModel) =>
        wanted == FogPath.Table && !modernModel ? ParseFog(FogDefault) : wanted;

    /// <summary>Default true: the classic behaviour is a checksummed default, removed here.</summary>
    public static bool DarkeningWanted(IReadOnlyDictionary<string, string> values) =>
        Engine_PeldelixConfig.Bool(values, DarkeningKey, true);

    /// <summary>Define order is the real editor order. The shader family stays 3 x 2 x 2 x 2.</summary>
    public static string[] DefinesFor(FogPath fog, bool leanDarkening)
    {
        // Table emits both the lean and the table define, so table code can rely on the lean path
        // being active too.
        List<string> defines = new(3);
        if (fog != FogPath.Full)
            defines.Add(FogLeanDefine);
        if (fog == FogPath.Table)
            defines.Add(FogTableDefine);
        if (leanDarkening)
            defines.Add(DarkeningDefine);
        return defines.ToArray();
    }

    public static FogPath FogOn => Chosen.Value.Fog;
    public static bool DarkeningOn => Chosen.Value.Darkening;

    public static string[] Defines() => DefinesFor(FogOn, DarkeningOn);

    /// <summary>
    /// Linear table, one texel every 1.953125 wu out to 2000 wu. Inside the first 31.25 wu the five
    /// near-fog knots are interpolated, beyond that the far curve is evaluated. Stored as 32-bit float RGBA.
    /// </summary>
    public static float[] FogTable(in FogInputs fog)
    {
        float[] texels = new float[TableTexels * 4];
        bool scaled = Mathf.Abs(fog.FogScale - 1f) > 0.0001f;
        for (int index = 0; index < TableTexels; index++)
        {
            // 1024 steps over 2000 wu gives 1.953125 wu each, so the last texel (1024) lands
            // exactly on 2000.
            float distance = index * (2000f / (TableTexels - 1));
            Vector3 transmittance;
            // Below 31.25 wu the cell is 0 to 3, so cell + 1 never passes Knot4. Example: texel 5
            // is 9.765625 wu, giving cell 1, left 7.8125, weight 0.25.
            if (distance < 4f * Knot && fog.NearReady)
            {
                int cell = (int)MathF.Floor(distance / Knot);
                float left = cell * Knot;
                transmittance = fog.KnotAt(cell).Lerp(fog.KnotAt(cell + 1), (distance - left) / Knot);
                // Raising transmittance to FogScale scales its optical depth. The 1e-6 floor keeps
                // Pow off zero and negative bases.
                if (scaled)
                    transmittance = new Vector3(
                        MathF.Pow(MathF.Max(transmittance.X, 1e-6f), fog.FogScale),
                        MathF.Pow(MathF.Max(transmittance.Y, 1e-6f), fog.FogScale),
                        MathF.Pow(MathF.Max(transmittance.Z, 1e-6f), fog.FogScale));
            }
            else
            {
                // Past MaxDistance the value stays flat; the Max(…, 0) keeps Pow defined for a
                // negative ratio.
                float clamped = MathF.Min(distance, fog.MaxDistance);
                float relative = clamped * fog.RecipFar;
                float depth = fog.DepthAtFar * MathF.Pow(MathF.Max(relative, 0f), fog.Exponent) * fog.FogScale;
                transmittance = new Vector3(
                    MathF.Exp(-fog.Beta.X * depth),
                    MathF.Exp(-fog.Beta.Y * depth),
                    MathF.Exp(-fog.Beta.Z * depth));
            }

            if (fog.VolumetricDensity > 0f)
            {
                // Depth is taken half a knot (3.90625 wu) past the texel plus fog Start, and
                // capped to 0..128 so the factor stops changing beyond VolumetricRange.
                float absoluteDepth = distance + Knot * 0.5f + fog.Start;
                transmittance *= MathF.Exp(-fog.VolumetricDensity *
                    Math.Clamp(absoluteDepth, 0f, VolumetricRange));
            }

            texels[index * 4] = transmittance.X;
            texels[index * 4 + 1] = transmittance.Y;
            texels[index * 4 + 2] = transmittance.Z;
            texels[index * 4 + 3] = 1f;
        }
        return texels;
    }

    /// <summary>Throttled atmosphere hook. Rebuild occurs only when input bits changed.</summary>
    internal static void Atmosphere(bool hasFog, Vector3 beta, Vector3 curve, Vector4 range,
        NearFogSnapshot near)
    {
        if (FogOn != FogPath.Table)
            return;

        // Atmosphere and LevelFog both rewrite _inputs and the shared texture; the gate keeps each
        // update together with its rebuild.
        lock (Gate)
        {
            NearFogRgb k0 = near.At(0), k1 = near.At(1), k2 = near.At(2), k3 = near.At(3),
                k4 = near.At(4);
            _inputs = _inputs with
            {
                HasFog = hasFog,
                Beta = beta,
                DepthAtFar = curve.X,
                RecipFar = curve.Y,
                Exponent = curve.Z,
                MaxDistance = range.Y,
                Start = range.X,
                NearReady = near.Ready,
                Knot0 = new Vector3(k0.Red, k0.Green, k0.Blue),
                Knot1 = new Vector3(k1.Red, k1.Green, k1.Blue),
                Knot2 = new Vector3(k2.Red, k2.Green, k2.Blue),
                Knot3 = new Vector3(k3.Red, k3.Green, k3.Blue),
                Knot4 = new Vector3(k4.Red, k4.Green, k4.Blue),
            };
            Rebuild();
        }
    }

    /// <summary>Level scalars feed the table; a change rebuilds it.</summary>
    public static void LevelFog(float fogScale, float volumetricDensity)
    {
        if (FogOn != FogPath.Table)
            return;
        lock (Gate)
        {
            // A negative scale clamps to 0, which flattens the near and far fade to 1.
            _inputs = _inputs with { FogScale = MathF.Max(fogScale, 0f), VolumetricDensity = volumetricDensity };
            Rebuild();
        }
    }

    private static void Rebuild()
    {
        // Record equality compares every field, so identical inputs skip the rebuild. While HasFog
        // is false the last uploaded table stays in place.
        if (!_inputs.HasFog || _built == _inputs)
            return;
        _built = _inputs;
        float[] texels = FogTable(in _inputs);
        // The size is fixed at 1025 texels × 4 floats × 4 bytes = 16400 bytes, so one buffer
        // serves every rebuild.
        _bytes ??= new byte[texels.Length * 4];
        Buffer.BlockCopy(texels, 0, _bytes, 0, _bytes.Length);
        if (_texture is null)
        {
            // The first build registers the global. Later builds update the same texture in place,
            // which Godot allows only at a matching size and format, so the global is never
            // re-bound.
            _image = Image.CreateFromData(TableTexels, 1, false, Image.Format.Rgbaf, _bytes);
            _texture = ImageTexture.CreateFromImage(_image);
            RenderingServer.GlobalShaderParameterSet(TableGlobal, _texture);
        }
        else
        {
            _image = Image.CreateFromData(TableTexels, 1, false, Image.Format.Rgbaf, _bytes);
            _texture.Update(_image);
        }
    }

    /// <summary>Every input the fog table depends on.</summary>
    public readonly record struct FogInputs(bool HasFog, Vector3 Beta, float DepthAtFar,
        float RecipFar, float Exponent, float MaxDistance, float Start, bool NearReady,
        Vector3 Knot0, Vector3 Knot1, Vector3 Knot2, Vector3 Knot3, Vector3 Knot4,
        float FogScale, float VolumetricDensity)
    {
        public Vector3 KnotAt(int index) => index switch
        {
            0 => Knot0,
            1 => Knot1,
            2 => Knot2,
            3 => Knot3,
            _ => Knot4,
        };
    }

    public enum FogPath
    {
        Full = 0,
        Lean = 1,
        Table = 2,
    }
}
