/*
 * Holds shared codes and sizes for frame layout: the stack direction, alignment and origin codes
 * that the layout methods compare against, the pixel limits, and the kind strings that content
 * items and tree elements are matched with.
 */
namespace Peldelix.Ui;

public static partial class Engine_UiFrame
{
    public const int TypeVertical = 0;
    public const int TypeHorizontal = 1;

    public const int AlignmentLeft = 0;
    public const int AlignmentRight = 1;
    public const int AlignmentUpper = 2;
    public const int AlignmentLower = 3;

    public const float BlockSize = 32f;
    public const float MaxWidth = 960f;
    public const float MaxHeight = 800f;
    public const float CornerSize = 64f;
    public const float TextVerticalOverlap = 2f;
    public const int FramesUntilStopUpdating = 5;
    public const string DimensionsElement = "DimensionsImage";
    /// <summary>
    /// Equals the BorderSize value for which Initialise turns on block borders.
    /// </summary>
    public const int BlockBorderSize = 4;

    public const string KindText = "text";
    public const string KindModel = "model";
    public const string KindGroup = "group";
    public const string KindBehaviour = "behaviour";

    /// <summary>
    /// The origin codes form a 3x3 grid read row by row, upper row first, and CalcOriginPosition
    /// turns each one into a half-size offset.
    /// </summary>
    public const int OriginUpperLeft = 0;
    public const int OriginUpperCentre = 1;
    public const int OriginUpperRight = 2;
    public const int OriginMiddleLeft = 3;
    public const int OriginCentre = 4;
    public const int OriginMiddleRight = 5;
    public const int OriginLowerLeft = 6;
    public const int OriginLowerCentre = 7;
    public const int OriginLowerRight = 8;
}
