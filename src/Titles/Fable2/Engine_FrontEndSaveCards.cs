using System;
using System.Collections.Generic;
using Godot;

namespace Peldelix.Titles.Fable2
{
    /// <summary>
    /// Saved games as physical cards around a hand.
    /// </summary>
    public partial class Engine_FrontEndSaveCards : Node3D
    {
        /// <summary>One selectable save as the carousel sees it: the portrait quad is the
        /// image, the description card is the text.</summary>
        public readonly record struct Save(string Description, Texture2D Portrait = null)
        {
            public string Description { get; init; } = Description;
            public Texture2D Portrait { get; init; } = Portrait;
        }

        /// <summary>The mesh on a card that shows the save's portrait.</summary>
        public const string PortraitName = "screenshot";

        /// <summary>Scale of each card on the fan.</summary>
        public const float CardScale = 0.65f;

        public const float ClosedY = -598.0f;
        public const int OpenMilliseconds = 508;
        public const int CloseMilliseconds = 764;
        public const int MoveMilliseconds = 250;

        /// <summary>The page's root node.</summary>
        public const string PageName = "loadgame";

        /// <summary>The card's own transform carrier; the selection lift lives here and
        /// not on the card.</summary>
        public const string CardGroupName = "Group";

        /// <summary>The description quad, added as a sibling of the cards.</summary>
        public const string DescriptionName = "SaveGameDescription";

        /// <summary>The tint behind the cards.</summary>
        public const string BackgroundName = "Background";

        /// <summary>Six cards, a seat apiece. A slot may sit empty.</summary>
        public const int MaxCards = 6;

        public const float TintOpacity = 0.5f;
        private Node3D _arc;
        private Node3D _description;
        private Node3D _background;

        /// <summary>
        /// Indices count from 0 and names from 1, so index 0 is "Card1".
        /// </summary>
        public static string CardName(int index) => $"Card{index + 1}";

        public Peldelix.Ui.Engine_UiTheme Theme { get; set; }

        /// <summary>The transform of the node the cards hang from.</summary>
        public Transform3D ArcTransform { get; set; } = Transform3D.Identity;

        /// <summary>The first save shown occupies this slot.</summary>
        public int BaseSlot { get; private set; } = 1;

        private readonly List<Save> _saves = new();
        private readonly Node3D[] _cards = new Node3D[MaxCards];
        private readonly Node3D[] _groups = new Node3D[MaxCards];
        private readonly Vector3[] _groupFrom = new Vector3[MaxCards];
        private readonly float[] _rollFrom = new float[MaxCards];
        private readonly Transform3D[] _cardFrom = new Transform3D[MaxCards];
        private readonly Transform3D[] _cardTo = new Transform3D[MaxCards];
        private double _elapsed;
        private bool _animating;

        /// <summary>Card nodes cloned from the source page; a null entry gets a stand-in card.</summary>
        public Node3D[] CardTemplates { get; } = new Node3D[MaxCards];
        public Node3D DescriptionTemplate { get; set; }
        public Node3D BackgroundTemplate { get; set; }

        public IReadOnlyList<Save> Saves => _saves;

        /// <summary>The rest pose of each seat on the fan.</summary>
        public static readonly Pose[] Fan =
        {
            new Pose(-335f, 0f, -10f, 0f, 0.4538f),
            new Pose(-200f, 38f, -20f, -0.3491f, 0.2094f),
            new Pose(-100f, 55f, -40f, -0.3491f, 0.0698f),
            new Pose(0f, 52f, -60f, -0.3491f, -0.0698f),
            new Pose(100f, 38f, -80f, -0.3491f, -0.2094f),
            new Pose(200f, -5f, -100f, -0.3491f, -0.4538f),
        };

        /// <summary>Where each seat's <c>Group</c> rises to when its save is selected.</summary>
        public static readonly Vector3[] Row =
        {
            new Vector3(25f, 199f, 0f),
            new Vector3(0f, 173f, 0f),
            new Vector3(-45f, 134f, 0f),
            new Vector3(-34f, 118f, 0f),
            new Vector3(0f, 136f, 0f),
            new Vector3(0f, 170f, 0f),
        };

        /// <summary>The roll each seat's <c>Group</c> takes when its save is selected.</summary>
        public static readonly float[] RowRoll = { -0.1396f, 0.0873f, 0.0873f, 0f, 0f, 0f };

        private const float StandInWidth = 320f;
        private const float StandInHeight = 520f;

        private const double MoveLockout = 0.25;
        private const double EdgeLockout = 0.5;
        private double _lockLeft;
        private double _lockRight;

        /// <summary>
        /// BaseSlot counts from 1. With BaseSlot 3, save 0 sits in seat 2.
        /// </summary>
        private int SlotOf(int save) => BaseSlot - 1 + save;

        /// <summary>Horizontal shift that centres a run of occupied seats on the arc.</summary>
        public static float ArcCentreOffset(int first, int count)
        {
            // Out-of-range runs get no shift. Example: centre = (-335 + 200) / 2 = -67.5. For
            // first=1 and count=3, the run's midpoint is (-200 + 0) / 2 = -100, so the shift is
            // 32.5.
            if (count <= 0 || first < 0 || first + count > MaxCards) return 0f;
            float centre = (Fan[0].X + Fan[MaxCards - 1].X) * 0.5f;
            float rowLeft = (Fan[first].X + Fan[first + count - 1].X) * 0.5f;
            return centre - rowLeft;
        }

        /// <summary>The selected save, within the shown slice rather than the whole arc.</summary>
        public int Cursor { get; private set; }

        public bool HasShippedArt { get; private set; }

        public override void _Ready()
        {
            Build();
            Refresh();
        }

        /// <summary>
        /// Creates a carousel from the cards, description and tint cloned off a shipped page,
        /// and hides the page.</summary>
        public static Engine_FrontEndSaveCards FromPresentation(Node3D page, string name = "SaveCards")
        {
            var cards = new Engine_FrontEndSaveCards { Name = name, Visible = false };
            for (int i = 0; i < MaxCards; i++)
            {
                cards.CardTemplates[i] = Clone(page, CardName(i), false);
            }
            cards.ArcTransform = AuthoredArc(page);
            cards.DescriptionTemplate = Clone(page, DescriptionName, true);
            cards.BackgroundTemplate = Clone(page, BackgroundName, true);
            if (page != null && page.IsInsideTree())
            {
                cards.Transform = page.GlobalTransform;
            }
            if (page != null)
            {
                // The page is hidden so its own cards do not show alongside the copies.
                page.Visible = false;
            }
            return cards;
        }

        /// <summary>The transform between the page and the first card: ascend from the
        /// first card until the parent is the page and keep whatever sits between.</summary>
        private static Transform3D AuthoredArc(Node3D page)
        {
            Transform3D arc = Transform3D.Identity;
            if (page == null || Peldelix.Ui.Engine_UiTheme.FindByName(page, CardName(0)) is not Node3D card)
            {
                return arc;
            }
            Node current = card.GetParent();
            // The climb stops at the page, or at the first ancestor that is not a Node3D.
            while (current is Node3D located && current != page)
            {
                // The parent's transform goes on the left, so the chain composes outermost first,
                // like a global transform.
                arc = located.Transform * arc;
                current = current.GetParent();
            }
            return arc;
        }

        private static Node3D Clone(Node3D page, string name, bool keepTransform)
        {
            if (page == null || Peldelix.Ui.Engine_UiTheme.FindByName(page, name) is not Node3D source)
            {
                return null;
            }
            var copy = (Node3D)source.Duplicate();
            if (!keepTransform)
            {
                // Build places cards on their fan seats, so their authored placement is dropped.
                // The description and tint keep theirs.
                copy.Transform = Transform3D.Identity;
            }
            copy.Visible = true;
            return copy;
        }

        /// <summary>Six fixed seats along the arc. A save always sits on its own seat,
        /// whatever the cursor.</summary>
        private void Build()
        {
            if (BackgroundTemplate != null)
            {
                BackgroundTemplate.Name = BackgroundName;
                AddChild(BackgroundTemplate);
                _background = BackgroundTemplate;
            }

            _arc = new Node3D { Name = (StringName)CardGroupName, Transform = ArcTransform };
            AddChild(_arc);

            bool allShipped = true;
            for (int i = 0; i < MaxCards; i++)
            {
                Node3D card = CardNode(CardTemplates[i], CardName(i));
                // This is true only when every seat had a shipped template.
                allShipped &= CardTemplates[i] != null;
                card.Transform = Fan[i].ToTransform(CardScale);
                _arc.AddChild(card);
                _cards[i] = card;
                // This is null when a template has no Group. ApplyPoses then skips that card, and
                // SaveAt falls back to the card's own depth.
                _groups[i] = Peldelix.Ui.Engine_UiTheme.FindByName(card, CardGroupName) as Node3D;
                _groupFrom[i] = Vector3.Zero;
                _rollFrom[i] = 0f;
            }

            HasShippedArt = allShipped;
            // The description is a sibling, not a child of a card.
            if (DescriptionTemplate != null)
            {
                DescriptionTemplate.Name = (StringName)"Description";
                AddChild(DescriptionTemplate);
                _description = DescriptionTemplate;
            }
        }

        /// <summary>The shipped card template renamed, or a stand-in card with a tinted
        /// quad under its own <c>Group</c>.</summary>
        private static Node3D CardNode(Node3D template, string name)
        {
            if (template != null)
            {
                template.Name = name;
                return template;
            }
            var card = new Node3D { Name = name };
            var group = new Node3D { Name = (StringName)CardGroupName };
            var front = new MeshInstance3D
            {
                Name = "front",
                Mesh = new QuadMesh { Size = new Vector2(StandInWidth, StandInHeight) },
            };
            var material = new StandardMaterial3D
            {
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                CullMode = BaseMaterial3D.CullModeEnum.Disabled,
                AlbedoColor = new Color(0.55f, 0.42f, 0.26f, 0.9f),
            };
            front.MaterialOverride = material;
            group.AddChild(front);
            card.AddChild(group);
            return card;
        }

        /// <summary>Takes up to six saves, in slot order, and the slot the first one sits in.</summary>
        public void SetSaves(IReadOnlyList<Save> saves, int baseSlot)
        {
            _saves.Clear();
            // Saves beyond the sixth are dropped.
            for (int i = 0; i < saves.Count && i < MaxCards; i++)
            {
                _saves.Add(saves[i]);
            }
            BaseSlot = Math.Clamp(baseSlot, 1, MaxCards);
            // A new list always starts on its first save.
            Cursor = 0;
            _lockLeft = _lockRight = 0.0;
            ApplyPortraits();
            Refresh();
        }

        private void ApplyPortraits()
        {
            int first = BaseSlot - 1;
            for (int i = 0; i < _saves.Count; i++)
            {
                int slot = first + i;
                // With BaseSlot above 1, later saves can fall past the last seat. Those saves get
                // no portrait.
                if (slot < 0 || slot >= MaxCards || _cards[slot] is not Node3D card) continue;
                Texture2D image = _saves[i].Portrait;
                // A save without a portrait leaves whatever texture the card already showed.
                if (image == null) continue;
                if (Peldelix.Ui.Engine_UiTheme.FindByName(card, PortraitName) is MeshInstance3D quad)
                {
                    Peldelix.Ui.Engine_UiSceneBuilder.SetQuadTexture(quad, image);
                }
            }
        }

        /// <summary>Which save sits under a display point, topmost when several overlap.
        /// The camera looks down -Z, so greater <c>Group.z</c> is nearer.</summary>
        public int SaveAt(Vector2 at)
        {
            int hit = -1;
            float nearest = float.NegativeInfinity;
            for (int i = 0; i < _saves.Count; i++)
            {
                int slot = SlotOf(i);
                if (slot < 0 || slot >= MaxCards) continue;
                Node3D node = _cards[slot];
                if (node == null || !node.Visible) continue;
                if (Peldelix.Ui.Engine_UiPointer.CanvasBounds(node) is not Rect2 bounds || !bounds.HasPoint(at)) continue;
                // Ties keep the earlier save, since only a strictly nearer depth replaces the hit.
                float depth = (_groups[slot] ?? node).GlobalPosition.Z;
                if (depth > nearest)
                {
                    hit = i;
                    nearest = depth;
                }
            }
            // This is a save index, not a seat. It is -1 when no visible card contains the point.
            return hit;
        }

        /// <summary>Moves the cursor to a save; returns whether it moved.</summary>
        public bool Select(int save)
        {
            // Reselecting the current save returns false without restarting the animation.
            if (save < 0 || save >= _saves.Count || save == Cursor) return false;
            Cursor = save;
            Refresh();
            return true;
        }

        /// <summary>Steps the cursor by a direction; returns whether the index actually moved.</summary>
        private bool Move(int direction)
        {
            int next = Cursor + direction;
            if (next < 0 || next >= _saves.Count) return false;
            Cursor = next;
            Refresh();
            return true;
        }

        /// <summary>A held direction steps the cursor: a fresh press at once, then again after
        /// EdgeLockout and every MoveLockout while held. Returns whether the cursor moved.</summary>
        public bool Navigate(int direction, double delta)
        {
            // Releasing a side re-arms it, so the next press on that side steps at once.
            if (direction >= 0) _lockLeft = 0.0;
            if (direction <= 0) _lockRight = 0.0;
            if (direction == 0) return false;
            ref double lockout = ref direction < 0 ? ref _lockLeft : ref _lockRight;
            // A held side's lock stays above zero until the step that spends it re-arms it.
            bool fresh = lockout == 0.0;
            lockout -= delta;
            if (!fresh && lockout > 0.0) return false;
            lockout = fresh ? EdgeLockout : MoveLockout;
            return Move(direction < 0 ? -1 : 1);
        }

        /// <summary>A fire input: returns the selected save index for the caller to load, or
        /// -1 when there is nothing to load.</summary>
        public int Activate()
        {
            if (_saves.Count == 0) return -1;
            // SetSaves, Select and Move keep Cursor within the list, so this is always a valid
            // index.
            return Cursor;
        }

        public void Reset()
        {
            Cursor = 0;
            _lockLeft = _lockRight = 0.0;
            Refresh();
        }

        public void Refresh()
        {
            // Seats with no save stay hidden; the arc itself is fixed.
            int first = BaseSlot - 1;
            for (int i = 0; i < MaxCards; i++)
            {
                var card = _cards[i];
                if (card != null) card.Visible = i >= first && i < first + _saves.Count;

                // Every card's Group animates from where it stands.
                var group = _groups[i];
                if (group != null)
                {
                    // Each tween starts from the Group's current pose. A refresh during an
                    // unfinished move then carries on from there instead of snapping back to rest.
                    _groupFrom[i] = group.Position;
                    _rollFrom[i] = group.Rotation.Z;
                }
            }

            // With no saves the description is painted empty.
            SetDescription(_saves.Count == 0 ? string.Empty : _saves[Cursor].Description);
            LayCards();

            _elapsed = 0.0;
            _animating = true;
            // The starting pose is applied at once, so the first frame already shows the new
            // layout's start.
            ApplyPoses(0f);
        }

        private float _cardWidth;
        private const float RowGap = 18f;
        private const float RowSpan = 740f;
        private const float RowY = 30f;
        private const float SelectedGrowth = 1.12f;

        /// <summary>The narrowest card's width, measured once off its meshes.</summary>
        private float CardWidth()
        {
            // Only a positive width is cached. A zero result is measured again on the next call.
            if (_cardWidth > 0f) return _cardWidth;
            float width = float.PositiveInfinity;
            foreach (Node3D card in _cards)
            {
                if (card == null) continue;
                Rect2? measured = null;
                // Bounds are taken in the card's own frame. The card's transform, including its
                // fan scale, therefore does not affect the width.
                LocalBounds(card, card.GlobalTransform.AffineInverse(), ref measured);
                // The narrowest card is used, so the row is sized to fit every card.
                if (measured is { Size.X: > 0f } bounds) width = Mathf.Min(width, bounds.Size.X);
            }
            // When no mesh is found the result is 0. LayCards then falls back to CardScale.
            _cardWidth = float.IsFinite(width) ? width : 0f;
            return _cardWidth;
        }

        private static void LocalBounds(Node node, Transform3D toCard, ref Rect2? bounds)
        {
            if (node is MeshInstance3D mesh && mesh.Mesh != null)
            {
                // The mesh box is carried into card space and only X and Y are kept. Depth plays
                // no part in the width.
                Aabb local = toCard * mesh.GlobalTransform * mesh.GetAabb();
                var landed = new Rect2(local.Position.X, local.Position.Y,
                                        local.Size.X, local.Size.Y);
                bounds = bounds is Rect2 pool ? pool.Merge(landed) : landed;
            }
            foreach (Node child in node.GetChildren())
            {
                LocalBounds(child, toCard, ref bounds);
            }
        }

        /// <summary>Keyboard and mouse lay the cards in a row; otherwise they sit on the fan.</summary>
        private static bool PcMode => Peldelix.Ui.Engine_UiInputMode.KeyboardMouse;

        /// <summary>Which layout the cards were last positioned for.</summary>
        private bool _laidOutPc;

        private void LayCards()
        {
            // This must be computed before _laidOutPc is overwritten on the next line.
            bool modeChanged = _laidOutPc != PcMode;
            _laidOutPc = PcMode;

            int first = BaseSlot - 1;
            // At least 1, so the scale division and the centring stay defined when there are no
            // saves.
            int visible = Mathf.Max(1, _saves.Count);
            if (_arc != null)
            {
                // The row centres itself, so it ignores ArcTransform. The fan instead shifts so
                // that the occupied run sits centred on the arc.
                _arc.Transform = PcMode
                    ? Transform3D.Identity
                    : ArcTransform.TranslatedLocal(new Vector3(
                        ArcCentreOffset(BaseSlot - 1, _saves.Count), 0f, 0f));
            }
            // Fit the play area: scale the row down when its natural width would exceed the span.
            float width = CardWidth();
            // The width is measured in card-local units, so it is scaled here. The row shrinks
            // below CardScale only when the cards would overrun RowSpan. With six 320-wide cards:
            // (740 - 18*5) / (6*320) ≈ 0.339, giving a pitch of 320*0.339 + 18 ≈ 126.5. With one
            // card: 740 / 320 ≈ 2.31, so CardScale 0.65 is kept.
            float scale = width <= 0f ? CardScale : Mathf.Min(CardScale, (RowSpan - RowGap * (visible - 1)) / (visible * width));
            float pitch = width * scale + RowGap;

            for (int i = 0; i < MaxCards; i++)
            {
                Node3D card = _cards[i];
                if (card == null) continue;

                if (!PcMode)
                {
                    card.Transform = Fan[i].ToTransform(CardScale);
                    continue;
                }

                int seat = i - (BaseSlot - 1);
                bool lifted = _saves.Count > 0 && seat == Cursor;
                float growth = scale * (lifted ? SelectedGrowth : 1f);
                _cardTo[i] = new Transform3D(
                    Basis.Identity.Scaled(new Vector3(growth, growth, 1f)),
                    new Vector3((seat - (visible - 1) * 0.5f) * pitch, RowY, lifted ? 0f : -20f));
                // On a layout switch the start equals the target, so cards jump into the row
                // rather than sweeping across from their fan pose. Otherwise they tween from where
                // they stand.
                _cardFrom[i] = modeChanged ? _cardTo[i] : card.Transform;
                card.Transform = _cardFrom[i];
            }
        }

        public override void _Process(double delta)
        {
            using var _frame = Peldelix.Core.Engine_FramePhases.Measure("frontendsavecards");
            // A change of input mode re-lays the cards.
            if (_laidOutPc != PcMode && _cards[0] != null) Refresh();

            if (!_animating) return;
            _elapsed += delta;
            const double travel = MoveLockout;
            // A move always lasts MoveLockout seconds. The weight is clamped at 1 and the tween
            // stops there.
            float weight = travel <= 0.0 ? 1f : (float)(_elapsed / travel);
            if (weight >= 1f)
            {
                weight = 1f;
                _animating = false;
            }
            ApplyPoses(weight);
        }

        private void ApplyPoses(float t)
        {
            for (int i = 0; i < MaxCards; i++)
            {
                Node3D card = _groups[i];
                if (card == null) continue;
                // Only the focused save's card rises into its row pose; the others return to rest.
                bool lift = _saves.Count > 0 && i == SlotOf(Cursor) && !_laidOutPc;
                Vector3 target = lift ? Row[i] : Vector3.Zero;
                float targetRoll = lift ? RowRoll[i] : 0f;

                card.Position = _groupFrom[i].Lerp(target, t);
                // The roll is interpolated on Z only; X and Y rotation are reset to zero.
                card.Rotation = new Vector3(0f, 0f, _rollFrom[i] + (targetRoll - _rollFrom[i]) * t);

                if (_laidOutPc)
                {
                    var seat = _cards[i];
                    // In the row the whole card tweens, not just its Group.
                    if (seat != null) seat.Transform = _cardFrom[i].InterpolateWith(_cardTo[i], t);
                }
            }
        }

        /// <summary>Paints the description text with the quad's own text metadata.</summary>
        private void SetDescription(string display)
        {
            if (_description is not MeshInstance3D description || Theme == null) return;
            // Each missing metadata entry falls back to the default shown.
            int size = description.HasMeta("text_size") ? (int)description.GetMeta("text_size") : 20;
            int halign = description.HasMeta("text_halign") ? (int)description.GetMeta("text_halign") : (int)Peldelix.Ui.Engine_UiTheme.Align.Center;
            int valign = description.HasMeta("text_valign") ? (int)description.GetMeta("text_valign") : (int)Peldelix.Ui.Engine_UiTheme.Align.Start;
            int wrap = description.HasMeta("text_wrap") ? (int)description.GetMeta("text_wrap") : (int)Peldelix.Ui.Engine_UiTheme.WrapMode.Glyph;
            Vector2 box = description.HasMeta("text_box") ? (Vector2)description.GetMeta("text_box") : Vector2.Zero;
            Color colour = description.HasMeta("text_colour") ? (Color)description.GetMeta("text_colour") : Colors.White;
            // Alpha is forced to 1, so the metadata colour sets the hue but never fades the text.
            Color ink = new(colour.R, colour.G, colour.B, 1.0f);
            Theme.Paint(description, display, size, ink,
                        (Peldelix.Ui.Engine_UiTheme.Align)halign, (Peldelix.Ui.Engine_UiTheme.Align)valign,
                        box.X, box.Y, (Peldelix.Ui.Engine_UiTheme.WrapMode)wrap);
        }

        /// <summary>The page node under root.</summary>
        public static Node3D FindPage(Node root) => Peldelix.Ui.Engine_UiTheme.FindByName(root, PageName) as Node3D;

        public string Describe()
        {
            int selected = SlotOf(Cursor);
            // This is "none" when there are no saves or the cursor's slot has no card.
            string at = _saves.Count > 0 && SlotOf(Cursor) is >= 0 and < MaxCards &&
                        _cards[SlotOf(Cursor)] is Node3D node
                ? node.GlobalPosition.ToString()
                : "none";
            int portraits = 0;
            foreach (Save save in _saves) { if (save.Portrait != null) portraits++; }
            // The slot is printed counting from 1, matching BaseSlot.
            return $"[save-cards] saves={_saves.Count} portraits={portraits}/{_saves.Count} cursor={Cursor} slot={selected + 1}/{BaseSlot} " +
                   $"art={(HasShippedArt ? "shipped" : "STAND-IN")} " +
                   $"tint={(_background == null ? "none" : "shipped")} " +
                   $"text={(_description == null ? "NOT FOUND" : "shipped")} " +
                   $"page={Position} selected={at}";
        }

        /// <summary>A card's seat on the fan: position, yaw about Y and roll about Z.</summary>
        public readonly struct Pose
        {
            public readonly float X;
            public readonly float Y;
            public readonly float Z;
            public readonly float YawY;
            public readonly float RollZ;

            public Pose(float x, float y, float z, float yawY, float rollZ)
            {
                X = x;
                Y = y;
                Z = z;
                YawY = yawY;
                RollZ = rollZ;
            }

            public Transform3D ToTransform(float scale) =>
                new Transform3D(
                    Basis.FromEuler(new Vector3(0f, YawY, RollZ), EulerOrder.Yxz).Scaled(new Vector3(scale, scale, 1f)),
                    new Vector3(X, Y, Z));
        }
    }
}
