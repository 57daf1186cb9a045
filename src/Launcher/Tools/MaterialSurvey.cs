/*
 * Reads every .mdl file in the mounted archives in path order, optionally only the first Limit of
 * them, and parses each for its meshes' materials. For every material it tallies which texture
 * slots are filled, whether the specular power pair is plausible, and the self-illumination scale,
 * then prints a report and quits. Unreadable files are counted, and files that fail to parse are
 * skipped without being counted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Peldelix.Bnk;
using Peldelix.Core;
using Peldelix.Models;

namespace Peldelix.Launcher.Tools;

public partial class MaterialSurvey : Node
{
	/// <summary>
	/// Zero or a negative value surveys every model, while a positive value keeps the first Limit
	/// in sorted path order.
	/// </summary>
	[Export]
	public int Limit { get; set; }

	public override void _Ready()
	{
		string root = Engine_GameData.Resolve();
		if (root.Length == 0)
		{
			GD.Print("no game data found; set PELDELIX_GAME_DATA or stage assets/Fable2/game.");
			GetTree().Quit(1);
			return;
		}

		GD.Print("[mat] mounting " + root);
		using (BnkFileSystem fs = BnkFileSystem.Mount(root, true, null, null, null))
		{
			// Case-insensitive ordinal ordering makes the Limit subset the same on every run.
			List<BnkFile> models = fs.EnumerateAllFiles()
				.Where(file => file.VirtualPath.EndsWith(".mdl", StringComparison.OrdinalIgnoreCase))
				.OrderBy(file => file.VirtualPath, StringComparer.OrdinalIgnoreCase)
				.ToList();
			if (Limit > 0 && models.Count > Limit)
			{
				models = models.Take(Limit).ToList();
			}

			GD.Print($"[mat] surveying {models.Count:N0} models");

			int parsed = 0;
			int unreadable = 0;
			int legacy = 0;
			long materials = 0L;
			// The labels match the per-material slots array index by index, and both it and the
			// loops assume exactly 9 entries.
			string[] slotNames =
			{
				"1 diffuse s0", "2 specular s1", "3 normal s2", "4 envmap s14", "5 selfillum s13",
				"6 secondary diffuse", "7 absent=trunk", "8 discarded", "9 discarded",
			};
			long[] slotCounts = new long[9];
			long plausible = 0L;
			long implausible = 0L;
			long atDefault = 0L;
			// minLow/minHigh bound SpecularPowerMin and maxLow/maxHigh bound SpecularPowerMax. The
			// sentinels survive when no material is plausible, which is why their output is
			// guarded.
			float minLow = float.MaxValue;
			float minHigh = float.MinValue;
			float maxLow = float.MaxValue;
			float maxHigh = float.MinValue;
			long selfIllumNonZero = 0L;
			float selfIllumMax = float.MinValue;
			float selfIllumMin = float.MaxValue;
			var selfIllumScales = new HashSet<float>();
			var specularPairs = new HashSet<string>();
			var bad = new List<string>();

			foreach (BnkFile model in models)
			{
				byte[] bytes;
				try
				{
					bytes = model.ReadAllBytes();
				}
				catch (Exception)
				{
					unreadable++;
					continue;
				}

				// A failed parse increments neither parsed nor unreadable, so such models appear
				// in no printed count.
				if (!Engine_MdlData.TryParseInfo(bytes, model.VirtualPath, out MdlInfo info, out string _))
				{
					continue;
				}

				parsed++;
				if (!info.IsEngineFormat)
				{
					legacy++;
				}

				foreach (MdlMesh mesh in info.Meshes)
				{
					foreach (MdlMaterial material in mesh.Materials)
					{
						materials++;
						// The last four slots take the first four shader params, and missing
						// entries become empty. Null, empty or whitespace-only slots are not
						// counted.
						string[] slots =
						{
							material.Diffuse,
							material.Specular,
							material.Normal,
							material.EnvironmentMap,
							material.SelfIllumination,
							material.ShaderParams.Length != 0 ? material.ShaderParams[0] : string.Empty,
							material.ShaderParams.Length > 1 ? material.ShaderParams[1] : string.Empty,
							material.ShaderParams.Length > 2 ? material.ShaderParams[2] : string.Empty,
							material.ShaderParams.Length > 3 ? material.ShaderParams[3] : string.Empty,
						};
						for (int slot = 0; slot < 9; slot++)
						{
							if (!string.IsNullOrWhiteSpace(slots[slot]))
							{
								slotCounts[slot]++;
							}
						}

						float specMin = material.SpecularPowerMin;
						float specMax = material.SpecularPowerMax;
						// For example, (1, 20) passes, while (30, 10), a NaN value, or 5000 fails.
						bool isPlausible = float.IsFinite(specMin) && float.IsFinite(specMax)
							&& specMin >= 0f && specMin <= 4096f
							&& specMax >= 0f && specMax <= 4096f
							&& specMax >= specMin;
						if (isPlausible)
						{
							plausible++;
							minLow = MathF.Min(minLow, specMin);
							minHigh = MathF.Max(minHigh, specMin);
							maxLow = MathF.Min(maxLow, specMax);
							maxHigh = MathF.Max(maxHigh, specMax);
							if (specMin == 1f && specMax == 20f)
							{
								atDefault++;
							}
						}
						else
						{
							implausible++;
							// Only the first six implausible materials are recorded for printing,
							// although all of them are counted.
							if (bad.Count < 6)
							{
								bad.Add($"{model.VirtualPath}: min={specMin:G6} max={specMax:G6}");
							}
						}

						// Pairs are recorded whatever their plausibility, and G6 formatting merges
						// values that print alike.
						specularPairs.Add($"({specMin:G6}, {specMax:G6})");
						selfIllumScales.Add(material.SelfIlluminationScale);
						// The minimum includes zero scales but the maximum only non-zero ones, so
						// when every scale is zero the printed upper bound stays float.MinValue.
						selfIllumMin = MathF.Min(selfIllumMin, material.SelfIlluminationScale);
						if (material.SelfIlluminationScale != 0f)
						{
							selfIllumNonZero++;
							selfIllumMax = MathF.Max(selfIllumMax, material.SelfIlluminationScale);
						}
					}
				}
			}

			GD.Print($"[mat] parsed {parsed:N0} models, {unreadable:N0} unreadable, {materials:N0} material records ({legacy:N0} via the legacy fallback)");
			GD.Print("[mat] --- texture slot occupancy ---");
			for (int slot = 0; slot < 9; slot++)
			{
				// The share is relative to material records, not models, and the guard avoids
				// dividing by zero when nothing parsed.
				double share = materials == 0L ? 0d : 100d * slotCounts[slot] / materials;
				GD.Print($"[mat]   slot {slotNames[slot],-20} {slotCounts[slot],8:N0}  {share,6:F2}%");
			}

			GD.Print("[mat] --- specular power range (scalar block offsets 0 and 4) ---");
			GD.Print($"[mat]   plausible {plausible:N0}   IMPLAUSIBLE {implausible:N0}");
			if (plausible > 0L)
			{
				GD.Print($"[mat]   min in [{minLow:G6}, {minHigh:G6}]  " + $"max in [{maxLow:G6}, {maxHigh:G6}]");
				GD.Print($"[mat]   at the engine default (1, 20): {atDefault:N0}");
			}

			foreach (string line in bad)
			{
				GD.Print("[mat]   BAD " + line);
			}

			GD.Print("[mat] --- self-illumination scale (offset 29) ---");
			GD.Print($"[mat]   non-zero {selfIllumNonZero:N0}, " + $"range [{selfIllumMin:G6}, {selfIllumMax:G6}], {selfIllumScales.Count} distinct");
			GD.Print($"[mat]   distinct specular pairs: {specularPairs.Count}");
			// Pairs sort as text, not as numbers, so "(10, ...)" comes before "(2, ...)".
			foreach (string pair in specularPairs.OrderBy(pair => pair).Take(8))
			{
				GD.Print("[mat]     " + pair);
			}

			GetTree().Quit(0);
		}
	}
}
