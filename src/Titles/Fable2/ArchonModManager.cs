using System.Collections.Generic;
using Peldelix.Mods;

namespace Peldelix.Titles.Fable2
{

	/// <summary>
	/// Archon's Toolbox as Sweet sees it: what it printed last time it was applied
	/// to this folder, what the folder holds now, and its fingerprint entries.
	/// </summary>
	public sealed class ArchonModManager : Engine_ExternalModManager
	{
		public override string Name => "Archon's Toolbox";

		public override string Layer => ArchonLayer.Key;

		/// <summary>
		/// Null when Stamp returns null for the current folder.
		/// </summary>
		public override string? StampNow() => ArchonToolbox.Stamp(ArchonToolbox.Detect())?.ToJson();

		public override int ModCount(string layerJson) => ArchonLayer.FromJson(layerJson)?.Mods.Count ?? 0;

		/// <summary>
		/// Compare still runs when the stored layer is not a JSON object. Only the notice is left
		/// empty then.
		/// </summary>
		public override Diff Compare(string layerJson)
		{
			var layer = ArchonLayer.FromJson(layerJson);
			var now = ArchonToolbox.Compare(layer, ArchonToolbox.Detect());

			var notice = layer is null ? string.Empty : ArchonToolbox.NoticeText(layer, now);

			return new Diff(now.Missing.Count, now.Present, notice);
		}

		public override bool IsFingerprintEntry(Peldelix.Mods.ModFingerprint.Mod mod) =>
			ArchonToolbox.IsFingerprintEntry(mod);

		/// <summary>
		/// Each call detects the folder afresh rather than reusing an earlier result.
		/// </summary>
		public override IReadOnlyList<Peldelix.Mods.ModFingerprint.Mod> FingerprintEntries() =>
			ArchonToolbox.FingerprintEntries(ArchonToolbox.Detect());

		public override string BlockedText(Peldelix.Mods.ModFingerprint.Mod theirs, bool haveAnotherBuild) =>
			ArchonToolbox.BlockedText(theirs, haveAnotherBuild);

		public override string OwnBlockedText(Peldelix.Mods.ModFingerprint.Mod mine) =>
			ArchonToolbox.OwnBlockedText(mine);
	}

}
