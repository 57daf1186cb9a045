/*
 * Offers a new-game dialog when the game reports a fresh golden cock interaction, then waits for
 * the game to confirm or refuse the requested transition. `_Process` polls the bridge every 0.1
 * seconds: a changed generation closes the dialog and resets state, and a changed interaction
 * counter opens the dialog if every input, session and pause check passes. Choosing a selection
 * prepares it, queues a front-end action and waits up to 30 seconds for the game's state counter
 * to advance. A guest hold is taken on open, set to false while the transition runs, set back to
 * true on failure and released on close. Registered actors are shared statically for highlighting
 * and proximity tests.
 */
using System.Collections.Generic;
using Godot;
using Peldelix.Game;
using Peldelix.Host;
using static Peldelix.Ui.Engine_UiModel;

namespace Peldelix.Titles.Fable2;

public partial class GameGoldenCock : Node
{
    /// <summary>
    /// Set in `_Ready` and cleared in `_ExitTree` only if it still refers to this node, so the
    /// static members act on the most recently readied instance.
    /// </summary>
    static GameGoldenCock _current;
    static readonly HashSet<Engine_GoldenCock> Actors = new();
    Engine_NewGameDialog _dialog;
    GameGuestHold _hold;
    /// <summary>
    /// `_attempted` blocks reopening within the same generation once a transition was queued;
    /// `_waiting` is true from queueing until a result or timeout.
    /// </summary>
    bool _attempted, _waiting;
    /// <summary>
    /// Snapshot of the state counter (`state &gt;&gt; 1`) taken just before the transition is
    /// queued.
    /// </summary>
    ulong _sequence;
    uint _generation;
    double _remaining;
    uint _interaction;
    double _pollRemaining;

    public static bool OwnsInput => _current?._dialog is { } dialog && dialog.IsOpen;

    public static Engine_NewGameDialog ActiveMenu => OwnsInput ? _current._dialog : null;
    public static void CancelMenu() => _current?.Close();

    public System.Action<bool> HoldGuest { get; set; }

    public static bool GuestRuns => (GameSession.Current?.Paused != true) && !GamePhotoMode.Active;

    /// <summary>
    /// Allows interaction when there is no pause state, or only for that one screen and modal
    /// combination.
    /// </summary>
    public static bool MenuAllowsInteraction(PauseState? state) => state is not { } dialog || dialog is { ScreenId: 31, ModalMode: 1 };

    public static bool SessionAllowsInteraction(CoopSession.Phase phase, CoopSession.Role role, bool localCoop) =>
        !localCoop && role != CoopSession.Role.Client && phase != CoopSession.Phase.PeerJoined;

    public static void Register(Engine_GoldenCock actor) => Actors.Add(actor);
    public static void Unregister(Engine_GoldenCock actor) => Actors.Remove(actor);

    public static bool ObserveGuest(in Peldelix.Host.HostBridge.GuestEntity entity)
    {
        if (entity.RecordHash != Engine_GoldenCockRuntime.Record)
            return false;
        foreach (Engine_GoldenCock actor in Actors)
            actor.SetHighlight(entity.Highlight);
        return true;
    }

    public static bool HasColliderNear(Vector3 position)
    {
        foreach (Engine_GoldenCock actor in Actors)
        {
            if (!GodotObject.IsInstanceValid(actor) || !actor.IsInsideTree() || !actor.IsVisibleInTree())
                continue;
            var shape = actor.GetNodeOrNull<CollisionShape3D>("Body/Cube");
            if (shape is null || shape.Disabled || shape.Shape is not BoxShape3D box)
                continue;
            Vector3 scale = shape.GlobalTransform.Basis.Scale;
            // Half the scaled box diagonal plus a margin of 4: a 2×2×2 box at unit scale gives
            // 1.732 + 4 = 5.732.
            float radius = (scale.Abs() * box.Size).Length() * 0.5f + 4.0f;
            if (shape.GlobalPosition.DistanceSquaredTo(position) <= radius * radius)
                return true;
        }
        return false;
    }

    public override void _Ready() => _current = this;

    void PollInteraction()
    {
        (uint generation, ulong state) = Fable2Bridge.GetNewGameState();
        uint interaction = Fable2Bridge.GetGoldenCockInteraction();
        // A new generation closes any dialog and records the current counter as the baseline
        // without opening, so the first poll never triggers a dialog.
        if (_generation != generation)
        {
            Close();
            _generation = generation;
            _attempted = false;
            _interaction = interaction;
            return;
        }
        // Only a change in the counter counts as a new interaction, so one interaction opens the
        // dialog at most once.
        if (_interaction == interaction)
            return;
        _interaction = interaction;
        if (!OwnsInput && !_attempted && Actors.Count > 0 &&
            GameUi.WorldInteractionAllowed && GuestRuns &&
            HostBridge.IsInGame && !Fable2Input.ScreenMenuOwnsInput &&
            !Fable2Input.ModalBoxOwnsInput && !Fable2Input.MenuBoxOwnsInput &&
            !Fable2Input.ReceiveItemsOwnsInput && !Fable2Input.DisplayMessageBoxUp &&
            !GameDevMenu.KeyboardCaptured &&
            SessionAllowsInteraction(CoopSession.State, CoopSession.Side, CoopSession.LocalCoop) &&
            MenuAllowsInteraction(HostBridge.GetPauseState()))
            Open();
    }

    public override void _Process(double delta)
    {
        _pollRemaining -= delta;
        if (_pollRemaining <= 0d)
        {
            _pollRemaining = 0.1d;
            PollInteraction();
        }
        if (_dialog is not { IsOpen: true })
            return;
        if (!HostBridge.IsInGame)
        {
            Close();
            return;
        }
        if (!_waiting)
            return;
        _remaining -= delta;
        ulong state = Fable2Bridge.GetNewGameState().state;
        // Bit 0 holds the outcome and the higher bits a counter; a counter above the snapshot
        // means the game has reported a result for this request.
        if ((state >> 1) > _sequence)
        {
            _waiting = false;
            // A set bit closes as success; a clear bit shows the failure.
            if ((state & 1ul) != 0ul)
            {
                Close();
                return;
            }
            TransitionFailed("The childhood transition was refused or failed. Reload this hero before trying again; see the game log for details.");
            return;
        }
        // `_remaining` starts at 30 seconds in `Choose`, so no report within that time is treated
        // as a failure.
        if (_remaining <= 0.0d)
        {
            _waiting = false;
            TransitionFailed("The game did not confirm the transition. Check the game state before continuing; reload this hero before retrying.");
        }
    }


    void Open()
    {
        GameGuestHold hold = GameGuestHold.Take(HoldGuest, GameSession.Current);
        // Without a hold, the dialog is not shown.
        if (hold is null)
            return;
        _hold = hold;
        _dialog ??= new();
        _dialog.Open(Choose);
    }

    void Choose(NewGameSelection selection)
    {
        if (selection is null)
        {
            Close();
            return;
        }
        if (!Engine_NewGameRuntime.PrepareLive(selection, out string error))
        {
            _dialog.ShowError(error);
            return;
        }
        _sequence = Fable2Bridge.GetNewGameState().state >> 1;
        // A return of 0 means the action was not queued, so `_waiting` stays false and the dialog
        // remains open for another try.
        if (HostBridge.PostFrontEndAction("PeldelixNewGame") == 0)
        {
            _dialog.ShowError("The game could not queue the transition.");
            return;
        }
        _attempted = _waiting = true;
        _remaining = 30.0d;
        _dialog.ShowWorking();
        _hold?.Set(false);
    }

    void TransitionFailed(string message)
    {
        // Restores the hold so the dialog can keep showing the failure message.
        _hold?.Set(true);
        _dialog.ShowTransitionFailure(message);
    }

    void Close()
    {
        _dialog?.Dismiss();
        // Releasing and clearing the hold makes repeated `Close` calls harmless.
        _hold?.Release();
        _hold = null;
        _waiting = false;
    }

    public override void _ExitTree()
    {
        Close();
        if (_current == this)
            _current = null;
    }
}
