using System.Globalization;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable3;

/// <summary>
/// The menu's settings, read from the argument words the game publishes
/// when an options box opens.
/// </summary>
public static class Fable3OptionsState
{
    /// <summary>The codec's number of argument words.</summary>
    public const int Words = 18;

    /// <summary>The word only a ConfigQuestion box carries.</summary>
    public const int QueryWord = 15;

    /// <summary>
    /// Whether the open box's answer leaves it through the game (1), or the
    /// owning screen itself (0).
    /// </summary>
    public const int CanLoadWord = 17;

    /// <summary>
    /// Swapped whole here and never edited in place; null while no box is open.
    /// </summary>
    private static uint[]? _words;

    /// <summary>The open box's arguments, when the run-time object is up.</summary>
    public static uint[]? Current => _words;

    /// <summary>Ticks on every change, open or shut.</summary>
    public static ulong Generation { get; private set; }

    /// <summary>
    /// Read back out of an argument list: the box number hex on the wire,
    /// the rest decimal.
    /// </summary>
    public static uint[]? Parse(Engine_UiModel.GuiNativeCall call)
    {
        var arguments = call.Arguments;
        // A packet shorter than the codec's word count is not read at all.
        if (arguments == null || arguments.Count < Words)
        {
            return null;
        }
        if (!uint.TryParse(arguments[0].Text, NumberStyles.HexNumber,
                CultureInfo.InvariantCulture, out var box))
        {
            return null;
        }
        var words = new uint[Words];
        words[0] = box;
        for (var i = 1; i < Words; i++)
        {
            // The cast goes through int so a negative number keeps its bits: -1 lands as
            // 4294967295, not as an out-of-range double-to-uint cast.
            words[i] = (uint)(int)arguments[i].Number;
        }
        return words;
    }

    /// <summary>
    /// Lands arguments a packet just arrived with. Anything that does not
    /// read as the codec is left out - a malformed packet never empties a
    /// box that was open.
    /// </summary>
    public static void Stated(Engine_UiModel.GuiNativeCall call)
    {
        var words = Parse(call);
        if (words == null)
        {
            return;
        }
        _words = words;
        // Ticks on every packet that reads, even when the words repeat.
        Generation++;
    }

    /// <summary>The game closed a box; clears only if it was this one.</summary>
    public static void Closed(uint box)
    {
        // Read once, so the check and the clear see the same array.
        var open = _words;
        if (open == null || open[0] != box)
        {
            return;
        }
        _words = null;
        Generation++;
    }

    /// <summary>Turns one state of those words, and the game's volumes, into a snapshot.</summary>
    public static Fable3OptionsModel.Snapshot Snapshot(
        uint[] words, float gamma, float music, float sfx, float voice, int speaker)
    {
        // Only the words before the query word reach the model. The words must hold at least that
        // many entries, or the copy throws.
        var model = new uint[QueryWord];
        System.Array.Copy(words, model, QueryWord);
        if (speaker is >= 0 and <= 2)
        {
            // A speaker outside 0 to 2, such as the -1 default, leaves the game's own word in
            // place.
            model[3 + 4] = (uint)speaker;
        }
        var snapshot = Fable3OptionsModel.Parse(model, new[] { gamma, music, sfx, voice });
        // Words too short to hold the load word count as loading through the game.
        snapshot = snapshot with { CanLoad = words.Length <= CanLoadWord || words[CanLoadWord] != 0 };
        return snapshot;
    }
}
