using Godot;

namespace Peldelix.AndroidRuntime;

/// What the stick draws: its origin (null when it has none), its radius, whether it shows sprinting, its unit and its alpha.
public readonly record struct TouchStickLook(
	Vector2? Origin, float Radius, bool Sprinting, float Unit, float Alpha)
{
	/// The same look without an origin and without the sprint cue.
	public TouchStickLook KnobOnly => this with { Origin = null, Sprinting = false };

	/// <summary>
	/// Sets the text ToString shows inside the braces; returning true tells it members were
	/// written.
	/// </summary>
	private bool PrintMembers(System.Text.StringBuilder builder)
	{
		builder.Append($"Origin = {Origin}, Radius = {Radius}, Sprinting = {Sprinting}, Unit = {Unit}, Alpha = {Alpha}");
		return true;
	}
}
