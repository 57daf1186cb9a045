using Godot;
using Peldelix.Core;
using Peldelix.Host;
using Peldelix.Models;
using Peldelix.Textures;
namespace Peldelix.Fx;

public static class Engine_ModernDrunk
{
    private const string DrunkTexture = "Art/GUI/HUD/FXT_Fullscreen_Drunk.tex";
    private const string ShaderPath = "res://src/Engine/fx/fx_displacement_quad.gdshader";

    // Quads the host can declare per frame; the buffer holds the count
    // followed by 16 floats per quad.
    private const int MaxQuads = 4;
    /// <summary>
    /// 1 + 4 × 16 = 65 floats; slot 0 holds the count the host claims.
    /// </summary>
    private static readonly float[] _quads = new float[1 + MaxQuads * 16];
    /// <summary>
    /// Nodes persist across frames and are hidden, not freed, when a quad drops out.
    /// </summary>
    private static readonly Polygon2D?[,] _nodes = new Polygon2D?[2, MaxQuads]; // [view, quad]
    private static readonly Vector2[] _corners = new Vector2[4];
    private static Texture2D? _texture;
    private static ShaderMaterial? _material;
    private static bool _tried;
    public static int Drawn { get; private set; }

    public static void Pump(Node context)
    {
        // A return below 1 means no quads. The float count is truncated and clamped, so a claim of
        // 6 draws at most 4.
        int claimed = HostBridge.GetDisplacementQuads(_quads) >= 1
            ? Math.Min((int)_quads[0], MaxQuads)
            : 0;
        if (claimed > 0)
        {
            Engine_FxDisplacement.Ensure(context);
        }
        if (claimed > 0 && !Ensure())
        {
            // A failed texture load zeroes the count, so both views hide every cached quad this
            // frame.
            claimed = 0;
        }
        // Under split screen each view draws the quads its player bit
        // (0x1 / 0x2) asks for; a single view draws every claimed quad.
        var second = Engine_FxDisplacement.SecondView;
        bool split = Engine_Views.Split && second is not null;
        uint mask = split && claimed > 0 ? HostBridge.GetDrunkPlayers() : 0;
        // Under split, each view draws at most quad 0, and only when its player bit is set.
        // Without split, view 1 gets a count of 0 and only hides its nodes.
        int drawn = DrawView(0, Engine_FxDisplacement.Current?.Target,
            split ? (mask & 1) != 0 ? 1 : 0 : claimed);
        drawn += DrawView(1, split ? second!.Target : null,
            split && (mask & 2) != 0 ? 1 : 0);
        if (drawn > 0)
        {
            // Keeps on-demand frames advancing while the warp draws.
            Peldelix.AndroidRuntime.AndroidDisplacementGate.WakeDrunk();
        }
        Drawn = drawn;
    }

    /// <summary>
    /// Draws up to <paramref name="count" /> host-declared quads over one
    /// view's target, each as a polygon with the drunk displacement material.
    /// </summary>
    private static int DrawView(int view, SubViewport? target, int count)
    {
        // An absent or freed target draws nothing.
        if (target is null || !GodotObject.IsInstanceValid(target))
        {
            // Every slot is still walked with count 0, so nodes left from earlier frames get
            // hidden rather than staying visible.
            count = 0;
        }
        int drawn = 0;
        for (int q = 0; q < MaxQuads; q++)
        {
            Polygon2D? node = _nodes[view, q];
            // A quad node freed with its old parent, or no longer under the
            // target, is dropped and rebuilt.
            if (node is not null && (!GodotObject.IsInstanceValid(node)
                || node.GetParent() != target))
            {
                // A node that is already freed is just forgotten; a live one under another parent
                // is queued for freeing.
                if (GodotObject.IsInstanceValid(node))
                {
                    node.QueueFree();
                }
                _nodes[view, q] = node = null;
            }
            int o = 1 + (q * 16);
            // A zero or negative area hides the quad and also keeps the division in areaScale away
            // from zero.
            float areaW = _quads[o + 14];
            float areaH = _quads[o + 15];
            if (q >= count || areaW <= 0f || areaH <= 0f)
            {
                if (node is not null)
                {
                    node.Visible = false;
                }
                continue;
            }
            if (node is null)
            {
                node = new Polygon2D
                {
                    Name = $"DrunkQuad{view}_{q}",
                    Texture = _texture,
                    Material = _material,
                };
                target!.AddChild(node);
                _nodes[view, q] = node;
            }
            // Host coordinates live in an areaW × areaH space scaled to the target's pixels; an
            // area of 1280 × 720 on a 1920 × 1080 target scales by 1.5.
            Vector2 areaScale = new(target!.Size.X / areaW, target.Size.Y / areaH);
            // Host quad record: left, top, right, bottom, the roll in radians
            // around the rect center, then four UV corners in
            // texture-normalized space.
            float left = _quads[o + 0];
            float top = _quads[o + 1];
            float right = _quads[o + 2];
            float bottom = _quads[o + 3];
            float roll = _quads[o + 5];
            // The corner order is left-top, left-bottom, right-bottom, right-top; the UV pairs at
            // offsets 6 to 13 follow the same order.
            _corners[0] = new Vector2(left, top);
            _corners[1] = new Vector2(left, bottom);
            _corners[2] = new Vector2(right, bottom);
            _corners[3] = new Vector2(right, top);
            Vector2 pivot = new((left + right) * 0.5f, (top + bottom) * 0.5f);
            float cos = Mathf.Cos(roll);
            float sin = Mathf.Sin(roll);
            // This is reached only when count > 0, which requires Ensure to have succeeded, so the
            // texture is loaded.
            Vector2 size = _texture!.GetSize();
            var polygon = new Vector2[4];
            var uvs = new Vector2[4];
            for (int c = 0; c < 4; c++)
            {
                Vector2 rel = _corners[c] - pivot;
                // The roll turns corners about the rect centre in host space, before scaling to
                // the target.
                Vector2 point = roll == 0f
                    ? _corners[c]
                    : pivot + new Vector2(rel.X * cos - rel.Y * sin, rel.X * sin + rel.Y * cos);
                polygon[c] = point * areaScale;
                // Polygon2D UVs are in texture pixels: 0.5 on a 256-wide texture becomes 128.
                uvs[c] = new Vector2(_quads[o + 6 + c * 2], _quads[o + 7 + c * 2]) * size;
            }
            node.Polygon = polygon;
            node.UV = uvs;
            node.Visible = true;
            drawn++;
        }
        return drawn;
    }

    private static bool Ensure()
    {
        if (_material is not null)
        {
            return true;
        }
        // A failed load is tried only once, so the warp stays off for the rest of the process.
        if (_tried)
        {
            return false;
        }
        _tried = true;
        _texture = Engine_TexLibrary.Get(DrunkTexture, TexSemantic.Unknown,
            Engine_BnkMeshLoader.ReadBytes, out bool _);
        if (_texture is null)
        {
            GD.Print("[fx] the drunk displacement texture did not load; the warp stays off");
            return false;
        }
        // The material is made only after the texture loads, so a non-null material implies a
        // loaded texture.
        _material = new ShaderMaterial
        {
            Shader = GD.Load<Shader>(ShaderPath),
        };
        return true;
    }
}
