/*
 * Holds one frame's UI input and routes it to a fixed set of UI surfaces. The set's constructor
 * gives the three modal surfaces one shared mask callback, and the other two masked surfaces get
 * their own. Drive offers the input to those five surfaces in priority order and stops at the
 * first one that takes it. Owns asks the same five whether they draw a given presentation.
 */
using System;
using Godot;

namespace Peldelix.Ui;

public readonly record struct Engine_UiSurfaceInput
{
    /// <summary>
    /// Default value: every flag is false and every number is zero.
    /// </summary>
    public static readonly Engine_UiSurfaceInput None;

    public bool Accept { get; init; }
    public bool Back { get; init; }
    public bool Flip { get; init; }
    public bool Equip { get; init; }
    public int Direction { get; init; }
    public int Horizontal { get; init; }
    public bool TabPrev { get; init; }
    public bool TabNext { get; init; }
    public float Scroll { get; init; }
    public double Delta { get; init; }
}

public sealed class Engine_UiSurfaceSet
{
    public Engine_UiSurfaceSet(System.Action<bool> modalMask, System.Action<bool> receiveItemsMask, System.Action<bool> menuBoxMask)
    {
        Query.Mask = modalMask;
        Message.Mask = modalMask;
        Numeric.Mask = modalMask;
        ReceiveItems.Mask = receiveItemsMask;
        MenuBox.Mask = menuBoxMask;
    }

    public Engine_UiQuerySurface Query { get; } = new();
    public Engine_UiMessageSurface Message { get; } = new();
    public Engine_UiNumericSurface Numeric { get; } = new();
    public Engine_UiReceiveItemsSurface ReceiveItems { get; } = new();
    public Engine_UiMenuBoxSurface MenuBox { get; } = new();
    public Engine_UiStatedSurface Intermission { get; } = Engine_UiStatedSurface.Intermission();
    public Engine_UiStatedSurface DisplayBox { get; } = Engine_UiStatedSurface.DisplayBox();

    /// <summary>
    /// Order is Query, Message, Numeric, ReceiveItems, MenuBox. The result is false only when none
    /// of them takes the input.
    /// </summary>
    public bool Drive(Engine_UiPresentationHost host, Engine_UiModel.PauseState? pause, Engine_UiSurfaceInput input)
    {
        if (Query.Drive(host, pause, input))
        {
            // An active query outranks the other modal surfaces, so they are told to stand down.
            Message.StandDown();
            Numeric.StandDown();
            return true;
        }
        if (Message.Drive(host, pause, input))
        {
            Numeric.StandDown();
            return true;
        }
        // Short-circuiting means later surfaces are skipped, and these get no stand-down call.
        return Numeric.Drive(host, pause, input)
            || ReceiveItems.Drive(host, pause, input)
            || MenuBox.Drive(host, pause, input);
    }

    public bool Owns(Engine_UiModel.Presentation presentation)
    {
        return Query.Draws(presentation)
            || Message.Draws(presentation)
            || Numeric.Draws(presentation)
            || ReceiveItems.Draws(presentation)
            || MenuBox.Draws(presentation);
    }
}
