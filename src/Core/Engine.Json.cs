/*
 * Serializes a value to JSON, handing it to System.Text.Json's reflection serializer when runtime
 * code generation is available and otherwise walking the graph by hand. SerializeGraph first
 * rejects options it cannot reproduce, then GraphWriter recurses: scalars by runtime type,
 * dictionaries as objects, other enumerables as arrays, and anything else as an object built from
 * the members Members returns. Each nested value carries the static type its container declares,
 * found through GenericArgument, so element and member types follow the declarations. Member lists
 * are cached per type and field setting behind a lock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Peldelix.Core;

/// <summary>
/// The run's serializer seam.
///
/// Where code can be generated at run time it hands the value to
/// <c>System.Text.Json.JsonSerializer.Serialize</c>; elsewhere it writes the
/// graph itself, for default contracts only.
/// </summary>
public static class Engine_Json
{
    /// <summary>
    /// Shared justification for the trimming warnings suppressed on the reflection paths below.
    /// </summary>
    private const string ReflectedGraph = "Reads members of the runtime types in the graph. The game assembly and GodotSharp are trimmer roots, so their members stay; a trimmed framework type writes fewer members.";

    private static readonly JsonSerializerOptions DefaultOptions = new();
    /// <summary>
    /// Keyed by type and by whether fields are included, since the two give different lists;
    /// guarded by locking the dictionary itself.
    /// </summary>
    private static readonly Dictionary<(Type, bool), MemberInfo[]> MemberCache = new();

    public static string Serialize<T>(T value, JsonSerializerOptions? options = null)
    {
        // Without runtime code generation the declared type T becomes the graph writer's starting
        // contract.
        if (!RuntimeFeature.IsDynamicCodeSupported)
        {
            return SerializeGraph(value, typeof(T), options);
        }
        return ReflectionSerializer(value, options);
    }

    /// <summary>
    /// These suppressions rest on the caller: this method is reached only after
    /// IsDynamicCodeSupported has been checked.
    /// </summary>
    [UnconditionalSuppressMessage(
        "Trimming",
        "IL2026",
        Justification = "Runtime code generation is available on this path."
    )]
    [UnconditionalSuppressMessage(
        "AOT",
        "IL3050",
        Justification = "Runtime code generation is available on this path."
    )]
    private static string ReflectionSerializer<T>(T value, JsonSerializerOptions? options)
        => JsonSerializer.Serialize(value, options);

    /// <summary>
    /// Serialization when code is not generated at run time.
    ///
    /// The declared type supplies the member list unless it is object or the
    /// value is not of it; then the value's runtime type does.
    /// </summary>
    public static string SerializeGraph(
        object? value,
        Type declared,
        JsonSerializerOptions? options = null
    )
    {
        // A null argument shares one default options instance.
        options ??= DefaultOptions;
        // Options this writer cannot reproduce raise an exception rather than yield different
        // JSON; Never and WhenWritingNull are the only ignore conditions it honours.
        if (
            options.Converters.Count != 0
            || options.ReferenceHandler != null
            || (options.NumberHandling & JsonNumberHandling.WriteAsString) != 0
            || (
                options.DefaultIgnoreCondition
                    is not JsonIgnoreCondition.Never
                and not JsonIgnoreCondition.WhenWritingNull
            )
        )
        {
            throw new NotSupportedException(
                "Engine_Json writes default contracts only: no custom converters, reference handling, numbers as strings or ignore conditions other than WhenWritingNull"
            );
        }

        // A MaxDepth of 0 means the default, so 64 is used to give the depth check a real limit.
        var writerOptions = new JsonWriterOptions
        {
            Indented = options.WriteIndented,
            Encoder = options.Encoder,
            MaxDepth = options.MaxDepth == 0 ? 64 : options.MaxDepth,
        };

        using var stream = new MemoryStream();
        // The writer is disposed, and so flushed, in its own block before the stream is read;
        // reading inside it could miss buffered bytes.
        using (var writer = new Utf8JsonWriter(stream, writerOptions))
        {
            new GraphWriter(writer, options, writerOptions.MaxDepth)
                .Write(value, declared, 0);
        }
        // GetBuffer returns the whole backing array, which can be longer than the data, so only
        // Length bytes are decoded.
        return System.Text.Encoding.UTF8.GetString(stream.GetBuffer(), 0, (int)stream.Length);
    }

    /// <summary>
    /// Carries the writer, options and depth limit through the recursion without allocating per
    /// call.
    /// </summary>
    private readonly struct GraphWriter
    {
        private readonly Utf8JsonWriter _writer;
        private readonly JsonSerializerOptions _options;
        private readonly int _maxDepth;

        public GraphWriter(
            Utf8JsonWriter writer,
            JsonSerializerOptions options,
            int maxDepth
        )
        {
            _writer = writer;
            _options = options;
            _maxDepth = maxDepth;
        }

        public void Write(object? value, Type declared, int depth)
        {
            if (value is null)
            {
                _writer.WriteNullValue();
                return;
            }

            // A Nullable declaration uses its underlying type; object, or a value not of the
            // declared type, falls back to the runtime type, so a List<string> held as object is
            // walked as List<string>.
            Type contract = Nullable.GetUnderlyingType(declared) ?? declared;
            if (contract == typeof(object) || !contract.IsInstanceOfType(value))
            {
                contract = value.GetType();
            }

            // Scalars are tried before the depth check, so only containers and objects count
            // toward the limit.
            if (WriteScalar(value))
            {
                return;
            }
            // Depth grows by one per nesting level, so a self-referencing object stops here
            // instead of recursing without end.
            if (depth >= _maxDepth)
            {
                throw new JsonException(
                    $"A possible object cycle was detected, or the depth exceeds the maximum allowed depth of {_maxDepth}."
                );
            }

            // Types with the non-generic IDictionary, such as Dictionary<,>, come here first;
            // their value type is still read from the contract.
            if (value is IDictionary dictionary)
            {
                WriteDictionary(dictionary, contract, depth);
            }
            else if (
                value is IEnumerable pairs
                && (
                    GenericArgument(contract, typeof(IDictionary<,>), 1)
                    ?? GenericArgument(contract, typeof(IReadOnlyDictionary<,>), 1)
                ) is Type entry
            )
            {
                // Reached by enumerables that expose only a generic dictionary interface; items
                // are enumerated as key-value pairs.
                WriteGenericDictionary(pairs, entry, depth);
            }
            else if (value is IEnumerable sequence)
            {
                // Strings have already returned as scalars, so only real sequences reach this
                // branch.
                WriteSequence(sequence, contract, depth);
            }
            else
            {
                // Anything left is written from its contract's public members.
                WriteObject(value, contract, depth);
            }
        }

        /// <summary>
        /// Returns false for any value it does not write, letting Write go on to containers and
        /// objects.
        /// </summary>
        private bool WriteScalar(object value)
        {
            // Scalars are chosen by their runtime types.
            switch (value)
            {
                case string text:
                    _writer.WriteStringValue(text);
                    return true;
                case bool flag:
                    _writer.WriteBooleanValue(flag);
                    return true;
                case int number:
                    _writer.WriteNumberValue(number);
                    return true;
                case long number:
                    _writer.WriteNumberValue(number);
                    return true;
                case uint number:
                    _writer.WriteNumberValue(number);
                    return true;
                case ulong number:
                    _writer.WriteNumberValue(number);
                    return true;
                case short number:
                    _writer.WriteNumberValue(number);
                    return true;
                case ushort number:
                    _writer.WriteNumberValue(number);
                    return true;
                case byte number:
                    _writer.WriteNumberValue(number);
                    return true;
                case sbyte number:
                    _writer.WriteNumberValue(number);
                    return true;
                case decimal number:
                    _writer.WriteNumberValue(number);
                    return true;
                case float number:
                    // Non-finite values become named strings only when
                    // AllowNamedFloatingPointLiterals is set; otherwise they go to the writer
                    // unchanged.
                    if (float.IsFinite(number) || !NamedLiterals)
                    {
                        _writer.WriteNumberValue(number);
                    }
                    else
                    {
                        // The float widens to double; NaN and the infinities keep their meaning.
                        WriteNamedLiteral(number);
                    }
                    return true;
                case double number:
                    if (double.IsFinite(number) || !NamedLiterals)
                    {
                        _writer.WriteNumberValue(number);
                    }
                    else
                    {
                        WriteNamedLiteral(number);
                    }
                    return true;
                case char character:
                    _writer.WriteStringValue(character.ToString());
                    return true;
                // Enums are written as numbers, since any converter that could write names is
                // rejected up front.
                case System.Enum enumeration:
                    WriteEnum(enumeration);
                    return true;
                case System.Guid guid:
                    _writer.WriteStringValue(guid);
                    return true;
                case System.DateTime time:
                    _writer.WriteStringValue(time);
                    return true;
                case System.DateTimeOffset time:
                    _writer.WriteStringValue(time);
                    return true;
                case System.TimeSpan span:
                    // The invariant "c" format writes one day and two hours as "1.02:00:00".
                    _writer.WriteStringValue(
                        span.ToString("c", CultureInfo.InvariantCulture)
                    );
                    return true;
                case System.DateOnly date:
                    _writer.WriteStringValue(
                        date.ToString("O", CultureInfo.InvariantCulture)
                    );
                    return true;
                case System.Uri uri:
                    // OriginalString keeps the text the Uri was built from.
                    _writer.WriteStringValue(uri.OriginalString);
                    return true;
                case System.Version version:
                    _writer.WriteStringValue(version.ToString());
                    return true;
                case byte[] bytes:
                    _writer.WriteBase64StringValue(bytes);
                    return true;
                // JSON DOM values are copied through as they stand.
                case JsonNode node:
                    node.WriteTo(_writer, _options);
                    return true;
                case JsonElement element:
                    element.WriteTo(_writer);
                    return true;
                case JsonDocument document:
                    document.WriteTo(_writer);
                    return true;
                // These types are refused outright rather than walked member by member.
                case System.Type
                    or System.Delegate
                    or MemberInfo
                    or nint
                    or nuint:
                    throw new System.NotSupportedException(
                        $"Serialization and deserialization of '{value.GetType()}' instances is not supported."
                    );
                default:
                    return false;
            }
        }

        private bool NamedLiterals
            => (_options.NumberHandling & JsonNumberHandling.AllowNamedFloatingPointLiterals) != 0;

        private void WriteNamedLiteral(double number)
        {
            // NaN is tested first; the sign then picks between the two infinities.
            _writer.WriteStringValue(
                double.IsNaN(number)
                    ? "NaN"
                    : number > 0 ? "Infinity" : "-Infinity"
            );
        }

        private void WriteEnum(System.Enum value)
        {
            // Unsigned underlying types go through ToUInt64, so a ulong value above long.MaxValue
            // stays positive; signed ones go through ToInt64.
            if (
                System.Type.GetTypeCode(System.Enum.GetUnderlyingType(value.GetType()))
                    is TypeCode.Byte
                        or TypeCode.UInt16
                        or TypeCode.UInt32
                        or TypeCode.UInt64
            )
            {
                _writer.WriteNumberValue(
                    System.Convert.ToUInt64(value, CultureInfo.InvariantCulture)
                );
            }
            else
            {
                _writer.WriteNumberValue(
                    System.Convert.ToInt64(value, CultureInfo.InvariantCulture)
                );
            }
        }

        private void WriteDictionary(IDictionary dictionary, Type contract, int depth)
        {
            // For a non-generic dictionary such as Hashtable no generic argument is found, so each
            // value is written by its runtime type.
            Type entry = GenericArgument(contract, typeof(IDictionary<,>), 1)
                ?? GenericArgument(contract, typeof(IReadOnlyDictionary<,>), 1)
                ?? typeof(object);

            _writer.WriteStartObject();
            foreach (DictionaryEntry pair in dictionary)
            {
                _writer.WritePropertyName(KeyName(pair.Key));
                Write(pair.Value, entry, depth + 1);
            }
            _writer.WriteEndObject();
        }

        private string KeyName(object key)
        {
            // Formattable keys use the invariant culture, so a double key 1.5 is written "1.5" in
            // any locale; enum keys use their names, unlike enum values.
            string name = key switch
            {
                string text => text,
                System.Enum enumeration => enumeration.ToString(),
                System.IFormattable formattable
                    => formattable.ToString(null, CultureInfo.InvariantCulture),
                _ => key.ToString() ?? string.Empty,
            };
            // DictionaryKeyPolicy applies to keys of every kind, strings included.
            return _options.DictionaryKeyPolicy?.ConvertName(name) ?? name;
        }

        [UnconditionalSuppressMessage(
            "Trimming",
            "IL2075",
            Justification = ReflectedGraph
        )]
        private void WriteGenericDictionary(IEnumerable pairs, Type entry, int depth)
        {
            // Each item is a boxed KeyValuePair, so its Key and Value are read from its own type.
            _writer.WriteStartObject();
            foreach (object? pair in pairs)
            {
                // Items of a dictionary enumeration are pairs and not null; Key and Value are read
                // by reflection from the pair's own type.
                Type pairType = pair!.GetType();
                _writer.WritePropertyName(KeyName(pairType.GetProperty("Key")!.GetValue(pair)!));
                Write(pairType.GetProperty("Value")!.GetValue(pair), entry, depth + 1);
            }
            _writer.WriteEndObject();
        }

        private void WriteSequence(IEnumerable sequence, Type contract, int depth)
        {
            // Arrays give their element type directly; other sequences use IEnumerable<T>, and a
            // non-generic sequence falls back to object so each item uses its runtime type.
            Type entry = contract.IsArray
                ? contract.GetElementType()!
                : GenericArgument(contract, typeof(IEnumerable<>), 0) ?? typeof(object);

            _writer.WriteStartArray();
            foreach (object? item in sequence)
            {
                Write(item, entry, depth + 1);
            }
            _writer.WriteEndArray();
        }

        private void WriteObject(object value, Type contract, int depth)
        {
            _writer.WriteStartObject();
            // Members come most-derived type first, which sets the property order in the output.
            foreach (MemberInfo member in Members(contract, _options.IncludeFields))
            {
                // A member's own [JsonIgnore] condition stands in for the options' one; Always
                // leaves it out.
                JsonIgnoreCondition? ignore = member.GetCustomAttribute<JsonIgnoreAttribute>(inherit: false)?.Condition;
                if (ignore == JsonIgnoreCondition.Always)
                {
                    continue;
                }
                object? memberValue;
                Type declared;
                if (member is PropertyInfo property)
                {
                    // DoNotWrapExceptions lets a getter's exception surface as itself rather than
                    // wrapped in TargetInvocationException.
                    memberValue = property.GetValue(
                        value,
                        BindingFlags.DoNotWrapExceptions,
                        null,
                        null,
                        null
                    );
                    declared = property.PropertyType;
                }
                else
                {
                    var field = (FieldInfo)member;
                    memberValue = field.GetValue(value);
                    declared = field.FieldType;
                }

                // The member's own condition wins over the options: a [JsonIgnore] with Never
                // keeps a null even when the options drop nulls.
                if (
                    memberValue is null
                    && (ignore ?? _options.DefaultIgnoreCondition)
                        == JsonIgnoreCondition.WhenWritingNull
                )
                {
                    continue;
                }

                string name = member.Name;
                // A [JsonPropertyName] is written as given; otherwise PropertyNamingPolicy may change
                // the member's name.
                _writer.WritePropertyName(
                    member.GetCustomAttribute<JsonPropertyNameAttribute>(inherit: false)?.Name
                        ?? _options.PropertyNamingPolicy?.ConvertName(name) ?? name
                );
                // The member's declared type is passed on, so a Nullable or interface-typed member
                // keeps its contract.
                Write(memberValue, declared, depth + 1);
            }
            _writer.WriteEndObject();
        }
    }

    /// <summary>
    /// Reads members of the runtime types in the graph. The game assembly and
    /// GodotSharp are trimmer roots, so their members stay; a trimmed framework
    /// type writes fewer members.
    /// </summary>
    [UnconditionalSuppressMessage(
        "Trimming",
        "IL2070",
        Justification = ReflectedGraph
    )]
    [UnconditionalSuppressMessage(
        "Trimming",
        "IL2075",
        Justification = ReflectedGraph
    )]
    private static MemberInfo[] Members(Type type, bool includeFields)
    {
        // The lock covers only lookup and store; two threads may build the same list at once, and
        // the later store replaces an equal result.
        lock (MemberCache)
        {
            if (MemberCache.TryGetValue((type, includeFields), out MemberInfo[]? cached))
            {
                return cached;
            }
        }

        var types = new List<Type>();
        // Interfaces have no base chain, so the interface and every interface it inherits are
        // scanned.
        if (type.IsInterface)
        {
            types.Add(type);
            types.AddRange(type.GetInterfaces());
        }
        else
        {
            // Walks from the type toward its base, stopping before object or ValueType, so derived
            // types come first.
            for (Type? step = type; step != null && step != typeof(object) && step != typeof(System.ValueType); step = step.BaseType)
            {
                types.Add(step);
            }
        }

        var seen = new HashSet<string>(System.StringComparer.Ordinal);
        var members = new List<MemberInfo>();
        foreach (Type step in types)
        {
            foreach (PropertyInfo property in step.GetProperties(
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance
                    | BindingFlags.DeclaredOnly
            ))
            {
                // Only non-indexed properties with a public getter count; because derived types
                // are scanned first, a name redeclared in a base keeps the derived member.
                if (property.GetIndexParameters().Length == 0
                    && property.GetMethod is { IsPublic: true }
                    && seen.Add(property.Name))
                {
                    members.Add(property);
                }
            }

            if (!includeFields)
            {
                continue;
            }
            foreach (FieldInfo field in step.GetFields(
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance
                    | BindingFlags.DeclaredOnly
            ))
            {
                // Only public fields are taken, and a field whose name is already used by a
                // property is skipped.
                if (field.IsPublic && seen.Add(field.Name))
                {
                    members.Add(field);
                }
            }
        }

        MemberInfo[] result = members.ToArray();
        lock (MemberCache)
        {
            MemberCache[(type, includeFields)] = result;
        }
        return result;
    }

    [UnconditionalSuppressMessage(
        "Trimming",
        "IL2070",
        Justification = ReflectedGraph
    )]
    private static Type? GenericArgument(Type type, Type generic, int index)
    {
        // The type itself may be the generic definition, as with a declared IDictionary<string,
        // int>, which its own GetInterfaces does not list.
        if (type.IsGenericType && type.GetGenericTypeDefinition() == generic)
        {
            return type.GetGenericArguments()[index];
        }
        // The first matching interface wins when a type implements the generic more than once.
        foreach (Type item in type.GetInterfaces())
        {
            if (item.IsGenericType && item.GetGenericTypeDefinition() == generic)
            {
                return item.GetGenericArguments()[index];
            }
        }
        return null;
    }
}
