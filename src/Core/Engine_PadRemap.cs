using System;
using System.Collections.Generic;
using System.Linq;

namespace Peldelix.Core;

/// <summary>One player's pad inputs remapped into one another.
///
/// Each virtual button is a bitmask of the physical buttons driving it. The default
/// mask is its own bit, so an untouched remap is the pad as the game defined it.</summary>
public sealed partial class Engine_PadRemap
{
    /// <summary>Number of remappable virtual buttons.</summary>
    public const int Count = 16;

    /// <summary>Setting prefix for player one.</summary>
    public const string PlayerOnePrefix = "padmap_";

    /// <summary>Setting prefix for player two.</summary>
    public const string PlayerTwoPrefix = "padmap2_";

    /// <summary>The stored value of a button with nothing bound.</summary>
    public const string Unbound = "none";

    /// <summary>The value a remapped source must exceed to press a digital button.</summary>
    public const uint TriggerPressed = 30;

    /// <summary>
    /// Bumped by every actual change to either player's mapping, since it is static. A caller can
    /// compare it with a saved value to see whether any remap changed.
    /// </summary>
    public static int Generation { get; private set; }

    /// <summary>
    /// A fresh table in which every button drives only itself. For example, index 3 holds 0x0008.
    /// </summary>
    private static ushort[] Identity()
    {
        var sources = new ushort[Count];
        for (var i = 0; i < Count; i++)
        {
            sources[i] = (ushort)(1 << i);
        }

        return sources;
    }

    // One bit per PadInput value in the translated button word. The triggers have
    // no bit: they travel as analogue values.
    private static readonly uint[] Bits =
    [
        0x1000, 0x2000, 0x4000, 0x8000, 0x0100, 0x0200, 0, 0, 0x0040, 0x0080, 0x0010, 0x0020, 1, 2, 4, 8,
    ];

    private readonly ushort[] _sources = Identity();

    /// <summary>
    /// True only when every mask is exactly its own bit. A button bound to itself plus another
    /// input is not default.
    /// </summary>
    public bool IsDefault
    {
        get
        {
            for (var i = 0; i < Count; i++)
            {
                if (_sources[i] != 1 << i)
                {
                    return false;
                }
            }

            return true;
        }
    }

    /// <summary>Whether one virtual button is still driven by its own input.</summary>
    public bool IsDefaultFor(PadInput game) => _sources[(int)game] == 1 << (int)game;

    /// <summary>The physical buttons driving one virtual button, in value order.</summary>
    public IReadOnlyList<PadInput> Sources(PadInput game) => Unpack(_sources[(int)game]);

    /// <summary>The current face of a virtual button when its own input is shown:
    /// itself when it still owns the button, otherwise the lowest driver, or null
    /// when nothing drives it.</summary>
    public PadInput? Shown(PadInput game)
    {
        var mask = _sources[(int)game];
        // The button's own bit wins even inside a chord, so a chord that still includes the button
        // shows as the button itself.
        if ((mask & (1 << (int)game)) != 0)
        {
            return game;
        }

        for (var b = 0; b < Count; b++)
        {
            if ((mask & (1 << b)) != 0)
            {
                return (PadInput)b;
            }
        }

        return null;
    }

    /// <summary>Every virtual button a physical input still drives, in value order.</summary>
    public IReadOnlyList<PadInput> Targets(PadInput physical)
    {
        var targets = new List<PadInput>();
        for (var g = 0; g < Count; g++)
        {
            if ((_sources[g] & (1 << (int)physical)) != 0)
            {
                targets.Add((PadInput)g);
            }
        }

        return targets;
    }

    /// <summary>
    /// Duplicate inputs fold into the same bit, and an empty sequence stores 0, which unbinds the
    /// button. Generation moves only when the mask differs, so rereading an unchanged profile
    /// leaves it alone.
    /// </summary>
    public void Set(PadInput game, IEnumerable<PadInput> physical)
    {
        ushort mask = 0;
        foreach (var p in physical)
        {
            mask |= (ushort)(1 << (int)p);
        }

        if (_sources[(int)game] != mask)
        {
            _sources[(int)game] = mask;
            Generation++;
        }
    }

    public void Reset()
    {
        if (!IsDefault)
        {
            // Copies from a fresh identity table rather than editing in place.
            Array.Copy(Identity(), _sources, Count);
            Generation++;
        }
    }

    /// <summary>Remap one player's buttons and analogue triggers, in place. A digital
    /// source driving a trigger reads as fully pressed.</summary>
    public void Apply(ref uint buttons, ref uint leftTrigger, ref uint rightTrigger)
    {
        // A default table leaves the buttons and both triggers exactly as they came in.
        if (IsDefault)
        {
            return;
        }

        // Snapshot the inputs first, because every output is rebuilt from the pre-remap values.
        // Reading the word after it is cleared would lose the sources.
        var old = buttons;
        var oldLeftTrigger = leftTrigger;
        var oldRightTrigger = rightTrigger;
        // Clear every bit the table covers; the remapped ones are written back below.
        buttons &= ~0xF3FFu;
        // Both triggers restart at zero, so only remapped sources reach them. Bits 0x0400 and
        // 0x0800 fall outside the table and survive the clear above.
        rightTrigger = leftTrigger = 0;

        for (var output = 0; output < Count; output++)
        {
            var mask = _sources[output];
            // An unbound button contributes nothing and stays released.
            if (mask == 0)
            {
                continue;
            }

            uint value = 0;
            // Stops early once a source reaches 255.
            for (var b = 0; b < Count && value < byte.MaxValue; b++)
            {
                if ((mask & (1 << b)) == 0)
                {
                    continue;
                }

                // Trigger sources keep their analogue value, and a held digital source reads as
                // 255. The trigger arms come first, so their zero entries in Bits are never
                // tested.
                uint source = (PadInput)b switch
                {
                    PadInput.LT => oldLeftTrigger,
                    PadInput.RT => oldRightTrigger,
                    _ when (old & Bits[b]) != 0 => byte.MaxValue,
                    _ => 0u,
                };
                value = Math.Max(value, source);
            }

            if ((PadInput)output is PadInput.LT)
            {
                leftTrigger = Math.Max(leftTrigger, value);
            }
            else if ((PadInput)output is PadInput.RT)
            {
                rightTrigger = Math.Max(rightTrigger, value);
            }
            else if (value > TriggerPressed)
            {
                buttons |= Bits[output];
            }
        }
    }

    /// <summary>Set every button from a parsed profile, absent keys defaulting to
    /// self.</summary>
    public void Read(IReadOnlyDictionary<string, string> values, int player)
    {
        for (var i = 0; i < Count; i++)
        {
            var game = (PadInput)i;
            // A missing key or an unparsable value falls back to the button itself, while a stored
            // `none` parses to an empty list and unbinds it.
            IReadOnlyList<PadInput>? sources = values.TryGetValue(SettingKey(player, game), out var raw)
                ? ParseStored(raw)
                : null;
            Set(game, sources ?? [game]);
        }
    }

    /// <summary>Load both players from one parsed profile.</summary>
    public static void ReadAll(IReadOnlyDictionary<string, string> values)
    {
        For(1).Read(values, 1);
        For(2).Read(values, 2);
    }

    /// <summary>The settings key for a player's button: `padmap_` for player one,
    /// `padmap2_` for player two.</summary>
    public static string SettingKey(int player, PadInput game) =>
        (player == 2 ? PlayerTwoPrefix : PlayerOnePrefix) + Name(game).ToLowerInvariant();

    /// <summary>Parse a stored value: `none`, one name, or a comma-separated chord.
    /// Null when the chord holds no recognised name, so an unrecognised value keeps
    /// the button's default instead of silently unbinding it. Unknown names inside a
    /// chord are dropped.</summary>
    public static IReadOnlyList<PadInput>? ParseStored(string? raw)
    {
        // Whitespace and surrounding quotes are stripped, so `"A,B"` reads as `A,B`. Null or blank
        // input returns null and keeps the default.
        var text = (raw ?? string.Empty).Trim().Trim('"').Trim();
        if (text.Length == 0)
        {
            return null;
        }

        if (text.Equals(Unbound, StringComparison.OrdinalIgnoreCase))
        {
            return [];
        }

        var names = new List<PadInput>();
        foreach (var part in text.Split(','))
        {
            // Duplicates are dropped, keeping the order of first appearance.
            if (TryParse(part, out var input) && !names.Contains(input))
            {
                names.Add(input);
            }
        }

        return names.Count == 0 ? null : names;
    }

    /// <summary>The stored form of a chord: `none` when empty, else comma-separated.</summary>
    public static string Format(IReadOnlyList<PadInput> inputs) =>
        inputs.Count == 0 ? Unbound : string.Join(",", inputs.Select(Name));

    /// <summary>The stored and displayed name of an input.</summary>
    public static string Name(PadInput input) => input.ToString();

    /// <summary>The PadInput for a name: the enum names themselves, case-insensitively,
    /// plus common aliases.</summary>
    public static bool TryParse(string? name, out PadInput input)
    {
        var text = (name ?? string.Empty).Trim().ToLowerInvariant();
        switch (text)
        {
            case "leftshoulder" or "l1": input = PadInput.LB; return true;
            case "r1" or "rightshoulder": input = PadInput.RB; return true;
            case "l2" or "zl" or "triggerleft": input = PadInput.LT; return true;
            case "triggerright" or "r2" or "zr": input = PadInput.RT; return true;
            case "ls" or "leftstick": input = PadInput.L3; return true;
            case "rs" or "rightstick": input = PadInput.R3; return true;
            case "options" or "menu" or "plus" or "+": input = PadInput.Start; return true;
            case "view" or "share" or "minus" or "create" or "select" or "-": input = PadInput.Back; return true;
            case "up": input = PadInput.DpadUp; return true;
            case "down": input = PadInput.DpadDown; return true;
            case "left": input = PadInput.DpadLeft; return true;
            case "right": input = PadInput.DpadRight; return true;
        }

        input = default;
        // The letter check keeps numeric strings such as `3` out, which Enum.TryParse would
        // otherwise accept. IsDefined rejects names that resolve outside the enum.
        return text.Length > 0
            && char.IsLetter(text[0])
            && Enum.TryParse(text, true, out input)
            && Enum.IsDefined(input);
    }

    /// <summary>The button bit in the remap word's own layout.</summary>
    public static uint Bit(PadInput input) => Bits[(int)input];

    /// <summary>Analogue triggers, which are float-scanned and never digital-write-back.</summary>
    public static bool IsTrigger(PadInput input) => input is PadInput.LT or PadInput.RT;

    /// <summary>The button a glyph names. Null for the DPad cluster.</summary>
    public static PadInput? FromGlyphButton(string button) => button switch
    {
        "LS" => PadInput.L3,
        "RS" => PadInput.R3,
        "DPad" => null,
        _ => TryParse(button, out var input) ? input : null,
    };

    /// <summary>
    /// Ascending bit order, so lists come out in PadInput value order.
    /// </summary>
    private static IReadOnlyList<PadInput> Unpack(ushort mask)
    {
        var inputs = new List<PadInput>();
        for (var b = 0; b < Count; b++)
        {
            if ((mask & (1 << b)) != 0)
            {
                inputs.Add((PadInput)b);
            }
        }

        return inputs;
    }

    private static readonly Engine_PadRemap[] Players = [new Engine_PadRemap(), new Engine_PadRemap()];

    /// <summary>Player two's remap for 2, player one's for any other number.</summary>
    public static Engine_PadRemap For(int player) => Players[player == 2 ? 1 : 0];
}
