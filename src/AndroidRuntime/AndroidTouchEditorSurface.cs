using Godot;

namespace Peldelix.AndroidRuntime;

/// <summary>
/// The editor's drawing surface, on top of the HUD so its touches aren't read as the game's.
/// It draws the outlines and answers the fingers; the rest of the window stays the game, and the
/// game keeps the player's movement, because being readable is not being interactive.
/// </summary>
public partial class AndroidTouchEditorSurface : Control
{
    public AndroidTouchEditor Editor { get; set; } = null!;

    /// <summary>
    /// Nothing under the finger but the editor. Accepting the event swallows it, so when there
    /// is nothing there for the fingers to be aimed at, the game doesn't also get them.
    /// </summary>
    public override void _GuiInput(InputEvent inputEvent)
    {
        AcceptEvent();
    }

    public override void _Draw()
    {
        // Editor is assigned after construction, so a draw can come before it, and nothing is
        // drawn until then.
        if (Editor is null)
        {
            return;
        }

        foreach (var control in Editor.Editable())
        {
            var picked = control.Id == Editor.Picked;
            var stroke = picked ? new Color(1f, 0.82f, 0.4f, 1.0f) : new Color(1f, 1f, 1f, 0.9f);
            var fill = picked ? new Color(1f, 0.82f, 0.4f, 0.25f) : new Color(1f, 1f, 1f, 0.12f);

            if (control.Round)
            {
                // Half the width is the same radius Hit measures from, so the outline matches what
                // answers, before slop.
                var radius = control.Bounds.Size.X * 0.5f;
                DrawCircle(control.Bounds.GetCenter(), radius, fill);
                DrawArc(control.Bounds.GetCenter(), radius, 0, Mathf.Tau, 48, stroke, picked ? 5 : 3);
            }
            else
            {
                // The fill goes first so the stroke stays on top.
                DrawRect(control.Bounds, fill, true);
                DrawRect(control.Bounds, stroke, false, picked ? 5 : 3);
            }
        }
    }
}
