/*
 * Parses mod requirement strings of the form "name >= version", compares dotted version strings,
 * and describes an installed mod by its name, package path and metadata. A requirement with no
 * minimum version is met by any version. ModRequirement.ToString writes the same "name >= version"
 * form that Parse reads.
 */
using System;

namespace Peldelix.Mods {
	public sealed class ModRequirement {
		public string Name = string.Empty;
		public string MinVersion = string.Empty;

		public static ModRequirement Parse( string text ) {
			string trimmed = text.Trim();
			if ( trimmed.Length == 0 ) {
				return null;
			}
			// The text is split at the first ">=". For example, "core >= 1.2" gives Name "core"
			// and MinVersion "1.2". Text without ">=" becomes the whole name, and a blank name
			// before the separator returns null.
			int separator = trimmed.IndexOf( ">=", StringComparison.Ordinal );
			if ( separator < 0 ) {
				return new ModRequirement { Name = trimmed };
			}
			string name = trimmed.Substring( 0, separator ).Trim();
			return name.Length == 0 ? null : new ModRequirement { Name = name, MinVersion = trimmed.Substring( separator + 2 ).Trim() };
		}

		public bool Satisfied( string version ) {
			return MinVersion.Length == 0 || CompareVersions( version, MinVersion ) >= 0;
		}

		public static int CompareVersions( string left, string right ) {
			string[] leftParts = left.Trim().Split( '.' );
			string[] rightParts = right.Trim().Split( '.' );
			// Missing parts count as "0", so "1.2" equals "1.2.0". Numeric parts compare as
			// numbers, so "1.10" is greater than "1.9". If either part is not a number, the two
			// parts are compared ordinally as strings.
			for ( int index = 0; index < Math.Max( leftParts.Length, rightParts.Length ); index++ ) {
				string leftPart = index < leftParts.Length ? leftParts[index].Trim() : "0";
				string rightPart = index < rightParts.Length ? rightParts[index].Trim() : "0";
				int compared = int.TryParse( leftPart, out int leftNumber ) && int.TryParse( rightPart, out int rightNumber ) ? leftNumber.CompareTo( rightNumber ) : string.CompareOrdinal( leftPart, rightPart );
				if ( compared != 0 ) {
					return compared;
				}
			}
			return 0;
		}

		public override string ToString() {
			return MinVersion.Length == 0 ? Name : Name + " >= " + MinVersion;
		}
	}

	public sealed class ModInstall {
		public string Root {
			// _root takes precedence when set. Otherwise the getter falls back to PackagePath, or
			// to the empty string.
			get => string.IsNullOrEmpty( _root ) ? ( string.IsNullOrEmpty( PackagePath ) ? string.Empty : PackagePath ) : _root;
			set => _root = value;
		}

		public string Name = string.Empty;
		public bool HasFilesFolder;
		public string PackagePath = string.Empty;
		public ModMetadata Metadata = new ModMetadata();

		private string _root = string.Empty;
	}
}
