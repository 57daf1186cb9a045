/*
 * A mutable record for one configurable patch: on/off flag, integer value, name, description and
 * type text.
 */
namespace Peldelix.Launcher.Core;

public sealed class Patch
{
	public bool Enabled { get; set; }

	public int IntValue { get; set; }

	public string Name { get; set; } = string.Empty;

	public string Description { get; set; } = "Patch loaded from config";

	public string Type { get; set; } = "bool";
}
