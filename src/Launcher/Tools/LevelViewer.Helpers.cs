using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Runtime.Intrinsics;
using Godot;
using Peldelix.Core;
using Peldelix.Models;


namespace Peldelix.Launcher.Tools;

/// <summary>
/// Previews a recovered level. Mounts the region + asset archives for ONE level,
/// instantiates its region node, and orbits a camera around it. No gameplay.
/// </summary>
public partial class LevelViewer : Node3D
{
    [Export] public string LevelName { get; set; } = "BWSSlums";
    [Export] public int ShotWarmupFrames { get; set; } = 90;

    float _yaw = 0.6f, _pitch = 0.35f;
    float _distance = 40f;
    Vector3 _target = Vector3.Zero;
    string _shotPath = string.Empty;
    int _debugView = -1;
    float _bakeWeight = -1f;

    // Tour step index. -1 = watching live.
    int _tourStop = -1;

    readonly Dictionary<Mesh, Vector3[]> _groundFaces = new();
    readonly List<(bool billboard, int obj, float[] src)> _labRegisters = new();
    readonly List<Node3D> _labHidden = new();

    /// <summary>Adds n to the tally kept for kind.</summary>
    static void CountKind(string kind, int n, ref SortedDictionary<string, int> byKind)
    {
        byKind[kind] = byKind.GetValueOrDefault(kind) + n;
    }

    /// <summary>Walks a material and its next_pass chain. Records, by shader tag, texture uniforms
    /// with nothing bound and ps_/vs_ uniforms that were never assigned and have no default.
    /// Prints the first few landscape materials' UV and texture settings. Dedupes on the material
    /// instance id.</summary>
    void ScanMaterial(Material m, ref HashSet<ulong> visited, ref Dictionary<string, HashSet<string>> unbound, ref Dictionary<string, List<string>> kinds)
    {
        // Marks the material visited before any other check, so a material is scanned at most
        // once, even when it has no shader or no tag.
        if (m is not ShaderMaterial sm || !visited.Add(sm.GetInstanceId()) || sm.Shader is null) return;

        // Takes the first "// NAME + NAME" comment in the shader code as its tag; with no match
        // the group value is empty.
        var tag = Regex.Match(sm.Shader.Code, @"// ([A-Z0-9_]+ \+ [A-Z0-9_]+)").Groups[1].Value;
        // Materials without a tag are not audited at all, and their next_pass chain is not walked.
        if (tag.Length == 0) return;

        // Post-increment, so only the first four landscape materials are printed.
        if (tag.Contains("LANDSCAPEMATERIAL") && _landscapePrinted++ < 4)
        {
            var uvScale = sm.GetShaderParameter("vs_g_UVCliffFactor_UVGroundFactor_UVCliffMacroMapFactor_UVGroundMacroMapFactor");
            var diff = sm.GetShaderParameter("ps_g_DiffuseTextureSampler").Obj as Texture2D;
            GD.Print($"[level-viewer] landscape {tag}: uv factor {uvScale} diffuse {(diff != null ? $"{diff.GetWidth()}x{diff.GetHeight()} mips={diff.GetImage()?.HasMipmaps()}" : "none")} tcs {sm.GetShaderParameter("vs_g_TexCoordScale")} pscale {sm.GetShaderParameter("vs_g_PositionScale")}");
        }

        foreach (Godot.Collections.Dictionary d in sm.Shader.GetShaderUniformList(false))
        {
            var name = d["name"].AsString();
            var hint = d["hint_string"].AsString();
            // Texture-hinted or object-typed uniforms are the ones expected to hold a bound
            // resource.
            bool known = hint.Contains("Texture") || d["type"].AsInt32() == (int)Variant.Type.Object;
            // A default counts only when the uniform's declaration has an "=" before its
            // semicolon.
            if (!known && (name.StartsWith("ps_") || name.StartsWith("vs_")) && sm.GetShaderParameter(name).VariantType == Variant.Type.Nil
                && !Regex.IsMatch(sm.Shader.Code, @"uniform [^;]*\b" + name + @"\b[^;]*="))
            {
                // ps_/vs_ uniform with no value and no default in the shader code.
                var id = "(unset) " + name;
                // The "(unset) " prefix keeps these entries apart from unbound texture names in
                // the same dictionary.
                if (!unbound.TryGetValue(id, out var byTag)) unbound[id] = byTag = new();
                byTag.Add(tag);
            }

            if (!known) continue;
            if (sm.GetShaderParameter(name).Obj is null)
            {
                if (!unbound.TryGetValue(name, out var byTag)) unbound[name] = byTag = new();
                byTag.Add(tag.Trim());
            }
        }

        // The visited set ends the recursion if a next_pass chain loops back.
        if (m.NextPass is not null) ScanMaterial(m.NextPass, ref visited, ref unbound, ref kinds);
    }

    static void WalkKinds(string kind, GeometryInstance3D gi, string what, ref Dictionary<string, List<string>> kinds)
    {
        if (!kinds.TryGetValue(kind, out var l)) kinds[kind] = l = new();
        l.Add($"{gi.GetPath()} [{what}]");
    }

    /// <summary>
    /// The classic meta check must come before the generic ShaderMaterial arm; an empty resource
    /// path shows as "(inline)".
    /// </summary>
    internal static string ShaderKey(Material m) => m switch
    {
        null               => "no material",
        ShaderMaterial sm when sm.HasMeta(Engine_ClassicMaterial.ClassicMeta) => "classic",
        ShaderMaterial sm  => "shader " + (sm.Shader?.ResourcePath is { Length: > 0 } p ? p.GetFile() : "(inline)"),
        { }                => m.GetClass(),
    };

    /// <summary>Adds one resource of the given family and its estimated size in bytes.</summary>
    static void CountBytes(string kind, long size, ref Dictionary<string, int> count, ref Dictionary<string, long> bytes)
    {
        count[kind] = count.GetValueOrDefault(kind) + 1;
        bytes[kind] = bytes.GetValueOrDefault(kind) + size;
    }

    /// <summary>Walks a resource and what it references — materials, their shader uniforms,
    /// next_pass, and mesh surfaces. Dedupes on instance id.</summary>
    static void CountResource(Resource r, ref Dictionary<string, int> count, ref Dictionary<string, long> bytes, ref HashSet<ulong> seen)
    {
        // Resources saved at a plain path are skipped; only embedded ("::") and unsaved ones are counted.
        if (r is null || !seen.Add(r.GetInstanceId()) || (r.ResourcePath.Length > 0 && !r.ResourcePath.Contains("::"))) return;
        switch (r)
        {
            case ShaderMaterial sm:
                CountBytes("ShaderMaterial", 512, ref count, ref bytes);
                // Recursion with the shared seen set means a shader used by many materials is
                // counted once.
                CountResource(sm.Shader, ref count, ref bytes, ref seen);
                // A material without a shader yields an empty uniform list.
                foreach (Godot.Collections.Dictionary u in sm.Shader?.GetShaderUniformList(false) ?? new Godot.Collections.Array())
                {
                    // Textures and other resources bound to uniforms.
                    if (sm.GetShaderParameter(u["name"].AsStringName()).Obj is Resource sub)
                        CountResource(sub, ref count, ref bytes, ref seen);
                }
                CountResource(sm.NextPass, ref count, ref bytes, ref seen);
                break;
            case Shader sh:
                // The size here is the code length in characters.
                CountBytes(sh.Code.Contains("xr_ps_constants") ? "Shader(classic)" : "Shader", sh.Code.Length, ref count, ref bytes);
                break;
            case ImageTexture tex:
                var img = tex.GetImage();
                // A texture without an image is still counted, with zero bytes.
                CountBytes("ImageTexture", img == null ? 0 : img.GetData().Length, ref count, ref bytes);
                break;
            case ArrayMesh mesh:
                long tris = 0;
                for (int i = 0; i < mesh.GetSurfaceCount(); i++)
                {
                    // Sums vertex array lengths; at 40 bytes each, 1,000 vertices estimate 40,000
                    // bytes.
                    tris += mesh.SurfaceGetArrayLen(i);
                    CountResource(mesh.SurfaceGetMaterial(i), ref count, ref bytes, ref seen);
                }
                CountBytes("ArrayMesh", tris * 40L, ref count, ref bytes);   // 10 floats per vertex
                break;
            // Must stay after the ShaderMaterial case, since a ShaderMaterial is also a Material.
            case Material m:
                CountBytes(m.GetClass(), 256, ref count, ref bytes);
                CountResource(m.NextPass, ref count, ref bytes, ref seen);
                break;
            default:
                // Other types are still tallied by class, with no size estimate.
                CountBytes(r.GetClass(), 0, ref count, ref bytes);
                break;
        }
    }

    /// <summary>Formats three consecutive floats of a frame as a vector.</summary>
    static string FormatVector(int at, float[] themeFrame) =>
        $"({themeFrame[at]:0.###}, {themeFrame[at + 1]:0.###}, {themeFrame[at + 2]:0.###})";

    /// <summary>Reads the float at (x, y) of a raw row-major float image of width w.</summary>
    static float SampleFloat(int x, int y, byte[] raw, int w) =>
        BitConverter.ToSingle(raw, (y * w + x) * 4);

    /// <summary>Dot product of row r of a 4-column matrix with p.</summary>
    static float RowDot(int r, float[] rows, Vector4 p) =>
        rows[r * 4] * p.X + rows[r * 4 + 1] * p.Y + rows[r * 4 + 2] * p.Z + rows[r * 4 + 3] * p.W;

    /// <summary>Sets a uniform on every shader material along the next_pass chain whose shader
    /// declares it. Remembers per shader whether it declares the uniform.</summary>
    static void SetUniform(Material material, ref HashSet<ulong> seen, ref Dictionary<ulong, bool> declares, string uniform, Variant value, ref int applied)
    {
        for (var m = material; m is not null; m = m.NextPass)
        {
            // A material already in seen is skipped and its next pass is tried.
            if (m is not ShaderMaterial sm || !seen.Add(sm.GetInstanceId()) || sm.Shader is not { } shader) continue;

            // Cached per shader, so materials sharing a shader scan its uniform list once.
            if (!declares.TryGetValue(shader.GetInstanceId(), out var has))
            {
                foreach (Godot.Collections.Dictionary u in shader.GetShaderUniformList(false))
                    has |= u["name"].AsString() == uniform;
                declares[shader.GetInstanceId()] = has;
            }

            if (has)
            {
                sm.SetShaderParameter(uniform, value);
                applied++;
            }
        }
    }
}
