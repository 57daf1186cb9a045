using Godot;
using Peldelix.Core;
using Peldelix.Host;

namespace Peldelix.Animations;

/// <summary>A skeleton's locomotion pose, read live from the guest.
///
/// It plays the idle or gait named by the entity's locomotion state. There
/// is no frame schedule to ship: following it <i>is</i> following the
/// guest.
///
/// <para>On a timer rather than every frame: frames between polls keep the
/// last poll, and the body holds a pose in between instead of
/// flickering.</para></summary>
[GlobalClass, Tool]
public partial class Engine_LocomotionAnimator : Node3D
{
    public const string NodeName = "Locomotion";
    public const string AddressMeta = "entity_address";

    // The pose between polls is held by the restart guard in Play.
    const double PollSeconds = 1.0 / 15.0;

    Skeleton3D _skeleton;
    AnimationPlayer _player;

    const string LibraryName = "locomotion";
    /// <summary>
    /// Starting at a full interval makes the first processed frame poll at once instead of waiting
    /// 1/15 s.
    /// </summary>
    double _sincePoll = PollSeconds;
    string _playing = string.Empty;
    string _guestState = string.Empty;
    string _skeletonName = string.Empty;
    uint[] _modelHashes = [];

    /// <summary>The character's pace, which the gait animations are played
    /// over — set by whoever owns the character.</summary>
    public float MaxSpeed { get; set; } = 5.25f;

    /// <summary>Where the locomotion pose comes from.</summary>
    [Export] public LocomotionSource Source { get; set; } = LocomotionSource.FollowGuest;

    /// <summary>The guest entity whose locomotion word drives the pose —
    /// read from the <see cref="AddressMeta"/> meta otherwise.</summary>
    [Export] public uint EntityAddress { get; set; }

    /// <summary>How many polls the reimplemented machine disagreed with the
    /// guest on. The probe word is the oracle, so a nonzero count against a
    /// port is a bug in that port and nowhere else.</summary>
    public int Divergences { get; private set; }

    /// <summary>Polls compared at all — a count of zero means nothing was
    /// proven, and a report must not read the absence of evidence as a
    /// pass.</summary>
    public int Samples { get; private set; }

    /// <summary>What is playing now.</summary>
    public string Current => _playing;

    /// <summary>What the guest says the body is doing now.</summary>
    public string GuestState => _guestState;

    /// <summary>The controller the port drives — its posture, held between
    /// polls.</summary>
    readonly Engine_LocomotionMachine _machine = new();

    public float ControlMagnitude { get; set; }
    public float ControlAngle { get; set; }
    public float VelocityMagnitude { get; set; }
    public float VelocityAngle { get; set; }
    public float TargetFacingAngle { get; set; }

    /// <summary>Wire this skeleton to drive it, once the guest's bone names
    /// are known.</summary>
    public void Drive(Skeleton3D skeleton, string skeletonName, uint[] modelHashes)
    {
        _skeleton = skeleton;
        _skeletonName = skeletonName;
        _modelHashes = modelHashes;
        // Clearing the player and _playing makes the next Play build a fresh player and replay
        // even an unchanged state.
        _player?.QueueFree();
        _player = null;
        _playing = string.Empty;
    }

    AnimationPlayer Player()
    {
        if (_player != null) return _player;
        if (_skeleton == null) return null;
        _player = new AnimationPlayer { Name = "LocomotionPlayer" };
        AddChild(_player);
        _player.AddAnimationLibrary(LibraryName, new AnimationLibrary());

        // The library's tracks are paths relative to the skeleton's owner,
        // so the player must be rooted there. Without this the track
        // resolves against the player's own node and binds nothing.
        var owner = GetParent();
        if (owner != null) _player.RootNode = _player.GetPathTo(owner);
        return _player;
    }
    public int Played { get; private set; }
    public int Unresolved { get; private set; }
    /// <summary>
    /// A nonzero EntityAddress wins over the parent's meta, and 0 means no entity.
    /// </summary>
    uint Address => EntityAddress != 0
        ? EntityAddress
        : (GetParent()?.HasMeta(AddressMeta) == true
            ? (uint)GetParent().GetMeta(AddressMeta).AsInt64()
            : 0u);

    /// <summary>Reads the guest's word once per poll interval and plays the
    /// state it names.</summary>
    public override void _Process(double delta)
    {
        using var scope = Engine_FramePhases.Measure("locomotionanimator");
        if (Engine.IsEditorHint()) return;
        _sincePoll += delta;
        if (_sincePoll < PollSeconds) return;
        // This is the time since the last poll, not the frame delta. At 60 fps, four frames pass
        // before a poll, giving about 0.0667 s.
        var seconds = (float)_sincePoll;
        _sincePoll = 0.0;

        var address = Address;
        // With no entity address, nothing is probed and GuestState keeps its last value.
        if (address == 0) return;
        var live = HostBridge.GetEntityLocomotion(address);
        _guestState = live.State;

        var state = Source == LocomotionSource.HostMachine
            ? StepMachine(live, seconds)
            : Engine_LocomotionStates.Find(live.State);
        // A guest word with no known state plays nothing and counts no sample.
        if (state == null) return;
        // Polls where the guest reports an empty state are neither sampled nor compared.
        if (Source == LocomotionSource.HostMachine && live.State.Length > 0)
        {
            Samples++;
            if (state.Name != live.State) Divergences++;
        }
        Play(state);
    }

    /// <summary>Steps the port and returns the clip it names. The guest's
    /// word is the oracle this second implementation is compared against,
    /// not the source of it.</summary>
    LocomotionState StepMachine(HostBridge.GuestLocomotion live, float delta)
    {
        // Stance, confinement and combat state come from the live probe;
        // the control and velocity inputs are the ones set on this node.
        var input = new LocomotionInput(
            ControlMagnitude, ControlAngle,
            VelocityMagnitude, VelocityAngle,
            0f, MaxSpeed, delta, TargetFacingAngle,
            (LocomotionStance)live.Stance, (LocomotionConfinement)live.Confinement,
            (LocomotionCombatState)live.CombatState, IsChild: false, IsLooking: false);
        return _machine.Update(in input);
    }

    void Play(LocomotionState state)
    {
        // This is the restart guard: the same state name never restarts its clip, so the body
        // holds its pose across polls.
        if (state.Name == _playing) return;
        var player = Player();
        // Without a skeleton this returns before Unresolved is counted, and the next poll tries
        // again.
        if (player == null || _skeleton == null) return;
        var library = player.GetAnimationLibrary(LibraryName);
        // The clips are fallbacks in order, and the first one the library can build is played.
        foreach (var clipName in state.Anim)
        {
            var gameName = Engine_ClipLibrary.Ensure(library, _skeleton, _skeletonName,
                _modelHashes, clipName);
            if (gameName == null) continue;
            player.Play($"{LibraryName}/{gameName}", state.BlendInTime);
            // _playing is set only once a clip resolves. An unresolved state is tried again on
            // every poll and counted again each time.
            _playing = state.Name; Played++; return;
        }
        Unresolved++;
    }
}
