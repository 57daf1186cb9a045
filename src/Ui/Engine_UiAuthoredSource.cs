namespace Peldelix.Ui;

/// <summary>
/// The default <see cref="Engine_UiSource"/>: no guest is running, so the UI is drawn from the
/// authored files alone and every member reports nothing.
/// </summary>
public sealed class Engine_UiAuthoredSource : Engine_UiSource
{
}
