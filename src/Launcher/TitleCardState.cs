/*
 * Immutable snapshot of one title card's display state: action, button text, status, flags, badge
 * and progress.
 */
using Peldelix.Core;

namespace Peldelix.Launcher
{
	/// <summary>
	/// Value equality compares every field; CardProgressFraction is 0 when omitted.
	/// </summary>
	public readonly record struct TitleCardState( Engine_Title Title, TitleCardActionKind Action, string ButtonLabel, string StatusText, bool PrimaryEnabled, bool CompactButtonFont, bool ShowRunAsAdminOption, string BadgeText, string BadgeTooltip, float CardProgressFraction = 0f );
}
