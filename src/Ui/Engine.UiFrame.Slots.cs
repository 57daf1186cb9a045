/*
 * Names the nine border pieces that can be placed, the 100-unit quad that scales convert from, and
 * the border added to outer size.
 */
namespace Peldelix.Ui;

public static partial class Engine_UiFrame
{
    public enum Slot
    {
        UpperLeftCorner,
        UpperRightCorner,
        LowerLeftCorner,
        LowerRightCorner,
        Middle,
        UpperBeam,
        LowerBeam,
        LeftBeam,
        RightBeam
    }

    public const float QuadBaseSize = 100f;

    private static float BorderTax(State state) =>
        state.HasBorder ? state.BorderOffset : 0f;
}
