using System;
using System.Collections.Generic;
using System.Linq;
using Peldelix.Core;

namespace Peldelix.Ui;

/// <summary>
/// Mutation primitives for authoring a BGF scene without inventing anything new:
/// every node, quad and text box is written in the exact shape the retail
/// editor writes, so the game cannot tell the difference.
/// </summary>
public static class Engine_BgfEdit
{
    /// <summary>Retail quads are 100×100 at scale 1; divide a width by this to size a quad.</summary>
    public const float QuadBaseSize = 100;

    public static readonly uint NameId = Engine_GameHash.AttributeId("name");
    public static readonly uint PositionXId = Engine_GameHash.AttributeId("position.x");
    public static readonly uint PositionYId = Engine_GameHash.AttributeId("position.y");
    public static readonly uint ScaleXId = Engine_GameHash.AttributeId("scale.x");
    public static readonly uint ScaleYId = Engine_GameHash.AttributeId("scale.y");

    // ----- strings -------------------------------------------------------

    /// <summary>Index of <paramref name="text"/> in the string table, appending when absent.</summary>
    public static int StringIndex(Engine_BgfDocument doc, string text)
    {
        // The first matching entry is reused, so a name already present adds nothing. The table
        // only grows here.
        int existing = Array.IndexOf(doc.Strings, text);
        if (existing >= 0) return existing;
        Array.Resize(ref doc.Strings, doc.Strings.Length + 1);
        doc.Strings[^1] = text;
        return doc.Strings.Length - 1;
    }

    public static string NameOf(Engine_BgfDocument doc, int ordinal)
    {
        // An out-of-range ordinal gives an empty string rather than throwing.
        if (ordinal < 0 || ordinal >= doc.Elements.Length) return string.Empty;
        return doc.GetName(doc.Elements[ordinal]);
    }

    public static void Rename(Engine_BgfDocument doc, int ordinal, string name)
    {
        BgfElement e = doc.Elements[ordinal];
        // The hash and the name attribute are set together so they agree. The old string stays in
        // the table.
        e.NameHash = Engine_GameHash.Sdbm(name);
        SetAttribute(e, new BgfAttribute(NameId, BgfValueType.String,
            (uint)StringIndex(doc, name)));
        Engine_BgfWriter.Recount(doc);
    }

    // ----- transforms ----------------------------------------------------

    public static void SetFloat(Engine_BgfDocument doc, int ordinal, string attributeName, float value)
    {
        // Replaces the attribute with the same id whatever its previous type, and otherwise
        // appends it.
        SetAttribute(doc.Elements[ordinal], new BgfAttribute(Engine_GameHash.AttributeId(attributeName),
            BgfValueType.Float, BitConverter.SingleToUInt32Bits(value)));
        Engine_BgfWriter.Recount(doc);
    }

    public static (float X, float Y) PositionOf(Engine_BgfDocument doc, int ordinal)
    {
        BgfElement e = doc.Elements[ordinal];
        // A missing or non-float attribute reads as 0.
        float x = e.TryGetAttribute(PositionXId, out BgfAttribute ax) && ax.Type == BgfValueType.Float ? ax.AsFloat() : 0;
        float y = e.TryGetAttribute(PositionYId, out BgfAttribute ay) && ay.Type == BgfValueType.Float ? ay.AsFloat() : 0;
        return (x, y);
    }

    public static void Move(Engine_BgfDocument doc, int ordinal, float x, float y)
    {
        SetFloat(doc, ordinal, "position.x", x);
        SetFloat(doc, ordinal, "position.y", y);
    }

    // ----- hierarchy -----------------------------------------------------

    /// <summary>Exclusive end of <paramref name="ordinal"/>'s subtree.</summary>
    public static int SubtreeEnd(Engine_BgfDocument doc, int ordinal)
    {
        int end = ordinal + 1;
        // A subtree is the contiguous run after its root, and the first element that does not
        // descend from it ends the run. With parents [-1, 0, 1, 0], SubtreeEnd of 1 is 3.
        while (end < doc.Elements.Length && Descends(doc, end, ordinal))
            end++;
        return end;
    }

    private static bool Descends(Engine_BgfDocument doc, int element, int ancestor)
    {
        for (int p = doc.Elements[element].ParentOrdinal;
             p >= 0 && p < doc.Elements.Length;
             p = doc.Elements[p].ParentOrdinal)
        {
            if (p == ancestor) return true;
            // Ancestors always precede their descendants in the stream, so a parent link at or
            // past the element cannot lead to the ancestor and ends the walk.
            if (p >= element) break;
        }
        return false;
    }

    /// <summary>
    /// Index of element <paramref name="ordinal"/>'s payload within the BSG node
    /// list, i.e. the count of spatial elements that precede it. The element
    /// stream holds every node while the scene graph holds only the spatial
    /// ones, so walk order and node order differ and a fixed offset is wrong.
    /// </summary>
    public static int SpatialIndex(Engine_BgfDocument doc, int ordinal)
    {
        int index = 0;
        // Bounded by the element count, so an ordinal equal to Length counts every spatial
        // element. With types spatial, other, spatial, SpatialIndex of 3 is 2.
        for (int i = 0; i < ordinal && i < doc.Elements.Length; i++)
            if (Engine_UiScreen.IsSpatial(doc.Elements[i].Type)) index++;
        return index;
    }

    /// <summary>Appends a node. Children are stored in order, immediately after the parent's subtree.</summary>
    public static int AddChild(Engine_BgfDocument doc, int parent, string name,
        float x = 0, float y = 0, Engine_BsgDocument? bsg = null)
    {
        if (parent < 0 || parent >= doc.Elements.Length)
            throw new ArgumentOutOfRangeException(nameof(parent));

        // The child goes after the parent's whole subtree, so it follows any existing children.
        int at = SubtreeEnd(doc, parent);
        BgfElement element = new BgfElement
        {
            NameHash = Engine_GameHash.Sdbm(name),
            ParentOrdinal = parent,
            ObjectId = FreshObjectId(doc),
            Type = BgfElementType.Node,
            Flags = 1,
            Attributes =
            [
                new BgfAttribute(NameId, BgfValueType.String, (uint)StringIndex(doc, name)),
                new BgfAttribute(PositionXId, BgfValueType.Float, BitConverter.SingleToUInt32Bits(x)),
                new BgfAttribute(PositionYId, BgfValueType.Float, BitConverter.SingleToUInt32Bits(y)),
            ],
        };
        // The new node's graph index is the number of spatial elements before at. The parent's is
        // counted the same way.
        int bsgInsert = SpatialIndex(doc, at);
        int parentPayload = SpatialIndex(doc, parent);
        Insert(doc, at, [element]);

        // A child of an ordinary node is retail's "group", NodeType 1.
        if (bsg != null)
            InsertNodes(bsg, bsgInsert, [GroupNode(parentPayload, element.ObjectId)]);
        return at;
    }

    /// <summary>
    /// Adds a textured quad: a node, its BSG node (retail's quad shape: NodeType 2,
    /// a 100×100 bounds box about its pivot, ForceTranslucent), the quad's UV and
    /// its texture reference.
    /// </summary>
    public static int AddQuad(Engine_BgfDocument doc, Engine_FacDocument fac, Engine_BsgDocument? bsg,
        int parent, string name, float x, float y, float width, float height,
        string texturePath, float u0 = 0, float v0 = 0, float du = 1, float dv = 1)
    {
        int at = AddChild(doc, parent, name, x, y, bsg);
        // Scale is size over the 100-unit base, so a 250×40 quad gets scale 2.5 by 0.4.
        SetFloat(doc, at, "scale.x", width / QuadBaseSize);
        SetFloat(doc, at, "scale.y", height / QuadBaseSize);
        uint objectId = doc.Elements[at].ObjectId;

        if (bsg != null)
        {
            // SpatialIndex of the new element counts the spatial elements before it, which is the
            // slot AddChild filled.
            var node = bsg.Nodes[SpatialIndex(doc, at)];
            node.NodeType = 2;
            node.ForceTranslucent = true;
            // Bounds span ±50 about the pivot in X and Y and are flat in Z.
            node.MinX = node.MinY = -QuadBaseSize / 2;
            node.MinZ = 0;
            node.MaxX = node.MaxY = QuadBaseSize / 2;
            node.MaxZ = 0;
        }

        fac.Add(new FacUvRecord
        {
            StableId = (int)objectId,
            TextureHash = Engine_GameHash.ResourcePath(texturePath),
            Du = du, Dv = dv, U0 = u0, V0 = v0, R = 1, G = 1, B = 1,
        });
        return at;
    }

    /// <summary>
    /// Duplicates a subtree, remapping the links that point inside it.
    ///
    /// Object ids are fresh for the copy: animation channels are bound by
    /// object id, and a clone that reused its source's ids would make both
    /// respond to one animation.
    /// </summary>
    public static int Clone(Engine_BgfDocument doc, int ordinal, string name,
        Engine_FacDocument? fac = null, Engine_BsgDocument? bsg = null)
    {
        if (ordinal < 0 || ordinal >= doc.Elements.Length)
            throw new ArgumentOutOfRangeException(nameof(ordinal));

        int end = SubtreeEnd(doc, ordinal);
        int count = end - ordinal;
        // Both are counted on the document before the copy is inserted. Their difference is the
        // number of spatial elements in the subtree.
        int sourcePayload = SpatialIndex(doc, ordinal);
        int insertAt = SpatialIndex(doc, end);
        // Copies get consecutive ids from one past the current maximum, so they differ from every
        // existing id and from each other.
        uint nextId = FreshObjectId(doc);

        BgfElement[] copy = new BgfElement[count];
        var map = new Dictionary<int, uint>();
        for (int i = 0; i < count; i++)
        {
            BgfElement source = doc.Elements[ordinal + i];
            copy[i] = new BgfElement
            {
                NameHash = source.NameHash,
                ParentOrdinal = i == 0 ? source.ParentOrdinal : source.ParentOrdinal - ordinal + end,
                ObjectId = nextId++,
                Type = source.Type,
                Flags = source.Flags,
                ComponentExtra = source.ComponentExtra,
                ComponentPad = source.ComponentPad,
                Attributes = (BgfAttribute[])source.Attributes.Clone(),
            };
            map[ordinal + i] = copy[i].ObjectId;
        }

        // The scene graph is its own parallel list of the subtree's spatial nodes.
        if (bsg != null && insertAt <= bsg.Nodes.Length)
        {
            // One graph node per spatial element of the subtree, taken in order from
            // sourcePayload. This relies on bsg.Nodes lining up with the spatial elements.
            var copiedNodes = new BsgSceneNode[insertAt - sourcePayload];
            int j = 0;
            for (int i = 0; i < count; i++)
            {
                if (!Engine_UiScreen.IsSpatial(doc.Elements[ordinal + i].Type)) continue;
                BsgSceneNode source = bsg.Nodes[sourcePayload + j];
                BsgSceneNode node = CopyNode(source);
                node.ObjectId = copy[i].ObjectId;
                bool inside = source.ParentIndex >= sourcePayload && source.ParentIndex < insertAt;
                // A parent inside the source run is rebased onto the copy: with sourcePayload 3
                // and insertAt 6, a parent of 4 becomes 7. Other parents are kept as they are.
                node.ParentIndex = inside ? source.ParentIndex - sourcePayload + insertAt : source.ParentIndex;
                copiedNodes[j++] = node;
            }
            InsertNodes(bsg, insertAt, copiedNodes);
        }

        // The sidecar carries a texture per quad and a colour per text box; a
        // clone without these is an empty white quad in the retail editor.
        if (fac != null)
        {
            var newId = new Dictionary<uint, uint>();
            for (int i = 0; i < count; i++)
                newId.TryAdd(doc.Elements[ordinal + i].ObjectId, map[ordinal + i]);

            // Iterates a snapshot, so copies added below are not visited again. Each source record
            // yields at most one copy.
            foreach (FacRecord record in fac.Records.ToArray())
            {
                if (record.Uv is { } uv && newId.TryGetValue((uint)uv.StableId, out uint id))
                    fac.Add(new FacUvRecord
                    {
                        StableId = (int)id, Extra = (string[])uv.Extra.Clone(),
                        TextureHash = uv.TextureHash, Du = uv.Du, Dv = uv.Dv,
                        U0 = uv.U0, V0 = uv.V0, DetailMapMode = uv.DetailMapMode,
                        SecondaryTexture = uv.SecondaryTexture, Field12 = uv.Field12, VertexLane3 = uv.VertexLane3,
                        R = uv.R, G = uv.G, B = uv.B,
                    });
                else if (record.Text is { } t && newId.TryGetValue((uint)t.StableId, out uint textId))
                    fac.Add(new FacTextRecord
                    {
                        StableId = (int)textId, Text = t.Text, WrapMode = t.WrapMode, Size = t.Size,
                        BoxWidth = t.BoxWidth, BoxHeight = t.BoxHeight, HorzAlign = t.HorzAlign,
                        VertAlign = t.VertAlign, Style = t.Style, R = t.R, G = t.G, B = t.B,
                    });
                else if (record.Light is { } light && newId.TryGetValue((uint)light.StableId, out uint lightId))
                    fac.Add(new FacLightRecord { StableId = (int)lightId, R = light.R, G = light.G, B = light.B });
            }

            // A clone that keeps its source's animation still animates both: a
            // mask, for instance, would reveal the original and the copy alike.
            if (bsg != null)
            {
                // Original assets are kept, and each asset bound to a subtree element gains a copy
                // bound to that element's clone. This runs only when a sidecar is passed too.
                var assets = new List<BsgAsset>(bsg.Assets);
                foreach (BsgAsset asset in bsg.Assets)
                    if (newId.TryGetValue(asset.ObjectId, out uint mine))
                        assets.Add(new BsgAsset(mine, asset.Type));
                bsg.Assets = [.. assets];
            }
        }

        // The copy lands right after the source subtree, so the clone's root ordinal is end.
        Insert(doc, end, copy);
        // Only the clone root is renamed. Descendants keep their source names.
        Rename(doc, end, name);
        return end;
    }

    public static uint FreshObjectId(Engine_BgfDocument doc) =>
        doc.Elements.Length == 0 ? 1u : doc.Elements.Max(e => e.ObjectId) + 1;

    private static BsgSceneNode GroupNode(int parentIndex, uint objectId) => new BsgSceneNode
    {
        ParentIndex = parentIndex, ObjectId = objectId, NodeType = 1,
        ScaleX = 1, ScaleY = 1, ScaleZ = 1,
        MinX = 1, MinY = 1, MinZ = 1, MaxX = -1, MaxY = -1, MaxZ = -1,
        Opacity = 1, LayerIndex = 0, RotationOrder = 4,
    };

    private static BsgSceneNode CopyNode(BsgSceneNode s) => new BsgSceneNode
    {
        ParentIndex = s.ParentIndex, ObjectId = s.ObjectId, NodeType = s.NodeType,
        PositionX = s.PositionX, PositionY = s.PositionY, PositionZ = s.PositionZ,
        RotationX = s.RotationX, RotationY = s.RotationY, RotationZ = s.RotationZ,
        ScaleX = s.ScaleX, ScaleY = s.ScaleY, ScaleZ = s.ScaleZ,
        PivotX = s.PivotX, PivotY = s.PivotY, PivotZ = s.PivotZ,
        MinX = s.MinX, MinY = s.MinY, MinZ = s.MinZ,
        MaxX = s.MaxX, MaxY = s.MaxY, MaxZ = s.MaxZ,
        Opacity = s.Opacity, LayerIndex = s.LayerIndex, RotationOrder = s.RotationOrder,
        Orientation = s.Orientation, ForceTranslucent = s.ForceTranslucent,
        Raw = (byte[])s.Raw.Clone(),
    };

    /// <summary>Inserts scene-graph nodes, renumbering the indices that point past the gap.</summary>
    private static void InsertNodes(Engine_BsgDocument bsg, int at, BsgSceneNode[] inserted)
    {
        int n = inserted.Length;
        // Only nodes already in the graph are renumbered, so inserted nodes must arrive with
        // ParentIndex already in post-insert numbering. With at 3 and two nodes, a parent of 5
        // becomes 7 and a parent of 2 stays.
        foreach (var node in bsg.Nodes)
            if (node.ParentIndex >= at) node.ParentIndex += n;

        var list = new List<BsgSceneNode>(bsg.Nodes.Length + n);
        list.AddRange(bsg.Nodes.Take(at));
        list.AddRange(inserted);
        list.AddRange(bsg.Nodes.Skip(at));
        bsg.Nodes = [.. list];
    }

    /// <summary>
    /// Inserts elements, renumbering every ordinal the document holds: parents,
    /// slide subjects and contract targets that point past the gap would
    /// otherwise silently retarget.
    /// </summary>
    private static void Insert(Engine_BgfDocument doc, int at, BgfElement[] inserted)
    {
        int n = inserted.Length;
        // Ordinals before the gap stay and the rest move by n. With at 4 and n 3, 4 becomes 7, and
        // a root's parent of -1 stays -1.
        int Shifted(int ordinal) => ordinal < at ? ordinal : ordinal + n;

        // Only existing elements are renumbered here, so inserted ones must already carry
        // post-insert parent ordinals.
        foreach (BgfElement e in doc.Elements) e.ParentOrdinal = Shifted(e.ParentOrdinal);
        // Cleared rather than renumbered, since its ordinals predate the shift.
        doc.SlidesByOwner = null;
        foreach (BgfSlide slide in doc.Slides)
        {
            slide.Release = null; // the release tail activates elements, so it goes stale
            slide.OwnerElement = Shifted(slide.OwnerElement);
            for (int i = 0; i < slide.Entries.Length; i++)
            {
                BgfSlideEntry e = slide.Entries[i];
                slide.Entries[i] = new BgfSlideEntry
                {
                    ElementOrdinal = Shifted(e.ElementOrdinal), Active = e.Active,
                    Commands = e.Commands, EventCount = e.EventCount,
                    ActivatedAnimations = e.ActivatedAnimations, AnimationEvents = e.AnimationEvents,
                };
            }
        }
        foreach (BgfAnimation a in doc.Animations) a.ElementOrdinal = Shifted(a.ElementOrdinal);
        foreach (BgfContract c in doc.Contracts) c.ElementOrdinal = Shifted(c.ElementOrdinal);

        var elements = new List<BgfElement>(doc.Elements.Length + n);
        elements.AddRange(doc.Elements.Take(at));
        elements.AddRange(inserted);
        elements.AddRange(doc.Elements.Skip(at));
        doc.Elements = [.. elements];
        Engine_BgfWriter.Recount(doc);
        // Ownership shifted even where the records did not, so refresh it too.
        doc.SlideState = doc.ComputeSlideState(null);
    }

    private static void SetAttribute(BgfElement e, BgfAttribute value)
    {
        for (int i = 0; i < e.Attributes.Length; i++)
        {
            // Only the first attribute with a matching id is replaced, so an existing id is never
            // added twice.
            if (e.Attributes[i].Id != value.Id) continue;
            e.Attributes[i] = value;
            return;
        }
        Array.Resize(ref e.Attributes, e.Attributes.Length + 1);
        e.Attributes[^1] = value;
    }

    // ----- new documents -------------------------------------------------

    /// <summary>
    /// A minimal scene: one component holding nothing. 32-byte header and a zeroed
    /// memory block, which is what a freshly saved retail scene looks like.
    /// </summary>
    public static Engine_BgfDocument NewDocument(string sceneName, int canvasWidth, int canvasHeight, bool bigEndian)
    {
        byte[] header = new byte[32];
        header[1] = 4;
        // The 0x1A byte sits at offset 2 for little-endian and offset 5 for big-endian.
        if (bigEndian) header[5] = 0x1A; else header[2] = 0x1A;

        Engine_BgfDocument doc = new Engine_BgfDocument
        {
            BigEndian = bigEndian,
            Version = 3,
            CanvasWidth = canvasWidth,
            CanvasHeight = canvasHeight,
            Header = header,
            MemoryCounts = new uint[19],
            MemoryExtra = new uint[6],
            Strings = [],
            Elements =
            [
                new BgfElement
                {
                    // The string table starts empty, so the root carries its name only as a hash,
                    // with no name attribute. Its object id of 1 makes the first FreshObjectId
                    // call return 2.
                    NameHash = Engine_GameHash.Sdbm(sceneName),
                    ParentOrdinal = -1,
                    ObjectId = 1,
                    Type = BgfElementType.Component,
                    Flags = 5,
                    ComponentPad = 3,
                    ComponentExtra = 500,
                },
            ],
        };
        Engine_BgfWriter.Recount(doc);
        doc.SlideState = doc.ComputeSlideState(null);
        return doc;
    }

    /// <summary>A one-null scene graph, the shape of a scene with nothing on it.</summary>
    public static Engine_BsgDocument NewSceneGraph(bool bigEndian)
    {
        byte[] header = new byte[32];
        header[1] = 4;
        if (bigEndian) header[7] = 0x18; else header[4] = 0x18;

        return new Engine_BsgDocument
        {
            BigEndian = bigEndian,
            Version = 2,
            Header = header,
            Nodes =
            [
                new BsgSceneNode
                {
                    // ParentIndex -1 marks the root. Its ObjectId of 1 matches the root element
                    // NewDocument creates.
                    ParentIndex = -1,
                    ObjectId = 1,
                    NodeType = 1,
                    ScaleX = 1, ScaleY = 1, ScaleZ = 1,
                    MinX = 1, MinY = 1, MinZ = 1, MaxX = -1, MaxY = -1, MaxZ = -1,
                    Opacity = 1,
                    LayerIndex = Byte.MaxValue,
                    RotationOrder = 4,
                    Orientation = 1,
                },
            ],
        };
    }

    /// <summary>A sidecar with no records, ready to be filled with UVs, text and lights.</summary>
    public static Engine_FacDocument NewSidecar() => new Engine_FacDocument();
}
