/*
 * Runs a new-game dialog that scans existing saves on a background task, then lets the player skip
 * childhood or start New Game+ from a completed hero, pick a wanted-poster recipient and confirm.
 * Open starts the scan and shows a waiting page. The Poll override picks up the finished scan and
 * switches to the options page. Every page is built by ShowPage followed by AddChoice calls, and
 * each back action rebuilds an earlier page. Finish passes the chosen selection, or null for
 * leaving, to the callback given to Open. Dismiss drops that callback and the pending scan, so
 * later Finish and Poll calls do nothing.
 */
using System;
using System.Collections.Generic;

using System.Linq;
using System.Threading.Tasks;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable2;

public sealed class Engine_NewGameDialog : Engine_UiMenuBoxDialog
{
	/// <summary>
	/// Cleared by Poll once read and by Dismiss, so a scan result is applied at most once.
	/// </summary>
	private Task<NewGameSaveScan> _scanTask;
	private NewGameSaveScan _scan;
	private Action<NewGameSelection> _answer;
	private int _sourcePage;

	public void Open(Action<NewGameSelection> answer, Func<NewGameSaveScan> scan = null)
	{
		_answer = answer;
		_scan = null;
		_sourcePage = 0;
		IsOpen = true;
		ShowPage("The Golden Cock: checking existing saves...", () => Finish(null));
		AddChoice("Leave", () => Finish(null), true);
		if (scan is null)
		{
			// The save roots are read on the calling thread and captured, so the background task
			// only runs the catalog scan.
			IReadOnlyList<string> roots = Engine_NewGameRuntime.SaveRoots();
			scan = () => Engine_NewGameCatalog.Scan(roots);
		}
		_scanTask = Task.Run(scan);
	}

	public void ShowError(string error)
	{
		ShowPage(error, ShowOptions);
		AddChoice("Back", ShowOptions, true);
	}

	public void ShowWorking()
	{
		ShowPage("Starting adulthood...", null);
		AddChoice("Please wait", () => { }, false);
	}

	public void ShowTransitionFailure(string message)
	{
		ShowPage(message, () => Finish(null));
		AddChoice("Close", () => Finish(null), true);
	}

	public void Dismiss()
	{
		ClearPages();
		_answer = null;
		_scanTask = null;
	}

	protected override bool Poll()
	{
		Task<NewGameSaveScan> task = _scanTask;
		// Returning false tells the caller nothing changed while the scan is absent or still
		// running.
		if (task is null || !task.IsCompleted)
			return false;

		_scanTask = null;
		// A faulted or cancelled scan becomes an empty result with one error, so the error title
		// is shown and New Game+ stays disabled.
		_scan = task.IsCompletedSuccessfully ? task.Result : new NewGameSaveScan(
			Array.Empty<NewGameSave>(),
			new[] { "Save scan failed." });
		ShowOptions();
		return true;
	}

	private void ShowOptions()
	{
		// Back actions that reach here before a scan has finished leave the current page as it is.
		if (_scan is null)
			return;

		string title = _scan.Errors.Count == 0
			? "The Golden Cock"
			: "The Golden Cock: some saves could not be read";
		ShowPage(title, () => Finish(null));
		AddChoice(_scan.CanSkipChildhood ? "Skip childhood" : "Skip childhood (requires an adult save)",
			() => ShowPosters(NewGameStart.Adulthood, null), _scan.CanSkipChildhood);
		// New Game+ needs both adult-save eligibility and at least one completed save.
		bool hasCompleted = _scan.CanSkipChildhood && _scan.Completed.Any();
		AddChoice("New Game+", ShowSources, hasCompleted);
		AddChoice("Leave", () => Finish(null), true);
	}

	private void ShowSources()
	{
		NewGameSave[] completed = _scan.Completed.ToArray();
		// Two saves per page, rounded up: 5 saves gives (5+1)/2 = 3 pages, and 0 saves still gives
		// 1 page so the clamp range stays valid.
		int pages = Math.Max(1, (completed.Length + 1) / 2);
		// Keeps a page index remembered from an earlier visit in range if the completed list has
		// shrunk.
		_sourcePage = Math.Clamp(_sourcePage, 0, pages - 1);
		ShowPage($"Choose a completed hero ({_sourcePage + 1}/{pages})", ShowOptions);
		foreach (NewGameSave source in completed.Skip(_sourcePage * 2).Take(2))
			AddChoice(source.Label, () => ShowPosters(NewGameStart.NewGamePlus, source.Directory), true);

		if (_sourcePage > 0)
			AddChoice("Previous page", () =>
			{
				_sourcePage--;
				ShowSources();
			});
		if (_sourcePage + 1 < pages)
			AddChoice("Next page", () =>
			{
				_sourcePage++;
				ShowSources();
			});
		AddChoice("Back", ShowOptions);
	}

	private void ShowPosters(NewGameStart start, string source)
	{
		// Back returns to the hero list for New Game+ and to the main options page for skip
		// childhood.
		Action previous = start == NewGameStart.NewGamePlus ? ShowSources : ShowOptions;
		ShowPage("Who did you give the wanted posters to?", previous);
		AddChoice("Derek - prosperous Old Town",
			() => Confirm(new NewGameSelection(start, WantedPosterRecipient.Derek, source)));
		AddChoice("Arfur - the slums",
			() => Confirm(new NewGameSelection(start, WantedPosterRecipient.Arfur, source)));
		AddChoice("Back", previous);
	}

	private void Confirm(NewGameSelection selection)
	{
		string question = selection.Start == NewGameStart.NewGamePlus
			? "Replace this hero's progress? Source save stays intact."
			: "Skip this hero's childhood?";
		ShowPage(question, () => ShowPosters(selection.Start, selection.SourceDirectory));
		AddChoice("Go back", () => ShowPosters(selection.Start, selection.SourceDirectory));
		AddChoice($"Begin adulthood - posters to {selection.Posters}", () => Finish(selection));
	}

	private void Finish(NewGameSelection selection)
	{
		_answer?.Invoke(selection);
	}
}
