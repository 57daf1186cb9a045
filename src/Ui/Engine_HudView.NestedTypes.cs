/*
 * Holds the HUD view's per-piece state. Each Built pairs a layout piece with its scene node and
 * collects what is attached to it: bound tracks and windows, cached bar geometry, text and tint
 * caches, cloned bars, and per-clone overrides. BoundWindow ties a timeline window to a slot and
 * an optional value handle. Slabs sorts piece ids by fixed prefixes, one suffix or one exact id,
 * and Built caches that answer for each instance.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace Peldelix.Ui;

public sealed partial class Engine_HudView : Node3D, IEvaluatedExpressionHud
{
        private sealed record BoundWindow(Int32 Slot, Engine_UiTimeline.Window Window, Engine_HudValues.Handle? Value = null, Boolean Pulse = false, Int32 TimeOrdinal = -1);

        private sealed class Built
        {
                /// <summary>
                /// Backing cache for Slab. It stays null until the first read, so Slabs.Is runs at
                /// most once per instance; Piece is init-only, so the cached answer cannot go
                /// stale.
                /// </summary>
                private Boolean? _slab;

                public required Engine_HudLayout.Piece Piece   { get; init; }
                public required Node3D Node   { get; init; }
                public Boolean StandsIn { get; init; }
                public Basis Authored { get; init; } = Basis.Identity;
                public Single ExtraScale { get; set; } = 1f;

                public Dictionary<Int32, Int32>? Keys { get; set; }

                public Engine_HudLayout.Piece? Origin { get; set; }

                /// <summary>
                /// Rules come from Origin when one is set, otherwise from Piece itself.
                /// StateOrdinal, by contrast, always reads Piece.
                /// </summary>
                public Engine_HudLayout.Piece Rules => Origin ?? Piece;
                /// <summary>
                /// Without Keys an ordinal maps to itself. With Keys only mapped ordinals get a
                /// state: for example, Keys {3→7} gives StateOf(3) = 7 and StateOf(4) = -1, so -1
                /// marks an unmapped ordinal.
                /// </summary>
                public Int32 StateOf(Int32 ordinal) => Keys == null ? ordinal : Keys.TryGetValue(ordinal, out var k) ? k : -1;
                public Int32 StateOrdinal => StateOf(Piece.ElementOrdinal);
                public Node3D BarLeft { get; set; } = null!;
                public Node3D BarRight { get; set; } = null!;
                public Boolean PipsResolved { get; set; }
                public Single Width { get; init; }
                public Engine_HudValues.Handle Value { get; init; }

                public Boolean Slab => _slab ??= Slabs.Is(Piece.Id);
                public (Transform3D, Single, Single, Vector2, Transform3D)? LastBar { get; set; }
                public Dictionary<String, String>? Remap { get; set; }
                public Dictionary<Int32, Int32>? SlideOverrides { get; set; }
                public Engine_UiElementResolve OwnResolve { get; set; }
                public Int32[]? OwnSlides { get; set; }
                public Boolean[]? OwnActive { get; set; }
                public Single?[]? OwnStated { get; set; }
                public Boolean[]? OwnSwitched { get; set; }
                public List<Int32>? OwnSubtree { get; set; }

                public Vector3 ArtShift { get; set; }
                public Vector2 ArtSize { get; set; }
                public Texture2D? Icon { get; set; }

                public List<BoundTrack> Tracks { get; } = new();
                public List<BoundWindow> Windows { get; } = new();
                public List<(MeshInstance3D, Int32)> LiveTextNodes { get; } = new();
                /// <summary>
                /// Pips and PipRest are fixed at three slots each, indexed in parallel. A PipRest
                /// entry stays null until a rest position is stored for that slot.
                /// </summary>
                public Node3D[] Pips { get; } = new Node3D[3];
                public Vector3?[] PipRest { get; } = new Vector3?[3];

                public List<ShaderMaterial> IconMaterials { get; } = new();

                public List<Engine_HudView.ClonedBar> Bars { get; } = new();
                public Dictionary<Int32, (Single, Single, Single, Single)> Tinted { get; } = new();
                /// <summary>
                /// Starting at Int32.MinValue rather than 0 keeps a real band of 0 distinct from
                /// the never-set state.
                /// </summary>
                public Int32 TintedBand { get; set; } = Int32.MinValue;
                public Dictionary<Int32, String> ShownTexts { get; } = new();

                public Dictionary<Int32, String> AuthoredTexts { get; } = new();

                public Engine_UiCloneBinding Binding { get; } = new();

                public String Shown { get; set; } = String.Empty;

                /// <summary>
                /// -1 likewise marks that no meter generation has been recorded yet.
                /// </summary>
                public Int32 MeterGeneration { get; set; } = -1;
                public String MeterId { get; set; } = String.Empty;

                public List<String> IconCandidates { get; } = new();
        }

        private sealed class ClonedBar
        {
                public required Node3D Node { get; init; }
                public required Engine_HudValues.Handle Guest { get; init; }
                public required String Source { get; init; }
                public Single? Full { get; set; }
        }

        internal static class Slabs
        {
                /// <summary>
                /// Ordinal comparison makes every test case-sensitive and culture-independent. Most
                /// ids match by prefix, one form matches by the .CornerBox suffix, and the
                /// Subtitles fader matches only as the whole id. A null id throws.
                /// </summary>
                internal static Boolean Is(String id) =>
                        id.StartsWith("slidetoggle.Counter", StringComparison.Ordinal)
                        || id.EndsWith(".CornerBox", StringComparison.Ordinal)
                        || id.StartsWith("meter.CornerX.", StringComparison.Ordinal)
                        || id.StartsWith("meter.CornerY.", StringComparison.Ordinal)
                        || id.StartsWith("meter.SubtitlesX.", StringComparison.Ordinal)
                        || id.StartsWith("meter.SubtitlesY.", StringComparison.Ordinal)
                        || id == "slidefader2.Subtitles.Subtitles";
        }
}
