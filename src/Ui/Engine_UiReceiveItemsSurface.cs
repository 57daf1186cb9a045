using System.Collections.Generic;
using System.Globalization;
using Godot;
using Peldelix.Mods;
using Peldelix.Text;

namespace Peldelix.Ui;

/// <summary>
/// The received-item card as a GUI: shown while the host states the card up and its
/// pause screen is the card's, with the card's buttons posted back to the host.
/// </summary>
public sealed class Engine_UiReceiveItemsSurface : Engine_UiModalSurface<Engine_UiReceiveItems>
{
    /// <see cref="Engine_UiModal{TView}.SurfaceId"/>'s value for the received-item card.
    public const int StateKind = 1006;

    /// <summary>
    /// The state every field falls back to while the card is stated down. It reads as the front
    /// face, and all its codes are zero.
    /// </summary>
    private static readonly CardState Down = new(
        Up: false, Peer: false, Front: true, Usable: false,
        Record: 0, Model: 0, Icon: 0, Title: 0, Description: 0, Extra: 0, Amount: 0,
        Name: string.Empty);

    /// <summary>The card as the host last stated it.</summary>
    public static CardState State { get; private set; } = Down;

    /// <summary>Takes the card's fields as the host stated them.</summary>
    public static void Stated(string fields)
    {
        // Keys compare ordinally. If a field is repeated, the last value parsed wins.
        var values = new Dictionary<string, object?>(System.StringComparer.Ordinal);

        foreach (var field in PeldelixHost.ParseFieldsPlain(fields)) values[field.Key] = field.Value;

        // Only a long counts as a number. A missing key or any other value type reads as 0. The
        // cast keeps the low 32 bits, so -1 reads as 0xFFFFFFFF outside a checked context.
        uint U(string key) => values.TryGetValue(key, out var value) && value is long number
            ? (uint)number
            : 0;

        // Any nonzero value reads as true.
        bool B(string key) => U(key) != 0;

        // A card stated down keeps none of the other fields sent with it.
        if (!B("up"))
        {
            State = Down;
            GD.Print("[game-ui] received-item card stated DOWN");
            return;
        }

        // A name that isn't a string is kept as its ToString text. A missing or null name is
        // empty.
        State = new CardState(
            Up: true,
            Peer: B("peer"),
            Front: B("front"),
            Usable: B("usable"),
            Record: U("record"),
            Model: U("model"),
            Icon: U("icon"),
            Title: U("title"),
            Description: U("desc"),
            Extra: U("extra"),
            Amount: U("amount"),
            Name: values.TryGetValue("name", out var name) ? name as string ?? name?.ToString() ?? string.Empty : string.Empty);

        GD.Print($"[game-ui] received-item card stated UP — record 0x{State.Record:X8} title 0x{State.Title:X8} " +
            $"icon 0x{State.Icon:X8} {(State.Front ? "front" : "back")} {(State.Usable ? "usable" : "NOT usable")}" +
            (State.Peer ? " (partner's)" : string.Empty));
    }

    /// <summary>
    /// The table the card was stated with.
    /// </summary>
    public sealed record CardState(
        bool Up,
        bool Peer,
        bool Front,
        bool Usable,
        uint Record,
        uint Model,
        uint Icon,
        uint Title,
        uint Description,
        uint Extra,
        uint Amount,
        string Name);

    /// <summary>The pause screen the card is up on.</summary>
    private const uint CardScreen = 0x08;

    // The host's action codes for the card's three buttons.
    private const uint DoneCode = 0x24;
    private const uint FlipCode = 0x27;
    private const uint EquipCode = 0x4B;

    /// <summary>The use prompt's tag.</summary>
    private const string UseTag = "GUI_USE";

    /// <summary>The info prompt's tag, shown on the front.</summary>
    private const string InfoTag = "GUI_INFO";

    /// <summary>The flip prompt's tag, shown on the back.</summary>
    private const string FlipTag = "GUI_FLIP";

    /// <summary>The take prompt's tag, on the host's own card.</summary>
    private const string TakeTag = "GUI_TAKE";

    /// <summary>The done prompt's tag, on the partner's card.</summary>
    private const string DoneTag = "GUI_DONE";

    private Engine_UiReceiveItems.Joins? _joins;

    /// <summary>
    /// Open while the card is stated up and the host's pause screen is the card's.
    /// </summary>
    protected override bool IsOpen(Engine_UiModel.PauseState? pause)
    {
        var state = State;
        // With no pause state at all, the card stays closed even when stated up.
        return state.Up && pause.HasValue && pause.Value.ScreenId == CardScreen;
    }

    public override string Presentation => Engine_UiReceiveItems.Presentation;

    public override string Label => "received-item card";

    protected override Engine_UiReceiveItems Build(Engine_UiTheme art) =>
        Engine_UiReceiveItems.FromPatternBook(art, "ReceiveItems");

    protected override void Join(Engine_UiScreen document) => _joins = Engine_UiReceiveItems.Resolve(document);

    protected override float Depth => PanelDepth;

    protected override bool Joined => _joins is not null;

    /// <summary>
    /// Restates the card when any input to the paint changed, and paints nothing
    /// otherwise.
    /// </summary>
    protected override bool ApplyHost(Engine_UiPresentationHost host)
    {
        var state = State;

        if (!state.Up || View is null) return false;

        // The key holds every field the paint reads. Record and Model are left out, so a change to
        // only those does not repaint. An unchanged key still returns true, which keeps the card
        // up without painting.
        if (!Changed(
                $"stated:{state.Peer}|{state.Front}|{state.Usable}|{state.Icon:X8}|{state.Title:X8}|" +
                $"{state.Description:X8}|{state.Extra:X8}|{state.Amount}|{state.Name}"))
        {
            return true;
        }

        var theme = View.Theme;
        var title = Text(theme, state.Title);
        var description = Text(theme, state.Description);
        // The stated name wins. Otherwise the Extra string is used with %1 replaced by the amount:
        // "%1 coins" with Amount 3 becomes "3 coins". Extra 0 leaves the name empty, and so does
        // an Extra key with no string.
        var name = state.Name.Length > 0 || state.Extra == 0
            ? state.Name
            : (Text(theme, state.Extra) ?? string.Empty)
                .Replace("%1", state.Amount.ToString(CultureInfo.InvariantCulture), System.StringComparison.Ordinal);

        Texture2D? icon = null;

        // Icon 0 means no icon. Without a name table or a match for the index, the texture stays
        // null and the raw index is still handed to the view.
        if (state.Icon != 0 &&
            host.TextureNames is { } names &&
            names.TryResolve(state.Icon, out var id))
        {
            icon = host.LoadTexture(id);
        }

        // The order is fixed: use, then info on the front or flip on the back, then done on the
        // partner's card or take on the host's own. With no theme, every entry is null.
        string[] buttons =
        [
            theme?.Resolve(UseTag),
            theme?.Resolve(state.Front ? InfoTag : FlipTag),
            theme?.Resolve(state.Peer ? DoneTag : TakeTag),
        ];

        View.BackClip = _joins?.BackClip;
        View.ShowStated(title, name, description, state.Icon, icon, true, !state.Front, state.Usable, buttons);

        GD.Print($"[game-ui] received-item card up — '{title}' " +
            $"(icon {(icon is null ? $"0x{state.Icon:X8} unresolved" : "resolved")}, " +
            $"{(state.Front ? "front" : "back")}, {(state.Usable ? "usable" : "NOT usable")})");
        return true;
    }

    /// <summary>
    /// Key 0 never resolves, and a null theme yields null.
    /// </summary>
    private static string? Text(Engine_UiTheme theme, uint key) =>
        key != 0 && theme?.Strings is { } strings && strings.TryGetString(key, out var value) ? value : null;

    /// <summary>
    /// Turns a pointer hit on one of the card's prompts into the matching input.
    /// </summary>
    protected override Engine_UiSurfaceInput Point(Engine_UiSurfaceInput input, Vector2 at) =>
        View?.PromptAt(at) switch
        {
            Engine_UiReceiveItems.Accept => input with { Accept = true },
            Engine_UiReceiveItems.Flip => input with { Flip = true },
            Engine_UiReceiveItems.Equip => input with { Equip = true },
            _ => input,
        };

    protected override void Route(Engine_UiSurfaceInput input)
    {
        // The wheel is taken before the view is checked, so it is consumed even with no view to
        // scroll.
        var wheel = Engine_UiPointer.TakeWheel();

        View?.ScrollBack(input.Scroll, input.Delta, wheel);

        // At most one action is posted per call, with Accept ahead of Flip and Flip ahead of
        // Equip.
        if (input.Accept)
        {
            Engine_UiSource.Current.PostFrontEndAction($"ReceiveItemsAction:{DoneCode}");
            GD.Print("[game-ui] received-item card DONE");
        }
        else if (input.Flip)
        {
            Engine_UiSource.Current.PostFrontEndAction($"ReceiveItemsAction:{FlipCode}");
            GD.Print("[game-ui] received-item card flipped");
        }
        else if (input.Equip)
        {
            Engine_UiSource.Current.PostFrontEndAction($"ReceiveItemsAction:{EquipCode}");
            GD.Print("[game-ui] received-item card EQUIP");
        }
    }
}
