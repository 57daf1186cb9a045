using System;
using System.Collections.Generic;
using Godot;
using Peldelix.Core;

namespace Peldelix.Ui;


/// <summary>
/// The locked-on reticule — the ring of petals that clamps to a target. Each petal is a textured quad,
/// built once per projection and per ring index, shown or hidden per player.
/// </summary>
public sealed partial class Engine_HudReticule : Node3D
{
    /// <summary>Shader parameter names pushed onto each petal's material.</summary>
    private static readonly StringName Param_tint = "tint";
    private static readonly StringName Param_tex = "tex";

    /// <summary>The marker shader — one file, shared by every petal's material.</summary>
    private static readonly Shader MarkerShader = GD.Load<Shader>("res://src/Engine/ui/ui_world_marker.gdshader");

    public float UnitsPerGuestPixel { get; set; } = 1.0f;

    public Vector2 CanvasHalfExtent { get; set; }

    /// <summary>The reticule's look (<see cref="Style"/>).</summary>
    public Style Look { get; init; }

    /// <summary>Resolves a hashed resource path to a texture; assigned by the site that builds this node.</summary>
    public Func<uint, Texture2D> ResolveTexture { get; set; }

    /// <summary>Maps a world point to its place on the canvas, or null where it cannot be placed.</summary>
    public Func<Vector3, Vector2?> Place { get; set; }

    public float PieceScale { get; set; } = 1.0f;

    /// <summary>Which player pass this draws, or <c>-1</c> for both.</summary>
    public int OnlyPlayer { get; set; } = -1;

    /// <summary>Petals per ring.</summary>
    private int Petals => Look.Petals;

    private readonly Aim?[] _aims = new Aim?[2];

    private readonly bool[] _fedPending = new bool[2];

    /// <summary>Records a player's aim; a null aim releases the lock.</summary>
    public void Feed(int player, Aim? aim)
    {
        // Only slots 0 and 1 exist; other indices are ignored.
        if (player != 0 && player != 1) return;
        _aims[player] = aim;
        _fedPending[player] = aim is not null;
    }

    private readonly AnchorTracker[] _trackers = [new(), new()];

    private readonly bool[] _lastWasScreen = new bool[2];

    // Hidden starts true: the petals stay hidden until the first lock.
    private readonly bool[] _hidden = [true, true];

    /// <summary>Petal quads per [build, petal].</summary>
    private MeshInstance3D[,] _quads;

    private ShaderMaterial[,] _materials;

    /// <summary>The last values pushed per [build, petal] quad.</summary>
    private Color[,] _lastTint;

    private Texture2D[,] _lastTexture;

    private Transform3D[,] _lastTransform;

    private bool[,] _hasTransform;

    /// <summary>The textures resolved so far, by art path (once per image).</summary>
    private readonly Dictionary<string, Texture2D> _textures = [];

    private Texture2D TextureFor(uint mode)
    {
        string path = Look.ArtFor(mode);
        // An unresolved path caches null too, so it is looked up and logged only once.
        if (!_textures.TryGetValue(path, out Texture2D texture))
        {
            texture = ResolveTexture?.Invoke(Engine_GameHash.ResourcePath(path));
            _textures[path] = texture;
            if (texture == null) GD.Print($"[hud-reticule] '{path}' did not resolve — the petals draw untextured");
        }
        return texture;
    }

    private readonly Vector2?[] _last = new Vector2?[2];

    private readonly float[] _drawnIntro = new float[2];

    private readonly float[] _drawnProgress = new float[2];

    /// <summary>
    /// A petal's transform: rotated about the view axis by its ring angle, scaled <c>2·K·S</c> wide by
    /// <c>2·S</c> tall times <paramref name="scale"/>, and placed at the centre plus its offset.
    /// </summary>
    internal static Transform3D PetalTransform(Vector2 centre, Vector2 offset, float angle, float k, float s, float scale)
    {
        // Adding π flips each petal; angle 0 gives rotation -π and angle π/2 gives -3π/2.
        float rotation = -(angle + Mathf.Pi);
        // The quad mesh is 1×1, so with k = 0.5, s = 10 and scale = 1 the petal is 10 wide and 20
        // tall.
        return new Transform3D(
            new Basis(Vector3.Back, rotation) * Basis.FromScale(new Vector3(2f * k * s * scale, 2f * s * scale, 1f)),
            new Vector3(centre.X + offset.X, centre.Y + offset.Y, 0f));
    }

    public override void _Ready()
    {
        // Godot runs lower priorities first, so this processes after nodes with a lower value.
        ProcessPriority = 880;

        // Look must be set before the node enters the tree; every array below is sized from
        // Look.Petals.
        System.ArgumentNullException.ThrowIfNull(Look);
        _quads = new MeshInstance3D[2, Petals];
        _materials = new ShaderMaterial[2, Petals];
        _lastTint = new Color[2, Petals];
        _lastTexture = new Texture2D[2, Petals];
        _lastTransform = new Transform3D[2, Petals];
        _hasTransform = new bool[2, Petals];
        // The build index doubles as the player index; Hide reads _quads[player, p].
        for (int build = 0; build < 2; build++)
        {
            for (int p = 0; p < Petals; p++)
            {
                ShaderMaterial material = new() { Shader = MarkerShader };
                MeshInstance3D quad = new()
                {
                    Name = $"Petal{build}_{p}",
                    Mesh = new QuadMesh { Size = Vector2.One },
                    MaterialOverride = material,
                    CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                    Visible = false,
                };
                AddChild(quad);
                _quads[build, p] = quad;
                _materials[build, p] = material;
            }
        }
    }

    private void Hide(int player)
    {
        // Hiding again is a no-op, so per-frame calls don't touch every quad.
        if (_hidden[player]) return;
        _hidden[player] = true;
        for (int p = 0; p < Petals; p++)
        {
            _quads[player, p].Visible = false;
        }
    }

    /// <summary>One player's lock as the caret reports it for a step.</summary>
    public readonly record struct Aim(
        Vector3 Anchor,
        float Progress,
        Color Colour,
        uint Mode,
        int Counter,
        Vector2? Screen = null,
        uint Object = 0,
        uint Tick = 0,
        bool StepComplete = true,
        uint? MouseSequence = null);

    /// <summary>The reticule's look: ring size, petal size, phases, clamp and the art per mode.</summary>
    public sealed record Style(
        int Petals,
        float RadiusSpan,
        float RadiusBase,
        float SizeSpan,
        float SizeBase,
        float[] Phase,
        float? Clamp,
        Func<uint, string> ArtFor);

    /// <summary>
    /// Follows one slot's aim anchor over ticks: a seated anchor while the host or the matching mouse
    /// reading aims, otherwise a tick line that resets on a new object or a jump.
    /// </summary>
    internal sealed class AnchorTracker
    {
        private readonly Engine_TickTimeline _line = new(true);
        private uint _lastObject;
        private Vector3? _aimAnchor;
        private uint _aimAnchorSequence;
        private bool _lastWasScreen;

        public bool Empty => _line.Empty;

        public void Clear()
        {
            _line.Clear();
            // After Clear, an aim with Object 0 does not count as an object change.
            _lastObject = 0;
            _aimAnchor = null;
            _aimAnchorSequence = 0;
            _lastWasScreen = false;
        }

        public void Observe(Aim aim, bool turnsWithView, bool hostAiming, uint currentMouseSequence)
        {
            if (aim.Screen.HasValue)
            {
                // Only the switch into screen placement clears the line and the seated anchor;
                // later screen steps leave them as they are. _lastObject is left alone, so an
                // object change is still seen against the last world aim.
                if (!_lastWasScreen)
                {
                    _line.Clear();
                    _aimAnchor = null;
                    _lastWasScreen = true;
                }
                return;
            }
            _lastWasScreen = false;

            bool objectChanged = aim.Object != _lastObject;
            _lastObject = aim.Object;

            // While the host aims, the anchor is seated at the current mouse sequence and the line
            // restarts at this tick, so no stale ticks are blended in.
            if (hostAiming)
            {
                _aimAnchor = aim.Anchor;
                _aimAnchorSequence = currentMouseSequence;
                _line.Reset(aim.Tick, new Transform3D(Basis.Identity, aim.Anchor), 0f);
                return;
            }

            if (turnsWithView)
            {
                // A seated anchor needs the aim's mouse sequence to equal the current one; an
                // older reading falls through.
                if (aim.MouseSequence is uint sequence && sequence == currentMouseSequence)
                {
                    _aimAnchor = aim.Anchor;
                    _aimAnchorSequence = sequence;
                    _line.Reset(aim.Tick, new Transform3D(Basis.Identity, aim.Anchor), 0f);
                    return;
                }
                // An unmatched aim that turns with the view only seeds an empty line and never
                // extends it.
                if (_line.Empty)
                {
                    _line.Reset(aim.Tick, new Transform3D(Basis.Identity, aim.Anchor), 0f);
                }
                return;
            }

            _aimAnchor = null;
            // A jump is a squared distance above 16, so the anchor moved more than 4 units since
            // the newest tick; the line restarts instead of blending across it.
            bool jumped = !_line.Empty && _line.Newest.Origin.DistanceSquaredTo(aim.Anchor) > 16f;
            if (objectChanged || _line.Empty || jumped)
            {
                _line.Reset(aim.Tick, new Transform3D(Basis.Identity, aim.Anchor), 0f);
                return;
            }
            // Incomplete steps are not added to the line, so it holds only finished ticks.
            if (aim.StepComplete)
            {
                _line.Observe(aim.Tick, new Transform3D(Basis.Identity, aim.Anchor), 0f);
            }
        }

        public Vector3 Evaluate(bool turnsWithView, uint currentMouseSequence, ulong nowUsec, double drawTick, Func<Vector3, Vector3> turnAimAhead)
        {
            if (turnsWithView)
            {
                // The seated anchor counts only while its sequence is current; otherwise the
                // newest tick is used, and Vector3.Zero when nothing was observed.
                Vector3 anchor = _aimAnchor is Vector3 seated && _aimAnchorSequence == currentMouseSequence
                    ? seated
                    : !_line.Empty ? _line.Newest.Origin : Vector3.Zero;
                return turnAimAhead == null ? anchor : turnAimAhead(anchor);
            }
            return !_line.Empty ? _line.Advance(nowUsec, drawTick).Origin : Vector3.Zero;
        }
    }
}
