/*
 * Declares element kinds and value kinds as byte enums, with element codes 0 to 8 and value codes
 * 0 to 7.
 */
namespace Peldelix.Ui;

// BgfElementType
public enum BgfElementType : byte {
    Unknown = 0,
    Node = 1,
    Camera = 2,
    Light = 3,
    Text = 4,
    Material = 5,
    Texture = 6,
    Component = 7,
    Behavior = 8
}

// BgfValueType
public enum BgfValueType : byte {
    None = 0,
    Int1 = 1,
    Int2 = 2,
    Float = 3,
    Bool = 4,
    String = 5,
    ElementRef = 6,
    None7 = 7
}
