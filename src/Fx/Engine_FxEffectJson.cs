/*
 * Converts effect definitions between their in-memory model and a JSON file form, in both
 * directions. Serialize walks a Definition and writes its header, parts, emitters and systems,
 * putting model fields through reflection and writing only those that differ from a freshly
 * constructed instance; emitter timelines are grouped under params and vectors. Parse goes the
 * other way: each object starts from fresh model instances, keys are matched to fields by their
 * camelCase names, and every problem goes into one shared issue list with a slash-separated path
 * such as /effects/0/emitters/2/typeId. An effect is kept only when reading it added no error, so
 * warnings about unknown keys never drop it. Copy chains Serialize and Parse, so only what the
 * file form carries, plus the Pieces it re-adds, survives a copy.
 */
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace Peldelix.Fx;

/// <summary>
/// A mod's effect as JSON (fx/effects/&lt;name&gt;.json): the bank's own model, one effect object
/// per file or { "effects": [ ... ] }. Every field of the model is a key in camelCase, and a key
/// left out is the model's default. A generic parameter is params.&lt;name&gt; (or p0..p27) as
/// [[seconds, value], ...]; a vector parameter is vectors.vec0|vec1|vec2|lightColour as
/// [[seconds, x, y, z], ...]. Parts index the file's own emitters and systems (-1 for none).
/// </summary>
public static class Engine_FxEffectJson
{
    /// <summary>
    /// Serialize always writes this value, and Parse refuses a file whose format is any other
    /// number; a file that leaves format out is accepted.
    /// </summary>
    public const int Format = 1;

    /// <summary>One authored effect, with its own emitters and systems.</summary>
    public sealed class Definition
    {
        public string Name = string.Empty;
        public bool ZSortEmitters;
        public uint UpdateFrequency;
        public float Scale = 1f;
        /// <summary>
        /// Read back as a fixed-length array: because ReadValue is given this default as its
        /// pattern, a tint in a file must hold exactly three numbers.
        /// </summary>
        public float[] Tint = { 1f, 1f, 1f };
        public List<FxEmitter> Emitters { get; init; } = new();
        public List<FxSystemDef> Systems { get; init; } = new();
        public List<FxEffectPart> Parts { get; init; } = new();
        /// <summary>Recipe pieces; they come from recipes, not from the file.</summary>
        public List<Engine_FxRecipePieces.Piece> Pieces { get; init; } = new();
    }

    /// <summary>A problem found while reading a file; an error keeps its effect out.</summary>
    public sealed record Issue(bool Error, string Pointer, string Message);

    /// <summary>The name hash an effect is known by in the bank.</summary>
    public static uint HashOf(string name) => FxBank.Fnv1Lower(name);

    /// <summary>
    /// The id of an emitter or system an effect states without one: derived from the effect's
    /// name, the kind and the position, so the same file always gives the same ids.
    /// </summary>
    public static uint DerivedId(string effectName, string kind, int index)
    {
        // The kind and index make sibling ids differ, e.g. "smoke#emitter0" and "smoke#emitter1"
        // hash separately, and renaming the effect changes every derived id.
        uint id = FxBank.Fnv1Lower($"{effectName}#{kind}{index}");
        // 0 means "no id stated", so it is never handed out.
        return id == 0 ? 1u : id;
    }

    /// <summary>A deep copy, through the file form, so the copy shares nothing with the original.</summary>
    public static Definition Copy(Definition d)
    {
        // Both steps share one issue list, so the exception message carries every problem the
        // reread raised.
        var issues = new List<Issue>();
        // Serialize writes a single effect object, so a clean reread yields exactly one
        // Definition; zero means an error dropped it.
        var copies = Parse(Serialize(d), issues);
        if (copies.Count != 1)
            throw new InvalidDataException("effect '" + d.Name + "' does not read back: " + string.Join("; ", issues.Select(i => i.Message)));
        // Pieces have no key in the file form, so they are carried over by hand; the copy's list
        // holds the same piece objects as the original's.
        copies[0].Pieces.AddRange(d.Pieces);
        return copies[0];
    }

    // Slot names of the generic parameters; other slots are p<slot>.
    private static readonly Dictionary<int, string> ParamNames = new()
    {
        [2] = "rate", [3] = "rateSpread", [4] = "speed", [5] = "speedSpread", [6] = "accelDirScale",
        [7] = "gravityScale", [8] = "globalWindScale", [9] = "velX", [10] = "velY", [11] = "velZ", [12] = "wind",
        [15] = "lightRange", [16] = "lightIntensity", [17] = "lightCutoff", [18] = "lightFadeRamp",
        [24] = "lightConeAngle", [26] = "attractRadius", [27] = "attractStrength",
    };

    /// <summary>
    /// The array position is the vector's index: ReadVectors maps 0, 1 and 2 to Vec0, Vec1 and Vec2
    /// and 3 to LightColour, and WriteEmitter writes them in that same order.
    /// </summary>
    private static readonly string[] VectorNames = { "vec0", "vec1", "vec2", "lightColour" };

    /// <summary>
    /// Emitter type ids that ReadEmitter accepts; any other value is reported as an error and drops
    /// the effect.
    /// </summary>
    private static readonly HashSet<uint> EntityTypes = new() { 0, 3, 4, 5, 6, 7, 8, 9 };

    // The role flags and the named slots are derived by LinkParameters, and the timelines are
    // written under params and vectors, so none of them is a plain key.
    private static readonly HashSet<string> DerivedEmitterFields = new(StringComparer.Ordinal) { "HasMotion", "IsAttractor", "IsSpline", "IsLight" };

    /// <summary>
    /// Only public instance fields are reflected, so properties and private state of the model
    /// types never reach the file.
    /// </summary>
    private static FieldInfo[] PlainFields(Type type) => type.GetFields(BindingFlags.Public | BindingFlags.Instance)
        .Where(f => f.FieldType != typeof(FxTimeline) && f.FieldType != typeof(FxTimeline[]) && f.FieldType != typeof(FxVectorTimeline)
            && !(type == typeof(FxEmitter) && DerivedEmitterFields.Contains(f.Name)))
        .ToArray();

    private static readonly FieldInfo[] EmitterFields = PlainFields(typeof(FxEmitter));
    /// <summary>
    /// Visuals is a list of nested objects, so it is removed here and written and read separately
    /// as the visuals array.
    /// </summary>
    private static readonly FieldInfo[] SystemFields = PlainFields(typeof(FxSystemDef)).Where(f => f.Name != nameof(FxSystemDef.Visuals)).ToArray();
    private static readonly FieldInfo[] VisualFields = PlainFields(typeof(FxVisual));

    /// <summary>
    /// Turns a field name into its key, e.g. TypeId becomes typeId; ReadField uses the same
    /// function, so writing and reading agree on every key.
    /// </summary>
    private static string Camel(string name) => char.ToLowerInvariant(name[0]) + name[1..];

    #region Serialize

    /// <summary>The file form of one effect.</summary>
    public static string Serialize(Definition d)
    {
        using var stream = new MemoryStream();
        // The writer sits in its own using block so that disposing it flushes its buffered output
        // into the stream before ToArray reads it.
        using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
        {
            w.WriteStartObject();
            w.WriteNumber("format", Format);
            w.WriteString("name", d.Name);
            // Written only when true, since a missing key leaves the field false on reading.
            if (d.ZSortEmitters) w.WriteBoolean("zSortEmitters", true);
            w.WriteNumber("updateFrequency", d.UpdateFrequency);
            w.WriteNumber("scale", d.Scale);
            w.WritePropertyName("tint");
            WriteValue(w, d.Tint);
            w.WriteStartArray("parts");
            foreach (var p in d.Parts)
            {
                w.WriteStartObject();
                w.WriteNumber("emitter", p.Emitter);
                w.WriteNumber("system", p.System);
                w.WriteNumber("group", p.Group);
                w.WriteNumber("vector", p.Vector);
                // -1 is the part's default on reading, so leaving the key out round-trips the same
                // value.
                if (p.TrailSystem != -1) w.WriteNumber("trailSystem", p.TrailSystem);
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteStartArray("emitters");
            foreach (var e in d.Emitters) WriteEmitter(w, e);
            w.WriteEndArray();
            w.WriteStartArray("systems");
            foreach (var s in d.Systems)
            {
                w.WriteStartObject();
                // Each system is compared with a new FxSystemDef, so a system that keeps every
                // default is written as just its visuals array.
                WriteFields(w, s, new FxSystemDef(), SystemFields);
                w.WriteStartArray("visuals");
                foreach (var v in s.Visuals)
                {
                    w.WriteStartObject();
                    WriteFields(w, v, new FxVisual(), VisualFields);
                    w.WriteEndObject();
                }
                w.WriteEndArray();
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteEndObject();
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    private static void WriteEmitter(Utf8JsonWriter w, FxEmitter e)
    {
        w.WriteStartObject();
        WriteFields(w, e, new FxEmitter(), EmitterFields);
        // The params object is opened only when a first slot has keys, so an emitter with no
        // timelines writes no empty params or vectors object.
        bool open = false;
        for (int slot = 0; slot < e.Generic.Length; slot++)
        {
            var keys = Engine_FxBankWriter.KeysOf(e.Generic[slot]);
            if (keys.Count == 0) continue;
            if (!open) { w.WriteStartObject("params"); open = true; }
            // Named slots use their name, other slots use p plus the slot, e.g. slot 2 is written
            // as rate and slot 13 as p13; ReadParams accepts both forms.
            w.WriteStartArray(ParamNames.TryGetValue(slot, out var name) ? name : "p" + slot);
            foreach (var (t, v) in keys) { w.WriteStartArray(); w.WriteNumberValue(t); w.WriteNumberValue(v); w.WriteEndArray(); }
            w.WriteEndArray();
        }
        if (open) w.WriteEndObject();
        // Reset so the vectors object is opened lazily in the same way as params.
        open = false;
        // The order must match VectorNames, which gives each timeline its key.
        var vectors = new[] { e.Vec0, e.Vec1, e.Vec2, e.LightColour };
        for (int i = 0; i < vectors.Length; i++)
        {
            var keys = Engine_FxBankWriter.KeysOf(vectors[i]);
            if (keys.Count == 0) continue;
            if (!open) { w.WriteStartObject("vectors"); open = true; }
            w.WriteStartArray(VectorNames[i]);
            foreach (var (t, x, y, z) in keys)
            {
                w.WriteStartArray(); w.WriteNumberValue(t); w.WriteNumberValue(x); w.WriteNumberValue(y); w.WriteNumberValue(z); w.WriteEndArray();
            }
            w.WriteEndArray();
        }
        if (open) w.WriteEndObject();
        w.WriteEndObject();
    }

    // Writes every field that differs from a fresh instance's.
    private static void WriteFields(Utf8JsonWriter w, object model, object defaults, FieldInfo[] fields)
    {
        foreach (var f in fields)
        {
            var value = f.GetValue(model);
            // Skipping default values keeps files short; reading starts from a new instance, so an
            // omitted key comes back with the same default.
            if (SameValue(value, f.GetValue(defaults))) continue;
            w.WritePropertyName(Camel(f.Name));
            WriteValue(w, value);
        }
    }

    /// <summary>
    /// Arrays are compared by content, not reference, since a fresh instance holds its own array
    /// objects that would never be reference-equal.
    /// </summary>
    private static bool SameValue(object? a, object? b) => (a, b) switch
    {
        (float[] x, float[] y) => x.AsSpan().SequenceEqual(y),
        (float[][] x, float[][] y) => x.Length == y.Length && x.Zip(y).All(p => p.First.AsSpan().SequenceEqual(p.Second)),
        _ => Equals(a, b),
    };

    private static void WriteValue(Utf8JsonWriter w, object? value)
    {
        switch (value)
        {
            case float f: w.WriteNumberValue(f); break;
            case int i: w.WriteNumberValue(i); break;
            case uint u: w.WriteNumberValue(u); break;
            case bool b: w.WriteBooleanValue(b); break;
            case string s: w.WriteStringValue(s); break;
            case float[] a: w.WriteStartArray(); foreach (var f in a) w.WriteNumberValue(f); w.WriteEndArray(); break;
            case float[][] rows: w.WriteStartArray(); foreach (var row in rows) WriteValue(w, row); w.WriteEndArray(); break;
            default: w.WriteNullValue(); break;
        }
    }

    #endregion
    #region Parse

    /// <summary>
    /// Reads the effects of a file. Every problem is added to <paramref name="issues"/>; an
    /// effect with an error is left out of the result, one with only warnings is kept.
    /// </summary>
    public static List<Definition> Parse(string json, List<Issue> issues)
    {
        var found = new List<Definition>();
        JsonDocument document;
        // Malformed JSON gives a single error with an empty path and no effects.
        try { document = JsonDocument.Parse(json); }
        catch (JsonException ex) { issues.Add(new Issue(true, string.Empty, "not JSON: " + ex.Message)); return found; }
        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) { issues.Add(new Issue(true, string.Empty, "expected an effect object or { \"effects\": [ ... ] }")); return found; }
            // With an effects key the root is treated as a wrapper, and each item is read as an
            // effect at /effects/<index>.
            if (root.TryGetProperty("effects", out var list))
            {
                if (list.ValueKind != JsonValueKind.Array) { issues.Add(new Issue(true, "/effects", "expected an array of effects")); return found; }
                int i = 0;
                foreach (var item in list.EnumerateArray())
                {
                    if (ReadEffect(item, "/effects/" + i, issues) is { } d) found.Add(d);
                    i++;
                }
                // In wrapper form only effects and format are meaningful at the root; anything
                // else is only a warning.
                foreach (var p in root.EnumerateObject())
                    if (p.Name != "effects" && p.Name != "format") issues.Add(new Issue(false, "/" + p.Name, "unknown key, ignored"));
                // The format is checked after reading so that every effect's issues are still
                // reported, but a bad format discards all of them.
                if (root.TryGetProperty("format", out var format) && !CheckFormat(format, "/format", issues)) found.Clear();
            }
            else if (ReadEffect(root, string.Empty, issues) is { } d) found.Add(d);
        }
        return found;
    }

    private static bool CheckFormat(JsonElement format, string pointer, List<Issue> issues)
    {
        // Whole numbers only: 1.0 passes TryGetInt32 but 1.5 or "1" do not and are refused.
        if (format.ValueKind == JsonValueKind.Number && format.TryGetInt32(out int f) && f == Format) return true;
        issues.Add(new Issue(true, pointer, $"format {format} is not one this reader knows (expected {Format})"));
        return false;
    }

    private static Definition? ReadEffect(JsonElement o, string at, List<Issue> issues)
    {
        if (o.ValueKind != JsonValueKind.Object) { issues.Add(new Issue(true, at, "expected an effect object")); return null; }
        // Errors already in the list come from earlier effects, so counting them first lets the
        // final check see only this effect's errors.
        int errors = issues.Count(i => i.Error);
        var d = new Definition();
        bool named = false;
        foreach (var p in o.EnumerateObject())
        {
            string here = at + "/" + p.Name;
            switch (p.Name)
            {
                // A bad format here adds an error and so drops just this effect.
                case "format": CheckFormat(p.Value, here, issues); break;
                case "name":
                    // A name that is present but not a non-empty string is reported here, and the
                    // named check below does not repeat it.
                    if (p.Value.ValueKind == JsonValueKind.String && p.Value.GetString() is { Length: > 0 } name) { d.Name = name; named = true; }
                    else issues.Add(new Issue(true, here, "expected the effect's name as a non-empty string"));
                    break;
                case "zSortEmitters": if (ReadValue(p.Value, typeof(bool), null, here, issues, out var z)) d.ZSortEmitters = (bool)z!; break;
                case "updateFrequency": if (ReadValue(p.Value, typeof(uint), null, here, issues, out var u)) d.UpdateFrequency = (uint)u!; break;
                case "scale": if (ReadValue(p.Value, typeof(float), null, here, issues, out var s)) d.Scale = (float)s!; break;
                case "tint": if (ReadValue(p.Value, typeof(float[]), d.Tint, here, issues, out var t)) d.Tint = (float[])t!; break;
                // Repeated keys are read one after another, so a second parts, emitters or systems
                // array appends to the first, while a repeated scalar key keeps the later value.
                case "parts": ReadArray(p.Value, here, issues, (item, pointer) => { if (ReadPart(item, pointer, issues) is { } part) d.Parts.Add(part); }); break;
                case "emitters": ReadArray(p.Value, here, issues, (item, pointer) => { if (ReadEmitter(item, pointer, issues) is { } e) d.Emitters.Add(e); }); break;
                case "systems": ReadArray(p.Value, here, issues, (item, pointer) => { if (ReadSystem(item, pointer, issues) is { } sys) d.Systems.Add(sys); }); break;
                default: issues.Add(new Issue(false, here, "unknown key, ignored")); break;
            }
        }
        // The TryGetProperty check keeps a present but invalid name from being reported twice.
        if (!named && !o.TryGetProperty("name", out _)) issues.Add(new Issue(true, at + "/name", "an effect needs a name"));
        // Parts may only name the file's own emitters and systems.
        for (int i = 0; i < d.Parts.Count; i++)
        {
            var part = d.Parts[i];
            // An emitter is required: -1 is out of range, e.g. with 2 emitters only 0 and 1 pass.
            if (part.Emitter < 0 || part.Emitter >= d.Emitters.Count)
                issues.Add(new Issue(true, $"{at}/parts/{i}/emitter", $"emitter {part.Emitter} is not one of the file's {d.Emitters.Count} emitter(s)"));
            // System and trail may be -1 for none; with 2 systems the accepted range is -1 to 1.
            if (part.System < -1 || part.System >= d.Systems.Count)
                issues.Add(new Issue(true, $"{at}/parts/{i}/system", $"system {part.System} is not -1 or one of the file's {d.Systems.Count} system(s)"));
            if (part.TrailSystem < -1 || part.TrailSystem >= d.Systems.Count)
                issues.Add(new Issue(true, $"{at}/parts/{i}/trailSystem", $"system {part.TrailSystem} is not -1 or one of the file's {d.Systems.Count} system(s)"));
        }
        // Any new error, whether in a part, emitter, system or field, drops the whole effect,
        // while warnings keep it.
        return issues.Count(i => i.Error) == errors ? d : null;
    }

    private static void ReadArray(JsonElement value, string at, List<Issue> issues, Action<JsonElement, string> read)
    {
        if (value.ValueKind != JsonValueKind.Array) { issues.Add(new Issue(true, at, "expected an array")); return; }
        int i = 0;
        // Each item gets its index in the path, so an issue names e.g. /effects/0/emitters/3.
        foreach (var item in value.EnumerateArray()) read(item, at + "/" + i++);
    }

    private static FxEffectPart? ReadPart(JsonElement o, string at, List<Issue> issues)
    {
        if (o.ValueKind != JsonValueKind.Object) { issues.Add(new Issue(true, at, "expected a part object")); return null; }
        // These defaults stand for any key left out: no system, no trail, vector 0 and group 0.
        int emitter = -1, system = -1, vector = 0, trail = -1;
        uint group = 0;
        bool hasEmitter = false;
        foreach (var p in o.EnumerateObject())
        {
            string here = at + "/" + p.Name;
            switch (p.Name)
            {
                case "emitter": if (ReadValue(p.Value, typeof(int), null, here, issues, out var e)) { emitter = (int)e!; hasEmitter = true; } break;
                case "system": if (ReadValue(p.Value, typeof(int), null, here, issues, out var s)) system = (int)s!; break;
                case "group": if (ReadValue(p.Value, typeof(uint), null, here, issues, out var g)) group = (uint)g!; break;
                case "vector": if (ReadValue(p.Value, typeof(int), null, here, issues, out var v)) vector = (int)v!; break;
                case "trailSystem": if (ReadValue(p.Value, typeof(int), null, here, issues, out var t)) trail = (int)t!; break;
                default: issues.Add(new Issue(false, here, "unknown key, ignored")); break;
            }
        }
        // Only a missing emitter key returns null; an emitter of the wrong type already has an
        // error, and the part is returned with emitter -1, which the range check in ReadEffect
        // also flags.
        if (!hasEmitter && !o.TryGetProperty("emitter", out _)) { issues.Add(new Issue(true, at + "/emitter", "a part needs an emitter")); return null; }
        return new FxEffectPart(emitter, system, group, vector, trail);
    }

    private static FxEmitter? ReadEmitter(JsonElement o, string at, List<Issue> issues)
    {
        if (o.ValueKind != JsonValueKind.Object) { issues.Add(new Issue(true, at, "expected an emitter object")); return null; }
        var e = new FxEmitter();
        foreach (var p in o.EnumerateObject())
        {
            string here = at + "/" + p.Name;
            // params and vectors hold timelines that the field list excludes, so they are handled
            // before the generic field lookup.
            if (p.Name == "params") ReadParams(p.Value, here, e, issues);
            else if (p.Name == "vectors") ReadVectors(p.Value, here, e, issues);
            else ReadField(e, EmitterFields, p, here, issues);
        }
        // Checked after all keys so the key order does not matter; the emitter is still returned
        // and the error drops its effect in ReadEffect.
        if (!EntityTypes.Contains(e.TypeId)) issues.Add(new Issue(true, at + "/typeId", $"entity type {e.TypeId} has no layout in the bank (0, 3 to 9)"));
        // The named slots and role flags follow the type, as the bank's loader links them.
        Engine_FxBank.LinkParameters(e);
        return e;
    }

    private static void ReadParams(JsonElement o, string at, FxEmitter e, List<Issue> issues)
    {
        if (o.ValueKind != JsonValueKind.Object) { issues.Add(new Issue(true, at, "expected an object of parameter timelines")); return; }
        foreach (var p in o.EnumerateObject())
        {
            string here = at + "/" + p.Name;
            // Looks the key up among the slot names first, with -1 as the result when no name
            // matches.
            int slot = ParamNames.FirstOrDefault(n => n.Value == p.Name, new(-1, string.Empty)).Key;
            // Falls back to the numeric form p0 to p27, e.g. p13 is slot 13, p2 is slot 2 just
            // like rate, and p28 is unknown.
            if (slot < 0 && p.Name.Length > 1 && p.Name[0] == 'p' && int.TryParse(p.Name[1..], out int n) && n is >= 0 and < 28) slot = n;
            if (slot < 0) { issues.Add(new Issue(false, here, "unknown parameter, ignored")); continue; }
            // A timeline with a bad row is skipped as a whole, so the slot keeps its previous
            // timeline and the error drops the effect.
            if (ReadKeys(p.Value, 1, here, issues) is not { } rows) continue;
            // Each row is [seconds, value]; only the first two numbers are taken, and ReadKeys has
            // already made sure there are exactly two.
            e.Generic[slot] = Engine_FxBank.MakeTimeline(slot, rows.Select(r => (r[0], r[1])).ToList());
        }
    }

    private static void ReadVectors(JsonElement o, string at, FxEmitter e, List<Issue> issues)
    {
        if (o.ValueKind != JsonValueKind.Object) { issues.Add(new Issue(true, at, "expected an object of vector timelines")); return; }
        foreach (var p in o.EnumerateObject())
        {
            string here = at + "/" + p.Name;
            int index = Array.IndexOf(VectorNames, p.Name);
            if (index < 0) { issues.Add(new Issue(false, here, "unknown vector, ignored")); continue; }
            if (ReadKeys(p.Value, 3, here, issues) is not { } rows) continue;
            // Rows are [seconds, x, y, z], each checked by ReadKeys to hold four numbers.
            var timeline = Engine_FxBank.MakeVecTimeline(index, rows.Select(r => (r[0], r[1], r[2], r[3])).ToList());
            switch (index)
            {
                case 0: e.Vec0 = timeline; break;
                case 1: e.Vec1 = timeline; break;
                case 2: e.Vec2 = timeline; break;
                default: e.LightColour = timeline; break;
            }
        }
    }

    // Keys as [seconds, value...] rows of 1 + width numbers.
    private static List<float[]>? ReadKeys(JsonElement value, int width, string at, List<Issue> issues)
    {
        if (value.ValueKind != JsonValueKind.Array) { issues.Add(new Issue(true, at, $"expected keys as [[seconds, {(width == 1 ? "value" : "x, y, z")}], ...]")); return null; }
        var rows = new List<float[]>();
        int i = 0;
        foreach (var row in value.EnumerateArray())
        {
            // The pattern array fixes the row length at 1 + width, e.g. 2 for a parameter and 4
            // for a vector, and the first bad row ends the whole list.
            if (!ReadValue(row, typeof(float[]), new float[width + 1], at + "/" + i++, issues, out var read)) return null;
            rows.Add((float[])read!);
        }
        return rows;
    }

    private static FxSystemDef? ReadSystem(JsonElement o, string at, List<Issue> issues)
    {
        if (o.ValueKind != JsonValueKind.Object) { issues.Add(new Issue(true, at, "expected a system object")); return null; }
        var s = new FxSystemDef();
        foreach (var p in o.EnumerateObject())
        {
            string here = at + "/" + p.Name;
            if (p.Name == "visuals")
                ReadArray(p.Value, here, issues, (item, pointer) =>
                {
                    // A visual that is not an object is reported and skipped, and the rest of the
                    // array is still read.
                    if (item.ValueKind != JsonValueKind.Object) { issues.Add(new Issue(true, pointer, "expected a visual object")); return; }
                    var v = new FxVisual();
                    foreach (var f in item.EnumerateObject()) ReadField(v, VisualFields, f, pointer + "/" + f.Name, issues);
                    s.Visuals.Add(v);
                });
            else ReadField(s, SystemFields, p, here, issues);
        }
        return s;
    }

    private static void ReadField(object model, FieldInfo[] fields, JsonProperty p, string at, List<Issue> issues)
    {
        // Matching is on the exact camelCase key, so e.g. TypeId or typeid in a file is an unknown
        // key and only warns.
        var field = fields.FirstOrDefault(f => Camel(f.Name) == p.Name);
        if (field is null) { issues.Add(new Issue(false, at, "unknown key, ignored")); return; }
        // The field's current value is passed as the pattern, so a fixed-length array field keeps
        // its length, and a failed read leaves the field as it was.
        if (ReadValue(p.Value, field.FieldType, field.GetValue(model), at, issues, out var value)) field.SetValue(model, value);
    }

    // One value of a field's type; a fixed-length array keeps the length of the default it replaces.
    private static bool ReadValue(JsonElement value, Type type, object? like, string at, List<Issue> issues, out object? read)
    {
        read = null;
        string? problem = null;
        if (type == typeof(float))
        {
            // A number that does not give a finite float, such as one too large for a float, is
            // refused, so NaN and infinity never get into the model.
            if (value.ValueKind == JsonValueKind.Number && value.TryGetSingle(out float f) && float.IsFinite(f)) read = f;
            else problem = "expected a number";
        }
        else if (type == typeof(int))
        {
            // A fraction such as 2.5 or a value beyond the int range fails TryGetInt32 and is
            // reported.
            if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int i)) read = i;
            else problem = "expected a whole number";
        }
        else if (type == typeof(uint))
        {
            if (value.ValueKind == JsonValueKind.Number && value.TryGetUInt32(out uint u)) read = u;
            else problem = "expected a whole number from 0 to 4294967295";
        }
        else if (type == typeof(bool))
        {
            if (value.ValueKind is JsonValueKind.True or JsonValueKind.False) read = value.GetBoolean();
            else problem = "expected true or false";
        }
        else if (type == typeof(string))
        {
            if (value.ValueKind == JsonValueKind.String) read = value.GetString();
            else problem = "expected a string";
        }
        else if (type == typeof(float[]))
        {
            // A non-empty pattern fixes the length, e.g. the tint needs 3; an empty or missing
            // pattern, as with a plain float[] type, allows any length.
            int length = like is float[] { Length: > 0 } d ? d.Length : -1;
            var numbers = new List<float>();
            if (value.ValueKind == JsonValueKind.Array)
                foreach (var item in value.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.Number && item.TryGetSingle(out float f) && float.IsFinite(f)) numbers.Add(f);
                    else { problem = "expected an array of numbers"; break; }
                }
            else problem = "expected an array of numbers";
            // The length is checked only when every item was a valid number, so each array gets at
            // most one error.
            if (problem is null && length >= 0 && numbers.Count != length) problem = $"expected {length} numbers";
            if (problem is null) read = numbers.ToArray();
        }
        else if (type == typeof(float[][]))
        {
            var rows = new List<float[]>();
            if (value.ValueKind == JsonValueKind.Array)
            {
                int i = 0;
                foreach (var item in value.EnumerateArray())
                {
                    // Each point must have exactly three numbers; on a bad point the error is
                    // already recorded with its own path, so this returns without adding another.
                    if (!ReadValue(item, typeof(float[]), new float[3], at + "/" + i++, issues, out var row)) return false;
                    rows.Add((float[])row!);
                }
                read = rows.ToArray();
            }
            else problem = "expected an array of [x, y, z] points";
        }
        else problem = "this key cannot be read";
        if (problem is null) return true;
        issues.Add(new Issue(true, at, problem));
        return false;
    }

    #endregion
}
