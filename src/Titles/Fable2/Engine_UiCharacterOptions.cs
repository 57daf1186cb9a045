using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;
using Peldelix.Core;
using Peldelix.Hero;
using Peldelix.Ui;
using static Peldelix.Ui.Engine_UiMenuConstants;
using static Peldelix.Ui.Engine_UiMenuSources;

namespace Peldelix.Titles.Fable2;

/// <summary>
/// The hero's own body as an options page: a switch for automatic morphs, and the
/// sliders beneath it once the switch is off.
/// </summary>
public sealed class Engine_UiCharacterOptions : Engine_UiHostOptionsPage
{
    /// <summary>
    /// Reads each setting with an empty default and writes through the shared settings writer.
    /// </summary>
    public static readonly Engine_UiCharacterOptions Page =
        new(key => Engine_Switches.String(key, string.Empty), values => Engine_UiScreenActions.WriteSettings(values, null));

    /// <summary>The command that opens this page.</summary>
    public const string OpenCommand = "options:character:morphs";

    private readonly Func<string, string> _read;
    private readonly Func<IReadOnlyDictionary<string, string>, bool> _write;

    /// <summary>The page's first row as the player left it.</summary>
    private bool _automatic = true;

    public Engine_UiCharacterOptions(Func<string, string> read, Func<IReadOnlyDictionary<string, string>, bool> write)
    {
        _read = read;
        _write = write;
    }

    public override string Name => "CharacterMorphs";
    public override string Title => "Character - Morphs";

    /// <summary>
    /// The switch alone while morphs are automatic; the sliders as well once it is off.
    /// </summary>
    public override int Count => _automatic ? 1 : Engine_CharacterMorphs.Sliders.Length + 1;

    /// <summary>
    /// Row 0 is the switch, so slider rows are shifted by one.
    /// </summary>
    public override string RowTitle(int row) => row == 0 ? "Morphs" : Engine_CharacterMorphs.Sliders[row - 1].Label;

    /// <summary>"Off"/"On" for the switch, the slider's own steps otherwise.</summary>
    public override int Choices(int row) => row == 0 ? 2 : Engine_CharacterMorphs.Steps(Engine_CharacterMorphs.Sliders[row - 1]);

    public override string Caption(int row, int index)
    {
        if (row == 0)
        {
            // Index 1 means automatic, matching Changed and Read.
            return index == 0 ? "Off" : "On";
        }
        var slider = Engine_CharacterMorphs.Sliders[row - 1];
        var value = Engine_CharacterMorphs.Value(slider, index);
        if (slider.Input == HeroMorphInput.Age)
        {
            return value.ToString("0", CultureInfo.InvariantCulture);
        }
        if (slider.Input == HeroMorphInput.Morality)
        {
            // Only exactly 0, 1 and 0.5 get names. For example, 0.25 reads "25% good".
            return value == 0 ? "Evil" : value == 1 ? "Good" : value == 0.5f ? "Neutral" : $"{value * 100:0}% good";
        }
        if (slider.Input == HeroMorphInput.Purity)
        {
            return value == 0 ? "Corrupt" : value == 1 ? "Pure" : value == 0.5f ? "Neutral" : $"{value * 100:0}% pure";
        }
        // For example, 0.4 reads "40%".
        return (value * 100f).ToString("0", CultureInfo.InvariantCulture) + "%";
    }

    public override int[] Read()
    {
        // Reloads the stored switch, dropping any toggle that was not committed.
        _automatic = Engine_CharacterMorphs.Automatic(_read);
        var stats = Engine_CharacterMorphs.Read(_read);
        // Every slider keeps a slot even while automatic, so row indices stay aligned with
        // Sliders.
        var rows = new int[Engine_CharacterMorphs.Sliders.Length + 1];
        rows[0] = _automatic ? 1 : 0;
        for (var i = 0; i < Engine_CharacterMorphs.Sliders.Length; i++)
        {
            var slider = Engine_CharacterMorphs.Sliders[i];
            rows[i + 1] = Engine_CharacterMorphs.Index(slider, stats[slider.Input]);
        }
        return rows;
    }

    public override void Changed(int row, int index)
    {
        if (row == 0)
        {
            _automatic = index != 0;
        }
    }

    /// <summary>
    /// Reports whatever the writer returns.
    /// </summary>
    public override bool Commit(Func<int, int> index) => _write(Engine_CharacterMorphs.Values(index));
}
