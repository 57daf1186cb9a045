/*
 * At runtime only, registers with GameGoldenCock while in the tree, answers whether a hero
 * position lies inside its child sphere, and applies a packed highlight word.
 */
using Godot;
using Peldelix.Entities;

namespace Peldelix.Titles.Fable2
{
	/// <summary>
	/// Golden Cock interaction area.
	/// </summary>
	[Tool]
	public partial class Engine_GoldenCock : Node3D
	{
		public override void _EnterTree()
		{
			if (!Engine.IsEditorHint())
				GameGoldenCock.Register(this);
		}

		public override void _ExitTree()
		{
			if (Engine.IsEditorHint()) return;
			SetHighlight(255u);
			GameGoldenCock.Unregister(this);
		}

		public bool Contains(Vector3 hero)
		{
			var shape = GetNodeOrNull<CollisionShape3D>("Interaction/Sphere");
			if (shape == null || shape.Disabled || shape.Shape is not SphereShape3D sphere || !IsVisibleInTree())
				return false;
			return (shape.GlobalTransform.AffineInverse() * hero).LengthSquared()
				<= sphere.Radius * sphere.Radius;
		}

		/// <summary>
		/// 255 turns highlighting off; any other word takes red, green and blue from bits 8–15,
		/// 16–23 and 24–31.
		/// </summary>
		public void SetHighlight(uint word)
			=> Engine_EntityHighlight.Apply(this, word != 255u,
				Color.Color8((byte)(word >> 8), (byte)(word >> 16), (byte)(word >> 24)), word);
	}
}
