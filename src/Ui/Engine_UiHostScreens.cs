/*
 * Handles the text after "Screen:open:" as a screen id. Registered openers are tried first. Ids
 * below 1000 are refused as the guest's. Otherwise a template record with both a menu and a
 * presentation is required, plus a Books opener. Each refusal says what was missing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
namespace Peldelix.Ui;

using Godot;
using Peldelix.Core;
using Peldelix.Host;

/// <summary>
/// The screens opened by <c>Screen:open:&lt;id&gt;</c>: a registered opener, or a data-driven
/// screen from <c>ui/templates.json</c> opened through <see cref="Books"/>.
/// </summary>
public static class Engine_UiHostScreens
{
    public const string OpenPrefix = "Screen:open:";
    public delegate Engine_UiCommandResult Opener(uint screenId, int player,
        Engine_UiCommandContext context);
    private static readonly Dictionary<uint, Opener> Openers = new();
    /// The opener for data-driven screens; unset while no game UI is up.
    public static Opener Books { get; set; }
    public static string OpenCommand(uint screenId)
        => OpenPrefix + screenId.ToString(CultureInfo.InvariantCulture);

    public static void Register(uint screenId, Opener open) => Openers[screenId] = open;

    /// <summary>
    /// NumberStyles.None accepts only decimal digits, with no sign or inner whitespace, so the
    /// argument is trimmed first. For example, "1016" gives 1016, while "-3", "0x10" or a value
    /// past uint's range give null.
    /// </summary>
    public static uint? ParseId(string argument)
        => uint.TryParse(argument.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var id)
            ? id : null;

    public static Engine_UiCommandResult Open(string argument, Engine_UiCommandContext context)
    {
        if (ParseId(argument) is not { } screenId)
            return Engine_UiCommandResult.Refused(
                $"'{context.Command}' names no screen id (Screen:open:<id>)");
        // A registered opener wins for any id, including ids below 1000.
        if (Openers.TryGetValue(screenId, out var open)) return open(screenId, context.Player, context);
        // Unregistered ids under 1000 are never looked up in templates.
        if (screenId < 1000u)
            return Engine_UiCommandResult.Refused(
                $"screen {screenId} is the guest's — the guest opens its own screens");
        var record = Engine_UiTemplates.Screen(screenId);
        if (record == null)
            return Engine_UiCommandResult.Refused(
                $"no screen {screenId} in any ui/templates.json");
        if (record.Menu.Length == 0 || record.Presentation.Length == 0)
            return Engine_UiCommandResult.Refused(
                $"screen {screenId} states no menu or no presentation, so there is nothing to stand");
        // A data screen needs the game UI's opener.
        if (Books is not { } bookSet)
            return Engine_UiCommandResult.Refused(
                $"screen {screenId} stands in a game, over the pause book; no game UI is up");
        return bookSet(screenId, context.Player, context);
    }
}
