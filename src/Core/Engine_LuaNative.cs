namespace Peldelix.Core
{
	/// <summary>A global that resolves to an engine function rather than to a value.</summary>
	public sealed record Engine_LuaNative(string Name);
}
