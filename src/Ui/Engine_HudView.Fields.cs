/*
 * Holds the state of a partial Godot 3D node that draws a HUD expression: settable layout, art,
 * value and window configuration, per-instance caches and scratch lists, and static lookup tables
 * of shader parameter, meta and node names shared by every instance. The methods that read and
 * write these fields are declared elsewhere in the partial class, so these fields are the state
 * those methods share between calls. Several numeric fields start at sentinels (-1, long.MinValue,
 * NaN) rather than zero.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Godot;
using Peldelix.Core;

namespace Peldelix.Ui;

public sealed partial class Engine_HudView : Node3D, IEvaluatedExpressionHud
{
    /// <summary>
    /// Keyed by the Built instance itself; each entry carries a wait counter, a drop amount and an
    /// optional rest rectangle.
    /// </summary>
    private readonly Dictionary<Built, CutoutClearance> _cutoutClearance = new();
    public Engine_HudLayout Layout { get; set; } = Engine_HudLayout.Shipped();
    public Engine_HudArt Art { get; set; } = new();
    public Engine_HudValues Values { get; init; } = new();
    public bool ReadsValues { get; init; } = true;
    public int ExpressionPlayers { get; set; } = 1;

    /// <summary>Which seat's expression this instance draws.</summary>
    public int WheelPlayer { get; set; } = 1;

    public bool HostsMods { get; init; } = true;
    private readonly List<int> _coloured = new();
    public Vector2 Window { get; set; } = new(1280, 720);
    private readonly List<Built> _built = new();
    private int _modMetersGeneration = -1;
    /// <summary>
    /// Ordinal comparison makes lookups case-sensitive and culture-independent, so names differing
    /// only in case are separate entries.
    /// </summary>
    private readonly HashSet<string> _missingCopyArt = new(StringComparer.Ordinal);
    private int _centreMover = -1;

    /// <summary>
    /// NaN compares unequal to every float, itself included, so an == test against these two
    /// properties stays false until a real number is stored.
    /// </summary>
    public float PipLastPosition { get; set; } = float.NaN;
    public float PipDrawn { get; set; } = float.NaN;
    public int ExpressionBand { get; set; } = -1;
    private readonly Dictionary<string, Engine_UiRoundedPanel> _panels = new();
    private readonly Dictionary<string, string> _groupSpans = new();
    private string _groupReport = string.Empty;
    private string _queryReport = string.Empty;
    private readonly List<string> _queryParts = new();
    private readonly List<Rect2?> _queryCandidates = new();
    /// <summary>
    /// Both keys start at long.MinValue rather than zero.
    /// </summary>
    private long _publishedKey = long.MinValue;
    private long _visibleKey = long.MinValue;
    private readonly HashSet<string> _panelsUsed = new();
    private int _placedExpression = 1;
    private readonly List<Engine_HudValues.Handle> _wanted = new();
    private readonly List<string> _why = new();
    private readonly Dictionary<string, int> _culprits = new();

    /// <summary>
    /// These sets are static, so every instance of the view adds to and reads the same two
    /// collections for the life of the process.
    /// </summary>
    public static readonly HashSet<string> PipAnchorsFound = new();
    public static readonly HashSet<string> PipAnchorsMissing = new();
    /// <summary>
    /// SlabNames and SlabNameNames hold the same six entries in the same order, once as strings and
    /// once as StringName, so one index names the same entry in both.
    /// </summary>
    private static readonly string[] SlabNames = { "Bar", "blur", "left", "right", "top", "bottom" };
    private static readonly StringName[] SlabNameNames = { "Bar", "blur", "left", "right", "top", "bottom" };
    private static readonly StringName OpacityParameter = "opacity";
    private static readonly StringName HueShiftName = "hue_shift";
    private static readonly StringName Uv1OffsetName = "uv1_offset";
    private static readonly StringName Uv1ScaleName = "uv1_scale";
    private static readonly StringName DiffuseTexName = "diffuse_tex";
    /// <summary>
    /// Computed once when the type initialises, by hashing the attribute names through
    /// Engine_GameHash.AttributeId.
    /// </summary>
    private static readonly uint PositionXId = Engine_GameHash.AttributeId("position.x");
    private static readonly uint PositionYId = Engine_GameHash.AttributeId("position.y");
    private static readonly StringName StyledMeta = "hud_text_styled";
    private static readonly StringName TextWrapMeta = "text_wrap";
    private static readonly StringName TextBoxMeta = "text_box";
    private static readonly string[] PromptNames = { "LeftButton", "RightButton" };
    private static readonly StringName[] PromptNameNames = { "LeftButton", "RightButton" };
    /// <summary>
    /// The key pairs a 64-bit value with a name array; arrays compare by reference, so a lookup
    /// hits only when the same array instance, such as PromptNameNames, is passed again.
    /// </summary>
    private static readonly Dictionary<(ulong, StringName[]), bool> NameMatches = new();
    private static readonly StringName PromptBaseMeta = "hud_prompt_base_y";

    /// <summary>
    /// Public static field, so one assignment changes it for every instance.
    /// </summary>
    public static bool Enabled = true;

    private sealed class CutoutClearance
    {
        public int Wait;
        public float Drop;
        public Rect2? Rest;
    }

    private sealed partial record BoundTrack(BgfAnimation Animation, Node3D Node, Engine_UiTimeline.Target Target, float Base, Engine_HudValues.Handle? Value = null, bool Pulse = false, int TimeOrdinal = -1);
}
