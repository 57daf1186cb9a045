/*
 * Keeps the game's built-in verbs and a growing list of title verbs, and joins them on each read
 * of Game. AddTitleVerbs and Game lock the same list, so a read never sees a half-finished append.
 * Of walks that joined list and keeps the longest matching name, the same rule Engine_UiCommandSet
 * uses for prefix verbs.
 */
using System;
using System.Collections.Generic;
using Peldelix.Core;

namespace Peldelix.Ui;

public static class Engine_UiVerbs
{
    /// <summary>
    /// Files a title's own verbs; they are never removed.
    /// </summary>
    public static void AddTitleVerbs(IEnumerable<Engine_UiVerb> verbs)
    {
        lock (TitleVerbs) TitleVerbs.AddRange(verbs);
    }

    /// <summary>
    /// An empty list means any list, because Engine_UiVerb.RunsOn passes when Lists.Count is zero.
    /// </summary>
    public static readonly Engine_UiCommandList[] Anywhere = [];
    public static readonly Engine_UiCommandList[] PauseOnly = [Engine_UiCommandList.Pause];
    public static readonly Engine_UiCommandList[] FrontEndOnly = [Engine_UiCommandList.FrontEnd];

    /// <summary>The lists a guest screen's verbs run on</summary>
    public static readonly Engine_UiCommandList[] GuestScreen =
        [Engine_UiCommandList.Screen, Engine_UiCommandList.Revealed];

    // ---- the built-in verbs ----

    public static readonly Engine_UiVerb Opens = new(
        "Opens:", "Opens:<menu>",
        "opens a menu ui/templates.json defines as a list over this one; B returns",
        Anywhere);

    public static readonly Engine_UiVerb Lua = new(
        "Mod:lua:", "Mod:lua:<function>[:<arg>]",
        "calls a global Lua function (or table.function) in the game VM with the argument " +
        "and the mod_menu_row table",
        Anywhere);

    public static readonly Engine_UiVerb OpenScreen = new(
        "Screen:open:", "Screen:open:<id>",
        "opens a host-owned screen: the game's (achievements 1013, multiplayer 1014) or a " +
        "screens record a mod states (id 1000 and up) with a menu and a presentation, " +
        "filled by its provider",
        Anywhere);

    public static readonly Engine_UiVerb Options = new(
        "options:", "options:<page>",
        "opens a host options page (options:weather, options:mod:<mod>)",
        Anywhere);

    public static readonly Engine_UiVerb SettingToggle = new(
        "setting:toggle:", "setting:toggle:<key>",
        "flips a config switch between true and false",
        Anywhere);

    public static readonly Engine_UiVerb SettingCycle = new(
        "setting:cycle:", "setting:cycle:<key>:<a>,<b>,...",
        "steps a config switch through its values",
        Anywhere);

    public static readonly Engine_UiVerb SettingSet = new(
        "setting:set:", "setting:set:<key>=<value>",
        "writes a config switch",
        Anywhere);

    /// <summary>
    /// The name has no trailing colon, so only the exact string "screen:back" matches, and the
    /// handler's argument is empty.
    /// </summary>
    public static readonly Engine_UiVerb ScreenBack = new(
        "screen:back", "screen:back",
        "closes a guest screen through its own back lever",
        GuestScreen);

    public static readonly Engine_UiVerb ScreenDismiss = new(
        "screen:dismiss", "screen:dismiss",
        "dismisses a one-off guest panel",
        GuestScreen);

    public static readonly Engine_UiVerb ScreenUnlearn = new(
        "screen:unlearn", "screen:unlearn",
        "the guest's own Y press (code 39) to the current screen",
        GuestScreen);

    public static readonly Engine_UiVerb ScreenSelect = new(
        "screen:select", "screen:select",
        "A on a guest screen whose rows it does not answer by identity",
        GuestScreen);

    public static readonly Engine_UiVerb BoxDismiss = new(
        "box:dismiss", "box:dismiss",
        "dismisses the display box standing over a screen",
        GuestScreen);

    /// <summary>
    /// Run refuses this verb on any other list, with text such as "'QuitToDesktop' runs on the
    /// front-end list only; this row is on the pause list".
    /// </summary>
    public static readonly Engine_UiVerb QuitToDesktop = new(
        "QuitToDesktop", "QuitToDesktop",
        "leaves the app from the title (in a game, PauseQuit: saves first)",
        FrontEndOnly);

    /// <summary>
    /// As a prefix verb, "Net:book" reaches its handler with the argument "book": the four
    /// characters of the name are cut off.
    /// </summary>
    public static readonly Engine_UiVerb Network = new(
        "Net:", "Net:<op>[:<arg>]",
        "the multiplayer rows' answers (Net:book opens the multiplayer book)",
        Anywhere);

    /// <summary>
    /// The game's own vocabulary: all owned by the game, so a mod's register cannot
    /// replace one of these (Engine_UiCommandSet.Register).
    /// </summary>
    private static readonly Engine_UiVerb[] Shell =
    [
        Opens, Lua, OpenScreen, Options,
        SettingToggle, SettingCycle, SettingSet,
        ScreenBack, ScreenDismiss, ScreenUnlearn, ScreenSelect, BoxDismiss,
        QuitToDesktop, Network,
    ];

    /// <summary>A title's own verbs (Peldelix.Core.Engine_TitleGame)</summary>
    private static readonly List<Engine_UiVerb> TitleVerbs = [];

    /// <summary>
    /// Every verb of the game: the built-ins first, then the title's own verbs, filed
    /// once the title is installed (Peldelix.Core.Engine_TitleGame.EnsureInstalled).
    /// </summary>
    public static IReadOnlyList<Engine_UiVerb> Game
    {
        get
        {
            // This runs before the copy so that the title's verbs are already in the list returned
            // below.
            Engine_TitleGame.EnsureInstalled();
            lock (TitleVerbs)
            {
                // Each read builds a new list, built-ins first. Callers may change it without
                // touching Shell or TitleVerbs, but every read pays for a copy.
                var verbs = new List<Engine_UiVerb>(Shell);
                verbs.AddRange(TitleVerbs);
                return verbs;
            }
        }
    }

    /// <summary>
    /// The game's verb naming a command string: the longest of the verbs that name it
    /// exactly or as a prefix; null where none does.
    /// </summary>
    public static Engine_UiVerb Of(string command)
    {
        // Take "setting:cycle:volume:a,b" as an example. Only SettingCycle matches it (name length
        // 14), so that verb is returned.
        Engine_UiVerb hit = null;
        // The test is strict (longer only), so of two equal-length names the earlier one in Game
        // stays. A built-in therefore wins over a title verb of the same name.
        foreach (Engine_UiVerb v in Game)
            if (v.IsPrefix
                ? command.StartsWith(v.Name, StringComparison.Ordinal)
                : command == v.Name)
                if (hit == null || v.Name.Length > hit.Name.Length) hit = v;
        // This is null where no verb matched.
        return hit;
    }
}
