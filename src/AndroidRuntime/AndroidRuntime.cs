/*
 * Declares the contracts and enumerations for Android touch and menu handling: two interfaces with
 * no implementation here, and enums for back-button actions, graphics impact levels, pointer
 * phases, control kinds, mouse event kinds, triggers and touch contexts.
 */
using Godot;
using System;
using System.Collections.Generic;

namespace Peldelix.AndroidRuntime;

public interface IAndroidMenuPrebuild
{
    void PrebuildMenuNow();
}

public interface IAndroidTouchControls
{
    bool ControlsEnabled { get; }

    TouchContext CurrentContext { get; }

    /// <summary>
    /// These are settable callbacks. Assigning one replaces the stored delegate, while += reads it,
    /// combines it with the new handler and writes it back.
    /// </summary>
    Action<Rect2> OptionsPressed { get; set; }

    Action<List<Rect2>> PassThrough { get; set; }

    IReadOnlyList<TouchControl> LaidOut { get; }

    void RereadSettingsSoon();
}

public enum AndroidBack
{
    Ignore,
    Pause,
    BackOut,
    ClosePanel,
}

public enum AndroidGraphicsImpact
{
    Low,
    Medium,
    High,
}

public enum TouchPointerPhase
{
    Down,
    Move,
    Up,
}

public enum TouchControlKind
{
    Button,
    Latch,
    Stick,
    Look,
    DPad,
    Action,
    Menu,
}

public enum TouchMouseKind
{
    Hover,
    Press,
    Drag,
    Release,
    Wheel,
}

public enum TouchTrigger
{
    None,
    Left,
    Right,
}

public enum TouchContext
{
    Hidden,
    World,
    Wheel,
    Menu,
    Photo,
    Mirror,
    PubGame,
    Decorate,
    ModScreen,
}
