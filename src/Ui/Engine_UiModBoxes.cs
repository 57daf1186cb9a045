namespace Peldelix.Ui;

/// <summary>Handles a mod's UI requests: message boxes, queries, notices, menu boxes,
/// markers, meters, fades, input claims and HUD overrides. A box for a player played on
/// the other machine is answered -1 here.</summary>
public static class Engine_UiModBoxes
{
    /// <summary>Whether a player a mod targets is played on this machine.</summary>
    public static bool PlayedHere(int player)
    {
        // Callers pass the player as requested, not as resolved.
        return Engine_UiModRequest.PlayedHere(player, Core.Engine_TitleGame.Active.OnlineClient, Core.Engine_TitleGame.Active.PeerJoined);
    }

    /// <summary>The player a mod at this player is calling for: its own (1 or 2), else the active one.</summary>
    public static int Resolve(int player)
    {
        // A player of 0 or any number other than 1 or 2 falls to the menu player.
        return player is 1 or 2 ? player : Engine_UiModMenus.MenuPlayer;
    }

    /// <summary>An answered box's outcome, to the mod host's event and, while the guest is
    /// up, to the guest.</summary>
    private static void RaiseAnswered(uint id, int button, int player)
    {
        // With no mod host the event is skipped, but the guest is still told.
        Peldelix.Mods.ModGodot.Host?.RaiseModMessageBox(id, button, player);
        if (Host.HostBridge.IsGuestUp)
            Host.HostBridge.PostModCommand(Engine_UiModRequest.AnswerCommandLine(id, button, player));
    }

    public static void Handle(string fields)
    {
        // An unread request gets no answer, so a mod waiting on its box id hears nothing back.
        if (Engine_UiModRequest.Parse(Peldelix.Mods.PeldelixHost.ParseFieldsPlain(fields)) is not { } request)
        {
            Godot.GD.PushWarning("[mod-ui] a UI request the host does not read: " + fields);
            return;
        }

        switch (request.Op)
        {
            case Engine_UiModRequest.Op.OpenMenu:
                Engine_UiModMenus.OpenFor(request.Name, request.Player);
                return;
            case Engine_UiModRequest.Op.MessageBox:
                // No callback is passed, so the mod learns the outcome only through the host event
                // and the guest command.
                Raise(request.Id, request.Player, request.Title, request.Text,
                    request.Accept, request.Cancel, request.Question, null);
                return;
            case Engine_UiModRequest.Op.Notice:
                Notice(request.Id, request.Player, request.Title, request.Text, request.Seconds, null);
                return;
            case Engine_UiModRequest.Op.MenuBox:
                MenuBox(request.Id, request.Player, request.Title, request.Text, request.Options ?? [],
                    request.Cancelable, null);
                return;
            case Engine_UiModRequest.Op.Mark:
                Engine_HudModMarkers.Set(request.Id, request.Player, request.Entity,
                    new Godot.Vector3(request.X, request.Y, request.Z), request.Icon, request.Text);
                if (request.HasMeter)
                    Engine_HudModMarkers.SetMeter(request.Id, request.Value, request.Max, request.Style,
                        Engine_HudModMarkers.Clock);
                break;
            case Engine_UiModRequest.Op.Unmark:
                Engine_HudModMarkers.Remove(request.Id);
                break;
            case Engine_UiModRequest.Op.MarkMeter:
                Engine_HudModMarkers.SetMeter(request.Id, request.Value, request.Max, request.Style,
                    Engine_HudModMarkers.Clock);
                break;
            case Engine_UiModRequest.Op.Fade:
                // A fade for a player on the other machine is dropped with no answer.
                if (!PlayedHere(request.Player)) break;
                Engine_UiModFade.Request(request.Player, request.ToBlack, request.Seconds);
                break;
            case Engine_UiModRequest.Op.Meter:
                Engine_HudModMeters.Set(request.Name, request.Player, request.Title,
                    request.Value, request.Max, request.Style);
                break;
            case Engine_UiModRequest.Op.MeterRemove:
                Engine_HudModMeters.Remove(request.Name);
                break;
            case Engine_UiModRequest.Op.InputClaim:
                // An unknown action only warns. Nothing is sent back to the mod.
                if (!Peldelix.Mods.ModInput.Claim(request.Player, request.Name, request.On))
                    Godot.GD.PushWarning("[mod-ui] input_claim: no action '" + request.Name
                        + "' (input.json declares <mod>.<action>)");
                break;
            case Engine_UiModRequest.Op.Press:
                if (!Peldelix.Mods.ModInputPresses.Press(request.Player, request.Name, request.Slide))
                    Godot.GD.PushWarning($"[mod-ui] press: no pad button '{request.Name}' for player {request.Player}");
                break;
            case Engine_UiModRequest.Op.Tap:
                if (!Peldelix.Mods.ModInputPresses.Tap(request.Player, request.Name, request.Slide))
                    Godot.GD.PushWarning($"[mod-ui] tap: no pad button '{request.Name}' for player {request.Player}, or no ticks");
                break;
            case Engine_UiModRequest.Op.HudIcon:
                Engine_UiHudOverrides.SetIcon(request.Player, request.Name, request.Icon);
                break;
            case Engine_UiModRequest.Op.HudSlide:
                Engine_UiHudOverrides.SetSlide(request.Player, request.Name, request.Slide);
                break;
            case Engine_UiModRequest.Op.HudHold:
                Engine_UiHudOverrides.SetHold(request.Player, request.Name, request.On);
                break;
            case Engine_UiModRequest.Op.HidePart:
                Entities.Engine_HiddenParts.Set(request.Entity, request.Name, request.On, request.Player);
                break;
        }
    }

    /// <summary>A notice, posted to the host's notice queue. Returns false when it belongs
    /// to a player played on the other machine (then it is done with -1 here).</summary>
    public static bool Notice(uint id, int player, string title, string text, float seconds, Action<int>? done)
    {
        var shownTo = Resolve(player);
        // The order is the caller's callback, then the mod host event, then the guest. The answer
        // carries the resolved player rather than the requested one.
        void Answered(int outcome)
        {
            done?.Invoke(outcome);
            Peldelix.Mods.ModGodot.Host?.RaiseModNotice(id, outcome, shownTo);
            if (Host.HostBridge.IsGuestUp)
                Host.HostBridge.PostModCommand(Engine_UiModRequest.NoticeCommandLine(id, outcome, shownTo));
        }

        // Answered(-1) runs before the return, so `done` has already run when the caller sees
        // false.
        if (!PlayedHere(player))
        {
            // It belongs to a player the other machine plays; it is done here with -1.
            Godot.GD.Print($"[mod-ui] notice {id} is for player {player}, who is played on the other machine — done -1 here");
            Answered(-1);
            return false;
        }

        Engine_UiNotices.Post(id, shownTo, Peldelix.Mods.ModText.Game(title), Peldelix.Mods.ModText.Game(text),
            seconds, "PeldelixModNotice", Answered);
        return true;
    }

    /// <summary>A custom menu box: the mod's options as choices, answered by the player's
    /// pick or -1. One already open is answered -1 and replaced. Returns false when it has
    /// no options or belongs to a player played on the other machine.</summary>
    public static bool MenuBox(uint id, int player, string title, string text, IReadOnlyList<string> options, bool cancelable, Action<int>? answered, bool asMessageBox = false)
    {
        var shownTo = Resolve(player);
        void Answered(int option)
        {
            answered?.Invoke(option);
            // With asMessageBox set, the pick arrives as a message box answer instead of a menu
            // box event.
            if (asMessageBox) RaiseAnswered(id, option, shownTo);
            else
            {
                Peldelix.Mods.ModGodot.Host?.RaiseModMenuBox(id, option, shownTo);
                if (Host.HostBridge.IsGuestUp)
                    Host.HostBridge.PostModCommand(Engine_UiModRequest.MenuBoxCommandLine(id, option, shownTo));
            }
        }

        // Empty options are checked first and are answered -1 even for a player on this machine.
        if (options.Count == 0 || !PlayedHere(player))
        {
            Godot.GD.Print($"[mod-ui] menu box {id} {(options.Count == 0 ? "has no options — answered -1" : $"is for player {player}, who is played on the other machine — answered -1 here")}");
            Answered(-1);
            return false;
        }

        // The dialog holds this translated copy, not the mod's list.
        var lines = new List<string>(options.Count);
        foreach (var option in options) lines.Add(Peldelix.Mods.ModText.Game(option));
        // Open answers any box already up with -1 first, so that box's callback runs before this
        // one shows.
        Engine_UiModMenuBox.Open(id, shownTo, Engine_UiModRequest.Body(Peldelix.Mods.ModText.Game(title), Peldelix.Mods.ModText.Game(text)),
            lines, cancelable, Answered);
        Godot.GD.Print($"[mod-ui] menu box {id} up for player {shownTo}: {options.Count} option(s)");

        return true;
    }

    /// <summary>A mod's own message box or query; `RaiseAnswered` delivers the outcome.
    /// Returns false when it belongs to a player played on the other machine.</summary>
    public static bool Raise(uint id, int player, string title, string text, string? accept, string? cancel, bool question, Action<int>? answered)
    {
        var shownTo = Resolve(player);
        void Answered(int button)
        {
            answered?.Invoke(button);
            RaiseAnswered(id, button, shownTo);
        }

        if (!PlayedHere(player))
        {
            Godot.GD.Print($"[mod-ui] box {id} is for player {player}, who is played on the other machine — answered -1 here");
            Answered(-1);
            return false;
        }

        var body = Engine_UiModRequest.Body(Peldelix.Mods.ModText.Game(title), Peldelix.Mods.ModText.Game(text));
        // Null button labels stay null instead of being run through ModText.
        if (question)
            Engine_UiHostBoxes.Ask(body, Answered, accept is null ? null : Peldelix.Mods.ModText.Game(accept),
                cancel is null ? null : Peldelix.Mods.ModText.Game(cancel));
        else
            Engine_UiHostBoxes.Tell(body, Answered);

        return true;
    }
}
