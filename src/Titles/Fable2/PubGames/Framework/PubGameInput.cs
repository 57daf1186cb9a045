using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Game;

namespace Peldelix.Titles.Fable2.PubGames.Framework;

/// <summary>
/// Input:set{Trigger,Thumb,Button}Value with Trigger/1024, Thumb/32768 and a
/// stick deadzone (OutpostPubGames.cs:282-310).
///
/// Reads the launcher's first pad and, while the window has focus and the
/// pointer is free, the left mouse button as the board click.
/// </summary>
public static class PubGameInput
{
    /// <summary>
    /// Raw stick units out of 32768, so the left deadzone is about 24% of full travel.
    /// </summary>
    public const int LeftThumbDeadzone = 7849;
    public const int RightThumbDeadzone = 8689;

    public static string DeviceName =>
        Peldelix.Ui.Engine_UiInputMode.Touch ? "touch" :
        Peldelix.Ui.Engine_UiInputMode.Keycaps ? "keyboard" :
        Peldelix.Ui.Engine_UiKeyGlyphs.PadFamily + " pad, " + Peldelix.Ui.Engine_UiKeyGlyphs.Style + " glyphs";

    /// <summary>
    /// devices is the caller's focus gate - normally whether the host window has
    /// focus. Without it the board click is never read.
    /// </summary>
    public static Sample Read(bool devices)
    {
        // The board click needs the focus gate, a free pointer and a held left button all at once.
        PubGameInput.Sample sample = PubGameInput.FromPad(GameInput.Pad0, devices
            && Peldelix.Ui.Engine_UiPointer.Free
            && Godot.Input.IsMouseButtonPressed(MouseButton.Left));
        return sample;
    }

    /// <summary>
    /// Triggers are capped at 255. Pad buttons keep only their low 16 bits, and the board click
    /// sets 0x1000 on top of them.
    /// </summary>
    public static Sample FromPad(GameInput.PadState pad, bool boardClick) => new Sample(
        LeftTrigger: (int) Math.Min(pad.LeftTrigger, 255),
        RightTrigger: (int) Math.Min(pad.RightTrigger, 255),
        ThumbLX: pad.LeftX,
        ThumbLY: pad.LeftY,
        ThumbRX: pad.RightX,
        ThumbRY: pad.RightY,
        Buttons: (int) (pad.Buttons & 0xFFFF) | (boardClick ? 0x1000 : 0));

    /// <summary>
    /// Push a captured gamepad into slot 0 at the retail rates and deadzone.
    /// </summary>
    public static void Publish(PubGame game, Sample sample)
    {
        (double lx, double ly) = Stick(sample.ThumbLX, sample.ThumbLY, LeftThumbDeadzone);
        (double rx, double ry) = Stick(sample.ThumbRX, sample.ThumbRY, RightThumbDeadzone);
        game.SetPadValue(0, sample.LeftTrigger, sample.RightTrigger, lx, ly, rx, ry, sample.Buttons);
    }

    public static (double X, double Y) Stick(int x, int y, int deadzone)
    {
        // The deadzone is a square. Both axes must be inside it to zero the stick. Once either
        // axis leaves it, both pass through unscaled, so output jumps from 0 to about 0.24.
        if (Math.Abs(x) <= deadzone && Math.Abs(y) <= deadzone)
            return (0.0, 0.0);

        return (Normalise(x), Normalise(y));
    }

    /// <summary>
    /// Different divisors make both extremes exact: -32768 gives -1.0 and 32767 gives 1.0.
    /// </summary>
    private static double Normalise(int value) => value < 0 ? value / 32768.0 : value / 32767.0;

    public readonly record struct Sample(
        int LeftTrigger,
        int RightTrigger,
        int ThumbLX,
        int ThumbLY,
        int ThumbRX,
        int ThumbRY,
        int Buttons);
}

/// <summary>
/// Maps prompt labels to pad button names and builds the character-to-button
/// faces for a captured key layout.
/// </summary>
public static class PubGamePrompts
{
    public static readonly string[] Labels = ["a", "b", "x", "y", "ls", "rs", "lt", "rt", "lb", "rb"];

    /// <summary>
    /// onlyPromptSymbol, a client-private byte at client.h:755.
    /// </summary>
    public static bool IsPromptSymbol(Func<string, bool> hasLabel)
    {
        // OutpostPubGames.cs:7039-7058. Exactly "a"/"b"/"x"/"y".
        return hasLabel("a") && hasLabel("b") && hasLabel("x") && hasLabel("y");
    }

    /// <summary>
    /// Any label outside the ten known ones maps to null.
    /// </summary>
    public static string ButtonOfLabel(string label) => label switch
    {
        "a" => "A",
        "b" => "B",
        "x" => "X",
        "y" => "Y",
        "ls" => "LS",
        "rs" => "RS",
        "lt" => "LT",
        "rt" => "RT",
        "lb" => "LB",
        "rb" => "RB",
        _ => null,
    };

    /// <summary>
    /// Decision + the row at OutpostPubGames.cs:6916-6944. Characters claimed by more
    /// than one label are dropped from every row.
    /// </summary>
    public static Dictionary<int, string> Faces(IReadOnlyDictionary<string, int> labels, Func<int, IReadOnlyCollection<int>> charactersAt)
    {
        Dictionary<int, string> result = new();
        // No faces at all unless "a", "b", "x" and "y" are all present.
        if (!IsPromptSymbol(labels.ContainsKey))
            return result;

        List<(string Button, IReadOnlyCollection<int> Characters)> rows = new();
        foreach (string label in Labels)
        {
            // Labels not listed in Labels are ignored, and row order follows that array.
            if (labels.TryGetValue(label, out int key)
                && ButtonOfLabel(label) is string button)
            {
                rows.Add((button, charactersAt(key)));
            }
        }

        Dictionary<int, int> claims = new();
        // The set makes a character repeated within one row count once. Only sharing between rows
        // drops it: a character in both the A and B rows appears in neither.
        foreach ((string _, IReadOnlyCollection<int> characters) in rows)
            foreach (int character in new HashSet<int>(characters))
                claims[character] = claims.GetValueOrDefault(character) + 1;

        foreach ((string button, IReadOnlyCollection<int> characters) in rows)
            foreach (int character in characters)
                if (claims[character] == 1)
                    result[character] = button;

        return result;
    }
}
