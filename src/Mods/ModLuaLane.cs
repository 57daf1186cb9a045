using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Peldelix.Mods;

/// <summary>
/// The Lua text that carries calls and replies between the mod host and the game's Lua: the
/// chunks the host runs there (through run_lua) call the lane runtime's functions
/// (<see cref="ModLua.LaneRuntime"/>), and the records the Lua side signals back on
/// peldelix.ask and peldelix.answer are lines of values in the runtime's
/// <c>Peldelix._encode</c> form ('n' number, 'b1'/'b0' bool, 's' string with backslash and
/// newline escaped, '-' nil).
/// </summary>
public static class ModLuaLane
{
    /// <summary>A host call asked from Lua: Peldelix.ask_host(what, fn, a, b, c, d).</summary>
    public sealed record Ask(long Id, string What, object?[] Args, string Mod);

    /// <summary>What a call_lua chunk returned: ok, and its values up to the last non-nil one.</summary>
    public sealed record Reply(long Id, bool Ok, object?[] Values);

    /// <summary>A string as a Lua string literal on one line.</summary>
    public static string Literal(string text)
    {
        var builder = new StringBuilder(text.Length + 2).Append('"');
        foreach (var c in text)
        {
            switch (c)
            {
                case '\\': builder.Append("\\\\"); break;
                case '"': builder.Append("\\\""); break;
                case '\n': builder.Append("\\n"); break;
                case '\r': builder.Append("\\r"); break;
                default:
                    if (c < ' ')
                    {
                        builder.Append('\\').Append(((int)c).ToString("D3", CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        builder.Append(c);
                    }
                    break;
            }
        }
        return builder.Append('"').ToString();
    }

    /// <summary>A number as a Lua literal; infinities and NaN as the divisions that make them.</summary>
    public static string Literal(double value)
    {
        if (double.IsNaN(value)) return "(0/0)";
        if (double.IsPositiveInfinity(value)) return "(1/0)";
        if (double.IsNegativeInfinity(value)) return "(-1/0)";
        return value.ToString("R", CultureInfo.InvariantCulture);
    }

    public static string CallChunk(long id, string expression)
        => $"Peldelix._godot_call({id.ToString(CultureInfo.InvariantCulture)}, function() return {expression} end)";

    public static string ReplyChunk(long id, object? value)
        => $"Peldelix._host_reply({id.ToString(CultureInfo.InvariantCulture)}, {Value(value)})";

    public static string SignalChunk(string name, string payload)
        => $"Peldelix._godot_signal({Literal(name)}, {Literal(payload)})";

    /// <summary>Published values as {key, value, is_text} items; changed raises value_changed in Lua.</summary>
    public static string ValuesChunk(IEnumerable<(string Key, object Value, bool Text)> values, bool changed)
    {
        var builder = new StringBuilder("Peldelix._host_values({");
        var first = true;
        foreach (var (key, value, text) in values)
        {
            if (!first) builder.Append(", ");
            first = false;
            builder.Append('{').Append(Literal(key)).Append(", ").Append(Value(value))
                .Append(", ").Append(text ? "true" : "false").Append('}');
        }
        return builder.Append("}, ").Append(changed ? "true" : "false").Append(')').ToString();
    }

    /// <summary>Declares a resource pool in the Lua runtime (Peldelix.pool); an empty max key keeps its default.</summary>
    public static string PoolChunk(int player, string key, float max, float floor, float regen, float delay, string maxKey)
    {
        var options = $"max = {Literal(max)}, floor = {Literal(floor)}, regen = {Literal(regen)}, delay = {Literal(delay)}";
        if (maxKey.Length != 0) options += $", max_key = {Literal(maxKey)}";
        return $"Peldelix.pool({player.ToString(CultureInfo.InvariantCulture)}, {Literal(key)}, {{{options}}})";
    }

    /// <summary>"id\nwhat\na\nb\nc\nd\nmod"; null when the record is not one.</summary>
    public static Ask? ParseAsk(string payload)
    {
        var lines = (payload ?? string.Empty).Split('\n');
        if (lines.Length != 7 || !long.TryParse(lines[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var id)
            || lines[1].Length == 0)
        {
            return null;
        }
        var args = new object?[4];
        for (var i = 0; i < 4; i++)
        {
            if (!TryDecode(lines[2 + i], out args[i])) return null;
        }
        if (!TryDecode(lines[6], out var mod)) return null;
        return new Ask(id, lines[1], args, mod as string ?? string.Empty);
    }

    /// <summary>"id\nb1|b0\na\nb\nc\nd\ne"; null when the record is not one.</summary>
    public static Reply? ParseAnswer(string payload)
    {
        var lines = (payload ?? string.Empty).Split('\n');
        if (lines.Length != 7 || !long.TryParse(lines[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var id)
            || lines[1] is not ("b1" or "b0"))
        {
            return null;
        }
        var values = new object?[5];
        var count = 0;
        for (var i = 0; i < 5; i++)
        {
            if (!TryDecode(lines[2 + i], out values[i])) return null;
            if (values[i] != null) count = i + 1;
        }
        return new Reply(id, lines[1] == "b1", values[..count]);
    }

    private static bool TryDecode(string text, out object? value)
    {
        value = null;
        if (text == "-") return true;
        if (text == "b1" || text == "b0")
        {
            value = text == "b1";
            return true;
        }
        if (text.StartsWith('n'))
        {
            var number = text[1..];
            switch (number)
            {
                case "inf": value = double.PositiveInfinity; return true;
                case "-inf": value = double.NegativeInfinity; return true;
                case "nan": case "-nan": value = double.NaN; return true;
            }
            if (!double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)) return false;
            value = parsed;
            return true;
        }
        if (text.StartsWith('s'))
        {
            var builder = new StringBuilder(text.Length);
            for (var i = 1; i < text.Length; i++)
            {
                if (text[i] == '\\' && i + 1 < text.Length)
                {
                    i++;
                    builder.Append(text[i] == 'n' ? '\n' : text[i]);
                }
                else
                {
                    builder.Append(text[i]);
                }
            }
            value = builder.ToString();
            return true;
        }
        return false;
    }

    // A plain lane value (what the host's Plain gives) as a Lua expression.
    private static string Value(object? value)
    {
        switch (value)
        {
            case null: return "nil";
            case bool flag: return flag ? "true" : "false";
            case string text: return Literal(text);
            case double number: return Literal(number);
            case float number: return Literal(number);
            case long or int or uint or ulong or short or ushort or byte or sbyte:
                return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "0";
            case IDictionary dictionary:
            {
                var builder = new StringBuilder("{");
                foreach (DictionaryEntry entry in dictionary)
                {
                    builder.Append('[').Append(Literal(Convert.ToString(entry.Key, CultureInfo.InvariantCulture) ?? string.Empty))
                        .Append("] = ").Append(Value(entry.Value)).Append(", ");
                }
                return builder.Append('}').ToString();
            }
            case IEnumerable list:
            {
                var builder = new StringBuilder("{");
                foreach (var item in list)
                {
                    builder.Append(Value(item)).Append(", ");
                }
                return builder.Append('}').ToString();
            }
            default:
                return Literal(Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty);
        }
    }
}
