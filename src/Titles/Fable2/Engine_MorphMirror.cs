/*
 * Builds the mirror fixture from its placement when it enters the tree. Models[0] becomes the
 * MorphMirror mesh, and each later model becomes a PropN mesh posed by the matching Poses entry.
 * Outside the editor it registers with GameMorphMirror and unregisters on exit.
 */
using Godot;
using Peldelix.Entities;

namespace Peldelix.Titles.Fable2
{
	// Placed fixture root. Children: MorphMirror and any per-instance props
	// baked from a capture.
	[Tool]
	public partial class Engine_MorphMirror : Node3D
	{
		MeshInstance3D _mirror;
		[Export] public Engine_MorphMirrorPlacement Placement { get; set; }

		public override void _Ready()
		{
			var p = Placement;
			// Models and Poses are paired by index, so any length mismatch skips building
			// entirely.
			if (p is null or { Enabled: false } || p.Models.Count != p.Poses.Count) return;
			for (int i = 0; i < p.Models.Count; i++)
			{
				string node = i == 0 ? "MorphMirror" : "Prop" + i;
				var existing = GetNodeOrNull<MeshInstance3D>(node);
				if (existing is not null)
				{
					if (i == 0) _mirror = existing;
					continue;
				}
				var mesh = ResourceLoader.Load<ArrayMesh>($"game://{p.Models[i]}", null, ResourceLoader.CacheMode.Reuse);
				if (mesh is null) continue;
				var meshNode = new MeshInstance3D { Name = node, Mesh = mesh, Transform = p.Poses[i] };
				meshNode.SetMeta("model_path", (Variant)p.Models[i]);
				AddChild(meshNode);
				// Setting Owner saves the generated child with the scene, so a later _Ready finds
				// it by name and reuses it.
				meshNode.Owner = this;
				if (i == 0)
				{
					_mirror = meshNode;
					meshNode.SetMeta(Engine_MorphMirrorPlacements.Marker, true);
				}
			}
			if (!Engine.IsEditorHint())
				GameMorphMirror.Register(this);
		}

		public void Highlight(uint word)
		{
			// Highlighting is on unless word is 0xFF, and bits 8–31 supply the red, green and blue
			// bytes.
			if (_mirror is not null)
				Peldelix.Entities.Engine_EntityHighlight.Apply(_mirror, word != 0xFF,
					Color.Color8((byte)(word >> 8), (byte)(word >> 16), (byte)(word >> 24), 255), word);
		}

		public override void _ExitTree()
		{
			if (!Engine.IsEditorHint()) GameMorphMirror.Unregister(this);
		}
	}
}
