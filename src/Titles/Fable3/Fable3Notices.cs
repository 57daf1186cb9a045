using System;
using System.Globalization;
using System.Text;
using Godot;
using Peldelix.Host;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable3;

/// <summary>
/// Paces notices through the TopBox slot, one at a time, while in game. A notice for a player not at this
/// screen is finished at once. A shown notice is finished when its time runs out.
/// </summary>
public partial class Fable3Notices : Node
{
    private double _remaining;

    public override void _Process(double delta)
    {
        // While a notice is showing, the timer only counts down, and no other notice is taken
        // until this one finishes.
        if (Engine_UiNotices.Current is not null)
        {
            _remaining -= delta;
            if (_remaining <= 0.0) Engine_UiNotices.Finish(0);
            return;
        }

        if (!HostBridge.IsInGame) return;
        if (Engine_UiNotices.TakeNext() is not { } notice) return;
        if (!Engine_UiModBoxes.PlayedHere(notice.Player))
        {
            Engine_UiNotices.Finish(-1);
            return;
        }

        // Base64 keeps spaces in the body from splitting the command's fields. The duration is
        // sent in milliseconds, so 2.5 s becomes "2500".
        var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(notice.Body));
        HostBridge.PostModCommand(
            $"topbox_notice {(notice.Seconds * 1000f).ToString("0", CultureInfo.InvariantCulture)} {encoded}");
        _remaining = notice.Seconds;
    }
}
