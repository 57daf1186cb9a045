/*
 * Decodes modding-UI requests from a server field set into one Request record tagged with an Op,
 * and builds the reply lines sent back for message boxes, notices and menu boxes. Parse copies the
 * fields into a dictionary and reads them through two local readers that turn missing or mistyped
 * entries into empty text or zero. Each op case checks its own required fields, clamps its
 * numbers, and returns null when the request is incomplete. PlayedHere then decides whether a
 * parsed request's player target is shown on this peer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;

namespace Peldelix.Ui;

/// <summary>The server's modding-UI wire format: one grammar, one request union.</summary>
public static class Engine_UiModRequest
{
    public const int Kind = 1002;
    public const uint FirstHostBoxId = 0x80_0000;
    /// <summary>
    /// Highest box id that Parse and Id accept. Ids outside 1 to this value (16,777,215) become 0,
    /// and every id-keyed op returns null for 0.
    /// </summary>
    public const uint LastBoxId = 0xff_ffff;
    public const string AnswerVerb = "box_answer";
    public const string NoticeVerb = "notice_done";
    public const string MenuBoxVerb = "menu_box_answer";
    /// <summary>
    /// Cap on menu-box options. A count of 20 reads only o0 through o15.
    /// </summary>
    public const int MaxMenuOptions = 16;

    public enum Op { OpenMenu, MessageBox, Notice, MenuBox, Mark, Unmark, MarkMeter, Fade, Meter, MeterRemove, InputClaim, HudIcon, HudSlide, HudHold, Press, Tap, HidePart }

    /// <summary>
    /// Fields are shared across ops. Name carries the menu name, meter id, action, element, piece,
    /// button or part. Slide carries the slide amount or the press/tap duration. On carries the
    /// claim, hold or hide switch.
    /// </summary>
    public readonly record struct Request(
        Op Op, uint Id, int Player, string Name, string Title, string Text,
        string? Accept, string? Cancel, bool Question, IReadOnlyList<string>? Options = null,
        float Seconds = 0f, bool Cancelable = true, uint Entity = 0, float X = 0f, float Y = 0f,
        float Z = 0f, string Icon = "", bool ToBlack = false, float Value = 0f, float Max = 0f,
        string Style = "", bool On = false, int Slide = 0, bool HasMeter = false);

    /// <summary>Decodes an arrived server request; null for unknown or incomplete verbs.
    /// Values arrive escaped; text is unescaped here.</summary>
    public static Request? Parse(IEnumerable<KeyValuePair<string, object?>> fields)
    {
        var values = new Dictionary<string, object?>(StringComparer.Ordinal);
        // When a key repeats, the later value overwrites the earlier one.
        foreach (var (key, value) in fields) values[key] = value;
        // Non-string values read as empty text, and only string values pass through Unescape.
        string Text(string key) => values.TryGetValue(key, out var raw) && raw is string s ? Unescape(s) : string.Empty;
        // Only long, double and bool are numeric. A bool counts as 1 or 0. Strings, other types
        // and missing keys all read as 0.
        double Number(string key) => values.TryGetValue(key, out var raw) ? raw switch
        {
            long n => n,
            double d => d,
            bool b => b ? 1 : 0,
            _ => 0,
        } : 0;
        // Clamped and then truncated: 5 gives 2, -1 gives 0, and 1.7 gives 1. Player 0 means every
        // seer (see PlayedHere).
        var player = (int)Math.Clamp(Number("player"), 0, 2);
        switch (Text("op"))
        {
            case "open_menu":
                {
                    var name = Text("name").Trim();
                    return name.Length == 0 ? null : new Request(Op.OpenMenu, 0, player, name, string.Empty, string.Empty, null, null, false);
                }
            case "message_box":
                {
                    var idNumber = Number("id");
                    // Same rule as Id, written inline: 3.9 gives 3, and 0.5 gives 0, which rejects
                    // the box.
                    var boxId = idNumber is >= 1 and <= LastBoxId ? (uint)idNumber : 0u;
                    var title = Text("title");
                    var body = Text("text");
                    // A box needs a valid id and at least one of title or text. Either may be
                    // empty on its own.
                    if (boxId == 0 || title.Length + body.Length == 0) return null;
                    // Two or more buttons make a question. A cancel label is kept only for
                    // questions, and empty labels become null so the UI can use its defaults.
                    var question = Number("buttons") >= 2;
                    var accept = Text("accept");
                    var cancel = Text("cancel");
                    return new Request(Op.MessageBox, boxId, player, string.Empty, title, body,
                        accept.Length > 0 ? accept : null,
                        question ? (cancel.Length > 0 ? cancel : null) : null, question);
                }
            case "notice":
                {
                    var boxId = Id(Number("id"));
                    var title = Text("title");
                    var body = Text("text");
                    if (boxId == 0 || title.Length + body.Length == 0) return null;
                    var held = Number("seconds");
                    return new Request(Op.Notice, boxId, player, string.Empty, title, body, null, null, false,
                        Seconds: double.IsFinite(held) && held > 0 ? (float)Math.Min(held, 600) : 0f);
                }
            case "menu_box":
                {
                    var boxId = Id(Number("id"));
                    // Missing option keys still count and add an empty string. So count 3 with
                    // only o0 present yields three options, two of them blank.
                    var count = (int)Math.Clamp(Number("count"), 0, MaxMenuOptions);
                    var options = new List<string>(count);
                    for (var i = 0; i < count; i++) options.Add(Text("o" + i.ToString(CultureInfo.InvariantCulture)));
                    if (boxId == 0 || options.Count == 0) return null;
                    return new Request(Op.MenuBox, boxId, player, string.Empty, Text("title"), Text("text"),
                        null, null, false, options, Cancelable: !(values.ContainsKey("cancel") && Number("cancel") == 0));
                }
            case "mark":
                {
                    var boxId = Id(Number("id"));
                    var icon = Text("icon").Trim();
                    var text = Text("text");
                    // The meter is on only when meter is nonzero and max is positive. A mark is
                    // accepted when it has an icon, text or a meter.
                    var hasMeter = Number("meter") != 0 && Number("max") > 0;
                    if (boxId == 0 || (icon.Length + text.Length == 0 && !hasMeter)) return null;
                    var entity = Number("entity");
                    // Entities outside 1 to uint.MaxValue become 0, which leaves only the X/Y/Z
                    // position. Meter fields are zeroed when there is no meter.
                    return new Request(Op.Mark, boxId, player, string.Empty, string.Empty, text, null, null, false,
                        Entity: entity is > 0 and <= uint.MaxValue ? (uint)entity : 0,
                        X: (float)Number("x"), Y: (float)Number("y"), Z: (float)Number("z"), Icon: icon,
                        Value: hasMeter ? (float)Number("value") : 0, Max: hasMeter ? (float)Number("max") : 0,
                        Style: hasMeter ? Text("style").Trim() : string.Empty, HasMeter: hasMeter);
                }
            case "mark_meter":
                {
                    var boxId = Id(Number("id"));
                    // Only the id is checked. Value, max and style pass through unclamped.
                    return boxId == 0 ? null : new Request(Op.MarkMeter, boxId, player,
                        string.Empty, string.Empty, string.Empty, null, null, false,
                        Value: (float)Number("value"), Max: (float)Number("max"), Style: Text("style").Trim());
                }
            case "unmark":
                {
                    var boxId = Id(Number("id"));
                    return boxId == 0 ? null : new Request(Op.Unmark, boxId, player, string.Empty, string.Empty, string.Empty, null, null, false);
                }
            case "fade":
                {
                    var held = Number("seconds");
                    return new Request(Op.Fade, 0, player, string.Empty, string.Empty, string.Empty, null, null, false,
                        Seconds: double.IsFinite(held) && held > 0 ? (float)Math.Min(held, 600) : 0f, ToBlack: Number("to") != 0);
                }
            case "meter":
                {
                    // Meters are keyed by the text of "id" rather than by a numeric box id, so
                    // they do not use the box id range.
                    var name = Text("id").Trim();
                    return name.Length == 0 ? null : new Request(Op.Meter, 0, player, name, Text("label"), string.Empty, null, null, false,
                        Value: (float)Number("value"), Max: (float)Number("max"), Style: Text("style").Trim());
                }
            case "meter_remove":
                {
                    var name = Text("id").Trim();
                    return name.Length == 0 ? null : new Request(Op.MeterRemove, 0, player, name, string.Empty, string.Empty, null, null, false);
                }
            case "input_claim":
                {
                    var action = Text("action").Trim();
                    return action.Length == 0 ? null : new Request(Op.InputClaim, 0, player, action, string.Empty, string.Empty, null, null, false, On: Number("on") != 0);
                }
            case "hud_icon":
                {
                    var element = Text("element").Trim();
                    return element.Length == 0 ? null : new Request(Op.HudIcon, 0, player, element, string.Empty, string.Empty, null, null, false, Icon: Text("texture").Trim());
                }
            case "hud_slide":
                {
                    var element = Text("element").Trim();
                    var amount = Number("slide");
                    // A slide outside 0 to 65535 rejects the request instead of being clamped.
                    // Fractions truncate, so 2.5 gives 2.
                    return element.Length == 0 || amount < 0 || amount > 65535 ? null
                        : new Request(Op.HudSlide, 0, player, element, string.Empty, string.Empty, null, null, false, Slide: (int)amount);
                }
            case "hud_hold":
                {
                    var piece = Text("piece").Trim();
                    return piece.Length == 0 ? null : new Request(Op.HudHold, 0, player, piece, string.Empty, string.Empty, null, null, false, On: Number("on") != 0);
                }
            case "press":
            case "tap":
                {
                    var button = Text("button").Trim();
                    // A press reads its duration from "held" and a tap from "ticks". Both are
                    // stored in Slide.
                    var duration = Number(Text("op") == "press" ? "held" : "ticks");
                    // A button request needs a specific player, because 0 is refused. A non-finite
                    // duration is refused, and a finite one is clamped to 0 to 65535.
                    return button.Length != 0 && player != 0 && double.IsFinite(duration)
                        ? new Request(Text("op") == "press" ? Op.Press : Op.Tap, 0, player, button, string.Empty, string.Empty, null, null, false,
                            Slide: (int)Math.Clamp(duration, 0, 65535)) : null;
                }
            case "hide_part":
                {
                    var part = Text("part").Trim();
                    var entity = Number("entity");
                    // Unlike mark, an entity outside 1 to uint.MaxValue rejects the request
                    // instead of becoming 0.
                    return part.Length != 0 && entity is > 0 and <= uint.MaxValue
                        ? new Request(Op.HidePart, 0, player, part, string.Empty, string.Empty, null, null, false, Entity: (uint)entity, On: Number("on") != 0) : null;
                }
            default:
                return null;
        }
    }

    /// <summary>
    /// Ids are truncated: 42.9 gives 42. Values below 1, NaN and anything above LastBoxId give 0.
    /// </summary>
    private static uint Id(double raw) => raw is >= 1 and <= LastBoxId ? (uint)raw : 0;

    /// <summary>The answer line for a finished notice.</summary>
    public static string NoticeCommandLine(uint id, int outcome, int player) =>
        string.Create(CultureInfo.InvariantCulture, $"{NoticeVerb} {id} {outcome} {player}");

    /// <summary>The answer line for a chosen menu-box option.</summary>
    public static string MenuBoxCommandLine(uint id, int option, int player) =>
        string.Create(CultureInfo.InvariantCulture, $"{MenuBoxVerb} {id} {option} {player}");

    /// <summary>The dialog body: title and text separated by a blank line, or whichever one is present.</summary>
    public static string Body(string title, string text) => title.Length == 0 ? text : text.Length == 0 ? title : title + "\n\n" + text;

    /// <summary>Only the backslash "n" escape is decoded.</summary>
    public static string Unescape(string text) => text.Replace("\\n", "\n", StringComparison.Ordinal);

    /// <summary>The answer wire text. The id stays unescaped decimal.</summary>
    public static string AnswerCommandLine(uint id, int button, int player) =>
        string.Create(CultureInfo.InvariantCulture, $"{AnswerVerb} {id} {button} {player}");

    /// <summary>Whether a request for the given player is shown here. player 0 = every seer.</summary>
    public static bool PlayedHere(int player, bool client, bool peerStanding) =>
        player == 0 || (client ? player == 2 : !peerStanding || player == 1);
}
