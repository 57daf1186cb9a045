/*
 * Checks that relative output paths and destination paths are fit to write on Windows and cannot
 * leave a base directory. A path is split on both separator kinds into components. Each component
 * must not be "." or "..", must contain no control or reserved characters, must not end in a space
 * or dot, and must not be a device name. IsSafeDestinationUnderBase turns the destination into a
 * path relative to the normalized base, rejects it if it points at the base itself or above it,
 * and then runs the same component checks.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Peldelix.Launcher.Core;

public static class SafePath
{
	/// <summary>
	/// Windows device names that a path component must not use, with or without an extension.
	/// </summary>
	private static readonly HashSet<string> ReservedNames = new(StringComparer.Ordinal)
	{
		"con", "prn", "aux", "nul", "com1", "com2", "com3", "com4", "com5",
		"com6", "com7", "com8", "com9", "lpt1", "lpt2", "lpt3", "lpt4", "lpt5",
		"lpt6", "lpt7", "lpt8", "lpt9",
	};

	/// <summary>
	/// Whether a filename is usable on Windows.
	/// </summary>
	public static bool IsWindowsCompatibleFilename(string filename)
	{
		if (filename.Length == 0)
			return false;

		foreach (char character in filename)
		{
			// Characters 0 through 31 are control characters; the rest are the punctuation Windows
			// forbids in names.
			if (character <= 31 || character is '<' or '>' or ':' or '"' or '/' or '\\' or '|' or '?' or '*')
				return false;
		}

		char last = filename[^1];
		if (last == ' ' || last == '.')
			return false;

		// Lowercasing lets "CON", "Con" and "con" all hit the lowercase set.
		return !IsWindowsReservedName(filename.ToLowerInvariant());
	}

	private static bool IsWindowsReservedName(string lowercase)
	{
		// Only the text before the first dot is tested, so "nul.tar.gz" gives "nul" and is
		// reserved, while "console.txt" gives "console" and is not.
		int dot = lowercase.IndexOf('.');
		string baseName = dot < 0 ? lowercase : lowercase.Substring(0, dot);
		return ReservedNames.Contains(baseName);
	}

	private static List<string> PathComponents(string path)
	{
		List<string> components = new();
		// Empty pieces from doubled or trailing separators are dropped, so "a//b/" yields "a" and
		// "b".
		foreach (string component in path.Split('/', '\\'))
		{
			if (component.Length != 0)
				components.Add(component);
		}
		return components;
	}

	/// <summary>
	/// Whether a relative output path has only safe, Windows-compatible components.
	/// </summary>
	public static bool IsSafeRelativePath(string path, out string error)
	{
		List<string> components = PathComponents(path);
		if (components.Count == 0)
		{
			error = "invalid output path: empty";
			return false;
		}

		foreach (string component in components)
		{
			// These are rejected outright, because "." or ".." would make the path resolve
			// somewhere other than where it reads.
			if (component == "." || component == "..")
			{
				error = "invalid output path component: " + component;
				return false;
			}
			if (!IsWindowsCompatibleFilename(component))
			{
				error = "output path component not compatible with Windows: " + component;
				return false;
			}
		}

		error = string.Empty;
		return true;
	}

	/// <summary>
	/// Whether <paramref name="destinationPath"/> is a genuine descendant of <paramref name="basePath"/>.
	/// </summary>
	public static bool IsSafeDestinationUnderBase(string destinationPath, string basePath, out string error)
	{
		// The base is trimmed of a trailing separator and both paths are made absolute, so "."
		// segments and mixed forms compare as the same location.
		string fullBase = Path.TrimEndingDirectorySeparator(Path.GetFullPath(basePath));
		string fullDestination = Path.GetFullPath(destinationPath);
		string relative = Path.GetRelativePath(fullBase, fullDestination);

		// GetRelativePath gives "." when destination equals base, and a rooted result when the two
		// share no root, such as another drive; neither is a descendant.
		if (relative.Length == 0 || relative == "." || Path.IsPathRooted(relative))
		{
			error = "destination path is outside the install root: " + fullDestination;
			return false;
		}

		foreach (string component in PathComponents(relative))
		{
			// Example: base "/games/x" and destination "/games/y" give "../y", which fails here;
			// "/games/x/data/a.bnk" gives "data/a.bnk" and passes on to the component checks.
			if (component == "..")
			{
				error = "destination path is outside the install root: " + fullDestination;
				return false;
			}
		}

		return IsSafeRelativePath(relative, out error);
	}
}
