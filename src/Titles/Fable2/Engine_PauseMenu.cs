/*
 * Holds the pause menu's command prefixes, tab ids and root template name, builds the pause menu
 * from that template, and ghosts tabs according to a bit mask.
 */
using Peldelix.Ui;

namespace Peldelix.Titles.Fable2;

public static class Engine_PauseMenu
{
	public const string TabCommandPrefix = "PauseTab:";
	public const string SavingCommandPrefix = "PauseSaving:";
	public const string QuitCommandPrefix = "PauseQuit:";
	public const string OwnedCommandPrefix = "PauseOwned:";
	public const string CoopCommandPrefix = "PauseCoop:";
	public const string KickRow = "Kick";

	public const uint TabMap = 2u;
	public const uint TabAbilities = 3u;
	public const uint TabItems = 4u;
	public const uint TabWeapons = 5u;
	public const uint TabClothing = 6u;
	public const uint TabLogbook = 7u;
	public const uint TabOptions = 8u;

	public const string RootTemplate = "pause-root";

	public static Engine_FrontEndMenu BuildHero(bool playerTwo = false) =>
		Engine_UiTemplates.Menu(RootTemplate)?.Build(Engine_UiRowConditions.PauseFacts(playerTwo))
		?? new Engine_FrontEndMenu();

	public static bool ApplyTabAvailability(Engine_FrontEndMenu menu, uint mask)
	{
		bool changed = false;
		// The non-short-circuit | runs every SetGhosted call and yields true if any of them
		// reported a change. Each tab's bit is 1 shifted by its Tab constant, so mask 12 (4 + 8)
		// leaves only Map and Abilities enabled.
		return changed
			| menu.SetGhosted("Map", (mask & 4u) == 0)
			| menu.SetGhosted("Abilities", (mask & 8u) == 0)
			| menu.SetGhosted("Items", (mask & 16u) == 0)
			| menu.SetGhosted("Weapons", (mask & 32u) == 0)
			| menu.SetGhosted("Clothing", (mask & 64u) == 0)
			| menu.SetGhosted("Logbook", (mask & 128u) == 0)
			| menu.SetGhosted("Options", (mask & 256u) == 0);
	}
}
