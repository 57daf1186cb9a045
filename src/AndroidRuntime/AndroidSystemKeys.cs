namespace Peldelix.AndroidRuntime;

/// <summary>
/// Hardware Back as decisions testable without an Android device.
/// </summary>
public static class AndroidSystemKeys
{
	/// <summary>
	/// What a Back press does: nothing without the game, closes a foreground panel first, on the
	/// board pauses unless its dialog is up, pauses live play unless an overlay is showing, and
	/// backs out of anything else.
	/// </summary>
	public static AndroidBack Back(bool gameUp, bool panel, bool playing, bool overlay, bool board = false, bool boardDialog = false)
	{
		if (!gameUp)
		{
			return AndroidBack.Ignore;
		}

		// An open panel is checked first, so Back closes it even on the board or during play.
		if (panel)
		{
			return AndroidBack.ClosePanel;
		}

		// The board is checked before `playing`, so Back pauses the board even when play isn't
		// live.
		if (board)
		{
			return boardDialog ? AndroidBack.BackOut : AndroidBack.Pause;
		}

		if (!playing)
		{
			return AndroidBack.BackOut;
		}

		// While playing, a showing overlay swallows Back rather than pausing.
		return overlay ? AndroidBack.Ignore : AndroidBack.Pause;
	}

	/// <summary>Whether coming back to the foreground pauses: exactly when Back would pause.</summary>
	public static bool PauseOnReturn(bool wasAway, bool panel, bool playing, bool overlay, bool board = false, bool boardDialog = false) =>
		wasAway && Back(true, panel, playing, overlay, board, boardDialog) == AndroidBack.Pause;
}
