using Godot;
using Peldelix.Ui;

namespace Peldelix.Titles.Fable2;

/// The character choice presented in <c>Engine_FrontEnd_CardChoice</c>.
///
/// Boy and Girl are <b>two independent Node3Ds</b>, each its own hero card, posed apart
/// and brought forward when chosen.
public partial class Engine_FrontEndCardChoice : Node3D
{
    public const int IntroMilliseconds = 617;
    public const int ChooseBoyMilliseconds = 600;
    public const int ChooseGirlMilliseconds = 603;
    /// The container the imported editing block mounts its two cards under.
    public const string GroupName = "choosecard";
    public const string BoyName = "Boy";
    public const string GirlName = "Girl";
    public const string BackgroundName = "Background";
    public const string BoyAction = "New Game";
    public const string GirlAction = "New Game Female";

    /// <summary>
    /// Refresh casts Chosen straight to the first index of Poses, so this order (Neither 0, Boy 1,
    /// Girl 2) must match the order of the Poses rows.
    /// </summary>
    public enum Choice
    {
        Neither,
        Boy,
        Girl,
    }

    /// One hero's held pose as (x, y, z, Euler roll radians, scale).
    public readonly struct Pose
    {
        public readonly float X;
        public readonly float Y;
        public readonly float Z;
        public readonly float RollZ;
        public readonly float Scale;

        public Pose(float x, float y, float z, float rollZ, float scale)
        {
            X = x;
            Y = y;
            Z = z;
            RollZ = rollZ;
            Scale = scale;
        }

        public Transform3D ToTransform()
        {
            return new Transform3D(
                Basis.FromEuler(new Vector3(0f, 0f, RollZ)).Scaled(new Vector3(Scale, Scale, 1f)),
                new Vector3(X, Y, Z));
        }
    }

    /// The held poses, indexed [choice, card] with card 0 = Boy, 1 = Girl. The selected
    /// card comes forward at full size; the other stays at rest.
    public static readonly Pose[,] Poses =
    {
        // Neither.
        {
            new Pose(-168f, 0f, -4f, 0.1745f, 0.75f),
            new Pose(139f, 0f, -4f, -0.1222f, 0.75f),
        },
        // Boy chosen.
        {
            new Pose(-148f, 0f, -134f, 0.1745f, 1.0f),
            new Pose(139f, 0f, -4f, -0.1222f, 0.75f),
        },
        // Girl chosen.
        {
            new Pose(-168f, 0f, -4f, 0.1745f, 0.75f),
            new Pose(108f, 0f, -134f, -0.1745f, 1.0f),
        },
    };

    /// Where both cards begin, far off-screen, before they come in.
    public static readonly Pose[] IntroPoses =
    {
        new Pose(-831f, -158f, -10f, 0.1745f, 0.75f),
        new Pose(883f, -158f, -10f, -0.1222f, 0.75f),
    };

    public Node3D BoyTemplate { get; set; }
    public Node3D GirlTemplate { get; set; }
    /// <summary>The backing mounted beside the cards.</summary>
    public Node3D BackgroundTemplate { get; set; }
    public Choice Chosen { get; private set; } = Choice.Neither;
    public bool HasShippedArt { get; private set; }

    private Node3D _boy;
    private Node3D _girl;
    private int _held;

    public override void _Ready()
    {
        Build();
        Refresh();
    }

    /// <summary>A fresh choice.</summary>
    public void Reset()
    {
        Chosen = Choice.Neither;
        // Clearing _held makes a direction still held at reset count as a fresh press.
        _held = 0;
        Refresh();
    }

    /// <summary>
    /// Held direction input toggles between the two choices — the controller path. The
    /// direction must be released and pressed again to toggle, so a held stick does not
    /// spin the choice.
    /// </summary>
    public bool Navigate(int direction)
    {
        if (direction == 0)
        {
            _held = 0;
            return false;
        }

        // The same nonzero direction seen again means the stick is still held. Only a release (0)
        // re-arms it.
        if (_held == direction)
        {
            return false;
        }

        // _held is recorded before the no-change check below. Pressing toward the card already
        // chosen still has to be released before it counts again.
        _held = direction;
        // Any negative direction picks Boy and any positive one picks Girl, whatever the
        // magnitude.
        Choice next = direction < 0 ? Choice.Boy : Choice.Girl;
        if (next == Chosen)
        {
            return false;
        }

        Chosen = next;
        Refresh();
        return true;
    }

    /// <summary>
    /// Which card a viewport-space point is over, through each card's on-screen bounds.
    /// Neither means the point is over air.
    /// </summary>
    public Choice ChoiceAt(Vector2 at)
    {
        // Boy is tested first, so where the two bounds overlap the point reports Boy.
        Node3D boy = _boy;
        if (boy != null && boy.Visible)
        {
            Rect2? rect = Engine_UiPointer.CanvasBounds(boy);
            if (rect.HasValue && rect.Value.HasPoint(at))
            {
                return Choice.Boy;
            }
        }

        Node3D girl = _girl;
        if (girl != null && girl.Visible)
        {
            Rect2? rect = Engine_UiPointer.CanvasBounds(girl);
            if (rect.HasValue && rect.Value.HasPoint(at))
            {
                return Choice.Girl;
            }
        }

        return Choice.Neither;
    }

    /// <summary>Presses a card directly, as on mouse motion and tap.</summary>
    public bool Choose(Choice choice)
    {
        // Returns true only when the choice actually changed. Neither can't be chosen this way, so
        // pointing at air keeps the last card.
        if (choice == Choice.Neither || choice == Chosen)
        {
            return false;
        }

        Chosen = choice;
        Refresh();
        return true;
    }

    /// <summary>The shipped new-game action the chosen card fires — New Game for the boy,
    /// New Game Female for the girl — or null while neither card is chosen.</summary>
    public string Activate()
    {
        return Chosen switch
        {
            Choice.Boy => BoyAction,
            Choice.Girl => GirlAction,
            _ => null,
        };
    }

    private void Build()
    {
        if (BackgroundTemplate != null)
        {
            BackgroundTemplate.Name = BackgroundName;
            AddChild(BackgroundTemplate);
        }

        _boy = CardNode(BoyTemplate, "BoyCard", new Color(0.42f, 0.52f, 0.85f, 1f));
        _girl = CardNode(GirlTemplate, "GirlCard", new Color(0.82f, 0.44f, 0.55f, 1f));
        HasShippedArt = BoyTemplate != null && GirlTemplate != null;
        AddChild(_boy);
        AddChild(_girl);
    }

    private static Node3D CardNode(Node3D template, string name, Color standIn)
    {
        if (template != null)
        {
            template.Name = name;
            // Only the front face stays visible, so the card shows one side while it is rolled and
            // moved.
            ShowFace(template, FrontFaceName, true);
            ShowFace(template, BackFaceName, false);
            return template;
        }

        // Without shipped art, an obviously placeholder flat plane so the panel is
        // exercisable, sized to the 305 x 512 card box.
        return new MeshInstance3D
        {
            Name = name,
            Mesh = new QuadMesh { Size = new Vector2(StandInWidth, StandInHeight) },
            MaterialOverride = new StandardMaterial3D
            {
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                CullMode = BaseMaterial3D.CullModeEnum.Disabled,
                AlbedoColor = standIn,
            },
        };
    }

    private static void ShowFace(Node card, string face, bool visible)
    {
        if (Engine_UiTheme.FindByName(card, face) is Node3D node)
        {
            node.Visible = visible;
        }
    }

    public const string FrontFaceName = "front";
    public const string BackFaceName = "back";
    private const float StandInWidth = 305f;
    private const float StandInHeight = 512f;

    /// <summary>Moves both cards to the held pose the chosen state asks for.</summary>
    public void Refresh()
    {
        if (_boy == null || _girl == null)
        {
            return;
        }

        // Reset can run before _Ready has built the cards. The null check above turns that call
        // into a no-op, and _Ready refreshes afterwards.
        int choice = (int)Chosen;
        _boy.Transform = Poses[choice, 0].ToTransform();
        _girl.Transform = Poses[choice, 1].ToTransform();
    }

    /// <summary>The imported editing block's two-hero group.</summary>
    public static Node3D FindGroup(Node root)
    {
        return Engine_UiTheme.FindByName(root, GroupName) as Node3D;
    }

    /// <summary>
    /// A choice built from the group the screen carries. Its cards are cloned into one
    /// standalone instance so it can be reparented and re-posed without touching nodes the
    /// scene still owns, and the group stops being drawn behind it.
    /// </summary>
    public static Engine_FrontEndCardChoice FromPresentation(Node3D group, string name = "HeroCard")
    {
        var choice = new Engine_FrontEndCardChoice
        {
            Name = name,
            BoyTemplate = CloneFace(group, BoyName),
            GirlTemplate = CloneFace(group, GirlName),
            BackgroundTemplate = CloneFace(group, BackgroundName, keepTransform: true),
            Visible = false,
        };

        if (group != null)
        {
            if (group.IsInsideTree())
            {
                // GlobalTransform needs the node to be in the tree. Outside it, the choice keeps
                // the identity transform.
                choice.Transform = group.GlobalTransform;
            }

            // The original group is hidden so its cards are not drawn under the clones.
            group.Visible = false;
        }

        return choice;
    }

    private static Node3D CloneFace(Node3D group, string name, bool keepTransform = false)
    {
        // A missing group or child gives null, and Build turns that into a placeholder.
        if (group == null || Engine_UiTheme.FindByName(group, name) is not Node3D source)
        {
            return null;
        }

        var clone = (Node3D)source.Duplicate();
        if (!keepTransform)
        {
            clone.Transform = Transform3D.Identity;
        }

        clone.Visible = true;
        return clone;
    }

    /// <summary>The presented state, for the rendered-state log.</summary>
    public string Describe()
    {
        return $"[card-choice] chosen={Chosen} "
             + $"art={(HasShippedArt ? "shipped" : "STAND-IN")} "
             + $"tint={(BackgroundTemplate == null ? "none" : "shipped")} "
             + $"group={Position} "
             + $"boy={(_boy == null ? "none" : _boy.GlobalPosition.ToString())} "
             + $"girl={(_girl == null ? "none" : _girl.GlobalPosition.ToString())}";
    }
}
