using Godot;

namespace Peldelix.Ui
{
    /// <summary>A named node drawn for a screen.</summary>
    public sealed class Engine_UiDrawnPresentation
    {
        public required string Name { get; init; }
        public required Node3D Node { get; init; }
        /// <summary>
        /// Unlike Name and Node, the screen can be set after construction.
        /// </summary>
        public Engine_UiScreen Screen { get; set; }
    }
}
