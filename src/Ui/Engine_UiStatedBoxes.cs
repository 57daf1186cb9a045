using System.Collections.Generic;
using Peldelix.Core;

namespace Peldelix.Ui;

/// <summary>
/// The guest's own dialog and menu-box boundary. This implementation reports no box;
/// an empty read remains an empty read.
/// </summary>
public class Engine_UiStatedBoxes
{
    /// <summary>
    /// This follows the active title game's instance, so it changes when the active game changes.
    /// </summary>
    public static Engine_UiStatedBoxes Current => Engine_TitleGame.Active.StatedBoxes;

    /// <summary>
    /// This is a shared instance that reports no box and no menu.
    /// </summary>
    public static readonly Engine_UiStatedBoxes None = new();

    /// <summary>One statement's visible dialog, in the host's own vocabulary.</summary>
    public sealed record Box(
        uint Address,
        int Kind,
        string Name,
        string Body,
        IReadOnlyList<string> Fields)
    {
        public Engine_UiGuiBoxes.AdjusterState Adjuster { get; init; }

        /// <summary>
        /// An out-of-range index reads as an empty string instead of throwing.
        /// </summary>
        public string Field(int index) => index < 0 || index >= Fields.Count ? string.Empty : Fields[index];

        public int Number(int index)
            => int.TryParse(Field(index), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int v) ? v : 0;

        /// <summary>
        /// Only the exact text "1" is true.
        /// </summary>
        public bool Flag(int index) => Field(index) == "1";
    }

    public virtual Box Showing => null;

    /// <summary>A yes/no query alone.</summary>
    public virtual Box ShowingQuery => null;

    /// <summary>The open adjuster dialog.</summary>
    public virtual Box ShowingAdjuster => null;

    /// <summary>One statement's menu box — the container vocabulary, not dialogs'.</summary>
    public sealed record MenuBox(uint Address, Engine_UiGuiBoxes.MenuBoxModel Model, bool Card)
    {
        public string GamerName { get; init; }
    }

    /// <summary>The menu box currently shown, or null.</summary>
    public virtual MenuBox Menu => null;
}
