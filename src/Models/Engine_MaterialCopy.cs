/*
 * Copies a ShaderMaterial by reading each shader uniform from the source and setting it on a fresh
 * material. It falls back to the engine's Duplicate(false) when the source has a script or a
 * uniform value cannot be carried over. ListOf caches each shader's uniform list in a weak table
 * that is cleared when the shader raises Changed, and DefaultOf caches each uniform's default,
 * which Values uses to accept or replace values that would otherwise force a fallback. Every
 * Shallow call records counts per caller site, per fallback reason and per reason-and-uniform key
 * under Gate, and Report returns them as nested dictionaries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Godot;
using Peldelix.Core;

namespace Peldelix.Models;

/// <summary>Duplicates shader materials without Resource.DuplicateSubResources.</summary>
public static class Engine_MaterialCopy
{
    /// <summary>
    /// Process-wide totals of copies built by hand and of fallbacks to Duplicate, changed with
    /// Interlocked so they can be read without Gate.
    /// </summary>
    public static long Made, FellBack;

    /// <summary>
    /// Counts hand-built copies where at least one uniform was accepted because it equalled its
    /// default or was replaced by it; it changes only under Gate.
    /// </summary>
    public static long MadeAtDefault;

    /// <summary>
    /// Cached description of one uniform of one shader; Default is filled lazily by DefaultOf and
    /// is shared by every material using that shader.
    /// </summary>
    private sealed class Uniform
    {
        public required StringName Name;
        public required Variant.Type Type;
        public required string HintString;
        /// <summary>
        /// Only uniforms with this flag are written to the copy.
        /// </summary>
        public required bool Stored;
        public Variant Default;
        /// <summary>
        /// Set together with Default under Gate, so a Default of Nil can still count as known.
        /// </summary>
        public bool DefaultKnown;
    }

    private sealed class Uniforms { public required Uniform[] List; }

    /// <summary>
    /// Weak keys let a cache entry vanish with its shader; the Changed handler in ListOf also
    /// removes it when the shader is edited.
    /// </summary>
    private static readonly ConditionalWeakTable<Shader, Uniforms> ByShader = new();

    /// <summary>
    /// Fills the uniform list and every default for a shader ahead of time, so later Shallow calls
    /// skip those engine queries; null is ignored.
    /// </summary>
    public static void WarmShader(Shader shader)
    {
        if (shader == null) return;
        foreach (var uniform in ListOf(shader)) DefaultOf(shader, uniform);
    }

    /// <summary>
    /// Marks shaders whose Changed signal is already connected, so each shader gets one handler
    /// even after its cache entry is removed and rebuilt.
    /// </summary>
    private static readonly ConditionalWeakTable<Shader, object> Watched = new();

    private static readonly object Gate = new();
    /// <summary>
    /// Reason values are used as indexes from 0, so this relies on the enum keeping its default
    /// consecutive numbering.
    /// </summary>
    private static readonly int ReasonCount = Enum.GetValues<Reason>().Length;
    private static readonly long[] Reasons = new long[ReasonCount];
    /// <summary>[0] made, [1] fell back, then one slot per reason.</summary>
    private static readonly Dictionary<string, long[]> BySite = new();
    private static readonly Dictionary<string, long> ByUniform = new();
    /// <summary>
    /// Caps distinct reason-and-uniform keys; once 48 exist, new keys are counted under "other".
    /// </summary>
    private const int UniformKeys = 48;

    public static ShaderMaterial Shallow(ShaderMaterial source,
        [CallerFilePath] string callerFile = "", [CallerMemberName] string callerMember = "")
    {
        var shader = source.Shader;
        var list = shader != null ? ListOf(shader) : Array.Empty<Uniform>();
        var reason = Reason.Script;
        var name = string.Empty;
        var atDefault = false;
        bool[]? borrowed = null;
        // Scripted materials skip Values and keep reason Script, so they always take the Duplicate
        // path. A null shader gives an empty list, so Values returns an empty array and the copy
        // is built with no shader.
        var values = source.GetScript().VariantType == Variant.Type.Nil
            ? Values(source, shader!, list, out reason, out name, out atDefault, out borrowed)
            : null;
        // Recorded before the counters change; the site key is the caller's file name without
        // extension plus its member name.
        Note(Path.GetFileNameWithoutExtension(callerFile) + "." + callerMember,
            values == null ? reason : null, name, atDefault);
        if (values == null)
        {
            Interlocked.Increment(ref FellBack);
            var begin = Engine_ServerSyncs.Begin();
            var duplicate = (ShaderMaterial)source.Duplicate(false);
            Engine_ServerSyncs.End(Engine_ServerSyncs.Site.MaterialDuplicate, begin);
            return duplicate;
        }
        Interlocked.Increment(ref Made);

        var copy = new ShaderMaterial
        {
            ResourceLocalToScene = source.ResourceLocalToScene,
            ResourceName = source.ResourceName,
        };
        // Render priority and next pass are copied only for spatial shaders. A ShaderMaterial next
        // pass is copied recursively under the same caller site, while any other next pass is
        // shared by reference.
        if (shader != null && shader.GetMode() == Shader.Mode.Spatial)
        {
            copy.RenderPriority = source.RenderPriority;
            copy.NextPass = source.NextPass is ShaderMaterial next
                ? Shallow(next, callerFile, callerMember)
                : source.NextPass;
        }
        copy.Shader = shader;
        for (var i = 0; i < list.Length; i++)
        {
            // Nil values and uniforms without the stored flag are skipped, so those parameters
            // stay unset on the copy.
            if (list[i].Stored && values[i].VariantType != Variant.Type.Nil)
                copy.SetShaderParameter(list[i].Name, values[i]);
            // Borrowed values are the cached defaults owned by the Uniform, so disposing them
            // would break later copies.
            if (!borrowed![i]) values[i].Dispose();
        }
        foreach (var meta in source.GetMetaList())
            using (var value = source.GetMeta(meta)) copy.SetMeta(meta, value);
        return copy;
    }

    /// <summary>
    /// Returns one value per uniform, or null with the first failing reason and uniform name. On
    /// failure it disposes everything it owns so far, and borrowed marks entries it does not own.
    /// </summary>
    private static Variant[]? Values(ShaderMaterial source, Shader shader, Uniform[] list,
        out Reason reason, out string failing, out bool atDefault, out bool[] borrowed)
    {
        reason = Reason.Unset;
        failing = string.Empty;
        atDefault = false;
        var values = new Variant[list.Length];
        borrowed = new bool[list.Length];
        for (var i = 0; i < list.Length; i++)
        {
            var value = source.GetShaderParameter(list[i].Name);
            // The engine accepts an integer for a float uniform, so carry it over as a float.
            if (list[i].Type == Variant.Type.Float && value.VariantType == Variant.Type.Int)
                value = Variant.From(value.AsDouble());
            var why = Incompatible(list[i], value);
            if (why is { } found)
            {
                // A value that fails a check is still accepted if it equals the uniform's default,
                // for example a Nil value against a Nil default. Unset and TypeMismatch values are
                // otherwise swapped for the default, while NullObject and ObjectClass cause a
                // fallback. PackedVector4 always falls back.
                if (found != Reason.PackedVector4 && shader != null)
                {
                    var fallback = DefaultOf(shader, list[i]);
                    if (SameValue(value, fallback))
                    {
                        why = null;
                        atDefault = true;
                    }
                    else if (found is Reason.Unset or Reason.TypeMismatch)
                    {
                        value.Dispose();
                        value = fallback;
                        borrowed[i] = true;
                        why = null;
                        atDefault = true;
                    }
                }
            }
            if (why is { } fellBack)
            {
                reason = fellBack;
                failing = list[i].Name.ToString();
                value.Dispose();
                for (var j = 0; j < i; j++) if (!borrowed[j]) values[j].Dispose();
                return null;
            }
            values[i] = value;
        }
        return values;
    }

    /// <summary>
    /// The order matters: Nil first, then type compatibility, and only then the object checks,
    /// which require the value to be an Object. The object's class must match the uniform's hint
    /// string.
    /// </summary>
    private static Reason? Incompatible(Uniform uniform, Variant value) => value.VariantType switch
    {
        Variant.Type.Nil => Reason.Unset,
        _ when !TypesCompatible(uniform.Type, value.VariantType) =>
            uniform.Type == Variant.Type.PackedVector4Array && value.VariantType == Variant.Type.PackedFloat32Array
                ? Reason.PackedVector4
                : Reason.TypeMismatch,
        Variant.Type.Object when value.AsGodotObject() is null => Reason.NullObject,
        Variant.Type.Object => value.AsGodotObject()!.IsClass(uniform.HintString) ? null : Reason.ObjectClass,
        _ => null,
    };

    /// <summary>
    /// Types from Rid through Array never count as equal. Scalar and math types compare their boxed
    /// values, and packed arrays compare element by element.
    /// </summary>
    private static bool SameValue(Variant value, Variant fallback)
    {
        var type = value.VariantType;
        if (type != fallback.VariantType) return false;
        return type switch
        {
            Variant.Type.Nil => true,
            >= Variant.Type.Rid and <= Variant.Type.Array => false,
            < Variant.Type.Rid => Equals(value.Obj, fallback.Obj),
            _ => StructuralComparisons.StructuralEqualityComparer.Equals(value.Obj, fallback.Obj),
        };
    }

    /// <summary>
    /// The engine query runs outside Gate. If two threads race, the first stored result wins, and
    /// both return that same cached Variant.
    /// </summary>
    private static Variant DefaultOf(Shader shader, Uniform uniform)
    {
        lock (Gate)
            if (uniform.DefaultKnown) return uniform.Default;
        var begin = Engine_ServerSyncs.Begin();
        var found = RenderingServer.ShaderGetParameterDefault(shader.GetRid(), uniform.Name);
        Engine_ServerSyncs.End(Engine_ServerSyncs.Site.ShaderParamDefault, begin);
        lock (Gate)
        {
            if (!uniform.DefaultKnown) { uniform.Default = found; uniform.DefaultKnown = true; }
            return uniform.Default;
        }
    }

    private static void Note(string site, Reason? fellBack, string uniform, bool atDefault)
    {
        lock (Gate)
        {
            if (!BySite.TryGetValue(site, out var stats)) BySite[site] = stats = new long[2 + ReasonCount];
            // A null reason means a hand-built copy, which bumps only the site's made slot and
            // possibly MadeAtDefault.
            if (fellBack is not { } reason) { stats[0]++; if (atDefault) MadeAtDefault++; return; }
            stats[1]++;
            stats[2 + (int)reason]++;
            Reasons[(int)reason]++;
            // For example, a type mismatch on uniform albedo is counted under the key
            // TypeMismatch:albedo.
            var key = reason + ":" + uniform;
            if (ByUniform.ContainsKey(key) || ByUniform.Count < UniformKeys)
                ByUniform[key] = ByUniform.GetValueOrDefault(key) + 1;
            else
                ByUniform["other"] = ByUniform.GetValueOrDefault("other") + 1;
        }
    }

    /// <summary>
    /// Returns a snapshot taken under Gate, with reasons at zero left out of both the global and
    /// the per-site maps.
    /// </summary>
    public static Dictionary<string, object> Report()
    {
        lock (Gate) return new()
        {
            ["made"] = Interlocked.Read(in Made),
            ["madeAtDefault"] = MadeAtDefault,
            ["fellBack"] = Interlocked.Read(in FellBack),
            ["reasons"] = ReasonCounts(Reasons, 0),
            ["sites"] = BySite.ToDictionary(
                kv => kv.Key,
                kv => (object)new Dictionary<string, object>
                {
                    ["made"] = kv.Value[0],
                    ["fellBack"] = kv.Value[1],
                    ["reasons"] = ReasonCounts(kv.Value, 2),
                }),
            ["uniforms"] = ByUniform.ToDictionary(kv => kv.Key, kv => (object)kv.Value),
        };
    }

    /// <summary>
    /// Offset 0 reads the global Reasons array; offset 2 skips the made and fell-back slots of a
    /// site array.
    /// </summary>
    private static Dictionary<string, object> ReasonCounts(long[] counts, int offset)
    {
        var result = new Dictionary<string, object>();
        for (var i = 0; i < ReasonCount; i++)
            if (counts[offset + i] != 0) result[((Reason)i).ToString()] = counts[offset + i];
        return result;
    }

/// <summary>
/// Why a copy fell back to Duplicate; Unset is also the starting value Values reports before any
/// failure.
/// </summary>
public enum Reason { Script, Unset, TypeMismatch, ObjectClass, NullObject, PackedVector4 }

    /// <summary>
    /// Types before Array must match exactly. From Array on, a match also holds between a generic
    /// Array value and any later type below Max, and the reverse. So a PackedFloat32Array for a
    /// PackedVector4Array uniform is not compatible.
    /// </summary>
    internal static bool TypesCompatible(Variant.Type uniform, Variant.Type cached) =>
        cached != Variant.Type.Nil && (cached < Variant.Type.Array
            ? uniform == cached
            : uniform == cached ||
              (cached == Variant.Type.Array && uniform > Variant.Type.Array && uniform < Variant.Type.Max) ||
              (cached > Variant.Type.Array && uniform == Variant.Type.Array));

    /// <summary>
    /// The cache is checked under Gate, but the uniform list is fetched outside it, so concurrent
    /// first calls may each build a list and the last one stored replaces the others.
    /// </summary>
    private static Uniform[] ListOf(Shader shader)
    {
        lock (Gate)
            if (ByShader.TryGetValue(shader, out var cached)) return cached.List;
        var begin = Engine_ServerSyncs.Begin();
        var list = shader.GetShaderUniformList(true);
        Engine_ServerSyncs.End(Engine_ServerSyncs.Site.ShaderUniformList, begin);
        var uniforms = new List<Uniform>(list.Count);
        foreach (var entry in list)
        {
            var dictionary = entry.AsGodotDictionary();
            var usage = dictionary["usage"].AsInt64();
            // Entries with usage 64 are left out, and Stored comes from the usage bit with value
            // 2.
            if (usage == 64) continue;
            uniforms.Add(new()
            {
                Name = dictionary["name"].AsStringName(),
                Type = (Variant.Type)dictionary["type"].AsInt64(),
                HintString = dictionary["hint_string"].AsString(),
                Stored = (usage & 2) != 0,
            });
        }
        var array = uniforms.ToArray();
        lock (Gate)
        {
            ByShader.AddOrUpdate(shader, new Uniforms { List = array });
            if (!Watched.TryGetValue(shader, out _))
            {
                // Gate is only a placeholder value here; the table is used as a set.
                Watched.Add(shader, Gate);
                /// <remarks>The weak reference: Changed keeps the subscriber alive, so a cache entry that dies with its shader must not also hold it.</remarks>
                var weak = new WeakReference<Shader>(shader);
                shader.Connect(Resource.SignalName.Changed, Callable.From(() =>
                {
                    if (weak.TryGetTarget(out var changed)) lock (Gate) ByShader.Remove(changed);
                }));
            }
        }
        return array;
    }
}
