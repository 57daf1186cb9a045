/*
 * Keeps one Golden Cock placement in a saved resource: its world, level and optional scenario, its
 * pose relative to the level root, and whether it is active. Capture finds the single authored
 * object in an open level, rebuilds its pose from the node chain and overwrites the file, or
 * disables the record when that level no longer has one. AddToLevel reads the same file for a
 * freshly loaded level and, when Matches and the scenario agree, instances the Golden Cock scene
 * at the stored pose.
 */
using Godot;
using System;
using System.Linq;
using Peldelix.Level;

namespace Peldelix.Titles.Fable2
{
	/// <summary>Which level Golden Cock belongs to, and its pose relative to that level's root.</summary>
	[Tool]
	public partial class Engine_GoldenCockPlacement : Resource
	{
		[Export] public string World { get; set; } = "albion";
		[Export] public string LevelPath { get; set; } = string.Empty;
		[Export] public string LevelName { get; set; } = string.Empty;
		[Export] public string Scenario { get; set; } = string.Empty;
		[Export] public Transform3D Pose { get; set; } = Transform3D.Identity;
		/// <summary>
		/// Cleared rather than deleted when the object is removed, so AddToLevel skips the record
		/// until a new capture.
		/// </summary>
		[Export] public bool Enabled { get; set; }
	}

	public static class Engine_GoldenCockPlacements
	{
		public const string ScenePath = "res://peldelix/golden_cock/GoldenCock.tscn";
		public const string ModelPath = "res://peldelix/golden_cock/golden_cock.glb";
		public const string PlacementPath = "res://peldelix/golden_cock/placement.tres";
		public const string WorldMeta = "peldelix_level_world";
		public const string PathMeta = "peldelix_level_path";

		/// <summary>
		/// Depth-first; children of a found Golden Cock are not searched.
		/// </summary>
		public static System.Collections.Generic.IEnumerable<Engine_GoldenCock> Objects(Node root)
		{
			foreach (var child in root.GetChildren())
			{
				if (child is Engine_GoldenCock o) yield return o;
				else foreach (var found in Objects(child)) yield return found;
			}
		}

		/// <summary>
		/// Also yields nodes instanced from the imported model, so a model dropped straight into
		/// the level counts toward the one-object limit in Capture.
		/// </summary>
		static System.Collections.Generic.IEnumerable<Node3D> AuthoredObjects(Node root)
		{
			foreach (var child in root.GetChildren())
			{
				if (child is Engine_GoldenCock existing)
				{
					yield return existing;
				}
				else if (child is Node3D imported
					&& string.Equals(imported.SceneFilePath, ModelPath, StringComparison.Ordinal))
				{
					yield return imported;
				}
				else
				{
					foreach (var found in AuthoredObjects(child)) yield return found;
				}
			}
		}

		public static Transform3D RelativePose(Node3D node, Node3D level)
		{
			var pose = Transform3D.Identity;
			// Left-multiplies each local transform while walking up, so for node under group under
			// level the result is group.Transform * node.Transform; the level's own transform is
			// left out and non-3D nodes add nothing.
			for (Node current = node; current != level; current = current.GetParent())
			{
				if (current == null)
					throw new InvalidOperationException("Golden Cock must be inside the level scene.");
				if (current is Node3D spatial)
				{
					// A top-level node ignores its parent's transform, so the product would not
					// match where it actually sits.
					if (spatial.TopLevel)
						throw new InvalidOperationException(
							"Golden Cock and its parents must inherit the level transform.");
					pose = spatial.Transform * pose;
				}
			}
			// A near-zero determinant means a flattened basis, such as scale (1, 1, 0).
			if (!pose.IsFinite() || Math.Abs(pose.Basis.Determinant()) < 0.000001f)
				throw new InvalidOperationException("Golden Cock has an invalid or zero-scale transform.");
			return pose;
		}

		public static bool Capture(Node3D level,
			string path = PlacementPath)
		{
			var authored = AuthoredObjects(level).ToArray();
			if (authored.Length > 1)
				throw new InvalidOperationException(
					"Place only one Golden Cock. The previous placement was kept.");

			var levelName = level.GetMeta("gdb_level_name", "").AsString();
			if (levelName.Length == 0)
				throw new InvalidOperationException("Open a game level before placing Golden Cock.");
			var world = level.GetMeta(WorldMeta, "albion").AsString();
			var levelPath = level.GetMeta(PathMeta, "").AsString();

			var existing = Load(path);
			// With no object in the level, only a record for this same level is disabled; false
			// means the file was left untouched.
			if (authored.Length == 0)
			{
				if (existing == null || !Matches(existing, world, levelPath, levelName))
					return false;
				existing.Enabled = false;
				Save(existing, path);
				return true;
			}

			// RelativePose runs before Save, so if it throws the previous file stays as it was.
			Save(new Engine_GoldenCockPlacement
			{
				World = world,
				LevelPath = levelPath,
				LevelName = levelName,
				Scenario = level.GetMeta("gdb_scenario_name", "").AsString(),
				Pose = RelativePose(authored[0], level),
				Enabled = true,
			}, path);
			return true;
		}

		/// <summary>
		/// Ignore bypasses the resource cache, so a placement saved moments ago is read from disk.
		/// </summary>
		public static Engine_GoldenCockPlacement Load(string path = PlacementPath)
			=> ResourceLoader.Exists(path)
				? ResourceLoader.Load<Engine_GoldenCockPlacement>(path, null, ResourceLoader.CacheMode.Ignore)
				: null;

		public static void Save(Engine_GoldenCockPlacement placement, string path)
		{
			var result = ResourceSaver.Save(placement, path);
			if (result != Error.Ok)
				throw new InvalidOperationException("Could not save Golden Cock placement: " + result);
		}

		/// <summary>
		/// Level paths decide when both sides have one; otherwise names decide, e.g. a record with
		/// an empty LevelPath is matched by LevelName.
		/// </summary>
		public static bool Matches(Engine_GoldenCockPlacement placement, string world, string path,
			string name) => string.Equals(placement.World, world, StringComparison.OrdinalIgnoreCase)
			&& (placement.LevelPath.Length > 0 && path.Length > 0
				? string.Equals(placement.LevelPath, path, StringComparison.OrdinalIgnoreCase)
				: string.Equals(placement.LevelName, name, StringComparison.OrdinalIgnoreCase));

		/// <summary>Add the authored object to a freshly-loaded level.</summary>
		public static Engine_GoldenCock AddToLevel(Node3D root, LevelEntry level,
			string path = PlacementPath)
		{
			if (Objects(root).Any()) return null;
			var placement = Load(path);
			if (placement == null || !placement.Enabled
				|| !Matches(placement, level.World, level.LevelPath, level.Name))
				return null;
			// An empty stored scenario matches every scenario of the level.
			if (placement.Scenario.Length > 0
				&& !string.Equals(placement.Scenario, level.Scenario, StringComparison.OrdinalIgnoreCase))
				return null;

			var root3 = ResourceLoader.Load<PackedScene>(ScenePath, null, ResourceLoader.CacheMode.Reuse)
				.Instantiate<Engine_GoldenCock>(PackedScene.GenEditState.Disabled);
			root3.Transform = placement.Pose;
			root.AddChild(root3);
			// Setting Owner makes the instance part of the root's scene, so it is kept when that
			// scene is saved.
			root3.Owner = root;
			return root3;
		}
	}
}
