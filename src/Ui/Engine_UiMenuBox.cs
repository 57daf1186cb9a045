/*
 * Clones a theme's authored menu-box art and drives it at runtime. FromPatternBook copies and
 * prepares the art group. ShowStated fills in the title, up to six choices, the gamer tag and the
 * cancel button. OptionAt hit-tests the pointer against whichever of those parts are visible.
 * Resolve walks a screen's panel tree separately and records the ordinals of the same parts in a
 * Joins record. Buttons are numbered from 1 in node paths but indexed from 0 in code.
 */
using Godot;
using Peldelix.Models;

namespace Peldelix.Ui;

public partial class Engine_UiMenuBox : Node3D, IUiSurfaceView
{
	public const int MaxOptions = 6;
	private const float ChoiceTextScale = 2f;

	/// <summary>
	/// Ordinals of the resolved panel parts; -1 means the part was not found.
	/// </summary>
	public sealed class Joins
	{
		public int Title = -1;
		public readonly int[] Buttons = new int[MaxOptions];
		public readonly int[] Labels = new int[MaxOptions];
		public int Cancel = -1;
		public int GamerTag = -1;
		/// <summary>
		/// The gamertag node's opacity as authored, captured only when that node exists.
		/// </summary>
		public float GamerTagAuthoredOpacity;
		public int GamerTagReveal = -1;
		public int GamerName = -1;
		public int GamerScore = -1;
	}

	private Node3D _group;
	public string LastReport { get; private set; } = string.Empty;
	public Engine_UiTheme Theme { get; set; }
	public bool HasShippedArt { get; private set; }

	private static string P(string path) => Engine_UiTemplates.BoxPath(1023u, path);
	public static string Presentation => Engine_UiTemplates.BoxPresentation(1023u, "menubox");
	public static string GroupName => Engine_UiTemplates.BoxUnit(1023u, 0, "Group");

	public static Engine_UiMenuBox FromPatternBook(Engine_UiTheme book, string name = "MenuBox")
	{
		// The box starts hidden; only ShowStated makes it visible.
		var box = new Engine_UiMenuBox { Name = name, Visible = false, Theme = book };
		// Without a book, _group stays null, so ShowStated only reports and OptionAt always
		// returns -1.
		if (book == null) { box.LastReport = "no pattern book — the menu box has no art"; return box; }
		Node3D art = book.ArtSourceNode(GroupName)!;
		Node3D group = book.Art(GroupName, 0, false, true)!;
		if (art != null && group != null)
		{
			group.Transform = Engine_UiTheme.CanvasTransform(art);
			Engine_UiSceneBuilder.OwnSubtreeMaterials(group);
			// Each choice's text is looked up under Frame first, then directly under Choice1,
			// matching the two layouts ShowStated also accepts.
			for (int i = 0; i < MaxOptions; ++i)
			{
				var choice = group.GetNodeOrNull<Node3D>(P("Choices/Multiplayer_Button") + $"{i + 1}/" + P("Choice1/Frame/Choice1"))
					?? group.GetNodeOrNull<Node3D>(P("Choices/Multiplayer_Button") + $"{i + 1}/" + P("Choice1/Choice1"));
				if (choice != null)
				{
					choice.Scale *= ChoiceTextScale;
					// The shader material is replaced with Engine_MaterialCopy.Shallow's result
					// before ShowStated writes a per-button opacity parameter into it.
					if (choice is MeshInstance3D m && m.MaterialOverride is ShaderMaterial shader)
						m.MaterialOverride = Engine_MaterialCopy.Shallow(shader);
				}
				var frame = group.GetNodeOrNull<Node3D>(P("Choices/Multiplayer_Button") + $"{i + 1}/" + P("Choice1/RimSelect"));
				// Selection art is fully revealed here; ShowStated then toggles only the rim's own
				// visibility per selection.
				if (frame != null) RevealSelectionArt(frame);
			}
			box.AddChild(group);
			box._group = group;
			box.HasShippedArt = true;
		}
		box.LastReport = box.HasShippedArt ? "authored group cloned" : "group NOT found";
		return box;
	}

	/// <summary>
	/// Recursively shows every node in the subtree and sets quad opacity to 1. The authored_alpha
	/// meta is stored only when SetQuadOpacity reports success.
	/// </summary>
	private static void RevealSelectionArt(Node node)
	{
		if (node is Node3D visual) visual.Show();
		if (node is MeshInstance3D quad && Engine_UiSceneBuilder.SetQuadOpacity(quad, 1.0f))
			quad.SetMeta("authored_alpha", 1.0f);
		foreach (var child in node.GetChildren()) RevealSelectionArt(child);
	}

	/// <summary>
	/// labels needs at least min(count, 6) entries. Bit i of enabledMask enables option i, for
	/// example mask 0b101 enables options 0 and 2.
	/// </summary>
	public void ShowStated(string title, string[] labels, int count, int selected, uint enabledMask, bool cancelable,
		bool gamerTag = false, string gamerName = null, string gamerScore = null)
	{
		if (_group == null || Theme == null) { LastReport = "no art — not standing in"; return; }
		if (_group.GetNodeOrNull<Node3D>(P("GamerTag")) is Node3D gamerTagArt)
		{
			gamerTagArt.Visible = gamerTag;
			if (gamerTag)
			{
				if (gamerTagArt.GetNodeOrNull<MeshInstance3D>(P("gamertag/gamertag")) is MeshInstance3D nameMesh)
					Theme.SetMeshText(nameMesh, gamerName ?? string.Empty);
				if (gamerTagArt.GetNodeOrNull<MeshInstance3D>(P("gamertag/score")) is MeshInstance3D scoreMesh)
					Theme.SetMeshText(scoreMesh, gamerScore ?? string.Empty);
			}
		}
		// An empty or null title leaves the existing title text. LastReport takes SetMeshText's
		// result.
		if (!string.IsNullOrEmpty(title) && _group.GetNodeOrNull<MeshInstance3D>(P("Title")) is MeshInstance3D titleMesh)
			LastReport = Theme.SetMeshText(titleMesh, title);
		for (int i = 0; i < MaxOptions; ++i)
		{
			if (_group.GetNodeOrNull<Node3D>(P("Choices/Multiplayer_Button") + $"{i + 1}") is not Node3D button) continue;
			// Buttons at or beyond count are hidden; a count above 6 shows all six.
			bool shown = i < count;
			button.Visible = shown;
			if (!shown) continue;
			bool enabled = (enabledMask & (1u << i)) != 0;
			// A disabled option gets 0.35 even when selected. An enabled one gets 1.0 if selected,
			// otherwise 0.7.
			float opacity = !enabled ? 0.35f : (i == selected ? 1.0f : 0.7f);
			if ((button.GetNodeOrNull<MeshInstance3D>(P("Choice1/Frame/Choice1"))
					?? button.GetNodeOrNull<MeshInstance3D>(P("Choice1/Choice1"))) is MeshInstance3D text)
			{
				// A null or empty label keeps the text already on the mesh.
				if (labels[i] is { Length: > 0 } label) Theme.SetMeshText(text, label);
				if (text.MaterialOverride is ShaderMaterial m) m.SetShaderParameter("opacity", opacity);
			}
			if (button.GetNodeOrNull<Node3D>(P("Choice1/RimSelect")) is Node3D rim)
				rim.Visible = i == selected;
			Engine_UiSceneBuilder.FadeSubtree(button, opacity);
		}
		if (_group.GetNodeOrNull<Node3D>(P("OK/CANCEL/Negative")) is Node3D cancel)
			cancel.Visible = cancelable;
		Visible = true;
	}

	/// The option under the cursor: its index, -2 for cancel, -1 for none.
	public int OptionAt(Vector2 at)
	{
		if (_group == null) return -1;
		// Buttons are tested in index order, so the first visible hit wins. Cancel is tested only
		// if no button matched.
		for (int i = 0; i < MaxOptions; ++i)
			if (_group.GetNodeOrNull<Node3D>(P("Choices/Multiplayer_Button") + $"{i + 1}") is Node3D b && b.Visible
				&& Engine_UiPointer.CanvasBounds(b) is Rect2 r && r.HasPoint(at)) return i;
		if (_group.GetNodeOrNull<Node3D>(P("OK/CANCEL/Negative")) is Node3D c && c.Visible
			&& Engine_UiPointer.CanvasBounds(c) is Rect2 rc && rc.HasPoint(at)) return -2;
		return -1;
	}

	/// <summary>
	/// Returns null if Choices, Title, or any of the six buttons or labels is missing. Cancel and
	/// gamer tag parts are optional and default to -1.
	/// </summary>
	public static Joins Resolve(Engine_UiScreen screen)
	{
		var group = Engine_UiStatedPanel.FindByName(screen.Roots, GroupName);
		var choices = Engine_UiStatedPanel.Child(group, P("Choices"));
		var title = Engine_UiStatedPanel.Child(group, P("Title"));
		if (choices == null || title == null) return null;
		var j = new Joins { Title = title.Ordinal };
		for (int i = 0; i < MaxOptions; ++i)
		{
			var button = Engine_UiStatedPanel.Child(choices, P("Multiplayer_Button") + $"{i + 1}");
			var frame = Engine_UiStatedPanel.Child(
				Engine_UiStatedPanel.Child(button, P("Choice1")), P("Frame"));
			var label = Engine_UiStatedPanel.Child(frame, P("Choice1"))
				?? Engine_UiStatedPanel.Child(Engine_UiStatedPanel.Child(button, P("Choice1")), P("Choice1"));
			// A missing button also makes label null, because the label lookups start from button.
			if (button == null || label == null) return null;
			j.Buttons[i] = button.Ordinal;
			j.Labels[i] = label.Ordinal;
		}
		j.Cancel = Engine_UiStatedPanel.Child(Engine_UiStatedPanel.Child(group, P("OK/CANCEL")), P("Negative"))
			?.Ordinal ?? -1;
		var gamerTagGroup = Engine_UiStatedPanel.Child(group, P("GamerTag"));
		var gamerTag = Engine_UiStatedPanel.Child(gamerTagGroup, P("gamertag"));
		if (gamerTag != null)
		{
			j.GamerTag = gamerTag.Ordinal;
			j.GamerTagAuthoredOpacity = gamerTag.Opacity;
			// The reveal ordinal is that of the GamerTag group enclosing gamertag.
			j.GamerTagReveal = gamerTagGroup.Ordinal;
			j.GamerName = Engine_UiStatedPanel.Child(gamerTag, P("gamertag"))?.Ordinal ?? -1;
			j.GamerScore = Engine_UiStatedPanel.Child(gamerTag, P("score"))?.Ordinal ?? -1;
		}
		return j;
	}
}
