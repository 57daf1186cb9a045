/*
 * Captures a mirror setup from an edited level and rebuilds it on later level loads. Capture finds
 * the one marked mirror and collects it with the models under its enclosing MorphMirrorSet. It
 * then derives a hero pose and preview camera, validates them and saves a placement resource.
 * AddToLevel reloads that resource and adds one Engine_MorphMirror when world, level and scenario
 * match.
 */
using Godot;
using Peldelix.Level;
using System.Collections.Generic;
using System.Linq;
using Peldelix.Titles;

namespace Peldelix.Titles.Fable2
{
	[Tool]
	public partial class Engine_MorphMirrorPlacement : Engine_GoldenCockPlacement
	{
		[Export] public string SourceScene { get; set; } = string.Empty;
		[Export] public string InstancePath { get; set; } = string.Empty;
		[Export] public Godot.Collections.Array<string> Models { get; set; } = new();
		[Export] public Godot.Collections.Array<Transform3D> Poses { get; set; } = new();
		[Export] public Transform3D HeroPose { get; set; } = Transform3D.Identity;
		[Export] public Vector3 CameraPosition { get; set; }
		[Export] public float CameraFov { get; set; } = 60.0f;
	}

	public static class Engine_MorphMirrorPlacements
	{
		public const string PlacementPath = "res://peldelix/morph_mirror/placement.tres";
		public const string Marker = "peldelix_morph_mirror";
		public const string SetName = "MorphMirrorSet";
		public const string ModelName = "bs_murgo_mirror.mdl";

		/// <summary>
		/// Depth-first pre-order walk that recurses through non-Node3D children too, yielding only
		/// Node3D descendants.
		/// </summary>
		static IEnumerable<Node3D> Nodes(Node root)
		{
			foreach (var child in root.GetChildren())
			{
				if (child is Node3D node) yield return node;
				foreach (var nested in Nodes(child)) yield return nested;
			}
		}

		public static Engine_MorphMirrorPlacement Load(string path = PlacementPath) =>
			ResourceLoader.Exists(path) ? ResourceLoader.Load<Engine_MorphMirrorPlacement>(path, null, ResourceLoader.CacheMode.Ignore) : null;
		/// <summary>
		/// Normalises backslashes and compares only the file name, case-insensitively, so
		/// "Art\bs_murgo_mirror.MDL" matches.
		/// </summary>
		public static bool IsMirror(string path) =>
			path.Replace('\\', '/').Split('/')[^1].Equals(ModelName, System.StringComparison.OrdinalIgnoreCase);
		public static (Transform3D pose, Vector3 focus) PreviewFor(Transform3D mirror)
		{
			// The mirror's −Z axis flattened onto the ground plane. For an identity mirror at the
			// origin this is (0,0,−1), which puts position at (0,0,−2.8). The focus is then
			// (0,0.85,−0.25), and the flattened direction (0,0,2.55) keeps the returned pose level
			// while it faces the mirror.
			var directionAxis = new Vector3(-mirror.Basis.Z.X, 0, -mirror.Basis.Z.Z).Normalized();
			var position = mirror.Origin + directionAxis * 2.8f;
			var focus = mirror * new Vector3(0, 0.85f, -0.25f);
			var direction = focus - position;
			direction.Y = 0;
			return (new Transform3D(Basis.LookingAt(direction, Vector3.Up), position), focus);
		}

		public static bool Capture(Node3D level, string path = PlacementPath)
		{
			// A node matches on the marker meta or the plain name. Zero matches means nothing to
			// capture, and several matches are rejected before anything is saved.
			var candidates = Nodes(level).Where(n => n.GetMeta(Marker, false).AsBool() ||
				n.Name == "MorphMirror").ToArray();
			if (candidates.Length == 0) return false;
			if (candidates.Length != 1)
				throw new System.InvalidOperationException("Mark exactly one MorphMirror instance; the previous installation was kept.");

			var mirror = candidates[0];
			if (!IsMirror(LevelRecordMetadata.FindModelPath(mirror)))
				throw new System.InvalidOperationException("MorphMirror must be the placed " + ModelName + " instance.");
			// Marks a name-only match so later captures find it by meta.
			mirror.SetMeta(Marker, true);

			string levelName = level.GetMeta("gdb_level_name", "").AsString();
			if (levelName.Length == 0)
				throw new System.InvalidOperationException("Place MorphMirror inside an imported game level.");

			var transform = Engine_GoldenCockPlacements.RelativePose(ModelNode(mirror), level);
			Node3D set = mirror;
			// Uses the nearest MorphMirrorSet ancestor below the level as the group root. Without
			// one, only the mirror itself is captured.
			for (Node node = mirror.GetParent(); node != null && node != level; node = node.GetParent())
				if (node is Node3D candidate && node.Name == SetName) { set = candidate; break; }
			var placement = new Engine_MorphMirrorPlacement {
				World = level.GetMeta("peldelix_level_world", "albion").AsString(),
				LevelPath = level.GetMeta("peldelix_level_path", "").AsString(),
				LevelName = levelName,
				Scenario = level.GetMeta("gdb_scenario_name", "").AsString(),
				SourceScene = level.SceneFilePath,
				InstancePath = level.GetPathTo(mirror).ToString(), Pose = transform, Enabled = true
			};
			var captured = new HashSet<Node3D>();
			void AddModel(Node3D node)
			{
				node = ModelNode(node);
				string model = LevelRecordMetadata.FindModelPath(node);
				if (!model.EndsWith(".mdl", System.StringComparison.OrdinalIgnoreCase) || !captured.Add(node)) return;
				placement.Models.Add(model.StartsWith("game://", System.StringComparison.OrdinalIgnoreCase) ? model[7..] : model);
				placement.Poses.Add(Engine_GoldenCockPlacements.RelativePose(node, level));
			}

			AddModel(mirror);
			if (set != mirror)
				foreach (var child in Nodes(set))
					if (child != mirror && !HasModelAncestor(child, set)) AddModel(child);

			(placement.HeroPose, placement.CameraPosition) = PreviewFor(transform);
			foreach (var node in Nodes(set))
			{
				if (node.Name == "HeroStand") placement.HeroPose = Engine_GoldenCockPlacements.RelativePose(node, level).Orthonormalized();
				if (node.Name == "PreviewCamera")
				{
					placement.CameraPosition = Engine_GoldenCockPlacements.RelativePose(node, level).Origin;
					if (node is Camera3D camera) placement.CameraFov = camera.Fov;
				}
			}
			// The camera must be at least 0.5 units (squared 0.25) from a point 1.05 above the
			// hero origin.
			if (!placement.CameraPosition.IsFinite() || placement.CameraPosition.DistanceSquaredTo(placement.HeroPose.Origin + Vector3.Up * 1.05f) < 0.25f
				|| !float.IsFinite(placement.CameraFov) || placement.CameraFov is < 10f or > 120f)
				throw new System.InvalidOperationException("The MorphMirror preview camera needs a valid position away from HeroStand and a field of view between 10 and 120 degrees.");

			DirAccess.MakeDirRecursiveAbsolute(ProjectSettings.GlobalizePath(path.GetBaseDir()));
			var err = ResourceSaver.Save(placement, path);
			if (err != Error.Ok)
				throw new System.InvalidOperationException("Could not save MorphMirror placement: " + err);
			return true;
		}

		/// <summary>
		/// Returns the node itself if it carries model_path or is a mesh. Otherwise it takes the
		/// first such direct child, and falls back to the node when none exists.
		/// </summary>
		static Node3D ModelNode(Node3D node) =>
			node.HasMeta("model_path") || node is MeshInstance3D ?
				node : (node.GetChildren().OfType<Node3D>().FirstOrDefault(child =>
					child.HasMeta("model_path") || child is MeshInstance3D) ?? node);

		static bool HasModelAncestor(Node node, Node root)
		{
			for (Node parent = node.GetParent(); parent != null && parent != root; parent = parent.GetParent())
				if (parent.HasMeta("model_path") || parent is MeshInstance3D) return true;
			return false;
		}
		public static void AddToLevel(Node3D root, LevelEntry level)
		{
			var placement = Load();
			if (placement is not { Enabled: true } || !Engine_GoldenCockPlacements.Matches(placement, level.World, level.LevelPath, level.Name))
				return;
			if (placement.Scenario.Length > 0 && !placement.Scenario.Equals(level.Scenario, System.StringComparison.OrdinalIgnoreCase))
				return;
			// An existing MorphMirrorSet child means the fixture is already present, so adding is
			// skipped to avoid duplicates.
			if (root.GetNodeOrNull(SetName) != null) return;
			var node = new Engine_MorphMirror { Name = SetName, Placement = placement };
			root.AddChild(node);
			node.Owner = root;
		}
	}
}
