using System;
using System.Collections.Generic;
using System.IO;
using Peldelix.Core;
using Peldelix.Mods;
using Peldelix.Textures;

namespace Peldelix.Ui;

/// <summary>
/// Defaults draw the whole texture (UV 0..1) untinted in white until a FAC UV record is attached.
/// </summary>
public sealed class UiQuad
{
	/// <summary>
	/// TexturePath stays empty when no texture name table was given; TextureHash is always copied
	/// from the record.
	/// </summary>
	public string TexturePath = string.Empty; public uint TextureHash;
	public float R = 1, G = 1, B = 1;
	public float UMin, UMax = 1, VMin, VMax = 1;
	/// <summary>
	/// Taken from the FAC record's VertexLane3.
	/// </summary>
	public float TintAmount;
	public FacUvRecord? Source;

	/// <summary>
	/// True when the UV window has zero or negative width or height.
	/// </summary>
	public bool IsDegenerate => UMax - UMin <= 0 || VMax - VMin <= 0;
}

/// <summary>
/// Built by BuildText from one FAC text record; Truncate comes from the BGF element instead.
/// </summary>
public sealed class UiText
{
	/// <summary>A localised FAC text payload is a Babel key. Exact display text is still literal.</summary>
	public bool Localised;

	/// <summary>The source payload: a Babel key when localised, otherwise exact display text.</summary>
	public string Tag = string.Empty; public string Display = string.Empty;
	/// <summary>
	/// Size, alignment, wrap and colour are copied unchanged from the FAC record.
	/// </summary>
	public int Size;
	/// <summary>
	/// BgfTextStyle index — the font family the engine drew this text with.
	/// Default "Normal" (3).
	/// </summary>
	public int Style = 3;
	/// <summary>
	/// Engine_FacTextBlock._HorzAlign: 0 Left, 1 Centre, 2 Right.
	/// </summary>
	public int HorzAlign, VertAlign;
	public int WrapMode;
	/// <summary>
	/// Engine_FacTextBlock._Truncate. Read from the BGF attribute (the FAC
	/// record does not carry it).
	/// </summary>
	public int Truncate;
	/// <summary>
	/// Layout box, unit-scaled to BgfMovie canvas units
	/// (× Engine_UiTextContract.Active.BoxWidthUnits / BoxHeightUnits).
	/// </summary>
	public float BoxWidth, BoxHeight;
	public float R = 1, G = 1, B = 1;
	public FacTextRecord? Source;
}

/// <summary>
/// One authored UiScreen element with its contracted, non-contracted and live
/// channels already folded into a final depiction description.
/// </summary>
public sealed class UiNode
{
	/// <summary>Declaration order = stable ordinal (0, 1, 2, …).</summary>
	public int Ordinal;
	/// <summary>
	/// The authored name, or "{Type}_{Ordinal}" when none is authored, for example "Text_7".
	/// </summary>
	public string Name = string.Empty;
	/// <summary>
	/// Tells the authored name apart from the generated fallback, which ResolveMasks still uses as
	/// a lookup key.
	/// </summary>
	public bool HasAuthoredName;
	public BgfElementType Type;
	public uint ObjectId;
	public UiNode? Parent;
	public readonly List<UiNode> Children = new();

	/// <summary>
	/// Elements whose parent ordinal is negative or out of range also become roots.
	/// </summary>
	public bool IsRoot => Parent is null;

	/// <summary>Active (contracted) pose: what the game moves and draws.</summary>
	public float PositionX, PositionY, PositionZ;
	public float RotationX, RotationY, RotationZ;
	public float ScaleX = 1, ScaleY = 1, ScaleZ = 1;
	public float PivotX, PivotY, PivotZ;
	/// <summary>0..100 (the game's fraction scale).</summary>
	public float Opacity = 100;
	/// <summary>
	/// From the document's MasterActive; elements beyond its length default to visible.
	/// </summary>
	public bool Visible = true;

	public UiQuad? Quad;
	public UiText? Text;

	/// <summary>
	/// Element is a contract <em>clone</em>.
	/// </summary>
	public bool IsClone;
	/// <summary>
	/// The node whose authored attributes this clone reads as its base, or -1.
	/// </summary>
	public int CloneSourceOrdinal = -1;
	/// <summary>
	/// Parse sets this for every node, so it is never null after loading.
	/// </summary>
	public BgfElement Element = null!;
}

/// <summary>
/// The meaning-bearing loader over one BgfMovie document plus its companion
/// UiScreen registry and FAC files. The renderer consumes the declared nodes
/// and already-contracted values.
/// </summary>
public sealed class Engine_UiScreen
{
	public string Name = string.Empty;
	public int CanvasWidth, CanvasHeight;
	public UiNode[] Nodes = Array.Empty<UiNode>();
	public UiNode[] Roots = Array.Empty<UiNode>();
	public Engine_BgfDocument Document = null!;

	/// <summary>Node by stable BGF ObjectId (built on first lookup).</summary>
	private Dictionary<uint, UiNode>? _byObjectId;
	/// <summary>
	/// The map is built once from Nodes as they stand at the first call; later changes to Nodes are
	/// not seen. With duplicate ObjectIds the first in declaration order wins.
	/// </summary>
	public UiNode? NodeForObjectId(uint objectId)
	{
		if (_byObjectId is null)
		{
			_byObjectId = new Dictionary<uint, UiNode>(Nodes.Length);
			foreach (UiNode n in Nodes)
			{
				_byObjectId.TryAdd(n.ObjectId, n);
			}
		}

		return _byObjectId.TryGetValue(objectId, out UiNode? node) ? node : null;
	}
	/// <summary>
	/// Counts UV and text records together.
	/// </summary>
	public int UnmatchedFacRecords;

	/// <summary>
	/// Contract names owned by the parsed UiScreen document.
	/// </summary>
	public readonly List<string> ContractNames = new();

	/// <summary>A live MovieElement slot and its authored default.</summary>
	public readonly record struct MovieSlot(int Ordinal, string Name, string AuthoredPath);

	/// <summary>
	/// MovieElement slots in declaration order. A UiScreen's authored Movie
	/// path is a default or placeholder, never the published result.
	/// </summary>
	public readonly List<MovieSlot> MovieSlots = new();

	/// <summary>
	/// The mask element each element is drawn with, by ordinal, or -1: the
	/// element named by the nearest _MaskName on the element or its ancestors.
	/// </summary>
	public int[] MaskByOrdinal = Array.Empty<int>();
	/// <summary>
	/// Ordinals whose _Mask is a true Bool, in declaration order. ResolveMasks appends without
	/// clearing, so it must run only once per screen.
	/// </summary>
	public readonly List<int> MaskElements = new();

	/// <summary>
	/// The menu cloning amend (Engine_UiMenuCloning) the most recent parse applied.
	/// </summary>
	public Engine_UiMenuCloning.Report MenuCloning { get; private set; }

	/// <summary>Resolves each element's mask channel (_Mask/_MaskName).</summary>
	private void ResolveMasks()
	{
		MaskByOrdinal = new int[Nodes.Length];
		Array.Fill(MaskByOrdinal, -1);
		uint maskAttr = Engine_GameHash.AttributeId("Mask");
		uint maskNameAttr = Engine_GameHash.AttributeId("MaskName");
		var byName = new Dictionary<string, int>(StringComparer.Ordinal);
		for (int i = 0; i < Nodes.Length; i++)
		{
			if (Nodes[i].Element.TryGetAttribute(maskAttr, out BgfAttribute mask)
				&& mask.Type == BgfValueType.Bool && mask.AsBool())
			{
				MaskElements.Add(i);
			}

			// With duplicate names the later ordinal wins.
			byName[Nodes[i].Name] = i;
		}

		// Without any mask element every entry stays -1, even where a _MaskName is authored.
		if (MaskElements.Count == 0)
		{
			return;
		}

		// A node without an authored _MaskName takes the nearest ancestor's.
		for (int i = 0; i < Nodes.Length; i++)
		{
			// The first node on the way up with a non-empty string _MaskName decides. If that name
			// matches no element, the entry stays -1 and no higher ancestor is tried.
			for (UiNode? cur = Nodes[i]; cur is not null; cur = cur.Parent)
			{
				if (cur.Element.TryGetAttribute(maskNameAttr, out BgfAttribute mn)
					&& mn.Type == BgfValueType.String)
				{
					string authored = Document.GetString(mn.AsStringIndex());
					if (authored.Length > 0)
					{
						// Keeps the text after the last '.', so "Root.Panel.Mask" looks up "Mask";
						// a name without a dot is used whole.
						string logical = authored[(authored.LastIndexOf('.') + 1)..];
						if (byName.TryGetValue(logical, out int maskOrdinal))
						{
							MaskByOrdinal[i] = maskOrdinal;
						}

						break;
					}
				}
			}
		}
	}

	/// <summary>
	/// Records every element carrying a Movie attribute in declaration order,
	/// with its authored path as the slot's default.
	/// </summary>
	private void FindMovieSlots()
	{
		uint moviePath = Engine_GameHash.AttributeId("Movie");
		for (int i = 0; i < Nodes.Length; i++)
		{
			// Only String-typed Movie attributes count; the recorded path may be empty.
			if (Nodes[i].Element.TryGetAttribute(moviePath, out BgfAttribute a) && a.Type == BgfValueType.String)
			{
				MovieSlots.Add(new MovieSlot(i, Nodes[i].Name, Document.GetString(a.AsStringIndex())));
			}
		}
	}

	/// <summary>
	/// Attaches the FAC quad and text records to the nodes with their stable
	/// ids; records matching no node are counted in UnmatchedFacRecords.
	/// </summary>
	private void AttachFac(Engine_FacDocument fac, Engine_TextureNameTable? textures, Peldelix.Text.Engine_BabelDatabase? strings)
	{
		// Unlike NodeForObjectId, a later node with the same ObjectId replaces an earlier one
		// here. A later record for the same id also overwrites an earlier quad or text.
		var byId = new Dictionary<uint, UiNode>(Nodes.Length);
		foreach (UiNode n in Nodes)
		{
			byId[n.ObjectId] = n;
		}

		foreach (FacUvRecord uv in fac.Uv)
		{
			if (!byId.TryGetValue((uint)uv.StableId, out UiNode? node))
			{
				UnmatchedFacRecords++;
				continue;
			}

			node.Quad = new UiQuad
			{
				TextureHash = uv.TextureHash,
				TexturePath = textures?.Resolve(uv) ?? string.Empty,
				UMin = uv.UMin,
				UMax = uv.UMax,
				VMin = uv.VMin,
				VMax = uv.VMax,
				R = uv.R,
				G = uv.G,
				B = uv.B,
				TintAmount = uv.VertexLane3,
				Source = uv,
			};
		}

		foreach (FacTextRecord t in fac.Text)
		{
			if (!byId.TryGetValue((uint)t.StableId, out UiNode? node))
			{
				UnmatchedFacRecords++;
				continue;
			}

			node.Text = BuildText(t, strings);
			// Only Int1 and Int2 values are read; any other type leaves Truncate at 0.
			if (node.Element.TryGetAttribute("truncate", out BgfAttribute truncate)
				&& truncate.Type is BgfValueType.Int1 or BgfValueType.Int2)
			{
				node.Text.Truncate = truncate.AsInt();
			}
		}
	}

	/// <summary>
	/// Display stays empty for an empty record. Otherwise it is the babel string when the key is
	/// found, else the literal payload.
	/// </summary>
	private static UiText BuildText(FacTextRecord t, Peldelix.Text.Engine_BabelDatabase? strings)
	{
		var text = new UiText
		{
			Tag = t.Text,
			Size = t.Size,
			HorzAlign = t.HorzAlign,
			VertAlign = t.VertAlign,
			WrapMode = t.WrapMode,
			BoxWidth = t.BoxWidth * Engine_UiTextContract.Active.BoxWidthUnits,
			BoxHeight = t.BoxHeight * Engine_UiTextContract.Active.BoxHeightUnits,
			R = t.R,
			G = t.G,
			B = t.B,
			Style = Engine_UiTextContract.ElementStyle(t.Style),
			Source = t,
		};
		if (t.IsEmpty)
		{
			return text;
		}

		if (strings is not null && strings.TryGetString(t.Text, out string localised))
		{
			text.Display = localised;
			text.Localised = true;
		}
		else
		{
			text.Display = t.Text;
		}

		return text;
	}

	/// <summary>The file/digit amend the most recent load applied.</summary>
	public Engine_UiFrameDriver.Report FrameLayout { get; private set; }

	/// <summary>
	/// Loads one BgfMovie with its optional .fac and .bsg companions.
	/// <paramref name="textures"/> resolves each FAC quad's texture path; when
	/// null the path stays empty. <paramref name="strings"/> replaces
	/// <see cref="UiText.Display"/> with the active-locale string when the
	/// text's key is present in the game's babel database.
	/// </summary>
	public static Engine_UiScreen Load(
		string bgfPath,
		Engine_TextureNameTable? textures = null,
		Peldelix.Text.Engine_BabelDatabase? strings = null,
		int sceneSlide = 0)
	{
		string facPath = Path.ChangeExtension(bgfPath, ".fac");
		string bsgPath = Path.ChangeExtension(bgfPath, ".bsg");
		byte[] bgf = File.ReadAllBytes(bgfPath);
		byte[]? fac = File.Exists(facPath) ? File.ReadAllBytes(facPath) : null;
		byte[]? bsg = File.Exists(bsgPath) ? File.ReadAllBytes(bsgPath) : null;
		return Parse(Path.GetFileNameWithoutExtension(bgfPath), bgf, fac, bsg, textures, strings, sceneSlide);
	}

	public static Engine_UiScreen Parse(
		string name, byte[] bgfBytes, byte[]? facBytes,
		byte[]? bsgBytes = null, Engine_TextureNameTable? textures = null, Peldelix.Text.Engine_BabelDatabase? strings = null, int sceneSlide = 0)
	{
		Engine_BgfDocument doc = Engine_BgfDocument.Parse(bgfBytes);
		// Zero or negative values keep the document's default slide.
		if (sceneSlide > 0)
		{
			doc.SetSceneSlide(sceneSlide);
		}

		BsgSceneNode[]? scene = null;
		if (bsgBytes is not null)
		{
			// A malformed .bsg is treated as absent, so poses fall back to BGF attributes or
			// defaults. Other exception types propagate.
			try { scene = Engine_BsgDocument.Parse(bsgBytes).Nodes; }
			catch (InvalidDataException) { scene = null; }
		}

		// The registry .bsg holds one record per spatial element, in order:
		// the nth spatial record belongs to the nth spatial element.
		int sceneOrdinal = 0;

		var screen = new Engine_UiScreen
		{
			Name = name,
			CanvasWidth = doc.CanvasWidth,
			CanvasHeight = doc.CanvasHeight,
			Document = doc,
		};

		var nodes = new UiNode[doc.Elements.Length];
		for (int i = 0; i < doc.Elements.Length; i++)
		{
			BgfElement e = doc.Elements[i];
			string authoredName = doc.GetName(e);
			var node = new UiNode
			{
				Ordinal = i,
				HasAuthoredName = authoredName.Length > 0,
				Name = authoredName.Length > 0 ? authoredName : $"{e.Type}_{i}",
				Type = e.Type,
				ObjectId = e.ObjectId,
				Element = e,
			};

			BsgSceneNode? sceneNode = null;
			// Once the records run out, the remaining spatial elements get the defaults.
			if (IsSpatial(e.Type) && scene is not null && sceneOrdinal < scene.Length)
			{
				sceneNode = scene[sceneOrdinal];
			}

			// Counts every spatial element even when no record was taken, so the nth element
			// always maps to the nth record.
			if (IsSpatial(e.Type))
			{
				sceneOrdinal++;
			}

			// Precedence: slide override, then the BGF Float attribute, then the .bsg record, then
			// the default. The override is only consulted when the element has its own Float
			// attribute.
			node.PositionX = Float(doc, i, e, "position.x", sceneNode?.PositionX ?? 0);
			node.PositionY = Float(doc, i, e, "position.y", sceneNode?.PositionY ?? 0);
			node.PositionZ = Float(doc, i, e, "position.z", sceneNode?.PositionZ ?? 0);
			node.RotationX = Float(doc, i, e, "rotation.x", sceneNode?.RotationX ?? 0);
			node.RotationY = Float(doc, i, e, "rotation.y", sceneNode?.RotationY ?? 0);
			node.RotationZ = Float(doc, i, e, "rotation.z", sceneNode?.RotationZ ?? 0);
			node.ScaleX = Float(doc, i, e, "scale.x", sceneNode?.ScaleX ?? 1);
			node.ScaleY = Float(doc, i, e, "scale.y", sceneNode?.ScaleY ?? 1);
			node.ScaleZ = Float(doc, i, e, "scale.z", sceneNode?.ScaleZ ?? 1);
			node.PivotX = Float(doc, i, e, "pivot.x", sceneNode?.PivotX ?? 0);
			node.PivotY = Float(doc, i, e, "pivot.y", sceneNode?.PivotY ?? 0);
			node.PivotZ = Float(doc, i, e, "pivot.z", sceneNode?.PivotZ ?? 0);
			// Opacity is the game's 0..100 semantics directly.
			node.Opacity = Float(doc, i, e, "opacity", (sceneNode?.Opacity ?? 1) * 100);
			node.Visible = i >= doc.MasterActive.Length || doc.MasterActive[i];
			nodes[i] = node;
		}

		var roots = new List<UiNode>();
		for (int i = 0; i < nodes.Length; i++)
		{
			// Parents are linked only after every node exists, so a parent may be declared after
			// its child. Children and Roots keep declaration order.
			int parent = doc.Elements[i].ParentOrdinal;
			if (parent >= 0 && parent < nodes.Length)
			{
				nodes[i].Parent = nodes[parent];
				nodes[parent].Children.Add(nodes[i]);
			}
			else
			{
				roots.Add(nodes[i]);
			}
		}

		screen.Nodes = nodes;
		screen.Roots = roots.ToArray();
		// Empty names are skipped; duplicates are kept.
		foreach (BgfContract c in doc.Contracts)
		{
			foreach (string contractName in c.Names)
			{
				if (contractName.Length > 0)
				{
					screen.ContractNames.Add(contractName);
				}
			}
		}

		if (facBytes is not null)
		{
			screen.AttachFac(Engine_FacDocument.Parse(facBytes), textures, strings);
		}

		// Masks and movie slots are read from the declared nodes before the cloning and frame
		// amends run.
		screen.FindMovieSlots();
		screen.ResolveMasks();
		// The cloning amend without folder metrics.
		screen.MenuCloning = Engine_UiMenuCloning.Apply(screen, null, null);
		// The file/digit amend — runs after cloning so a parked clone's strip
		// is still its own.
		screen.FrameLayout = Engine_UiFrameDriver.Apply(screen);
		return screen;
	}

	/// <summary>
	/// True for the element types that own a record in the spatial registry.
	/// </summary>
	public static bool IsSpatial(BgfElementType type) =>
		type is BgfElementType.Node or BgfElementType.Camera or BgfElementType.Light
			or BgfElementType.Text or BgfElementType.Component;

	private static float Float(Engine_BgfDocument doc, int ordinal, BgfElement e, string attribute, float fallback)
	{
		uint key = Engine_GameHash.AttributeId(attribute);
		// A slide override without a base Float attribute is ignored, and the fallback is
		// returned.
		if (!e.TryGetAttribute(key, out BgfAttribute element) || element.Type != BgfValueType.Float)
		{
			return fallback;
		}

		return doc.SlideState.TryGetOverride(ordinal, key, out BgfAttribute slide) ? slide.AsFloat() : element.AsFloat();
	}

	/// <summary>
	/// An element attribute as it stands <i>under</i> one BgfMovie slide: the
	/// playing slide's override; else, where the parse-time value came from
	/// the selected slide's override, the element's base value; else
	/// <paramref name="parsed"/>, the value captured at parse time.
	/// </summary>
	public float AttributeUnder(BgfSlideState live, int ordinal, string attribute, float parsed)
	{
		// Out-of-range ordinals fall back to the parse-time value.
		if (ordinal < 0 || ordinal >= Document.Elements.Length)
		{
			return parsed;
		}

		uint key = Engine_GameHash.AttributeId(attribute);
		if (live.TryGetOverride(ordinal, key, out BgfAttribute local) && local.Type == BgfValueType.Float)
		{
			return local.AsFloat();
		}

		// The parse-time value came from the selected slide, so the element's own base value is
		// returned instead. It must be a Float.
		if (Document.SlideState.TryGetOverride(ordinal, key, out BgfAttribute selected)
			&& Document.Elements[ordinal].TryGetAttribute(key, out BgfAttribute baseValue)
			&& baseValue.Type == BgfValueType.Float)
		{
			return baseValue.AsFloat();
		}

		return parsed;
	}

	/// <summary>
	/// Iterative pre-order depth-first walk that yields children in declaration order. For roots A,
	/// B where A has children A1, A2, the order is A, A1, A2, B.
	/// </summary>
	public IEnumerable<UiNode> Walk()
	{
		var stack = new Stack<UiNode>();
		for (int i = Roots.Length - 1; i >= 0; i--)
		{
			stack.Push(Roots[i]);
		}

		while (stack.Count > 0)
		{
			UiNode n = stack.Pop();
			yield return n;
			for (int i = n.Children.Count - 1; i >= 0; i--)
			{
				stack.Push(n.Children[i]);
			}
		}
	}
}
