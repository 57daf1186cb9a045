using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Godot;
using Peldelix.AndroidRuntime;
using Peldelix.Core;
using Peldelix.Lighting;

namespace Peldelix.Entities;

/// <summary>
/// Android pair of the <b>silhouette</b> highlight. <c>Engine_EntityHighlightLayer</c> renders
/// each highlighted entity into its own viewport; this turns that data into pixels: two
/// single-pass SubViewports bleed the silhouettes horizontally and then vertically, and a
/// screen quad composites the result through the per-slot screen-aligned rects.
/// </summary>
[SuppressMessage("Style", "IDE1006", Justification = "Godot node naming")]
public sealed partial class Engine_MobileHighlight : Node
{
    private const string BleedShaderPath = "res://src/android/mobile_highlight_bleed.gdshader";
    private const string CompositeShaderPath = "res://src/android/mobile_highlight_composite.gdshader";
    private const string TestedShaderPath = "res://src/android/mobile_highlight_composite_tested.gdshader";

    /// <summary>
    /// Margin added around each snapped rect, in prep-pass texels.
    /// </summary>
    private const float PadTexels = 16f;

    /// <summary>
    /// Keyed weakly by layer, so the table never keeps a layer alive, and a host's entry disappears
    /// with its layer.
    /// </summary>
    private static readonly ConditionalWeakTable<Engine_EntityHighlightLayer, Engine_MobileHighlight>
        ByLayer = new();

    private readonly Vector4[] _colours = new Vector4[8];
    private readonly Vector4[] _rects = new Vector4[8];

    private readonly float[] _tests = new float[8];
    private SubViewport _bleedH;
    private SubViewport _bleedV;
    private ShaderMaterial _prep;
    private ShaderMaterial _vertical;
    private ShaderMaterial _composite;
    private MeshInstance3D _quad;
    private Vector2I _size;
    private MeshInstance3D[] _tested;
    private ShaderMaterial[] _testedMaterials;

    /// <summary>
    /// Whether the Android highlight composites at all: it needs the highlight to be enabled
    /// and the post-effect layers to reach the screen.
    /// </summary>
    public static bool Composites => AndroidTargetingHighlight.Composites(
        AndroidTargetingHighlight.Enabled,
        Engine_PostFxParams.Enabled && Engine_PostFxRoute.LayersReachScreen);

    /// <summary>
    /// Borrows the silhouette layer's SubViewport and writes the highlight through a
    /// per-layer <see cref="ByLayer"/> host node created on first use.
    /// <param name="layer">The silhouette layer that owns the host.</param>
    /// <param name="silhouettes">The silhouette layer's child <c>SubViewport</c>.</param>
    /// <param name="camera">The camera the highlight is drawn for.</param>
    /// <param name="targets">The per-slot survey rows.</param>
    /// <param name="active">Whether this layer's surveys are run at all.</param>
    /// <param name="scale">Bleed scale passed to both bleed passes.</param>
    /// <param name="secondView">Whether this is the driven second view rather than the primary one.</param>
    /// </summary>
    public static void Follow(Engine_EntityHighlightLayer layer, SubViewport silhouettes, Camera3D camera,
        Engine_EntityHighlightLayer.Target[] targets, bool active, float scale, bool secondView)
    {
        if (!Engine_Platform.IsAndroid)
        {
            return;
        }

        // A host freed with its layer can leave a stale entry behind; it is rebuilt, and
        // AddOrUpdate replaces that entry.
        if (!ByLayer.TryGetValue(layer, out Engine_MobileHighlight host) || !GodotObject.IsInstanceValid(host))
        {
            // A layer that never surveys never allocates a host.
            if (!active)
            {
                return;
            }

            host = new Engine_MobileHighlight { Name = "MobileHighlight" };
            host.Build(silhouettes);

            layer.AddChild(host);
            ByLayer.AddOrUpdate(layer, host);
        }

        // This still runs when inactive, so the passes are disabled and every quad is hidden.
        host.Draw(silhouettes, camera, targets, active && Composites, scale, secondView);
    }

    private void Build(SubViewport silhouettes)
    {
        // One bleed shader backs both passes; the prep pass reads the silhouettes, the
        // vertical pass reads the horizontal one.
        Shader bleedShader = GD.Load<Shader>(BleedShaderPath);
        _prep = new ShaderMaterial { Shader = bleedShader };
        _prep.SetShaderParameter("src_tex", silhouettes.GetTexture());
        _prep.SetShaderParameter("dir", new Vector2(1f, 0f));
        _prep.SetShaderParameter("prep", true);
        _bleedH = Pass("HighlightBleedH", _prep);

        _vertical = new ShaderMaterial { Shader = bleedShader };
        _vertical.SetShaderParameter("src_tex", _bleedH.GetTexture());
        _vertical.SetShaderParameter("dir", new Vector2(0f, 1f));
        _bleedV = Pass("HighlightBleedV", _vertical);

        // 127 is the highest render priority, so the composite sorts after other transparent
        // materials.
        _composite = new ShaderMaterial { Shader = GD.Load<Shader>(CompositeShaderPath), RenderPriority = 127 };
        _composite.SetShaderParameter("layer_tex", silhouettes.GetTexture());
        _composite.SetShaderParameter("glow_tex", _bleedV.GetTexture());
        _quad = new MeshInstance3D
        {
            Name = "HighlightComposite",
            // Clip space IS the target: "rects" are screen fractions, one quad covers the layer.
            Mesh = new QuadMesh { Size = new Vector2(2f, 2f) },
            MaterialOverride = _composite,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            GIMode = GeometryInstance3D.GIModeEnum.Disabled,
            ExtraCullMargin = 16384f,
            Visible = false
        };

        AddChild(_bleedH);
        AddChild(_bleedV);
        AddChild(_quad);
    }

    private static SubViewport Pass(string name, ShaderMaterial material)
    {
        SubViewport viewport = new()
        {
            Name = name,
            Disable3D = true,
            TransparentBg = true,
            UseHdr2D = false,
            RenderTargetClearMode = SubViewport.ClearMode.Never,
            RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled,
            Msaa2D = Viewport.Msaa.Disabled,
            CanvasItemDefaultTextureFilter = Viewport.DefaultCanvasItemTextureFilter.Nearest
        };
        viewport.AddChild(new ColorRect { Name = "Pass", Material = material, MouseFilter = Control.MouseFilterEnum.Ignore });

        return viewport;
    }

    /// <summary>
    /// One frame's rect fill from the survey rows; the bleed passes only update while at
    /// least one slot is present.
    /// </summary>
    private void Draw(SubViewport silhouettes, Camera3D camera, Engine_EntityHighlightLayer.Target[] targets,
                      bool active, float scale, bool secondView)
    {
        int slotCount = active ? Fill(silhouettes.Size, camera, targets) : 0;

        SubViewport.UpdateMode mode = slotCount > 0
            ? SubViewport.UpdateMode.Always
            : SubViewport.UpdateMode.Disabled;
        _bleedH.RenderTargetUpdateMode = mode;
        _bleedV.RenderTargetUpdateMode = mode;

        // The depth-tested path swaps the single shared quad for one quad per slot; the two are
        // never shown together.
        bool depthEnabled = slotCount > 0 && AndroidTargetingHighlight.DepthTest;
        _quad.Visible = slotCount > 0 && !depthEnabled;
        int testedCount = depthEnabled ? slotCount : 0;
        // Per-slot quads are built only the first time the depth test is needed; after that they
        // are always updated, so they can be hidden again.
        if (_tested != null || depthEnabled)
        {
            ShowTested(testedCount);
        }

        // Uniforms are left stale here; nothing that reads them is visible.
        if (slotCount == 0)
        {
            return;
        }

        // Only a real size change goes through the setters.
        if (silhouettes.Size != _size)
        {
            _size = silhouettes.Size;
            // The ColorRects must match the viewports so each pass covers every texel.
            _bleedH.Size = _size;
            _bleedV.Size = _size;
            ((ColorRect)_bleedH.GetChild(0)).Size = _size;
            ((ColorRect)_bleedV.GetChild(0)).Size = _size;
        }

        // The primary view draws on bit 29 and the second view on bit 30, so a camera only shows a
        // quad whose bit is in its cull mask.
        uint viewBit = 1u << (secondView ? 30 : 29);
        if (_quad.Layers != viewBit)
        {
            _quad.Layers = viewBit;
        }

        if ((camera.CullMask & viewBit) == 0u)
        {
            camera.CullMask |= viewBit;
        }

        // Colours stay at their survey slot, while rects and tests are packed by n.
        _prep.SetShaderParameter("colours", _colours);
        _prep.SetShaderParameter("scale", scale);
        _vertical.SetShaderParameter("scale", scale);

        // This reads _rects[slot] by packed index, matching the first slotCount visible quads.
        if (depthEnabled && _tested != null && _testedMaterials != null)
        {
            for (int slot = 0; slot < slotCount; slot++)
            {
                if (_tested[slot].Layers != viewBit)
                {
                    _tested[slot].Layers = viewBit;
                }

                _testedMaterials[slot].SetShaderParameter("rect", _rects[slot]);
                _testedMaterials[slot].SetShaderParameter(
                    "test",
                    AndroidTargetingHighlight.QuadDistance(
                        _tests[slot],
                        camera.Near,
                        camera.Far));
            }

            // The shared quad is hidden on this path, so its uniforms are not written.
            return;
        }

        _composite.SetShaderParameter("count", slotCount);
        _composite.SetShaderParameter("rects", _rects);
        _composite.SetShaderParameter("tests", _tests);
    }

    private void ShowTested(int count)
    {
        if (_tested == null || _testedMaterials == null)
        {
            Shader shader = GD.Load<Shader>(TestedShaderPath);
            QuadMesh mesh = new() { Size = new Vector2(2f, 2f) };
            _tested = new MeshInstance3D[8];
            _testedMaterials = new ShaderMaterial[8];
            for (int slot = 0; slot < _tested.Length; slot++)
            {
                // The same bleed textures as the shared composite, set here once.
                ShaderMaterial material = new() { Shader = shader, RenderPriority = 127 };
                // This copies the textures bound in Build, so Build must have run first.
                material.SetShaderParameter("layer_tex", _composite.GetShaderParameter("layer_tex"));
                material.SetShaderParameter("glow_tex", _composite.GetShaderParameter("glow_tex"));
                _testedMaterials[slot] = material;
                _tested[slot] = new MeshInstance3D
                {
                    Name = "HighlightTested" + slot,
                    Mesh = mesh,
                    MaterialOverride = material,
                    CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                    GIMode = GeometryInstance3D.GIModeEnum.Disabled,
                    ExtraCullMargin = 16384f,
                    Layers = _quad.Layers,
                    Visible = false
                };

                AddChild(_tested[slot]);
            }
        }

        for (int slot = 0; slot < _tested.Length; slot++)
        {
            bool visible = slot < count;
            if (_tested[slot].Visible != visible)
            {
                _tested[slot].Visible = visible;
            }
        }
    }

    /// <summary>
    /// Projects each present target's bounds to a padded screen rect and a test distance;
    /// colours stay at their survey slot, rects and tests are packed in order.
    /// </summary>
    /// <returns>Occurring-slot count.</returns>
    private int Fill(Vector2I layerSize, Camera3D camera, Engine_EntityHighlightLayer.Target[] targets)
    {
        Array.Clear(_colours);
        Projection projection = camera.GetCameraProjection();
        float scaleX = Mathf.Abs(projection.X.X);
        float scaleY = Mathf.Abs(projection.Y.Y);
        // A degenerate projection would divide to infinity, so no slot is produced.
        if (scaleX <= 1e-8f || scaleY <= 1e-8f)
        {
            return 0;
        }

        Transform3D camTransform = camera.GlobalTransform;
        Vector3 origin = camTransform.Origin;
        Vector3 forward = -camTransform.Basis.Z;
        Vector3 right = camTransform.Basis.X;
        Vector3 up = camTransform.Basis.Y;
        // Clamped to 1 so a zero-size layer cannot divide by zero.
        float width = Math.Max(layerSize.X, 1);
        float height = Math.Max(layerSize.Y, 1);
        int n = 0;
        // targets must hold at most eight rows, because _colours is indexed by survey slot, while
        // _rects and _tests are packed by n.
        for (int slot = 0; slot < targets.Length; slot++)
        {
            Engine_EntityHighlightLayer.Target t = targets[slot];
            if (!t.Present)
            {
                continue;
            }

            _colours[slot] = t.Colour;
            // spanU and spanV hold the right and bottom edges, not widths, so each rect is (minU,
            // minV, maxU, maxV); they start inverted so the first corner sets them.
            float u0 = 1f; float v0 = 1f; float spanU = 0f; float spanV = 0f;
            float tuEnter = float.MaxValue;
            bool behind = false;
            // Bits 0, 1 and 2 of i choose min or max on X, Y and Z, which covers all eight box
            // corners.
            for (int i = 0; i < 8; i++)
            {
                Vector3 rel = new(
                    (i & 1) == 0 ? t.Min.X : t.Max.X,
                    (i & 2) == 0 ? t.Min.Y : t.Max.Y,
                    (i & 4) == 0 ? t.Min.Z : t.Max.Z);
                rel -= origin;
                // Along-forward camera distance.
                float perp = rel.Dot(forward);
                // If any corner is within 0.05 of the camera plane, the projection can no longer
                // bound the box.
                if (perp <= 0.05f)
                {
                    // Corner at/behind the near plane: fall back to a full-frame rect.
                    behind = true;
                    break;
                }

                // This maps the perspective-divided offset from -1..1 to 0..1, with v flipped so
                // it grows downward. For example, with right offset 1, perp 2 and scaleX 1, u =
                // (0.5 + 1) * 0.5 = 0.75.
                float u = ((rel.Dot(right) * scaleX / perp) + 1f) * 0.5f;
                float v = (1f - (rel.Dot(up) * scaleY / perp)) * 0.5f;
                u0 = MathF.Min(u0, u);
                spanU = MathF.Max(spanU, u);
                v0 = MathF.Min(v0, v);
                spanV = MathF.Max(spanV, v);
                tuEnter = MathF.Min(tuEnter, perp);
            }

            if (behind)
            {
                u0 = 0f; v0 = 0f; spanU = 1f; spanV = 1f;
                tuEnter = 0f;
            }
            else
            {
                u0 = MathF.Max(u0, 0f);
                v0 = MathF.Max(v0, 0f);
                spanU = MathF.Min(spanU, 1f);
                spanV = MathF.Min(spanV, 1f);
                // After clamping, an empty range means the box lies entirely outside the frame.
                if (u0 >= spanU || v0 >= spanV)
                {
                    // Entirely off-screen: skip the slot.
                    continue;
                }

                // Snap to WHOLE prep texels then pad.
                u0 = MathF.Floor(u0 * width) / width - PadTexels / width;
                v0 = MathF.Floor(v0 * height) / height - PadTexels / height;
                spanU = MathF.Ceiling(spanU * width) / width + PadTexels / width;
                spanV = MathF.Ceiling(spanV * height) / height + PadTexels / height;
            }

            Vector3 center = (t.Min + t.Max) * 0.5f;
            // Targets whose half-diagonal is at most 3 units are tested at their centre distance;
            // larger ones use the nearest corner's distance.
            bool centerBehind = (t.Max - t.Min).Length() * 0.5f <= 3f;
            // A full-frame rect tests at distance 0.
            float centerDistance = behind ? 0f : MathF.Max((center - origin).Dot(forward), 0f);

            _rects[n] = new Vector4(u0, v0, spanU, spanV);
            _tests[n] = centerBehind ? centerDistance : tuEnter;
            n++;
        }

        // Clean inactive tail.
        for (int slot = n; slot < _rects.Length; slot++)
        {
            _rects[slot] = default;
            _tests[slot] = 0f;
        }

        return n;
    }
}
