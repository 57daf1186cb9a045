using Godot;

using Peldelix.Host;

namespace Peldelix.Ui;

/// <summary>
/// Constants every system agrees on independently rather than sharing a header.
///
/// Two authors reach the same values on their own, so naming the agreement is
/// what keeps one of them from changing a number the other still expects. They
/// are dispatchers that pass around opaque integer ids, so a change on one side
/// would compile and run and simply show the wrong thing.
/// </summary>
public static class Engine_UiBoxConstants
{
    /// <summary>
    /// Which of the three simple in-game message boxes.
    /// </summary>
    public enum DisplayBox
    {
        /// <summary>
        /// Each value doubles as the box's intro slide. Its outro is three past it: Info 1 to 4,
        /// Objective 2 to 5, Acceptance 3 to 6.
        /// </summary>
        Info = 1,
        Objective = 2,
        Acceptance = 3,
    }

    /// <summary>
    /// The intro slide a box is driven to, which is its kind.
    /// </summary>
    public static int DisplayBoxIntro(DisplayBox kind) => (int)kind;

    /// <summary>The outro slide, three past the intro.</summary>
    public static int DisplayBoxOutro(DisplayBox kind) => (int)kind + 3;

    /// <summary>
    /// The outro for the slide an intro left in <c>current_slide</c>; anything
    /// outside the three intros takes the information box's outro.
    /// </summary>
    public static int DisplayBoxOutroFor(int currentSlide) =>
        currentSlide is >= 1 and <= 3 ? currentSlide + 3 : DisplayBoxOutro(DisplayBox.Info);

    /// <summary>
    /// The text entry behind each box's title line.
    /// </summary>
    public static string DisplayBoxTitleTag(DisplayBox kind) => kind switch
    {
        DisplayBox.Objective => "GUI_OBJECTIVE_BOX",
        DisplayBox.Acceptance => "GUI_ACCEPTANCE_BOX",
        _ => "GUI_INFO_BOX",
    };

    /// <summary>
    /// The centre of a box's text: -50 plus half the measured text height.
    /// </summary>
    public static float DisplayBoxCentreY(float measuredHeight) =>
        -50 + measuredHeight / 2;

    /// <summary>
    /// These two sit past the 4 to 6 outro range, so they never collide with the derived slides.
    /// </summary>
    public const int DisplayBoxAcceptanceNewIntro = 7;
    public const int DisplayBoxAcceptanceNewOutro = 8;
    public const float DisplayBoxTextWidth = 1.4f;
    public const int DisplayBoxUpdatesInitial = 0;
    public const int DisplayBoxUpdatesAfterStop = 3;

    /// <summary>
    /// Message and query boxes use fixed slides 1 and 2, not the per-kind numbering of display
    /// boxes.
    /// </summary>
    public const int MessageBoxIntroSlide = 1;
    public const int MessageBoxOutroSlide = 2;
    public const float MessageBoxShortTextWidth = 0.25f;
    public const float MessageBoxShortTextHeight = 0.15f;
    public const float MessageBoxLongTextWidth = 0.6f;
    public const float MessageBoxLongTextHeight = 0.3f;

    /// <summary>
    /// The frame overlap is 30 of the 50 frame size.
    /// </summary>
    public const float QueryBoxFrameSize = 50.0f;
    public const float QueryBoxFrameOverlap = 30.0f;
    public const int QueryBoxIntroSlide = 1;
    public const int QueryBoxOutroSlide = 2;

    /// <summary>Text colours, as the theme defines them.</summary>
    public static Color MenuItemDefaultText => Engine_UiThemeText.MenuItemDefault;
    /// <summary>
    /// These getters read the theme on every access rather than holding a copy, so a theme change
    /// shows on the next read.
    /// </summary>
    public static Color MenuItemFolderText => Engine_UiThemeText.MenuItemFolder;
    public static Color MenuItemEmphasisedText => Engine_UiThemeText.MenuItemEmphasised;
    public static Color MenuItemGhostedText => Engine_UiThemeText.MenuItemGhosted;
    public static Color MenuItemHighlightedText => Engine_UiThemeText.MenuItemHighlighted;
    public static Color PageTitleText => Engine_UiThemeText.PageTitle;
    public static Color SubheadingText => Engine_UiThemeText.Subheading;
    public static Color NormalText => Engine_UiThemeText.Normal;
    public static Color NegativeText => Engine_UiThemeText.Negative;

    /// <summary>
    /// Page types.
    /// </summary>
    public enum PageType
    {
        /// <summary>
        /// Numbering starts at 1, so a zero page type matches none of these.
        /// </summary>
        Vertical = 1,
        Horizontal = 2,
        TwoDimensional = 3,
    }

    /// <summary>
    /// How fast a page scrolls.
    /// </summary>
    public const float PageScrollSpeed = 15.0f;

    /// <summary>The ident icon's side the drawer moves it to.</summary>
    public const float PageIconSize = 180.0f;

    /// <summary>
    /// The visual range a page starts with.
    /// </summary>
    public const float PageDefaultVisualRange = 100.0f;

    /// <summary>
    /// The initial band height.
    /// </summary>
    public const float PageDefaultHeight = 100.0f;
}
