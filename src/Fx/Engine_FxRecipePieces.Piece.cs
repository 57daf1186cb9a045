using Godot;

namespace Peldelix.Fx;

// The piece record on its own, so the bank model that carries pieces builds without the renderer.
public static partial class Engine_FxRecipePieces
{
    /// <summary>
    /// One recipe piece. Kind picks the builder in Build, and a Blend of "mix" gives mix blending
    /// while any other value gives additive.
    /// </summary>
    public sealed record Piece(
        string Kind, string Texture, Color Colour, Color ColourEnd, float Height, float Radius,
        float RadiusTop, float Rate, float Speed, float Size, float SizeEnd, int Count,
        float Period, float Width, string Mesh, float Tilt, float Intensity,
        string Blend = "add");
}
