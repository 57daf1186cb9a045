/*
 * Enumerations for controller families, button glyph styles and gamepad inputs; ControllerFamily
 * defaults to Unknown because an enum's default is its zero member.
 */
namespace Peldelix.Core;

public enum ControllerFamily
{
    Unknown,
    Xbox,
    PlayStation,
    PlayStation5,
    Nintendo,
}

public enum GlyphStyle
{
    Xbox,
    PlayStation,
    Switch,
}

public enum PadInput
{
    A,
    B,
    X,
    Y,
    LB,
    RB,
    LT,
    RT,
    L3,
    R3,
    Start,
    Back,
    DpadUp,
    DpadDown,
    DpadLeft,
    DpadRight,
}
