/*
 * Keeps one process-wide UI command set, built on first use, and runs commands through it with
 * console logging. The set is built under a lock, registering screen actions, the active title
 * game's verbs, mod menu verbs and the open-screen verb in that order.
 */
using Godot;

namespace Peldelix.Ui;

public static class Engine_UiCommands
{
	private static readonly object Gate = new object();

	private static Engine_UiCommandSet? _set;

	/// <summary>
	/// The lock makes concurrent first reads build a single set.
	/// </summary>
	public static Engine_UiCommandSet Set
	{
		get
		{
			lock (Gate)
			{
				if (_set == null)
				{
					Engine_UiCommandSet set = new Engine_UiCommandSet();
					Engine_UiScreenActions.RegisterVerbs(set);
					Peldelix.Core.Engine_TitleGame.Active.RegisterUiVerbs(set);
					Engine_UiModMenus.RegisterVerbs(set);
					set.Register(Engine_UiVerbs.OpenScreen, Engine_UiHostScreens.Open);
					_set = set;
				}
				return _set;
			}
		}
	}

	public static bool Register(Engine_UiVerb verb, Engine_UiCommandHandler handler)
	{
		return Set.Register(verb, handler);
	}

	public static Engine_UiCommandResult Run(string command, Engine_UiCommandContext context)
	{
		Engine_UiCommandResult result = Set.Run(command, context);
		// Log label: the list name when no menu is given, otherwise menu/row.
		string text = ((context.Menu.Length == 0) ? Engine_UiCommandSet.ListName(context.List) : (context.Menu + "/" + context.Row));
		switch (result.Outcome)
		{
		// Only Refused warns. NotOurs and any other outcomes are not logged.
		default:
			if (result.Outcome == Engine_UiCommandOutcome.Refused)
			{
				GD.PushWarning($"[ui-commands] '{command}' on {text} refused: {result.Message}");
			}
			break;
		case Engine_UiCommandOutcome.Done:
		{
			string[] parts = new string[5] { "[ui-commands] '", command, "' ran on ", text, null! };
			int player = context.Player;
			// The player suffix appears only for players 1 and 2.
			parts[4] = ((player == 1 || player == 2) ? $" for player {context.Player}" : string.Empty);
			GD.Print(string.Concat(parts));
			break;
		}
		case Engine_UiCommandOutcome.NotOurs:
			break;
		}
		return result;
	}

	public static bool Run(string command, Engine_UiCommandList list)
	{
		// True only for Done; Refused and NotOurs both give false.
		return Run(command, new Engine_UiCommandContext(list, "", "", Engine_UiModMenus.MenuPlayer, "")).Outcome == Engine_UiCommandOutcome.Done;
	}
}
