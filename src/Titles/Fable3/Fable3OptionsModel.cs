using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Peldelix.Titles.Fable3;

/// <summary>
/// The options box, built from one read of the game's options state.
///
/// The box is 15 words:
/// Box, Page, SelectedRow, Controller, Subtitles, Tutorial, Breadcrumb, Speaker, LanguageIndex,
/// LanguageCount, Flag108, Flag112, FromPause, Lite, CanSave; then Gamma, Music, Sfx, Voice as floats.
/// A box shorter than 15 words is taken as able to save.
/// </summary>
public static class Fable3OptionsModel
{
    /// <summary>
    /// Parse reads word 14 (CanSave) only when the box has all 15 words.
    /// </summary>
    public const int Words = 15;
    public const int Values = 4;

    /// <summary>
    /// Page numbers as the game reports them.
    /// </summary>
    public const int PageOptions = 1;
    public const int PageSaveManagement = 2;
    public const int PageGameSettings = 3;
    public const int PageGameSettingsLite = 4;
    public const int PageMultiplayer = 5;

    /// <summary>
    /// The section a page's stated texts are looked up under.
    /// </summary>
    public static string SectionPath(int page) => page switch
    {
        PageOptions => "Options.Sections.Options",
        PageSaveManagement => "Options.Sections.SaveManagement",
        PageGameSettings => "Options.Sections.GameSettings",
        PageGameSettingsLite => "Options.Sections.GameSettingsLite",
        PageMultiplayer => "Options.Sections.Multiplayer",
        _ => "Options",
    };

    /// <summary>
    /// The localization tag of a page's heading. Both game-settings pages share one heading.
    /// </summary>
    public static string PageTitle(int page) => page switch
    {
        PageOptions => "GUI_OPTIONS_TITLE",
        PageSaveManagement => "GUI_SAVE_MANAGEMENT",
        PageGameSettings or PageGameSettingsLite => "GUI_GAME_SETTINGS",
        _ => "GUI_OPTIONS_TITLE",
    };

    /// <summary>
    /// Needs at least 14 words and 4 values, or indexing throws. The length test comes before
    /// words[14], so a 14-word box never reads that word and counts as able to save. CanLoad is
    /// always true here.
    /// </summary>
    public static Snapshot Parse(uint[] words, float[] values) => new(
        Box: words[0],
        Page: (int)words[1],
        SelectedRow: (int)words[2],
        Controller: words[3] != 0,
        Subtitles: words[4] != 0,
        Tutorial: words[5] != 0,
        Breadcrumb: (int)words[6],
        Speaker: (int)words[7],
        LanguageIndex: (int)words[8],
        LanguageCount: (int)words[9],
        Flag108: words[10],
        Flag112: words[11],
        FromPause: words[12] != 0,
        Lite: words[13] != 0,
        Gamma: values[0],
        Music: values[1],
        Sfx: values[2],
        Voice: values[3],
        CanSave: words.Length < Words || words[14] != 0,
        CanLoad: true);

    /// <summary>
    /// A text bar of twenty cells for a value between 0 and 1, with the percentage printed beside it.
    /// </summary>
    public static string Slider(float value)
    {
        var clamped = value < 0f ? 0f : value > 1f ? 1f : value;
        // The clamp keeps filled between 0 and 20, so the empty-cell count 20 - filled is never
        // negative. For example, 0.47 gives 9.4, which rounds to 9 filled cells and 11 empty ones,
        // printed as 47%.
        var filled = (int)System.MathF.Round(clamped * 20f);
        var percent = (int)System.MathF.Round(clamped * 100f);
        return new string('■', filled) + new string('□', 20 - filled) + "  " + percent + "%";
    }

    /// <summary>
    /// Localization tags for the values the choice rows show.
    /// </summary>
    public static readonly string[] OnOff = { "TEXT_GUI_OPTIONS_OFF", "TEXT_GUI_OPTIONS_ON" };
    /// <summary>
    /// Indexed by the Breadcrumb word, 0 to 4. Other values show the first entry.
    /// </summary>
    public static readonly string[] Breadcrumbs =
        { "GUI_OPTIONS_BCRUMB_OFF", "GUI_OPTIONS_BCRUMB_LOW", "GUI_OPTIONS_BCRUMB_MEDIUM", "GUI_OPTIONS_BCRUMB_HIGH", "GUI_OPTIONS_BCRUMB_VERYHIGH" };
    /// <summary>Audio modes, indexed by the Speaker word.</summary>
    public static readonly string[] Speakers = { "GUI_SCREEN_OPTIONS_AUDIO_TV", "GUI_SCREEN_OPTIONS_AUDIO_HIFI", "GUI_SCREEN_OPTIONS_AUDIO_SURROUND" };

    /// <summary>
    /// The rows of the two settings pages; any other page gives none. Out-of-range choice indices
    /// show the first value of their list.
    /// </summary>
    public static List<Row> SettingsRows(Snapshot s, System.Func<string, string> resolve, IReadOnlyList<string> languages)
    {
        var rows = new List<Row>();
        // Falls back to tags[0], so every list passed in must be non-empty. Toggle and Bar store
        // the "_DESC" tag itself as the description, not resolved text.
        string Pick(string[] tags, int index) => resolve(index >= 0 && index < tags.Length ? tags[index] : tags[0]);
        Row Toggle(string name, string tag, bool on) => new(name, resolve(tag), Pick(OnOff, on ? 1 : 0), tag + "_DESC");
        Row Bar(string name, string tag, float value) => new(name, resolve(tag), Slider(value), tag + "_DESC");

        switch (s.Page)
        {
            case PageGameSettings:
                rows.Add(Toggle("Controller", "GUI_SCREEN_OPTIONS_INVERT_AIM", s.Controller));
                rows.Add(Toggle("Subtitles", "GUI_SCREEN_OPTIONS_SUBTITLES", s.Subtitles));
                rows.Add(Toggle("Tutorial", "GUI_SCREEN_OPTIONS_TUTORIAL_BOXES", s.Tutorial));
                rows.Add(Bar("Gamma", "GUI_SCREEN_OPTIONS_GAMMA", s.Gamma));
                rows.Add(new Row("Breadcrumb", resolve("GUI_SCREEN_OPTIONS_BREADCRUMB_SIZE"), Pick(Breadcrumbs, s.Breadcrumb), "GUI_SCREEN_OPTIONS_BREADCRUMB_SIZE_DESC"));
                rows.Add(Bar("Music", "GUI_SCREEN_OPTIONS_MUSIC", s.Music));
                rows.Add(Bar("SoundEffects", "GUI_SCREEN_OPTIONS_SOUNDS", s.Sfx));
                rows.Add(Bar("Voice", "GUI_SCREEN_OPTIONS_VOICE", s.Voice));
                rows.Add(new Row("SpeakerType", resolve("GUI_SCREEN_OPTIONS_AUDIO_SPEAKERS"), Pick(Speakers, s.Speaker), "GUI_SCREEN_OPTIONS_AUDIO_SPEAKERS_DESC"));
                break;
            case PageGameSettingsLite:
                // This is bounded by the languages list, not by LanguageCount. An index outside
                // the list shows an empty value.
                var language = s.LanguageIndex >= 0 && s.LanguageIndex < languages.Count ? languages[s.LanguageIndex] : string.Empty;
                rows.Add(new Row("Language", resolve("GUI_SCREEN_OPTIONS_LANGUAGE"), language, "GUI_SCREEN_OPTIONS_LANGUAGE_DESC"));
                rows.Add(Toggle("Subtitles", "GUI_SCREEN_OPTIONS_SUBTITLES", s.Subtitles));
                rows.Add(Bar("Gamma", "GUI_SCREEN_OPTIONS_GAMMA", s.Gamma));
                rows.Add(Bar("Music", "GUI_SCREEN_OPTIONS_MUSIC", s.Music));
                rows.Add(Bar("SoundEffects", "GUI_SCREEN_OPTIONS_SOUNDS", s.Sfx));
                rows.Add(Bar("Voice", "GUI_SCREEN_OPTIONS_VOICE", s.Voice));
                rows.Add(new Row("SpeakerType", resolve("GUI_SCREEN_OPTIONS_AUDIO_SPEAKERS"), Pick(Speakers, s.Speaker), "GUI_SCREEN_OPTIONS_AUDIO_SPEAKERS_DESC"));
                break;
        }
        return rows;
    }

    /// <summary>
    /// The rows of the pages that are lists of actions. Kick/Leave is shown on the multiplayer page,
    /// or on the options page while Flag108 is set.
    /// </summary>
    public static List<Row> ListRows(Snapshot s, System.Func<string, string> resolve, System.Func<string, string> stated)
    {
        var rows = new List<Row>();
        var section = SectionPath(s.Page);
        // A row's label and description are taken from the stated texts under the page's section
        // where a path is given, falling back to the localization tag and the description tag.
        Row Row(string name, string labelTag, string descriptionTag, string? labelPath = null, string? descriptionPath = null, bool ghosted = false)
        {
            // A null from stated means the path is absent, so the label falls back to the resolved
            // tag.
            var label = labelPath is null ? null : stated(section + "." + labelPath);
            label ??= resolve(labelTag);
            var described = descriptionPath is null ? null : stated(section + "." + descriptionPath);
            // The fallback is the raw description tag, unresolved. A row built from stated text
            // therefore holds text, while one built from the fallback holds a tag.
            described ??= descriptionTag;
            return new Row(name, label, string.Empty, described, ghosted);
        }

        switch (s.Page)
        {
            case PageOptions:
            case PageMultiplayer:
                var multiplayer = s.Page == PageMultiplayer;
                rows.Add(Row("SaveManagement", "GUI_SAVE_MANAGEMENT", "GUI_SAVE_MANAGEMENT_DESC",
                    multiplayer ? "SelectionText.SaveManagement" : "SelectionTitle.SaveManagment"));
                rows.Add(Row("GameSettings", "GUI_GAME_SETTINGS", "GUI_GAME_SETTINGS_DESC"));
                rows.Add(Row("NewGame", "GUI_NEW_GAME", "GUI_NEW_GAME_DESC",
                    multiplayer ? "SelectionText.NewGame" : "SelectionTitle.NewGame"));
                // Flag108 == 2 picks the disconnect-from-host label, and any other non-zero value
                // picks the kick label. With an empty description tag and no stated description,
                // the row's description is empty.
                if (multiplayer || s.Flag108 != 0)
                    rows.Add(Row("Kick/Leave", s.Flag108 == 2 ? "GUI_NET_PAUSED_DISCONNECT_FROM_HOST" : "GUI_ORB_INTERACT_KICK",
                        descriptionTag: string.Empty, labelPath: "SelectionText.Kick/Leave",
                        descriptionPath: "SelectionDesription.Kick/LeaveDescription"));
                break;
            case PageSaveManagement:
                rows.Add(Row("Save&Continue", "GUI_SCREEN_PAUSE_SAVE_AND_CONTINUE", "GUI_SCREEN_PAUSE_SAVE_AND_CONTINUE_DESC",
                    "SelectionText.Save&Continue", "SelectionDesription.SaveAndContDescription", ghosted: !s.CanSave));
                rows.Add(Row("LoadMangement", "GUI_SCREEN_LOAD_MANGEMENT", "GUI_SCREEN_LOAD_MANGEMENT_DESC",
                    "SelectionText.LoadMangement", "SelectionDesription.LoadDescription", ghosted: !s.CanLoad));
                break;
        }
        return rows;
    }

    /// <summary>
    /// Every row the box draws: the settings rows where the page has them, the action list otherwise.
    /// </summary>
    public static List<Row> Rows(Snapshot s, System.Func<string, string> resolve, IReadOnlyList<string> languages, System.Func<string, string> stated)
    {
        var settings = SettingsRows(s, resolve, languages);
        // Both settings pages always yield rows, so ListRows runs only for the other pages. A page
        // neither method knows gives an empty list.
        return settings.Count > 0 ? settings : ListRows(s, resolve, stated);
    }

    /// <summary>
    /// The non-empty stated texts that sit directly under a page's section, one row each, named by
    /// the rest of their path.
    /// </summary>
    public static List<Row> StatedRows(int page, IEnumerable<KeyValuePair<string, string>> statedTexts)
    {
        // An unknown page maps to "Options", so the prefix becomes "Options." and only direct
        // children of that root are listed.
        var prefix = SectionPath(page) + ".";
        var rows = new List<Row>();
        foreach (var (path, text) in statedTexts)
        {
            // Ordinal matching keeps path tests independent of culture. Empty texts are dropped,
            // so they never make blank rows.
            if (!path.StartsWith(prefix, System.StringComparison.Ordinal) || text.Length == 0) continue;
            var name = path[prefix.Length..];
            if (name.IndexOf('.') < 0) // Header lines, not the SelectionText/SelectionDesription halves
                rows.Add(new Row(name, text, string.Empty, string.Empty));
        }
        return rows;
    }

    /// <summary>
    /// One line of the box: a label, an optional value (empty on action rows), a description, and
    /// whether the row is greyed out.
    /// </summary>
    public readonly record struct Row(string Name, string Label, string Value, string Description, bool Ghosted = false);

    /// <summary>
    /// One read of everything the box shows.
    /// </summary>
    public readonly record struct Snapshot(
        uint Box, int Page, int SelectedRow, bool Controller, bool Subtitles, bool Tutorial,
        int Breadcrumb, int Speaker, int LanguageIndex, int LanguageCount,
        uint Flag108, uint Flag112, bool FromPause, bool Lite,
        float Gamma, float Music, float Sfx, float Voice, bool CanSave = true, bool CanLoad = true)
    {
        public bool CanSave { get; init; } = CanSave;
        public bool CanLoad { get; init; } = CanLoad;
    }

    /// <summary>A row's label, followed by its value after a fixed-width gap.</summary>
    public static string Line(Row row) => row.Value.Length == 0 ? row.Label : row.Label + "    " + row.Value;
}
