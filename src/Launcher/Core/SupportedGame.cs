/*
 * Lists the known disc pressings of each supported title and checks a parsed executable or title
 * update against them. Each Pressing pairs a media ID and base version with an optional title
 * update name and the version that update reaches, and PressingsFor picks the Fable3 list or the
 * Fable 2 list by title. The validators check in a fixed order (title ID, pressing, version, then
 * digests), stop at the first failure and set error to a message naming what this build accepts.
 * Overloads without a title use the private Title property, and those that take a selected
 * Pressing first run the general check and then require the file to match that selection.
 */
using System;

using Peldelix.Core;

namespace Peldelix.Launcher.Core;

/// <summary>
/// Supported game pressings, by XEX media ID, paired with their supported title update versions.
/// </summary>
public static class SupportedGame
{
	/// <summary>
	/// MediaId holds either the full 16-byte media ID or only its final four bytes, and Matches
	/// handles both forms.
	/// </summary>
	public sealed class Pressing
	{
		public string Name = string.Empty;
		public byte[] MediaId = Array.Empty<byte>();
		public uint BaseVersion;
		public string TitleUpdateName = string.Empty;
		public uint UpdatedVersion;

		/// <summary>
		/// An empty TitleUpdateName means no update is supported for the pressing:
		/// TitleUpdatesTextFor skips it and IsTitleUpdate rejects updates for it.
		/// </summary>
		public bool HasTitleUpdate => TitleUpdateName.Length > 0;

		/// <summary>
		/// The last four bytes are read big-endian as eight hex digits, which works for both stored
		/// lengths; bytes ending 01 02 AB CD give "0102ABCD".
		/// </summary>
		public string ShortMediaIdText => ((uint)((MediaId[^4] << 24) | (MediaId[^3] << 16) | (MediaId[^2] << 8) | MediaId[^1])).ToString("X8");

		public bool Matches(ReadOnlySpan<byte> mediaId)
		{
			// A 16-byte entry needs an exact match of the whole ID. A shorter entry matches any
			// 16-byte ID whose bytes from index 12 onward equal it, and any ID of another length
			// never matches.
			return MediaId.Length == 16 ? mediaId.SequenceEqual(MediaId) : mediaId.Length == 16 && mediaId[12..].SequenceEqual(MediaId);
		}

		public string DisplayName => $"{Name} ({ShortMediaIdText})";

		public string Summary => $"Media ID {ShortMediaIdText}, version {XexIdentity.FormatVersion(BaseVersion)}" + (HasTitleUpdate ? $", title update {TitleUpdateName}" : ", no title update");
	}

	public static readonly Pressing UsaEurope = new()
	{
		Name = "USA / Europe",
		MediaId = [0xA5, 9, 0xA2, 0xD6, 0xD9, 0xE9, 0x98, 0x32, 0x7C, 0x39, 0x80, 0x33, 0x71, 0x6F, 10, 13],
		BaseVersion = 26,
		TitleUpdateName = "TU_16L61VH_0000038000000.000000000008Q",
		UpdatedVersion = 282,
	};

	public static readonly Pressing Russia = new()
	{
		Name = "Russia",
		MediaId = [0x84, 0x5B, 0xD5, 0xA1, 0xC7, 0xEE, 0xC1, 0xDF, 0xC1, 0xA5, 0xA4, 5, 5, 0xFB, 0xEC, 0xEA],
		BaseVersion = 33,
		TitleUpdateName = "TU_16L61VH_0000044000000.0000000000091",
		UpdatedVersion = 289,
	};

	public static readonly Pressing France = new()
	{
		Name = "France",
		MediaId = [0x62, 0xDA, 0x71, 0x80, 0x13, 0xD0, 0x5A, 0x4C, 0x9F, 0x4E, 0xD3, 0x92, 0x13, 0x58, 0xB1, 0xA4],
		BaseVersion = 27,
		TitleUpdateName = "TU_16L61VH_000003C000000.000000000008R",
		UpdatedVersion = 283,
	};

	/// <summary>
	/// Only four media ID bytes are stored for this pressing, so it matches on the tail of a full
	/// ID.
	/// </summary>
	public static readonly Pressing Germany = new()
	{
		Name = "Germany",
		MediaId = [0x1D, 0x1F, 0x48, 0x0C],
		BaseVersion = 28,
		TitleUpdateName = "TU_16L61VH_000003G000000.000000000008S",
		UpdatedVersion = 284,
	};

	public static readonly Pressing Spain = new()
	{
		Name = "Spain",
		MediaId = [0xA8, 0x54, 0x3A, 0x62, 0x98, 0x8E, 0x27, 0xB1, 0x1C, 0x26, 0xFF, 0x12, 0x77, 0x2E, 0x8E, 0xE8],
		BaseVersion = 29,
		TitleUpdateName = "TU_16L61VH_000003K000000.000000000008T",
		UpdatedVersion = 285,
	};

	public static readonly Pressing Italy = new()
	{
		Name = "Italy",
		MediaId = [0x5A, 0x71, 0xA9, 0x6F, 0x4B, 0x39, 0x42, 0x44, 0x65, 0xC0, 0x57, 0x28, 0x51, 0xF4, 0x8E, 0x54],
		BaseVersion = 30,
		TitleUpdateName = "TU_16L61VH_000003O000000.000000000008U",
		UpdatedVersion = 286,
	};

	public static readonly Pressing Fable3UsaEurope = new()
	{
		Name = "USA / Europe",
		MediaId = [0xC3, 0xB3, 0x3A, 0xDB, 0x91, 0x1E, 0x3E, 0xF2, 0xEC, 0xF4, 0x45, 0xBA, 0xD9, 0x9E, 0x18, 0xE7],
		BaseVersion = 3,
		TitleUpdateName = "TU_16L626M_000000C000000.00000000000O3",
		UpdatedVersion = 771,
	};

	/// <summary>
	/// Every parameterless member below forwards to its title-taking form with this value.
	/// </summary>
	private static Engine_Title Title => Engine_Title.Active;

	/// <summary>
	/// Any title other than Fable3 is named "Fable 2 GOTY".
	/// </summary>
	public static string NameFor(Engine_Title title) => title == Engine_Title.Fable3 ? "Fable 3" : "Fable 2 GOTY";

	public static string Name => NameFor(Title);

	public static uint TitleId => Title.TitleId;

	/// <summary>
	/// Array order is the order FindPressing tries entries in and the order the text helpers list
	/// them.
	/// </summary>
	private static readonly Pressing[] Fable2Pressings = [UsaEurope, Russia, France, Spain, Italy, Germany];

	private static readonly Pressing[] Fable3Pressings = [Fable3UsaEurope];

	public static Pressing[] PressingsFor(Engine_Title title) => title == Engine_Title.Fable3 ? Fable3Pressings : Fable2Pressings;

	public static Pressing[] Pressings => PressingsFor(Title);

	public static string TitleIdText => TitleId.ToString("X8");

	public static string PressingsTextFor(Engine_Title title)
	{
		Pressing[] pressings = PressingsFor(title);
		string[] parts = new string[pressings.Length];
		for (int i = 0; i < pressings.Length; i++)
		{
			// Each entry reads as the short ID followed by the pressing name in parentheses, and
			// entries are joined by ", ".
			parts[i] = $"{pressings[i].ShortMediaIdText} ({pressings[i].Name})";
		}
		return string.Join(", ", parts);
	}

	public static string PressingsText => PressingsTextFor(Title);

	public static string TitleUpdatesTextFor(Engine_Title title)
	{
		Pressing[] pressings = PressingsFor(title);
		string summary = string.Empty;
		// Pressings without a title update are skipped, so the result is empty when none has one.
		foreach (Pressing pressing in pressings)
		{
			if (!pressing.HasTitleUpdate)
				continue;

			// The separator is only added once summary already holds an entry, so no comma appears
			// at the start.
			summary += (summary.Length > 0 ? ", " : string.Empty) + pressing.TitleUpdateName + " for " + pressing.ShortMediaIdText;
		}
		return summary;
	}

	public static string TitleUpdatesText => TitleUpdatesTextFor(Title);

	public static string RequirementFor(Engine_Title title)
	{
		// The title ID is written as eight uppercase hex digits, followed by the list from
		// PressingsTextFor.
		return NameFor(title) +
			" (title ID " + title.TitleId.ToString("X8") +
			", media ID " + PressingsTextFor(title) + ")";
	}

	public static string Requirement => RequirementFor(Title);

	public static Pressing? FindPressing(Engine_Title title, ReadOnlySpan<byte> mediaId)
	{
		// Returns the first pressing in array order whose media ID matches, or null when none
		// does.
		foreach (Pressing pressing in PressingsFor(title))
		{
			if (pressing.Matches(mediaId))
				return pressing;
		}
		return null;
	}

	public static Pressing? FindPressing(ReadOnlySpan<byte> mediaId) => FindPressing(Title, mediaId);

	/// <summary>
	/// These byte strings are compared byte for byte with parsed executables and patches, but only
	/// for titles other than Fable3.
	/// </summary>
	public static readonly byte[] Fable2ImageDigest = Convert.FromHexString("B77FAF838ED5A19936758B8AC1C0C428D5A18194");

	public static readonly byte[] Fable2FileKey = Convert.FromHexString("E2DFE99A95BDE0771D4275148BE8FBC8");

	public static readonly byte[] Fable2DeltaDigest = Convert.FromHexString("E619AEAD089E7FD77B87CEC64DE051BB93C06CB5");

	public const string EasingNote = "This restriction will be eased as we eventually support more versions closer to release.";

	public static bool IsExecutable(Engine_Title title, XexIdentity executable, out string error)
	{
		error = string.Empty;

		// The title ID test comes first, so a disc of another game is reported as such and never
		// as a wrong pressing.
		if (executable.TitleId != title.TitleId)
		{
			error = $"This disc image is not {title.Name}: its title ID is {executable.TitleId:X8}, and this build needs {RequirementFor(title)}.";
			return false;
		}

		Pressing? pressing = FindPressing(title, executable.MediaId);
		if (pressing is null)
		{
			error = $"This is a different pressing of {title.Name}: its media ID is {executable.ShortMediaIdText}, and this build only supports media ID {PressingsTextFor(title)}.";
			return false;
		}

		// Only the base version is accepted for an executable; an already-updated executable with
		// the same media ID fails here.
		if (executable.Version != pressing.BaseVersion)
		{
			error = $"This disc image's executable is version {executable.VersionText}, and this build only supports version {XexIdentity.FormatVersion(pressing.BaseVersion)} for media ID {pressing.ShortMediaIdText}.";
			return false;
		}

		// Both the image digest and the file key must match. A FileKey left empty because it lay
		// beyond the bytes read cannot match, so such an executable fails for Fable 2.
		if (title != Engine_Title.Fable3 &&
			(!executable.ImageDigest.AsSpan().SequenceEqual(Fable2ImageDigest) ||
			!executable.FileKey.AsSpan().SequenceEqual(Fable2FileKey)))
		{
			error = $"This disc image's executable is not the program this build was made from: its image digest is {Convert.ToHexString(executable.ImageDigest)}, and every supported {title.Name} disc carries {Convert.ToHexString(Fable2ImageDigest)}.";
			return false;
		}

		return true;
	}

	public static bool IsExecutable(XexIdentity executable, out string error) => IsExecutable(Title, executable, out error);

	public static bool IsExecutable(Engine_Title title, XexIdentity executable, Pressing selected, out string error)
	{
		if (!IsExecutable(title, executable, out error))
			return false;

		// The selection is only checked after the general check, so the mismatch message can
		// always name a real supported pressing.
		if (!selected.Matches(executable.MediaId))
		{
			// This cannot be null: the general check just above has already found a pressing for
			// this media ID.
			Pressing actual = FindPressing(title, executable.MediaId)!;
			error = $"This disc image is the {actual.Name} pressing (media ID {actual.ShortMediaIdText}), not {selected.DisplayName}. Select {actual.DisplayName} as the game version.";
			return false;
		}

		return true;
	}

	public static bool IsExecutable(XexIdentity executable, Pressing selected, out string error) => IsExecutable(Title, executable, selected, out error);

	public static bool IsTitleUpdate(Engine_Title title, XexIdentity patch, Pressing selected, out string error)
	{
		if (!IsTitleUpdate(title, patch, out error))
			return false;

		// This runs after the general check passes, so FindPressing below is certain to find the
		// pressing the patch belongs to.
		if (!selected.Matches(patch.MediaId))
		{
			Pressing actual = FindPressing(title, patch.MediaId)!;
			error = $"This title update is for the {actual.Name} pressing (media ID {actual.ShortMediaIdText}), not {selected.DisplayName}. The one to fetch is {selected.TitleUpdateName}.";
			return false;
		}

		return true;
	}

	public static bool IsTitleUpdate(XexIdentity patch, Pressing selected, out string error) => IsTitleUpdate(Title, patch, selected, out error);

	public static bool IsTitleUpdate(Engine_Title title, XexIdentity patch, out string error)
	{
		error = string.Empty;

		// Unlike IsExecutable, this has no title ID step; the patch is identified by its media ID
		// alone.
		Pressing? pressing = FindPressing(title, patch.MediaId);
		if (pressing is null)
		{
			error = $"This title update is for a different pressing of {title.Name}: it names media ID {patch.ShortMediaIdText}, and this build only supports media ID {PressingsTextFor(title)}. The ones to fetch are {TitleUpdatesTextFor(title)}.";
			return false;
		}

		if (!pressing.HasTitleUpdate)
		{
			error = $"No title update is supported for the {pressing.Name} pressing (media ID {pressing.ShortMediaIdText}) yet; install it without one.";
			return false;
		}

		// Both ends must match: the patch must start from the pressing's base version and lead to
		// its updated version.
		if (patch.SourceVersion != pressing.BaseVersion || patch.Version != pressing.UpdatedVersion)
		{
			error = $"This is not the supported title update: it patches version {patch.SourceVersionText} to {patch.VersionText}, and this build needs {XexIdentity.FormatVersion(pressing.BaseVersion)} to {XexIdentity.FormatVersion(pressing.UpdatedVersion)}. The one to fetch is {pressing.TitleUpdateName}.";
			return false;
		}

		// DeltaDigest is empty when the patch had no file format info within range, and that also
		// fails this comparison.
		if (title != Engine_Title.Fable3 && !patch.DeltaDigest.AsSpan().SequenceEqual(Fable2DeltaDigest))
		{
			error = $"This title update does not carry the changes this build was made from: its first block hash is {Convert.ToHexString(patch.DeltaDigest)}, and every supported {title.Name} title update carries {Convert.ToHexString(Fable2DeltaDigest)}.";
			return false;
		}

		return true;
	}

	public static bool IsTitleUpdate(XexIdentity patch, out string error) => IsTitleUpdate(Title, patch, out error);
}
