/*
 * Surveys lights across the levels in mounted game data and prints per-level and total statistics,
 * quitting with 1 when no data root is found or no level matches, and 0 otherwise. For each level
 * the gdb is parsed and combined with its sibling ".save" map to get placements. Records that
 * state the light field themselves are counted, then placements that reach it through inherited
 * lookup over the level view plus supplemental views. Each placement that yields a light is
 * classified, and its position and range feed a per-level worst-overlap figure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Peldelix.Bnk;
using Peldelix.Core;
using Peldelix.Gdb;
using Peldelix.Level;
using Peldelix.Lighting;

namespace Peldelix.Launcher.Tools;

public partial class LightCheck : Node
{
	/// <summary>
	/// The same field key is used both for the local-record scan and for the inherited lookup, so
	/// the two printed counts refer to the same field.
	/// </summary>
	private const uint LightComponentField = 3143743060u;

	public override void _Ready()
	{
		string root = Engine_GameData.Resolve();
		if (root.Length == 0)
		{
			GD.PrintErr("[light-check] no game data; set PELDELIX_GAME_DATA.");
			GetTree().Quit(1);
			return;
		}

		using BnkFileSystem fs = BnkFileSystem.Mount(root, true, null, null, null);
		GD.Print("[light-check] mounted " + root);

		// A missing path yields null instead of throwing, and that null is passed straight on to
		// the save-map parser.
		byte[] Read(string path) => fs.TryGetFile(path, out BnkFile file) ? file.ReadAllBytes() : null;

		string want = OS.GetEnvironment("PELDELIX_LIGHT_LEVEL");
		List<LevelEntry> levels = Engine_LevelIndex.Discover(fs);
		// An unset or empty PELDELIX_LIGHT_LEVEL keeps every discovered level; otherwise it is a
		// case-insensitive substring match.
		if (want.Length != 0)
		{
			levels = levels
				.Where(level => level.Name.Contains(want, StringComparison.OrdinalIgnoreCase))
				.ToList();
		}

		if (levels.Count == 0)
		{
			// With an empty filter this branch means discovery itself found nothing, and the
			// message shows empty quotes.
			GD.PrintErr("[light-check] no level matched '" + want + "'.");
			GetTree().Quit(1);
			return;
		}

		List<GdbView> supplemental = Engine_LevelProps.LoadSupplementalViews(Read);
		GD.Print($"[light-check] {supplemental.Count} supplemental gdb view(s)");

		int totalPlacements = 0;
		int totalLights = 0;
		int totalPoint = 0;
		int totalSpot = 0;
		int totalShadowed = 0;
		int totalInactive = 0;
		int totalAtOrigin = 0;
		int totalFlickering = 0;
		int worstOverlap = 0;
		int overCap = 0;
		string worstLevel = string.Empty;
		int litLevels = 0;

		foreach (LevelEntry level in levels)
		{
			byte[] gdb = Engine_LevelGdb.TryRead(level, Read, out string gdbPath);
			// Levels without a readable, parseable gdb or without placements are skipped silently,
			// yet still count in the level total printed at the end.
			if (gdb == null || !GdbView.TryParse(gdb, out GdbView view, out string _))
			{
				continue;
			}

			string savePath = Engine_LevelGdb.SiblingWithExtension(gdbPath, ".save");
			List<KeyValuePair<uint, string>> saveMap = Engine_GdbSaveMap.Parse(Read(savePath), out SaveLayerStats _);
			List<GdbPlacement> placements = Engine_GdbPlacements.Parse(view, saveMap);
			if (placements.Count == 0)
			{
				continue;
			}

			// The level's own view goes first, followed by the shared supplemental views, in the
			// list given to both the inherited lookup and the light reader.
			var views = new List<GdbView>(supplemental.Count + 1) { view };
			views.AddRange(supplemental);

			int stating = 0;
			// Only records that hold the field locally are counted here, unlike the placement
			// count below, which follows inheritance.
			for (int record = 0; record < view.RecordCount; record++)
			{
				if (view.TryFindLocal(record, LightComponentField, -1, out GdbField _))
				{
					stating++;
				}
			}

			GD.Print($"[light-check] {level}: {stating} record(s) in the level gdb state the component");

			// A placement counts only when the inherited reference exists and its raw value is
			// non-zero, so a zero reference counts as no light.
			int reaching = placements.Count(placement =>
			{
				GdbField? field = Engine_LevelFx.Inherited(views, placement.Hash, LightComponentField, GdbFieldType.Reference);
				return field.HasValue && field.Value.Raw != 0u;
			});
			GD.Print($"[light-check] {level}: {reaching} of {placements.Count} placements reach a " + "light component through the parent walk");

			int point = 0;
			int spot = 0;
			int shadowed = 0;
			int inactive = 0;
			int atOrigin = 0;
			int flickering = 0;
			var reach = new List<(Vector3 position, float range)>();
			var descriptions = new List<string>();

			foreach (GdbPlacement placement in placements)
			{
				// Placements that do not read as lights add nothing to the counters or to the
				// overlap list.
				if (!Engine_LevelLights.TryRead(placement.Hash, views, out Engine_LevelLights.LightPlacement light))
				{
					continue;
				}

				// Any type other than 2 is tallied as spot, so point plus spot equals every light
				// read.
				if (light.Type == 2)
				{
					point++;
				}
				else
				{
					spot++;
				}

				if (light.CastShadows)
				{
					shadowed++;
				}

				if (!light.Active)
				{
					inactive++;
				}

				if (light.Dummy.Length == 0)
				{
					atOrigin++;
				}

				// Flicker needs a positive rate and at least one non-zero range, so a rate of 2
				// with both ranges at 0 is not counted.
				if (light.FlickerRate > 0f && (light.FlickerBrightnessRange != 0f || light.FlickerRadiusRange != 0f))
				{
					flickering++;
				}

				Vector3 origin = Engine_LevelProps.BuildTransform(placement).Origin;
				reach.Add((origin, light.Range));

				// Only the first 12 lights per level are described, while the counters still cover
				// every light.
				if (descriptions.Count < 12)
				{
					descriptions.Add(
						$"at ({origin.X:0.0}, {origin.Y:0.0}, {origin.Z:0.0}) {placement.EntityName ?? "?"}: {(light.Type == 2 ? "point" : "spot")} "
						+ $"rgb({light.ColourLinear.X:0.00},{light.ColourLinear.Y:0.00},{light.ColourLinear.Z:0.00}) x{light.Intensity:0.0} "
						+ $"range={light.Range:0.0} "
						+ $"fade={light.FadeDistance:0.0}+{light.FadeRange:0.0}"
						+ (light.Type == 1 ? $" half={Mathf.RadToDeg(light.HalfAngleRadians):0.0}deg" : string.Empty)
						+ (light.CastShadows ? " shadow" : string.Empty)
						+ (light.Active ? string.Empty : " INACTIVE"));
				}
			}

			// The largest number of lights whose range covers any one light's position.
			int overlap = 0;
			// Coverage uses the other light's range, and each light covers itself at distance 0.
			// For example, A at the origin with range 5 and B at (3,0,0) with range 2 give A a
			// count of 1 (9 > 4) and B a count of 2 (9 <= 25), so the overlap is 2.
			for (int here = 0; here < reach.Count; here++)
			{
				int covering = 0;
				for (int other = 0; other < reach.Count; other++)
				{
					if (reach[here].position.DistanceSquaredTo(reach[other].position) <= reach[other].range * reach[other].range)
					{
						covering++;
					}
				}

				overlap = Math.Max(overlap, covering);
			}

			// The strict comparison keeps the first level that reaches a maximum, and the level
			// name stays empty if no level has lights.
			if (overlap > worstOverlap)
			{
				worstOverlap = overlap;
				worstLevel = level.Name;
			}

			// An overlap of exactly 7 is not counted as over the cap.
			if (overlap > 7)
			{
				overCap++;
			}

			int lights = point + spot;
			totalPlacements += placements.Count;
			totalLights += lights;
			totalPoint += point;
			totalSpot += spot;
			totalShadowed += shadowed;
			totalInactive += inactive;
			totalAtOrigin += atOrigin;
			totalFlickering += flickering;

			// Levels with placements but no lights still add to the totals but print no detail
			// line.
			if (lights != 0)
			{
				litLevels++;
				GD.Print($"[light-check] {level}: {lights} of {placements.Count} placements light "
					+ $"({point} point, {spot} spot, {shadowed} shadowed, {inactive} inactive, {atOrigin} at entity origin, {flickering} flickering, "
					+ $"worst overlap {overlap})");
				foreach (string description in descriptions)
				{
					GD.Print("[light-check]     " + description);
				}
			}
		}

		GD.Print($"[light-check] TOTAL over {levels.Count} level(s): {totalLights} lights from {totalPlacements} placements across {litLevels} lit level(s) — {totalPoint} point, {totalSpot} spot, {totalShadowed} shadowed, {totalInactive} inactive, {totalAtOrigin} at entity origin, {totalFlickering} flickering. WORST LIGHT OVERLAP {worstOverlap} "
			+ $"(at {worstLevel}); {overCap} level(s) exceed the guest's 7-light cap");
		GetTree().Quit(0);
	}
}
