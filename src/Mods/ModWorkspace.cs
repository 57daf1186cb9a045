/*
 * Finds and creates packaged mods in a mods folder and reads and writes their metadata in a small
 * subset of TOML. Discovery lists files that have the package extension, uses each file name as
 * the mod name, and reads metadata through F2ModPackage. Creation writes a new, empty package with
 * default metadata. ParseModToml and FormatModToml share the quoting and array helpers, so
 * requirements written by FormatModToml are read back through ModRequirement.Parse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace Peldelix.Mods {
	public static class ModWorkspace {
		public const string DefaultModsFolderName = "mods";
		public const string ModFilesFolderName = "files";
		public const string ModMetadataFilename = "mod.toml";
		public const string ModManifestFilename = "manifest.json";

		public static string PackageExtension => Peldelix.Core.Engine_Title.Active.ModExtension;

		public static string GetDefaultModsRoot( string assetsRoot ) {
			if ( string.IsNullOrEmpty( assetsRoot ) ) {
				return string.Empty;
			}
			return Path.GetFullPath( Path.Combine( assetsRoot, DefaultModsFolderName ) );
		}

		/// <summary>
		/// Rejects rooted paths and any segment split on either slash that is ".", ".." or blank.
		/// For example, "a/../b" and "a//b" fail, while "pack/sub" passes.
		/// </summary>
		public static bool IsSafeModFolderName( string name ) {
			if ( string.IsNullOrEmpty( name ) || Path.IsPathRooted( name ) ) {
				return false;
			}
			string[] parts = name.Split( new char[] { '/', '\\' } );
			foreach ( string part in parts ) {
				if ( part == ".." || part == "." || string.IsNullOrWhiteSpace( part ) ) {
					return false;
				}
			}
			return true;
		}

		public static List<ModInstall> DiscoverModInstalls( string modsRoot ) {
			return DiscoverModInstalls( modsRoot, Peldelix.Core.Engine_Title.Active.ModExtension );
		}

		public static List<ModInstall> DiscoverModInstalls( string modsRoot, string packageExtension ) {
			List<ModInstall> mods = new List<ModInstall>();
			// A missing folder or extension returns an empty list instead of throwing, and so does
			// a failed directory listing.
			if ( string.IsNullOrEmpty( modsRoot ) || !Directory.Exists( modsRoot ) || string.IsNullOrEmpty( packageExtension ) ) {
				return mods;
			}
			string[] packagePaths;
			try {
				packagePaths = Directory.GetFiles( modsRoot, "*" + packageExtension );
			} catch ( Exception ) {
				return mods;
			}
			foreach ( string packagePath in packagePaths ) {
				string folderName = Path.GetFileNameWithoutExtension( packagePath );
				// Packages with an unsafe name or unreadable metadata are skipped without
				// reporting an error.
				if ( !IsSafeModFolderName( folderName ) || !F2ModPackage.TryReadMetadata( packagePath, out ModMetadata meta, out _ ) ) {
					continue;
				}
				if ( string.IsNullOrWhiteSpace( meta.Title ) ) {
					meta.Title = folderName;
				}
				mods.Add( new ModInstall { Name = folderName, PackagePath = packagePath, Metadata = meta } );
			}
			// The ordinal sort by name gives a fixed order that does not depend on how the file
			// system lists its files.
			mods.Sort( ( ModInstall left, ModInstall right ) => string.CompareOrdinal( left.Name, right.Name ) );
			return mods;
		}

		public static bool CreateModPackage( string modsRoot, string modName, out string packagePath, out string error ) {
			return CreateModPackage( Peldelix.Core.Engine_Title.Active, modsRoot, modName, out packagePath, out error );
		}

		public static bool CreateModPackage( Peldelix.Core.Engine_Title title, string modsRoot, string modName, out string packagePath, out string error ) {
			packagePath = string.Empty;
			error = string.Empty;
			if ( string.IsNullOrWhiteSpace( modName ) || !IsSafeModFolderName( modName ) ) {
				error = "Invalid mod name: '" + modName + "'.";
				return false;
			}
			packagePath = Path.Combine( modsRoot, modName + title.ModExtension );
			// An existing package is never overwritten.
			if ( File.Exists( packagePath ) ) {
				error = "Mod package '" + modName + title.ModExtension + "' already exists.";
				return false;
			}
			ModMetadata meta = new ModMetadata {
				Title = modName,
				Version = "1.0.0",
				Author = "Modder",
				Description = "Custom mod for " + title.Name
			};
			// The package starts with metadata and no content files.
			return F2ModPackage.Create( packagePath, meta, Array.Empty<( string Path, byte[] Bytes )>(), out error );
		}

		public static string GetModAssetRoot( ModInstall mod ) {
			return mod.PackagePath;
		}

		public static ModMetadata ParseModToml( string tomlText ) {
			ModMetadata result = new ModMetadata();
			if ( string.IsNullOrWhiteSpace( tomlText ) ) {
				return result;
			}
			using ( StringReader reader = new StringReader( tomlText ) ) {
				string line;
				while ( ( line = reader.ReadLine() ) != null ) {
					string trimmed = line.Trim();
					// Section headers are skipped rather than tracked, so keys under any [section]
					// are read as top-level keys.
					if ( trimmed.Length == 0 || trimmed[0] == '#' || trimmed[0] == '[' ) {
						continue;
					}
					// The line is split at the first '=', so values may contain '='. Keys are
					// lowercased, unknown keys are ignored, and a repeated key overwrites the
					// earlier value. Both "name" and "title" set Title.
					int separator = trimmed.IndexOf( '=' );
					if ( separator < 0 ) {
						continue;
					}
					string key = trimmed.Substring( 0, separator ).Trim().ToLowerInvariant();
					string rawValue = trimmed.Substring( separator + 1 ).Trim();
					string value = Unquote( rawValue );
					switch ( key ) {
						case "name":
						case "title":
							result.Title = value;
							break;
						case "version":
							result.Version = value;
							break;
						case "author":
							result.Author = value;
							break;
						case "description":
							result.Description = value;
							break;
						case "requires":
							// Uses the raw value so the brackets are still present. For example,
							// ["core >= 1.2", "ui"] yields core with minimum 1.2 and ui with no
							// minimum. Entries that parse to null are dropped.
							result.Requires = ParseArray( rawValue ).Select( ModRequirement.Parse ).Where( requirement => requirement != null ).Select( requirement => requirement! ).ToList();
							break;
						case "after":
							result.After = ParseArray( rawValue );
							break;
					}
				}
			}
			return result;
		}

		internal static List<string> ParseArray( string raw ) {
			string trimmed = raw.Trim();
			// Strips one outer pair of brackets if present, then splits on every comma, including
			// commas inside quotes. Items are unquoted and empty ones are dropped.
			if ( trimmed.StartsWith( '[' ) && trimmed.EndsWith( ']' ) ) {
				trimmed = trimmed.Substring( 1, trimmed.Length - 2 );
			}
			return trimmed.Split( ',' ).Select( item => Unquote( item.Trim() ) ).Where( item => item.Length > 0 ).ToList();
		}

		private static string FormatArray( IEnumerable<string> items ) {
			return "[" + string.Join( ", ", items.Select( item => "\"" + item + "\"" ) ) + "]";
		}

		public static string FormatModToml( ModMetadata metadata ) {
			StringBuilder result = new StringBuilder();
			// Values are written inside double quotes exactly as stored. The array keys are
			// written only when their lists are non-empty.
			result.AppendLine( $"title = \"{metadata.Title}\"" );
			result.AppendLine( $"version = \"{metadata.Version}\"" );
			result.AppendLine( $"author = \"{metadata.Author}\"" );
			result.AppendLine( $"description = \"{metadata.Description}\"" );
			if ( metadata.Requires.Count > 0 ) {
				result.AppendLine( "requires = " + FormatArray( metadata.Requires.Select( r => r.ToString() ) ) );
			}
			if ( metadata.After.Count > 0 ) {
				result.AppendLine( "after = " + FormatArray( metadata.After ) );
			}
			return result.ToString();
		}

		internal static string Unquote( string value ) {
			// Removes only one pair of matching double or single quotes. A lone quote or a
			// mismatched pair such as "a' is returned unchanged.
			if ( value.Length >= 2 && ( ( value[0] == '"' && value[value.Length - 1] == '"' ) || ( value[0] == '\'' && value[value.Length - 1] == '\'' ) ) ) {
				return value.Substring( 1, value.Length - 2 );
			}
			return value;
		}
	}
}
