/*
 * Holds what the toolbox recorded (bank, patched flag, runner, mods) and round-trips it through
 * indented JSON with keys bank, patched, runner and a mods array of name/version objects. ToJson
 * writes through a Utf8JsonWriter into a memory stream. FromJson reads the same shape back
 * leniently: any absent or wrongly typed field becomes an empty string or false, and mods without
 * a name are dropped. ArchonMod is the element type of the mods list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Peldelix.Titles.Fable2
{
	/// <summary>
	/// What Archon's Toolbox recorded in its layer: the bank, whether the build
	/// was patched, the runner and the mods it printed.
	/// </summary>
	public sealed class ArchonLayer
	{
		public const string Key = "archon";

		public string Bank = string.Empty;
		public bool Patched;
		public string Runner = string.Empty;
		public List<ArchonMod> Mods = new();

		/// <summary>
		/// Compares names case-insensitively and returns the first match, or null when no mod
		/// matches.
		/// </summary>
		public ArchonMod? Find(string name) =>
			Mods.Find(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));

		public string ToJson()
		{
			using var stream = new MemoryStream();

			// The inner using block disposes the writer, which flushes its buffered output, before
			// stream.ToArray is read below; without it the returned text could be cut short.
			using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
			{
				writer.WriteStartObject();
				writer.WriteString("bank", Bank);
				writer.WriteBoolean("patched", Patched);
				writer.WriteString("runner", Runner);

				writer.WriteStartArray("mods");
				foreach (var mod in Mods)
				{
					writer.WriteStartObject();
					writer.WriteString("name", mod.Name);
					writer.WriteString("version", mod.Version);
					writer.WriteEndObject();
				}
				writer.WriteEndArray();
				writer.WriteEndObject();
			}

			return Encoding.UTF8.GetString(stream.ToArray());
		}

		public static ArchonLayer? FromJson(string json)
		{
			// Malformed text makes Parse throw rather than return null; null comes back only for a
			// well-formed root that is not an object, such as an array.
			using var doc = JsonDocument.Parse(json);
			var root = doc.RootElement;
			if (root.ValueKind != JsonValueKind.Object) return null;

			var layer = new ArchonLayer
			{
				Bank = Str(root, "bank"),
				Patched = Bool(root, "patched"),
				Runner = Str(root, "runner")
			};

			if (root.TryGetProperty("mods", out var mods) && mods.ValueKind == JsonValueKind.Array)
				foreach (var m in mods.EnumerateArray())
				{
					var mod = new ArchonMod { Name = Str(m, "name"), Version = Str(m, "version") };
					// Entries whose name is absent, not a string or empty are skipped, so a mods
					// array of [{"version":"1"}] yields no mods.
					if (mod.Name.Length > 0) layer.Mods.Add(mod);
				}

			return layer;
		}

		private static string Str(JsonElement e, string name) =>
			e.ValueKind == JsonValueKind.Object
			&& e.TryGetProperty(name, out var v)
			&& v.ValueKind == JsonValueKind.String
				? v.GetString() ?? string.Empty
				: string.Empty;

		private static bool Bool(JsonElement e, string name) =>
			e.ValueKind == JsonValueKind.Object
			&& e.TryGetProperty(name, out var v)
			&& v.ValueKind == JsonValueKind.True;
	}

	/// <summary>
	/// One entry Archon's Toolbox printed, with its name and version.
	/// </summary>
	public sealed class ArchonMod
	{
		public string Name = string.Empty;
		public string Version = string.Empty;

		/// <summary>
		/// Trim drops the joining space when one part is empty: Name "X" with an empty Version
		/// gives "X", and both empty gives "".
		/// </summary>
		public string Label => $"{Name} {Version}".Trim();
	}

}
