/*
 * Settings bag describing one screen: its ids, flags, named units, layout lists, rest poses,
 * scroll and flow parts, provider, fields and switches. Every string-keyed dictionary that is
 * created with a comparer compares keys ordinally. ShallowCopy duplicates only the top-level field
 * values.
 */
using System;
using System.Collections.Generic;

namespace Peldelix.Ui;

public sealed class Engine_UiScreenTemplate
{
    public uint ScreenId;

    public bool OwnsList;

    public bool Purse;

    public bool RestFromFile;

    public bool CommitsByHighlight;

    public const string RowIdToken = "{id}";

    public int PageSlide;

    /// <summary>
    /// Nullable, so a screen can leave this position unset.
    /// </summary>
    public Godot.Vector3? PageStackAt;

    public bool OwnsRevealedInput;

    public bool HasSpellBlade;

    public bool FlowWhenDrawn;

    public string Name = string.Empty;

    public string RowAction = string.Empty;

    public string MenuScript = string.Empty;

    public Dictionary<int, string> MenuScriptByMode = new();

    public float ListLift = 250f;

    public List<Engine_UiScreenPanel.Field> PanelFields = new();

    public List<string> PanelSubtrees = new();

    public string PreviewAnchor = string.Empty;

    public string PageElement = string.Empty;

    public string Presentation = string.Empty;

    public List<string> ChromeUnits = new();

    public string PageRootUnit = string.Empty;

    public List<string> Pages = new();

    public string BackdropUnit = string.Empty;

    public string BoxPresentation = string.Empty;

    public List<string> BoxUnits = new();

    public Dictionary<string, string> BoxPaths = new(StringComparer.Ordinal);

    public List<string> WideLeft = new();
    public List<string> WideRight = new();

    public List<string> WideStretch = new();

    public List<string> WideGround = new();

    public List<string> OwnedElsewhere = new();

    public List<string> GuestTextUnits = new();

    /// <summary>
    /// Each key maps to an array whose individual elements may be null.
    /// </summary>
    public Dictionary<string, System.Nullable<float>[]> RestPose = new(StringComparer.Ordinal);

    public Dictionary<string, float> RestOpacity = new(StringComparer.Ordinal);

    public string Menu = string.Empty;

    public List<System.ValueTuple<int, string>> StatFields = new();

    public string RevealedAccept = string.Empty;

    public string RevealedBack = string.Empty;

    public string FlipAction = string.Empty;

    public string ScrollContent = string.Empty;

    public string ScrollMask = string.Empty;
    public string ScrollBar = string.Empty;

    public string FlowMeasured = string.Empty;

    public string FlowBase = string.Empty;
    public List<string> FlowMoved = new();

    public string FlowTailAnchor = string.Empty;

    public List<string> FlowTailMoved = new();

    /// <summary>
    /// The two fade flags are the only flags that default to true.
    /// </summary>
    public bool FadesTopEnd = true;

    public bool FadesBottomEnd = true;

    public string Provider = string.Empty;

    public Dictionary<string, string> Fields = new(StringComparer.Ordinal);
    public Dictionary<string, string> Switches = new(StringComparer.Ordinal);

    /// <summary>
    /// MemberwiseClone copies references, so the copy shares every list, dictionary and RestPose
    /// array with the original. Replace a collection on the copy before changing it, or the
    /// original changes too.
    /// </summary>
    public Engine_UiScreenTemplate ShallowCopy() => (Engine_UiScreenTemplate)MemberwiseClone();
}
