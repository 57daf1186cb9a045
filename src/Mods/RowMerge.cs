using System;
using System.Collections.Generic;
using Peldelix.Gdb;

namespace Peldelix.Mods;

/// <summary>
/// One table's row-level merge outcome: which mods contributed, which rows were in
/// conflict and which mod won, which contributions were refused, and what was added.
/// </summary>
public sealed class RowMerge
	{
		public string Table = string.Empty;

		public int Applied;

		public List<string> Contributors = new();

		public List<RowConflict> Conflicts = new();

		/// <summary>Contributions the merge refused.</summary>
		public List<string> Errors = new();

		/// <summary>New records added by mods.</summary>
		public List<string> AddedEntries = new();

		/// <summary>New properties added by mods.</summary>
		public List<string> AddedProperties = new();

		/// <summary>Materialisations applied.</summary>
		public List<string> Materialised = new();

		public static RowMerge FromComposite(CompositeGdbResult composite)
		{
			var merge = new RowMerge
			{
				Table = composite.SubPath,
				Applied = composite.Applied,
			};
			// A mod listed more than once is kept once, at its first position.
			foreach (var mod in composite.ContributingMods)
			{
				if (!merge.Contributors.Contains(mod)) merge.Contributors.Add(mod);
			}

			foreach (var conflict in composite.Conflicts)
			{
				var rowConflict = new RowConflict
				{
					Key = conflict.RecordName + "." + conflict.PropertyName,
					Winner = conflict.WinnerMod,
				};
				// The losers are copied, so later changes to the composite's list do not reach the
				// report.
				rowConflict.Losers.AddRange(conflict.LoserMods);
				merge.Conflicts.Add(rowConflict);
			}

			// The ordinal sort gives the same conflict order on every run, whatever order the
			// composite produced.
			merge.Conflicts.Sort((left, right) =>
				string.CompareOrdinal(left.Key, right.Key));

			merge.Errors.AddRange(composite.Refused);
			merge.AddedEntries.AddRange(composite.AddedEntries);
			merge.AddedProperties.AddRange(composite.AddedProperties);
			merge.Materialised.AddRange(composite.Materialised);
			return merge;
		}
	}

	/// <summary>One resolved value conflict: the row's name, the mod whose value won and the
	/// mods whose values lost.</summary>
	public sealed class RowConflict
	{
		public string Key = string.Empty;

		public string Winner = string.Empty;

		public List<string> Losers = new();
	}
