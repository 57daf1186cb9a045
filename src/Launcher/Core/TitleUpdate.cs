/*
 * Loads a title update patch from disk, either a bare XEX2 patch file or a package that holds one,
 * and checks it against a game executable. TryLoad reads the file's first 64 KiB to tell the two
 * apart. It then takes the patch bytes, and from packages an optional data bank, parses them with
 * XexIdentity.TryRead and rejects full executables. AppliesTo compares the result with the disc's
 * executable identity, which TryReadExecutable parses from the executable's head alone.
 */
using System;
using System.IO;

using Peldelix.Launcher.Stfs;
using FileAccess = System.IO.FileAccess;

namespace Peldelix.Launcher.Core;

/// <summary>
/// A title update patch, read from a loose .xexp or from a title update package.
/// </summary>
public sealed class TitleUpdate
{
	/// <summary>
	/// Only this many leading bytes are read to recognize a file and to parse an executable, so
	/// headers placed later are reported as beyond the bytes read.
	/// </summary>
	private const int HeadLength = 65536;
	private const string PatchExtension = ".xexp";
	public const string DataBankName = "tu1_data.bnk";

	/// <summary>
	/// Path.Combine joins the folder and file name with the platform's separator.
	/// </summary>
	public static readonly string DataBankRelativePath = Path.Combine("data", DataBankName);

	public string SourcePath = string.Empty;
	public string SourceKind = string.Empty;
	public byte[] Patch = Array.Empty<byte>();
	public byte[] DataBank = Array.Empty<byte>();
	public XexIdentity Identity = new();

	public bool HasDataBank => DataBank.Length != 0;

	public string Describe()
	{
		return $"title update {Identity.SourceVersionText} to {Identity.VersionText} for media ID {Identity.ShortMediaIdText}";
	}

	public static bool TryLoad(string path, out TitleUpdate update, out string error)
	{
		// update is assigned before any check, so callers get an object with SourcePath set even
		// when false is returned.
		update = new TitleUpdate { SourcePath = path };
		error = string.Empty;

		if (!File.Exists(path))
		{
			error = "The selected title update does not exist.";
			return false;
		}

		byte[] head;
		try
		{
			head = ReadHead(path);
		}
		catch (Exception exception)
		{
			error = exception.Message;
			return false;
		}

		// The XEX2 magic is tested before the package check, so a bare patch is read whole and
		// never treated as a package.
		if (XexIdentity.IsXex2(head))
		{
			update.SourceKind = "patch file";
			try
			{
				update.Patch = File.ReadAllBytes(path);
			}
			catch (Exception exception)
			{
				error = exception.Message;
				return false;
			}
		}
		else if (StfsPackage.IsPackage(head))
		{
			update.SourceKind = "title update package";
			// The patch is whichever package entry TryReadFile returns for IsPatchEntry, which
			// accepts any entry name ending in .xexp, in any case.
			if (!StfsPackage.TryReadFile(path, IsPatchEntry, out StfsPackage.Entry _, out update.Patch, out string packageError))
			{
				error = "The package holds no .xexp: " + packageError;
				return false;
			}
			if (!StfsPackage.TryReadFile(path, IsDataBankEntry, out StfsPackage.Entry _, out update.DataBank, out string _))
			{
				// The data bank is optional: a failed read is not an error, and the reset leaves
				// HasDataBank false whatever the failed call wrote.
				update.DataBank = Array.Empty<byte>();
			}
		}
		else
		{
			error = "The selected file is neither a .xexp nor a title update package (LIVE / PIRS / CON).";
			return false;
		}

		// Parsing uses the whole patch, not just the head, so headers deep in a large patch still
		// parse.
		if (!XexIdentity.TryRead(update.Patch, out update.Identity, out string reason))
		{
			error = $"The {update.SourceKind} is not a usable patch: {reason}";
			return false;
		}

		if (!update.Identity.IsPatch)
		{
			error = "The selected file is a full executable, not a title update patch.";
			return false;
		}

		return true;
	}

	private static bool IsPatchEntry(StfsPackage.Entry entry)
	{
		return entry.Name.EndsWith(PatchExtension, StringComparison.OrdinalIgnoreCase);
	}

	private static bool IsDataBankEntry(StfsPackage.Entry entry)
	{
		// Only a file entry whose name equals tu1_data.bnk, ignoring case, counts as the data
		// bank.
		return !entry.IsDirectory && string.Equals(entry.Name, DataBankName, StringComparison.OrdinalIgnoreCase);
	}

	public bool AppliesTo(XexIdentity executable, out string error)
	{
		error = string.Empty;

		// The whole 16-byte media ID must match, not just the last four bytes shown in messages.
		if (!Identity.SamePressingAs(executable))
		{
			error = $"The title update is for a different pressing of the game: it names media ID {Identity.ShortMediaIdText} but the disc image is media ID {executable.ShortMediaIdText}. Fetch the title update for media ID {executable.ShortMediaIdText}.";
			return false;
		}

		// The patch's starting version must equal the disc executable's version for the update to
		// apply.
		if (Identity.SourceVersion != executable.Version)
		{
			error = $"The title update patches version {Identity.SourceVersionText} but the disc image is version {executable.VersionText}.";
			return false;
		}

		return true;
	}

	public static bool TryReadExecutable(string path, out XexIdentity identity, out string error)
	{
		identity = new XexIdentity();
		error = string.Empty;

		byte[] head;
		try
		{
			head = ReadHead(path);
		}
		catch (Exception exception)
		{
			error = exception.Message;
			return false;
		}

		// The identity comes from the head alone, so a file shorter than the header fields fails
		// with a truncation or beyond-bytes error.
		return TryReadExecutable(head, out identity, out error);
	}

	public static bool TryReadExecutable(ReadOnlySpan<byte> head, out XexIdentity identity, out string error)
	{
		if (!XexIdentity.TryRead(head, out identity, out error))
			return false;

		if (identity.IsPatch)
		{
			error = "The executable is a patch, not the game's base image.";
			return false;
		}

		return true;
	}

	private static byte[] ReadHead(string path)
	{
		using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
		// The buffer is the smaller of 64 KiB and the file length, so a short file is read in
		// full.
		byte[] head = new byte[Math.Min(HeadLength, stream.Length)];
		int filled = 0;
		while (filled < head.Length)
		{
			// Stream.Read may return fewer bytes than asked, so the loop keeps reading; if the
			// stream ends early, the remaining bytes stay zero.
			int read = stream.Read(head, filled, head.Length - filled);
			if (read <= 0)
				break;
			filled += read;
		}
		return head;
	}
}
