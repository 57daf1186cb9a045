using System;
using System.Globalization;

namespace Peldelix.Mods;

/// <summary>
/// What one row in a mod is about: an item, a weapon, an expression or a will slot.
///
/// <para>The subject is read from the command the row runs, or failing that from the row's own name
/// (<c>item:0x00009a5c</c>, <c>expression:…</c>, <c>will:0</c>–<c>will:7</c>).</para>
/// </summary>
public static class ModRowSubject
{
    /// <summary>A record of the item catalogue (<c>0x…</c>).</summary>
    public const string Item = "item";

    /// <summary>A record of the weapon catalogue (<c>0x…</c>).</summary>
    public const string Weapon = "weapon";

    /// <summary>A record of the expression catalogue (<c>0x…</c>).</summary>
    public const string Expression = "expression";

    /// <summary>A will slot (0–7).</summary>
    public const string Will = "will";

    /// <summary>The ability id of the first of the eight will slots.</summary>
    public const int FirstWillAbility = 7;

    /// <summary>The row for an item.</summary>
    public static string ItemRow(uint record) => Item + ":" + Hex(record);

    /// <summary>The row for an expression.</summary>
    public static string ExpressionRow(uint record) => Expression + ":" + Hex(record);

    /// <summary>The row for a will slot.</summary>
    public static string WillRow(int spell) => Will + ":" + spell.ToString(CultureInfo.InvariantCulture);

    /// <summary>A record in hex: <c>0x00009a5c</c>, eight digits.</summary>
    public static string Hex(uint record) => "0x" + record.ToString("x8", CultureInfo.InvariantCulture);

    /// <summary>
    /// The row's subject: the command's, if it states one, otherwise the one the row's own name gives.
    /// </summary>
    public static Subject Of(string row, string command)
    {
        // A subject stated by the command always overrides the one taken from the row's name.
        Subject from = OfCommand(command);
        return from.Stated ? from : OfRowName(row);
    }

    /// <summary>The subject a command addresses, or none.</summary>
    public static Subject OfCommand(string command)
    {
        // A null command is treated as empty.
        string text = (command ?? string.Empty).Trim();
        if (text.Length == 0)
            return Subject.None;

        // Prefixes are matched case-sensitively. A zero or unparseable record falls through to the
        // later checks.
        string? item = After(text, "Inventory:use:");
        if (item is not null && Record(item) is { } i)
            return new(Item, Hex(i), -1);

        string? weapon = After(text, "Inventory:equip:");
        if (weapon is not null && Record(weapon) is { } w)
            return new(Weapon, Hex(w), -1);

        // Learn and unlearn map the same way. Example: "Ability:learn:9" is will slot 2.
        // NumberStyles.None rejects signs and spaces.
        string? will = After(text, "Ability:learn:") ?? After(text, "Ability:unlearn:");
        if (will is not null)
        {
            // Only the eight ability ids from FirstWillAbility on are will slots.
            return int.TryParse(will, NumberStyles.None, CultureInfo.InvariantCulture, out int spell)
                && spell >= FirstWillAbility && spell <= FirstWillAbility + 7
                ? new(Will, string.Empty, spell - FirstWillAbility)
                : Subject.None;
        }

        // Only a bare record with no colon counts as an expression. Example: "39516" and "0x9a5c"
        // both give "0x00009a5c".
        if (text.IndexOf(':') < 0 && Record(text) is { } expression)
            return new(Expression, Hex(expression), -1);

        return Subject.None;
    }

    /// <summary>The subject a row is about from its own name, or none.</summary>
    public static Subject OfRowName(string row)
    {
        // An empty name falls through to None, since no prefix matches.
        string text = (row ?? string.Empty).Trim();

        string? item = After(text, "item:");
        if (item is not null && Record(item) is { } i)
            return new(Item, Hex(i), -1);

        string? expression = After(text, "expression:");
        if (expression is not null && Record(expression) is { } e)
            return new(Expression, Hex(e), -1);

        // Here the number is the slot itself, not an ability id. "will:3" is slot 3.
        string? will = After(text, "will:");
        if (will is not null && int.TryParse(will, NumberStyles.None, CultureInfo.InvariantCulture, out int spell)
            && spell >= 0 && spell <= 7)
            return new(Will, string.Empty, spell);

        return Subject.None;
    }

    /// <summary>A nonzero record written in hex (<c>0x…</c>) or decimal, or <c>null</c>.</summary>
    private static uint? Record(string text)
    {
        string value = text.Trim();
        uint record;
        // The "0x" prefix is matched ignoring case, and only hex digits may follow it. Values over
        // uint.MaxValue fail to parse.
        bool parsed = value.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? uint.TryParse(value.AsSpan(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out record)
            : uint.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out record);
        // Zero is refused, so "0x0" and "0" both give null.
        return parsed && record != 0 ? record : null;
    }

    /// <summary>The rest of the text after a prefix, or <c>null</c> if it does not open with one.</summary>
    private static string? After(string text, string prefix)
        => text.StartsWith(prefix, StringComparison.Ordinal) ? text[prefix.Length..] : null;

    /// <summary>One row's subject: what kind of thing, and which one.</summary>
    public readonly record struct Subject(string Kind, string Definition, int Spell)
    {
        /// <summary>No subject at all — the row is about something else, or nothing.</summary>
        public static readonly Subject None = new(string.Empty, string.Empty, -1);

        /// <summary>Whether the row named one at all.</summary>
        public bool Stated => Kind.Length != 0;
    }
}
