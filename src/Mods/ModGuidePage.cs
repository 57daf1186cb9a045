/*
 * Immutable record holding a Key, a Button string and two read-only ModGuideCard lists.
 */
using System.Collections.Generic;

namespace Peldelix.Mods
{
	/// <summary>
	/// Record equality compares Cards and Closing by reference, not element by element.
	/// </summary>
	public sealed record class ModGuidePage(
		string Key,
		string Button,
		IReadOnlyList<ModGuideCard> Cards,
		IReadOnlyList<ModGuideCard> Closing
	);
}
