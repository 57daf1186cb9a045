/*
 * Turns a parsed UI screen into a Godot Node3D tree and then adjusts that tree at runtime. Build
 * walks the screen's roots depth-first through BuildNode. BuildNode carries an inherited opacity
 * down the tree, gives each element a pivot-aware transform with Z negated, and records node,
 * pivot and position per ordinal so SetLivePosition can move nodes later. CreateNodeFor picks a
 * camera, light, text mesh, quad or empty node; quads share one 100-unit mesh but each gets its
 * own shader material with texture, detail map, keycap and clip rectangle. Static helpers later
 * restate opacity chains kept in metadata, copy materials before writes using ownership kept in a
 * weak table, fade and tint quads, and set up cameras and viewports for the canvas.
 */
namespace Peldelix.Ui;

using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Godot;

using Environment = Godot.Environment;


public sealed partial class Engine_UiSceneBuilder
{
    /// <summary>
    /// Edge length in world units of the shared quad mesh. Authored opacity is divided by the same
    /// value, so an Opacity of 100 means fully opaque and 50 means 0.5.
    /// </summary>
    public const float QuadBaseSize = 100f;

    /// <summary>
    /// One mesh reused by every quad this class builds. Each quad's size comes from its transform
    /// scale, so a ScaleX of 2 gives a quad 200 units wide.
    /// </summary>
    private static readonly ArrayMesh SharedQuad =
        BuildQuadMesh(QuadBaseSize);


    /// <summary>
    /// Builds a square of side size centred on the origin in the XY plane, with normals facing +Z,
    /// as two triangles that share the 0–2 diagonal. With size 100, h is 50 and the corners sit at
    /// ±50.
    /// </summary>
    private static ArrayMesh BuildQuadMesh(float size)
    {
        float h = size * 0.5f;
        Vector3[] v =
        {
            new(-h,  h, 0),
            new(-h, -h, 0),
            new( h, -h, 0),
            new( h,  h, 0),
        };
        // V is 0 at the top edge (y = +h) and 1 at the bottom, so texture rows read top to bottom.
        Vector2[] uv =
        {
            new(0, 0), new(0, 1), new(1, 1), new(1, 0),
        };
        Vector3[] n =
        {
            Vector3.Back, Vector3.Back, Vector3.Back, Vector3.Back,
        };
        int[] i = { 0, 1, 2, 0, 2, 3 };

        var arr = new global::Godot.Collections.Array();
        // The surface array needs one slot per Mesh.ArrayType before the used slots are filled;
        // the slots not filled stay null.
        arr.Resize((int)Mesh.ArrayType.Max);
        arr[(int)Mesh.ArrayType.Vertex] = v;
        arr[(int)Mesh.ArrayType.TexUV] = uv;
        arr[(int)Mesh.ArrayType.Normal] = n;
        arr[(int)Mesh.ArrayType.Index] = i;

        var mesh = new ArrayMesh();
        Peldelix.Core.Engine_ArrayMeshes.AddSurface(mesh, Mesh.PrimitiveType.Triangles, arr);
        return mesh;
    }


    /// <summary>
    /// Maps a texture path to a loaded texture, or to null when it cannot be found. With no
    /// resolver, quads keep the white fallback and inline text icons are skipped.
    /// </summary>
    public Func<string, Texture2D>? TextureResolver;

    /// <summary>
    /// Maps a text size to a font and line height. A null result leaves the text node with metadata
    /// but no mesh.
    /// </summary>
    public Func<int, (UiFont Font, float Height)?>? FontResolver;

    public bool IncludeBehaviors = true;

    /// <summary>
    /// When slide visibility hides an element, keep it as a hidden node tagged slide_inactive
    /// instead of dropping it.
    /// </summary>
    public bool KeepInactiveForCatalogue;

    /// <summary>
    /// When false, the element's Visible flag is ignored and every element is built as shown.
    /// </summary>
    public bool ApplySlideVisibility = true;


    public int QuadsBuilt { get; private set; }

    public int DegenerateQuads { get; private set; }

    public int TexturesResolved { get; private set; }

    public int TextsBuilt { get; private set; }

    public int TextGlyphsBuilt { get; private set; }

    public int SkippedInactive { get; private set; }



    /// <summary>
    /// Indexed by element ordinal. A slot stays null when its element was skipped or when its
    /// ordinal fell outside the array. The three per-ordinal arrays are replaced together on each
    /// Build.
    /// </summary>
    public Node3D?[] ByOrdinal { get; private set; } = Array.Empty<Node3D?>();

    /// <summary>
    /// Pivot per ordinal with Z already negated; SetLivePosition uses it to rebuild the origin.
    /// </summary>
    public Vector3[] PivotByOrdinal { get; private set; } = Array.Empty<Vector3>();

    /// <summary>
    /// Last known position per ordinal in Godot axes. SetLivePosition overwrites X and Y here.
    /// </summary>
    public Vector3[] PositionByOrdinal { get; private set; } = Array.Empty<Vector3>();

    /// <summary>
    /// Product of the opacities of the elements above the node being built, on a 0–1 scale.
    /// BuildNode multiplies into it and restores it.
    /// </summary>
    private float _inheritedOpacity = 1f;

    private static readonly StringName PivotMeta = new("pivot");

    private static readonly StringName LookAtPointMeta = new("lookatpoint");

    /// <summary>
    /// Moves a built node to a new X and/or Y while keeping Z, basis and pivot, using the same rule
    /// as BuildTransform: origin = position − basis·pivot. It returns false for a bad or empty
    /// ordinal, and also when the transform comes out unchanged, though the stored position is
    /// still updated in that case. Example: pivot (50,0,0), identity basis and x = 200 give origin
    /// X = 150.
    /// </summary>
    public bool SetLivePosition(int ordinal, float? x, float? y)
    {
        if (ordinal < 0 || ordinal >= ByOrdinal.Length
            || ByOrdinal[ordinal] is not { } node)
        {
            return false;
        }

        Vector3 source = PositionByOrdinal[ordinal];
        if (x is { } lx)
        {
            source.X = lx;
        }

        if (y is { } ly)
        {
            source.Y = ly;
        }

        Transform3D current = node.Transform;
        // Uses the node's current basis, so a live scale or rotation applied earlier is kept.
        Transform3D target = new(current.Basis, source - current.Basis * PivotByOrdinal[ordinal]);
        PositionByOrdinal[ordinal] = source;
        if (target == current)
        {
            return false;
        }

        node.Transform = target;
        return true;
    }

    /// <summary>
    /// Reads the pivot that BuildNode stored in metadata. A node without one pivots about its own
    /// origin.
    /// </summary>
    public static Vector3 PivotOf(Node3D node)
    {
        return !node.HasMeta(PivotMeta)
            ? Vector3.Zero
            : node.GetMeta(PivotMeta).AsVector3();
    }


    /// <summary>
    /// A 4×4 opaque white texture, created on first use and created again if the cached instance
    /// was freed. Texture slots that have nothing else get it, so sampling them yields white.
    /// </summary>
    public static ImageTexture FallbackWhiteTexture
    {
        get
        {
            if (_fallbackWhiteTexture is null || !GodotObject.IsInstanceValid(_fallbackWhiteTexture))
            {
                var img = Image.CreateEmpty(4, 4, false, Image.Format.Rgba8);
                img.Fill(Colors.White);
                _fallbackWhiteTexture = ImageTexture.CreateFromImage(img);
            }

            return _fallbackWhiteTexture;
        }
    }

    private static ImageTexture? _fallbackWhiteTexture;


    /// <summary>
    /// Environment shared by canvas cameras and viewports. It clears to fully transparent black,
    /// uses linear tonemapping and turns every ambient, reflection, fog and post effect off, so no
    /// scene lighting is added to the UI. It is created again if the cached one was freed.
    /// </summary>
    public static Environment CanvasEnvironment
    {
        get
        {
            if (_canvasEnvironment is null || !GodotObject.IsInstanceValid(_canvasEnvironment))
            {
                _canvasEnvironment = new Environment
                {
                    BackgroundMode = Environment.BGMode.ClearColor,
                    BackgroundColor = new Color(0, 0, 0, 0),
                    TonemapMode = Environment.ToneMapper.Linear,
                    AmbientLightSource = Environment.AmbientSource.Disabled,
                    ReflectedLightSource = Environment.ReflectionSource.Disabled,
                    GlowEnabled = false,
                    SsrEnabled = false,
                    SsaoEnabled = false,
                    SsilEnabled = false,
                    SdfgiEnabled = false,
                    VolumetricFogEnabled = false,
                    FogEnabled = false,
                    AdjustmentEnabled = false,
                };
            }

            return _canvasEnvironment;
        }
    }

    private static Environment? _canvasEnvironment;


    /// <summary>
    /// Rescales a node about its stored pivot instead of its origin. The pivot's parent-space point
    /// (position + basis·pivot) is kept fixed, and the position is recomputed from the new basis.
    /// Example: pivot (10,0,0) at position 0 with scale going from 1 to 2 keeps the anchor at 10
    /// and moves the position to −10.
    /// </summary>
    public static void SetLiveScale(Node3D node, Vector3 scale)
    {
        Vector3 pivot = PivotOf(node);
        Vector3 anchor = node.Position + node.Transform.Basis * pivot;
        node.Scale = scale;
        node.Position = anchor - node.Transform.Basis * pivot;
    }

    /// <summary>
    /// Same pivot-preserving step as SetLiveScale, but it replaces only the Z rotation and keeps
    /// the X and Y rotations.
    /// </summary>
    public static void SetLiveRotationZ(Node3D node, float radians)
    {
        Vector3 pivot = PivotOf(node);
        Vector3 anchor = node.Position + node.Transform.Basis * pivot;
        Vector3 r = node.Rotation;
        r.Z = radians;
        node.Rotation = r;
        node.Position = anchor - node.Transform.Basis * pivot;
    }

    /// <summary>
    /// Builds a fresh node tree for one screen and returns its root unparented. The per-ordinal
    /// arrays and _screen are replaced first, so the builder describes only its latest Build.
    /// </summary>
    public Node3D Build(Engine_UiScreen screen)
    {
        TexturesResolved = QuadsBuilt = DegenerateQuads = TextGlyphsBuilt = TextsBuilt = 0;
        MasksApplied = MasksSkipped = 0;
        _screen = screen;
        _inheritedOpacity = 1f;
        // The arrays are sized to the screen's node count, so an element's ordinal indexes them
        // directly.
        ByOrdinal = new Node3D?[screen.Nodes.Length];
        PivotByOrdinal = new Vector3[screen.Nodes.Length];
        PositionByOrdinal = new Vector3[screen.Nodes.Length];
        var root = new Node3D
        {
            Name = SanitizeName(screen.Name),
        };
        root.SetMeta("canvas_width", screen.CanvasWidth);
        root.SetMeta("canvas_height", screen.CanvasHeight);
        // The contract list is stored only when it has entries, so screens without one carry no
        // contract key.
        if (screen.ContractNames.Count > 0)
        {
            var contract = new global::Godot.Collections.Array(screen.ContractNames.ConvertAll(static n => (Variant)n));
            root.SetMeta("contract", contract);
            System.GC.KeepAlive(contract);
        }

        // Roots that BuildNode filters out come back null and are left out of the tree.
        foreach (UiNode rootNode in screen.Roots)
        {
            Node3D? child = BuildNode(rootNode);
            if (child is not null)
            {
                root.AddChild(child);
            }
        }

        return root;
    }

    /// <summary>
    /// Gives a node a new own opacity at runtime, clamped to 0–1, and pushes the product of
    /// opacities down through its subtree. On later recomputes the live value wins over the
    /// build-time opacity meta.
    /// </summary>
    public static void RestateOpacity(Node node, float own)
    {
        node.SetMeta(OpacityLiveMeta, Mathf.Clamp(own, 0f, 1f));
        ReapplyOpacityChain(node, ParentAccumulated(node));
    }

    /// <summary>
    /// The parent's accumulated opacity is taken in this order: the live value once RestateOpacity
    /// has reached the parent, then the build-time opacity_accumulated, then 1. Build writes
    /// opacity_accumulated only below 1, so a missing key means fully opaque.
    /// </summary>
    private static float ParentAccumulated(Node node)
    {
        var parent = node.GetParent();
        return parent is null
            ? 1f
            : parent.HasMeta(LiveAccumMeta)
                ? (float)parent.GetMeta(LiveAccumMeta)
                : parent.HasMeta(OpacityAccumulatedMeta)
                    ? (float)parent.GetMeta(OpacityAccumulatedMeta)
                    : 1f;
    }

    /// <summary>
    /// Recursive step. Own opacity is the live value, else the authored "opacity" meta, else 1, and
    /// it is multiplied by the parent's value. Example: parent 0.5 and own 0.6 give 0.3, which each
    /// child then multiplies in turn.
    /// </summary>
    private static void ReapplyOpacityChain(Node node, float parentAccumulated)
    {
        float own = node.HasMeta(OpacityLiveMeta)
            ? (float)node.GetMeta(OpacityLiveMeta)
            : node.HasMeta(OpacityName) ? (float)node.GetMeta(OpacityName) : 1f;
        float accumulated = parentAccumulated * own;
        node.SetMeta(LiveAccumMeta, accumulated);
        // When Engine_UiTheme.SetIconOpacity reports that it handled the node, the node's children
        // are not visited.
        if (Engine_UiTheme.SetIconOpacity(node, accumulated))
        {
            return;
        }

        if (node is MeshInstance3D mesh)
        {
            if (mesh.MaterialOverride is ShaderMaterial m)
            {
                // Materials are recognised by which shader they use. Quads take the value in their
                // opacity parameter; labels take it as their colour's alpha with RGB kept. Other
                // meshes are not changed, but their children are still visited.
                if (m.Shader == QuadShader)
                {
                    m.SetShaderParameter(OpacityName, accumulated);
                    SetVisibilityLayer(mesh, accumulated);
                }
                else if (m.Shader == TextShader)
                {
                    Color colour = m.GetShaderParameter(ColourName).AsColor();
                    m.SetShaderParameter(ColourName, new Color(colour.R, colour.G, colour.B, accumulated));
                    SetVisibilityLayer(mesh, accumulated);
                }
            }
        }

        for (int i = 0, c = node.GetChildCount(); i < c; i++)
        {
            ReapplyOpacityChain(node.GetChild(i), accumulated);
        }
    }

    private static readonly StringName OpacityLiveMeta = new("opacity_live");

    private static readonly StringName LiveAccumMeta = new("live_accum");

    private static readonly StringName OpacityAccumulatedMeta = new("opacity_accumulated");

    /// <summary>
    /// Builds one element and its subtree, or returns null when the element is filtered out. The
    /// element's opacity is multiplied in before its children are built and undone before
    /// returning, so each sibling starts from its parent's value.
    /// </summary>
    private Node3D? BuildNode(UiNode n)
    {
        // Material and texture elements get no transform or metadata of their own. They become
        // grouping nodes, kept only when at least one child survives.
        if (n.Type is BgfElementType.Material or BgfElementType.Texture)
        {
            if (n.Children.Count == 0)
            {
                return null;
            }

            var mat = new Node3D { Name = SanitizeName(n.Name) };
            mat.SetMeta("element_type", "Material");
            foreach (UiNode child in n.Children)
            {
                Node3D? built = BuildNode(child);
                if (built is not null)
                {
                    mat.AddChild(built);
                }
            }

            // Every child was filtered out, so the empty group is freed here instead of being left
            // unparented.
            if (mat.GetChildCount() == 0)
            {
                mat.Free();
                return null;
            }

            return mat;
        }

        if (n.Type == BgfElementType.Behavior && !IncludeBehaviors)
        {
            return null;
        }

        // An element counts as hidden only while slide visibility is applied. By default hidden
        // elements are dropped and counted.
        bool inactive = ApplySlideVisibility && !n.Visible;
        if (inactive && !KeepInactiveForCatalogue)
        {
            SkippedInactive++;
            return null;
        }

        float outer = _inheritedOpacity;
        // Authored opacity is on the 0–100 scale. Example: a parent at 50 and this element at 80
        // give 0.5 × 0.8 = 0.4 for this node and its children.
        _inheritedOpacity = outer * (n.Opacity / QuadBaseSize);

        Node3D node = CreateNodeFor(n);
        node.Name = SanitizeName(n.Name);
        node.Transform = BuildTransform(n);
        // An element whose ordinal is out of range still gets a node but is not recorded, so
        // SetLivePosition returns false for it.
        if (n.Ordinal >= 0 && n.Ordinal < ByOrdinal.Length)
        {
            ByOrdinal[n.Ordinal] = node;
            PivotByOrdinal[n.Ordinal] = new Vector3(n.PivotX, n.PivotY, ToGodotZ(n.PivotZ));
            PositionByOrdinal[n.Ordinal] = new Vector3(n.PositionX, n.PositionY, ToGodotZ(n.PositionZ));
        }

        node.SetMeta("object_id", n.ObjectId);
        node.SetMeta("ordinal", n.Ordinal);
        node.SetMeta("pivot", new Vector3(n.PivotX, n.PivotY, ToGodotZ(n.PivotZ)));
        node.SetMeta("element_type", n.Type.ToString());
        if (!n.HasAuthoredName)
        {
            node.SetMeta("name_synthesised", true);
        }

        // A hidden element that is kept stays in the tree, carries a tag saying why it is hidden,
        // and still has its children built.
        if (inactive)
        {
            node.SetMeta("slide_inactive", true);
            node.Visible = false;
        }

        // Own opacity is written only when below 100, and the accumulated and inherited values
        // only when below 1. ParentAccumulated and ReapplyOpacityChain read a missing key as 1.
        if (n.Opacity < QuadBaseSize)
        {
            node.SetMeta("opacity", n.Opacity / QuadBaseSize);
        }

        if (_inheritedOpacity < 1f)
        {
            node.SetMeta("opacity_accumulated", _inheritedOpacity);
        }

        if (outer < 1f)
        {
            node.SetMeta("opacity_inherited", outer);
        }

        foreach (UiNode child in n.Children)
        {
            Node3D? built = BuildNode(child);
            if (built is not null)
            {
                node.AddChild(built);
            }
        }

        // Restored before returning so the next sibling starts from the parent's opacity.
        _inheritedOpacity = outer;
        return node;
    }

    /// <summary>
    /// Chooses the Godot node for an element by its type. Mask elements produce an empty Node3D;
    /// ApplyClip reads their data from the screen for the elements they clip.
    /// </summary>
    private Node3D CreateNodeFor(UiNode n)
    {
        Engine_UiScreen? screen = _screen;
        if (screen is not null
            && n.Ordinal >= 0 && n.Ordinal < screen.MaskByOrdinal.Length
            && screen.MaskElements.Contains(n.Ordinal))
        {
            MasksSkipped++;
            return new Node3D();
        }

        switch (n.Type)
        {
            case BgfElementType.Camera:
            {
                var cam = new Camera3D();

                // Each camera attribute is applied only when it is a float, and the clip planes
                // only when positive, so other values keep the Camera3D defaults.
                if (n.Element.TryGetAttribute("fov", out var fov)
                    && fov.Type == BgfValueType.Float)
                {
                    cam.Fov = fov.AsFloat();
                }

                if (n.Element.TryGetAttribute("clipnear", out var near)
                    && near.Type == BgfValueType.Float
                    && near.AsFloat() > 0)
                {
                    cam.Near = near.AsFloat();
                }

                if (n.Element.TryGetAttribute("clipfar", out var far)
                    && far.Type == BgfValueType.Float
                    && far.AsFloat() > 0)
                {
                    cam.Far = far.AsFloat();
                }

                if (n.Element.TryGetAttribute("orthographic", out var ortho) && ortho.AsBool())
                {
                    cam.Projection = Camera3D.ProjectionType.Orthogonal;
                }

                // The look-at point is stored with Z negated. ApplyCameraAiming applies it later,
                // once the camera is in the tree and its parent's global transform is known.
                if (TryReadVector(n, "lookatpoint", out var point))
                {
                    cam.SetMeta(LookAtPointMeta,
                        new Vector3(point.X, point.Y, ToGodotZ(point.Z)));
                }

                // Built inactive; ActivateCamera decides which camera becomes current.
                cam.Current = false;
                return cam;
            }

            case BgfElementType.Light:
            {
                // Light colour comes from 0–255 channel attributes; with none of them present the
                // light stays white.
                var light = new OmniLight3D
                {
                    LightColor = ReadColour(n, "lightdiffuse", Colors.White),
                };
                if (n.Element.TryGetAttribute("brightness", out var brightness)
                    && brightness.Type == BgfValueType.Float)
                {
                    light.LightEnergy = brightness.AsFloat();
                }

                return light;
            }

            case BgfElementType.Text:
                return BuildTextNode(n);

            // Elements without quad data become empty transform nodes that still carry their
            // children.
            default:
                if (n.Quad is null)
                {
                    return new Node3D();
                }

                return BuildQuad(n);
        }
    }

    /// <summary>
    /// Builds a label as a MeshInstance3D whose metadata records the text's properties even when no
    /// font is found. With a font, Engine_UiTextMesh supplies the glyph geometry and the inline
    /// icon positions. The icons become child quads, and the glyph mesh gets a text material whose
    /// alpha is the inherited opacity.
    /// </summary>
    private Node3D BuildTextNode(UiNode n)
    {
        // Text elements without text data still become plain nodes, so their children are built.
        if (n.Text is null)
        {
            return new Node3D();
        }

        UiText text = n.Text;
        TextsBuilt++;
        var host = new MeshInstance3D();
        host.SetMeta("text", text.Display);
        host.SetMeta("text_tag", text.Tag);
        host.SetMeta("text_localised", text.Localised);
        host.SetMeta("text_size", text.Size);
        host.SetMeta("text_halign", text.HorzAlign);
        host.SetMeta("text_valign", text.VertAlign);
        host.SetMeta("text_wrap", text.WrapMode);
        host.SetMeta("text_box", new Vector2(text.BoxWidth, text.BoxHeight));
        host.SetMeta("text_colour", new Color(text.R, text.G, text.B, 1f));
        // Truncation is recorded only when it is positive.
        if (text.Truncate > 0)
        {
            host.SetMeta("text_truncate", text.Truncate);
        }

        // Only the non-default look is written, so default screens stay byte-clean.
        if (Engine_UiTextContract.Active.Outlines && text.Style != 3)
        {
            host.SetMeta("text_style", text.Style);
        }

        (UiFont Font, float Height)? fontChoice = FontResolver?.Invoke(text.Size);
        // No font for this size: the host keeps its metadata but gets no mesh and no icons.
        if (fontChoice is not { } bound)
        {
            return host;
        }

        UiFont font = bound.Font;
        float height = bound.Height;

        var built = Engine_UiTextMesh.Build(text, font.Font, height);
        int lineCount = built.LineCount;

        // Each inline icon becomes a quad sampling its icon texture; a tag
        // whose texture cannot be resolved draws nothing.
        foreach (var icon in built.Icons)
        {
            // The icon tag names its texture without an extension; ".tex" is added before
            // resolving.
            Texture2D? art = TextureResolver?.Invoke(icon.Tag.Texture + ".tex");
            if (art is null)
            {
                continue;
            }

            var mat = Engine_UiTheme.IconMaterial(
                art, _inheritedOpacity);
            // An icon below 0.001 accumulated opacity goes on no render layer, the same threshold
            // SetVisibilityLayer uses.
            var quad = Engine_UiTheme.MarkInlineIcon(new MeshInstance3D
            {
                Mesh = Engine_UiTheme.IconQuad(icon.Size),
                Position = new Vector3(icon.TopLeft.X, icon.TopLeft.Y, 0f),
                MaterialOverride = mat,
                Layers = _inheritedOpacity > 0.001f ? 1u : 0u,
            });
            // Recording the owner lets later writes change this material in place instead of
            // copying it.
            MarkOwnedMaterial(quad, mat);
            host.AddChild(quad);
        }

        // A text that produced icons but no glyphs keeps its icon children and gets no mesh.
        ArrayMesh? mesh = built.Mesh;
        if (mesh is null)
        {
            return host;
        }

        host.Mesh = mesh;
        ShaderMaterial material = TextMaterial(
            new Color(text.R, text.G, text.B, _inheritedOpacity), font.Atlas);
        ApplyClip(material, n);
        host.MaterialOverride = material;
        SetVisibilityLayer(host, _inheritedOpacity);
        MarkOwnedMaterial(host, material);
        host.SetMeta("text_lines", lineCount);
        // Each glyph has four vertices, so 48 vertices count as 12 glyphs.
        TextGlyphsBuilt += mesh.SurfaceGetArrayLen(0) / 4;
        return host;
    }

    /// <summary>
    /// Set once per process, so the config is read at most one time however many text materials are
    /// made.
    /// </summary>
    private static bool _textStyleRead;

    /// <summary>
    /// The flag is set before the read, so a failed read is not tried again; any exception keeps
    /// the console look. Only the value "smooth", in any letter case, turns the console look off,
    /// and a missing key reads as "console".
    /// </summary>
    private static void ReadTextStyle()
    {
        if (_textStyleRead)
        {
            return;
        }

        _textStyleRead = true;
        try
        {
            Engine_UiTextContract.ConsoleLook = !Core.Engine_PeldelixConfig
                .String(Core.Engine_PeldelixConfig.Read(out _), "ui_text_style", "console")
                .Equals("smooth", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            Engine_UiTextContract.ConsoleLook = true;
        }
    }

    /// <summary>
    /// Builds a new text material for a colour and font atlas, with glyph settings taken from the
    /// active text contract. Parameters that depend on the atlas are set only when an atlas is
    /// given.
    /// </summary>
    public static ShaderMaterial TextMaterial(Color colour, Texture2D? atlas)
    {
        var mat = new ShaderMaterial
        {
            Shader = TextShader,
        };
        mat.SetShaderParameter(ColourName, colour);
        // ReadTextStyle runs before the contract is fetched; only the first call does any work.
        ReadTextStyle();
        Engine_UiTextContract contract = Engine_UiTextContract.Active;
        mat.SetShaderParameter("snap_glyphs", contract.SnapGlyphs);
        mat.SetShaderParameter("contrast_floor", contract.ContrastFloor);
        mat.SetShaderParameter("coverage_gamma", contract.CoverageGamma);
        mat.SetShaderParameter("alpha_floor", contract.AlphaFloor);
        mat.SetShaderParameter(
            "has_uv2_modes", contract.ColourRunsReplace || contract.Outlines);
        mat.SetShaderParameter("outline", contract.Outlines);
        if (atlas is not null)
        {
            mat.SetShaderParameter(AtlasName, atlas);
            mat.SetShaderParameter(
                "supersample", Engine_BitmapFontTexture.SupersampleOf(atlas));
            mat.SetShaderParameter(
                "use_distance_field", Engine_BitmapFontTexture.HasDistanceField(atlas));
        }
        return mat;
    }

    /// <summary>
    /// True for the quad and text shaders this builder uses.
    /// </summary>
    public static bool IsUiShader(Shader? shader) =>
        ReferenceEquals(shader, QuadShader) || ReferenceEquals(shader, TextShader);

    /// <summary>
    /// Returns the label colour including alpha; anything not drawn with the text shader reports
    /// white.
    /// </summary>
    public static Color TextColour(MeshInstance3D label)
    {
        ShaderMaterial? mat = LabelMaterial(label);
        return mat is null
            ? Colors.White
            : mat.GetShaderParameter(ColourName).AsColor();
    }

    /// <summary>
    /// Recolour a laid-out label without touching its layout. Returns false on
    /// anything that is not a label this builder made.
    /// </summary>
    public static bool SetTextColour(MeshInstance3D label, Color colour)
    {
        // Ownership is taken before the write, so a material shared with another label is copied
        // instead of being changed under it.
        if (LabelMaterial(label) is null || EnsureOwnedMaterial(label) is not { } mat)
        {
            return false;
        }

        mat.SetShaderParameter(ColourName, colour);
        // The alpha also decides the render layer, so a fully faded label stops drawing.
        SetVisibilityLayer(label, colour.A);

        // Inline icons are separate quads; the text alpha is folded onto each of them.
        Engine_UiTheme.FadeInlineIcons(label, colour.A);
        return true;
    }

    public static ShaderMaterial IconMaterial(Texture2D? art, float alpha)
    {
        // The quad material with no detail map and no keycap.
        var mat = new ShaderMaterial { Shader = QuadShader };
        mat.SetShaderParameter(DiffuseTexName, art ?? FallbackWhiteTexture);
        mat.SetShaderParameter(DetailTexName, FallbackWhiteTexture);
        mat.SetShaderParameter(KeycapTexName, FallbackWhiteTexture);
        mat.SetShaderParameter(HasDiffuseName, art is not null);
        mat.SetShaderParameter(DetailMappedName, false);
        mat.SetShaderParameter(HasKeycapName, false);
        mat.SetShaderParameter(OpacityName, alpha);
        return mat;
    }

    /// <summary>
    /// Builds one quad: the shared mesh plus a new material with white defaults, then keycap,
    /// detail map, clip and diffuse texture added on top. Degenerate quads are still built; they
    /// are only counted and tagged.
    /// </summary>
    private MeshInstance3D BuildQuad(UiNode n)
    {
        // CreateNodeFor calls this only after checking that Quad is not null.
        UiQuad q = n.Quad!;
        QuadsBuilt++;

        if (q.IsDegenerate)
        {
            DegenerateQuads++;
        }

        // A quad at or below 0.001 accumulated opacity is put on no render layer from the start.
        var mesh = new MeshInstance3D
        {
            Mesh = SharedQuad,
            Layers = _inheritedOpacity > 0.001f ? 1u : 0u,
        };

        var mat = new ShaderMaterial
        {
            Shader = QuadShader,
        };
        mat.SetShaderParameter(OpacityName, _inheritedOpacity);
        mat.SetShaderParameter("quad_base_size", QuadBaseSize);
        mat.SetShaderParameter(DiffuseTexName, FallbackWhiteTexture);
        mat.SetShaderParameter(DetailTexName, FallbackWhiteTexture);
        mat.SetShaderParameter(KeycapTexName, FallbackWhiteTexture);
        mat.SetShaderParameter(HasDiffuseName, false);
        mat.SetShaderParameter(DetailMappedName, false);
        mat.SetShaderParameter(HasKeycapName, false);
        mat.SetShaderParameter(TintRgbName, new Vector3(q.R, q.G, q.B));
        mat.SetShaderParameter(TintAmountName, q.TintAmount);
        // Default UV window taken straight from the authored range. It is replaced by the
        // half-texel inset window once a texture resolves.
        mat.SetShaderParameter(Uv1ScaleName,
            new Vector2(q.UMax - q.UMin, q.VMax - q.VMin));
        mat.SetShaderParameter(Uv1OffsetName, new Vector2(q.UMin, q.VMin));

        // An atlas keycap, when one is found, takes precedence over an orb glyph; at most one of
        // them is bound to the keycap slot.
        string? atlasButton = Engine_UiKeyGlyphs.AtlasButton(q.TexturePath, n, q.UMin, q.VMax);
        if (atlasButton is not null
            && Engine_UiKeyGlyphs.KeycapFor(atlasButton) is { } keycap)
        {
            mat.SetShaderParameter(KeycapTexName, keycap);
            mat.SetShaderParameter(HasKeycapName, true);
        }
        else if (Engine_UiKeyGlyphs.OrbFor(q.TexturePath, q.UMin, q.UMax, q.VMin, q.VMax)
            is { } orbGlyph)
        {
            mat.SetShaderParameter(KeycapTexName, orbGlyph);
            mat.SetShaderParameter(HasKeycapName, true);
        }

        ApplyDetailMap(mat, q, n);
        ApplyClip(mat, n);

        // An empty path keeps the white texture and records no texture_path.
        if (q.TexturePath.Length > 0)
        {
            Texture2D? texture = TextureResolver?.Invoke(q.TexturePath);
            if (texture is not null)
            {
                mat.SetShaderParameter(DiffuseTexName, texture);
                mat.SetShaderParameter(HasDiffuseName, true);
                TexturesResolved++;

                // UVs are authored against the source art; when the texture
                // carries its source size in meta, that size is used.
                Vector2I dims;
                if (texture.HasMeta("base_size"))
                {
                    dims = texture.GetMeta("base_size").AsVector2I();
                }
                else
                {
                    dims = new Vector2I(texture.GetWidth(), texture.GetHeight());
                }

                // Pull each map edge in by half a texel so linear filtering
                // does not sample across into adjoining atlas members.
                float halfU = 0.5f / Mathf.Max(dims.X, 1);
                float halfV = 0.5f / Mathf.Max(dims.Y, 1);
                (float x, float sizeX) = InsetAxis(q.UMin, q.UMax, halfU);
                (float y, float sizeY) = InsetAxis(q.VMin, q.VMax, halfV);
                // Example: 256 texels wide and a U window of 0.25–0.5 give halfU ≈ 0.00195, offset
                // ≈ 0.25195 and scale ≈ 0.24609. The Max with 1 keeps a zero size from dividing by
                // zero.
                mat.SetShaderParameter(Uv1OffsetName, new Vector2(x, y));
                mat.SetShaderParameter(Uv1ScaleName, new Vector2(sizeX, sizeY));
            }

            // The path is recorded even when resolving failed, so unresolved quads can still be
            // identified.
            mesh.SetMeta("texture_path", q.TexturePath);
        }

        mesh.SetMeta("texture_hash", q.TextureHash);
        if (q.IsDegenerate)
        {
            mesh.SetMeta("degenerate_uv", true);
        }

        mesh.MaterialOverride = mat;
        MarkOwnedMaterial(mesh, mat);
        return mesh;
    }


    /// <summary>
    /// Returns the material only when it uses the quad shader; this is how the builder's quads are
    /// told apart from any other mesh.
    /// </summary>
    private static ShaderMaterial? QuadMaterial(MeshInstance3D mesh)
    {
        return mesh.MaterialOverride is ShaderMaterial m
               && m.Shader == QuadShader
            ? m
            : null;
    }

    private static ShaderMaterial? LabelMaterial(MeshInstance3D mesh)
    {
        return mesh.MaterialOverride is ShaderMaterial m
               && m.Shader == TextShader
            ? m
            : null;
    }

    /// <summary>
    /// Records which mesh each material belongs to. Keys are held weakly, so an entry goes away
    /// with its material and does not keep it alive. A material missing from the table counts as
    /// unclaimed.
    /// </summary>
    private static readonly ConditionalWeakTable<ShaderMaterial, MeshInstance3D> OwnedMaterialMeshes = new();

    /// <summary>
    /// True when no owner is recorded or when the recorded owner is this mesh.
    /// </summary>
    internal static bool IsOwnedMaterial(MeshInstance3D mesh, ShaderMaterial material) =>
        !OwnedMaterialMeshes.TryGetValue(material, out MeshInstance3D? owner)
        || ReferenceEquals(owner, mesh);

    internal static void MarkOwnedMaterial(MeshInstance3D mesh, ShaderMaterial material) =>
        OwnedMaterialMeshes.AddOrUpdate(material, mesh);

    /// <summary>
    /// Swap a mesh's shared material for a shallow copy before a write. A
    /// material with no recorded owner is claimed by this mesh and not copied.
    /// </summary>
    public static ShaderMaterial? EnsureOwnedMaterial(MeshInstance3D mesh)
    {
        if (mesh.MaterialOverride is not ShaderMaterial material)
        {
            return null;
        }

        // Materials built here are marked as they are made, so this branch is for a material with
        // no recorded owner, which this mesh now claims.
        if (!OwnedMaterialMeshes.TryGetValue(material, out MeshInstance3D? owner))
        {
            MarkOwnedMaterial(mesh, material);
            return material;
        }

        if (ReferenceEquals(owner, mesh))
        {
            return material;
        }

        // The material belongs to another mesh. This mesh gets its own copy and the other mesh
        // keeps the original; the copy is recorded as this mesh's.
        ShaderMaterial unique = Models.Engine_MaterialCopy.Shallow(material);
        mesh.MaterialOverride = unique;
        MarkOwnedMaterial(mesh, unique);
        return unique;
    }

    /// <summary>
    /// Own this quad's material when it is a quad.
    /// </summary>
    public static bool OwnQuadMaterial(MeshInstance3D mesh) =>
        QuadMaterial(mesh) is not null && EnsureOwnedMaterial(mesh) is not null;

    /// <summary>
    /// Swap a materialised quad's diffuse.
    /// </summary>
    public static bool SetQuadTexture(MeshInstance3D mesh, Texture2D? texture)
    {
        // Ownership is taken before the write, so a shared material is copied instead of being
        // changed for every mesh that uses it.
        if (QuadMaterial(mesh) is null || EnsureOwnedMaterial(mesh) is not { } mat)
        {
            return false;
        }

        // A null texture resets the slot to white and clears has_diffuse.
        mat.SetShaderParameter(DiffuseTexName, texture ?? FallbackWhiteTexture);
        mat.SetShaderParameter(HasDiffuseName, texture is not null);
        return true;
    }

    /// <summary>
    /// Snapshot of what a mesh draws: whether it shows at all, its texture, opacity and tint, and
    /// whether a detail map applies.
    /// </summary>
    public readonly record struct QuadPaint(
        bool Painted,
        Texture2D? Texture,
        float Opacity,
        Color Tint,
        float TintAmount,
        bool DetailMapped);

    /// <summary>
    /// Reads paint from a quad material, then a label material, then a plain BaseMaterial3D, in
    /// that order; anything else reports unpainted white with zero opacity. Painted is true only
    /// above 0.01 alpha.
    /// </summary>
    public static QuadPaint DescribeQuad(MeshInstance3D mesh)
    {
        if (QuadMaterial(mesh) is { } mat)
        {
            float opacity = mat.GetShaderParameter(OpacityName).AsSingle();
            Vector3 tint = mat.GetShaderParameter(TintRgbName).AsVector3();
            bool hasDiffuse = mat.GetShaderParameter(HasDiffuseName).AsBool();
            // The texture is reported only when has_diffuse is set, so the white fallback never
            // shows up as the quad's texture.
            return new QuadPaint(
                opacity > 0.01f,
                hasDiffuse
                    ? mat.GetShaderParameter(DiffuseTexName).As<Texture2D>()
                    : null,
                opacity,
                new Color(tint.X, tint.Y, tint.Z, 1f),
                mat.GetShaderParameter(TintAmountName).AsSingle(),
                mat.GetShaderParameter(DetailMappedName).AsBool());
        }

        if (LabelMaterial(mesh) is { } label)
        {
            // A label's glyphs are its paint; its alpha gates whether they show.
            Color colour = label.GetShaderParameter(ColourName).AsColor();
            Texture2D? atlas = label.GetShaderParameter(AtlasName).As<Texture2D?>();
            return new QuadPaint(colour.A > 0.01f, atlas, colour.A, colour, 1f, false);
        }

        // Without a material override, the material on surface 0 is used.
        if ((mesh.MaterialOverride ?? mesh.GetActiveMaterial(0))
            is BaseMaterial3D fixedMat)
        {
            Color c = fixedMat.AlbedoColor;
            return new QuadPaint(c.A > 0.01f, fixedMat.AlbedoTexture, c.A, c, 1f, false);
        }

        return new QuadPaint(false, null, 0f, Colors.White, 0f, false);
    }

    private static readonly StringName AtlasName = new("atlas");

    /// <summary>
    /// Metadata key under which OwnSubtreeMaterials stores each quad's opacity; the StringName
    /// below holds the same text.
    /// </summary>
    public const string AuthoredAlphaMeta = "authored_alpha";

    private static readonly StringName AuthoredAlphaMetaName = new("authored_alpha");

    /// <summary>
    /// Prepares a subtree for fading: each quad claims its own material and records its current
    /// opacity as its authored alpha. This must run before FadeSubtree, which only changes meshes
    /// that carry that key.
    /// </summary>
    public static void OwnSubtreeMaterials(Node node)
    {
        if (node is MeshInstance3D mesh && OwnQuadMaterial(mesh))
        {
            mesh.SetMeta(AuthoredAlphaMetaName, QuadOpacity(mesh));
        }

        for (int i = 0, c = node.GetChildCount(); i < c; i++)
        {
            OwnSubtreeMaterials(node.GetChild(i));
        }
    }

    /// <summary>
    /// Sets each prepared quad to its authored alpha times the fade, so repeated fades do not
    /// compound. Example: authored 0.8 faded to 0.5 gives 0.4, and fading back to 1 gives 0.8
    /// again.
    /// </summary>
    public static void FadeSubtree(Node node, float opacity)
    {
        if (node is MeshInstance3D mesh
            && mesh.HasMeta(AuthoredAlphaMetaName))
        {
            SetQuadOpacity(mesh,
                (float)mesh.GetMeta(AuthoredAlphaMetaName) * opacity);
        }

        for (int i = 0, c = node.GetChildCount(); i < c; i++)
        {
            FadeSubtree(node.GetChild(i), opacity);
        }
    }

    /// <summary>
    /// The opacity a quad's material currently holds. Returns 1 for anything
    /// that is not a quad of this builder.
    /// </summary>
    public static float QuadOpacity(MeshInstance3D mesh) =>
        QuadMaterial(mesh) is { } m ? m.GetShaderParameter(OpacityName).AsSingle() : 1f;

    /// <summary>
    /// Recolour a materialised quad's tint parameter.
    /// </summary>
    public static bool SetQuadTint(MeshInstance3D mesh, Color colour, float amount)
    {
        // Same copy-before-write rule as SetQuadTexture. RGB goes to tint_rgb, and the colour's
        // alpha is dropped.
        if (QuadMaterial(mesh) is null || EnsureOwnedMaterial(mesh) is not { } mat)
        {
            return false;
        }

        mat.SetShaderParameter(TintRgbName, new Vector3(colour.R, colour.G, colour.B));
        mat.SetShaderParameter(TintAmountName, amount);
        return true;
    }

    /// <summary>
    /// Put a mesh on layer 1 while its alpha is visible and on no layer once
    /// it is not.
    /// </summary>
    public static void SetVisibilityLayer(MeshInstance3D mesh, float alpha)
    {
        // Layers is written only when it changes. An alpha at or below 0.001 gives layer mask 0.
        uint layer = alpha > 0.001f ? 1u : 0u;
        if (mesh.Layers != layer)
        {
            mesh.Layers = layer;
        }
    }

    /// <summary>
    /// Sets a quad's opacity parameter and render layer, and returns false for anything that is not
    /// a quad. When the value already matches approximately, nothing is written and no material is
    /// copied, so repeated calls with the same opacity leave shared materials shared.
    /// </summary>
    public static bool SetQuadOpacity(MeshInstance3D mesh, float opacity)
    {
        if (QuadMaterial(mesh) is null)
        {
            return false;
        }

        // The layer is updated even when the parameter already matches.
        SetVisibilityLayer(mesh, opacity);
        if (Mathf.IsEqualApprox(
                QuadMaterial(mesh)!.GetShaderParameter(OpacityName).AsSingle(),
                opacity))
        {
            return true;
        }

        if (EnsureOwnedMaterial(mesh) is not { } mat)
        {
            return false;
        }

        mat.SetShaderParameter(OpacityName, opacity);

        return true;
    }

    /// <summary>
    /// Both shaders load when the class is first used. Every shader check in this class compares
    /// against these two instances by reference.
    /// </summary>
    private static readonly Shader QuadShader = GD.Load<Shader>("res://src/Engine/ui/ui_quad.gdshader");

    private static readonly Shader TextShader = GD.Load<Shader>("res://src/Engine/ui/ui_text.gdshader");

    private static readonly StringName OpacityName = new("opacity");

    private static readonly StringName ColourName = new("colour");



    /// <summary>
    /// Maps a detail-map slot to its texture path; any slot other than 1, 2 or 3 uses the frame
    /// detail map.
    /// </summary>
    private static string DetailMapPath(int slot)
    {
        return slot switch
        {
            1 => "art\\gui\\frames\\buttondetailmap.tex",
            2 => "art\\gui\\frames\\frames_01.tex",
            3 => "art\\gui\\persistant\\frame_tiled_background.tex",
            _ => "art\\gui\\frames\\framedetailmap.tex",
        };
    }


    /// <summary>
    /// Cache of resolved detail maps per path for this builder's lifetime. Null results are cached
    /// too, so a missing map is looked up only once.
    /// </summary>
    private readonly Dictionary<string, Godot.Texture2D?> _detailMaps = new();

    private void ApplyDetailMap(ShaderMaterial mat, UiQuad q, UiNode n)
    {
        // Only detail-map mode 4 binds a detail texture; every other mode turns detail mapping
        // off.
        if (q.Source.DetailMapMode != 4)
        {
            mat.SetShaderParameter(DetailMappedName, false);
            return;
        }

        string map = DetailMapPath(q.Source.SecondaryTexture);
        if (!_detailMaps.TryGetValue(map, out Godot.Texture2D? tex))
        {
            tex = TextureResolver?.Invoke(map);
            _detailMaps[map] = tex;
        }

        if (tex is null)
        {
            mat.SetShaderParameter(DetailMappedName, false);
            DetailMapsMissing++;
            return;
        }

        mat.SetShaderParameter(DetailMappedName, true);
        mat.SetShaderParameter(DetailTexName, tex);

        // Each quad gets its own detail origin, hashed from its ordinal.
        uint h = (uint)n.Ordinal * 2654435761u;
        // The product wraps modulo 2^32. The low 16 bits give x and the next 16 bits give y, each
        // scaled to 0–1. Ordinal 0 gives (0,0); ordinal 1 gives low bits 31153 and high bits
        // 40503, about (0.4754, 0.6180).
        mat.SetShaderParameter(
            "detail_origin",
            new Vector2((h & 0xFFFFu) / 65535f, (h >> 16 & 0xFFFFu) / 65535f));
        DetailQuads++;
    }

    private static readonly StringName DiffuseTexName = new("diffuse_tex");

    private static readonly StringName HasDiffuseName = new("has_diffuse");

    private static readonly StringName DetailTexName = new("detail_tex");

    private static readonly StringName KeycapTexName = new("keycap_tex");

    private static readonly StringName HasKeycapName = new("has_keycap");

    private static readonly StringName TintRgbName = new("tint_rgb");

    private static readonly StringName TintAmountName = new("tint_amount");

    private static readonly StringName Uv1OffsetName = new("uv1_offset");

    private static readonly StringName Uv1ScaleName = new("uv1_scale");

    private static readonly StringName DetailMappedName = new("detail_mapped");

    /// <summary>
    /// Screen of the current Build, used to look up masks; null before the first Build.
    /// </summary>
    private Engine_UiScreen? _screen;

    /// <summary>
    /// A node with a mask gets clip_rect set to its mask object's bounds,
    /// accumulated through the mask's parents.
    /// </summary>
    private void ApplyClip(ShaderMaterial mat, UiNode n)
    {
        // Without a screen, with an ordinal out of range, or with a negative or out-of-range mask
        // ordinal, clip_rect is left unset.
        Engine_UiScreen? scr = _screen;
        if (scr is null || n.Ordinal < 0 || n.Ordinal >= scr.MaskByOrdinal.Length)
        {
            return;
        }

        int maskOrdinal = scr.MaskByOrdinal[n.Ordinal];
        if (maskOrdinal < 0 || maskOrdinal >= scr.Nodes.Length)
        {
            return;
        }

        UiNode mask = scr.Nodes[maskOrdinal];
        // Half extents start at half the 100-unit quad times the mask's scale; then each
        // ancestor's position and scale carry the centre and extents up to the root. Example: a
        // mask at (10,0) scaled (2,1) under a parent at (100,50) scaled 0.5 gives centre (105,50),
        // half sizes 50 and 25, and clip_rect (55,25,155,75).
        float halfW = 50f * Mathf.Abs(mask.ScaleX);
        float halfH = 50f * Mathf.Abs(mask.ScaleY);
        float tx = mask.PositionX;
        float ty = mask.PositionY;
        for (UiNode? p = mask.Parent; p is not null; p = p.Parent)
        {
            tx = tx * p.ScaleX + p.PositionX;
            ty = ty * p.ScaleY + p.PositionY;
            halfW *= Mathf.Abs(p.ScaleX);
            halfH *= Mathf.Abs(p.ScaleY);
        }

        // The rectangle is stored as (minX, minY, maxX, maxY).
        mat.SetShaderParameter(
            ClipRectName,
            new Vector4(tx - halfW, ty - halfH, tx + halfW, ty + halfH));
        MasksApplied++;
    }

    private static readonly StringName ClipRectName = new("clip_rect");

    /// <summary>
    /// Materials given a clip rectangle; Build resets this along with MasksSkipped.
    /// </summary>
    public int MasksApplied;

    /// <summary>
    /// Elements built as empty nodes because they are masks.
    /// </summary>
    public int MasksSkipped;

    /// <summary>
    /// Quads that got a detail texture.
    /// </summary>
    public int DetailQuads;

    /// <summary>
    /// Quads that asked for a detail map the resolver did not supply.
    /// </summary>
    public int DetailMapsMissing;

    /// <summary>
    /// A window wider than two half-insets is pulled in by half a texel at
    /// each of its own edges; a zero-width one is offset by half a texel, and
    /// any other narrow one is left as it is.
    /// </summary>
    private static (float Offset, float Scale) InsetAxis(float min, float max, float half)
    {
        // Example: min 0.5, max 0.25 and half 0.002 give a span of −0.25, so the pull is −0.002,
        // the offset 0.498 and the scale −0.246; a flipped window is inset too.
        float span = max - min;
        if (Mathf.Abs(span) > 2f * half)
        {
            float pull = Mathf.Sign(span) * half;
            return (min + pull, span - 2f * pull);
        }

        return span == 0f ? (min + half, 0f) : (min, span);
    }

    /// <summary>
    /// Godot is right-handed, the binary left-handed. Negating Z gives the
    /// mirrored handedness, which forces a sign change in two of the rotation
    /// axes to keep the same physical yaw/pitch/roll.
    /// </summary>
    private Transform3D BuildTransform(UiNode n)
    {
        var basis = Basis.Identity;
        // Rotation is skipped when all three angles are zero, leaving the identity basis.
        if (n.RotationX != 0 || n.RotationY != 0 || n.RotationZ != 0)
        {
            float x = n.RotationX;
            float y = n.RotationY;
            float z = n.RotationZ;
            // The X and Y angles are negated for the handedness change and applied in Y, X, Z
            // order.
            basis = Basis.FromEuler(new Vector3(-x, -y, z), EulerOrder.Yxz);
        }

        basis = basis.Scaled(new Vector3(n.ScaleX, n.ScaleY, n.ScaleZ));

        // The pivot conjugates the whole local basis: world = A*(p - B) + t,
        // so the Godot origin is t - A*B.
        var pivot = new Vector3(n.PivotX, n.PivotY, ToGodotZ(n.PivotZ));
        // Example: pivot (50,0,0), no rotation, unit scale and position (0,0,0) give origin
        // (−50,0,0), so the pivot point lands exactly on the authored position.
        var origin = new Vector3(n.PositionX, n.PositionY, ToGodotZ(n.PositionZ))
                     - basis * pivot;
        return new Transform3D(basis, origin);
    }

    /// <summary>
    /// Converts the source Z to Godot's by negation, so 5 becomes −5. Positions, pivots and look-at
    /// points all go through it.
    /// </summary>
    public static float ToGodotZ(float fableZ) => -fableZ;

    /// <summary>
    /// Reads prefix.x, prefix.y and prefix.z. All three must exist as floats, otherwise it returns
    /// false with a zero value. No Z conversion is done here.
    /// </summary>
    public static bool TryReadVector(UiNode n, string prefix, out Vector3 value)
    {
        value = Vector3.Zero;
        if (!n.Element.TryGetAttribute(prefix + ".x", out var x) || x.Type != BgfValueType.Float)
        {
            return false;
        }

        if (!n.Element.TryGetAttribute(prefix + ".y", out var y) || y.Type != BgfValueType.Float)
        {
            return false;
        }

        if (!n.Element.TryGetAttribute(prefix + ".z", out var z) || z.Type != BgfValueType.Float)
        {
            return false;
        }

        value = new Vector3(x.AsFloat(), y.AsFloat(), z.AsFloat());
        return true;
    }


    /// <summary>
    /// Merges the global AABB of every VisualInstance3D in the subtree into acc. seeded records
    /// whether a first box has been taken, so the empty starting Aabb at the origin is replaced
    /// instead of merged in.
    /// </summary>
    internal static void AccumulateBounds(Node node, ref Aabb acc, ref bool seeded)
    {
        if (node is VisualInstance3D vis)
        {
            Aabb box = vis.GlobalTransform * vis.GetAabb();
            acc = seeded ? acc.Merge(box) : box;
            seeded = true;
        }

        for (int i = 0, c = node.GetChildCount(); i < c; i++)
        {
            AccumulateBounds(node.GetChild(i), ref acc, ref seeded);
        }
    }

    /// <summary>
    /// Turns every camera in the subtree that has a stored look-at point toward that point. The
    /// point is in the parent's space, so the parent's global transform converts it; cameras
    /// outside the tree are skipped.
    /// </summary>
    public static void ApplyCameraAiming(Node root)
    {
        if (root is Camera3D cam
            && cam.HasMeta(LookAtPointMeta)
            && cam.IsInsideTree())
        {
            var point = (Vector3)cam.GetMeta(LookAtPointMeta);
            Vector3 world = cam.GetParent() is Node3D parent
                ? parent.GlobalTransform * point
                : point;
            // A camera already at the target is left alone, since LookAt needs a direction to aim
            // along.
            if (!cam.GlobalPosition.IsEqualApprox(world))
            {
                cam.LookAt(world, Vector3.Up);
            }
        }

        for (int i = 0, c = root.GetChildCount(); i < c; i++)
        {
            ApplyCameraAiming(root.GetChild(i));
        }
    }

    /// <summary>
    /// Adds a new current camera to root: one fitted to the content bounds when preferFraming is
    /// set, otherwise the canvas camera. Cameras built from the screen stay non-current.
    /// </summary>
    public static Camera3D ActivateCamera(Node3D root, bool preferFraming = false)
    {
        return preferFraming
            ? AddFramingCamera(root)
            : AddCanvasCamera(root);
    }

    /// <summary>
    /// Fits a canvas camera to the viewport's aspect and records the visible
    /// half width.
    /// </summary>
    public static void FitCanvasCamera(Camera3D camera, Vector2 viewport)
    {
        // A zero or negative viewport size leaves the camera and VisibleHalfWidth unchanged.
        if (viewport.X <= 0f || viewport.Y <= 0f)
        {
            return;
        }

        float ratio = viewport.X / viewport.Y;
        // At 4:3 or wider the height is fixed and the visible width grows: 16:9 gives 712.125 ×
        // 16/9 / 2 = 633 as the half width. Narrower screens fix the width instead, so the half
        // width stays at 474.75, the same value 4:3 gives, and both branches agree at the
        // boundary.
        if (ratio >= 4f / 3f)
        {
            camera.KeepAspect = Camera3D.KeepAspectEnum.Height;
            camera.Size = 712.125f;
            VisibleHalfWidth = camera.Size * ratio / 2f;
        }
        else
        {
            camera.KeepAspect = Camera3D.KeepAspectEnum.Width;
            camera.Size = 949.5f;
            VisibleHalfWidth = camera.Size / 2f;
        }
    }

    /// <summary>
    /// Static and shared by every builder. The last FitCanvasCamera call sets it; until then it
    /// reads DesignHalfWidth.
    /// </summary>
    public static float VisibleHalfWidth { get; private set; } = DesignHalfWidth;

    /// <summary>
    /// How far the visible half width exceeds the design half width, never negative. Example: 21:9
    /// gives 712.125 × 7/3 / 2 ≈ 830.81, a shift of about 197.81; 4:3 gives 0.
    /// </summary>
    public static float WideShift =>
        Mathf.Max(0f, VisibleHalfWidth - DesignHalfWidth);

    /// <summary>
    /// Creates an orthographic camera at z = 10000 on the Z axis, facing down −Z toward the canvas,
    /// made current, with the shared canvas environment. Its size starts at CanvasHeight, 720;
    /// FitCanvasCamera replaces it once the viewport is known.
    /// </summary>
    public static Camera3D CreateCanvasCamera(
        string name = "CanvasCamera",
        float near = 0.05f,
        float far = 100000f,
        float z = 10000f)
    {
        return new Camera3D
        {
            Name = name,
            Projection = Camera3D.ProjectionType.Orthogonal,
            Size = CanvasHeight,
            KeepAspect = Camera3D.KeepAspectEnum.Height,
            Near = near,
            Far = far,
            Current = true,
            Environment = CanvasEnvironment,
            Position = new Vector3(0, 0, z),
        };
    }

    public const float CanvasHeight = 720f;

    public const float DesignWidth = 1280f;

    public const float PixelsPerUnit = 1.0110584f;

    public const float DesignHalfWidth = 633f;

    public const float MinimumWidth = 960f;

    /// <summary>
    /// The camera is fitted only when root is already in the tree, because the viewport size is
    /// needed. Otherwise it keeps size 720 until FitCanvasCamera is called.
    /// </summary>
    private static Camera3D AddCanvasCamera(Node3D root)
    {
        Camera3D cam = CreateCanvasCamera();

        root.AddChild(cam);
        if (root.IsInsideTree())
        {
            FitCanvasCamera(cam, root.GetViewport().GetVisibleRect().Size);
        }

        return cam;
    }

    /// <summary>
    /// Adds an orthographic camera sized to the subtree's bounds; the bounds are measured before
    /// the camera is added.
    /// </summary>
    private static Camera3D AddFramingCamera(Node3D root)
    {
        Aabb bounds = ComputeBounds(root);

        var camera = new Camera3D
        {
            Name = "FramingCamera",
            Projection = Camera3D.ProjectionType.Orthogonal,
            Near = 0.05f,
            Far = 100000.0f,
            Current = true,
        };
        root.AddChild(camera);

        // With nothing visual in the subtree the bounds stay at zero size, and the camera falls
        // back to a 1000-unit view from z = 1000 aimed at the origin.
        if (bounds.Size == Vector3.Zero)
        {
            camera.Size = 1000f;
            camera.GlobalPosition = new Vector3(0, 0, 1000f);
        }
        else
        {
            Vector3 center = bounds.GetCenter();

            // Orthographic size is the world height of the view volume. Fit
            // the larger extent with a 5 percent margin, then sit far enough
            // back that no element crosses the near plane at z = 0.05.
            camera.Size = Mathf.Max(bounds.Size.X, bounds.Size.Y) * 1.05f;
            // Example: bounds of 400 × 200 × 0 centred on the origin give size 420 and a camera
            // position at z = 0 + 1 + 1000 = 1001.
            camera.GlobalPosition = new Vector3(
                center.X,
                center.Y,
                center.Z + Mathf.Max(bounds.Size.Z, 1f) + 1000f);
        }

        // Aims at the bounds centre, which lies straight down −Z from the chosen position.
        camera.LookAt(bounds.Size == Vector3.Zero ? Vector3.Zero : bounds.GetCenter(), Vector3.Up);
        return camera;
    }

    private static Aabb ComputeBounds(Node root)
    {
        var acc = new Aabb();
        var seeded = false;
        AccumulateBounds(root, ref acc, ref seeded);
        return acc;
    }

    /// <summary>
    /// Reads a colour from the prefix.r, .g and .b attributes on a 0–255 scale. A missing channel
    /// keeps the fallback's value. If no channel is present the fallback is returned whole, alpha
    /// included; otherwise alpha is 1. Example: only .r = 255 gives (1, fallback G, fallback B, 1).
    /// </summary>
    private static Color ReadColour(UiNode n, string prefix, Color fallback)
    {
        var any = false;

        float Read(string suffix, float e)
        {
            if (n.Element.TryGetAttribute(prefix + suffix, out var a)
                && a.Type == BgfValueType.Float)
            {
                any = true;
                return a.AsFloat() / 255f;
            }

            return e;
        }

        float r = Read(".r", fallback.R);
        float g = Read(".g", fallback.G);
        float b = Read(".b", fallback.B);

        if (!any)
        {
            return fallback;
        }

        return new Color(r, g, b, 1f);
    }


    /// <summary>
    /// Applies the same naming rule Build uses, so callers can find nodes by element name.
    /// </summary>
    public static string NodeNameFor(string name) => SanitizeName(name);

    /// <summary>
    /// A node name Godot keeps as it is: the characters a node name may not hold
    /// (<c>. : @ / " %</c>) become '_', and an empty name becomes "_".
    /// </summary>
    private static string SanitizeName(string name)
    {
        if (name.Length == 0)
        {
            return "_";
        }
        // Split and join replace each bad character with one underscore, so "a..b" becomes "a__b".
        return name.IndexOfAny(InvalidNameCharacters) < 0
            ? name
            : string.Join('_', name.Split(InvalidNameCharacters));
    }

    private static readonly char[] InvalidNameCharacters = { '.', ':', '@', '/', '"', '%' };

    /// <summary>
    /// Creates an offscreen viewport with its own world using the canvas environment, a transparent
    /// background and input turned off. By default it does not draw until SetViewportActive turns
    /// it on.
    /// </summary>
    public static SubViewport CreateCanvasViewport(
        string name,
        SubViewport.UpdateMode initialMode = SubViewport.UpdateMode.Disabled)
    {
        return new SubViewport
        {
            Name = name,

            // A private world, so the environment stays the same whichever
            // scene sits in the viewport.
            OwnWorld3D = true,
            World3D = new World3D { Environment = CanvasEnvironment },
            TransparentBg = true,
            UseHdr2D = false,
            Msaa3D = Viewport.Msaa.Disabled,
            HandleInputLocally = false,
            GuiDisableInput = true,
            RenderTargetUpdateMode = initialMode,
        };
    }

    /// <summary>
    /// Makes a retained viewport draw, or stop drawing, without changing what
    /// it holds.
    /// </summary>
    public static void SetViewportActive(SubViewport? viewport, bool active)
    {
        if (viewport is null)
        {
            return;
        }

        // No viewport draws once the device has been lost.
        if (Core.Engine_RdHealth.IsDeviceLost)
        {
            active = false;
        }

        // The update mode is either Always or Disabled, and it is written only when it changes.
        SubViewport.UpdateMode next = active
            ? SubViewport.UpdateMode.Always
            : SubViewport.UpdateMode.Disabled;
        if (viewport.RenderTargetUpdateMode != next)
        {
            viewport.RenderTargetUpdateMode = next;
        }
    }


    /// <summary>
    /// Saves a built tree as a scene file. Every descendant is first owned by root, because
    /// PackedScene.Pack stores only nodes owned by the packed root. A packing error is returned
    /// without saving.
    /// </summary>
    public static Error SaveAsScene(Node3D root, string path)
    {
        SetOwnerRecursive(root, root);

        var packed = new PackedScene();
        Error pack = packed.Pack(root);
        return pack != Error.Ok ? pack : ResourceSaver.Save(packed, path);
    }

    /// <summary>
    /// Root itself is given no owner; only its descendants are set.
    /// </summary>
    private static void SetOwnerRecursive(Node node, Node owner)
    {
        foreach (Node child in node.GetChildren())
        {
            child.Owner = owner;
            SetOwnerRecursive(child, owner);
        }
    }

}
